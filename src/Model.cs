/*
 * Defines the saved chat data (messages, chats and one app-wide store) and reads and writes it as
 * a single JSON file in the data folder. Load deserializes that file, falls back to an empty store
 * on any failure, folds chats from the older project-grouped layout into the flat Chats list, and
 * fills in null lists and strings so later code can use them without checks. Save serializes the
 * whole store to a temporary file and swaps it in, reporting failures through SaveFailed. Paths
 * derives every location from one data root; Save needs the data folder that Ensure creates.
 * Secrets keeps an API key encrypted for the current Windows user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace RoCaptain
{
    class Msg
    {
        public string Role = "user";       // "user" | "assistant" | "error"
        public string Text = "";
        public List<string> Images = new List<string>();
        public List<string> Steps = new List<string>();
        public double Seconds;             // assistant: wall time
        public string Error;
    }

    class Chat
    {
        public string Id = Guid.NewGuid().ToString("N");
        public string Title = "New chat";
        public long Updated;
        public List<Msg> Msgs = new List<Msg>();
        public string SessionId;           // claude's --resume handle
    }

    class Project
    {
        public List<Chat> Chats = new List<Chat>();
    }

    class Store
    {
        /// <summary>
        /// Shared serializer. The length limit is raised to int.MaxValue because the default limit
        /// would make a long history fail to load or save. RecursionLimit 200 leaves room for the
        /// nested store, chat and message objects.
        /// </summary>
        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer
        { MaxJsonLength = int.MaxValue, RecursionLimit = 200 };

        public List<Project> Projects;     // read only, to migrate the older layout
        public List<Chat> Chats = new List<Chat>();
        public string Model = "opus";
        public string ActiveChat;
        public List<string> OpenTabs = new List<string>();
        public List<string> PairedPlugins = new List<string>();
        public bool SidebarHidden;
        public bool UseApiKey;
        public string Provider;
        public bool AutoApply;
        /// <summary>Told when a save fails, so the user learns that the latest changes weren't kept.</summary>
        [ScriptIgnore] public Action<string> SaveFailed;

        // A corrupt or half-written store is copied aside before the next save
        // replaces it, and an empty store is used instead.
        public static Store Load()
        {
            Store s = null;
            try
            {
                if (File.Exists(Paths.StoreFile))
                    s = Json.Deserialize<Store>(File.ReadAllText(Paths.StoreFile, Encoding.UTF8));
            }
            catch
            {
                // The copy's suffix is the local time to the second, so repeated failures get
                // distinct copies. A second failure within the same second makes Copy throw, and
                // that is ignored. Loading still goes on with an empty store.
                try { File.Copy(Paths.StoreFile, Paths.StoreFile + ".broken-" + DateTime.Now.ToString("yyyyMMdd-HHmmss")); }
                catch { }
            }
            // Missing fields keep their initializer values, but an explicit null in the JSON
            // overwrites them. The following lines restore defaults so that callers can iterate
            // without checks.
            if (s == null) s = new Store();
            if (s.Chats == null) s.Chats = new List<Chat>();
            if (s.OpenTabs == null) s.OpenTabs = new List<string>();
            if (s.PairedPlugins == null) s.PairedPlugins = new List<string>();
            if (string.IsNullOrEmpty(s.Model)) s.Model = "opus";

            // Chats from the older layout are appended to Chats. Contains compares references, so
            // it only skips the very same object. Projects is then nulled, so the next Save writes
            // no project chats and the merge runs only once.
            if (s.Projects != null)
            {
                foreach (var p in s.Projects)
                    if (p != null && p.Chats != null)
                        foreach (var ch in p.Chats)
                            if (ch != null && !s.Chats.Contains(ch)) s.Chats.Add(ch);
                s.Projects = null;
            }

            // Null entries from a damaged file are dropped at both levels, chats and messages,
            // before their fields are normalized.
            s.Chats.RemoveAll(c => c == null);
            foreach (var c in s.Chats)
            {
                if (c.Msgs == null) c.Msgs = new List<Msg>();
                if (c.Title == null) c.Title = "New chat";
                c.Msgs.RemoveAll(m => m == null);
                foreach (var m in c.Msgs)
                {
                    if (m.Images == null) m.Images = new List<string>();
                    if (m.Steps == null) m.Steps = new List<string>();
                    if (m.Text == null) m.Text = "";
                }
            }
            return s;
        }

        public void Save()
        {
            // Write-then-swap: a crash mid-write can't leave a truncated chats.json.
            try
            {
                string tmp = Paths.StoreFile + ".tmp";
                // A UTF8Encoding constructed with false writes no byte-order mark.
                File.WriteAllText(tmp, Json.Serialize(this), new UTF8Encoding(false));
                // File.Replace needs an existing destination, so the first save ever moves the
                // temporary file into place instead.
                if (File.Exists(Paths.StoreFile))
                    File.Replace(tmp, Paths.StoreFile, null);
                else
                    File.Move(tmp, Paths.StoreFile);
            }
            catch (Exception e) { if (SaveFailed != null) SaveFailed("Couldn't save your chats: " + e.Message); }
        }
    }

    static class Paths
    {
        /// <summary>
        /// When ROCAPTAIN_DATA is set, everything lives under it, including the work folder, and
        /// Ensure skips the legacy-folder move.
        /// </summary>
        static readonly string Override = Environment.GetEnvironmentVariable("ROCAPTAIN_DATA");
        public static readonly string Data =
            !string.IsNullOrEmpty(Override) ? Override
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RoCaptain");

        // Moves the data folder of the app's former name over when this machine has
        // no data yet, rewriting the paths stored in the chats file, then makes sure
        // the data, media and work folders exist.
        public static void Ensure()
        {
            try
            {
                string old = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RoAgent");
                if (string.IsNullOrEmpty(Override) && !Directory.Exists(Data) && Directory.Exists(old))
                {
                    // The move only happens when no data folder exists yet, so existing data is
                    // never overwritten.
                    Directory.Move(old, Data);
                    if (File.Exists(StoreFile))
                    {
                        string s = File.ReadAllText(StoreFile, Encoding.UTF8);
                        // In JSON text a backslash is escaped as two, so this literal matches the
                        // folder name as a whole path segment inside the stored strings.
                        File.WriteAllText(StoreFile, s.Replace("\\\\RoAgent\\\\", "\\\\RoCaptain\\\\"),
                                          new UTF8Encoding(false));
                    }
                }
            }
            catch { }
            // These run even if the move or rewrite failed. CreateDirectory does nothing for a
            // folder that already exists.
            Directory.CreateDirectory(Data);
            Directory.CreateDirectory(Media);
            Directory.CreateDirectory(Work);
        }

        /// <summary>
        /// Static initializers run in textual order, so these rely on Override and Data being
        /// declared above them.
        /// </summary>
        public static readonly string Media = Path.Combine(Data, "media");
        public static readonly string Work = !string.IsNullOrEmpty(Override)
            ? Path.Combine(Override, "work")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RoCaptain", "work");
        public static readonly string StoreFile = Path.Combine(Data, "chats.json");
        public static readonly string PromptFile = Path.Combine(Data, "system-prompt.txt");
        public static readonly string KeyFile = Path.Combine(Data, "key.bin");

        public static bool IsOurMedia(string path)
        {
            // The trailing separator stops a sibling folder such as "media2" from matching. Any
            // path that GetFullPath rejects counts as not ours.
            try { return Path.GetFullPath(path).StartsWith(Path.GetFullPath(Media) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        // Claude Code transcript path for a session, or null for an id of unexpected shape.
        // Path: .claude\projects\<cwd with every non-alphanumeric char -> ->\<id>.jsonl
        public static string OldTranscript(string sessionId)
        {
            // Only hex digits and hyphens, 8 to 64 characters, are accepted. An id therefore
            // cannot carry separators or dots into the path built below.
            if (string.IsNullOrEmpty(sessionId) || !Regex.IsMatch(sessionId, @"^[0-9a-fA-F-]{8,64}$"))
                return null;
            string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                                    ".claude", "projects");
            // Every non-alphanumeric character of the work path becomes a hyphen. For example,
            // C:\data\work becomes C--data-work.
            return Path.Combine(p, Regex.Replace(Work, "[^A-Za-z0-9]", "-"), sessionId + ".jsonl");
        }
    }

    static class Secrets
    {
        /// <summary>
        /// Passed to DPAPI as extra entropy. Unprotect must receive the same bytes, so changing
        /// them makes saved keys unreadable.
        /// </summary>
        static readonly byte[] Salt = Encoding.UTF8.GetBytes("RoCaptain.key.v1");

        public static void SaveKey(string key)
        {
            // CurrentUser scope means only this Windows account can decrypt the file. Unlike
            // LoadKey, errors here propagate to the caller.
            byte[] enc = ProtectedData.Protect(Encoding.UTF8.GetBytes(key), Salt, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(Paths.KeyFile, enc);
        }

        public static string LoadKey()
        {
            try
            {
                if (!File.Exists(Paths.KeyFile)) return null;
                // Any failure, such as unreadable bytes or a file from another account, returns
                // null, the same as having no key.
                byte[] dec = ProtectedData.Unprotect(File.ReadAllBytes(Paths.KeyFile), Salt, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(dec);
            }
            catch { return null; }
        }

        public static void ClearKey()
        {
            try { File.Delete(Paths.KeyFile); } catch { }
        }
    }
}
