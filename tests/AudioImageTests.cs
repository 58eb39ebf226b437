/*
 * Packs an audio image holding two files, checks that the packed size is a multiple of 256 and
 * matches the size in its own header, then loads it back. Each file is compared through the bytes
 * WritePELVELIXFile writes for it. A slot that was never set reads as AudioFile.Empty, SetFile
 * refuses Empty, and an image that is too large is refused.
 */
using System;
using System.IO;
using System.Linq;
using PELVELIX;
using Xunit;

public class AudioImageTests
{
    static byte[] Data(AudioFile f)
    {
        var ms = new MemoryStream();
        f.WritePELVELIXFile(ms);
        return ms.ToArray();
    }

    [Fact]
    public void PackedImageLoadsBack()
    {
        var image = new AudioImage();
        image["ack"] = new AudioFile("ack.wav", Enumerable.Range(0, 1000).Select(i => (byte)i).ToArray());
        image.SetFile("walk", new AudioFile("walk.wav", new byte[] { (byte)'w', 1, 2, 3 }));
        var packed = new MemoryStream();
        image.Pack(packed);
        Assert.Equal(0, packed.Length % 256);
        Assert.Equal(packed.Length, AudioImage.GetLengthFromHeader(packed.ToArray()));

        packed.Position = 0;
        var loaded = new AudioImage(packed);
        Assert.Equal("ack.wav", loaded["ack"].ShortName);
        Assert.Equal(Data(image["ack"]), Data(loaded["ack"]));
        Assert.Equal(Data(image["walk"]), Data(loaded["walk"]));
        Assert.Same(AudioFile.Empty, loaded["locator"]);
        Assert.Throws<ArgumentException>(() => image.SetFile("nothing", AudioFile.Empty));
    }

    [Fact]
    public void TooLargeImageIsRefused()
    {
        var image = new AudioImage();
        // One file of MAX_DATA_LENGTH bytes is already enough for Pack to refuse the image.
        image["locator"] = new AudioFile("big", new byte[AudioImage.MAX_DATA_LENGTH]);
        var e = Assert.Throws<Exception>(() => image.Pack(new MemoryStream()));
        Assert.Contains("too large", e.Message);
    }
}
