/*
 * Self-drawn launcher page that keeps its own copy of launcher state and paints it as a single
 * frame. Incoming messages pass through ApplyMessage, which moves them onto the UI thread, where
 * Apply updates fields and invalidates the control. OnPaint then redraws everything from those
 * fields in design units scaled by ViewScale. The button list is rebuilt from the current state on
 * every hit test and paint, so hover, press and click always match what is drawn. Clicks leave
 * only as Message events carrying a type and a payload dictionary; "ready" is sent once after the
 * handle exists.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace DORDEBEX.Launcher
{
    /// <summary>
    /// 啟動器頁面：以 UiTheme 在 1000×640 設計畫布上自繪，依實際大小縮放。
    /// 與 LauncherForm 只以訊息往來：點擊時觸發 Message，表單以 ApplyMessage 回覆。
    /// </summary>
    public class LauncherView : Control
    {
        /// <summary>
        /// Handlers receive a message type and a payload that is never null. Button ids become the
        /// type directly, except for the two ids OnButton rewrites.
        /// </summary>
        public event Action<string, Dictionary<string, object>> Message;

        /// <summary>
        /// A clickable area in design units. Its Id doubles as the outgoing message type.
        /// </summary>
        sealed class Btn
        {
            public string Id;
            public RectangleF R;
            public string Label;
            public bool Primary;
        }

        readonly Image _logo;
        /// <summary>
        /// _readyPosted keeps "ready" from being queued twice if the handle is recreated.
        /// _readyRaised holds back "getState" until "ready" has gone out.
        /// </summary>
        bool _readyPosted, _readyRaised;

        // state
        string _clientVersion = "", _launcherVersion = "", _updateVersion = "";
        /// <summary>
        /// _updating adds the cancel button, _gameRunning changes the start label, and _transcode
        /// drives the switch and the value sent when it is clicked.
        /// </summary>
        bool _hasUpdate, _transcode, _gameRunning, _updating;
        string[] _notes = new string[0];
        string _siteUrl = "", _discordUrl = "", _youtubeUrl = "";
        string _notice = "";

        // 狀態列與進度
        string _status = "";
        string _statusKind = "";
        /// <summary>
        /// A value of -1 hides the percent line. A value of 0 shows "0%" over an empty bar. Values
        /// above 100 fill the bar but show the raw number.
        /// </summary>
        int _percent = -1;
        string _progressFile = "", _progressSpeed = "";

        string _toast = "", _toastKind = "";
        Timer _toastTimer;
        /// <summary>
        /// Non-empty overlay text dims the page and leaves only the minimize and close buttons.
        /// </summary>
        string _overlay = "";
        /// <summary>
        /// Holds at most five recent log lines, oldest first.
        /// </summary>
        readonly List<string> _log = new List<string>();

        /// <summary>
        /// Ids of the button under the pointer and of the button pressed with the left button; each
        /// is null when there is none.
        /// </summary>
        string _hover, _pressed;

        public LauncherView(string appDir)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            BackColor = UiTheme.Ink;
            try
            {
                string logo = Path.Combine(appDir, "ui", "assets", "logo.png");
                // The bitmap is copied and the file-backed image disposed, so logo.png is not kept
                // open. Any load failure leaves the title text in place of the logo.
                if (File.Exists(logo)) { using (Image img = Image.FromFile(logo)) _logo = new Bitmap(img); }
            }
            catch { _logo = null; }
        }

        void Raise(string type, Dictionary<string, object> msg)
        {
            // Copying the delegate first means a handler removed between the null check and the
            // call cannot cause a null call.
            Action<string, Dictionary<string, object>> h = Message;
            if (h != null) h(type, msg ?? new Dictionary<string, object>());
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // "ready" goes out once the message loop runs, so the form is already shown off-screen.
            if (_readyPosted) return;
            _readyPosted = true;
            // BeginInvoke queues the event until the message loop runs, so the constructor and
            // handle creation finish before any handler sees "ready".
            BeginInvoke((MethodInvoker)delegate { _readyRaised = true; Raise("ready", null); });
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // Only shows that happen after "ready" send "getState"; a show that comes earlier
            // sends nothing.
            if (Visible && _readyRaised) Raise("getState", null);
        }

        // ---------- C# → 頁面 ----------

        /// <summary>
        /// Called from worker threads too: the message is marshalled onto the UI thread, and
        /// dropped once the control is disposed.
        /// </summary>
        public void ApplyMessage(string type, Dictionary<string, object> payload)
        {
            if (IsDisposed || Disposing) return;
            if (InvokeRequired)
            {
                // If BeginInvoke throws, for example because no handle exists yet, the message is
                // silently dropped. The inner IsDisposed check covers disposal while the call
                // waits in the queue.
                try { BeginInvoke((MethodInvoker)delegate { if (!IsDisposed) Apply(type, payload); }); } catch { }
                return;
            }
            Apply(type, payload);
        }

        void Apply(string type, Dictionary<string, object> p)
        {
            // A null payload is treated as empty, so every field reads as "", 0 or false.
            if (p == null) p = new Dictionary<string, object>();
            switch (type)
            {
                case "state":
                    _clientVersion = S(p, "clientVersion");
                    _launcherVersion = S(p, "launcherVersion");
                    _hasUpdate = B(p, "hasUpdate");
                    _updateVersion = S(p, "updateVersion");
                    _notes = NotesOf(p);
                    _transcode = B(p, "transcode");
                    _siteUrl = S(p, "siteUrl");
                    _discordUrl = S(p, "discordUrl");
                    _youtubeUrl = S(p, "youtubeUrl");
                    // An empty noticeText leaves the current notice in place, so a state message
                    // without one does not erase text set by a "notice" message.
                    if (S(p, "noticeText").Length > 0) _notice = S(p, "noticeText");
                    _gameRunning = B(p, "gameRunning");
                    _updating = B(p, "updating");
                    break;
                case "notice": _notice = S(p, "text"); break;
                case "update-begin":
                    _updating = true;
                    // A new run resets the percent to 0, so "0%" shows before the first progress
                    // message arrives.
                    _percent = 0; _progressFile = ""; _progressSpeed = "";
                    SetStatus(B(p, "repair") ? "正在檢查客戶端檔案…" : "正在檢查更新…", "");
                    break;
                case "update-plan":
                    // A plan with zero items leaves the "checking" status unchanged. Example:
                    // count 12 and bytes 3145728 give "更新至 <version>，共 12 項（3.0 MB）".
                    if (N(p, "count") > 0)
                        SetStatus("更新至 " + S(p, "version") + "，共 " + N(p, "count") + " 項" + (N(p, "bytes") > 0 ? "（" + FormatBytes(N(p, "bytes")) + "）" : ""), "");
                    break;
                case "update-progress":
                    _percent = (int)N(p, "percent");
                    _progressFile = S(p, "file");
                    // Speed is read as a double. When it is missing or 0, the speed text is
                    // cleared; 2048.7 shows as "2.0 KB/s".
                    double speed = p.ContainsKey("speed") ? Convert.ToDouble(p["speed"]) : 0;
                    _progressSpeed = speed > 0 ? FormatBytes((long)speed) + "/s" : "";
                    SetStatus(PhaseText(S(p, "phase")), "");
                    break;
                case "update-done":
                    _percent = 100; _progressSpeed = "";
                    SetStatus((B(p, "repair") ? "修復完成" : "更新完成") + "，目前版本 " + S(p, "version") + "（寫入 " + N(p, "applied") + " 個檔案）", "ok");
                    break;
                // Percent is set back to -1, so the bar stays empty and the percent line is
                // hidden, while the status text stays.
                case "update-none": SetStatus("已是最新版本 " + S(p, "clientVersion"), "ok"); _percent = -1; break;
                case "update-error": SetStatus("更新失敗：" + S(p, "message"), "err"); _percent = -1; break;
                case "update-cancelled": SetStatus("更新已取消", "warn"); _percent = -1; break;
                // Only _updating and the speed change here. The status and percent stay, so the
                // last result remains on screen after the cancel button disappears.
                case "update-idle": _updating = false; _progressSpeed = ""; break;
                case "repair-result":
                    SetStatus(N(p, "bad") > 0 ? "發現 " + N(p, "bad") + " 項需要修復" : "客戶端檔案完整，無需修復", N(p, "bad") > 0 ? "warn" : "ok");
                    break;
                case "selfupdate-pending": SetStatus("啟動器有新版本 " + S(p, "version") + "，請至官網下載", "warn"); break;
                case "toast": ShowToast(S(p, "text"), S(p, "kind")); break;
                case "game-launching":
                    _overlay = "遊戲啟動中…";
                    // Only the file name of the exe path is shown.
                    SetStatus("正在啟動 " + Path.GetFileName(S(p, "exe")), "");
                    break;
                case "overlay-dismiss": _overlay = ""; break;
                case "game-error":
                case "game-missing":
                    _overlay = "";
                    SetStatus(S(p, "message"), "err");
                    break;
                case "game-exited":
                    _overlay = "";
                    SetStatus("遊戲已結束（代碼 " + N(p, "code") + "，遊玩 " + N(p, "seconds") + " 秒）" +
                        (N(p, "remaining") > 0 ? "，仍有 " + N(p, "remaining") + " 個客戶端在執行" : ""), "");
                    break;
                case "log":
                    _log.Add(S(p, "line"));
                    while (_log.Count > 5) _log.RemoveAt(0);
                    break;
                // Unknown types return before Invalidate, so they cause no repaint.
                default: return;
            }
            Invalidate();
        }

        void SetStatus(string text, string kind)
        {
            _status = text ?? "";
            _statusKind = kind ?? "";
        }

        void ShowToast(string text, string kind)
        {
            _toast = text ?? "";
            _toastKind = kind ?? "";
            if (_toastTimer == null)
            {
                _toastTimer = new Timer();
                _toastTimer.Interval = 3500;
                // The timer is created once on first use and reused. Each tick clears the toast
                // and stops the timer, so it fires only once per toast.
                _toastTimer.Tick += delegate { _toastTimer.Stop(); _toast = ""; Invalidate(); };
            }
            // Stop followed by Start restarts the 3.5 s countdown, so a new toast gets its full
            // time even while an older one is showing.
            _toastTimer.Stop();
            _toastTimer.Start();
        }

        static string PhaseText(string phase)
        {
            switch (phase)
            {
                case "check": return "正在比對檔案…";
                case "verify": return "正在校驗檔案…";
                case "download": return "正在下載…";
                case "apply": return "正在套用更新…";
                default: return "處理中…";
            }
        }

        static string[] NotesOf(Dictionary<string, object> p)
        {
            List<string> list = new List<string>();
            // The list form is preferred. A string is also IEnumerable (of chars), so it is ruled
            // out explicitly.
            System.Collections.IEnumerable arr = p.ContainsKey("updateNotesList") ? p["updateNotesList"] as System.Collections.IEnumerable : null;
            if (arr != null && !(arr is string))
            {
                foreach (object o in arr) if (o != null && Convert.ToString(o).Trim().Length > 0) list.Add(Convert.ToString(o).Trim());
            }
            // updateNotes is split into lines only when the list produced nothing. Each line is
            // trimmed and blank lines are dropped.
            if (list.Count == 0 && S(p, "updateNotes").Trim().Length > 0)
            {
                foreach (string line in S(p, "updateNotes").Replace("\r\n", "\n").Split('\n'))
                    if (line.Trim().Length > 0) list.Add(line.Trim());
            }
            return list.ToArray();
        }

        static string S(Dictionary<string, object> p, string k)
        {
            // Never returns null; a missing or null value gives "".
            return p.ContainsKey(k) && p[k] != null ? Convert.ToString(p[k]) : "";
        }

        static long N(Dictionary<string, object> p, string k)
        {
            // A missing, null or unconvertible value gives 0. For example, "12" gives 12 and "abc"
            // gives 0, and a double such as 3.7 is rounded by Convert to 4.
            try { return p.ContainsKey(k) && p[k] != null ? Convert.ToInt64(p[k]) : 0; } catch { return 0; }
        }

        static bool B(Dictionary<string, object> p, string k)
        {
            // Accepts a bool or a "true"/"false" string. Any other string throws inside the try
            // and is read as false.
            try { return p.ContainsKey(k) && p[k] != null && Convert.ToBoolean(p[k]); } catch { return false; }
        }

        static string FormatBytes(long bytes)
        {
            // Units are binary. Examples: 1023 gives "1023 B", 1536 gives "1.5 KB", and 1572864
            // gives "1.5 MB".
            if (bytes >= 1024L * 1024) return (bytes / 1048576.0).ToString("0.0") + " MB";
            if (bytes >= 1024) return (bytes / 1024.0).ToString("0.0") + " KB";
            return bytes + " B";
        }

        // ---------- 版面（設計座標 1000×640） ----------

        float ViewScale { get { return Math.Max(0.01f, Math.Min(Width / UiTheme.DW, Height / UiTheme.DH)); } }

        /// <summary>
        /// The rectangles are in design units and rebuilt on every call, so hit testing and drawing
        /// always agree with the current state.
        /// </summary>
        List<Btn> Buttons()
        {
            List<Btn> list = new List<Btn>();
            list.Add(new Btn { Id = "minimize", R = new RectangleF(904, 8, 40, 30), Label = "—" });
            list.Add(new Btn { Id = "close", R = new RectangleF(950, 8, 40, 30), Label = "✕" });
            // While the overlay is shown, only minimize and close exist, so clicks anywhere else
            // hit nothing.
            if (_overlay.Length > 0) return list;
            list.Add(new Btn { Id = "refreshNotice", R = new RectangleF(870, 60, 90, 32), Label = "重新整理" });
            list.Add(new Btn { Id = "setTranscode", R = new RectangleF(640, 120, 320, 40), Label = "文字轉碼" });
            float x = 640;
            string[,] links = { { "site", "官方網站", _siteUrl }, { "discord", "Discord", _discordUrl }, { "youtube", "YouTube", _youtubeUrl } };
            for (int i = 0; i < 3; i++)
            {
                // Links with an empty URL are skipped, and the rest are packed from the left in
                // steps of 110. With only the first and third link set, they sit at x 640 and 750.
                if (links[i, 2].Length == 0) continue;
                // The URL is carried inside the id, and OnButton strips the prefix again.
                list.Add(new Btn { Id = "openUrl:" + links[i, 2], R = new RectangleF(x, 178, 100, 36), Label = links[i, 1] });
                x += 110;
            }
            // The cancel button exists only while _updating is true.
            if (_updating) list.Add(new Btn { Id = "cancelUpdate", R = new RectangleF(640, 300, 320, 44), Label = "取消更新" });
            list.Add(new Btn { Id = "checkUpdate", R = new RectangleF(640, 360, 155, 44), Label = "檢查更新" });
            list.Add(new Btn { Id = "repair", R = new RectangleF(805, 360, 155, 44), Label = "修復客戶端" });
            list.Add(new Btn { Id = "startGame", R = new RectangleF(640, 420, 320, 84), Label = _gameRunning ? "再開一個客戶端" : "開始遊戲", Primary = true });
            return list;
        }

        PointF ToDesign(Point p)
        {
            float s = ViewScale;
            // This is the inverse of the scale applied in OnPaint. At scale 0.5, pixel (480,240)
            // maps to design point (960,480).
            return new PointF(p.X / s, p.Y / s);
        }

        Btn HitTest(Point p)
        {
            PointF d = ToDesign(p);
            // The first button whose rectangle contains the point wins.
            foreach (Btn b in Buttons()) if (b.R.Contains(d)) return b;
            return null;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Btn b = HitTest(e.Location);
            string id = b == null ? null : b.Id;
            Cursor = b == null ? Cursors.Default : Cursors.Hand;
            // The control repaints only when the hovered id changes, not on every mouse move.
            if (id != _hover) { _hover = id; Invalidate(); }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (_hover != null) { _hover = null; Invalidate(); }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            Btn b = HitTest(e.Location);
            // A press on empty space records null, so a release over a button after such a press
            // does nothing.
            _pressed = b == null ? null : b.Id;
            // A press in the title bar outside its buttons moves the window.
            if (b == null && ToDesign(e.Location).Y < 46) Raise("drag", null);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            Btn b = HitTest(e.Location);
            string pressed = _pressed;
            _pressed = null;
            // A click counts only for a left release over the same button that was pressed. Moving
            // off the button before release cancels the click, and _pressed is cleared either way.
            if (b == null || b.Id != pressed || e.Button != MouseButtons.Left) return;
            OnButton(b.Id);
        }

        void OnButton(string id)
        {
            // "openUrl:" is eight characters long, so Substring(8) is exactly the URL.
            if (id.StartsWith("openUrl:")) { Raise("openUrl", new Dictionary<string, object> { { "url", id.Substring(8) } }); return; }
            // Sends the opposite of the current value. The switch on screen changes only when a
            // later "state" message carries the new transcode value.
            if (id == "setTranscode") { Raise("setTranscode", new Dictionary<string, object> { { "value", !_transcode } }); return; }
            Raise(id, null);
        }

        // ---------- 繪製 ----------

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(UiTheme.Ink);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Everything after this line is in design units. One factor serves both axes, so the
            // aspect ratio is kept and any extra space is left blank on one side.
            g.ScaleTransform(ViewScale, ViewScale);
            UiTheme.Radial(g, 220, 120, 520, 380, UiTheme.A(0.22, UiTheme.Gold2), UiTheme.A(0, UiTheme.Gold2), 1f);
            UiTheme.Radial(g, 860, 560, 420, 300, UiTheme.A(0.12, UiTheme.Jade), UiTheme.A(0, UiTheme.Jade), 1f);
            Color bg = UiTheme.Ink;

            // 標題列
            using (Pen line = new Pen(UiTheme.A(0.25, UiTheme.Gold), 1f)) g.DrawLine(line, 0, 46, UiTheme.DW, 46);
            if (_logo != null)
            {
                // The logo is 30 units high, with its width taken from the aspect ratio and capped
                // at 300 when drawn.
                float h = 30f, w = _logo.Height > 0 ? h * _logo.Width / _logo.Height : h;
                UiTheme.DrawAlpha(g, _logo, new RectangleF(20, 8, Math.Min(w, 300), h), 1.0);
            }
            else
            {
                // With no logo, the parent's window text is drawn as the title.
                string title = Parent != null ? Parent.Text : "";
                UiTheme.TextInk(g, title, UiTheme.F(18, FontStyle.Bold), UiTheme.Gold, new RectangleF(20, 8, 500, 30), StringAlignment.Near, 2f, bg);
            }

            // 公告
            UiTheme.FillRect(g, new RectangleF(40, 60, 820, 32), 6, BrushOf(UiTheme.A(0.06, UiTheme.Fg)));
            UiTheme.TextInk(g, "公告", UiTheme.F(14, FontStyle.Bold), UiTheme.Gold, new RectangleF(52, 60, 40, 32), StringAlignment.Near, 1f, bg);
            UiTheme.TextInk(g, UiTheme.Fit(g, _notice.Length > 0 ? _notice : "（暫無公告）", UiTheme.F(14, FontStyle.Regular), 740, 0f),
                UiTheme.F(14, FontStyle.Regular), UiTheme.Fg, new RectangleF(100, 60, 750, 32), StringAlignment.Near, 0f, bg);

            // 版本與更新內容
            RectangleF info = new RectangleF(40, 110, 560, 300);
            UiTheme.FillRect(g, info, 10, BrushOf(UiTheme.A(0.05, UiTheme.Fg)));
            UiTheme.StrokeRect(g, info, 10, UiTheme.A(0.22, UiTheme.Gold), 1f);
            UiTheme.TextInk(g, "客戶端版本　" + (_clientVersion.Length > 0 ? _clientVersion : "—"), UiTheme.F(18, FontStyle.Bold), UiTheme.Pale, new RectangleF(64, 126, 500, 30), StringAlignment.Near, 1f, bg);
            UiTheme.TextInk(g, "啟動器版本　" + _launcherVersion, UiTheme.F(13, FontStyle.Regular), UiTheme.A(0.7, UiTheme.Fg), new RectangleF(64, 158, 500, 24), StringAlignment.Near, 0f, bg);
            if (_hasUpdate)
            {
                UiTheme.TextInk(g, "新版本 " + _updateVersion, UiTheme.F(16, FontStyle.Bold), UiTheme.Jade, new RectangleF(64, 196, 500, 28), StringAlignment.Near, 1f, bg);
                // At most six notes are drawn, 28 units apart from y 228, so the sixth line ends
                // at 394, inside the box that ends at 410.
                for (int i = 0; i < _notes.Length && i < 6; i++)
                    UiTheme.TextInk(g, UiTheme.Fit(g, "・" + _notes[i], UiTheme.F(13, FontStyle.Regular), 510, 0f), UiTheme.F(13, FontStyle.Regular), UiTheme.Fg,
                        new RectangleF(64, 228 + i * 28, 510, 26), StringAlignment.Near, 0f, bg);
            }

            // 記錄
            RectangleF logBox = new RectangleF(40, 424, 560, 92);
            UiTheme.FillRect(g, logBox, 8, BrushOf(UiTheme.A(0.35, 0, 0, 0)));
            // Lines are 17 units apart from y 428. The five kept lines end at 513, just inside the
            // box bottom at 516.
            for (int i = 0; i < _log.Count; i++)
                UiTheme.Text(g, UiTheme.Fit(g, _log[i], UiTheme.F(12, FontStyle.Regular), 536, 0f), UiTheme.F(12, FontStyle.Regular), UiTheme.A(0.65, UiTheme.Fg),
                    new RectangleF(52, 428 + i * 17, 536, 17), StringAlignment.Near, 0f, bg);

            foreach (Btn b in Buttons()) DrawButton(g, b, bg);

            // 狀態列與進度條
            Color sc = KindColor(_statusKind);
            UiTheme.TextInk(g, UiTheme.Fit(g, _status, UiTheme.F(14, FontStyle.Regular), 920, 0f), UiTheme.F(14, FontStyle.Regular), sc, new RectangleF(40, 530, 920, 28), StringAlignment.Near, 0f, bg);
            RectangleF bar = new RectangleF(40, 566, 920, 12);
            UiTheme.FillRect(g, bar, 6, BrushOf(UiTheme.A(0.12, UiTheme.Fg)));
            // The fill is drawn only when the percent is above 0, and its width is clamped at
            // 100%. For example, 45 fills 414 of the 920 units.
            if (_percent > 0)
                UiTheme.FillRect(g, new RectangleF(bar.X, bar.Y, bar.Width * Math.Min(100, _percent) / 100f, bar.Height), 6, BrushOf(UiTheme.Gold2));
            // The text line appears from 0 upward, so a freshly started run already shows "0%".
            if (_percent >= 0)
            {
                UiTheme.TextInk(g, _percent + "%", UiTheme.F(13, FontStyle.Bold), UiTheme.Gold3, new RectangleF(40, 584, 80, 26), StringAlignment.Near, 0f, bg);
                UiTheme.TextInk(g, UiTheme.Fit(g, _progressFile, UiTheme.F(13, FontStyle.Regular), 640, 0f), UiTheme.F(13, FontStyle.Regular), UiTheme.A(0.7, UiTheme.Fg), new RectangleF(110, 584, 650, 26), StringAlignment.Near, 0f, bg);
                UiTheme.TextInk(g, _progressSpeed, UiTheme.F(13, FontStyle.Regular), UiTheme.A(0.7, UiTheme.Fg), new RectangleF(760, 584, 200, 26), StringAlignment.Far, 0f, bg);
            }

            // 提示
            if (_toast.Length > 0)
            {
                Color tc = KindColor(_toastKind);
                RectangleF tr = new RectangleF(250, 100, 500, 44);
                UiTheme.FillRect(g, tr, 10, BrushOf(Color.FromArgb(240, 28, 22, 16)));
                UiTheme.StrokeRect(g, tr, 10, tc, 1.5f);
                UiTheme.TextInk(g, UiTheme.Fit(g, _toast, UiTheme.F(14, FontStyle.Regular), 470, 0f), UiTheme.F(14, FontStyle.Regular), tc, tr, StringAlignment.Center, 0f, Color.FromArgb(28, 22, 16));
            }

            // 啟動遮罩
            if (_overlay.Length > 0)
            {
                // The overlay starts below the title line at 47, so the title bar and its minimize
                // and close buttons stay visible and clickable.
                g.FillRectangle(BrushOf(UiTheme.A(0.82, UiTheme.Ink)), 0, 47, UiTheme.DW, UiTheme.DH - 47);
                UiTheme.TextInk(g, _overlay, UiTheme.F(30, FontStyle.Bold), UiTheme.Gold, new RectangleF(0, 280, UiTheme.DW, 60), StringAlignment.Center, 4f, UiTheme.Ink);
            }
        }

        static Color KindColor(string kind)
        {
            // An empty or unknown kind falls back to the normal foreground colour.
            return kind == "err" ? UiTheme.Red : kind == "warn" ? UiTheme.Gold : kind == "ok" ? UiTheme.Jade : UiTheme.Fg;
        }

        void DrawButton(Graphics g, Btn b, Color bg)
        {
            bool hot = b.Id == _hover;
            // The transcode button is drawn as a label plus a switch, not as a filled box.
            if (b.Id == "setTranscode")
            {
                UiTheme.TextInk(g, "文字轉碼（簡體系統）", UiTheme.F(14, FontStyle.Regular), hot ? UiTheme.Gold3 : UiTheme.Fg, new RectangleF(b.R.X, b.R.Y, 240, b.R.Height), StringAlignment.Near, 0f, bg);
                RectangleF pill = new RectangleF(b.R.Right - 64, b.R.Y + 8, 56, 24);
                UiTheme.FillRect(g, pill, 12, BrushOf(_transcode ? UiTheme.Jade : UiTheme.A(0.2, UiTheme.Fg)));
                // For the 640–960 button, the knob sits at x 930 when on and at 898 when off.
                float knob = _transcode ? pill.Right - 22 : pill.X + 2;
                g.FillEllipse(BrushOf(UiTheme.Fg), knob, pill.Y + 2, 20, 20);
                return;
            }
            Color fill = b.Primary ? (hot ? UiTheme.Gold : UiTheme.Gold2) : UiTheme.A(hot ? 0.16 : 0.07, UiTheme.Fg);
            UiTheme.FillRect(g, b.R, 8, BrushOf(fill));
            if (!b.Primary) UiTheme.StrokeRect(g, b.R, 8, UiTheme.A(hot ? 0.8 : 0.3, UiTheme.Gold), 1f);
            Color text = b.Primary ? UiTheme.Ink : (hot ? UiTheme.Gold3 : UiTheme.Fg);
            // Font size is 26 for the primary button, 15 for buttons at least 40 units high, and
            // 13 for the rest, such as the 32-high refresh button.
            float px = b.Primary ? 26 : b.R.Height >= 40 ? 15 : 13;
            UiTheme.TextInk(g, b.Label, UiTheme.F(px, b.Primary ? FontStyle.Bold : FontStyle.Regular), text, b.R, StringAlignment.Center, b.Primary ? 4f : 1f, b.Primary ? fill : bg);
        }

        /// <summary>
        /// Brushes are cached by ARGB for the control's lifetime and disposed only in Dispose, so
        /// paint code must never dispose a brush it got from BrushOf.
        /// </summary>
        readonly Dictionary<int, SolidBrush> _brushes = new Dictionary<int, SolidBrush>();
        Brush BrushOf(Color c)
        {
            SolidBrush b;
            if (!_brushes.TryGetValue(c.ToArgb(), out b)) { b = new SolidBrush(c); _brushes[c.ToArgb()] = b; }
            return b;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_toastTimer != null) _toastTimer.Dispose();
                if (_logo != null) _logo.Dispose();
                foreach (SolidBrush b in _brushes.Values) b.Dispose();
                _brushes.Clear();
            }
            base.Dispose(disposing);
        }
    }
}
