/*
 * Runs stubs/studio.lua under lua5.1 as a child process, with a background thread moving each
 * stdout line into a blocking queue. WaitFor drains that queue against a deadline and records
 * every line in Seen for its failure message, while Send writes commands such as "click" to the
 * process's stdin. Connected starts the Bridge, installs the plugin and subscribes an approving
 * PairRequested handler before the process starts, so pairing completes without a prompt. Dispose
 * kills the process and, only for instances built by Connected, removes that handler and forgets
 * and stops the Bridge.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace RoCaptain
{
    /// <summary>lua5.1 stubs/studio.lua, its output line by line, and its stdin for "click" and "unload".</summary>
    sealed class Studio : IDisposable
    {
        readonly Process p;
        readonly BlockingCollection<string> lines = new BlockingCollection<string>();
        public readonly List<string> Seen = new List<string>();
        /// <summary>
        /// Set only by Connected; when it is non-null, Dispose also undoes the Bridge setup.
        /// </summary>
        Action<string, string> allow;

        public Studio()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "stubs", "studio.lua"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
            p = Process.Start(new ProcessStartInfo("lua5.1", "stubs/studio.lua")
            {
                WorkingDirectory = root, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            });
            // CompleteAdding runs once stdout closes, so a TryTake waiting on an exited process
            // returns false straight away instead of waiting out its timeout.
            new Thread(() => { string l; while ((l = p.StandardOutput.ReadLine()) != null) lines.Add(l); lines.CompleteAdding(); }) { IsBackground = true }.Start();
        }

        /// <summary>Bridge listening in this process, the plugin installed, and the stand-in paired with it as the user allows.</summary>
        public static Studio Connected()
        {
            Assert.True(Bridge.Start(), "Bridge found no free port: " + Bridge.StartError);
            PluginFile.Install();
            // The handler must be subscribed before the process starts, because the plugin asks to
            // pair as soon as it runs.
            Action<string, string> allow = (client, place) => Bridge.Decide(client, true);
            Bridge.PairRequested += allow;
            var studio = new Studio { allow = allow };
            studio.WaitFor("connected");
            return studio;
        }

        public void WaitFor(string text, int ms = 15000)
        {
            var until = DateTime.UtcNow.AddMilliseconds(ms);
            string l;
            // The remaining time is recomputed on every pass and clamped at zero, so once the
            // deadline has passed, TryTake returns false without blocking and the method throws.
            while (lines.TryTake(out l, Math.Max(0, (int)(until - DateTime.UtcNow).TotalMilliseconds)))
            {
                Seen.Add(l);
                if (l.Contains(text)) return;
            }
            throw new Exception("The stand-in never said \"" + text + "\". It said:\n" + string.Join("\n", Seen));
        }

        public void Send(string line) { p.StandardInput.WriteLine(line); p.StandardInput.Flush(); }

        public void Dispose()
        {
            // Kill can throw if the process exits in between; the exception is swallowed so the
            // Bridge cleanup below still runs.
            try { if (!p.HasExited) p.Kill(); p.WaitForExit(3000); } catch { }
            if (allow != null) { Bridge.PairRequested -= allow; Bridge.ForgetAll(); Bridge.Stop(); }
        }
    }
}
