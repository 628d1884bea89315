/*
 * Static GDI+ drawing helpers shared by the launcher's painting code: the colour palette and alpha
 * helpers, choice of an installed Chinese font, cached pixel fonts, rounded-rectangle paths and
 * radial glows. Text is drawn character by character. Text and TextInk work out the position from
 * RunWidth, blend the colour to opaque with Opaque, and then call DrawRun, which draws on whole
 * device pixels with a font from DevFont. The bitmap helpers scale, invert, fade and make blurred
 * shadows. The font caches are static dictionaries that never evict entries and use no locking.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;

namespace DORDEBEX.Launcher
{
    // 與遊戲 ui/theme 一致的水墨金系視覺
    internal static class UiTheme
    {
        /// <summary>
        /// Keyed by pixel size to two decimals plus the style number. The cached Font objects are
        /// shared for the life of the process, so callers must not dispose them.
        /// </summary>
        private static readonly Dictionary<string, Font> _fonts = new Dictionary<string, Font>();

        public static readonly Color Ink = Color.FromArgb(11, 8, 6);
        public static readonly Color Fg = Color.FromArgb(243, 233, 215);
        public static readonly Color Gold = Color.FromArgb(227, 192, 141);
        public static readonly Color Gold2 = Color.FromArgb(201, 152, 90);
        public static readonly Color Gold3 = Color.FromArgb(244, 223, 180);
        public static readonly Color Pale = Color.FromArgb(246, 221, 171);
        public static readonly Color Jade = Color.FromArgb(127, 211, 178);
        public static readonly Color Red = Color.FromArgb(217, 99, 89);

        /// <summary>
        /// Converts a 0–1 opacity to a byte and clamps it: 0.5 gives Math.Round(127.5) = 128, and
        /// 1.2 gives 306, which is clamped to 255.
        /// </summary>
        public static Color A(double a, Color c)
        {
            int v = (int)Math.Round(255.0 * a);
            if (v < 0) v = 0; if (v > 255) v = 255;
            return Color.FromArgb(v, c.R, c.G, c.B);
        }
        public static Color A(double a, int r, int g, int b)
        {
            int v = (int)Math.Round(255.0 * a);
            if (v < 0) v = 0; if (v > 255) v = 255;
            return Color.FromArgb(v, r, g, b);
        }

        // 字體：以「實際可用」的中文字體為準（新機器常無微軟雅黑 / 繁體字型系列）
        public static string Family
        {
            // Chosen on first use and then reused.
            get { if (_family == null) _family = PickFamily(); return _family; }
        }
        private static string _family;
        /// <summary>
        /// Returns the first preferred family that is actually installed, compared
        /// case-insensitively. If none is found, or font enumeration throws, it falls back to
        /// Microsoft Sans Serif.
        /// </summary>
        private static string PickFamily()
        {
            string[] prefs = { "Microsoft JhengHei", "Microsoft JhengHei UI", "Microsoft YaHei", "PingFang TC", "PMingLiU", "SimHei", "SimSun" };
            try
            {
                var installed = new InstalledFontCollection();
                var have = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                foreach (FontFamily ff in installed.Families) have[ff.Name] = true;
                foreach (var name in prefs)
                    if (have.ContainsKey(name)) return name;
            }
            catch { }
            return "Microsoft Sans Serif";
        }

        /// <summary>
        /// Sizes are in pixels, not points. For example, 14.5 with Bold gives the key "14.5|1", and
        /// each distinct key creates one Font.
        /// </summary>
        public static Font F(float px, FontStyle st)
        {
            var k = px.ToString("0.##") + "|" + (int)st;
            var f = _fonts.ContainsKey(k) ? _fonts[k] : null;
            if (f == null) { f = new Font(Family, px, st, GraphicsUnit.Pixel); _fonts[k] = f; }
            return f;
        }

        // 圓角路徑
        public static GraphicsPath Round(RectangleF r, float rad)
        {
            // Empty rectangles and tiny radii get a plain rectangle. The diameter is clamped to
            // the shorter side so the corner arcs never overlap: a radius of 20 on a 30-pixel-high
            // rectangle gives a diameter of 30, which makes fully rounded ends.
            var p = new GraphicsPath();
            if (r.Width <= 0 || r.Height <= 0) { p.AddRectangle(r); return p; }
            if (rad <= 0.2f) { p.AddRectangle(r); return p; }
            float dia = rad * 2f;
            if (dia > r.Width) dia = r.Width;
            if (dia > r.Height) dia = r.Height;
            p.AddArc(r.X, r.Y, dia, dia, 180, 90);
            p.AddArc(r.Right - dia, r.Y, dia, dia, 270, 90);
            p.AddArc(r.Right - dia, r.Bottom - dia, dia, dia, 0, 90);
            p.AddArc(r.X, r.Bottom - dia, dia, dia, 90, 90);
            p.CloseFigure();
            return p;
        }
        public static void FillRect(Graphics g, RectangleF r, float rad, Brush b)
        {
            // Empty rectangles draw nothing, and a near-zero radius takes the cheaper
            // FillRectangle path.
            if (r.Width <= 0 || r.Height <= 0) return;
            if (rad <= 0.2f) { g.FillRectangle(b, r); return; }
            using (var p = Round(r, rad)) g.FillPath(b, p);
        }
        public static void StrokeRect(Graphics g, RectangleF r, float rad, Color c, float w)
        {
            if (r.Width <= 0 || r.Height <= 0) return;
            // Inset alignment keeps the whole stroke inside r, so a border drawn over a fill of
            // the same rectangle does not spill outside it.
            using (var p = Round(r, rad))
            using (var pen = new Pen(c, w))
            { pen.Alignment = PenAlignment.Inset; pen.LineJoin = LineJoin.Round; g.DrawPath(pen, p); }
        }

        /// <summary>
        /// Fills an ellipse whose radii are rx and ry scaled by edgeAt. The colour runs from inner
        /// at (cx, cy) to outer at the ellipse edge; nothing outside the ellipse is painted.
        /// </summary>
        public static void Radial(Graphics g, float cx, float cy, float rx, float ry, Color inner, Color outer, float edgeAt)
        {
            if (rx <= 0 || ry <= 0 || edgeAt <= 0) return;
            float ex = rx * edgeAt, ey = ry * edgeAt;
            using (var path = new GraphicsPath())
            {
                path.AddEllipse(cx - ex, cy - ey, ex * 2, ey * 2);
                using (var pg = new PathGradientBrush(path))
                {
                    pg.CenterPoint = new PointF(cx, cy);
                    pg.CenterColor = inner;
                    pg.SurroundColors = new[] { outer };
                    // A zero focus scale starts the gradient at the centre point itself rather
                    // than at an inner ellipse.
                    pg.FocusScales = new PointF(0, 0);
                    g.FillPath(pg, path);
                }
            }
        }

        static float CharW(Graphics g, char ch, Font f)
        {
            // GenericTypographic leaves out GDI+'s extra padding, so the per-character widths add
            // up to a tight run.
            return g.MeasureString(ch.ToString(), f, new PointF(0, 0), StringFormat.GenericTypographic).Width;
        }
        public static SizeF Measure(Graphics g, string s, Font f)
        {
            if (string.IsNullOrEmpty(s)) return SizeF.Empty;
            return g.MeasureString(s, f, new PointF(0, 0), StringFormat.GenericTypographic);
        }

        // 逐字繪製一段文字到 GDI+（每字寬度另加 spacing），回傳總寬。
        // 高 DPI 策略：依目前 Graphics 的縮放取裝置解析度字型，重設矩陣後以整像素座標逐字繪製。
        public static float DrawRun(Graphics g, string s, Font f, Color c, float x, float y, float spacing)
        {
            if (string.IsNullOrEmpty(s)) return 0f;
            float[] ws = new float[s.Length];
            for (int i = 0; i < s.Length; i++) ws[i] = CharW(g, s[i], f) + spacing;
            // 座標直接由逐字寬度累加，註冊字距完全相同（不另外量整段，避免雙量測誤差）。
            Matrix m = g.Transform;
            float scale = (float)Math.Sqrt(m.Elements[0] * m.Elements[0] + m.Elements[1] * m.Elements[1]);
            if (scale <= 0) scale = 1f;
            float tx = m.Elements[4], ty = m.Elements[5];
            m.Dispose();
            var devFont = DevFont(f, scale);
            var prev = g.TextRenderingHint;
            var st = g.Save();
            g.ResetTransform();
            g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
            // The vertical device position is worked out once for the whole run, while the
            // horizontal one advances in logical units and is scaled for each glyph.
            float px = x, py = y * scale + ty;
            using (var br = new SolidBrush(c))
            {
                for (int i = 0; i < s.Length; i++)
                {
                    g.DrawString(s[i].ToString(), devFont, br,
                        (float)Math.Round(px * scale + tx), (float)Math.Round(py),
                        StringFormat.GenericTypographic);
                    px += ws[i];
                }
            }
            // The saved state brings back the caller's transform. The returned width includes the
            // trailing spacing after the last character.
            g.Restore(st);
            g.TextRenderingHint = prev;
            return px - x;
        }

        // 高 DPI：依目前 Graphics 縮放，以「字級×縮放」建立裝置解析度字型並快取
        static Font DevFont(Font f, float scale)
        {
            float sz = f.Size * scale;
            if (sz < 1f) sz = 1f;
            else if (Math.Abs(scale - 1f) > 0.02f) sz = (float)Math.Round(sz);
            string key = f.Name + "|" + (int)f.Style + "|" + sz.ToString("0.##");
            var devFont = DevFonts.ContainsKey(key) ? DevFonts[key] : null;
            if (devFont == null) { devFont = new Font(f.FontFamily, sz, f.Style, GraphicsUnit.Pixel); DevFonts[key] = devFont; }
            return devFont;
        }

        /// <summary>
        /// Shared by DrawRun and TextInk, keyed by name, style and device size.
        /// </summary>
        private static readonly Dictionary<string, Font> DevFonts = new Dictionary<string, Font>();

        /// <summary>
        /// Without trailing, one spacing is taken off, so n characters count n−1 gaps: three
        /// characters of width 10 with spacing 2 give 36 − 2 = 34.
        /// </summary>
        public static float RunWidth(Graphics g, string s, Font f, float spacing, bool trailing)
        {
            if (string.IsNullOrEmpty(s)) return 0f;
            float w = 0;
            for (int i = 0; i < s.Length; i++) w += CharW(g, s[i], f) + spacing;
            return trailing ? w : (w - spacing);
        }

        public static void Text(Graphics g, string s, Font f, Color c, RectangleF box, StringAlignment align, float spacing)
        { Text(g, s, f, c, box, align, spacing, Color.Empty); }
        /// <summary>
        /// Colours with alpha of 3 or less are skipped entirely. Horizontal alignment uses the run
        /// width without trailing spacing, and vertical centring uses the whole string's measured
        /// height. For example, a box at Y 100 with height 40 and a text height of 20 gives 110,
        /// which the nudge makes 113.
        /// </summary>
        public static void Text(Graphics g, string s, Font f, Color c, RectangleF box, StringAlignment align, float spacing, Color bg)
        {
            if (string.IsNullOrEmpty(s)) return;
            if (c.A <= 3) return;
            c = Opaque(c, bg);
            float w = RunWidth(g, s, f, spacing, false);
            SizeF mz = Measure(g, s, f);
            float x = box.X;
            if (align == StringAlignment.Center) x = box.X + (box.Width - w) / 2f;
            else if (align == StringAlignment.Far) x = box.Right - w;
            float y = box.Y + (box.Height - mz.Height) / 2f;
            y += 3f; // 文字視覺下移（GenericTypographic 量測含字距殼）
            DrawRun(g, s, f, c, x, y, spacing);
        }

        // 墨水校正：墨水垂直中心落在 box 中心，消除 glyph ink 偏高
        public static void TextInk(Graphics g, string s, Font f, Color c, RectangleF box,
            StringAlignment align, float spacing, Color bg)
        {
            if (string.IsNullOrEmpty(s)) return;
            if (c.A <= 3) return;
            c = Opaque(c, bg);
            float w = RunWidth(g, s, f, spacing, false);
            float x = box.X;
            if (align == StringAlignment.Center) x = box.X + (box.Width - w) * 0.5f;
            else if (align == StringAlignment.Far) x = box.Right - w;

            Matrix m = g.Transform;
            float scale = (float)Math.Sqrt(m.Elements[0] * m.Elements[0] + m.Elements[1] * m.Elements[1]);
            if (scale <= 0) scale = 1f;
            Font fx = DevFont(f, scale);

            // 量測 glyph run 的實際墨水範圍（相對於 x=0 的量測原點）
            float minY, inkH;
            using (var gp = new GraphicsPath())
            {
                // Only the vertical bounds of this outline are used; the spacing does not change
                // them.
                gp.AddString(s, fx.FontFamily, (int)fx.Style, fx.Size,
                    new PointF(0, 0), StringFormat.GenericTypographic);
                RectangleF rb = gp.GetBounds();
                minY = rb.Y;
                inkH = rb.Height;
            }
            // box 中心先映射到裝置座標，再扣掉墨水中心的量測偏差（minY + inkH*0.5）。
            float boxCenterY = (box.Y + box.Height * 0.5f) * scale + m.Elements[5];
            float inkCenterY = minY + inkH * 0.5f;
            float desiredTop = boxCenterY - inkCenterY;
            float y = (desiredTop - m.Elements[5]) / scale; // 換回邏輯座標，交由 DrawRun
            m.Dispose();
            DrawRun(g, s, f, c, x, y, spacing);
        }

        // 把帶 alpha 的顏色先行混成不透明（半透明 ClearType 文字易淡化看不見）；
        // bg 為疊底底色，未指定時以 #14100C 混。
        public static Color Opaque(Color c, Color bg)
        {
            if (c.A >= 250) return Color.FromArgb(255, c.R, c.G, c.B);
            var b = bg.IsEmpty ? Color.FromArgb(20, 16, 12) : bg;
            double a = c.A / 255.0;
            return Color.FromArgb(255,
                (int)Math.Round(b.R * (1 - a) + c.R * a),
                (int)Math.Round(b.G * (1 - a) + c.G * a),
                (int)Math.Round(b.B * (1 - a) + c.B * a));
        }

        // 過長截斷（像素寬）
        public static string Fit(Graphics g, string s, Font f, float maxW, float spacing)
        {
            if (string.IsNullOrEmpty(s)) return s;
            if (RunWidth(g, s, f, spacing, false) <= maxW) return s;
            string ell = "…";
            float ew = RunWidth(g, ell, f, spacing, false);
            for (int i = s.Length - 1; i > 0; i--)
            {
                string t = s.Substring(0, i);
                if (RunWidth(g, t, f, spacing, false) + ew <= maxW) return t + ell;
            }
            return ell;
        }

        // 高品質縮放（雙三次插值 + 高品質取樣 + AA），可選反相
        public static Bitmap ScaleTo(Bitmap src, int w, int h, bool invert)
        {
            if (src == null || w <= 0 || h <= 0) return null;
            var dst = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
            using (Graphics gg = Graphics.FromImage(dst))
            {
                gg.InterpolationMode = InterpolationMode.HighQualityBicubic;
                gg.PixelOffsetMode = PixelOffsetMode.HighQuality;
                gg.SmoothingMode = SmoothingMode.AntiAlias;
                gg.CompositingQuality = CompositingQuality.HighQuality;
                if (invert)
                {
                    var ia = new ImageAttributes();
                    // Maps each colour channel c to 1 − c and leaves alpha unchanged.
                    ia.SetColorMatrix(new ColorMatrix(new[] {
                new[]{-1f,0,0,0,0}, new[]{0,-1f,0,0,0}, new[]{0,0,-1f,0,0},
                new[]{0,0,0,1f,0}, new[]{1f,1f,1f,0,1f} }));
                    gg.DrawImage(src, new Rectangle(0, 0, w, h), 0, 0, src.Width, src.Height,
                        GraphicsUnit.Pixel, ia);
                    ia.Dispose();
                }
                else
                {
                    gg.DrawImage(src, new Rectangle(0, 0, w, h), 0, 0, src.Width, src.Height,
                        GraphicsUnit.Pixel);
                }
            }
            return dst;
        }

        // 預染陰影：外擴 pad，模糊後染黑並乘上 alpha
        public static Bitmap Shadow(Bitmap src, int blur, double alpha, out int pad)
        {
            pad = blur + 4;
            if (src == null) return null;
            int nw = src.Width + pad * 2, nh = src.Height + pad * 2;
            var big = new Bitmap(nw, nh, PixelFormat.Format32bppArgb);
            using (var gg = Graphics.FromImage(big))
            {
                gg.Clear(Color.Transparent);
                gg.DrawImage(src, pad, pad, src.Width, src.Height);
            }
            var data = big.LockBits(new Rectangle(0, 0, nw, nh),
                ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            int stride = data.Stride;
            byte[] buf = new byte[stride * nh];
            System.Runtime.InteropServices.Marshal.Copy(data.Scan0, buf, 0, buf.Length);

            // 近似高斯：三次盒式模糊
            for (int pass = 0; pass < 3; pass++)
            {
                BoxBlurH(buf, nw, nh, stride, blur);
                BoxBlurV(buf, nw, nh, stride, blur);
            }
            // 染色（黑）+ 全域 alpha
            for (int y = 0; y < nh; y++)
            {
                int row = y * stride;
                for (int x = 0; x < nw; x++)
                {
                    int i = row + x * 4;
                    buf[i] = 0; buf[i + 1] = 0; buf[i + 2] = 0;
                    buf[i + 3] = (byte)(buf[i + 3] * alpha);
                }
            }
            System.Runtime.InteropServices.Marshal.Copy(buf, 0, data.Scan0, buf.Length);
            big.UnlockBits(data);
            return big;
        }
        private static void BoxBlurH(byte[] buf, int w, int h, int stride, int r)
        {
            // Sliding-window sum over the alpha byte of each row. Pixels outside the row count as
            // zero and every sum is divided by the full window, so edges fade out: with r = 2, x =
            // 0 averages x 0..2 over 5. Results go to a temporary row first, so the pixels still
            // being read are not changed. With r = 0 the row is left unchanged.
            int win = r * 2 + 1;
            byte[] src = new byte[w];
            for (int y = 0; y < h; y++)
            {
                int row = y * stride;
                int s = 0;
                for (int i = -r; i <= r; i++)
                    if (i >= 0 && i < w) s += buf[row + i * 4 + 3];
                for (int x = 0; x < w; x++)
                {
                    src[x] = (byte)(s / win);
                    int lo = x - r, hi = x + r + 1;
                    if (lo >= 0 && lo < w) s -= buf[row + lo * 4 + 3];
                    if (hi >= 0 && hi < w) s += buf[row + hi * 4 + 3];
                }
                for (int x = 0; x < w; x++) buf[row + x * 4 + 3] = src[x];
            }
        }
        private static void BoxBlurV(byte[] buf, int w, int h, int stride, int r)
        {
            // Same sliding window as BoxBlurH, run down each column of the alpha byte.
            int win = r * 2 + 1;
            byte[] src = new byte[h];
            for (int x = 0; x < w; x++)
            {
                int col = x * 4 + 3;
                int s = 0;
                for (int i = -r; i <= r; i++) if (i >= 0 && i < h) s += buf[i * stride + col];
                for (int y = 0; y < h; y++)
                {
                    src[y] = (byte)(s / win);
                    int lo = y - r, hi = y + r + 1;
                    if (lo >= 0 && lo < h) s -= buf[lo * stride + col];
                    if (hi >= 0 && hi < h) s += buf[hi * stride + col];
                }
                for (int y = 0; y < h; y++) buf[y * stride + col] = src[y];
            }
        }

        // ColorMatrix 疊 alpha 貼圖（按鈕 hover / 裝飾）
        public static void DrawAlpha(Graphics g, Image img, RectangleF r, double alpha)
        {
            // alpha multiplies the image's own alpha. The target rectangle is rounded to whole
            // pixels and given as three corner points; if it rounds to zero size, nothing is
            // drawn.
            if (img == null || alpha <= 0) return;
            var ia = new ImageAttributes();
            var mtx = new ColorMatrix(new[] {
                new[]{1f,0,0,0,0}, new[]{0,1f,0,0,0}, new[]{0,0,1f,0,0},
                new[]{0,0,0,(float)alpha,0}, new[]{0,0,0,0,1f} });
            ia.SetColorMatrix(mtx);
            int x = (int)Math.Round(r.X), y = (int)Math.Round(r.Y);
            int rw = (int)Math.Round(r.Width), rh = (int)Math.Round(r.Height);
            if (rw <= 0 || rh <= 0) { ia.Dispose(); return; }
            var pts = new[] { new Point(x, y), new Point(x + rw, y), new Point(x, y + rh) };
            g.DrawImage(img, pts, new Rectangle(0, 0, img.Width, img.Height),
                GraphicsUnit.Pixel, ia);
            ia.Dispose();
        }

        public const float DW = 1000f, DH = 640f;
    }
}
