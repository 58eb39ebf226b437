using System;
using System.IO;

namespace PELVELIX
{
	/// <summary>
	/// Converts between Intel HEX text and flat binary images.
	/// </summary>
	public class IntelHexConverter
	{
		/// <summary>
		/// Reads records until an EOF record, and gaps between address blocks are padded with 0xFF.
		/// Both streams are closed on return.
		/// </summary>
		public static void HEXToBin(Stream ifs, Stream ofs, long offset)
		{
			StreamReader reader = new StreamReader(ifs);
			BinaryWriter writer = new BinaryWriter(ofs);

			bool eof = false;
			long curaddr = offset;
			while (!eof)
			{
				IntelHexRecord record = new IntelHexRecord(reader.ReadLine());
				switch (record.Type)
				{
					case IntelHexRecord.RecordType.DATA:
						// Data is written in record order, and each record's own address field is
						// not used for placement.
						writer.Write(record.Data);
						curaddr += record.Data.Length;
						break;
					case IntelHexRecord.RecordType.ELA: // silently we assume extended linear addressing is used
						
						// The ELA payload is big-endian, so the two bytes are swapped. For bytes
						// 00 01 the block starts at 0x0001 << 16 = 0x10000.
						long extaddr = System.BitConverter.ToUInt16(record.Data, 0);
						extaddr = (extaddr >> 8 & 0x00FF) | (extaddr << 8 & 0xFF00);
						extaddr = extaddr << 16;

						// curaddr starts at offset, so a nonzero offset shifts where padding stops
						// relative to the file position.
						if (extaddr >= curaddr) // fill space
						{
							while (curaddr != extaddr)
							{
								writer.Write((byte)0xFF);
								curaddr += 1;
							}
						}
						else // seek backwards
						{
							// The cast to int limits backward seeks to addresses below 2 GB.
							writer.Seek((int)extaddr, SeekOrigin.Begin);
						}
						break;
					case IntelHexRecord.RecordType.EOF:
						eof = true;
						break;
				}
			}
			reader.Close();
			writer.Close();
		}
		/// <summary>
		/// Emits 64-byte data records with an ELA record opening each 64 KB block. A final short or
		/// empty read ends the loop.
		/// </summary>
		public static void BinToHEX(Stream ifs, Stream ofs, uint startaddr)
		{
			StreamWriter writer = new StreamWriter(ofs);
			writer.NewLine = "\r\n";
			BinaryReader reader = new BinaryReader(ifs);

			uint curaddr = startaddr;
			uint eladdr = (curaddr >> 16) & 0xFFFF;
			
			// The first ELA record is written even when startaddr is below 0x10000.
			IntelHexRecord record = IntelHexRecord.ExtendedLinearAddressRecord((ushort)((curaddr >> 16) & 0xFFFF));
			writer.WriteLine(record.ToString());
			curaddr = curaddr & 0xFFFF;
			while( true )
			{
				byte[] data = new byte[64];
				int bytesread = reader.Read(data, 0, 64); 
				if (bytesread > 0)
				{
					byte[] outdata = new byte[bytesread];
					for (int i=0; i<bytesread; i++)
						outdata[i] = data[i];
					record = IntelHexRecord.DataRecord((ushort)curaddr, outdata);
					writer.WriteLine(record.ToString());
				} 
				if (bytesread < 64) break;
				curaddr += (uint)bytesread;
				// Example: 0xFFC0 + 64 = 0x10000, so a new ELA record is written and the low
				// address wraps to 0.
				if (curaddr > 0xFFFF)
				{
					eladdr++;
					record = IntelHexRecord.ExtendedLinearAddressRecord((ushort)eladdr);
					writer.WriteLine(record.ToString());
					curaddr = curaddr & 0xFFFF;
				}
			}
			writer.WriteLine(IntelHexRecord.EndOfFileRecord().ToString());
			reader.Close();
			writer.Close();
		}
		
		public static void HEXToBin(string hexpath, string binpath, long offset)
		{
			FileStream ifs = new FileStream(hexpath, FileMode.Open);
			FileStream ofs = new FileStream(binpath, FileMode.Create);
			HEXToBin(ifs as Stream, ofs as Stream, offset);
		}

		public static void BinToHEX(string hexpath, string binpath, uint startaddr)
		{
			FileStream ofs = new FileStream(hexpath, FileMode.Create);
			FileStream ifs = new FileStream(binpath, FileMode.Open);
			BinToHEX(ifs as Stream, ofs as Stream, startaddr);
		}
		public static void HEXToBin(string hexpath, string binpath)
		{
			HEXToBin(hexpath, binpath, 0);
		}
		public static void BinToHEX(string hexpath, string binpath)
		{
			BinToHEX(hexpath, binpath, 0);
		}
	}
}
