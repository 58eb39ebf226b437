/*
 * Holds the device configuration and serializes it both as a BSON document (Encode) and as a fixed
 * binary layout written and read by the BinaryWriter and BinaryReader extensions. The binary
 * layout starts with the ConfigLoaded marker. ReadConfiguration maps that marker to a
 * ConfigurationVersion, which decides whether the two call-time fields are present and how the
 * plans are read. Write makes the same choice from Version, so Version and ConfigLoaded must agree
 * for a written block to read back. Each binary block is padded with 0xFF to a multiple of 256
 * bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.ComponentModel;
using BSON;

namespace PELVELIX
{
    public class Configuration
    {
        public ConfigurationVersion Version;
        // The first 4-bytes of the configuration stored on the PELVELIX.  PELVELIX Advisor uses these to determine how to
        // handle the config file, and what parameters are available.
        // for PELVELIX firmware version 1.3.x
        public const uint ADVISOR_CONFIGLOADED_1_3_X = 0xdeadbef5;
        // for PELVELIX firmware version 1.4.x
        public const uint ADVISOR_CONFIGLOADED_1_4_X = 0xdeadbef5 + 2;

        [DefaultValue(0)]
        public uint ConfigLoaded;
        [DefaultValue(0)]
        public int NightModeEnabled;
        [DefaultValue("")]
        public string Location = String.Empty;
        [DefaultValue("")]
        public string Intersection =String.Empty;
        [DefaultValue("")]
        public string OrderNumber =String.Empty;
        [DefaultValue(12 * 100)]
        public int NightModeStart = 12 * 100;
        [DefaultValue(4 * 100 + 8 * 10)]
        public int NightModeEnd = (4 * 100 + 8 * 10);
        [DefaultValue(50)]
        public int LongCallTime = 50;
        [DefaultValue(20)]
        public int ShortCallTime = 20;

        [DefaultValue(typeof(ConfigurationPlan[]))]
        public ConfigurationPlan[] Plans;

        /// <summary>
        /// New objects start as 1.3.x with two default plans, so Write emits the shorter layout
        /// without call times unless Version is changed.
        /// </summary>
        public Configuration()
        {
            Plans = new ConfigurationPlan[2];
            Plans[0] = new ConfigurationPlan();
            Plans[1] = new ConfigurationPlan();
            Version = ConfigurationVersion.V1_3_X;
            ConfigLoaded = ADVISOR_CONFIGLOADED_1_3_X;
        }

        /// <summary>
        /// Writes one BSON document with each field under its own name and each plan as a
        /// sub-document; Location and Intersection go in only when include_location is set.
        /// </summary>
        public void Encode(Stream s, bool include_location)
        {
            var e = new BSONEncoder(s);
            // The unchecked cast keeps the uint's bit pattern, so 0xdeadbef5 is stored as a
            // negative int.
            e.Write("ConfigLoaded", unchecked((int)ConfigLoaded));
            e.Write("NightModeEnabled", NightModeEnabled);
            if (include_location)
            {
                e.Write("Location", Location);
                e.Write("Intersection", Intersection);
            }
            e.Write("OrderNumber", OrderNumber);
            e.Write("NightModeStart", NightModeStart);
            e.Write("NightModeEnd", NightModeEnd);
            e.Write("LongCallTime", LongCallTime);
            e.Write("ShortCallTime", ShortCallTime);
            for (int i = 0; i < Plans.Length; i++)
                e.WriteDocument("Plan" + i, Plans[i].Encode);
            e.Finish();
        }
    }
    public static class ConfigurationExtensions
    {
        /// <summary>
        /// Builds a finished sub-document with fill and adds it under name.
        /// </summary>
        internal static void WriteDocument(this BSONEncoder e, string name, Action<BSONEncoder> fill)
        {
            // The sub-document is finished in memory and rewound, so the outer encoder receives it
            // from its first byte.
            var subdoc = new MemoryStream();
            var se = new BSONEncoder(subdoc);
            fill(se);
            se.Finish();
            subdoc.Seek(0, SeekOrigin.Begin);
            e.WriteDocument(name, subdoc);
        }

        public static void Write(this BinaryWriter bw, Configuration cfg)
        {
            // Padding is measured from this position, so the block aligns to 256 relative to where
            // it began, not to the stream's origin.
            var startpos = bw.BaseStream.Position;
            bw.Write(BitConverter.GetBytes(cfg.ConfigLoaded));
            // Fixed widths of 32, 64 and 32 bytes, matching the ReadBytes counts in
            // ReadConfiguration.
            bw.Write(_getCString(cfg.Location, 32));
            bw.Write(_getCString(cfg.Intersection, 64));
            bw.Write(_getCString(cfg.OrderNumber, 32));
            bw.Write(BitConverter.GetBytes(cfg.NightModeEnabled));
            bw.Write(BitConverter.GetBytes(cfg.NightModeStart));
            bw.Write(BitConverter.GetBytes(cfg.NightModeEnd));
            // Only 1.4.x has the call times, written short before long, the same order
            // ReadConfiguration uses.
            if (cfg.Version == ConfigurationVersion.V1_4_X)
            {
                bw.Write(BitConverter.GetBytes(cfg.ShortCallTime));
                bw.Write(BitConverter.GetBytes(cfg.LongCallTime));
            }
            // The version is passed to the plan writer, so the plan layout follows it too.
            bw.Write(cfg.Plans[0], cfg.Version);
            bw.Write(cfg.Plans[1], cfg.Version);
            while ((bw.BaseStream.Position - startpos) % 256 != 0)
                bw.Write((byte)0xFF);
        }

        /// <summary>
        /// Zero-fills up to length; "Main" at 32 becomes 4 characters and 28 zeros. Encoding.ASCII
        /// writes non-ASCII characters as '?'.
        /// </summary>
        private static byte[] _getCString(string str, int length)
        {
            var bytes = new List<byte>(Encoding.ASCII.GetBytes(str));
            while (bytes.Count < length)
                bytes.Add(0);
            return bytes.ToArray();
        }

        public static Configuration ReadConfiguration(this BinaryReader br)
        {
            // Starts from defaults, so a 1.3.x read keeps LongCallTime 50 and ShortCallTime 20.
            var retval = new Configuration();
            retval.ConfigLoaded = br.ReadUInt32();
            // An unknown marker throws before any other field is read.
            switch (retval.ConfigLoaded)
            {
                case Configuration.ADVISOR_CONFIGLOADED_1_3_X:
                    retval.Version = ConfigurationVersion.V1_3_X;
                    break;
                case Configuration.ADVISOR_CONFIGLOADED_1_4_X:
                    retval.Version = ConfigurationVersion.V1_4_X;
                    break;
                default:
                    throw new NotImplementedException("Don't know how to handle this version of config: " + retval.ConfigLoaded);
            }
            // Trim removes the zero fill left by _getCString.
            retval.Location = Encoding.ASCII.GetString(br.ReadBytes(32)).Trim(new char[] { '\0' });
            retval.Intersection = Encoding.ASCII.GetString(br.ReadBytes(64)).Trim(new char[] { '\0' });                    
            retval.OrderNumber = Encoding.ASCII.GetString(br.ReadBytes(32)).Trim(new char[] { '\0' });
            retval.NightModeEnabled = br.ReadInt32();
            retval.NightModeStart = br.ReadInt32();
            retval.NightModeEnd = br.ReadInt32();
            if (retval.Version == ConfigurationVersion.V1_4_X)
            {
                retval.ShortCallTime = br.ReadInt32();
                retval.LongCallTime = br.ReadInt32();
            }
            retval.Plans[0] = br.ReadConfigurationPlan(retval.Version);
            retval.Plans[1] = br.ReadConfigurationPlan(retval.Version);
            return retval;
        }
    }

}
