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
		/// Reads records until an EOF record, and gaps between records are padded with 0xFF.
		/// Both streams are closed on return.
		/// </summary>
		public static void HEXToBin(Stream ifs, Stream ofs, long offset)
		{
			StreamReader reader = new StreamReader(ifs);
			BinaryWriter writer = new BinaryWriter(ofs);

			bool eof = false;
			// curaddr is the address just past the data written so far; file position 0 holds
			// the address offset.
			long curaddr = offset;
			long extaddr = 0;
			while (!eof)
			{
				IntelHexRecord record = new IntelHexRecord(reader.ReadLine());
				switch (record.Type)
				{
					case IntelHexRecord.RecordType.DATA:
						// Each record is placed at its own address in the current block.
						long addr = extaddr + record.Address;
						if (addr >= curaddr) // fill space
						{
							writer.Seek(0, SeekOrigin.End);
							while (curaddr != addr)
							{
								writer.Write((byte)0xFF);
								curaddr += 1;
							}
						}
						else // seek backwards
						{
							// The cast to int limits backward seeks to addresses below 2 GB.
							writer.Seek((int)(addr - offset), SeekOrigin.Begin);
						}
						writer.Write(record.Data);
						curaddr = Math.Max(curaddr, addr + record.Data.Length);
						break;
					case IntelHexRecord.RecordType.ELA: // silently we assume extended linear addressing is used
						
						// The ELA payload is big-endian, so the two bytes are swapped. For bytes
						// 00 01 the block starts at 0x0001 << 16 = 0x10000. Its records are placed
						// from there.
						extaddr = System.BitConverter.ToUInt16(record.Data, 0);
						extaddr = (extaddr >> 8 & 0x00FF) | (extaddr << 8 & 0xFF00);
						extaddr = extaddr << 16;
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
			using (FileStream ifs = new FileStream(hexpath, FileMode.Open))
			using (FileStream ofs = new FileStream(binpath, FileMode.Create))
				HEXToBin(ifs, ofs, offset);
		}

		public static void BinToHEX(string hexpath, string binpath, uint startaddr)
		{
			using (FileStream ofs = new FileStream(hexpath, FileMode.Create))
			using (FileStream ifs = new FileStream(binpath, FileMode.Open))
				BinToHEX(ifs, ofs, startaddr);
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
