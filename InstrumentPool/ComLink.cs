using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace NORRELIXInstrumentPool
{
    /// <summary>
    /// Told when a link's monitoring saw the device change.
    /// </summary>
    public delegate void MonitorEventHandler(object sender, EventArgs e);

    /// <summary>
    /// The TCP link to a device. A reader thread puts every received byte into one buffer, from
    /// which ReadLine and ReadBytes both take, so a text line and the binary bytes that follow it
    /// stay in order. Bytes and characters map one to one (Latin-1), both ways.
    /// </summary>
    public class ComLink
    {
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        private readonly string _host;
        private readonly int _port;
        private TcpClient _client;
        private NetworkStream _stream;
        private volatile bool _open;
        private readonly List<byte> _received = new List<byte>();

        protected ComLink()
        {
        }

        public ComLink(string host, int port)
        {
            _host = host;
            _port = port;
        }

        /// <summary>
        /// Its Terminator sets the line end of ReadLine.
        /// </summary>
        public CDebugManager DebugManager { get; set; }

        /// <summary>
        /// The instrument the link serves.
        /// </summary>
        public LabInstrument Instrument { get; set; }

        /// <summary>
        /// Raised by links that monitor their device when it changes; a TCP link has no monitor.
        /// </summary>
        public event MonitorEventHandler FuncAfterMonitor;

        /// <summary>
        /// The reader thread keeps everything that arrives until it is read, so a stream is never
        /// throttled: caching is always on, and these two only mark where a caller needs it.
        /// </summary>
        public virtual void StartCaching()
        {
        }

        public virtual void StopCaching()
        {
        }

        public virtual bool Connect()
        {
            Close();
            try
            {
                TcpClient client = new TcpClient();
                client.NoDelay = true;   // a command goes out at once, not held until the last is acknowledged
                client.Connect(_host, _port);
                lock (_received)
                {
                    _received.Clear();
                    _client = client;
                    _stream = client.GetStream();
                    _open = true;
                }
                Thread reader = new Thread(ReadLoop) { IsBackground = true, Name = "ComLink " + _host + ":" + _port };
                reader.Start(_stream);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public virtual bool Disconnect()
        {
            Close();
            return true;
        }

        public virtual void Close()
        {
            TcpClient client;
            lock (_received)
            {
                client = _client;
                _client = null;
                _stream = null;
                _open = false;
                Monitor.PulseAll(_received);
            }
            if (client != null)
                client.Close();
        }

        public virtual bool IsConnected()
        {
            return _open;
        }

        /// <summary>
        /// Sends the text as it is; the caller supplies any terminator.
        /// </summary>
        public virtual void Write(string command, bool bRaw = false)
        {
            NetworkStream stream = _stream;
            if (stream == null)
                throw new InvalidOperationException("The link is not connected.");
            byte[] bytes = Latin1.GetBytes(command);
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Puts the next non-empty line into sb, without its line end, and returns its length;
        /// 0 when none came within timeout ms. A line ends at LF, or also at CR when the debug
        /// manager's terminator is a lone CR.
        /// </summary>
        public virtual int ReadLine(ref StringBuilder sb, int timeout)
        {
            sb.Clear();
            bool crEnds = DebugManager != null && DebugManager.Terminator == "\r";
            DateTime deadline = DateTime.Now.AddMilliseconds(timeout);
            lock (_received)
            {
                while (true)
                {
                    int end = _received.FindIndex(b => b == '\n' || (crEnds && b == '\r'));
                    if (end >= 0)
                    {
                        string line = Latin1.GetString(_received.GetRange(0, end).ToArray()).Trim('\r', '\n');
                        _received.RemoveRange(0, end + 1);
                        if (line.Length > 0)
                        {
                            sb.Append(line);
                            return line.Length;
                        }
                        continue;
                    }
                    if (!WaitForData(deadline))
                        return 0;
                }
            }
        }

        /// <summary>
        /// Reads count bytes into buffer, waiting at most timeout ms for them; returns how many
        /// were read.
        /// </summary>
        public virtual int ReadBytes(int count, byte[] buffer, int timeout = 3000)
        {
            count = Math.Min(count, buffer.Length);
            DateTime deadline = DateTime.Now.AddMilliseconds(timeout);
            lock (_received)
            {
                while (_received.Count < count && WaitForData(deadline))
                {
                }
                int n = Math.Min(count, _received.Count);
                _received.CopyTo(0, buffer, 0, n);
                _received.RemoveRange(0, n);
                return n;
            }
        }

        /// <summary>
        /// Drops what has been received and not read.
        /// </summary>
        public virtual void ClearBuffer()
        {
            lock (_received)
                _received.Clear();
        }

        /// <summary>
        /// Waits, holding the buffer lock, until more data comes; false at the deadline or when the
        /// link is closed.
        /// </summary>
        private bool WaitForData(DateTime deadline)
        {
            TimeSpan left = deadline - DateTime.Now;
            if (!_open || left <= TimeSpan.Zero)
                return false;
            Monitor.Wait(_received, left);
            return true;
        }

        private void ReadLoop(object state)
        {
            NetworkStream stream = (NetworkStream)state;
            byte[] chunk = new byte[8192];
            try
            {
                int n;
                while ((n = stream.Read(chunk, 0, chunk.Length)) > 0)
                {
                    lock (_received)
                    {
                        for (int i = 0; i < n; i++)
                            _received.Add(chunk[i]);
                        Monitor.PulseAll(_received);
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            lock (_received)
            {
                if (_stream == stream)
                    _open = false;
                Monitor.PulseAll(_received);
            }
        }
    }

    /// <summary>
    /// The offline link: steps on it replay the data they hold instead of measuring. It opens and
    /// closes like a link, takes every write and never has anything to read, so an instrument that
    /// tries to identify the device on it gets no answer.
    /// </summary>
    public class ECVirtualLink : ComLink
    {
        private bool _open;

        public override bool Connect()
        {
            _open = true;
            return true;
        }

        public override void Close()
        {
            _open = false;
        }

        public override bool IsConnected()
        {
            return _open;
        }

        public override void Write(string command, bool bRaw = false)
        {
        }

        public override int ReadLine(ref StringBuilder sb, int timeout)
        {
            sb.Clear();
            return 0;
        }

        public override int ReadBytes(int count, byte[] buffer, int timeout = 3000)
        {
            return 0;
        }
    }
}
