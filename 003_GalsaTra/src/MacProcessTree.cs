/*
 * Reads macOS process facts through native calls. BsdInfo fills a fixed-size buffer with
 * proc_pidinfo and takes the parent pid and start time from it, and ParentPid, StartTimeUtc and
 * WatchExit all rely on it. ChildPids lists pids by parent, CommandLine rebuilds argv from sysctl,
 * and ExecutablePath asks proc_pidpath. Exit detection polls kill(pid, 0) every 250 ms, and
 * WatchExit adds a start-time comparison on a background thread so that a reused pid is not taken
 * for the watched process. SecretStrings wraps an ISecretStore so callers pass text and get Base64
 * back, with failures returned as empty or null results.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;

namespace GalsaTra
{
    /// <summary>
    /// macOS process-tree inspector built on libproc.dylib and libSystem.dylib.
    ///   - libproc.dylib   ppid/start/path/children from the bsdinfo struct
    ///   - libSystem.dylib sysctl() for the full command line from KERN_PROCARGS2
    ///   - libSystem.dylib kill(pid, 0) as an existence test
    /// </summary>
    [SupportedOSPlatform("macos")]
    internal sealed class MacProcessTree : IProcessTree
    {
        private const string LibProc = "/usr/lib/libproc.dylib";
        private const string LibC = "/usr/lib/libSystem.dylib";

        #region Native imports

        [DllImport("/usr/lib/libproc.dylib", SetLastError = true)]
        private static extern int proc_pidinfo(int pid, int flavor, ulong arg, IntPtr buffer, int buffersize);
        [DllImport("/usr/lib/libproc.dylib", SetLastError = true)]
        private static extern int proc_pidpath(int pid, byte[] buffer, uint buffersize);
        [DllImport("/usr/lib/libproc.dylib", SetLastError = true)]
        private static extern int proc_listpids(uint type, uint typeinfo, int[] buffer, int buffersize);
        [DllImport("/usr/lib/libSystem.dylib", SetLastError = true)]
        private static extern int sysctl(int[] name, uint namelen, byte[] oldp, ref IntPtr oldlenp, IntPtr newp, IntPtr newlen);
        [DllImport("/usr/lib/libSystem.dylib", SetLastError = true)]
        private static extern int getpid();
        [DllImport("/usr/lib/libSystem.dylib", SetLastError = true)]
        private static extern int kill(int pid, int sig);

        #endregion

        #region Constants
        private const int PROC_PIDTBSDINFO = 3;
        /// <summary>
        /// The buffer is allocated and requested at exactly this size, and BsdInfo rejects a reply
        /// of any other length, so the offsets below are read only from a full reply.
        /// </summary>
        private const int PROC_BSDINFO_SIZE = 136;
        private const int OFF_PPID = 16;
        private const int OFF_START_SEC = 120;
        private const int OFF_START_USEC = 128;

        // proc_listpids(PROC_PPID_ONLY, ppid)
        private const uint PROC_PPID_ONLY = 6;

        // sysctl for full argv
        private const int CTL_KERN = 1;
        private const int KERN_ARGMAX = 8;
        private const int KERN_PROCARGS2 = 49;

        // proc_pidpath
        private const int PROC_PIDPATHINFO_MAXSIZE = 4096;

        // errno (Darwin variant)
        private const int ESRCH = 3;
        #endregion

        public int CurrentPid { get { return getpid(); } }

        private bool BsdInfo(int pid, out int ppid, out DateTime startUtc)
        {
            // The outputs are set first so every false return leaves ppid 0 and start
            // DateTime.MinValue, which ParentPid and StartTimeUtc pass on as their failure values.
            ppid = 0; startUtc = DateTime.MinValue;
            IntPtr buf = Marshal.AllocHGlobal(PROC_BSDINFO_SIZE);
            try
            {
                int got = proc_pidinfo(pid, PROC_PIDTBSDINFO, 0, buf, PROC_BSDINFO_SIZE);
                if (got != PROC_BSDINFO_SIZE) return false;
                ppid = Marshal.ReadInt32(buf, OFF_PPID);
                long sec  = Marshal.ReadInt64(buf, OFF_START_SEC);
                long usec = Marshal.ReadInt64(buf, OFF_START_USEC);
                // Microseconds become ticks by multiplying by 10, since one tick is 100 ns; for
                // example sec 60 and usec 250000 give the epoch plus 60 seconds plus 2,500,000
                // ticks, which is 60.25 s after the epoch.
                startUtc = DateTime.UnixEpoch.AddSeconds(sec).AddTicks(usec * 10);
                return true;
            }
            catch { return false; }
            finally { Marshal.FreeHGlobal(buf); }
        }

        public int ParentPid(int pid) { int p; DateTime s; return BsdInfo(pid, out p, out s) ? p : 0; }

        public int[] ChildPids(int pid)
        {
            try
            {
                // A null buffer with size 0 asks only for the byte count needed; zero or a
                // negative value yields an empty array.
                int need = proc_listpids(PROC_PPID_ONLY, (uint)pid, null, 0);
                if (need <= 0) return new int[0];
                // The byte count is divided by 4 for int slots, and 32 spare slots allow for
                // children created between the two calls; for example need 40 gives 42 slots.
                int[] pids = new int[need / 4 + 32];
                need = proc_listpids(PROC_PPID_ONLY, (uint)pid, pids, pids.Length * 4);
                var chi = new List<int>();
                // The second call also returns bytes, so need / 4 bounds the loop; zero slots and
                // the pid itself are dropped.
                for (int i = 0; i < need / 4; i++) if (pids[i] > 0 && pids[i] != pid) chi.Add(pids[i]);
                return chi.ToArray();
            }
            catch { return new int[0]; }
        }

        public int[] Ancestors(int pid, int max) { return ProcessTreeCommon.Ancestors(this, pid, max); }

        public DateTime StartTimeUtc(int pid) { int p; DateTime s; return BsdInfo(pid, out p, out s) ? s : DateTime.MinValue; }

        // Reconstruct "prog arg0 arg1 ..." from KERN_PROCARGS2.
        // Buffer layout
        //   [0..3]  argc (int)
        //   exec path C string (NUL-terminated)
        //   padding NUL bytes up to the first arg start
        //   then each arg as a NUL-terminated string
        public string CommandLine(int pid)
        {
            try
            {
                // 1) argument buffer size from KERN_ARGMAX.
                IntPtr sz = new IntPtr(4);
                byte[] szbuf = new byte[4];
                int bufsz = 0;
                // If this sysctl fails, bufsz stays 0 and the fallback below applies.
                if (sysctl(new int[] { CTL_KERN, KERN_ARGMAX }, 2, szbuf, ref sz, IntPtr.Zero, IntPtr.Zero) == 0)
                    bufsz = BitConverter.ToInt32(szbuf, 0);
                // A missing, non-positive or over-4 MiB size falls back to 1 MiB, so the buffer is
                // always above 0 and at most 4 MiB.
                if (bufsz <= 0 || bufsz > 4 * 1024 * 1024) bufsz = 1 * 1024 * 1024;

                // 2) KERN_PROCARGS2.
                byte[] buf = new byte[bufsz];
                sz = new IntPtr(bufsz);
                // sz goes in as the buffer capacity and comes back as the number of bytes filled,
                // which bounds all parsing below.
                if (sysctl(new int[] { CTL_KERN, KERN_PROCARGS2, pid }, 3, buf, ref sz, IntPtr.Zero, IntPtr.Zero) != 0)
                    return null;

                int used = (int)sz.ToInt64();
                // Fewer than 4 bytes cannot hold argc.
                if (used < 4) return null;
                int argc = BitConverter.ToInt32(buf, 0);
                int q = 4;
                // 3) skip exec path + padding NULs
                while (q < used && buf[q] != 0) q++;
                while (q < used && buf[q] == 0) q++;
                // 4) emit argc strings, joined by space
                var argvv = new List<string>();
                // At most argc strings are taken and anything after them is left out; for example
                // exec path /bin/ls followed by "ls" and "-l" with argc 2 yields "ls -l".
                while (q < used && argvv.Count < argc)
                {
                    int start = q; while (q < used && buf[q] != 0) q++;
                    argvv.Add(Encoding.UTF8.GetString(buf, start, q - start));
                    // Steps over the terminating NUL to the start of the next string.
                    q++;
                }
                return String.Join(" ", argvv.ConvertAll(QuoteIfNeeded).ToArray());
            }
            catch { return null; }
        }

        private static string QuoteIfNeeded(string a) {
            // An argument containing a space or a double quote is wrapped in quotes with each
            // inner quote escaped as backslash-quote, so say "hi" becomes "say \"hi\""; any other
            // argument is returned unchanged.
            return (a.IndexOf(' ') < 0 && a.IndexOf('"') < 0) ? a : "\"" + a.Replace("\"", "\\\"") + "\"";
        }

        public string ExecutablePath(int pid)
        {
            try
            {
                byte[] buf = new byte[PROC_PIDPATHINFO_MAXSIZE];
                int n = proc_pidpath(pid, buf, (uint)buf.Length);
                // proc_pidpath returns the number of bytes written, so only those bytes are
                // decoded; 0 or a negative value gives null.
                return n > 0 ? Encoding.UTF8.GetString(buf, 0, n) : null;
            }
            catch { return null; }
        }

        // kill(pid, 0): no signal sent, just existence test.
        // -1/ESRCH = no such pid; any other failure (e.g. EPERM) means the process exists.
        private bool Alive(int pid) { return kill(pid, 0) == 0 || Marshal.GetLastWin32Error() != ESRCH; }

        public bool WaitForExit(int pid, int timeoutMs)
        {
            // A negative timeout means wait without limit; otherwise the deadline is measured on
            // TickCount64, which does not move with wall-clock changes.
            long db = timeoutMs < 0 ? long.MaxValue : (Environment.TickCount64 + timeoutMs);
            // Liveness is checked before the deadline, so a pid that is already gone returns true
            // even with a zero timeout; polling runs every 250 ms.
            while (Alive(pid)) { if (Environment.TickCount64 >= db) return false; Thread.Sleep(250); }
            return true;
        }

        public bool WatchExit(int pid, DateTime notAfterUtc, Action<string> onGone, out string why)
        {
            why = null;
            // Each refusal sets why and returns false without starting a thread, so onGone runs
            // only after a true return.
            if (pid <= 0 || onGone == null) { why = "parent not identified"; return false; }
            int ppid; DateTime born;
            if (!BsdInfo(pid, out ppid, out born)) { why = "cannot open " + pid; return false; }
            // notAfterUtc is the latest start time accepted for the watched process, with one
            // second of slack; a pid started later is treated as a different process that took
            // over the number.
            if (born > notAfterUtc.AddSeconds(1)) { why = "pid " + pid + " was born after us (reused pid)"; return false; }
            string chi = "pid " + pid;
            // The process name only improves the label passed to onGone; any failure keeps the
            // plain pid label.
            try { using (var p = Process.GetProcessById(pid)) chi = p.ProcessName + " pid " + pid; } catch { }
            var th = new Thread(() => {
                // Each pass waits up to one second. The loop ends when the pid is gone or its
                // start time no longer equals born, which also covers a reused pid. An exception
                // ends it too, so onGone always runs exactly once.
                try { do { } while (!WaitForExit(pid, 1000) && StartTimeUtc(pid) == born); } catch { }
                onGone(chi);
            }) { IsBackground = true, Name = "mcp-parent-watch" };
            th.Start();
            why = "watching " + chi;
            return true;
        }
    }

    /// <summary>
    /// String helpers over an <see cref="ISecretStore"/>: UTF-8 text in, Base64 ciphertext out.
    /// </summary>
    public static class SecretStrings
    {
        /// <summary>Encrypt UTF-8 string by returning Base64.</summary>
        public static string Encrypt(ISecretStore store, string clearText)
        {
            // Null or empty text returns an empty string without calling the store. Any failure
            // also returns empty, so callers cannot tell the two cases apart from the result.
            if (String.IsNullOrEmpty(clearText)) return "";
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(clearText);
                byte[] enc = store.Protect(bytes);
                // The clear UTF-8 bytes are zeroed once the store has produced the ciphertext.
                Array.Clear(bytes, 0, bytes.Length);
                return Convert.ToBase64String(enc);
            }
            catch { return ""; }
        }

        /// <summary>Decrypt Base64; returns null on failure.</summary>
        public static string Decrypt(ISecretStore store, string base64Encrypted)
        {
            // Null or empty input, bad Base64 and a failing Unprotect all return null.
            if (String.IsNullOrEmpty(base64Encrypted)) return null;
            try
            {
                byte[] enc = Convert.FromBase64String(base64Encrypted);
                byte[] clear = store.Unprotect(enc);
                string s = Encoding.UTF8.GetString(clear);
                Array.Clear(clear, 0, clear.Length);
                return s;
            }
            catch { return null; }
        }
    }
}
