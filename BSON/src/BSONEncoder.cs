/*
 * Writes a BSON document element by element to a stream. Finish then appends the terminator and
 * back-fills the 4-byte length reserved at the start, so every Write must come before Finish.
 */
using System;
using System.IO;
using System.Text;

namespace BSON
{
  public class BSONEncoder
  {
    public BSONEncoder(Stream s)
    {
      bw_ = new BinaryWriter(s);

      start_position_ = bw_.BaseStream.Position;
      bw_.Seek(4, SeekOrigin.Current);
    }

    public void Write(String name, Int32 value)
    {
      // Element type
      bw_.Write((byte)BSONElementType.Int32);
      // Parameter names are C-String terminated
      bw_.Write(Encoding.ASCII.GetBytes(name));
      // Terminating NULL
      bw_.Write((byte)0);
      bw_.Write(value);
    }

    public void Write(String name, String value)
    {
      bw_.Write((byte)BSONElementType.String);
      bw_.Write(Encoding.ASCII.GetBytes(name));
      bw_.Write((byte)0);
      bw_.Write(value.Length + 1);
      bw_.Write(Encoding.ASCII.GetBytes(value));
      bw_.Write((byte)0);
    }

    public void WriteDocument(String name, Stream subdoc)
    {
      bw_.Write((byte)BSONElementType.Document);
      bw_.Write(Encoding.ASCII.GetBytes(name));
      bw_.Write((byte)0);
      // Copies everything from subdoc's current position to its end as the element's value.
      subdoc.CopyTo(bw_.BaseStream);
    }

    public void Finish()
    {
      bw_.Write((byte)0);
      // For one Int32 named "a" the length is 4 + 7 + 1 = 12: seek back 12, write 4 bytes, then
      // skip forward 8 to return to the end.
      int doc_length = (int)(bw_.BaseStream.Position - start_position_);
      bw_.Seek(0 - doc_length, SeekOrigin.Current);

      bw_.Write(doc_length);
      bw_.Seek(doc_length - 4, SeekOrigin.Current);
    }

    private BinaryWriter bw_;
    Int64 start_position_;
  }
}
