/*
 * Bundles the per-OS services the application uses into one PlatformServices object and keeps a
 * process-wide ring of recent diagnostic lines. The path, secret, settings and workstation stores
 * are fixed at construction. The process, port, idle, power, notifier and launcher services are
 * forwarded to the static Platform members on every access. CreateSingleInstance picks a named
 * mutex on Windows and a UnixLockSingleInstance rooted at Paths.BaseDir on macOS.
 */
namespace GalsaTra
{
    using System;

    /// <summary>
    /// The single seam the application reaches platform behaviour through. One of these is built per OS; the rest of the
    /// code asks questions and runs actions and never names an operating system or a native API.
    /// </summary>
    public sealed class PlatformServices
    {
        public PlatformKind Kind { get; private set; }
        public IAppPaths Paths { get; private set; }
        public ISecretStore Secrets { get; private set; }
        public ISettingsStore Settings { get; private set; }
        public IWorkstationIdentity Workstation { get; private set; }

        /// <summary>
        /// Read through on every access, so these always return whatever Platform holds at that
        /// moment.
        /// </summary>
        public IProcessTree ProcessTree { get { return Platform.Processes; } }
        public IPortTable PortTable { get { return Platform.Ports; } }
        public IIdleClock IdleClock { get { return Platform.Idle; } }
        public IPowerEvents PowerEvents { get { return Platform.Power; } }
        public INotifier Notifier { get { return Platform.Notifier; } }
        public ILauncher Launcher { get { return Platform.Launcher; } }

        internal PlatformServices(PlatformKind kind, IAppPaths paths, ISecretStore secrets, ISettingsStore settings, IWorkstationIdentity ws)
        {
            Kind = kind; Paths = paths; Secrets = secrets; Settings = settings; Workstation = ws;
        }

        /// <summary>A null name uses the application's default lock name.</summary>
        public ISingleInstance CreateSingleInstance(string name = null)
        {
            // Each call builds a new instance; a caller that passes no name gets the fixed default
            // for its OS.
            if (OperatingSystem.IsWindows()) return new WindowsMutexSingleInstance(name ?? "GalsaTra_SingleInstance_267dbe11");
            if (OperatingSystem.IsMacOS()) return new UnixLockSingleInstance(Paths.BaseDir, name ?? "instance");
            // Any OS other than Windows and macOS takes the same lock file and socket as macOS
            // (UnixLockSingleInstance tells Linux's EWOULDBLOCK apart).
            return new UnixLockSingleInstance(Paths.BaseDir, name ?? "instance");
        }
    }

    /// <summary>
    /// The in-process diagnostic trail. Anything that can fail quietly - a probe swallowing an error to keep the tick alive -
    /// reports here, so a support capture can say WHY a question came back dark instead of only that it did. A subscriber's
    /// exception is swallowed: a broken diagnostic path must not be able to break the probe it is observing.
    /// </summary>
    public static class PlatformLog
    {
        /// <summary>
        /// Ring capacity: writing the 65th line evicts the oldest.
        /// </summary>
        public const int RingSize = 64;
        static readonly object _lk = new object();
        static readonly System.Collections.Generic.Queue<string> _ring = new System.Collections.Generic.Queue<string>();

        /// <summary>Raised on the calling thread for every entry. Subscribers must be cheap and non-blocking: a probe tick can emit.</summary>
        public static event Action<string, string> Message;

        public static void Write(string category, string text)
        {
            // The stored line gets a UTC timestamp and the category tag, while subscribers receive
            // only the raw category and text.
            string line = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ") + " [" + category + "] " + text;
            lock (_lk)
            {
                // Trimming after each enqueue keeps at most RingSize lines.
                _ring.Enqueue(line);
                while (_ring.Count > RingSize) _ring.Dequeue();
            }
            // The delegate is copied first, so a subscriber detaching concurrently cannot null it
            // between the check and the call. Subscribers run outside the lock.
            Action<string, string> m = Message;
            if (m != null) { try { m(category, text); } catch { } }
        }

        /// <summary>Oldest first, so an intake reads it the way it happened.</summary>
        public static string[] Recent() { lock (_lk) return _ring.ToArray(); }
    }
}
