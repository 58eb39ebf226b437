/*
 * Drives the device through one FTDI handle with newline-terminated ASCII commands; most replies
 * are a single line compared against OK. Open must run first, since every other method uses the
 * handle it creates. WriteData selects a memory region with an init command and then streams
 * acknowledged 256-byte blocks. ReadData asks for a configuration block count and then reads that
 * many raw blocks. GetLog turns the device's one-line log into CSV text.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using FTD2XX_NET;

namespace PELVELIX
{
	/* This is a serial interface class for PELVELIX
	 * It can run commands that put the PELVELIX in a special state to do something
	 */
	/// <summary>
	/// Wraps the FTDI D2XX handle for the loader's line-based command protocol at 115200 8N1.
	/// </summary>
	public class SerialComm : IDisposable
	{
		/// <summary>
		/// WriteData and ReadData both reject ExternalLog.
		/// </summary>
		public enum Memory : int {
			InternalConfig = 0,
			InternalAudio = 1,
			ExternalAudio = 2,
			ExternalLog = 3 }

		/* This section defines commands */
		/* These will be sent as a line, then a \n */
		private const string C_INITCONFIG = "fsinit\n0";
		private const string C_INITFS = "fsinit\n1";
		private const string C_INITFSEX = "fsinit\n2";
		private const string C_WRITEBLOCK	= "wblock";
		private const string OKRESPONSE		= "OK";
		private const string C_CLEARLOG = "clearlog";
		private const string C_SHOWLOG = "log";
		/* END Commands */

		private FTDI _FTDIDevice;
		public  event ProgressChangedEvent ProgressChanged;
		/// <summary>
		/// Opens the first device matching the description and returns its COM port; none of the
		/// status codes are checked.
		/// </summary>
		public static string FindAGPSCOMPort()
		{
			FTDI tdev = new FTDI();
		
			uint devcount = 0;
			tdev.GetNumberOfDevices(ref devcount);

			FTDI.FT_DEVICE_INFO_NODE[] list = new FTDI.FT_DEVICE_INFO_NODE[devcount];
			tdev.GetDeviceList(list);
			
			/* Open the connection on correct node*/
			
			tdev.OpenByDescription("Advisor");
			string comport = string.Empty;
			
			tdev.GetCOMPort( out comport );
			tdev.Close();
			return comport;
		}
		public void Open(bool reset = true)
		{
			Open(FindAGPSCOMPort(), reset);
		}
		public void Open(string port, bool reset = true)
		{
			_FTDIDevice = new FTDI();
		
			uint devcount = 0;
			_FTDIDevice.GetNumberOfDevices(ref devcount);
			
			// With no devices, this throws before any open is tried.
			if (devcount < 1)
				throw new IOException("No FTDI devices connected.");

			FTDI.FT_DEVICE_INFO_NODE[] list = new FTDI.FT_DEVICE_INFO_NODE[devcount];
			_FTDIDevice.GetDeviceList(list);
			
			/* Open the connection on correct node*/
			
			_FTDIDevice.OpenByDescription("Advisor");
			string comport = string.Empty;
			
			_FTDIDevice.GetCOMPort( out comport );
			// When the requested port is not the Advisor's, the adapter on that port is opened.
			for (int i = 0; comport != port && i < list.Length; i++)
			{
				_FTDIDevice.OpenByLocation(list[i].LocId);
				_FTDIDevice.GetCOMPort( out comport );
			}
			// If no listed adapter reports the requested port, this falls back to the device found
			// by description.
			if (comport != port) _FTDIDevice.OpenByDescription("Advisor");
			
			_FTDIDevice.SetBaudRate(115200);
			_FTDIDevice.SetFlowControl(0, 0, 0);
			// Reads and writes time out after 10 s; _readLine turns an empty read into a
			// TimeoutException.
			_FTDIDevice.SetTimeouts(10000, 10000);
			_FTDIDevice.SetDataCharacteristics(8, 0, 0);
			
			if (reset) ResetDevice();
		}
		public void Close()
		{
			if (_FTDIDevice != null)
			{
				_FTDIDevice.Close();
			}
		}
		#region Directives
		public string GetTime()
		{
			_writeLine("get\ntime");
			return _readLine();
		}
		[Obsolete ("Use PELVELIXFlashmagic instead.")]
		public string GetHWSerial()
		{
			_writeLine("get\nserialno");
			return _readLine();
		}
		public string GetVersion()
		{
			_writeLine("get\nversion");
			return _readLine();
		}
		public int GetSetting(string name)
		{
			_writeLine(String.Format ("get\n{0}", name));
			int value;
			if (!Int32.TryParse(_readLine(), out value)) throw new IOException("Invalid value.");
			return value;
		}
		public void SendSetting(string name, int value)
		{
			_writeLine(String.Format ("set\n{0}\n{1}", name, value));
			if (_readLine() != OKRESPONSE) throw new IOException("Bad response.");
		}
		public void SendTime(DateTime time)
		{
			// Fields are sent one per line, in the order month, day, year, hour, minute, second.
			_writeLine(String.Format ("set\ntime\n{0}\n{1}\n{2}\n{3}\n{4}\n{5}", time.Month, time.Day, time.Year, time.Hour, time.Minute, time.Second));
			if (_readLine() != OKRESPONSE) throw new IOException("Bad response.");
		}
		public void SendTime()
		{
			SendTime(DateTime.Now);
		}

		/// <summary>
		/// Drops RTS, then pulses DTR high and low with 100 ms pauses, about 300 ms in total.
		/// </summary>
		public void ResetDevice()
		{
			_FTDIDevice.SetRTS(false);
			System.Threading.Thread.Sleep(100);
			_FTDIDevice.SetDTR(true);
			System.Threading.Thread.Sleep(100);
			_FTDIDevice.SetDTR(false);
			System.Threading.Thread.Sleep(100);
		}
		private void _write(byte[] data)
		{
			uint written = 0;
			_FTDIDevice.Write(data, data.Length, ref written);
			if (written != data.Length) throw new IOException("Unable to write.");
		}
		private void _writeLine(string str)
		{
			Debug.WriteLine(str, "Serial ");
			byte[] data = Encoding.ASCII.GetBytes(str + "\n");
			uint written = 0;
			// Purge(1) clears the receive buffer, so leftover bytes are not taken as the reply to
			// this command. Unlike _write, this does not check how many bytes were written.
			_FTDIDevice.Purge(1);
			_FTDIDevice.Write(data, data.Length, ref written);
		}
		private byte[] _read(uint toread)
		{
			byte[] data = new byte[toread];
			uint read = 0;
			_FTDIDevice.Read(data, toread, ref read);
			if (read != toread) throw new IOException("Unable to read.");
			return data;
		}
		/// <summary>
		/// Reads one byte at a time until \n. The newline is dropped, and any \r stays in the
		/// returned string.
		/// </summary>
		private string _readLine()
		{
			List<byte> readBuffer = new List<byte>();
			byte[] next = new byte[1];
			while (true)
			{
				uint read = 0;
				_FTDIDevice.Read(next, 1, ref read);
				if (next[0] == Encoding.ASCII.GetBytes("\n")[0]) break;
				if (read == 0)
					throw new TimeoutException();
				readBuffer.Add(next[0]);
			}
			string outstr =  Encoding.ASCII.GetString(readBuffer.ToArray());
				Debug.WriteLine(outstr, "PELVELIX  ");
			return outstr;
		}
		#endregion
		#region Filesystem
		private void _initFilesystem()
		{
			_writeLine(C_INITFS);
			if (_readLine() != OKRESPONSE)
				throw new IOException("Bad response.");
		}
		private void _initConfigFilesystem()
		{
			_writeLine(C_INITCONFIG);
			if (_readLine() != OKRESPONSE)
				throw new IOException("Bad response.");
		}
		private void _initEXFilesystem()
		{
			_writeLine(C_INITFSEX);
			if (_readLine() != OKRESPONSE)
				throw new IOException("Bad response.");
		}
		#endregion
		#region Log
		public void ClearLog()
		{
			_writeLine(C_CLEARLOG);
			if (_readLine() != OKRESPONSE)
				throw new IOException("Bad response.");
			
		}
		public string GetLog()
		{
			_writeLine(C_SHOWLOG);
			// The log comes as one long line, so the read timeout is raised to 120 s while it
			// arrives and then restored, also when the read fails.
			_FTDIDevice.SetTimeouts(120000, 10000);
			string rawLog;
			try { rawLog = _readLine(); }
			finally { _FTDIDevice.SetTimeouts(10000, 10000); }
			// Entries are separated by '|'; within an entry, fields are separated by spaces, and
			// the first field is a packed decimal stamp.
			StringReader rawReader = new StringReader(rawLog.Replace('|', '\n'));
			StringWriter writer = new StringWriter();
			writer.Write("Date,Hour,Boots,Conflicts,Minvol,Maxvol,Shortpress,Extendedpress,SyncCall\n");
			while (true)
			{
				string line = rawReader.ReadLine();
				if (line == null) {break;}
				
				string[] items = line.Split(' ');
				UInt32 stamp = UInt32.Parse(items[0]);
				// The stamp packs one byte each for years after 2000, month, day and hour, from
				// high to low. For example, 0x0102030A gives year offset 1, month 2, day 3 and
				// hour 10.
				int year = (int)((stamp & 0xFF000000) >> 24) + 2000;
				int month = (int)((stamp & 0x00FF0000) >> 16);
				int day = (int)((stamp & 0x0000FF00) >> 8);
				int hour = (int)( stamp & 0x000000FF);
				writer.Write(String.Format("{0}/{1}/{2},{3}", month, day, year, hour));
				
				// The remaining fields are copied unchanged; their number is not checked against
				// the header.
				for (int i = 1; i < items.Length; i++)
					writer.Write("," + items[i]);
				writer.WriteLine();
			}
			return writer.ToString();
		}
		#endregion
		#region Data I/O
		public void WriteData(Memory destination, BinaryReader br)
		{
			switch (destination)
			{
				case Memory.InternalConfig:
					_initConfigFilesystem();
					break;
				case Memory.InternalAudio:
					_initFilesystem();
					break;
				case Memory.ExternalAudio:
					System.Threading.Thread.Sleep(5000);
					_initEXFilesystem();
					break;
				default:
					throw new InvalidOperationException("Bad destination for write.");
			}
			
			while (br.BaseStream.Position != br.BaseStream.Length)
			{
				// Sends 256-byte blocks, and each one must be acknowledged with OK. A shorter
				// trailing block is padded with 0xFF to 256 bytes.
				byte[] data = br.ReadBytes(256);
				int read = data.Length;
				Array.Resize(ref data, 256);
				for (; read < 256; read++) data[read] = 0xFF;
				_sendBlock(data);
				// Progress is Position * 100 / Length, truncated. For a 600-byte input, the first
				// block reports 25600 / 600 = 42.
				if (ProgressChanged != null ) {ProgressChanged( this, new ProgressChangedDetails("", (int)((br.BaseStream.Position * 100.0)/br.BaseStream.Length))); };
			}
		}
		public void WriteData(Memory destination, byte[] outdata)
		{
			WriteData(destination, new BinaryReader( new MemoryStream(outdata) ));
		}
		/// <summary>
		/// The reply is the number of 256-byte blocks that follow, in decimal.
		/// </summary>
		private int _startReadInternalConfig()
		{
			_writeLine("rconfig");
			int blockcount;
			if (!Int32.TryParse(_readLine(), out blockcount)) throw new IOException("Invalid value.");
			return blockcount;
		}
		public byte[] ReadData(Memory source)
		{
			int blockstoread = 0;
			switch (source)
			{
				case Memory.InternalConfig:
					blockstoread = _startReadInternalConfig();
					break;
				case Memory.InternalAudio:
				case Memory.ExternalAudio:
					throw new NotSupportedException();
				default:
					throw new InvalidOperationException("Bad destination for write.");
			}
			byte[] inblock = new byte[256];
			MemoryStream received = new MemoryStream();
			BinaryWriter bw = new BinaryWriter(received);
			for (; blockstoread > 0; blockstoread--)
			{
				
				uint read = 0;
				_FTDIDevice.Read(inblock, (uint)inblock.Length, ref read);
				// Each block must arrive whole within the read timeout, so the result is always
				// blockcount × 256 bytes.
				if (read < 256) throw new IOException("Expected more data from PELVELIX.");
					bw.Write(inblock, 0, (int)read);
			}
			received.Seek(0, System.IO.SeekOrigin.Begin);
			return new BinaryReader(received).ReadBytes((int)received.Length);
		}
		
		/// <summary>
		/// _write checks that the whole block was sent; then the device must answer OK before the
		/// next block.
		/// </summary>
		private void _sendBlock(byte[] data)
		{
			_write(data);
			if (_readLine() != OKRESPONSE)
				throw new IOException("Bad response.");
		}
		#endregion
		/// <summary>
		/// Close leaves _FTDIDevice set, so calling Dispose again closes the same handle again.
		/// </summary>
		public void Dispose()
		{
			Close();
		}
	}
}
