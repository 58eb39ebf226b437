/*
 * Round-trips an int, a string and a nested document through BSONEncoder and BSONDecoder. Elements
 * are found by name, not by order: name is read back before count although it was written after
 * it. The second test feeds the decoder broken streams and expects ArgumentException for a bad
 * document length and InvalidDataException for a bad element.
 */
using System;
using System.IO;
using BSON;
using Xunit;

public class BSONTests
{
    [Fact]
    public void EncodedElementsDecodeByName()
    {
        var sub = new MemoryStream();
        var se = new BSONEncoder(sub);
        se.Write("inner", 7);
        se.Finish();
        sub.Position = 0;

        var s = new MemoryStream();
        var e = new BSONEncoder(s);
        e.Write("count", -42);
        e.Write("name", "hello");
        e.WriteDocument("doc", sub);
        e.Finish();
        s.Position = 0;

        var d = new BSONDecoder(s);
        int count = 0, inner = 0;
        string name = null;
        BSONDecoder nested;
        Assert.True(d.TryRead("name", ref name));
        Assert.True(d.TryRead("count", ref count));
        Assert.True(d.TryRead("doc", out nested));
        Assert.True(nested.TryRead("inner", ref inner));
        Assert.Equal("hello", name);
        Assert.Equal(-42, count);
        Assert.Equal(7, inner);
        Assert.False(d.TryRead("missing", ref count));
        // A name holding another type is not found either.
        Assert.False(d.TryRead("name", ref count));
    }

    [Fact]
    public void BrokenStreamsThrow()
    {
        // Three bytes can't hold the 4-byte document length.
        Assert.Throws<ArgumentException>(() => new BSONDecoder(new MemoryStream(new byte[] { 5, 0, 0 })));
        // A declared length of 4 is below 5, the BSON minimum of a length field plus the
        // terminator.
        Assert.Throws<ArgumentException>(() => new BSONDecoder(new MemoryStream(new byte[] { 4, 0, 0, 0, 0 })));
        // The declared length of 50 runs past the five bytes that are actually there.
        Assert.Throws<ArgumentException>(() => new BSONDecoder(new MemoryStream(new byte[] { 50, 0, 0, 0, 0 })));

        // A string element whose length runs past the end of the stream.
        var bad = new byte[] { 16, 0, 0, 0, 2, (byte)'s', 0, 100, 0, 0, 0, (byte)'x', 0, 0, 0, 0 };
        var d = new BSONDecoder(new MemoryStream(bad));
        string value = null;
        int number = 0;
        Assert.Throws<InvalidDataException>(() => d.TryRead("s", ref value));
        // Looking up a different name also throws, because the search has to get past the broken
        // element.
        Assert.Throws<InvalidDataException>(() => d.TryRead("other", ref number));
    }
}
