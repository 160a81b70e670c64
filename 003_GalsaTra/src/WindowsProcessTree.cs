/*
 * Answers questions about a Windows process by pid: its place in the tree, its start time, command
 * line and executable path, and when it exits. Parent and child links come from a fresh Toolhelp
 * snapshot that is scanned linearly. The other queries open a short-lived handle with the least
 * access they need and close it on every path. Failures come back as 0, an empty array,
 * DateTime.MinValue or null, never as exceptions. Ancestors depends on that: 0 from ParentPid and
 * MinValue from StartTimeUtc both mean unknown. WatchExit hands its handle to a background thread,
 * which closes it after the exit.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Diagnostics;

namespace GalsaTra
{
    // OpenProcess + WaitForSingleObject + CreateToolhelp32Snapshot + GetProcessTimes +
    // NtQueryInformationProcess(ProcessCommandLineInformation). Documented Win32 calls only; no
    // child processes spawned.
    [SupportedOSPlatform("windows")]
    sealed class WindowsProcessTree : IProcessTree
    {
        // ----- P/Invoke -----
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern uint WaitForSingleObject(IntPtr h, uint ms);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetExitCodeProcess(IntPtr h, out uint code);
        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr h);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetProcessTimes(IntPtr h,
            out long creation, out long exit, out long kernel, out long user);
        [DllImport("kernel32.dll")]
        static extern int GetCurrentProcessId();
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct PE32
        {
            public uint dwSize, cntUsage, th32ProcessID;
            public IntPtr th32DefaultHeapID;
            public uint th32ModuleID, cntThreads, th32ParentProcessID;
            public int pcPriClassBase;
            public uint dwFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szExeFile;
        }
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint pid);
        [DllImport("kernel32.dll", EntryPoint = "Process32FirstW", CharSet = CharSet.Unicode)]
        static extern bool Process32First(IntPtr h, ref PE32 e);
        [DllImport("kernel32.dll", EntryPoint = "Process32NextW", CharSet = CharSet.Unicode)]
        static extern bool Process32Next(IntPtr h, ref PE32 e);
        [DllImport("kernel32.dll", EntryPoint = "QueryFullProcessImageNameW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool QueryFullProcessImageName(IntPtr h, int flags,
            StringBuilder name, ref int size);
        [DllImport("ntdll.dll")]
        static extern int NtQueryInformationProcess(IntPtr h, int infoClass,
            IntPtr info, int len, out int retLen);

        // ----- Constants (Microsoft Win32 docs / winnt.h / tlhelp32.h) -----
        const uint SYNCHRONIZE                  = 0x00100000u; // winnt.h
        const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x00001000u;
        const uint INFINITE = 0xFFFFFFFFu;
        const uint WAIT_OBJECT_0 = 0u;
        /// <summary>
        /// GetExitCodeProcess reports this code while the process is still running.
        /// </summary>
        const uint STILL_ACTIVE = 259u;
        const int  ProcessCommandLineInformation = 60; // winternl.h
        const int  STATUS_INFO_LENGTH_MISMATCH  = unchecked((int)0xC0000004);

        public int CurrentPid => GetCurrentProcessId();

        public int ParentPid(int pid)
        {
            IntPtr snap = IntPtr.Zero;
            try
            {
                snap = CreateToolhelp32Snapshot(0x00000002 /*TH32CS_SNAPPROCESS*/, 0);
                // Both zero and -1 (INVALID_HANDLE_VALUE) are treated as no snapshot.
                if (snap == IntPtr.Zero || snap == new IntPtr(-1)) return 0;
                var e = new PE32 { dwSize = (uint)Marshal.SizeOf(typeof(PE32)) };
                if (!Process32First(snap, ref e)) return 0;
                // Returns the parent of the first entry with this pid. A result of 0 also covers
                // pids absent from the snapshot.
                do { if ((int)e.th32ProcessID == pid) return (int)e.th32ParentProcessID; }
                while (Process32Next(snap, ref e));
                return 0;                                          // exited (reaped) → caller falls back
            }
            catch { return 0; }
            finally { if (snap != IntPtr.Zero && snap != new IntPtr(-1)) try { CloseHandle(snap); } catch { } }
        }

        public int[] ChildPids(int pid)
        {
            var kids = new List<int>();
            IntPtr snap = IntPtr.Zero;
            try
            {
                snap = CreateToolhelp32Snapshot(0x00000002, 0);
                if (snap == IntPtr.Zero || snap == new IntPtr(-1)) return kids.ToArray();
                var e = new PE32 { dwSize = (uint)Marshal.SizeOf(typeof(PE32)) };
                if (!Process32First(snap, ref e)) return kids.ToArray();
                do
                {
                    // An entry that names itself as its own parent is skipped, and so is pid 0, so
                    // asking for pid 0's children can't return 0. If an exception occurs, only the
                    // pids collected before it are returned.
                    if ((int)e.th32ParentProcessID == pid && (int)e.th32ProcessID != pid
                        && e.th32ProcessID != 0) kids.Add((int)e.th32ProcessID);
                }
                while (Process32Next(snap, ref e));
            }
            catch { }
            finally { if (snap != IntPtr.Zero && snap != new IntPtr(-1)) try { CloseHandle(snap); } catch { } }
            return kids.ToArray();
        }

        public int[] Ancestors(int pid, int max) => ProcessTreeCommon.Ancestors(this, pid, max);

        public DateTime StartTimeUtc(int pid)
        {
            IntPtr h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (h == IntPtr.Zero) return DateTime.MinValue;
            try
            {
                // MinValue means unknown, and Ancestors skips its age check when either side is
                // MinValue.
                if (GetProcessTimes(h, out long creation, out _, out _, out _))
                    return DateTime.FromFileTimeUtc(creation);
                return DateTime.MinValue;
            }
            catch { return DateTime.MinValue; }
            finally { CloseHandle(h); }
        }

        public string? CommandLine(int pid)
        {
            // For this process the managed value is used. If reading it throws, the native path
            // below runs.
            if (pid == CurrentPid)
                try { return Environment.CommandLine; } catch { } // managed, no P/Invoke needed
            IntPtr h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (h == IntPtr.Zero) return null;
            IntPtr buf = IntPtr.Zero;
            try
            {
                // With no buffer, the call fails with STATUS_INFO_LENGTH_MISMATCH and puts the
                // size it needs in need. Example: need 512 is used as is, need 0 or more than 1
                // MiB becomes 65536, and any other status gives null.
                int st = NtQueryInformationProcess(h, ProcessCommandLineInformation, IntPtr.Zero, 0, out int need);
                // A size probe: use the reported size when it is sane, otherwise fall back to 64K.
                if (st == STATUS_INFO_LENGTH_MISMATCH && need > 0 && need <= 1 << 20) { /* use need */ }
                else if (st == STATUS_INFO_LENGTH_MISMATCH) { need = 64 * 1024; }
                else return null;
                buf = Marshal.AllocHGlobal(need);
                st = NtQueryInformationProcess(h, ProcessCommandLineInformation, buf, need, out need);
                // Negative NTSTATUS values are errors.
                if (st < 0) return null;
                // The buffer starts with a UNICODE_STRING: a ushort byte length, then a ushort
                // capacity, then a pointer to the text aligned to pointer size. Example: Length 24
                // gives 12 UTF-16 characters.
                int words = (ushort)Marshal.ReadInt16(buf);     // Length, in bytes
                IntPtr words2 = Marshal.ReadIntPtr(buf, IntPtr.Size);
                // An empty or absent string gives "", while null is kept for failures.
                if (words == 0 || words2 == IntPtr.Zero) return "";
                return Marshal.PtrToStringUni(words2, words / 2);
            }
            catch { return null; }
            finally { if (buf != IntPtr.Zero) Marshal.FreeHGlobal(buf); CloseHandle(h); }
        }

        public string? ExecutablePath(int pid)
        {
            if (pid == CurrentPid) try { var p = Environment.ProcessPath; if (!string.IsNullOrEmpty(p)) return p; } catch { }
            IntPtr h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (h == IntPtr.Zero) return null;
            try
            {
                // 32768 characters covers extended-length paths. n goes in as the capacity and
                // comes back as the number of characters written, without the terminator.
                var sb = new StringBuilder(32768);
                int n = sb.Capacity;
                return QueryFullProcessImageName(h, 0, sb, ref n) ? sb.ToString(0, n) : null;
            }
            catch { return null; }
            finally { CloseHandle(h); }
        }

        public bool WaitForExit(int pid, int timeoutMs)
        {
            // First path: SYNCHRONIZE alone lets the thread block in the kernel until the process
            // exits.
            IntPtr h = OpenProcess(SYNCHRONIZE, false, pid);
            if (h != IntPtr.Zero)
            {
                // A negative timeout becomes 0xFFFFFFFF, the infinite wait. Only a signalled
                // handle counts as exited, so a timeout or a failed wait gives false.
                try { return WaitForSingleObject(h, unchecked((uint)(timeoutMs < 0 ? -1 : timeoutMs))) == WAIT_OBJECT_0; }
                finally { CloseHandle(h); }
            }
            // Error 87 from OpenProcess means no process has this pid, and that is taken as
            // already exited.
            if (Marshal.GetLastWin32Error() == 87/*ERROR_INVALID_PARAMETER*/) return true; // gone
            // If the first open failed for another reason, this polls the exit code every 250 ms
            // using only the query right, until the deadline.
            h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (h == IntPtr.Zero) return Marshal.GetLastWin32Error() == 87; // gone → yes; unexpected → no
            try
            {
                // A negative timeout polls with no deadline. Example: timeoutMs 1000 allows
                // roughly four or five checks.
                long end = timeoutMs < 0 ? long.MaxValue : Environment.TickCount64 + timeoutMs;
                while (true)
                {
                    if (!GetExitCodeProcess(h, out uint code)) return false;
                    if (code != STILL_ACTIVE) return true;
                    if (Environment.TickCount64 >= end) return false;
                    System.Threading.Thread.Sleep(250);
                }
            }
            finally { CloseHandle(h); }
        }

        /// <summary>One SYNCHRONIZE + PROCESS_QUERY_LIMITED_INFORMATION handle is enough to both check
        /// identity (GetProcessTimes vs notAfter) AND wait (WaitForSingleObject), avoiding the race
        /// where the process is reaped between a check and a later open. The wait runs on a background
        /// thread so the caller's main flow never blocks; the thread closes the handle on exit.</summary>
        public bool WatchExit(int pid, DateTime notAfterUtc, Action<string> onGone, out string why)
        {
            why = null!;
            // A pid of 0 or below, or a null callback, is refused before any handle is opened.
            if (pid <= 0 || onGone == null) { why = "parent not identified"; return false; }
            IntPtr h = OpenProcess(SYNCHRONIZE | PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (h == IntPtr.Zero) { why = "cannot open " + pid; return false; }
            // GetProcessTimes: too-new => pid reused. Small clock-skew allowance — creation can be
            // a hair later than the captured start.
            if (GetProcessTimes(h, out long creation, out _, out _, out _)
                && DateTime.FromFileTimeUtc(creation) > notAfterUtc.AddSeconds(1))
            { CloseHandle(h); why = $"pid {pid} was born after us (reused pid)"; return false; }
            // Reaching here means the age check passed or GetProcessTimes failed. Example: a
            // creation time 0.5 s after notAfterUtc passes, while 2 s after is refused.
            string label = $"pid {pid}";
            try
            {
                // The process name only feeds the label; the watch itself relies on h, not on this
                // Process object.
                using var p = Process.GetProcessById(pid);
                label = $"{p.ProcessName}.exe pid {pid}";
            }
            catch { } // exited meanwhile — the plain pid label stays.
            // From here the thread owns h. It closes h after the wait and then calls onGone on
            // that thread, not on the caller's.
            var waitThread = new System.Threading.Thread(() =>
            {
                try { WaitForSingleObject(h, INFINITE); }
                catch { }
                try { CloseHandle(h); } catch { }
                onGone(label);
            }) { IsBackground = true, Name = "mcp-parent-watch" };
            waitThread.Start();
            why = "watching " + label;
            return true;
        }
    }
}
