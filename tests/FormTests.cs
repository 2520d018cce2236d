/*
 * Checks what Form1 does before any device answers: listing port files from the working folder,
 * sizing the upload from the image beside the exe, clearing the log and refusing a port that is
 * not there.
 */
namespace WindowsFormsApp1.Tests
{
    using System.IO;
    using System.Linq;
    using System.Windows.Forms;
    using Xunit;

    public class FormTests : FormFixture
    {
        [Fact]
        public void StartListsThePortsPresentAndLoadsTheImage()
        {
            // Empty files in the working folder are what the form lists as ports; COM7, the later
            // one, is expected to be selected.
            File.WriteAllText("COM3", "");
            File.WriteAllText("COM7", "");

            Form1 form = this.Start();

            ComboBox ports = Field<ComboBox>(form, "comboBox1");
            Assert.Equal(new object[] { "COM3", "COM7" }, ports.Items.Cast<object>().ToArray());
            Assert.Equal("COM7", ports.SelectedItem);
            Assert.Equal(1010, Common<int>("Bin_File_len"));
            // Send_size pads to whole frames: 1010 − 48 = 962 bytes need 18 data frames of 56, and
            // 48 + 18 × 56 = 1056.
            Assert.Equal(1056, Common<int>("Send_size"));
            Assert.Equal(40, Common<int>("Page_size"));
        }

        [Fact]
        public void AnImageOfExactlyWholeFramesIsNotPadded()
        {
            // 48 + 168 bytes fill three data frames exactly, so Send_size equals the length, 216.
            this.UseImage(Image(48 + 56 * 3));

            this.Start();

            Assert.Equal(216, Common<int>("Send_size"));
            Assert.Equal(10, Common<int>("Page_size"));
        }

        [Fact]
        public void DroppingTheListDownListsAPortThatAppearedAfterTheStart()
        {
            Form1 form = this.Start();
            ComboBox ports = Field<ComboBox>(form, "comboBox1");
            Assert.Empty(ports.Items);
            File.WriteAllText("COM4", "");

            // Opening the list rescans the folder, so COM4 shows up without restarting the form.
            ports.DroppedDown = true;
            Application.DoEvents();

            Assert.Equal(new object[] { "COM4" }, ports.Items.Cast<object>().ToArray());
        }

        [Fact]
        public void ClearEmptiesTheLog()
        {
            Form1 form = this.Start();
            TextBox log = Field<TextBox>(form, "textBox1");
            log.AppendText("打开串口\r\n");

            Click(form, "button5");

            Assert.Equal("", log.Text);
        }

        [Fact]
        public void APortNameThatIsNotThereIsRefusedWithoutRunningAvrdude()
        {
            Form1 form = this.Start();
            // No file has this name, so opening must fail before avrdude runs.
            Field<ComboBox>(form, "comboBox1").Text = "COM 9";

            Click(form, "button4");

            Assert.Equal(new[] { "错误0x01" }, this.MessageBoxes);
            Assert.False(File.Exists("avrdude.log"));
            Assert.Contains("串口打开失败", Field<TextBox>(form, "textBox1").Text);
            Assert.Equal("硬件未连接", Field<Label>(form, "label6").Text);
            Assert.True(Field<ComboBox>(form, "comboBox1").Enabled);
        }
    }
}
