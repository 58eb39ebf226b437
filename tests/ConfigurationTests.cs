/*
 * Sample builds a configuration with values that differ from the defaults, so that each checked
 * field shows whether it survived. The tests write it with the BinaryWriter extension Write and
 * read it back with ReadConfiguration in both layout versions, feed the reader an all-0xFF block,
 * and check the BSON document produced by Encode, including its nested plan and lagc documents.
 */
using System;
using System.IO;
using BSON;
using PELVELIX;
using Xunit;

public class ConfigurationTests
{
    /// <summary>
    /// ConfigLoaded is set to the constant that matches the version; AGPSIISessionTests also uses
    /// this sample.
    /// </summary>
    internal static Configuration Sample(ConfigurationVersion version)
    {
        var cfg = new Configuration
        {
            Version = version,
            ConfigLoaded = version == ConfigurationVersion.V1_4_X ? Configuration.ADVISOR_CONFIGLOADED_1_4_X : Configuration.ADVISOR_CONFIGLOADED_1_3_X,
            Location = "Main St",
            Intersection = "Main St & 1st Ave",
            OrderNumber = "ORD-7",
            NightModeEnabled = 1,
            NightModeStart = 2200,
            ShortCallTime = 11,
            LongCallTime = 77,
        };
        cfg.Plans[0].ClearanceOption = 3;
        cfg.Plans[1].WalkTimeout = 9000;
        cfg.Plans[1].lagc.max = 99;
        return cfg;
    }

    internal static byte[] Bytes(Configuration cfg)
    {
        var ms = new MemoryStream();
        new BinaryWriter(ms).Write(cfg);
        return ms.ToArray();
    }

    [Theory]
    [InlineData(ConfigurationVersion.V1_3_X)]
    [InlineData(ConfigurationVersion.V1_4_X)]
    public void WrittenConfigurationReadsBack(ConfigurationVersion version)
    {
        var bytes = Bytes(Sample(version));
        // A written configuration is padded to a multiple of 256 bytes.
        Assert.Equal(0, bytes.Length % 256);

        var read = new BinaryReader(new MemoryStream(bytes)).ReadConfiguration();
        bool v14 = version == ConfigurationVersion.V1_4_X;
        Assert.Equal(version, read.Version);
        Assert.Equal("Main St & 1st Ave", read.Intersection);
        Assert.Equal("ORD-7", read.OrderNumber);
        Assert.Equal(2200, read.NightModeStart);
        Assert.Equal(9000, read.Plans[1].WalkTimeout);
        Assert.Equal(99, read.Plans[1].lagc.max);
        // Call times and ClearanceOption are kept only by the 1.4.x layout.
        Assert.Equal(v14 ? 11 : 20, read.ShortCallTime);
        Assert.Equal(v14 ? 77 : 50, read.LongCallTime);
        Assert.Equal(v14 ? 3 : 0, read.Plans[0].ClearanceOption);
    }

    [Fact]
    public void UnknownMarkerThrows()
    {
        // 256 bytes of 0xFF match no known version marker.
        var bytes = new byte[256].SetAllValues((byte)0xFF);
        Assert.Throws<NotImplementedException>(() => new BinaryReader(new MemoryStream(bytes)).ReadConfiguration());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void EncodeGivesABSONDocument(bool include_location)
    {
        var s = new MemoryStream();
        Sample(ConfigurationVersion.V1_4_X).Encode(s, include_location);
        s.Position = 0;

        var d = new BSONDecoder(s);
        string text = null;
        int value = 0;
        BSONDecoder plan, agc;
        Assert.True(d.TryRead("OrderNumber", ref text));
        Assert.Equal("ORD-7", text);
        Assert.True(d.TryRead("ConfigLoaded", ref value));
        // The constant is compared through an unchecked int cast, since BSON int elements are
        // signed 32-bit.
        Assert.Equal(unchecked((int)Configuration.ADVISOR_CONFIGLOADED_1_4_X), value);
        Assert.True(d.TryRead("ShortCallTime", ref value));
        Assert.Equal(11, value);
        // Plans[1] is found under the name "Plan1", so plan names use the zero-based index.
        Assert.True(d.TryRead("Plan1", out plan));
        Assert.True(plan.TryRead("WalkTimeout", ref value));
        Assert.Equal(9000, value);
        Assert.True(plan.TryRead("lagc", out agc));
        Assert.True(agc.TryRead("max", ref value));
        Assert.Equal(99, value);

        Assert.Equal(include_location, d.TryRead("Location", ref text));
        // Location and Intersection are both present or both absent, and after this line text
        // holds the Intersection only when it is present.
        Assert.Equal(include_location, d.TryRead("Intersection", ref text));
        if (include_location) Assert.Equal("Main St & 1st Ave", text);
    }
}
