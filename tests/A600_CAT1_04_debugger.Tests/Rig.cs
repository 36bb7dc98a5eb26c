/*
 * The main form as Program.Main builds it, on its own UI thread, its port opened on one end of a
 * socat pty pair; the DTU stand-in, started anew for each test, or the test itself is the device
 * on the other end. Needs DISPLAY and stubs/bin/ptyshim.so in LD_PRELOAD (bash stubs/run.sh test).
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace A600_CAT1_04_debugger.Tests
{
    public class Rig : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "a600_" + Guid.NewGuid().ToString("N"));
        internal MainForm Form;
        private Process socat, dtu;

        public Rig()
        {
            Directory.CreateDirectory(Dir);
            socat = Process.Start("socat", $"pty,raw,echo=0,link={Dir}/pc pty,raw,echo=0,link={Dir}/dtu");
            while (!File.Exists(Dir + "/pc") || !File.Exists(Dir + "/dtu")) Thread.Sleep(20);
            var shown = new ManualResetEvent(false);
            var ui = new Thread(() =>
            {
                Form = new MainForm();
                Form.Shown += delegate { shown.Set(); };
                Application.Run(Form);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            shown.WaitOne();
            Ui(() => { Form.portNameBox.Text = Dir + "/pc"; Form.btOpen.PerformClick(); });
        }

        public T Ui<T>(Func<T> f) => (T)Form.Invoke(f);
        public void Ui(Action a) => Form.Invoke(a);

        public void StartDevice()
        {
            StopDevice();
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DtuStandIn.exe");
            dtu = Process.Start(new ProcessStartInfo("mono", $"{exe} {Dir}/dtu {Dir}/image.bin")
            { UseShellExecute = false, RedirectStandardOutput = true });
            dtu.StandardOutput.ReadLine();
        }

        public void StopDevice()
        {
            if (dtu != null && !dtu.HasExited) { dtu.Kill(); dtu.WaitForExit(); }
        }

        public void Dispose()
        {
            StopDevice();
            Ui(() => Form.Close());
            socat.Kill();
        }
    }
}
