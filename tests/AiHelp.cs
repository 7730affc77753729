using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using Xunit;

namespace RoCaptain
{
    /// <summary>
    /// For AiTests: the stand-ins installed under HOME, and a reply run the way the window runs it.
    /// </summary>
    static class AiHelp
    {
        static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "stubs"));
        static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        static readonly string ClaudeAt = Path.Combine(Home, ".local", "bin", "claude.exe");
        static readonly string CodexAt = Path.Combine(Home, ".codex", "packages", "standalone", "current", "bin", "codex.exe");
        public static readonly string ClaudeAccount = Path.Combine(Home, ".claude.json");
        public static readonly string CodexAccount = Path.Combine(Home, ".codex", "auth.json");

        /// <summary>Puts the CLI stand-ins where ClaudeLink.Exe and Codex.Find look, signed in; or takes them away.</summary>
        public static void Install(bool on)
        {
            foreach (var pair in new[] { new[] { "claude", ClaudeAt }, new[] { "codex", CodexAt } })
            {
                if (!on) { File.Delete(pair[1]); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(pair[1]));
                File.Copy(Path.Combine(Stubs, pair[0]), pair[1], true);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(CodexAccount));
            File.WriteAllText(ClaudeAccount, "{\"oauthAccount\":{\"emailAddress\":\"maker@example.com\",\"subscriptionType\":\"max\"}}");
            File.WriteAllText(CodexAccount, "{\"tokens\":{\"id_token\":\"signed-in\"}}");
        }

        /// <summary>A user message with one small picture attached.</summary>
        public static Msg Ask(string text)
        {
            string picture = Path.Combine(Run.Folder(), "door.png");
            using (var b = new Bitmap(8, 8)) b.Save(picture);
            return new Msg { Text = text, Images = new List<string> { picture } };
        }

        /// <summary>
        /// Runs one reply as the window does: Chat and Reply set, started on a thread whose
        /// SynchronizationContext runs posted work, after one earlier exchange. With stop, the run
        /// is stopped at its first streamed text. Returns the reply once Ended fires.
        /// </summary>
        public static Msg Reply(RunBase run, Msg user, Action start, bool stop = false)
        {
            var chat = new Chat();
            chat.Msgs.Add(new Msg { Text = "Hi" });
            chat.Msgs.Add(new Msg { Role = "assistant", Text = "Hello! What are we making?" });
            var reply = new Msg { Role = "assistant" };
            chat.Msgs.Add(user); chat.Msgs.Add(reply);
            run.Chat = chat; run.Reply = reply;
            var ended = new ManualResetEventSlim();
            bool stopping = false;
            run.Ended = r => ended.Set();
            run.Changed = r => { if (stop && !stopping && reply.Text.Length > 0) { stopping = true; r.Stop(); } };
            var ui = new UiThread();
            ui.Post(_ => start(), null);
            for (int i = 0; i < 600 && !ended.IsSet && ui.Error == null; i++) Thread.Sleep(100);
            Assert.True(ended.IsSet || ui.Error != null, "The reply didn't end within a minute.");
            if (ui.Error != null) throw new Exception("The run failed on the UI thread.", ui.Error);
            return reply;
        }

        /// <summary>Starts Anthropic's API stand-in where tests/run points Api (ANTHROPIC_BASE_URL).</summary>
        public static Process Api(string key)
        {
            int port = new Uri(Environment.GetEnvironmentVariable("ANTHROPIC_BASE_URL")).Port;
            var p = Process.Start(new ProcessStartInfo(Path.Combine(Stubs, "anthropic_api"), port + " " + key) { UseShellExecute = false, RedirectStandardOutput = true });
            var ready = p.StandardOutput.ReadLineAsync();
            Assert.True(ready.Wait(10000) && ready.Result.StartsWith("listening"), "The API stand-in didn't start.");
            return p;
        }
    }

    /// <summary>Stands in for the window's UI thread: posted work runs in order on one thread.</summary>
    class UiThread : SynchronizationContext
    {
        readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        public volatile Exception Error;

        public UiThread()
        {
            new Thread(() =>
            {
                SetSynchronizationContext(this);
                foreach (var a in work.GetConsumingEnumerable())
                    try { a(); } catch (Exception e) { if (Error == null) Error = e; }
            }) { IsBackground = true }.Start();
        }

        public override void Post(SendOrPostCallback d, object state) { work.Add(() => d(state)); }
    }
}
