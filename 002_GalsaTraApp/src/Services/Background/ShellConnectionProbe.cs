/*
 * Probes one visible site at a time for FTP and database reachability. Tick takes a snapshot of
 * the configured sites and the visible set under the config lock. Choose returns the first
 * eligible site whose FTP or database check is due, and the posts run on the background action the
 * caller supplies. An FTP probe counts as measured when the core's last-FTP time moves forward
 * across the call; a database probe counts as measured when DbAnswerMeasured accepts the reply.
 * After three inconclusive probes in a row, a hold time is recorded that Choose treats like a
 * recent check, and _busy stays set until the background action finishes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace GalsaTra.App.Services.Background
{
    /// <summary>
    /// Periodic FTP and database connection health probe for visible sites.
    /// At most one probe runs at a time; a site whose probes stay
    /// inconclusive several times in a row is held back for a full interval.
    /// </summary>
    public sealed class ShellConnectionProbe
    {
        public const string FtpPath = "/agent/ftp/exec.php";
        public const string DbPath = "/agent/db-exec.php";
        public const int FtpTimeoutMs = 30000;
        public const int DbTimeoutMs = 60000;
        public const int InconclusiveInARow = 3;

        public static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Error codes that count as a definite database answer when the reply is not ok; see
        /// DbAnswerMeasured.
        /// </summary>
        public static readonly string[] DbCodes = new string[] { "ERR_DB_CREDENTIAL", "ERR_DB_UNREACHABLE", "ERR_DB_CREDENTIAL_REVOKED", "ERR_VAULT_DECRYPT" };

        private readonly Func<DateTime> _now;
        private readonly Func<string, string, string, int, ApiResponse> _postJson;
        private int _busy;
        /// <summary>
        /// Counts hand-offs, not completed probes; it is incremented before the background action
        /// runs.
        /// </summary>
        private int _probes;

        private readonly object _lk = new object();
        /// <summary>
        /// All five maps compare site keys case-insensitively. _lastDb is the probe's own record of
        /// the last measured database check, while the FTP time comes from the core.
        /// </summary>
        private readonly Dictionary<string, DateTime> _lastDb = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int> _ncFtp = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int> _ncDb = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A hold time is the moment a site reached the inconclusive limit. It is removed only by a
        /// later measured probe, never because time has passed.
        /// </summary>
        private readonly Dictionary<string, DateTime> _holdFtp = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, DateTime> _holdDb = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        public sealed class Pick
        {
            public bool Ftp;
            public bool Db;
            public string Site = "";
        }

        public ShellConnectionProbe(Func<DateTime> utcNow = null, Func<string, string, string, int, ApiResponse> postJson = null)
        {
            _now = utcNow ?? (() => DateTime.UtcNow);
            // Defaults are the wall clock and RemoteApi.PostJson; passing other delegates replaces
            // every time read and every post in this class.
            _postJson = postJson ?? ((p, b, t, ms) => RemoteApi.PostJson(p, b, t, ms));
        }

        public int Probes { get { return Volatile.Read(ref _probes); } }

        /// <summary>Probe spacing: 10 minutes while the site is in error, else 30.</summary>
        public static TimeSpan Due(bool inError)
        {
            return inError ? TimeSpan.FromMinutes(10) : TimeSpan.FromMinutes(30);
        }

        /// <summary>The first visible site with usable credentials whose FTP
        /// or database check is due, or null.</summary>
        public static Pick Choose(IEnumerable<KeyValuePair<string, SC>> sites, Func<string, bool> isRow,
            Func<string, SC, bool> needsCredentials, Func<string, bool> inError,
            Func<string, DateTime> lastFtpUtc, Func<string, DateTime> lastDbUtc, DateTime nowUtc)
        {
            if (sites == null) return null;
            foreach (KeyValuePair<string, SC> site in sites)
            {
                SC sc = site.Value;
                // Skips sites that are null, unnamed, not visible, or still need credentials. The
                // order of iteration decides which due site wins.
                if (sc == null || string.IsNullOrEmpty(site.Key) || !isRow(site.Key) || needsCredentials(site.Key, sc)) continue;
                bool error = inError(site.Key);
                // A site never checked has DateTime.MinValue as its last time, so it is due at
                // once. Example: the site is not in error, its last FTP was at 12:00 and it has
                // been held since 12:20. Tick passes the later time, 12:20, so FTP is next due
                // after 12:50.
                bool ftp = nowUtc - lastFtpUtc(site.Key) > Due(error);
                // The database part is due only for sites with at least one entry in MyConns.
                bool db = sc.MyConns != null && sc.MyConns.Count > 0 && nowUtc - lastDbUtc(site.Key) > Due(error);
                // Both flags are evaluated, so one pick can carry both an FTP and a database probe
                // for the same site.
                if (ftp | db) return new Pick { Site = site.Key, Ftp = ftp, Db = db };
            }
            return null;
        }

        public static string FtpBody(string wire)
        {
            // The FTP probe asks for a one-entry LIST of the root folder.
            return "{\"project_id\":" + CoreSeamBridge.Json.Q(wire ?? "") + ",\"op\":\"LIST\",\"path\":\"/\",\"limit\":1}";
        }

        public static string DbBody(string wire)
        {
            return "{\"project_id\":" + CoreSeamBridge.Json.Q(wire ?? "") + ",\"op\":\"CONNECTIONS\",\"probe\":true}";
        }

        public static void WireSiteNames()
        {
            // Passes the SitesCopy method itself rather than a list, so every call on the other
            // side gets a fresh snapshot. Failures are swallowed.
            try { CoreRowsBridge.WireConnectionHealthSites(SitesCopy); } catch { }
        }

        private static List<KeyValuePair<string, SC>> SitesCopy()
        {
            try
            {
                AC config = CoreBoot.Config;
                // Copies the site pairs so callers do not enumerate the live dictionary. Returns
                // null when there is no config or reading it throws.
                return config != null && config.Sites != null ? new List<KeyValuePair<string, SC>>(config.Sites) : null;
            }
            catch { return null; }
        }

        /// <summary>True when the site lacks a host or usable credential and the
        /// person is not a collaborator or otherwise denied member access.</summary>
        public static bool NeedsCredentials(string site, SC sc)
        {
            // A site with both a host and a usable credential never needs credentials.
            if (sc == null || (!string.IsNullOrEmpty(sc.Ho) && sc.HasUsableCredential())) return false;
            bool denied = false;
            try
            {
                // If members are denied or the role is collaborator, the user is not asked for
                // credentials. If the lookup throws, denied stays false and the site counts as
                // needing credentials.
                denied = CoreSeamBridge.Roles.MembersDenied(site ?? "")
                    || string.Equals(CoreSeamBridge.Roles.ProjectRoleOf(site ?? ""), "collaborator", StringComparison.OrdinalIgnoreCase);
            }
            catch { }
            return !denied;
        }

        /// <summary>Whether a database probe answer actually measured the
        /// connection (as opposed to an inconclusive reply).</summary>
        public static bool DbAnswerMeasured(int httpStatus, bool transportError, string raw)
        {
            if (transportError) return false;
            raw = raw ?? "";
            // Success needs a 2xx status and the literal text "ok":true in the raw body; the body
            // is parsed as well for the checks below.
            bool ok = httpStatus >= 200 && httpStatus < 300 && raw.IndexOf("\"ok\":true", StringComparison.Ordinal) >= 0;
            Dictionary<string, object> root = CoreSeamBridge.Json.ParseObject(raw);
            if (!ok)
            {
                if (root == null) return false;
                string code = CoreSeamBridge.Json.Str(root, "code");
                if (code.Length == 0) code = CoreSeamBridge.Json.Str(root, "error");
                // A failed reply counts as measured only when its code, or its error field if code
                // is empty, is one of DbCodes. Example: status 500 with code ERR_DB_UNREACHABLE
                // returns true, while status 500 with an unlisted code returns false.
                return Array.IndexOf(DbCodes, code) >= 0;
            }
            Dictionary<string, object> data = root == null ? null : CoreSeamBridge.Json.Obj(root, "data");
            List<object> connections = data == null ? null : CoreSeamBridge.Json.Arr(data, "connections");
            if (connections == null) return false;
            foreach (object item in connections)
            {
                Dictionary<string, object> conn = item as Dictionary<string, object>;
                Dictionary<string, object> probe = conn == null ? null : CoreSeamBridge.Json.Obj(conn, "probe");
                if (probe == null) continue;
                string status = CoreSeamBridge.Json.Str(probe, "status");
                string via = CoreSeamBridge.Json.Str(probe, "via");
                // The first connection with a conclusive probe decides. The statuses responding
                // and revoked count from any source; failure statuses count only when reported via
                // site_gateway. Connections with no probe object are skipped, and if none is
                // conclusive the result is false.
                if (status == "responding" || status == "revoked") return true;
                if ((status == "credentials_rejected" || status == "host_unreachable" || status == "not_responding")
                    && via == "site_gateway") return true;
            }
            return false;
        }

        public DateTime LastDbUtc(string site)
        {
            lock (_lk)
            {
                DateTime t;
                // A null or unknown site yields DateTime.MinValue, which makes it due in Choose.
                return _lastDb.TryGetValue(site ?? "", out t) ? t : DateTime.MinValue;
            }
        }

        public DateTime HoldFtpUtc(string site)
        {
            lock (_lk)
            {
                DateTime t;
                return _holdFtp.TryGetValue(site ?? "", out t) ? t : DateTime.MinValue;
            }
        }

        public DateTime HoldDbUtc(string site)
        {
            lock (_lk)
            {
                DateTime t;
                return _holdDb.TryGetValue(site ?? "", out t) ? t : DateTime.MinValue;
            }
        }

        /// <summary>
        /// Lets a hold time push the next check back just as a real check would.
        /// </summary>
        private static DateTime Later(DateTime a, DateTime b) { return a > b ? a : b; }

        private static DateTime CoreLastFtp(string s)
        {
            try { return CoreSeamBridge.Workspace.LastFtpUtc(s); }
            catch { return DateTime.MinValue; }
        }

        /// <summary>
        /// Shared by both parts; nc and hold are either the FTP pair of maps or the database pair.
        /// </summary>
        private void Outcome(Dictionary<string, int> nc, Dictionary<string, DateTime> hold, string site, bool measured, string part)
        {
            bool held = false;
            lock (_lk)
            {
                if (measured)
                {
                    nc.Remove(site);
                    hold.Remove(site);
                    return;
                }
                int count;
                // A missing entry leaves count at 0. Example: two inconclusive probes leave 2. The
                // third reaches InconclusiveInARow, clears the count and sets the hold to now, so
                // counting restarts from 1 after the hold.
                nc.TryGetValue(site, out count);
                count++;
                if (count >= InconclusiveInARow)
                {
                    nc.Remove(site);
                    hold[site] = _now();
                    held = true;
                }
                else nc[site] = count;
            }
            if (held)
                Log("CONN_PROBE_HOLD part=" + part + " site=" + site + " after=" + InconclusiveInARow.ToString() + " inconclusive");
        }

        /// <summary>Picks at most one due site and hands its probe to
        /// <paramref name="bg"/>. Returns true when a probe was handed off.</summary>
        public bool Tick(string token, string uid, Func<bool> alive, Action<Action> bg)
        {
            // Claims _busy atomically. The caller that swaps 0 to 1 owns it until the release
            // inside the background action, or until the finally below if nothing was handed off.
            if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0) return false;
            bool handedOff = false;
            try
            {
                if (string.IsNullOrEmpty(token) || bg == null) return false;
                AC config = CoreBoot.Config;
                if (config == null || config.Sites == null) return false;
                int reach = 0;
                try { reach = RemoteApi.CloudReach; } catch { }
                // A negative CloudReach ends the tick without probing; if the read fails, reach
                // stays 0 and the tick continues.
                if (reach < 0) return false;

                List<KeyValuePair<string, SC>> sites;
                HashSet<string> visible;
                lock (CoreBoot.ConfigLock)
                {
                    // Sites and the visible set are copied under ConfigLock, so Choose and the
                    // probe work on a snapshot while pages change the config.
                    sites = config.Sites.ToList();
                    visible = new HashSet<string>(GalsaTra.App.Services.Observation.ObservationService.VisibleSites(config, uid ?? ""), StringComparer.Ordinal);
                }

                Pick pick = Choose(sites, visible.Contains, NeedsCredentials,
                    s => CoreRowsBridge.ConnectionProblem(s),
                    s => Later(CoreLastFtp(s), HoldFtpUtc(s)),
                    s => Later(LastDbUtc(s), HoldDbUtc(s)),
                    _now());
                if (pick == null) return false;

                string wire;
                try { wire = CoreSeamBridge.Workspace.Wire(pick.Site); }
                catch { wire = pick.Site; }
                // When Wire throws or returns empty, the site key itself is sent as the project
                // id.
                if (string.IsNullOrEmpty(wire)) wire = pick.Site;

                // Set before bg is called; from here on, the background action, not this method,
                // releases _busy.
                handedOff = true;
                Interlocked.Increment(ref _probes);
                bg(() =>
                {
                    try
                    {
                        // alive is checked again before each part, so a stop between parts skips
                        // the remaining post. A null alive always proceeds.
                        if (pick.Ftp && (alive == null || alive()))
                        {
                            // The FTP reply is not inspected. The probe counts as measured only if
                            // the core's last-FTP time advanced during the post.
                            DateTime before = CoreLastFtp(pick.Site);
                            _postJson(FtpPath, FtpBody(wire), token, FtpTimeoutMs);
                            Outcome(_ncFtp, _holdFtp, pick.Site, CoreLastFtp(pick.Site) > before, "ftp");
                        }
                        if (pick.Db && (alive == null || alive()))
                        {
                            ApiResponse r = _postJson(DbPath, DbBody(wire), token, DbTimeoutMs);
                            bool measured = r != null && DbAnswerMeasured(r.HttpStatus, r.TransportError, r.RawBody);
                            if (measured)
                            {
                                // Only a measured database reply updates _lastDb. After an
                                // inconclusive reply the old time stays, so the site remains due
                                // on the next tick until the hold applies.
                                lock (_lk) _lastDb[pick.Site] = _now();
                            }
                            Outcome(_ncDb, _holdDb, pick.Site, measured, "db");
                        }
                    }
                    catch (Exception ex)
                    {
                        Log("CONN_PROBE_EX " + ex.Message);
                    }
                    finally
                    {
                        // Releases _busy however the probe ends, so the next Tick can run.
                        Interlocked.Exchange(ref _busy, 0);
                    }
                });
            }
            catch (Exception ex)
            {
                Log("CONN_PROBE_EX " + ex.Message);
            }
            finally
            {
                if (!handedOff) Interlocked.Exchange(ref _busy, 0);
            }
            return handedOff;
        }

        private static void Log(string s)
        {
            // Logging failures are swallowed, so a log error cannot break a probe.
            try { FO.Log(s); } catch { }
        }
    }
}
