using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace RoCaptain {
    static class PluginFile {
        /// <summary>
        /// The per-user plugins folder under LocalApplicationData, which is where Studio loads this
        /// file from.
        /// </summary>
        public static readonly string Folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Roblox", "Plugins");
        public static readonly string Target = Path.Combine(Folder, "RoCaptainPlugin.lua");

        /// <summary>The plugin source embedded in this build — what the app installs and what Studio loads.</summary>
        public static string Source() {
            // The name must match the embedded resource exactly; an unknown name yields a null
            // stream.
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("RoCaptainPlugin.lua"))
            using (StreamReader r = new StreamReader(s, Encoding.UTF8))
                return r.ReadToEnd();
        }

        /// <summary>Only meaningful if Roblox has been opened as this Windows user.</summary>
        public static bool RobloxFound { get { return Directory.Exists(Path.GetDirectoryName(Folder)); } }

        public static bool Installed { get { return File.Exists(Target); } }

        public static bool UpToDate {
            get {
                // The whole file text is compared with the embedded source, and any read failure
                // counts as outdated.
                try { return Installed && File.ReadAllText(Target, Encoding.UTF8) == Source(); }
                catch { return false; }
            }
        }

        public static void Install() {
            Directory.CreateDirectory(Folder);
            // Written without a byte-order mark.
            File.WriteAllText(Target, Source(), new UTF8Encoding(false));
            // Removes the plugin under its older file name. Any failure is ignored so the install
            // still stands.
            try { File.Delete(Path.Combine(Folder, "RoAgentPlugin.lua")); } catch { }
        }

        /// <summary>
        /// Replaces an installed plugin that is not this build, so a new version never has to
        /// work through Studio's first-run prompt. Installing for the first time still asks.
        /// </summary>
        public static bool UpdateIfOld() {
            try {
                // Only an existing plugin is replaced; this never does a first install. Returns
                // true only when the file was rewritten, and errors give false.
                if (Installed && !UpToDate) { Install(); return true; }
            } catch { }
            return false;
        }
    }
}
