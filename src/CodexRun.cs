using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace RoCaptain {

// The reply is written by OpenAI's Codex, run once per reply with its JSON event stream.

class CodexRun : RunBase {
	/// <summary>
	/// Runs "codex exec" once per reply. The message is written to standard input, and the events
	/// Codex prints, one JSON object a line, are read on a background thread.
	/// </summary>
	Process proc;
	readonly StringBuilder err = new StringBuilder();
	ProcessGroup group;
	bool turnDone, thinkingNoted;
	string failure, lastError, model;

	public void Start(string exe, Msg user, string model) {
		ui = SynchronizationContext.Current;
		this.model = model;
		// Studio tools are offered only when the bridge is listening and the plugin is connected.
		bool studio = Bridge.Port != 0 && Bridge.PluginConnected;
		// Attached pictures that no longer exist on disk are skipped without notice.
		Pictures = user.Images.Where(File.Exists).ToList();

		var args = new List<string> { "exec", "--json", "--skip-git-repo-check", "--sandbox", "read-only" };
		// The pictures come first: -i takes several files, so another option must follow it.
		foreach (var path in Pictures) args.AddRange(new[] { "-i", path });
		// The -high and -low ids set how long it thinks. "gpt-default" names no model, so Codex
		// uses the best one the user's plan has.
		string name = model, effort = null;
		foreach (var e in new[] { "high", "low" })
			if (name.EndsWith("-" + e)) { effort = e; name = name.Substring(0, name.Length - e.Length - 1); }
		if (name != "gpt-default") args.AddRange(new[] { "-m", name });
		if (effort != null) args.AddRange(new[] { "-c", "model_reasoning_effort=" + Codex.Toml(effort) });
		args.AddRange(new[] { "-c", "developer_instructions=" + Codex.Toml(PromptFor(studio)) });
		if (studio) {
			// Registered before the process starts, so the bridge knows this run when tool calls
			// come in. Done unregisters it.
			Bridge.Register(this);
			args.AddRange(new[] {
				"-c", "mcp_servers.roblox.url=" + Codex.Toml(Bridge.McpUrl(this)),
				"-c", "mcp_servers.roblox.http_headers.Authorization=" + Codex.Toml("Bearer " + Bridge.McpToken),
				// A build can take a while; give tool calls twenty minutes, as Claude gets.
				"-c", "mcp_servers.roblox.tool_timeout_sec=1200"
			});
		}
		// "-" makes Codex read the message from standard input.
		args.Add("-");

		// The conversation so far, so it picks up where it left off, followed by this message.
		var earlier = History(Prior(Chat, user));
		var text = earlier.Length == 0 ? user.Text : "Our conversation so far, for context:\n<conversation>\n" + earlier.TrimEnd() + "\n</conversation>\n\nMy new message:\n" + user.Text;
		text += Videos.Note(Pictures);
		// With no pictures of its own, the ones attached earlier in the chat are used by the tools.
		if (Pictures.Count == 0) Pictures = Earlier(Chat, user);
		var bytes = new UTF8Encoding(false).GetBytes(text);

		var psi = ClaudeLink.StartInfo(exe, string.Join(" ", args.Select(ClaudeLink.Quote)));
		psi.RedirectStandardInput = true;
		proc = new Process { StartInfo = psi };
		// Done never runs for a process that can't start, so the run is unregistered here.
		try { proc.Start(); } catch { Bridge.Unregister(this); throw; }
		group = new ProcessGroup(proc);

		// Standard input is closed after the message, so Codex sees the end of it.
		Background(() => {
			try {
				var stdin = proc.StandardInput.BaseStream;
				stdin.Write(bytes, 0, bytes.Length);
				stdin.Flush();
				proc.StandardInput.Close();
			} catch { }
		});
		// Standard error is drained on its own thread so a full pipe cannot stall the process.
		Background(() => {
			string l;
			try { while ((l = proc.StandardError.ReadLine()) != null) lock (err) err.AppendLine(l); }
			catch { }
		});
		Background(() => {
			try {
				string l;
				while ((l = proc.StandardOutput.ReadLine()) != null) Handle(l);
			} catch { }
			try { proc.WaitForExit(); } catch { }
			// Posted after output ends and the process exits, so it comes after every post of Handle.
			Post(Finish);
		});
	}

	void Handle(string line) {
		line = line.Trim();
		if (!line.StartsWith("{")) return;
		var o = J.Parse(line);
		var item = J.Get(o, "item");
		switch (J.Str(o, "type")) {
			case "thread.started":
				Post(delegate { Reply.Steps.Add("Connected to ChatGPT  ·  " + model); Notify(); });
				return;
			case "item.completed":
				// Tool calls need nothing here: the bridge adds their steps as it runs them.
				if (J.Str(item, "type") == "reasoning" && !thinkingNoted) {
					thinkingNoted = true;
					Post(delegate { Reply.Steps.Add("Thought it through"); Notify(); });
				}
				if (J.Str(item, "type") == "agent_message") {
					// Codex sends each message whole; the messages of one reply are kept apart by
					// a blank line.
					var t = J.Str(item, "text") ?? "";
					Post(delegate { Reply.Text += (Reply.Text.Length > 0 && t.Length > 0 ? "\n\n" : "") + t; Notify(); });
				}
				return;
			case "turn.completed": {
				turnDone = true;
				var u = J.Get(o, "usage");
				// Codex counts cached input inside input_tokens, so cached is a part of read.
				double tokens = J.Num(u, "output_tokens"), read = J.Num(u, "input_tokens"), cached = J.Num(u, "cached_input_tokens");
				if (tokens > 0) Post(delegate {
					Reply.Steps.Add("Tokens  ·  " + tokens.ToString("N0") + " written, " + read.ToString("N0") + " read" + (cached > 0 ? " (" + cached.ToString("N0") + " of those reused)" : ""));
					Notify();
				});
				return;
			}
			case "turn.failed":
				failure = "ChatGPT couldn't answer: " + (J.Str(J.Get(o, "error"), "message") ?? lastError ?? "Codex gave no reason.");
				return;
			case "error":
				// Kept in case the run ends without a turn.failed that says why.
				lastError = J.Str(o, "message");
				return;
		}
	}

	void Finish() {
		// Without a finished turn, the failure is Codex's last error, or else the last 600
		// characters of standard error.
		if (!turnDone && failure == null && !stopped) {
			string tail;
			lock (err) tail = err.ToString().Trim();
			if (tail.Length > 600) tail = tail.Substring(tail.Length - 600);
			if (lastError != null) tail = lastError;
			failure = "ChatGPT stopped before answering." + (tail.Length > 0 ? "\n" + tail : "");
		}
		if (group != null) group.Dispose();
		try { proc.Dispose(); } catch { }
		Done(failure);
	}

	public override void Stop() {
		if (Finished) return;
		stopped = true;
		DenyPending();   // anything waiting on an answer is written off
		Notify();
		// Without a process group, the process is killed on its own.
		if (group != null) group.Stop(); else ClaudeLink.Kill(proc);
	}
}
}
