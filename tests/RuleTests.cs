/*
 * Checks the rules the launcher's jobs depend on, apart from the page. UpdateRuleTests runs
 * UpdateEngine against a temporary root and a test Server: version ordering, path containment,
 * plan building, rollback of manifest and patch runs, patch-list parsing and zip extraction.
 * FormRuleTests builds a LauncherForm that is never shown. It calls the form's helpers by name
 * through H.Call to check notice parsing, launch arguments, the transcode override, exe detection,
 * Big5 resource rewrites and PE header checks. Each class gets a fresh folder per test and deletes
 * it in Dispose.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

namespace DORDEBEX.Launcher.Tests
{
    /// <summary>The rules and error paths the update jobs rest on.</summary>
    public class UpdateRuleTests : IDisposable
    {
        readonly string _root = H.TempDir();
        readonly Server _srv = new Server();

        public void Dispose()
        {
            _srv.Dispose();
            try { Directory.Delete(_root, true); } catch { }
        }

        string At(string rel) { return Path.Combine(_root, rel); }

        [Fact]
        public void CompareVersion_ComparesDottedPartsAsNumbers()
        {
            // Parts compare as integers, so 1.10 beats 1.9; a missing part equals zero, so 1.0
            // equals 1; null sorts below any version.
            Assert.Equal(1, UpdateEngine.CompareVersion("1.10", "1.9"));
            Assert.Equal(0, UpdateEngine.CompareVersion("1.0", "1"));
            Assert.Equal(-1, UpdateEngine.CompareVersion(null, "0.0.1"));
        }

        [Fact]
        public void SafeCombine_KeepsPathsInsideTheRoot()
        {
            // Backslash and forward slash both resolve under the root, and the result is a full
            // path.
            Assert.Equal(Path.GetFullPath(At("Kernel/a.txt")), UpdateEngine.SafeCombine(_root, "Kernel\\a.txt", false));
            // A leading separator is trimmed, so a path rooted that way stays inside the root.
            Assert.Equal(Path.GetFullPath(At("evil.txt")), UpdateEngine.SafeCombine(_root, "/evil.txt", false));
            // Any .. that climbs out of the root throws IOException, even after first stepping
            // into Kernel.
            Assert.Throws<IOException>(() => UpdateEngine.SafeCombine(_root, "../evil.txt", false));
            Assert.Throws<IOException>(() => UpdateEngine.SafeCombine(_root, "Kernel/../../evil.txt", false));
            // An empty path throws unless the last argument is true, in which case the root itself
            // comes back.
            Assert.Throws<IOException>(() => UpdateEngine.SafeCombine(_root, "", false));
            Assert.Equal(_root, UpdateEngine.SafeCombine(_root, "", true));
        }

        UpdFile Entry(string path, byte[] content)
        {
            // Builds an entry whose size and sha256 describe content, with FullPath resolved
            // inside the root and FullUrl on the test server; tests then change the disk or the
            // server so they disagree.
            return new UpdFile { path = path, size = content.Length, sha256 = H.Sha(content), FullPath = UpdateEngine.SafeCombine(_root, path, false), FullUrl = _srv.Url + path };
        }

        [Fact]
        public void BuildPlan_TakesMissingFilesAndThoseDifferingInSizeOrHash()
        {
            byte[] want = H.U8("12345");
            // same.txt matches; size.txt has 3 bytes instead of 5; hash.txt has 5 bytes with
            // different content; gone.txt is missing. The plan keeps manifest order and drops only
            // same.txt.
            File.WriteAllBytes(At("same.txt"), want);
            File.WriteAllText(At("size.txt"), "123");
            File.WriteAllText(At("hash.txt"), "54321");
            UpdManifest m = new UpdManifest { version = "2", files = new List<UpdFile> {
                Entry("same.txt", want), Entry("size.txt", want), Entry("hash.txt", want), Entry("gone.txt", want) } };
            List<string> plan = new List<string>();
            foreach (UpdFile f in new UpdateEngine(_root, _srv.Url).BuildPlan(m, false, null, null)) plan.Add(f.path);
            Assert.Equal(new[] { "size.txt", "hash.txt", "gone.txt" }, plan);
        }

        [Fact]
        public void Apply_RollsBackEarlierFilesOnAShaMismatch()
        {
            byte[] a = H.U8("new a"), b = H.U8("new b");
            File.WriteAllText(At("a.txt"), "old a");
            _srv.Files["a.txt"] = a;
            // The server serves the 8 bytes of "tampered" for b.txt, and fb.size is set to 8, so
            // the size check passes and the SHA256 check is what fails.
            _srv.Files["b.txt"] = H.U8("tampered");
            UpdFile fb = Entry("b.txt", b);
            fb.size = 8;
            UpdManifest m = new UpdManifest { version = "2", delete = new List<string>() };
            List<UpdFile> plan = new List<UpdFile> { Entry("a.txt", a), fb };
            // a.txt is fetched first and replaces the old file; the failure on b.txt must then put
            // "old a" back and leave no b.txt at all.
            IOException e = Assert.Throws<IOException>(() => new UpdateEngine(_root, _srv.Url).Apply(m, plan, null, null));
            Assert.Contains("SHA256", e.Message);
            Assert.Equal("old a", File.ReadAllText(At("a.txt")));
            Assert.False(File.Exists(At("b.txt")));
        }

        [Fact]
        public void Apply_SkipsTheLauncherItselfAndMarksASelfUpdatePending()
        {
            byte[] exe = H.U8("new launcher");
            // An entry flagged selfUpdate is not written by Apply even though the server serves
            // new bytes; both the result and the engine report the pending self-update instead.
            File.WriteAllText(At("EvdaLin.exe"), "old");
            _srv.Files["EvdaLin.exe"] = exe;
            UpdFile f = Entry("EvdaLin.exe", exe);
            f.selfUpdate = true;
            UpdateEngine engine = new UpdateEngine(_root, _srv.Url);
            UpdateEngine.ApplyResult r = engine.Apply(new UpdManifest { version = "2", delete = new List<string>() }, new List<UpdFile> { f }, null, null);
            Assert.True(r.SelfUpdatePending && engine.PendingSelfUpdate);
            Assert.Equal("old", File.ReadAllText(At("EvdaLin.exe")));
        }

        [Fact]
        public void TryFetchPatchList_SkipsCommentsAndBadLinesAndSortsByVersion()
        {
            // The list starts with a BOM and uses CRLF. The header line is required. Lines
            // starting with # are comments, and lines with a non-numeric version, a .txt file or a
            // version alone are dropped. A line with only two fields is kept. The directory part
            // of dir/a.zip is stripped: url takes patch/ under the list's folder, and altUrl is
            // the list's folder itself. Entries come out sorted by version, 3 before 5.
            _srv.Files["p/list.txt"] = H.U8("\uFEFF[patchlist]\r\n# 5|c.zip|0\r\n5|b.zip|1\r\nx|bad.zip|0\r\n3|dir/a.zip\r\n4|notes.txt|0\r\n7\r\n");
            List<UpdateEngine.PatchEntry> list;
            string why;
            Assert.True(new UpdateEngine(_root, _srv.Url + "p/list.txt").TryFetchPatchList(out list, out why));
            Assert.Equal(2, list.Count);
            Assert.Equal(3, list[0].version);
            Assert.Equal(_srv.Url + "p/patch/a.zip", list[0].url);
            Assert.Equal(_srv.Url + "p/a.zip", list[0].altUrl);
            Assert.Equal(5, list[1].version);
            _srv.Files["p/list.txt"] = H.U8("3|a.zip|0");
            // Without the [patchlist] header the fetch fails and the reason names the missing
            // header.
            Assert.False(new UpdateEngine(_root, _srv.Url + "p/list.txt").TryFetchPatchList(out list, out why));
            Assert.Contains("[patchlist]", why);
        }

        [Fact]
        public void ExtractZip_WritesStoredAndDeflatedEntriesButNotTheLauncher()
        {
            string zip = At("p.zip");
            // The zip holds a stored file, a deflated file, the launcher exe and a directory
            // entry; a count of 2 means only the two text files were written.
            File.WriteAllBytes(zip, H.Zip("Kernel/s.txt", H.U8("stored"), false, "Kernel/GUI/d.txt", H.U8("deflated deflated"), true,
                "EvdaLin.exe", H.U8("x"), false, "Kernel/empty/", new byte[0], false));
            UpdateEngine engine = new UpdateEngine(_root, "");
            // AppliedFile is a non-public nested type, so the list ExtractZip receives is built by
            // reflection as a List of it.
            Type applied = typeof(UpdateEngine).GetNestedType("AppliedFile", System.Reflection.BindingFlags.NonPublic);
            IList list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(applied));
            int n = (int)H.Call(engine, "ExtractZip", zip, At("backup"), list, null);
            Assert.Equal(2, n);
            Assert.Equal("stored", File.ReadAllText(At("Kernel/s.txt")));
            Assert.Equal("deflated deflated", File.ReadAllText(At("Kernel/GUI/d.txt")));
            Assert.False(File.Exists(At("EvdaLin.exe")));
        }

        [Fact]
        public void ApplyPatches_RollsBackToTheOriginalWhenALaterPatchFails()
        {
            // Patches 2 and 3 apply in turn, then 4 is not a zip and throws. p.txt must return to
            // "original", not to patch 3's content, so rollback covers the whole run.
            File.WriteAllText(At("p.txt"), "original");
            _srv.Files["2.zip"] = H.Zip("p.txt", H.U8("two"), false);
            _srv.Files["3.zip"] = H.Zip("p.txt", H.U8("three"), false);
            _srv.Files["4.zip"] = H.U8("not a zip");
            List<UpdateEngine.PatchEntry> plan = new List<UpdateEngine.PatchEntry>();
            for (int v = 2; v <= 4; v++) plan.Add(new UpdateEngine.PatchEntry { version = v, fileName = v + ".zip", url = _srv.Url + v + ".zip" });
            Assert.Throws<IOException>(() => new UpdateEngine(_root, _srv.Url).ApplyPatches(plan, null, null));
            Assert.Equal("original", File.ReadAllText(At("p.txt")));
        }

        [Fact]
        public void ProgressPercent_IsCappedAndZeroWithoutATotal()
        {
            // 512 of 1024 gives 50; 2048 of 1024 would be 200 and is capped at 100; a total of 0
            // gives 0.
            Assert.Equal(50, new ProgressInfo { done = 512, total = 1024 }.percent);
            Assert.Equal(100, new ProgressInfo { done = 2048, total = 1024 }.percent);
            Assert.Equal(0, new ProgressInfo { done = 10, total = 0 }.percent);
        }
    }

    /// <summary>The rules LauncherForm's jobs rest on, on a form built but not shown.</summary>
    public class FormRuleTests : IDisposable
    {
        readonly string _game = H.GameDir();
        LauncherForm _form;

        public FormRuleTests()
        {
            // Built with only gamePath and autoUpdate off, and never shown.
            _form = H.Form(new Dictionary<string, object> { { "gamePath", _game }, { "autoUpdate", false } });
        }

        public void Dispose()
        {
            _form.Dispose();
            try { Directory.Delete(_game, true); } catch { }
        }

        /// <summary>
        /// Tests change this settings object directly and then call the helper that reads it.
        /// </summary>
        LauncherSettings Settings { get { return (LauncherSettings)H.Get(_form, "_settings"); } }

        [Fact]
        public void ParseNotice_ReadsJsonArraysAndPlainLines()
        {
            // Null, blank and objects without text are skipped, and strings and text fields are
            // joined with the same separator the page uses.
            Assert.Equal("一\u3000·\u3000二", H.Call(_form, "ParseNotice", "[\"一\", null, \" \", {\"text\": \"二\"}, {\"x\": 1}]"));
            // Plain text drops # lines and empty lines and trims the rest.
            Assert.Equal("第一行\u3000·\u3000第二行", H.Call(_form, "ParseNotice", "# 註解\r\n第一行\r\n\r\n  第二行  "));
            // Text that starts with [ but is not valid JSON falls back to being a plain line.
            Assert.Equal("[壞掉的 JSON", H.Call(_form, "ParseNotice", "[壞掉的 JSON"));
        }

        [Fact]
        public void BuildArgs_UsesSettingsArgsElseTheGateFromConfigIni()
        {
            // With no config.ini, or with only gateport, no --gate is added; a gate needs both
            // keys.
            Assert.Equal("--locale zh-Hant", H.Call(_form, "BuildArgs"));
            File.WriteAllText(Path.Combine(_game, "config.ini"), "gateport=1\r\n");
            Assert.Equal("--locale zh-Hant", H.Call(_form, "BuildArgs"));
            File.WriteAllText(Path.Combine(_game, "config.ini"), "GATEIP=host-a\r\ngateip = x\r\n gateip=host-b \r\ngateport=7100\r\n");
            // Keys match without regard to case and values are trimmed, and the last gateip line
            // wins, giving host-b:7100.
            Assert.Equal("--gate host-b:7100 --locale zh-Hant", H.Call(_form, "BuildArgs"));
            // A non-empty args setting replaces the built arguments entirely.
            Settings.args = "-direct";
            Assert.Equal("-direct", H.Call(_form, "BuildArgs"));
        }

        [Fact]
        public void LoadTranscodeOverride_AcceptsBoolsAndBoolStringsOnly()
        {
            // Accepted values are a JSON bool or the strings "true"/"false". "maybe", an empty
            // file, broken JSON and a missing key all leave null.
            string[] files = { "{\"transcode\": true}", "{\"transcode\": \"false\"}", "{\"transcode\": \"maybe\"}", "", "{oops", "{}" };
            bool?[] want = { true, false, null, null, null, null };
            for (int i = 0; i < files.Length; i++)
            {
                File.WriteAllText(H.TranscodePath, files[i]);
                // Resetting to true before each call makes a null result prove the helper
                // overwrote the value.
                Settings.transcode = true;
                H.Call(_form, "LoadTranscodeOverride");
                Assert.Equal(want[i], Settings.transcode);
            }
        }

        [Fact]
        public void DetectExe_PrefersKnownNamesThenAnyExeButTheLauncher()
        {
            string d = Path.Combine(_game, "d");
            Directory.CreateDirectory(d);
            // An empty folder, or one holding only the launcher, gives ""; otherwise any other exe
            // is taken, but PalLogin.exe wins over game.exe and other.exe.
            Assert.Equal("", H.Call(_form, "DetectExe", d));
            File.WriteAllText(Path.Combine(d, "EvdaLin.exe"), "");
            Assert.Equal("", H.Call(_form, "DetectExe", d));
            File.WriteAllText(Path.Combine(d, "other.exe"), "");
            Assert.Equal("other.exe", H.Call(_form, "DetectExe", d));
            File.WriteAllText(Path.Combine(d, "game.exe"), "");
            File.WriteAllText(Path.Combine(d, "PalLogin.exe"), "");
            Assert.Equal("PalLogin.exe", H.Call(_form, "DetectExe", d));
        }

        [Fact]
        public void SyncGameTitle_RewritesOnlyTitleEntriesInBig5()
        {
            // Code page 950 is Big5; the resource files are read and compared as Big5 bytes.
            Encoding big5 = Encoding.GetEncoding(950);
            string kernel = Path.Combine(_game, "Kernel");
            Directory.CreateDirectory(Path.Combine(kernel, "Language"));
            string xml = Path.Combine(kernel, "Language", "Interface.xml");
            // Entries with id 960 and 10005 written as id = "…" are rewritten to the title. id 11
            // is kept, and so is a 960 entry written without spaces around the equals sign.
            File.WriteAllBytes(xml, big5.GetBytes("<str id = \"960\">舊名</str>\r\n<str id = \"11\">保留</str>\r\n<str id = \"10005\">舊</str>\r\n<str id=\"960\">別式</str>"));
            Settings.title = "新俠客";
            // GBK mode too: the resources are restored to Big5 just before.
            H.Call(_form, "SyncGameTitle", kernel, true);
            Assert.Equal("<str id = \"960\">新俠客</str>\r\n<str id = \"11\">保留</str>\r\n<str id = \"10005\">新俠客</str>\r\n<str id=\"960\">別式</str>",
                big5.GetString(File.ReadAllBytes(xml)));
        }

        [Fact]
        public void SyncUiCopy_ReplacesTheCopyrightLineOfItsSection()
        {
            Encoding big5 = Encoding.GetEncoding(950);
            string kernel = Path.Combine(_game, "Kernel");
            Directory.CreateDirectory(Path.Combine(kernel, "GUI"));
            string ui = Path.Combine(kernel, "GUI", "UI079.txt");
            File.WriteAllBytes(ui, big5.GetBytes("[lbOther]\r\nlabelText = 其他\r\n[lbCopy2026]\r\nlabelText = 舊版權\r\nx = 1\r\n"));
            H.Call(_form, "SyncUiCopy", kernel, false);
            Assert.Equal("[lbOther]\r\nlabelText = 其他\r\n[lbCopy2026]\r\nlabelText = (C) 2026 逍遙俠客傳 Online \u3000版權所有\r\nx = 1\r\n",
                big5.GetString(File.ReadAllBytes(ui)));
        }

        [Fact]
        public void IsX86Executable_ReadsThePeMachineField()
        {
            // Builds a 0x200-byte file starting with MZ, with the header offset stored at 0x3C.
            // The signature goes at that offset and the machine field four bytes after it. 0x014C
            // is the PE i386 machine value and 0x8664 is AMD64.
            Func<int, ushort, string, bool> pe = delegate(int offset, ushort machine, string sig)
            {
                byte[] b = new byte[0x200];
                b[0] = (byte)'M'; b[1] = (byte)'Z';
                BitConverter.GetBytes(offset).CopyTo(b, 0x3C);
                // The header is written only when it fits in the buffer; with an offset of 5000 it
                // points past the end of the file.
                if (offset > 0 && offset < 0x1F0)
                {
                    Encoding.ASCII.GetBytes(sig).CopyTo(b, offset);
                    BitConverter.GetBytes(machine).CopyTo(b, offset + 4);
                }
                string f = Path.Combine(_game, Guid.NewGuid().ToString("N") + ".exe");
                File.WriteAllBytes(f, b);
                return (bool)H.Call(typeof(LauncherForm), "IsX86Executable", f);
            };
            // Only a PE signature with the i386 machine passes; AMD64, an NE signature and an
            // offset past the end all return false.
            Assert.True(pe(0x80, 0x014C, "PE\0\0"));
            Assert.False(pe(0x80, 0x8664, "PE\0\0"));
            Assert.False(pe(0x80, 0x014C, "NE\0\0"));
            Assert.False(pe(5000, 0x014C, "PE\0\0"));
        }
    }
}
