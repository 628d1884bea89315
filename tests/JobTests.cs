/*
 * Drives LauncherForm end to end: each fact builds a form through H.Form or the default
 * constructor, points it at a fresh game folder and an in-process Server, and sends it the page's
 * clicks through H.Click. Results are read back from three places: the strings the page shows, the
 * files left in the game folder, and the Server's request list. Every test owns its own Server and
 * folder. Teardown runs in a fixed order: settle and dispose the form, stop the server, then
 * delete the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace DORDEBEX.Launcher.Tests
{
    /// <summary>
    /// One test a job: LauncherForm built as Program builds it, shown, the page's clicks handed to
    /// it, and what the page shows and what changed on disk checked.
    /// </summary>
    public class JobTests : IDisposable
    {
        /// <summary>
        /// One server per test: Files maps a relative path to the bytes it serves, and Requests is
        /// asserted on to prove a file was or was not fetched.
        /// </summary>
        readonly Server _srv = new Server();
        readonly string _game = H.GameDir();
        /// <summary>
        /// Set by Open or by a test directly; Dispose only touches it while it is non-null and not
        /// yet disposed, so a test that closes the window itself needs no extra cleanup.
        /// </summary>
        LauncherForm _form;

        public void Dispose()
        {
            if (_form != null && !_form.IsDisposed)
            {
                // The form's _updating flag is handed to H.Pump before disposal so the form is not
                // torn down while an update job it started may still be running.
                H.Pump(delegate { return !(bool)H.Get(_form, "_updating"); }, 20000);
                _form.Dispose();
            }
            _srv.Dispose();
            // Cleanup errors are swallowed so a file still held open in the game folder cannot
            // turn a passing test into a failure.
            try { Directory.Delete(_game, true); } catch { }
        }

        /// <summary>Shows the launcher on the game folder and the test server, and waits for "ready".</summary>
        LauncherForm Open(params object[] kv)
        {
            // Every URL points at the test server, and auto update and minimize-on-launch are off,
            // so nothing starts on ready unless a test asks for it.
            Dictionary<string, object> s = new Dictionary<string, object> {
                { "gamePath", _game }, { "updateUrl", _srv.Url }, { "noticeUrl", _srv.Url + "notice.txt" },
                { "autoUpdate", false }, { "minimizeOnLaunch", false } };
            // kv is read as key/value pairs that add or override settings, e.g. Open("autoUpdate",
            // true) sets s["autoUpdate"] = true; a trailing key with no value is ignored because i
            // + 1 must stay in range.
            for (int i = 0; i + 1 < kv.Length; i += 2) s[(string)kv[i]] = kv[i + 1];
            _form = H.Form(s, "{\"transcode\": false}");
            _form.Show();
            // The form counts as ready once its X coordinate is above -4000, the point the
            // assertion message calls placed.
            Assert.True(H.Pump(delegate { return _form.Location.X > -4000; }), "window placed on ready");
            return _form;
        }

        /// <summary>
        /// Both read the text currently shown for the status line and the toast, and are polled by
        /// the lambdas below.
        /// </summary>
        string Status { get { return H.Shown(_form, "_status"); } }
        string Toast { get { return H.Shown(_form, "_toast"); } }
        string Game(string rel) { return Path.Combine(_game, rel); }

        [Fact]
        public void Start_WritesDefaultSettingsAndShowsThePageOnReady()
        {
            // Deleting the settings file first makes the parameterless constructor write defaults,
            // which are then read back; the doubled backslashes in the expected exeName are JSON
            // escaping of Kernel\Pal.exe.
            File.Delete(H.SettingsPath);
            _form = new LauncherForm();
            Assert.False(_form.Aborted);
            string json = File.ReadAllText(H.SettingsPath);
            Assert.Contains("\"exeName\":\"Kernel\\\\Pal.exe\"", json);
            Assert.Contains("\"autoUpdate\":true", json);
            _form.Show();
            Assert.True(H.Pump(delegate { return _form.Location.X > -4000; }));
            Assert.Equal("1.5.0", H.Shown(_form, "_launcherVersion"));
        }

        [Fact]
        public void Notice_ShowsTheServersNoticeAndKeepsItWhenARefreshFails()
        {
            // The notice is a JSON array mixing a plain string and an object with a text field;
            // the page joins the parts with an ideographic space, a middle dot and another
            // ideographic space.
            _srv.Files["notice.txt"] = H.U8("[\"維護公告\", {\"text\": \"新活動\"}]");
            Open();
            Assert.True(H.Pump(delegate { return H.Shown(_form, "_notice") == "維護公告\u3000·\u3000新活動"; }));
            // Removing the file makes the refresh fail, so the toast must report the failure while
            // the notice shown before stays unchanged.
            _srv.Files.Remove("notice.txt");
            H.Click(_form, "refreshNotice");
            Assert.True(H.Pump(delegate { return Toast == "公告讀取失敗，已保留原有內容"; }));
            Assert.Equal("維護公告\u3000·\u3000新活動", H.Shown(_form, "_notice"));
        }

        [Fact]
        public void UpdatePatchList_OnReadyAppliesTheNewerPatchesInOrder()
        {
            // The list is out of order and the state file says version 1, so only 2 and 3 are
            // newer and patch/1.zip must never be requested. Patch 2 is served under patch/ and
            // patch 3 beside the list, which exercises both download locations.
            _srv.Files["list.txt"] = H.U8("[patchlist]\n3|3.zip|0\n1|1.zip|0\n2|2.zip|0\n");
            // Patch 2 writes p.txt and two.txt, patch 3 overwrites p.txt; reading "three" back
            // proves 3 ran after 2.
            _srv.Files["patch/2.zip"] = H.Zip("Kernel/GUI/p.txt", H.U8("two"), true, "Kernel/GUI/two.txt", H.U8("2"), false);
            _srv.Files["3.zip"] = H.Zip("Kernel/GUI/p.txt", H.U8("three"), false);
            File.WriteAllText(Game("launcher-state.json"), "{\"version\":\"1\"}");
            // autoUpdate is on, so the patch run starts on ready without any click.
            Open("updateUrl", _srv.Url + "list.txt", "autoUpdate", true);
            Assert.True(H.Pump(delegate { return Status.StartsWith("更新完成"); }, 20000), Status);
            Assert.Equal("three", File.ReadAllText(Game("Kernel/GUI/p.txt")));
            Assert.True(File.Exists(Game("Kernel/GUI/two.txt")));
            Assert.DoesNotContain("patch/1.zip", _srv.Requests);
            // The state file must end up at the highest version applied, 3.
            Assert.Contains("\"version\":\"3\"", File.ReadAllText(Game("launcher-state.json")));
        }

        [Fact]
        public void UpdateManifest_ReplacesChangedFilesAndDeletesListedOnes()
        {
            byte[] a = H.U8("new a");
            // The manifest names old.txt for deletion and carries one changed file, data/a.txt,
            // whose local copy holds different content.
            _srv.Files["manifest.json"] = H.Manifest("2.0", new[] { "old.txt" }, "data/a.txt", a);
            _srv.Files["data/a.txt"] = a;
            Directory.CreateDirectory(Game("data"));
            File.WriteAllText(Game("data/a.txt"), "old a");
            File.WriteAllText(Game("old.txt"), "x");
            Open();
            H.Click(_form, "checkUpdate");
            Assert.True(H.Pump(delegate { return Status.StartsWith("更新完成"); }, 20000), Status);
            Assert.Equal("new a", File.ReadAllText(Game("data/a.txt")));
            Assert.False(File.Exists(Game("old.txt")));
            Assert.Contains("\"version\":\"2.0\"", File.ReadAllText(Game("launcher-state.json")));
        }

        [Fact]
        public void CancelUpdate_StopsTheDownloadAndLeavesTheClientAlone()
        {
            // A 300000-byte file served through Slow keeps the download running long enough for
            // the cancel click to land while the status reads as downloading.
            byte[] big = new byte[300000];
            _srv.Files["manifest.json"] = H.Manifest("2.0", null, "big.bin", big);
            _srv.Files["big.bin"] = big;
            _srv.Slow = "big.bin";
            Open();
            H.Click(_form, "checkUpdate");
            Assert.True(H.Pump(delegate { return Status == "正在下載…"; }));
            H.Click(_form, "cancelUpdate");
            Assert.True(H.Pump(delegate { return Status == "更新已取消"; }), Status);
            // Cancel must leave neither a partial file nor a state file, so a later check still
            // sees the client as not updated.
            Assert.False(File.Exists(Game("big.bin")));
            Assert.False(File.Exists(Game("launcher-state.json")));
        }

        [Fact]
        public void Repair_RefetchesOnlyTheFilesThatFailVerify()
        {
            byte[] a = H.U8("good a"), b = H.U8("good b");
            _srv.Files["manifest.json"] = H.Manifest("1.0", null, "a.txt", a, "b.txt", b);
            _srv.Files["a.txt"] = a;
            _srv.Files["b.txt"] = b;
            // a.txt already matches the manifest and b.txt does not, so repair must fetch only
            // b.txt; a.txt being absent from Requests shows it was verified locally.
            File.WriteAllBytes(Game("a.txt"), a);
            File.WriteAllText(Game("b.txt"), "bad!!!");
            Open();
            H.Click(_form, "repair");
            Assert.True(H.Pump(delegate { return Status.StartsWith("修復完成"); }, 20000), Status);
            Assert.Equal("good b", File.ReadAllText(Game("b.txt")));
            Assert.DoesNotContain("a.txt", _srv.Requests);
        }

        [Fact]
        public void StartGame_LaunchesTheClientWithGateArgsAndReportsItsExit()
        {
            // The keys differ in case (GateIP, gateport), and a Big5 backup exists under
            // Kernel/_big5_backup/GUI that must be back in Kernel/GUI before the client starts.
            File.WriteAllText(Game("config.ini"), "[net]\r\nGateIP=127.0.0.1\r\ngateport=7100\r\n");
            Directory.CreateDirectory(Game("Kernel/_big5_backup/GUI"));
            File.WriteAllText(Game("Kernel/_big5_backup/GUI/UI001.txt"), "big5");
            Open();
            H.Click(_form, "startGame");
            string started = Game("Kernel/pal-started.txt");
            // pal-started.txt is written by the launched client; waiting for its cwd line means
            // the file is complete before it is read.
            Assert.True(H.Pump(delegate { return File.Exists(started) && File.ReadAllText(started).Contains("cwd"); }));
            Assert.Equal("遊戲啟動中…", H.Shown(_form, "_overlay"));
            string text = File.ReadAllText(started);
            Assert.Contains("args: --gate 127.0.0.1:7100 --locale zh-Hant", text);
            Assert.Equal("big5", File.ReadAllText(Game("Kernel/GUI/UI001.txt")));
            // The client's working directory must be the full path of the Kernel folder.
            Assert.Contains("cwd: " + Path.GetFullPath(Game("Kernel")), text);
            Assert.True(H.Pump(delegate { return Status.StartsWith("遊戲已結束（代碼 0"); }, 15000), Status);
        }

        [Fact]
        public void Transcode_SwitchSavesTheOppositeValue()
        {
            Open();
            // Open passes a transcode override of false, so one click of the switch must turn it
            // on, show the matching toast and save true to the override file.
            H.Click(_form, "setTranscode");
            Assert.True(H.Pump(delegate { return Toast == "文字轉碼已開啟"; }));
            Assert.Contains("\"transcode\": true", File.ReadAllText(H.TranscodePath));
        }

        [Fact]
        public void Links_OnlyHttpReachesTheShell()
        {
            // siteUrl is a file URL and discordUrl an http URL to a local port; the two link
            // buttons are clicked as openUrl:file and openUrl:http.
            Open("siteUrl", "file:///etc/passwd", "discordUrl", "http://127.0.0.1:9/invite");
            H.Click(_form, "openUrl:file");
            // After one round of message processing the file link must not have produced any
            // toast, showing it never reached the shell.
            Application.DoEvents();
            Assert.Equal("", Toast);
            // No browser is registered on this machine, so the shell's refusal shows up as a toast.
            H.Click(_form, "openUrl:http");
            Assert.True(H.Pump(delegate { return Toast.StartsWith("無法開啟連結"); }));
        }

        [Fact]
        public void Window_CloseButtonClosesTheLauncherWhenIdle()
        {
            Open();
            // With no job running, the close button disposes the form; Dispose then skips it
            // because IsDisposed is true.
            H.Click(_form, "close");
            Assert.True(H.Pump(delegate { return _form.IsDisposed; }));
        }

        [Fact]
        public void Log_LinesReachThePageAndTheDailyFile()
        {
            _srv.Files["notice.txt"] = H.U8("今日公告");
            Open();
            // The view's _log list is fetched once and the same list object is polled until the
            // notice line arrives.
            List<string> shown = (List<string>)H.Get(H.View(_form), "_log");
            Assert.True(H.Pump(delegate { return shown.Contains("公告已更新：今日公告"); }));
            // The daily file is named from the local date as yyyyMMdd, and each line ends in CRLF
            // after a bracketed prefix.
            string file = Path.Combine(H.AppDir, "logs", "launcher-" + DateTime.Now.ToString("yyyyMMdd") + ".log");
            Assert.Contains("] 公告已更新：今日公告\r\n", File.ReadAllText(file));
        }
    }
}
