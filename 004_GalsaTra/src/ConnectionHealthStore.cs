/*
 * Keeps, for each normalised project key, a map from slots ("ftp" or "mysql:<connection>") to the
 * last known connection problem. It also keeps the time each project's FTP and MySQL outcomes were
 * last observed. ObserveCall takes finished server calls: it picks the route, reads project_id and
 * op from the request body and ok or code from the response. It then calls ReportFtp/ClearFtp,
 * ReportDb/ClearDb, or ApplyConnectionsProbe for a CONNECTIONS result. Each report or clear stamps
 * the observation time, then goes through Set, which changes the map under the shared lock and
 * raises Changed outside it only when a record visibly changed. Empty project maps are always
 * removed, so a present key means at least one problem.
 */
using System;
using System.Collections.Generic;

namespace GalsaTra
{
    /// <summary>
    /// Connection-health store — the engine's memory of what has gone wrong
    /// on which connection, and when.
    ///
    /// The store holds PROBLEMS only (a credential that was rejected, a host
    /// that could not be reached); it never infers health. "Unknown" is simply
    /// the absence of a record for that connection. A problem clears itself
    /// when a call to the same connection succeeds (ObserveCall below is the
    /// FTP+MySQL hook). The FTP connection has one slot per project; MySQL
    /// connections have one slot per configured connection id.
    ///
    /// Every access takes the store's own lock, so it may be reached from
    /// several threads concurrently.
    /// </summary>
    internal static class ConnectionHealthStore
    {
        /// <summary>
        /// The store never changes a stored record in place; a new report replaces it in its slot.
        /// </summary>
        internal sealed class Problem
        {
            public string Site = "";        // normalised project key (SiteKey)
            public string Kind = "";        // "ftp" | "mysql"
            public string Connection = "";  // "" for the project's one FTP connection
            public string Code = "";        // code the problem arose from
            public string Message = "";     // one-line description
            /// <summary>
            /// Taken from Now() on every report, so it holds the latest report time even when the
            /// code and message did not change.
            /// </summary>
            public DateTime Utc;
        }

        /// <summary>
        /// One lock guards _p, _lastFtp and _lastDb. Changed handlers are never invoked while it is
        /// held.
        /// </summary>
        private static readonly object _l = new object();
        /// <summary>
        /// Maps project key to slot to problem. Slots are "ftp" or "mysql:" plus a connection id.
        /// An inner map is removed once it is empty, which HasProblem relies on.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, Problem>> _p =
            new Dictionary<string, Dictionary<string, Problem>>(StringComparer.Ordinal);
        /// <summary>
        /// Time of the latest FTP report or clear for each project key, stamped whether the outcome
        /// was good or bad.
        /// </summary>
        private static readonly Dictionary<string, DateTime> _lastFtp =
            new Dictionary<string, DateTime>(StringComparer.Ordinal);
        private static readonly Dictionary<string, DateTime> _lastDb =
            new Dictionary<string, DateTime>(StringComparer.Ordinal);

        // Codes that say "this connection's credential / target is wrong" —
        // recorded as an FTP or database problem. Any other failure code is
        // never recorded here.
        internal static readonly string[] FtpCodes = {
            "ERR_FTP_CREDENTIAL", "ERR_FTP_CREDENTIAL_OR_FILTER", "ERR_FTP_LOGIN",
            "ERR_FTP_CONNECT", "ERR_NO_EXECUTION_CREDENTIAL", "ERR_CREDENTIAL_NOT_FOUND",
            "ERR_CREDENTIAL_REVOKED", "ERR_TARGET_MISMATCH", "ERR_VAULT_DECRYPT" };
        /// <summary>
        /// ERR_VAULT_DECRYPT is in both lists, so it is recorded against whichever route, FTP or
        /// database, returned it.
        /// </summary>
        internal static readonly string[] DbCodes = {
            "ERR_DB_CREDENTIAL", "ERR_DB_UNREACHABLE", "ERR_DB_CREDENTIAL_REVOKED",
            "ERR_VAULT_DECRYPT" };

        /// <summary>
        /// Raised only when a record appeared, disappeared or changed code or message. Fire
        /// swallows any exception a handler throws.
        /// </summary>
        internal static event Action Changed;
        internal static Func<DateTime> NowForTest;   // tests only: deterministic timestamps
        internal static Func<string, string> SiteForRef; // tests: fold to the advert key

        /// <summary>
        /// When NowForTest is set, it replaces the clock for both problem timestamps and
        /// observation stamps.
        /// </summary>
        private static DateTime Now()
        {
            var f = NowForTest;
            return f != null ? f() : DateTime.UtcNow;
        }

        /// <summary>Normalised project key: trimmed, optionally folded through
        /// SiteForRef, and lower-cased.</summary>
        internal static string SiteKey(string projectRef)
        {
            // Example: "  MySite " trims to "MySite". If SiteForRef maps it to a non-empty string,
            // that string is used instead, and the result is lower-cased, here to "mysite". A null
            // or blank reference gives "", which every writer treats as nothing to record.
            string key = (projectRef ?? "").Trim();
            if (key.Length == 0) return "";
            try
            {
                var fold = SiteForRef;
                // An empty result or an exception from the fold leaves the trimmed key unchanged.
                if (fold != null) { string s = fold(key); if (!string.IsNullOrEmpty(s)) key = s; }
            }
            catch { }
            return key.ToLowerInvariant();
        }

        internal static bool IsFtpProblemCode(string code)
        {
            // An exact, case-sensitive match against the list. Null is treated as empty and never
            // matches.
            return Array.IndexOf(FtpCodes, code ?? "") >= 0;
        }

        internal static bool IsDbProblemCode(string code)
        {
            return Array.IndexOf(DbCodes, code ?? "") >= 0;
        }

        internal static string FtpMessage(string code)
        {
            // Unknown codes still produce a message that includes the raw code.
            switch (code ?? "")
            {
                case "ERR_FTP_CREDENTIAL":
                    return "FTP sign-in rejected: the password saved in GalsaTra is wrong or has changed";
                case "ERR_FTP_CREDENTIAL_OR_FILTER":
                    return "FTP sign-in rejected: wrong password, or the host is filtering the connection";
                case "ERR_FTP_LOGIN":
                    return "FTP sign-in failed";
                case "ERR_FTP_CONNECT":
                    return "the FTP server cannot be reached";
                case "ERR_NO_EXECUTION_CREDENTIAL":
                case "ERR_CREDENTIAL_NOT_FOUND":
                    return "no FTP credential is saved in GalsaTra for this project";
                case "ERR_CREDENTIAL_REVOKED":
                    return "the FTP credential has been revoked";
                case "ERR_TARGET_MISMATCH":
                    return "the saved FTP credential points to a different server or folder than the project's hosting target";
                case "ERR_VAULT_DECRYPT":
                    return "the saved FTP credential cannot be read: save the password again";
                default:
                    return "FTP connection problem (" + code + ")";
            }
        }

        internal static string DbMessage(string code, string connection)
        {
            // An empty connection is named primary, matching the slot default used by ReportDb and
            // ClearDb.
            string who = "MySQL '" + (string.IsNullOrEmpty(connection) ? "primary" : connection) + "'";
            switch (code ?? "")
            {
                // Each case also accepts the lower-case probe status that ApplyConnectionsProbe
                // passes in as the code.
                case "ERR_DB_CREDENTIAL":
                case "credentials_rejected":
                    return who + ": user or password rejected";
                case "ERR_DB_UNREACHABLE":
                case "host_unreachable":
                    return who + ": the database server cannot be reached";
                case "not_responding":
                    return who + ": the database is not answering";
                case "ERR_DB_CREDENTIAL_REVOKED":
                case "revoked":
                    return who + ": the connection has been revoked";
                case "ERR_VAULT_DECRYPT":
                    return who + ": the saved password cannot be read: save it again";
                default:
                    return who + ": connection problem (" + code + ")";
            }
        }

        /// <summary>
        /// Null clears the slot, and any other value is stored there. An empty site key is dropped
        /// here, so callers need not check for it.
        /// </summary>
        private static void Set(string site, string slot, Problem p)
        {
            if (site.Length == 0) return;
            bool changed;
            lock (_l)
            {
                Dictionary<string, Problem> d;
                // The inner map is created even for a clear. The Count check below removes it
                // again, so no empty map survives.
                if (!_p.TryGetValue(site, out d)) { d = new Dictionary<string, Problem>(StringComparer.Ordinal); _p[site] = d; }
                Problem prev;
                bool had = d.TryGetValue(slot, out prev);
                if (p == null)
                {
                    changed = had;
                    if (had) d.Remove(slot);
                    if (d.Count == 0) _p.Remove(site);
                }
                else
                {
                    // A repeat report with the same code and message still replaces the record,
                    // updating its Utc, but does not raise Changed.
                    changed = !had || prev.Code != p.Code || prev.Message != p.Message;
                    d[slot] = p;
                }
            }
            // Handlers run outside the lock, so they can call the read methods and do not hold up
            // other threads using the store.
            if (changed) Fire();
        }

        private static void Fire()
        {
            try { var h = Changed; if (h != null) h(); } catch { }
        }

        private static void Stamp(Dictionary<string, DateTime> d, string site)
        {
            if (site.Length == 0) return;
            // Overwrites the previous stamp. The value is when an outcome was observed, not when a
            // problem began.
            lock (_l) { d[site] = Now(); }
        }

        internal static void ReportFtp(string projectRef, string code)
        {
            string site = SiteKey(projectRef);
            // The stamp is taken before Set, so LastFtpUtc moves forward on every FTP outcome,
            // even one that changes no record.
            Stamp(_lastFtp, site);
            Set(site, "ftp", new Problem { Site = site, Kind = "ftp", Code = code ?? "", Message = FtpMessage(code), Utc = Now() });
        }

        internal static void ClearFtp(string projectRef)
        {
            string site = SiteKey(projectRef);      // fresh evidence: clears any record
            Stamp(_lastFtp, site);
            Set(site, "ftp", null);
        }

        internal static void ReportDb(string projectRef, string connection, string code)
        {
            string site = SiteKey(projectRef);
            // The slot key and the record's Connection both use primary for an empty id. Reports
            // and clears for the default connection therefore meet in the one slot
            // "mysql:primary".
            string conn = string.IsNullOrEmpty(connection) ? "primary" : connection;
            Stamp(_lastDb, site);
            Set(site, "mysql:" + conn, new Problem { Site = site, Kind = "mysql", Connection = conn, Code = code ?? "", Message = DbMessage(code, conn), Utc = Now() });
        }

        internal static void ClearDb(string projectRef, string connection)
        {
            string site = SiteKey(projectRef);
            Stamp(_lastDb, site);
            Set(site, "mysql:" + (string.IsNullOrEmpty(connection) ? "primary" : connection), null);
        }

        /// <summary>Drop the database problem records of this project whose
        /// connection ids are not among the given connections (the
        /// database was removed).</summary>
        internal static void KeepOnlyDb(string projectRef, ICollection<string> connections)
        {
            string site = SiteKey(projectRef);
            if (site.Length == 0) return;
            bool changed = false;
            lock (_l)
            {
                Dictionary<string, Problem> d;
                // Returning inside the lock is harmless here: nothing has been removed, so there
                // is nothing to fire.
                if (!_p.TryGetValue(site, out d)) return;
                List<string> stale = new List<string>();
                // Only mysql: slots are considered, and the ftp slot is always kept. Substring(6)
                // strips the "mysql:" prefix to get the id that is looked up in the list.
                foreach (string slot in d.Keys)
                    if (slot.StartsWith("mysql:", StringComparison.Ordinal)
                        && !connections.Contains(slot.Substring(6))) stale.Add(slot);
                // Slots are gathered first and removed afterwards, because a dictionary cannot be
                // modified while its Keys are being enumerated.
                foreach (string s in stale) { d.Remove(s); changed = true; }
                if (d.Count == 0) _p.Remove(site);
            }
            if (changed) Fire();
        }

        internal static void ResetForTest()
        {
            lock (_l)
            {
                _p.Clear(); _lastFtp.Clear(); _lastDb.Clear();
            }
            Changed = null; NowForTest = null; SiteForRef = null;
        }

        internal static List<Problem> Problems(string site)
        {
            List<Problem> r = new List<Problem>();
            string key = SiteKey(site);
            lock (_l)
            {
                Dictionary<string, Problem> d;
                if (_p.TryGetValue(key, out d)) r.AddRange(d.Values);
            }
            // Sorted ordinally by Kind followed by Connection, so "ftp" precedes every MySQL entry
            // and MySQL entries follow connection id order.
            r.Sort(delegate(Problem a, Problem b) { return string.CompareOrdinal(a.Kind + a.Connection, b.Kind + b.Connection); });
            return r;
        }

        internal static bool HasProblem(string site)
        {
            string key = SiteKey(site);
            // True exactly when the project has at least one record, because empty inner maps are
            // always removed.
            lock (_l) { return _p.ContainsKey(key); }
        }

        internal static List<Problem> AllProblems()
        {
            List<Problem> r = new List<Problem>();
            // Copies under the lock and sorts afterwards, so the returned list is not affected by
            // later changes to the map.
            lock (_l) { foreach (Dictionary<string, Problem> d in _p.Values) r.AddRange(d.Values); }
            r.Sort(delegate(Problem a, Problem b)
            {
                int c = string.CompareOrdinal(a.Site, b.Site);
                // Sorted by site first, then in the same Kind-plus-Connection order as Problems.
                return c != 0 ? c : string.CompareOrdinal(a.Kind + a.Connection, b.Kind + b.Connection);
            });
            return r;
        }

        internal static DateTime LastFtpUtc(string site)
        {
            string key = SiteKey(site);
            // MinValue means no FTP outcome has been seen for this project since start or the last
            // reset.
            lock (_l) { DateTime d; return _lastFtp.TryGetValue(key, out d) ? d : DateTime.MinValue; }
        }

        internal static DateTime LastDbUtc(string site)
        {
            string key = SiteKey(site);
            lock (_l) { DateTime d; return _lastDb.TryGetValue(key, out d) ? d : DateTime.MinValue; }
        }

        /// <summary>Feed a finished engine → site HTTP call to the store.
        /// Only the FTP routes (/agent/ftp/exec.php, /agent/ftp/observe.php)
        /// and /agent/db-exec.php are considered; this reads the project id
        /// out of the request body and the outcome out of the response, and
        /// calls Report/Clear for the connection the call belonged to.
        /// Problems are recorded only from the known problem codes;
        /// transport failures are ignored and successful calls clear.
        /// A successful CONNECTIONS probe is applied per connection.</summary>
        internal static void ObserveCall(string path, string body, int httpStatus, bool transportError, string raw)
        {
            try
            {
                // Transport errors say nothing about credentials, so they neither report nor clear
                // a problem.
                if (transportError || string.IsNullOrEmpty(path)) return;
                // Routes are matched by substring, so a path with a host prefix or a query string
                // still qualifies.
                bool isFtp = path.IndexOf("/agent/ftp/exec.php", StringComparison.Ordinal) >= 0
                          || path.IndexOf("/agent/ftp/observe.php", StringComparison.Ordinal) >= 0;
                bool isDb = path.IndexOf("/agent/db-exec.php", StringComparison.Ordinal) >= 0;
                if (!isFtp && !isDb) return;

                var req = MiniJson.ParseObject(body ?? "");
                if (req == null) return;
                string projectId = MiniJson.Str(req, "project_id");
                // Without project_id a call cannot be tied to a project slot, so it is ignored.
                if (projectId.Length == 0) return; // not scoped to a project
                string op = MiniJson.Str(req, "op").ToUpperInvariant();

                raw = raw ?? "";
                // Success needs a 2xx status and the literal text "ok":true in the raw response.
                // Example: status 200 with {"ok":false,"code":"ERR_FTP_LOGIN"} counts as a failure
                // with code ERR_FTP_LOGIN.
                bool ok = httpStatus >= 200 && httpStatus < 300 && raw.IndexOf("\"ok\":true", StringComparison.Ordinal) >= 0;
                string code = "";
                if (!ok)
                {
                    var resp = MiniJson.ParseObject(raw);
                    if (resp != null)
                    {
                        code = MiniJson.Str(resp, "code");
                        // Falls back to the error field when the response has no code.
                        if (code.Length == 0) code = MiniJson.Str(resp, "error");
                    }
                }

                if (isFtp)
                {
                    // A successful ACTIVITY op clears nothing, while any other successful FTP op
                    // clears the project's FTP problem. Failures are recorded only for codes in
                    // FtpCodes, so other errors leave the current state as it is.
                    if (ok) { if (op != "ACTIVITY") ClearFtp(projectId); }
                    else if (IsFtpProblemCode(code)) ReportFtp(projectId, code);
                    return;
                }

                // db-exec.php
                string conn = MiniJson.Str(req, "connection");
                // On failure, only codes in DbCodes are recorded; other errors leave the stored
                // state as it is.
                if (ok)
                {
                    // A CONNECTIONS result carries probe data for each connection, so it is
                    // applied connection by connection instead of clearing only the requested one.
                    if (op == "CONNECTIONS") ApplyConnectionsProbe(projectId, raw);
                    else ClearDb(projectId, conn);
                }
                else if (IsDbProblemCode(code)) ReportDb(projectId, conn, code);
            }
            catch { }
        }

        /// <summary>Apply a CONNECTIONS probe response to the store: a
        /// responding connection is cleared, a revoked one is reported;
        /// credentials_rejected / host_unreachable / not_responding become
        /// problems only when the probe came through the site gateway
        /// (via: site_gateway). Other statuses make no claim either way.
        /// Then any mysql:&lt;id&gt; problem not in the list is dropped (a removed
        /// database leaves nothing behind).</summary>
        internal static void ApplyConnectionsProbe(string projectRef, string raw)
        {
            var resp = MiniJson.ParseObject(raw ?? "");
            var data = resp == null ? null : MiniJson.Obj(resp, "data");
            if (data == null) return;
            // Without a data object or a connections array nothing is applied and KeepOnlyDb is
            // never reached, so existing records stay.
            List<object> conns = MiniJson.Arr(data, "connections");
            if (conns == null) return;
            List<string> configured = new List<string>();
            foreach (var o in conns)
            {
                var c = o as Dictionary<string, object>;
                if (c == null) continue;
                string id = MiniJson.Str(c, "connection_id");
                // An entry without an id is treated as the primary connection, the same default
                // ReportDb and ClearDb use.
                if (id.Length == 0) id = "primary";
                // Every listed connection counts as configured, even one without probe data, so
                // KeepOnlyDb keeps its records.
                configured.Add(id);
                var probe = MiniJson.Obj(c, "probe");
                if (probe == null) continue;
                string status = MiniJson.Str(probe, "status");
                string via = MiniJson.Str(probe, "via");
                // A responding probe clears the slot. A revoked probe is reported with the code
                // revoked, which DbMessage turns into its revoked message.
                if (status == "responding") ClearDb(projectRef, id);
                else if (status == "revoked") ReportDb(projectRef, id, "revoked");
                else if (status == "credentials_rejected" || status == "host_unreachable" || status == "not_responding")
                {
                    // These three statuses are recorded only when via is site_gateway. By any
                    // other path they neither report nor clear.
                    if (via == "site_gateway") ReportDb(projectRef, id, status);
                }
                // not_configured / missing_parameter: no claim either way.
            }
            // Example: configured is [primary, reports] and the store holds mysql:primary and
            // mysql:archive, so mysql:archive is dropped. An empty connections array drops every
            // MySQL record for the project.
            KeepOnlyDb(projectRef, configured);
        }
    }
}
