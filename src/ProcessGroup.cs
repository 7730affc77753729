using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace RoCaptain
{
    /// <summary>
    /// Ties a process and everything it starts to one Windows job object, so Stop ends the whole
    /// tree: a CLI that started helpers must not leave them running. Where the OS has no job
    /// objects, the process itself is killed.
    /// </summary>
    class ProcessGroup : IDisposable
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr CreateJobObject(IntPtr attributes, string name);
        [DllImport("kernel32.dll")]
        static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
        [DllImport("kernel32.dll")]
        static extern bool TerminateJobObject(IntPtr job, uint exitCode);
        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr handle);

        readonly Process proc;
        IntPtr job;

        public ProcessGroup(Process process)
        {
            proc = process;
            // Tried, and skipped where the calls fail, as Program.Main does with SetProcessDPIAware.
            try
            {
                job = CreateJobObject(IntPtr.Zero, null);
                if (job != IntPtr.Zero && !AssignProcessToJobObject(job, proc.Handle)) { CloseHandle(job); job = IntPtr.Zero; }
            }
            catch { job = IntPtr.Zero; }
        }

        public void Stop()
        {
            if (job != IntPtr.Zero)
            {
                try { if (TerminateJobObject(job, 1)) return; } catch { }
            }
            ClaudeLink.Kill(proc);
        }

        public void Dispose()
        {
            if (job == IntPtr.Zero) return;
            try { CloseHandle(job); } catch { }
            job = IntPtr.Zero;
        }
    }
}
