/*
 * Holds six integer gain-control settings and serializes them two ways: as named BSON fields
 * through Encode, and as six consecutive 4-byte integers through the BinaryWriter and BinaryReader
 * extensions. Write and ReadAGCParameter use the same field order (type, A, B, speed, min, max),
 * so a written block reads back to the same values.
 */
using System;
using System.Text;
using System.IO;
using System.ComponentModel;
using BSON;

namespace PELVELIX
{
    public class AGCParameters
    {
        /// <summary>
        /// Compared against the AGCType constants, where 0 is No_AGC.
        /// </summary>
        [DefaultValue(0)]
        public int type;

        [DefaultValue(65)]
        public int A = 65;

        [DefaultValue(105)]
        public int B = 105;

        [DefaultValue(100)]
        public int speed = 100;

        [DefaultValue(65)]
        public int min = 65;

        [DefaultValue(105)]
        public int max = 105;

        public AGCParameters() { }

        /// <summary>
        /// Copies field by field; every field is an int, so later changes to agc don't reach the
        /// copy.
        /// </summary>
        public AGCParameters(AGCParameters agc)
        {
            this.type = agc.type;
            this.A = agc.A;
            this.B = agc.B;
            this.speed = agc.speed;
            this.min = agc.min;
            this.max = agc.max;
        }

        internal void Encode(BSONEncoder e)
        {
            e.Write("type", type);
            e.Write("A", A);
            e.Write("B", B);
            e.Write("speed", speed);
            e.Write("min", min);
            e.Write("max", max);
        }
    }

    /// <summary>
    /// Values of AGCParameters.type.
    /// </summary>
    public static class AGCType
    {
        public const int No_AGC = 0;
    }

    internal static class AGCParameterExtensions
    {
        public static void Write(this BinaryWriter bw, AGCParameters agc, ConfigurationVersion ver)
        {
            // BitConverter uses host byte order while BinaryReader.ReadInt32 reads little-endian,
            // so the round trip matches on little-endian hosts.
            bw.Write(BitConverter.GetBytes(agc.type));
            bw.Write(BitConverter.GetBytes(agc.A));
            bw.Write(BitConverter.GetBytes(agc.B));
            bw.Write(BitConverter.GetBytes(agc.speed));
            bw.Write(BitConverter.GetBytes(agc.min));
            bw.Write(BitConverter.GetBytes(agc.max));
        }

        public static AGCParameters ReadAGCParameter(this BinaryReader br, ConfigurationVersion ver)
        {
            // Object initializers run in textual order, so the six reads consume the stream in the
            // order Write emitted them.
            return new AGCParameters
            {
                type = br.ReadInt32(),
                A = br.ReadInt32(),
                B = br.ReadInt32(),
                speed = br.ReadInt32(),
                min = br.ReadInt32(),
                max = br.ReadInt32()
            };
        }
    }
}
