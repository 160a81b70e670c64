/*
 * Carries a notification click back into the app as a parsed Target. TargetOf and Url build a
 * galsatra:open link from a notice, Parse rebuilds and checks it, and Claim uses its nonce so one
 * click acts only once. StartForApp registers the scheme under the current user's Classes key,
 * starts a Listener on a named pipe scoped to user, session and sandbox directory, and delivers
 * any link from the command line; a second launch hands its link over with Send. Deliver passes
 * parsed targets to the handler set by Attach, queueing them until one exists, and one lock guards
 * the handler, the queue and the claim set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using GalsaTra.App.Services.Notifications;

namespace GalsaTra.App.Services.Activation
{
    public static class AppToastLaunch
    {
        public const string Scheme = "galsatra";
        public const string ArgFlag = "--activate";
        public const string UnregisterFlag = "--unregister-notifications";
        public const string ClassesPath = @"Software\Classes";
        public const string ProtocolName = "URL:GalsaTra";
        public const string AumidRegPath = @"Software\Classes\AppUserModelId\GalsaTra.Desktop";
        /// <summary>
        /// Shared bound: Parse refuses longer links, Send refuses to write them and ReadLine
        /// refuses lines with more bytes than this.
        /// </summary>
        public const int MaxUrl = 2048;
        public const int MaxValue = 512;
        public const int ClaimCap = 256;
        /// <summary>
        /// Launches parsed before Attach beyond this count are counted as delivered but not kept.
        /// </summary>
        public const int QueueCap = 8;
        /// <summary>
        /// Used by SecondInstance as the Connect timeout when handing a link to the running copy.
        /// </summary>
        public const int SendTimeoutMs = 5000;
        /// <summary>
        /// A total budget for reading one line, not a per-read timeout.
        /// </summary>
        public const int ReadTimeoutMs = 2000;
        // An interactive sign-in can run minutes, so the user is never waited out
        // blind and never into a destination that has since vanished.
        public const long SignInWaitMs = 900000;
        public const long SiteWaitMs = 60000;
        public const string KItem = "item";
        public const string KProject = "project";
        public const string KProjects = "projects";
        public const string KThread = "thread";
        public const string Planning = "planning";
        public const string Rules = "rules";
        public const string Conversations = "conversations";
        public const string Activity = "activity";

        /// <summary>
        /// Guards _handler, _queued, _claimed, _claimOrder and the two counters.
        /// </summary>
        static readonly object _lk = new object();
        static Action<Target> _handler;
        // A click can win the race against Attach (the listener starts before the
        // controls exist), so the first few are kept and drained on Attach. Not
        // persisted: a launch is an immediate action, never a scheduled one.
        static readonly List<Target> _queued = new List<Target>();
        // The last launch is read asynchronously after it is signalled, which can
        // run two copies of the same nonce, so the nonce is claimed before use.
        static readonly HashSet<string> _claimed = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Holds the same nonces as _claimed in insertion order, so the oldest can be evicted.
        /// </summary>
        static readonly Queue<string> _claimOrder = new Queue<string>();
        /// <summary>
        /// Set by StartForApp and cleared by StopForApp; ListenerRunning reads it without the lock.
        /// </summary>
        static Listener _app;

        /// <summary>
        /// Fields default to empty strings rather than null, which Parse relies on when it reads
        /// Site.Length and Nonce.Length after only some keys were present.
        /// </summary>
        public sealed class Target
        {
            public string Kind = "";
            public string Site = "";
            public string Section = "";
            public string ItemId = "";
            public string ActivityId = "";
            public string QuestionId = "";
            public string Nonce = "";
        }

        /// <summary>
        /// Gives the process id of the pipe's server end, which Send uses to grant that process
        /// foreground rights.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetNamedPipeServerProcessId(Microsoft.Win32.SafeHandles.SafePipeHandle pipe, out uint pid);

        [DllImport("user32.dll", SetLastError = true)]
        static extern bool AllowSetForegroundWindow(int pid);

        // A nonce per notice instance. 16 hex characters keep the URL short.
        public static string NewNonce()
        {
            // A Guid in N format is 32 lowercase hex digits, so the prefix always passes IsNonce.
            return Guid.NewGuid().ToString("N").Substring(0, 16);
        }

        /// <summary>
        /// Builds the link with kind first and only the non-empty fields after it, in a fixed
        /// order; for Kind item, Site "a b", Section rules, ItemId 7 it yields
        /// galsatra:open?k=item&amp;s=a%20b&amp;sec=rules&amp;id=7. A null target gives an empty
        /// string, which Parse rejects.
        /// </summary>
        public static string Url(Target t)
        {
            if (t == null) return "";
            var b = new StringBuilder("galsatra:open?k=");
            b.Append(Uri.EscapeDataString(t.Kind ?? ""));
            Add(b, "s", t.Site);
            Add(b, "sec", t.Section);
            Add(b, "id", t.ItemId);
            Add(b, "a", t.ActivityId);
            Add(b, "q", t.QuestionId);
            Add(b, "n", t.Nonce);
            return b.ToString();
        }

        static void Add(StringBuilder sb, string k, string v)
        {
            // Empty values are left out entirely, so Parse sees the key as absent and keeps the
            // field's empty default.
            if (!string.IsNullOrEmpty(v)) sb.Append('&').Append(k).Append('=').Append(Uri.EscapeDataString(v));
        }

        /// <summary>
        /// Maps a notice to the fields its kind needs; a notice with no kind becomes project when
        /// it names a site and projects otherwise, and any kind outside projects, project and
        /// thread becomes item. Section is copied unchecked, so a section Parse does not accept
        /// makes the link fail there.
        /// </summary>
        public static Target TargetOf(ShellNotice n, string nonce)
        {
            var t = new Target { Nonce = nonce ?? "" };
            // A null notice still produces a link that opens the project list.
            if (n == null) { t.Kind = KProjects; return t; }
            var kind = n.Kind ?? "";
            if (kind.Length == 0) kind = string.IsNullOrEmpty(n.Site) ? KProjects : KProject;
            if (kind == KProjects) { t.Kind = KProjects; return t; }
            if (kind == KProject) { t.Kind = KProject; t.Site = n.Site ?? ""; return t; }
            if (kind == KThread)
            {
                t.Kind = KThread; t.Site = n.Site ?? ""; t.QuestionId = n.QuestionId ?? "";
                return t;
            }
            t.Kind = KItem; t.Site = n.Site ?? "";
            t.Section = n.Section ?? ""; t.ItemId = n.ItemId ?? "";
            t.ActivityId = n.ActivityId ?? ""; t.QuestionId = n.QuestionId ?? "";
            return t;
        }

        public static string UrlOf(ShellNotice n, string nonce)
        {
            return Url(TargetOf(n, nonce));
        }

        public static string UrlProjects(string nonce)
        {
            return Url(new Target { Kind = KProjects, Nonce = nonce ?? "" });
        }

        // Returns null for anything not well formed and complete, so a typed or
        // stale link brings the window forward instead of opening the wrong area.
        public static Target Parse(string url)
        {
            // The length check runs on the raw string, before Trim.
            if (string.IsNullOrEmpty(url) || url.Length > MaxUrl) return null;
            var s = url.Trim();
            string rest = null;
            // galsatra:open is the documented form; the slash forms are what
            // AbsoluteUri yields for a URI carrying an empty authority. Any other
            // prefix is refused.
            foreach (var p in new[] { "galsatra:open?", "galsatra:open/?", "galsatra://open?", "galsatra://open/?" })
            {
                // The prefix match ignores case, so GALSATRA:OPEN? is accepted; the key names
                // after it are matched exactly.
                if (s.StartsWith(p, StringComparison.OrdinalIgnoreCase)) { rest = s.Substring(p.Length); break; }
            }
            if (rest == null) return null;
            var hash = rest.IndexOf('#');
            // A fragment is cut off before splitting, so it can never leak into the last value.
            if (hash >= 0) rest = rest.Substring(0, hash);
            var t = new Target();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var pair in rest.Split('&'))
            {
                // Empty pairs, such as from a trailing or doubled ampersand, are skipped.
                if (pair.Length == 0) continue;
                int eq = pair.IndexOf('=');
                // A pair without an equals sign, or with an empty key, rejects the whole link.
                if (eq <= 0) return null;
                var key = pair.Substring(0, eq);
                string value;
                // Plus is turned into a space before unescaping, so a+b reads as a space while %2B
                // still reads as a plus.
                try { value = Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' ')); }
                catch (Exception) { return null; }
                if (value.Length > MaxValue) return null;
                // Any control character, including tab, newline and DEL, rejects the link.
                foreach (var c in value) if (c < ' ' || c == 127) return null;
                // A repeated key is refused even for keys the switch ignores, so k=item&k=project
                // fails rather than letting the last one win.
                if (!seen.Add(key)) return null;
                switch (key)
                {
                    case "k": t.Kind = value; break;
                    case "s": t.Site = value; break;
                    case "sec": t.Section = value; break;
                    case "id": t.ItemId = value; break;
                    case "a": t.ActivityId = value; break;
                    case "q": t.QuestionId = value; break;
                    case "n": t.Nonce = value; break;
                }
            }
            // Kind is checked after all pairs are read, so a link with no k key fails here with
            // Kind still empty.
            if (t.Kind != KItem && t.Kind != KProject && t.Kind != KProjects && t.Kind != KThread) return null;
            // Every kind but projects needs a site; k=item with no s is refused.
            if (t.Kind != KProjects && t.Site.Length == 0) return null;
            // A nonce is optional, but when present it must be 8 to 32 lowercase hex digits.
            if (t.Nonce.Length > 0 && !IsNonce(t.Nonce)) return null;
            // Section is optional and otherwise limited to the four named areas.
            if (t.Section.Length > 0 && t.Section != Planning
                && t.Section != Rules && t.Section != Conversations && t.Section != Activity) return null;
            return t;
        }

        static bool IsNonce(string n)
        {
            if (n.Length < 8 || n.Length > 32) return false;
            foreach (var c in n)
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
            return true;
        }

        // The first activation argument, or null.
        public static string FromArgs(string[] args)
        {
            if (args == null) return null;
            for (int i = 0; i < args.Length; i++)
            {
                if (string.Equals(args[i], ArgFlag, StringComparison.OrdinalIgnoreCase))
                {
                    if (i + 1 >= args.Length || string.IsNullOrEmpty(args[i + 1])) return null;
                    return args[i + 1];
                }
            }
            return null;
        }

        public static bool HasFlag(string[] args, string flag)
        {
            if (args == null) return false;
            foreach (var a in args) if (string.Equals(a, flag, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // True the first time a non-empty nonce is seen. Bounded and FIFO so a
        // long session does not accumulate them. No nonce applies the link, so
        // an ordinary toast still opens its section.
        public static bool Claim(string nonce)
        {
            if (string.IsNullOrEmpty(nonce)) return true;
            lock (_lk)
            {
                // HashSet.Add returning false means the nonce was already claimed.
                if (!_claimed.Add(nonce)) return false;
                _claimOrder.Enqueue(nonce);
                while (_claimOrder.Count > ClaimCap) _claimed.Remove(_claimOrder.Dequeue());
                return true;
            }
        }

        /// <summary>
        /// Counts links that parsed, including ones queued and ones discarded because the queue was
        /// full.
        /// </summary>
        public static int Delivered { get; private set; }
        /// <summary>
        /// Counts links that failed Parse; only the URL length is logged, never its contents.
        /// </summary>
        public static int Dropped { get; private set; }

        public static int Queued
        {
            get { lock (_lk) { return _queued.Count; } }
        }

        /// <summary>
        /// The queue is copied and cleared under the lock, but handlers run outside it so a handler
        /// that calls back into this class cannot deadlock. Passing null detaches the handler and
        /// discards anything queued.
        /// </summary>
        public static void Attach(Action<Target> h)
        {
            List<Target> drain;
            lock (_lk)
            {
                _handler = h;
                drain = new List<Target>(_queued);
                _queued.Clear();
            }
            if (h == null) return;
            foreach (var t in drain)
            {
                // A failing handler is swallowed so the remaining queued targets are still
                // delivered.
                try { h(t); } catch (Exception) { }
            }
        }

        /// <summary>
        /// Runs on the listener thread or on the starting thread. Parsing happens before the lock,
        /// and the handler is called after it is released.
        /// </summary>
        public static void Deliver(string url)
        {
            var t = Parse(url);
            Action<Target> h;
            lock (_lk)
            {
                if (t == null) { Dropped++; Log("TOAST_LAUNCH_DROPPED len=" + (url ?? "").Length); return; }
                Delivered++;
                h = _handler;
                if (h == null)
                {
                    // Before Attach, targets are held up to QueueCap and any further ones are
                    // silently dropped.
                    if (_queued.Count < QueueCap) _queued.Add(t);
                    return;
                }
            }
            Log("TOAST_LAUNCH kind=" + t.Kind);
            try { h(t); } catch (Exception) { }
        }

        // A second AppBuilder.Setup in the same process is not supported, and the
        // handler captured the first test's hub.
        internal static void ResetForTests()
        {
            lock (_lk)
            {
                _handler = null;
                _queued.Clear();
                _claimed.Clear();
                _claimOrder.Clear();
                Delivered = 0;
                Dropped = 0;
            }
            // ProtocolOwned is set outside the lock, as StartForApp sets it.
            ProtocolOwned = false;
        }

        /// <summary>
        /// Wait retries later, Open opens the target, Projects falls back to the project list, Drop
        /// does nothing.
        /// </summary>
        public enum Step { Wait, Open, Projects, Drop }

        // The attempt needs a site the configuration actually holds. Projects
        // does not, which is the point of the fallback.
        public static Step Decide(Target t, bool signedIn, bool siteKnown,
            long msWaiting, long msSignedIn)
        {
            if (t == null) return Step.Drop;
            if (!signedIn)
                return msWaiting < SignInWaitMs ? Step.Wait : Step.Drop;
            if (t.Kind == KProjects || siteKnown) return Step.Open;
            return msSignedIn < SiteWaitMs ? Step.Wait : Step.Projects;
        }

        // %1 is the full URI Windows substitutes, outer quotes included by hand.
        public static string Command(string exePath)
        {
            // The result is the quoted path, then --activate, then the quoted %1, which is the
            // shape FromArgs looks for.
            return "\"" + exePath + "\" --activate \"%1\"";
        }

        // Writes the scheme handler under the caller's hive and returns the
        // number of values actually written.
        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        public static int Register(RegistryKey root, string classesPath, string scheme, string exePath)
        {
            if (root == null || string.IsNullOrEmpty(exePath) || string.IsNullOrEmpty(scheme)) return 0;
            int n = 0;
            string proto = classesPath + "\\" + scheme;
            using (var k = root.CreateSubKey(proto))
            {
                // Without the scheme key nothing else is attempted.
                if (k == null) return 0;
                n += SetIf(k, "", ProtocolName);
                n += SetIf(k, "URL Protocol", "");
            }
            using (var k = root.CreateSubKey(proto + @"\DefaultIcon")) if (k != null) n += SetIf(k, "", "\"" + exePath + "\",0");
            using (var k = root.CreateSubKey(proto + @"\shell\open\command")) if (k != null) n += SetIf(k, "", Command(exePath));
            return n;
        }

        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        static int SetIf(RegistryKey k, string name, string value)
        {
            var cur = k.GetValue(name) as string;
            // The comparison is exact, so a value differing only in case is rewritten and counted.
            if (cur != null && string.Equals(cur, value, StringComparison.Ordinal)) return 0;
            k.SetValue(name, value, RegistryValueKind.String);
            return 1;
        }

        // Reads back the current-user registration, so the status dialog states
        // what is actually there rather than whether a boolean was held.
        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        public static string RegisteredCommand(RegistryKey root, string classesPath, string scheme)
        {
            // A missing key, a missing default value, a non-string value or any exception all
            // yield null.
            try { using (var k = root.OpenSubKey(classesPath + "\\" + scheme + @"\shell\open\command")) return k == null ? null : k.GetValue("") as string; }
            catch (Exception) { return null; }
        }

        // It deletes by name.
        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        public static void Unregister(RegistryKey root, string classesPath, string scheme, string aumidPath)
        {
            if (root == null) return;
            // Each deletion has its own catch, so a failure on the scheme key does not stop the
            // AUMID key from being removed, and passing false means an absent key is not an error.
            try { if (!string.IsNullOrEmpty(scheme)) root.DeleteSubKeyTree(classesPath + "\\" + scheme, false); } catch (Exception) { }
            try { if (!string.IsNullOrEmpty(aumidPath)) root.DeleteSubKeyTree(aumidPath, false); } catch (Exception) { }
        }

        // One name per user and session, so a second user or RDP session gets its
        // own single instance instead of being handed off to another's process.
        public static string PipeName()
        {
            string id = "";
            try { id = Environment.UserDomainName + "\\" + Environment.UserName; } catch (Exception) { }
            int session = 0;
            try { session = Process.GetCurrentProcess().SessionId; } catch (Exception) { }
            string hash;
            using (var sha = SHA256.Create())
                hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(id.ToLowerInvariant()))).Replace("-", "").Substring(0, 16).ToLowerInvariant();
            return "GalsaTra.Activate." + session.ToString(System.Globalization.CultureInfo.InvariantCulture) + "." + hash;
        }

        public static string PipeNameForThisProcess()
        {
            // Fail closed: if the mode cannot be read the sandbox name is used.
            bool sbx = true;
            string dir = "";
            try { sbx = AppPaths.IsSandboxMode; dir = AppPaths.BaseDir; } catch (Exception) { sbx = true; }
            return PipeNameFor(sbx, dir);
        }

        /// <summary>
        /// Outside sandbox mode this is PipeName unchanged; in sandbox mode it adds .sbx_ and 12
        /// hex digits of the SHA-256 of the full directory path, so a sandbox copy never receives a
        /// normal copy's links or the reverse.
        /// </summary>
        public static string PipeNameFor(bool sandbox, string sandboxDir)
        {
            string core = PipeName();
            if (!sandbox) return core;
            string hash;
            using (var sha = SHA256.Create())
                hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(SafeFull(sandboxDir).TrimEnd('\\', '/').ToLowerInvariant()))).Replace("-", "").Substring(0, 12).ToLowerInvariant();
            return core + ".sbx_" + hash;
        }

        static string SafeFull(string p)
        {
            // When GetFullPath throws, the raw string is hashed instead.
            try { return string.IsNullOrEmpty(p) ? "" : Path.GetFullPath(p); } catch (Exception) { return p ?? ""; }
        }

        // Nothing is written on Connect timeout, and any failure returns false.
        public static bool Send(string pipeName, string url, int timeoutMs)
        {
            if (string.IsNullOrEmpty(pipeName) || string.IsNullOrEmpty(url) || url.Length > MaxUrl) return false;
            try
            {
                using (var c = new NamedPipeClientStream(".", pipeName, PipeDirection.Out))
                {
                    c.Connect(timeoutMs);
                    // Grants foreground rights to whichever exact instance is
                    // listening.
                    if (OperatingSystem.IsWindows())
                    {
                        try { uint pid; if (GetNamedPipeServerProcessId(c.SafePipeHandle, out pid) && pid != 0) AllowSetForegroundWindow((int)pid); } catch (Exception) { }
                    }
                    var bytes = Encoding.UTF8.GetBytes(url + "\n");
                    c.Write(bytes, 0, bytes.Length);
                    c.Flush();
                    // Waiting for the drain keeps the pipe open until the reader has taken the
                    // bytes, so disposing does not cut the line short.
                    if (OperatingSystem.IsWindows()) { try { c.WaitForPipeDrain(); } catch (Exception) { } }
                    return true;
                }
            }
            catch (Exception) { return false; }
        }

        // Whether the registered command is this executable's.
        public static bool ProtocolOwned { get; private set; }

        // Registration and the listener each run under their own catch. The
        // initial URL is delivered last.
        public static void StartForApp(string firstUrl, bool registerProtocol, string exePath)
        {
            if (!OperatingSystem.IsWindows()) return;
            try
            {
                if (registerProtocol && !string.IsNullOrEmpty(exePath))
                {
                    int wrote = Register(Registry.CurrentUser, ClassesPath, Scheme, exePath);
                    if (wrote > 0) Log("TOAST_PROTOCOL_REGISTERED values=" + wrote);
                    // The read-back is compared ignoring case, so ownership reflects what the
                    // registry holds even when Register wrote nothing.
                    ProtocolOwned = string.Equals(RegisteredCommand(Registry.CurrentUser, ClassesPath, Scheme),
                        Command(exePath), StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (Exception ex) { Log("TOAST_PROTOCOL_REG_ERR " + ex.GetType().Name); }

            // The listener starts before the first URL is delivered, so a second launch arriving
            // meanwhile is not refused at the pipe.
            try { _app = new Listener(PipeNameForThisProcess(), Deliver); _app.Start(); }
            catch (Exception ex) { Log("TOAST_LISTENER_ERR " + ex.GetType().Name); }

            // Before Attach this link is held in the queue rather than lost.
            if (!string.IsNullOrEmpty(firstUrl)) Deliver(firstUrl);
        }

        // Best effort: waits up to a second for the listener to stop.
        public static void StopForApp()
        {
            // The field is cleared before stopping, so ListenerRunning reports false at once.
            var l = _app;
            _app = null;
            if (l != null) { try { l.Stop(1000); } catch (Exception) { } }
        }

        public static bool ListenerRunning
        {
            get { var l = _app; return l != null && l.Running; }
        }

        // Only this user's HKCU, and never in sandbox mode, which runs the same
        // executable.
        public static bool UnregisterForUser()
        {
            if (!OperatingSystem.IsWindows()) return false;
            bool sbx = true;
            try { sbx = AppPaths.IsSandboxMode; } catch (Exception) { sbx = true; }
            if (sbx) { Log("TOAST_UNREGISTER skipped (sandbox)"); return false; }
            // Removes both the scheme registration and the AUMID key for this user.
            Unregister(Registry.CurrentUser, ClassesPath, Scheme, AumidRegPath);
            return true;
        }

        // Never lets a logging configuration failure end the thread.
        static void Log(string s)
        {
            try { FO.Log(s); } catch (Exception) { }
        }

        // The accept loop reads one bounded line and drops the connection,
        // because there is no response to keep it for.
        public sealed class Listener
        {
            readonly string _name;
            readonly Action<string> _onUrl;
            readonly ManualResetEvent _stop = new ManualResetEvent(false);
            Thread _th;
            /// <summary>
            /// Incremented on the listener thread without a lock.
            /// </summary>
            public int Received;
            public int Rejected;

            public Listener(string name, Action<string> onUrl)
            {
                _name = name;
                _onUrl = onUrl;
            }

            public bool Running
            {
                get { var t = _th; return t != null && t.IsAlive; }
            }

            public void Start()
            {
                // A second Start on the same listener does nothing, and a stopped listener is not
                // restarted.
                if (_th != null) return;
                _th = new Thread(Loop) { IsBackground = true, Name = "GalsaTra toast launch" };
                _th.Start();
            }

            /// <summary>
            /// Returns true when the thread was never started or has ended within waitMs.
            /// </summary>
            public bool Stop(int waitMs)
            {
                _stop.Set();
                var t = _th;
                return t == null || t.Join(waitMs);
            }

            void Loop()
            {
                while (!_stop.WaitOne(0))
                {
                    NamedPipeServerStream s = null;
                    try
                    {
                        // Inbound only. Asynchronous so the wait for a connection
                        // can be ended by the stop event.
                        s = new NamedPipeServerStream(_name, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                        var ar = s.BeginWaitForConnection(null, null);
                        // Index 1 is the stop event, so stopping ends the loop even while no
                        // client has connected; the finally still disposes the stream.
                        if (WaitHandle.WaitAny(new WaitHandle[] { ar.AsyncWaitHandle, _stop }) == 1) break;
                        s.EndWaitForConnection(ar);
                        var url = ReadLine(s);
                        // An empty, oversized, late or invalid line is counted and the connection
                        // dropped.
                        if (url == null) { Rejected++; continue; }
                        Received++;
                        try { var d = _onUrl; if (d != null) d(url); } catch (Exception) { }
                        continue;
                    }
                    catch (Exception)
                    {
                        // Bounded so a persistent pipe failure cannot spin.
                        if (_stop.WaitOne(250)) break;
                        continue;
                    }
                    finally { try { if (s != null) s.Dispose(); } catch (Exception) { } }
                }
            }

            string ReadLine(Stream s)
            {
                // Room for MaxUrl bytes plus a CR and LF, 2050 in all.
                var buf = new byte[MaxUrl + 2];
                int n = 0;
                long deadline = Environment.TickCount64 + ReadTimeoutMs;
                // Reads until the terminator, capped at the bound and at a fixed
                // total time, so a sender that never completes a line cannot hold
                // the loop. 2050 is never exceeded.
                while (n < buf.Length)
                {
                    var ar = s.BeginRead(buf, n, buf.Length - n, null, null);
                    long left = deadline - Environment.TickCount64;
                    // The deadline covers every read together, so a slow sender cannot extend it
                    // by trickling bytes.
                    if (left <= 0) return null;
                    // A timeout returns WaitTimeout and the stop event returns 1; both reject the
                    // line.
                    if (WaitHandle.WaitAny(new WaitHandle[] { ar.AsyncWaitHandle, _stop }, (int)left) != 0) return null;
                    int r = s.EndRead(ar);
                    // A sender that closes without a newline still has its bytes accepted, subject
                    // to the checks below.
                    if (r <= 0) break;
                    n += r;
                    int nl = Array.IndexOf(buf, (byte)'\n', 0, n);
                    // The newline is excluded from the length, so a CRLF sender leaves only the
                    // CR, which TrimEnd removes.
                    if (nl >= 0) { n = nl; break; }
                }
                // Count bytes, not characters, since the bound is on the bytes.
                if (n == 0 || n > MaxUrl) return null;
                // Throws on invalid UTF-8 rather than substituting characters, so a malformed line
                // is rejected whole.
                try { return new UTF8Encoding(false, true).GetString(buf, 0, n).TrimEnd('\r'); }
                catch (Exception) { return null; }
            }
        }
    }
}
