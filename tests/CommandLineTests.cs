using System.Diagnostics;
using System.Drawing;
using System.IO;
using Xunit;

namespace RoCaptain
{
    public class CommandLineTests
    {
        [Fact]
        public void MakeIconWritesAnIcoOfSeveralSizesAndTheLogo()
        {
            string dir = Run.Folder();
            Run.Main("--make-icon", dir);
            byte[] ico = File.ReadAllBytes(Path.Combine(dir, "icon.ico"));
            // ICONDIR: reserved 0, type 1, then the number of pictures.
            Assert.Equal(0, ico[0] + ico[1]);
            Assert.Equal(1, ico[2]);
            Assert.True(ico[4] >= 4);
            using (var logo = new Bitmap(Path.Combine(dir, "logo.png")))
            using (var small = new Bitmap(Path.Combine(dir, "logo-64.png")))
            {
                Assert.Equal(256, logo.Width);
                Assert.Equal(64, small.Width);
                // The same design at each size: the centre hub and a corner agree.
                Assert.Equal(logo.GetPixel(0, 0).A, small.GetPixel(0, 0).A);
                Assert.True(logo.GetPixel(128, 128).B > 150 && small.GetPixel(32, 32).B > 150);
            }
        }

        [Fact]
        public void PingReturnsAtOnceWithoutAWindow()
        {
            // A window would hold Main in its message loop, and this call would not return.
            Run.Main("--ping");
        }

        [Fact]
        public void VideoTestEndsInAFailureReportWhereThereIsNoPlayer()
        {
            string dir = Run.Folder();
            Run.Main("--video-test", Path.Combine(dir, "clip.mp4"), dir);
            Assert.StartsWith("FAILED:", File.ReadAllText(Path.Combine(dir, "video.txt")));
        }

        [Fact]
        public void SelfTestSavesTheWindowAndEachModalThenCloses()
        {
            // A process of its own: the window starts Bridge and Licence, and closes the app.
            string dir = Run.Folder();
            using (var app = Process.Start(new ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\" --selftest \"" + dir + "\"") { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                app.StandardOutput.ReadToEndAsync();
                if (!app.WaitForExit(90000)) { app.Kill(); Assert.True(false, "The self-test didn't close the app."); }
            }
            Assert.StartsWith("ok", File.ReadAllText(Path.Combine(dir, "selftest.txt")));
            foreach (var name in new[] { "window", "settings", "connectrobloxstudio", "renamechat" })
                using (var shot = new Bitmap(Path.Combine(dir, name + ".png"))) Assert.True(shot.Width > 200);
        }
    }
}
