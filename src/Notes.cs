using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace RoCaptain
{
    /// <summary>
    /// Each game's notes: Markdown files in the app's data folder, one folder per game, so the AI
    /// remembers a game between chats. A note's name may have folders ("Systems/Shop").
    /// </summary>
    static class Notes
    {
        static readonly string Root = Path.Combine(Paths.Data, "notes");

        /// <summary>The game Studio has open: its place id, else its name; null when Studio isn't connected.</summary>
        public static string Current
        {
            get { return Bridge.PluginConnected ? (Bridge.PlaceId ?? Bridge.PlaceName) : null; }
        }

        // A place name can hold any character, so the game's folder keeps only what a file name may.
        static string Folder(string game)
        {
            return Path.Combine(Root, Clean(game));
        }

        static string Clean(string part)
        {
            var sb = new StringBuilder();
            foreach (char c in part ?? "") sb.Append(Path.GetInvalidFileNameChars().Contains(c) || c == '\\' || c == ':' ? '_' : c);
            string s = sb.ToString().Trim().TrimEnd('.');
            // "." and ".." would step out of the folder, so a name made only of dots becomes "_".
            return s.Trim('.').Length == 0 ? "_" : s;
        }

        // The note's file. Each folder in the name is cleaned on its own, so no name can reach
        // outside the game's folder.
        static string FileOf(string game, string name)
        {
            string[] parts = (name ?? "").Split('/', '\\').Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();
            if (parts.Length == 0) throw new ArgumentException("give the note's name.");
            string last = parts[parts.Length - 1];
            if (last.EndsWith(".md", StringComparison.OrdinalIgnoreCase)) parts[parts.Length - 1] = last.Substring(0, last.Length - 3);
            return Path.Combine(Folder(game), Path.Combine(parts.Select(Clean).ToArray()) + ".md");
        }

        // Every note of the game with its name as the AI writes it: "Systems/Shop".
        static List<KeyValuePair<string, string>> All(string game)
        {
            string dir = Folder(game);
            if (!Directory.Exists(dir)) return new List<KeyValuePair<string, string>>();
            return Directory.GetFiles(dir, "*.md", SearchOption.AllDirectories)
                .Select(f => new KeyValuePair<string, string>(f.Substring(dir.Length + 1, f.Length - dir.Length - 4).Replace('\\', '/'), f))
                .OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase).ToList();
        }

        public static string Index(string game)
        {
            var all = All(game);
            return all.Count == 0 ? "(none yet)" : string.Join("\n", all.Select(p => "- " + p.Key));
        }

        public static string Read(string game, string name)
        {
            string file = FileOf(game, name);
            return File.Exists(file) ? File.ReadAllText(file, Encoding.UTF8) : null;
        }

        public static void Write(string game, string name, string text, bool append)
        {
            string file = FileOf(game, name);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // Appended lines always start on a line of their own.
            if (append && File.Exists(file))
            {
                string old = File.ReadAllText(file, Encoding.UTF8);
                text = old + (old.Length == 0 || old.EndsWith("\n") ? "" : "\n") + text;
            }
            File.WriteAllText(file, text, new UTF8Encoding(false));
        }

        // Lines that hold any of the words, with the note and line number, so the AI can read
        // just the note it needs.
        public static string Search(string game, string query)
        {
            string[] words = (query ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return "Give the words to search for.";
            var hits = new List<string>();
            foreach (var note in All(game))
            {
                string[] lines = File.ReadAllLines(note.Value, Encoding.UTF8);
                for (int i = 0; i < lines.Length; i++)
                    if (words.Any(w => lines[i].IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0))
                        hits.Add(note.Key + ", line " + (i + 1) + ": " + lines[i].Trim());
            }
            if (hits.Count == 0) return "No note mentions \"" + query + "\".";
            return "Found in the notes:\n" + string.Join("\n", hits.Take(50)) + (hits.Count > 50 ? "\n... and " + (hits.Count - 50) + " more lines" : "");
        }

        /// <summary>Added to the instructions while Studio is connected; empty otherwise.</summary>
        public static string Prompt()
        {
            string game = Current;
            if (game == null) return "";
            var names = All(game).Select(p => p.Key).ToList();
            return "\nThis game has notes that you keep with the notes tool: Markdown, one note per topic, linked with [[Note name]]. " +
                   "Read the notes that matter before you start, and when you learn something lasting about the game " +
                   "(what it is, how a system works, what the user decided) write or append it, so the next chat knows it too.\n" +
                   (names.Count == 0
                       ? "There are no notes for this game yet. Once you have looked around, start one called \"Game Overview\".\n"
                       : "Notes in this game: " + string.Join(", ", names) + ".\n");
        }
    }
}
