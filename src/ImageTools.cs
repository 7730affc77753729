using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace RoCaptain
{
    /// <summary>
    /// The image tool: measures a picture so the AI can copy it exactly instead of judging it by
    /// eye. Every position and size it gives is a fraction of the whole picture, the way
    /// UDim2.fromScale takes it, and every colour is #rrggbb.
    /// </summary>
    static class ImageTools
    {
        // One picture's pixels as ARGB ints, row after row, and how the answers name it.
        class Pic { public int W, H; public int[] Px; public string Name; }

        public static string Run(Dictionary<string, object> args, List<string> pictures)
        {
            string action = (J.Str(args, "action") ?? "").ToLowerInvariant();
            if (Array.IndexOf(new[] { "info", "boxes", "zoom", "colors", "cutout" }, action) < 0)
                throw new Exception("unknown action \"" + action + "\": use info, boxes, zoom, colors or cutout.");
            Pic p = Load(args, pictures);
            // Without a region the whole picture is used.
            Rectangle r = Region(J.Get(args, "region") ?? new object[] { 0, 0, 1, 1 }, p, "the region");
            switch (action)
            {
                case "info": return p.Name + " is " + p.W + "x" + p.H + " pixels (width / height = " + F(p.W / (double)p.H) + ").";
                case "boxes": return Boxes(p, r, Tolerance(args, 16));
                case "colors": return Colors(p, args, r, Tolerance(args, 16));
                case "zoom": return Zoom(p, r);
                default: return Cutout(p, args, r);
            }
        }

        // ---------- reading the picture and the arguments ----------

        static Pic Load(Dictionary<string, object> args, List<string> pictures)
        {
            string file = J.Str(args, "file"), name;
            if (!string.IsNullOrEmpty(file))
            {
                // A bare name is looked for in Art.Folder; anything outside it is refused, so the AI
                // can't read the user's other files through this tool.
                string folder = Path.GetFullPath(Art.Folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                file = Path.GetFullPath(Path.Combine(Art.Folder, file));
                if (!file.StartsWith(folder, StringComparison.OrdinalIgnoreCase) || !File.Exists(file))
                    throw new Exception("only pictures RoCaptain saved in Pictures\\RoCaptain can be opened by file, and " + file + " isn't one.");
                name = Path.GetFileName(file);
            }
            else
            {
                int n = J.Get(args, "picture") == null ? 1 : (int)J.Num(args, "picture"), count = pictures == null ? 0 : pictures.Count;
                if (n < 1 || n > count)
                    throw new Exception(count == 0 ? "no picture is attached: ask the user to attach one, or give file."
                        : "there is no picture " + n + ": give picture 1" + (count > 1 ? " to " + count : "") + ".");
                file = pictures[n - 1];
                name = "Picture " + n;
            }
            using (var bmp = new Bitmap(file))
            {
                var p = new Pic { W = bmp.Width, H = bmp.Height, Px = new int[bmp.Width * bmp.Height], Name = name };
                // LockBits gives ARGB whatever the file held; rows are copied singly as the stride may be padded.
                BitmapData data = bmp.LockBits(new Rectangle(0, 0, p.W, p.H), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                for (int y = 0; y < p.H; y++) Marshal.Copy(data.Scan0 + y * data.Stride, p.Px, y * p.W, p.W);
                bmp.UnlockBits(data);
                return p;
            }
        }

        // [x, y, w, h] in fractions become whole pixels by rounding: [0.3, 0.2, 0.4, 0.25] of a
        // 1280x720 picture is 384,144 512x180.
        static Rectangle Region(object o, Pic p, string what)
        {
            object[] a = o as object[];
            double[] f = a == null || a.Length != 4 ? new[] { double.NaN } : a.Select(Num).ToArray();
            if (f.Any(double.IsNaN)) throw new Exception(what + " must be [x, y, w, h]: four fractions of the whole picture.");
            int x0 = (int)Math.Round(f[0] * p.W), y0 = (int)Math.Round(f[1] * p.H);
            int x1 = (int)Math.Round((f[0] + f[2]) * p.W), y1 = (int)Math.Round((f[1] + f[3]) * p.H);
            what += " [" + string.Join(", ", f.Select(F)) + "]";
            if (x0 < 0 || y0 < 0 || x1 > p.W || y1 > p.H)
                throw new Exception(what + " goes outside the picture: x and y start at 0, and x + w and y + h are 1 at most.");
            if (x1 <= x0 || y1 <= y0)
                throw new Exception(what + " is empty: give w and h of at least one pixel (" + F(1.0 / p.W) + " by " + F(1.0 / p.H) + ").");
            return Rectangle.FromLTRB(x0, y0, x1, y1);
        }

        static double Num(object v)
        {
            return v is int || v is long || v is decimal || v is double ? Convert.ToDouble(v, CultureInfo.InvariantCulture) : double.NaN;
        }

        static int Tolerance(Dictionary<string, object> args, int normal)
        {
            double t = J.Num(args, "tolerance");
            return (int)Math.Max(4, Math.Min(80, t > 0 ? t : normal));
        }

        // ---------- the actions ----------

        static string Boxes(Pic p, Rectangle r, int tol)
        {
            var seen = new bool[p.Px.Length];
            var got = new List<int>();
            var found = new List<int[]>();   // x, y, w, h, colour, pixels
            int[] back = null;
            // Smaller flat patches are letters, edges and noise, not panels or buttons.
            int least = Math.Max(24, r.Width * r.Height / 3000);
            for (int y = r.Top; y < r.Bottom; y++)
                for (int x = r.Left; x < r.Right; x++)
                {
                    int i = y * p.W + x;
                    if (seen[i]) continue;
                    got.Clear();
                    Fill(p, r, seen, i, p.Px[i], tol, got);
                    if (got.Count < least) continue;
                    int x0 = int.MaxValue, y0 = int.MaxValue, x1 = 0, y1 = 0;
                    foreach (int j in got)
                    {
                        x0 = Math.Min(x0, j % p.W); x1 = Math.Max(x1, j % p.W);
                        y0 = Math.Min(y0, j / p.W); y1 = Math.Max(y1, j / p.W);
                    }
                    int[] b = { x0, y0, x1 - x0 + 1, y1 - y0 + 1, Mode(p, got), got.Count };
                    if (b[2] < 2 || b[3] < 2) continue;
                    // A flat area that reaches all four sides of the region is what everything
                    // else sits on; the largest one is named as the background.
                    if (Rectangle.FromLTRB(x0, y0, x1 + 1, y1 + 1) != r) found.Add(b);
                    else if (back == null || b[5] > back[5]) back = b;
                }
            var text = new List<string> { "Boxes in " + p.Name + " (" + p.W + "x" + p.H + "), region " + Px(r) + ", tolerance " + tol + "." };
            if (back != null) text.Add("Background " + Hex(back[4]) + " (" + Math.Round(100.0 * back[5] / (r.Width * r.Height)) + "% of the region).");
            if (found.Count == 0)
                return string.Join("\n", text) + "\nNo boxes found: the region is one flat colour or too busy (like a photo). Try zoom, or another tolerance.";
            text.Add("x, y, width, height as fractions of the whole picture (for UDim2.fromScale), colour, then pixels:");
            // The 40 largest are listed, top to bottom and left to right.
            foreach (int[] b in found.OrderByDescending(b => b[5]).Take(40).OrderBy(b => b[1]).ThenBy(b => b[0]))
                text.Add(F(b[0] / (double)p.W) + ", " + F(b[1] / (double)p.H) + ", " + F(b[2] / (double)p.W) + ", " + F(b[3] / (double)p.H)
                    + "  " + Hex(b[4]) + "  (" + Px(new Rectangle(b[0], b[1], b[2], b[3])) + ")");
            if (found.Count > 40) text.Add("... and " + (found.Count - 40) + " smaller ones: give a region to see them.");
            return string.Join("\n", text);
        }

        static string Colors(Pic p, Dictionary<string, object> args, Rectangle r, int tol)
        {
            object[] points = J.Get(args, "points") as object[];
            var text = new List<string>();
            if (points != null && points.Length > 0)
            {
                text.Add("Colours in " + p.Name + " at x, y (fractions of the whole picture):");
                foreach (object o in points)
                {
                    object[] a = o as object[];
                    double fx = a != null && a.Length == 2 ? Num(a[0]) : -1, fy = a != null && a.Length == 2 ? Num(a[1]) : -1;
                    if (!(fx >= 0 && fx <= 1 && fy >= 0 && fy <= 1))
                        throw new Exception("each point must be [x, y], two fractions from 0 to 1 of the whole picture.");
                    // 1 is the last pixel, not one past it.
                    int x = Math.Min(p.W - 1, (int)(fx * p.W)), y = Math.Min(p.H - 1, (int)(fy * p.H));
                    text.Add(F(fx) + ", " + F(fy) + "  " + Hex(p.Px[y * p.W + x]) + "  (pixel " + x + "," + y + ")");
                }
                return string.Join("\n", text);
            }
            // Colours within tol of a commoner one count as it, so a slightly uneven flat area (a
            // JPEG) is one colour, named by its commonest pixel. Pooling in cubes tol wide first
            // keeps this quick on a photo's million colours.
            var exact = new Dictionary<int, int>();
            for (int y = r.Top; y < r.Bottom; y++)
                for (int x = r.Left, k; x < r.Right; x++) { exact.TryGetValue(p.Px[y * p.W + x], out k); exact[p.Px[y * p.W + x]] = k + 1; }
            var pools = new Dictionary<int, int[]>();   // colour, pixels, pixels of that exact colour
            foreach (KeyValuePair<int, int> c in exact)
            {
                int key = (c.Key >> 16 & 255) / tol << 16 | (c.Key >> 8 & 255) / tol << 8 | (c.Key & 255) / tol;
                int[] pool;
                if (!pools.TryGetValue(key, out pool)) pools[key] = pool = new int[3];
                pool[1] += c.Value;
                if (c.Value > pool[2]) { pool[0] = c.Key; pool[2] = c.Value; }
            }
            var groups = new List<int[]>();   // colour, pixels
            foreach (int[] c in pools.Values.OrderByDescending(c => c[1]))
            {
                int[] g = groups.FirstOrDefault(k => Near(k[0], c[0], tol));
                if (g != null) g[1] += c[1];
                else if (groups.Count < 64) groups.Add(new[] { c[0], c[1] });
            }
            double all = r.Width * r.Height;
            text.Add("Main colours of " + p.Name + " in " + Px(r) + " (tolerance " + tol + "), with their share:");
            foreach (int[] g in groups.OrderByDescending(g => g[1]).Take(10).Where(g => g[1] / all >= 0.005))
                text.Add(Hex(g[0]) + "  " + (100 * g[1] / all).ToString("0.#", CultureInfo.InvariantCulture) + "%");
            if (text.Count == 1) text.Add("None covers even 0.5%: the region is busy, like a photo. Raise the tolerance, or zoom.");
            return string.Join("\n", text);
        }

        static string Zoom(Pic p, Rectangle r)
        {
            // About 900 pixels on the longest side: small regions are enlarged with sharp pixels
            // so edges can be counted.
            double s = Math.Min(32, 900.0 / Math.Max(r.Width, r.Height));
            int zw = Math.Max(1, (int)Math.Round(r.Width * s)), zh = Math.Max(1, (int)Math.Round(r.Height * s)), left = 64, top = 28;
            // Labels need room: about 60 pixels apart across and 24 down, at most 10 lines a side.
            double sx = Step(r.Width / (double)p.W, Math.Max(1, Math.Min(10, zw / 60))), sy = Step(r.Height / (double)p.H, Math.Max(1, Math.Min(10, zh / 24)));
            using (Bitmap crop = ToBitmap(Crop(p, r), r.Width, r.Height))
            using (var bmp = new Bitmap(left + zw + 24, top + zh + 12))
            using (Graphics g = Graphics.FromImage(bmp))
            using (var shade = new Pen(Color.FromArgb(140, 0, 0, 0), 3))
            using (var line = new Pen(Color.FromArgb(230, 255, 220, 0)))
            using (var ink = new SolidBrush(Color.White))
            using (var across = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Far })
            using (var down = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center })
            {
                g.Clear(Color.FromArgb(24, 25, 30));
                g.InterpolationMode = s >= 1 ? InterpolationMode.NearestNeighbor : InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.Half;
                g.DrawImage(crop, new Rectangle(left, top, zw, zh));
                g.PixelOffsetMode = PixelOffsetMode.Default;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                // Lines sit at round fractions of the whole picture, so reading a position needs no sums.
                for (int k = (int)Math.Ceiling(r.Left / (p.W * sx) - 1e-9); k * sx * p.W <= r.Right + 1e-6; k++)
                {
                    float x = left + (float)((k * sx * p.W - r.Left) * s);
                    g.DrawLine(shade, x, top, x, top + zh);
                    g.DrawLine(line, x, top, x, top + zh);
                    g.DrawString(F(k * sx), Theme.F9, ink, x, top - 4, across);
                }
                for (int k = (int)Math.Ceiling(r.Top / (p.H * sy) - 1e-9); k * sy * p.H <= r.Bottom + 1e-6; k++)
                {
                    float y = top + (float)((k * sy * p.H - r.Top) * s);
                    g.DrawLine(shade, left, y, left + zw, y);
                    g.DrawLine(line, left, y, left + zw, y);
                    g.DrawString(F(k * sy), Theme.F9, ink, left - 5, y, down);
                }
                Bridge.ReturnImage(Jpeg(bmp));
            }
            return "Close-up of " + p.Name + ": x " + F(r.Left / (double)p.W) + " to " + F(r.Right / (double)p.W) + ", y " + F(r.Top / (double)p.H)
                + " to " + F(r.Bottom / (double)p.H) + " (" + Px(r) + "), shown " + F(s) + " times its size. Yellow grid lines every " + F(sx)
                + " across and " + F(sy) + " down, labelled in fractions of the whole picture.";
        }

        static string Cutout(Pic p, Dictionary<string, object> args, Rectangle r)
        {
            int w = r.Width, h = r.Height, tol = Tolerance(args, 8);
            int[] px = Crop(p, r);
            string back = null;
            if (!(J.Get(args, "remove_background") is bool) || J.Flag(args, "remove_background"))
            {
                // The background is the commonest colour on the region's edges. Only edge pixels
                // close to it start the clearing, so a shape that the edge cuts through stays.
                var crop = new Pic { W = w, H = h, Px = px };
                List<int> edge = Enumerable.Range(0, w * h).Where(i => i % w == 0 || i % w == w - 1 || i < w || i >= w * (h - 1)).ToList();
                int bg = Mode(crop, edge);
                var seen = new bool[px.Length];
                var got = new List<int>();
                foreach (int i in edge)
                    if (!seen[i] && Near(px[i], bg, tol)) Fill(crop, new Rectangle(0, 0, w, h), seen, i, bg, tol, got);
                foreach (int i in got) px[i] = 0;
                back = Hex(bg);
            }
            object[] erase = J.Get(args, "erase") as object[];
            foreach (object o in erase ?? new object[0])
            {
                Rectangle e = Region(o, p, "each erase region");
                e.Intersect(r);
                for (int y = e.Top; y < e.Bottom; y++)
                    for (int x = e.Left; x < e.Right; x++) px[(y - r.Top) * w + x - r.Left] = 0;
            }
            string name = (J.Str(args, "name") ?? "").Trim();
            if (name.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) name = name.Substring(0, name.Length - 4);
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            string path = Path.Combine(Art.Folder, (name.Length > 0 ? name : "cutout") + ".png");
            Directory.CreateDirectory(Art.Folder);
            using (Bitmap bmp = ToBitmap(px, w, h))
            {
                bmp.Save(path, ImageFormat.Png);
                Bridge.ReturnImage(Preview(bmp));
            }
            double clear = 100.0 * px.Count(c => (c >> 24 & 255) == 0) / px.Length;
            return "Saved " + path + " (" + w + "x" + h + " pixels, " + Math.Round(clear) + "% see-through"
                + (back != null ? ", background " + back + " cleared with tolerance " + tol : "") + "). "
                + "The preview attached shows it on a checkerboard: check nothing of the shape was lost. Upload it with upload_image and this path.";
        }

        // ---------- pixels ----------

        // Marks and lists every pixel of r joined to start through neighbours (up, down, left,
        // right) whose colour is within tol of c.
        static void Fill(Pic p, Rectangle r, bool[] seen, int start, int c, int tol, List<int> got)
        {
            var stack = new Stack<int>();
            seen[start] = true;
            stack.Push(start);
            Action<int> next = n => { if (!seen[n] && Near(p.Px[n], c, tol)) { seen[n] = true; stack.Push(n); } };
            while (stack.Count > 0)
            {
                int i = stack.Pop(), x = i % p.W, y = i / p.W;
                got.Add(i);
                if (x > r.Left) next(i - 1);
                if (x < r.Right - 1) next(i + 1);
                if (y > r.Top) next(i - p.W);
                if (y < r.Bottom - 1) next(i + p.W);
            }
        }

        // Two colours are near when no channel, see-through included, differs by more than tol.
        static bool Near(int a, int b, int tol)
        {
            for (int s = 0; s < 32; s += 8)
                if (Math.Abs((a >> s & 255) - (b >> s & 255)) > tol) return false;
            return true;
        }

        // The commonest exact colour, so an area's colour is the one it was painted with and not
        // an average bent by its soft edges.
        static int Mode(Pic p, IEnumerable<int> pixels)
        {
            return pixels.GroupBy(i => p.Px[i]).OrderByDescending(g => g.Count()).First().Key;
        }

        static int[] Crop(Pic p, Rectangle r)
        {
            var px = new int[r.Width * r.Height];
            for (int y = 0; y < r.Height; y++) Array.Copy(p.Px, (r.Top + y) * p.W + r.Left, px, y * r.Width, r.Width);
            return px;
        }

        static Bitmap ToBitmap(int[] px, int w, int h)
        {
            var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            BitmapData data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            for (int y = 0; y < h; y++) Marshal.Copy(px, y * w, data.Scan0 + y * data.Stride, w);
            bmp.UnlockBits(data);
            return bmp;
        }

        // ---------- pictures handed back ----------

        static string Preview(Bitmap cut)
        {
            double s = Math.Min(4, 512.0 / Math.Max(cut.Width, cut.Height));
            int w = Math.Max(1, (int)(cut.Width * s)), h = Math.Max(1, (int)(cut.Height * s));
            using (var view = new Bitmap(w, h))
            using (Graphics g = Graphics.FromImage(view))
            {
                // The checkerboard shows through wherever the cut-out is see-through.
                for (int y = 0; y < h; y += 8)
                    for (int x = 0; x < w; x += 8) g.FillRectangle((x + y) / 8 % 2 == 0 ? Brushes.White : Brushes.LightGray, x, y, 8, 8);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(cut, 0, 0, w, h);
                return Jpeg(view);
            }
        }

        static string Jpeg(Image img)
        {
            using (var ms = new MemoryStream())
            {
                img.Save(ms, ImageFormat.Jpeg);
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        // ---------- words ----------

        // The roundest step that gives at most max grid lines over span.
        static double Step(double span, int max)
        {
            foreach (double s in new[] { 0.0001, 0.0002, 0.0005, 0.001, 0.002, 0.0025, 0.005, 0.01, 0.02, 0.025, 0.05, 0.1, 0.2, 0.25, 0.5 })
                if (span / s <= max) return s;
            return 1;
        }

        static string F(double v) { return Math.Round(v, 4).ToString("0.####", CultureInfo.InvariantCulture); }

        static string Px(Rectangle r) { return "pixels " + r.X + "," + r.Y + " " + r.Width + "x" + r.Height; }

        static string Hex(int c)
        {
            int a = c >> 24 & 255;
            return "#" + (c & 0xffffff).ToString("x6") + (a < 255 ? " at " + Math.Round(a / 2.55) + "% opacity" : "");
        }
    }
}
