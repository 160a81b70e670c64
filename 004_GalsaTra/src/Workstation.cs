/*
 * Supplies the agent's identifiers and its diagnostic log. Workstation.Id reads or creates a short
 * hex token in workstation_id.txt once per process, caches it behind a lock and passes it through
 * MakeWireId. BridgeSession.Id is a fresh random tag per process and is never stored. BridgeDiag
 * turns an event name, caller fields, the workstation id and the assembly version into one JSON
 * object per line, appends it to a per-UTC-day file, and deletes week-old files on the first write
 * of each day. Every path swallows its own exceptions, so callers never see a failure.
 */
using System;
using System.IO;
using System.Text;

namespace GalsaTra
{
    // STABLE WORKSTATION IDENTITY.
    // Each workstation has a long-lived id written once to disk and reused
    // afterwards. The wire form is sanitized for safe transport and stripped
    // of other chars: "wsi_" + lowercase alnum.
    //
    // Where it lives: workstation_id.txt under AppPaths.BaseDir.
    internal static class Workstation
    {
        private static string _id;
        public static string Id
        {
            get
            {
                // Double-checked: the unlocked read skips the lock once the id is cached, and the
                // second check inside the lock stops two first callers from each generating and
                // writing a different token.
                if (_id != null) return _id;
                lock (_lk)
                {
                    if (_id != null) return _id;
                    string rawGuid = null;
                    try
                    {
                        string dir = AppPaths.BaseDir;
                        if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                        string f = Path.Combine(dir, "workstation_id.txt");
                        // Surrounding whitespace or a trailing newline in the file is trimmed, so
                        // a hand-edited file still yields the same id.
                        if (File.Exists(f)) rawGuid = (File.ReadAllText(f) ?? "").Trim();
                        if (string.IsNullOrEmpty(rawGuid))
                        {
                            // The "N" format gives 32 lowercase hex digits with no dashes. The
                            // first 16 are kept and stored raw; the wire prefix is added only on
                            // output.
                            rawGuid = Guid.NewGuid().ToString("N").Substring(0, 16);
                            // If this write fails, the token still serves this process, but the
                            // file stays absent or empty and the next process generates a
                            // different one.
                            try { File.WriteAllText(f, rawGuid); } catch { }
                        }
                    }
                    catch { rawGuid = "nogid"; }
                    // If creating the folder or reading the file threw, rawGuid holds the fixed
                    // fallback text, which MakeWireId turns into "wsi_nogid".
                    _id = MakeWireId(rawGuid);
                    return _id;
                }
            }
        }

        // Friendly display name — Environment.MachineName is the Windows
        // ComputerName.
        public static string MachineName
        {
            get { try { return Environment.MachineName ?? "pc"; } catch { return "pc"; } }
        }

        // "wsi_" + lowercase alnum subset, max 36 chars total.
        public static string MakeWireId(string guid)
        {
            // Each character is lowercased first, then anything outside a–z and 0–9 is dropped, so
            // "AB-12_c" becomes "wsi_ab12c". The length check after each append leaves room for at
            // most 32 characters from the input.
            var sb = new StringBuilder("wsi_");
            string s = guid ?? "";
            for (int i = 0; i < s.Length; i++)
            {
                char c = char.ToLowerInvariant(s[i]);
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')) sb.Append(c);
                if (sb.Length >= 36) break;
            }
            // Length 4 means only the prefix was written, as for null, empty or all-punctuation
            // input, so the result is "wsi_nogid".
            if (sb.Length == 4) sb.Append("nogid");  // no recognizable chars
            return sb.ToString();
        }

        private static readonly object _lk = new object();
    }

    // bridge_session_id. Per-process; distinguishes multiple sessions from
    // the same workstation.
    internal static class BridgeSession
    {
        /// <summary>
        /// Not persisted: each process start gets a new value, while Workstation.Id stays the same
        /// across runs.
        /// </summary>
        private static string _id;
        public static string Id
        {
            get
            {
                if (_id != null) return _id;
                lock (_lk)
                {
                    if (_id == null)
                    {
                        // The value is "bps_" plus the first 12 hex digits of a new GUID, 16
                        // characters in all.
                        try { _id = "bps_" + Guid.NewGuid().ToString("N").Substring(0, 12); }
                        catch { _id = "bps_unknown"; }
                    }
                    return _id;
                }
            }
        }
        private static readonly object _lk = new object();
    }

    // Bridge diagnostics NDJSON. A small non-sensitive local record, one
    // file per UTC day, pruned after 7 days.
    internal static class BridgeDiag
    {
        private static readonly object _lk = new object();
        /// <summary>
        /// Starts empty, so the first write of the process always prunes. After that, pruning
        /// repeats only when the UTC date string changes.
        /// </summary>
        private static string _lastPruneDay = "";
        /// <summary>
        /// When set, every record goes to this directory instead of the resolved GalsaTra tree.
        /// </summary>
        internal static string DirForTest;

        // Which directories a record actually got written into this session.
        private static readonly System.Collections.Generic.HashSet<string> _wroteIn =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns a copy taken under the lock, so callers can enumerate it while other threads
        /// keep writing.
        /// </summary>
        internal static string[] DirsWrittenForTest()
        {
            lock (_lk)
            {
                var a = new string[_wroteIn.Count];
                _wroteIn.CopyTo(a);
                return a;
            }
        }

        private static string DiagDir()
        {
            if (DirForTest != null) return DirForTest;
            return DiagDirUnlessOverridden();
        }

        // The GalsaTra tree ONLY — never a bare LocalApplicationData subfolder.
        internal static string DiagDirUnlessOverridden()
        {
            if (!AppPaths.UsesLegacyLocalAppData)
                return DiagDirFor(false, null, AppPaths.BaseDir);
            string lad = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return DiagDirFor(true, lad, null);
        }

        // The OUTPUT shape for a resolved GalsaTra tree. Non-legacy: the
        // install's data root. Legacy: under LocalApplicationData.
        internal static string DiagDirFor(bool legacy, string localAppData, string baseDir)
        {
            if (!legacy)
            {
                // A missing base directory yields null, and WriteLine then writes nothing rather
                // than falling back to another location.
                if (string.IsNullOrEmpty(baseDir)) return null;
                return Path.Combine(baseDir, "data", "agent_bridge_diag");
            }
            return Path.Combine(localAppData, "GalsaTra", "data", "agent_bridge_diag");
        }

        // One line per event.
        public static void Emit(string ev, System.Collections.Generic.IDictionary<string, object> fields)
        {
            try
            {
                var sb = new System.Text.StringBuilder(256);
                sb.Append('{');
                // ts_utc is always the first member, which is why AppendKv can open every later
                // pair with a comma. The "o" format gives a round-trip ISO 8601 timestamp.
                sb.Append("\"ts_utc\":\"").Append(DateTime.UtcNow.ToString("o")).Append('"');
                AppendKv(sb, "event", ev);
                AppendKv(sb, "workstation_id", Workstation.Id);
                AppendKv(sb, "app_version", Ver());
                if (fields != null)
                {
                    // Caller keys are not checked against the fixed ones, so a field named "event"
                    // would appear twice in the line.
                    foreach (var kv in fields) AppendKv(sb, kv.Key, kv.Value);
                }
                sb.Append('}');
                WriteLine(sb.ToString());
            }
            catch { }
        }

        private static string Ver()
        {
            // ToString(3) keeps major.minor.build, for example "2.4.1". Any failure reading the
            // version gives "0".
            try { return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3); }
            catch { return "0"; }
        }

        private static void WriteLine(string line)
        {
            // The lock serializes appends, the prune-day check and _wroteIn, so lines from
            // concurrent threads are never interleaved within a file.
            lock (_lk)
            {
                try
                {
                    string dir = DiagDir();
                    if (string.IsNullOrEmpty(dir)) return;
                    if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    string day = DateTime.UtcNow.ToString("yyyyMMdd");
                    if (day != _lastPruneDay) { _lastPruneDay = day; Prune(dir); }
                    // UTF-8 without a byte order mark and a bare newline separator keep every line
                    // a standalone JSON object.
                    File.AppendAllText(Path.Combine(dir, day + ".ndjson"),
                        line + "\n", new System.Text.UTF8Encoding(false));
                    _wroteIn.Add(dir);
                }
                catch { /* diagnostics must never break the caller */ }
            }
        }

        private static void Prune(string dir)
        {
            try
            {
                DateTime cutoff = DateTime.UtcNow.AddDays(-7);
                foreach (string p in Directory.GetFiles(dir, "*.ndjson"))
                {
                    // Age is judged by last write time, not by the date in the file name. A failed
                    // delete is skipped, so one locked file does not stop the rest.
                    try { if (File.GetLastWriteTimeUtc(p) < cutoff) File.Delete(p); }
                    catch { }
                }
            }
            catch { }
        }

        private static void AppendKv(System.Text.StringBuilder sb, string k, object v)
        {
            sb.Append(",\"").Append(Esc(k)).Append("\":");
            if (v == null) { sb.Append("null"); return; }
            if (v is bool) { sb.Append(((bool)v) ? "true" : "false"); return; }
            // Integral types print as bare JSON numbers. The invariant culture below keeps a dot
            // as the decimal separator, so 1.5 never becomes "1,5".
            if (v is int || v is long || v is short || v is byte) { sb.Append(v.ToString()); return; }
            if (v is double || v is float) { sb.Append(Convert.ToDouble(v).ToString(System.Globalization.CultureInfo.InvariantCulture)); return; }
            // Any other type, such as decimal or DateTime, is written as its ToString text in
            // quotes.
            sb.Append('"').Append(Esc(v.ToString())).Append('"');
        }

        private static string Esc(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new System.Text.StringBuilder(s.Length);
            foreach (char ch in s)
            {
                switch (ch)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (ch < 0x20) sb.Append("\\u" + ((int)ch).ToString("x4"));
                        else sb.Append(ch);
                        break;
                }
            }
            return sb.ToString();
        }
    }
}
