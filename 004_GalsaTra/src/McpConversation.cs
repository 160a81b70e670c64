/*
 * Persists one JSON record per conversation, encrypted through the platform secret store, in a
 * file whose name comes from a key that identifies the launching client process. Key computes that
 * key once per process from --mcp-client or from the parent process. An empty key turns Load, Save
 * and Delete into no-ops. Load decrypts a record and checks its stored key and its touched_utc age
 * against TtlHours, and Save encrypts and writes through a per-process temp file. PruneOld removes
 * stale files by modification time. Every secret-store call goes through SecretCall, which runs it
 * on a worker thread with a deadline; after one timeout, every later call fails at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace GalsaTra
{
    // Conversation memory, keyed by the process that opened the stdio pair: the
    // client named by --mcp-client, or else the parent process. A client that runs
    // many conversations over one process (codex) gets no key, and so no memory.
    // Records are protected by the platform secret store and expire after TtlHours.
    internal static class McpConversation
    {
        /// <summary>
        /// The age limit is applied twice: by Load to the record's touched_utc, and by PruneOld to
        /// the file's last write time.
        /// </summary>
        internal const double TtlHours = 12;
        /// <summary>
        /// When non-null, this replaces the platform conversations folder for Dir, and so for every
        /// file path.
        /// </summary>
        internal static string DirOverrideForTest;
        /// <summary>
        /// When non-null, Key returns this value as it stands, with no process lookup and no
        /// caching.
        /// </summary>
        internal static string KeyOverrideForTest;

        private static string _key;
        /// <summary>
        /// Once set, Key returns the cached _key without looking again, so an empty result from a
        /// failed lookup is also final for the process.
        /// </summary>
        private static bool _keyDone;
        /// <summary>
        /// The first timeout sets this to true, and only ResetSecretForTest clears it.
        /// </summary>
        private static volatile bool _secretStuck;
        internal static Func<byte[], byte[]> ProtectHookForTest;
        internal static Func<byte[], byte[]> UnprotectHookForTest;
        /// <summary>
        /// Deadline in milliseconds for each protect or unprotect call.
        /// </summary>
        internal static int SecretWaitMs = 4000;

        internal static bool SecretStuck
        {
            get { return _secretStuck; }
        }

        internal static void ResetSecretForTest()
        {
            // Restores every secret-store setting to its default: not stuck, a 4000 ms deadline
            // and no hooks.
            _secretStuck = false;
            SecretWaitMs = 4000;
            ProtectHookForTest = null;
            UnprotectHookForTest = null;
        }

        // The secret store is called on a background thread with a deadline. Once it
        // has failed to answer, every later call in this process fails at once and the
        // conversation state stays in this process.
        private static byte[] SecretCall(bool protect, byte[] data)
        {
            if (_secretStuck)
            {
                throw new TimeoutException("the secret store did not answer earlier in this process");
            }
            // The worker lambda captures result and error; the caller reads them only after done
            // has been signalled.
            byte[] result = null;
            Exception error = null;
            Func<byte[], byte[]> hook = protect ? ProtectHookForTest : UnprotectHookForTest;
            // The hook and deadline are copied before the thread starts, so changing them mid-call
            // does not affect this call.
            int waitMs = SecretWaitMs;
            ManualResetEvent done = new ManualResetEvent(false);
            Thread worker = new Thread(() =>
            {
                try
                {
                    if (hook != null) { result = hook(data); }
                    else if (protect) { result = CoreMcpPlatform.Protect(data); }
                    else { result = CoreMcpPlatform.Unprotect(data); }
                }
                catch (Exception e)
                {
                    error = e;
                }
                finally
                {
                    try { done.Set(); } catch { }
                }
            });
            // The thread is a background thread, so a secret-store call that hangs cannot keep the
            // process alive at exit.
            worker.IsBackground = true;
            worker.Name = "mcp-conv-secret";
            worker.Start();
            if (!done.WaitOne(waitMs))
            {
                // The worker is abandoned rather than stopped, and setting the flag makes later
                // calls fail at once instead of piling up more stuck threads.
                _secretStuck = true;
                McpDiag.Log("conversation: the secret store did not answer within " + waitMs + " ms (" + (protect ? "protect" : "unprotect") + ") - the conversation state stays in this process");
                throw new TimeoutException("the secret store did not answer within " + waitMs + " ms");
            }
            if (error != null)
            {
                // The worker's exception is rethrown on the calling thread; Load and Save catch
                // everything and report failure.
                throw error;
            }
            return result;
        }

        internal static int ParentPid(int pid)
        {
            return CoreMcpPlatform.ParentPid(pid);
        }

        internal static bool MultiConversationClient(string processName)
        {
            // Example: " X.EXE " is trimmed and lowered to "x" before the comparison.
            string name = (processName ?? "").Trim().ToLowerInvariant();
            if (name.EndsWith(".exe", StringComparison.Ordinal))
            {
                name = name.Substring(0, name.Length - 4);
            }
            return name == "codex";
        }

        // Empty when the client cannot be identified, runs many conversations, or
        // started after this process.
        internal static string KeyFrom(int parentPid, DateTime parentStartUtc, string parentName, DateTime myStartUtc)
        {
            // DateTime.MinValue stands for an unknown start time, and an unknown client gives no
            // key.
            if (parentPid <= 0 || parentStartUtc == DateTime.MinValue)
            {
                return "";
            }
            if (MultiConversationClient(parentName))
            {
                return "";
            }
            // A client that started more than one second after this process cannot be the one that
            // launched it, so no key is made.
            if (parentStartUtc > myStartUtc.AddSeconds(1))
            {
                return "";
            }
            // Example: pid 4120, start ticks 1000 and name "Foo" give
            // "ppid=4120;start=1000;exe=foo".
            return "ppid=" + parentPid + ";start=" + parentStartUtc.ToUniversalTime().Ticks + ";exe=" + (parentName ?? "").ToLowerInvariant();
        }

        // --mcp-client <pid>:<start ticks>
        internal static bool ClientFromArgs(string[] args, out int pid, out long startTicks)
        {
            pid = 0;
            startTicks = 0;
            if (args == null)
            {
                return false;
            }
            // The bound i + 1 < Length ensures a value follows the switch. Only the first
            // --mcp-client counts, and a malformed value after it ends the search with false.
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (string.Equals(args[i], "--mcp-client", StringComparison.OrdinalIgnoreCase))
                {
                    // Example: "1234:5678" parses, while "1234", "0:5" and "1:2:3" are rejected.
                    string[] parts = (args[i + 1] ?? "").Split(':');
                    int p;
                    long t;
                    if (parts.Length == 2 && int.TryParse(parts[0], out p) && p > 0 && long.TryParse(parts[1], out t) && t > 0)
                    {
                        pid = p;
                        startTicks = t;
                        return true;
                    }
                    return false;
                }
            }
            return false;
        }

        internal static string Key()
        {
            if (KeyOverrideForTest != null)
            {
                return KeyOverrideForTest;
            }
            if (_keyDone)
            {
                return _key ?? "";
            }
            _keyDone = true;
            try
            {
                Process me = Process.GetCurrentProcess();
                int clientPid;
                long clientStartTicks;
                // An explicit client on the command line takes precedence over the parent process.
                if (ClientFromArgs(Environment.GetCommandLineArgs(), out clientPid, out clientStartTicks))
                {
                    Process client = Process.GetProcessById(clientPid);
                    DateTime clientStart = client.StartTime.ToUniversalTime();
                    // The start time given on the command line must match the live process within
                    // one second, so a different process now holding that pid gives no key.
                    if (Math.Abs(clientStart.Ticks - clientStartTicks) > TimeSpan.TicksPerSecond)
                    {
                        _key = "";
                        return "";
                    }
                    _key = KeyFrom(clientPid, clientStart, client.ProcessName, me.StartTime.ToUniversalTime());
                    return _key ?? "";
                }
                // When no client is named, the parent process is used; a non-positive pid means it
                // could not be found.
                int parentPid = ParentPid(me.Id);
                if (parentPid <= 0)
                {
                    _key = "";
                    return "";
                }
                Process parent = Process.GetProcessById(parentPid);
                _key = KeyFrom(parentPid, parent.StartTime.ToUniversalTime(), parent.ProcessName, me.StartTime.ToUniversalTime());
            }
            catch
            {
                // A process that has exited, or that cannot be queried, throws here, and the empty
                // key is cached.
                _key = "";
            }
            return _key ?? "";
        }

        internal static string Dir()
        {
            if (DirOverrideForTest != null)
            {
                return DirOverrideForTest;
            }
            return CoreMcpPlatform.ConversationsDir();
        }

        private static string FileFor(string key)
        {
            // Only the first 16 bytes of the SHA-256 are used, so the file name is 32 hex digits
            // and shows neither the pid nor the executable name.
            byte[] h = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(key ?? ""));
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < 16; i++) { sb.Append(h[i].ToString("x2")); }
            return Path.Combine(Dir(), "conv-" + sb.ToString() + ".dat");
        }

        internal static string Load(string key, DateTime nowUtc)
        {
            try
            {
                if (string.IsNullOrEmpty(key)) { return null; }
                string f = FileFor(key);
                if (!File.Exists(f)) { return null; }
                byte[] protectedBytes = File.ReadAllBytes(f);
                byte[] bytes = SecretCall(false, protectedBytes);
                string json = Encoding.UTF8.GetString(bytes);
                Dictionary<string, object> o = MiniJson.ParseObject(json);
                // The key stored inside the record must equal the requested one, so a record
                // reached under another file name is refused.
                if (o == null || MiniJson.Str(o, "key") != key) { return null; }
                DateTime touched;
                // A timestamp without a zone marker is read as UTC.
                if (!DateTime.TryParse(MiniJson.Str(o, "touched_utc"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out touched))
                {
                    return null;
                }
                double age = (nowUtc - touched).TotalHours;
                // Records older than TtlHours, or stamped more than five minutes in the future,
                // are deleted and treated as absent. Example: a record touched at 00:00 and read
                // at 12:30 is 12.5 hours old and is removed.
                if (age > TtlHours || touched > nowUtc.AddMinutes(5))
                {
                    try { File.Delete(f); } catch { }
                    return null;
                }
                // The whole decrypted JSON is returned, including the key and touched_utc fields.
                return json;
            }
            catch { return null; }
        }

        internal static bool Save(string key, string json)
        {
            try
            {
                // An empty key or null JSON is refused before anything is written.
                if (string.IsNullOrEmpty(key) || json == null) { return false; }
                string dir = Dir();
                if (!Directory.Exists(dir)) { Directory.CreateDirectory(dir); }
                string f = FileFor(key);
                // 15.2.38-3: one temp file per process, not one shared name, so two
                // processes saving the same key do not write the same temp path.
                string tmp = f + "." + Process.GetCurrentProcess().Id + ".tmp";
                // Encryption finishes before the temp file is written, so a secret-store timeout
                // leaves the existing record untouched.
                File.WriteAllBytes(tmp, SecretCall(true, Encoding.UTF8.GetBytes(json)));
                // The old record is deleted before the move because the move would not replace an
                // existing file; between the two steps, no record exists.
                if (File.Exists(f)) { File.Delete(f); }
                File.Move(tmp, f);
                return true;
            }
            catch { return false; }
        }

        internal static void Delete(string key)
        {
            try
            {
                if (!string.IsNullOrEmpty(key))
                {
                    string f = FileFor(key);
                    if (File.Exists(f)) { File.Delete(f); }
                }
            }
            catch { }
        }

        // Only conv-* files are candidates.
        internal static void PruneOld(DateTime nowUtc)
        {
            try
            {
                string d = Dir();
                if (!Directory.Exists(d)) { return; }
                foreach (string f in Directory.GetFiles(d, "conv-*"))
                {
                    // Age here is the file's last write time, not touched_utc, so a record is
                    // pruned TtlHours after its last Save. The pattern also matches leftover
                    // conv-*.tmp files.
                    try { if ((nowUtc - File.GetLastWriteTimeUtc(f)).TotalHours > TtlHours) { File.Delete(f); } } catch { }
                }
            }
            catch { }
        }
    }
}
