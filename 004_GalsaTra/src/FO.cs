/*
 * Provides the FTP side of the sync: choosing the remote site root, listing folders by name or
 * with dates, reading file dates, probing whether a file exists, and downloading, plus the
 * in-memory state these share. Every request is built by MRP, which first refuses paths that
 * LegacyRetired.IsRemoteSyncPath flags, then MR creates a single-use passive binary FtpWebRequest
 * for the normalised, escaped URL from FU. RFL drives the recursive walk CR, which lists each
 * folder with TLSD and falls back to TGD for missing dates. DL streams one file to disk and feeds
 * the recent-miss cache. Log lines, recent misses, the 530 cooldown and the last listing error
 * live in static collections, each behind its own lock, and most failures become false, empty,
 * MinValue or Unknown results rather than exceptions.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace GalsaTra
{
    public static class FO
    {
        public static string LF;

        /// <summary>
        /// Ring buffer dedicato al sync/FTP. Niente scritture su disco sincrone:
        /// Log() appende solo alla memoria; i consumer che vogliono mostrare
        /// anche questi log li leggono via GetRecentLogs().
        /// </summary>
        private const int RING_BUFFER_SIZE = 1000;

        /// <summary>
        /// Takes no action beyond recording the call through LegacyRetired.CountRemoteSyncWrite; c
        /// and root are not read.
        /// </summary>
        internal static void EnsureSyncDir(SC c, string root)
        {
            LegacyRetired.CountRemoteSyncWrite("FO.EnsureSyncDir");
        }

        /// <summary>
        /// Records the call the same way and always returns null, so callers never get a folder
        /// path back.
        /// </summary>
        internal static string SyncDir(string root)
        {
            LegacyRetired.CountRemoteSyncWrite("FO.SyncDir");
            return null;
        }

        /// <summary>
        /// Holds formatted log lines, oldest first. Every read or write goes through _ringLock
        /// because Log can be called from several threads at once.
        /// </summary>
        static readonly Queue<string> _ring = new Queue<string>(RING_BUFFER_SIZE);
        static readonly object _ringLock = new object();

        public static void Log(string m)
        {
            // The stamp is UTC with seconds precision and a trailing Z. It is formatted outside
            // the lock, so only the queue update is serialised.
            string line = "[" + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + "Z] " + m;
            lock (_ringLock)
            {
                // Enqueue first, then drop from the front until the cap holds: with 1000 lines
                // stored, the 1001st line pushes out the oldest and leaves 1000.
                _ring.Enqueue(line);
                while (_ring.Count > RING_BUFFER_SIZE) _ring.Dequeue();
            }
        }

        /// <summary>
        /// Snapshot dell'ultime righe loggate dal sync/FTP, per i consumer
        /// che vogliono mostrarle. Restituisce una copia,
        /// quindi il chiamante puo' iterare senza tenere il lock.
        /// </summary>
        public static string[] GetRecentLogs()
        {
            lock (_ringLock)
            {
                // The copy keeps queue order, with the oldest line first and the newest last.
                return _ring.ToArray();
            }
        }

        /// <summary>Numero di righe attualmente nel ring buffer (per diagnostica/test).</summary>
        public static int RingBufferCount
        {
            get { lock (_ringLock) { return _ring.Count; } }
        }

        // ── Recent-miss negative cache ───────────────────────────────────────
        // Tiene traccia dei path remoti per cui abbiamo appena ricevuto 550 dal
        // server, cosi' un DL successivo per lo stesso path non rifa' subito
        // la RETR e non riempie il log con la stessa riga a raffica.
        // La cache e' in-memory, con TTL: scaduto il TTL un DL
        // successivo lo riprova comunque.
        private static readonly Dictionary<string, long> _recentMiss = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards _recentMiss. Keys are the path strings exactly as callers pass them, compared
        /// ignoring case, so '/A/b' and '/a/b' share an entry but '/a/b' and 'a/b' do not.
        /// </summary>
        private static readonly object _recentMissLock = new object();
        /// <summary>
        /// Ten minutes, compared against tick differences in IsRecentMiss: an entry older than
        /// 6,000,000,000 ticks counts as expired.
        /// </summary>
        private static readonly TimeSpan _recentMissTtl = TimeSpan.FromMinutes(10);

        // ── 530 / wrong-password exponential backoff ──────────────────────────
        // Stato in-memory (non persistito — un riavvio dell'app cancella i
        // cooldown).
        private static readonly Dictionary<string, int> _consec530 = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, DateTime> _cooldown530Until = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One lock covers both _consec530 and _cooldown530Until, so a user key's counter and
        /// deadline always change together.
        /// </summary>
        private static readonly object _last530Lock = new object();
        public const int BACKOFF_530_BASE_MS = 30000;
        public const int BACKOFF_530_MAX_MS  = 1200000;

        /// <summary>
        /// Returns true only for a non-empty path recorded within the TTL. Expired entries are
        /// removed here when read, so the dictionary shrinks only through lookups and
        /// ClearRecentMiss.
        /// </summary>
        public static bool IsRecentMiss(string rp)
        {
            if (string.IsNullOrEmpty(rp)) return false;
            lock (_recentMissLock)
            {
                long t;
                if (!_recentMiss.TryGetValue(rp, out t)) return false;
                long age = DateTime.UtcNow.Ticks - t;
                // A negative age means the system clock moved back after the entry was stored;
                // such an entry is treated as expired rather than kept indefinitely.
                if (age < 0 || age > _recentMissTtl.Ticks)
                {
                    _recentMiss.Remove(rp);
                    return false;
                }
                return true;
            }
        }
        /// <summary>
        /// Overwrites any earlier stamp, so a repeated 550 restarts the ten-minute window from now.
        /// Null or empty paths are ignored.
        /// </summary>
        public static void RecordRecentMiss(string rp)
        {
            if (string.IsNullOrEmpty(rp)) return;
            lock (_recentMissLock)
            {
                _recentMiss[rp] = DateTime.UtcNow.Ticks;
            }
        }
        /// <summary>
        /// DL calls this after a successful download so the path is tried normally again. Removing
        /// a key that is absent has no effect.
        /// </summary>
        public static void ClearRecentMiss(string rp)
        {
            if (string.IsNullOrEmpty(rp)) return;
            lock (_recentMissLock)
            {
                _recentMiss.Remove(rp);
            }
        }

        /// <summary>
        /// Normalises a remote path to a slash-rooted form: backslashes become slashes, whitespace
        /// is trimmed, a leading slash is added and repeated slashes collapse. For example 'a\b//c
        /// ' becomes '/a/b/c', and null or blank input becomes '/'. A trailing slash is kept.
        /// </summary>
        private static string NP(string p) { p = (p ?? "").Replace('\\', '/').Trim(); if (p == "") return "/"; if (!p.StartsWith("/")) p = "/" + p; while (p.Contains("//")) p = p.Replace("//", "/"); return p; }
        // Ensures path encoding for non-ASCII chars
        private static string EP(string p) { p = NP(p); if (p == "/") return "/"; return "/" + string.Join("/", p.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(x => Uri.EscapeDataString(x)).ToArray()); }
        /// <summary>
        /// Trims and lowercases a host name, then drops one leading 'ftp.' so it can be matched
        /// against folder names: ' FTP.Example.com' becomes 'example.com'.
        /// </summary>
        private static string HB(string h) { h = (h ?? "").Trim().ToLowerInvariant(); if (h.StartsWith("ftp.")) h = h.Substring(4); return h; }
        /// <summary>
        /// Gives the same result as NP; blank or whitespace-only input maps to '/' either way.
        /// </summary>
        public static string NR(string p) => NP(string.IsNullOrWhiteSpace(p) ? "/" : p);
        /// <summary>
        /// Joins a root and a relative path without doubling slashes. RP('/site', 'a\b/') gives
        /// '/site/a/b', RP('/', 'x') gives '/x', and an empty relative part returns the normalised
        /// root itself.
        /// </summary>
        public static string RP(string root, string rel) { root = NR(root); rel = (rel ?? "").Replace('\\', '/').Trim('/'); if (rel == "") return root; var b = root.TrimEnd('/'); return b == "" ? "/" + rel : b + "/" + rel; }
        /// <summary>
        /// True when TLS can list the folder. The names are discarded, so an empty but readable
        /// folder still counts as existing.
        /// </summary>
        private static bool EXD(SC c, string p) { List<string> t; return TLS(c, p, out t); }

        /// <summary>
        /// Chooses the remote folder the sync works in. A configured NR(c.Ro) other than '/' wins
        /// outright with no network call. Otherwise it lists '/' and tries candidate folders in
        /// order, returning the first one TLS can list, or '/' when none can.
        /// </summary>
        public static string RR(SC c)
        {
            string cr = NR(c.Ro);
            if (cr != "/") { AppLog.FTP("RR: root configurata=" + cr + " (perimetro bloccato)"); Log("RR: root rilevata " + cr); return cr; }
            // If even '/' cannot be listed, cr is '/' at this point, so the result is the same
            // root-level fallback without trying any candidates.
            List<string> t; if (!TLS(c, "/", out t)) { Log("RR: impossibile leggere '/', fallback su " + cr); return cr; }
            string d = HB(c.Ho);
            var cand = new List<string>();
            if (d != "") { cand.Add("/www." + d); cand.Add("/" + d); }
            cand.Add("/public_html"); cand.Add("/htdocs"); cand.Add("/httpdocs"); cand.Add("/www"); cand.Add("/web");
            foreach (string raw in t)
            {
                string nm = (raw ?? "").Trim().Trim('/');
                // Backup folders are skipped before matching, so they are never moved to the front
                // of the candidates.
                if (nm == "" || nm.Equals("backup", StringComparison.OrdinalIgnoreCase)) continue;
                if (nm.IndexOf("Backup_Giornaliero", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                if (nm.IndexOf("Backup_Settimanale", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                if (d != "" && (nm.Equals("www." + d, StringComparison.OrdinalIgnoreCase) || nm.Equals(d, StringComparison.OrdinalIgnoreCase))) cand.Insert(0, "/" + nm);
            }
            // Each candidate costs one NLST. The first listable one ends the search and is
            // normalised again before it is returned.
            foreach (string p in cand.Distinct(StringComparer.OrdinalIgnoreCase)) if (EXD(c, p)) { Log("RR: root rilevata " + p); return NR(p); }
            Log("RR: nessuna root specifica trovata, uso '/'");
            return "/";
        }
        private static string FU(SC c, string p) => "ftp://" + c.Ho + ":" + c.Po + EP(p);

        /// <summary>
        /// Restituisce una chiave stabile per "utente" usata dal cooldown
        /// 530 / wrong-password: lo username FTP normalizzato.
        /// </summary>
        private static string UserKey(SC c)
        {
            if (c == null) return "";
            // Trimmed and lowercased, so ' Admin' and 'admin' share one cooldown entry. A null
            // username gives the empty key.
            return (c.Us ?? "").Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Notifica una sessione FTP riuscita per il cliente corrente:
        /// resetta il backoff 530 e cancella il cooldown. Idempotente.
        /// </summary>
        public static void NotifyAuthSuccess(SC c)
        {
            if (c == null) return;
            string k = UserKey(c);
            lock (_last530Lock)
            {
                int n;
                // Resets only when there is something to reset: a non-zero counter or a pending
                // cooldown. With neither present, the call changes nothing and writes no log line,
                // so repeated successes stay quiet.
                if (_consec530.TryGetValue(k, out n) && n != 0)
                {
                    _consec530[k] = 0;
                    _cooldown530Until.Remove(k);
                    try { Log("FTP_AUTH_OK key=" + k + " (530 backoff reset)"); } catch {}
                }
                else if (_cooldown530Until.ContainsKey(k))
                {
                    _consec530[k] = 0;
                    _cooldown530Until.Remove(k);
                    try { Log("FTP_AUTH_OK key=" + k + " (530 backoff reset)"); } catch {}
                }
            }
        }

        /// <summary>True se il cliente è attualmente in zona di cooldown 530.</summary>
        public static bool Is530CoolingDown(SC c)
        {
            return Cooldown530RemainingMs(c) > 0;
        }

        /// <summary>Millisecondi rimanenti di cooldown 530 (0 se nessun cooldown attivo).</summary>
        public static int Cooldown530RemainingMs(SC c)
        {
            if (c == null) return 0;
            string k = UserKey(c);
            lock (_last530Lock)
            {
                DateTime until;
                // Expired deadlines are not removed here. Once the deadline passes, the entry
                // simply yields 0 until NotifyAuthSuccess clears it.
                if (!_cooldown530Until.TryGetValue(k, out until)) return 0;
                double ms = (until - DateTime.UtcNow).TotalMilliseconds;
                // The cast truncates, so 1500.7 ms left reports 1500. A deadline that is already
                // reached or past reports 0.
                return ms > 0 ? (int)ms : 0;
            }
        }

        /// <summary>
        /// Returns true when the FTP profile requires explicit TLS (FTPS) — i.e. the
        /// encryption mode UI label is anything other than "Nessuna criptazione".
        /// Legacy labels ("Nessuna") are still accepted so older configs still load.
        /// </summary>
        internal static bool _EncryptionRequiresSsl(string en)
        {
            if (string.IsNullOrEmpty(en)) return false;
            string e = en.Trim();
            if (string.Equals(e, "Nessuna criptazione", StringComparison.OrdinalIgnoreCase)) return false;
            if (string.Equals(e, "Nessuna", StringComparison.OrdinalIgnoreCase)) return false;
            if (string.Equals(e, "None", StringComparison.OrdinalIgnoreCase)) return false;
            if (string.Equals(e, "No", StringComparison.OrdinalIgnoreCase)) return false;
            // Any other non-empty label, including one not listed above such as 'Explicit', turns
            // TLS on. Null or empty labels do not.
            return true;
        }

        /// <summary>
        /// Creates one request per FTP command. Callers choose the method string and may change the
        /// timeouts afterwards, as DL and TLSD do.
        /// </summary>
        private static FtpWebRequest MR(string u, string m, SC c)
        {
            var r = (FtpWebRequest)WebRequest.Create(u);
            r.Method = m;
            // The password comes from SecretStore.GetPassword on every request; only the username
            // is read from c.
            r.Credentials = new NetworkCredential(c.Us, SecretStore.GetPassword(c));
            // This 15-second limit covers connecting and getting a response. It is separate from
            // the 20-second limit on each stream read or write set below.
            r.Timeout = 15000;
            // Without ReadWriteTimeout the passive data socket blocks for 100s — the main cause
            // of outer watchdog-synthesised "452 Timeout (100000 ms)!" responses.
            r.ReadWriteTimeout = 20000;
            r.UsePassive = true;
            r.UseBinary = true;
            // KeepAlive false closes the control connection after each request, so no connection
            // is shared between calls or threads.
            r.KeepAlive = false;
            // Explicit TLS: must opt in per-request. Without this the server
            // either rejects the login (USER requires TLS) or silently downgrades.
            if (_EncryptionRequiresSsl(c.En)) r.EnableSsl = true;
            return r;
        }

        /// <summary>Public path-aware factory. Refuses .sync/ under legacy v1 profiles.</summary>
        public static FtpWebRequest MRP(string m, SC c, string p)
        {
            // Checked before the URL is built, so a refused path never reaches the network. The
            // listing and probe methods catch the thrown exception and report it as a failure,
            // like any FTP error.
            if (LegacyRetired.IsRemoteSyncPath(p))
                throw RefuseRemoteSync(m, p);
            return MR(FU(c, p), m, c);
        }

        // FTP write verbs must fail closed. NLST/LIST file reads may still need
        // this guard so an old listing/download cannot resume .sync/ noise.
        internal static bool IsFtpWriteMethod(string m)
        {
            // Exact, case-sensitive comparison: a lowercase 'stor' would be counted as a read.
            return m == "STOR" || m == "APPE" || m == "STOU" || m == "MKD" || m == "RMD" || m == "DELE" || m == "RENAME";
        }
        internal static InvalidOperationException RefuseRemoteSync(string m, string p)
        {
            // Only the counter differs by verb; the exception is the same for reads and writes.
            if (IsFtpWriteMethod(m))
                LegacyRetired.CountRemoteSyncWrite("FO " + m + " " + NP(p));
            else
                LegacyRetired.CountLegacyJournalRead("FO " + m + " " + NP(p));
            // Returned, not thrown, so the throw happens in the caller. The message carries the
            // verb and the normalised path.
            return new InvalidOperationException("LEGACY_SYNC_RETIRED: GalsaTra no longer reads or writes .sync/ on the customer hosting (" + m + " " + NP(p) + ")");
        }

        /// <summary>
        /// Returns a two-part string: 'OK|' or 'ERR|' followed by a message for the user. It never
        /// throws: anything unexpected is caught at the end and returned as 'ERR|' plus the
        /// exception message.
        /// </summary>
        public static string Test(SC c)
        {
            try
            {
                string cr = RR(c); AppLog.FTP("TEST host=" + c.Ho + " port=" + c.Po + " user=" + c.Us + " root=" + cr + " enc=" + c.En);

                List<string> t;
                // On success, the message reports how many names NLST returned in that folder.
                bool ok = TLS(c, cr, out t);
                if (ok)
                {
                    AppLog.FTP("TEST OK: " + t.Count + " items in " + cr);
                    return "OK|Connected - " + t.Count + " items in " + cr;
                }

                // Decide se distinguere:
                //   (A) auth OK ma cr non esiste / non navigabile  -> credenziali buone, percorso sbagliato
                //   (B) auth fallita / dns / timeout                -> credenziali o rete sbagliate
                // Leggiamo l'eccezione dell'ultima LS per dargli un nome chiaro,
                // e chiamiamo LS sulla root '/' come sanity probe.
                List<string> rootList = new List<string>();
                string rootErr = "";
                // Must be read before the probe listing below, because that TLS call overwrites
                // the shared last-error value if it also fails.
                try { rootErr = GetLastTLSException(); } catch {}
                bool rootOk = false;
                // Listing '/' separates a bad path from bad credentials or network trouble: if '/'
                // works, login and connection are fine.
                try { rootOk = TLS(c, "/", out rootList); } catch {}

                if (rootOk && !ok)
                {
                    AppLog.FTP("TEST: auth OK but cannot enter '" + cr + "' — likely wrong remote folder path. server-root listable count=" + (rootList != null ? rootList.Count : 0));
                    string hint = "Credentials are valid, but the remote folder '" + cr + "' does not exist or is not accessible for this user. Try using a different remote folder, or '/' if your FTP user is already scoped to this site.";
                    return "ERR|" + hint;
                }

                ConnectionPhase phase = ConnectionPhase.Unknown;
                // Classification and labelling are wrapped, so a failure there only leaves the
                // phase Unknown and the label empty, which falls to the default branch.
                try { phase = ConnectionStateStore.ClassifyError(rootErr); } catch {}
                string phaseLabel = ""; try { phaseLabel = ConnectionStateStore.PhaseLabel(phase); } catch {}
                string detail;
                switch (phase)
                {
                    case ConnectionPhase.AuthFailure:
                        detail = "Invalid username or password for " + c.Ho + ". Verify your FTP credentials.";
                        break;
                    case ConnectionPhase.DnsFailure:
                        detail = "Cannot reach " + c.Ho + ". Verify the host name and your internet connection.";
                        break;
                    case ConnectionPhase.ServerTimeout:
                        detail = "Connection to " + c.Ho + " timed out. The server may be busy or behind a firewall.";
                        break;
                    case ConnectionPhase.RemotePathFailure:
                        detail = "The remote folder '" + cr + "' is not accessible. Check the FTP path.";
                        break;
                    default:
                        // Unclassified errors show the server's own message when one was captured,
                        // and a generic checklist otherwise.
                        detail = "Cannot read remote folder " + cr + ". " + (string.IsNullOrEmpty(rootErr) ? "Check host, port, encryption, credentials, and remote folder." : "Server reported: " + rootErr);
                        break;
                }
                AppLog.FTP("TEST FAIL: " + phaseLabel + " — " + detail);
                return "ERR|" + detail;
            }
            catch (Exception ex) { AppLog.Error("TEST EXCEPTION: " + ex.Message); return "ERR|" + ex.Message; }
        }

        // Last list exception, captured by TLS so Test() can show the user
        // a precise reason ("host unreachable" vs "auth failed" vs "wrong path").
        private static string _lastTLSException = "";
        /// <summary>
        /// Guards _lastTLSException, which every connection and thread shares. Only TLS failures
        /// set it, so it holds the newest failure message from any caller.
        /// </summary>
        private static readonly object _lastTLSExceptionLock = new object();
        private static void SetLastTLSException(string m) { lock (_lastTLSExceptionLock) { _lastTLSException = m ?? ""; } }
        private static string GetLastTLSException() { lock (_lastTLSExceptionLock) { return _lastTLSException ?? ""; } }

        /// <summary>
        /// Lists the names in a folder with NLST. The out list is never null, and on failure it may
        /// hold names read before the error. A failure returns false after the message is logged
        /// and stored for Test.
        /// </summary>
        public static bool TLS(SC c, string p, out List<string> l)
        {
            l = new List<string>();
            string rp = NP(p);
            try
            {
                // Prefer NLST: returns NAMES ONLY, no `ls -l` expansion.
                var r = MRP("NLST", c, rp);
                using (var rs = (FtpWebResponse)r.GetResponse())
                using (var sr = new StreamReader(rs.GetResponseStream()))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        line = line.TrimEnd();
                        if (line == "") continue;
                        // Defensive: some servers return names with trailing slash for directories.
                        line = line.TrimEnd('/', '\\');
                        if (line == "") continue;
                        // Keeps only the last path segment, because some servers answer NLST with
                        // full paths: 'public_html/index.php' becomes 'index.php', and 'cgi-bin/'
                        // has already become 'cgi-bin' above.
                        int s = line.LastIndexOfAny(new[] { '/', '\\' });
                        string n = s >= 0 ? line.Substring(s + 1) : line;
                        // '.' and '..' are dropped so callers never recurse into the folder itself
                        // or its parent.
                        if (n == "" || n == "." || n == "..") continue;
                        l.Add(n);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Log("LS err " + rp + ": " + ex.Message);
                try { SetLastTLSException(ex.Message ?? ""); } catch {}
                return false;
            }
        }
        /// <summary>
        /// Returns the list whatever happened, so an empty result cannot distinguish an empty
        /// folder from a failed listing. Use TLS when that difference matters.
        /// </summary>
        public static List<string> LS(SC c, string p) { List<string> l; TLS(c, p, out l); return l; }

        // MDTM: cheap existence + date check on the control connection only,
        // without opening a data connection.
        public static bool TGD(SC c, string p, out DateTime dt)
        {
            // Uses MDTM, which needs only the control connection. Any error, not just a 550,
            // returns false with dt set to DateTime.MinValue.
            string rp = NP(p);
            try
            {
                var r = MRP("MDTM", c, rp);
                using (var rs = (FtpWebResponse)r.GetResponse())
                {
                    // LastModified is converted to UTC so it compares directly with the UTC dates
                    // used elsewhere in the walk.
                    dt = rs.LastModified.ToUniversalTime();
                    return true;
                }
            }
            catch (Exception ex) { Log("GD miss " + rp + ": " + ex.Message); dt = DateTime.MinValue; return false; }
        }
        /// <summary>
        /// DateTime.MinValue stands for both an unknown and a missing file.
        /// </summary>
        public static DateTime GD(SC c, string p) { DateTime dt; return TGD(c, p, out dt) ? dt : DateTime.MinValue; }
        /// <summary>
        /// True only when MDTM succeeds.
        /// </summary>
        public static bool FE(SC c, string p) { DateTime dt; return TGD(c, p, out dt); }

        /// <summary>
        /// Tri-state existence probe. Unlike FE/GD, this
        /// distinguishes "server confirms missing" (550) from "server
        /// did not confirm" so callers can avoid irreversible decisions
        /// on probe failures.
        /// </summary>
        public enum RemoteExistenceState
        {
            Exists,
            Missing,
            /// <summary>
            /// Timeouts, login failures, other status codes and refused paths all end up here.
            /// </summary>
            Unknown,
        }
        /// <summary>
        /// Counts one call with SyncMetrics.FtpCall, then sends MDTM. Only a 550 reply
        /// (ActionNotTakenFileUnavailable) counts as missing.
        /// </summary>
        public static RemoteExistenceState ProbeExistsStrict(SC c, string p)
        {
            SyncMetrics.FtpCall();
            string rp = NP(p);
            try
            {
                var r = MRP("MDTM", c, rp);
                using (var resp = (FtpWebResponse)r.GetResponse())
                {
                    Log("PROBE exists " + rp);
                    return RemoteExistenceState.Exists;
                }
            }
            catch (WebException wex)
            {
                var fr = wex.Response as FtpWebResponse;
                // wex.Response is null when no FTP reply arrived, for example when the connection
                // fails, so those cases fall through to Unknown.
                if (fr != null && fr.StatusCode == FtpStatusCode.ActionNotTakenFileUnavailable)
                {
                    Log("PROBE missing " + rp + " (550)");
                    return RemoteExistenceState.Missing;
                }
                Log("PROBE unknown " + rp + ": " + wex.Message + (fr != null ? " status=" + fr.StatusCode : ""));
                return RemoteExistenceState.Unknown;
            }
            catch (Exception ex)
            {
                // Non-web exceptions also land here, including the InvalidOperationException that
                // MRP throws for a refused path.
                Log("PROBE unknown " + rp + ": " + ex.GetType().Name + ": " + ex.Message);
                return RemoteExistenceState.Unknown;
            }
        }

        // Verifica che un percorso remoto sia dentro la root configurata (RO).
        // Se la root non e' definita (= "/"), passa tutto. Altrimenti richiede che
        // remotePath == root oppure inizi con root + "/".
        private static bool InPerimeter(SC c, string remotePath)
        {
            // Uses the raw configured root, not the folder RR detects, so with a '/' setting every
            // path passes.
            string root = NR(c.Ro);
            if (root == "/") return true;
            string rb = root.TrimEnd('/');
            string rp = NP(remotePath);
            // The slash boundary matters: with root '/site', both '/site' and '/site/a' pass, but
            // '/sitex/a' does not. The comparison ignores case.
            return rp == rb || rp.StartsWith(rb + "/", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Downloads one remote file to a local path, creating the local folder first. FTP and file
        /// errors never surface as exceptions; the outcome shows only in the log, the recent-miss
        /// cache and the metrics record.
        /// </summary>
        public static void DL(SC c, string rp, string lp)
        {
            // Blocked and skipped downloads return before the try, so no metrics entry is recorded
            // for them.
            if (!InPerimeter(c, rp)) { Log("DL BLOCKED perimetro: " + rp + " fuori da " + NR(c.Ro)); AppLog.Error("DL-PERIMETER-BLOCK path=" + rp + " root=" + NR(c.Ro)); return; }
            // Skip the FTP round-trip if we just learned the path does not exist.
            if (IsRecentMiss(rp)) { Log("DL skip (recent-miss) " + NP(rp)); return; }
            // Start time for the metrics record. The body fills in bytes, ok and err, and the
            // finally block reads them.
            long __t0 = Environment.TickCount;
            long __bytes = 0;
            bool __ok = false;
            string __err = null;
            string __tmp = null;
            try
            {
                string dd = Path.GetDirectoryName(lp);
                // Creates the whole chain of missing folders for the target file.
                if (!Directory.Exists(dd)) Directory.CreateDirectory(dd);
                // Use explicit RETR timeouts: a stalled data channel must NOT be allowed
                // to consume the outer 100s watchdog and surface as "452 Timeout" to the UI.
                var r = MRP("RETR", c, rp);
                // Raises MR's defaults of 15 and 20 seconds to 20 and 30 seconds for file
                // transfers.
                r.Timeout = 20000;
                r.ReadWriteTimeout = 30000;
                r.KeepAlive = false;
                // FileMode.Create truncates any leftover partial file before the first byte is
                // written; lp itself is replaced only once the whole body has arrived.
                __tmp = lp + ".part";
                using (var rs = r.GetResponse().GetResponseStream())
                using (var fs = new FileStream(__tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    // Stream the FTP response into the local file in 8KB chunks,
                    // so even multi-GB files use only ~8KB of RAM at a time.
                    var buf = new byte[8192];
                    int rd;
                    while ((rd = rs.Read(buf, 0, buf.Length)) > 0)
                    {
                        fs.Write(buf, 0, rd);
                        __bytes += rd;
                    }
                }
                if (File.Exists(lp)) File.Replace(__tmp, lp, null); else File.Move(__tmp, lp);
                // Successful RETR: clear any stale recent-miss entry for this path.
                ClearRecentMiss(rp);
                __ok = true;
            }
            catch (Exception ex)
            {
                try { if (__tmp != null && File.Exists(__tmp)) File.Delete(__tmp); } catch {}
                // Record the 550 so that a follow-up download of the same path
                // can short-circuit instead of re-issuing another RETR.
                string m = ex.Message ?? "";
                // Detects a 550 from the message text, matching '(550)' as FtpWebRequest errors
                // show it, or ' 550 ' between spaces.
                if (m.Contains("(550)") || m.Contains(" 550 "))
                {
                    RecordRecentMiss(rp);
                    Log("DL miss " + NP(rp));
                    __err = "550_missing";
                }
                else
                {
                    // Other failures keep a short code taken from the message for metrics, such as
                    // '530' or 'timeout'.
                    __err = ExtractFtpErrorCode(m);
                    Log("DL err " + NP(rp) + ": " + m);
                }
                // This return still runs the finally block, so failed downloads are recorded with
                // ok false and their error code.
                return;
            }
            finally
            {
                try
                {
                    // Metrics errors are swallowed, so recording can never turn a finished
                    // download into a failure.
                    HostingMetricsCollector.Record("ftp_download", Environment.TickCount - __t0, __bytes, __ok, __err);
                }
                catch {}
            }
        }

        /// <summary>
        /// Finds the first three-digit FTP status in a message, then falls back to keyword labels.
        /// </summary>
        private static string ExtractFtpErrorCode(string msg)
        {
            if (string.IsNullOrEmpty(msg)) return "unknown";
            for (int i = 0; i + 3 <= msg.Length; i++)
            {
                if (char.IsDigit(msg[i]) && char.IsDigit(msg[i + 1]) && char.IsDigit(msg[i + 2]))
                {
                    char prev = (i > 0) ? msg[i - 1] : ' ';
                    char nxt = (i + 3 < msg.Length) ? msg[i + 3] : ' ';
                    // The digits must stand alone. '(530) Not logged in' and a line starting
                    // '451-' both yield their code, while '1234' yields nothing: the run is not
                    // closed after three digits, and the later positions are preceded by a digit.
                    if ((prev == '(' || prev == ' ') && (nxt == ')' || nxt == ' ' || nxt == '-'))
                        return msg.Substring(i, 3);
                }
            }
            // 'timeout' is tested before 'connect', so 'connection timeout' is classed as timeout.
            if (msg.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0) return "timeout";
            if (msg.IndexOf("connect", StringComparison.OrdinalIgnoreCase) >= 0) return "connect_fail";
            return "other";
        }

        /// <summary>
        /// Date is UTC, or DateTime.MinValue when the listing line could not be parsed.
        /// </summary>
        private struct FI { public string Name; public bool IsDir; public DateTime Date; }

        /// <summary>
        /// Lists a folder with LIST and parses each line, UNIX or Windows style, into name, folder
        /// flag and date. It makes at most two attempts and never throws; after a second failure it
        /// logs and returns, so callers see an unreadable folder as one with no entries.
        /// </summary>
        private static List<FI> TLSD(SC c, string dir)
        {
            // Counts one call per folder, not one per attempt.
            SyncMetrics.FtpCall();
            var items = new List<FI>();
            string rp = NP(dir);
            // Up to 2 attempts — some FTP servers return 5xx transiently
            // on the very next request. A short retry recovers without falsely pruning
            // remote items (and without re-uploading local files as "new").
            for (int attempt = 1; attempt <= 2; attempt++)
            {
                try
                {
                    var r = MRP("LIST", c, rp);
                    // Sets 10 and 15 seconds, shorter than MR's 15 and 20, so a slow folder fails
                    // sooner within the two attempts.
                    r.Timeout = 10000;
                    r.ReadWriteTimeout = 15000;
                    r.KeepAlive = false;
                    using (var rs = (FtpWebResponse)r.GetResponse())
                    using (var sr = new StreamReader(rs.GetResponseStream()))
                    {
                        string ln;
                        while ((ln = sr.ReadLine()) != null)
                    {
                        ln = ln.TrimEnd();
                        // Lines under ten characters cannot hold a full entry and are skipped
                        // silently.
                        if (ln.Length < 10) continue;
                        // ── Formato UNIX (drwxr-xr-x ...) ────────────────────────────────
                        if (ln[0] == 'd' || ln[0] == '-' || ln[0] == 'l')
                        {
                            bool isDir = ln[0] == 'd';
                            string[] p = ln.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            // Fewer than nine tokens means there is no name field, so the line is
                            // dropped without logging.
                            if (p.Length >= 9)
                            {
                                // Il nome può contenere spazi: prendi tutto dopo l'ottava colonna
                                // Standard: permissions links owner group size month day time name...
                                int nameStart = 0;
                                int colCount = 0;
                                // Counts space-to-text transitions to find where the ninth field
                                // starts in the raw line, so names keep their inner spaces. In
                                // 'drwxr-xr-x 2 u g 4096 Jan 5 12:30 my folder', the eighth
                                // transition lands on 'my', giving the name 'my folder'.
                                for (int col = 0; col < ln.Length; col++)
                                {
                                    if (col > 0 && ln[col] != ' ' && ln[col - 1] == ' ') colCount++;
                                    if (colCount == 8) { nameStart = col; break; }
                                }
                                string nm = ln.Substring(nameStart).Trim();
                                if (nm == "" || nm == "." || nm == "..") continue;
                                // Per i symlink ("nome -> target") prendi solo il nome
                                if (ln[0] == 'l') { int arrow = nm.IndexOf(" -> "); if (arrow > 0) nm = nm.Substring(0, arrow); isDir = true; }
                                // Data
                                DateTime dt = DateTime.MinValue;
                                try
                                {
                                    // Tokens 5 to 7 are the month, the day, and either a time or a
                                    // year. A time means a recent entry listed without its year.
                                    string month = p[5], day = p[6], yearOrTime = p[7];
                                    if (yearOrTime.Contains(":"))
                                    {
                                        // The current local year is assumed. A result more than an
                                        // hour ahead of now belongs to the year before, as when a
                                        // late-December entry is read in early January.
                                        dt = DateTime.ParseExact(month + " " + day + " " + DateTime.Now.Year + " " + yearOrTime, "MMM d yyyy HH:mm", CultureInfo.InvariantCulture);
                                        // Senza anno: una data nel futuro appartiene all'anno scorso
                                        if (dt > DateTime.Now.AddHours(1)) dt = dt.AddYears(-1);
                                    }
                                    else
                                        dt = DateTime.ParseExact(month + " " + day + " " + yearOrTime, "MMM d yyyy", CultureInfo.InvariantCulture);
                                    // The parsed value has no kind, so ToUniversalTime treats the
                                    // listing time as this machine's local time.
                                    dt = dt.ToUniversalTime();
                                }
                                catch
                                {
                                    // Fallback: prova parsing generico
                                    if (p.Length >= 8 && DateTime.TryParse(p[5] + " " + p[6] + " " + p[7], CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed))
                                        dt = parsed.ToUniversalTime();
                                    else
                                        Log("TLSD: data non parsata in: " + ln);
                                }
                                items.Add(new FI { Name = nm, IsDir = isDir, Date = dt });
                            }
                        }
                        // ── Formato Windows (MM-dd-yy  HH:mm  <DIR>  nome) ──────────────
                        else if (char.IsDigit(ln[0]))
                        {
                            // Windows lines start with a digit, and '<DIR>' anywhere in the line
                            // marks a folder.
                            bool isDir = ln.IndexOf("<DIR>", StringComparison.OrdinalIgnoreCase) >= 0;
                            string[] p = ln.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            // Il nome è tutto ciò che segue tipo (e dimensione se file)
                            if (p.Length >= 4)
                            {
                                // The name is everything from the fourth token on, keeping inner spaces.
                                int nameStart = 0, colCount = 0;
                                for (int col = 1; col < ln.Length; col++)
                                {
                                    if (ln[col] != ' ' && ln[col - 1] == ' ') colCount++;
                                    if (colCount == 3) { nameStart = col; break; }
                                }
                                string nm = ln.Substring(nameStart).Trim();
                                if (nm == "" || nm == "." || nm == "..") continue;
                                DateTime dt = DateTime.MinValue;
                                // This parse uses the invariant culture, like the UNIX branch,
                                // so the month is read first.
                                try { dt = DateTime.Parse(p[0] + " " + p[1], CultureInfo.InvariantCulture).ToUniversalTime(); }
                                catch { Log("TLSD: data Windows non parsata in: " + ln); }
                                items.Add(new FI { Name = nm, IsDir = isDir, Date = dt });
                            }
                        }
                        else
                        {
                            // Unrecognised lines are logged and skipped, not treated as errors.
                            Log("TLSD: riga non riconosciuta in " + rp + ": " + ln);
                        }
                    }
                    }
                    return items;
                }
                catch (Exception ex)
                {
                    // On the first failure: log, pause 300 ms and try once more.
                    if (attempt < 2)
                    {
                        Log("TLSD retry " + attempt + "/2 " + rp + ": " + ex.Message);
                        // Quick backoff: 300ms before the second attempt.
                        System.Threading.Thread.Sleep(300);
                        continue;
                    }
                    Log("TLSD err " + rp + " (dopo 2 tentativi): " + ex.Message);
                }
            }
            return items;
        }

        /// <summary>
        /// Walks one remote folder and recurses into its subfolders. Each file goes into rs under
        /// its path relative to root, with its UTC date, and each folder's relative path optionally
        /// goes into remoteDirs. The walk stops outside the root, beyond depth 64, or at a folder
        /// already in vis.
        /// </summary>
        private static void CR(SC c, string root, string dir, Dictionary<string, DateTime> rs, HashSet<string> vis, int depth, List<string> remoteDirs = null, Action<string> onDir = null)
        {
            root = NR(root);
            dir = NP(dir);
            // Hard boundary: non scansionare mai dir fuori dalla root configurata.
            string rb = root.TrimEnd('/');
            // The same slash-boundary rule as InPerimeter, applied here to the root passed in.
            if (root != "/" && !(dir == rb || dir.StartsWith(rb + "/", StringComparison.OrdinalIgnoreCase)))
            {
                Log("CR: BLOCKED perimetro — " + dir + " fuori da root " + root);
                AppLog.Error("PERIMETER-BLOCK dir=" + dir + " root=" + root);
                return;
            }
            if (depth > 64) { Log("CR: profondita' >64, stop su " + dir); return; }
            // vis ignores case, so '/Site/A' and '/site/a' count as one folder. Together with the
            // depth limit, this ends loops through symlinked folders, which TLSD marks as folders.
            if (vis.Contains(dir)) { Log("CR: gia' visitata " + dir); return; }
            vis.Add(dir);

            // Notify the caller that this remote directory has been discovered —
            // used by the providers to create the local directory per-dir as each becomes
            // known. Fire the callback BEFORE listing so the local directory is
            // available as a parent for the children discovered below, and is
            // reported even when the listing fails.
            if ((object)onDir != null)
            {
                // Callback exceptions are swallowed, so one failing callback does not stop the
                // walk.
                try { onDir(dir); } catch { }
            }

            // Listing errors are already handled inside TLSD, so a failed folder contributes
            // nothing but does not abort its siblings.
            List<FI> items = TLSD(c, dir);
            // Per-folder logging is limited to the top two levels so deep walks do not flood the
            // 1000-line ring buffer.
            if (depth < 2)
                Log("CR: " + dir + " -> " + items.Count + " elementi");
            foreach (var it in items)
            {
                // Skip the backup folder and the sync state dirs
                if (it.Name == "backup" || it.Name == ".sync" || it.Name == ".galsatra") continue;

                // Builds the full remote path; at '/' this avoids a double slash.
                string localFull = (dir == "/") ? "/" + it.Name : dir.TrimEnd('/') + "/" + it.Name;

                // The key is the path relative to root. With root '/site', the file
                // '/site/css/a.css' gets the key 'css/a.css'; with root '/', only the leading
                // slash is removed.
                string key = localFull.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? localFull.Substring(root.Length).TrimStart('/') : localFull.TrimStart('/');

                if (it.IsDir)
                {
                    if (depth < 2) Log("  Dir:  " + key);
                    if (remoteDirs != null) remoteDirs.Add(key);
                    // The recursion passes the same rs, vis and callback, so every level fills one
                    // map.
                    CR(c, root, localFull, rs, vis, depth + 1, remoteDirs, onDir);
                }
                else
                {
                    // MDTM is sent only for files whose LIST date was missing, at the cost of one
                    // extra request each.
                    DateTime md = it.Date;
                    // Only fetch MDTM if LIST didn't return a date
                    if (md == DateTime.MinValue && TGD(c, localFull, out DateTime mdt))
                        md = mdt;
                    // Never store MinValue as the remote date: fall back to the current time.
                    if (md == DateTime.MinValue) md = DateTime.UtcNow;
                    // Keys are compared ignoring case, so two files that differ only in case keep
                    // whichever date is written last.
                    rs[key] = md;
                }
            }
        }

        /// <summary>
        /// Walks without collecting folders and without a callback.
        /// </summary>
        public static Dictionary<string, DateTime> RFL(SC c, string root)
        {
            return RFL(c, root, null, null);
        }

        /// <summary>
        /// Also collects relative folder paths into remoteDirs, in the order they are found.
        /// </summary>
        public static Dictionary<string, DateTime> RFL(SC c, string root, List<string> remoteDirs)
        {
            return RFL(c, root, remoteDirs, null);
        }

        /// <summary>
        /// RFL with an optional per-directory callback. The callback fires for every
        /// directory the walker visits, including child dirs of an
        /// already-discovered parent. Callers use it to
        /// create the local directory entry the moment a remote dir is known to exist,
        /// instead of emitting everything in one bulk pass after RFL completes, so a
        /// partial walk still leaves the local tree intact.
        /// </summary>
        public static Dictionary<string, DateTime> RFL(SC c, string root, List<string> remoteDirs, Action<string> onDir)
        {
            // The root is normalised before the walk so that keys and perimeter checks use the
            // same form.
            root = NR(root); Log("RFL: inizio scan su " + c.Ho + " root=" + root);
            var rs = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            // The walk starts at depth 0 with the root as its own first folder. Any exception that
            // still escapes is logged with its stack trace and rethrown.
            try { CR(c, root, root, rs, new HashSet<string>(StringComparer.OrdinalIgnoreCase), 0, remoteDirs, onDir); }
            catch (Exception ex) { Log("RFL ERRORE: " + ex.ToString()); throw; }
            Log("RFL: trovati " + rs.Count + " file sotto " + root);
            return rs;
        }

        /// <summary>
        /// Returns the SHA-256 of the file's contents as 64 lowercase hex characters. It returns
        /// the empty string when the file is missing or cannot be read, so the empty string means
        /// no hash.
        /// </summary>
        public static string HashFile(string path)
        {
            if (!File.Exists(path)) return "";
            try
            {
                using (var sha = SHA256.Create())
                using (var fs = File.OpenRead(path))
                {
                    byte[] b = sha.ComputeHash(fs);
                    var sb = new StringBuilder();
                    // 'x2' writes each byte as two lowercase hex digits, keeping leading zeros.
                    for (int i = 0; i < b.Length; i++) sb.Append(b[i].ToString("x2"));
                    return sb.ToString();
                }
            }
            catch { return ""; }
        }
    }
}
