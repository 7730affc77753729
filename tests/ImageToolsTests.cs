/*
 * Checks the image tool two ways. One is the --image-test mode, which writes every action's answer
 * to image.txt. The other is Bridge.CallTool with a TestRun holding one picture. Both use an
 * 800x400 picture with panels at known pixels, so each expected fraction can be worked by hand:
 * for example, the blue panel at (40, 40, 160, 320) becomes 0.05, 0.1, 0.2, 0.8. A cutout is saved
 * into Art.Folder and can then be measured by file name. Wrong requests must come back flagged as
 * errors, with text saying what to give instead.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using Xunit;

namespace RoCaptain
{
    public class ImageToolsTests
    {
        // A run whose steps go to a plain context, so CallTool works without a window.
        class TestRun : RunBase
        {
            /// <summary>
            /// The plain SynchronizationContext serves as ui, and the one picture added is the only
            /// picture the tool can use. Stop does nothing because nothing runs.
            /// </summary>
            public TestRun(string picture) { ui = new SynchronizationContext(); Reply = new Msg(); Pictures.Add(picture); }
            public override void Stop() { }
        }

        // 800x400: a flat background, three panels and a button at known places and colours.
        static string Picture()
        {
            string path = Path.Combine(Run.Folder(), "ui.png");
            using (var bmp = new Bitmap(800, 400))
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(ColorTranslator.FromHtml("#1e2233"));
                // Orange (280, 100, 240, 60) is 0.35, 0.25, 0.3, 0.15. White (280, 200, 480, 160)
                // is 0.35, 0.5, 0.6, 0.4. Green (600, 20, 160, 40) is 0.75, 0.05, 0.2, 0.1.
                foreach (var box in new[] { new { C = "#2e86de", R = new Rectangle(40, 40, 160, 320) }, new { C = "#ff8800", R = new Rectangle(280, 100, 240, 60) },
                    new { C = "#f5f6fa", R = new Rectangle(280, 200, 480, 160) }, new { C = "#27ae60", R = new Rectangle(600, 20, 160, 40) } })
                    using (var b = new SolidBrush(ColorTranslator.FromHtml(box.C))) g.FillRectangle(b, box.R);
                bmp.Save(path, ImageFormat.Png);
            }
            return path;
        }

        [Fact]
        public void ImageTestAnswersEveryAction()
        {
            string dir = Run.Folder();
            Run.Main("--image-test", Picture(), dir);
            string text = File.ReadAllText(Path.Combine(dir, "image.txt"));
            Assert.DoesNotContain("FAILED", text);
            // The blue panel is 160 x 320 = 51,200 of 320,000 pixels, the 16% expected. The points
            // 0.3, 0.3 (240, 120) and 0.5, 0.5 (400, 200) fall on the background and on the white
            // panel's top edge.
            foreach (string s in new[] { "800x400 pixels", "Background #1e2233", "0.05, 0.1, 0.2, 0.8  #2e86de", "0.35, 0.25, 0.3, 0.15  #ff8800",
                "0.35, 0.5, 0.6, 0.4  #f5f6fa", "0.75, 0.05, 0.2, 0.1  #27ae60", "0.3, 0.3  #1e2233", "0.5, 0.5  #f5f6fa", "#2e86de  16%", "grid lines every 0.05" })
                Assert.Contains(s, text);
            // Two actions leave out-*.jpg images in the folder.
            Assert.Equal(2, Directory.GetFiles(dir, "out-*.jpg").Length);
            using (var cut = new Bitmap(Path.Combine(Art.Folder, "image test.png")))
            {
                // The saved "image test.png" is 320x100, with a transparent corner and the orange
                // #ff8800 (255, 136, 0) at its centre.
                Assert.Equal(new Size(320, 100), cut.Size);
                Assert.Equal(0, cut.GetPixel(2, 2).A);
                Assert.Equal(Color.FromArgb(255, 136, 0).ToArgb(), cut.GetPixel(160, 50).ToArgb());
            }
        }

        [Fact]
        public void CallToolMeasuresInWholePictureFractionsAndRefusesWrongInput()
        {
            string pic = Picture();
            var run = new TestRun(pic);
            bool isError = true;
            // The lambda writes CallTool's out flag into the captured isError, so each call's flag
            // is read right after it.
            Func<string, string> call = json => Bridge.CallTool(run, "image", J.Parse(json) as Dictionary<string, object>, out isError);

            // A region's boxes are still fractions of the whole picture.
            string boxes = call("{\"action\":\"boxes\",\"region\":[0.3,0.2,0.4,0.25]}");
            Assert.False(isError);
            Assert.Contains("0.35, 0.25, 0.3, 0.15  #ff8800", boxes);
            Assert.DoesNotContain("#2e86de", boxes);

            // Keeping the background and erasing part; the saved file can then be measured by name.
            Assert.StartsWith("Saved ", call("{\"action\":\"cutout\",\"region\":[0.3,0.2,0.4,0.25],\"remove_background\":false,\"erase\":[[0.3,0.2,0.1,0.25]],\"name\":\"kept\"}"));
            // The same region gives a 320x100 cutout. Erasing [0.3, 0.2, 0.1, 0.25] clears its
            // left 80 pixels, so (10, 50) is transparent, while (100, 5) is kept background and
            // stays opaque.
            using (var cut = new Bitmap(Path.Combine(Art.Folder, "kept.png")))
            {
                Assert.Equal(0, cut.GetPixel(10, 50).A);
                Assert.Equal(255, cut.GetPixel(100, 5).A);
            }
            // The info action finds the cutout in Art.Folder by its file name alone.
            Assert.StartsWith("kept.png is 320x100", call("{\"action\":\"info\",\"file\":\"kept.png\"}"));
            Bridge.TakeImage();

            // Wrong requests: an unknown action, a second picture when only one exists, a file
            // outside RoCaptain's saved pictures, a region past the right edge (0.8 + 0.4 > 1), a
            // zero-width region, and a point with an x of 2.
            foreach (var wrong in new[] {
                new[] { "{\"action\":\"paint\"}", "use info, boxes, zoom, colors or cutout" },
                new[] { "{\"action\":\"info\",\"picture\":2}", "no picture 2: give picture 1." },
                new[] { "{\"action\":\"info\",\"file\":" + Store.Json.Serialize(pic) + "}", "only pictures RoCaptain saved" },
                new[] { "{\"action\":\"zoom\",\"region\":[0.8,0,0.4,1]}", "goes outside the picture" },
                new[] { "{\"action\":\"zoom\",\"region\":[0.5,0.5,0,0.1]}", "is empty" },
                new[] { "{\"action\":\"colors\",\"points\":[[2,0]]}", "each point must be [x, y]" } })
            {
                string answer = call(wrong[0]);
                Assert.True(isError, wrong[0]);
                Assert.StartsWith("Couldn't do that: ", answer);
                Assert.Contains(wrong[1], answer);
            }
        }
    }
}
