/*
 * Keeps a borderless, topmost window that does not take focus laid exactly over another window,
 * given by its handle, and paints a centred logo on a plain background. The constructor loads the
 * logo and snaps the form to the target's rectangle. Once the form is shown, a 100 ms timer snaps
 * it again on each tick. The cover closes itself when the handle is no longer a window or the
 * deadline passes. Dispose releases the timer and both bitmaps.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace DORDEBEX.Launcher
{
    /// <summary>
    /// 啟動遮罩：蓋在客戶端視窗上的無框置頂視窗，中央顯示 logo，跟著視窗移動，
    /// 時間到或客戶端視窗消失時自行關閉並釋放。
    /// </summary>
    public class GameCover : Form
    {
        /// <summary>
        /// Field order must match the native rectangle that GetWindowRect fills: left, top, right,
        /// bottom in screen coordinates, so the layout must stay sequential.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] struct WinRect { public int Left, Top, Right, Bottom; }
        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr hWnd, out WinRect rect);
        [DllImport("user32.dll")] static extern bool IsWindow(IntPtr hWnd);

        readonly IntPtr _target;
        readonly Action<string> _log;
        readonly DateTime _until;
        readonly Bitmap _logo;
        Bitmap _scaled;
        readonly Timer _follow;

        public GameCover(IntPtr target, string logoPath, int seconds, Action<string> log)
        {
            _target = target;
            _log = log ?? delegate(string s) { };
            // A negative seconds value is clamped to 0, so such a cover is lifted at the first
            // tick after it is shown.
            _until = DateTime.Now.AddSeconds(Math.Max(0, seconds));
            // The image is copied into a new Bitmap and the loaded Image is disposed at once, so
            // the file is not held open. A missing or unreadable file leaves _logo null, and only
            // the background is painted.
            try { if (File.Exists(logoPath)) { using (Image img = Image.FromFile(logoPath)) _logo = new Bitmap(img); } }
            catch { _logo = null; }

            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = UiTheme.Ink;
            DoubleBuffered = true;
            Text = "";
            // Sizing the form before it is shown makes it appear already over the target. If the
            // lookup fails, the form keeps its default bounds until a later tick succeeds.
            FollowTarget();

            _follow = new Timer();
            _follow.Interval = 100;
            _follow.Tick += delegate { Tick(); };
            // The timer starts only on Shown, so no tick can close the form before it appears.
            Shown += delegate
            {
                _log("[遮罩] 已覆蓋客戶端視窗（" + seconds + " 秒）");
                _follow.Start();
            };
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        void Tick()
        {
            // The window check runs before the deadline check, so a closed client is reported as
            // closed even when time is also up.
            if (!IsWindow(_target)) { Lift("客戶端視窗已關閉"); return; }
            if (DateTime.Now >= _until) { Lift("時間到"); return; }
            FollowTarget();
        }

        void FollowTarget()
        {
            WinRect rc;
            if (!GetWindowRect(_target, out rc)) return;
            Rectangle r = Rectangle.FromLTRB(rc.Left, rc.Top, rc.Right, rc.Bottom);
            // Empty or inverted rectangles are ignored, and unchanged bounds are not reassigned,
            // so an idle tick does not move the form.
            if (r.Width > 0 && r.Height > 0 && Bounds != r) Bounds = r;
        }

        void Lift(string why)
        {
            // Stopping the timer first keeps a later tick from calling Lift and Close a second
            // time.
            _follow.Stop();
            _log("[遮罩] 已收起（" + why + "）");
            Close();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(UiTheme.Ink);
            if (_logo == null || _logo.Width <= 0 || _logo.Height <= 0) return;
            // The logo is scaled to fit 60% of the cover, keeping its aspect ratio.
            float fit = Math.Min(ClientSize.Width * 0.6f / _logo.Width, ClientSize.Height * 0.6f / _logo.Height);
            // Example: a 1280×720 cover and a 400×200 logo give fit = min(768/400, 432/200) =
            // 1.92, so the logo is drawn at 768×384 with its corner at (256,168).
            int w = (int)(_logo.Width * fit), h = (int)(_logo.Height * fit);
            if (w <= 0 || h <= 0) return;
            // The scaled copy is cached and rebuilt only when the target size changes; the old
            // copy is disposed first.
            if (_scaled == null || _scaled.Width != w || _scaled.Height != h)
            {
                if (_scaled != null) _scaled.Dispose();
                _scaled = UiTheme.ScaleTo(_logo, w, h, false);
            }
            e.Graphics.DrawImageUnscaled(_scaled, (ClientSize.Width - w) / 2, (ClientSize.Height - h) / 2);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            Invalidate();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _follow.Dispose();
                if (_logo != null) _logo.Dispose();
                if (_scaled != null) _scaled.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
