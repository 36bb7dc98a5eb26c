/*
 * The form's serial port: the open button opens port with the name and baud rate typed into the
 * form's boxes, or closes it again. TxBytes writes to the device and RxLine reads one reply.
 * ControlUpdate changes controls from worker threads; DataHandle holds the byte helpers and the
 * project's one CRC16 routine.
 */
namespace A600_4G_01_debugger
{
    using System;
    using System.Collections.Generic;
    using System.IO.Ports;
    using System.Text;
    using System.Threading;
    using System.Windows.Forms;

    class UartControl
    {
        public SerialPort port = new SerialPort();
        private TextBox portNameBox;
        private ComboBox baudBox;
        private Button btOpen;

        public UartControl(TextBox _portNameBox, ComboBox _baudBox, Button _btOpen)
        {
            portNameBox = _portNameBox;
            baudBox = _baudBox;
            btOpen = _btOpen;
            btOpen.Click += new EventHandler(btOpenClick_cb);
        }
        #region 打开/关闭串口
        private void btOpenClick_cb(object sender, EventArgs e)
        {
            if (port.IsOpen)
            {
                port.Close();
                btOpen.Text = "打开串口";
                return;
            }
            try
            {
                port.PortName = portNameBox.Text;
                port.BaudRate = Convert.ToInt32(baudBox.Text);
                port.Open();
                btOpen.Text = "关闭串口";
            }
            catch (Exception ex)
            {
                MessageBox.Show("打开串口失败！" + ex.Message);
            }
        }
        #endregion
        #region 发送
        /// <summary>
        /// Drops what is left unread from an earlier exchange, then writes count bytes of tx from
        /// start.
        /// </summary>
        public void TxBytes(byte[] tx, int start, int count)
        {
            port.DiscardInBuffer();
            port.Write(tx, start, count);
        }
        #endregion
        #region 接收一行
        /// <summary>
        /// Waits up to outtime milliseconds for the bytes received to end in one of endflg and
        /// returns them, null on a timeout. Bytes are taken one at a time, so what follows the end
        /// flag stays for the next call.
        /// </summary>
        public byte[] RxLine(string[] endflg, int outtime)
        {
            List<byte> rx = new List<byte>();
            DateTime end = DateTime.Now.AddMilliseconds(outtime);
            while (DateTime.Now < end)
            {
                if (port.BytesToRead == 0)
                {
                    Thread.Sleep(1);
                    continue;
                }
                rx.Add((byte)port.ReadByte());
                foreach (string flg in endflg)
                {
                    byte[] f = Encoding.Default.GetBytes(flg);
                    int i = 0;
                    while (i < f.Length && rx.Count >= f.Length && rx[rx.Count - f.Length + i] == f[i]) i++;
                    if (i == f.Length) return rx.ToArray();
                }
            }
            return null;
        }
        #endregion

        public class ControlUpdate
        {
            public void AppendText(TextBox box, string str)
            {
                box.Invoke(new MethodInvoker(delegate { box.AppendText(str); }));
            }
            public void AppendText(TextBox box, byte[] bytes)
            {
                AppendText(box, Encoding.Default.GetString(bytes));
            }
            /// <summary>
            /// A value above max shows a full bar.
            /// </summary>
            public void ProgressUpdate(ProgressBar bar, int max, int value)
            {
                bar.Invoke(new MethodInvoker(delegate
                {
                    bar.Maximum = max;
                    bar.Value = Math.Min(value, max);
                }));
            }
        }

        public class DataHandle
        {
            public void memset(byte[] buf, byte value, int count)
            {
                for (int i = 0; i < count; i++) buf[i] = value;
            }
            public void memcpy(byte[] dst, int dstOffset, byte[] src, int count)
            {
                Array.Copy(src, 0, dst, dstOffset, count);
            }
            public void memcpy(byte[] dst, int dstOffset, byte[] src, int srcOffset, int count)
            {
                Array.Copy(src, srcOffset, dst, dstOffset, count);
            }
            /// <summary>
            /// CRC-16/MODBUS of the first len bytes: reflected polynomial 0xA001, initial value
            /// 0xFFFF; "123456789" gives 0x4B37. Both ends store it little-endian.
            /// </summary>
            public ushort CRC16(byte[] data, ushort len)
            {
                ushort crc = 0xFFFF;
                for (int i = 0; i < len; i++)
                {
                    crc ^= data[i];
                    for (int b = 0; b < 8; b++)
                    {
                        crc = (ushort)(((crc & 1) != 0) ? ((crc >> 1) ^ 0xA001) : (crc >> 1));
                    }
                }
                return crc;
            }
        }
    }
}
