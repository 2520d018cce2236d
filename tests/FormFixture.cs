namespace WindowsFormsApp1.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Threading;
    using System.Windows.Forms;
    using Xunit;

    /// <summary>
    /// Each test runs in a working folder of its own, where the ports are, and builds Form1 as
    /// Program.Main does, on a thread with a Windows Forms synchronization context.
    /// </summary>
    public abstract class FormFixture : IDisposable
    {
        private readonly string oldFolder = Environment.CurrentDirectory;
        private Form1 form;

        protected FormFixture()
        {
            this.Folder = Path.Combine(Path.GetTempPath(), "updater-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(this.Folder);
            Environment.CurrentDirectory = this.Folder;
        }

        protected string Folder { get; }

        public virtual void Dispose()
        {
            if (this.form != null && !this.form.IsDisposed)
            {
                this.form.Close();
                this.form.Dispose();
            }
            Environment.CurrentDirectory = this.oldFolder;
            Directory.Delete(this.Folder, true);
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

        protected Form1 Start()
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            this.form = new Form1();
            this.form.Show();
            Application.DoEvents();
            return this.form;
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
    }
}
