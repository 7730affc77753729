/*
 * Runs the app's command-line modes and checks the files or exit code each leaves. Some run in
 * this process through Run.Main, others as a separate mono process started on the assembly that
 * holds Program. Modes that show a window or close the app get their own process so the test
 * process survives. Those tests drain standard output with ReadToEndAsync before waiting, because
 * an unread redirected pipe can fill and block the child, and they kill or fail the child after a
 * time limit.
 */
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
            // --make-icon writes icon.ico, logo.png and logo-64.png into the folder.
            Run.Main("--make-icon", dir);
            byte[] ico = File.ReadAllBytes(Path.Combine(dir, "icon.ico"));
            // ICONDIR: reserved 0, type 1, then the number of pictures.
            Assert.Equal(0, ico[0] + ico[1]);
            Assert.Equal(1, ico[2]);
            // In the ICO format the count is a 16-bit little-endian field at bytes 4 and 5. Byte 4
            // alone holds any count under 256, and at least four sizes are expected.
            Assert.True(ico[4] >= 4);
            using (var logo = new Bitmap(Path.Combine(dir, "logo.png")))
            using (var small = new Bitmap(Path.Combine(dir, "logo-64.png")))
            {
                Assert.Equal(256, logo.Width);
                Assert.Equal(64, small.Width);
                // The same design at each size: the centre hub is blue.
                Assert.True(logo.GetPixel(128, 128).B > 150 && small.GetPixel(32, 32).B > 150);
            }
        }

        static Process App(string args)
        {
            // The assembly path is quoted, so a folder with spaces reaches mono as one argument.
            return Process.Start(new ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\" " + args) { UseShellExecute = false, RedirectStandardOutput = true });
        }

        [Fact]
        public void PingEndsAtOnceWithoutAWindow()
        {
            // A window would hold the app in its message loop until it is closed.
            using (var app = App("--ping"))
            {
                app.StandardOutput.ReadToEndAsync();
                Assert.True(app.WaitForExit(20000), "--ping didn't end.");
                Assert.Equal(0, app.ExitCode);
            }
        }

        [Fact]
        public void VideoTestEndsInTheMediaPlayersFailureWhereThereIsNone()
        {
            string dir = Run.Folder(), clip = Path.Combine(dir, "clip.mp4");
            // ffmpeg's lavfi testsrc makes a one-second 64x48 clip at 10 fps in yuv420p, giving
            // the test a valid mp4 without a file on disk beforehand.
            using (var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", "-v error -f lavfi -i testsrc=duration=1:size=64x48:rate=10 -pix_fmt yuv420p \"" + clip + "\"") { UseShellExecute = false }))
                Assert.True(ffmpeg.WaitForExit(20000) && ffmpeg.ExitCode == 0, "ffmpeg didn't make the clip.");
            Run.Main("--video-test", clip, dir);
            string report = File.ReadAllText(Path.Combine(dir, "video.txt"));
            // The report must start with FAILED and name PresentationCore, the WPF assembly whose
            // absence this test expects.
            Assert.StartsWith("FAILED:", report);
            Assert.Contains("PresentationCore", report);
        }

        [Fact]
        public void SelfTestSavesTheWindowAndEachModalThenCloses()
        {
            // A process of its own: the window starts Bridge and Licence, and closes the app.
            string dir = Run.Folder();
            using (var app = App("--selftest \"" + dir + "\""))
            {
                app.StandardOutput.ReadToEndAsync();
                // After 90 seconds the app is killed before the test fails, so a stuck window
                // doesn't outlive it.
                if (!app.WaitForExit(90000)) { app.Kill(); Assert.True(false, "The self-test didn't close the app."); }
            }
            Assert.StartsWith("ok", File.ReadAllText(Path.Combine(dir, "selftest.txt")));
            // Each of the four screenshots must exist and be wider than 200 pixels.
            foreach (var name in new[] { "window", "settings", "connectrobloxstudio", "renamechat" })
                using (var shot = new Bitmap(Path.Combine(dir, name + ".png"))) Assert.True(shot.Width > 200);
        }
    }
}
