/*
 * Keeps a game folder in step with an update server, either by a JSON manifest of whole files or
 * by a list of numbered zip patches, and records the installed version in launcher-state.json
 * under the root. The manifest path runs FetchManifest, then BuildPlan or Verify, then Apply. The
 * patch path runs TryFetchPatchList, then BuildPatchPlan, then ApplyPatches. Both write downloads
 * under .update\tmp, copy each file they overwrite or delete into a timestamped folder under
 * .update\backup, and on any exception replay that record in reverse to restore the folder before
 * rethrowing. _root, _updateUrl and ClientVersion are shared by every step, so SetRoot or
 * SetUpdateUrl must not be called while an update is running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace DORDEBEX.Launcher {
    // 更新引擎：下載 / SHA256 校驗 / 替換 / 回滾
    public class UpdateEngine {
        /// <summary>
        /// Game folder that every manifest or zip path is resolved inside by SafeCombine. The
        /// constructor stores it as given, while SetRoot trims trailing backslashes first.
        /// </summary>
        private string _root;
        /// <summary>
        /// Server address, always either empty or ending in "/" after NormalizeUrl, so
        /// FetchManifest can append "manifest.json" directly.
        /// </summary>
        private string _updateUrl;
        private string _statePath;
        /// <summary>
        /// Installed version text: "0.0.0" until a state file supplies one. It is compared
        /// numerically by BuildPatchPlan and ApplyPatches through ParseInt, which yields 0 for
        /// dotted values such as "0.0.0".
        /// </summary>
        public string ClientVersion { get; private set; }
        /// <summary>
        /// Set to true only by Apply when a manifest entry marked selfUpdate was downloaded and
        /// verified but not installed.
        /// </summary>
        public bool PendingSelfUpdate { get; private set; }
        /// <summary>
        /// Receives every log line; it is called on whatever thread runs the update, and nothing is
        /// logged while it is null.
        /// </summary>
        public System.Action<string> LogSink;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();

        public string UpdateUrl { get { return _updateUrl; } }
        public string RootDir { get { return _root; } }

        /// <summary>
        /// Reads any saved version from the given folder before returning, so ClientVersion is
        /// ready as soon as the object exists.
        /// </summary>
        public UpdateEngine(string rootDir, string updateUrl) {
            _root = rootDir;
            _updateUrl = NormalizeUrl(updateUrl);
            _statePath = Path.Combine(_root, "launcher-state.json");
            ClientVersion = "0.0.0";
            LoadState();
            // Reset after LoadState so a new instance never starts with a self-update flagged.
            PendingSelfUpdate = false;
        }

        public void SetUpdateUrl(string url) {
            _updateUrl = NormalizeUrl(url);
        }

        // 切換遊戲目錄：狀態檔跟著換，ClientVersion 先歸零再讀當前目錄的 launcher-state.json
        // （換目錄後舊目錄的版本號不能帶過來，否則會誤判為「已是最新」）
        public void SetRoot(string rootDir) {
            if (string.IsNullOrEmpty(rootDir)) return;
            // Trimming makes "C:\Game\" and "C:\Game" count as the same folder in the comparison
            // below.
            rootDir = rootDir.TrimEnd('\\');
            // The same folder returns early, so the version already in memory is neither reset nor
            // reread.
            if (_root != null && _root.Equals(rootDir, StringComparison.OrdinalIgnoreCase)) return;
            _root = rootDir;
            _statePath = Path.Combine(_root, "launcher-state.json");
            ClientVersion = "0.0.0";
            LoadState();
            Log("遊戲目錄：" + _root);
        }

        /// <summary>
        /// Returns "" for null or whitespace. Otherwise it trims the text and adds one trailing
        /// slash when there is none.
        /// </summary>
        private static string NormalizeUrl(string url) {
            if (url == null) return "";
            url = url.Trim();
            if (url.Length == 0) return "";
            if (!url.EndsWith("/")) url += "/";
            return url;
        }

        public void Log(string msg) {
            if (LogSink != null) LogSink(msg);
        }

        // ---------- launcher-state.json ----------
        private class StateFile {
            /// <summary>
            /// Lower-case property names match the JSON keys written by SaveState and read by
            /// LoadState.
            /// </summary>
            public string version { get; set; }
            public string updatedAt { get; set; }
            public string note { get; set; }
        }

        /// <summary>
        /// A missing file leaves ClientVersion unchanged, as does a file whose version is empty.
        /// Read or parse errors are logged rather than thrown, so a damaged state file never stops
        /// startup.
        /// </summary>
        public void LoadState() {
            try {
                if (!File.Exists(_statePath)) return;
                string raw = File.ReadAllText(_statePath, Encoding.UTF8);
                var obj = _json.Deserialize<StateFile>(raw);
                // Only a non-empty version replaces the current value, so an empty field keeps the
                // "0.0.0" default.
                if (obj != null && !string.IsNullOrEmpty(obj.version)) ClientVersion = obj.version;
            } catch (Exception ex) {
                Log("[警告] 讀取版本狀態失敗：" + ex.Message);
            }
        }

        public void SaveState(string version, string note) {
            // ClientVersion is updated in memory even if the write below fails, so the current
            // session treats the update as installed.
            ClientVersion = version;
            // updatedAt is local time as "yyyy-MM-dd HH:mm:ss". A null note is stored as an empty
            // string.
            var obj = new StateFile { version = version, updatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), note = note ?? "" };
            try {
                File.WriteAllText(_statePath, _json.Serialize(obj), Encoding.UTF8);
            } catch (Exception ex) {
                Log("[警告] 寫入版本狀態失敗：" + ex.Message);
            }
        }

        // ---------- manifest 讀取 ----------
        public UpdManifest FetchManifest() {
            // Every failure reaches the caller as IOException, including no URL, an unreachable
            // server, a missing version, a path that escapes the root, or a malformed body. On
            // success every file entry has FullPath and FullUrl filled in, and delete is non-null,
            // which Apply relies on.
            if (string.IsNullOrEmpty(_updateUrl)) throw new IOException("尚未設定更新伺服器位址");
            string url = _updateUrl + "manifest.json";
            Log("讀取更新清單：" + url);

            string err;
            // DownloadSmall tries twice, the second time with a cache-busting query. err carries
            // both messages when both attempts fail.
            byte[] data = DownloadSmall(url, out err);
            if (data == null) throw new IOException("連線更新伺服器失敗（" + err + "）");

            string body;
            UpdManifest m;
            try {
                // The BOM is stripped before decoding so the deserializer sees the JSON text from
                // its first brace.
                body = Encoding.UTF8.GetString(UnwrapBom(data));
                m = _json.Deserialize<UpdManifest>(body);
                if (m == null || string.IsNullOrEmpty(m.version)) throw new IOException("更新清單格式不正確（缺少 version）");

                m.ManifestUrl = url;
                m.Raw = body;
                // 檔案實際來源基底網址（baseUrl 可指到另一台檔案伺服器）
                Uri srcBase;
                if (!string.IsNullOrEmpty(m.baseUrl)) {
                    string b = m.baseUrl;
                    if (!b.EndsWith("/")) b += "/";
                    if (!Uri.TryCreate(b, UriKind.Absolute, out srcBase)) srcBase = new Uri(new Uri(url), b);
                } else {
                    srcBase = new Uri(url);
                }
                if (m.files != null) {
                    foreach (var f in m.files) {
                        // SafeCombine throws for an empty, rooted or escaping path, so one bad
                        // entry rejects the whole manifest before anything is downloaded.
                        f.FullPath = SafeCombine(_root, f.path, false);
                        // An entry's own url overrides its path for downloading only; FullPath is
                        // always built from path.
                        string rel = string.IsNullOrEmpty(f.url) ? f.path : f.url;
                        f.FullUrl = new Uri(srcBase, rel).ToString();
                    }
                }
                if (m.delete == null) m.delete = new List<string>();
                Log("伺服器版本 " + m.version + "，檔案 " + (m.files == null ? 0 : m.files.Count) + " 個");
            } catch (IOException) {
                // IOExceptions raised above already carry a readable message and are passed on
                // unchanged. Anything else is wrapped below.
                throw;
            } catch (Exception ex) {
                throw new IOException("更新清單解析失敗（" + ex.Message + "）", ex);
            }
            return m;
        }

        private static byte[] UnwrapBom(byte[] data) {
            if (data == null) return new byte[0];
            // Removes only the three-byte UTF-8 byte order mark. Any other leading bytes are
            // returned untouched.
            if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF) {
                byte[] stripped = new byte[data.Length - 3];
                Array.Copy(data, 3, stripped, 0, stripped.Length);
                return stripped;
            }
            return data;
        }

        private static WebClient NewWebClient() {
            var wc = new WebClient();
            wc.Headers.Add("User-Agent", "DORDEBEX-Launcher/1.0");
            // Any exception from setting the proxy credentials is swallowed, so the client is
            // returned either way.
            try { wc.Proxy.Credentials = CredentialCache.DefaultCredentials; } catch { }
            return wc;
        }

        // 以 8KB 分塊讀入記憶體
        private static byte[] DownloadBytes(string url, int timeoutMs, out string error) {
            // The same timeout applies to connecting and to each read. The whole body is buffered
            // in memory, so this is used only for small text such as the manifest and the patch
            // list. Any failure returns null and puts the exception message in error.
            error = "";
            try {
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "GET";
                req.UserAgent = "DORDEBEX-Launcher/1.0";
                req.Timeout = timeoutMs;
                req.ReadWriteTimeout = timeoutMs;
                req.Headers.Add("Cache-Control", "no-cache");
                req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (Stream src = resp.GetResponseStream())
                using (var ms = new MemoryStream()) {
                    byte[] buf = new byte[8192];
                    int n;
                    while ((n = src.Read(buf, 0, buf.Length)) > 0) ms.Write(buf, 0, n);
                    return ms.ToArray();
                }
            } catch (Exception ex) {
                error = ex.Message;
                return null;
            }
        }

        private static byte[] DownloadSmall(string url, out string error) {
            // The first attempt allows 15 s; the retry allows 12 s.
            byte[] bytes = DownloadBytes(url, 15000, out error);
            if (bytes != null) return bytes;
            string retryError;
            // The retry adds a "t=" query parameter set to the current tick count. "?" or "&" is
            // chosen by whether the URL already has a query, so the request cannot be answered
            // from a cache.
            bytes = DownloadBytes(url + (url.IndexOf('?') >= 0 ? "&" : "?") + "t=" + DateTime.Now.Ticks, 12000, out retryError);
            if (bytes != null) { error = ""; return bytes; }
            // Both messages are kept so the caller can report why each attempt failed.
            error += " / 帶參數重試：" + retryError;
            return null;
        }

        // ---------- 比對 plan ----------
        public List<UpdFile> BuildPlan(UpdManifest m, bool fullVerify, Action<ProgressInfo> progress, CancelFlag cancel) {
            // Returns the manifest entries that must be downloaded, in manifest order. A file is
            // needed when it is missing, when a positive manifest size differs from its length, or
            // when its SHA256 differs from a non-empty sha256. A file with an empty sha256 and a
            // matching or unknown size is always kept.
            var plan = new List<UpdFile>();
            if (m == null || m.files == null) return plan;

            long totalBytes = 0;
            // Negative sizes count as 0 so the progress total cannot shrink.
            foreach (var f in m.files) totalBytes += Math.Max(0, f.size);
            long checkedBytes = 0;
            foreach (var f in m.files) {
                if (cancel != null) cancel.ThrowIfCancelled();
                // Progress is reported before each file with done equal to the bytes checked so
                // far, so the last report stops one file short of total.
                if (progress != null) progress(new ProgressInfo { phase = "check", file = f.path, done = checkedBytes, total = totalBytes });

                bool need = false;
                if (!File.Exists(f.FullPath)) {
                    need = true;
                } else {
                    var fi = new FileInfo(f.FullPath);
                    // The cheap length check comes first; a size mismatch skips hashing entirely.
                    if (f.size > 0 && fi.Length != f.size) need = true;
                    else if (fullVerify || f.selfUpdate) {
                        // 啟動器自身必須校驗 hash
                        string hash = Sha256File(f.FullPath);
                        if (!string.IsNullOrEmpty(f.sha256) && !hash.Equals(f.sha256, StringComparison.OrdinalIgnoreCase)) need = true;
                    } else {
                        string hash = Sha256File(f.FullPath);
                        if (!string.IsNullOrEmpty(f.sha256) && !hash.Equals(f.sha256, StringComparison.OrdinalIgnoreCase)) need = true;
                    }
                }
                if (need) { plan.Add(f); Log((File.Exists(f.FullPath) ? "需更新 " : "缺少檔案 ") + f.path); }
                // Counted whether or not the file joins the plan, so progress tracks the manifest
                // rather than the plan.
                checkedBytes += Math.Max(0, f.size);
            }
            return plan;
        }

        // ---------- 整包校驗（不修復，只回報缺少/損毀的檔案） ----------
        public List<string> Verify(UpdManifest m, Action<ProgressInfo> progress, CancelFlag cancel) {
            // Returns the manifest paths that are missing or whose SHA256 differs from a non-empty
            // expected hash. Size is not checked here, and nothing is written. Unlike BuildPlan,
            // progress is reported after each file.
            var bad = new List<string>();
            if (m == null || m.files == null) return bad;
            long totalBytes = 0;
            foreach (var f in m.files) totalBytes += Math.Max(0, f.size);
            long done = 0;
            foreach (var f in m.files) {
                if (cancel != null) cancel.ThrowIfCancelled();
                if (!File.Exists(f.FullPath)) { bad.Add(f.path); }
                else {
                    string hash = Sha256File(f.FullPath);
                    if (!string.IsNullOrEmpty(f.sha256) && !hash.Equals(f.sha256, StringComparison.OrdinalIgnoreCase)) bad.Add(f.path);
                }
                done += Math.Max(0, f.size);
                if (progress != null) progress(new ProgressInfo { phase = "verify", file = f.path, done = done, total = totalBytes });
            }
            return bad;
        }

        // ---------- 下載、替換、回滾 ----------
        public ApplyResult Apply(UpdManifest m, List<UpdFile> plan, Action<ProgressInfo> progress, CancelFlag cancel) {
            // Work happens in this order for each planned file: download to a uniquely named .part
            // file, check the hash, back up the current file, then copy over it. After that the
            // manifest's delete list is processed. On success the .update tree is removed, backups
            // included. On any failure the changes are rolled back and the exception propagates.
            // ClientVersion is not changed here.
            var result = new ApplyResult();
            if (plan == null || plan.Count == 0) return result;

            string tmp = Path.Combine(_root, ".update", "tmp");
            // Backup folders are named by the second the update starts, for example
            // "20240101_120000", so names sort in time order.
            string backup = Path.Combine(_root, ".update", "backup", DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            Directory.CreateDirectory(tmp);

            long totalBytes = 0;
            // Each file counts at least 1024 bytes. Sizes 0 and 5000 give a total of 6024, so
            // empty or unsized entries still move the bar.
            foreach (var f in plan) totalBytes += Math.Max(1024, f.size);
            long doneBytes = 0;
            var applied = new List<AppliedFile>();
            int appliedCount = 0;

            try {
                foreach (var f in plan) {
                    if (cancel != null) cancel.ThrowIfCancelled();
                    string tmpFile = Path.Combine(tmp, "dl_" + Guid.NewGuid().ToString("N") + ".part");
                    DownloadFile(f.FullUrl, tmpFile, f.size, f.path, doneBytes, totalBytes, progress, cancel);

                    string hash = Sha256File(tmpFile);
                    // The hash is checked on the temporary file, so a corrupt download is
                    // discarded before the live file is touched. An empty expected hash skips the
                    // check.
                    if (!string.IsNullOrEmpty(f.sha256) && !hash.Equals(f.sha256, StringComparison.OrdinalIgnoreCase)) {
                        TryDelete(tmpFile);
                        throw new IOException("檔案校驗失敗（SHA256 不符）：" + f.path + "\r\n預期 " + f.sha256 + "\r\n實際 " + hash);
                    }

                    // 啟動器本體執行中不能覆寫自己，改跳過
                    if (f.selfUpdate) {
                        Log("跳過啟動器本體（請由官網下載新版）：" + f.path);
                        // The verified download is thrown away. The flag lets the caller tell the
                        // user, and the file's bytes still count toward progress.
                        result.SelfUpdatePending = PendingSelfUpdate = true;
                        TryDelete(tmpFile);
                        doneBytes += Math.Max(1024, f.size);
                        continue;
                    }

                    // 備份舊檔（新增的檔沒有，回滾時會直接刪掉）
                    var af = new AppliedFile { target = f.FullPath };
                    if (File.Exists(f.FullPath)) {
                        // Manifest paths use "/" and are mirrored under the backup folder, so
                        // "data/a.bin" is saved as backup\data\a.bin.
                        string backupFile = Path.Combine(backup, f.path.Replace('/', '\\'));
                        Directory.CreateDirectory(Path.GetDirectoryName(backupFile));
                        File.Copy(f.FullPath, backupFile, true);
                        af.backup = backupFile;
                    }

                    CopyReplace(tmpFile, f.FullPath);
                    // Recorded only after the copy succeeds. A failure inside CopyReplace leaves
                    // the previous file, which is then restored from its backup if it was already
                    // overwritten.
                    applied.Add(af);
                    appliedCount++;
                    Log("已套用 " + f.path);
                    doneBytes += Math.Max(1024, f.size);
                    if (progress != null) progress(new ProgressInfo { phase = "apply", file = f.path, done = doneBytes, total = totalBytes });
                    TryDelete(tmpFile);
                }

                // 刪除舊版多餘檔案（同樣備份）
                foreach (string rel in m.delete) {
                    string full = SafeCombine(_root, rel, false);
                    if (File.Exists(full)) {
                        var af = new AppliedFile { target = full };
                        string backupFile = Path.Combine(backup, rel.Replace('/', '\\'));
                        Directory.CreateDirectory(Path.GetDirectoryName(backupFile));
                        File.Copy(full, backupFile, true);
                        af.backup = backupFile;
                        // Added to applied so a rollback copies the deleted file back from its
                        // backup.
                        applied.Add(af);
                        File.Delete(full);
                        Log("已移除 " + rel);
                    }
                }

                result.Success = true;
                result.FilesApplied = appliedCount;
                result.BackupDir = backup;
                // This also deletes the backup folder just filled, since it lives under .update.
                CleanupUpdateDir();
                return result;
            } catch (Exception ex) {
                Log("更新失敗，開始回滾：" + ex.Message);
                // Only entries recorded in applied are undone. A temporary file from the failing
                // step is removed when Rollback deletes .update\tmp.
                Rollback(applied, backup);
                result.Success = false;
                result.Error = ex.Message;
                result.FilesApplied = appliedCount;
                result.BackupDir = backup;
                throw;
            }
        }

        // 回滾還原（從備份逆序覆回；新增檔則刪除）
        private void Rollback(List<AppliedFile> applied, string backupRoot) {
            // Works newest first, so when a file was recorded more than once the earliest record
            // is restored last. Each entry is handled in its own try, so one locked file does not
            // stop the rest. Entries with a backup are copied back; entries without one are
            // deleted.
            for (int i = applied.Count - 1; i >= 0; i--) {
                AppliedFile af = applied[i];
                try {
                    if (af.backup != null && File.Exists(af.backup)) {
                        File.Copy(af.backup, af.target, true);
                    } else {
                        if (File.Exists(af.target)) File.Delete(af.target);
                    }
                    Log("已還原 " + af.target);
                } catch (Exception ex) {
                    Log("[錯誤] 還原失敗 " + af.target + "：" + ex.Message);
                }
            }
            try {
                // The backup folder is left in place; only the temporary downloads are removed.
                string tmp = Path.Combine(_root, ".update", "tmp");
                if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
            } catch { }
        }

        // ---------- 下載（含重試；每次連線寫入暫存檔） ----------
        private void DownloadFile(string url, string dest, long expected, string displayName, long doneBase, long total,
                                  Action<ProgressInfo> progress, CancelFlag cancel) {
            // Makes up to three attempts through DownloadOnce. After each failed attempt the
            // partial file is deleted and the method waits 600 ms times the attempt number, so
            // 600, 1200 and 1800 ms, before the final IOException wraps the last error.
            // Cancellation is never retried.
            Exception lastError = null;
            for (int attempt = 1; attempt <= 3; attempt++) {
                if (cancel != null) cancel.ThrowIfCancelled();
                try {
                    DownloadOnce(url, dest, expected, displayName, doneBase, total, progress, cancel, attempt);
                    return;
                } catch (OperationCanceledException) {
                    throw;
                } catch (Exception ex) {
                    lastError = ex;
                    TryDelete(dest);
                    Log("[重試 " + attempt + "/3] " + displayName + "：" + ex.Message);
                    Thread.Sleep(600 * attempt);
                }
            }
            throw new IOException("下載失敗：" + displayName + "（" + (lastError == null ? "未知錯誤" : lastError.Message) + "）", lastError);
        }

        /// <summary>
        /// Streams one HTTP response into dest, which FileMode.Create truncates, so a partial file
        /// from an earlier attempt never survives. Progress is counted from doneBase so bytes of
        /// earlier files stay included. The attempt number is not used inside.
        /// </summary>
        private void DownloadOnce(string url, string dest, long expected, string displayName,
                                  long doneBase, long total, Action<ProgressInfo> progress, CancelFlag cancel, int attempt) {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            req.UserAgent = "DORDEBEX-Launcher/1.0";
            req.Timeout = 20000;
            // The 20 s timeout covers getting the response; each read may wait up to 60 s.
            req.ReadWriteTimeout = 60000;
            req.Headers.Add("Cache-Control", "no-cache");
            req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

            long doneThis = 0;
            DateTime started = DateTime.UtcNow;
            long lastReport = 0;
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (Stream src = resp.GetResponseStream())
            using (var fs = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None, 65536)) {
                // Any status other than 200 that reaches this point is treated as a failure, so
                // the retry loop tries again.
                if (resp.StatusCode != HttpStatusCode.OK) throw new IOException("伺服器回應 " + resp.StatusCode);
                byte[] buffer = new byte[65536];
                int n;
                while ((n = src.Read(buffer, 0, buffer.Length)) > 0) {
                    if (cancel != null) cancel.ThrowIfCancelled();
                    fs.Write(buffer, 0, n);
                    doneThis += n;
                    long ms = (long)(DateTime.UtcNow - started).TotalMilliseconds;
                    // Progress is throttled to one report per 120 ms, plus one when exactly the
                    // expected size is reached. Speed is bytes per second, so 3,000,000 bytes in
                    // 1500 ms reports 2,000,000.
                    if (ms - lastReport > 120 || doneThis == expected) {
                        lastReport = ms;
                        if (progress != null) progress(new ProgressInfo {
                            phase = "download", file = displayName,
                            done = doneBase + doneThis, total = total,
                            speed = ms > 0 ? doneThis * 1000.0 / ms : 0
                        });
                    }
                }
                fs.Flush();
            }

            // Checked after the file is closed. An expected size of 0 or less skips this check,
            // leaving the hash check in Apply as the only guard.
            if (expected > 0 && doneThis != expected) {
                throw new IOException("檔案大小不符：" + displayName + "（預期 " + expected + "，實際 " + doneThis + "）");
            }
            // 完成時再回報一次累計進度
            if (progress != null) progress(new ProgressInfo {
                phase = "download", file = displayName,
                done = doneBase + doneThis, total = total, speed = 0
            });
        }

        // ---------- 增量補丁：讀取 [patchlist] / 下載 patch/*.zip / 套用 zip ----------
        // 設計為與整包更新共用 .update\backup\{時間戳} 備份根目錄，回滾邏輯一致。

        // 條目：version 為整數版本號
        public class PatchEntry {
            /// <summary>
            /// Built only by TryFetchPatchList. version is the integer from the first field and
            /// decides both the order of patches and which ones BuildPatchPlan selects.
            /// </summary>
            public int version;
            public string fileName;   // 例如 202510150.zip
            public int flag;          // 第三欄，目前未使用
            public string url;        // 主網址（patch 子目錄）
            public string altUrl;     // 備援網址（根目錄）
        }

        // 解析伺服器上的補丁清單，格式：  版本|檔名.zip|旗標
        public bool TryFetchPatchList(out List<PatchEntry> list, out string reason) {
            // Downloads the update URL itself, without the trailing slash, rather than
            // manifest.json. The body must contain "[patchlist]" somewhere. On failure it returns
            // false and puts the message in reason. On success list holds at least one entry,
            // sorted by ascending version.
            list = new List<PatchEntry>();
            reason = "";
            if (string.IsNullOrEmpty(_updateUrl)) { reason = "尚未設定更新伺服器位址"; return false; }

            string err;
            byte[] data = DownloadSmall(_updateUrl.TrimEnd('/'), out err);
            if (data == null) { reason = "讀取補丁清單失敗：" + err; Log("[提示] " + reason); return false; }

            string body = Encoding.UTF8.GetString(UnwrapBom(data)); // UTF-8 and UTF-8 BOM
            if (body.IndexOf("[patchlist]", StringComparison.OrdinalIgnoreCase) < 0) {
                reason = "伺服器回應不是補丁清單格式（找不到 [patchlist]）";
                return false;
            }

            string baseUrl = UrlDir(_updateUrl.TrimEnd('/')); // 補丁包以清單所在目錄為前綴
            string[] lines = body.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            foreach (var raw in lines) {
                string line = raw.Trim();
                // Blank lines are skipped, as are "#" comments and any line starting with "[",
                // including the marker itself.
                if (line.Length == 0 || line.StartsWith("#") || line.StartsWith("[")) continue;
                string[] parts = line.Split('|');
                if (parts.Length < 2) continue;
                int ver;
                if (!int.TryParse(parts[0].Trim(), out ver)) continue;
                string fileName = parts[1].Trim();
                // Lines with fewer than two fields, a non-integer version or a name not ending in
                // ".zip" are dropped silently.
                if (fileName.Length == 0 || !fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) continue;
                // Path.GetFileName keeps only the last segment, so no directory in the list can
                // leak into the URL or the temporary path. "7|a.zip|0" gives url base +
                // "patch/a.zip" and altUrl base + "a.zip".
                list.Add(new PatchEntry {
                    version = ver,
                    fileName = Path.GetFileName(fileName),
                    flag = parts.Length > 2 ? ParseInt(parts[2]) : 0,
                    url = baseUrl + "patch/" + Uri.EscapeUriString(Path.GetFileName(fileName)),
                    altUrl = baseUrl + Uri.EscapeUriString(Path.GetFileName(fileName))
                });
            }
            if (list.Count == 0) { reason = "補丁清單沒有任何可用條目"; return false; }

            // Entries with equal versions are all kept, and their relative order after sorting is
            // not fixed.
            list.Sort(delegate(PatchEntry a, PatchEntry b) {
                return a.version == b.version ? 0 : (a.version < b.version ? -1 : 1);
            });
            Log("補丁清單共 " + list.Count + " 筆，最新 " + list[list.Count - 1].version);
            return true;
        }

        // 去掉檔名取得目錄（含結尾的 /）
        private static string UrlDir(string url) {
            int q = url.IndexOf('?');
            if (q >= 0) url = url.Substring(0, q);
            int slash = url.LastIndexOf('/');
            if (slash < 0) return url + "/";
            return url.Substring(0, slash + 1);
        }

        // 篩出本地版本之後的補丁（待下載）
        public List<PatchEntry> BuildPatchPlan(List<PatchEntry> list) {
            var plan = new List<PatchEntry>();
            // ParseInt yields 0 for a dotted or non-numeric ClientVersion such as "0.0.0", so
            // every listed patch with a positive version is selected.
            int localVer = ParseInt(ClientVersion);
            if (list == null) return plan;
            foreach (var e in list) {
                if (e.version > localVer) plan.Add(e);
            }
            if (plan.Count > 0) Log("本地版本 " + ClientVersion + "，需下載 " + plan.Count + " 個補丁");
            return plan;
        }

        // 依版本號順序下載並套用補丁包（zip 內含相對路徑）
        public PatchResult ApplyPatches(List<PatchEntry> plan, Action<ProgressInfo> progress, CancelFlag cancel) {
            // Patches are downloaded and unpacked strictly in plan order, so a later patch
            // overwrites files from an earlier one. All of them share one backup folder and one
            // applied record. Only after every patch succeeds is the highest version saved. Any
            // failure rolls back every file from every patch of this call and rethrows.
            var result = new PatchResult();
            // An empty plan counts as success and reports the current version unchanged.
            if (plan == null || plan.Count == 0) { result.Success = true; result.Version = ClientVersion; return result; }

            string tmp = Path.Combine(_root, ".update", "tmp");
            string backupRoot = Path.Combine(_root, ".update", "backup", DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            Directory.CreateDirectory(tmp);
            result.BackupDir = backupRoot;

            var applied = new List<AppliedFile>();
            int filesWritten = 0;
            int appliedCount = 0;

            try {
                for (int i = 0; i < plan.Count; i++) {
                    if (cancel != null) cancel.ThrowIfCancelled();
                    var entry = plan[i];
                    // Progress here counts patches, not bytes: done is the number already finished
                    // out of plan.Count. DownloadPatch reports bytes in between under the same
                    // phase name.
                    if (progress != null) progress(new ProgressInfo { phase = "download", file = entry.fileName, done = i, total = plan.Count });
                    // The random suffix keeps two entries with the same file name from sharing a
                    // temporary file.
                    string zipFile = Path.Combine(tmp, entry.fileName + "." + Guid.NewGuid().ToString("N") + ".part");
                    Log("下載補丁 " + entry.version + "：" + entry.fileName);
                    DownloadPatch(entry, zipFile, cancel, progress);
                    if (progress != null) progress(new ProgressInfo { phase = "apply", file = entry.fileName, done = i, total = plan.Count });
                    int wrote = ExtractZip(zipFile, backupRoot, applied, cancel);
                    Log("已套用補丁 " + entry.version + "（" + wrote + " 個檔案）");
                    filesWritten += wrote;
                    appliedCount++;
                    TryDelete(zipFile);
                    if (progress != null) progress(new ProgressInfo { phase = "apply", file = entry.fileName, done = i + 1, total = plan.Count });
                }
                string ver = ClientVersion;
                // Keeps the highest version above the current one. Since the plan comes sorted,
                // this is normally the last entry.
                for (int i = 0; i < plan.Count; i++) if (plan[i].version > ParseInt(ver)) ver = plan[i].version.ToString();
                SaveState(ver, "補丁更新（" + appliedCount + " 個補丁）");

                result.Success = true;
                result.Version = ver;
                result.PatchesApplied = appliedCount;
                result.FilesWritten = filesWritten;

                // Removes .update, backups included, once the new version is saved.
                CleanupUpdateDir();
                return result;
            } catch (Exception ex) {
                Log("補丁更新失敗，開始回滾：" + ex.Message);
                Rollback(applied, backupRoot);
                result.Success = false;
                result.Error = ex.Message;
                result.PatchesApplied = appliedCount;
                throw;
            }
        }

        // 補丁下載（先試 patch 子目錄，再試根目錄；最多嘗試 4 次）
        private void DownloadPatch(PatchEntry e, string dest, CancelFlag cancel, Action<ProgressInfo> progress) {
            // Makes four attempts in total. The first uses url, and the second and later ones use
            // altUrl, because the index is capped at the last element. Waits are 500, 1000, 1500
            // and 2000 ms after the successive failures.
            Exception lastError = null;
            string[] urls = new string[] { e.url, e.altUrl };
            for (int attempt = 1; attempt <= 4; attempt++) {
                if (cancel != null) cancel.ThrowIfCancelled();
                string url = urls[attempt - 1 < urls.Length ? attempt - 1 : urls.Length - 1];
                try {
                    var req = (HttpWebRequest)WebRequest.Create(url);
                    req.Method = "GET";
                    req.UserAgent = "DORDEBEX-Launcher/1.0";
                    req.Timeout = 20000;
                    req.ReadWriteTimeout = 120000;
                    req.Headers.Add("Cache-Control", "no-cache");
                    var prog = new ProgressInfo { phase = "download", file = e.fileName };
                    using (var resp = (HttpWebResponse)req.GetResponse())
                    using (Stream src = resp.GetResponseStream())
                    using (var fs = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None, 65536)) {
                        long done = 0;
                        // ContentLength is -1 when the server sends no length; then progress
                        // reports done as the total and the size check below is skipped.
                        long total = resp.ContentLength;
                        var started = DateTime.UtcNow;
                        long lastReport = 0;
                        byte[] buf = new byte[65536];
                        int n;
                        while ((n = src.Read(buf, 0, buf.Length)) > 0) {
                            if (cancel != null) cancel.ThrowIfCancelled();
                            fs.Write(buf, 0, n);
                            done += n;
                            long ms = (long)(DateTime.UtcNow - started).TotalMilliseconds;
                            // Reports at most once per 200 ms and reuses one ProgressInfo object,
                            // so a handler that stores it sees later values.
                            if (ms - lastReport > 200) {
                                lastReport = ms;
                                prog.done = done;
                                prog.total = total > 0 ? total : done;
                                prog.speed = ms > 0 ? done * 1000.0 / ms : 0;
                                if (progress != null) progress(prog);
                            }
                        }
                        fs.Flush();
                        // Throwing here, inside the try, deletes dest and moves to the next
                        // attempt.
                        if (total > 0 && done != total) throw new IOException("補丁包大小不符（預期 " + total + "，實際 " + done + "）");
                        return; // success
                    }
                } catch (OperationCanceledException) { throw; }
                catch (Exception ex) { lastError = ex; TryDelete(dest); Log("[重試] " + e.fileName + "：" + ex.Message); Thread.Sleep(500 * attempt); }
            }
            throw new IOException("補丁包下載失敗：" + e.fileName + "（" + (lastError == null ? "未知錯誤" : lastError.Message) + "）", lastError);
        }

        // stored（method 0）或 deflate（method 8）皆支援，自行解析中央目錄以正確套用 zip 內相對路徑
        private int ExtractZip(string zipPath, string backupRoot, List<AppliedFile> applied, CancelFlag cancel) {
            // Unpacks every file entry of the zip into the root and returns how many it wrote.
            // Each existing target is backed up once per update and recorded in applied before it
            // is written, so Rollback can undo this zip and earlier ones together. Entries are
            // found through the central directory, and each data offset comes from the entry's
            // local header.
            int count = 0;
            using (var fs = new FileStream(zipPath, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                long cdOffset; int cdCount;
                if (!FindCentralDirectory(fs, out cdOffset, out cdCount)) throw new IOException("補丁包不是有效的 zip：" + Path.GetFileName(zipPath));
                fs.Position = cdOffset;
                for (int i = 0; i < cdCount; i++) {
                    if (cancel != null) cancel.ThrowIfCancelled();
                    // The fixed part of a central directory record is 46 bytes. The fields read
                    // below sit at the standard zip offsets.
                    byte[] hdr = ReadRange(fs, 46);
                    // A record without the central header signature ends the loop, and the entries
                    // already written are kept.
                    if (!(hdr[0] == 0x50 && hdr[1] == 0x4B && hdr[2] == 0x01 && hdr[3] == 0x02)) break; // not a central header
                    int flags = BitConverter.ToUInt16(hdr, 8);
                    int method = BitConverter.ToUInt16(hdr, 10);
                    long csize = BitConverter.ToUInt32(hdr, 20);
                    long usize = BitConverter.ToUInt32(hdr, 24);
                    int nameLen = BitConverter.ToUInt16(hdr, 28);
                    int extraLen = BitConverter.ToUInt16(hdr, 30);
                    int commentLen = BitConverter.ToUInt16(hdr, 32);
                    long localHdrOffset = BitConverter.ToUInt32(hdr, 42);

                    byte[] nameBuf = new byte[nameLen];
                    if (nameLen > 0) { int rd = 0; while (rd < nameLen) { int r = fs.Read(nameBuf, rd, nameLen - rd); if (r <= 0) throw new IOException("補丁包資料不完整"); rd += r; } }
                    // Skipping both variable fields leaves the stream at the start of the next
                    // central record.
                    if (extraLen > 0) Skip(fs, extraLen);
                    if (commentLen > 0) Skip(fs, commentLen);

                    bool isUtf = (flags & 0x0800) != 0;
                    // Bit 11 of the flags marks UTF-8 names. Other names are decoded with the
                    // system's default code page.
                    string relPath = isUtf ? Encoding.UTF8.GetString(nameBuf) : Encoding.Default.GetString(nameBuf);
                    relPath = relPath.Replace('/', '\\');
                    // Names ending in a separator are folder entries; folders are created on
                    // demand when files are written.
                    if (relPath.EndsWith("\\") || relPath.Length == 0) continue; // directory entry

                    long cdPos = fs.Position;
                    fs.Position = localHdrOffset;
                    byte[] lh = ReadRange(fs, 30);
                    if (!(lh[0] == 0x50 && lh[1] == 0x4B && lh[2] == 0x03 && lh[3] == 0x04)) { fs.Position = cdPos; Log("[警告] 補丁包局部標頭異常，略過：" + relPath); continue; }
                    int lhNameLen = BitConverter.ToUInt16(lh, 26);
                    int lhExtraLen = BitConverter.ToUInt16(lh, 28);
                    // The data starts after the 30-byte local header plus its own name and extra
                    // fields, whose lengths can differ from those in the central record.
                    long dataPos = localHdrOffset + 30 + lhNameLen + lhExtraLen;
                    fs.Position = cdPos;
                    // A size of 0xFFFFFFFF means the real size is stored in a zip64 extra field,
                    // which this reader does not parse.
                    if (csize == 0xFFFFFFFF || usize == 0xFFFFFFFF) throw new IOException("補丁包使用 zip64（暫不支援）：" + relPath);

                    // A zip path that escapes the root throws here, and the whole patch run is
                    // rolled back.
                    string target = SafeCombine(_root, relPath, false);
                    // A file whose name matches this literal is never written, whichever folder it
                    // would land in.
                    if (Path.GetFileName(target).Equals("EvdaLin.exe", StringComparison.OrdinalIgnoreCase)) { Log("跳過啟動器本體：" + relPath); continue; }

                    long curRead = fs.Position;
                    fs.Position = dataPos;
                    // The compressed bytes are read whole into memory, and the stream returns to
                    // the next central record afterwards.
                    byte[] raw = ReadRange(fs, csize);
                    fs.Position = curRead;

                    byte[] content;
                    if (method == 0) content = raw;
                    else if (method == 8) content = Inflate(raw, (int)usize);
                    else throw new IOException("補丁包使用了不支援的壓縮方式（" + method + "）：" + relPath);

                    string dir = Path.GetDirectoryName(target);
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                    var af = new AppliedFile { target = target, backup = null };
                    if (File.Exists(target)) {
                        // Mirrors the zip's relative path under the shared backup folder for this
                        // update.
                        string backupFile = Path.Combine(backupRoot, relPath);
                        Directory.CreateDirectory(Path.GetDirectoryName(backupFile));
                        // 同一次更新中較早的補丁已備份過的檔案保留其原始備份
                        try { File.SetAttributes(target, FileAttributes.Normal); if (!File.Exists(backupFile)) File.Copy(target, backupFile, true); af.backup = backupFile; }
                        catch (Exception ex) { Log("[提示] 備份失敗 " + relPath + "：" + ex.Message); throw; }
                        // A failed delete is ignored because WriteAllBytes below still overwrites
                        // the file.
                        try { File.Delete(target); } catch { }
                    }
                    // Recorded even for new files, with backup left null, so Rollback deletes
                    // them. A file created by one patch and changed by a later one is first
                    // restored to the earlier patch's version and then deleted.
                    applied.Add(af);
                    File.WriteAllBytes(target, content);
                    count++;
                }
            }
            return count;
        }

        // 讀 EOCD 取中央目錄起始與筆數（支援最多 64KB 註解）
        private static bool FindCentralDirectory(FileStream fs, out long offset, out int count) {
            // Returns false for a file shorter than 22 bytes, the smallest
            // end-of-central-directory record, or when no record signature is found.
            offset = 0; count = 0;
            long len = fs.Length;
            if (len < 22) return false;
            // The record may be followed by a comment of up to 65535 bytes, so only that much of
            // the tail is searched. A 1000-byte file is read whole, and the scan starts at index
            // 978.
            long maxTail = Math.Min(len, 22 + 65535);
            fs.Position = len - maxTail;
            byte[] tail = ReadRange(fs, maxTail);
            // Scanning backward finds the record nearest the end, where it belongs.
            for (int i = tail.Length - 22; i >= 0; i--) {
                if (tail[i] == 0x50 && tail[i + 1] == 0x4B && tail[i + 2] == 0x05 && tail[i + 3] == 0x06) {
                    // Offset 10 holds the total entry count and offset 16 the central directory's
                    // start, both little-endian.
                    count = BitConverter.ToUInt16(tail, i + 10);
                    offset = BitConverter.ToUInt32(tail, i + 16);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Consumes four bytes and reports whether they are the central directory header signature.
        /// </summary>
        private static bool ReadCentralHeader(FileStream fs) {
            byte[] sig = ReadRange(fs, 4);
            return sig[0] == 0x50 && sig[1] == 0x4B && sig[2] == 0x01 && sig[3] == 0x02;
        }

        private static int ReadU16(FileStream fs) { byte[] b = ReadRange(fs, 2); return BitConverter.ToUInt16(b, 0); }
        private static long ReadU32(FileStream fs) { byte[] b = ReadRange(fs, 4); return BitConverter.ToUInt32(b, 0); }
        /// <summary>
        /// Moves the position without reading, so skipping past the end is not detected here.
        /// </summary>
        private static void Skip(FileStream fs, int n) { fs.Position += n; }

        /// <summary>
        /// Loops because a single Read may return fewer bytes than asked. It throws instead of
        /// returning a short array when the file ends early.
        /// </summary>
        private static byte[] ReadRange(FileStream fs, long n) {
            byte[] data = new byte[n];
            int read = 0;
            while (read < n) {
                int r = fs.Read(data, read, (int)(n - read));
                if (r <= 0) throw new IOException("補丁包資料不完整");
                read += r;
            }
            return data;
        }

        // 以 DeflateStream 解壓縮，並檢查解壓後大小
        private static byte[] Inflate(byte[] raw, int expected) {
            // Zip method 8 stores raw deflate data with no zlib header, which is what
            // DeflateStream reads. The output buffer starts at the expected size, or at four times
            // the input when no size is given.
            using (var ms = new MemoryStream(raw))
            using (var ds = new System.IO.Compression.DeflateStream(ms, System.IO.Compression.CompressionMode.Decompress))
            using (var outMs = new MemoryStream(expected > 0 ? expected : raw.Length * 4)) {
                byte[] buf = new byte[65536];
                int n;
                while ((n = ds.Read(buf, 0, buf.Length)) > 0) outMs.Write(buf, 0, n);
                // A zero expected size skips the check.
                if (expected > 0 && outMs.Length != expected) throw new IOException("解壓後大小不符（預期 " + expected + "，實際 " + outMs.Length + "）");
                return outMs.ToArray();
            }
        }

        // ---------- SHA256 / 路徑 / 檔案 ----------
        // 以點分隔的版本號逐段比較
        public static int CompareVersion(string a, string b) {
            // Compares dot-separated numeric parts left to right, treating missing or non-numeric
            // parts as 0. "1.2" and "1.2.0" compare equal, and "1.10" is greater than "1.9". Null
            // counts as "0".
            string[] pa = (a ?? "0").Split('.');
            string[] pb = (b ?? "0").Split('.');
            int n = Math.Max(pa.Length, pb.Length);
            for (int i = 0; i < n; i++) {
                int va = i < pa.Length ? ParseInt(pa[i]) : 0;
                int vb = i < pb.Length ? ParseInt(pb[i]) : 0;
                if (va != vb) return va < vb ? -1 : 1;
            }
            return 0;
        }

        /// <summary>
        /// int.TryParse leaves v at 0 on failure, so null, empty or dotted text yields 0.
        /// </summary>
        private static int ParseInt(string s) { int v; int.TryParse(s, out v); return v; }

        /// <summary>
        /// Returns lowercase hex. Callers compare it to the manifest value ignoring case.
        /// </summary>
        public static string Sha256File(string path) {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536)) {
                byte[] hash = sha.ComputeHash(fs);
                var sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        // 路徑安全：相對路徑必須留在 root 內部（防 ../../ 和 rooted 路徑）
        public static string SafeCombine(string root, string rel, bool allowEmpty) {
            // Leading slashes are trimmed so "/data/a" counts as relative. The combined path is
            // then normalised and must lie under the root. With root "C:\Game", "../x.dll" gives
            // "C:\x.dll" and throws. Adding a separator to the root stops "C:\Game2\x" from
            // passing the prefix test.
            if (string.IsNullOrEmpty(rel)) { if (allowEmpty) return root; throw new IOException("更新清單包含空白路徑"); }
            rel = rel.Replace('/', '\\').TrimStart('\\');
            if (Path.IsPathRooted(rel)) throw new IOException("更新清單包含絕對路徑：" + rel);
            string full = Path.GetFullPath(Path.Combine(root, rel));
            string rootFull = Path.GetFullPath(root);
            if (!rootFull.EndsWith("" + Path.DirectorySeparatorChar)) rootFull += Path.DirectorySeparatorChar;
            if (!full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)) throw new IOException("更新清單路徑越界：" + rel);
            return full;
        }

        /// <summary>
        /// Creates the target folder when needed and clears attributes such as read-only, which
        /// would otherwise make the overwriting copy fail. A failure to clear them is ignored, and
        /// the copy then reports its own error.
        /// </summary>
        private static void CopyReplace(string src, string dest) {
            string dir = Path.GetDirectoryName(dest);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            if (File.Exists(dest)) {
                try { File.SetAttributes(dest, FileAttributes.Normal); } catch { }
            }
            File.Copy(src, dest, true);
        }

        /// <summary>
        /// Deletes the file if it exists and swallows every error, for clean-up where failure must
        /// not hide the real exception.
        /// </summary>
        private static void TryDelete(string path) {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        /// <summary>
        /// Folder names sort in time order, so after an ordinal sort all but the last three are
        /// deleted, except keepDir. With five folders the two oldest go. Every error is ignored.
        /// </summary>
        private void CleanupOldBackups(string keepDir) {
            try {
                string backupRoot = Path.Combine(_root, ".update", "backup");
                if (!Directory.Exists(backupRoot)) return;
                string[] dirs = Directory.GetDirectories(backupRoot);
                if (dirs.Length <= 3) return;
                Array.Sort(dirs, StringComparer.Ordinal);
                for (int i = 0; i < dirs.Length - 3; i++) {
                    if (dirs[i].Equals(keepDir, StringComparison.OrdinalIgnoreCase)) continue;
                    try { Directory.Delete(dirs[i], true); } catch { }
                }
            } catch { }
        }

        // 清除 .update 暫存目錄
        public void CleanupUpdateDir() {
            // Removes the whole .update tree, temporary downloads and backups alike. It tries up
            // to three times, 300 ms apart, to allow for files still held open, then logs and
            // gives up without throwing.
            string dir = Path.Combine(_root, ".update");
            // 重試幾次，避免檔案仍被佔用刪不掉
            for (int attempt = 0; attempt < 3; attempt++) {
                try {
                    if (!Directory.Exists(dir)) return;
                    Directory.Delete(dir, true);
                    Log("[更新] 已清理暫存目錄 .update");
                    return;
                } catch { Thread.Sleep(300); }
            }
            Log("[提示] .update 暫存目錄暫時無法刪除，略過");
        }

        /// <summary>
        /// Returned by Apply only on success. BackupDir names the backup folder used, which has
        /// already been removed with .update.
        /// </summary>
        public class ApplyResult {
            public bool Success;
            public int FilesApplied;
            public bool SelfUpdatePending;
            public string BackupDir;
            public string Error;
        }

        /// <summary>
        /// One undo step. target is the live file. backup is its saved copy, or null when the
        /// update created the file.
        /// </summary>
        private class AppliedFile {
            public string target;
            public string backup;
        }

        /// <summary>
        /// Returned by ApplyPatches on success. Version is the value just saved to the state file,
        /// and FilesWritten sums the files unpacked from all patches.
        /// </summary>
        public class PatchResult {
            public bool Success;
            public string Version;
            public int PatchesApplied;
            public int FilesWritten;
            public string BackupDir;
            public string Error;
        }
    }
}
