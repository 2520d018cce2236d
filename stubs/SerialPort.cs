// Stand-in for System.IO.Ports.SerialPort, compiled into the program only off Windows, where this type
// wins over the one in Mono's System.dll. Mono's own can't carry this program: its ReceivedBytesThreshold
// setter throws NotImplementedException, nothing in it raises DataReceived, and it won't open a
// pseudo-terminal. This one holds only the members that the form calls. Like Mono's, it opens PortName as
// a file in the working folder (a device, or a link to one such as the device stand-in's COM5).
namespace System.IO.Ports
{
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;

    public class SerialPort : Component
    {
        private readonly List<byte> received = new List<byte>();
        private FileStream stream;
        private Thread reader;
        private volatile bool closing;

        public SerialPort(IContainer container)
        {
            container.Add(this);
        }

        public event SerialDataReceivedEventHandler DataReceived;

        public int BaudRate { get; set; }

        public int ReadBufferSize { get; set; }

        public int WriteBufferSize { get; set; }

        public int ReceivedBytesThreshold { get; set; } = 1;

        public Encoding Encoding { get; set; }

        public string PortName { get; set; }

        public bool IsOpen
        {
            get { return this.stream != null; }
        }

        public int BytesToRead
        {
            get
            {
                lock (this.received)
                {
                    return this.received.Count;
                }
            }
        }

        /// <summary>
        /// Opens PortName and starts the reader thread, which raises DataReceived, as .NET's
        /// event thread does.
        /// </summary>
        public void Open()
        {
            if (this.IsOpen)
            {
                throw new InvalidOperationException("The port is already open.");
            }
            this.stream = new FileStream(this.PortName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            this.closing = false;
            this.reader = new Thread(this.ReadLoop) { IsBackground = true, Name = "SerialPort " + this.PortName };
            this.reader.Start(this.stream);
        }

        /// <summary>
        /// Stops the reader before the stream closes, so that no read of the closed port takes data
        /// that belongs to a later Open.
        /// </summary>
        public void Close()
        {
            if (!this.IsOpen)
            {
                return;
            }
            this.closing = true;
            this.reader.Join();
            this.stream.Dispose();
            this.stream = null;
            this.DiscardInBuffer();
        }

        /// <summary>Takes up to count of the bytes received so far.</summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            lock (this.received)
            {
                int n = Math.Min(count, this.received.Count);
                this.received.CopyTo(0, buffer, offset, n);
                this.received.RemoveRange(0, n);
                return n;
            }
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            if (!this.IsOpen)
            {
                throw new InvalidOperationException("The port is closed.");
            }
            this.stream.Write(buffer, offset, count);
            this.stream.Flush();
        }

        public void DiscardInBuffer()
        {
            lock (this.received)
            {
                this.received.Clear();
            }
        }

        /// <summary>Write sends at once, so nothing waits to be discarded.</summary>
        public void DiscardOutBuffer()
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.Close();
            }
            base.Dispose(disposing);
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int poll([In, Out] PollFd[] fds, uint nfds, int timeout);

        private void ReadLoop(object state)
        {
            FileStream input = (FileStream)state;
            PollFd[] fds = { new PollFd { Fd = input.SafeFileHandle.DangerousGetHandle().ToInt32(), Events = 1 } };
            byte[] chunk = new byte[4096];
            while (!this.closing)
            {
                // Waits at most 50 ms, so Close never waits long, and reads only what has arrived.
                if (poll(fds, 1, 50) <= 0 || this.closing)
                {
                    continue;
                }
                int n;
                try
                {
                    n = input.Read(chunk, 0, chunk.Length);
                }
                catch (IOException)
                {
                    return;
                }
                if (n == 0)
                {
                    // The end of a plain file: nothing more will come.
                    Thread.Sleep(50);
                    continue;
                }
                lock (this.received)
                {
                    this.received.AddRange(new ArraySegment<byte>(chunk, 0, n));
                }
                if (this.BytesToRead >= this.ReceivedBytesThreshold)
                {
                    this.DataReceived?.Invoke(this, null);
                }
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public int Fd;
            public short Events;
            public short Revents;
        }
    }
}
