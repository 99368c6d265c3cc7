// Stand-in for System.IO.Ports.SerialPort, compiled into the program when it is not built on
// Windows. Mono's SerialPort cannot open a pseudo-terminal (setting DTR fails with
// "Inappropriate ioctl for device") and never raises DataReceived. This one opens the port name
// as a device file, reads it on a background thread and raises DataReceived for what arrives.
// Parity, data bits and stop bits are not applied, and the baud rate is only kept: a pty has
// no line speed.
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace System.IO.Ports
{
    class SerialPort : System.ComponentModel.Component
    {
        [StructLayout(LayoutKind.Sequential)]
        struct PollFd
        {
            public int fd;
            public short events;
            public short revents;
        }

        const short POLLIN = 1;

        [DllImport("libc", SetLastError = true)]
        static extern int poll([In, Out] PollFd[] fds, uint nfds, int timeout);

        [DllImport("libc", SetLastError = true)]
        static extern IntPtr read(int fd, byte[] buf, UIntPtr count);

        FileStream _stream;
        Thread _reader;
        volatile bool _open;
        readonly List<byte> _received = new List<byte>();

        public string PortName;
        public int BaudRate;
        public int ReadTimeout = -1;
        public int ReadBufferSize = 4096;
        public int ReceivedBytesThreshold = 1;

        public event SerialDataReceivedEventHandler DataReceived;
        public event SerialErrorReceivedEventHandler ErrorReceived;
        public event SerialPinChangedEventHandler PinChanged;

        public SerialPort(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits)
        {
            PortName = portName;
            BaudRate = baudRate;
        }

        public bool IsOpen
        {
            get { return _open; }
        }

        public Stream BaseStream
        {
            get { return _stream; }
        }

        /// <summary>
        /// The entries of /dev that Mono lists on Linux: ttyS*, ttyUSB* and ttyACM*, links
        /// included.
        /// </summary>
        public static string[] GetPortNames()
        {
            List<string> names = new List<string>();

            foreach (string path in Directory.GetFileSystemEntries("/dev"))
            {
                string name = Path.GetFileName(path);
                if (name.StartsWith("ttyS") || name.StartsWith("ttyUSB") || name.StartsWith("ttyACM"))
                    names.Add(path);
            }

            return names.ToArray();
        }

        public void Open()
        {
            _stream = new FileStream(PortName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            _open = true;

            _reader = new Thread(ReadLoop);
            _reader.IsBackground = true;
            _reader.Start();
        }

        public void Close()
        {
            if (!_open)
                return;

            _open = false;
            if (Thread.CurrentThread != _reader)
                _reader.Join();

            _stream.Dispose();
        }

        /// <summary>
        /// Waits for input in 100 ms polls, so that Close ends the thread, and raises DataReceived
        /// for each read that brought bytes.
        /// </summary>
        void ReadLoop()
        {
            int fd = (int)_stream.SafeFileHandle.DangerousGetHandle();
            PollFd[] fds = new PollFd[] { new PollFd { fd = fd, events = POLLIN } };
            byte[] buffer = new byte[4096];

            while (_open)
            {
                if (poll(fds, 1, 100) <= 0)
                    continue;

                int n = (fds[0].revents & POLLIN) == 0 ? 0 : (int)read(fd, buffer, (UIntPtr)buffer.Length);
                if (n <= 0)
                {
                    // A hang-up: the device is gone. Wait for Close rather than spin.
                    Thread.Sleep(100);
                    continue;
                }

                lock (_received)
                {
                    for (int i = 0; i < n; i++)
                        _received.Add(buffer[i]);
                    Monitor.PulseAll(_received);
                }

                if (DataReceived != null)
                    DataReceived(this, null);
            }
        }

        public string ReadExisting()
        {
            lock (_received)
            {
                string text = Encoding.ASCII.GetString(_received.ToArray());
                _received.Clear();
                return text;
            }
        }

        /// <summary>
        /// Waits up to ReadTimeout ms (-1: for ever) for a byte.
        /// </summary>
        public int ReadByte()
        {
            lock (_received)
            {
                DateTime end = DateTime.Now.AddMilliseconds(ReadTimeout);

                while (_received.Count == 0)
                {
                    int left = ReadTimeout < 0 ? Timeout.Infinite : (int)(end - DateTime.Now).TotalMilliseconds;
                    if (ReadTimeout >= 0 && left <= 0)
                        throw new TimeoutException("The operation has timed out.");

                    Monitor.Wait(_received, left);
                }

                byte b = _received[0];
                _received.RemoveAt(0);
                return b;
            }
        }

        public void DiscardInBuffer()
        {
            lock (_received)
                _received.Clear();
        }

        public void DiscardOutBuffer()
        {
            // Writes go straight to the device; nothing waits in an output buffer.
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            _stream.Write(buffer, offset, count);
            _stream.Flush();
        }

        public void Write(string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            Write(bytes, 0, bytes.Length);
        }

        public void WriteLine(string text)
        {
            Write(text + "\n");
        }
    }
}
