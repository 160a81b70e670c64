/*
 * Loads the user's project list from the server and narrows it before
 * ProjectRegistryStore.ReplaceFromCloud replaces the local registry. The "projects" object of the
 * raw JSON body is read by a hand-written quote and brace scanner. HydrateOnBoot stops if the
 * server resolves a different user. It then drops rows owned by someone else and rows whose access
 * marks a non-member, and leaves the local list untouched when the cloud set is empty but local
 * projects are visible. Every pass ends in the finally block, which writes verified or unverified
 * into the lock-guarded timestamps read by UnverifiedLongEnough and UnverifiedBannerText. As a
 * side effect, each pass also refreshes the per-site role maps.
 */
using System;
using System.Collections.Generic;

namespace GalsaTra
{
    // Dedicated Cloud Project Registry Hydration. Run once before any project
    // working-set is built.
    public static class CloudProjectRegistryHydrator
    {
        /// <summary>
        /// Grace period in minutes checked by UnverifiedLongEnough. With 5, a registry unverified
        /// since 10:00 UTC counts as unverified long enough from 10:05 on.
        /// </summary>
        public const int UNVERIFIED_GRACE_MIN = 5;

        // ERRORE-18: tracker di verifica del registry.
        private static readonly object _verLk = new object();
        /// <summary>
        /// Time of the last verified pass; DateTime.MinValue means no pass has verified in this
        /// process.
        /// </summary>
        private static DateTime _lastVerifiedUtc = DateTime.MinValue;
        /// <summary>
        /// Start of the current unverified stretch; DateTime.MinValue means no stretch is open. It
        /// is set only by the first failure after a success, so later failures keep the original
        /// start.
        /// </summary>
        private static DateTime _unverifiedSinceUtc = DateTime.MinValue;

        public static DateTime LastVerifiedUtc { get { lock (_verLk) return _lastVerifiedUtc; } }
        public static DateTime UnverifiedSinceUtc { get { lock (_verLk) return _unverifiedSinceUtc; } }
        /// <summary>
        /// True from the first unverified pass until the next verified one.
        /// </summary>
        public static bool RegistryUnverified { get { lock (_verLk) return _unverifiedSinceUtc != DateTime.MinValue; } }

        /// <summary>
        /// Called once per HydrateOnBoot pass and by NoteConsistentEmpty. A verified pass stamps
        /// the success and closes the stretch; a failed pass opens a stretch only if none is open.
        /// Example: fail at 10:00, fail at 10:03 leaves UnverifiedSinceUtc at 10:00; a success at
        /// 10:06 sets LastVerifiedUtc to 10:06 and clears UnverifiedSinceUtc.
        /// </summary>
        internal static void NoteVerification(bool verified, DateTime nowUtc)
        {
            lock (_verLk)
            {
                if (verified) { _lastVerifiedUtc = nowUtc; _unverifiedSinceUtc = DateTime.MinValue; }
                else if (_unverifiedSinceUtc == DateTime.MinValue) { _unverifiedSinceUtc = nowUtc; }
            }
        }

        // Caso legittimo: il cloud è raggiungibile con ZERO progetti attivi.
        // Conferma la verifica e azzera il timer.
        public static void NoteConsistentEmpty()
        {
            // Uses the current UTC time, with the same effect as a verified hydration pass.
            NoteVerification(true, DateTime.UtcNow);
        }

        internal static void ResetVerificationForTest()
        {
            // Returns both timestamps to their starting state: never verified and no open stretch.
            lock (_verLk) { _lastVerifiedUtc = DateTime.MinValue; _unverifiedSinceUtc = DateTime.MinValue; }
        }

        public static bool UnverifiedLongEnough(DateTime nowUtc)
        {
            DateTime since;
            // Copies the timestamp under the lock and does the arithmetic outside it.
            lock (_verLk) { since = _unverifiedSinceUtc; }
            if (since == DateTime.MinValue) return false;
            // Example: since 10:00, now 10:04:59 gives 4.98 minutes and false; now 10:05 gives
            // true. A nowUtc earlier than since gives a negative span, so false.
            return (nowUtc - since).TotalMinutes >= UNVERIFIED_GRACE_MIN;
        }

        /// <summary>
        /// Converts to local time. Shows only "HH:mm" when the date is today's local date;
        /// otherwise it uses day, short month and time with the invariant culture, for example "3
        /// Mar 14:07". The same instant can format differently once local midnight passes.
        /// </summary>
        private static string Quando(DateTime utc)
        {
            DateTime l = utc.ToLocalTime();
            return l.Date == DateTime.Now.Date ? l.ToString("HH:mm") : l.ToString("d MMM HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        }

        // Testo del riquadro di avviso (diagnostica, NON decide).
        public static string UnverifiedBannerText()
        {
            DateTime since, last;
            // Takes both timestamps in one lock, so the text is built from a consistent pair.
            lock (_verLk) { since = _unverifiedSinceUtc; last = _lastVerifiedUtc; }
            // An empty string means no banner, because no unverified stretch is open.
            if (since == DateTime.MinValue) return "";
            // No pass has verified yet in this process, so the text says the list shown is the one
            // saved locally.
            if (last == DateTime.MinValue)
                return "GalsaTra can't reach the server to load your projects (trying since " + Quando(since) + "). The list shown is the one saved on this PC.";
            // Compares the formatted text, not the instants. A success at 14:07:10 and a failure
            // at 14:07:50 both show "14:07", so the shorter wording without a separate "as they
            // were at" time is used.
            if (Quando(last) == Quando(since))
                return "GalsaTra can't reach the server since " + Quando(since) + ". Your projects are shown as they were then; the list updates by itself when the connection is back.";
            return "GalsaTra can't reach the server since " + Quando(since) + ". Your projects are shown as they were at " + Quando(last) + "; the list updates by itself when the connection is back.";
        }

        // Stats from one HydrateOnBoot run.
        public sealed class HydrateReport
        {
            /// <summary>
            /// Set to true only once an OK response arrives. It goes back to false on a bearer user
            /// mismatch or a registry save failure.
            /// </summary>
            public bool CloudReachable;
            public int CloudRegistryVersion;
            /// <summary>
            /// Starts as the server's active_count. It is overwritten with the remaining count only
            /// when the owner filter drops at least one site; the membership filter never changes
            /// it.
            /// </summary>
            public int CloudActiveCount;
            // ERRORE-17: ServerActiveCount cattura SEMPRE il conteggio dichiarato
            // dal cloud (active_count), indipendentemente dalla verifica e dai filtri.
            public int ServerActiveCount;
            // ERRORE-17: conteggio dei progetti attivi rimasti dopo i filtri owner e membership.
            public int ParsedActiveCount;
            /// <summary>
            /// Rows with status "deleted", counted before any filter.
            /// </summary>
            public int CloudDeletedCount;
            /// <summary>
            /// This and the next four counters are copied from ProjectRegistryStore's
            /// CloudReplaceReport. They stay 0 when the empty-cloud guard skips the replace or the
            /// save fails.
            /// </summary>
            public int SeededFromCloud;
            public int RestoredFromPendingDelete;
            public int CloudDeletedApplied;
            public int PreservedLocalOnly;
            public int MarkedNotOnServer;
            public bool RegistryVerified;          // false when cloud unreachable or hydration failed
            /// <summary>
            /// Measures the whole pass; it is set in finally, so early returns are timed too.
            /// </summary>
            public long ElapsedMs;
            // Client-side server-wins membership filter: sites that are on the
            // cloud's active list but the server marks as non-member. They are
            // removed from the active set before the registry is replaced.
            public List<string> NotMemberSites = new List<string>();
            // Manuale 5.1: motivo per cui il registry non è considerato verificato
            // (cloud_empty_cache_kept, cloud_unreachable, not_applied). Vuoto se verificato.
            public string UnverifiedReason = "";
            /// <summary>
            /// Trigger passed by the caller; null becomes "".
            /// </summary>
            public string Trigger = "";
            /// <summary>
            /// Collects diagnostic fragments, most joined with " | ", so the text can start with a
            /// separator.
            /// </summary>
            public string Notes = "";
        }

        /// <summary>
        /// ERRORE-39: hook opzionale per invalidare cache derivate del hydrate.
        /// Invocato dopo l'applicazione quando il cloud ha risposto. Nessun comportamento
        /// di default se non registrato.
        /// </summary>
        internal static Action<HydrateReport> OnMembershipApplied;

        /// <summary>Optional progress sinks. Each is invoked with the report state at its phase
        /// boundary. Keep them fast — they run on the calling thread.</summary>
        public delegate void OnHydrateStartFn(string trigger);
        /// <summary>
        /// onComplete gets the report after ElapsedMs, UnverifiedReason and the verification
        /// tracker are set. Exceptions thrown by either sink are swallowed.
        /// </summary>
        public delegate void OnHydrateCompleteFn(HydrateReport report);

        /// <summary>Run one hydration pass. Caller is responsible for serialisation
        /// (call from whichever thread owns the registry writes — startup thread,
        /// connect handler, or sync coordinator).</summary>
        public static HydrateReport HydrateOnBoot(string userId, string bearerToken, string workstationLabel, string trigger, OnHydrateStartFn onStart = null, OnHydrateCompleteFn onComplete = null)
        {
            // The report is created before the try, so every exit, including the early returns
            // below, goes through finally, NoteVerification and onComplete.
            var report = new HydrateReport { Trigger = trigger ?? "" };
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // With no identity the pass returns with CloudReachable false and makes no network
                // call. Finally then records it as unverified with reason cloud_unreachable.
                if (string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(bearerToken))
                {
                    report.Notes = "missing_userid_or_token";
                    return report;
                }
                // Logs only the first 12 characters of the user id; the same truncation is used in
                // every log and event below.
                try { FO.Log("LANE9_2 HYDRATE_RUN trigger=" + trigger + " user_short=" + (userId.Length > 12 ? userId.Substring(0, 12) : userId)); } catch { }
                if (onStart != null) { try { onStart(trigger); } catch { } }

                // 1) Fetch cloud list. ProjectsList returns full body; the
                //    "projects" top-level object lists the site rows.
                ApiResponse resp = null;
                // If the fetch throws, resp stays null and the pass takes the unreachable path
                // below, with the exception message kept in Notes.
                try { resp = AuthClient.ProjectsList(bearerToken); }
                catch (Exception ex) { report.Notes = "fetch_exception:" + ex.Message; }
                if (resp == null || !resp.Ok)
                {
                    report.CloudReachable = false;
                    report.Notes += " | unreachable code=" + (resp == null ? "(null)" : resp.Code ?? "");
                    try { FO.Log("LANE9_2 HYDRATE_CLOUD_UNREACHABLE code=" + (resp == null ? "(null)" : resp.Code ?? "") + " — keep local cache, poller will retry"); } catch { }
                    // The local registry is left untouched; finally marks the pass unverified,
                    // opening or extending the unverified stretch.
                    return report;
                }
                report.CloudReachable = true;
                report.CloudRegistryVersion = resp.DataInt("registry_version");
                report.CloudActiveCount = resp.DataInt("active_count");
                // ERRORE-17: ServerActiveCount cattura quanto il cloud ha dichiarato (pre guard, pre filter).
                report.ServerActiveCount = report.CloudActiveCount;

                // 2) projects block — may be inside the top-level data envelope as
                //    a raw JSON value.
                string body = resp.RawBody ?? "";

                // ERRORE-13: difesa cross-account. Se il server dichiara un current_user_id
                // diverso dal nostro userId corrente, abortiamo l'idratazione senza
                // toccare la registry.
                try
                {
                    // ExtractStringField searches the whole body, so the first current_user_id key
                    // found anywhere is used. An absent or empty value passes the check, and the
                    // comparison ignores case. On a mismatch the pass returns before parsing and
                    // before the role maps, and CloudReachable false makes finally record
                    // cloud_unreachable.
                    string cur = ExtractStringField(body, "current_user_id");
                    if (!string.IsNullOrEmpty(cur) && !string.Equals(cur, userId, StringComparison.OrdinalIgnoreCase))
                    {
                        string curShort = cur.Length > 12 ? cur.Substring(0, 12) : cur;
                        string ourShort = userId.Length > 12 ? userId.Substring(0, 12) : userId;
                        FO.Log("LANE93 HYDRATE_BEARER_MISMATCH bearer_user=" + ourShort + " server_resolved=" + curShort + " → ABORT hydration, server returned different user");
                        try { OtaReport.CountSecurityAnomaly("hydrate_bearer_user_mismatch"); } catch { }
                        try { SnLog.Emit("auth", "hydrate_bearer_user_mismatch", EventClass.Decided, EventLevel.Error, result: "server_resolved_user_id_differs_from_bearer", context: new Dictionary<string, object>{{"bearer_user_short", ourShort}, {"server_user_short", curShort}}); } catch { }
                        report.Notes = report.Notes + " | bearer_user_mismatch server=" + curShort;
                        report.CloudReachable = false;
                        return report;
                    }
                }
                catch { /* parse failure non blocca */ }

                // Both maps ignore case in site names, so names that differ only in case collapse
                // into the last row parsed.
                var cloudActive = new Dictionary<string, ProjectRegistryStore.ProjectEntry>(StringComparer.OrdinalIgnoreCase);
                var cloudDeleted = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                // If parsing throws, the rows added before the exception stay, and the pass
                // continues with that partial set.
                try { ParseProjectsBlock(body, cloudActive, cloudDeleted); }
                catch (Exception ex) { report.Notes = report.Notes + " | parse_exception:" + ex.Message; }

                report.CloudDeletedCount = cloudDeleted.Count;

                try
                {
                    // Logs active site names before any filter. After the 30th name it appends
                    // "...+more" and stops.
                    var sbList = new System.Text.StringBuilder();
                    sbList.Append("HYDRATE_PROJECTS_LIST user_short=").Append(userId.Length > 12 ? userId.Substring(0, 12) : userId);
                    sbList.Append(" count=").Append(cloudActive.Count).Append(" [");
                    int listed = 0;
                    foreach (var kv in cloudActive)
                    {
                        if (listed > 0) sbList.Append("|");
                        sbList.Append(kv.Key);
                        listed++;
                        if (listed >= 30) { sbList.Append("...+more"); break; }
                    }
                    sbList.Append("]");
                    FO.Log(sbList.ToString());
                }
                catch { }

                // Owner filter: sites whose owner_user_id differs from the current
                // user are dropped from the active set.
                try
                {
                    int droppedCount;
                    var ownerMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    // A row with no owner_user_id, user_id or owner value gets no map entry, so
                    // the owner filter keeps it.
                    ExtractOwnerUserIds(body, ownerMap);
                    // LANE9_4: estrai anche campo 'role' per ogni sito (telemetria UI).
                    // Pulisco mapping precedente PRIMA di applicare il nuovo, così se
                    // il server non invia più 'role' per un sito il vecchio valore non resta.
                    try
                    {
                        var roleMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        var iamMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        ExtractRoles(body, roleMap, iamMap);
                        // Both maps are cleared and refilled under the ProjectRoles lock. If
                        // ExtractRoles throws first, the previous maps stay as they were.
                        lock (ProjectRoles)
                        {
                            ProjectRoles.Clear(); foreach (var kv in roleMap) ProjectRoles[kv.Key] = kv.Value;
                            ProjectIamRoles.Clear(); foreach (var kv in iamMap) ProjectIamRoles[kv.Key] = kv.Value;
                        }
                    }
                    catch { }
                    var droppedSites = new List<string>();
                    // Loops over a copy of the keys because entries are removed from cloudActive
                    // inside the loop.
                    foreach (var siteKey in new List<string>(cloudActive.Keys))
                    {
                        string owner;
                        // A site is dropped only when its owner is known, non-empty and differs
                        // from userId ignoring case; owner "U-1" with userId "u-1" is kept.
                        if (ownerMap.TryGetValue(siteKey, out owner) && !string.IsNullOrEmpty(owner) && !string.Equals(owner, userId, StringComparison.OrdinalIgnoreCase))
                        {
                            droppedSites.Add(siteKey + "(owner_short=" + (owner.Length > 12 ? owner.Substring(0, 12) : owner) + ")");
                            cloudActive.Remove(siteKey);
                        }
                    }
                    droppedCount = droppedSites.Count;
                    if (droppedCount > 0)
                    {
                        try { OtaReport.CountSecurityAnomaly("hydrate_owner_user_id_mismatch"); } catch { }
                        FO.Log("HYDRATE_OWNER_FILTER_DROPPED user_short=" + (userId.Length > 12 ? userId.Substring(0, 12) : userId) + " drop_count=" + droppedCount + " dropped=[" + string.Join("|", droppedSites.ToArray()) + "]");
                        // The event sample keeps at most five dropped entries, followed by "..."
                        // when there are more.
                        try { SnLog.Emit("auth", "hydrate_owner_user_id_mismatch", EventClass.Decided, EventLevel.Warn, result: "client_side_strict_filter_drop", context: new Dictionary<string, object>{{"user_short", userId.Length > 12 ? userId.Substring(0, 12) : userId}, {"drop_count", droppedCount}, {"dropped_sample", droppedSites.Count > 5 ? string.Join("|", droppedSites.GetRange(0, 5).ToArray()) + "..." : string.Join("|", droppedSites.ToArray())}}); } catch { }
                        report.Notes = report.Notes + " | owner_filter_dropped=" + droppedCount;
                        report.CloudActiveCount = cloudActive.Count;
                    }
                }
                catch (Exception ex)
                {
                    // On an exception cloudActive may be only partly filtered, and the pass
                    // continues.
                    try { FO.Log("LANE92 HYDRATE_OWNER_FILTER_EX " + ex.Message); } catch { }
                }

                // Cloud-empty guard: the cloud returned no active projects while the
                // local registry still has visible ones → keep the local cache and
                // leave the registry unverified.
                bool cloudRowsIgnored = false;
                int localVisibleCount = 0;
                // If reading the local registry fails, the count stays 0 and the guard cannot
                // trip. The guard runs after the owner filter but before the membership filter, so
                // a set emptied only by the membership filter does not trip it.
                try { localVisibleCount = ProjectRegistryStore.GetVisibleProjects(userId).Count; } catch { }
                if (cloudActive != null && cloudActive.Count == 0 && localVisibleCount > 0)
                {
                    // This skips ReplaceFromCloud below and makes RegistryVerified false, so the
                    // tracker records an unverified pass even though the server answered.
                    cloudRowsIgnored = true;
                    report.UnverifiedReason = "cloud_empty_cache_kept";
                    try { FO.Log("CLOUD_EMPTY_GUARD user=" + (userId.Length > 12 ? userId.Substring(0, 12) : userId) + " cloud_active=0 -> cache kept, registry NOT verified"); } catch { }
                    try { SnLog.Emit("recovery", "cloud_empty_wipe_guard_tripped", EventClass.Decided, EventLevel.Warn, result: "cloud_empty_preserve_local_registry_unverified", context: new Dictionary<string, object>{{"user_short", userId.Length > 12 ? userId.Substring(0, 12) : userId}, {"cloud_active_count", 0}, {"action_taken", "keep_local_cache"}, {"status_marker", "registry_unverified"}}); } catch { }
                    report.Notes = report.Notes + " | cloud_empty_guard";
                    report.SeededFromCloud = 0;
                    report.RestoredFromPendingDelete = 0;
                    report.CloudDeletedApplied = 0;
                }

                // 3) Membership filter (server wins). Only applied when the cloud
                //    body carries an "access" field; sites whose access is a
                //    non-member token are removed from the active set.
                bool cloudReturnedAccessField = body.IndexOf("\"access\":\"", StringComparison.Ordinal) >= 0;
                try
                {
                    // The authority index is refreshed from this body first because the loop below
                    // reads each site's access from it. A failure here is swallowed, and the loop
                    // then reads whatever the index already holds.
                    try { ProjectAuthorityIndex.UpdateFromListBody(body); } catch { }
                    if (cloudReturnedAccessField && cloudActive != null)
                    {
                        foreach (var siteKey in new List<string>(cloudActive.Keys))
                        {
                            // ZeroLocalState.IsNonMemberAccess decides which access values count
                            // as non-member.
                            if (ZeroLocalState.IsNonMemberAccess(ProjectAuthorityIndex.Access(siteKey)))
                            {
                                cloudActive.Remove(siteKey);
                                report.NotMemberSites.Add(siteKey);
                            }
                        }
                        if (report.NotMemberSites.Count > 0)
                        {
                            try { FO.Log("HYDRATE_MEMBERSHIP_FILTER not_member=" + report.NotMemberSites.Count + " [" + string.Join("|", report.NotMemberSites.ToArray()) + "]"); } catch { }
                        }
                    }
                }
                catch (Exception ex)
                {
                    try { FO.Log("HYDRATE_MEMBERSHIP_FILTER_EX " + ex.Message); } catch { }
                }
                // Active rows left after both filters; ReplaceFromCloud receives exactly this set.
                report.ParsedActiveCount = cloudActive != null ? cloudActive.Count : 0;

                // ERRORE-18: la registry è stata davvero verificata contro il cloud?
                ProjectRegistryStore.CloudReplaceReport rep;
                // When the guard tripped, a fresh CloudReplaceReport is used instead, so the
                // counters copied below are its defaults.
                if (!cloudRowsIgnored)
                {
                    try { rep = ProjectRegistryStore.ReplaceFromCloud(userId, cloudActive, cloudDeleted, report.CloudRegistryVersion, workstationLabel, cloudReturnedAccessField); }
                    catch (ProjectRegistryStore.RegistrySaveFailedException rse)
                    {
                        // A save failure sets CloudReachable to false, so the pass is recorded as
                        // cloud_unreachable and OnMembershipApplied is not called. Other
                        // exceptions from ReplaceFromCloud reach the outer catch.
                        report.CloudReachable = false;
                        report.Notes = report.Notes + " | registry_save_failed:" + rse.Message;
                        try { FO.Log("LANE9_2 HYDRATE_REGISTRY_SAVE_FAILED ex=" + rse.Message + " -> not marking hydrated, will retry"); } catch { }
                        rep = new ProjectRegistryStore.CloudReplaceReport();
                    }
                }
                else { rep = new ProjectRegistryStore.CloudReplaceReport(); }
                report.SeededFromCloud = rep.SeededFromCloud;
                report.RestoredFromPendingDelete = rep.RestoredFromPendingDelete;
                report.CloudDeletedApplied = rep.CloudDeletedApplied;
                report.PreservedLocalOnly = rep.PreservedLocalOnly;
                report.MarkedNotOnServer = rep.MarkedNotOnServer;
                // ERRORE-18bis: NON basta che il server sia raggiungibile; se il guard
                // cloud-empty ha tenuto la cache locale, la registry non è verificata.
                report.RegistryVerified = report.CloudReachable && !cloudRowsIgnored;
                // ERRORE-39: chiediamo invalidazione delle cache derivate SOLO quando il cloud ha risposto.
                if (report.CloudReachable)
                {
                    // Runs after the registry write. It also runs when the guard kept the local
                    // cache, because CloudReachable stays true in that case.
                    try { OnMembershipApplied?.Invoke(report); } catch { }
                }
            }
            catch (Exception tx)
            {
                // RegistryVerified stays false here. Finally records not_applied if the server had
                // answered, otherwise cloud_unreachable.
                report.Notes = report.Notes + " | exception:" + tx.Message;
                try { FO.Log("LANE9_2 HYDRATE_EX trigger=" + trigger + " ex=" + tx.Message); } catch { }
            }
            finally
            {
                sw.Stop();
                report.ElapsedMs = sw.ElapsedMilliseconds;
                // ERRORE-18: classifica perché la registry non è stata verificata.
                if (!report.RegistryVerified && string.IsNullOrEmpty(report.UnverifiedReason))
                    report.UnverifiedReason = report.CloudReachable ? "not_applied" : "cloud_unreachable";
                // Runs on every path, including early returns and exceptions, so each pass updates
                // the tracker exactly once.
                CloudProjectRegistryHydrator.NoteVerification(report.RegistryVerified, DateTime.UtcNow);

                // Surface report in Lane 9 telemetry + audit
                try
                {
                    var sb = new System.Text.StringBuilder();
                    sb.Append("trigger=").Append(report.Trigger);
                    sb.Append(" cloud_reachable=").Append(report.CloudReachable ? "y" : "n");
                    sb.Append(" v=").Append(report.CloudRegistryVersion);
                    sb.Append(" active=").Append(report.CloudActiveCount);
                    sb.Append(" deleted=").Append(report.CloudDeletedCount);
                    sb.Append(" seeded=").Append(report.SeededFromCloud);
                    sb.Append(" restored_pending=").Append(report.RestoredFromPendingDelete);
                    sb.Append(" elapsed_ms=").Append(report.ElapsedMs);
                    FO.Log("LANE9_2 HYDRATE_COMPLETE " + sb.ToString());
                    // A verified pass is emitted as an Info Invariant event; an unverified pass as
                    // a Warn Decided event.
                    SnLog.Emit("recovery", "cloud_registry_hydrated", report.RegistryVerified ? EventClass.Invariant : EventClass.Decided, report.RegistryVerified ? EventLevel.Info : EventLevel.Warn, result: report.RegistryVerified ? "cloud_registry_hydrated" : "cloud_registry_not_verified", context: new Dictionary<string, object>{{"trigger", report.Trigger ?? ""}, {"registry_verified", report.RegistryVerified}, {"unverified_reason", report.UnverifiedReason ?? ""}, {"cloud_reachable", report.CloudReachable}, {"cloud_registry_version", report.CloudRegistryVersion}, {"cloud_active_count", report.CloudActiveCount}, {"server_active_count", report.ServerActiveCount}, {"parsed_active_count", report.ParsedActiveCount}, {"cloud_deleted_count", report.CloudDeletedCount}, {"seeded", report.SeededFromCloud}, {"restored_pending_delete", report.RestoredFromPendingDelete}, {"preserved_local_only", report.PreservedLocalOnly}, {"elapsed_ms", report.ElapsedMs}});
                }
                catch { }
                if (onComplete != null) { try { onComplete(report); } catch { } }
            }
            return report;
        }

        /// <summary>
        /// Test entry points that call the private parsers unchanged.
        /// </summary>
        public static void ParseProjectsBlockForTest(string raw, Dictionary<string, ProjectRegistryStore.ProjectEntry> cloudActive, Dictionary<string, string> cloudDeleted)
            { ParseProjectsBlock(raw, cloudActive, cloudDeleted); }
        public static void ExtractOwnerUserIdsForTest(string raw, Dictionary<string, string> ownerMap)
            { ExtractOwnerUserIds(raw, ownerMap); }

        // Tollera la shape del campo 'owner_user_id' variante:
        // server può esporre sotto varie chiavi.
        private static void ExtractOwnerUserIds(string raw, Dictionary<string, string> ownerMap)
        {
            // Finds the first "projects" key and the object after it, then walks that object in
            // pairs: the next quoted string is the site name and the next balanced brace object is
            // its row. Names are not unescaped. Each row tries owner_user_id, then user_id, then
            // owner; a row {"user_id":"u2"} maps its site to "u2".
            if (string.IsNullOrEmpty(raw)) return;
            int start = raw.IndexOf("\"projects\"", StringComparison.Ordinal);
            if (start < 0) return;
            int objOpen = raw.IndexOf('{', start); if (objOpen < 0) return;
            int objClose = FindMatchingBrace(raw, objOpen); if (objClose <= objOpen) return;
            string inner = raw.Substring(objOpen + 1, objClose - objOpen - 1);
            int i = 0;
            while (i < inner.Length)
            {
                int q1 = inner.IndexOf('"', i); if (q1 < 0) break;
                int q2 = inner.IndexOf('"', q1 + 1); if (q2 < 0) break;
                string siteName = inner.Substring(q1 + 1, q2 - q1 - 1);
                int valOpen = inner.IndexOf('{', q2); if (valOpen < 0) break;
                int valClose = FindMatchingBrace(inner, valOpen); if (valClose < 0) break;
                string rowObj = inner.Substring(valOpen + 1, valClose - valOpen - 1);
                // Tenta multiple chiavi owner: owner_user_id / user_id / owner
                string owner = ExtractStringField(rowObj, "owner_user_id");
                if (string.IsNullOrEmpty(owner)) owner = ExtractStringField(rowObj, "user_id");
                if (string.IsNullOrEmpty(owner)) owner = ExtractStringField(rowObj, "owner");
                if (!string.IsNullOrEmpty(owner)) ownerMap[siteName] = owner;
                // Resumes after the row's closing brace, so the next quoted string is the next
                // site name.
                i = valClose + 1;
            }
        }
        // LANE9_4: estrai anche il campo 'role' per-progetto se presente.
        internal static readonly Dictionary<string, string> ProjectRoles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Upper-cased iam_role per site. In this code it is written only together with
        /// ProjectRoles, under lock(ProjectRoles).
        /// </summary>
        internal static readonly Dictionary<string, string> ProjectIamRoles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        internal static void ExtractRoles(string raw, Dictionary<string, string> roleMap)
        {
            // Collects only role values; no iam map is filled.
            ExtractRoles(raw, roleMap, null);
        }
        /// <summary>
        /// Walks rows the same way as ExtractOwnerUserIds. A site with an empty or missing role is
        /// left out of roleMap. iam_role is trimmed and upper-cased, so " admin " becomes "ADMIN".
        /// </summary>
        internal static void ExtractRoles(string raw, Dictionary<string, string> roleMap, Dictionary<string, string> iamMap)
        {
            if (string.IsNullOrEmpty(raw)) return;
            int start = raw.IndexOf("\"projects\"", StringComparison.Ordinal);
            if (start < 0) return;
            int objOpen = raw.IndexOf('{', start); if (objOpen < 0) return;
            int objClose = FindMatchingBrace(raw, objOpen); if (objClose <= objOpen) return;
            string inner = raw.Substring(objOpen + 1, objClose - objOpen - 1);
            int i = 0;
            while (i < inner.Length)
            {
                int q1 = inner.IndexOf('"', i); if (q1 < 0) break;
                int q2 = inner.IndexOf('"', q1 + 1); if (q2 < 0) break;
                string siteName = inner.Substring(q1 + 1, q2 - q1 - 1);
                int valOpen = inner.IndexOf('{', q2); if (valOpen < 0) break;
                int valClose = FindMatchingBrace(inner, valOpen); if (valClose < 0) break;
                string rowObj = inner.Substring(valOpen + 1, valClose - valOpen - 1);
                string role = ExtractStringField(rowObj, "role");
                if (!string.IsNullOrEmpty(role)) roleMap[siteName] = role;
                // Estrai anche iam_role per-sito (normalizzato in maiuscolo).
                if (iamMap != null)
                {
                    string iamRole = ExtractStringField(rowObj, "iam_role");
                    if (!string.IsNullOrEmpty(iamRole))
                        iamMap[siteName] = iamRole.Trim().ToUpperInvariant();
                }
                i = valClose + 1;
            }
        }

        /// <summary>
        /// Walks rows the same way as ExtractOwnerUserIds. Status is compared exactly and with
        /// case: "active" rows become ProjectEntry objects, "deleted" rows map the site name to its
        /// project id, and any other or missing status is skipped. A later row with the same name
        /// overwrites the earlier one.
        /// </summary>
        private static void ParseProjectsBlock(string raw,
            Dictionary<string, ProjectRegistryStore.ProjectEntry> cloudActive,
            Dictionary<string, string> cloudDeleted)
        {
            if (string.IsNullOrEmpty(raw)) return;
            int start = raw.IndexOf("\"projects\"", StringComparison.Ordinal);
            if (start < 0) return;
            int objOpen = raw.IndexOf('{', start); if (objOpen < 0) return;
            int objClose = FindMatchingBrace(raw, objOpen); if (objClose <= objOpen) return;
            string inner = raw.Substring(objOpen + 1, objClose - objOpen - 1);

            int i = 0;
            while (i < inner.Length)
            {
                int q1 = inner.IndexOf('"', i); if (q1 < 0) break;
                int q2 = inner.IndexOf('"', q1 + 1); if (q2 < 0) break;
                string siteName = inner.Substring(q1 + 1, q2 - q1 - 1);
                int valOpen = inner.IndexOf('{', q2); if (valOpen < 0) break;
                int valClose = FindMatchingBrace(inner, valOpen); if (valClose < 0) break;
                string rowObj = inner.Substring(valOpen + 1, valClose - valOpen - 1);
                // A missing status or project_id becomes "". A missing display name, host,
                // protocol or remote root stays null.
                string status = ExtractStringField(rowObj, "status") ?? "";
                string projectId = ExtractStringField(rowObj, "project_id") ?? "";
                string displayName = ExtractStringField(rowObj, "display_name");
                if (status == "active")
                {
                    // Catturiamo anche host/protocol/remote_root della riga cloud.
                    cloudActive[siteName] = new ProjectRegistryStore.ProjectEntry
                    {
                        SiteName = siteName,
                        ProjectId = projectId,
                        DisplayName = displayName,
                        Status = "active",
                        Host = ExtractStringField(rowObj, "host"),
                        Protocol = ExtractStringField(rowObj, "protocol"),
                        RemoteRoot = ExtractStringField(rowObj, "remote_root"),
                    };
                }
                else if (status == "deleted")
                {
                    cloudDeleted[siteName] = projectId;
                }
                i = valClose + 1;
            }
        }

        /// <summary>
        /// Counts braces from openPos and returns the index where the depth returns to zero. For
        /// "{a{b}c}" from 0 the depth goes 1, 2, 1, 0 and it returns 6. Braces inside string values
        /// are counted too. Returns -1 when openPos is not '{' or the braces never balance.
        /// </summary>
        private static int FindMatchingBrace(string s, int openPos)
        {
            if (openPos < 0 || openPos >= s.Length || s[openPos] != '{') return -1;
            int depth = 0;
            for (int i = openPos; i < s.Length; i++)
            {
                if (s[i] == '{') depth++;
                else if (s[i] == '}') { depth--; if (depth == 0) return i; }
            }
            return -1;
        }
        /// <summary>
        /// Returns the first occurrence of the key that is followed, after whitespace, by a colon;
        /// the same text appearing as a value is passed over. Only string values are returned, raw
        /// and still escaped. Numbers, null, objects and arrays give null.
        /// </summary>
        private static string ExtractStringField(string body, string key)
        {
            if (string.IsNullOrEmpty(body) || string.IsNullOrEmpty(key)) return null;
            string token = "\"" + key + "\"";
            int idx = 0;
            int p;
            while (true)
            {
                int k = body.IndexOf(token, idx, StringComparison.Ordinal);
                if (k < 0) return null;
                p = k + token.Length;
                while (p < body.Length && (body[p] == ' ' || body[p] == '\t' || body[p] == '\r' || body[p] == '\n')) p++;
                if (p < body.Length && body[p] == ':') break;
                // Continues the search one character past this occurrence.
                idx = k + 1;
            }
            p++;
            while (p < body.Length && (body[p] == ' ' || body[p] == '\t' || body[p] == '\r' || body[p] == '\n')) p++;
            if (p >= body.Length || body[p] != '"') return null;
            int start = p;
            int end = body.IndexOf('"', start + 1);
            while (end > 0 && IsEscapedQuote(body, end, start)) end = body.IndexOf('"', end + 1);
            // A value with no closing quote gives null.
            if (end < 0) return null;
            return body.Substring(start + 1, end - start - 1);
        }

        // A quote after an odd run of backslashes (above floor) is escaped.
        internal static bool IsEscapedQuote(string s, int pos, int floor)
        {
            int n = 0;
            for (int j = pos - 1; j > floor && s[j] == '\\'; j--) n++;
            return n % 2 == 1;
        }
    }
}
