/*
 * Starts a Python script as the licence server on the port taken from Licence.Server, signs in
 * against it, and checks that the app falls back to the free, offline plan with building locked.
 * The script's standard error is read in the background and checked after it is killed. This
 * confirms both the sign-in request and the licence request reached it and were refused.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace RoCaptain
{
    public class LicenceTests
    {
        [Fact]
        public void SigningInEndsAtTheServersRefusalAndTheBuildToolsStayLocked()
        {
            // The licence server's stand-in, where tests/run points ROCAPTAIN_SERVER.
            string stub = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "stubs", "licence_server.py"));
            using (var server = Process.Start(new ProcessStartInfo("python3", "\"" + stub + "\" " + new Uri(Licence.Server).Port) { UseShellExecute = false, RedirectStandardError = true }))
            {
                var said = server.StandardError.ReadToEndAsync();
                try
                {
                    // One second lets python3 start listening before SignIn.
                    Thread.Sleep(1000);
                    Licence.SignIn();
                    // Linking is polled for up to 100 x 100 ms, about ten seconds, before the note
                    // is read.
                    for (int i = 0; i < 100 && Licence.Linking; i++) Thread.Sleep(100);
                    Assert.Equal("RoCaptain's account server can't be reached right now. Try again in a moment.", Licence.LinkNote);
                    Licence.Refresh();
                    Assert.True(Licence.Offline);
                    Assert.Equal("Free", Licence.PlanName);
                    Assert.False(Licence.CanBuild);
                    Assert.Equal(Bridge.Tools.Count, Bridge.ActiveTools().Count);
                }
                finally { server.Kill(); }
                // said.Result waits for the read to end, which happens once the killed server's
                // error stream closes.
                Assert.Contains("refused POST /api/device/start", said.Result);
                Assert.Contains("refused GET /api/licence", said.Result);
            }
        }
    }
}
