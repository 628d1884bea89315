/*
 * Runs the launcher as a single instance: it opts into per-monitor DPI awareness, takes a
 * machine-wide named mutex, and shows a notice and exits if another copy already holds it.
 * Otherwise it installs an error handler for the UI thread, builds the launcher form and runs the
 * message loop. Failures are written to a daily log file.
 */
using System;
using System.Windows.Forms;

namespace DORDEBEX.Launcher
{
    static class Program
    {
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetProcessDpiAwarenessContext")]
        private static extern int SetProcessDpiAwarenessContext(IntPtr value);

        /// <summary>
        /// Held in a static field so the owned mutex stays reachable for the whole of Main.
        /// </summary>
        private static System.Threading.Mutex _instanceMutex;

        [STAThread]
        static void Main(string[] args)
        {
            // Any failure here is ignored, so startup goes on with the default DPI behaviour.
            try { SetProcessDpiAwarenessContext(new IntPtr(-4)); } catch { } // PerMonitorV2
            bool created;
            // The Global\ prefix makes the name shared across sessions, and created is false when
            // another process already owns it.
            _instanceMutex = new System.Threading.Mutex(true, @"Global\DORDEBEXLauncher_DORDEBEX_v1", out created);
            if (!created) { MessageBox.Show("啟動器已在執行中。", "逍遙俠客傳 啟動器", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Exceptions on the UI thread are logged and shown in a message box, and the message
            // loop keeps running.
            Application.ThreadException += delegate (object s, System.Threading.ThreadExceptionEventArgs e)
            {
                FileWriteLog("[錯誤] UI 執行緒異常：" + e.Exception);
                MessageBox.Show("啟動器發生錯誤：" + e.Exception.Message, "逍遙俠客傳 啟動器", MessageBoxButtons.OK, MessageBoxIcon.Error);
            };
            try
            {
                var f = new LauncherForm();
                // The form can report Aborted from its constructor; in that case Main returns
                // without starting the message loop.
                if (f.Aborted) return;
                Application.Run(f);
            }
            catch (Exception ex)
            {
                FileWriteLog("[錯誤] 啟動失敗：" + ex);
                MessageBox.Show("啟動器啟動失敗：" + ex.Message, "逍遙俠客傳 啟動器", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Appends a time-stamped line to logs/launcher-yyyyMMdd.log under the application base
        /// directory, creating the folder if needed. Any I/O error is swallowed so that logging can
        /// never throw.
        /// </summary>
        static void FileWriteLog(string line)
        {
            try
            {
                var dir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
                System.IO.Directory.CreateDirectory(dir);
                System.IO.File.AppendAllText(System.IO.Path.Combine(dir, "launcher-" + DateTime.Now.ToString("yyyyMMdd") + ".log"),
                    "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + line + "\r\n", System.Text.Encoding.UTF8);
            }
            catch { }
        }
    }
}
