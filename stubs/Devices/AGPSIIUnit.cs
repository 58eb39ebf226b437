// Stand-in for an AGPSII unit's serial shell: echoes each line, answers the commands AGPSII.cs
// sends and ends every reply with the prompt. Files are kept in memory (seeded from --files DIR).
// Options: --password P, --pre-oas, --app-version TEXT, --files DIR, --mic-level N.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Devices
{
    public class AGPSIIUnit : SerialUnit
    {
        private const string Prompt = "\n# > ";
        private const string Banner = "Quatelor Bootloader V1.4.0";

        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        /// <summary>
        /// Every command line received, in order (not the lines of a put).
        /// </summary>
        public readonly List<string> Commands = new List<string>();

        private readonly bool _preOas;
        private readonly string _appVersion = "V2.10.5.RC3";
        private readonly string _micLevel = "62";
        private string _password;
        private TimeSpan _clock;
        private volatile bool _afterBanner;
        private bool _askingPassword;
        private string _putName;
        private List<byte> _putData;

        public AGPSIIUnit(IDictionary<string, string> options)
        {
            string value;
            if (options.TryGetValue("--password", out value)) _password = value;
            if (options.TryGetValue("--app-version", out value)) _appVersion = value;
            if (options.TryGetValue("--mic-level", out value)) _micLevel = value;
            if (options.TryGetValue("--files", out value))
                foreach (var path in Directory.GetFiles(value))
                    Files[Path.GetFileName(path)] = File.ReadAllBytes(path);
            _preOas = options.ContainsKey("--pre-oas");
        }

        private string EndMarker { get { return _preOas ? "`" : "~"; } }

        protected override void Run()
        {
            var line = new StringBuilder();
            while (true)
            {
                byte b = Next();
                bool afterBanner = _afterBanner;
                _afterBanner = false;
                if (b == 3)
                {
                    line.Clear();
                    Send(Prompt);
                }
                else if (b == ' ' && afterBanner)
                {
                    _askingPassword = _password != null;
                    Send(_askingPassword ? "\nEnter Password\n# > " : "\n" + Prompt);
                }
                else if (b == '\n')
                {
                    var text = line.ToString().TrimEnd('\r');
                    line.Clear();
                    lock (Files)
                        Answer(text);
                }
                else
                {
                    line.Append((char)b);
                }
            }
        }

        private void Answer(string line)
        {
            if (_putName != null)
            {
                Put(line);
                return;
            }
            if (_askingPassword)
            {
                _askingPassword = false;
                Send(line + "\n" + (line == _password ? "OK\n" : "Wrong password\n") + Prompt);
                return;
            }
            Commands.Add(line);
            var args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string cmd = args.Length > 0 ? args[0] : "";
            string name = args.Length > 1 ? args[1] : "";
            byte[] data;
            bool exists = Files.TryGetValue(name, out data);
            string reply;
            switch (cmd)
            {
                case "":
                    reply = "";
                    break;
                case "reboot":
                    Send(line + "\n");
                    SendLater(500, Banner + "\n", () => _afterBanner = true);
                    return;
                case "appversion":
                    reply = _appVersion + "\n";
                    break;
                case "bootversion":
                case "hprof":
                    if (_preOas) goto default;
                    reply = (cmd == "hprof" ? "HW:AGPSII REV C" : Banner) + "\n";
                    break;
                case "cat":
                    reply = !exists ? "File not found\n" : Bytes.GetString(data) + (data.LastOrDefault() == '\n' ? "" : "\n");
                    break;
                case "put":
                    _putName = name;
                    _putData = new List<byte>();
                    Send(line + "\n");
                    return;
                case "get":
                    reply = exists ? Encode(data) + EndMarker + "\n" : "File not found\n";
                    break;
                case "rm":
                    reply = Files.Remove(name) ? "" : "File not found\n";
                    break;
                case "memformat":
                    Files.Clear();
                    reply = "Formatting\nDone\n";
                    break;
                case "date":
                    reply = Date(args);
                    break;
                case "password":
                    _password = args.Length > 1 ? name : null;
                    reply = _password != null ? "OK\n" : "Password cleared\n";
                    break;
                case "usbspeed":
                    Files["usbcom.txt"] = Bytes.GetBytes(name);
                    reply = "USB speed " + name + "\n";
                    break;
                case "parsexml":
                    reply = !exists ? "File not found\n" : ParseXml(name, data);
                    break;
                case "flashapp":
                case "flashboot":
                    reply = exists ? "" : "File not found\n";
                    break;
                case "play":
                    if (!exists) goto case "flashapp";
                    Send(line + "\nPlaying " + name + "\n" + (args.Length > 2 ? "OK\n" : ""));
                    SendLater(1000, Prompt);
                    return;
                case "agc":
                    reply = _micLevel + "\n";
                    break;
                case "vib":
                    Send(line + "\n");
                    SendLater(500, Prompt);
                    return;
                case "ls":
                    reply = string.Concat(Files.Select(f => f.Key + " " + f.Value.Length + "\n"));
                    break;
                default:
                    reply = "Command not found: " + cmd + "\n";
                    break;
            }
            Send(line + "\n" + reply + Prompt);
        }

        private void Put(string line)
        {
            if (line != EndMarker)
            {
                _putData.AddRange(Decode(line));
                Send(line + "\n");
                return;
            }
            var data = _putData.ToArray();
            string reply = "";
            if (_putName.EndsWith(".opus"))
                reply = "OPUS\n.\n" + (Bytes.GetString(data).StartsWith("OggS") ? "done\n" : "failed: not an Ogg Opus stream\n");
            if (!reply.Contains("failed"))
                Files[_putName] = data;
            _putName = null;
            Send(line + "\n" + reply + Prompt);
        }

        /// <summary>
        /// "date" gives the clock; "date M D W YY h m s" (or "date M D YY h m s" when the
        /// application version holds "V(Wi)") sets it.
        /// </summary>
        private string Date(string[] args)
        {
            if (args.Length == 1)
                return (DateTime.Now + _clock).ToString("MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture) + "\n";
            int fields = _appVersion.Contains("V(Wi)") ? 7 : 8;
            if (args.Length != fields)
                return "Invalid date\n";
            var n = args.Skip(1).Select(int.Parse).ToArray();
            if (fields == 8) n = n.Take(2).Concat(n.Skip(3)).ToArray();
            _clock = new DateTime(2000 + n[2], n[0], n[1], n[3], n[4], n[5]) - DateTime.Now;
            return "";
        }

        private static string ParseXml(string name, byte[] data)
        {
            try
            {
                var doc = XDocument.Parse(Bytes.GetString(data));
                return name + ": " + doc.Descendants().Count() + " elements\n";
            }
            catch (XmlException e)
            {
                return e.Message + "\n";
            }
        }

        private static int Sextet(string line, int i)
        {
            return i < line.Length ? (line[i] - 32) & 63 : 0;
        }

        private static byte[] Decode(string line)
        {
            int count = line.Length > 0 ? line[0] - 32 : 0;
            var result = new byte[Math.Max(0, Math.Min(count, (line.Length - 1) / 4 * 3))];
            for (int i = 0; i < result.Length; i++)
            {
                int at = 1 + i / 3 * 4;
                int group = Sextet(line, at) << 18 | Sextet(line, at + 1) << 12 | Sextet(line, at + 2) << 6 | Sextet(line, at + 3);
                result[i] = (byte)(group >> (16 - 8 * (i % 3)));
            }
            return result;
        }

        /// <summary>
        /// 45 bytes a line, in the line format the host writes.
        /// </summary>
        private static string Encode(byte[] data)
        {
            var sb = new StringBuilder();
            for (int start = 0; start < data.Length; start += 45)
            {
                int n = Math.Min(45, data.Length - start);
                sb.Append((char)(32 + n));
                for (int i = 0; i < n; i += 3)
                {
                    int group = 0;
                    for (int j = 0; j < 3; j++)
                        group = group << 8 | (i + j < n ? data[start + i + j] : 0);
                    for (int shift = 18; shift >= 0; shift -= 6)
                    {
                        int v = group >> shift & 63;
                        sb.Append(v == 0 ? '`' : (char)(32 + v));
                    }
                }
                sb.Append('\n');
            }
            return sb.ToString();
        }
    }
}
