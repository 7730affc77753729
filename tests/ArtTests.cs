/*
 * Exercises the art and video commands through Run.Main, which take a recipe or picture path and
 * an output folder and leave a result file there. Art.Make is also called directly to check recipe
 * errors. Inputs are built in a folder from Run.Folder: a 400x300 picture split orange and teal,
 * so where a crop or placed picture lands can be told by colour, and recipe JSON saved under a
 * random name. The video test reads its mp4 back with ffprobe. Made files are deleted at the end
 * so the expected names stay free for later runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

namespace RoCaptain
{
    public class ArtTests
    {
        // Orange on the left half, teal on the right, so where a picture lands can be read back.
        static string Picture(string dir)
        {
            string path = Path.Combine(dir, "pic.png");
            using (var b = new Bitmap(400, 300))
            {
                using (var g = Graphics.FromImage(b))
                {
                    g.Clear(Color.FromArgb(255, 140, 0));
                    // The teal rectangle starts at x 200 and is 200 wide, so it covers exactly the
                    // right half of the 400-pixel width.
                    using (var teal = new SolidBrush(Color.FromArgb(0, 128, 128))) g.FillRectangle(teal, 200, 0, 200, 300);
                }
                b.Save(path, ImageFormat.Png);
            }
            return path;
        }

        static string Recipe(string dir, string json)
        {
            // A Guid in "N" form (32 hex digits, no dashes) keeps recipes written into the same
            // folder from overwriting each other.
            string path = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(path, json);
            return path;
        }

        static void Near(Color want, Color got)
        {
            // Colours count as equal when the channel differences sum to under 30, allowing for
            // resampling and blending. For example, 255,140,0 against 250,135,5 sums to 15 and
            // passes.
            Assert.True(Math.Abs(want.R - got.R) + Math.Abs(want.G - got.G) + Math.Abs(want.B - got.B) < 30, "wanted " + want + ", got " + got);
        }

        [Fact]
        public void ArtTestMakesAThumbnailAndAnIconWithPreviews()
        {
            string dir = Run.Folder();
            // --art-test writes art.txt with one line per made file, each "ok " followed by the
            // path.
            Run.Main("--art-test", Picture(dir), dir);
            string[] lines = File.ReadAllLines(Path.Combine(dir, "art.txt"));
            Assert.Equal(2, lines.Length);
            Assert.All(lines, l => Assert.StartsWith("ok ", l));
            // Substring(3) drops the "ok " prefix to leave the file path.
            using (var thumb = new Bitmap(lines[0].Substring(3)))
            using (var icon = new Bitmap(lines[1].Substring(3)))
            {
                Assert.Equal(new Size(1920, 1080), thumb.Size);
                Assert.Equal(new Size(512, 512), icon.Size);
                // The icon's gradient runs top to bottom, and its picture is centred at (0.5, 0.42).
                Near(Color.FromArgb(0x2b, 0x6c, 0xff), icon.GetPixel(2, 2));
                Near(Color.FromArgb(0x0a, 0x1a, 0x4a), icon.GetPixel(2, 509));
                // At 512 pixels the centre (0.5, 0.42) is about (256, 215). So x 176 lies left of
                // it on the orange half and x 336 right of it on the teal half.
                Near(Color.FromArgb(255, 140, 0), icon.GetPixel(176, 215));
                Near(Color.FromArgb(0, 128, 128), icon.GetPixel(336, 215));
            }
            // Each made file must have a sibling with its extension changed to .preview.jpg,
            // larger than 1000 bytes.
            foreach (string l in lines) Assert.True(new FileInfo(Path.ChangeExtension(l.Substring(3), ".preview.jpg")).Length > 1000);
        }

        [Fact]
        public void MakeArtNeverOverwritesAndSaysWhatToChange()
        {
            string dir = Run.Folder(), pic = Picture(dir);
            // The name holds a slash and a space. The expected file names drop the slash and keep
            // the space, then add the kind, giving "makeart test-icon.png".
            string good = Recipe(dir, "{\"kind\":\"icon\",\"name\":\"make/art test\",\"background\":{\"picture\":1,\"focus\":[0,0.5]}," +
                "\"layers\":[{\"type\":\"text\",\"text\":\"Hi\",\"y\":0.9,\"size\":0.1}]}");
            var made = new List<string>();
            // The same recipe runs into two folders, a and b. The second result gets "-2" because
            // the first file already exists in Art.Folder.
            foreach (string run in new[] { "a", "b" })
            {
                Run.Main("--make-art", good, Path.Combine(dir, run), pic);
                string result = File.ReadAllText(Path.Combine(dir, run, "result.txt"));
                Assert.StartsWith("ok ", result);
                made.Add(result.Substring(3));
                // Each run also leaves a preview.jpg, 480 pixels wide, in its own folder.
                using (var preview = new Bitmap(Path.Combine(dir, run, "preview.jpg"))) Assert.Equal(480, preview.Width);
            }
            Assert.Equal(Path.Combine(Art.Folder, "makeart test-icon.png"), made[0]);
            Assert.Equal(Path.Combine(Art.Folder, "makeart test-icon-2.png"), made[1]);
            // The focus on the left edge keeps the crop on the orange half.
            using (var first = new Bitmap(made[0])) Near(Color.FromArgb(255, 140, 0), first.GetPixel(300, 10));
            // Deleting both made files keeps the names free for the next run of this test.
            made.ForEach(File.Delete);
        }

        [Fact]
        public void RecipesThatCantBeDrawnSayWhatToChange()
        {
            var one = new List<string> { Picture(Run.Folder()) };
            // Each case pairs a recipe with text its error must contain: an unknown kind (answered
            // by naming "thumbnail"), picture numbers outside 1 to the number given, a background
            // with neither picture nor colours, and a colour that can't be read.
            string[][] cases = {
                new[] { "{\"kind\":\"banner\"}", "\"thumbnail\"" },
                new[] { "{\"background\":{\"picture\":2}}", "no picture 2: use a number from 1 to 1" },
                new[] { "{\"background\":{\"colors\":[\"#000\",\"#fff\"]},\"layers\":[{\"type\":\"picture\",\"picture\":0}]}", "no picture 0" },
                new[] { "{\"background\":{}}", "needs a picture" },
                new[] { "{\"background\":{\"colors\":[\"#000\",\"blue-ish\"]}}", "\"blue-ish\" isn't a colour" },
            };
            foreach (string[] c in cases)
            {
                string preview;
                // Only one picture is passed, so 1 is the only valid number. xUnit's
                // Assert.Throws<Exception> wants exactly Exception, so Art.Make must throw that
                // type, not a subclass.
                var e = Assert.Throws<Exception>(() => Art.Make(J.Parse(c[0]) as Dictionary<string, object>, one, out preview));
                Assert.Contains(c[1], e.Message);
            }
        }

        [Fact]
        public void MakeVideoWritesAnH264Mp4AtTheRecipesSizeRateAndLength()
        {
            string dir = Run.Folder(), pic = Picture(dir);
            // 1 s at 15 fps each: 15 frames, then 8 after the crossfade's half second, then 15 after the cut.
            string recipe = Recipe(dir, "{\"name\":\"video test\",\"size\":[480,320],\"fps\":15,\"scenes\":[" +
                "{\"seconds\":1,\"motion\":\"zoom_in\",\"background\":{\"picture\":1,\"vignette\":0.5},\"layers\":[{\"type\":\"text\",\"text\":\"Go\"}]}," +
                "{\"seconds\":1,\"motion\":\"pan_left\",\"transition\":\"cut\",\"background\":{\"colors\":[\"#102040\",\"#000000\"]},\"layers\":[{\"type\":\"glow\"}]}," +
                "{\"seconds\":1,\"motion\":\"hold\",\"background\":{\"picture\":1},\"layers\":[{\"type\":\"picture\",\"picture\":1,\"round\":0.5}]}]}");
            Run.Main("--make-video", recipe, dir, pic);
            string result = File.ReadAllText(Path.Combine(dir, "result.txt"));
            Assert.StartsWith("ok ", result);
            string mp4 = result.Substring(3);
            // The try/finally deletes the mp4 even when an ffprobe assertion fails.
            try
            {
                // csv=p=0 makes ffprobe print the first video stream's codec, size, pixel format,
                // frame rate and frame count as one comma-separated line without a section name.
                var probe = Process.Start(new ProcessStartInfo("ffprobe", "-v error -select_streams v:0 -show_entries stream=codec_name,width,height,r_frame_rate,nb_frames,pix_fmt -of csv=p=0 \"" + mp4 + "\"")
                    { UseShellExecute = false, RedirectStandardOutput = true });
                string info = probe.StandardOutput.ReadToEnd().Trim();
                // ReadToEnd returns once ffprobe closes its output. The 20-second wait then
                // confirms it exited.
                Assert.True(probe.WaitForExit(20000));
                Assert.Equal("h264,480,320,yuv420p,15/1,38", info);
                // The expected width works out to 3 * 120 + 4 * 6 = 384 pixels.
                using (var sheet = new Bitmap(Path.Combine(dir, "preview.jpg"))) Assert.Equal(3 * 120 + 4 * 6, sheet.Width);
            }
            finally { File.Delete(mp4); }

            // An empty scenes list still writes result.txt, now holding the error message.
            Run.Main("--make-video", Recipe(dir, "{\"scenes\":[]}"), dir, pic);
            Assert.Contains("A video needs at least one scene.", File.ReadAllText(Path.Combine(dir, "result.txt")));
        }
    }
}
