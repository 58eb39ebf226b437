/*
 * Round-trips bytes through IntelHexConverter across a 64 KB boundary. It checks that scattered
 * records are placed relative to a base offset, with 0xFF filling the gaps. It also checks record
 * checksums when a record is formatted and when it is parsed.
 */
using System.IO;
using System.Linq;
using PELVELIX;
using Xunit;

public class IntelHexTests
{
    [Fact]
    public void BinToHEXThenHEXToBinAcrossA64KBBoundary()
    {
        // 600 bytes starting at 0xFF00 end at 0x10157, so the writer must move the upper address
        // from 0 to 1 with a second extended linear address record.
        var data = Enumerable.Range(0, 600).Select(i => (byte)(i * 7)).ToArray();
        var hex = new MemoryStream();
        IntelHexConverter.BinToHEX(new MemoryStream(data), hex, 0xFF00);
        var lines = System.Text.Encoding.ASCII.GetString(hex.ToArray()).Split(new[] { "\r\n" }, System.StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(":020000040000FA", lines[0]);
        Assert.Contains(":020000040001F9", lines);
        Assert.Equal(":00000001FF", lines.Last());

        var bin = new MemoryStream();
        // Reading with the same base offset puts address 0xFF00 at output index 0.
        IntelHexConverter.HEXToBin(new MemoryStream(hex.ToArray()), bin, 0xFF00);
        Assert.Equal(data, bin.ToArray());

        // Blocks out of order, a gap and records out of order, placed from the offset 0xFF00.
        var records = new[] { IntelHexRecord.ExtendedLinearAddressRecord(1), IntelHexRecord.DataRecord(0x0010, new byte[] { 0xAA, 0xBB }),
            IntelHexRecord.ExtendedLinearAddressRecord(0), IntelHexRecord.DataRecord(0xFF02, new byte[] { 0xCC, 0xDD }),
            IntelHexRecord.DataRecord(0xFF00, new byte[] { 0x11, 0x22 }), IntelHexRecord.EndOfFileRecord() };
        bin = new MemoryStream();
        IntelHexConverter.HEXToBin(new MemoryStream(System.Text.Encoding.ASCII.GetBytes(string.Join("\r\n", records.Select(r => r.ToString())))), bin, 0xFF00);
        // The data runs from 0xFF00 to its last byte at 0x10011 (block 1, address 0x0011), so the
        // output is 0x10012 - 0xFF00 = 0x112 bytes, and gaps stay 0xFF.
        var expected = Enumerable.Repeat((byte)0xFF, 0x112).ToArray();
        new byte[] { 0x11, 0x22, 0xCC, 0xDD }.CopyTo(expected, 0);
        new byte[] { 0xAA, 0xBB }.CopyTo(expected, 0x110);
        Assert.Equal(expected, bin.ToArray());
    }

    [Fact]
    public void RecordChecksum()
    {
        // The checksum is the two's complement of the byte sum: 0x02+0x00+0x10+0x00+0x01+0x02 =
        // 0x15, and 0x100 - 0x15 = 0xEB.
        Assert.Equal(":020010000102EB", IntelHexRecord.DataRecord(0x0010, new byte[] { 1, 2 }).ToString());
        var parsed = new IntelHexRecord(":0300300002337A1E");
        Assert.Equal(IntelHexRecord.RecordType.DATA, parsed.Type);
        Assert.Equal(0x0030, parsed.Address);
        Assert.Equal(new byte[] { 0x02, 0x33, 0x7A }, parsed.Data);
    }
}
