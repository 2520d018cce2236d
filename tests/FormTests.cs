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
            File.WriteAllText("COM3", "");
            File.WriteAllText("COM7", "");

            Form1 form = this.Start();

            ComboBox ports = Field<ComboBox>(form, "comboBox1");
            Assert.Equal(new object[] { "COM3", "COM7" }, ports.Items.Cast<object>().ToArray());
            Assert.Equal("COM7", ports.SelectedItem);
            Assert.Equal(1010, Common<int>("Bin_File_len"));
            Assert.Equal(1056, Common<int>("Send_size"));
            Assert.Equal(40, Common<int>("Page_size"));
        }
    }
}
