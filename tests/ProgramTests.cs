/*
 * Runs Program's wrappers for the programmer tools and checks their return codes and the text they
 * append to a shared output string. Each test instance gets its own temporary directory with a
 * firmware file holding only an end-of-file record. Dispose removes that directory and clears
 * FTD2XX_DEVICES. The class joins the FTDI collection because FTProg changes that process-wide
 * variable.
 */
using System;
using System.IO;
using AGPSIIProgram;
using XBeeModule = Devices.XBeeModule;
using Xunit;

[Collection("FTDI")]
public class ProgramTests : IDisposable
{
    /// <summary>
    /// A fresh GUID keeps instances from sharing a directory.
    /// </summary>
    readonly string _dir = Path.Combine(Path.GetTempPath(), "fw-" + Guid.NewGuid().ToString("N"));
    readonly string _firmware;
    readonly Program _program = new Program();
    /// <summary>
    /// Every call takes this by ref and appends to it, so tests reset it when they need to count
    /// matches.
    /// </summary>
    string _output = "";

    public ProgramTests()
    {
        Directory.CreateDirectory(_dir);
        _firmware = Path.Combine(_dir, "fw.hex");
        // Eleven characters plus the newline give the 12 bytes that the bootloader output reports.
        File.WriteAllText(_firmware, ":00000001FF\n");
    }

    public void Dispose()
    {
        Directory.Delete(_dir, true);
        Environment.SetEnvironmentVariable("FTD2XX_DEVICES", null);
    }

    [Fact]
    public void STLink()
    {
        Assert.Equal(0, _program.st_program_bootloader(_firmware, ref _output));
        Assert.Contains(_firmware + " (12 bytes) at 0x08000000", _output);
        _program.st_program_application(_firmware, ref _output, "Guardian");
        // Each family has its own application address: Guardian goes to 0x08040000, while APBII
        // and the default both go to 0x08020000.
        Assert.Contains("at 0x08040000", _output);
        _output = "";
        _program.st_program_application(_firmware, ref _output, "APBII");
        _program.st_program_application(_firmware, ref _output);
        // Splitting on the marker gives one more piece than there are matches, so two matches mean
        // both calls wrote at 0x08020000.
        Assert.Equal(2, _output.Split(new[] { "at 0x08020000" }, StringSplitOptions.None).Length - 1);

        // A failing tool run becomes an InvalidOperationException that carries its status code and
        // its output.
        var e = Assert.Throws<InvalidOperationException>(() => _program.st_program_application(_firmware + ".missing", ref _output));
        Assert.Contains("status code: 1", e.Message);
        Assert.Contains("Unable to open file", e.Message);

        Assert.Equal(0, _program.st_check_for_programmer(ref _output));
        Assert.Contains("ST-LINK Probe 0", _output);
        Assert.Equal(0, _program.st_check_for_chip(ref _output));
        Assert.Equal(0, _program.st_reset(ref _output));
        Assert.EndsWith("MCU Reset.\n", _output);
    }

    [Fact]
    public void FirmwarePathIsSanitized()
    {
        File.WriteAllText(Path.Combine(_dir, "fwx.hex"), "");
        // Quotes and the trailing backslash are stripped, so the path resolves to the empty
        // fwx.hex.
        _program.st_program_bootloader(Path.Combine(_dir, "fw\"x.hex\\"), ref _output);
        Assert.Contains(Path.Combine(_dir, "fwx.hex") + " (0 bytes)", _output);
    }

    [Fact]
    public void MSP430()
    {
        Assert.Equal(0, _program.msp_program_application(_firmware, ref _output));
        Assert.Contains("Writing " + _firmware, _output);
        Assert.Throws<InvalidOperationException>(() => _program.msp_program_application(_firmware + ".missing", ref _output));
        Assert.Equal(0, _program.msp_check_for_programmer(ref _output));
        Assert.Contains("Found 1 FET", _output);
        Assert.Equal(0, _program.msp_check_for_chip(ref _output));
        Assert.Equal(0, _program.msp_reset(ref _output));
        Assert.EndsWith("Resetting device [VCC] ... done\n", _output);
    }

    [Fact]
    public void FTProg()
    {
        Environment.SetEnvironmentVariable("FTD2XX_DEVICES", "FT232R USB UART=COM7");
        Assert.Equal(0, _program.ftdi_program(_firmware, ref _output));
        Assert.Contains("with template " + _firmware, _output);
        Assert.Throws<InvalidOperationException>(() => _program.ftdi_program(_firmware + ".missing", ref _output));
        Assert.Equal(0, _program.ftdi_cycle(ref _output));
        Assert.Equal(0, _program.ftdi_check_for_chip(ref _output));
        Assert.Contains("Description: FT232R USB UART", _output);
        Assert.Equal(0, _program.ftdi_check_for_programmed_chip(ref _output));
        Assert.Equal(2, _program.ftdi_check_firmware(ref _output));

        Environment.SetEnvironmentVariable("FTD2XX_DEVICES", "AGPSII=COM7");
        // A chip whose description is already the unit's name gives -1, and a chip with the other
        // listed description gives -2.
        Assert.Equal(-1, _program.ftdi_check_for_programmed_chip(ref _output));
        Environment.SetEnvironmentVariable("FTD2XX_DEVICES", "XBEE=COM8");
        Assert.Equal(-2, _program.ftdi_check_for_programmed_chip(ref _output));
    }

    [Fact]
    public void XBee()
    {
        using (var link = new Link())
        using (var module = new XBeeModule())
        {
            module.Start(link.Dev);
            // The module answers at 9600 baud on the link's host end.
            Assert.Equal(0, _program.xbee_check_for_chip(link.Host, 9600));
            Assert.Equal(0, _program.xbee_program_application(_firmware, link.Host, 9600, ref _output));
            Assert.Throws<InvalidOperationException>(() => _program.xbee_program_application(_firmware + ".missing", link.Host, 9600, ref _output));
        }
        // A port with nothing behind it gives -2, while an open link with no module listening
        // gives -3.
        Assert.Equal(-2, _program.xbee_check_for_chip("/dev/ttyS9", 9600));
        using (var silent = new Link())
            Assert.Equal(-3, _program.xbee_check_for_chip(silent.Host, 9600));
    }
}
