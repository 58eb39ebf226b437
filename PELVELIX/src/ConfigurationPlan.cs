/*
 * Holds one plan of push-button timing, vibration and AGC settings and moves it between memory,
 * BSON and the device's binary record. Configuration calls Write and ReadConfigurationPlan twice
 * in a row, so each plan must consume exactly as many bytes as it writes. Binary layout depends on
 * the ConfigurationVersion passed in, but Encode writes every field whatever the version. The copy
 * constructor duplicates the two AGC objects, and IsVIBCallPulse edits one bit of Flags in place.
 */
using System;
using System.Text;
using System.IO;
using System.ComponentModel;
using BSON;

namespace PELVELIX
{
    /// <summary>
    /// One set of push-button behaviour settings; Configuration holds two.
    /// </summary>
    public class ConfigurationPlan
    {
        [DefaultValue(2000)]
        public int LongPressTime = 2000;

        [DefaultValue(10)]
        public int VibPulseTime = 10;

        [DefaultValue(100)]
        public int LocatorPeriod = 100;

        [DefaultValue(7000)]
        public int WalkTimeout = 7000;

        [DefaultValue(100)]
        public int VIBIntensity = 100;

        /// <summary>
        /// Flags is stored and serialized as one whole int, so bits other than the one
        /// IsVIBCallPulse touches pass through unchanged.
        /// </summary>
        [DefaultValue(0)]
        public int Flags;
        /// <summary>
        /// Reading a 1.3.x record always leaves ClearanceOption at 0, so a value set here is lost
        /// after a 1.3.x write and read.
        /// </summary>
        [DefaultValue(0)]
        public int ClearanceOption;
        [DefaultValue(0)]
        public int SyncCallType;
        [DefaultValue(1)]
        public int Mode = 1;

        [DefaultValue(0)]
        public int RepeatedAckPeriod;

        [DefaultValue(0)]
        public int WalkDelay = 0;
        /// <summary>
        /// The attribute says 0 but the field starts at 500, so designer reset and initial value
        /// differ.
        /// </summary>
        [DefaultValue(0)]
        public int WalkAudioDelay = 500;
        /// <summary>
        /// The field initializers give each plan its own AGC instances, so plans built with the
        /// parameterless constructor never share them.
        /// </summary>
        [DefaultValue(typeof(AGCParameters))]
        public AGCParameters agc = new AGCParameters();
        [DefaultValue(typeof(AGCParameters))]
        public AGCParameters lagc = new AGCParameters();

        /// <summary>
        /// Copies every field and makes new AGC objects so the copy does not share them with p.
        /// </summary>
        public ConfigurationPlan(ConfigurationPlan p)
        {
            this.Flags = p.Flags;
            this.LongPressTime = p.LongPressTime;
            this.VIBIntensity = p.VIBIntensity;
            this.VibPulseTime = p.VibPulseTime;
            this.LocatorPeriod = p.LocatorPeriod;
            this.WalkTimeout = p.WalkTimeout;
            this.VIBIntensity = p.VIBIntensity;
            this.ClearanceOption = p.ClearanceOption;
            this.SyncCallType = p.SyncCallType;
            this.Mode = p.Mode;
            this.RepeatedAckPeriod = p.RepeatedAckPeriod;
            this.WalkDelay = p.WalkDelay;
            this.WalkAudioDelay = p.WalkAudioDelay;
            this.agc = new AGCParameters(p.agc);
            this.lagc = new AGCParameters(p.lagc);
        }

        /// <summary>
        /// ReadConfigurationPlan builds through this constructor, then its initializer overwrites
        /// every field, including replacing agc and lagc.
        /// </summary>
        public ConfigurationPlan()
        {
        }

        /// <summary>
        /// Passed as a delegate to WriteDocument, so e is the sub-document encoder, which the
        /// caller finishes after this returns.
        /// </summary>
        internal void Encode(BSONEncoder e)
        {
            e.Write("Flags", Flags);
            e.Write("LongPressTime", LongPressTime);
            e.Write("VibPulseTime", VibPulseTime);
            e.Write("LocatorPeriod", LocatorPeriod);
            e.Write("WalkTimeout", WalkTimeout);
            e.Write("VIBIntensity", VIBIntensity);
            e.Write("ClearanceOption", ClearanceOption);
            e.Write("SyncCallType", SyncCallType);
            e.Write("Mode", Mode);
            e.Write("RepeatedAckPeriod", RepeatedAckPeriod);
            e.Write("WalkDelay", WalkDelay);
            e.Write("WalkAudioDelay", WalkAudioDelay);
            // Each AGC set becomes its own finished sub-document rather than flattened fields.
            e.WriteDocument("agc", agc.Encode);
            e.WriteDocument("lagc", lagc.Encode);
        }

        /// <summary>
        /// Exposes bit 3 of Flags; other bits are kept unchanged.
        /// </summary>
        public bool IsVIBCallPulse
        {
            get
            {
                return (this.Flags.BitIsSet(3));
            }
            set
            {
                if (value)
                    this.Flags = this.Flags.BitSet(3);
                else
                    this.Flags = this.Flags.BitClear(3);
            }
        }
    }

    internal static class ConfigurationPlanExtensions
    {
        /// <summary>
        /// ClearanceOption is present only in 1.4.x; the order must match ReadConfigurationPlan.
        /// </summary>
        public static void Write(this BinaryWriter bw, ConfigurationPlan plan, ConfigurationVersion ver)
        {
            bw.Write(BitConverter.GetBytes(plan.Flags));
            bw.Write(BitConverter.GetBytes(plan.LongPressTime));
            bw.Write(BitConverter.GetBytes(plan.VibPulseTime));
            bw.Write(BitConverter.GetBytes(plan.LocatorPeriod));
            bw.Write(BitConverter.GetBytes(plan.WalkTimeout));
            bw.Write(BitConverter.GetBytes(plan.VIBIntensity));
            // A plan is 11 ints plus two 24-byte AGC blocks: 92 bytes in 1.3.x, 96 in 1.4.x with
            // this extra int.
            if (ver == ConfigurationVersion.V1_4_X)
            {
                bw.Write(BitConverter.GetBytes(plan.ClearanceOption));
            }
            bw.Write(BitConverter.GetBytes(plan.SyncCallType));
            bw.Write(BitConverter.GetBytes(plan.Mode));
            bw.Write(BitConverter.GetBytes(plan.RepeatedAckPeriod));
            bw.Write(BitConverter.GetBytes(plan.WalkDelay));
            bw.Write(BitConverter.GetBytes(plan.WalkAudioDelay));
            bw.Write(plan.agc, ver);
            bw.Write(plan.lagc, ver);
        }

        public static ConfigurationPlan ReadConfigurationPlan(this BinaryReader br, ConfigurationVersion ver)
        {
            // Object initializer assignments run in the order written, so the reads here follow
            // the stream order that Write produced.
            return new ConfigurationPlan
            {
                Flags = br.ReadInt32(),
                LongPressTime = br.ReadInt32(),
                VibPulseTime = br.ReadInt32(),
                LocatorPeriod = br.ReadInt32(),
                WalkTimeout = br.ReadInt32(),
                VIBIntensity = br.ReadInt32(),
                ClearanceOption = (ver == ConfigurationVersion.V1_4_X) ? br.ReadInt32() : 0,
                SyncCallType = br.ReadInt32(),
                Mode = br.ReadInt32(),
                RepeatedAckPeriod = br.ReadInt32(),
                WalkDelay = br.ReadInt32(),
                WalkAudioDelay = br.ReadInt32(),
                agc = br.ReadAGCParameter(ver),
                lagc = br.ReadAGCParameter(ver)
            };
        }
    }

}
