// Stand-in for the hardware units: `Devices.exe agpsii|pelvelix|xbee PORT.dev [options]` runs one
// unit on the unit end of a socat link until the process is stopped.
using System;
using System.Collections.Generic;

namespace Devices
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: Devices.exe agpsii|pelvelix|xbee PORT.dev [options]");
                return 2;
            }
            var options = new Dictionary<string, string>();
            for (int i = 2; i < args.Length; i++)
            {
                bool flag = i + 1 == args.Length || args[i + 1].StartsWith("--");
                options[args[i]] = flag ? "" : args[++i];
            }
            SerialUnit unit;
            switch (args[0])
            {
                case "agpsii":
                    unit = new AGPSIIUnit(options);
                    break;
                case "pelvelix":
                    unit = new PELVELIXUnit(options);
                    break;
                case "xbee":
                    unit = new XBeeModule();
                    break;
                default:
                    Console.Error.WriteLine("unknown unit: " + args[0]);
                    return 2;
            }
            unit.Start(args[1]);
            unit.Wait();
            return 0;
        }
    }
}
