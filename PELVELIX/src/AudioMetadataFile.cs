/*
 * Maps each of the six slot names to a stored file name. It serializes them as an ASCII "i" marker
 * followed by one newline-terminated name per slot, in SLOT_NAMES order. Length predicts exactly
 * how many bytes Write produces, and AudioImage puts that count in its header.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace PELVELIX
{
    public class AudioMetadataFile
    {
        private Dictionary<string, string> _names = new Dictionary<string, string>();
        public static readonly string[] SLOT_NAMES = { "locator", "ack", "location", "walk", "dbeacon", "ibeacon" };

        public AudioMetadataFile()
        {
            _names.Add("locator", "");
            _names.Add("ack", "");
            _names.Add("location", "");
            _names.Add("walk", "");
            _names.Add("dbeacon", "");
            _names.Add("ibeacon", "");
        }

        public AudioMetadataFile(byte[] data)
        {
            // The first byte must be the "i" marker that Write puts first.
            if (data[0] != Encoding.ASCII.GetBytes("i")[0])
                throw new InvalidDataException("Data does not start with the correct character.");
            // Splitting on '\n' leaves one empty piece after the last terminator, so Length-1
            // names map to slots in order; "ia\nb\n" gives ["a","b",""], which fills only locator
            // and ack.
            var amddata = Encoding.ASCII.GetString(data.Skip(1).ToArray()).Split(new char[]{'\n'});
            for (int i = 0; i < amddata.Length - 1; i++)
                _names.Add(SLOT_NAMES[i], amddata[i]);
        }

        public void Write(Stream s)
        {
            var bw = new BinaryWriter(s);
            bw.Write(Encoding.ASCII.GetBytes("i")[0]);
            foreach (var a in SLOT_NAMES)
                bw.Write(Encoding.ASCII.GetBytes(_names[a] + "\n"));
        }

        /// <summary>
        /// One marker byte plus each name and its newline; the character count equals the byte
        /// count only for ASCII names.
        /// </summary>
        public int Length
        {
            get
            {
                int retval = 1;
                foreach (var p in _names)
                    retval += p.Value.Length + 1;
                return retval;
            }
        }

        public string this[string slotname] { get { return _names[slotname]; } set { _names[slotname] = value; } }
    }
}
