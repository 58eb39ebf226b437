/*
 * Holds one audio clip as a byte array: an ASCII "w" marker byte followed by raw mono 8-bit signed
 * samples at 8000 Hz. Files on disk are turned into that raw form by running sox from a "sox"
 * folder into a temporary file, which _read then loads behind the marker. WriteWav runs the
 * reverse conversion, producing an unsigned 8-bit WAV. WriteRaw skips the marker, while
 * WritePELVELIXFile writes the whole array including it; that whole form is what AudioImage packs
 * and later reads back.
 */
using System;
using System.Text;
using System.IO;
using System.Diagnostics;

namespace PELVELIX
{
    public class AudioFile
    {
        public int DataLength { get { return _data.Length; } }
        /// <summary>
        /// The marker byte is counted too, so an 8001-byte clip reports 8001 / 8000 = 1.000125
        /// seconds.
        /// </summary>
        public double AudioLength { get { return DataLength / 8000.0; } }

        private string _shortName;
        public string ShortName { get { return _shortName; } }

        /// <summary>
        /// Shared instance with no bytes at all, not even a marker; AudioImage compares slots
        /// against it by reference.
        /// </summary>
        public static AudioFile Empty = new AudioFile(String.Empty, new byte[0]);
        public const int SAMPLERATE = 8000;

        private byte[] _data;

        public AudioFile(string shortname, string path)
        {
            _shortName = shortname;
            _openFile(path);
        }

        public AudioFile(string shortname, byte[] data)
        {
            _shortName = shortname;
            _data = data;
        }

        public AudioFile(string path)
        {
            _shortName = new FileInfo(path).Name;
            _openFile(path);
        }

        private void _read(Stream s)
        {
            var br = new BinaryReader(s);
            // Rejects inputs whose length wouldn't fit the int count passed to Read.
            if (br.BaseStream.Length > Int32.MaxValue)
                throw new Exception("Audio file is invalid: length doesnt fit in an integer.");
            // One extra byte at index 0 holds the marker, so the samples start at index 1.
            _data = new byte[br.BaseStream.Length + 1];
            _data[0] = Encoding.ASCII.GetBytes("w")[0];
            br.Read(_data, 1, (int)(br.BaseStream.Length));
        }

        private void _openFile(String path)
        {
            // GetTempFileName creates an empty file for sox to overwrite; it is deleted once its
            // bytes are in memory.
            string tempfilepath = Path.GetTempFileName();
            _convertToRaw(path, tempfilepath);
            using (var fs = new FileStream(tempfilepath, FileMode.Open))
                _read(fs);
            File.Delete(tempfilepath);
        }

        public void WriteRaw(Stream s)
        {
            var bw = new BinaryWriter(s);
            // Offset 1 drops the marker, so the output holds only samples that sox can read as
            // headerless raw.
            bw.Write(_data, 1, _data.Length - 1);
        }

        public void WriteRaw(String filename)
        {
            using(var fs = new FileStream(filename, FileMode.Create))
                WriteRaw(fs);
        }

        public void WriteWav(string filename)
        {
            // Nothing is written for a zero-length clip such as Empty.
            if (_data.Length == 0) return;
            var rawfile = Path.GetTempFileName();
            WriteRaw(rawfile);
            _convertToWav(rawfile, filename);
            File.Delete(rawfile);
        }

        public void WritePELVELIXFile(Stream s)
        {
            var bw = new BinaryWriter(s);
            bw.Write(_data, 0, _data.Length);
        }

        private static string _quoteArg(string arg)
        {
            // Wraps the argument in double quotes and backslash-escapes any inner quotes, so a
            // path containing spaces reaches sox as a single argument; null becomes "".
            return "\"" + (arg ?? String.Empty).Replace("\"", "\\\"") + "\"";
        }

        private static void _convertToRaw(string src, string dest)
        {
            // Converts any sox-readable input to headerless mono 8-bit signed raw at 8000 Hz; a
            // nonzero exit puts sox's stderr text into the exception.
            var proc = Process.Start(new ProcessStartInfo(Path.Combine("sox", "sox.exe"), _quoteArg(src) + " -c 1 -e signed-integer -b 8 -r 8000 -t raw " + _quoteArg(dest)) { RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true});
            proc.WaitForExit();
            if (proc.ExitCode != 0)
            {
                var err = proc.StandardError.ReadToEnd();
                throw new InvalidOperationException("sox returned with status code: " + proc.ExitCode.ToString() + "\n\n" + err);
            }
        }

        private static void _convertToWav(string src, string dest)
        {
            // Raw input has no header, so its format flags must come before the source; the output
            // flags ask for unsigned 8-bit, and sox takes the container type from the destination
            // name.
            string args = "-c 1 -e signed-integer -b 8 -r 8000 -t raw " + _quoteArg(src) + " -c 1 -e unsigned-integer -b 8 -r 8000 " + _quoteArg(dest);
            var proc = Process.Start(new ProcessStartInfo(Path.Combine("sox", "sox.exe"), args) { RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true });
            proc.WaitForExit();
            if (proc.ExitCode != 0)
            {
                var err = proc.StandardError.ReadToEnd();
                throw new InvalidOperationException("sox returned with status code: " + proc.ExitCode.ToString() + "\n\n" + err);
            }
        }
    }
}
