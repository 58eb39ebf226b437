/*
 * Drives a serial-connected unit through its line-based command shell and converts its binary log
 * files to CSV. Connect opens the port and checks that the unit answers Ctrl-C with the prompt. It
 * then reads the unit's stored speed from usbcom.txt, sends reboot, reopens the port at that speed
 * if needed, answers an optional password request and reads the application and bootloader
 * versions. Every command method follows the same exchange: WriteLineAndVerify_ sends a line and
 * consumes its echo, reply lines are read or dropped with SkipLine_, and IsAtPrompt_ drains the
 * trailing prompt so the next command starts with an empty buffer. File transfers send and receive
 * uuencoded lines, and pre_oas, set during Connect, chooses the chunk size and end marker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.IO.Ports;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using FTD2XX_NET;
using PELVELIX;

namespace AGPSII
{
    /// <summary>
    /// Holds one session at a time in sp_; is_connected is true only while sp_ is non-null and
    /// open, and most command methods throw InvalidOperationException otherwise.
    /// </summary>
    public class AGPSII : IDisposable
    {
        #region Public definitions and Enumerations


        /// <summary>
        /// Shared by every method. Connect and Connect_to_FTDI replace it with a new port, and
        /// Disconnect and DisconnectNoReboot set it to null.
        /// </summary>
        public SerialPort sp_;

        /// <summary>
        /// IsAtPrompt_ compares the whole buffered text with this string, so any extra character
        /// before or after it makes the check fail.
        /// </summary>
        public static string prompt_str = "# > ";

        /// <summary>
        /// PutFile and ConvertFile pass position * 100 / length, which runs up to 100. GetFile
        /// divides by its filesize argument instead, so its values depend on that guess.
        /// </summary>
        public delegate void ProgressCallback(int percent);

        #endregion

        #region Private definitions and Enumerations

        private enum Status { OK, Error }

        /// <summary>
        /// Connect moves through the first five states with ++, so the member order fixes the
        /// sequence INIT, CHECK_RESPONSE, GET_SPEED, ENTER_BOOTLOADER, GET_VERSION. Inserting or
        /// reordering members changes that path.
        /// </summary>
        private enum ConnectFSM
        {
            CONN_INIT,
            CONN_CHECK_RESPONSE,
            CONN_GET_SPEED,
            CONN_ENTER_BOOTLOADER,
            CONN_GET_VERSION,
            CONN_ENTER_PASSWORD,
            CONN_CHECK_RESPONSE_BOOTLOADER,
            CONN_GOOD,
            CONN_ERROR,
        }

        #endregion

        #region Private Variables

        /// <summary>
        /// Set only when Connect sees the bootloader banner, to "BL: " followed by the banner text
        /// from its first 'V'. It stays null otherwise.
        /// </summary>
        private string boot_loader_info_;
        /// <summary>
        /// First reply line to "appversion", read once Connect succeeds. Connect's version parse
        /// and SetTime both search it for 'V', so it must contain one.
        /// </summary>
        private string app_info_;
        /// <summary>
        /// MajorVer to RCVer are filled by Connect from app_info_. They keep their earlier values
        /// (0 on a new instance) when the version text does not split into three or four parts, and
        /// RCVer is set only for four.
        /// </summary>
        private int MajorVer;
        private int MinorVer;
        private int BuildVer;
        private int RCVer;
        /// <summary>
        /// Only ever set to true in this class, so it stays true across later Connect calls on the
        /// same instance.
        /// </summary>
        private bool pre_oas;

        #endregion

        #region Constructors
        public AGPSII()
        {
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Failures on the device side come back as ConnectStatus values rather than exceptions.
        /// ArgumentException (bad port name) and TimeoutException (a ReadLine waiting too long)
        /// still escape. The password is sent only if the bootloader asks for one.
        /// </summary>
        public ConnectStatus Connect(string com_port_name, int baud_rate = 19200, string password = "")
        {
            // Every path that ends the loop sets this first. An exception bypasses it entirely.
            ConnectStatus eResult = ConnectStatus.CS_UNKNOWN;

            var eConnectionState = ConnectFSM.CONN_INIT;

            // The speed taken when usbcom.txt holds no number. The port is reopened at the unit's
            // speed after "reboot", whenever it differs from the speed passed in.
            int iNewSpeed = 115200;
            // The speed the port first opens at. After the GET_SPEED step, baud_rate holds the
            // unit's speed instead, and the two are compared to decide whether to reopen.
            int baud_old = baud_rate;

            try
            {
                // "auto" is resolved to the COM name the FTDI driver reports. The search exception
                // is rethrown as ArgumentException with the same message.
                CorrectCOMPortName_(ref com_port_name);
            }
            catch (COMPortSearchException e)
            {
                throw new ArgumentException(e.Message);
            }

            sp_ = new SerialPort(com_port_name, baud_old, Parity.None, 8, StopBits.One);
            // Any ReadLine waiting longer than 6 s throws TimeoutException, which reaches the
            // caller; WriteLineAndVerify_ disconnects first.
            sp_.ReadTimeout = 6000;
            sp_.Handshake = Handshake.XOnXOff;
            // ReadLine stops at LF only, so any CR the unit sends before it stays in the returned
            // string.
            sp_.NewLine = "\n";
            sp_.Open();

            string line = "";
            // Time since "reboot": the bootloader's banner and prompt are waited for up to the read
            // timeout.
            var waited = new Stopwatch();

            bool bRunning = true;
            while (bRunning)
            {
                switch (eConnectionState)
                {
                    case ConnectFSM.CONN_INIT:
                        // Advances before discarding, so the next pass runs ConnectionCheck on a
                        // buffer that holds only the answer to its own Ctrl-C.
                        eConnectionState++;
                        sp_.DiscardInBuffer();
                        break;

                    case ConnectFSM.CONN_CHECK_RESPONSE:
                        if (ConnectionCheck())
                        {
                            eConnectionState++;
                        }
                        else
                        {
                            eConnectionState = ConnectFSM.CONN_ERROR;
                            eResult = ConnectStatus.CS_MAIN_NO_RESPONSE;
                            // The unit did not answer at all, so the port is closed without a
                            // reboot command.
                            DisconnectNoReboot();
                        }
                        break;

                    case ConnectFSM.CONN_GET_SPEED:
                        sp_.DiscardInBuffer();
                        // The first line after the echo is the file's content, e.g. "57600". Any
                        // non-numeric line, such as a missing-file message, leaves baud_rate at
                        // iNewSpeed.
                        WriteLineAndVerify_("cat usbcom.txt");
                        line = sp_.ReadLine();
                        if (!Int32.TryParse(line, out baud_rate))
                        {
                            baud_rate = iNewSpeed;
                        }
                        // Drops the next reply line and then the prompt, leaving the buffer clear
                        // before reboot.
                        SkipLine_();
                        IsAtPrompt_();

                        eConnectionState++;
                        break;

                    case ConnectFSM.CONN_ENTER_BOOTLOADER:
                        // reboot goes out, and its echo is read, at the old speed before any
                        // switch. The stopwatch measures from here.
                        WriteLineAndVerify_("reboot");
                        waited.Start();

                        // Example: opened at 19200 and usbcom.txt says 115200, so the port is
                        // closed and reopened at 115200 to read the banner at the unit's speed.
                        if (baud_rate != baud_old)
                        {
                            sp_.Close();
                            sp_.BaudRate = baud_rate;
                            sp_.Open();
                        }
                        else
                        {
                            if (sp_.BytesToRead > 0)
                            {
                                // At an unchanged speed, one pending line is consumed so the
                                // banner search starts after it.
                                SkipLine_();
                            }
                        }

                        eConnectionState++;
                        break;

                    case ConnectFSM.CONN_GET_VERSION:

                        Thread.Sleep(50);
                        if (sp_.BytesToRead > 0)
                        {
                            line = sp_.ReadLine();

                            // A line starting "Quatelor" is the bootloader banner. It must contain
                            // a 'V', because Substring(-1) throws ArgumentOutOfRangeException.
                            if (line.StartsWith("Quatelor"))
                            {
                                eConnectionState = ConnectFSM.CONN_CHECK_RESPONSE_BOOTLOADER;
                                // Example: a banner ending "... V1.2" gives "BL: V1.2".
                                boot_loader_info_ = "BL: " + line.Substring(line.IndexOf('V'));

                                // After a space is sent and one line skipped, the next line
                                // decides the path. "Enter Password" leads to ENTER_PASSWORD;
                                // anything else keeps CHECK_RESPONSE_BOOTLOADER, which was set
                                // above.
                                sp_.Write(" ");
                                SkipLine_();
                                line = sp_.ReadLine();

                                if (line.StartsWith("Enter Password"))
                                {
                                    eConnectionState = ConnectFSM.CONN_ENTER_PASSWORD;
                                }
                            }
                            else if (line != "")
                            {
                                // Reached for any non-empty line that is not the banner. An empty
                                // line instead leaves the state at GET_VERSION for another poll.
                                Disconnect();
                                eConnectionState = ConnectFSM.CONN_ERROR;
                                eResult = ConnectStatus.CS_BOOTLOADER_BAD_HEADER;
                            }
                        }
                        else
                        {
                            // With nothing received, the state stays GET_VERSION and the loop
                            // polls again every 50 ms, until the read timeout has passed.
                            eResult = ConnectStatus.CS_BOOTLOADER_NO_RESPONSE;
                            // With ReadTimeout at 6000, this gives about 6 s after reboot was
                            // sent. The eResult set just above is the one returned.
                            if (waited.ElapsedMilliseconds > sp_.ReadTimeout)
                            {
                                eConnectionState = ConnectFSM.CONN_ERROR;
                                Disconnect();
                            }
                        }
                        break;

                    case ConnectFSM.CONN_ENTER_PASSWORD:
                        // If no prompt has arrived, the state stays ENTER_PASSWORD and the check
                        // is repeated, until the read timeout has passed.
                        if (IsAtPrompt_())
                        {
                            // The echo of the password is consumed inside WriteLineAndVerify_, so
                            // the line read next is the verdict, which must start with "OK".
                            WriteLineAndVerify_(password);
                            line = sp_.ReadLine();
                            if (line.StartsWith("OK"))
                            {
                                eConnectionState = ConnectFSM.CONN_CHECK_RESPONSE_BOOTLOADER;
                                // Drops the line after "OK", so the next state's prompt check sees
                                // only the prompt.
                                SkipLine_();
                            }
                            else
                            {
                                eConnectionState = ConnectFSM.CONN_ERROR;
                                eResult = ConnectStatus.CS_BOOTLOADER_PASSWORD_FAIL;
                                DisconnectNoReboot();
                            }
                        }
                        else if (waited.ElapsedMilliseconds > sp_.ReadTimeout)
                        {
                            eConnectionState = ConnectFSM.CONN_ERROR;
                            eResult = ConnectStatus.CS_BOOTLOADER_NO_PROMPT;
                            Disconnect();
                        }
                        break;

                    case ConnectFSM.CONN_CHECK_RESPONSE_BOOTLOADER:
                        // Gives the prompt 50 ms to arrive, because IsAtPrompt_ does not wait for
                        // data.
                        Thread.Sleep(50);

                        // Fails both when nothing is buffered and when anything besides the exact
                        // prompt is buffered. Either case ends in CS_BOOTLOADER_NO_PROMPT.
                        if (!IsAtPrompt_())
                        {
                            eConnectionState = ConnectFSM.CONN_ERROR;
                            eResult = ConnectStatus.CS_BOOTLOADER_NO_PROMPT;
                            Disconnect();
                        }
                        else
                        {
                            eConnectionState = ConnectFSM.CONN_GOOD;
                        }

                        break;

                    case ConnectFSM.CONN_GOOD:
                        eResult = ConnectStatus.CS_OK;

                        // Both queries run in the session just reached, each using the echo,
                        // reply, skip, prompt exchange.
                        app_info_ = GetApplicationInfo();

                        // A bootloader that does not know "bootversion" marks the unit pre_oas.
                        // That switches PutFile to 45-byte chunks and both transfers to the "`"
                        // end marker.
                        if (GetBootloaderInfo().StartsWith("Command not found:"))
                        {
                            pre_oas = true;
                        }

                        // Ends the loop after this pass; the version parse below still runs first.
                        bRunning = false;
                        // Example: "App V2.3.14.RC5" becomes "V2.3.14.RC5" and splits into
                        // ["V2","3","14","RC5"], giving 2, 3, 14 and 5. Middle parts go through
                        // Int32.Parse, so they must be plain digits or FormatException is thrown.
                        List<String> ver_list = app_info_.Substring(app_info_.IndexOf('V')).Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries)
                                                                                   .Select(v => v.Trim()).ToList();
                        if (ver_list.Count == 4)
                        {
                            MajorVer = Int32.Parse(Regex.Match(ver_list[0], @"\d+").Value);
                            MinorVer = Int32.Parse(ver_list[1]);
                            BuildVer = Int32.Parse(ver_list[2]);
                            RCVer = Int32.Parse(Regex.Match(ver_list[3], @"\d+").Value);
                        }
                        else if(ver_list.Count == 3)
                        {
                            MajorVer = Int32.Parse(Regex.Match(ver_list[0], @"\d+").Value);
                            MinorVer = Int32.Parse(ver_list[1]);
                            BuildVer = Int32.Parse(ver_list[2]);
                        }
                        break;

                    case ConnectFSM.CONN_ERROR:
                        bRunning = false;
                        break;

                    default:

                        // Any state without its own case moves to CONN_ERROR with
                        // CS_ERROR_UNKNOWN, and the next pass ends the loop.
                        eConnectionState = ConnectFSM.CONN_ERROR;
                        eResult = ConnectStatus.CS_ERROR_UNKNOWN;
                        break;

                }
            }

            return eResult;
        }

        /// <summary>
        /// Opens the port with the same line settings as Connect but a 2 s read timeout. It sends
        /// nothing to the unit, so the version fields and pre_oas keep whatever values they had.
        /// </summary>
        public bool Connect_to_FTDI(string com_port_name, int baud_rate = 19200, string password = "")
        {
            bool bResult = false;

            try
            {
                CorrectCOMPortName_(ref com_port_name);
            }
            catch (COMPortSearchException e)
            {
                throw new ArgumentException(e.Message);
            }

            sp_ = new SerialPort(com_port_name, baud_rate, Parity.None, 8, StopBits.One);
            sp_.ReadTimeout = 2000;
            sp_.Handshake = Handshake.XOnXOff;
            sp_.NewLine = "\n";
            sp_.Open();

            if (sp_.IsOpen)
            {
                bResult = true;
            }

            return bResult;
        }

        public bool Check_Mem()
        {
            // Reads sp_.IsOpen directly rather than is_connected, so sp_ must be non-null here.
            if (!sp_.IsOpen) throw new InvalidOperationException();

            bool bResult = true;

            WriteLineAndVerify_("cat logperm.bin");

            // True if either logperm.bin or radiocom.txt exists; only the first reply line is
            // checked, and the rest of the reply is read as every other command does.
            bool missing = sp_.ReadLine().StartsWith("File not found");
            SkipLine_();
            IsAtPrompt_();
            if (missing)
            {
                WriteLineAndVerify_("cat radiocom.txt");

                missing = sp_.ReadLine().StartsWith("File not found");
                SkipLine_();
                IsAtPrompt_();
                if(missing)
                {
                    bResult = false;
                }

            }

            return bResult;
        }

        /// <summary>
        /// The same probe as the first half of Check_Mem, for audio.xml alone. It returns false
        /// only when the first reply line starts with "File not found".
        /// </summary>
        public bool Check_AUDIOXML()
        {
            if (!sp_.IsOpen) throw new InvalidOperationException();

            bool bResult = true;

            WriteLineAndVerify_("cat audio.xml");

            bool missing = sp_.ReadLine().StartsWith("File not found");
            SkipLine_();
            IsAtPrompt_();
            if (missing)
            {
                bResult = false;
            }

            return bResult;
        }

        /// <summary>
        /// Sends Ctrl-C (0x03). If nothing is buffered after 50 ms, it returns false at once.
        /// Otherwise it skips one line, waits 100 ms, and returns true only if what remains is
        /// exactly the prompt.
        /// </summary>
        public bool ConnectionCheck()
        {
            if (!is_connected) throw new InvalidOperationException();

            sp_.Write("\x03");
            Thread.Sleep(50);
            if (sp_.BytesToRead > 0)
            {
                SkipLine_();
            }
            else
            {
                return false;
            }

            Thread.Sleep(100);

            return IsAtPrompt_();
        }

        public void KeepAlive()
        {
            if (!is_connected) throw new InvalidOperationException();

            // Sends the same Ctrl-C byte as ConnectionCheck and reads the unit's answer the same way.
            ConnectionCheck();
        }

        /// <summary>
        /// Sends reboot without reading its echo, then closes the port and sets sp_ to null. When
        /// not connected it does nothing, so repeated calls and Dispose after Disconnect have no
        /// further effect.
        /// </summary>
        public void Disconnect()
        {
            if (is_connected)
            {
                sp_.Write("reboot\n");
                sp_.Close();
                sp_ = null;
            }
        }

        /// <summary>
        /// Leaves the port open and reads nothing back. UpdateBoot waits and then calls
        /// ConnectionCheck to pick up the unit again.
        /// </summary>
        public void Reboot()
        {
            if (is_connected)
            {
                sp_.Write("reboot\n");
            }
        }

        /// <summary>
        /// Closes the port without sending anything, so the unit stays in whatever mode it is in.
        /// </summary>
        public void DisconnectNoReboot()
        {
            if (is_connected)
            {
                sp_.Close();
                sp_ = null;
            }
        }

        public void Dispose()
        {
            Disconnect();
        }

        public string SendCmd(string cmd)
        {
            if (!is_connected) throw new InvalidOperationException();

            // Clears stale bytes first, so the result holds only what follows this command's echo.
            sp_.DiscardInBuffer();
            WriteLineAndVerify_(cmd);
            // Everything that arrives within 1 s is returned raw, prompt included. Later output
            // stays buffered for the next read, and the result is "" if nothing arrived.
            Thread.Sleep(1000);
            string sResult = "";
            if (sp_.BytesToRead > 0)
            {
                sResult = sp_.ReadExisting();
            }

            return sResult;
        }

        /// <summary>
        /// Uploads all of s as uuencoded lines, each echoed back by the unit, then sends the end
        /// marker. If the first reply line starts "OPUS", a following "." line then a "failed"
        /// line, or any non-"." line, is thrown as Exception after the buffer is drained.
        /// </summary>
        public void PutFile(string file_name, Stream s, ProgressCallback callback = null)
        {


            if (!is_connected) throw new InvalidOperationException();

            WriteLineAndVerify_("put " + file_name);

            // 90 bytes and "~" is the normal format; pre_oas units get 45 bytes and "`". GetFile
            // uses the same markers.
            int lbytestowrite = 90;
            string eot_str = "~";
            if (pre_oas)
            {
                lbytestowrite = 45;
                eot_str = "`";
            }

            byte[] buffer = new byte[lbytestowrite];
            // Rewinds first, so s must be seekable and is sent whole whatever its position.
            s.Seek(0, SeekOrigin.Begin);
            while (s.Position < s.Length)
            {
                // The last chunk may be short, and i tells EncodeLine how many bytes of buffer are
                // valid. Example: a 200-byte stream gives chunks of 90, 90 and 20.
                int i = s.Read(buffer, 0, buffer.Length);
                string line = UUEncoding.EncodeLine(buffer, i);
                WriteLineAndVerify_(line);
                // Percent of the source sent. After the second chunk of the 200-byte example, 180
                // * 100 / 200 = 90.
                if (callback != null)
                    callback((int)(s.Position * 100 / s.Length));
            }

            WriteLineAndVerify_(eot_str);

            // First reply line after the end marker. Only a line starting "OPUS" triggers the
            // checks below; any other line is left, and the prompt check drains what is buffered.
            var result = sp_.ReadLine();

            if (result.StartsWith("OPUS"))
            {
                result = sp_.ReadLine();

                if (result.StartsWith("."))
                {
                    result = sp_.ReadLine();
                    if (result.StartsWith("failed"))
                    {
                        SkipLine_();
                        IsAtPrompt_();
                        throw new Exception(result);
                    }
                }
                else
                {
                    SkipLine_();
                    IsAtPrompt_();
                    throw new Exception(result);
                }

                // Drops the line after a successful check before the prompt is drained.
                SkipLine_();
            }
            IsAtPrompt_();
        }

        /// <summary>
        /// Writes the lines PutFile would send in the normal format (90-byte chunks, "~" marker) to
        /// a text file instead of the port. It needs no connection, and StreamWriter overwrites an
        /// existing file.
        /// </summary>
        public void ConvertFile(string file_path, Stream s, ProgressCallback callback = null)
        {


            var outputFile = new StreamWriter(file_path);

            byte[] buffer = new byte[90];
            s.Seek(0, SeekOrigin.Begin);
            while (s.Position < s.Length)
            {
                int i = s.Read(buffer, 0, buffer.Length);
                string line = UUEncoding.EncodeLine(buffer, i);
                outputFile.WriteLine(line);
                if (callback != null)
                    callback((int)(s.Position * 100 / s.Length));
            }

            outputFile.WriteLine("~");
            outputFile.Close();
        }

        /// <summary>
        /// Reads lines until the end marker, a line that decodes to no bytes, or a line starting
        /// "File", which is thrown as FileNotFoundException after draining. Each other line is
        /// decoded and appended at s's current position, and s is not rewound.
        /// </summary>
        public void GetFile(string file_name, Stream s, ProgressCallback callback = null, int filesize = 100)
        {
            if (!is_connected) throw new InvalidOperationException();

            string eot_str = "~";
            if (pre_oas)
            {
                eot_str = "`";
            }

            WriteLineAndVerify_("get " + file_name);
            while (true)
            {
                string line = sp_.ReadLine();
                if (line.StartsWith("File"))
                {
                    SkipLine_();
                    IsAtPrompt_();
                    throw new FileNotFoundException("Filename: " + file_name);
                }
                if (line == eot_str)
                {
                    break;
                }
                byte[] buffer = UUEncoding.DecodeLine(line);
                if (buffer.Length == 0) break;
                s.Write(buffer, 0, buffer.Length);
                // Progress uses the caller's filesize, not a size from the unit. Example: 4500
                // bytes written with filesize 9000 reports 50.
                if (callback != null)
                    callback((int)(s.Position * 100 / filesize));
            }
            // After the loop, one more line is dropped before the prompt is drained.
            SkipLine_();
            IsAtPrompt_();
        }

        public void DeleteFile(string filename)
        {
            if (!is_connected) throw new InvalidOperationException();

            // The single reply line is discarded, so this does not report whether the file
            // existed.
            WriteLineAndVerify_("rm " + filename);
            SkipLine_();
            IsAtPrompt_();
        }

        public void MemFormat()
        {
            if (!is_connected) throw new InvalidOperationException();

            // Three reply lines are dropped and then 3 s pass without a prompt check, so later
            // output stays buffered for the next command.
            WriteLineAndVerify_("memformat");
            SkipLine_();
            SkipLine_();
            SkipLine_();

            Thread.Sleep(3000);
        }

        public void SetTime(DateTime t)
        {
            if (!is_connected) throw new InvalidOperationException();

            // Version text containing "V(Wi)" gets six fields: month, day, year offset, hour,
            // minute and second. The year is sent as Year - 2000, e.g. 2031 gives 31.
            if(app_info_.Substring(app_info_.IndexOf('V')).Contains("V(Wi)"))
            {
                WriteLineAndVerify_(String.Format("date {0} {1} {2} {3} {4} {5}", t.Month, t.Day, t.Year - 2000, t.Hour, t.Minute, t.Second));
            }
            else
            {
                // The other form adds a weekday between day and year. Monday to Saturday send
                // their DayOfWeek values 1 to 6, and Sunday, which is 0 there, is sent as 7.
                if(t.DayOfWeek == DayOfWeek.Sunday)
                {
                    WriteLineAndVerify_(String.Format("date {0} {1} {2} {3} {4} {5} {6}", t.Month, t.Day, 7, t.Year - 2000, t.Hour, t.Minute, t.Second));
                }
                else
                {
                    WriteLineAndVerify_(String.Format("date {0} {1} {2} {3} {4} {5} {6}", t.Month, t.Day, (Int32)t.DayOfWeek, t.Year - 2000, t.Hour, t.Minute, t.Second));
                }
            }
            SkipLine_();
            IsAtPrompt_();
        }

        public DateTime GetTime()
        {
            if (!is_connected) throw new InvalidOperationException();
            // The single line after the echo is parsed with en-US rules as local time. If parsing
            // fails, TryParse leaves result at DateTime.MinValue and nothing is thrown.
            WriteLineAndVerify_("date");
            var l = sp_.ReadLine();

            DateTime result;

            IFormatProvider culture = new CultureInfo("en-US", true);
            DateTime.TryParse(l, culture, DateTimeStyles.AssumeLocal, out result);
            SkipLine_();
            IsAtPrompt_();
            return result;
        }

        /// <summary>
        /// Uploads whatever cfg.Encode writes, as config.dat, through PutFile. That upload follows
        /// PutFile's chunk size and end marker.
        /// </summary>
        public void SendConfiguration(Configuration cfg, ProgressCallback callback = null, bool include_location = false)
        {
            if (!is_connected) throw new InvalidOperationException();

            MemoryStream s = new MemoryStream();

            cfg.Encode(s, include_location);
            s.Seek(0, SeekOrigin.Begin);

            PutFile("config.dat", s, callback);
        }

        /// <summary>
        /// Only a password that passes CheckPassword is sent; any other returns false without
        /// traffic. The result is true only when the first reply line starts with "OK".
        /// </summary>
        public bool SetPassword(string pass, ProgressCallback callback = null)
        {

            if (!is_connected) throw new InvalidOperationException();

            bool bResult = false;


            if (CheckPassword(pass))
            {
                WriteLineAndVerify_("password " + pass);

                Thread.Sleep(50);

                string s = sp_.ReadLine();

                if (s.StartsWith("OK"))
                {
                    bResult = true;
                }

                SkipLine_();
                IsAtPrompt_();

            }

            return bResult;
        }

        /// <summary>
        /// The port's own BaudRate is left as it is. Two reply lines are dropped before the prompt.
        /// </summary>
        public void SetUSBSpeed(Int32 baudrate)
        {
            if (!is_connected) throw new InvalidOperationException();

            WriteLineAndVerify_("usbspeed " + baudrate.ToString());
            SkipLine_();
            SkipLine_();
            IsAtPrompt_();
        }

        public string Parsexml(string xml_file)
        {
            if (!is_connected) throw new InvalidOperationException();

            // Same exchange as SendCmd: output within 1 s is returned raw, and later output stays
            // buffered.
            sp_.DiscardInBuffer();
            WriteLineAndVerify_("parsexml " + xml_file);
            Thread.Sleep(1000);
            string sResult = "";
            if (sp_.BytesToRead > 0)
            {
                sResult = sp_.ReadExisting();
            }

            return sResult;
        }

        /// <summary>
        /// Normally it uploads firmware.bin, runs flashapp on it and waits 4 s before dropping one
        /// line and the prompt. With factory_firmware it only stores factory.bin, which
        /// FactoryFirmware flashes later.
        /// </summary>
        public void UpdateFirmware(Stream s, ProgressCallback callback = null, bool factory_firmware = false)
        {

            if (!factory_firmware)
            {
                PutFile("firmware.bin", s, callback);

                WriteLineAndVerify_("flashapp firmware.bin");

                Thread.Sleep(4000);

                SkipLine_();
                IsAtPrompt_();
            }
            else
            {
                PutFile("factory.bin", s, callback);
            }
        }

        public void UpdateBoot(Stream s, ProgressCallback callback = null, bool factory_firmware = false)
        {
            // Does nothing unless factory_firmware is true. Then it uploads boot.bin, reboots,
            // waits 5 s and sends Ctrl-C through ConnectionCheck, whose result is ignored, before
            // running flashboot.
            if (factory_firmware)
            {
                PutFile("boot.bin", s, callback);

                Reboot();
                Thread.Sleep(5000);
                ConnectionCheck();

                WriteLineAndVerify_("flashboot boot.bin");

                Thread.Sleep(5000);

                SkipLine_();
                IsAtPrompt_();

            }

        }

        /// <summary>
        /// Requires the prompt after "password" and two dropped lines. Then it runs flashapp on
        /// factory.bin: a reply within 50 ms starting "File not found" gives false, and any other
        /// reply, or none, waits 4 s and gives true.
        /// </summary>
        public bool FactoryFirmware(ProgressCallback callback = null)
        {
            bool bresult = false;

            WriteLineAndVerify_("password");
            SkipLine_();
            SkipLine_();

            if (IsAtPrompt_())
            {
                WriteLineAndVerify_("flashapp factory.bin");

                Thread.Sleep(50);

                if (sp_.BytesToRead > 0)
                {
                    if (sp_.ReadLine().StartsWith("File not found"))
                    {
                        SkipLine_();
                    }
                    else
                    {
                        Thread.Sleep(4000);
                        bresult = true;
                    }
                }
                else
                {
                    Thread.Sleep(4000);
                    bresult = true;
                }

                IsAtPrompt_();

            }

            return bresult;
        }

        public bool HardwareProfile(ref string hardware_profile, ProgressCallback callback = null)
        {

            bool bresult = false;

            // A first line starting "Command" means the unit does not know hprof, so hprof.txt is
            // read instead. A line there starting "File" leaves hardware_profile unchanged and
            // returns false.
            WriteLineAndVerify_("hprof");
            string l = sp_.ReadLine();

            SkipLine_();

            if (!l.StartsWith("Command"))
            {
                bresult = true;

                hardware_profile = l;

            }
            else
            {
                WriteLineAndVerify_("cat hprof.txt");

                l = sp_.ReadLine();

                SkipLine_();

                if (!l.StartsWith("File"))
                {
                    bresult = true;
                    hardware_profile = l;
                }

            }

            IsAtPrompt_();

            return bresult;
        }

        /// <summary>
        /// After the echo and one dropped line, it spins for up to 15 s until any byte arrives. It
        /// then reads one line and the prompt; if nothing came, that read waits out the read
        /// timeout and throws TimeoutException.
        /// </summary>
        public void PlayMessage(string filename)
        {
            if (!is_connected) throw new InvalidOperationException();

            WriteLineAndVerify_("play " + filename);
            SkipLine_();
            Stopwatch timer = new Stopwatch();
            timer.Start();

            if (this.sp_ != null)
            {
                do
                {

                } while (timer.ElapsedMilliseconds < 15000 && sp_.BytesToRead == 0);

                SkipLine_();
                IsAtPrompt_();
            }
        }

        /// <summary>
        /// Returns true only if the line after the dropped one starts with "OK". Only then does it
        /// wait up to 15 s for the next output and drop that line.
        /// </summary>
        public bool PlayMessage(string filename, int volume)
        {
            bool bresult = false;

            if (!is_connected) throw new InvalidOperationException();

            WriteLineAndVerify_("play " + filename + " " + volume.ToString());
            SkipLine_();
            Stopwatch timer = new Stopwatch();
            timer.Start();

            if (this.sp_ != null)
            {
                if (sp_.ReadLine().StartsWith("OK"))
                {
                    bresult = true;
                    do
                    {

                    } while (timer.ElapsedMilliseconds < 15000 && sp_.BytesToRead == 0);

                    SkipLine_();
                }

                IsAtPrompt_();
            }

            return bresult;
        }

        /// <summary>
        /// Same flow as the int overload. volume.ToString uses the current culture, so 0.5 is sent
        /// as "0,5" where the decimal separator is a comma.
        /// </summary>
        public bool PlayMessage(string filename, float volume)
        {
            bool bresult = false;

            if (!is_connected) throw new InvalidOperationException();

            WriteLineAndVerify_("play " + filename + " " + volume.ToString());
            SkipLine_();
            Stopwatch timer = new Stopwatch();
            timer.Start();

            if (this.sp_ != null)
            {
                if (sp_.ReadLine().StartsWith("OK"))
                {
                    bresult = true;
                    do
                    {

                    } while (timer.ElapsedMilliseconds < 15000 && sp_.BytesToRead == 0);

                    SkipLine_();
                }

                IsAtPrompt_();
            }
            return bresult;


        }

        /// <summary>
        /// Returns the unit's first reply line to "agc" as text, without parsing it.
        /// </summary>
        public string ReadMic()
        {
            if (!is_connected) throw new InvalidOperationException();

            WriteLineAndVerify_("agc");

            string s = sp_.ReadLine();

            SkipLine_();

            IsAtPrompt_();

            return(s);
        }
        public void TestVib()
        {
            if (!is_connected) throw new InvalidOperationException();

            WriteLineAndVerify_("vib");
            // Waits 1 s before reading, so the reply line is buffered when SkipLine_ runs.
            Thread.Sleep(1000);
            SkipLine_();
            IsAtPrompt_();
        }

        /// <summary>
        /// Round trip through the unit's storage: fixed text is uploaded as test.txt, downloaded,
        /// deleted, and compared. True only when the downloaded text equals the original exactly.
        /// </summary>
        public bool TestMemory()
        {
            bool bResult = false;
            if (!is_connected) throw new InvalidOperationException();

            sp_.DiscardInBuffer();

            var m = new MemoryStream();
            var sw = new StreamWriter(m);



            var m2 = new MemoryStream();
            var sr = new StreamReader(m2);

            var test_file = "test.txt";
            var test_text = "This is a memory test.";

            sw.Write(test_text);
            sw.Flush();
            m.Position = 0;
            PutFile(test_file, m);

            Thread.Sleep(50);

            GetFile(test_file, m2);
            DeleteFile(test_file);
            // GetFile leaves m2 at its end, so it is rewound before it is read.
            m2.Position = 0;

            if(sr.ReadToEnd().Equals(test_text))
            {
                bResult = true;
            }

            return bResult;
        }

        /// <summary>
        /// Turns a log file into CSV and needs no connection. The header holds six 16-bit values
        /// read little-endian by BinaryReader, while record fields are read big-endian through the
        /// arrayTo helpers. An unknown log type writes nothing.
        /// </summary>
        public void DecodeLog_(Stream in_s, StreamWriter sw_)
        {
            if (in_s == null) throw new ArgumentNullException("in_s");
            if (sw_ == null) throw new ArgumentNullException("sw_");

            BinaryReader br = new BinaryReader(in_s);

            if (br.BaseStream.Length < 12)
            {
                throw new ArgumentException("Stream was too short for a Log File");
            }

            uint record_size = 0;
            uint offset = 0;

            br.BaseStream.Seek(0, SeekOrigin.Begin);
            // Header order: type, byte offset of the first record slot, an ignored value, record
            // count, another ignored value, and the slot to read first.
            LogFileType log_type = (LogFileType)br.ReadUInt16();
            UInt16 start = br.ReadUInt16();
            br.ReadUInt16();
            UInt16 record_count = br.ReadUInt16();
            br.ReadUInt16();
            uint index = br.ReadUInt16();

            switch (log_type)
            {
                case LogFileType.LOG_TYPE_PERMANENT:
                    sw_.WriteLine("Reboots,Conflicts,PPBPresses,SyncCalls,ServicedCalls,ShortPress,ExtendedPress,UpTimeHours,I2C,AudioAmp,SensorCalls,ExtsensorCalls");

                    // Records follow the 12-byte header directly, 48 bytes each as twelve 32-bit
                    // counters. start and index are not used here, and a short read past the end
                    // yields 0 fields.
                    for (int rec = 0; rec < record_count; rec++)
                    {
                        UInt32 reboots = arrayToUint32(br.ReadBytes(4));
                        UInt32 conflicts = arrayToUint32(br.ReadBytes(4));
                        UInt32 ppb_presses = arrayToUint32(br.ReadBytes(4));
                        UInt32 sync_calls = arrayToUint32(br.ReadBytes(4));
                        UInt32 serviced_calls = arrayToUint32(br.ReadBytes(4));
                        UInt32 short_press = arrayToUint32(br.ReadBytes(4));
                        UInt32 extended_press = arrayToUint32(br.ReadBytes(4));
                        UInt32 uptime_hours = arrayToUint32(br.ReadBytes(4));
                        UInt32 i2c = arrayToUint32(br.ReadBytes(4));
                        UInt32 audio_amp = arrayToUint32(br.ReadBytes(4));
                        UInt32 sensor_calls = arrayToUint32(br.ReadBytes(4));
                        UInt32 ext_sensor_calls = arrayToUint32(br.ReadBytes(4));

                        string row = reboots.ToString() + "," + conflicts + "," + ppb_presses + "," + sync_calls + "," + serviced_calls;
                        row = row + "," + short_press + "," + extended_press + "," + uptime_hours + "," + i2c + "," + audio_amp + "," + sensor_calls + "," + ext_sensor_calls;
                        sw_.WriteLine(row);
                    }
                    break;

                case LogFileType.LOG_TYPE_HOURLY:
                case LogFileType.LOG_TYPE_DAILY:
                    if (log_type == LogFileType.LOG_TYPE_HOURLY)
                    {
                        sw_.WriteLine("Date,Hour,Reboots,Conflicts/hr,PPBPresses/hr,SyncCalls/hr,ServicedCalls/hr");
                    }
                    else
                    {
                        sw_.WriteLine("Date,Hour,Reboots,Conflicts,PPBPresses,SyncCalls,ServicedCalls");
                    }

                    // 15 bytes per record: hour, day and month as single bytes, then six 16-bit
                    // values (year and five counters).
                    record_size = 15;
                    for (int rec = 0; rec < record_count; rec++)
                    {
                        // Records form a ring starting at slot index. Example: start 12, index 3
                        // and 15-byte records give offset 57; with 5 records the slots read are 3,
                        // 4, 0, 1, 2.
                        offset = start + index * record_size;
                        br.BaseStream.Seek(offset, SeekOrigin.Begin);

                        byte hour = br.ReadByte();
                        byte day = br.ReadByte();
                        byte month = br.ReadByte();
                        UInt16 year = arrayToUint16(br.ReadBytes(2));
                        UInt16 reboots = arrayToUint16(br.ReadBytes(2));
                        UInt16 conflicts = arrayToUint16(br.ReadBytes(2));
                        UInt16 ppb_presses = arrayToUint16(br.ReadBytes(2));
                        UInt16 sync_calls = arrayToUint16(br.ReadBytes(2));
                        UInt16 serviced_calls = arrayToUint16(br.ReadBytes(2));

                        // Records with a zero month, day or year produce no row, but still advance
                        // the ring.
                        if (month != 0 && day != 0 && year != 0)
                        {
                            string row = month.ToString() + "/" + day + "/" + year + "," + hour + ",";
                            row = row + reboots + "," + conflicts + "," + ppb_presses + "," + sync_calls + "," + serviced_calls;
                            sw_.WriteLine(row);
                        }

                        if (index < record_count - 1)
                        {
                            index++;
                        }
                        else
                        {
                            index = 0;
                        }
                    }
                    break;

                case LogFileType.LOG_TYPE_SENSOR:
                    sw_.WriteLine("Date,Hour,AvgAmbValue/hr,AvgDutyCycle/hr,SensorCalls/hr");

                    // 11 bytes per record: three single bytes, then four 16-bit values (year and
                    // three readings).
                    record_size = 11;
                    for (int rec = 0; rec < record_count; rec++)
                    {
                        offset = start + index * record_size;
                        br.BaseStream.Seek(offset, SeekOrigin.Begin);

                        byte hour = br.ReadByte();
                        byte day = br.ReadByte();
                        byte month = br.ReadByte();
                        UInt16 year = arrayToUint16(br.ReadBytes(2));
                        UInt16 avg_ambient = arrayToUint16(br.ReadBytes(2));
                        UInt16 avg_duty_cycle = arrayToUint16(br.ReadBytes(2));
                        UInt16 sensor_calls = arrayToUint16(br.ReadBytes(2));

                        // Same zero-date filter and ring walk as the hourly and daily case.
                        if (month != 0 && day != 0 && year != 0)
                        {
                            string row = month.ToString() + "/" + day + "/" + year + "," + hour + ",";
                            row = row + avg_ambient + "," + avg_duty_cycle + "," + sensor_calls;
                            sw_.WriteLine(row);
                        }

                        if (index < record_count - 1)
                        {
                            index++;
                        }
                        else
                        {
                            index = 0;
                        }
                    }
                    break;

                default:
                    break;
            }
        }

        public bool is_connected
        {
            get
            {
                return sp_ != null && sp_.IsOpen;
            }
        }

        /// <summary>
        /// Null unless Connect saw the bootloader banner.
        /// </summary>
        public string BootloaderInfo
        {
            get
            {
                return boot_loader_info_;
            }
        }

        public string ApplicationInfo
        {
            get
            {
                return app_info_;
            }
        }

        /// <summary>
        /// True once Connect found a bootloader without "bootversion". It controls the transfer
        /// format in PutFile and GetFile.
        /// </summary>
        public bool is_POAS
        {
            get
            {
                return pre_oas;
            }
        }

        public int MajorVersion
        {
            get
            {
                return MajorVer;
            }
        }

        public int MinorVersion
        {
            get
            {
                return MinorVer;
            }
        }

        public int BuildVersion
        {
            get
            {
                return BuildVer;
            }
        }

        public int RCVersion
        {
            get
            {
                return RCVer;
            }
        }
        #endregion

        #region Private Methods 

        /// <summary>
        /// Returns whether the echo matched, but every caller in this class ignores that. The real
        /// effect is that the echo line is consumed, so the caller's next ReadLine gets the reply.
        /// </summary>
        public bool WriteLineAndVerify_(string line)
        {

            sp_.WriteLine(line);
            try
            {
                string eline = sp_.ReadLine();

                return line == eline;
            }
            catch (TimeoutException)
            {
                // On timeout the device is told to reboot, sp_ becomes null and the
                // TimeoutException reaches the caller. After that, callers that check
                // is_connected throw InvalidOperationException.
                Disconnect();
                throw;
            }
        }

        /// <summary>
        /// Does nothing while disconnected. After a Disconnect triggered by a timeout, the drain
        /// calls that follow return without touching the port.
        /// </summary>
        public void SkipLine_()
        {
            if (is_connected)
            {
                sp_.ReadLine();
            }
        }

        public bool IsAtPrompt_()
        {
            // ReadExisting consumes everything buffered, so this call also drains leftover output.
            // It is true only when the buffered text is exactly prompt_str. Under Mono,
            // ReadExisting on an empty buffer waits out the read timeout, hence BytesToRead first.
            return sp_.BytesToRead > 0 && sp_.ReadExisting() == prompt_str;
        }

        public bool WaitForPrompt()
        {
            if (!is_connected) throw new InvalidOperationException();

            return true;
        }

        private void CorrectCOMPortName_(ref string cpn)
        {
            // 'auto' selects the device opened through the FTDI driver by its description
            // and uses the COM port name the driver reports for it.

            if (cpn.ToLower() == "auto")
            {
                FTDI d = new FTDI();
                uint ftdiDeviceCount = 0;

                d.GetNumberOfDevices(ref ftdiDeviceCount);

                FTDI.FT_DEVICE_INFO_NODE[] ftdiDeviceList = new FTDI.FT_DEVICE_INFO_NODE[ftdiDeviceCount];

                d.GetDeviceList(ftdiDeviceList);

                // Whatever GetCOMPort reports is checked below, and a value without "COM" and
                // digits raises the auto-find error.
                d.OpenByDescription("AGPSII");

                string port = string.Empty;

                d.GetCOMPort(out port);

                d.Close();

                cpn = port;

                if (!Regex.Match(cpn, @"COM[0-9]+").Success)
                {
                    throw new COMPortSearchException("Could not auto find COM port");
                }
            }

            // Also applies to names given directly. The pattern is unanchored and case-sensitive,
            // so "COM3" and "\\.\COM12" pass while "com3" and "/dev/ttyUSB0" fail.
            if (!Regex.Match(cpn, @"COM[0-9]+").Success)
            {
                throw new COMPortSearchException("Serial port name was not valid");
            }
        }

        /// <summary>
        /// Returns the first reply line after the echo, then drops one line and drains the prompt.
        /// </summary>
        private string GetApplicationInfo()
        {
            if (!is_connected) throw new InvalidOperationException();

            WriteLineAndVerify_("appversion");
            string r = sp_.ReadLine();
            SkipLine_();
            IsAtPrompt_();
            return r;
        }

        private string GetBootloaderInfo()
        {
            if (!is_connected) throw new InvalidOperationException();

            // A unit that does not know the command replies with text starting "Command not
            // found:", which Connect reads as pre_oas.
            WriteLineAndVerify_("bootversion");
            string r = sp_.ReadLine();
            SkipLine_();
            IsAtPrompt_();
            return r;
        }

        public bool CheckPassword(string pass)
        {
            bool bResult = false;
            string pattern = "^[0-9a-zA-Z]*$";

            // Taken together, the length test accepts any length up to 16, including empty. The
            // pattern allows only ASCII letters and digits, so "abc123" passes and "abc-123"
            // fails.
            if (0 >= pass.Length || pass.Length <= 16)
            {
                if (Regex.IsMatch(pass, pattern))
                {
                    bResult = true;
                }
            }

            return bResult;
        }

        /// <summary>
        /// Converts big-endian bytes to an integer
        /// </summary>
        /// <param name="buffer">array containing the binary data</param>
        public UInt16 arrayToUint16(Byte[] buffer)
        {
            UInt16 result = 0;
            // Arrays shorter than 2, such as a short ReadBytes at the end of a stream, give 0.
            // Example: {0x01, 0x2C} gives 300.
            if(buffer.Length >= 2)
            { 
                result = (UInt16)((buffer[0] << 8) | (buffer[1]));
            }
            return result;
        }

        /// <summary>
        /// Converts big-endian bytes to an integer
        /// </summary>
        /// <param name="buffer">array containing the binary data</param>
        public UInt32 arrayToUint32(Byte[] buffer)
        {
            UInt32 result = 0;
            // Arrays shorter than 4 give 0. Example: {0x00, 0x01, 0x00, 0x00} gives 65536.
            if (buffer.Length >= 4)
            { 
                result = ((UInt32)buffer[0] << 24) | ((UInt32)buffer[1] << 16) | ((UInt32)buffer[2] << 8) | (buffer[3]);
            }
            return result;
        }

        #endregion

    }
}
