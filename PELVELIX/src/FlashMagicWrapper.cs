/*
 * Flashes a hex file onto an LPC2101/2/3 device, or erases its configuration, over a serial port
 * through the FlashMagic library. Each call waits for the port to appear, connects, does its work
 * and disconnects in a finally block. Library progress goes out through the static ProgressChanged
 * event as the status name plus the value in hex. ProgressChangedDetails carries that text; its
 * Percent stays 0 here because only a message is passed.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using FlashMagicARMCortexNET;

namespace PELVELIX
{
    public class ProgressChangedDetails : EventArgs
    {
        private string _message;
        private int _percent;

        public string Message { get { return _message; } }
        public int Percent { get { return _percent; } }

        public ProgressChangedDetails(string message, int percent = 0)
        {
            _message = message;
            _percent = percent;
        }
    };

    public delegate void ProgressChangedEvent(object sender, ProgressChangedDetails e);

    /// <summary>
    /// Static equivalent of PELVELIXFlashMagic that connects and disconnects on every call.
    /// </summary>
    [Obsolete("Use the PELVELIXFlashMagic class instead")]
    public class Firmware
    {
        public static event ProgressChangedEvent ProgressChanged;

        /// <summary>
        /// Fixed settings: 230400 baud, blocking interface, and the HWConfigBootDtr hardware
        /// configuration with 100 ms for both hwt values.
        /// </summary>
        static COMOptions _getCOMOptions(string comportname)
        {
            return new COMOptions
            {
                baudrate = 230400,
                port = comportname,
                selecteddevice = Devices.LPC2101_2_3,
                clocks = 0,
                halfduplex = 0,
                hwconfig = HardwareConfigurations.HWConfigBootDtr,
                hwt1 = 100,
                hwt2 = 100,
                interfacetype = Interfaces.Blocking
            };
        }

        /// <summary>
        /// Same 500 ms polling as PELVELIXFlashMagic, about 11 seconds in total.
        /// </summary>
        static void _checkForCOMPort(string comportname)
        {
            int tries = 20;
            while (!SerialPort.GetPortNames().Contains(comportname))
            {
                Thread.Sleep(500);
                // The post-decrement compare lets tries run from 20 down to -1, giving 22 sleeps
                // before the exception.
                if (tries-- < 0)
                    throw new IOException("Unable to find COM port.");
            }
        }

        public static void Flash(string hexfile, string comportname, object sender)
        {
            _checkForCOMPort(comportname);
            var fm = new FlashMagic();
            fm.SetAutobaudConfiguration(200, 200, 50);
            try
            {
                fm.Connect(_getCOMOptions(comportname));
                // Timeouts are set after Connect here, unlike PELVELIXFlashMagic.
                fm.SetTimeouts(4, 60);
                // Erase, program and verify run in this order on one connection, each passing
                // sender as the callback parameter so handlers receive the caller's object.
                fm.Erase(EraseTypes.BLANK, 0, 1, new FlashMagic.PROGRESSFUNC(_fmProgress), sender, hexfile);
                fm.Program(hexfile, 0, 0, 0, 1, null, null, 0, ProgrammingFinishingOptions.DoNothing, ProgrammingOptions.NotProductionMode, new FlashMagic.PROGRESSFUNC(_fmProgress), sender);
                fm.Verify(hexfile, 1, new FlashMagic.PROGRESSFUNC(_fmProgress), sender);
            }
            finally
            {
                // Disconnect runs even if a step throws, so the port is released.
                fm.Disconnect();
            }
        }

        public static void EraseConfig(string comportname)
        {
            _checkForCOMPort(comportname);
            var fm = new FlashMagic();
            fm.SetAutobaudConfiguration(200, 200, 50);
            try
            {
                fm.Connect(_getCOMOptions(comportname));
                fm.SetTimeouts(4, 60);
                // No progress callback is passed, so ProgressChanged doesn't fire during this
                // erase.
                fm.Erase(EraseTypes.ALL, 256, 1);
            }
            finally
            {
                fm.Disconnect();
            }
        }

        /// <summary>
        /// The message is the status name followed by the value in uppercase hex; value 26 gives "
        /// 0x1A". Value2 is not reported, and every call returns 1.
        /// </summary>
        private static int _fmProgress(OperationStatus Status, uint Value, uint Value2, object CallbackParam)
        {
            if (ProgressChanged != null)
                ProgressChanged(CallbackParam, new ProgressChangedDetails(Status.ToString() + String.Format(" 0x{0:X}", Value)));
            return 1;
        }
    }
}
