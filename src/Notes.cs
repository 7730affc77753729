using System;

namespace RoCaptain
{
    /// <summary>Each game's notes. Filled by the issue on the plugin and the notes.</summary>
    static class Notes
    {
        public static string Current { get { throw new NotImplementedException(); } }
        public static string Index(string game) { throw new NotImplementedException(); }
        public static string Read(string game, string name) { throw new NotImplementedException(); }
        public static void Write(string game, string name, string text, bool append) { throw new NotImplementedException(); }
        public static string Search(string game, string query) { throw new NotImplementedException(); }
        public static string Prompt() { throw new NotImplementedException(); }
    }
}
