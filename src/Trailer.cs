/*
 * Renders a video storyboard to an .mp4. Make first paints each scene once into an enlarged
 * background bitmap and an output-size layer bitmap. It then plans a list of (scene, time) frames.
 * For each frame, DrawScene crops the background along the scene's motion path and composites the
 * layers, crossfading into the next scene during a fading scene's last half second. Each frame
 * goes to Mp4Writer, and Sheet turns six evenly spaced frames into a base64 JPEG contact sheet.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace RoCaptain
{
    /// <summary>Turns an AI storyboard (the <c>video</c> section of a plan) into a real .mp4.
    /// Each scene = a background with slow Ken-Burns motion + layers composited over it; scenes
    /// can fade into each other. Backgrounds are drawn at 1.18× so the motion has room to move.</summary>
    static class Trailer
    {
        /// <summary>
        /// Per-scene render state; Make's finally disposes Back and Over.
        /// </summary>
        class Scene
        {
            public Bitmap Back, Over;   // 1.18× background (full motion area) and layer overlay
            public double Seconds;
            public string Motion;
            public bool Fade;
        }

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Reads a number from d under k. A missing value, or one Convert cannot turn into a
        /// double, yields fallback; the invariant culture makes "2.5" parse the same in every
        /// locale.
        /// </summary>
        static double N(object d, string k, double fallback)
        {
            object v = J.Get(d, k);
            if (v == null) return fallback;
            try { return Convert.ToDouble(v, Inv); } catch { return fallback; }
        }

        public static string Make(Dictionary<string, object> spec, List<string> pictures, Action<string> progress, out string preview)
        {
            int W = 1920, H = 1080;
            object[] size = J.Get(spec, "size") as object[];
            if (size != null && size.Length == 2)
            {
                // Each side is clamped to 320..1920, then made even; for example [3000, 1081]
                // gives 1920×1080.
                W = Even(Clamp(Convert.ToInt32(size[0], Inv), 320, 1920));
                H = Even(Clamp(Convert.ToInt32(size[1], Inv), 320, 1920));
            }
            int fps = Clamp((int)N(spec, "fps", 30), 15, 60);

            object[] scenes = J.Get(spec, "scenes") as object[] ?? new object[0];
            if (scenes.Length == 0) throw new Exception("A video needs at least one scene.");
            if (scenes.Length > 30) throw new Exception("At most 30 scenes.");
            var sc = new List<Scene>();
            var shots = new List<Bitmap>();
            // The finally disposes every scene's bitmaps and the preview shots whether rendering
            // succeeds or throws.
            try
            {
                double total = 0;
                foreach (object o in scenes)
                {
                    // Seconds is held to 0.5..15 (default 3). Any transition other than "cut",
                    // including a missing one, fades; an unknown motion falls to the still case in
                    // DrawScene.
                    var s = new Scene
                    {
                        Seconds = Math.Max(0.5, Math.Min(15, N(o, "seconds", 3))),
                        Motion = (J.Str(o, "motion") ?? "zoom_in").ToLowerInvariant(),
                        Fade = (J.Str(o, "transition") ?? "fade").ToLowerInvariant() != "cut",
                    };
                    total += s.Seconds;
                    // The background is 1.18× the output each way (2265×1274 for 1920×1080), so
                    // the crop in DrawScene has room to move.
                    int lw = (int)(W * 1.18), lh = (int)(H * 1.18);
                    s.Back = new Bitmap(lw, lh, PixelFormat.Format32bppArgb);
                    using (Graphics g = Graphics.FromImage(s.Back)) { Art.Prep(g); Art.Background(g, J.Get(o, "background"), pictures, lw, lh); }
                    s.Over = new Bitmap(W, H, PixelFormat.Format32bppArgb);
                    using (Graphics g = Graphics.FromImage(s.Over)) { Art.Prep(g); Art.DrawLayers(g, J.Get(o, "layers") as object[] ?? new object[0], pictures, W, H, 1f); }
                    sc.Add(s);
                }
                // The length limit is checked only after every scene is painted; the finally still
                // frees those bitmaps.
                if (total > 90) throw new Exception("Keep videos to 90 seconds or less (this one is " + Math.Round(total) + ").");
                Directory.CreateDirectory(Art.Folder);
                // Characters other than letters, digits, space, underscore and hyphen are dropped,
                // so "Space: Run!" becomes "Space Run".
                string name = Regex.Replace(J.Str(spec, "name") ?? "", "[^A-Za-z0-9 _-]", "").Trim();
                if (name.Length == 0) name = "game";
                if (name.Length > 40) name = name.Substring(0, 40);
                string path = Path.Combine(Art.Folder, name + "-video.mp4");
                // Never overwrites: if game-video.mp4 exists the next try is game-video-2.mp4,
                // then -3, and so on.
                for (int u = 2; File.Exists(path); u++) path = Path.Combine(Art.Folder, name + "-video-" + u + ".mp4");

                // Plan every frame: which scene, and how far into it.
                var frames = new List<KeyValuePair<int, double>>();
                for (int si = 0; si < sc.Count; si++)
                {
                    // A scene after a fading one skips its first 0.5 s, because those frames were
                    // already drawn as the crossfade at the end of the previous scene. At 30 fps a
                    // 3 s scene gives 90 frames, or 75 after a fade; the 1e-6 margin keeps
                    // accumulated rounding from adding a frame at t ≈ Seconds.
                    double st = (si > 0 && sc[si - 1].Fade) ? 0.5 : 0;
                    for (double t = st; t < sc[si].Seconds - 1e-6; t += 1.0 / fps)
                        frames.Add(new KeyValuePair<int, double>(si, t));
                }
                // Six indices at the centres of six equal slices; for 90 frames they are 7, 22,
                // 37, 51, 66 and 81. With very few frames the indices coincide and the set keeps
                // fewer.
                var sample = new HashSet<int>(Enumerable.Range(0, 6).Select(k => (int)((frames.Count - 1) * (k + 0.5) / 6.0)));
                using (var mp4 = new Mp4Writer(path, W, H, fps, (int)Math.Max(4e6, Math.Min(16e6, N(spec, "bitrate", 10e6)))))
                using (var frame = new Bitmap(W, H, PixelFormat.Format32bppRgb))
                using (Graphics g = Graphics.FromImage(frame))
                {
                    Art.Prep(g);
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
                    for (int fi = 0; fi < frames.Count; fi++)
                    {
                        int ci = frames[fi].Key; double t = frames[fi].Value;
                        DrawScene(g, sc[ci], t, W, H, 1f);
                        // In a fading scene's last 0.5 s the next scene is drawn over it, with its
                        // local time and opacity both rising from zero. With Seconds = 3 and t =
                        // 2.75, the next scene is drawn at 0.25 s with alpha 0.5.
                        if (sc[ci].Fade && ci + 1 < sc.Count && t > sc[ci].Seconds - 0.5)
                            DrawScene(g, sc[ci + 1], t - (sc[ci].Seconds - 0.5), W, H, (float)((t - (sc[ci].Seconds - 0.5)) / 0.5));
                        mp4.Write(frame);
                        // The frame bitmap is reused, so each sample is kept as its own
                        // quarter-size copy.
                        if (sample.Contains(fi)) shots.Add(new Bitmap(frame, W / 4, H / 4));
                        // Reported every fps*2 frames, that is every two seconds of output; frame
                        // 60 of 90 shows 66%.
                        if (progress != null && fi % (fps * 2) == 0) progress("Making the video: " + (fi * 100 / frames.Count) + "%");
                    }
                    mp4.Finish();
                }
                preview = Sheet(shots, W / 4, H / 4);
                return path;
            }
            finally
            {
                foreach (Scene s in sc) { if (s.Back != null) s.Back.Dispose(); if (s.Over != null) s.Over.Dispose(); }
                foreach (Bitmap b in shots) b.Dispose();
            }
        }

        /// <summary>One output frame of a scene ~t seconds in: the background's Ken-Burns crop drawn
        /// full-frame, then the layer overlay on top (the overlay is composited at output size once
        /// per scene; motion therefore acts only on the background).</summary>
        static void DrawScene(Graphics g, Scene sc, double t, int W, int H, float alpha)
        {
            // p is the elapsed fraction of the scene, eased by smoothstep: 0.25 becomes 0.156, and
            // 0.5 stays 0.5.
            double p = Math.Max(0, Math.Min(1, t / sc.Seconds));
            p = p * p * (3 - 2 * p);   // ease in/out
            double zoom = 1, cx = 0.5, cy = 0.5;
            switch (sc.Motion)
            {
                case "zoom_in": zoom = 1 + 0.15 * p; break;
                case "zoom_out": zoom = 1.15 - 0.15 * p; break;
                case "pan_left": zoom = 1.08; cx = 0.85 - 0.70 * p; break;
                case "pan_right": zoom = 1.08; cx = 0.15 + 0.70 * p; break;
                case "pan_up": zoom = 1.08; cy = 0.85 - 0.70 * p; break;
                case "pan_down": zoom = 1.08; cy = 0.15 + 0.70 * p; break;
                default: zoom = 1; break;   // hold: a still
            }
            // The crop is the output size divided by zoom, placed by cx/cy within the background's
            // spare width and height. At zoom 1 on a 2265 px-wide background, cw ≈ 1919.5, centred
            // at x ≈ 173; pan_left at zoom 1.08 slides x from about 415 to about 73.
            double cw = sc.Back.Width / 1.18 / zoom, ch = sc.Back.Height / 1.18 / zoom;
            double x = (sc.Back.Width - cw) * cx, y = (sc.Back.Height - ch) * cy;
            var src = new RectangleF((float)x, (float)y, (float)cw, (float)ch);
            // At full opacity the background is drawn directly; while crossfading, both bitmaps go
            // through Faded so the earlier scene shows through.
            if (alpha >= 0.999f)
            {
                g.DrawImage(sc.Back, new RectangleF(0, 0, W, H), src, GraphicsUnit.Pixel);
                float oa = (float)Math.Min(1, t / 0.4);   // layers fade in over the first 0.4 s
                Faded(g, sc.Over, W, H, oa);
            }
            else
            {
                Faded(g, sc.Back, W, H, alpha, src);
                Faded(g, sc.Over, W, H, alpha * (float)Math.Min(1, t / 0.4));
            }
        }

        static void Faded(Graphics g, Bitmap b, int W, int H, float alpha) { Faded(g, b, W, H, alpha, new RectangleF(0, 0, b.Width, b.Height)); }
        static void Faded(Graphics g, Bitmap b, int W, int H, float alpha, RectangleF src)
        {
            // Near-zero alpha draws nothing, and near-full alpha uses a plain DrawImage without
            // ImageAttributes.
            if (alpha <= 0.001f) return;
            if (alpha >= 0.999f) { g.DrawImage(b, new RectangleF(0, 0, W, H), src, GraphicsUnit.Pixel); return; }
            using (var ia = new ImageAttributes())
            {
                var m = new ColorMatrix();
                // A new ColorMatrix is the identity; setting Matrix33 scales only each pixel's
                // alpha.
                m.Matrix33 = alpha;
                ia.SetColorMatrix(m);
                g.DrawImage(b, new Rectangle(0, 0, W, H), src.X, src.Y, src.Width, src.Height, GraphicsUnit.Pixel, ia);
            }
        }

        /// <summary>Contact sheet of the sampled frames (base64 JPEG).</summary>
        static string Sheet(List<Bitmap> shots, int w, int h)
        {
            // Three columns, rows rounded up and 6 px gaps: six 480×270 shots make a 1464×558
            // sheet.
            int cols = 3, rows = (shots.Count + cols - 1) / cols, pad = 6;
            using (var img = new Bitmap(cols * w + (cols + 1) * pad, rows * h + (rows + 1) * pad, PixelFormat.Format24bppRgb))
            {
                using (Graphics g = Graphics.FromImage(img))
                {
                    g.Clear(Color.FromArgb(20, 20, 24));
                    for (int i = 0; i < shots.Count; i++)
                        g.DrawImage(shots[i], pad + (i % cols) * (w + pad), pad + (i / cols) * (h + pad), w, h);
                }
                using (var ms = new MemoryStream())
                {
                    var enc = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                    var ep = new EncoderParameters(1); ep.Param[0] = new EncoderParameter(Encoder.Quality, 80L);
                    img.Save(ms, enc, ep);
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }

        static int Clamp(int v, int lo, int hi) { return v < lo ? lo : (v > hi ? hi : v); }
        static int Even(int v) { return v - (v & 1); }
    }
}
