using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Drawing = System.Drawing;
using Imaging = System.Drawing.Imaging;

namespace RoCaptain
{
    internal static class Program
    {
        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [STAThread]
        private static void Main(string[] args)
        {
            if (args.Length >= 1 && args[0] == "--ping")
            {
                return; // a second launch asking "are you there?"
            }

            if (args.Length >= 3 && args[0] == "--video-test")
            {
                // The output folder is made outside the try, so the failure report has somewhere
                // to be written.
                Directory.CreateDirectory(args[2]);
                try
                {
                    Directory.CreateDirectory(Paths.Media);
                    var pictures = Videos.Grab(args[1], Videos.Stills);
                    File.WriteAllText(Path.Combine(args[2], "video.txt"),
                        "ok\r\n" + string.Join("\r\n", pictures) + "\r\n" + Videos.Note(pictures));
                }
                catch (Exception thrown)
                {
                    File.WriteAllText(Path.Combine(args[2], "video.txt"), "FAILED: " + thrown);
                }
                return;
            }

            if (args.Length >= 3 && (args[0] == "--make-art" || args[0] == "--make-video"))
            {
                Directory.CreateDirectory(args[2]);
                try
                {
                    var recipe = J.Parse(File.ReadAllText(args[1])) as Dictionary<string, object>;
                    // what follows the recipe: the pictures to use
                    var extra = args.Skip(3).ToList();
                    string preview, path;
                    if (args[0] == "--make-art")
                    {
                        path = Art.Make(recipe, extra, out preview);
                    }
                    else
                    {
                        path = Trailer.Make(recipe, extra, null, out preview);
                    }
                    // The preview is base64 JPEG data.
                    File.WriteAllBytes(Path.Combine(args[2], "preview.jpg"), Convert.FromBase64String(preview));
                    File.WriteAllText(Path.Combine(args[2], "result.txt"), "ok " + path);
                }
                catch (Exception thrown)
                {
                    File.WriteAllText(Path.Combine(args[2], "result.txt"), "FAILED: " + thrown);
                }
                return;
            }

            if (args.Length >= 3 && args[0] == "--image-test")
            {
                // Every image tool action, run directly on one picture. The answers go to
                // image.txt; any picture an action produces is written out next to it.
                Directory.CreateDirectory(args[2]);
                var report = new StringBuilder();
                var pictures = new List<string> { args[1] };
                string[] questions = {
                    "{\"action\":\"info\"}",
                    "{\"action\":\"boxes\"}",
                    "{\"action\":\"colors\",\"points\":[[0.3,0.3],[0.5,0.5]]}",
                    "{\"action\":\"colors\",\"region\":[0,0,1,1]}",
                    "{\"action\":\"zoom\",\"region\":[0.3,0.2,0.4,0.25]}",
                    "{\"action\":\"cutout\",\"region\":[0.3,0.2,0.4,0.25],\"name\":\"image test\"}"
                };
                foreach (var question in questions)
                {
                    try
                    {
                        var answer = ImageTools.Run(J.Parse(question) as Dictionary<string, object>, pictures);
                        report.Append("== " + question + "\r\n" + answer + "\r\n\r\n");
                        // Null means the action produced no picture.
                        var picture = Bridge.TakeImage();
                        if (picture != null)
                        {
                            // report.Length grows with every question, so each question's picture
                            // gets its own file name.
                            File.WriteAllBytes(Path.Combine(args[2], "out-" + report.Length + ".jpg"),
                                Convert.FromBase64String(picture));
                        }
                    }
                    catch (Exception thrown)
                    {
                        report.Append("== " + question + "\r\nFAILED: " + thrown + "\r\n\r\n");
                    }
                }
                File.WriteAllText(Path.Combine(args[2], "image.txt"), report.ToString());
                return;
            }

            if (args.Length >= 3 && args[0] == "--art-test")
            {
                // The check under the thumbnail tool: one picture, one background, every layer kind.
                // Each result is copied out with its preview so a human can look at it.
                Directory.CreateDirectory(args[2]);
                try
                {
                    var pictures = new List<string> { args[1] };
                    var report = "";
                    string[] kinds = {
                        "{\"kind\":\"thumbnail\",\"name\":\"art test\",\"background\":{\"picture\":1,\"focus\":[0.5,0.4],\"darken\":0.25,\"vignette\":0.6}," +
                        "\"layers\":[{\"type\":\"band\",\"y\":0.8,\"height\":0.26,\"color\":\"#0b0f1e\",\"opacity\":0.6,\"rotate\":-3}," +
                        "{\"type\":\"text\",\"text\":\"Sky Obby\",\"x\":0.5,\"y\":0.79,\"size\":0.24,\"color\":\"#fff06a\",\"color2\":\"#ff9a1f\",\"rotate\":-3}," +
                        "{\"type\":\"text\",\"text\":\"100 stages\",\"x\":0.82,\"y\":0.14,\"size\":0.08,\"color\":\"#ffffff\",\"rotate\":6}]}",
                        "{\"kind\":\"icon\",\"name\":\"art test\",\"background\":{\"colors\":[\"#2b6cff\",\"#0a1a4a\"]}," +
                        "\"layers\":[{\"type\":\"glow\",\"x\":0.5,\"y\":0.45,\"radius\":0.6,\"color\":\"#7fd0ff\",\"opacity\":0.7}," +
                        "{\"type\":\"picture\",\"picture\":1,\"x\":0.5,\"y\":0.42,\"height\":0.55,\"round\":0.2,\"border\":\"#ffffff\",\"rotate\":-4}," +
                        "{\"type\":\"text\",\"text\":\"OBBY\",\"x\":0.5,\"y\":0.82,\"size\":0.26,\"color\":\"#ffffff\",\"color2\":\"#bfe3ff\"}]}"
                    };
                    foreach (var text in kinds)
                    {
                        var recipe = J.Parse(text) as Dictionary<string, object>;
                        string preview;
                        var path = Art.Make(recipe, pictures, out preview);
                        var keep = Path.Combine(args[2], Path.GetFileName(path));
                        File.Copy(path, keep, true); // the "media" folder can be cleared away; this stays
                        // The copy is made before the delete, so the result survives even if the
                        // delete throws.
                        File.Delete(path);
                        File.WriteAllBytes(Path.ChangeExtension(keep, ".preview.jpg"), Convert.FromBase64String(preview));
                        report += "ok " + keep + "\r\n";
                    }
                    File.WriteAllText(Path.Combine(args[2], "art.txt"), report);
                }
                catch (Exception thrown)
                {
                    File.WriteAllText(Path.Combine(args[2], "art.txt"), "FAILED: " + thrown);
                }
                return;
            }

            if (args.Length >= 2 && args[0] == "--make-icon")
            {
                Directory.CreateDirectory(args[1]);
                Theme.WriteIco(Path.Combine(args[1], "icon.ico"));
                using (var logo = Theme.LogoBitmap(256))
                    logo.Save(Path.Combine(args[1], "logo.png"), Imaging.ImageFormat.Png);
                using (var logo = Theme.LogoBitmap(64))
                    logo.Save(Path.Combine(args[1], "logo-64.png"), Imaging.ImageFormat.Png);
                return;
            }

            try { SetProcessDPIAware(); } catch { /* older Windows */ }
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            var form = new MainForm();
            // The folder exists before the self-test starts and before the message loop runs.
            if (args.Length >= 2 && args[0] == "--selftest")
            {
                form.SelfTestDir = args[1];
                Directory.CreateDirectory(args[1]);
                form.RunSelfTest();
            }
            System.Windows.Forms.Application.Run(form);
        }
    }

    /// <summary>
    /// Turns the videos people have made into still pictures, and describes when each still
    /// was taken so they can be read as one clip.
    /// </summary>
    internal static class Videos
    {
        /// <summary>
        /// This is the number of stills --video-test asks for.
        /// </summary>
        public const int Stills = 6;
        /// <summary>Video file extensions that are accepted</summary>
        public static readonly string[] Ext = { ".mp4", ".mov", ".m4v", ".wmv", ".avi", ".mkv", ".webm" };

        /// <summary>
        /// Extensions are compared in lowercase. A path with no extension is never a video.
        /// </summary>
        public static bool IsVideo(string path) { return Array.IndexOf(Ext, Path.GetExtension(path).ToLowerInvariant()) >= 0; }

        /// <summary>runs the message pump until <paramref name="done"/> holds or <paramref name="ms"/> passes</summary>
        private static bool Wait(Func<bool> done, int ms)
        {
            // MediaOpened and MediaFailed come in through the message queue on this thread, so the
            // loop pumps it. A plain sleep would wait out the whole time.
            var until = DateTime.UtcNow.AddMilliseconds(ms);
            while (DateTime.UtcNow < until)
            {
                if (done != null && done()) return true;
                System.Windows.Forms.Application.DoEvents();
                Thread.Sleep(15);
            }
            // After time runs out the condition is checked once more. A null condition makes this
            // a pumped pause that returns false.
            return done != null && done();
        }

        /// <summary>
        /// Opens the video, seeks to <paramref name="count"/> evenly spaced moments, and renders each
        /// picture at the video's own aspect ratio (capped at 1280 on its longest side).
        /// </summary>
        public static List<string> Grab(string path, int count)
        {
            var pictures = new List<string>();
            var player = new System.Windows.Media.MediaPlayer { Volume = 0, ScrubbingEnabled = true };
            var opened = false;
            var failed = false;
            player.MediaOpened += delegate { opened = true; };
            player.MediaFailed += delegate { failed = true; };
            try
            {
                player.Open(new Uri(Path.GetFullPath(path)));
                player.Pause();
                // A failure is reported differently from a 12 s timeout.
                Wait(delegate { return opened || failed; }, 12000);
                if (!opened) throw new Exception(failed ? "Windows can't play this kind of video. Try an .mp4" : "the video took too long to open");
                int srcW = player.NaturalVideoWidth, srcH = player.NaturalVideoHeight;
                if (srcW <= 0 || srcH <= 0) throw new Exception("there is no picture in this file");
                double seconds = player.NaturalDuration.HasTimeSpan ? player.NaturalDuration.TimeSpan.TotalSeconds : 0;
                // A file with a picture but no duration gives a single still.
                if (seconds <= 0) count = 1; // a still image, not a video

                // The video's own size, with the longest side at most 1280.
                double fit = Math.Min(1.0, 1280.0 / Math.Max(srcW, srcH));
                // Each side is kept at 2 pixels or more, so a very thin video still gives a bitmap
                // that can be rendered.
                int w = Math.Max(2, (int)(srcW * fit)), h = Math.Max(2, (int)(srcH * fit));
                var id = Guid.NewGuid().ToString("N").Substring(0, 8);
                // Keeping only letters, digits and spaces stops the title from breaking the file
                // name or the "__" split that Name relies on.
                var title = Regex.Replace(Path.GetFileNameWithoutExtension(path), "[^A-Za-z0-9 ]", "").Trim();
                if (title.Length > 30) title = title.Substring(0, 30);
                for (int i = 0; i < count; i++)
                {
                    // Each moment's time is carried in the file's name, in milliseconds,
                    // so Note() can say when each still was taken.
                    double at = seconds * (i + 0.5) / count;
                    player.Position = TimeSpan.FromSeconds(at);
                    // The frame may still be black right after seeking, so it is tried a few times.
                    RenderTargetBitmap shot = null;
                    // After four tries the last render is kept even if it is still black, so every
                    // moment always yields a file.
                    for (int tries = 0; tries < 4; tries++)
                    {
                        Wait(null, tries == 0 ? 350 : 300);
                        var visual = new System.Windows.Media.DrawingVisual();
                        using (var draw = visual.RenderOpen())
                            draw.DrawVideo(player, new Rect(0, 0, w, h));
                        shot = new RenderTargetBitmap(w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                        shot.Render(visual);
                        if (!IsBlank(shot, w, h)) break; // a still-black frame is tried again
                    }
                    // Note() parses these names through Name, so this layout and that pattern must
                    // change together. For example, "vid_1a2b3c4d_2_6_15000__My Run.jpg" is still
                    // 2 of 6, taken at 15 s.
                    var save = Path.Combine(Paths.Media, "vid_" + id + "_" + (i + 1) + "_" + count + "_" + (int)(at * 1000) + "__" + title + ".jpg");
                    var encoder = new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = 84 };
                    encoder.Frames.Add(BitmapFrame.Create(shot));
                    using (var stream = File.Create(save)) encoder.Save(stream);
                    pictures.Add(save);
                }
            }
            catch
            {
                // The partly written stills are removed before the original exception is rethrown
                // unchanged.
                foreach (var p in pictures) { try { File.Delete(p); } catch { } } // never hand a half-cut set on
                throw;
            }
            finally
            {
                // This runs on success and on failure. An error while closing is ignored so it
                // can't hide the real one.
                try { player.Close(); } catch { }
            }
            return pictures;
        }

        /// <summary>True when all 3 sampled lines of the picture are near-black (&lt; 13 per channel)</summary>
        private static bool IsBlank(BitmapSource shot, int w, int h)
        {
            var row = new byte[w * 4];
            foreach (var y in new[] { h / 4, h / 2, 3 * h / 4 })
            {
                shot.CopyPixels(new System.Windows.Int32Rect(0, y, w, 1), row, w * 4, 0);
                // A step of 16 bytes looks at every fourth Pbgra32 pixel. Any channel above 12
                // counts as picture.
                for (int s = 0; s < row.Length; s += 16)
                    if (row[s] > 12 || row[s + 1] > 12 || row[s + 2] > 12) return false;
            }
            return true;
        }

        /// <summary>The file names Grab() writes: group id, index, count, milliseconds and title</summary>
        private static readonly Regex Name = new Regex(@"^vid_([0-9a-f]{8})_(\d+)_(\d+)_(\d+)__(.*)\.jpg$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Reads a group's timing out of the pictures, in the order the tool is handed them, and
        /// says which pictures are stills of one video and when each was taken.
        /// </summary>
        public static string Note(List<string> pictures)
        {
            var notes = new List<string>();
            string group = null, title = null;
            int first = 0;
            var times = new List<string>();
            // a group is the run of pictures Grab() made for one capture; anything else
            // says nothing about timing
            Action flush = delegate
            {
                // Called when no group is open, this only clears the times.
                if (group != null)
                    notes.Add("Pictures " + first + " to " + (first + times.Count - 1) +
                        " are stills taken from the user's video" +
                        (title.Length > 0 ? " \"" + title + "\"" : "") + ", in order, at " + string.Join(", ", times) +
                        ". Treat them as one clip: describe what happens across them.");
                group = null;
                times = new List<string>();
            };
            for (int i = 0; i < pictures.Count; i++)
            {
                var m = Name.Match(Path.GetFileName(pictures[i]));
                // A picture that doesn't match ends the current group, so stills of one video must
                // arrive side by side to be described together.
                if (!m.Success) { flush(); continue; }
                // A new id starts a new note. The same id seen again after a gap becomes a second,
                // separate note.
                if (m.Groups[1].Value != group)
                {
                    flush();
                    group = m.Groups[1].Value;
                    title = m.Groups[5].Value;
                    first = i + 1; // pictures are numbered from one
                }
                // Digits beyond int range throw OverflowException.
                int ms = int.Parse(m.Groups[4].Value);
                // The time is shown as m:ss and minutes don't wrap into hours. For example, 125000
                // ms gives "2:05" and 3725000 ms gives "62:05".
                times.Add((ms / 60000) + ":" + (ms / 1000 % 60).ToString("00"));
            }
            flush();
            // With no group this returns an empty string. Otherwise the notes are joined in one
            // bracketed block that starts on a new line.
            return notes.Count == 0 ? "" : "\n[" + string.Join(" ", notes) + "]";
        }
    }
}
