/*
 * Integration tests that drive the real Bridge against the Lua Studio process running the
 * installed plugin. The first test follows pairing from request through refusal, retry, approval,
 * forgetting and unload, then shows a second session let in from the saved id. The second test
 * pairs through Studio.Connected and calls each tool through Bridge.CallTool with a TestRun. It
 * checks the returned text and the failed flag, and for image upload it checks that the run's
 * Allow field decides the outcome.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace RoCaptain
{
    /// <summary>The app's Bridge in this process, and the Studio stand-in running the installed plugin.</summary>
    public class StudioTests
    {
        /// <summary>
        /// A run with no UI whose Changed callback answers every pending request at once with
        /// Allow, so a test flips Allow to approve or refuse an upload.
        /// </summary>
        internal class TestRun : RunBase
        {
            public bool Allow;
            public TestRun()
            {
                ui = new SynchronizationContext();
                Reply = new Msg();
                // Pending is copied with ToList before answering, so the loop works on a snapshot
                // while Answer runs.
                Changed = r => { foreach (var a in r.Pending.ToList()) r.Answer(a, Allow); };
            }
            public override void Stop() { }
        }

        /// <summary>
        /// Returns the next pairing request as "client|place", as built by the handler, and fails
        /// the test with a message if none arrives in time.
        /// </summary>
        static string Take(BlockingCollection<string> asked, int ms = 15000)
        {
            string s;
            Assert.True(asked.TryTake(out s, ms), "The app was never asked to pair.");
            return s;
        }

        [Fact]
        public void PairingAsksThenRefusesOrAllowsAndUnloadingSaysBye()
        {
            var asked = new BlockingCollection<string>();
            // Each pairing request is queued here instead of being answered, so the test chooses
            // when and how to decide.
            Action<string, string> ask = (client, place) => asked.Add(client + "|" + place);
            Assert.True(Bridge.Start());
            PluginFile.Install();
            Bridge.PairRequested += ask;
            try
            {
                string client;
                using (var studio = new Studio())
                {
                    // The plugin asks to pair as soon as the process starts, so the first request
                    // needs no click.
                    string[] first = Take(asked).Split('|');
                    client = first[0];
                    Assert.Equal("Lava Obby", first[1]);
                    studio.WaitFor("pending");
                    Assert.False(Bridge.PluginConnected);

                    // A refused plugin stays unpaired and only asks again when its button is
                    // pressed, which the click below simulates.
                    Bridge.Decide(client, false);
                    studio.WaitFor("denied");
                    Assert.False(Bridge.PluginConnected);

                    // Pressing the button again asks again, with the same id.
                    studio.Send("click");
                    Assert.Equal(client, Take(asked).Split('|')[0]);
                    Bridge.Decide(client, true);
                    studio.WaitFor("connected");
                    Assert.True(Bridge.PluginConnected);
                    Assert.Equal("4815162342", Bridge.PlaceId);
                    Assert.Equal("Lava Obby", Bridge.PlaceName);

                    // Forgotten: its next poll is refused, so it says hello and the user is asked again.
                    Bridge.ForgetAll();
                    Assert.False(Bridge.PluginConnected);
                    // The longer wait covers the plugin's next poll, its refusal and its new hello
                    // before the request reaches the handler.
                    Assert.Equal(client, Take(asked, 30000).Split('|')[0]);
                    Bridge.Decide(client, true);
                    studio.WaitFor("connected");

                    studio.Send("unload");
                    studio.WaitFor("closed");
                    Assert.False(Bridge.PluginConnected);
                }
                // The id is kept in the plugin's settings: the next Studio session is let in without a question.
                using (var studio = new Studio())
                {
                    studio.WaitFor("connected");
                    Assert.True(Bridge.PluginConnected);
                    // The queue staying empty shows that the saved id let the second session in
                    // without any PairRequested event.
                    Assert.Empty(asked);
                }
            }
            finally { Bridge.PairRequested -= ask; Bridge.ForgetAll(); Bridge.Stop(); }
        }

        [Fact]
        public void EachStudioToolAnswersFromTheStandInsPlace()
        {
            var run = new TestRun();
            using (var studio = Studio.Connected())
            {
                bool failed = false;
                // failed is captured by the lambda and overwritten on every call, so each assert
                // on it refers to the most recent call.
                Func<string, Dictionary<string, object>, string> call = (tool, args) => Bridge.CallTool(run, tool, args, out failed);

                string tree = call("tree", new Dictionary<string, object> { { "path", "Workspace" }, { "depth", 2 } });
                // With depth 2, a second "Part" sibling is shown as Part[2], and LavaBrick's child
                // is only counted as "1 inside", which is why "Kill" must not appear.
                Assert.Contains("\n  Stage1 (Folder)\n    Part (Part)\n    Part[2] (Part)\n    LavaBrick (Part, 1 inside)", tree);
                Assert.DoesNotContain("Kill", tree);

                string get = call("get", new Dictionary<string, object> { { "path", "Workspace/Stage1/Part[2]" } });
                Assert.False(failed);
                Assert.Contains("Kind: Part", get);
                Assert.Contains("Transparency = 0.25", get);
                Assert.Contains("Label = \"Halfway\"", get);
                // Asking for Part[3] when only two siblings share that name is an error, which
                // sets failed.
                Assert.Contains("has only 2 called \"Part\"", call("get", new Dictionary<string, object> { { "path", "Workspace/Stage1/Part[3]" } }));
                Assert.True(failed);
                Assert.Contains("no \"Nope\" in Workspace", call("get", new Dictionary<string, object> { { "path", "Workspace/Nope" } }));

                // The script's 5 lines end in a newline, which starts no sixth.
                var checkpoints = new Dictionary<string, object> { { "path", "ServerScriptService/Checkpoints" } };
                string script = call("read_script", checkpoints);
                Assert.StartsWith("-- ServerScriptService/Checkpoints (Script, 5 lines)\n", script);
                Assert.Contains("PlayerAdded", script);
                Assert.Contains("Source: 5 lines", call("get", checkpoints));
                Assert.Contains("is a Part, not a script", call("read_script", new Dictionary<string, object> { { "path", "Workspace/Baseplate" } }));
                Assert.True(failed);

                // The query "PART" matching Part[2] shows that name search ignores case.
                string byName = call("search", new Dictionary<string, object> { { "query", "PART" } });
                Assert.Contains("Workspace/Stage1/Part[2] (Part)", byName);
                string byClass = call("search", new Dictionary<string, object> { { "class", "LuaSourceContainer" } });
                // Searching by the class LuaSourceContainer returns every script kind, so the
                // count includes the LocalScript checked on the next line.
                Assert.Contains("Found 4 ", byClass);
                Assert.Contains("StarterPlayer/StarterPlayerScripts/HudUpdater (LocalScript)", byClass);

                Assert.Equal("2 selected:\nWorkspace/Stage1/Part[2] (Part)\nServerScriptService/Checkpoints (Script)", call("selection", null));

                // A max_seconds of 1 keeps sound 1000000101 and drops 1000000102, so the limit
                // filters the results.
                string sounds = call("find_sounds", new Dictionary<string, object> { { "query", "coin pickup" }, { "max_seconds", 1 } });
                Assert.False(failed);
                Assert.Contains("rbxassetid://1000000101", sounds);
                Assert.DoesNotContain("1000000102", sounds);

                Directory.CreateDirectory(Art.Folder);
                string png = Path.Combine(Art.Folder, "coin-test.png");
                // A 3x2 bitmap filled with one colour lets the plugin's report be checked exactly:
                // size 3x2 and first pixel 200,40,10,255.
                using (var b = new Bitmap(3, 2))
                {
                    using (var g = Graphics.FromImage(b)) g.Clear(Color.FromArgb(255, 200, 40, 10));
                    b.Save(png);
                }
                var upload = new Dictionary<string, object> { { "file", png }, { "name", "Coin" } };
                // TestRun's Changed callback approves the upload request because Allow is true.
                run.Allow = true;
                Assert.Contains("as rbxassetid://", call("upload_image", upload));
                Assert.False(failed);
                studio.WaitFor("uploaded the image \"Coin\" (3x2, first pixel 200,40,10,255) for user 1161");
                run.Allow = false;
                // The same upload with Allow false is refused, reported in the returned text and
                // flagged through failed.
                Assert.Contains("did not allow", call("upload_image", upload));
                Assert.True(failed);

                // The notes belong to the connected game.
                Assert.Equal("4815162342", Notes.Current);
            }
        }
    }
}
