/*
 * The main window: the serial port row, the file, version and address rows, the boot panel run by
 * bootFromUart and the device update panel run by updater, with the logo. Every control but the
 * progress bars is placed with controlAdd, relative to one placed before it.
 */
namespace A600_CAT1_04_debugger
{
    using System;
    using System.Drawing;
    using System.Threading;
    using System.Windows.Forms;
    using A600_4G_01_debugger;

    /// <summary>
    /// The constructor builds every control, then wires them to three helpers: UartControl owns the
    /// port, bootFromUart runs the boot panel, and a new updater is built for each update click.
    /// Work started from a click runs on worker threads, so screen changes go through Invoke, in
    /// ControlUpdate or buttonEnable.
    /// </summary>
    class MainForm : Form
    {
        private controlAdd add = new controlAdd();
        private UartControl.ControlUpdate update = new UartControl.ControlUpdate();
        private PictureBox logo = new PictureBox();
        public TextBox portNameBox = new TextBox();
        public ComboBox baudBox = new ComboBox();
        public Button btOpen = new Button();
        public TextBox fileBox = new TextBox();
        private Button btFile = new Button();
        public TextBox versionBox = new TextBox();
        public TextBox urlBox = new TextBox();
        public TextBox bootstateBox = new TextBox();
        public Button btbootDtuState = new Button();
        public Button btbootStateClear = new Button();
        public Button btbootStart = new Button();
        public Button btbootStop = new Button();
        public Button btbootRunApp = new Button();
        public ProgressBar bootstateBar = new ProgressBar();
        public TextBox dbgBox = new TextBox();
        public Button btUpdate = new Button();
        public Button btUpdateStop = new Button();
        public Button btDownload = new Button();
        public ProgressBar updateBar = new ProgressBar();
        private UartControl uart;
        private bootFromUart boot;
        /// <summary>
        /// Most recent updater, read by the stop button; replaced on each update or remote-update
        /// click, and null after a click made with the port closed.
        /// </summary>
        private updater upd;

        public MainForm()
        {
            Text = "A600 CAT1(04) 调试工具";
            ClientSize = new Size(984, 560);
            logo.Parent = this;
            logo.Location = new Point(12, 12);
            logo.Size = new Size(128, 128);
            logo.SizeMode = PictureBoxSizeMode.StretchImage;
            // Logo from the project resources, stretched to fill its 128 by 128 box at the top
            // left.
            logo.Image = Properties.Resources.rendalix_log_128;

            Label portLabel = new Label(), baudLabel = new Label(), fileLabel = new Label(), versionLabel = new Label();
            Label urlLabel = new Label(), bootLabel = new Label(), updateLabel = new Label();
            foreach (Label lab in new Label[] { portLabel, baudLabel, fileLabel, versionLabel, urlLabel, bootLabel, updateLabel })
                lab.AutoSize = true;
            add.Add(logo, portLabel, 140, 5, 0, 0, "串口号", true, this);
            add.Add(portLabel, portNameBox, 60, -3, 150, 0, this);
            add.Add(portNameBox, baudLabel, 160, 3, 0, 0, "波特率", true, this);
            // DropDown style lets a rate outside the list be typed; UartControl converts the text
            // with Convert.ToInt32 when the port opens, and a non-number shows the open-failure
            // message.
            add.Add(baudLabel, baudBox, 60, -3, 90, "115200", this, ComboBoxStyle.DropDown, FlatStyle.Standard);
            baudBox.Items.AddRange(new object[] { "9600", "19200", "38400", "57600", "115200" });
            add.Add(baudBox, btOpen, 100, -1, 90, 0, "打开串口", this);
            add.Add(portLabel, fileLabel, 0, 40, 0, 0, "升级文件", true, this);
            add.Add(fileLabel, fileBox, 60, -3, 370, 0, this);
            add.Add(fileBox, btFile, 380, -1, 90, 0, "浏览...", this);
            add.Add(fileLabel, versionLabel, 0, 40, 0, 0, "版本", true, this);
            add.Add(versionLabel, versionBox, 60, -3, 150, 0, this);
            add.Add(versionBox, urlLabel, 160, 3, 0, 0, "下载地址", true, this);
            add.Add(urlLabel, urlBox, 60, -3, 380, 0, this);

            add.Add(logo, bootLabel, 0, 145, 0, 0, "Boot升级", true, this);
            add.Add(bootLabel, btbootDtuState, 0, 25, 90, 0, "查询状态", this);
            add.Add(btbootDtuState, btbootStateClear, 95, 0, 90, 0, "清除", this);
            add.Add(btbootStateClear, btbootStart, 95, 0, 90, 0, "开始升级", this);
            add.Add(btbootStart, btbootStop, 95, 0, 90, 0, "停止升级", this);
            add.Add(btbootStop, btbootRunApp, 95, 0, 90, 0, "运行App", this);
            // The two progress bars are placed directly with SetBounds, both 470 by 20 at y 215,
            // the boot bar at x 12 and the update bar at x 502.
            bootstateBar.Parent = this;
            bootstateBar.SetBounds(12, 215, 470, 20);
            bootstateBox.Multiline = true;
            bootstateBox.ScrollBars = ScrollBars.Vertical;
            add.Add(btbootDtuState, bootstateBox, 0, 60, 470, 300, this);

            add.Add(bootLabel, updateLabel, 490, 0, 0, 0, "设备升级", true, this);
            add.Add(updateLabel, btUpdate, 0, 25, 90, 0, "升级", this);
            add.Add(btUpdate, btUpdateStop, 95, 0, 90, 0, "停止", this);
            add.Add(btUpdateStop, btDownload, 95, 0, 90, 0, "远程升级", this);
            updateBar.Parent = this;
            updateBar.SetBounds(502, 215, 470, 20);
            dbgBox.Multiline = true;
            dbgBox.ScrollBars = ScrollBars.Vertical;
            add.Add(btUpdate, dbgBox, 0, 60, 470, 300, this);

            // UartControl subscribes to btOpen.Click itself, so the open button needs no handler
            // here.
            uart = new UartControl(portNameBox, baudBox, btOpen);
            // The boot transmit delegate always sends from index 0 of tx; RxLine is passed as it
            // stands, and the UartControl too.
            boot = new bootFromUart(bootstateBox, btbootDtuState, btbootStateClear, btbootStart, btbootStop, btbootRunApp,
                                    bootstateBar, delegate (byte[] tx, int cnt) { uart.TxBytes(tx, 0, cnt); }, uart.RxLine, uart);
            // On start the button is disabled and the bar reset to 0 of 100; buttonEnable and
            // ProgressUpdate both use Invoke, so this works from any thread.
            boot.btbootStart_cbs = delegate { buttonEnable(btbootStart, false); update.ProgressUpdate(bootstateBar, 100, 0); };
            boot.btbootStart_cbe = delegate { buttonEnable(btbootStart, true); };
            boot.bootStateClear_cb = delegate { update.ProgressUpdate(bootstateBar, 100, 0); };
            // binFileName follows every edit of fileBox, including the one the browse dialog
            // makes, so the boot panel sees the current text without reading the control.
            fileBox.TextChanged += delegate { boot.binFileName = fileBox.Text; };
            btFile.Click += new EventHandler(btFileClick_cb);
            btUpdate.Click += new EventHandler(btUpdateClick_cb);
            btUpdateStop.Click += new EventHandler(btUpdateStopClick_cb);
            btDownload.Click += new EventHandler(btDownloadClick_cb);
        }
        /// <summary>
        /// Invoke blocks the caller until the UI thread has applied the change; called on the UI
        /// thread it runs at once.
        /// </summary>
        private void buttonEnable(Button bt, bool enable)
        {
            bt.Invoke(new MethodInvoker(delegate { bt.Enabled = enable; }));
        }
        private void btFileClick_cb(object sender, EventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "bin文件|*.bin|所有文件|*.*";
            // Cancelling leaves the file box unchanged; the filter lists .bin files first, then
            // all files.
            if (dlg.ShowDialog() == DialogResult.OK) fileBox.Text = dlg.FileName;
        }
        #region 设备升级
        /// <summary>
        /// Builds a new updater from the file and version boxes, its debug lines and progress going
        /// to the panel; null, after a message, when the port is closed.
        /// </summary>
        private updater newUpdater()
        {
            if (!uart.port.IsOpen)
            {
                MessageBox.Show("请先打开串口！");
                return null;
            }
            // File name and version are read here, on the UI thread, so later edits to those boxes
            // do not reach this updater; TxBytes drops unread input before each write.
            updater u = new updater(uart.TxBytes, uart.RxLine, fileBox.Text, versionBox.Text, "");
            // Both callbacks marshal through ControlUpdate because the updater runs on the worker
            // thread the click handlers start.
            u.Dbg_cb = delegate (string dbg) { update.AppendText(dbgBox, dbg); };
            u.progress_cb = delegate (int max, int progress) { update.ProgressUpdate(updateBar, max, progress); };
            return u;
        }
        private void btUpdateClick_cb(object sender, EventArgs e)
        {
            // upd is set even when newUpdater returns null, so a stop after a failed click finds
            // nothing to stop.
            updater u = upd = newUpdater();
            if (u == null) return;
            // update_start runs only when search_Device returns true. The new thread is a
            // foreground thread by default, so it keeps the process alive until it returns.
            new Thread(delegate () { if (u.search_Device()) u.update_start(); }).Start();
        }
        private void btUpdateStopClick_cb(object sender, EventArgs e)
        {
            if (upd != null && uart.port.IsOpen) upd.update_stop();
        }
        private void btDownloadClick_cb(object sender, EventArgs e)
        {
            updater u = upd = newUpdater();
            // Version and url are copied here because the worker thread below must not read the
            // controls.
            string version = versionBox.Text, url = urlBox.Text;
            if (u != null) new Thread(delegate () { u.update_download(version, url); }).Start();
        }
        #endregion
    }
}
