/*
 * Drives a serial bootloader update from a form. Each button handler first checks that the port is
 * open, then starts a worker thread that sends a text command and reads a reply line through the
 * tx and rx delegates given to the constructor. The start button loads the whole firmware file
 * into codeData, and the worker then runs device_search followed by device_sendCode. device_search
 * picks the random session key and records the image size, and device_sendCode reuses both, so the
 * two must run in that order. After the handshake the device drives the transfer by requesting
 * offset and length pairs, and each answer is a CRC-checked block encrypted with boot_encrypt.
 */
namespace A600_4G_01_debugger
{
    using System;
    using System.Text;
    using System.Threading;
    using System.Windows.Forms;
    using System.IO;
    using System.IO.Ports;
    class bootFromUart
    {
        #region 发送和接收的委托声明
        /// <summary>
        /// Writes the first cnt bytes of tx to the device.
        /// </summary>
        public delegate void bootTxBytes_t(byte[] tx, int cnt);
        /// <summary>
        /// Waits up to outtime milliseconds for a reply ending in one of endflg; every caller
        /// treats null as a timeout and compares replies with their "\r\n" ending included.
        /// </summary>
        public delegate byte[] bootRxLine_t(string[] endflg, int outtime);
        bootTxBytes_t bootTxBytes;
        bootRxLine_t uartRxLine;
        #endregion
        #region 实例声明
        private UartControl uart;
        private TextBox bootstateBox;
        private Button btbootDtuState;
        private Button btbootStateClear;
        private Button btbootStart;
        private Button btbootStop;
        private Button btbootRunApp;
        private ProgressBar bootstateBar;
        private FileStream stream;
        /// <summary>
        /// Every status line and progress change made from a worker thread goes through this helper
        /// instead of touching the controls directly.
        /// </summary>
        private UartControl.ControlUpdate update = new UartControl.ControlUpdate();

        public string binFileName = "";
        private App_string stringHandle = new App_string();
        private int totalSize = 0;

        private Thread bootthread;
        /// <summary>
        /// Holds the handshake packet; only the first 42 bytes are filled and sent.
        /// </summary>
        private byte[] searchPacket = new byte[50];

        #endregion
        private byte START_BYTE0 = 0x1A;
        private byte START_PAK_KEY = 0x3F;
        /// <summary>
        /// Session key chosen at random in device_search and sent to the device inside the
        /// handshake; device_sendCode encrypts every code block with it, so it only holds a
        /// meaningful value after a search.
        /// </summary>
        private byte key = 0;
        #region codeName为用于的目标识别的标志
        /// <summary>
        /// Written into a 32-byte field of the handshake packet, so its encoded form must fit in 32
        /// bytes, because offset 36 onward is then overwritten with the image size.
        /// </summary>
        private string codeName = "A100-CAT1(04) v1.0.0";
        #endregion
        /// <summary>
        /// Whole firmware image read by the start handler; requested blocks are sliced out of it by
        /// offset.
        /// </summary>
        private byte[] codeData = null;
        #region MCU flash扇区大小
        /// <summary>
        /// Upper bound on the length of a block the device may request.
        /// </summary>
        private int MCU_FLASH_SECTOR_SIZE = 2048;
        #endregion
        #region 与上级的回调
        /// <summary>
        /// The start callbacks are invoked on the worker thread before the update begins and after
        /// it ends, and cbe also runs after a stop command; bootStateClear_cb runs after a
        /// successful app start or a clear.
        /// </summary>
        public EventCb_t btbootStart_cbs = null;
        public EventCb_t btbootStart_cbe = null;
        public EventCb_t bootStateClear_cb = null;
        #endregion
        public bootFromUart(TextBox _bootstateBox, Button _btbootDtuState, Button _btbootStateClear, Button _btbootStart,
                             Button _btbootStop, Button _btbootRunApp, ProgressBar _bootstateBar,
                             bootTxBytes_t txbts, bootRxLine_t rxline, UartControl _uart)
        {
            bootstateBox = _bootstateBox;
            btbootDtuState = _btbootDtuState;
            btbootStateClear = _btbootStateClear;
            btbootStart = _btbootStart;
            btbootStop = _btbootStop;
            btbootRunApp = _btbootRunApp;
            bootstateBar = _bootstateBar;
            bootTxBytes = txbts;
            uartRxLine = rxline;
            uart = _uart;
            btbootDtuState.Click += new EventHandler(btbootDtuStateClick_cb);
            btbootStateClear.Click += new EventHandler(btbootStateClearClick_cb);
            btbootStart.Click += new EventHandler(btbootStartClick_cb);
            btbootStop.Click += new EventHandler(btbootStopClick_cb);
            btbootRunApp.Click += new EventHandler(btbootRunAppClick_cb);
        }
        public delegate void EventCb_t();
        #region messagebox_show 消息框
        /// <summary>
        /// Blocks the calling thread until the box is dismissed.
        /// </summary>
        private void messagebox_show(string msg)
        {
            if (MessageBox.Show(msg) == DialogResult.OK)
            {
                Thread.Sleep(1);
            }

        }
        #endregion
        #region 通过串口发送一字符串
        private void bootTxString(string str)
        {
            byte[] btTemp = Encoding.Default.GetBytes(str);
            bootTxBytes(btTemp, btTemp.Length);
        }
        #endregion
        #region 循环右移turnr_bits
        /// <summary>
        /// Rotates the first len bytes as one bit string right by r mod 8 bits in place, with the
        /// low bits of the last byte wrapping into the first byte. Example with r = 1: {0x01, 0x80}
        /// becomes {0x00, 0xC0}.
        /// </summary>
        private byte[] turnr_bits(byte r, byte[] data, ushort len)
        {
            if (len == 0) return data;
            r = (byte)(r % 8);
            if (r == 0)
            {
                return data;
            }
            else
            {
                // Seeded with the last byte so the bits shifted out of the end enter byte 0.
                byte rtemp = data[len - 1];
                byte btTemp;
                for (int i = 0; i < len; i++)
                {
                    btTemp = data[i];
                    // The shift happens in int, and the byte cast keeps only the low r bits of the
                    // previous byte, now at the top.
                    data[i] = (byte)(rtemp << (8 - r));
                    data[i] |= (byte)(btTemp >> r);
                    rtemp = btTemp;
                }
                return data;
            }
        }
        #endregion
        #region 循环左移turnl_bits
        /// <summary>
        /// Reverse direction of turnr_bits: rotates the first len bytes left by l mod 8 bits in
        /// place, each byte taking the high bits of the next one and the last byte taking those of
        /// the original first byte.
        /// </summary>
        private byte[] turnl_bits(byte l, byte[] data, ushort len)
        {
            if (len == 0) return data;
            l = (byte)(l % 8);
            if (l == 0)
            {
                return data;
            }
            else
            {
                byte rtemp, btTemp, curTemp;
                // Keeps the original first byte, because data[0] is overwritten before the last
                // byte needs it.
                rtemp = data[0];

                btTemp = (byte)((len > 1) ? data[1] : data[0]);
                for (int i = 0; i < len; i++)
                {
                    curTemp = data[i];
                    if (i == (len - 1))
                    {
                        btTemp = rtemp;
                    }
                    else
                    {
                        // Read before index i + 1 is rewritten, so the original value is used.
                        btTemp = data[i + 1];
                    }
                    data[i] = (byte)(curTemp << l);
                    data[i] |= (byte)(btTemp >> (8 - l));
                }

                return data;
            }
        }
        #endregion
        #region 数据包加密
        /// <summary>
        /// Encrypts len bytes in place: XOR with 0x55, rotate right by a count derived from key,
        /// rotate right by key mod 8, then XOR with 0x24. Example with the handshake key 0x3F (63):
        /// right becomes 63 / 8 = 7 and left is 63 % 8 = 7, so the data is rotated right by 14 bits
        /// in all.
        /// </summary>
        private byte[] boot_encrypt(byte key, byte[] data, ushort len)
        {
            int i;
            byte right = key;
            byte left = (byte)(key % 8);
            for (i = 0; i < len; i++)
            {
                data[i] = (byte)(data[i] ^ 0x55);
            }
            // Divides by 8 at least once and keeps dividing until the value is at most 7, so keys
            // below 8 give a first rotation of 0.
            do
            {
                right /= 8;
            } while (right > 7);
            turnr_bits(right, data, len);
            turnr_bits(left, data, len);
            for (i = 0; i < len; i++)
            {
                data[i] = (byte)(data[i] ^ 0x24);
            }
            return data;
        }
        #endregion
        #region 与设备匹配
        ///<summary>
        ///与设备匹配返回-1匹配失败不需要再操作设备，返回1匹配成功继续操作设备。
        ///</summary>
        private int device_search()
        {
            // The packet is 0x1A, its complement 0xE5, type 0x01, the key, the 32-byte name at 4
            // to 35, the image size little-endian at 36 to 39, and the CRC16 of the first 40 bytes
            // at 40 and 41.
            ushort j = 0;
            Random random = new Random();
            searchPacket[j++] = START_BYTE0;
            searchPacket[j++] = (byte)(~START_BYTE0);
            searchPacket[j++] = 0x01;
            byte[] data = new byte[1];
            random.NextBytes(data);
            searchPacket[j++] = key = data[0];
            byte[] btTemp = Encoding.Default.GetBytes(codeName);
            stringHandle.bytesSet(searchPacket, j, 32, 0);
            stringHandle.bytesCopy(searchPacket, j, btTemp, 0, btTemp.Length);
            // Set here and later used by device_sendCode to bound every request and to check the
            // final size.
            totalSize = codeData.Length;
            j = 36;
            searchPacket[j++] = (byte)totalSize;
            searchPacket[j++] = (byte)(totalSize >> 8);
            searchPacket[j++] = (byte)(totalSize >> 16);
            searchPacket[j++] = (byte)(totalSize >> 24);

            ushort crc = stringHandle.CRC16(searchPacket, j);
            searchPacket[j++] = (byte)(crc);
            searchPacket[j++] = (byte)(crc >> 8);
            // The handshake itself is encrypted with the fixed START_PAK_KEY, so the device can
            // read the random key it carries.
            boot_encrypt(START_PAK_KEY, searchPacket, j);
            bootTxBytes(searchPacket, j);
            // A valid reply is exactly 52 bytes: the header, type 0x02 at byte 2, the CRC16 of the
            // first 48 bytes at 48 and 49, then the line ending.
            byte[] buff_rx = uartRxLine(new string[] { "\r\n" }, 2000);
            if (buff_rx == null)
            {
                update.AppendText(bootstateBox, "设备响应超时，请重新开始！\r\n");
                return -1;
            }
            if ((buff_rx[0] != START_BYTE0) ||
                (buff_rx[1] != (byte)(~START_BYTE0)) ||
                (buff_rx.Length != 52))
            {
                // When the header or length check fails, known error lines from the device get a
                // specific message, the raw reply is printed, and the device is answered with NO.
                if (stringFromBytes(buff_rx) == "error search:len\r\n")
                {
                    update.AppendText(bootstateBox, "数据长度错误！\r\n");
                }
                if (stringFromBytes(buff_rx) == "error search:start\r\n")
                {
                    update.AppendText(bootstateBox, "数据起始位错误！\r\n");
                }
                if (stringFromBytes(buff_rx) == "error search:crc\r\n")
                {
                    update.AppendText(bootstateBox, "数据校验错误！\r\n");
                }
                if (stringFromBytes(buff_rx) == "error search:tSize\r\n")
                {
                    update.AppendText(bootstateBox, "数据代码总大小错误！\r\n");
                }
                update.AppendText(bootstateBox, "不匹配的设备！\r\n");
                update.AppendText(bootstateBox, "请重新开始\r\n");
                update.AppendText(bootstateBox, Encoding.Default.GetString(buff_rx));
                bootTxString("NO");
                return -1;
            }
            crc = stringHandle.CRC16(buff_rx, 48);

            if (crc != buff_rx[48] + (buff_rx[49] << 8))
            {
                update.AppendText(bootstateBox, "数据校验错误！\r\n请重新开始\r\n");
                bootTxString("NO");
                return -1;
            }
            else
            {

                if (buff_rx[2] != 0x02)
                {
                    update.AppendText(bootstateBox, "数据包标志错误！\r\n请重新开始\r\n");
                    bootTxString("NO");
                    return -1;
                }
                update.AppendText(bootstateBox, "发现一台设备！\r\n");
                // Bytes 34 to 45 of the reply are printed as a 24-digit hex ID, each byte padded
                // to two digits.
                update.AppendText(bootstateBox, "控制器ID流水号:"
                                                + ((buff_rx[34].ToString("X").Length == 1) ? "0" + buff_rx[34].ToString("X") : buff_rx[34].ToString("X"))
                                                + ((buff_rx[35].ToString("X").Length == 1) ? "0" + buff_rx[35].ToString("X") : buff_rx[35].ToString("X"))
                                                + ((buff_rx[36].ToString("X").Length == 1) ? "0" + buff_rx[36].ToString("X") : buff_rx[36].ToString("X"))
                                                + ((buff_rx[37].ToString("X").Length == 1) ? "0" + buff_rx[37].ToString("X") : buff_rx[37].ToString("X"))
                                                + ((buff_rx[38].ToString("X").Length == 1) ? "0" + buff_rx[38].ToString("X") : buff_rx[38].ToString("X"))
                                                + ((buff_rx[39].ToString("X").Length == 1) ? "0" + buff_rx[39].ToString("X") : buff_rx[39].ToString("X"))
                                                + ((buff_rx[40].ToString("X").Length == 1) ? "0" + buff_rx[40].ToString("X") : buff_rx[40].ToString("X"))
                                                + ((buff_rx[41].ToString("X").Length == 1) ? "0" + buff_rx[41].ToString("X") : buff_rx[41].ToString("X"))
                                                + ((buff_rx[42].ToString("X").Length == 1) ? "0" + buff_rx[42].ToString("X") : buff_rx[42].ToString("X"))
                                                + ((buff_rx[43].ToString("X").Length == 1) ? "0" + buff_rx[43].ToString("X") : buff_rx[43].ToString("X"))
                                                + ((buff_rx[44].ToString("X").Length == 1) ? "0" + buff_rx[44].ToString("X") : buff_rx[44].ToString("X"))
                                                + ((buff_rx[45].ToString("X").Length == 1) ? "0" + buff_rx[45].ToString("X") : buff_rx[45].ToString("X"))
                                                + "\r\n"
                                                );
                update.AppendText(bootstateBox, "已准备就绪，固件名称：" + codeName + "\r\n");
                update.AppendText(bootstateBox, "等待设备请求...\r\n");
                // OK tells the device to start requesting blocks, which device_sendCode then
                // answers.
                bootTxString("OK");
                return 1;

            }
        }
        #endregion
        #region stringFromBytes
        private string stringFromBytes(byte[] bytes)
        {
            return Encoding.Default.GetString(bytes);
        }
        #endregion
        #region appendBytes跨线程输出16进制表示的MAC地址
        private delegate void invoker_t();
        /// <summary>
        /// Formats each byte as two hex digits followed by a space, for example {0x0A, 0xFF} gives
        /// "0A FF ", and appends the text through Invoke on the thread that owns box.
        /// </summary>
        private void appendBytes(TextBox box, byte[] append)
        {
            string str = "";
            for (int i = 0; i < append.Length; i++)
            {
                if (append[i] > 15)
                {
                    str += append[i].ToString("X") + " ";
                }
                else
                {
                    str += ("0" + append[i].ToString("X") + " ");
                }
            }
            box.Invoke(new invoker_t(
                delegate { box.AppendText(str); }
                ));
        }
        #endregion
        #region 设备发送代码
        ///<summary>
        ///设备发送代码，出现错误返回false
        ///</summary>
        private bool device_sendCode()
        {
            // Answers block requests until the device reports the total size it received; returns
            // true only when that size equals the image size, and false on a timeout, an error
            // line, a size mismatch or no loaded image.
            ushort rxCrc, crc, length;
            uint lastOffst = 0;
            uint number = 0;
            // Counts consecutive requests for the same offset, reported when the device gives up.
            int hasSameCodeCnt = 0;
            if (binFileName == "" || codeData == null)
            {
                messagebox_show("请选择bin文件！");
                return false;
            }
            // Only a break or the success return ends the loop; each malformed or invalid request
            // is answered with NO and the next one is awaited.
            while (true)
            {
                number = 0;
                length = 0;
                byte[] rx = uartRxLine(new string[] { "\r\n" }, 2000);
                if (rx == null)
                {
                    update.AppendText(bootstateBox, "升级失败，设备响应超时，请重试！\r\n");
                    break;
                }
                // A request is 14 bytes: the header, type 0x03 at byte 2, offset at 4 to 7, length
                // at 8 and 9, the CRC16 of the first 10 bytes at 10 and 11, then the line ending.
                // Anything else is checked against the device's text status lines.
                if ((rx[0] != START_BYTE0) ||
                (rx[1] != (byte)(~START_BYTE0)) ||
                (rx.Length != 14) ||
                (rx[2] != 0x03))
                {
                    if (stringFromBytes(rx).IndexOf("error search:") >= 0)
                    {
                        update.AppendText(bootstateBox, "升级失败！\r\n");
                        break;
                    }
                    if (stringFromBytes(rx).IndexOf("error at:") >= 0)
                    {
                        update.AppendText(bootstateBox, "设备反馈：");
                        update.AppendText(bootstateBox, rx);
                        update.AppendText(bootstateBox, "\r\n设备尝试请求 " + hasSameCodeCnt + " 次，进度：" + (100 * lastOffst / totalSize) + "%，升级失败！\r\n");
                        break;
                    }
                    // Success requires the device to echo the exact decimal image size, for
                    // example "appTotalSize:10260\r\n" for a 10260-byte image.
                    if (stringFromBytes(rx) == ("appTotalSize:" + totalSize + "\r\n"))
                    {
                        update.AppendText(bootstateBox, "升级成功！\r\n");
                        bootTxString("OK");
                        update.ProgressUpdate(bootstateBar, 100, 100);
                        return true;
                    }
                    if (stringFromBytes(rx).IndexOf("appTotalSize:") >= 0)
                    {
                        update.AppendText(bootstateBox, "升级失败，程序大小不匹配，请重试！\r\n");
                        bootTxString("NO");
                        break;
                    }
                    bootTxString("NO");
                    continue;
                }
                crc = stringHandle.CRC16(rx, 10);
                rxCrc = (ushort)(rx[10] + (rx[11] << 8));
                if (rxCrc != crc)
                {
                    bootTxString("NO");
                    continue;
                }
                number = rx[4];
                number |= (uint)rx[5] << 8;
                number |= (uint)rx[6] << 16;
                number |= (uint)rx[7] << 24;
                if (number > totalSize)
                {
                    bootTxString("NO");
                    continue;
                }
                length = rx[8];
                length |= (ushort)(rx[9] << 8);

                // The block must be 1 to MCU_FLASH_SECTOR_SIZE bytes and lie wholly inside the
                // image; for a 10260-byte image, offset 8192 with length 2048 is served, while
                // offset 9216 with length 2048 is refused because it would end at 11264.
                if (length > MCU_FLASH_SECTOR_SIZE || length == 0)
                {
                    bootTxString("NO");
                    continue;
                }
                if (number + length > totalSize)
                {
                    bootTxString("NO");
                    continue;
                }
                // A new offset resets the retry count and updates progress; offset 2048 of 10260
                // bytes shows 100 * 2048 / 10260 = 19 percent. The first request at offset 0
                // matches the initial lastOffst, so it counts as a repeat and prints no progress
                // line.
                if (number != lastOffst)
                {
                    hasSameCodeCnt = 0;
                    update.AppendText(bootstateBox, "升级进度： " + number + "/" + totalSize + " 字节。\r\n");
                    update.ProgressUpdate(bootstateBar, 100, (int)(100 * number / totalSize));
                }
                else
                {
                    hasSameCodeCnt++;
                }
                lastOffst = number;
                // The reply echoes the requested offset and length with type 0x04, carries the
                // block from byte 10, and ends with the CRC16 of everything before it, all
                // encrypted with the session key from the handshake.
                byte[] tx = new byte[length + 12];

                tx[0] = START_BYTE0;
                tx[1] = (byte)(~START_BYTE0);
                tx[2] = 0x04;
                tx[3] = 0x00;
                tx[4] = rx[4];
                tx[5] = rx[5];
                tx[6] = rx[6];
                tx[7] = rx[7];
                tx[8] = rx[8];
                tx[9] = rx[9];

                stringHandle.bytesCopy(tx, 10, codeData, (int)number, length);
                crc = stringHandle.CRC16(tx, (ushort)(length + 10));
                tx[length + 10] = (byte)(crc);
                tx[length + 11] = (byte)(crc >> 8);
                boot_encrypt(key, tx, (ushort)(length + 12));
                bootTxBytes(tx, length + 12);
            }
            return false;
        }
        #endregion
        #region btbootStart_cb
        /// <summary>
        /// Loads the image and starts the update on a new thread; the file length must be a
        /// multiple of 1026 bytes, and the whole file is read into codeData before the thread
        /// starts.
        /// </summary>
        private void btbootStartClick_cb(object sender, EventArgs e)
        {
            if (!uart.port.IsOpen)
            {
                messagebox_show("请先打开串口！");
                return;
            }
            if (binFileName == "")
            {
                messagebox_show("请先选择正确的bin文件！");
                return;
            }
            try
            {

                stream = new FileStream(binFileName, FileMode.Open);
                if (stream.Length % 1026 != 0)
                {
                    stream.Close();
                    messagebox_show("bin文件非法！");
                    return;
                }
                codeData = new byte[stream.Length];
                stream.Read(codeData, 0, codeData.Length);
                stream.Close();
                stream.Dispose();
            }
            catch
            {
                if (stream != null) stream.Close();
                messagebox_show("请先选择正确的bin文件！");
                return;
            }
            // The worker sends boot_Now, waits 20 ms, then runs the handshake and, only on a
            // match, the transfer; btbootStart_cbe runs however the worker ends, unless the thread
            // is aborted.
            bootthread = new Thread(new ThreadStart(
                delegate
                {
                    if (btbootStart_cbs != null)
                    {
                        btbootStart_cbs();
                    }
                    bootTxString("boot_Now");
                    Thread.Sleep(20);
                    if (device_search() == 1)
                    {
                        device_sendCode();
                    }
                    if (btbootStart_cbe != null)
                    {
                        btbootStart_cbe();
                    }
                }
                ));
            // Written directly because this handler runs on the UI thread, before the worker adds
            // its own lines.
            bootstateBox.Text += ("开始升级，正在获取产品信息...\r\n");
            bootthread.Start();
        }
        #endregion
        #region btbootRunApp_cb
        /// <summary>
        /// Asks the device to start its application and reports one of three known replies; any
        /// other reply is ignored.
        /// </summary>
        private void btbootRunAppClick_cb(object sender, EventArgs e)
        {
            if (!uart.port.IsOpen)
            {
                messagebox_show("请先打开串口！");
                return;
            }
            Thread thd = new Thread(new ThreadStart(
                delegate
                {
                    bootTxString("boot_RunApp");
                    byte[] rx = uartRxLine(new string[] { "\r\n" }, 2000);
                    if (rx == null)
                    {
                        update.AppendText(bootstateBox, "设备响应超时，请重新开始！\r\n");
                        return;
                    }
                    if (stringFromBytes(rx) == ("successful" + "\r\n"))
                    {
                        update.AppendText(bootstateBox, "运行App！\r\n");
                        if (bootStateClear_cb != null)
                            bootStateClear_cb();
                    }
                    if (stringFromBytes(rx) == ("App state is not OK" + "\r\n"))
                    {
                        update.AppendText(bootstateBox, "App状态错误！\r\n");
                        return;
                    }
                    if (stringFromBytes(rx) == ("It is booting now,please wait!" + "\r\n"))
                    {
                        update.AppendText(bootstateBox, "升级中，不能运行APP，请稍候！\r\n");
                        return;
                    }
                }));
            thd.Start();
        }
        #endregion
        #region btbootStop_cb
        /// <summary>
        /// Aborts the update thread if one was started, then sends boot_Stop; the end callback runs
        /// here because the aborted thread never reaches its own.
        /// </summary>
        private void btbootStopClick_cb(object sender, EventArgs e)
        {
            if (!uart.port.IsOpen)
            {
                messagebox_show("请先打开串口！");
                return;
            }
            Thread thd = new Thread(new ThreadStart(
                delegate
                {
                    if (bootthread != null) bootthread.Abort();
                    byte[] btTemp = Encoding.Default.GetBytes("boot_Stop");
                    bootTxBytes(btTemp, btTemp.Length);
                    btTemp = uartRxLine(new string[] { "\r\n" }, 2000);
                    if (btTemp == null)
                    {
                        update.AppendText(bootstateBox, "设备响应超时，请重试！\r\n");
                    }
                    else
                    {
                        string str = Encoding.Default.GetString(btTemp);
                        if (str == ("stop failed" + "\r\n"))
                        {
                            update.AppendText(bootstateBox, "停止升级失败.\r\n");
                        }
                        if (str == ("stop successful" + "\r\n"))
                        {
                            update.AppendText(bootstateBox, "停止升级成功.\r\n");
                        }
                    }
                    if (btbootStart_cbe != null)
                    {
                        btbootStart_cbe();
                    }
                }));
            thd.Start();
        }
        #endregion
        #region btbootDtuState_cb
        /// <summary>
        /// Queries the bootloader state with a 1 second wait and maps four known replies to
        /// messages; any other reply means the device is unrecognised or not in boot mode.
        /// </summary>
        private void btbootDtuStateClick_cb(object sender, EventArgs e)
        {
            if (!uart.port.IsOpen)
            {
                messagebox_show("请先打开串口！");
                return;
            }
            Thread thd = new Thread(new ThreadStart(
                delegate
                {
                    byte[] btTemp = Encoding.Default.GetBytes("boot_State");
                    bootTxBytes(btTemp, btTemp.Length);
                    byte[] rx = uartRxLine(new string[] { "\r\n" }, 1000);
                    if (rx == null)
                    {
                        update.AppendText(bootstateBox, "设备响应超时，请重试！\r\n");
                        return;
                    }
                    string strf = Encoding.Default.GetString(rx);
                    if (strf == ("state wait loc boot" + "\r\n"))
                    {
                        update.AppendText(bootstateBox, "等待本地升级中.\r\n");
                        return;
                    }
                    if (strf == ("state net boot" + "\r\n"))
                    {
                        update.AppendText(bootstateBox, "网络升级中.\r\n");
                        return;
                    }
                    if (strf == ("state 232 boot" + "\r\n"))
                    {
                        update.AppendText(bootstateBox, "232升级中.\r\n");
                        return;
                    }
                    if (strf == ("state 485 boot" + "\r\n"))
                    {
                        update.AppendText(bootstateBox, "485升级中.\r\n");
                        return;
                    }
                    update.AppendText(bootstateBox, "非法的设备或者设备未进入boot状态\r\n");
                }));
            thd.Start();
        }
        #endregion
        #region btbootStateClear_cb
        /// <summary>
        /// Runs on the UI thread, so the box is cleared directly.
        /// </summary>
        private void btbootStateClearClick_cb(object sender, EventArgs e)
        {
            bootstateBox.Text = "";
            if (bootStateClear_cb != null) bootStateClear_cb();
        }
        #endregion
    }
}
