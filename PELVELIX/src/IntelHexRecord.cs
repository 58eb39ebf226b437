/*
 * Models one Intel HEX record, built either by parsing a text line or by the static factories for
 * data, extended-linear-address and end-of-file records. ToString renders the record as a colon
 * followed by uppercase hex for count, address, type, data and checksum. The factories compute the
 * checksum by summing that rendered text. The parsing constructor takes the checksum from the line
 * as given.
 */
using System;
using System.IO;

namespace PELVELIX
{
	public class IntelHexRecord
	{
		private const string DATARECORD		= "00";
		private const string EOFRECORD		= "01";
		private const string ESARECORD		= "02";
		private const string SSARECORD		= "03";
		private const string ELARECORD		= "04";
		private const string SLARECORD		= "05";

		/// <summary>
		/// Each value equals the type field of the record, so ToString can emit (int)_type
		/// directly; any other type code parses as Unknown.
		/// </summary>
		public enum RecordType : int
		{
			DATA = 0,
			EOF = 1,
			ESA = 2,
			SSA = 3,
			ELA = 4,
			SLA = 5,
			Unknown = 6
		}
		private RecordType _type;
		private ushort _addr;
		private ushort _bytecount;
		private byte[] _data;
		private ushort _checksum;

		public RecordType Type { get { return _type; } }
		public ushort Address { get { return _addr; } }
		public ushort ByteCount { get { return _bytecount; } }
		/// <summary>
		/// Returns a copy, so callers cannot change the record's bytes.
		/// </summary>
		public byte[] Data { get { byte[] a = new byte[_data.Length]; _data.CopyTo(a, 0); return a; } }

		private IntelHexRecord(byte bytecount, ushort address, RecordType type, byte[] data)
		{
			_addr = address;
			_bytecount = bytecount;
			_type = type;
			_data = data;
			// The checksum is zeroed first because _calculateChecksum sums the ToString output,
			// which ends with the current checksum pair; a zero pair adds nothing.
			_checksum = 0;
			_calculateChecksum();
		}
		public static IntelHexRecord DataRecord(ushort address, byte[] data)
		{
			// The count is cast to byte, so data must be at most 255 bytes.
			return new IntelHexRecord((byte)data.Length, address, RecordType.DATA, data);
		}
		public static IntelHexRecord EndOfFileRecord()
		{
			return new IntelHexRecord(0, 0, RecordType.EOF, new byte[0]);
		}
		public static IntelHexRecord ExtendedLinearAddressRecord(ushort address)
		{
			// The swap makes BitConverter.GetBytes, which is little-endian on usual hosts, produce
			// big-endian order: 0x0001 becomes 0x0100, giving bytes 00 01.
			address = (ushort)(((address >> 8) & 0xFF) | ((address << 8) & 0xFF00));
			return new IntelHexRecord(2, 0, RecordType.ELA, System.BitConverter.GetBytes(address));
		}

		/// <summary>
		/// Fields are read in a fixed order: the byte count comes first because _getData and
		/// _getChecksum compute their offsets from it. The colon is not checked, and neither is the
		/// checksum.
		/// </summary>
		public IntelHexRecord(string record)
		{
			_getByteCount(record);
			_getAddress(record);
			_getType(record);
			_getData(record);
			_getChecksum(record);
		}

		private void _calculateChecksum()
		{
			string recordstr = ToString();
			byte checksum = 0;

			// Sums every hex pair after the colon, wrapping modulo 256, then takes the two's
			// complement. For example, a sum of 0x0F gives (0x0F ^ 0xFF) + 1 = 0xF1, so all the
			// bytes plus the checksum total 0x100, which is 0 mod 256.
			for (int i=1; i < recordstr.Length; i+=2)
			{
				checksum += byte.Parse( recordstr.Substring(i,2), System.Globalization.NumberStyles.HexNumber );
			}
			checksum = (byte)((checksum ^ 0xFF) + 1);
			_checksum = checksum;
		}

		private void _getData(string record)		
		{
			_data = new byte[_bytecount]; // bytecount should be initialized
			for (int i=0; i<_bytecount; i++)
			{
				// Data starts at character 9: one for the colon, two for the count, four for the
				// address and two for the type.
				_data[i] = byte.Parse( record.Substring(9+i*2, 2), System.Globalization.NumberStyles.HexNumber );
			}
		}
		private void _getAddress(string record)		
		{
			_addr = ushort.Parse( record.Substring(3, 4), System.Globalization.NumberStyles.HexNumber );
		}
		private void _getByteCount(string record)	
		{	
			_bytecount = ushort.Parse( record.Substring(1, 2), System.Globalization.NumberStyles.HexNumber );
		}
		private void _getChecksum(string record)	
		{	
			// The checksum pair follows the data, whose length in characters is twice the byte
			// count.
			_checksum = ushort.Parse( record.Substring(9 + 2*_bytecount, 2), System.Globalization.NumberStyles.HexNumber );
		}
		private void _getType(string record)		
		{	
			_type = RecordType.Unknown;
			// Characters 7 and 8 hold the record type.
			switch( record.Substring(7, 2))
			{
				case DATARECORD:
					_type = RecordType.DATA;
					return;
				case EOFRECORD:
					_type = RecordType.EOF;
					return;
				case ESARECORD:
					_type = RecordType.ESA;
					return;
				case SSARECORD:
					_type = RecordType.SSA;
					return;
				case ELARECORD:
					_type = RecordType.ELA;
					return;
				case SLARECORD:
					_type = RecordType.SLA;
					return;
				default:
					return;
			}
		}

		public override string ToString()
		{
			StringWriter sw = new StringWriter();
			sw.Write(":{0:X2}{1:X4}{2:X2}", _bytecount, _addr, (int)_type);
			foreach (byte b in _data) sw.Write("{0:X2}", b);
			sw.Write("{0:X2}", _checksum);
			return sw.ToString();
		}


	}
}
