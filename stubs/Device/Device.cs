// Stand-in for the device at the other end of the cable, which is not here. It opens a pseudo-terminal,
// puts a link to it under the port's name (COM5 unless another is given) in the working folder, and
// answers each 64-byte frame that the updater sends with one 64-byte frame: bytes 0-1 the wrapping 16-bit
// sum of the frame received, bytes 4-5 the page it acknowledges, and its own values for the probe. It keeps
// the image that an upload sends and writes it to received.bin in the working folder.
namespace Stubs
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Threading;

    public sealed class Device : IDisposable
    {
        // This device's own values, shown by the updater's probe.
        private const byte Version = 0x21;
        private const ushort Id = 0x1A2B;
        private static readonly byte[] Configuration = { 0x01, 0x02, 0x03, 0x04, 0xA1, 0xA2, 0xA3, 0xA4 };
        private static readonly byte[] SoftwareVersion = { 0x20, 0x26, 0x12, 0x14, 0x01 };

        private readonly string link;
        private readonly int master;
        private readonly int slave;
        private readonly Thread thread;
        private volatile bool running = true;
        private byte[] image;
        private int imageLength;

        /// <summary>Opens a pseudo-terminal and links it under portName in the working folder.</summary>
        public Device(string portName)
        {
            this.master = posix_openpt(O_RDWR | O_NOCTTY);
            if (this.master < 0 || grantpt(this.master) != 0 || unlockpt(this.master) != 0)
            {
                throw new IOException("No pseudo-terminal: error " + Marshal.GetLastWin32Error());
            }
            string slaveName = Marshal.PtrToStringAnsi(ptsname(this.master));
            // A handle of its own on the slave side: the updater's opening and closing of the port
            // never hangs up the line.
            this.slave = open(slaveName, O_RDWR | O_NOCTTY);
            byte[] termios = new byte[256];
            tcgetattr(this.slave, termios);
            cfmakeraw(termios);
            tcsetattr(this.slave, 0, termios);
            this.link = Path.GetFullPath(portName);
            File.Delete(this.link);
            if (symlink(slaveName, this.link) != 0)
            {
                throw new IOException("Can't link " + this.link + ": error " + Marshal.GetLastWin32Error());
            }
            this.thread = new Thread(this.Serve) { IsBackground = true, Name = "Device " + portName };
            this.thread.Start();
        }

        /// <summary>The command byte of each frame received, in order.</summary>
        public List<byte> Commands { get; } = new List<byte>();

        /// <summary>
        /// For a test's own call only: the reply to the data frame of this page carries a wrong
        /// checksum.
        /// </summary>
        public int SpoilReplyToPage { get; set; } = -1;

        public static void Main(string[] args)
        {
            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            string portName = args.Length > 0 ? args[0] : "COM5";
            using (new Device(portName))
            {
                Console.WriteLine("Device on " + portName + "; Ctrl+C ends it.");
                stop.WaitOne();
            }
        }

        public void Dispose()
        {
            this.running = false;
            this.thread.Join();
            File.Delete(this.link);
            close(this.slave);
            close(this.master);
        }

        private void Serve()
        {
            PollFd[] fds = { new PollFd { Fd = this.master, Events = 1 } };
            byte[] frame = new byte[64];
            byte[] chunk = new byte[64];
            int have = 0;
            while (this.running)
            {
                if (poll(fds, 1, 50) <= 0)
                {
                    continue;
                }
                int n = (int)read(this.master, chunk, (IntPtr)(64 - have));
                if (n <= 0)
                {
                    continue;
                }
                Array.Copy(chunk, 0, frame, have, n);
                have += n;
                if (have == 64)
                {
                    have = 0;
                    byte[] reply = this.Answer(frame);
                    // No sooner than the wire would answer.
                    Thread.Sleep(20);
                    write(this.master, reply, (IntPtr)64);
                }
            }
        }

        private byte[] Answer(byte[] frame)
        {
            byte command = frame[0];
            int page = frame[4] | frame[5] << 8;
            this.Commands.Add(command);
            Console.WriteLine("command " + command + ", page " + page);
            byte[] reply = new byte[64];
            ushort sum = 0;
            foreach (byte b in frame)
            {
                sum += b;
            }
            if (command == 0 && page == this.SpoilReplyToPage)
            {
                sum++;
            }
            reply[0] = (byte)sum;
            reply[1] = (byte)(sum >> 8);
            reply[4] = (byte)(page + 1);
            reply[5] = (byte)((page + 1) >> 8);
            switch (command)
            {
                case 166:
                    reply[8] = Version;
                    break;
                case 177:
                    reply[8] = Id & 0xFF;
                    reply[9] = (byte)(Id >> 8);
                    break;
                case 162:
                    Array.Copy(Configuration, 0, reply, 8, 8);
                    Array.Copy(SoftwareVersion, 0, reply, 16, 5);
                    break;
                case 160:
                    this.imageLength = frame[12] | frame[13] << 8;
                    // Room for the padding of the last data frame.
                    this.image = new byte[this.imageLength + 56];
                    Array.Copy(frame, 16, this.image, 0, 48);
                    break;
                case 0:
                    Array.Copy(frame, 8, this.image, 48 + (page - 5) / 2 * 56, 56);
                    break;
                case 167:
                    byte[] received = new byte[this.imageLength];
                    Array.Copy(this.image, received, this.imageLength);
                    File.WriteAllBytes("received.bin", received);
                    Console.WriteLine("wrote received.bin, " + this.imageLength + " bytes");
                    break;
                case 200:
                    Console.WriteLine("entered boot mode");
                    break;
                case 171:
                    Console.WriteLine("left boot mode");
                    break;
            }
            return reply;
        }

        private const int O_RDWR = 2;
        private const int O_NOCTTY = 0x100;

        [DllImport("libc", SetLastError = true)]
        private static extern int posix_openpt(int flags);

        [DllImport("libc", SetLastError = true)]
        private static extern int grantpt(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern int unlockpt(int fd);

        [DllImport("libc")]
        private static extern IntPtr ptsname(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern int open(string path, int flags);

        [DllImport("libc")]
        private static extern int close(int fd);

        [DllImport("libc")]
        private static extern int tcgetattr(int fd, byte[] termios);

        [DllImport("libc")]
        private static extern void cfmakeraw(byte[] termios);

        [DllImport("libc")]
        private static extern int tcsetattr(int fd, int when, byte[] termios);

        [DllImport("libc", SetLastError = true)]
        private static extern int symlink(string target, string link);

        [DllImport("libc")]
        private static extern int poll([In, Out] PollFd[] fds, uint nfds, int timeout);

        [DllImport("libc")]
        private static extern IntPtr read(int fd, [Out] byte[] buffer, IntPtr count);

        [DllImport("libc")]
        private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public int Fd;
            public short Events;
            public short Revents;
        }
    }
}
