// Stand-in for FTDI's D2XX .NET wrapper (FTD2XX_NET), which is not on these machines. Only the
// members the parts call. The adapters on the bus come from FTD2XX_DEVICES
// ("Description=port;Description=port"): entry i is an FT232R with SerialNumber FT000i and LocId
// i+1, and its data goes over a serial port opened on that port.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;

namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS
        {
            FT_OK,
            FT_INVALID_HANDLE,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED,
            FT_IO_ERROR,
        }

        public enum FT_DEVICE
        {
            FT_DEVICE_BM,
            FT_DEVICE_AM,
            FT_DEVICE_100AX,
            FT_DEVICE_UNKNOWN,
            FT_DEVICE_2232,
            FT_DEVICE_232R,
        }

        public class FT_DEVICE_INFO_NODE
        {
            public FT_DEVICE Type;
            public uint LocId;
            public string SerialNumber;
            public string Description;
        }

        public class FT232R_EEPROM_STRUCTURE
        {
            public string Manufacturer = "FTDI";
            public string Description;
            public bool SerNumEnable = true;
        }

        // EEPROM contents written in this process, by adapter index.
        private static readonly Dictionary<int, FT232R_EEPROM_STRUCTURE> _eeproms = new Dictionary<int, FT232R_EEPROM_STRUCTURE>();

        private int _index = -1;
        private string _port;
        private SerialPort _sp;
        private int _readTimeout = 300;

        private static List<KeyValuePair<string, string>> _devices()
        {
            var list = new List<KeyValuePair<string, string>>();
            var spec = Environment.GetEnvironmentVariable("FTD2XX_DEVICES") ?? "";
            foreach (var entry in spec.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = entry.IndexOf('=');
                list.Add(new KeyValuePair<string, string>(entry.Substring(0, eq), entry.Substring(eq + 1)));
            }
            return list;
        }

        private static FT_DEVICE_INFO_NODE _node(int i, string description)
        {
            FT232R_EEPROM_STRUCTURE ee;
            lock (_eeproms)
                if (_eeproms.TryGetValue(i, out ee))
                    description = ee.Description;
            return new FT_DEVICE_INFO_NODE { Type = FT_DEVICE.FT_DEVICE_232R, LocId = (uint)(i + 1), SerialNumber = "FT000" + i, Description = description };
        }

        /// <summary>
        /// A match only records the port name. The serial port opens later, on the first setting,
        /// read or write call, so a missing or busy port fails there and not here. The real
        /// wrapper's Open calls open the device itself.
        /// </summary>
        private FT_STATUS _open(Func<FT_DEVICE_INFO_NODE, bool> match)
        {
            var devices = _devices();
            for (int i = 0; i < devices.Count; i++)
            {
                if (match(_node(i, devices[i].Key)))
                {
                    Close();
                    _index = i;
                    _port = devices[i].Value;
                    return FT_STATUS.FT_OK;
                }
            }
            return FT_STATUS.FT_DEVICE_NOT_FOUND;
        }

        private SerialPort _serial()
        {
            if (_sp == null)
            {
                _sp = new SerialPort(_port, 115200, Parity.None, 8, StopBits.One);
                _sp.Open();
            }
            return _sp;
        }

        public FT_STATUS GetNumberOfDevices(ref uint devcount)
        {
            devcount = (uint)_devices().Count;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            var devices = _devices();
            for (int i = 0; i < devices.Count && i < devicelist.Length; i++)
                devicelist[i] = _node(i, devices[i].Key);
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenByDescription(string description)
        {
            return _open(n => n.Description == description);
        }

        public FT_STATUS OpenBySerialNumber(string serialnumber)
        {
            return _open(n => n.SerialNumber == serialnumber);
        }

        public FT_STATUS OpenByLocation(uint location)
        {
            return _open(n => n.LocId == location);
        }

        public FT_STATUS GetCOMPort(out string comportname)
        {
            comportname = _port ?? string.Empty;
            return _port == null ? FT_STATUS.FT_INVALID_HANDLE : FT_STATUS.FT_OK;
        }

        public FT_STATUS Close()
        {
            if (_sp != null)
                _sp.Close();
            _sp = null;
            _port = null;
            _index = -1;
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// In this stub the call only closes the handle, with no USB re-enumeration, unlike the
        /// real call.
        /// </summary>
        public FT_STATUS CyclePort()
        {
            return Close();
        }

        public FT_STATUS ReadFT232REEPROM(FT232R_EEPROM_STRUCTURE ee2232r)
        {
            if (_index < 0) return FT_STATUS.FT_DEVICE_NOT_OPENED;
            var node = _node(_index, _devices()[_index].Key);
            FT232R_EEPROM_STRUCTURE stored;
            lock (_eeproms)
                _eeproms.TryGetValue(_index, out stored);
            // Only Manufacturer, SerNumEnable and Description are filled in here. Every other
            // field of the caller's object keeps its value, whereas the real call reads the EEPROM
            // from the chip.
            ee2232r.Manufacturer = stored != null ? stored.Manufacturer : ee2232r.Manufacturer;
            ee2232r.SerNumEnable = stored != null ? stored.SerNumEnable : ee2232r.SerNumEnable;
            ee2232r.Description = node.Description;
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// The three fields are kept only in this process's memory and are lost when it exits. The
        /// real call writes the chip's EEPROM.
        /// </summary>
        public FT_STATUS WriteFT232REEPROM(FT232R_EEPROM_STRUCTURE ee2232r)
        {
            if (_index < 0) return FT_STATUS.FT_DEVICE_NOT_OPENED;
            lock (_eeproms)
                _eeproms[_index] = new FT232R_EEPROM_STRUCTURE { Manufacturer = ee2232r.Manufacturer, Description = ee2232r.Description, SerNumEnable = ee2232r.SerNumEnable };
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS SetBaudRate(uint baudrate)
        {
            _serial().BaudRate = (int)baudrate;
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// In this stub, stopbits and parity are ignored and the port keeps one stop bit and no
        /// parity, unlike the real call, which sets them.
        /// </summary>
        public FT_STATUS SetDataCharacteristics(byte databits, byte stopbits, byte parity)
        {
            _serial().DataBits = databits;
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// In this stub, all arguments are ignored and handshaking is always off, unlike the real
        /// call, which applies the requested flow control.
        /// </summary>
        public FT_STATUS SetFlowControl(ushort flowcontrol, byte xon, byte xoff)
        {
            _serial().Handshake = Handshake.None;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS SetTimeouts(uint readtimeout, uint writetimeout)
        {
            _readTimeout = (int)readtimeout;
            _serial().WriteTimeout = (int)writetimeout;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS SetDTR(bool enable)
        {
            _serial().DtrEnable = enable;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS SetRTS(bool enable)
        {
            _serial().RtsEnable = enable;
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// Bit 1 clears what has been received, bit 2 what waits to be sent.
        /// </summary>
        public FT_STATUS Purge(uint purgemask)
        {
            if ((purgemask & 1) != 0) _serial().DiscardInBuffer();
            if ((purgemask & 2) != 0) _serial().DiscardOutBuffer();
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Write(byte[] databuffer, int numbytestowrite, ref uint numbyteswritten)
        {
            _serial().Write(databuffer, 0, numbytestowrite);
            numbyteswritten = (uint)numbytestowrite;
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// Waits up to the read timeout for the bytes asked for and gives what arrived by then.
        /// </summary>
        public FT_STATUS Read(byte[] databuffer, uint numbytestoread, ref uint numbytesread)
        {
            var sp = _serial();
            var deadline = DateTime.UtcNow.AddMilliseconds(_readTimeout);
            int got = 0;
            while (got < numbytestoread && DateTime.UtcNow < deadline)
            {
                if (sp.BytesToRead > 0)
                    got += sp.Read(databuffer, got, Math.Min(sp.BytesToRead, (int)numbytestoread - got));
                else
                    Thread.Sleep(1);
            }
            numbytesread = (uint)got;
            return FT_STATUS.FT_OK;
        }
    }
}
