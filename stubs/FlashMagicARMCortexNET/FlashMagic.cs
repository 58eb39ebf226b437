// Stand-in for the Flash Magic ISP library (FlashMagicARMCortexNET), which is not on these
// machines. Only the types and members PELVELIXFlashMagic and Firmware call. The part's flash is
// kept in memory per port for the life of the process; Intel HEX files are parsed here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace FlashMagicARMCortexNET
{
    public enum Devices { LPC2101_2_3 }

    public enum HardwareConfigurations { HWConfigBootDtr }

    public enum Interfaces { Blocking }

    public enum EraseTypes { BLANK, ALL }

    public enum ProgrammingFinishingOptions { DoNothing, Reset }

    public enum ProgrammingOptions { NotProductionMode }

    public enum OperationStatus { Erasing, Programming, Verifying, Reading }

    public class COMOptions
    {
        public int baudrate;
        public string port;
        public Devices selecteddevice;
        public int clocks;
        public int halfduplex;
        public int highspeed;
        public double osc;
        public HardwareConfigurations hwconfig;
        public int hwt1;
        public int hwt2;
        public Interfaces interfacetype;
    }

    public class FlashMagic
    {
        public delegate int PROGRESSFUNC(OperationStatus Status, uint Value, uint Value2, object CallbackParam);

        // 0x9000 + the audio image's largest size (220000) + one 256-byte block.
        public const int FLASH_SIZE = 0x9000 + 220000 + 256;
        private const int SECTOR_SIZE = 0x1000;

        private static readonly Dictionary<string, byte[]> _flashes = new Dictionary<string, byte[]>();

        private byte[] _flash;

        public void SetAutobaudConfiguration(int retries, int delay, int timeout)
        {
        }

        public void SetTimeouts(int timeout1, int timeout2)
        {
        }

        /// <summary>
        /// Here the port must be an existing file path, and the flash image lives in memory per
        /// port name for the rest of the process. The library instead opens a serial link to the
        /// part.
        /// </summary>
        public void Connect(COMOptions options)
        {
            if (options.port == null || !File.Exists(options.port))
                throw new IOException("Unable to open port " + options.port);
            lock (_flashes)
            {
                if (!_flashes.TryGetValue(options.port, out _flash))
                {
                    _flash = new byte[FLASH_SIZE];
                    _erase(0, FLASH_SIZE);
                    _flashes[options.port] = _flash;
                }
            }
        }

        public void Disconnect()
        {
            _flash = null;
        }

        /// <summary>
        /// BLANK clears the 4 KB sectors that the HEX file touches, ALL the whole flash.
        /// </summary>
        public void Erase(EraseTypes type, int start, int count, PROGRESSFUNC progress = null, object callbackparam = null, string hexfile = null)
        {
            if (type == EraseTypes.ALL)
            {
                _erase(0, FLASH_SIZE);
                _report(progress, OperationStatus.Erasing, 0, callbackparam);
                return;
            }
            foreach (var record in _parseHex(hexfile))
            {
                uint sector = record.Key / SECTOR_SIZE * SECTOR_SIZE;
                uint last = (uint)(record.Key + record.Value.Length - 1) / SECTOR_SIZE * SECTOR_SIZE;
                for (; sector <= last; sector += SECTOR_SIZE)
                {
                    _erase((int)sector, SECTOR_SIZE);
                    _report(progress, OperationStatus.Erasing, sector, callbackparam);
                }
            }
        }

        public void Program(string hexfile, int a, int b, int c, int d, string e, string f, int g, ProgrammingFinishingOptions finish, ProgrammingOptions options, PROGRESSFUNC progress, object callbackparam)
        {
            Program2(hexfile, a, b, c, d, e, finish, options, progress, callbackparam);
        }

        /// <summary>
        /// The finishing option is ignored here, so Reset does not restart anything.
        /// </summary>
        public void Program2(string hexfile, int a, int b, int c, int d, string e, ProgrammingFinishingOptions finish, ProgrammingOptions options, PROGRESSFUNC progress, object callbackparam = null)
        {
            foreach (var record in _parseHex(hexfile))
            {
                Array.Copy(record.Value, 0, _flash, record.Key, record.Value.Length);
                _report(progress, OperationStatus.Programming, record.Key, callbackparam);
            }
        }

        public void Verify(string hexfile, int mode, PROGRESSFUNC progress, object callbackparam = null)
        {
            foreach (var record in _parseHex(hexfile))
            {
                for (int i = 0; i < record.Value.Length; i++)
                    if (_flash[record.Key + i] != record.Value[i])
                        throw new InvalidOperationException(String.Format("Verify failed at 0x{0:X}", record.Key + i));
                _report(progress, OperationStatus.Verifying, record.Key, callbackparam);
            }
        }

        /// <summary>
        /// Copies start..end inclusive into buffer.
        /// </summary>
        public void ReadDataToBuffer(uint start, uint end, byte[] buffer, PROGRESSFUNC progress)
        {
            Array.Copy(_flash, start, buffer, 0, end - start + 1);
            _report(progress, OperationStatus.Reading, start, null);
        }

        private void _erase(int start, int length)
        {
            for (int i = start; i < start + length && i < _flash.Length; i++)
                _flash[i] = 0xFF;
        }

        private static void _report(PROGRESSFUNC progress, OperationStatus status, uint address, object callbackparam)
        {
            if (progress != null)
                progress(status, address, 0, callbackparam);
        }

        /// <summary>
        /// The data records of an Intel HEX file with their full addresses, after extended linear
        /// address records; stops at the end-of-file record.
        /// </summary>
        private static List<KeyValuePair<uint, byte[]>> _parseHex(string hexfile)
        {
            var records = new List<KeyValuePair<uint, byte[]>>();
            uint upper = 0;
            foreach (var raw in File.ReadAllLines(hexfile))
            {
                var line = raw.Trim();
                if (!line.StartsWith(":")) continue;
                int count = int.Parse(line.Substring(1, 2), NumberStyles.HexNumber);
                uint address = uint.Parse(line.Substring(3, 4), NumberStyles.HexNumber);
                int type = int.Parse(line.Substring(7, 2), NumberStyles.HexNumber);
                var data = new byte[count];
                for (int i = 0; i < count; i++)
                    data[i] = byte.Parse(line.Substring(9 + 2 * i, 2), NumberStyles.HexNumber);
                if (type == 0)
                    records.Add(new KeyValuePair<uint, byte[]>((upper << 16) + address, data));
                else if (type == 4)
                    upper = (uint)(data[0] << 8 | data[1]);
                else if (type == 1)
                    break;
            }
            return records;
        }
    }
}
