/*
 * Drives each host command against the simulated unit of AGPSIISession. s.Unit.Files is the unit's
 * file store and s.Unit.Commands records the command lines it received, so tests check both what
 * the host returns and what happened on the unit. A session built without arguments is used as
 * already connected. After a command that fails, many tests call ReadMic and expect "62", which
 * shows the host and unit are still in step. AGPSIIFirmwareTests applies the same pattern to the
 * firmware and boot updates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using BSON;
using Xunit;

public class AGPSIISessionTests
{
    static MemoryStream Text(string s)
    {
        return new MemoryStream(Encoding.ASCII.GetBytes(s));
    }

    [Fact]
    public void LinkChecksRebootAndDisconnect()
    {
        using (var s = new AGPSIISession())
        {
            Assert.True(s.Host.ConnectionCheck());
            var t = new DateTime(2031, 3, 9, 14, 5, 0);
            s.Host.SetTime(t);
            s.Host.KeepAlive();
            // The time read back may not be earlier than the time set, and at most 3 seconds
            // later.
            Assert.InRange((s.Host.GetTime() - t).TotalSeconds, 0, 3);

            s.Host.Reboot();
            // Reboot leaves the unit's echo and the bootloader banner unread on the host port, so
            // the test reads them itself.
            Assert.Equal("reboot", s.Host.sp_.ReadLine());
            Assert.Equal("Quatelor Bootloader V1.4.0", s.Host.sp_.ReadLine());

            // The count taken here limits the check further down to commands sent after this
            // point.
            int commands = s.Unit.Commands.Count;
            s.Host.DisconnectNoReboot();
            Assert.False(s.Host.is_connected);
            // DisconnectNoReboot sends no command, and any command after it throws
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => s.Host.ConnectionCheck());
            s.Host.Connect_to_FTDI(s.Link.Host);
            // Disposing a host opened with Connect_to_FTDI sends "reboot" and ends the connection.
            s.Host.Dispose();
            Assert.False(s.Host.is_connected);
            // Gives the unit time to record the reboot command before Commands is compared.
            Thread.Sleep(200);
            Assert.Equal(new[] { "reboot" }, s.Unit.Commands.Skip(commands));
        }
        using (var s = new AGPSIISession())
        {
            s.Unit.Dispose();
            // With the unit gone, GetTime must time out after 300 ms and the host must mark itself
            // disconnected.
            s.Host.sp_.ReadTimeout = 300;
            Assert.Throws<TimeoutException>(() => s.Host.GetTime());
            Assert.False(s.Host.is_connected);
        }
    }

    [Fact]
    public void Files()
    {
        using (var s = new AGPSIISession())
        {
            var data = Enumerable.Range(0, 1000).Select(i => (byte)(i * 7)).ToArray();
            var progress = new List<int>();
            s.Host.PutFile("data.bin", new MemoryStream(data), p => progress.Add(p));
            // The progress callback ends at 100.
            Assert.Equal(100, progress.Last());
            var back = new MemoryStream();
            s.Host.GetFile("data.bin", back);
            Assert.Equal(data, back.ToArray());

            s.Host.PutFile("good.opus", Text("OggS opus data"));
            Assert.True(s.Unit.Files.ContainsKey("good.opus"));
            // The unit refuses a ".opus" file that starts with "RIFF", and its message reaches the
            // caller as a plain Exception.
            var e = Assert.Throws<Exception>(() => s.Host.PutFile("bad.opus", Text("RIFF")));
            Assert.Equal("failed: not an Ogg Opus stream", e.Message);
            Assert.Equal("62", s.Host.ReadMic());

            s.Host.DeleteFile("data.bin");
            Assert.False(s.Unit.Files.ContainsKey("data.bin"));
            // Reading a deleted file throws FileNotFoundException.
            Assert.Throws<FileNotFoundException>(() => s.Host.GetFile("data.bin", new MemoryStream()));
            Assert.Equal("62", s.Host.ReadMic());
            Assert.True(s.Host.TestMemory());
            s.Host.MemFormat();
            Assert.Empty(s.Unit.Files);
        }
    }

    [Fact]
    public void CheckMemAndAudioXML()
    {
        using (var s = new AGPSIISession())
        {
            // An empty store fails both checks. Either radiocom.txt or logperm.bin makes Check_Mem
            // true, and audio.xml makes Check_AUDIOXML true.
            Assert.False(s.Host.Check_Mem());
            Assert.Equal("62", s.Host.ReadMic());
            Assert.False(s.Host.Check_AUDIOXML());
            Assert.Equal("62", s.Host.ReadMic());

            s.Unit.Files["radiocom.txt"] = Encoding.ASCII.GetBytes("radio");
            Assert.True(s.Host.Check_Mem());
            s.Unit.Files.Clear();
            s.Unit.Files["logperm.bin"] = new byte[] { 1, 2 };
            Assert.True(s.Host.Check_Mem());
            s.Unit.Files["audio.xml"] = Encoding.ASCII.GetBytes("<audio/>");
            Assert.True(s.Host.Check_AUDIOXML());
            Assert.NotEqual(DateTime.MinValue, s.Host.GetTime());
        }
    }

    [Fact]
    public void SendCmdAndParsexml()
    {
        using (var s = new AGPSIISession())
        {
            s.Unit.Files["audio.xml"] = Encoding.ASCII.GetBytes("<audio><msg/><msg/></audio>");
            s.Unit.Files["broken.xml"] = Encoding.ASCII.GetBytes("<audio>");
            // SendCmd returns the raw reply up to and including the "# > " prompt. The listing
            // gives 27 for the audio.xml text (7 + 6 + 6 + 8 characters).
            Assert.Equal("audio.xml 27\nbroken.xml 7\n\n# > ", s.Host.SendCmd("ls"));
            // audio counts as one element and each msg as another, three in all.
            Assert.StartsWith("audio.xml: 3 elements\n", s.Host.Parsexml("audio.xml"));
            Assert.Contains("not closed", s.Host.Parsexml("broken.xml"));
        }
    }

    /// <summary>
    /// A plain RC version and a "(Wi)" version must both accept and return the time.
    /// </summary>
    [Theory]
    [InlineData("V2.10.5.RC3")]
    [InlineData("V(Wi)3.1.2")]
    public void SetTimeThenGetTime(string version)
    {
        using (var s = new AGPSIISession(true, "--app-version", version))
        {
            var t = new DateTime(2024, 3, 17, 13, 45, 10);
            s.Host.SetTime(t);
            var read = s.Host.GetTime();
            Assert.InRange((read - t).TotalSeconds, 0, 3);
        }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void SendConfiguration(bool include_location)
    {
        using (var s = new AGPSIISession())
        {
            // The configuration is read back from the unit's config.dat as a BSON document, and
            // Location appears in it only when include_location is true.
            s.Host.SendConfiguration(ConfigurationTests.Sample(PELVELIX.ConfigurationVersion.V1_4_X), null, include_location);
            var back = new MemoryStream();
            s.Host.GetFile("config.dat", back);
            back.Position = 0;
            var d = new BSONDecoder(back);
            string text = null;
            Assert.True(d.TryRead("OrderNumber", ref text));
            Assert.Equal("ORD-7", text);
            Assert.Equal(include_location, d.TryRead("Location", ref text));
        }
    }

    [Fact]
    public void SetPassword()
    {
        using (var s = new AGPSIISession())
        {
            // Seventeen characters and a hyphen are both refused before any password command
            // reaches the unit.
            Assert.False(s.Host.SetPassword("abcdefghijklmnopq"));
            Assert.False(s.Host.SetPassword("abc-123"));
            Assert.DoesNotContain(s.Unit.Commands, c => c.StartsWith("password"));
            Assert.True(s.Host.SetPassword("abc123"));
            // After "abc123" is set, a Connect without a password fails and a Connect with it
            // succeeds.
            Assert.Equal(AGPSII.ConnectStatus.CS_BOOTLOADER_PASSWORD_FAIL, s.Host.Connect(s.Link.Host));
            Assert.Equal(AGPSII.ConnectStatus.CS_OK, s.Host.Connect(s.Link.Host, password: "abc123"));
        }
    }

    [Fact]
    public void USBSpeedHardwareProfileMicAndVibration()
    {
        using (var s = new AGPSIISession(true, "--mic-level", "40"))
        {
            s.Host.SetUSBSpeed(57600);
            // SetUSBSpeed stores the speed as text in usbcom.txt.
            Assert.Equal("57600", Encoding.ASCII.GetString(s.Unit.Files["usbcom.txt"]));
            string profile = null;
            Assert.True(s.Host.HardwareProfile(ref profile));
            Assert.Equal("HW:AGPSII REV C", profile);
            s.Host.TestVib();
            Assert.Equal("40", s.Host.ReadMic());
        }
        using (var s = new AGPSIISession(true, "--pre-oas", ""))
        {
            string profile = "unchanged";
            // With no hprof.txt, HardwareProfile returns false and leaves the ref argument
            // unchanged.
            Assert.False(s.Host.HardwareProfile(ref profile));
            Assert.Equal("unchanged", profile);
            s.Unit.Files["hprof.txt"] = Encoding.ASCII.GetBytes("HW:AGPSII REV A\n");
            Assert.True(s.Host.HardwareProfile(ref profile));
            // The trailing newline from the file is not part of the profile.
            Assert.Equal("HW:AGPSII REV A", profile);
        }
    }

    [Fact]
    public void PlayMessage()
    {
        using (var s = new AGPSIISession())
        {
            s.Unit.Files["hello.wav"] = new byte[10];
            s.Host.PlayMessage("hello.wav");
            // The int and float overloads both return true for a file that exists and false for
            // one that doesn't.
            Assert.True(s.Host.PlayMessage("hello.wav", 5));
            Assert.True(s.Host.PlayMessage("hello.wav", 0.5f));
            Assert.False(s.Host.PlayMessage("missing.wav", 5));
            Assert.Equal("62", s.Host.ReadMic());
        }
    }
}

public class AGPSIIFirmwareTests
{
    [Fact]
    public void UpdateFirmwareAndFactoryFirmware()
    {
        using (var s = new AGPSIISession())
        {
            // FactoryFirmware fails until a firmware update has been sent with the third argument
            // true. After that it succeeds, and its command is "flashapp factory.bin".
            Assert.False(s.Host.FactoryFirmware());
            s.Host.UpdateFirmware(new MemoryStream(new byte[] { 1, 2, 3 }));
            // A normal update stores the image as firmware.bin and flashes it with "flashapp
            // firmware.bin".
            Assert.Equal(new byte[] { 1, 2, 3 }, s.Unit.Files["firmware.bin"]);
            Assert.Contains("flashapp firmware.bin", s.Unit.Commands);
            s.Host.UpdateFirmware(new MemoryStream(new byte[] { 4 }), null, true);
            Assert.True(s.Host.FactoryFirmware());
            Assert.Equal("flashapp factory.bin", s.Unit.Commands.Last());
        }
    }

    [Fact]
    public void UpdateBoot()
    {
        using (var s = new AGPSIISession())
        {
            int commands = s.Unit.Commands.Count;
            s.Host.UpdateBoot(new MemoryStream(new byte[] { 9 }));
            // The one-byte call without the third argument sends no command at all.
            Assert.Equal(commands, s.Unit.Commands.Count);
            s.Host.UpdateBoot(new MemoryStream(new byte[] { 9, 8 }), null, true);
            // With true, the image is stored as boot.bin and flashed with "flashboot boot.bin".
            Assert.Equal(new byte[] { 9, 8 }, s.Unit.Files["boot.bin"]);
            Assert.Equal("flashboot boot.bin", s.Unit.Commands.Last());
        }
    }
}
