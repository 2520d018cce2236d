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
        public Form1()
        {
            this.InitializeComponent();
            // Required because serialPort1_DataReceived writes to controls from a worker thread.
            Control.CheckForIllegalCrossThreadCalls = false;
            this.serialPort1.Encoding = System.Text.Encoding.GetEncoding("GB2312");
            this.SearchAndAddSerialToComboBox(this.serialPort1, this.comboBox1);
            this.comboBox1.SelectedIndex = this.comboBox1.Items.Count - 1;
            this.File_selection();
        }

        /// <summary>
        /// Loads SlaveMachine.bin into Common and derives the padded size and the page count used
        /// by the upload and the progress bar.
        /// </summary>
        private void File_selection()
        {
            string text = "";
            string path = Application.StartupPath;
            int result;
            string text2 = path + "/SlaveMachine.bin";
            Common.File_Path = text2;
            // A missing SlaveMachine.bin throws here and the form is never constructed.
            FileStream input = new FileStream(text2, FileMode.Open, FileAccess.Read);
            BinaryReader input2 = new BinaryReader(input);
            Common.Bin_File_len = (int)input.Length;
            result = Common.Bin_File_len;
            Common.Send_size = Common.Bin_File_len;
            // The first frame carries 48 file bytes and each later frame 56, so the length is
            // rounded up to 48 + 56·k. For example, 1010 bytes gives a remainder of 10, 46 is
            // added, and Send_size is 1056.
            if ((Common.Bin_File_len - 48) % 56 != 0)
            {
                Common.Send_size += 56 - (Common.Bin_File_len - 48) % 56;
            }
            // Two page numbers per 56-byte chunk, plus 4. For example, 1056 gives 18 chunks, so
            // Page_size = 40. The upload ends once a reported page exceeds this.
            Common.Page_size = (Common.Send_size - 48) / 56 * 2 + 4;
            Common.BIN_File = input2.ReadBytes(Common.Bin_File_len);
            foreach (byte b in Common.BIN_File)
            {
                if ((Common.Bin_File_len - result) % 16 == 0 && result != Common.Bin_File_len)
                {
                    text += "\r\n";
                }
                text += b.ToString("X2");
                text += " ";
                result--;
                if (result == 0)
                {
                    break;
                }
            }
            input2.Close();
        }

        private void Refresh(object sender, EventArgs e)
        {
            this.SearchAndAddSerialToComboBox(this.serialPort1, this.comboBox1);
            this.comboBox1.SelectedIndex = this.comboBox1.Items.Count - 1;
        }

        /// <summary>
        /// Probes COM1..COM49 by opening and closing each one. Busy or absent ports throw, and the
        /// exception is swallowed, so they are left out.
        /// </summary>
        private void SearchAndAddSerialToComboBox(SerialPort MyPort, ComboBox MyBox)
        {
            string[] array = new string[50];
            MyBox.Items.Clear();
            int num = 1;
            while (num < 50)
            {
                try
                {
                    string text = "COM" + num.ToString();
                    MyPort.PortName = text;
                    MyPort.Open();
                    array[num - 1] = text;
                    MyBox.Items.Add(text);
                    MyPort.Close();
                }
                catch
                {
                }
                num++;
            }
            // array[0] is set only if COM1 opened; otherwise this sets the text to null.
            MyBox.Text = array[0];
        }

        /// <summary>
        /// Toggles the connection. Opening flashes the boot loader first, then opens the port and
        /// sends the boot-mode frame.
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
                DateTime now = DateTime.Now;
                string text = " ";
                text = now.ToLongTimeString().ToString();
                this.textBox1.AppendText("\r\n" + text + " 关闭串口\r\n");
                return;
            }
            try
            {
                this.button4.Enabled = false;
                this.textBox1.AppendText("驱动准备中...\r\n");
                // avrdude needs the same COM port free, so it must finish before serialPort1.Open.
                this.Port_selection(this.comboBox1.Text);
                this.button4.Enabled = true;
            }
            catch
            {
                MessageBox.Show("串口打开失败!", "错误0x09");
            }
            try
            {
                Common.Bin_Update_Falg = false;
                this.serialPort1.BaudRate = 115200;
                this.serialPort1.PortName = this.comboBox1.Text;
                this.serialPort1.Open();
                this.serialPort1.DiscardInBuffer();
                this.button4.Text = "关闭串口";
                this.comboBox1.Enabled = false;
                DateTime now2 = DateTime.Now;
                string text2 = " ";
                text2 = now2.ToLongTimeString().ToString();
                this.textBox1.AppendText("\r\n" + text2 + ":  打开串口\r\n");
                // A pause after the port opens, before the boot-mode frame is sent.
                Thread.Sleep(250);
                this.GOTO_LDROM();
                // The first probe tick comes after 500 ms; timer1_Tick shortens later ticks to 150
                // ms.
                this.timer1.Interval = 500;
                this.timer1.Enabled = true;
                Common.Inquire_EN = true;
                Common.Find_Page = 0;
            }
            catch
            {
                this.label6.Text = "硬件未连接";
                this.label6.ForeColor = Color.Red;
                this.button4.Text = "打开串口";
                this.comboBox1.Enabled = true;
                this.SearchAndAddSerialToComboBox(this.serialPort1, this.comboBox1);
                MessageBox.Show("串口打开失败!", "错误0x01");
                DateTime now2 = DateTime.Now;
                string text3 = " ";
                text3 = now2.ToLongTimeString().ToString();
                this.textBox1.AppendText("*" + text3 + " 串口打开失败\n");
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
        /// Begins an upload with command 164; the rest is driven by the replies in
        /// serialPort1_DataReceived.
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
                Common.Inquire_EN = false;
                Common.Bin_Update_Falg = true;
                Common.Update_Page = 1;
                Array.Clear(Common.uart_txbuf, 0, Common.uart_txbuf.Length);
                Common.uart_txbuf[0] = 164;
                Common.uart_txbuf[4] = 1;
                Common.Bin_CRC_UInt16 = 0;
                try
                {
                    // The checksum is a wrapping 16-bit sum of all 64 bytes, which the device
                    // echoes in reply bytes 0–1.
                    for (byte b = 0; b < 64; b += 1)
                    {
                        Common.Bin_CRC_UInt16 += Common.uart_txbuf[(int)b];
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
        /// Raised on a serial worker thread after 64 bytes arrive. It touches controls directly,
        /// which the constructor's cross-thread switch allows.
        /// </summary>
        private void serialPort1_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (this.serialPort1.IsOpen)
            {
                try
                {
                    // Lets the rest of the frame arrive before the single 64-byte Read.
                    Thread.Sleep(5);
                    this.serialPort1.Read(Common.uart_rcvbuf, 0, 64);
                    // A reply is accepted only if bytes 0–1, little-endian, equal the checksum of
                    // the last frame sent.
                    if (Common.Bin_CRC_UInt16 == (ushort)((int)Common.uart_rcvbuf[0] | (int)Common.uart_rcvbuf[1] << 8))
                    {
                        if (Common.Bin_Update_Falg)
                        {
                            Thread.Sleep(15);
                            // The step is chosen by the last command sent (uart_txbuf[0]).
                            if (Common.uart_txbuf[0] != 164)
                            {
                                if (Common.uart_txbuf[0] != 160)
                                {
                                    if (Common.uart_txbuf[0] == 0)
                                    {
                                        // The next page is the device's page plus one; it comes
                                        // from one byte, so it is at most 256.
                                        Common.Update_Page = (int)(Common.uart_rcvbuf[4] + 1);
                                        Common.Auto_Update_Falg = true;
                                        // Clamped, because the final reply carries a page beyond
                                        // Page_size.
                                        this.progressBar1.Value = Math.Min(100, 100 * Common.Update_Page / Common.Page_size);
                                        if (Common.Update_Page > Common.Page_size)
                                        {
                                            this.progressBar1.Value = 100;
                                            Common.Auto_Update_Falg = false;
                                            Common.Bin_Update_Falg = false;
                                            Array.Clear(Common.uart_txbuf, 0, Common.uart_txbuf.Length);
                                            // Command 167 ends the upload. GOTO_APROM is then sent
                                            // here and again by FormClosing when Close() runs.
                                            Common.uart_txbuf[0] = 167;
                                            Common.uart_txbuf[4] = 216;
                                            Common.uart_txbuf[5] = 1;
                                            Common.uart_txbuf[8] = 3;
                                            Common.uart_txbuf[9] = 20;
                                            Common.uart_txbuf[10] = 182;
                                            Common.uart_txbuf[11] = 0;
                                            Common.uart_txbuf[12] = 1;
                                            Common.Bin_CRC_UInt16 = 0;
                                            for (byte k = 0; k < 64; k += 1)
                                            {
                                                Common.Bin_CRC_UInt16 += Common.uart_txbuf[(int)k];
                                            }
                                            this.serialPort1.Write(Common.uart_txbuf, 0, 64);
                                            this.serialPort1.DiscardOutBuffer();
                                            this.textBox1.AppendText("\r下载中....\r\n\t");
                                            this.textBox1.AppendText("下载成功!\r\n");
                                            this.textBox1.AppendText("退出连接!\r\n");
                                            MessageBox.Show("下载成功!", "下载成功");
                                            GOTO_APROM();
                                            Close();
                                        }
                                        else
                                        {
                                            this.serialPort1_Writebytes();
                                            this.serialPort1.DiscardOutBuffer();
                                            this.textBox1.AppendText("\r下载中....\r\n\t");
                                        }
                                    }
                                }
                                else
                                {
                                    // Reply to the start frame: send the first data page.
                                    Common.Update_Page = (int)(Common.uart_rcvbuf[4] + 1);
                                    Common.Auto_Update_Falg = true;
                                    this.serialPort1_Writebytes();
                                }
                            }
                            else
                            {
                                // Reply to 164: send the 160 start frame with the length and
                                // header.
                                textBox1.AppendText("\r接收模式--" + Common.Update_Page + "\r\n\t");
                                this.serialPort1_WriteStart();
                                Common.Bin_Update_Falg = true;
                            }
                        }
                        if (Common.Inquire_EN)
                        {
                            switch (Common.uart_txbuf[0])
                            {
                                case 162:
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
                                // The closing 174 of the probe sequence marks the device as
                                // connected.
                                case 174:
                                    Common.Bin_Update_Falg = false;
                                    this.label6.Text = "硬件连接成功";
                                    this.label6.ForeColor = Color.ForestGreen;
                                    break;
                                case 177:
                                    // The ID prints byte 9 before byte 8.
                                    textBox1.AppendText("\r\nID：" + Common.uart_rcvbuf[9].ToString("X2") + Common.uart_rcvbuf[8].ToString("X2") + "\r\n");
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                    else
                    {
                        // A bad checksum cancels the upload.
                        Common.Auto_Update_Falg = false;
                        Common.Bin_Update_Falg = false;
                        this.progressBar1.Value = 0;
                        // The reply to boot-mode command 200 is not checked and restarts the probe
                        // sequence instead.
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
                // Drops any bytes beyond the one frame handled.
                this.serialPort1.DiscardInBuffer();
            }
        }

        /// <summary>
        /// One data frame: page little-endian in bytes 4–5, 56 payload bytes from byte 8.
        /// </summary>
        private void serialPort1_Writebytes()
        {
            // The padding lets the last chunk read zeros past the file end.
            byte[] array = new byte[Common.Send_size];
            Array.ConstrainedCopy(Common.BIN_File, 0, array, 0, Common.Bin_File_len);
            Array.Clear(Common.uart_txbuf, 0, Common.uart_txbuf.Length);
            if (this.serialPort1.IsOpen)
            {
                Common.uart_txbuf[0] = 0;
                Common.uart_txbuf[4] = (byte)Common.Update_Page;
                Common.uart_txbuf[5] = (byte)(Common.Update_Page >> 8);
                // Pages 5 and 6 both read offset 48, page 7 reads 104, and so on. Pages below 5
                // would give a negative offset.
                Array.ConstrainedCopy(array, 48 + (Common.Update_Page - 5) / 2 * 56, Common.uart_txbuf, 8, 56);
                Common.Bin_CRC_UInt16 = 0;
                for (byte b = 0; b < 64; b += 1)
                {
                    Common.Bin_CRC_UInt16 += Common.uart_txbuf[(int)b];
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
        /// Start frame 160: only the low 16 bits of the length go in bytes 12–13, then the first 48
        /// file bytes at byte 16.
        /// </summary>
        private void serialPort1_WriteStart()
        {
            byte[] array = new byte[Common.Send_size];
            Array.ConstrainedCopy(Common.BIN_File, 0, array, 0, Common.Bin_File_len);
            Array.Clear(Common.uart_txbuf, 0, Common.uart_txbuf.Length);
            if (this.serialPort1.IsOpen)
            {
                Common.uart_txbuf[0] = 160;
                Common.uart_txbuf[4] = 3;
                Common.uart_txbuf[12] = (byte)Common.Bin_File_len;
                Common.uart_txbuf[13] = (byte)(Common.Bin_File_len >> 8);
                Array.ConstrainedCopy(array, 0, Common.uart_txbuf, 16, 48);
                Common.Bin_CRC_UInt16 = 0;
                for (byte b = 0; b < 64; b += 1)
                {
                    Common.Bin_CRC_UInt16 += (ushort)Common.uart_txbuf[(int)b];
                }
                try
                {
                    this.serialPort1.Write(Common.uart_txbuf, 0, 64);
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
        /// One probe per tick: 174 with the file header, then 164, 166, 177, 162, and 174. After
        /// that the timer stops and Inquire_EN is cleared.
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
                                Array.ConstrainedCopy(Common.BIN_File, 0, Common.uart_txbuf, 16, 48);
                                Common.Bin_CRC_UInt16 = 0;
                                for (byte b = 0; b < 64; b += 1)
                                {
                                    Common.Bin_CRC_UInt16 += Common.uart_txbuf[(int)b];
                                }
                                // Only the first probe flushes stale input, so the replies line up
                                // with the frames.
                                this.serialPort1.DiscardInBuffer();
                                this.serialPort1.Write(Common.uart_txbuf, 0, 64);
                                this.serialPort1.DiscardOutBuffer();
                                Common.Find_Page++;
                                break;
                            case 1:
                                Common.uart_txbuf[0] = 164;
                                Common.uart_txbuf[4] = 1;
                                Common.Bin_CRC_UInt16 = 0;
                                for (byte b = 0; b < 64; b += 1)
                                {
                                    Common.Bin_CRC_UInt16 += Common.uart_txbuf[(int)b];
                                }
                                this.serialPort1.Write(Common.uart_txbuf, 0, 64);
                                this.serialPort1.DiscardOutBuffer();
                                Common.Find_Page++;
                                break;
                            case 2:
                                Common.uart_txbuf[0] = 166;
                                Common.uart_txbuf[4] = 1;
                                Common.Bin_CRC_UInt16 = 0;
                                for (byte b = 0; b < 64; b += 1)
                                {
                                    Common.Bin_CRC_UInt16 += Common.uart_txbuf[(int)b];
                                }
                                this.serialPort1.Write(Common.uart_txbuf, 0, 64);
                                this.serialPort1.DiscardOutBuffer();
                                Common.Find_Page++;
                                break;
                            case 3:
                                Common.uart_txbuf[0] = 177;
                                Common.uart_txbuf[4] = 1;
                                Common.Bin_CRC_UInt16 = 0;
                                for (byte b = 0; b < 64; b += 1)
                                {
                                    Common.Bin_CRC_UInt16 += Common.uart_txbuf[(int)b];
                                }
                                this.serialPort1.Write(Common.uart_txbuf, 0, 64);
                                this.serialPort1.DiscardOutBuffer();
                                Common.Find_Page++;
                                break;
                            case 4:
                                Common.uart_txbuf[0] = 162;
                                Common.uart_txbuf[4] = 1;
                                Common.Bin_CRC_UInt16 = 0;
                                for (byte b = 0; b < 64; b += 1)
                                {
                                    Common.Bin_CRC_UInt16 += Common.uart_txbuf[(int)b];
                                }
                                this.serialPort1.Write(Common.uart_txbuf, 0, 64);
                                this.serialPort1.DiscardOutBuffer();
                                Common.Find_Page++;
                                break;
                            case 5:
                                Common.uart_txbuf[0] = 174;
                                Common.uart_txbuf[4] = 1;
                                Common.Bin_CRC_UInt16 = 0;
                                for (byte b = 0; b < 64; b += 1)
                                {
                                    Common.Bin_CRC_UInt16 += Common.uart_txbuf[(int)b];
                                }
                                this.serialPort1.Write(Common.uart_txbuf, 0, 64);
                                this.serialPort1.DiscardOutBuffer();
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
                Common.Bin_CRC_UInt16 = 0;
                for (byte b = 0; b < 64; b += 1)
                {
                    Common.Bin_CRC_UInt16 += Common.uart_txbuf[(int)b];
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
        /// Sends 171 to leave boot mode; skipped if the port is closed.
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
                Common.Bin_CRC_UInt16 = 0;
                for (byte b = 0; b < 64; b += 1)
                {
                    Common.Bin_CRC_UInt16 += Common.uart_txbuf[(int)b];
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
        /// Sends 200 to enter boot mode; the mismatch branch of serialPort1_DataReceived handles
        /// its reply.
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
                Common.Bin_CRC_UInt16 = 0;
                for (byte b = 0; b < 64; b += 1)
                {
                    Common.Bin_CRC_UInt16 += Common.uart_txbuf[(int)b];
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
                Common.Bin_CRC_UInt16 = 0;
                for (byte b = 0; b < 64; b += 1)
                {
                    Common.Bin_CRC_UInt16 += Common.uart_txbuf[(int)b];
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
        /// Runs avrdude through cmd.exe to flash the boot loader. The UI thread blocks until it
        /// exits.
        /// </summary>
        private void Port_selection(string com_port)
        {
            try
            {
                // Only letters and digits reach the shell command line; any other name skips
                // flashing.
                if (com_port == null || !Regex.IsMatch(com_port, "^[A-Za-z0-9]+$"))
                {
                    return;
                }
                string startupPath = Application.StartupPath;
                string text = "avrdude -C avrdude.conf -p m328p -c arduino -b 115200 -P " + com_port + " -U flash:w:UART_IIC_boot.hex";
                Process process = new Process();
                process.StartInfo.FileName = "cmd.exe";
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardInput = true;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.CreateNoWindow = true;
                process.Start();
                process.StandardInput.WriteLine(text);
                process.StandardInput.WriteLine("exit");
                process.WaitForExit();
                process.StandardInput.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message + "\r\n跟踪;" + ex.StackTrace);
            }
        }

        private void button1_Click(object sender, EventArgs e)
        {
            this.Port_selection("com6");
        }

        /// <summary>
        /// Each close sends the leave-boot-mode frame.
        /// </summary>
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            this.GOTO_APROM();
        }

        /// <summary>
        /// Static state shared between the UI and serial threads without locks. uart_txbuf is
        /// always the last frame sent, and Bin_CRC_UInt16 is its checksum.
        /// </summary>
        private struct Common
        {
            public static int Bin_File_len;
            public static int Send_size;
            public static int Page_size;
            public static ushort Bin_CRC_UInt16;
            public static bool Bin_Update_Falg;
            public static int Find_Page;
            public static int Update_Page;
            public static bool Inquire_EN;
            public static bool Auto_Update_Falg;
            public static bool Link_EN;
            public static byte[] BIN_File = new byte[64];
            public static string File_Path = null;
            public static byte[] uart_txbuf = new byte[64];
            public static byte[] uart_rcvbuf = new byte[64];
        }
    }
}
