/*
 * Builds and parses the packed audio image. Its layout is a header of 8-byte (start, length) int
 * pairs, one for each slot in INTERNAL_FILES plus one for the metadata file, then each slot's
 * bytes in slot order, then the AudioMetadataFile of short names, then 0xFF padding to a 256-byte
 * boundary. Loading reads the metadata pair first, so each slot's name is known when its bytes are
 * read. Packing rebuilds the metadata from the current ShortName values. The constructors and
 * SetFile recompute the cached Length that Pack checks against the size limit.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PELVELIX
{
    public class AudioImage
    {
        public static readonly string[] INTERNAL_FILES = { "locator", "ack", "location", "walk", "dbeacon", "ibeacon" };
        /// <summary>
        /// 6 slots × 8 = 48 bytes; this counts only the slot pairs, while _GetHeaderSize also
        /// counts the metadata pair.
        /// </summary>
        public static readonly int HEADER_SIZE = (INTERNAL_FILES.Length * 8);

        private const int FS_BLOCK_SIZE = 256;
        private const byte FS_PAD_BYTE = 255;
        public const int MAX_DATA_LENGTH = 220000;
        /// <summary>
        /// 27.5 seconds × 8000 samples per second = 220000, the same as MAX_DATA_LENGTH.
        /// </summary>
        public const double MAX_AUDIO_LENGTH = 27.5;

        private Dictionary<string, AudioFile> _files;

        private int _cachedLength;
        public int Length { get { return _cachedLength; } }

        public AudioImage()
        {
            _files = new Dictionary<string, AudioFile>();
            foreach(var slot in AudioImage.INTERNAL_FILES)
                _files.Add(slot, AudioFile.Empty);
            _CalcImageSize();
        }

        private void _LoadFromBinary(Stream s)
        {
            _files = new Dictionary<string, AudioFile>();
            var br = new BinaryReader(s);
            // The metadata pair comes straight after the six slot pairs, at offset 48.
            br.BaseStream.Seek(8 * INTERNAL_FILES.Length, SeekOrigin.Begin);
            int startpos = br.ReadInt32();
            int length = br.ReadInt32();
            AudioMetadataFile metadata;
            // If the start is 0 or the end reaches MAX_DATA_LENGTH, every slot gets an empty name
            // instead.
            if ((startpos > 0) && ((startpos + length) < MAX_DATA_LENGTH))
            {
                br.BaseStream.Seek(startpos, SeekOrigin.Begin);
                metadata = new AudioMetadataFile(br.ReadBytes(length));
            }
            else
                metadata = new AudioMetadataFile();

            for (int i = 0; i < INTERNAL_FILES.Length; i++)
            {
                br.BaseStream.Seek(i * 8, SeekOrigin.Begin);
                startpos = br.ReadInt32();
                length = br.ReadInt32();
                var audio = AudioFile.Empty;
                // A zero start, a zero length or an out-of-range end leaves the slot as
                // AudioFile.Empty.
                if ((startpos > 0) && ((startpos + length) < MAX_DATA_LENGTH) && (length != 0))
                {
                    var name = metadata[INTERNAL_FILES[i]];
                    br.BaseStream.Seek(startpos, SeekOrigin.Begin);
                    byte[] data = br.ReadBytes(length);
                    // The bytes read back still begin with the marker, because Pack wrote each
                    // file whole.
                    audio = new AudioFile(name, data);
                }
                _files.Add(INTERNAL_FILES[i], audio);
            }
            _CalcImageSize();
        }

        /// <summary>
        /// Scans seven pairs (six slots plus the metadata) and keeps the largest start+len among
        /// pairs whose start and length each lie in 0..MAX_DATA_LENGTH-1, then rounds up to a
        /// multiple of 256. For example, a furthest end of 1000 becomes 1024, and a header of all
        /// 0xFF bytes reads as -1 values that are skipped, giving 0. The header must hold at least
        /// 56 bytes.
        /// </summary>
        public static int GetLengthFromHeader(byte[] header)
        {
            int length = 0;
            for (int i = 0; i < 7; i++)
            {
                var start = BitConverter.ToInt32(header, 8 * i);
                var len = BitConverter.ToInt32(header, 8 * i + 4);
                var end = start + len;
                if (((start >= 0 && start < MAX_DATA_LENGTH) && (len >= 0 && len < MAX_DATA_LENGTH)) && (end > length))
                    length = end;
            }
            while (length % FS_BLOCK_SIZE != 0) length++;
            return length;
        }

        public AudioImage(string packedfilename)
        {
            using (var fs = new FileStream(packedfilename, FileMode.Open))
                _LoadFromBinary(fs);
        }

        public AudioImage(Stream s)
        {
            _LoadFromBinary(s);
        }

        public void SetFile(string name, AudioFile thefile)
        {
            // Only the six slot names are accepted; any other name throws instead of adding a
            // slot.
            if (!_files.ContainsKey(name))
                throw new ArgumentException("Audio name doesn't not exist in image.", "thefile");
            _files[name] = thefile;
            _CalcImageSize();
        }

        public AudioFile this[string name]
        {
            get{ return _files[name]; }
            set{ SetFile(name, value); }
        }

        public void Pack(string outfilename)
        {

            using(var fs = new FileStream(outfilename, FileMode.Create))
                Pack(fs);
        }

        public void Pack(Stream stream)
        {
            // Length is the estimate from _CalcImageSize, checked before any byte is written.
            if (this.Length > MAX_DATA_LENGTH)
                throw new Exception("Audio image is too large to fit into the PELVELIX. Max size: " + MAX_DATA_LENGTH + " Requested size: " + this.Length);
            var amd = new AudioMetadataFile();
            foreach (var n in INTERNAL_FILES)
                amd[n] = _files[n].ShortName;
            // The header offsets come from the current DataLengths, so they match the file bytes
            // written right after.
            _WriteHeader(stream, amd.Length);
            foreach (var n in INTERNAL_FILES)
                _files[n].WritePELVELIXFile(stream);
            amd.Write(stream);
            var bw = new BinaryWriter(stream);
            // Padding is based on the stream's total Length, so it lands on a 256-byte boundary
            // only if the stream started empty; an already aligned stream still gets a full
            // 256-byte block.
            var length = FS_BLOCK_SIZE - (bw.BaseStream.Length % FS_BLOCK_SIZE);
            bw.Write(new byte[length].SetAllValues(FS_PAD_BYTE));
        }

        private void _WriteHeader(Stream s, int aflength)
        {
            var bw = new BinaryWriter(s);
            // (6 + 1) × 8 = 56: the first file starts right after the slot pairs and the metadata
            // pair.
            var curstartloc = (_files.Count + 1) * 8;
            foreach (var n in INTERNAL_FILES)
            {
                var len = _files[n].DataLength;
                bw.Write(curstartloc);
                bw.Write(len);
                curstartloc += len;
            }
            // After the loop, curstartloc is the offset of the metadata file that follows the last
            // slot.
            bw.Write(curstartloc);
            bw.Write(aflength);
        }

        public void UnPack(string directoryname)
        {
            foreach (var n in INTERNAL_FILES)
            {
                var af = _files[n];
                // The file name is appended directly to directoryname, so directoryname needs a
                // trailing separator.
                if (af != AudioFile.Empty) af.WriteWav(directoryname + Path.GetFileName(af.ShortName));
            }
        }

        /// <summary>
        /// Adds each file's data, plus its name and newline as stored in the metadata, the 56-byte
        /// header and the metadata marker, then pads to the next 256-byte block. Example: an
        /// 8001-byte clip named "a.wav" with five empty slots gives 8001 + 6 + 5 + 56 + 1 = 8069;
        /// 8069 % 256 = 133, so 123 bytes are added, for 8192.
        /// </summary>
        private void _CalcImageSize()
        {
            _cachedLength = 0;
            foreach (var v in _files.Values)
            {
                _cachedLength += v.DataLength;
                _cachedLength += v.ShortName.Length + 1;
            }
            _cachedLength += _GetHeaderSize();
            _cachedLength += 1;
            _cachedLength += FS_BLOCK_SIZE - (_cachedLength % FS_BLOCK_SIZE);
        }

        private int _GetHeaderSize()
        {
            return (_files.Count + 1) * 8;
        }
    }
}
