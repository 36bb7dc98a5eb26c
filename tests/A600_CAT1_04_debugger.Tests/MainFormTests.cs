using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using A600_4G_01_debugger;
using Xunit;

namespace A600_CAT1_04_debugger.Tests
{
    public class MainFormTests : IClassFixture<Rig>
    {
        private readonly Rig rig;
        private readonly MainForm form;

        public MainFormTests(Rig r)
        {
            rig = r;
            form = r.Form;
            rig.StartDevice();
            rig.Ui(() => { form.bootstateBox.Text = ""; form.dbgBox.Text = ""; form.versionBox.Text = ""; });
        }

        private byte[] Bin(int blocks)
        {
            var data = new byte[blocks * 1026];
            new Random().NextBytes(data);
            var file = Path.Combine(rig.Dir, "fw.bin");
            File.WriteAllBytes(file, data);
            rig.Ui(() => form.fileBox.Text = file);
            return data;
        }

        private void Click(Button b) => rig.Ui(() => b.PerformClick());

        /// <summary>
        /// Polls every 50 ms for up to ms, 10 s by default, and fails with the box's whole text as
        /// the message.
        /// </summary>
        private void Expect(TextBox box, string text, int ms = 10000)
        {
            var end = DateTime.Now.AddMilliseconds(ms);
            while (!rig.Ui(() => box.Text).Contains(text) && DateTime.Now < end) Thread.Sleep(50);
            Assert.True(rig.Ui(() => box.Text).Contains(text), rig.Ui(() => box.Text));
        }

        private byte[] Image() => File.ReadAllBytes(Path.Combine(rig.Dir, "image.bin"));

        [Fact]
        public void Boot_state_shows_the_device_state()
        {
            Click(form.btbootDtuState);
            Expect(form.bootstateBox, "等待本地升级中.");
        }

        [Fact]
        public void Clear_empties_the_status_box()
        {
            Click(form.btbootDtuState);
            Expect(form.bootstateBox, "等待本地升级中.");
            // Checked right after the click with no polling, so the box must be empty when the
            // click handler returns.
            Click(form.btbootStateClear);
            Assert.Equal("", rig.Ui(() => form.bootstateBox.Text));
        }

        [Fact]
        public void Boot_update_writes_the_image_and_run_app_starts_it_only_then()
        {
            Click(form.btbootRunApp);
            Expect(form.bootstateBox, "App状态错误！");
            var data = Bin(3);
            Click(form.btbootStart);
            Expect(form.bootstateBox, "升级成功！");
            Assert.Equal(100, rig.Ui(() => form.bootstateBar.Value));
            Assert.Equal(data, Image());
            Click(form.btbootRunApp);
            Expect(form.bootstateBox, "运行App！");
            Assert.Equal(0, rig.Ui(() => form.bootstateBar.Value));
        }

        [Fact]
        public void Boot_stop_ends_a_transfer()
        {
            Bin(10);
            Click(form.btbootStart);
            Expect(form.bootstateBox, "升级进度");
            Click(form.btbootStop);
            Expect(form.bootstateBox, "停止升级成功.");
            Assert.True(rig.Ui(() => form.btbootStart.Enabled));
        }

        [Fact]
        public void Updater_update_sends_the_image_and_shows_the_device_version()
        {
            // A missing file must give the read-failure line; the same form then runs a real
            // update.
            rig.Ui(() => form.fileBox.Text = Path.Combine(rig.Dir, "missing.bin"));
            Click(form.btUpdate);
            Expect(form.dbgBox, "读取升级文件失败");
            var data = Bin(3);
            Click(form.btUpdate);
            Expect(form.dbgBox, "设备当前版本: v1.0.0");
            Expect(form.dbgBox, "升级成功");
            Assert.Equal(data, Image());
            // Progress counts bytes here: three blocks end the bar at 3078.
            Assert.Equal(data.Length, rig.Ui(() => form.updateBar.Value));
        }

        [Fact]
        public void Updater_stop_ends_a_transfer()
        {
            Bin(10);
            Click(form.btUpdate);
            Expect(form.dbgBox, "开始升级");
            Click(form.btUpdateStop);
            Expect(form.dbgBox, "停止升级");
            Assert.DoesNotContain("升级成功", rig.Ui(() => form.dbgBox.Text));
        }

        [Fact]
        public void Remote_update_has_the_device_download_the_url()
        {
            var data = new byte[3000];
            new Random().NextBytes(data);
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:18926/");
            listener.Start();
            listener.BeginGetContext(ar =>
            {
                var ctx = listener.EndGetContext(ar);
                ctx.Response.OutputStream.Write(data, 0, data.Length);
                ctx.Response.Close();
            }, null);
            rig.Ui(() => { form.versionBox.Text = "v2.0.0"; form.urlBox.Text = "http://127.0.0.1:18926/fw.bin"; });
            Click(form.btDownload);
            Expect(form.dbgBox, "升级成功");
            listener.Stop();
            Assert.Equal(data, Image());
            Assert.Equal(rig.Ui(() => form.updateBar.Maximum), rig.Ui(() => form.updateBar.Value));
        }

        [Fact]
        public void Crc16_is_crc16_modbus_in_both_helpers()
        {
            var check = Encoding.ASCII.GetBytes("123456789");
            Assert.Equal(0x4B37, new UartControl.DataHandle().CRC16(check, 9));
            Assert.Equal(0x4B37, new App_string().CRC16(check, 9));
        }

        [Fact]
        public void A_silent_device_gives_the_timeout_lines()
        {
            rig.StopDevice();
            Bin(1);
            Click(form.btbootDtuState);
            Expect(form.bootstateBox, "设备响应超时，请重试！");
            Click(form.btUpdate);
            Expect(form.dbgBox, "响应超时");
        }

        private static byte[] Take(SerialPort dev, int count)
        {
            var b = new byte[count];
            // SerialPort.Read may return fewer bytes than asked, so it loops; 5 s of silence
            // throws TimeoutException.
            for (int n = 0; n < count; ) n += dev.Read(b, n, count - n);
            return b;
        }

        /// <summary>
        /// The test itself is the device: the boot start is clicked with a one-block file and
        /// its boot_Now and handshake are read.
        /// </summary>
        private SerialPort BootStartOnOwnDevice()
        {
            rig.StopDevice();
            var dev = new SerialPort(rig.Dir + "/dtu") { ReadTimeout = 5000 };
            dev.Open();
            Bin(1);
            Click(form.btbootStart);
            Take(dev, 8 + 42);
            return dev;
        }

        [Fact]
        public void The_device_error_lines_are_reported()
        {
            using (var dev = BootStartOnOwnDevice())
            {
                // Sent in place of the handshake reply; the form reports the CRC error, then the
                // device mismatch, and answers NO.
                dev.Write("error search:crc\r\n");
                Expect(form.bootstateBox, "数据校验错误！");
                Expect(form.bootstateBox, "不匹配的设备！");
                Assert.Equal("NO", Encoding.ASCII.GetString(Take(dev, 2)));

                Click(form.btDownload);
                Take(dev, 4);
                dev.ReadExisting();
                dev.Write("\r\nOK\r\n");
                dev.Write("err 404\r\n");
                Expect(form.dbgBox, "升级失败\r\ncode: err 404");
            }
        }

        [Fact]
        public void A_request_outside_the_image_is_answered_NO()
        {
            var handle = new UartControl.DataHandle();
            using (var dev = BootStartOnOwnDevice())
            {
                // A valid reply with empty version and id: 1A E5 02, the CRC16 of the first 48
                // bytes little-endian at 48 and 49, then CR LF.
                var reply = new byte[52];
                reply[0] = 0x1A; reply[1] = 0xE5; reply[2] = 0x02;
                ushort crc = handle.CRC16(reply, 48);
                reply[48] = (byte)crc; reply[49] = (byte)(crc >> 8); reply[50] = 0x0D; reply[51] = 0x0A;
                dev.Write(reply, 0, 52);
                Assert.Equal("OK", Encoding.ASCII.GetString(Take(dev, 2)));
                // Asks for 1026 bytes at offset 1026: bytes 4 to 7 are 02 04 00 00 and 8 to 9 are
                // 02 04, little-endian 0x0402. The one-block image ends at 1026, so the form
                // answers NO.
                var request = new byte[] { 0x1A, 0xE5, 0x03, 0, 0x02, 0x04, 0, 0, 0x02, 0x04, 0, 0, 0x0D, 0x0A };
                crc = handle.CRC16(request, 10);
                request[10] = (byte)crc; request[11] = (byte)(crc >> 8);
                dev.Write(request, 0, 14);
                Assert.Equal("NO", Encoding.ASCII.GetString(Take(dev, 2)));
                Expect(form.bootstateBox, "升级失败，设备响应超时");
            }
        }
    }
}
