/*
 * Reads named Int32, string and nested-document values out of one BSON document held in a seekable
 * stream, starting at the stream's position when the decoder is built. Each TryRead seeks back to
 * just past the 4-byte length header and walks the elements in order. Private helpers read type
 * bytes and names and size each element so it can be skipped. They wrap their reads in
 * StreamPositionSaver, so the cursor stays on the current element's type byte. Because every
 * lookup rewinds first, it does not depend on where an earlier call, or a nested decoder sharing
 * the same stream, left the position.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace BSON
{
  public class BSONDecoder
  {
    /// <summary>
    /// Checks the header: at least 5 bytes must remain (length plus terminator), and the stored
    /// length must be at least 5 and fit in what remains. The cursor is left just past the length
    /// field.
    /// </summary>
    public BSONDecoder(Stream s)
    {
      if (s == null)
      {
        throw new ArgumentNullException("s");
      }

      br_ = new BinaryReader(s);
      start_position_ = br_.BaseStream.Position;

      long remaining_length = br_.BaseStream.Length - start_position_;
      if (remaining_length < 5)
      {
        throw new ArgumentException("Stream was too short for a BSON document");
      }

      Int32 bson_document_length = br_.ReadInt32();
      if (bson_document_length < 5)
      {
        throw new ArgumentException("The document length is invalid");
      }
      if (remaining_length < bson_document_length)
      {
        throw new ArgumentException("The stream length is shorter than the document length");
      }
    }

    public bool TryRead(string name, ref Int32 value)
    {
      bool value_found = false;

      // Rewinding to the first element makes each lookup independent of earlier calls. When no
      // name matches or the type is not Int32, value keeps what the caller passed and false is
      // returned.
      br_.BaseStream.Seek(start_position_ + 4, SeekOrigin.Begin);

      if (AdvanceToChildByName_(name) &&
        GetCurrentElementType_() == BSONElementType.Int32)
      {
        value_found = true;

        AdvancePastElementName_();
        value = br_.ReadInt32();
      }

      return value_found;
    }

    public bool TryRead(string name, ref string value)
    {
      bool value_found = false;

      br_.BaseStream.Seek(start_position_ + 4, SeekOrigin.Begin);

      if (AdvanceToChildByName_(name) &&
        GetCurrentElementType_() == BSONElementType.String)
      {
        value_found = true;

        AdvancePastElementName_();
        int str_len = br_.ReadInt32();
        // A length below 1 can't hold the terminator, and one larger than the rest of the stream
        // would read past its end.
        if (str_len < 1 || str_len > br_.BaseStream.Length - br_.BaseStream.Position)
        {
          throw new InvalidDataException("Invalid string length");
        }
        byte[] str_bytes = br_.ReadBytes(str_len);
        // The stored length includes the terminating NULL byte
        value = Encoding.UTF8.GetString(str_bytes, 0, Math.Max(str_bytes.Length - 1, 0));
      }

      return value_found;
    }

    public bool TryRead(string name, out BSONDecoder d)
    {
      bool value_found = false;

      d = null;
      br_.BaseStream.Seek(start_position_ + 4, SeekOrigin.Begin);

      if (AdvanceToChildByName_(name) &&
        GetCurrentElementType_() == BSONElementType.Document)
      {
        value_found = true;

        AdvancePastElementName_();
        // The new decoder reads the subdocument's own length header from the current position, so
        // that position becomes its start.
        d = new BSONDecoder(br_.BaseStream);
      }

      if (d != null)
      {
        // initialize the position of the sub-decoder
        d.br_.BaseStream.Seek(d.start_position_ + 4, SeekOrigin.Begin);
      }

      return value_found;
    }

    private void AdvanceToNextElement_()
    {
      br_.BaseStream.Seek(GetCurrentElementLength_(), SeekOrigin.Current);
    }

    private bool DoesCurrentElementNameMatch_(string name)
    {
      bool match = false;

      using (var spsv = new StreamPositionSaver(br_.BaseStream))
      {
        // Skip past the element type field
        br_.BaseStream.Seek(1, SeekOrigin.Current);

        // Read in a name with the same length as the supplied name + the terminating 0.
        var name_bytes_to_check = Encoding.UTF8
          .GetBytes(name)
          .Concat(new byte[1])
          .ToArray();

        // Near the stream end ReadBytes returns fewer bytes, which fails the comparison. Comparing
        // the terminator too means a stored name "abc" does not match "ab".
        var name_bytes_read = br_.ReadBytes(name_bytes_to_check.Length);

        // Check if they're the same.
        match = name_bytes_to_check.SequenceEqual(name_bytes_read);
      }

      return match;
    }

    private int GetCurrentElementLength_()
    {
      // The total covers type byte, name with terminator and value. For example, an Int32 named
      // "a" is 1 + 2 + 4 = 7 bytes, and a string "ab" named "x" is 1 + 2 + 4 + 3 = 10.
      int el_length = 1; // Start at 1 for element type

      using (var spsv = new StreamPositionSaver(br_.BaseStream))
      {
        BSONElementType type = GetCurrentElementType_();
        br_.BaseStream.Seek(1, SeekOrigin.Current);

        // Element names are C-Strings. Figure out the length.
        int element_name_len = GetCStringLength_();
        el_length += element_name_len;

        switch (type)
        {
          case BSONElementType.String: // Figure out the length of the string
            {
              br_.BaseStream.Seek(element_name_len, SeekOrigin.Current);

              Int32 str_length = br_.ReadInt32();
              if (str_length < 1 || str_length > br_.BaseStream.Length - br_.BaseStream.Position)
              {
                throw new InvalidDataException("Invalid string length");
              }
              el_length += 4 + str_length; // Strings are stored with a 32-bit length and a terminating NULL byte
            }
            break;
          case BSONElementType.Document: // The first 32-bits of a document is its length
            {
              br_.BaseStream.Seek(element_name_len, SeekOrigin.Current);

              Int32 subdoc_length = br_.ReadInt32();
              // The 4 length bytes were already consumed, so the bound adds them back to the
              // remaining byte count.
              if (subdoc_length < 5 || subdoc_length > br_.BaseStream.Length - br_.BaseStream.Position + 4)
              {
                throw new InvalidDataException("Invalid document length");
              }
              el_length += subdoc_length;
            }
            break;
          case BSONElementType.Int32:
            {
              el_length += 4;
            }
            break;
          default:
            {
              // Any other type, such as Double, can't be sized, so a search that reaches one
              // before finding its name throws here.
              throw new NotSupportedException("Unsupported element type");
            }
        }
      }

      return el_length;
    }

    private void AdvancePastElementName_()
    {
      // Skip the element type
      br_.BaseStream.Seek(1, SeekOrigin.Current);

      int element_name_len = GetCStringLength_();
      br_.BaseStream.Seek(element_name_len, SeekOrigin.Current);
    }

    /// <summary>
    /// Leaves the stream on the matching element's type byte, or on the terminating 0x00 when no
    /// name matches.
    /// </summary>
    private bool AdvanceToChildByName_(string name)
    {
      bool name_matches = false;
      while (GetCurrentElementType_() != BSONElementType.EndOfDocument &&
        !name_matches)
      {
        name_matches = DoesCurrentElementNameMatch_(name);
        if (!name_matches)
          AdvanceToNextElement_();
      }
      return name_matches;
    }

    private BSONElementType GetCurrentElementType_()
    {
      BSONElementType element_type = BSONElementType.EndOfDocument;

      using (var spsv = new StreamPositionSaver(br_.BaseStream))
      {
        element_type = (BSONElementType)br_.ReadByte();
      }

      return element_type;
    }

    private int GetCStringLength_()
    {
      int len = 0;

      // Save off the original position
      using (var spsv = new StreamPositionSaver(br_.BaseStream))
      {
        // Read 'til NULL
        while (br_.ReadByte() != 0)
        {
          ++len;
        }
        // One more for the NULL termination
        ++len;
      }

      return len;
    }

    private BinaryReader br_;
    private Int64 start_position_;
  }
}
