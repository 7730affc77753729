using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace RoCaptain
{
    /// <summary>Finding and running the AI's command-line app. Filled by the issue on the AI side.</summary>
    static class ClaudeLink
    {
        public static string Name { get { throw new NotImplementedException(); } }
        public static LinkState State;
        public static string Detail, Plan, Email;
        public static List<ModelInfo> Models = new List<ModelInfo>();
        public static string CodexExe { get { throw new NotImplementedException(); } }
        public static readonly string[] Isolation = new string[0];
        public static string RunQuick(string exe, string args, int ms, string input, out int code) { throw new NotImplementedException(); }
        public static ProcessStartInfo StartInfo(string exe, string args) { throw new NotImplementedException(); }
        public static string Quote(string arg) { throw new NotImplementedException(); }
        public static void Kill(Process p) { throw new NotImplementedException(); }
    }
}
