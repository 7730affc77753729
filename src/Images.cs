/*
 * Handles pictures for sending and display. Prepare decodes a source, copies it unchanged into
 * Paths.Media when it already fits the byte and size caps, and otherwise scales it and re-encodes
 * it as JPEG at falling qualities. Block base64-encodes a file under a type/source structure, and
 * Thumb and DrawCover produce cached previews and rectangle-filling drawing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace RoCaptain
{
    // The picture part. It takes the image as best it can - decoding it, resizing it, re-encoding it -
    // and only says it can't when it genuinely can't.
    static class Images
    {
        public static readonly string[] Ext = { ".png", ".jpg", ".jpeg", ".gif", ".webp", ".bmp" };

        public static bool IsImage(string path) { return Array.IndexOf(Ext, System.IO.Path.GetExtension(path).ToLowerInvariant()) >= 0; }

        /// <summary>
        /// Anything not PNG, GIF or WebP, including .jpg, .jpeg and .bmp, is reported as JPEG.
        /// </summary>
        public static string MediaType(string path)
        {
            switch (System.IO.Path.GetExtension(path).ToLowerInvariant())
            {
                case ".png": return "image/png";
                case ".gif": return "image/gif";
                case ".webp": return "image/webp";
                default: return "image/jpeg";
            }
        }

        public static Dictionary<string, object> Block(string path)
        {
            return new Dictionary<string, object> {
                { "type", "image" },
                { "source", new Dictionary<string, object> {
                    { "type", "base64" },
                    { "media_type", MediaType(path) },
                    { "data", Convert.ToBase64String(System.IO.File.ReadAllBytes(path)) }
                }}
            };
        }

        // limits for what gets sent; larger pictures are shrunk and re-encoded
        const long MaxSendBytes = 3584 * 1000;
        /// <summary>
        /// MaxSendBytes is 3,584,000 bytes; MaxSide caps the longest side in pixels.
        /// </summary>
        const int MaxSide = 2048;

        public static string Prepare(string src)
        {
            string ext = System.IO.Path.GetExtension(src).ToLowerInvariant();
            long size = new System.IO.FileInfo(src).Length;
            string name = Guid.NewGuid().ToString("N");
            Bitmap img = null;
            // The decoded image is copied into a new Bitmap because a GDI+ image made from a
            // stream needs that stream open, and this one closes here.
            try { using (var fs = System.IO.File.OpenRead(src)) using (var probe = Image.FromStream(fs)) img = new Bitmap(probe); }
            catch { img = null; }
            if (img == null)
            {
                // webp and a few odd formats won't open through Windows - sent as they are when small enough
                if (ext == ".webp" && size <= MaxSendBytes) { string keep = System.IO.Path.Combine(Paths.Media, name + ext); System.IO.File.Copy(src, keep); return keep; }
                throw new Exception("can't read this picture");
            }
            try
            {
                bool asIs = (ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".gif");
                // Only PNG, JPEG and GIF within both caps are copied untouched, with .jpeg saved
                // as .jpg; BMP always goes through re-encoding.
                if (asIs && size <= MaxSendBytes && Math.Max(img.Width, img.Height) <= MaxSide)
                {
                    string keep = System.IO.Path.Combine(Paths.Media, name + (ext == ".jpeg" ? ".jpg" : ext)); // untouched
                    System.IO.File.Copy(src, keep);
                    return keep;
                }
                // Scale never exceeds 1: 4096x3072 gives 0.5 and 2048x1536, while a 1000x800 file
                // that only failed the byte cap keeps its size.
                double scale = Math.Min(1.0, (double)MaxSide / Math.Max(img.Width, img.Height));
                int w = Math.Max(1, (int)(img.Width * scale)), h = Math.Max(1, (int)(img.Height * scale));
                using (Bitmap small = new Bitmap(w, h))
                {
                    // Cleared to white first because JPEG has no alpha, so transparent areas come
                    // out white.
                    using (Graphics g = Graphics.FromImage(small)) { g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic; g.Clear(Color.White); g.DrawImage(img, 0, 0, w, h); }
                    // re-encode as JPEG, lowering the quality until it fits under the cap
                    ImageCodecInfo jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.MimeType == "image/jpeg");
                    // Tries qualities 90, 80, 70, 60 and 50 on the same file name, deleting each
                    // too-large result, so failure leaves no file behind.
                    for (long quality = 90; quality >= 50; quality -= 10)
                    {
                        string keep = System.IO.Path.Combine(Paths.Media, name + ".jpg");
                        using (var p = new EncoderParameters(1)) { p.Param[0] = new EncoderParameter(Encoder.Quality, quality); small.Save(keep, jpeg, p); }
                        if (new System.IO.FileInfo(keep).Length <= MaxSendBytes) return keep;
                        System.IO.File.Delete(keep);
                    }
                }
                throw new Exception("too big to send, even after shrinking");
            }
            finally
            {
                img.Dispose();
            }
        }

        /// <summary>
        /// Keyed case-insensitively; failed loads are stored as null so they are not retried, and
        /// later calls get the same Image object.
        /// </summary>
        static readonly Dictionary<string, Image> thumbs = new Dictionary<string, Image>(StringComparer.OrdinalIgnoreCase);

        public static Image Thumb(string path)
        {
            Image t;
            if (thumbs.TryGetValue(path, out t)) return t;
            try
            {
                using (var fs = System.IO.File.OpenRead(path)) using (var src = Image.FromStream(fs))
                {
                    // Longest side is capped at 360 pixels: 1440x720 gives 0.25 and a 360x180
                    // preview.
                    double f = Math.Min(1.0, 360.0 / Math.Max(src.Width, src.Height));
                    var small = new Bitmap(Math.Max(1, (int)(src.Width * f)), Math.Max(1, (int)(src.Height * f)));
                    using (Graphics g = Graphics.FromImage(small)) { g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic; g.DrawImage(src, 0, 0, small.Width, small.Height); }
                    t = small;
                }
            }
            catch { t = null; }
            thumbs[path] = t;
            return t;
        }

        // scaled to fill the rectangle, cropping the overflow evenly on both sides
        public static void DrawCover(Graphics g, Image img, Rectangle r)
        {
            // The larger ratio makes the image cover the rectangle; a centred source region of the
            // rectangle's proportions is cropped. A 400x400 image in 200x100 gives scale 0.5 and a
            // 400x200 source from y=100.
            double scale = Math.Max((double)r.Width / img.Width, (double)r.Height / img.Height);
            int w = (int)(r.Width / scale), h = (int)(r.Height / scale);
            Rectangle src = new Rectangle((img.Width - w) / 2, (img.Height - h) / 2, w, h);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.DrawImage(img, r, src, GraphicsUnit.Pixel);
        }
    }
}
