/*
 * Test fixtures that stand in for hardware. Link starts socat to join two pseudo-terminals, so the
 * code under test and an emulated unit can talk. AGPSIISession pairs a Link with an AGPSIIUnit and
 * a host that connects to it. Dispose tears down in reverse: host session, then unit, then the
 * link and its files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Devices;

/// <summary>
/// A socat pair of pseudo-terminals of the test's own: the project opens Host, a unit Dev.
/// </summary>
public sealed class Link : IDisposable
{
    public readonly string Host, Dev;
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "link-" + Guid.NewGuid().ToString("N"));
    private readonly Process _socat;

    public Link(string host = null)
    {
        Directory.CreateDirectory(_dir);
        Host = host ?? Path.Combine(_dir, "COM5");
        Dev = Path.Combine(_dir, "unit.dev");
        // Raw mode with echo off keeps bytes from being altered or echoed back.
        _socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + Host + " pty,raw,echo=0,link=" + Dev) { UseShellExecute = false });
        // Waits up to 100 × 50 ms, about five seconds, for both links to appear, and carries on
        // without error if they never do.
        for (int i = 0; i < 100 && !(File.Exists(Host) && File.Exists(Dev)); i++)
            Thread.Sleep(50);
    }

    public void Dispose()
    {
        if (!_socat.HasExited) _socat.Kill();
        _socat.WaitForExit();
        // Host is deleted on its own because a caller may place it outside _dir.
        File.Delete(Host);
        Directory.Delete(_dir, true);
    }
}

/// <summary>
/// An AGPSII unit on a link of its own, and the host's session with it.
/// </summary>
public sealed class AGPSIISession : IDisposable
{
    public readonly Link Link = new Link();
    public readonly AGPSIIUnit Unit;
    public readonly AGPSII.AGPSII Host = new AGPSII.AGPSII();

    public AGPSIISession(bool connect = true, params string[] options)
    {
        var parsed = new Dictionary<string, string>();
        // Options are flat name/value pairs, and a trailing name with no value maps to "":
        // ("--log", "x", "--quiet") gives --log=x and --quiet="".
        for (int i = 0; i < options.Length; i += 2)
            parsed[options[i]] = i + 1 < options.Length ? options[i + 1] : "";
        Unit = new AGPSIIUnit(parsed);
        Unit.Start(Link.Dev);
        if (connect && Host.Connect(Link.Host) != AGPSII.ConnectStatus.CS_OK)
            throw new InvalidOperationException("the unit did not connect");
    }

    public void Dispose()
    {
        // The host session is closed before the unit it talks to is stopped.
        Host.DisconnectNoReboot();
        Unit.Dispose();
        Link.Dispose();
    }
}
