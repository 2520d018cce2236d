/*
 * Runs Form1 against a Device on COM5, mostly through the fixture's Open, which clicks button4 and
 * waits for the seven frames of connecting. Assertions read Device.Commands, the command bytes in
 * arrival order, plus received.bin, the window's private controls and the captions of the message
 * boxes the fixture closed.
 */
namespace WindowsFormsApp1.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Windows.Forms;
    using Stubs;
    using Xunit;

    /// <summary>The jobs that talk to the device stand-in on COM5 in the test's working folder.</summary>
    public class DeviceTests : FormFixture
    {
        [Fact]
        public void OpenFlashesTheBootLoaderAndProbesTheDevice()
        {
            Device device = this.StartDevice();

            Form1 form = this.Open(device);

            Assert.Contains("-P COM5 -U flash:w:UART_IIC_boot.hex", File.ReadAllText("avrdude.log"));
            // Boot mode entry (200) comes first, then the probe; 166, 177 and 162 are the commands
            // the Device answers with its version, ID and configuration.
            Assert.Equal(new byte[] { 200, 174, 164, 166, 177, 162, 174 }, device.Commands);
            string log = Field<TextBox>(form, "textBox1").Text;
            Assert.Contains("硬件信息", log);
            // Each is a Device constant in hex: Version 0x21, Id 0x1A2B, the configuration as two
            // groups of four bytes, and the software version bytes run together.
            Assert.Contains("版本号：21", log);
            Assert.Contains("ID：1A2B", log);
            Assert.Contains("配置一：01020304", log);
            Assert.Contains("配置二：A1A2A3A4", log);
            Assert.Contains("软件版本：2026121401", log);
            Assert.Equal("硬件连接成功", Field<Label>(form, "label6").Text);
            Assert.Empty(this.MessageBoxes);
        }

        [Fact]
        public void OpenWaitsForAnAvrdudeThatPrintsMoreThanAPipeHolds()
        {
            // Undrained, its output fills the pipe and timeout stops it after 5 s, before it logs.
            File.WriteAllText("avrdude", "#!/bin/sh\ntimeout 5 head -c 200000 /dev/zero >&2 && echo \"avrdude $*\" >> avrdude.log\n");
            Process.Start("chmod", "+x avrdude").WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            // The working folder goes first on PATH so this script is found before the fixture's
            // avrdude.
            Environment.SetEnvironmentVariable("PATH", Environment.CurrentDirectory + Path.PathSeparator + path);
            try
            {
                this.Open(this.StartDevice());
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }

            Assert.Contains("-P COM5 -U flash:w:UART_IIC_boot.hex", File.ReadAllText("avrdude.log"));
        }

        [Fact]
        public void ASecondClickClosesThePort()
        {
            Form1 form = this.Open(this.StartDevice());

            Click(form, "button4");

            Assert.Equal("硬件未连接", Field<Label>(form, "label6").Text);
            Assert.Contains("关闭串口", Field<TextBox>(form, "textBox1").Text);
            Assert.True(Field<ComboBox>(form, "comboBox1").Enabled);
            Assert.Equal("打开串口", Field<Button>(form, "button4").Text);
        }

        [Theory]
        [InlineData(1001)]
        // Past page 255: the page number the device reports takes two bytes.
        [InlineData(7100)]
        public void UpdateUploadsTheImageAndClosesTheWindow(int length)
        {
            byte[] image = Image(length);
            this.UseImage(image);
            Device device = this.StartDevice();
            Form1 form = this.Open(device);

            Click(form, "button2");
            WaitFor(() => form.IsDisposed);

            Assert.Equal(new[] { "下载成功" }, this.MessageBoxes);
            // The Device rebuilds the file from the 48 bytes of the 160 frame and 56 from each
            // data frame, cut to the length that frame gave; 7100 bytes need 126 data frames.
            Assert.Equal(image, File.ReadAllBytes("received.bin"));
            // received.bin is written on 167, which must come before the last 171 that leaves boot
            // mode.
            Assert.True(device.Commands.IndexOf(167) < device.Commands.LastIndexOf(171));
            Assert.Equal(100, Field<ProgressBar>(form, "progressBar1").Value);
        }

        [Fact]
        public void ClosingTheWindowWhileThePortIsOpenLeavesBootMode()
        {
            Device device = this.StartDevice();
            Form1 form = this.Open(device);

            form.Close();

            // Seven frames came from opening, so an eighth shows that closing sent one more.
            WaitFor(() => device.Commands.Count == 8);
            Assert.Equal(171, device.Commands.Last());
        }

        [Fact]
        public void AReplyWithAWrongChecksumCancelsTheUpload()
        {
            Device device = this.StartDevice();
            // The Device places data pages 5, 7, 9 and on at successive 56-byte offsets, so page 7
            // is the second data frame.
            device.SpoilReplyToPage = 7;
            Form1 form = this.Open(device);

            Click(form, "button2");
            WaitFor(() => Field<TextBox>(form, "textBox1").Text.Contains("校验不通过!0x04"));
            // Time for any further frame to arrive, so the counts below show the upload stopped
            // right after the spoiled reply.
            Pump(300);

            Assert.Equal(0, Field<ProgressBar>(form, "progressBar1").Value);
            Assert.Equal(2, device.Commands.Count(command => command == 0));
            Assert.Equal(0, device.Commands.Last());
        }
    }
}
