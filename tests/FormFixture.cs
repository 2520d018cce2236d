namespace WindowsFormsApp1.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using System.Windows.Forms;
    using Stubs;
    using Xunit;

    /// <summary>
    /// Each test runs in a working folder of its own, where the ports are, with stubs/ on PATH, and
    /// builds Form1 as Program.Main does, on a thread with a Windows Forms synchronization context.
    /// </summary>
    public abstract class FormFixture : IDisposable
    {
        private static readonly string ImagePath = Path.Combine(Application.StartupPath, "SlaveMachine.bin");
        private readonly string oldFolder = Environment.CurrentDirectory;
        private readonly string folder = Path.Combine(Path.GetTempPath(), "updater-test-" + Guid.NewGuid().ToString("N"));
        private byte[] oldImage;
        private Form1 form;
        private Device device;
        private System.Windows.Forms.Timer dismisser;

        static FormFixture()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(folder, "stubs")))
            {
                folder = Path.GetDirectoryName(folder.TrimEnd('/'));
            }
            string path = Path.Combine(folder, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", path);
        }

        protected FormFixture()
        {
            Directory.CreateDirectory(this.folder);
            Environment.CurrentDirectory = this.folder;
        }

        /// <summary>The captions of the message boxes that were shown and dismissed.</summary>
        protected List<string> MessageBoxes { get; } = new List<string>();

        public void Dispose()
        {
            this.dismisser?.Dispose();
            if (this.form != null && !this.form.IsDisposed)
            {
                this.form.Close();
                this.form.Dispose();
            }
            this.device?.Dispose();
            if (this.oldImage != null)
            {
                File.WriteAllBytes(ImagePath, this.oldImage);
            }
            Environment.CurrentDirectory = this.oldFolder;
            Directory.Delete(this.folder, true);
        }

        protected static T Field<T>(Form1 form, string name)
        {
            return (T)typeof(Form1).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        }

        protected static T Common<T>(string name)
        {
            Type common = typeof(Form1).GetNestedType("Common", BindingFlags.NonPublic);
            return (T)common.GetField(name, BindingFlags.Static | BindingFlags.Public).GetValue(null);
        }

        /// <summary>Pumps messages until the condition holds, for at most ten seconds.</summary>
        protected static void WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < 10000, "timed out");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>Pumps messages for the given time.</summary>
        protected static void Pump(int milliseconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < milliseconds)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>An image of random bytes of the given length.</summary>
        protected static byte[] Image(int length)
        {
            byte[] image = new byte[length];
            new Random(length).NextBytes(image);
            return image;
        }

        /// <summary>Puts the test's own image beside the test exe, where Form1 loads it from.</summary>
        protected void UseImage(byte[] image)
        {
            this.oldImage = this.oldImage ?? File.ReadAllBytes(ImagePath);
            File.WriteAllBytes(ImagePath, image);
        }

        protected Device StartDevice()
        {
            this.device = new Device("COM5");
            return this.device;
        }

        protected Form1 Start()
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            this.form = new Form1();
            this.form.Show();
            Application.DoEvents();
            // A user's OK on every message box: its caption is noted and it is closed.
            this.dismisser = new System.Windows.Forms.Timer { Interval = 50 };
            this.dismisser.Tick += (sender, e) =>
            {
                foreach (Form open in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (open != this.form)
                    {
                        this.MessageBoxes.Add(open.Text);
                        open.Close();
                    }
                }
            };
            this.dismisser.Start();
            return this.form;
        }

        protected static void Click(Form1 form, string button)
        {
            Field<Button>(form, button).PerformClick();
        }

        /// <summary>
        /// Clicks 打开串口 on the device's port, waits for the probe to end and checks that the
        /// replies were shown on the window's own thread.
        /// </summary>
        protected Form1 Open(Device device)
        {
            Form1 form = this.Start();
            Assert.Equal("COM5", Field<ComboBox>(form, "comboBox1").Text);
            Thread window = Thread.CurrentThread;
            bool elsewhere = false;
            Field<TextBox>(form, "textBox1").TextChanged += (sender, e) => elsewhere |= Thread.CurrentThread != window;
            Click(form, "button4");
            WaitFor(() => device.Commands.Count == 7 && !Common<bool>("Inquire_EN"));
            Pump(100);
            Assert.False(elsewhere, "the log changed on another thread");
            return form;
        }
    }
}
