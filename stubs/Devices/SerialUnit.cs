// Stand-in plumbing for the units on the serial links: the unit end of a socat pseudo-terminal
// pair, read on a thread of its own. Each reply goes out in one write.
using System;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace Devices
{
    public abstract class SerialUnit : IDisposable
    {
        protected static readonly Encoding Bytes = Encoding.GetEncoding(28591);

        private SerialPort _port;
        private Thread _thread;
        private volatile bool _stopping;
        private readonly byte[] _buffer = new byte[4096];
        private int _pos, _len;

        public void Start(string port)
        {
            _port = new SerialPort(port, 115200, Parity.None, 8, StopBits.One);
            _port.Open();
            _thread = new Thread(() =>
            {
                try { Run(); }
                catch (Exception e) { if (!_stopping) Console.Error.WriteLine(e); }
            }) { IsBackground = true };
            _thread.Start();
        }

        public void Wait()
        {
            _thread.Join();
        }

        protected abstract void Run();

        /// <summary>
        /// The next byte received, or -1 when none came within timeout ms.
        /// </summary>
        protected int Next(int timeout)
        {
            if (_pos == _len)
            {
                _port.ReadTimeout = timeout;
                try
                {
                    _len = _port.Read(_buffer, 0, _buffer.Length);
                    _pos = 0;
                }
                catch (TimeoutException)
                {
                    return -1;
                }
            }
            return _buffer[_pos++];
        }

        /// <summary>
        /// Waits for the next byte as long as the unit runs.
        /// </summary>
        protected byte Next()
        {
            int b;
            while ((b = Next(200)) < 0)
                if (_stopping) throw new ObjectDisposedException(GetType().Name);
            return (byte)b;
        }

        protected void Send(string text)
        {
            Send(Bytes.GetBytes(text));
        }

        protected void Send(byte[] data)
        {
            lock (_port)
                _port.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Sends text after delay ms, without holding up the reading.
        /// </summary>
        protected void SendLater(int delay, string text, Action then = null)
        {
            new Thread(() =>
            {
                Thread.Sleep(delay);
                if (_stopping) return;
                if (then != null) then();
                Send(text);
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _stopping = true;
            if (_thread != null) _thread.Join();
            _port.Close();
        }
    }
}
