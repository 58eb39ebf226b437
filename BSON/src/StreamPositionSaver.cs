/*
 * Records a stream's position when created and seeks back to it on Dispose, so a using block can
 * read ahead without moving the cursor.
 */
using System;
using System.IO;

namespace BSON
{
  internal class StreamPositionSaver : IDisposable
  {
    public StreamPositionSaver(Stream s)
    {
      s_ = s;
      position_ = s.Position;
    }

    void IDisposable.Dispose()
    {
      s_.Seek(position_, SeekOrigin.Begin);
    }

    private Stream s_;
    private Int64 position_;
  }
}
