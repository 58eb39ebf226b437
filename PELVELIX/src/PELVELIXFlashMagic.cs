/*
 * Keeps one FlashMagic connection open for the object's lifetime. The constructor connects,
 * picking the port itself when given "Auto"; the methods read or write regions of device flash;
 * Dispose disconnects once. The configuration occupies the 4 KB at 0x8000 and the audio image
 * starts at 0x9000. Writes convert a binary stream into an Intel HEX file at that base address in
 * a temporary file, then erase, program and verify it the same way as a firmware file. Progress
 * from every library call is raised through ProgressChanged.
 */
using System;
using System.Linq;
using FlashMagicARMCortexNET;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace PELVELIX
{
    public class PELVELIXFlashMagic : IDisposable
    {
        public class PELVELIXFlashMagicProgressChangedDetails : EventArgs
        {
            private string _message;
            private int _percent;

            public string Message { get { return _message; } }
            public int Percent { get { return _percent; } }

            public PELVELIXFlashMagicProgressChangedDetails(string message, int percent = 0)
            {
                _message = message;
                _percent = percent;
            }
        };
        public delegate void PELVELIXFlashMagicProgressChangedEvent(object sender, PELVELIXFlashMagicProgressChangedDetails e);
        public event PELVELIXFlashMagicProgressChangedEvent ProgressChanged;

        private FlashMagic _fm = new FlashMagic();
        private bool _isConnected = false;

        public PELVELIXFlashMagic(string comportname = "Auto")
        {
            _fm.SetAutobaudConfiguration(200, 200, 50);
            _fm.SetTimeouts(5000000, 5000000);
            _fm.Connect(_getCOMOptions(comportname));
            _isConnected = true;
        }

        /// <summary>
        /// First reads 512 bytes to get the header, then rereads the whole image from 0x9000 with
        /// one extra 256-byte block; a header ending at 8192 leads to an 8448-byte read.
        /// </summary>
        public byte[] ReadAudio()
        {
            var p = new FlashMagic.PROGRESSFUNC(_fm_OnProgress);
            var tmp = new byte[512];
            // End addresses are inclusive, hence the -1: 512 bytes span 0x9000 through 0x91FF.
            _fm.ReadDataToBuffer(0x9000, (uint)(0x9000 + tmp.Length - 1), tmp, p);
            var retval = new byte[AudioImage.GetLengthFromHeader(tmp) + 256];
            if (retval.Length > 0) _fm.ReadDataToBuffer(0x9000, (uint)(0x9000 + retval.Length - 1), retval, p);
            return retval;
        }

        public byte[] ReadConfig()
        {
            var p = new FlashMagic.PROGRESSFUNC(_fm_OnProgress);
            var retval = new byte[0x1000];
            // 0x8000 through 0x8fff inclusive is exactly 0x1000 bytes, the size of retval.
            _fm.ReadDataToBuffer(0x8000, 0x8fff, retval, p);
            return retval;
        }

        public void WriteConfig(Stream s)
        {
            var tmpfile = Path.GetTempFileName();
            using (var hexf = new FileStream(tmpfile, FileMode.Create))
            {
                // The stream's bytes are placed at 0x8000; the using block closes the hex file
                // before FlashMagic reads it.
                IntelHexConverter.BinToHEX(s, hexf, 0x8000);
            }
            _writeHEXFile(tmpfile);            
            File.Delete(tmpfile);
        }

        public void WriteAudio(Stream s)
        {
            var tmpfile = Path.GetTempFileName();
            using (var hexf = new FileStream(tmpfile, FileMode.Create))
            {
                // Same as WriteConfig, but based at the audio region.
                IntelHexConverter.BinToHEX(s, hexf, 0x9000);
            }
            _writeHEXFile(tmpfile);
            File.Delete(tmpfile);
        }

        public void WriteFirmware(String hexfile)
        {
            _writeHEXFile(hexfile);
        }

        public void EraseConfiguration()
        {
            // The same erase as Firmware.EraseConfig, run on the already open connection.
            _fm.Erase(EraseTypes.ALL, 256, 1);
        }

        public void Dispose()
        {
            // The flag makes repeated Dispose calls disconnect only once.
            if (_isConnected)
            {
                _fm.Disconnect();
                _isConnected = false;
            }
        }

        private int _fm_OnProgress(OperationStatus status, uint value, uint value2, object callbackparam)
        {
            if (ProgressChanged != null)
                ProgressChanged(callbackparam, new PELVELIXFlashMagicProgressChangedDetails(status.ToString() + String.Format(" 0x{0:X}", value)));
            return 1;
        }

        private COMOptions _getCOMOptions(string comportname)
        {
            // "Auto" is replaced by whatever port name SerialComm.FindAGPSCOMPort returns, which
            // is then waited for like any other name.
            if (comportname == "Auto")
                comportname = SerialComm.FindAGPSCOMPort();
            _checkForCOMPort(comportname);
            // Unlike the static Firmware options, these also set highspeed and osc, and use 200
            // for hwt1.
            return new COMOptions
            {
                baudrate = 230400,
                highspeed = 1,
                osc = 14.768,
                hwconfig = HardwareConfigurations.HWConfigBootDtr,
                interfacetype = Interfaces.Blocking,
                hwt1 = 200,
                hwt2 = 100,
                port = comportname,
                selecteddevice = Devices.LPC2101_2_3
            };
        }


        private void _checkForCOMPort(string comportname)
        {
            int tries = 20;
            // Polls every 500 ms; the post-decrement compare allows 22 sleeps, about 11 seconds,
            // before throwing.
            while (!SerialPort.GetPortNames().Contains(comportname))
            {
                Thread.Sleep(500);
                if (tries-- < 0)
                    throw new IOException("Unable to find COM port.");
            }
        }

        private void _writeHEXFile(string hexfilepath)
        {
            var p = new FlashMagic.PROGRESSFUNC(_fm_OnProgress);
            // Erase, program and verify use the same hex file; Program2 finishes with Reset, where
            // Firmware.Flash uses DoNothing.
            _fm.Erase(EraseTypes.BLANK, 0, 1, p, null, hexfilepath);
            _fm.Program2(hexfilepath, 0, 0, 0, 1, null, ProgrammingFinishingOptions.Reset, ProgrammingOptions.NotProductionMode, p);
            _fm.Verify(hexfilepath, 1, p);
        }


    }
}
