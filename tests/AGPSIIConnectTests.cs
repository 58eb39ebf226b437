/*
 * Tests that check how the AGPSII host connects to a unit and what state it keeps afterwards. A
 * session built with false leaves the Connect call to the test. A session built with true is used
 * as it is, so its version fields are read without any Connect call. Other tests script a bare
 * link by hand to get each bootloader failure status. Two tests set the process-wide
 * FTD2XX_DEVICES variable to check how the name "auto" picks a port.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using AGPSII;
using Xunit;

/// <summary>
/// xUnit runs the classes of one collection one after another, so these port-opening tests never
/// overlap other "FTDI" classes.
/// </summary>
[Collection("FTDI")]
public class AGPSIIConnectTests
{
    [Fact]
    public void ConnectReadsTheVersions()
    {
        using (var s = new AGPSIISession(false))
        {
            Assert.Equal(ConnectStatus.CS_OK, s.Host.Connect(s.Link.Host));
            Assert.Equal("BL: V1.4.0", s.Host.BootloaderInfo);
            Assert.Equal("V2.10.5.RC3", s.Host.ApplicationInfo);
            // "V2.10.5.RC3" splits into the four numbers major, minor, build and RC, in that
            // order.
            Assert.Equal(new[] { 2, 10, 5, 3 }, new[] { s.Host.MajorVersion, s.Host.MinorVersion, s.Host.BuildVersion, s.Host.RCVersion });
            Assert.False(s.Host.is_POAS);

            // The speed change has to outlast DisconnectNoReboot, because the second Connect is
            // expected to open the port at 57600.
            s.Host.SetUSBSpeed(57600);
            s.Host.DisconnectNoReboot();
            Assert.Equal(ConnectStatus.CS_OK, s.Host.Connect(s.Link.Host));
            Assert.Equal(57600, s.Host.sp_.BaudRate);
        }
        // A version with no RC part gives RCVersion 0.
        using (var s = new AGPSIISession(true, "--app-version", "V3.1.4"))
            Assert.Equal(new[] { 3, 1, 4, 0 }, new[] { s.Host.MajorVersion, s.Host.MinorVersion, s.Host.BuildVersion, s.Host.RCVersion });
    }

    [Fact]
    public void PasswordIsAskedAfterTheBanner()
    {
        using (var s = new AGPSIISession(false, "--password", "secret1"))
        {
            // A wrong password gives CS_BOOTLOADER_PASSWORD_FAIL and leaves the host disconnected,
            // and the same host can still connect with the right password.
            Assert.Equal(ConnectStatus.CS_BOOTLOADER_PASSWORD_FAIL, s.Host.Connect(s.Link.Host, password: "wrong"));
            Assert.False(s.Host.is_connected);
            Assert.Equal(ConnectStatus.CS_OK, s.Host.Connect(s.Link.Host, password: "secret1"));
            Assert.Equal("V2.10.5.RC3", s.Host.ApplicationInfo);
        }
    }

    [Fact]
    public void NoUnitAnswering()
    {
        // Nothing ever opens the device end of this link, so Connect gets no answer at all.
        using (var link = new Link())
        {
            var host = new AGPSII.AGPSII();
            Assert.Equal(ConnectStatus.CS_MAIN_NO_RESPONSE, host.Connect(link.Host));
            Assert.False(host.is_connected);
        }
    }

    /// <summary>
    /// A unit that answers the link check and "cat", then after "reboot" sends its banner and
    /// answers the space with reply; with reply null it sends nothing after "reboot".
    /// </summary>
    static ConnectStatus ConnectToBootloader(string reply)
    {
        // The test owns the device end of the link as a plain serial port and plays the unit from
        // a background thread.
        using (var link = new Link())
        using (var unit = new SerialPort(link.Dev))
        {
            unit.Open();
            new Thread(() =>
            {
                try
                {
                    // Reads one character of the host's first write, then answers it with a
                    // prompt.
                    unit.ReadChar();
                    unit.Write("\n# > ");
                    // Each ReadLine is echoed back the way the unit would echo it; here the echo
                    // is followed by "File not found" and a new prompt.
                    unit.Write(unit.ReadLine() + "\nFile not found\n\n# > ");
                    unit.Write(unit.ReadLine() + "\n");
                    if (reply == null) return;
                    // The banner only comes 500 ms after the echo of the second line.
                    Thread.Sleep(500);
                    unit.Write("Quatelor Bootloader V1.4.0\n");
                    // The host is expected to send one character, the space, once it has seen the
                    // banner.
                    unit.ReadChar();
                    unit.Write(reply);
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            var host = new AGPSII.AGPSII();
            var result = host.Connect(link.Host);
            // Every scripted case must end with the host disconnected, whatever status it returns.
            Assert.False(host.is_connected);
            return result;
        }
    }

    [Fact]
    public void BootloaderThatStopsAnswering()
    {
        Assert.Equal(ConnectStatus.CS_BOOTLOADER_NO_RESPONSE, ConnectToBootloader(null));
        // Blank lines, or a password request with no prompt after it, both count as a missing
        // prompt and not as no response.
        Assert.Equal(ConnectStatus.CS_BOOTLOADER_NO_PROMPT, ConnectToBootloader("\n\n"));
        Assert.Equal(ConnectStatus.CS_BOOTLOADER_NO_PROMPT, ConnectToBootloader("\nEnter Password\n"));
    }

    [Fact]
    public void PortNames()
    {
        using (var s = new AGPSIISession(false))
        {
            var host = new AGPSII.AGPSII();
            // A plain serial device name is refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => host.Connect("/dev/ttyS0"));
            try
            {
                Environment.SetEnvironmentVariable("FTD2XX_DEVICES", "Advisor=/dev/ttyUSB9");
                // "auto" needs an AGPSII entry in the ';'-separated name=port list; with only an
                // Advisor entry it throws.
                Assert.Throws<ArgumentException>(() => host.Connect("auto"));
                Environment.SetEnvironmentVariable("FTD2XX_DEVICES", "Advisor=/dev/ttyUSB9;AGPSII=" + s.Link.Host);
                Assert.Equal(ConnectStatus.CS_OK, s.Host.Connect("auto"));
            }
            finally
            {
                // Cleared in finally so that no later test sees the variable, even when an
                // assertion above fails.
                Environment.SetEnvironmentVariable("FTD2XX_DEVICES", null);
            }
        }
    }

    [Fact]
    public void PreOASUnit()
    {
        // The pre-OAS flag takes an empty value; a 200-byte file must still go to the unit and
        // come back unchanged.
        using (var s = new AGPSIISession(true, "--pre-oas", ""))
        {
            Assert.True(s.Host.is_POAS);
            var data = Enumerable.Range(0, 200).Select(i => (byte)(i * 3)).ToArray();
            s.Host.PutFile("pre.bin", new MemoryStream(data));
            Assert.Equal(data, s.Unit.Files["pre.bin"]);
            var back = new MemoryStream();
            s.Host.GetFile("pre.bin", back);
            Assert.Equal(data, back.ToArray());
        }
    }

    [Fact]
    public void ConnectToFTDIOpensThePort()
    {
        using (var s = new AGPSIISession(false))
        {
            // Connect_to_FTDI alone is enough for is_connected to become true.
            Assert.True(s.Host.Connect_to_FTDI(s.Link.Host));
            Assert.True(s.Host.is_connected);
        }
    }
}
