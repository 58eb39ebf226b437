/*
 * Drives external command-line programming tools and a serial-port probe so a caller can detect,
 * flash and reset the chips on a board. Each tool method builds an argument string and starts the
 * executable with redirected streams. It echoes the tool's stdout to the console, appends that
 * stdout to the caller's ref output, waits for exit and returns the exit code. The programming and
 * reset methods throw InvalidOperationException on a non-zero exit, with stderr in the message,
 * while the check methods return the code unchanged or remapped. The XBEE_PROGRAM call runs with
 * unredirected streams, and xbee_check_for_chip talks to the serial port directly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Text.RegularExpressions;

namespace AGPSIIProgram
{
    public class Program
    {
        /// <summary>
        /// These tool paths are relative, so the process start resolves them against the current
        /// working directory. A caller started from another folder cannot find the tools.
        /// </summary>
        private String STLINK_PROGRAM = System.IO.Path.Combine("Resources", "STLinkMin", "ST-LINK_CLI.exe");
        private String MSP_PROGRAM = System.IO.Path.Combine("Resources", "MSPMin", "MSP430Flasher.exe");
        private String FTDI_PROGRAM = System.IO.Path.Combine("Resources", "FTPROGMin", "FT_Prog-CmdLine.exe");
        private String XBEE_PROGRAM = System.IO.Path.Combine("Resources", "XCTU-NG", "XCTUcmd.exe");

        public Program() { }

        public delegate void ProgressCallback(int percent);

        /// <summary>
        /// Strips characters that would break out of a command line argument.
        /// </summary>
        private static String sanitize_argument(String value)
        {
            // A null firmware path or port name becomes an empty string, so the caller gets an
            // empty quoted argument instead of a NullReferenceException.
            if (value == null)
                return "";
            // Quotes are removed so the value cannot close its surrounding quotes early. Trailing
            // backslashes are trimmed because a backslash just before the closing quote would
            // escape it under Windows argument parsing. For example, `a"b.hex\\` becomes `ab.hex`.
            return value.Replace("\"", "").TrimEnd('\\');
        }

        /// <summary>
        /// Call special programming utility to program the given
        /// ST microcontroller object.
        /// </summary>
        public int st_program_bootloader(String firmware, ref String output)
        {
            // Writes the firmware at 0x08000000 over SWD, verifies it after programming and resets
            // the target in one tool run.
            ProcessStartInfo programming = new ProcessStartInfo(STLINK_PROGRAM,
                "-c SWD UR -P \"" + sanitize_argument(firmware) + "\" 0x08000000 -V \"after_programming\" -Rst")
            {
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            Process proc = Process.Start(programming);
            var std_err_read = proc.StandardError.ReadToEndAsync();
            // Stderr is read alongside and stdout to the end before WaitForExit, so a full pipe
            // cannot block the child.
            String stdout = proc.StandardOutput.ReadToEnd();
            Console.WriteLine(stdout);
            // Because output is passed by ref and appended to, a caller that reuses one string
            // across calls collects a running log of every tool run.
            output += stdout;

            // ExitCode is only valid once the process has exited, so this wait must come before
            // reading it.
            proc.WaitForExit();

            int rc = proc.ExitCode;

            // The stderr task is only awaited on failure. By then the child has exited and closed
            // the stream, so .Result returns promptly.
            if (proc.ExitCode != 0)
            {
                string std_err = std_err_read.Result;
                throw new InvalidOperationException("ST-LINK returned with status code: " + proc.ExitCode + "\n\n" + std_err);
            }
            return rc;
        }

        public int st_program_application(String firmware, ref String output, String board = "")
        {
            String addr;
            // The match is case-sensitive. "Guardian" selects 0x08040000, while "APBII", the
            // default empty string and any other value, including "guardian", select 0x08020000.
            if (board == "Guardian")
            {
                addr = " 0x08040000 -V";
            }
            else if (board == "APBII")
            {
                addr = " 0x08020000 -V";
            }
            else
            {
                addr = " 0x08020000 -V";
            }

            // For firmware `app.hex` on "Guardian" this gives `-c SWD UR -P "app.hex" 0x08040000
            // -V "after_programming" -Rst`.
            String cmd = "-c SWD UR -P \"" + sanitize_argument(firmware) + "\"" + addr + " \"after_programming\" -Rst";

            ProcessStartInfo programming = new ProcessStartInfo(STLINK_PROGRAM, cmd)
            {
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            Process proc = Process.Start(programming);
            var std_err_read = proc.StandardError.ReadToEndAsync();
            String stdout = proc.StandardOutput.ReadToEnd();
            Console.WriteLine(stdout);
            output += stdout;

            proc.WaitForExit();

            int rc = proc.ExitCode;

            if (proc.ExitCode != 0)
            {
                string std_err = std_err_read.Result;
                throw new InvalidOperationException("ST-LINK returned with status code: " + proc.ExitCode + "\n\n" + std_err);
            }
            return rc;
        }

        /// <summary>
        /// Runs the tool with -List only and returns its exit code without throwing, so a missing
        /// programmer shows up as a non-zero return, not an exception.
        /// </summary>
        public int st_check_for_programmer(ref String output)
        {
            int rc = 0;

            ProcessStartInfo programming = new ProcessStartInfo(STLINK_PROGRAM,
                "-List")
            {
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            Process proc = Process.Start(programming);
            var std_err_read = proc.StandardError.ReadToEndAsync();
            String stdout = proc.StandardOutput.ReadToEnd();
            Console.WriteLine(stdout);
            output += stdout;

            proc.WaitForExit();

            rc = proc.ExitCode;

            if (proc.ExitCode != 0)
            {
                string std_err = std_err_read.Result;
            }
            return rc;
        }

        /// <summary>
        /// Connects over SWD without -P, so nothing is written. The exit code is returned as is and
        /// never raises.
        /// </summary>
        public int st_check_for_chip(ref String output)
        {
            int rc = 0;

            ProcessStartInfo programming = new ProcessStartInfo(STLINK_PROGRAM,
                "-c SWD UR")
            {
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            Process proc = Process.Start(programming);
            var std_err_read = proc.StandardError.ReadToEndAsync();
            String stdout = proc.StandardOutput.ReadToEnd();
            Console.WriteLine(stdout);
            output += stdout;

            proc.WaitForExit();

            rc = proc.ExitCode;

            if (proc.ExitCode != 0)
            {
                string std_err = std_err_read.Result;
            }
            return rc;
        }

        /// <summary>
        /// Issues only -Rst. Unlike the check methods, a non-zero exit throws.
        /// </summary>
        public int st_reset(ref String output)
        {
            ProcessStartInfo programming = new ProcessStartInfo(STLINK_PROGRAM,
                "-Rst")
            {
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            Process proc = Process.Start(programming);
            var std_err_read = proc.StandardError.ReadToEndAsync();
            String stdout = proc.StandardOutput.ReadToEnd();
            Console.WriteLine(stdout);
            output += stdout;

            proc.WaitForExit();

            int rc = proc.ExitCode;

            if (proc.ExitCode != 0)
            {
                string std_err = std_err_read.Result;
                throw new InvalidOperationException("ST-LINK returned with status code: " + proc.ExitCode + "\n\n" + std_err);
            }
            return rc;
        }

        public int msp_program_application(String firmware, ref String output)
        {
            // The firmware is the quoted -w argument, with the device, interface and erase options
            // fixed in this string. Any other target needs a different argument string here.
            ProcessStartInfo programming = new ProcessStartInfo(MSP_PROGRAM,
                "-g -s -q -v -n MSP430G2xx3 -m SBW2 -w \"" + sanitize_argument(firmware) + "\" -z [VCC] -e ERASE_MAIN -i USB")
            {
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            Process proc = Process.Start(programming);
            var std_err_read = proc.StandardError.ReadToEndAsync();
            String stdout = proc.StandardOutput.ReadToEnd();
            Console.WriteLine(stdout);
            output += stdout;

            proc.WaitForExit();

            int rc = proc.ExitCode;

            if (proc.ExitCode != 0)
            {
                string std_err = std_err_read.Result;
                throw new InvalidOperationException("MSP-Flasher returned with status code: " + proc.ExitCode + "\n\n" + std_err);
            }
            return rc;
        }

        /// <summary>
        /// Returns the flasher's exit code for -i DETECT without throwing, mirroring
        /// st_check_for_programmer.
        /// </summary>
        public int msp_check_for_programmer(ref String output)
        {
            int rc = 0;

            ProcessStartInfo programming = new ProcessStartInfo(MSP_PROGRAM,
                "-i DETECT")
            {
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            Process proc = Process.Start(programming);
            var std_err_read = proc.StandardError.ReadToEndAsync();
            String stdout = proc.StandardOutput.ReadToEnd();
            Console.WriteLine(stdout);
            output += stdout;

            proc.WaitForExit();

            rc = proc.ExitCode;

            if (proc.ExitCode != 0)
            {
                string std_err = std_err_read.Result;
            }
            return rc;
        }

        public int msp_check_for_chip(ref String output)
        {
            int rc = 0;

            // Uses the same device and interface flags as programming but has no -w or -e, so the
            // chip is only contacted, not written.
            ProcessStartInfo programming = new ProcessStartInfo(MSP_PROGRAM,
                "-g -s -v -n MSP430G2xx3 -m SBW2 -i USB")
            {
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            Process proc = Process.Start(programming);
            var std_err_read = proc.StandardError.ReadToEndAsync();
            String stdout = proc.StandardOutput.ReadToEnd();
            Console.WriteLine(stdout);
            output += stdout;

            proc.WaitForExit();

            rc = proc.ExitCode;
            // Exit code 60 is mapped to 0, so this check reports success for that code as well as
            // for 0. Every other non-zero code passes through.
            if (rc == 60)
                rc = 0;

            if (proc.ExitCode != 0)
            {
                string std_err = std_err_read.Result;
            }
            return rc;
        }

        public int msp_reset(ref String output)
        {
            // Keeps the device and interface flags and -z [VCC] from programming but drops -w and
            // -e, so no image is written or erased.
            ProcessStartInfo programming = new ProcessStartInfo(MSP_PROGRAM,
                "-g -s -q -n MSP430G2xx3 -m SBW2 -z [VCC] -i USB")
            {
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            Process proc = Process.Start(programming);
            var std_err_read = proc.StandardError.ReadToEndAsync();
            String stdout = proc.StandardOutput.ReadToEnd();
            Console.WriteLine(stdout);
            output += stdout;

            proc.WaitForExit();

            int rc = proc.ExitCode;

            if (proc.ExitCode != 0)
            {
                string std_err = std_err_read.Result;
                throw new InvalidOperationException("MSP-Flasher returned with status code: " + proc.ExitCode + "\n\n" + std_err);
            }
            return rc;
        }

        public int ftdi_program(String firmware, ref String output)
        {
            // Passes the template file quoted between `SCAN PROG *` and `CYCL *`, so scanning,
            // programming and cycling happen in one tool run. A non-zero exit throws.
            ProcessStartInfo programming = new ProcessStartInfo(FTDI_PROGRAM,
                "SCAN PROG * \"" + sanitize_argument(firmware) + "\" CYCL *")
            {
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            Process proc = Process.Start(programming);
            var std_err_read = proc.StandardError.ReadToEndAsync();
            String stdout = proc.StandardOutput.ReadToEnd();
            Console.WriteLine(stdout);
            output += stdout;

            proc.WaitForExit();

            int rc = proc.ExitCode;

            if (proc.ExitCode != 0)
            {
                string std_err = std_err_read.Result;
                throw new InvalidOperationException("FTDI returned with status code: " + proc.ExitCode + "\n\n" + std_err);
            }
            return rc;
        }

        public int ftdi_cycle(ref String output)
        {
            // Runs only the scan and cycle steps, with no template, and throws on a non-zero exit.
            ProcessStartInfo programming = new ProcessStartInfo(FTDI_PROGRAM,
                "SCAN CYCL *")
            {
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            Process proc = Process.Start(programming);
            var std_err_read = proc.StandardError.ReadToEndAsync();
            String stdout = proc.StandardOutput.ReadToEnd();
            Console.WriteLine(stdout);
            output += stdout;

            proc.WaitForExit();

            int rc = proc.ExitCode;

            if (proc.ExitCode != 0)
            {
                string std_err = std_err_read.Result;
                throw new InvalidOperationException("FTDI returned with status code: " + proc.ExitCode + "\n\n" + std_err);
            }
            return rc;
        }

        public int ftdi_check_for_chip(ref String output)
        {
            int rc = 0;

            // A plain SCAN whose exit code is returned unchanged. ftdi_check_for_programmed_chip
            // runs the same command but also inspects the text.
            ProcessStartInfo programming = new ProcessStartInfo(FTDI_PROGRAM,
                "SCAN")
            {
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            Process proc = Process.Start(programming);
            var std_err_read = proc.StandardError.ReadToEndAsync();
            String stdout = proc.StandardOutput.ReadToEnd();
            Console.WriteLine(stdout);
            output += stdout;

            proc.WaitForExit();

            rc = proc.ExitCode;

            if (proc.ExitCode != 0)
            {
                string std_err = std_err_read.Result;
            }
            return rc;
        }

        public int ftdi_check_for_programmed_chip(ref String output)
        {
            int rc = 0;

            ProcessStartInfo programming = new ProcessStartInfo(FTDI_PROGRAM,
                "SCAN")
            {
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            Process proc = Process.Start(programming);
            var std_err_read = proc.StandardError.ReadToEndAsync();
            String stdout = proc.StandardOutput.ReadToEnd();
            Console.WriteLine(stdout);
            output += stdout;

            proc.WaitForExit();

            // The scan text decides the result before the exit code does: "AGPSII" gives -1,
            // otherwise "XBEE" gives -2, otherwise the exit code. "AGPSII" is tested first, so
            // output containing both strings yields -1. Both tests are case-sensitive.
            if (stdout.Contains("AGPSII"))
                rc = -1;
            else if (stdout.Contains("XBEE"))
                rc = -2;
            else
                rc = proc.ExitCode;


            if (proc.ExitCode != 0)
            {
                string std_err = std_err_read.Result;
            }
            return rc;
        }

        /// <summary>
        /// Returns the exit code of FTDI_PROGRAM run with "-i DETECT" and never throws.
        /// </summary>
        public int ftdi_check_firmware(ref String output)
        {
            int rc = 0;

            ProcessStartInfo programming = new ProcessStartInfo(FTDI_PROGRAM,
                "-i DETECT")
            {
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            Process proc = Process.Start(programming);
            var std_err_read = proc.StandardError.ReadToEndAsync();
            String stdout = proc.StandardOutput.ReadToEnd();
            Console.WriteLine(stdout);
            output += stdout;

            proc.WaitForExit();

            rc = proc.ExitCode;

            if (proc.ExitCode != 0)
            {
                string std_err = std_err_read.Result;
            }
            return rc;
        }

        /// <summary>
        /// Returns 0 when the port answers "OK", -2 when the name fails the pattern and -3 when
        /// three attempts get no "OK". An exception from Open or Write propagates to the caller
        /// after the port is closed.
        /// </summary>
        public int xbee_check_for_chip(String com_port_name, int baud_rate)
        {
            int rc = -1;
            // The pattern is not anchored, so any name containing "COM" followed by digits passes.
            // "COM3" and "xCOM12y" both match, while "com3" and "/dev/ttyUSB0" do not.
            Regex regex = new Regex(@"COM[0-9]+");

            if (!regex.Match(com_port_name).Success)
            {
                rc = -2;
            }
            else
            {
                SerialPort _xbee_comm = new SerialPort(com_port_name, baud_rate, Parity.None, 8, StopBits.One);
                // Only ReadExisting is used below, and it returns whatever is buffered without
                // blocking, so this timeout does not limit the loop.
                _xbee_comm.ReadTimeout = 2000;
                _xbee_comm.Handshake = Handshake.None;
                _xbee_comm.NewLine = "\n";

                try
                {
                    _xbee_comm.Open();
                    // A short pause after opening before the first write.
                    System.Threading.Thread.Sleep(50);

                    String rx = "";

                    int retries = 3;
                    rc = -3;
                    // The post-decrement test passes for 3, 2 and 1, so the loop runs at most
                    // three times, about 3 seconds in total. rx keeps growing across attempts, so
                    // an "OK" that arrives late or is split across reads is still found.
                    while (retries-- > 0)
                    {
                        // Each attempt writes "+++" and then waits a full second before looking at
                        // the input buffer.
                        _xbee_comm.Write("+++");
                        System.Threading.Thread.Sleep(1000);

                        if (_xbee_comm.BytesToRead > 0)
                            rx += _xbee_comm.ReadExisting();

                        if (rx.Contains("OK"))
                        {
                            rc = 0;
                            break;
                        }

                    }
                }
                finally
                {
                    // Closing in finally releases the port even when Open or Write throws, so a
                    // later probe can open it again.
                    _xbee_comm.Close();
                }
            }
            return rc;
        }

        public int xbee_program_application(String firmware, String com_port_name, int baud_rate, ref String output)
        {         
            // For `p.xml`, COM4 and 9600 this builds `load_profile -f "p.xml" -p "COM4" -b 9600 -F
            // -v `. The port name goes through sanitize_argument like the file path.
            String cmd = @"load_profile -f " + "\"" + sanitize_argument(firmware) + "\"" + @" -p " + "\"" + sanitize_argument(com_port_name) + "\"" + @" -b " + baud_rate + @" -F -v ";

            // Streams are not redirected and a window is created, so the tool writes to its own
            // console and nothing from it reaches output.
            ProcessStartInfo programming = new ProcessStartInfo(XBEE_PROGRAM,
                cmd)
            {
                RedirectStandardError = false,
                RedirectStandardOutput = false,
                UseShellExecute = false,
                CreateNoWindow = false,
            };

            Process proc = new Process();
            proc.StartInfo = programming;
            proc.OutputDataReceived += (sender, e) => { if (!String.IsNullOrEmpty(e.Data)) { } };
            proc.Start();

            String stdout = "";
            output += stdout;

            // The call blocks with no timeout until the tool exits.
            proc.WaitForExit();

            int rc = proc.ExitCode;

            if (proc.ExitCode != 0)
            {
                // stderr is not redirected here, so the message carries only the status code.
                throw new InvalidOperationException("XCTUcmd returned with status code: " + proc.ExitCode + "\n\n");
            }

            return rc;
        }
    }
}
