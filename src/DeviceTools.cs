/*
 * Detects which of a fixed set of creative and scripting programs are installed and turns the
 * matches into a prompt sentence. Found probes several install roots with each program's path
 * patterns through Exists, then caches the result so the disk is only searched on the first read.
 * Prompt formats the name and purpose of each match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RoCaptain
{
    static class DeviceTools
    {
        /// <summary>
        /// Null until Found is first read, then holds name-and-purpose pairs; an empty list is
        /// cached too, so nothing found means no rescan.
        /// </summary>
        static List<string[]> found;

        // programs we can spot installed: name, why it helps here, then the install paths to look for
        static readonly string[][] Known =
        {
            new[] { "Blender", "3D models, rigs and animations to import into Roblox", @"Blender Foundation\*\blender.exe", @"Steam\steamapps\common\Blender\blender.exe" },
            new[] { "GIMP", "editing pictures, textures and decals", @"GIMP*\bin\gimp*.exe" },
            new[] { "Krita", "painting textures, icons and UI art", @"Krita*\bin\krita.exe" },
            new[] { "Paint.NET", "quick picture edits", @"paint.net\paintdotnet.exe" },
            new[] { "Photoshop", "editing pictures and UI art", @"Adobe\Adobe Photoshop*\Photoshop.exe" },
            new[] { "Inkscape", "drawing icons and UI shapes", @"Inkscape\bin\inkscape.exe" },
            new[] { "Aseprite", "pixel art and sprite sheets", @"Aseprite\Aseprite.exe", @"Steam\steamapps\common\Aseprite\Aseprite.exe" },
            new[] { "Audacity", "trimming and editing sounds before uploading", @"Audacity\Audacity.exe" },
            new[] { "Visual Studio Code", "editing scripts outside Roblox Studio", @"Microsoft VS Code\Code.exe" },
            new[] { "Rojo", "syncing scripts from files into Roblox Studio", @"Rojo\rojo.exe" }
        };

        public static List<string[]> Found
        {
            get
            {
                if (found != null) return found;
                var list = new List<string[]>();
                // Empty special-folder results are dropped and duplicates removed so no root is
                // searched twice.
                var roots = new[] {
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam")
                }.Where(r => !string.IsNullOrEmpty(r)).Distinct().ToList();
                foreach (var k in Known)
                {
                    bool got = false;
                    // Patterns start at index 2, after name and purpose. The break only leaves the
                    // roots loop; the !got test in the for condition stops the remaining patterns
                    // once one matches.
                    for (int i = 2; i < k.Length && !got; i++) foreach (var r in roots) if (Exists(r, k[i])) { got = true; break; }
                    // Only Rojo gets a PATH search, and only when none of its patterns matched.
                    if (!got && k[0] == "Rojo") got = OnPath("rojo.exe");
                    if (got) list.Add(new[] { k[0], k[1] });
                }
                found = list;
                return found;
            }
        }

        /// <summary>
        /// Splits PATH on semicolons, trims spaces and quotes from each entry and returns true at
        /// the first folder holding exe. An entry that throws is skipped rather than ending the
        /// search, and a missing PATH gives false.
        /// </summary>
        static bool OnPath(string exe)
        {
            foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';'))
            {
                try
                {
                    if (dir.Trim().Length > 0 && File.Exists(Path.Combine(dir.Trim().Trim('"'), exe))) return true;
                }
                catch { }
            }
            return false;
        }

        // windows-style patterns, one "\"-part at a time; * is a wildcard - cheap and bounded so it can't crawl the whole disk
        static bool Exists(string root, string pattern)
        {
            try
            {
                // Walks the pattern one segment at a time, keeping every path matched so far: for
                // "Blender Foundation\*\blender.exe" it checks the literal folder, lists its
                // subfolders, then tests blender.exe in each. Wildcard segments are listed with
                // GetDirectories, or GetFiles on the last segment.
                var parts = pattern.Split('\\');
                var here = new List<string> { root };
                for (int i = 0; i < parts.Length; i++)
                {
                    bool last = i == parts.Length - 1;
                    var next = new List<string>();
                    foreach (var d in here)
                    {
                        if (!Directory.Exists(d)) continue;
                        if (parts[i].Contains("*"))
                            next.AddRange(last ? Directory.GetFiles(d, parts[i]) : Directory.GetDirectories(d, parts[i]));
                        else
                        {
                            var hit = Path.Combine(d, parts[i]);
                            if (last ? File.Exists(hit) : Directory.Exists(hit)) next.Add(hit);
                        }
                    }
                    if (next.Count == 0) return false;
                    // At most 20 candidates carry into the next segment, bounding broad wildcards;
                    // any exception, such as a denied folder, makes the check false.
                    here = next.Take(20).ToList();
                }
                return here.Count > 0;
            }
            catch { return false; }
        }

        public static string Prompt()
        {
            var f = Found;
            // With nothing found the result is empty, so appending it adds nothing.
            if (f.Count == 0) return "";
            return "\nPrograms the user already has on this device (suggest these when they help; you cannot run them yourself): " +
                   string.Join("; ", f.Select(x => x[0] + " (" + x[1] + ")")) + ".\n";
        }
    }
}
