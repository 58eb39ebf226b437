/*
 * Builds raw log images byte by byte and checks the CSV rows that DecodeLog_ writes for the
 * permanent, hourly and sensor log types. Each image starts with a 12-byte header made by Header,
 * followed by records made by hand or by Slot. The last test checks ConvertFile and the UU line
 * encoding it writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AGPSII;
using Xunit;
using Unit = AGPSII.AGPSII;

public class AGPSIILogTests
{
    // Header words are little-endian; record fields are big-endian.
    static List<byte> Header(int type, int start, int count, int index)
    {
        var b = new List<byte>();
        foreach (var w in new[] { type, start, 0, count, 0, index })
            b.AddRange(BitConverter.GetBytes((ushort)w));
        return b;
    }

    /// <summary>
    /// Slot(5, 2, 3, 2024, …) begins 05 02 03 07 E8, so with six words a slot is 3 + 12 = 15 bytes.
    /// </summary>
    static IEnumerable<byte> Slot(int hour, int day, int month, params int[] words)
    {
        return new[] { (byte)hour, (byte)day, (byte)month }.Concat(words.SelectMany(w => new[] { (byte)(w >> 8), (byte)w }));
    }

    static string[] Decode(IEnumerable<byte> log)
    {
        var output = new MemoryStream();
        var sw = new StreamWriter(output);
        new Unit().DecodeLog_(new MemoryStream(log.ToArray()), sw);
        sw.Flush();
        return System.Text.Encoding.ASCII.GetString(output.ToArray()).Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
    }

    [Fact]
    public void PermanentLog()
    {
        var log = Header(0, 12, 2, 0);
        for (int v = 1; v <= 24; v++)
            log.AddRange(new byte[] { 0, 0, (byte)(v >> 8), (byte)v });
        var rows = Decode(log);
        Assert.StartsWith("Reboots,Conflicts", rows[0]);
        Assert.Equal("1,2,3,4,5,6,7,8,9,10,11,12", rows[1]);
        Assert.Equal("13,14,15,16,17,18,19,20,21,22,23,24", rows[2]);
    }

    [Fact]
    public void HourlyLogWrapsAndLeavesOutZeroedSlots()
    {
        var log = Header(1, 12, 3, 1);
        log.AddRange(Slot(5, 2, 3, 2024, 1, 2, 3, 4, 5));
        log.AddRange(Slot(6, 2, 3, 2024, 6, 7, 8, 9, 10));
        // The third slot is 15 zero bytes.
        log.AddRange(new byte[15]);
        // With index 1 the rows start at slot 1 (hour 6), wrap back to slot 0, and leave out the
        // all-zero slot 2. The date is written month/day/year.
        Assert.Equal(new[]
        {
            "Date,Hour,Reboots,Conflicts/hr,PPBPresses/hr,SyncCalls/hr,ServicedCalls/hr",
            "3/2/2024,6,6,7,8,9,10",
            "3/2/2024,5,1,2,3,4,5",
        }, Decode(log));
    }

    [Fact]
    public void SensorLog()
    {
        var log = Header(3, 12, 1, 0);
        log.AddRange(Slot(23, 31, 12, 2025, 300, 50, 7));
        Assert.Equal(new[] { "Date,Hour,AvgAmbValue/hr,AvgDutyCycle/hr,SensorCalls/hr", "12/31/2025,23,300,50,7" }, Decode(log));
    }

    [Fact]
    public void ShortStreamThrows()
    {
        // Eleven bytes is one byte short of a header.
        Assert.Throws<ArgumentException>(() => Decode(new byte[11]));
    }

    [Fact]
    public void ConvertFileWritesUUEncodedLines()
    {
        var data = Enumerable.Range(0, 200).Select(i => (byte)(i * 13)).ToArray();
        var path = Path.GetTempFileName();
        new Unit().ConvertFile(path, new MemoryStream(data));
        var lines = File.ReadAllLines(path);
        File.Delete(path);

        // 200 bytes give three data lines and a closing "~" line.
        Assert.Equal(4, lines.Length);
        Assert.Equal("~", lines[3]);
        Assert.Equal(data, lines.Take(3).SelectMany(UUEncoding.DecodeLine).ToArray());
        // The line format: a length character, then 4 characters for every 3 bytes, 0 as '`'.
        Assert.Equal("#0V%T", UUEncoding.EncodeLine(new byte[] { (byte)'C', (byte)'a', (byte)'t' }, 3));
        // The length 2 gives '"', and each zero value is written as '`' rather than a space.
        Assert.Equal("\"``", UUEncoding.EncodeLine(new byte[] { 0, 0 }, 2).Substring(0, 3));
    }
}
