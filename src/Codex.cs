/*
 * Locates the Codex command-line executable, probes it with "--version" and "login status", and
 * publishes the outcome through shared static fields on ClaudeLink (State, Detail, Plan, Email,
 * Models) and through Version here. Check and SignIn both read the executable path from
 * ClaudeLink.CodexExe rather than calling Find themselves. Check reports the first failing stage:
 * missing executable, failed start, or not signed in. Toml escapes text as a TOML basic string.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace RoCaptain {

// Finding OpenAI's Codex command-line app, checking its version and sign-in,
// and starting its sign-in.

static class Codex {
	public const string GetUrl = "https://learn.chatgpt.com/codex/cli";
	public static string Version;

	public static List<ModelInfo> Models() {
		// The models offered when chatting through Codex.
		return new List<ModelInfo> {
			new ModelInfo("gpt-default", "ChatGPT", "Your plan's best coding model"),
			new ModelInfo("gpt-default-high", "ChatGPT (thinks longer)", "Slower, for hard jobs"),
			new ModelInfo("gpt-default-low", "ChatGPT (quick)", "Faster, for small jobs"),
		};
	}

	/// <summary>
	/// Returns the first candidate that exists, in this order: the two install folders, then
	/// codex.exe and codex.cmd for each PATH entry, then the npm folder. Returns null if none
	/// exist.
	/// </summary>
	public static string Find() {
		string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
		string roam = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
		string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
		var paths = new List<string> {
			Path.Combine(local, "Programs", "OpenAI", "Codex", "bin", "codex.exe"),
			Path.Combine(home, ".codex", "packages", "standalone", "current", "bin", "codex.exe"),
		};
		foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';')) {
			if (dir.Trim().Length == 0) continue;
			// Surrounding quotes are trimmed from PATH entries, and the try skips any entry that
			// Path.Combine rejects.
			try { paths.Add(Path.Combine(dir.Trim().Trim('"'), "codex.exe")); paths.Add(Path.Combine(dir.Trim().Trim('"'), "codex.cmd")); } catch { }
		}
		paths.Add(Path.Combine(roam, "npm", "codex.cmd"));
		foreach (var p in paths) {
			try { if (File.Exists(p)) return p; } catch { }
		}
		return null;
	}

	public static void Check() {
		// Earlier results are cleared first, so a failed check leaves no stale plan or version
		// behind.
		ClaudeLink.Plan = null; ClaudeLink.Email = null; Version = null;
		ClaudeLink.Models = Models();
		var exe = ClaudeLink.CodexExe;
		if (exe == null) { ClaudeLink.State = LinkState.NotFound; ClaudeLink.Detail = "Codex (ChatGPT's coding app) isn't installed on this device."; return; }

		int code;
		string v = ClaudeLink.RunQuick(exe, "--version", 30000, null, out code);
		if (code != 0 || string.IsNullOrWhiteSpace(v)) { ClaudeLink.State = LinkState.Error; ClaudeLink.Detail = "Codex didn't start. " + Short(v); return; }
		// Only the first output line is kept, with the "codex-cli" prefix stripped, so "codex-cli
		// X" becomes "X".
		Version = v.Trim().Split('\r', '\n')[0].Replace("codex-cli", "").Trim();

		string r = ClaudeLink.RunQuick(exe, "login status", 30000, null, out code);
		// Any nonzero exit code is treated as signed out, whatever the actual cause.
		if (code != 0) { ClaudeLink.State = LinkState.NotSignedIn; ClaudeLink.Detail = "Sign in to ChatGPT to start chatting."; return; }
		// The sign-in counts as an API key only if the output mentions "API key" and never
		// mentions "ChatGPT".
		bool apiKey = r.IndexOf("API key", StringComparison.OrdinalIgnoreCase) >= 0 && r.IndexOf("ChatGPT", StringComparison.OrdinalIgnoreCase) < 0;
		ClaudeLink.Plan = apiKey ? "OpenAI API key" : "ChatGPT";
		ClaudeLink.State = LinkState.Connected;
		ClaudeLink.Detail = ClaudeLink.Plan + "  ·  Codex " + Version;
	}

	public static void SignIn() {
		var exe = ClaudeLink.CodexExe;
		if (exe == null) return;
		// The /k switch keeps the console open after login finishes. The outer quotes let cmd keep
		// the quoted executable path intact.
		try { Process.Start(new ProcessStartInfo("cmd.exe", "/k \"\"" + exe + "\" login\"") { UseShellExecute = true }); } catch { }
	}

	/// <summary>
	/// Error text is capped at 300 characters plus "...", so the Detail message stays short.
	/// </summary>
	static string Short(string s) { s = (s ?? "").Trim(); return s.Length > 300 ? s.Substring(0, 300) + "..." : s; }

	// Quotes a string as a TOML basic string.
	public static string Toml(string s) {
		var b = new StringBuilder("\"");
		foreach (char c in s ?? "") {
			switch (c) {
				case '"': b.Append("\\\""); break;
				case '\\': b.Append("\\\\"); break;
				case '\n': b.Append("\\n"); break;
				// Carriage returns are dropped, so "\r\n" becomes a single \n escape.
				case '\r': break;
				case '\t': b.Append("\\t"); break;
				default: if (c < 0x20) b.Append("\\u" + ((int)c).ToString("X4")); else b.Append(c); break;
			}
		}
		return b.Append('"').ToString();
	}
}
}
