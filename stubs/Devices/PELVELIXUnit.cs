// Stand-in for a PELVELIX unit's loader, reached through the FTD2XX_NET stand-in: line commands
// (get, set, clearlog, log, fsinit, rconfig), one reply line each, and 256-byte blocks after fsinit.
// Option: --log FILE (one "stamp c1 c2 ..." entry a line).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Devices
{
    public class PELVELIXUnit : SerialUnit
    {
        public const string Version = "PELVELIX 1.4.3";
        public const string SerialNumber = "PX-000142";

        private readonly Dictionary<string, string> _settings = new Dictionary<string, string>();
        private readonly List<string> _log = new List<string>();
        /// <summary>
        /// Blocks of region 0 (config), 1 (internal audio) and 2 (external audio).
        /// </summary>
        public readonly List<byte[]>[] Regions = { new List<byte[]>(), new List<byte[]>(), new List<byte[]>() };
        // Bytes short of a block when the line went idle, read again as command lines.
        private readonly Queue<byte> _held = new Queue<byte>();
        private TimeSpan _clock;

        public PELVELIXUnit(IDictionary<string, string> options)
        {
            string path;
            if (options.TryGetValue("--log", out path))
                _log.AddRange(File.ReadAllLines(path).Where(l => l.Trim().Length > 0));
        }

        private string ReadLine()
        {
            var line = new StringBuilder();
            byte b;
            while ((b = _held.Count > 0 ? _held.Dequeue() : Next()) != '\n')
                line.Append((char)b);
            return line.ToString().TrimEnd('\r');
        }

        protected override void Run()
        {
            while (true)
            {
                string reply = "ERR";
                switch (ReadLine())
                {
                    case "get":
                        reply = Get(ReadLine());
                        break;
                    case "set":
                        reply = Set(ReadLine());
                        break;
                    case "clearlog":
                        _log.Clear();
                        reply = "OK";
                        break;
                    case "log":
                        reply = string.Join("|", _log);
                        break;
                    case "fsinit":
                        int region;
                        if (int.TryParse(ReadLine(), out region) && region >= 0 && region < Regions.Length)
                        {
                            Send("OK\n");
                            ReceiveBlocks(Regions[region]);
                            continue;
                        }
                        break;
                    case "rconfig":
                        Send(Bytes.GetBytes(Regions[0].Count + "\n").Concat(Regions[0].SelectMany(b => b)).ToArray());
                        continue;
                }
                Send(reply + "\n");
            }
        }

        private string Get(string name)
        {
            string value;
            switch (name)
            {
                case "time":
                    return (DateTime.Now + _clock).ToString("MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                case "serialno":
                    return SerialNumber;
                case "version":
                    return Version;
                default:
                    return _settings.TryGetValue(name, out value) ? value : "ERR";
            }
        }

        /// <summary>
        /// "set time" takes month, day, year, hour, minute and second, one a line.
        /// </summary>
        private string Set(string name)
        {
            if (name != "time")
            {
                _settings[name] = ReadLine();
                return "OK";
            }
            var n = Enumerable.Range(0, 6).Select(i => int.Parse(ReadLine())).ToArray();
            _clock = new DateTime(n[2], n[0], n[1], n[3], n[4], n[5]) - DateTime.Now;
            return "OK";
        }

        /// <summary>
        /// Every 256 bytes are one block, answered OK, until the line is idle for 1 s.
        /// </summary>
        private void ReceiveBlocks(List<byte[]> region)
        {
            region.Clear();
            var block = new List<byte>();
            int b;
            while ((b = Next(1000)) >= 0)
            {
                block.Add((byte)b);
                if (block.Count == 256)
                {
                    region.Add(block.ToArray());
                    block.Clear();
                    Send("OK\n");
                }
            }
            block.ForEach(_held.Enqueue);
        }
    }
}
