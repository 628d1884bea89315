/*
 * Runs a borderless WinForms launcher window that exchanges typed messages with an embedded
 * LauncherView page: page requests arrive in OnUiMessage, and every reply or state snapshot goes
 * back through Send. At startup, plain JSON settings load first, then an encrypted launch.dat and
 * a separate transcode file override parts of them, and the game executable must exist or the form
 * aborts. Update and repair jobs run on background threads that drive UpdateEngine, trying a patch
 * chain before falling back to a manifest. The shared _updating and CancelFlag fields keep only
 * one job alive and let the page or a closing window stop it. LaunchGame restores Big5 resources,
 * rewrites two text entries, starts the client (elevating when required), and counts running
 * clients in _games and _elevatedGames so the last exit can bring the launcher back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Timer = System.Windows.Forms.Timer;

namespace DORDEBEX.Launcher
{
    /// <summary>
    /// Acts as both window and controller: UI requests come in through the view's Message event and
    /// replies go out through Send, while background threads share the update flag, the cancel flag
    /// and the _games list with the UI thread.
    /// </summary>
    public class LauncherForm : Form
    {
        /// <summary>
        /// Reported to the page as launcherVersion in each state snapshot; it is separate from the
        /// client version the update engine reads.
        /// </summary>
        const string LauncherVersion = "1.5.0";

        /// <summary>
        /// ReleaseCapture and SendMessage let DragWindow hand a mouse drag on the borderless page
        /// to the system move loop; SendMessage also pushes icons into client windows.
        /// </summary>
        [DllImport("user32.dll")]
        static extern bool ReleaseCapture();
        [DllImport("user32.dll")]
        static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        static extern int SetProcessDpiAwarenessContext(IntPtr value);
        [DllImport("user32.dll")]
        static extern uint GetDpiForSystem();
        /// <summary>
        /// Used by ApplyDpiLayout to read this window's DPI; a failed call leaves the value at zero
        /// so the caller falls back to other sources.
        /// </summary>
        [DllImport("user32.dll")]
        static extern uint GetDpiForWindow(IntPtr hwnd);

        /// <summary>
        /// Brings the launcher forward in ReportGameExit once the last client has closed.
        /// </summary>
        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern bool SetWindowText(IntPtr hWnd, string text);
        [DllImport("kernel32.dll")]
        static extern int GetACP();
        /// <summary>
        /// The first two constants filter client windows in WindowsOfProcess, the next two fake a
        /// caption click for dragging, and WM_SETICON sets client window icons.
        /// </summary>
        const int GWL_EXSTYLE = -20;
        const int WS_EX_TOOLWINDOW = 0x00000080;
        const int WM_NCLBUTTONDOWN = 0xA1;
        const int HTCAPTION = 2;
        const int WM_SETICON = 0x0080;

        /// <summary>
        /// DWM attribute ids used by ApplyDwmChrome, plus the message WndProc watches to redo the
        /// layout when the window lands on a monitor with another DPI.
        /// </summary>
        const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
        const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
        const int WM_DPICHANGED = 0x02E0;

        /// <summary>
        /// Passphrase and salt are the inputs to SealKey; launch.dat only decrypts with the exact
        /// pair it was sealed with, and a mismatch makes LoadSealedConfig log a warning and keep
        /// the plain settings.
        /// </summary>
        const string SealPass = "<seal-passphrase>";
        const string SealSalt = "launch.dat.v1";

        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        /// <summary>
        /// Launcher folder with any trailing backslash removed, so paths combined from it have a
        /// single separator.
        /// </summary>
        readonly string _appDir;
        readonly string _settingsPath;
        readonly string _transcodePath;
        /// <summary>
        /// One serializer is shared by settings, transcode, sealed config and notice parsing.
        /// </summary>
        readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        LauncherView _view;
        UpdateEngine _engine;
        LauncherSettings _settings;
        /// <summary>
        /// Count of clients started through the elevation prompt; they have no Process object here,
        /// so only this number and the exit watcher track them.
        /// </summary>
        int _elevatedGames = 0;
        /// <summary>
        /// Clients started without elevation; read and changed under lock (_games) because Exited
        /// handlers and watcher threads touch it off the UI thread.
        /// </summary>
        readonly List<GameInst> _games = new List<GameInst>();

        /// <summary>
        /// Pairs a started client with its start time so the exit report can give the seconds
        /// played.
        /// </summary>
        sealed class GameInst
        {
            public Process Proc;
            public DateTime Start;
        }
        /// <summary>
        /// True while an update or repair worker runs; volatile because the worker clears it in its
        /// finally block while the UI thread reads it.
        /// </summary>
        volatile bool _updating;
        /// <summary>
        /// Replaced for each update or repair job; cancelUpdate and a confirmed close set it, and
        /// the engine ends the job with OperationCanceledException.
        /// </summary>
        CancelFlag _cancel;
        bool _launchAfterUpdate;
        /// <summary>
        /// Set by a --play argument and cleared on the first ready message, so the game starts
        /// automatically at most once.
        /// </summary>
        bool _autoPlay;
        /// <summary>
        /// Set once closing has been accepted so a second Close does not ask again.
        /// </summary>
        bool _closingConfirmed;
        /// <summary>
        /// Last manifest fetched in manifest mode; its version and notes feed the state snapshot,
        /// and it stays null when only the patch chain was used.
        /// </summary>
        UpdManifest _manifest;
        bool _hasUpdate;
        /// <summary>
        /// True when the UI culture or its ANSI code page is Simplified Chinese; it gates
        /// transcoding and the notice conversion.
        /// </summary>
        bool _systemSimplified;
        bool _aborted;

        readonly string _logPath;
        readonly object _logLock = new object();
        /// <summary>
        /// Last notice that parsed to non-empty text; a failed fetch keeps it and sends it again.
        /// </summary>
        string _noticeText = "";
        DateTime _noticeFetchedAt = DateTime.MinValue;
        Timer _noticeTimer;
        /// <summary>
        /// False until the page reports ready; while false the window stays parked off screen and
        /// DPI changes do not re-centre it.
        /// </summary>
        bool _everPlaced;
        Timer _placeTimer;
        /// <summary>
        /// Set on minimize and cleared on the next non-minimized resize or visibility change, which
        /// is how a restore from the taskbar is detected.
        /// </summary>
        bool _wasMinimized;
        Timer _minTimer;

        /// <summary>
        /// Order matters here: plain settings load first, launch.dat then overrides them, the
        /// transcode file overrides the transcode choice, and only then is the executable checked.
        /// If the check fails the constructor returns before the engine, window and notice timer
        /// exist, so the caller must test Aborted and not show the form.
        /// </summary>
        public LauncherForm()
        {
            _appDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
            _settingsPath = Path.Combine(_appDir, "launcher-settings.json");
            _transcodePath = Path.Combine(_appDir, "launcher-transcode.json");
            // The log name uses the date at construction, so AppendLog keeps writing to the start
            // day's file after midnight, while FileWriteLog works out the date on every call.
            _logPath = Path.Combine(_appDir, "logs", "launcher-" + DateTime.Now.ToString("yyyyMMdd") + ".log");
            LoadSettings();
            LoadSealedConfig();
            LoadTranscodeOverride();
            if (!CheckInGameRoot())
            {
                _aborted = true;
                return;
            }
            // On a Simplified Chinese system the locale is set to zh-Hant in memory on every
            // start, whatever launcher-settings.json holds.
            _systemSimplified = DetectSimplifiedSystem();
            if (_systemSimplified)
            {
                _settings.locale = "zh-Hant";
            }
            // A null transcode means no stored choice, so it defaults to on for Simplified systems
            // and off elsewhere; an explicit value from launcher-transcode.json is kept.
            if (!_settings.transcode.HasValue)
            {
                _settings.transcode = _systemSimplified;
            }
            // Only the exact --play switch, case ignored and in any position, is recognised; the
            // first entry is the launcher path and never matches.
            foreach (string arg in Environment.GetCommandLineArgs())
            {
                if (arg.Equals("--play", StringComparison.OrdinalIgnoreCase)) _autoPlay = true;
            }
            // The engine receives gamePath and updateUrl as they stand now; later changes to
            // _settings do not reach it.
            _engine = new UpdateEngine(_settings.gamePath, _settings.updateUrl);
            _engine.LogSink = delegate(string s) { AppendLog(s); };
            InitWindow();
            StartNoticeTimer();
        }

        public bool Aborted { get { return _aborted; } }

        /// <summary>
        /// A rooted exeName is used as given; a relative one is joined to gamePath with forward
        /// slashes turned into backslashes, so exeName Kernel/Pal.exe with gamePath C:\G checks
        /// C:\G\Kernel\Pal.exe. An empty name or a missing file shows a warning and returns false.
        /// </summary>
        bool CheckInGameRoot()
        {
            string exeRel = ResolveExeName();
            if (string.IsNullOrEmpty(exeRel))
            {
                MessageBox.Show("設定檔缺少遊戲主程式檔名（exeName）。\r\n\r\n請確認 launcher-settings.json 與啟動器放在同一個資料夾，且 exeName 正確。",
                    "逍遙俠客傳 啟動器", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            string exePath = Path.IsPathRooted(exeRel) ? exeRel : Path.Combine(_settings.gamePath, exeRel.Replace('/', '\\'));
            if (!File.Exists(exePath))
            {
                MessageBox.Show(
                    "請將啟動器放到遊戲根目錄後再執行。\r\n\r\n找不到遊戲主程式：\r\n" + exePath + "\r\n\r\n（目前啟動器目錄：" + _appDir + "）",
                    "逍遙俠客傳 啟動器", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds the borderless window parked at (-4000, -4000) and hidden from the taskbar;
        /// PlaceOnScreen moves it into view only when the page sends ready.
        /// </summary>
        void InitWindow()
        {
            Text = GameTitle();
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.FromArgb(12, 9, 6);
            DoubleBuffered = true;
            KeyPreview = true;
            ShowInTaskbar = false;
            MaximizeBox = false;
            MinimizeBox = true;
            // Provisional size only; the Load handler replaces it with the DPI-scaled design size.
            ClientSize = new Size(1000, 640);
            Location = new Point(-4000, -4000);
            // DPI layout and DWM attributes need a window handle, so they run on Load rather than
            // here.
            Load += delegate { ApplyDpiLayout(); ApplyDwmChrome(); };
            FormClosing += new FormClosingEventHandler(OnFormClosing);
            // Both events go to one handler because a restore from the taskbar can surface as
            // either.
            Resize += delegate { OnWindowStateChanged(); };
            VisibleChanged += delegate { OnWindowStateChanged(); };

            _view = new LauncherView(_appDir);
            _view.Dock = DockStyle.Fill;
            _view.Message += OnUiMessage;
            Controls.Add(_view);
        }

        /// <summary>
        /// Adds an extra class style bit when the native window is created; CreateParams is read
        /// only at handle creation, so changing it later has no effect until the handle is rebuilt.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get { CreateParams cp = base.CreateParams; cp.ClassStyle |= 0x00020000; return cp; }
        }

        /// <summary>
        /// Centres the window on the primary screen's working area and clamps the corner to the
        /// area's top-left, so an oversized window keeps its top edge reachable. For a 1920×1040
        /// area at (0,0) and a 1000×640 window the result is (460, 200).
        /// </summary>
        void PlaceOnScreen()
        {
            // Marks the window as placed, which lets later DPI changes re-centre it.
            _everPlaced = true;
            ShowInTaskbar = true;
            int w = Width, h = Height;
            Rectangle screen = Screen.PrimaryScreen.WorkingArea;
            int x = screen.X + (screen.Width - w) / 2;
            int y = screen.Y + (screen.Height - h) / 2;
            if (x < screen.X) x = screen.X;
            if (y < screen.Y) y = screen.Y;
            Location = new Point(x, y);
            try { Activate(); } catch { }
        }

        /// <summary>
        /// Takes the DPI from the window, then from a Graphics object, then 96, and scales the
        /// UiTheme design size by dpi/96; at 144 DPI a design width of 1000 becomes 1500.
        /// ClientSize is set only when it differs, which avoids extra resize events.
        /// </summary>
        void ApplyDpiLayout()
        {
            uint dpi = 0;
            try { dpi = GetDpiForWindow(Handle); } catch { }
            if (dpi == 0) { try { using (Graphics g = CreateGraphics()) { dpi = (uint)Math.Round(g.DpiX); } } catch { } }
            if (dpi == 0) dpi = 96;
            float scale = dpi / 96f;
            int w = (int)Math.Round(UiTheme.DW * scale), h = (int)Math.Round(UiTheme.DH * scale);
            if (ClientSize.Width != w || ClientSize.Height != h) ClientSize = new Size(w, h);
            // The docked view is given the new client rectangle directly so it matches at once.
            if (_view != null) _view.Bounds = ClientRectangle;
            if (_everPlaced) PlaceOnScreen();
        }

        /// <summary>
        /// The base handler runs first so Windows applies its own DPI change; the relayout is
        /// posted with BeginInvoke so it runs after the message has been fully processed.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            if (m.Msg == WM_DPICHANGED)
            {
                try { BeginInvoke((MethodInvoker)delegate { ApplyDpiLayout(); }); } catch { }
            }
        }

        /// <summary>
        /// Asks DWM for a dark frame and the round corner value; failures, such as an attribute the
        /// system does not know, are swallowed and the window keeps the default frame.
        /// </summary>
        void ApplyDwmChrome()
        {
            try
            {
                int dark = 1;
                DwmSetWindowAttribute(Handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, 4);
                int round = 2;
                DwmSetWindowAttribute(Handle, DWMWA_WINDOW_CORNER_PREFERENCE, ref round, 4);
            }
            catch { }
        }


        /// <summary>
        /// A restore that follows a minimize tells the page to drop its launch overlay and sends
        /// fresh state; any other resize or visibility change does nothing.
        /// </summary>
        void OnWindowStateChanged()
        {
            try
            {
                if (WindowState == FormWindowState.Minimized)
                {
                    _wasMinimized = true;
                    return;
                }
                if (_wasMinimized)
                {
                    _wasMinimized = false;
                    DismissOverlay("視窗已還原");
                    try { AppendLog("[視窗] 已從工作列還原，通知頁面收起遮罩"); } catch { }
                    SendState();
                }
            }
            catch { }
        }

        void DismissOverlay(string why)
        {
            try { Send("overlay-dismiss", Payload("why", why)); } catch { }
        }

        /// <summary>
        /// Replaces any pending timer so repeated launches do not stack; 1.2 s after a launch it
        /// removes the page overlay and minimizes. A WinForms Timer ticks on the UI thread, so the
        /// window can be changed directly.
        /// </summary>
        void StartMinimizeTimer()
        {
            try { if (_minTimer != null) { _minTimer.Stop(); _minTimer.Dispose(); _minTimer = null; } } catch { }
            _minTimer = new Timer();
            _minTimer.Interval = 1200;
            _minTimer.Tick += delegate
            {
                // One-shot: the timer stops and disposes itself on its first tick.
                try { _minTimer.Stop(); _minTimer.Dispose(); } catch { }
                _minTimer = null;
                DismissOverlay("啟動後收起遮罩");
                try { AppendLog("[視窗] 已收起啟動遮罩，縮到工作列"); } catch { }
                try { WindowState = FormWindowState.Minimized; } catch { }
            };
            _minTimer.Start();
        }

        /// <summary>
        /// Stops and disposes the placement timer if one exists; the ready message calls it before
        /// placing the window.
        /// </summary>
        void StopPlaceTimer()
        {
            try { if (_placeTimer != null) { _placeTimer.Stop(); _placeTimer.Dispose(); _placeTimer = null; } } catch { }
        }

        void ShowFatal(string message)
        {
            PlaceOnScreen();
            MessageBox.Show(this, message, "逍遙俠客傳 啟動器", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
        }

        // ---------- 頁面 → C# ----------

        void OnUiMessage(string type, Dictionary<string, object> msg)
        {
            // Handles page requests on the UI thread; a null payload becomes an empty dictionary
            // so the value lookups below never see null.
            if (msg == null) msg = new Dictionary<string, object>();
            switch (type)
            {
                // ready is the page's first message. The window is placed and filled with state,
                // the notice is fetched, and then either --play starts the game or an automatic
                // update check runs, never both, since StartGame may itself update first.
                case "ready":
                    StopPlaceTimer();
                    PlaceOnScreen();
                    SendState();
                    RefreshNotice(false);
                    if (_autoPlay)
                    {
                        _autoPlay = false;
                        // Posted so StartGame runs after this message handler has returned.
                        BeginInvoke((MethodInvoker)delegate { StartGame(); });
                    }
                    else if (_settings.autoUpdate && !string.IsNullOrEmpty(_settings.updateUrl))
                    {
                        CheckUpdates(false, false);
                    }
                    break;
                case "drag":      DragWindow(); break;
                case "minimize":  WindowState = FormWindowState.Minimized; break;
                case "close":     Close(); break;
                case "checkUpdate": CheckUpdates(true, false); break;
                case "refreshNotice": RefreshNotice(true); break;
                case "startGame": StartGame(); break;
                // A missing value counts as false; a string value goes through Convert.ToBoolean,
                // so true and false in any letter case are accepted.
                case "setTranscode": SetTranscode(Convert.ToBoolean(msg.ContainsKey("value") ? msg["value"] : false)); break;
                case "repair": RepairClient(); break;
                // Only sets the flag; the running worker notices it and ends through
                // OperationCanceledException.
                case "cancelUpdate": if (_cancel != null) _cancel.Cancel(); break;
                case "openUrl":   OpenUrl(Convert.ToString(msg.ContainsKey("url") ? msg["url"] : "")); break;
                case "getState":  SendState(); break;
            }
        }

        /// <summary>
        /// Releasing capture and sending a caption button-down makes Windows start its normal move
        /// loop, as if the user had grabbed a title bar.
        /// </summary>
        void DragWindow()
        {
            ReleaseCapture();
            SendMessage(Handle, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero);
        }

        // ---------- C# → 頁面 ----------

        void Send(string type, Dictionary<string, object> payload)
        {
            // Drops messages until the view exists, which covers log lines written during the
            // constructor. Worker threads call Send directly, as does the UI thread.
            if (_view == null) return;
            _view.ApplyMessage(type, payload);
        }

        /// <summary>
        /// Sends the whole state each time, not just changes, so the page can redraw from any
        /// single message. Null notes become empty values, a null transcode choice is reported as
        /// false, and the GameRunning call also prunes exited clients.
        /// </summary>
        void SendState()
        {
            Send("state", new Dictionary<string, object> {
                { "clientVersion", _engine.ClientVersion },
                { "launcherVersion", LauncherVersion },
                { "hasUpdate", _hasUpdate },
                { "updateVersion", _manifest != null ? (_manifest.version ?? "") : "" },
                { "updateNotes", _manifest != null ? (_manifest.notes ?? "") : "" },
                { "updateNotesList", _manifest != null && _manifest.notesList != null ? _manifest.notesList.ToArray() : new string[0] },
                { "gamePath", _settings.gamePath },
                { "exeName", ResolveExeName() },
                { "args", _settings.args },
                { "locale", _settings.locale },
                { "autoUpdate", _settings.autoUpdate },
                { "transcode", _settings.transcode == true },
                { "transcodeAvailable", TranscodeAvailable() },
                { "simplifiedSystem", _systemSimplified },
                { "updateUrl", _settings.updateUrl },
                { "noticeUrl", _settings.noticeUrl },
                { "siteUrl", _settings.siteUrl },
                { "discordUrl", _settings.discordUrl },
                { "youtubeUrl", _settings.youtubeUrl },
                { "noticeText", _noticeText },
                { "updating", _updating },
                { "gameRunning", GameRunning() },
                { "selfUpdatePending", _engine.PendingSelfUpdate }
            });
        }

        // ---------- Settings ----------

        void LoadSettings()
        {
            // Starts from defaults and replaces them with the file if it parses, then fills gaps.
            // An empty gamePath becomes the launcher folder, and a relative one is resolved
            // against it, so ..\Game from C:\L\Bin gives C:\L\Game. A missing exeName is detected
            // or falls back to Kernel\Pal.exe.
            _settings = new LauncherSettings();
            try
            {
                if (File.Exists(_settingsPath))
                {
                    string json = File.ReadAllText(_settingsPath, Encoding.UTF8);
                    LauncherSettings loaded = _json.Deserialize<LauncherSettings>(json);
                    if (loaded != null) _settings = loaded;
                }
            }
            catch (Exception ex)
            {
                // Read failures go to the log file only, and the defaults stay in effect.
                FileWriteLog("[警告] 設定檔讀取失敗：" + ex.Message);
            }
            if (string.IsNullOrEmpty(_settings.gamePath)) _settings.gamePath = _appDir;
            if (!Path.IsPathRooted(_settings.gamePath))
                _settings.gamePath = Path.GetFullPath(Path.Combine(_appDir, _settings.gamePath));
            if (string.IsNullOrEmpty(_settings.exeName)) _settings.exeName = DetectExe(_settings.gamePath);
            if (string.IsNullOrEmpty(_settings.exeName)) _settings.exeName = "Kernel\\Pal.exe";
            if (string.IsNullOrEmpty(_settings.locale)) _settings.locale = "zh-Hant";
            if (string.IsNullOrEmpty(_settings.title)) _settings.title = "逍遙俠客傳";

            // A default file is written only when none exists, so an existing file that failed to
            // parse is left untouched.
            if (!File.Exists(_settingsPath))
            {
                SaveSettings();
                AppendLog("未找到設定檔，已產生預設 launcher-settings.json");
            }

        }

        void SaveSettings()
        {
            try
            {
                // transcode is nulled during serialization so it never lands in
                // launcher-settings.json; it lives only in launcher-transcode.json, and the value
                // is put back before the write.
                Nullable<bool> keepTc = _settings.transcode;
                _settings.transcode = null;
                string json = _json.Serialize(_settings);
                _settings.transcode = keepTc;
                // Written as UTF-8 without a byte order mark.
                File.WriteAllText(_settingsPath, json, new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                FileWriteLog("[警告] 設定檔寫入失敗：" + ex.Message);
            }
        }

        /// <summary>
        /// Reads the separate transcode choice. A missing file keeps what launcher-settings.json
        /// gave; an empty file, a missing or null key, an unparsable string or any error resets it
        /// to null, which the constructor turns into the system default.
        /// </summary>
        void LoadTranscodeOverride()
        {
            try
            {
                if (!File.Exists(_transcodePath)) return;
                string json = File.ReadAllText(_transcodePath, Encoding.UTF8).Trim();
                if (json.Length == 0) { _settings.transcode = null; return; }
                Dictionary<string, object> obj = _json.Deserialize<Dictionary<string, object>>(json);
                object v;
                if (obj == null || !obj.TryGetValue("transcode", out v) || v == null) { _settings.transcode = null; return; }
                // Accepts a JSON boolean or a string such as True; a number such as 1 is not a
                // valid bool string and gives null.
                if (v is bool) _settings.transcode = (bool)v;
                else { bool b; _settings.transcode = bool.TryParse(Convert.ToString(v), out b) ? (Nullable<bool>)b : null; }
            }
            catch { _settings.transcode = null; }
        }

        void SaveTranscode()
        {
            try
            {
                // The JSON is written by hand as true or false; a null choice is stored as false,
                // so after a save the system default no longer applies.
                string json = "{\n  \"transcode\": " + (_settings.transcode == true ? "true" : "false") + "\n}\n";
                File.WriteAllText(_transcodePath, json, new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                FileWriteLog("[警告] 文字轉碼設定寫入失敗：" + ex.Message);
            }
        }

        /// <summary>
        /// Simplified when the UI culture name starts with zh-CN, zh-SG or zh-Hans (zh-Hans-CN
        /// matches the last), or when the culture's ANSI code page is 936; zh-TW with code page 950
        /// gives false.
        /// </summary>
        static bool DetectSimplifiedSystem()
        {
            try
            {
                System.Globalization.CultureInfo ui = System.Globalization.CultureInfo.CurrentUICulture;
                string name = ui == null ? "" : ui.Name;
                if (name.StartsWith("zh-CN", StringComparison.OrdinalIgnoreCase) ||
                    name.StartsWith("zh-SG", StringComparison.OrdinalIgnoreCase) ||
                    name.StartsWith("zh-Hans", StringComparison.OrdinalIgnoreCase)) return true;
                if (ui != null && ui.TextInfo != null && ui.TextInfo.ANSICodePage == 936) return true;
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Both conversions return empty or null input unchanged and fall back to the input if
        /// StrConv throws.
        /// </summary>
        static string ToTrad(string s) { if (string.IsNullOrEmpty(s)) return s; try { return Microsoft.VisualBasic.Strings.StrConv(s, Microsoft.VisualBasic.VbStrConv.TraditionalChinese, 0); } catch { return s; } }
        static string ToSimp(string s) { if (string.IsNullOrEmpty(s)) return s; try { return Microsoft.VisualBasic.Strings.StrConv(s, Microsoft.VisualBasic.VbStrConv.SimplifiedChinese, 2052); } catch { return s; } }


        /// <summary>
        /// Tries workDir under gamePath (a rooted workDir replaces gamePath), then gamePath\Kernel,
        /// then gamePath itself, and takes the first folder that exists.
        /// </summary>
        string KernelDir()
        {
            string wd = string.IsNullOrEmpty(_settings.workDir) ? "Kernel" : _settings.workDir;
            string k = Path.Combine(_settings.gamePath, wd.Replace('/', '\\'));
            if (Directory.Exists(k)) return k;
            k = Path.Combine(_settings.gamePath, "Kernel");
            return Directory.Exists(k) ? k : _settings.gamePath;
        }

        /// <summary>
        /// Skips backups: any name containing .bak or ending in .orig, so UI001.txt.bak and
        /// UI001.bak.txt are both excluded.
        /// </summary>
        static bool IsTranscodeTarget(string path)
        {
            string fn = Path.GetFileName(path).ToLowerInvariant();
            if (fn.Contains(".bak") || fn.EndsWith(".orig")) return false;
            return true;
        }

        /// <summary>
        /// Targets are Language\Interface.xml under the kernel folder if present, and every .txt
        /// directly in GUI that passes IsTranscodeTarget; subfolders of GUI are not searched.
        /// </summary>
        List<string> TranscodeTargets(string kernel)
        {
            var list = new List<string>();
            string iface = Path.Combine(kernel, "Language", "Interface.xml");
            if (File.Exists(iface)) list.Add(iface);
            string guiDir = Path.Combine(kernel, "GUI");
            if (Directory.Exists(guiDir))
            {
                foreach (var f in Directory.GetFiles(guiDir, "*.txt"))
                    if (IsTranscodeTarget(f)) list.Add(f);
            }
            return list;
        }

        /// <summary>
        /// Converts each target from Big5 to GBK with Simplified characters, keeping a copy of the
        /// file under _big5_backup at the same relative path. The backup is written once and never
        /// overwritten, so it keeps the first copy seen.
        /// </summary>
        void EnsureSimplifiedResources()
        {
            // One try covers the whole loop, so an error on one file silently stops the remaining
            // ones.
            try
            {
                string kernel = KernelDir();
                string backupDir = Path.Combine(kernel, "_big5_backup");
                Encoding big5 = Encoding.GetEncoding(950);
                Encoding gb = Encoding.GetEncoding(936);
                int written = 0, unchanged = 0, skipped = 0;

                foreach (string cur in TranscodeTargets(kernel))
                {
                    string rel = cur.Substring(kernel.Length).TrimStart('\\');
                    string bak = Path.Combine(backupDir, rel);
                    if (!File.Exists(bak))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(bak));
                        File.Copy(cur, bak, false);
                    }
                    byte[] backupBytes = File.ReadAllBytes(bak);
                    byte[] currentBytes = File.ReadAllBytes(cur);
                    // Only a file still byte-identical to its backup is converted; a file that
                    // already differs, for example one converted earlier, is counted as unchanged
                    // and left alone, so repeated runs do nothing.
                    if (!BytesEqual(currentBytes, backupBytes)) { unchanged++; continue; }

                    string backupText = big5.GetString(backupBytes);
                    // Counts replacement characters from failed Big5 decoding; more than one in
                    // twenty marks the file as not Big5 and skips it, so 51 bad characters in a
                    // 1000-character file skip it while 50 do not.
                    int rep = 0; for (int i = 0; i < backupText.Length; i++) if (backupText[i] == '\uFFFD') rep++;
                    if (backupText.Length > 0 && rep > backupText.Length / 20) { skipped++; continue; }

                    string simp = ToSimp(backupText);
                    // Interface.xml declares its own encoding, so the declaration is rewritten, in
                    // both spacing forms, to match the GBK bytes written below.
                    if (rel.EndsWith("Interface.xml", StringComparison.OrdinalIgnoreCase))
                    {
                        simp = simp.Replace("encoding = \"BIG5\"", "encoding = \"GB2312\"")
                                   .Replace("encoding=\"BIG5\"", "encoding=\"GB2312\"");
                    }
                    File.WriteAllBytes(cur, gb.GetBytes(simp));
                    written++;
                }
            }
            catch { }
        }

        /// <summary>
        /// Copies every backup back over its original when the original is missing or differs,
        /// undoing EnsureSimplifiedResources. Backups are kept, so this can run before every
        /// launch, at the cost of reading each file again.
        /// </summary>
        void RestoreTraditionalResources()
        {
            try
            {
                string kernel = KernelDir();
                string backupDir = Path.Combine(kernel, "_big5_backup");
                if (!Directory.Exists(backupDir)) return;
                int restored = 0;
                foreach (string bak in Directory.GetFiles(backupDir, "*", SearchOption.AllDirectories))
                {
                    // The relative path is the backup path minus the backup folder prefix, so
                    // _big5_backup\GUI\UI001.txt maps back to GUI\UI001.txt under the kernel
                    // folder.
                    string rel = bak.Substring(backupDir.Length).TrimStart('\\', Path.DirectorySeparatorChar);
                    string cur = Path.Combine(kernel, rel);
                    byte[] b = File.ReadAllBytes(bak);
                    if (!File.Exists(cur) || !BytesEqual(File.ReadAllBytes(cur), b))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(cur));
                        File.WriteAllBytes(cur, b);
                        restored++;
                    }
                }
            }
            catch { }
        }


        /// <summary>
        /// Derives a 32-byte AES-256 key with PBKDF2 (Rfc2898DeriveBytes, 1024 iterations) from the
        /// passphrase and the UTF-8 salt; the key is recomputed on every call.
        /// </summary>
        static byte[] SealKey()
        {
            var d = new Rfc2898DeriveBytes(SealPass, Encoding.UTF8.GetBytes(SealSalt), 1024);
            return d.GetBytes(32);
        }

        /// <summary>
        /// Expects base64 text whose first 16 bytes are the IV and whose rest is AES-CBC ciphertext
        /// with PKCS7 padding. Fewer than 16 bytes, bad base64 or a wrong key throws, and the
        /// caller catches it.
        /// </summary>
        string DecryptSealed(string b64)
        {
            byte[] all = Convert.FromBase64String(b64.Trim());
            byte[] iv = new byte[16];
            Array.Copy(all, 0, iv, 0, 16);
            byte[] ct = new byte[all.Length - 16];
            Array.Copy(all, 16, ct, 0, ct.Length);
            using (var rj = new RijndaelManaged())
            {
                rj.KeySize = 256; rj.BlockSize = 128;
                rj.Mode = CipherMode.CBC; rj.Padding = PaddingMode.PKCS7;
                rj.Key = SealKey(); rj.IV = iv;
                using (ICryptoTransform dec = rj.CreateDecryptor())
                    return Encoding.UTF8.GetString(dec.TransformFinalBlock(ct, 0, ct.Length));
            }
        }

        /// <summary>
        /// Overrides only the keys present in launch.dat, then repeats the gamePath normalisation
        /// from LoadSettings because the file may have changed it. A file that decrypts to JSON
        /// null throws on the first lookup and ends up as a logged warning.
        /// </summary>
        void LoadSealedConfig()
        {
            string path = Path.Combine(_appDir, "launch.dat");
            if (!File.Exists(path)) return;
            try
            {
                string json = DecryptSealed(File.ReadAllText(path, Encoding.UTF8));
                Dictionary<string, object> o = _json.Deserialize<Dictionary<string, object>>(json);
                if (o.ContainsKey("exe")) _settings.exeName = Convert.ToString(o["exe"]);
                if (o.ContainsKey("workDir")) _settings.workDir = Convert.ToString(o["workDir"]);
                if (o.ContainsKey("args")) _settings.args = Convert.ToString(o["args"]);
                if (o.ContainsKey("gamePath")) _settings.gamePath = Convert.ToString(o["gamePath"]);
                if (string.IsNullOrEmpty(_settings.gamePath)) _settings.gamePath = _appDir;
                if (!Path.IsPathRooted(_settings.gamePath))
                    _settings.gamePath = Path.GetFullPath(Path.Combine(_appDir, _settings.gamePath));
                // Automatic updates are turned off in memory whenever launch.dat loads; a
                // checkUpdate request from the page still runs.
                _settings.autoUpdate = false;
                AppendLog("已載入加密啟動參數（launch.dat）");
            }
            catch (Exception ex)
            {
                AppendLog("[警告] 加密啟動參數讀取失敗：" + ex.Message);
            }
        }

        /// <summary>
        /// Toast payload; kind is warn, ok, err or empty in the calls below.
        /// </summary>
        static Dictionary<string, object> Toast(string text, string kind)
        {
            return new Dictionary<string, object> { { "text", text }, { "kind", kind } };
        }

        /// <summary>
        /// Returns a name relative to dir. Known names are tried in order and the first hit wins.
        /// After that, the first other .exe in the folder is taken, except EvdaLin.exe.
        /// </summary>
        string DetectExe(string dir)
        {
            // An empty or missing folder gives an empty name instead of throwing.
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return "";
            string[] candidates = { "DORDEBEXGame.exe", "DORDEBEXGameDemo.exe", "PalLogin.exe", "DORDEBEX.exe", "dordebex.exe", "game.exe", "client.exe", "start.exe", "launcher.exe" };
            foreach (string c in candidates)
            {
                if (File.Exists(Path.Combine(dir, c))) return c;
            }
            try
            {
                // Directory.GetFiles does not promise an order, so with several other executables
                // the one chosen may vary.
                foreach (string f in Directory.GetFiles(dir, "*.exe"))
                {
                    string name = Path.GetFileName(f);
                    if (string.Compare(name, "EvdaLin.exe", true) != 0 &&
                        !name.EndsWith(".old", true, null) && !name.EndsWith(".new", true, null))
                        return name;
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Settings normally carry an exeName after LoadSettings, so detection here matters only if
        /// launch.dat set exe to an empty string.
        /// </summary>
        string ResolveExeName()
        {
            if (!string.IsNullOrEmpty(_settings.exeName)) return _settings.exeName;
            string detected = DetectExe(_settings.gamePath);
            if (!string.IsNullOrEmpty(detected)) return detected;
            return "";
        }

        // ---------- 更新 ----------

        void CheckUpdates(bool manual, bool thenLaunch)
        {
            // Refuses to start a second job while one runs, with a toast only for manual checks,
            // and reports an error when no update URL is set. Otherwise the flags are set here on
            // the calling thread before the worker starts, so a quick second request already sees
            // _updating as true.
            if (_updating)
            {
                if (manual) Send("toast", Toast("更新正在進行中", "warn"));
                return;
            }
            if (string.IsNullOrEmpty(_settings.updateUrl))
            {
                Send("update-error", Msg("尚未設定更新伺服器位址，請於設定中填寫", manual));
                return;
            }
            _updating = true;
            _cancel = new CancelFlag();
            _launchAfterUpdate = thenLaunch;
            // autoApply is passed to the page; it is true for manual checks and for
            // update-then-launch, and false for the automatic check after ready.
            bool autoApply = manual || thenLaunch;
            Send("update-begin", Payload("manual", manual, "autoApply", autoApply));

            // A background thread does not keep the process alive once the window closes.
            new Thread(delegate()
            {
                try
                {
                    List<UpdateEngine.PatchEntry> chain;
                    string chainWhy;
                    // Patch chain mode is tried first; when the server offers no usable chain, the
                    // reason is logged and the manifest path below runs instead.
                    if (_engine.TryFetchPatchList(out chain, out chainWhy))
                    {
                        List<UpdateEngine.PatchEntry> plan = _engine.BuildPatchPlan(chain);
                        // The target is the last entry of the plan, or the current client version
                        // when nothing is needed; chain mode reports zero bytes because sizes are
                        // not summed here.
                        string version = plan.Count > 0 ? plan[plan.Count - 1].version.ToString() : _engine.ClientVersion;
                        Send("update-plan", Payload("version", version, "count", plan.Count, "bytes", 0));

                        if (plan.Count == 0)
                        {
                            _hasUpdate = false;
                            AppendLog("[補丁] 已是最新版本 " + version + "，無需更新");
                            Send("update-none", Payload("version", version, "clientVersion", _engine.ClientVersion));
                            if (thenLaunch)
                            {
                                _launchAfterUpdate = false;
                                // LaunchGame touches the form and starts processes, so it is
                                // posted to the UI thread.
                                BeginInvoke((MethodInvoker)delegate { LaunchGame(); });
                            }
                            return;
                        }

                        _hasUpdate = true;
                        // _hasUpdate is true only during the apply, so a state sent mid-update
                        // shows a pending update.
                        UpdateEngine.PatchResult pr = _engine.ApplyPatches(plan, delegate(ProgressInfo p) { SendProgress(p); }, _cancel);
                        _hasUpdate = false;
                        AppendLog("[補丁] 已套用 " + pr.PatchesApplied + " 個補丁，最新版本 " + pr.Version);
                        Send("update-done", Payload("version", pr.Version, "applied", pr.FilesWritten, "selfUpdate", false));
                        if (thenLaunch)
                        {
                            BeginInvoke((MethodInvoker)delegate { LaunchGame(); });
                        }
                        return;
                    }
                    AppendLog("[提示] " + chainWhy + "，改用 manifest 模式");

                    UpdManifest manifest = _engine.FetchManifest();
                    _manifest = manifest;
                    // A result of zero or less means the server version is not newer; for example
                    // server 1.2.0 against client 1.2.0 compares as 0 and nothing is downloaded.
                    int cmp = UpdateEngine.CompareVersion(manifest.version, _engine.ClientVersion);
                    if (cmp <= 0)
                    {
                        _hasUpdate = false;
                        Send("update-none", Payload("version", manifest.version, "clientVersion", _engine.ClientVersion));
                        if (thenLaunch)
                        {
                            _launchAfterUpdate = false;
                            BeginInvoke((MethodInvoker)delegate { LaunchGame(); });
                        }
                        return;
                    }

                    _hasUpdate = true;
                    // BuildPlan returns only the files that need downloading; negative sizes count
                    // as zero in the byte total, so a file with size -1 adds nothing.
                    List<UpdFile> filePlan = _engine.BuildPlan(manifest, false,
                        delegate(ProgressInfo p) { SendProgress(p); }, _cancel);
                    long bytes = 0;
                    foreach (UpdFile f in filePlan) bytes += Math.Max(0, f.size);
                    Send("update-plan", Payload("version", manifest.version, "count", filePlan.Count, "bytes", bytes));

                    if (filePlan.Count == 0)
                    {
                        // The files already match, so only the version record is updated.
                        _engine.SaveState(manifest.version, "manifest 同步（無需下載）");
                        _hasUpdate = false;
                        Send("update-none", Payload("version", manifest.version, "clientVersion", _engine.ClientVersion));
                        if (thenLaunch)
                        {
                            BeginInvoke((MethodInvoker)delegate { LaunchGame(); });
                        }
                        return;
                    }

                    UpdateEngine.ApplyResult result = _engine.Apply(manifest, filePlan,
                        delegate(ProgressInfo p) { SendProgress(p); }, _cancel);
                    // The version is saved only after Apply returns; a cancellation or error skips
                    // this and leaves the recorded version unchanged.
                    _engine.SaveState(manifest.version, "更新至 " + manifest.version);
                    _hasUpdate = false;
                    Send("update-done", Payload("version", manifest.version, "applied", result.FilesApplied,
                        "selfUpdate", result.SelfUpdatePending));
                    if (result.SelfUpdatePending)
                    {
                        Send("selfupdate-pending", Payload("version", manifest.version));
                    }
                    if (thenLaunch)
                    {
                        BeginInvoke((MethodInvoker)delegate { LaunchGame(); });
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation gets its own message rather than update-error.
                    Send("update-cancelled", null);
                }
                catch (Exception ex)
                {
                    AppendLog("[錯誤] 檢查更新失敗：" + ex.Message);
                    Send("update-error", Msg(ex.Message, manual));
                }
                finally
                {
                    // Runs on every exit from the worker, including the early returns, so the busy
                    // flag is always cleared and the page gets a final idle message and fresh
                    // state.
                    _updating = false;
                    _launchAfterUpdate = false;
                    Send("update-idle", null);
                    SendState();
                }
            }){ IsBackground = true }.Start();
        }

        /// <summary>
        /// Progress callbacks arrive on the worker thread and are forwarded field by field.
        /// </summary>
        void SendProgress(ProgressInfo p)
        {
            Send("update-progress", new Dictionary<string, object> {
                { "phase", p.phase }, { "file", p.file }, { "done", p.done },
                { "total", p.total }, { "percent", p.percent }, { "speed", p.speed }
            });
        }

        /// <summary>
        /// In chain mode, repair re-applies the whole chain and reports every entry as bad. In
        /// manifest mode it verifies files and downloads only the ones that failed, in manifest
        /// order. It never launches the game afterwards.
        /// </summary>
        void RepairClient()
        {
            if (_updating) { Send("toast", Toast("更新正在進行中", "warn")); return; }
            if (string.IsNullOrEmpty(_settings.updateUrl)) { Send("toast", Toast("尚未設定更新伺服器", "warn")); return; }
            _updating = true;
            _cancel = new CancelFlag();
            Send("update-begin", Payload("manual", true, "repair", true, "autoApply", true));
            new Thread(delegate()
            {
                try
                {
                    List<UpdateEngine.PatchEntry> chain;
                    string why;
                    if (_engine.TryFetchPatchList(out chain, out why))
                    {
                        // An empty chain leaves nothing to re-apply, so repair ends as up to date.
                        if (chain.Count == 0) { Send("update-none", Payload("version", _engine.ClientVersion, "clientVersion", _engine.ClientVersion)); return; }
                        string toVer = chain[chain.Count - 1].version.ToString();
                        Send("repair-result", Payload("bad", chain.Count));
                        Send("update-plan", Payload("version", toVer, "count", chain.Count, "bytes", 0));
                        UpdateEngine.PatchResult pr = _engine.ApplyPatches(chain, delegate(ProgressInfo p) { SendProgress(p); }, _cancel);
                        _hasUpdate = false;
                        Send("update-done", Payload("version", pr.Version, "applied", pr.FilesWritten, "selfUpdate", false, "repair", true));
                        return;
                    }
                    AppendLog("[提示] " + why + "，修復改用 manifest 模式");
                    UpdManifest manifest = _engine.FetchManifest();
                    _manifest = manifest;
                    // Verify returns the paths of files that do not match the manifest; an empty
                    // list means the client is intact.
                    List<string> bad = _engine.Verify(manifest, delegate(ProgressInfo p) { SendProgress(p); }, _cancel);
                    if (bad.Count == 0)
                    {
                        Send("repair-result", Payload("bad", 0));
                        // Both versions are sent as the manifest version, since the files match
                        // it.
                        Send("update-none", Payload("version", manifest.version, "clientVersion", manifest.version));
                        return;
                    }
                    Send("repair-result", Payload("bad", bad.Count));
                    List<UpdFile> plan = new List<UpdFile>();
                    // bad is a List, so each Contains is a linear search; the plan keeps the
                    // manifest's order.
                    foreach (UpdFile f in manifest.files) if (bad.Contains(f.path)) plan.Add(f);
                    long bytes = 0; foreach (UpdFile f in plan) bytes += Math.Max(0, f.size);
                    Send("update-plan", Payload("version", manifest.version, "count", plan.Count, "bytes", bytes));
                    UpdateEngine.ApplyResult result = _engine.Apply(manifest, plan, delegate(ProgressInfo p) { SendProgress(p); }, _cancel);
                    _engine.SaveState(manifest.version, "修復 " + result.FilesApplied + " 個檔案");
                    _hasUpdate = false;
                    Send("update-done", Payload("version", manifest.version, "applied", result.FilesApplied, "selfUpdate", result.SelfUpdatePending, "repair", true));
                }
                catch (OperationCanceledException) { Send("update-cancelled", null); }
                catch (Exception ex) { Send("update-error", Msg("修復失敗：" + ex.Message, true)); }
                finally { _updating = false; Send("update-idle", null); SendState(); }
            }){ IsBackground = true }.Start();
        }

        Dictionary<string, object> Msg(string message, bool manual)
        {
            return new Dictionary<string, object> { { "message", message }, { "manual", manual } };
        }

        /// <summary>
        /// Builds a dictionary from alternating keys and values; a trailing key without a value is
        /// ignored and a repeated key keeps its last value, so Payload("a", 1, "b") gives {a: 1}.
        /// </summary>
        Dictionary<string, object> Payload(params object[] kv)
        {
            var d = new Dictionary<string, object>();
            for (int i = 0; i + 1 < kv.Length; i += 2) d[Convert.ToString(kv[i])] = kv[i + 1];
            return d;
        }

        // ---------- 啟動遊戲 ----------

        void StartGame()
        {
            // An update in progress blocks launching. An automatic update runs first only when no
            // client is running, so files are not patched under a live client; in every other case
            // the game starts straight away.
            if (_updating) { Send("toast", Toast("正在更新，請稍候", "warn")); return; }
            bool openInstance = GameRunning();
            if (_settings.autoUpdate && !string.IsNullOrEmpty(_settings.updateUrl) && !openInstance) { CheckUpdates(false, true); return; }
            LaunchGame();
        }


        /// <summary>
        /// Prunes exited clients, walking backwards so RemoveAt does not shift entries not yet
        /// visited; an entry whose HasExited throws is kept. Elevated launches count as running
        /// while their counter is above zero.
        /// </summary>
        bool GameRunning()
        {
            lock (_games)
            {
                for (int i = _games.Count - 1; i >= 0; i--)
                {
                    try { if (_games[i].Proc.HasExited) _games.RemoveAt(i); } catch { }
                }
                return _games.Count > 0 || _elevatedGames > 0;
            }
        }


        /// <summary>
        /// Writes the launcher title into the text of string ids 960 and 10005 in Interface.xml,
        /// working on raw bytes so the rest of the file keeps its exact encoding. The title is
        /// encoded first and must decode back unchanged, otherwise nothing is written.
        /// </summary>
        void SyncGameTitle(string workDir, bool gbkMode)
        {
            try
            {
                string title = GameTitle();
                if (string.IsNullOrEmpty(title)) return;
                // Looks in the client's working folder first, then in Kernel\Language under
                // gamePath.
                string path = Path.Combine(workDir, "Language", "Interface.xml");
                if (!File.Exists(path))
                {
                    path = Path.Combine(_settings.gamePath, "Kernel", "Language", "Interface.xml");
                    if (!File.Exists(path)) return;
                }
                int cp = 950; // 還原後的 Interface.xml 為 Big5，GBK 模式亦以 950 寫入
                switch (cp)
                {
                    case 936:
                    case 950:
                        Encoding enc = Encoding.GetEncoding(cp);
                        byte[] newBytes = enc.GetBytes(title);
                        if (enc.GetString(newBytes) != title) { return; }
                        byte[] bytes = File.ReadAllBytes(path);
                        // The marker matches only the spaced form id = followed by a double quote,
                        // so entries written without those spaces are not found.
                        byte[] key = Encoding.ASCII.GetBytes("<str id = \"");
                        var spans = new List<int[]>();
                        int pos = 0;
                        while (true)
                        {
                            int k = IndexOfBytes(bytes, key, pos);
                            if (k < 0) break;
                            int idStart = k + key.Length;
                            int q = idStart;
                            while (q < bytes.Length && bytes[q] != '"') q++;
                            // An id with no closing quote ends the scan.
                            if (q >= bytes.Length) break;
                            string sid = Encoding.ASCII.GetString(bytes, idStart, q - idStart).Trim();
                            // 僅處理 <str id="XX">文字< 形式的條目
                            if (q + 1 < bytes.Length && bytes[q + 1] == '>')
                            {
                                // ts is the first text byte after the > and ti the next <; for
                                // <str id = "960">Old</str> the span covers Old, and an empty text
                                // span is not recorded.
                                int ts = q + 2, ti = ts;
                                while (ti < bytes.Length && bytes[ti] != '<') ti++;
                                if (sid == "960" || sid == "10005")
                                {
                                    if (ti > ts) spans.Add(new[] { ts, ti });
                                }
                                pos = ti;
                            }
                            else
                            {
                                // An entry with more attributes after the id is skipped by
                                // resuming just past the quote.
                                pos = q + 1;
                            }
                        }
                        if (spans.Count == 0) return;
                        bool changed = false;
                        // Rebuilds the file by copying the bytes between spans unchanged and
                        // swapping each span for the new title; the file is written only if some
                        // span actually differed.
                        var outBuf = new List<byte>(bytes.Length + 8);
                        int copyFrom = 0;
                        for (int s = 0; s < spans.Count; s++)
                        {
                            int ts = spans[s][0], ti = spans[s][1];
                            // Spans are found in increasing order, so this guard only matters if
                            // two ever overlapped.
                            if (ts >= copyFrom)
                            {
                                outBuf.AddRange(Slice(bytes, copyFrom, ts - copyFrom));
                                byte[] curBytes = Slice(bytes, ts, ti - ts);
                                if (BytesEqual(curBytes, newBytes)) { outBuf.AddRange(curBytes); }
                                else { outBuf.AddRange(newBytes); changed = true; }
                                copyFrom = ti;
                            }
                        }
                        outBuf.AddRange(Slice(bytes, copyFrom, bytes.Length - copyFrom));
                        if (changed) File.WriteAllBytes(path, outBuf.ToArray());
                        return;
                    default: return;
                }
            }
            catch { }
        }


        void SyncUiCopy(string workDir, bool gbkMode)
        {
            try
            {
                string newText = "(C) 2026 逍遙俠客傳 Online \u3000版權所有";
                string path = Path.Combine(workDir, "GUI", "UI079.txt");
                if (!File.Exists(path))
                {
                    path = Path.Combine(_settings.gamePath, "Kernel", "GUI", "UI079.txt");
                    if (!File.Exists(path)) return;
                }
                int cp = 950; // 原始檔為 Big5，一律以 950 寫入
                switch (cp)
                {
                    case 936:
                    case 950:
                        Encoding enc = Encoding.GetEncoding(cp);
                        byte[] newBytes = enc.GetBytes(newText);
                        // 必須可往返解碼，否則跳過，確保不寫入與客戶端編碼不相容的資料
                        if (enc.GetString(newBytes) != newText) { return; }
                        byte[] bytes = File.ReadAllBytes(path);
                        byte[] sec = Encoding.ASCII.GetBytes("[lbCopy2026]");
                        int sIdx = IndexOfBytes(bytes, sec, 0);
                        if (sIdx < 0) return;
                        byte[] key = Encoding.ASCII.GetBytes("labelText = ");
                        int kIdx = IndexOfBytes(bytes, key, sIdx);
                        if (kIdx < 0) return;
                        int valStart = kIdx + key.Length;
                        int valEnd = valStart;
                        while (valEnd < bytes.Length && bytes[valEnd] != '\r' && bytes[valEnd] != '\n') valEnd++;
                        byte[] curBytes = Slice(bytes, valStart, valEnd - valStart);
                        if (BytesEqual(curBytes, newBytes)) return;
                        var outBuf = new List<byte>(bytes.Length + newBytes.Length);
                        outBuf.AddRange(Slice(bytes, 0, valStart));
                        outBuf.AddRange(newBytes);
                        outBuf.AddRange(Slice(bytes, valEnd, bytes.Length - valEnd));
                        File.WriteAllBytes(path, outBuf.ToArray());
                        return;
                    default: return;
                }
            }
            catch { }
        }

        /// <summary>
        /// Copies count bytes from start; callers pass ranges inside the array, and a zero count
        /// gives an empty array.
        /// </summary>
        static byte[] Slice(byte[] src, int start, int count)
        {
            byte[] r = new byte[count];
            Array.Copy(src, start, r, 0, count);
            return r;
        }

        /// <summary>
        /// Byte-by-byte comparison; null on either side, even on both, gives false.
        /// </summary>
        static bool BytesEqual(byte[] a, byte[] b)
        {
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>
        /// Plain forward search for needle from index from; a negative from starts at 0, a needle
        /// longer than the rest gives -1, and an empty needle matches at from.
        /// </summary>
        static int IndexOfBytes(byte[] hay, byte[] needle, int from)
        {
            int last = hay.Length - needle.Length;
            for (int i = Math.Max(0, from); i <= last; i++)
            {
                int j = 0;
                while (j < needle.Length && hay[i + j] == needle[j]) j++;
                if (j == needle.Length) return i;
            }
            return -1;
        }

        /// <summary>
        /// Resolves and checks the executable, prepares resources, starts the client, then sets up
        /// tracking, icons, the cover, transcoding and the minimize timer. A missing file or a
        /// failed start is reported to the page as game-missing or game-error instead of being
        /// thrown.
        /// </summary>
        void LaunchGame()
        {
            string exeRel = ResolveExeName();
            string gameRoot = _settings.gamePath;
            if (string.IsNullOrEmpty(exeRel))
            {
                Send("game-missing", Msg("找不到遊戲主程式，請確認 launcher-settings.json 的 exeName／gamePath 設定。", true));
                return;
            }
            // Path.Combine returns exeRel unchanged when it is rooted.
            string exePath = Path.Combine(gameRoot, exeRel);
            if (!File.Exists(exePath))
            {
                Send("game-missing", Msg("找不到主程式：" + exePath, true));
                return;
            }
            string appArgs = BuildArgs();
            // The working folder is workDir when that folder exists, else the executable's folder.
            string workDir = ResolveWorkDir(exePath);
            bool gbkMode = TranscodeEnabled();
            // GBK 模式仍使用繁體資源，此處先還原一次；
            // 轉碼改由啟動後以 CodePageHook 對正在執行的客戶端生效。
            RestoreTraditionalResources();
            // The title and label edits come after the restore, because the restore overwrites any
            // file with a backup; the reverse order would lose the edits on each launch.
            SyncGameTitle(workDir, gbkMode);
            SyncUiCopy(workDir, gbkMode);

            Send("game-launching", Payload("exe", exePath, "args", appArgs));
            Process proc = null;
            bool elevated = false;
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = exePath;
                psi.WorkingDirectory = workDir;
                psi.Arguments = appArgs;
                // UseShellExecute false keeps the working folder and arguments exactly as set; a
                // client that requires administrator rights fails here with Win32 error 740,
                // ERROR_ELEVATION_REQUIRED.
                psi.UseShellExecute = false;
                try
                {
                    proc = Process.Start(psi);
                }
                catch (System.ComponentModel.Win32Exception w)
                {
                    // Any other start error goes to the outer catch. The retry uses the shell
                    // runas verb, which shows the elevation prompt; if the user declines,
                    // Process.Start throws and the outer catch reports it.
                    if (w.NativeErrorCode != 740) throw;
                    AppendLog("[提示] 客戶端需要管理員權限，改為提權啟動（請在系統提示選擇「是」）");
                    Send("toast", Toast("客戶端需要管理員權限，請在系統提示中選擇「是」", "warn"));
                    proc = Process.Start(new ProcessStartInfo() { FileName = exePath, WorkingDirectory = workDir, Arguments = appArgs, UseShellExecute = true, Verb = "runas" });
                    elevated = true;
                }
                if (proc != null) StartWindowIconFixer(proc.Id);
                // The icon fixer and the cover need only the process id, so they run for elevated
                // clients too.
                if (proc != null) StartCover(proc.Id);
                // Transcoding is attempted only on a client started without elevation.
                if (gbkMode && proc != null && !elevated)
                    ApplyTranscode(proc);
                int count = 0;
                if (proc != null)
                {
                    // _games is shared with the Exited handler and the watcher threads, so it is
                    // changed only under its lock. An elevated client is counted by the exit
                    // watcher alone, not in _games as well.
                    lock (_games) { if (elevated) _elevatedGames++; else _games.Add(new GameInst { Proc = proc, Start = DateTime.Now }); count = _games.Count + _elevatedGames; }
                    // EnableRaisingEvents must be set for Exited to fire; the handler then runs on
                    // a thread-pool thread, which is why _games is locked there.
                    try { proc.EnableRaisingEvents = true; proc.Exited += new EventHandler(GameProcessExited); } catch { }
                }
                // A count above one adds how many clients are running; the arguments themselves
                // stay out of the log.
                AppendLog("啟動客戶端：" + Path.GetFileName(exePath) + (count > 1 ? "（本次為第 " + count + " 個）" : "") + "（參數取自設定檔，不記錄）");
                if (count > 1) Send("toast", Toast("已啟動第 " + count + " 個客戶端", "ok"));
                // Elevated clients have no Exited handler here, so a name-based watcher takes
                // over.
                if (elevated) StartExitWatcher(Path.GetFileNameWithoutExtension(exePath));
                SendState();
                // The window shrinks to the taskbar after a launch only when minimizeOnLaunch is
                // set.
                if (_settings.minimizeOnLaunch) StartMinimizeTimer();
            }
            catch (Exception ex)
            {
                Send("game-error", Msg("啟動失敗：" + ex.Message, true));
                AppendLog("[錯誤] 啟動失敗：" + ex.Message);
            }
        }


        /// <summary>
        /// Transcoding needs both a 32-bit launcher process and an x86 client executable; any error
        /// counts as unavailable.
        /// </summary>
        bool TranscodeAvailable()
        {
            try
            {
                if (Environment.Is64BitProcess) return false;
                return IsX86Executable(Path.Combine(_settings.gamePath, ResolveExeName()));
            }
            catch { return false; }
        }

        bool TranscodeEnabled()
        {
            // All three must hold; on a system that is not Simplified Chinese the stored choice
            // has no effect.
            return (_systemSimplified && _settings.transcode == true && TranscodeAvailable());
        }

        /// <summary>
        /// Saves only launcher-transcode.json, not launcher-settings.json; the change applies to
        /// the next launch, not to a running client.
        /// </summary>
        void SetTranscode(bool value)
        {
            _settings.transcode = value;
            SaveTranscode();
            SendState();
            Send("toast", Toast(value ? "文字轉碼已開啟" : "文字轉碼已關閉", "ok"));
        }

        /// <summary>
        /// Needs the client's process handle; if reading it fails, the method returns before any
        /// toast. The hook runs on a background thread and its count out of five is shown, with
        /// zero or an exception reported as not applied.
        /// </summary>
        void ApplyTranscode(Process game)
        {
            if (game == null) return;
            IntPtr h = IntPtr.Zero;
            try { h = game.Handle; } catch { }
            if (h == IntPtr.Zero) return;
            Send("toast", Toast("正在套用文字轉碼…", ""));
            new Thread(delegate()
            {
                int n = 0;
                try { n = CodePageHook.Apply(h, delegate(string s) { }); } catch { }
                if (n > 0) Send("toast", Toast("文字轉碼已套用（" + n + "/5）", "ok"));
                else Send("toast", Toast("文字轉碼未生效，客戶端仍可正常啟動", "warn"));
            }){ IsBackground = true }.Start();
        }

        void StartCover(int pid)
        {
            // coverSplash is nullable; only an explicit false turns the cover off, and null keeps
            // it on.
            if (_settings.coverSplash == false) return;
            new Thread(delegate()
            {
                Process proc = null;
                try { proc = Process.GetProcessById(pid); } catch { return; }
                IntPtr hwnd = IntPtr.Zero;
                // Waits up to 120 polls of 120 ms, about 14 s, for the client's main window, and
                // gives up early if the process exits.
                for (int i = 0; i < 120; i++)
                {
                    try { if (proc.HasExited) return; } catch { return; }
                    try { hwnd = proc.MainWindowHandle; } catch { }
                    if (hwnd != IntPtr.Zero) break;
                    Thread.Sleep(120);
                }
                if (hwnd == IntPtr.Zero) { AppendLog("[提示] 等不到客戶端視窗，略過啟動遮罩"); return; }
                string logo = Path.Combine(_appDir, "ui", "assets", "logo.png");
                try
                {
                    // The cover is a form, so it is created on the UI thread; coverSeconds
                    // defaults to 22 when not set.
                    BeginInvoke((MethodInvoker)delegate
                    {
                        try
                        {
                            int sec = _settings.coverSeconds ?? 22;
                            GameCover c = new GameCover(hwnd, logo, sec, delegate(string s) { AppendLog(s); });
                            c.Show();
                        }
                        catch (Exception ex) { AppendLog("[提示] 啟動遮罩失敗：" + ex.Message); }
                    });
                }
                catch (Exception ex) { AppendLog("[提示] 啟動遮罩失敗：" + ex.Message); }
            }){ IsBackground = true }.Start();
        }


        string GameTitle()
        {
            // Falls back to the built-in title when settings are not loaded or the title is empty.
            return (string.IsNullOrEmpty(_settings == null ? "" : _settings.title)) ? "逍遙俠客傳" : _settings.title;
        }

        /// <summary>
        /// Loads the launcher icon once, then polls the client's top-level windows and gives each
        /// new one the launcher's icons. The first 159 polls wait 120 ms and the remaining 1541
        /// wait 500 ms: about 19 s of fast polling in roughly 13 minutes in all.
        /// </summary>
        void StartWindowIconFixer(int pid)
        {
            if (pid == 0) return;
            EnsureWindowIcon();
            new Thread(delegate()
            {
                HashSet<long> handled = new HashSet<long>();
                int i = 0;
                while (i < 1700)
                {
                    try
                    {
                        foreach (IntPtr h in WindowsOfProcess((uint)pid))
                        {
                            long k = h.ToInt64();
                            // A window already handled is skipped, so each handle gets the icons
                            // once.
                            if (!handled.Add(k)) continue;
                            ApplyWindowIcon(h);
                        }
                    }
                    catch { }
                    i++;
                    Thread.Sleep(i < 160 ? 120 : 500);
                }
            }){ IsBackground = true }.Start();
        }

        /// <summary>
        /// Collects visible, non-tool windows of the process that are at least 200×150 pixels,
        /// which leaves out small helper windows; the callback always returns true, so enumeration
        /// covers every top-level window.
        /// </summary>
        static List<IntPtr> WindowsOfProcess(uint pid)
        {
            var list = new List<IntPtr>();
            EnumWindows(delegate(IntPtr h, IntPtr l)
            {
                uint wpid; GetWindowThreadProcessId(h, out wpid);
                if (wpid != pid) return true;
                if (!IsWindowVisible(h)) return true;
                if ((GetWindowLong(h, GWL_EXSTYLE) & WS_EX_TOOLWINDOW) != 0) return true;
                WinRect rc;
                if (!GetWindowRect(h, out rc)) return true;
                if (rc.Right - rc.Left < 200 || rc.Bottom - rc.Top < 150) return true;
                list.Add(h); return true;
            }, IntPtr.Zero);
            return list;
        }
        delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
        [DllImport("user32.dll")] static extern bool EnumWindows(EnumWindowsProc cb, IntPtr lParam);
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
        [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll")] static extern int GetWindowLong(IntPtr hWnd, int index);
        [StructLayout(LayoutKind.Sequential)] struct WinRect { public int Left, Top, Right, Bottom; }
        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr hWnd, out WinRect rect);

        /// <summary>
        /// The Icon objects are held in static fields for the whole process so the raw handles sent
        /// to client windows stay valid; they are filled once.
        /// </summary>
        static IntPtr _icBig = IntPtr.Zero, _icSmall = IntPtr.Zero;
        static Icon _icBigSrc, _icSmallSrc;
        static void EnsureWindowIcon()
        {
            if (_icBig != IntPtr.Zero) return;
            // Falls back to the system application icon, then makes 32×32 and 16×16 copies.
            try { Icon exe = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application; _icBigSrc = new Icon(exe, 32, 32); _icSmallSrc = new Icon(exe, 16, 16); _icBig = _icBigSrc.Handle; _icSmall = _icSmallSrc.Handle; } catch { }
        }
        static void ApplyWindowIcon(IntPtr hwnd)
        {
            // wParam 1 sets the big icon and 0 the small one.
            if (_icBig != IntPtr.Zero) SendMessage(hwnd, WM_SETICON, (IntPtr)1, _icBig);
            if (_icSmall != IntPtr.Zero) SendMessage(hwnd, WM_SETICON, (IntPtr)0, _icSmall);
        }

        /// <summary>
        /// Elevated clients are tracked by process name. Any process with that name keeps the
        /// watcher waiting, including instances not started here. If none appears within the first
        /// 12 polls (about 24 s), the watcher gives up and reports this launch's client as exited.
        /// </summary>
        void StartExitWatcher(string procName)
        {
            if (string.IsNullOrEmpty(procName)) return;
            new Thread(delegate()
            {
                // 客戶端以提權啟動(runas)時改以程序名稱輪詢：
                // 先等程序出現，再等它消失（總長約 10 小時上限）。
                bool seen = false;
                for (int i = 0; i < 18000; i++)
                {
                    Thread.Sleep(2000);
                    int count = 0;
                    // Each poll looks up every process with the name and disposes them at once; an
                    // error counts as none found.
                    try { var arr = Process.GetProcessesByName(procName); count = arr.Length; foreach (var p in arr) p.Dispose(); } catch { }
                    // While any such process exists, the watcher only records that it has seen
                    // one.
                    if (count > 0) { seen = true; continue; }
                    if (seen)
                    {
                        // Once the name has disappeared, an empty count means another watcher or
                        // handler already cleared the tracking. Otherwise all tracking is cleared,
                        // including clients in _games, and one exit with code -1 and zero seconds
                        // is reported.
                        bool any; lock (_games) { any = _games.Count > 0 || _elevatedGames > 0; }
                        if (!any) return;
                        lock (_games) { _games.Clear(); _elevatedGames = 0; }
                        ReportGameExit(-1, 0);
                        return;
                    }
                    if (i > 10)
                    {
                        // Never seen, or gone before the first poll: this launch's count is dropped.
                        lock (_games) { if (_elevatedGames > 0) _elevatedGames--; }
                        ReportGameExit(-1, 0);
                        return;
                    }
                }
            }){ IsBackground = true }.Start();
        }

        static string Quote(string s)
        {
            if (s == null) s = "";
            return "\"" + s.Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Reads the PE header offset stored at 0x3C in the DOS header and rejects offsets outside
        /// 1 to 4096. It then requires the PE signature and the machine field for i386, 0x014C. Any
        /// read error gives false.
        /// </summary>
        static bool IsX86Executable(string path)
        {
            try
            {
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    fs.Position = 0x3C;
                    int peOffset = BitConverter.ToInt32(new byte[] { (byte)fs.ReadByte(), (byte)fs.ReadByte(), (byte)fs.ReadByte(), (byte)fs.ReadByte() }, 0);
                    if (peOffset <= 0 || peOffset > 4096) return false;
                    fs.Position = peOffset;
                    byte[] head = new byte[6];
                    fs.Read(head, 0, 6);
                    if (BitConverter.ToInt32(head, 0) != 0x00004550) return false;
                    return BitConverter.ToUInt16(head, 4) == 0x014C;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Unlike KernelDir, this uses the executable's folder when no workDir is set. A relative
        /// workDir such as Kernel is resolved against gamePath, and a folder that does not exist
        /// also falls back to the executable's folder.
        /// </summary>
        string ResolveWorkDir(string exePath)
        {
            string wd = _settings.workDir;
            if (string.IsNullOrEmpty(wd)) return Path.GetDirectoryName(exePath);
            if (!Path.IsPathRooted(wd)) wd = Path.GetFullPath(Path.Combine(_settings.gamePath, wd));
            return Directory.Exists(wd) ? wd : Path.GetDirectoryName(exePath);
        }

        /// <summary>
        /// Explicit args from settings are used verbatim. Otherwise they are built from config.ini
        /// and the locale: with gateip H and gateport P the result is --gate H:P --locale zh-Hant,
        /// and with no gate just --locale zh-Hant.
        /// </summary>
        string BuildArgs()
        {
            string args = _settings.args;
            if (string.IsNullOrEmpty(args))
            {
                string gate = ReadGate();
                args = string.IsNullOrEmpty(gate) ? "" : "--gate " + gate;
                args = args + (args.Length > 0 ? " " : "") + "--locale " + _settings.locale;
            }
            return args;
        }

        /// <summary>
        /// Reads gateip= and gateport= lines from config.ini in the system ANSI encoding, case
        /// ignored, and a later line overrides an earlier one. A port without a host gives an empty
        /// gate, and any error gives empty.
        /// </summary>
        string ReadGate()
        {
            try
            {
                string cfg = Path.Combine(_settings.gamePath, "config.ini");
                if (!File.Exists(cfg)) return "";
                string host = "", port = "";
                foreach (string raw in File.ReadAllLines(cfg, Encoding.Default))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("gateip=", StringComparison.OrdinalIgnoreCase)) host = line.Substring(7).Trim();
                    if (line.StartsWith("gateport=", StringComparison.OrdinalIgnoreCase)) port = line.Substring(9).Trim();
                }
                if (host.Length == 0) return "";
                return port.Length > 0 ? host + ":" + port : host;
            }
            catch { return ""; }
        }


        /// <summary>
        /// Runs on a thread-pool thread when a tracked client exits. The entry is matched by
        /// reference and removed under the lock; if it is already gone, for example pruned by
        /// GameRunning or cleared by an exit watcher, no exit is reported.
        /// </summary>
        void GameProcessExited(object sender, EventArgs e)
        {
            Process p = sender as Process;
            if (p == null) return;
            GameInst inst = null;
            lock (_games)
            {
                for (int i = 0; i < _games.Count; i++)
                {
                    if (object.ReferenceEquals(_games[i].Proc, p)) { inst = _games[i]; _games.RemoveAt(i); break; }
                }
            }
            if (inst == null) return;
            int code = -1;
            // Reading ExitCode can throw, in which case -1 is reported.
            try { code = p.ExitCode; } catch { }
            ReportGameExit(code, (DateTime.Now - inst.Start).TotalSeconds);
        }

        /// <summary>
        /// Counts the clients left at the time of the call, then updates the form on the UI thread.
        /// Only when none remain is the launcher shown, restored and brought to the front; the page
        /// always gets the exit code, whole seconds and remaining count.
        /// </summary>
        void ReportGameExit(int code, double seconds)
        {
            int remaining;
            lock (_games) remaining = _games.Count + _elevatedGames;
            if (remaining < 0) remaining = 0;
            Action act = delegate
            {
                if (remaining == 0)
                {
                    if (!Visible) Show();
                    WindowState = FormWindowState.Normal;
                    Activate();
                    SetForegroundWindow(Handle);
                }
                Send("game-exited", Payload("code", code, "seconds", (int)seconds, "remaining", remaining));
                AppendLog("遊戲已結束（代碼 " + code + "，遊玩 " + (int)seconds + " 秒" + (remaining > 0 ? "，仍有 " + remaining + " 個客戶端在執行" : "") + "）");
                SendState();
            };
            try
            {
                // BeginInvoke throws when the window handle does not exist; the fallback tries
                // once more after 400 ms and then gives up.
                BeginInvoke(act);
            }
            catch
            {
                // 視窗尚未建立時先略過，稍後再嘗試一次
                Timer retry = new Timer();
                retry.Interval = 400;
                retry.Tick += delegate
                {
                    retry.Stop();
                    retry.Dispose();
                    try { BeginInvoke(act); } catch { }
                };
                retry.Start();
            }
        }

        // ---------- 公告 ----------

        string NoticeUrl()
        {
            // An explicit noticeUrl wins; otherwise notice.txt next to the update URL is used,
            // with a slash added if needed, and with neither the result is empty.
            if (!string.IsNullOrEmpty(_settings.noticeUrl)) return _settings.noticeUrl.Trim();
            if (!string.IsNullOrEmpty(_settings.updateUrl))
            {
                string u = _settings.updateUrl.Trim();
                if (!u.EndsWith("/")) u += "/";
                return u + "notice.txt";
            }
            return "";
        }

        void RefreshNotice(bool manual)
        {
            // The download blocks, so it runs on the thread pool, and results reach the page
            // through Send.
            ThreadPool.QueueUserWorkItem(delegate { RefreshNoticeWorker(manual); });
        }

        void RefreshNoticeWorker(bool manual)
        {
            string url = NoticeUrl();
            if (string.IsNullOrEmpty(url))
            {
                Send("notice", Payload("text", "", "url", "", "ok", false));
                if (manual) Send("toast", Toast("尚未設定公告來源（notice.txt 網址）", "warn"));
                return;
            }
            try
            {
                using (WebClient wc = new WebClient())
                {
                    wc.Headers.Add("User-Agent", "DORDEBEX-Launcher/1.0");
                    wc.Headers.Add("Cache-Control", "no-cache");
                    // A t= value from the current ticks is appended, with & when the URL already
                    // has a query, so caches return a fresh copy.
                    string u = url + (url.IndexOf('?') >= 0 ? "&" : "?") + "t=" + DateTime.Now.Ticks;
                    byte[] raw = wc.DownloadData(u);
                    // Decoded as UTF-8 with a leading byte order mark removed.
                    string text = Encoding.UTF8.GetString(raw).TrimStart('\uFEFF').Trim();
                    string parsed = ParseNotice(text);
                    // On a Simplified Chinese system the notice is converted to Traditional
                    // characters, matching the locale set in the constructor.
                    if (_systemSimplified) parsed = ToTrad(parsed);
                    // Empty content is treated as a failure, so the catch below keeps the previous
                    // notice.
                    if (parsed.Length == 0) throw new IOException("notice.txt 沒有可用內容");
                    _noticeText = parsed;
                    _noticeFetchedAt = DateTime.Now;
                    Send("notice", Payload("text", parsed, "url", url, "ok", true));
                    AppendLog("公告已更新：" + parsed);
                }
            }
            catch (Exception ex)
            {
                AppendLog("[公告] 讀取失敗：" + ex.Message);
                Send("notice", Payload("text", _noticeText, "url", url, "ok", false));
                if (manual) Send("toast", Toast("公告讀取失敗，已保留原有內容", "warn"));
            }
        }

        /// <summary>
        /// A body starting with [ is read as a JSON array of strings or objects with a text field,
        /// and other items are dropped. If that parse fails, the text is read line by line,
        /// skipping blank lines and lines starting with #. Either way items are joined with a
        /// spaced middle dot, so the lines a, #x, an empty line and b give a · b.
        /// </summary>
        string ParseNotice(string raw)
        {
            if (raw == null) return "";
            string t = raw.Trim();
            if (t.Length == 0) return "";
            if (t.StartsWith("["))
            {
                try
                {
                    List<object> arr = _json.Deserialize<List<object>>(t);
                    List<string> items = new List<string>();
                    foreach (object o in arr)
                    {
                        if (o == null) continue;
                        if (o is string) { if (((string)o).Trim().Length > 0) items.Add(((string)o).Trim()); continue; }
                        Dictionary<string, object> e = o as Dictionary<string, object>;
                        if (e == null) continue;
                        if (e.ContainsKey("text") && e["text"] != null)
                        {
                            string s = Convert.ToString(e["text"]).Trim();
                            if (s.Length > 0) items.Add(s);
                        }
                    }
                    // An array with no usable items returns empty here instead of falling back to
                    // line mode.
                    return string.Join("\u3000·\u3000", items.ToArray());
                }
                catch { }
            }
            string[] lines = t.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            List<string> keep = new List<string>();
            foreach (string line in lines)
            {
                string s = line.Trim();
                if (s.Length == 0 || s.StartsWith("#")) continue;
                keep.Add(s);
            }
            return string.Join("\u3000·\u3000", keep.ToArray());
        }

        void StartNoticeTimer()
        {
            _noticeTimer = new Timer();
            // 600000 ms refreshes the notice every ten minutes; the timer ticks on the UI thread
            // and RefreshNotice moves the download off it.
            _noticeTimer.Interval = 600000;
            _noticeTimer.Tick += delegate { RefreshNotice(false); };
            _noticeTimer.Start();
        }

        // ---------- 其他 ----------

        void OpenUrl(string url)
        {
            // Only http and https links are opened; anything else is ignored without a message.
            if (string.IsNullOrEmpty(url)) return;
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return;
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { Send("toast", Toast("無法開啟連結：" + ex.Message, "err")); }
        }

        void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            // A close already accepted passes straight through. During an update the user must
            // confirm; on Yes the cancel flag is set, but closing continues without waiting, and
            // the background worker ends with the process.
            if (_closingConfirmed) return;
            if (_updating)
            {
                DialogResult r = MessageBox.Show(this, "更新正在進行中，關閉可能導致檔案損壞。\n仍要關閉嗎？",
                    "逍遙俠客傳 啟動器", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (r != DialogResult.Yes) { e.Cancel = true; return; }
                if (_cancel != null) _cancel.Cancel();
            }
            _closingConfirmed = true;
        }

        void AppendLog(string line)
        {
            // The lock covers only the file append; the page message is sent after it is released.
            string text = "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + line;
            // Worker threads log too; the lock keeps their appends from failing on each other.
            lock (_logLock)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_logPath));
                    File.AppendAllText(_logPath, text + "\r\n", Encoding.UTF8);
                }
                catch { }
            }
            Send("log", Payload("line", line));
        }

        /// <summary>
        /// Static so it works before the instance fields are set; it works out the day's file name
        /// for each line and writes without taking _logLock.
        /// </summary>
        static void FileWriteLog(string line)
        {
            try
            {
                string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "launcher-" + DateTime.Now.ToString("yyyyMMdd") + ".log"),
                    "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + line + "\r\n", Encoding.UTF8);
            }
            catch { }
        }
    }
}
