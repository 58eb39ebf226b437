/*
 * Type codes stored as the first byte of each BSON element. The decoder sizes and reads only
 * String, Document and Int32, and treats 0x00 as the end of a document.
 */
using System;

namespace BSON
{
  enum BSONElementType : int
  {
    EndOfDocument = 0x00,

    Double = 0x01,
    String = 0x02,
    Document = 0x03,
    Array = 0x04,
    BinaryData = 0x05,
    [Obsolete]
    UndefinedValue = 0x06,
    ObjectID = 0x07,
    Boolean = 0x08,
    UTCDateTime = 0x09,
    NullValue = 0x0A,
    RegularExpression = 0x0B,
    [Obsolete]
    DBpointer = 0x0C,
    JavaScriptCode = 0x0D,
    Deprecated = 0x0E,
    JavaScriptCodeWithScope = 0x0F,
    Int32 = 0x10,
    Timestamp = 0x11,
    Int64 = 0x12,

    MinKey = 0xFF,
    MaxKey = 0x7F
  };
}
