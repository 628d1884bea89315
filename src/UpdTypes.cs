/*
 * Holds the update manifest shape that JavaScriptSerializer reads, with a per-file size, hash and
 * download address, plus progress and cancellation types. Properties marked ScriptIgnore are
 * skipped by the serializer and are filled in at runtime.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace DORDEBEX.Launcher
{
    /// <summary>manifest 中單一檔案項</summary>
    public class UpdFile
    {
        public string path { get; set; }       // 相對路徑
        public long size { get; set; }         // bytes
        public string sha256 { get; set; }     // hex
        public string url { get; set; }        // 下載網址
        public bool selfUpdate { get; set; }

        /// <summary>
        /// ScriptIgnore keeps this out of both serialization and deserialization.
        /// </summary>
        [ScriptIgnore] public string FullUrl { get; set; }   // runtime 算好
        [ScriptIgnore] public string FullPath { get; set; }  // runtime 算好
    }

    /// <summary>manifest 主體</summary>
    public class UpdManifest
    {
        public string version { get; set; }
        public string releaseDate { get; set; }
        public string notes { get; set; }
        public List<string> notesList { get; set; }
        public bool mandatory { get; set; }        // 是否強制更新
        public string baseUrl { get; set; }
        public List<UpdFile> files { get; set; }
        public List<string> delete { get; set; }

        [ScriptIgnore] public string ManifestUrl { get; set; }  // runtime 用
        [ScriptIgnore] public string Raw { get; set; }          // runtime 用
    }

    /// <summary>進度資訊</summary>
    public class ProgressInfo
    {
        public string phase;
        public string file;
        public long done;
        public long total;
        public double speed;        // bytes/s
        /// <summary>
        /// Integer math, clamped to 100 and 0 when total is not positive: done 50 of total 200
        /// gives 25, and 300 of 200 gives 100.
        /// </summary>
        public int percent { get { return total > 0 ? (int)Math.Min(100, done * 100 / total) : 0; } }
    }

    /// <summary>取消旗標</summary>
    public class CancelFlag
    {
        /// <summary>
        /// Volatile, so a Cancel from one thread is seen by threads polling the flag.
        /// </summary>
        private volatile bool _c;
        public void Cancel() { _c = true; }
        public bool IsCancelled { get { return _c; } }
        public void ThrowIfCancelled()
        {
            // Nothing resets the flag, so once cancelled, every later check throws.
            if (_c) throw new OperationCanceledException("更新已被使用者取消");
        }
    }
}
