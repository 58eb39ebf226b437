/*
 * Runs each device library in turn and then shows a window: it connects to an AGPSII unit on the
 * port named by the first argument, sends it a Configuration, talks to a PELVELIX unit found
 * through the FTDI driver, and writes that same configuration to the PELVELIX flash and reads it
 * back. It then checks for an ST-LINK programmer, turns eight bytes into an Intel HEX file and
 * programs it, and round-trips a value through BSON. One Configuration object feeds the AGPSII
 * send, the flash write and the VolumeControl, and each device object is disposed before the next
 * is opened.
 */
using System;
using System.IO;
using System.Windows.Forms;
using BSON;
using PELVELIX;

namespace Example
{
    /// <summary>
    /// Uses each part: Example.exe AGPSII_PORT [SECONDS]. The PELVELIX unit is found through the
    /// FTDI driver by its description; the window closes by itself after SECONDS when given.
    /// </summary>
    public static class Example
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment for the window shown at the end.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            // The VolumeControl at the end reads Plans[0] of this object, so it relies on
            // Configuration starting with at least one plan.
            var cfg = new Configuration { Location = "Main St", Intersection = "Main St & 1st Ave", OrderNumber = "EX-1" };

            using (var agpsii = new AGPSII.AGPSII())
            {
                // With no arguments, args[0] throws here before any device is touched.
                Console.WriteLine("AGPSII connect: " + agpsii.Connect(args[0]));
                Console.WriteLine("AGPSII bootloader: " + agpsii.BootloaderInfo);
                Console.WriteLine("AGPSII application: " + agpsii.ApplicationInfo);
                Console.WriteLine("AGPSII time: " + agpsii.GetTime());
                agpsii.SendConfiguration(cfg, null, true);
                Console.WriteLine("AGPSII configuration sent");
            }

            using (var comm = new SerialComm())
            {
                comm.Open();
                Console.WriteLine("PELVELIX version: " + comm.GetVersion());
                comm.SendSetting("volume", 7);
                Console.WriteLine("PELVELIX setting volume: " + comm.GetSetting("volume"));
            }
            using (var fm = new PELVELIXFlashMagic())
            {
                var s = new MemoryStream();
                new BinaryWriter(s).Write(cfg);
                // The stream is rewound so WriteConfig reads the serialized configuration from its
                // first byte rather than from the end.
                s.Seek(0, SeekOrigin.Begin);
                fm.WriteConfig(s);
                var read = new BinaryReader(new MemoryStream(fm.ReadConfig())).ReadConfiguration();
                Console.WriteLine("PELVELIX configuration read back: OrderNumber " + read.OrderNumber);
            }

            var program = new AGPSIIProgram.Program();
            string output = "";
            Console.WriteLine("ST-LINK programmer check: " + program.st_check_for_programmer(ref output));
            // The eight bytes go to example.hex at base address 0x08020000, and the next call
            // programs that file.
            IntelHexConverter.BinToHEX(new MemoryStream(new byte[] { 0x00, 0x50, 0x00, 0x20, 0x01, 0x02, 0x00, 0x08 }), File.Create("example.hex"), 0x08020000);
            // Program prints the tool's output as it comes.
            Console.WriteLine("ST-LINK programming: " + program.st_program_application("example.hex", ref output));

            var doc = new MemoryStream();
            var encoder = new BSONEncoder(doc);
            encoder.Write("name", "example");
            encoder.Write("count", 3);
            encoder.Finish();
            // The stream is rewound so the decoder starts at the beginning of the document just
            // finished.
            doc.Seek(0, SeekOrigin.Begin);
            int count = 0;
            // If TryRead does not assign count, it keeps its starting value of 0.
            new BSONDecoder(doc).TryRead("count", ref count);
            Console.WriteLine("BSON count: " + count);

            var form = new Form { Text = "VolumeControl", Width = 400, Height = 300 };
            form.Controls.Add(new VolumeControl { Dock = DockStyle.Fill, Title = "First plan's AGC", Params = cfg.Plans[0].agc });
            if (args.Length > 1)
            {
                // SECONDS is multiplied by 1000 because Interval is in milliseconds, so "5" gives
                // 5000. This timer ticks on the thread running the form, so Close can be called
                // directly.
                var timer = new Timer { Interval = int.Parse(args[1]) * 1000 };
                timer.Tick += (sender, e) => form.Close();
                timer.Start();
            }
            Console.WriteLine("Showing the VolumeControl until its window is closed");
            Application.Run(form);
        }
    }
}
