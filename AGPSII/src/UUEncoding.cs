using System;
using System.Collections.Generic;
using System.Text;

namespace AGPSII
{
    /// <summary>
    /// One uuencoded line per call: a length character 32 + count, then 4 characters for every 3
    /// bytes, each 6-bit value v written as 32 + v and 0 written as '`'.
    /// </summary>
    public static class UUEncoding
    {
        public static string EncodeLine(byte[] data, int count)
        {
            var sb = new StringBuilder();
            // Lines carry up to 90 bytes, so the length character is not masked to 6 bits.
            sb.Append((char)(32 + count));
            for (int i = 0; i < count; i += 3)
            {
                // The last group is zero-filled when count is not a multiple of 3.
                int group = (data[i] << 16) | ((i + 1 < count ? data[i + 1] : 0) << 8) | (i + 2 < count ? data[i + 2] : 0);
                for (int shift = 18; shift >= 0; shift -= 6)
                    sb.Append(_encodeChar((group >> shift) & 0x3F));
            }
            return sb.ToString();
        }

        public static byte[] DecodeLine(string line)
        {
            var result = new List<byte>();
            if (line.Length == 0)
                return result.ToArray();
            int count = line[0] - 32;
            for (int i = 1; i < line.Length && result.Count < count; i += 4)
            {
                int group = 0;
                for (int j = 0; j < 4; j++)
                    group = (group << 6) | (i + j < line.Length ? _decodeChar(line[i + j]) : 0);
                for (int shift = 16; shift >= 0 && result.Count < count; shift -= 8)
                    result.Add((byte)(group >> shift));
            }
            return result.ToArray();
        }

        private static char _encodeChar(int v)
        {
            return v == 0 ? '`' : (char)(32 + v);
        }

        private static int _decodeChar(char c)
        {
            return (c - 32) & 63;
        }
    }
}
