/*
 * Drives a firmware update of a serial-attached device from a Windows form. Opening the port first
 * runs an external flashing command through cmd.exe on the chosen port. It then opens the port at
 * 115200 baud, sends a mode-switch frame and lets timer1 send a fixed series of query frames whose
 * replies are printed. The update button starts a handshake in which each 64-byte reply, checked
 * against the checksum of the last frame sent, picks the next frame: a start frame with the file
 * length and first 48 bytes, then 56-byte data pages until the device reports the last page. All
 * protocol state lives in the static fields of Common, which the constructor fills from
 * SlaveMachine.bin beside the executable.
 */
namespace WindowsFormsApp1
{
    using System;
    using System.Diagnostics;
    using System.Drawing;
    using System.IO;
    using System.IO.Ports;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Windows.Forms;

    public partial class Form1 : Form
    {
        /// <summary>
        /// Lists the ports that open, selects the last one and reads the firmware file. If the file
        /// cannot be opened, the exception leaves the constructor and the form is not created.
        /// </summary>
        public Form1()
        {
            this.InitializeComponent();
            this.serialPort1.Encoding = System.Text.Encoding.GetEncoding("GB2312");
            this.SearchAndAddSerialToComboBox(this.serialPort1, this.comboBox1);
            // Count - 1 picks the highest-numbered port that opened; with no port found it is -1,
            // which leaves nothing selected.
            this.comboBox1.SelectedIndex = this.comboBox1.Items.Count - 1;
            this.Load_bin_file();
        }

        /// <summary>
        /// Reads the whole firmware file into Common.BIN_File and derives the sizes the update
        /// uses. The first 48 bytes go in the start frame and the rest in 56-byte chunks; each
        /// chunk is sent under two page numbers, after four leading ones.
        /// </summary>
        private void Load_bin_file()
        {
            string hexDump = "";
            string filePath = Application.StartupPath + "/SlaveMachine.bin";
            Common.File_Path = filePath;
            FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            BinaryReader reader = new BinaryReader(stream);
            Common.Bin_File_len = (int)stream.Length;
            int remaining = Common.Bin_File_len;
            Common.Send_size = Common.Bin_File_len;
            // Send_size pads the part after the first 48 bytes up to whole 56-byte chunks. For
            // 1010 bytes, (1010 - 48) % 56 = 10, so 46 bytes are added to make 1056. The C#
            // remainder keeps its sign, so a 20-byte file gets 56 + 28 added and becomes 104.
            if ((Common.Bin_File_len - 48) % 56 != 0)
            {
                Common.Send_size += 56 - (Common.Bin_File_len - 48) % 56;
            }
            // Page_size is twice the chunk count plus four: for Send_size 1056 that is (1056 - 48)
            // / 56 = 18 chunks and 18 * 2 + 4 = 40. A device report of page 40 ends the update.
            Common.Page_size = (Common.Send_size - 48) / 56 * 2 + 4;
            // ReadBytes replaces the 64-byte placeholder array, so BIN_File is Bin_File_len long,
            // not Send_size; the senders pad a copy up to Send_size.
            Common.BIN_File = reader.ReadBytes(Common.Bin_File_len);
            foreach (byte b in Common.BIN_File)
            {
                if ((Common.Bin_File_len - remaining) % 16 == 0 && remaining != Common.Bin_File_len)
                {
                    hexDump += "\r\n";
                }
                hexDump += b.ToString("X2");
                hexDump += " ";
                remaining--;
                if (remaining == 0)
                {
                    break;
                }
            }
            // Closing the reader also closes the FileStream under it.
            reader.Close();
        }

        /// <summary>
        /// Rescans on every drop-down so that ports attached after start-up appear. button4
        /// disables the box while the port is open, so this scan does not run against the open
        /// port.
        /// </summary>
        private void comboBox1_DropDown(object sender, EventArgs e)
        {
            this.SearchAndAddSerialToComboBox(this.serialPort1, this.comboBox1);
            this.comboBox1.SelectedIndex = this.comboBox1.Items.Count - 1;
        }

        /// <summary>
        /// Finds usable ports by opening COM1 upward in turn on the shared serialPort1; a port that
        /// throws on open, absent or busy, is skipped by the empty catch. It leaves serialPort1
        /// closed with PortName set to the last name tried, which is why button4 sets PortName
        /// again before opening.
        /// </summary>
        private void SearchAndAddSerialToComboBox(SerialPort MyPort, ComboBox MyBox)
        {
            string[] portNames = new string[50];
            MyBox.Items.Clear();
            // The loop stops at 49 because the condition is number < 50.
            int number = 1;
            while (number < 50)
            {
                try
                {
                    string portName = "COM" + number.ToString();
                    MyPort.PortName = portName;
                    MyPort.Open();
                    portNames[number - 1] = portName;
                    MyBox.Items.Add(portName);
                    MyPort.Close();
                }
                catch
                {
                }
                number++;
            }
            // portNames[0] is set only when COM1 opened, so otherwise the box text becomes null.
            MyBox.Text = portNames[0];
        }

        /// <summary>
        /// Toggles the port. Closing resets the connection label, the button text and the query
        /// state. Opening runs the external flash step, opens the port, discards stale input and
        /// sends the mode-switch frame, and only then starts the query timer.
        /// </summary>
        private void button4_Click(object sender, EventArgs e)
        {
            if (this.serialPort1.IsOpen)
            {
                try
                {
                    this.serialPort1.Close();
                }
                catch
                {
                }
                Common.Find_Page = 0;
                this.label6.Text = "硬件未连接";
                this.label6.ForeColor = Color.Red;
                this.button4.Text = "打开串口";
                this.comboBox1.Enabled = true;
                Common.Inquire_EN = false;
                this.textBox1.AppendText("\r\n" + DateTime.Now.ToLongTimeString() + " 关闭串口\r\n");
                return;
            }
            try
            {
                // Flash_boot_loader blocks the UI thread until the external command exits and
                // shows its own errors. The port is therefore opened below whether or not flashing
                // worked.
                this.button4.Enabled = false;
                this.textBox1.AppendText("驱动准备中...\r\n");
                this.Flash_boot_loader(this.comboBox1.Text);
                this.button4.Enabled = true;
            }
            catch
            {
                MessageBox.Show("串口打开失败!", "错误0x09");
            }
            try
            {
                Common.Bin_Update_Flag = false;
                this.serialPort1.BaudRate = 115200;
                // The name comes from the combo text, not from the name the scan left on
                // serialPort1.
                this.serialPort1.PortName = this.comboBox1.Text;
                this.serialPort1.Open();
                // Drops bytes received while the port was being opened, so the first reply read is
                // the one to the frames sent from here.
                this.serialPort1.DiscardInBuffer();
                this.button4.Text = "关闭串口";
                this.comboBox1.Enabled = false;
                this.textBox1.AppendText("\r\n" + DateTime.Now.ToLongTimeString() + ":  打开串口\r\n");
                Thread.Sleep(250);
                // 移动到引导模式
                this.GOTO_LDROM();
                // The first tick comes 500 ms later; timer1_Tick then sets 150 ms for the rest of
                // the series.
                this.timer1.Interval = 500;
                // 开始消息搜索
                this.timer1.Enabled = true;
                Common.Inquire_EN = true;
                // Step 0 makes the first tick send the kind-174 frame that carries the file's
                // first 48 bytes.
                Common.Find_Page = 0;
            }
            catch
            {
                this.label6.Text = "硬件未连接";
                this.label6.ForeColor = Color.Red;
                this.button4.Text = "打开串口";
                this.comboBox1.Enabled = true;
                // Rebuilds the list so it shows only ports that open now.
                this.SearchAndAddSerialToComboBox(this.serialPort1, this.comboBox1);
                MessageBox.Show("串口打开失败!", "错误0x01");
                this.textBox1.AppendText("*" + DateTime.Now.ToLongTimeString() + " 串口打开失败\n");
            }
        }

        private void time1_EN(object sender, EventArgs e)
        {
            this.timer1.Enabled = true;
            Common.Inquire_EN = true;
            Common.Find_Page = 0;
        }

        private void button6_Click(object sender, EventArgs e)
        {
            this.timer1.Enabled = true;
            Common.Inquire_EN = true;
            Common.Find_Page = 0;
        }

        private void button5_Click(object sender, EventArgs e)
        {
            this.textBox1.Clear();
        }

        /// <summary>
        /// Starts an update by sending a kind-164 frame with Bin_Update_Flag set. The reply to it
        /// then drives serialPort1_DataReceived into the start-frame step instead of the query
        /// printout. With the port closed, nothing happens.
        /// </summary>
        private void button2_Click(object sender, EventArgs e)
        {
            if (Common.File_Path == null)
            {
                MessageBox.Show("请载入更新固件!", "错误0x02！");
                return;
            }
            if (this.serialPort1.IsOpen)
            {
                // Stopping the queries keeps timer1_Tick from overwriting uart_txbuf, whose first
                // byte decides how the next reply is handled.
                Common.Inquire_EN = false;
                Common.Bin_Update_Flag = true;
                Common.Update_Page = 1;
                Array.Clear(Common.uart_txbuf, 0, Common.uart_txbuf.Length);
                Common.uart_txbuf[0] = 164;
                Common.uart_txbuf[4] = 1;
                // Only bytes 0 and 4 are non-zero, so this frame's checksum is 164 + 1 = 165.
                Common.Frame_Checksum = 0;
                try
                {
                    for (byte b = 0; b < 64; b += 1)
                    {
                        Common.Frame_Checksum += Common.uart_txbuf[b];
                    }
                    this.serialPort1.Write(Common.uart_txbuf, 0, 64);
                    this.serialPort1.DiscardOutBuffer();
                    return;
                }
                catch
                {
                    MessageBox.Show("串口数据发送出错，请检查!", "错误0x03");
                    return;
                }
            }
        }

        /// <summary>
        /// Raised on a serial-port worker thread once 64 bytes are buffered
        /// (ReceivedBytesThreshold); it hands itself on to the UI thread, where the controls and
        /// Common are used.
        /// </summary>
        private void serialPort1_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // BeginInvoke queues the call and returns at once, so the port's worker thread is not
            // held while the UI thread handles the frame.
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new SerialDataReceivedEventHandler(this.serialPort1_DataReceived), sender, e);
                return;
            }
            // The port may raise the event again before the frame is read here; that later call
            // finds it gone and must not wait in Read for the next one.
            if (this.serialPort1.IsOpen && this.serialPort1.BytesToRead < this.serialPort1.ReceivedBytesThreshold)
            {
                return;
            }
            if (this.serialPort1.IsOpen)
            {
                try
                {
                    Thread.Sleep(5);
                    // Takes exactly one 64-byte frame; the threshold check above guarantees that
                    // many bytes are buffered.
                    this.serialPort1.Read(Common.uart_rcvbuf, 0, 64);
                    // A reply counts only when its first two bytes, low byte first, equal the
                    // checksum of the last frame sent. For button2's frame (checksum 165) that
                    // means byte 0 is 165 and byte 1 is 0.
                    if (Common.Frame_Checksum == (Common.uart_rcvbuf[0] | Common.uart_rcvbuf[1] << 8))
                    {
                        // During an update the reply is handled by the kind of the last frame
                        // sent. After 164 the start frame goes out; after the start frame (160)
                        // the first data page; after a data page (0) the next page or the finish
                        // sequence. Other kinds are ignored here.
                        if (Common.Bin_Update_Flag)
                        {
                            Thread.Sleep(15);
                            if (Common.uart_txbuf[0] != 164)
                            {
                                if (Common.uart_txbuf[0] != 160)
                                {
                                    if (Common.uart_txbuf[0] == 0)
                                    {
                                        // The next page is the one the device reports plus one,
                                        // little-endian in bytes 4–5 as in the frames sent.
                                        Common.Update_Page = (Common.uart_rcvbuf[4] | Common.uart_rcvbuf[5] << 8) + 1;
                                        Common.Auto_Update_Flag = true;
                                        // Progress is the page as a percentage of Page_size,
                                        // capped at 100; with Page_size 40 and page 10 it shows
                                        // 25.
                                        this.progressBar1.Value = Math.Min(100, 100 * Common.Update_Page / Common.Page_size);
                                        // Once the device has reported page Page_size, Update_Page
                                        // is one past it, and the kind-167 finish frame goes out
                                        // instead of another page.
                                        if (Common.Update_Page > Common.Page_size)
                                        {
                                            this.progressBar1.Value = 100;
                                            Common.Auto_Update_Flag = false;
                                            Common.Bin_Update_Flag = false;
                                            Array.Clear(Common.uart_txbuf, 0, Common.uart_txbuf.Length);
                                            Common.uart_txbuf[0] = 167;
                                            Common.uart_txbuf[4] = 216;
                                            Common.uart_txbuf[5] = 1;
                                            Common.uart_txbuf[8] = 3;
                                            Common.uart_txbuf[9] = 20;
                                            Common.uart_txbuf[10] = 182;
                                            Common.uart_txbuf[11] = 0;
                                            Common.uart_txbuf[12] = 1;
                                            Common.Frame_Checksum = 0;
                                            for (byte k = 0; k < 64; k += 1)
                                            {
                                                Common.Frame_Checksum += Common.uart_txbuf[k];
                                            }
                                            this.serialPort1.Write(Common.uart_txbuf, 0, 64);
                                            this.serialPort1.DiscardOutBuffer();
                                            this.textBox1.AppendText("\r下载中....\r\n\t");
                                            this.textBox1.AppendText("下载成功!\r\n");
                                            this.textBox1.AppendText("退出连接!\r\n");
                                            MessageBox.Show("下载成功!", "下载成功");
                                            // Sends the frame built by GOTO_APROM. Close then
                                            // raises Form1_FormClosing, which sends that frame
                                            // again.
                                            GOTO_APROM();
                                            Close();
                                        }
                                        else
                                        {
                                            // Sends page Update_Page; the device's reply reports
                                            // that page, which moves the count on by one.
                                            this.serialPort1_Writebytes();
                                            this.serialPort1.DiscardOutBuffer();
                                            this.textBox1.AppendText("\r下载中....\r\n\t");
                                        }
                                    }
                                }
                                else
                                {
                                    // After the start frame, the next page is reply byte 4 plus
                                    // one. Only the low byte is read here, unlike the two-byte
                                    // page in data-page replies.
                                    Common.Update_Page = Common.uart_rcvbuf[4] + 1;
                                    Common.Auto_Update_Flag = true;
                                    this.serialPort1_Writebytes();
                                }
                            }
                            else
                            {
                                textBox1.AppendText("\r接收模式--" + Common.Update_Page + "\r\n\t");
                                // Replies to the 164 frame with the start frame, which carries the
                                // file length and the first 48 bytes.
                                this.serialPort1_WriteStart();
                                Common.Bin_Update_Flag = true;
                            }
                        }
                        // While the query series runs, each reply is printed according to the kind
                        // of query it answers. A reply to kind 174 also marks the device as
                        // connected and clears the update flag.
                        if (Common.Inquire_EN)
                        {
                            switch (Common.uart_txbuf[0])
                            {
                                case 162:
                                    // Reply bytes 8 to 20 are printed as hex: four bytes for each
                                    // configuration line and five for the software version.
                                    textBox1.AppendText("\r\n配置一：" + Common.uart_rcvbuf[8].ToString("X2") + Common.uart_rcvbuf[9].ToString("X2") + Common.uart_rcvbuf[10].ToString("X2") + Common.uart_rcvbuf[11].ToString("X2") + "\r\n");
                                    textBox1.AppendText("\r\n配置二：" + Common.uart_rcvbuf[12].ToString("X2") + Common.uart_rcvbuf[13].ToString("X2") + Common.uart_rcvbuf[14].ToString("X2") + Common.uart_rcvbuf[15].ToString("X2") + "\r\n");
                                    textBox1.AppendText("\r\n软件版本：" + Common.uart_rcvbuf[16].ToString("X2") + Common.uart_rcvbuf[17].ToString("X2") + Common.uart_rcvbuf[18].ToString("X2") + Common.uart_rcvbuf[19].ToString("X2") + Common.uart_rcvbuf[20].ToString("X2") + "\r\n");
                                    break;
                                case 163:
                                    break;
                                case 164:
                                    textBox1.AppendText("\r\n硬件信息：\r\n");
                                    break;
                                case 165:
                                    break;
                                case 166:
                                    textBox1.AppendText("\r\n版本号：" + Common.uart_rcvbuf[8].ToString("X2") + "\r\n");
                                    break;
                                case 174:
                                    Common.Bin_Update_Flag = false;
                                    // 更新界面布局
                                    this.label6.Text = "硬件连接成功";
                                    this.label6.ForeColor = Color.ForestGreen;
                                    break;
                                case 177:
                                    // The ID is printed high byte first, byte 9 then byte 8.
                                    textBox1.AppendText("\r\nID：" + Common.uart_rcvbuf[9].ToString("X2") + Common.uart_rcvbuf[8].ToString("X2") + "\r\n");
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                    else
                    {
                        // A checksum mismatch abandons any update in progress and resets the bar.
                        // When the last frame sent was the kind-200 mode switch, the query series
                        // restarts from step 0 instead of logging an error.
                        Common.Auto_Update_Flag = false;
                        Common.Bin_Update_Flag = false;
                        this.progressBar1.Value = 0;
                        if (Common.uart_txbuf[0] == 200)
                        {
                            this.timer1.Enabled = true;
                            Common.Inquire_EN = true;
                            Common.Find_Page = 0;
                        }
                        else
                        {
                            this.textBox1.AppendText("\r\n校验不通过!0x04\r\n");
                        }
                    }
                }
                catch
                {
                    MessageBox.Show("接收失败!", "错误0x05");
                }
            }
            if (this.serialPort1.IsOpen)
            {
                // Bytes after the 64 just read are dropped, so extra or partial data is not read
                // as the start of the next reply.
                this.serialPort1.DiscardInBuffer();
            }
        }

        /// <summary>
        /// Builds and sends one data frame: kind 0, the page number low byte first in bytes 4–5,
        /// and 56 file bytes in bytes 8–63. Page p maps to chunk (p - 5) / 2, so pages 5 and 6 both
        /// send file bytes 48–103. Page Page_size sends the final chunk, which ends at Send_size.
        /// </summary>
        private void serialPort1_Writebytes()
        {
            // The zeroed Send_size copy pads the last chunk with zeros, so the 56-byte copy stays
            // inside the array.
            byte[] padded = new byte[Common.Send_size];
            Array.ConstrainedCopy(Common.BIN_File, 0, padded, 0, Common.Bin_File_len);
            Array.Clear(Common.uart_txbuf, 0, Common.uart_txbuf.Length);
            if (this.serialPort1.IsOpen)
            {
                Common.uart_txbuf[0] = 0;
                Common.uart_txbuf[4] = (byte)Common.Update_Page;
                Common.uart_txbuf[5] = (byte)(Common.Update_Page >> 8);
                Array.ConstrainedCopy(padded, 48 + (Common.Update_Page - 5) / 2 * 56, Common.uart_txbuf, 8, 56);
                Common.Frame_Checksum = 0;
                for (byte b = 0; b < 64; b += 1)
                {
                    Common.Frame_Checksum += Common.uart_txbuf[b];
                }
                try
                {
                    this.serialPort1.Write(Common.uart_txbuf, 0, 64);
                    this.serialPort1.DiscardOutBuffer();
                }
                catch
                {
                    MessageBox.Show("下载中断，请检查!", "错误0x06");
                }
            }
        }

        /// <summary>
        /// Builds the start frame: kind 160, 3 in byte 4, the file length low byte first in bytes
        /// 12–13, and the first 48 file bytes in bytes 16–63. Only 16 bits of the length go out, so
        /// a 70000-byte file would be sent as 4464.
        /// </summary>
        private void serialPort1_WriteStart()
        {
            byte[] padded = new byte[Common.Send_size];
            Array.ConstrainedCopy(Common.BIN_File, 0, padded, 0, Common.Bin_File_len);
            Array.Clear(Common.uart_txbuf, 0, Common.uart_txbuf.Length);
            if (this.serialPort1.IsOpen)
            {
                Common.uart_txbuf[0] = 160;
                Common.uart_txbuf[4] = 3;
                Common.uart_txbuf[12] = (byte)Common.Bin_File_len;
                Common.uart_txbuf[13] = (byte)(Common.Bin_File_len >> 8);
                Array.ConstrainedCopy(padded, 0, Common.uart_txbuf, 16, 48);
                Common.Frame_Checksum = 0;
                for (byte b = 0; b < 64; b += 1)
                {
                    Common.Frame_Checksum += Common.uart_txbuf[b];
                }
                try
                {
                    this.serialPort1.Write(Common.uart_txbuf, 0, 64);
                    // Input is also discarded after the write, dropping anything received before
                    // the device answers this frame.
                    this.serialPort1.DiscardInBuffer();
                    this.serialPort1.DiscardOutBuffer();
                }
                catch
                {
                    MessageBox.Show("串口数据发送出错，请检查!", "错误0x07");
                }
            }
        }

        /// <summary>
        /// While Inquire_EN is set and the port is open, each tick sends the query for Find_Page
        /// and moves it on, from step 0 to step 5. Step 5 sends a final kind-174 frame, stops the
        /// timer and clears the flags, so one start runs the series once. Replies go through
        /// serialPort1_DataReceived, which prints them by uart_txbuf[0].
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            if (Common.Inquire_EN)
            {
                this.timer1.Interval = 150;
                if (this.serialPort1.IsOpen)
                {
                    try
                    {
                        Array.Clear(Common.uart_txbuf, 0, Common.uart_txbuf.Length);
                        switch (Common.Find_Page)
                        {
                            case 0:
                                Common.uart_txbuf[0] = 174;
                                Common.uart_txbuf[4] = 1;
                                // Like the start frame, step 0 carries the first 48 file bytes in
                                // bytes 16–63. For a file under 48 bytes the copy throws, the
                                // catch below shows an error and Find_Page stays at 0.
                                Array.ConstrainedCopy(Common.BIN_File, 0, Common.uart_txbuf, 16, 48);
                                Common.Frame_Checksum = 0;
                                for (byte b = 0; b < 64; b += 1)
                                {
                                    Common.Frame_Checksum += Common.uart_txbuf[b];
                                }
                                // Only step 0 clears input first, so bytes received since the port
                                // opened are not read as its reply.
                                this.serialPort1.DiscardInBuffer();
                                this.serialPort1.Write(Common.uart_txbuf, 0, 64);
                                this.serialPort1.DiscardOutBuffer();
                                Common.Find_Page++;
                                break;
                            // 查看硬件信息
                            case 1:
                                Common.uart_txbuf[0] = 164;
                                Common.uart_txbuf[4] = 1;
                                Common.Frame_Checksum = 0;
                                for (byte b = 0; b < 64; b += 1)
                                {
                                    Common.Frame_Checksum += Common.uart_txbuf[b];
                                }
                                this.serialPort1.Write(Common.uart_txbuf, 0, 64);
                                this.serialPort1.DiscardOutBuffer();
                                Common.Find_Page++;
                                break;
                            // 查看硬件版本
                            case 2:
                                Common.uart_txbuf[0] = 166;
                                Common.uart_txbuf[4] = 1;
                                Common.Frame_Checksum = 0;
                                for (byte b = 0; b < 64; b += 1)
                                {
                                    Common.Frame_Checksum += Common.uart_txbuf[b];
                                }
                                this.serialPort1.Write(Common.uart_txbuf, 0, 64);
                                this.serialPort1.DiscardOutBuffer();
                                Common.Find_Page++;
                                break;
                            // 查看硬件ID
                            case 3:
                                Common.uart_txbuf[0] = 177;
                                Common.uart_txbuf[4] = 1;
                                Common.Frame_Checksum = 0;
                                for (byte b = 0; b < 64; b += 1)
                                {
                                    Common.Frame_Checksum += Common.uart_txbuf[b];
                                }
                                this.serialPort1.Write(Common.uart_txbuf, 0, 64);
                                this.serialPort1.DiscardOutBuffer();
                                Common.Find_Page++;
                                break;
                            // 查看配置参数
                            case 4:
                                Common.uart_txbuf[0] = 162;
                                Common.uart_txbuf[4] = 1;
                                Common.Frame_Checksum = 0;
                                for (byte b = 0; b < 64; b += 1)
                                {
                                    Common.Frame_Checksum += Common.uart_txbuf[b];
                                }
                                this.serialPort1.Write(Common.uart_txbuf, 0, 64);
                                this.serialPort1.DiscardOutBuffer();
                                Common.Find_Page++;
                                break;
                            case 5:
                                Common.uart_txbuf[0] = 174;
                                Common.uart_txbuf[4] = 1;
                                Common.Frame_Checksum = 0;
                                for (byte b = 0; b < 64; b += 1)
                                {
                                    Common.Frame_Checksum += Common.uart_txbuf[b];
                                }
                                this.serialPort1.Write(Common.uart_txbuf, 0, 64);
                                this.serialPort1.DiscardOutBuffer();
                                // Stopping the timer ends the series. It starts again only when
                                // button4 opens the port or when a reply to the kind-200 frame
                                // fails its checksum.
                                this.timer1.Enabled = false;
                                Common.Find_Page = 0;
                                Common.Inquire_EN = false;
                                break;
                        }
                        return;
                    }
                    catch
                    {
                        MessageBox.Show("串口数据发送出错，请检查!", "错误0x08");
                        return;
                    }
                }
                return;
            }
            return;
        }

        private void serialPort1_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
        }

        /// <summary>
        /// Builds and sends the same kind-171 frame as GOTO_APROM.
        /// </summary>
        private void button8_Click(object sender, EventArgs e)
        {
            Array.Clear(Common.uart_txbuf, 0, Common.uart_txbuf.Length);
            if (this.serialPort1.IsOpen)
            {
                Common.uart_txbuf[0] = 171;
                Common.uart_txbuf[4] = 1;
                Common.uart_txbuf[5] = 0;
                Common.uart_txbuf[8] = 239;
                Common.uart_txbuf[9] = 252;
                Common.uart_txbuf[10] = 115;
                Common.uart_txbuf[12] = 255;
                Common.Frame_Checksum = 0;
                for (byte b = 0; b < 64; b += 1)
                {
                    Common.Frame_Checksum += Common.uart_txbuf[b];
                }
                try
                {
                    this.serialPort1.Write(Common.uart_txbuf, 0, 64);
                    this.serialPort1.DiscardOutBuffer();
                }
                catch
                {
                    MessageBox.Show("下载中断，请检查!", "错误0x06");
                }
            }
        }

        /// <summary>
        /// Sends the kind-171 frame with fixed bytes 8–12. With the port closed it sends nothing,
        /// so closing the form then has no effect on the device.
        /// </summary>
        private void GOTO_APROM()
        {
            Array.Clear(Common.uart_txbuf, 0, Common.uart_txbuf.Length);
            if (this.serialPort1.IsOpen)
            {
                Common.uart_txbuf[0] = 171;
                Common.uart_txbuf[4] = 1;
                Common.uart_txbuf[5] = 0;
                Common.uart_txbuf[8] = 239;
                Common.uart_txbuf[9] = 252;
                Common.uart_txbuf[10] = 115;
                Common.uart_txbuf[12] = 255;
                Common.Frame_Checksum = 0;
                for (byte b = 0; b < 64; b += 1)
                {
                    Common.Frame_Checksum += Common.uart_txbuf[b];
                }
                try
                {
                    this.serialPort1.Write(Common.uart_txbuf, 0, 64);
                    this.serialPort1.DiscardOutBuffer();
                }
                catch
                {
                    MessageBox.Show("下载中断，请检查!", "错误0x06");
                }
            }
        }

        /// <summary>
        /// Sends the kind-200 mode-switch frame, which also fills bytes 1–3. A reply to it must
        /// echo its checksum; a mismatch restarts the query series instead of reporting an error.
        /// </summary>
        private void GOTO_LDROM()
        {
            Array.Clear(Common.uart_txbuf, 0, Common.uart_txbuf.Length);
            if (this.serialPort1.IsOpen)
            {
                Common.uart_txbuf[0] = 200;
                Common.uart_txbuf[4] = 1;
                Common.uart_txbuf[5] = 0;
                Common.uart_txbuf[1] = 51;
                Common.uart_txbuf[2] = 34;
                Common.uart_txbuf[3] = 17;
                Common.uart_txbuf[8] = 111;
                Common.uart_txbuf[9] = 251;
                Common.uart_txbuf[10] = 115;
                Common.uart_txbuf[12] = 255;
                Common.Frame_Checksum = 0;
                for (byte b = 0; b < 64; b += 1)
                {
                    Common.Frame_Checksum += Common.uart_txbuf[b];
                }
                try
                {
                    this.serialPort1.Write(Common.uart_txbuf, 0, 64);
                    this.serialPort1.DiscardOutBuffer();
                }
                catch
                {
                    MessageBox.Show("下载中断，请检查!", "错误0x06");
                }
            }
        }

        /// <summary>
        /// Builds and sends the same kind-200 frame as GOTO_LDROM.
        /// </summary>
        private void button9_Click(object sender, EventArgs e)
        {
            Array.Clear(Common.uart_txbuf, 0, Common.uart_txbuf.Length);
            if (this.serialPort1.IsOpen)
            {
                Common.uart_txbuf[0] = 200;
                Common.uart_txbuf[4] = 1;
                Common.uart_txbuf[5] = 0;
                Common.uart_txbuf[1] = 51;
                Common.uart_txbuf[2] = 34;
                Common.uart_txbuf[3] = 17;
                Common.uart_txbuf[8] = 111;
                Common.uart_txbuf[9] = 251;
                Common.uart_txbuf[10] = 115;
                Common.uart_txbuf[12] = 255;
                Common.Frame_Checksum = 0;
                for (byte b = 0; b < 64; b += 1)
                {
                    Common.Frame_Checksum += Common.uart_txbuf[b];
                }
                try
                {
                    this.serialPort1.Write(Common.uart_txbuf, 0, 64);
                    this.serialPort1.DiscardOutBuffer();
                }
                catch
                {
                    MessageBox.Show("下载中断，请检查!", "错误0x06");
                }
            }
        }

        /// <summary>
        /// Runs a flashing command through cmd.exe for the given port and waits for it to exit. The
        /// port name must be letters and digits only, so nothing else can reach the command line; a
        /// null or any other name returns at once. Errors appear in a message box and are not
        /// rethrown.
        /// </summary>
        private void Flash_boot_loader(string com_port)
        {
            try
            {
                if (com_port == null || !Regex.IsMatch(com_port, "^[A-Za-z0-9]+$"))
                {
                    return;
                }
                // The config and hex files are named without a path, so they resolve against the
                // current directory that cmd.exe inherits from this process.
                string command = "avrdude -C avrdude.conf -p m328p -c arduino -b 115200 -P " + com_port + " -U flash:w:UART_IIC_boot.hex";
                Process process = new Process();
                process.StartInfo.FileName = "cmd.exe";
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardInput = true;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.CreateNoWindow = true;
                process.Start();
                // Drained as it comes, so that avrdude never blocks on a full pipe.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // The command goes in through standard input, followed by exit so that cmd.exe
                // ends and WaitForExit can return. No line handlers are attached, so the drained
                // output is not shown.
                process.StandardInput.WriteLine(command);
                process.StandardInput.WriteLine("exit");
                process.WaitForExit();
                process.StandardInput.Close();
                process.Dispose();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message + "\r\n跟踪;" + ex.StackTrace);
            }
        }

        private void button1_Click(object sender, EventArgs e)
        {
            // The fixed name com6 passes the letters-and-digits check.
            this.Flash_boot_loader("com6");
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Sends GOTO_APROM's frame on every close while the port is still open.
            this.GOTO_APROM();
        }

        /// <summary>
        /// Process-wide state, used on the UI thread alone. uart_txbuf always holds the last frame
        /// sent, and Frame_Checksum holds its checksum.
        /// </summary>
        private struct Common
        {
            /// <summary>
            /// Exact byte count of SlaveMachine.bin; the start frame sends only its low 16 bits.
            /// </summary>
            public static int Bin_File_len;
            /// <summary>
            /// Bin_File_len padded so that the part after the first 48 bytes fills whole 56-byte
            /// chunks.
            /// </summary>
            public static int Send_size;
            /// <summary>
            /// Last page number the device reports before the finish frame is sent.
            /// </summary>
            public static int Page_size;
            /// <summary>
            /// 16-bit sum of all 64 bytes of uart_txbuf. It is at most 64 × 255 = 16320, so it
            /// never wraps.
            /// </summary>
            public static ushort Frame_Checksum;
            public static bool Bin_Update_Flag;
            /// <summary>
            /// Next query step for timer1_Tick, from 0 to 5.
            /// </summary>
            public static int Find_Page;
            /// <summary>
            /// Page number of the next data frame; pages from 5 upward map to 56-byte chunks two
            /// pages at a time.
            /// </summary>
            public static int Update_Page;
            public static bool Inquire_EN;
            public static bool Auto_Update_Flag;
            public static bool Link_EN;
            /// <summary>
            /// Placeholder array that Load_bin_file replaces with the whole file.
            /// </summary>
            public static byte[] BIN_File = new byte[64];
            public static string File_Path = null;
            public static byte[] uart_txbuf = new byte[64];
            /// <summary>
            /// The last 64-byte reply read; bytes 0–1 hold the echoed checksum.
            /// </summary>
            public static byte[] uart_rcvbuf = new byte[64];
        }
    }
}
