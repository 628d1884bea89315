/*
 * Shared test fixtures for the launcher. Reflection helpers read private fields and call private
 * methods, and builders create settings files, game folders, manifests and zip archives. A message
 * pump waits on the UI thread, and a local HTTP server serves byte arrays by path. Tests drive
 * LauncherForm through its LauncherView, clicking at button centres computed from the view's own
 * layout. Parallel test runs are turned off for the assembly, and the settings and transcode files
 * sit at one fixed path that every test shares.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DORDEBEX.Launcher.Tests
{
    /// <summary>
    /// Test helpers: the launcher's folder is the test output folder, as Program would have it.
    /// </summary>
    static class H
    {
        public static readonly string AppDir = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string SettingsPath = Path.Combine(AppDir, "launcher-settings.json");
        public static readonly string TranscodePath = Path.Combine(AppDir, "launcher-transcode.json");
        /// <summary>
        /// Static and non-public flags are included, so private members can be reached.
        /// </summary>
        const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        public static object Get(object o, string name)
        {
            // Walks from the runtime type up the base chain with DeclaredOnly, so private members
            // of base classes are found too. At each level fields are checked before properties,
            // and the most derived match wins.
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, All | BindingFlags.DeclaredOnly);
                if (f != null) return f.GetValue(o);
                PropertyInfo p = t.GetProperty(name, All | BindingFlags.DeclaredOnly);
                if (p != null) return p.GetValue(o);
            }
            throw new MissingMemberException(o.GetType().Name, name);
        }

        /// <summary>Calls a method by name; pass a Type as target for a static one.</summary>
        public static object Call(object target, string name, params object[] args)
        {
            // A Type argument means a static member of that type, invoked with a null target.
            Type t = target as Type ?? target.GetType();
            for (; t != null; t = t.BaseType)
            {
                // The lookup is by name only, and the first level in the chain that declares the
                // name is used.
                MethodInfo m = t.GetMethod(name, All | BindingFlags.DeclaredOnly);
                if (m == null) continue;
                try { return m.Invoke(target is Type ? null : target, args); }
                catch (TargetInvocationException e) { throw e.InnerException; }
            }
            throw new MissingMethodException(target.GetType().Name, name);
        }

        public static string TempDir()
        {
            // Each call makes a new folder named with a GUID; nothing here deletes it.
            string d = Path.Combine(Path.GetTempPath(), "evdalin-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>A game folder holding the stand-in client at Kernel/Pal.exe.</summary>
        public static string GameDir()
        {
            string d = TempDir();
            Directory.CreateDirectory(Path.Combine(d, "Kernel"));
            // Needs Kernel/Pal.exe to exist under the test output folder.
            File.Copy(Path.Combine(AppDir, "Kernel", "Pal.exe"), Path.Combine(d, "Kernel", "Pal.exe"));
            return d;
        }

        /// <summary>Writes the settings file (and the transcode file when given), then builds the form.</summary>
        public static LauncherForm Form(Dictionary<string, object> settings, string transcodeJson = null)
        {
            File.WriteAllText(SettingsPath, new JavaScriptSerializer().Serialize(settings));
            // Passing no transcode JSON deletes any file left from an earlier test, so the form
            // starts without one.
            if (transcodeJson == null) File.Delete(TranscodePath); else File.WriteAllText(TranscodePath, transcodeJson);
            return new LauncherForm();
        }

        public static bool Pump(Func<bool> until, int ms = 10000)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms)
            {
                // DoEvents runs the form's queued BeginInvoke calls and timer ticks on the test
                // thread. The condition is checked about every 15 ms.
                Application.DoEvents();
                if (until()) return true;
                Thread.Sleep(15);
            }
            // One last check after the timeout, so a condition met at the final moment still
            // counts.
            return until();
        }

        public static LauncherView View(LauncherForm f) { return (LauncherView)Get(f, "_view"); }
        /// <summary>
        /// Reads a string field of the view by name, such as "_status".
        /// </summary>
        public static string Shown(LauncherForm f, string field) { return (string)Get(View(f), field); }

        /// <summary>A left click in the middle of the page's button whose id starts with <paramref name="id"/>.</summary>
        public static void Click(LauncherForm f, string id)
        {
            LauncherView v = View(f);
            object button = null;
            // The first id with the given prefix in Buttons order is used, so "openUrl" hits the
            // first link shown.
            foreach (object b in (IList)Call(v, "Buttons")) if (((string)Get(b, "Id")).StartsWith(id)) { button = b; break; }
            if (button == null) throw new InvalidOperationException("button not shown: " + id);
            RectangleF r = (RectangleF)Get(button, "R");
            float s = (float)Get(v, "ViewScale");
            // The centre is converted from design units to pixels by multiplying by ViewScale, the
            // inverse of ToDesign. At scale 1, the start button's centre is (800,462).
            MouseEventArgs e = new MouseEventArgs(MouseButtons.Left, 1, (int)((r.X + r.Width / 2) * s), (int)((r.Y + r.Height / 2) * s), 0);
            // Down and up at the same point meet the same-button rule in OnMouseUp.
            Call(v, "OnMouseDown", e);
            Call(v, "OnMouseUp", e);
        }

        public static byte[] U8(string s) { return Encoding.UTF8.GetBytes(s); }

        public static string Sha(byte[] data)
        {
            // Produces 64 lowercase hex characters with no dashes.
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>manifest.json with the given files (path, bytes pairs) and delete list.</summary>
        public static byte[] Manifest(string version, string[] delete, params object[] files)
        {
            List<object> list = new List<object>();
            // Items are taken as path/bytes pairs, and an unpaired last item is ignored.
            for (int i = 0; i + 1 < files.Length; i += 2)
            {
                byte[] d = (byte[])files[i + 1];
                list.Add(new Dictionary<string, object> { { "path", files[i] }, { "size", d.Length }, { "sha256", Sha(d) } });
            }
            return U8(new JavaScriptSerializer().Serialize(new Dictionary<string, object> {
                { "version", version }, { "files", list }, { "delete", delete ?? new string[0] } }));
        }

        /// <summary>A zip of (name, bytes, deflate) triples; stored (method 0) or deflated (method 8) entries.</summary>
        public static byte[] Zip(params object[] entries)
        {
            MemoryStream zip = new MemoryStream();
            MemoryStream cd = new MemoryStream();
            int count = 0;
            // Items are taken as name/bytes/deflate triples, and an incomplete last group is
            // ignored.
            for (int i = 0; i + 2 < entries.Length; i += 3, count++)
            {
                byte[] name = Encoding.UTF8.GetBytes((string)entries[i]);
                byte[] data = (byte[])entries[i + 1];
                bool deflate = (bool)entries[i + 2];
                byte[] body = data;
                if (deflate)
                {
                    MemoryStream ms = new MemoryStream();
                    // The stream is left open, so ms can still be read after disposing the
                    // DeflateStream flushes the compressed data.
                    using (DeflateStream ds = new DeflateStream(ms, CompressionMode.Compress, true)) ds.Write(data, 0, data.Length);
                    body = ms.ToArray();
                }
                // The offset of the local header is saved for the matching central directory
                // entry.
                long offset = zip.Position;
                // Local header, then the central one; CRC is left 0 (ExtractZip does not read it).
                Put(zip, 0x04034b50, 4); Put(zip, 20, 2); Put(zip, 0x0800, 2); Put(zip, deflate ? 8 : 0, 2); Put(zip, 0, 8);
                // Compressed size comes before uncompressed size; for stored entries the two are
                // equal.
                Put(zip, body.Length, 4); Put(zip, data.Length, 4); Put(zip, name.Length, 2); Put(zip, 0, 2);
                zip.Write(name, 0, name.Length); zip.Write(body, 0, body.Length);
                Put(cd, 0x02014b50, 4); Put(cd, 20, 2); Put(cd, 20, 2); Put(cd, 0x0800, 2); Put(cd, deflate ? 8 : 0, 2); Put(cd, 0, 8);
                Put(cd, body.Length, 4); Put(cd, data.Length, 4); Put(cd, name.Length, 2); Put(cd, 0, 8); Put(cd, 0, 4);
                Put(cd, offset, 4); cd.Write(name, 0, name.Length);
            }
            // The central directory is written after all local entries. Its offset and length go
            // into the end record.
            long cdOffset = zip.Position;
            cd.WriteTo(zip);
            Put(zip, 0x06054b50, 4); Put(zip, 0, 4); Put(zip, count, 2); Put(zip, count, 2);
            Put(zip, cd.Length, 4); Put(zip, cdOffset, 4); Put(zip, 0, 2);
            return zip.ToArray();
        }

        static void Put(Stream s, long v, int bytes)
        {
            // Writes little-endian, low byte first; for example, 258 in two bytes becomes 2 then
            // 1.
            for (int i = 0; i < bytes; i++) s.WriteByte((byte)(v >> (8 * i)));
        }
    }

    /// <summary>
    /// The update server on 127.0.0.1: serves Files by path, and the path in Slow a kilobyte at a time.
    /// </summary>
    sealed class Server : IDisposable
    {
        readonly HttpListener _listener = new HttpListener();
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public readonly List<string> Requests = new List<string>();
        /// <summary>
        /// Path whose response is sent slowly; null makes every path fast.
        /// </summary>
        public string Slow;
        public readonly string Url;

        public Server()
        {
            // Port 0 lets the system choose a free port, which is then released and handed to the
            // listener.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // A background thread, so it does not keep the test process alive.
            new Thread(Loop) { IsBackground = true }.Start();
        }

        void Loop()
        {
            while (true)
            {
                HttpListenerContext c;
                // GetContext throws once the listener is stopped, which ends the loop.
                try { c = _listener.GetContext(); } catch { return; }
                // Each request is served on a pool thread, so a slow response does not block the
                // others.
                ThreadPool.QueueUserWorkItem(delegate { Serve(c); });
            }
        }

        void Serve(HttpListenerContext c)
        {
            string path = c.Request.Url.AbsolutePath.TrimStart('/');
            byte[] data;
            // One lock on Files guards both the request log and the lookup; test code reading
            // Requests should take the same lock.
            lock (Files) { Requests.Add(path); Files.TryGetValue(path, out data); }
            try
            {
                // Unknown paths get a 404 but are still recorded in Requests.
                if (data == null) { c.Response.StatusCode = 404; c.Response.Close(); return; }
                c.Response.ContentLength64 = data.Length;
                for (int i = 0; i < data.Length; i += 1024)
                {
                    c.Response.OutputStream.Write(data, i, Math.Min(1024, data.Length - i));
                    // The slow path is flushed and paused 50 ms per kilobyte, so a 10 KB file
                    // takes about half a second.
                    if (path == Slow) { c.Response.OutputStream.Flush(); Thread.Sleep(50); }
                }
                c.Response.Close();
            }
            catch { }
        }

        public void Dispose()
        {
            // Stopping the listener makes the loop's GetContext throw, so the loop thread ends.
            try { _listener.Stop(); _listener.Close(); } catch { }
        }
    }
}
