/*
 * Drives emulated units over pseudo-terminal links to exercise the serial protocol and the flash
 * programmer end to end. The serial test covers version, time, settings, the usage log and
 * configuration and audio transfers, and the flash tests add firmware flashing and erasing. Device
 * discovery is steered by the FTD2XX_DEVICES environment variable, which these tests set as
 * semicolon-separated description=port entries. PackedImage and HexFile build the audio image and
 * the firmware HEX input that several tests reuse. A separate test runs sox to make a tone and
 * round-trips it through an audio image.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Devices;
using PELVELIX;
using Xunit;

/// <summary>
/// Tests in one xUnit collection never run in parallel, which matters because they all change the
/// same process-wide environment variable.
/// </summary>
[Collection("FTDI")]
public class PELVELIXSerialCommTests : IDisposable
{
    public void Dispose()
    {
        // Clearing the variable keeps one test's device list from leaking into the next.
        Environment.SetEnvironmentVariable("FTD2XX_DEVICES", null);
    }

    [Fact]
    public void SerialCommAgainstTheUnit()
    {
        var logFile = Path.GetTempFileName();
        // 0x18030E09: 3/14/2024, hour 9.
        File.WriteAllLines(logFile, new[] { "402853385 1 2 3 4 5 6 7", "402853386 0 0 0 0 0 0 1" });
        // The unit listens on Dev while the host end of the link sits at a fixed device-like path;
        // the nested usings dispose comm, unit and link in reverse order.
        using (var link = new Link("/dev/ttyUSB40"))
        using (var unit = new PELVELIXUnit(new Dictionary<string, string> { { "--log", logFile } }))
        using (var comm = new SerialComm())
        {
            unit.Start(link.Dev);
            // Listing the link's host end under the description Advisor is what lets
            // FindAGPSCOMPort return it.
            Environment.SetEnvironmentVariable("FTD2XX_DEVICES", "Advisor=" + link.Host);
            Assert.Equal(link.Host, SerialComm.FindAGPSCOMPort());
            comm.Open();
            Assert.Equal(PELVELIXUnit.Version, comm.GetVersion());
#pragma warning disable 618
            Assert.Equal(PELVELIXUnit.SerialNumber, comm.GetHWSerial());
#pragma warning restore 618

            var t = new DateTime(2024, 3, 14, 9, 30, 0);
            comm.SendTime(t);
            var read = DateTime.ParseExact(comm.GetTime(), "MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
            // The unit's clock keeps running between SendTime and GetTime, so up to three seconds
            // ahead is accepted, but never a time behind the one sent.
            Assert.InRange((read - t).TotalSeconds, 0, 3);

            comm.SendSetting("volume", 42);
            Assert.Equal(42, comm.GetSetting("volume"));
            // Asking for a setting the unit does not know surfaces as an IOException.
            Assert.Throws<IOException>(() => comm.GetSetting("nothing"));

            const string header = "Date,Hour,Boots,Conflicts,Minvol,Maxvol,Shortpress,Extendedpress,SyncCall\n";
            // Each raw log line becomes one CSV row after the header, and ClearLog leaves only the
            // header.
            Assert.Equal(header + "3/14/2024,9,1,2,3,4,5,6,7\n3/14/2024,10,0,0,0,0,0,0,1\n", comm.GetLog());
            comm.ClearLog();
            Assert.Equal(header, comm.GetLog());

            var cfg = ConfigurationTests.Bytes(ConfigurationTests.Sample(ConfigurationVersion.V1_4_X));
            // The configuration area can be read back over serial, so the write is checked byte
            // for byte and then parsed with ReadConfiguration.
            comm.WriteData(SerialComm.Memory.InternalConfig, cfg);
            var back = comm.ReadData(SerialComm.Memory.InternalConfig);
            Assert.Equal(cfg, back);
            Assert.Equal("ORD-7", new BinaryReader(new MemoryStream(back)).ReadConfiguration().OrderNumber);

            var packed = PELVELIXFlashMagicTests.PackedImage();
            var progress = new List<int>();
            // The handler collects every reported percentage, and the transfer must end on 100.
            comm.ProgressChanged += (sender, e) => progress.Add(e.Percent);
            comm.WriteData(SerialComm.Memory.InternalAudio, packed);
            Assert.Equal(100, progress.Last());
            // The unit keeps the audio as blocks in region 1, so flattening them must give back
            // the packed image exactly.
            Assert.Equal(packed, unit.Regions[1].SelectMany(b => b));
            // Audio written over serial cannot be read back that way.
            Assert.Throws<NotSupportedException>(() => comm.ReadData(SerialComm.Memory.InternalAudio));

            comm.Close();
            // After Close, the same object must reopen by explicit port name.
            comm.Open(link.Host, false);
            Assert.Equal(PELVELIXUnit.Version, comm.GetVersion());
        }
    }

    [Fact]
    public void ClearSerialNumber()
    {
        Environment.SetEnvironmentVariable("FTD2XX_DEVICES", "");
        // With no devices listed, and again with two, ClearSerialNumber throws a plain Exception
        // whose message names the case.
        Assert.Equal("No FTDI devices found.", Assert.Throws<Exception>(() => FTDIInitializer.ClearSerialNumber()).Message);
        Environment.SetEnvironmentVariable("FTD2XX_DEVICES", "A=/dev/ttyUSB1;B=/dev/ttyUSB2");
        Assert.Equal("More than one FTDI device connected.", Assert.Throws<Exception>(() => FTDIInitializer.ClearSerialNumber()).Message);

        Environment.SetEnvironmentVariable("FTD2XX_DEVICES", "FT232R USB UART=/dev/ttyUSB45");
        // A chip listed under a description other than Advisor is not found until
        // ClearSerialNumber runs; after that, FindAGPSCOMPort returns its port.
        Assert.Equal("", SerialComm.FindAGPSCOMPort());
        Assert.Equal("/dev/ttyUSB45", FTDIInitializer.ClearSerialNumber());
        Assert.Equal("/dev/ttyUSB45", SerialComm.FindAGPSCOMPort());
    }

    [Fact]
    public void FlashMagicFindsTheAdvisorPort()
    {
        using (var link = new Link("/dev/ttyUSB47"))
        {
            Environment.SetEnvironmentVariable("FTD2XX_DEVICES", "Advisor=" + link.Host);
            // No port is passed here, so the programmer must find the link through the Advisor
            // entry.
            using (var fm = new PELVELIXFlashMagic())
                Assert.Equal(0xFF, fm.ReadConfig()[0]);
        }
    }
}

public class PELVELIXFlashMagicTests
{
    /// <summary>
    /// Shared by the serial and flash tests: one 700-byte entry under "ack" whose bytes count from
    /// 0 to 255 and wrap.
    /// </summary>
    internal static byte[] PackedImage()
    {
        var image = new AudioImage();
        image["ack"] = new AudioFile("ack.wav", Enumerable.Range(0, 700).Select(i => (byte)i).ToArray());
        var packed = new MemoryStream();
        image.Pack(packed);
        return packed.ToArray();
    }

    /// <summary>
    /// Returns the path of a temporary HEX file that places data at address.
    /// </summary>
    static string HexFile(byte[] data, uint address)
    {
        var path = Path.GetTempFileName();
        IntelHexConverter.BinToHEX(new MemoryStream(data), new FileStream(path, FileMode.Create), address);
        return path;
    }

    [Fact]
    public void ConfigAudioFirmwareAndErase()
    {
        using (var link = new Link("/dev/ttyUSB46"))
        using (var fm = new PELVELIXFlashMagic(link.Host))
        {
            var progress = new List<string>();
            // Progress messages are kept so the test can check that a verify pass ran.
            fm.ProgressChanged += (sender, e) => progress.Add(e.Message);

            var cfg = ConfigurationTests.Bytes(ConfigurationTests.Sample(ConfigurationVersion.V1_3_X));
            fm.WriteConfig(new MemoryStream(cfg));
            var read = fm.ReadConfig();
            // A configuration read returns 0x1000 bytes: the written bytes, then 0xFF where
            // nothing was written.
            Assert.Equal(0x1000, read.Length);
            Assert.Equal(cfg, read.Take(cfg.Length));
            Assert.Equal(0xFF, read[cfg.Length]);
            Assert.Contains(progress, m => m.StartsWith("Verifying"));

            fm.WriteAudio(new MemoryStream(PackedImage()));
            var image = new AudioImage(new MemoryStream(fm.ReadAudio()));
            Assert.Equal("ack.wav", image["ack"].ShortName);
            Assert.Equal(700, image["ack"].DataLength);

            var firmware = new byte[] { 0xDE, 0xAD, 0xBE, 0xEF };
            fm.WriteFirmware(HexFile(firmware, 0x8000));
            // The test expects the flashed firmware bytes to appear at the start of what
            // ReadConfig returns.
            Assert.Equal(firmware, fm.ReadConfig().Take(4));

            fm.EraseConfiguration();
            Assert.All(fm.ReadConfig(), b => Assert.Equal(0xFF, b));
        }
        // A port with no pseudo-terminal behind it fails in the constructor with an IOException.
        Assert.Throws<IOException>(() => new PELVELIXFlashMagic("/dev/ttyUSB99"));
    }

#pragma warning disable 618
    [Fact]
    public void ObsoleteFirmwareClass()
    {
        using (var link = new Link("/dev/ttyUSB48"))
        {
            var progress = new List<object>();
            ProgressChangedEvent handler = (sender, e) => progress.Add(sender);
            // Firmware's event is static, so the handler is removed in finally to keep it from
            // outliving this test even if Flash throws.
            Firmware.ProgressChanged += handler;
            try
            {
                Firmware.Flash(HexFile(new byte[] { 1, 2, 3 }, 0x8000), link.Host, this);
            }
            finally
            {
                Firmware.ProgressChanged -= handler;
            }
            // The third argument to Flash comes back as the sender of progress events.
            Assert.Contains(this, progress);
            using (var fm = new PELVELIXFlashMagic(link.Host))
                Assert.Equal(new byte[] { 1, 2, 3, 0xFF }, fm.ReadConfig().Take(4));
            Firmware.EraseConfig(link.Host);
            using (var fm = new PELVELIXFlashMagic(link.Host))
                Assert.Equal(0xFF, fm.ReadConfig()[0]);
        }
    }
#pragma warning restore 618
}

public class AudioThroughSoxTests
{
    [Fact]
    public void WavToImageAndBack()
    {
        var dir = Path.Combine(Path.GetTempPath(), "audio-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(dir);
        var wav = dir + "tone.wav";
        // sox synthesizes a quarter second of a 440 Hz sine at 16000 Hz, 16-bit, mono.
        Process.Start("sox", "-n -r 16000 -b 16 -c 1 " + wav + " synth 0.25 sine 440").WaitForExit();

        var tone = new AudioFile(wav);
        Assert.Equal("tone.wav", tone.ShortName);
        Assert.Equal(2001, tone.DataLength);
        // AudioLength is DataLength divided by 8000 per second, and the raw dump is one byte
        // shorter than DataLength.
        Assert.Equal(2001 / 8000.0, tone.AudioLength);
        var raw = new MemoryStream();
        tone.WriteRaw(raw);
        Assert.Equal(2000, raw.Length);

        var image = new AudioImage();
        image.SetFile("walk", tone);
        // Both entries come from the same WAV file under different short names.
        image["ack"] = new AudioFile("ack.wav", wav);
        image.Pack(dir + "image.bin");
        var loaded = new AudioImage(dir + "image.bin");
        Assert.Equal("tone.wav", loaded["walk"].ShortName);
        // Keys with no file come back as the shared AudioFile.Empty instance, not as null.
        Assert.Same(AudioFile.Empty, loaded["locator"]);

        var outDir = dir + "out" + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(outDir);
        loaded.UnPack(outDir);
        // UnPack writes one file per short name, so exactly ack.wav and tone.wav appear.
        Assert.Equal(new[] { "ack.wav", "tone.wav" }, Directory.GetFiles(outDir).Select(Path.GetFileName).OrderBy(n => n));
        Assert.Equal("RIFF", new string(File.ReadAllText(outDir + "ack.wav").Take(4).ToArray()));
        Directory.Delete(dir, true);
    }
}
