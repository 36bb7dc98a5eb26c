/*
 * Runs a firmware upgrade of a device over a byte link that the caller supplies as transmit and
 * line-receive callbacks. search_Device reads the upgrade file and sends an encrypted search
 * packet holding a random one-byte key, the version text and the file size, then checks the
 * device's reply. update_start then answers the device's chunk requests: each request names an
 * offset and a length, and that slice of the file is framed, CRC-protected, encrypted with the
 * session key and sent, which also updates progress. update_download instead asks the device to
 * fetch the image over HTTP with an AT command and follows its progress lines. update_stop sets a
 * flag that both loops poll.
 */
using System;
using System.IO;

namespace A600_CAT1_04_debugger
{
    class updater
    {
        public delegate void DebugOut(string dbg);
        public delegate void TxBytes(byte[] byts, int start, int count);
        /// <summary>
        /// Every caller here treats a null result as a timeout of the given number of milliseconds.
        /// </summary>
        public delegate byte[] RxBytesLine(string[] end_fs, int outtim);
        public delegate void progress_cb_t(int max, int progress);

        private string updateFile;          //升级文件
        private string version;
        private string snNumber;

        /// <summary>
        /// One-byte session key picked in search_Device. update_start encrypts every data packet
        /// with it, so search_Device has to run first on the same instance, or the key stays 0.
        /// </summary>
        private byte key = 0;
        private uint fileSize;
        private byte[] fileData;
        public progress_cb_t progress_cb = null;

        private int _progress = 0;
        /// <summary>
        /// Setting progress passes fileSize as the maximum and the new value to progress_cb, so
        /// fileSize must be set before progress is.
        /// </summary>
        public int progress {
            set {
                _progress = value;
                if (progress_cb != null) {
                    progress_cb((int)fileSize, _progress);
                }
            }
            get {
                return _progress;
            }
        }

        private TxBytes TxBytes_cb;
        private RxBytesLine RxBytesLine_cb;
        public DebugOut Dbg_cb;
        private A600_4G_01_debugger.UartControl.DataHandle handle = new A600_4G_01_debugger.UartControl.DataHandle();
        /// <summary>
        /// Both loops check this only between received lines, so a stop takes effect once the
        /// current read returns or times out.
        /// </summary>
        private bool  stop_f = false;
        public updater(TxBytes tx_cb, RxBytesLine rx_cb, string file, string ver, string sn) {
            TxBytes_cb = tx_cb;
            RxBytesLine_cb = rx_cb;
            updateFile = file;
            version = ver;
            snNumber = sn;
        }

        /// <summary>
        /// Reads the whole file with a single Read call. Returns null if the file can't be opened
        /// or the read throws, and closes the stream in the second case.
        /// </summary>
        private byte[] getFile(string file)
        {
            byte[] buffer = null;              //数据缓存
            FileStream fs;
            try {
                fs = new FileStream(file, FileMode.Open); //打开文件
            }
            catch {
                return null;
            }
            buffer = new byte[fs.Length];
            try {
                fs.Read(buffer, 0, (int)fs.Length);
            }
            catch {
                fs.Close();
                return null;
            }
            fs.Close();//关闭文件
            fs.Dispose();
            return buffer;
        }

        public bool search_Device() {
            byte[] versionBytes = System.Text.Encoding.Default.GetBytes(version);
            byte[] txBuf = new byte[42];
            byte[] rxBuf;
            byte[] dat = new byte[1];
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create()) {
                rng.GetBytes(dat);
            }
            int count = 0, crc, fail_c = 0;

            fileData = getFile(updateFile);
            if (fileData == null) {
                Debug("读取升级文件失败\r\n");
                return false;
            }
            fileSize = (uint)fileData.Length;

            // Packet layout: the pair 0x1A and its complement, command 0x01, the key, version text
            // at offsets 4–35, size little-endian at 36–39, CRC at 40–41. The count reaches 36,
            // then 40, then 42.
            handle.memset(txBuf, 0, 42);
            txBuf[count++] = 0x1A;
            txBuf[count++] = (byte)(~txBuf[0]);
            txBuf[count++] = 0x01;
            // The session key travels inside the packet, while the packet itself is encrypted with
            // the fixed key 0x3f.
            txBuf[count++] = key = dat[0];
            handle.memcpy(txBuf, 4, versionBytes, versionBytes.Length);
            count += 32;
            txBuf[count++] = (byte)(fileSize);
            txBuf[count++] = (byte)(fileSize >> 8);
            txBuf[count++] = (byte)(fileSize >> 16);
            txBuf[count++] = (byte)(fileSize >> 24);

            // CRC over the 40 plaintext bytes, stored low byte first before encryption.
            crc = handle.CRC16(txBuf, (UInt16)count);
            txBuf[count++] = (byte)crc;
            txBuf[count++] = (byte)(crc >> 8);

            txBuf = boot_encrypt(0x3f, txBuf, (UInt16)count);
            Debug("发送搜索包\r\n");
            TxBytes_cb(txBuf, 0, count);

            Debug("接收设备响应...\r\n");
            while (true) {
                // A timeout returns false at once. A line of the wrong length is skipped up to
                // three times, and the fourth one returns false.
                rxBuf = RxBytesLine_cb(new string[] { "\r\n" }, 3000);
                if (rxBuf == null) {
                    Debug("响应超时\r\n");
                    return false;
                }
                if (rxBuf.Length != 52) {
                    Debug("响应错误 Length " + rxBuf.Length + "\r\n");
                    if (++fail_c < 4) continue;
                    return false;
                }
                // Reply check: the CRC of bytes 0–47 must equal bytes 48–49 taken low byte first,
                // and byte 2 must be 0x02. Bytes 3–35 carry the device's version text.
                crc = handle.CRC16(rxBuf, 48);
                if (crc != (rxBuf[48] | (rxBuf[49] << 8))) {
                    Debug("响应校验错误\r\n");
                    return false;
                }
                if (rxBuf[2] != 0x02) {
                    Debug("响应标志错误\r\n");
                    return false;
                }
                var ver_b = new byte[33];
                handle.memcpy(ver_b, 0, rxBuf, 3, 33);
                var ver = System.Text.Encoding.Default.GetString(ver_b);
                Debug("\r\n设备当前版本: " + ver);
                Debug("\r\n");
                break;
            }
            return true;
        }

        private void TxString(string str) {
            var b = System.Text.Encoding.Default.GetBytes(str);
            if (TxBytes_cb != null) {
                TxBytes_cb(b, 0, b.Length);
            }
        }
        private void Debug(string dbg)
        {
            if (Dbg_cb != null)
            {
                Dbg_cb(dbg);
            }
        }

        /// <summary>
        /// Rotates the buffer right by r mod 8 bits as one continuous bit string, so the low bits
        /// of the last byte wrap into the first. Example: {0x01,0x80} with r=1 becomes {0x00,0xC0}.
        /// </summary>
        private byte[] turnr_bits(byte r,byte[] data,ushort len)
        {
            if (len == 0) return data;
            r %= 8;
            if (r == 0) return data;
            var tpbit = data[len - 1];
            byte tp;
            for(var i = 0; i < len; i++)
            {
                tp = data[i];
                data[i] = (byte)(tpbit << (8-r));
                data[i] |= (byte)(tp >> r);
                tpbit = tp;
            }
            return data;
        }
        /// <summary>
        /// Left-rotation counterpart of turnr_bits. Each byte takes its low bits from the next byte
        /// before that byte is rewritten, and the last byte uses the saved original first byte.
        /// </summary>
        private byte[] turnl_bits(byte l, byte[] data, ushort len)
        {
            if (len == 0) return data;
            l %= 8;
            if (l == 0) return data;
            byte tp, tpbit;
            var bit = data[0];
            tpbit = data[len > 1 ? 1 : 0];
            for(var i = 0; i < len; i++)
            {
                tp = data[i];
                if(i == (len - 1))
                {
                    tpbit = bit;
                }
                else
                {
                    tpbit = data[i + 1];
                }
                data[i] = (byte)(tp << l);
                data[i] |= (byte)(tpbit >> (8 - l));
            }
            return data;
        }
        /// <summary>
        /// XORs every byte with 0x55, rotates right by two amounts taken from the key, then XORs
        /// with 0x24. The data buffer is changed in place and returned.
        /// </summary>
        private byte[] boot_encrypt(byte key ,byte[] data,ushort len)
        {
            int i;
            var k1 = key;
            var k2 = (byte)(key % 8);
            for(i = 0;i < len; i++)
            {
                data[i] ^= 0x55;
            }
            // Divides at least once, until the value is 7 or less. For key 0x3f (63): k1=7 and
            // k2=7, so 14 bits in total. For key 200: k1 is 25, then 3, and k2 is 0.
            do
                k1 /= 8;
            while (k1 > 7);

            turnr_bits(k1, data, len);
            turnr_bits(k2, data, len);
            for(i = 0; i < len; i++)
            {
                data[i] ^= 0x24;
            }
            return data;
        }

        /// <summary>
        /// The 100 ms pause comes before "stop" is sent to the device.
        /// </summary>
        public void update_stop() {
            stop_f = true;
            System.Threading.Thread.Sleep(100);
            TxString("stop");
        }
        
        /// <summary>
        /// Reloads the file, then loops: it reads a request line, checks it, and replies with the
        /// requested slice until the device reports a total size, the stop flag is set, or the
        /// reads fail.
        /// </summary>
        public void update_start()
        {
            fileData = getFile(updateFile);
            if (fileData == null) {
                Debug("读取升级文件失败\r\n");
                return;
            }
            fileSize = (uint)fileData.Length;
            stop_f = false;
            Debug("开始升级\r\n");
            uint HaveT;
            ushort txCount;
            byte[] rxBuf,txbuf;
            int bufc, outc = 0;
            for (; ; ) {
                if (stop_f) {
                    Debug("停止升级\r\n");
                    return;
                }
                bufc = 0;
                rxBuf = RxBytesLine_cb(new string[] { "\r\n"},5000);

                // outc counts consecutive failures. The first three timeouts are retried and the
                // fourth ends the upgrade.
                if (rxBuf == null) {
                    if (++outc < 4) continue;
                    Debug("结束\r\n");
                    return;
                }
                string str = System.Text.Encoding.Default.GetString(rxBuf);
                if (str.IndexOf("appTotalSize:") >= 0) {
                    Debug(str + "升级成功\r\n");
                    return;
                }

                // After four bad-length lines in a row, it waits up to 200 ms for an "OK\r\n"
                // line, discards it and resets the count.
                if (rxBuf.Length != 14) {
                    Debug("未知请求\r\n");
                    if (++outc < 4) continue;
                    rxBuf = RxBytesLine_cb(new string[] { "OK\r\n" }, 200);
                    outc = 0;
                    continue;
                }
                outc = 0;
                // Request layout: 0x1A and its complement, command 0x03 at byte 2, offset
                // little-endian at 4–7, count at 8–9, CRC of bytes 0–9 at 10–11.
                UInt16 crc_t = handle.CRC16(rxBuf, 10);
                if (crc_t != (rxBuf[10] | (rxBuf[11] << 8))) {
                    Debug("请求校验错误\r\n");
                    rxBuf = RxBytesLine_cb(new string[] { "OK\r\n" }, 200);
                    continue;
                }
                if (rxBuf[0] != 0x1A || (rxBuf[1] != (byte)(~rxBuf[0]))) {
                    Debug("起始标志错误\r\n");
                    rxBuf = RxBytesLine_cb(new string[] { "OK\r\n" }, 200);
                    continue;
                }
                if (rxBuf[2] != 0x03) {
                    Debug("请求标志错误\r\n");
                    rxBuf = RxBytesLine_cb(new string[] { "OK\r\n" }, 200);
                    continue;
                }
                HaveT = (uint)(rxBuf[4] | (rxBuf[5] << 8) | (rxBuf[6] << 16) | (rxBuf[7]) << 24);
                txCount = (UInt16)(rxBuf[8] | (rxBuf[9] << 8));
                // Requests past the end of the file get no reply. For example, with a fileSize of
                // 1000, offset 900 with count 200 is dropped.
                if ((HaveT > fileSize) || ((HaveT + txCount) > fileSize)) {
                    Debug("---\r\n");
                    continue;
                }
                // Frame: the header pair, command 4, a zero byte, offset, length, then the file
                // slice and the CRC. A 512-byte request gives bufc = 10 + 512 + 2 = 524. The loop
                // runs once.
                txbuf = new byte[1200];
                while (true) {
                    txbuf[bufc++] = 0x1A;
                    txbuf[bufc++] = (byte)(~txbuf[0]);
                    txbuf[bufc++] = 4;   //命令
                    txbuf[bufc++] = 0;   //序列号p
                    txbuf[bufc++] = (byte)(HaveT);
                    txbuf[bufc++] = (byte)(HaveT >> 8);
                    txbuf[bufc++] = (byte)(HaveT >> 16);
                    txbuf[bufc++] = (byte)(HaveT >> 24);
                    txbuf[bufc++] = (byte)(txCount); //长度
                    txbuf[bufc++] = (byte)(txCount >> 8);
                    handle.memcpy(txbuf, bufc, fileData, (int)HaveT, txCount);
                    bufc += txCount;
                    crc_t = handle.CRC16(txbuf, (UInt16)bufc);
                    txbuf[bufc++] = (byte)crc_t;
                    txbuf[bufc++] = (byte)(crc_t >> 8);
                    txbuf = boot_encrypt(key, txbuf, (UInt16)bufc);
                    TxBytes_cb(txbuf, 0, bufc);
                    // Progress reports the end offset of the slice just sent.
                    progress = (int)HaveT + txCount;
                    break;
                }
            }
        }

        /// <summary>
        /// Sends the AT command and needs "\r\nOK\r\n" in the reply within 1000 ms. It then reads
        /// progress lines, each up to 50000 ms apart.
        /// </summary>
        public void update_download(string version, string url)
        {
            int HaveT = 0;
            byte[] rxbuf;
            string rxStr;
            TxString("AT+UTUPDATE=HTTP,\"" + version + "\",\"" + url + "\"\r\n");
            stop_f = false;
            rxbuf = RxBytesLine_cb(new string[] { "OK\r\n" }, 1000);
            if (rxbuf == null) {               
                Debug("设备无响应\r\n");
                return;
            }
            // Working maximum for progress until a line carries "/N".
            fileSize = 500000;
            rxStr = System.Text.Encoding.Default.GetString(rxbuf);
            if (rxStr.IndexOf("\r\nOK\r\n") < 0) {
                Debug("设备响应错误\r\n");
                return;
            }
            for (; ; ) {
                if (stop_f) {                    
                    Debug("停止升级\r\n");
                    return;
                }
                rxbuf = RxBytesLine_cb(new string[] { "\r\n" }, 50000);

                if (rxbuf == null) {                                 
                    Debug("响应超时\r\n");
                    return;
                }

                rxStr = System.Text.Encoding.Default.GetString(rxbuf);
                // The loop ends at the first line without "download ok", and that line is then
                // checked for success or error.
                if (rxStr.IndexOf("download ok") < 0) break;
                int l = 0;
                // Each progress line adds 0x402 (1026) to the running count.
                HaveT += 0x402;
                try {
                    // Takes the text from the first "/" and removes the slashes and CRLF. If no
                    // "/" is present, Substring throws, the exception is caught, and l stays 0,
                    // which keeps the previous fileSize.
                    string str = rxStr.Substring(rxStr.IndexOf("/"));
                    str = str.Replace("/", "");
                    str = str.Replace("\r\n", "");
                    l = Convert.ToInt32(str);
                }
                catch {
                }                
                if (l != 0) {
                    fileSize = (uint)l;
                }
                progress = HaveT;

            }
            // A line holding "update AppTotalSize" counts as success. One holding "err" is shown
            // as failure with the device's text.
            if (rxStr.IndexOf("update AppTotalSize") >= 0) {
                fileSize = (uint)_progress;
                progress = HaveT;
                Debug("升级成功\r\n");
                return;
            }
            if(rxStr.IndexOf("err") >= 0) {
                Debug("升级失败\r\ncode: " + rxStr);
                return;
            }
        }
    }
}
