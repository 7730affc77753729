using System;
using System.IO;
using System.Reflection;

namespace RoCaptain
{
    /// <summary>Starts the program's own Main with a command line, in this process.</summary>
    static class Run
    {
        public static void Main(params string[] args)
        {
            var main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            try { main.Invoke(null, new object[] { args }); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        /// <summary>A new empty folder under the system's temp folder.</summary>
        public static string Folder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "rocaptain-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
