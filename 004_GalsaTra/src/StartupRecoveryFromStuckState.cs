/*
 * Detects a local project registry stuck in a state the UI cannot leave by itself, and rebuilds it
 * from the cloud project list. Run first asks DetectStuckState, which reads the stored snapshot
 * and the pending tombstone queue. Only when that reports stuck does Run fetch the cloud list,
 * parse it with the small brace-scanning helpers, and apply it to the store under
 * ProjectRegistryStore.SyncRoot. If the fetch fails, Run arms one shared timer that calls Run
 * again every 30 seconds. The chain stops when the cloud answers, the stuck state is gone, or 20
 * attempts have passed. The retry fields are static, so at most one retry chain exists per
 * process.
 */
using System;
using System.Collections.Generic;

namespace GalsaTra
{
    /// <summary>
    /// Lane 9.1: startup recovery di fronte a uno "stato sporco" locale del
    /// registro progetti (es. siti rimasti in pending_delete) che la UI ereditava
    /// e rilanciava.
    ///
    ///  1. Detector: lastSeenRegistryVersion=0 con cache locale popolata, tombstone
    ///     pending con piu' di 5 retry, oppure nessuna entry locale active/pending_add.
    ///  2. Recovery: fetch della lista progetti cloud, applica cloud-as-
    ///     authoritative, archivia le pending tombstone gia' risolte su cloud,
    ///     schedula retry in-session ogni 30s se cloud non raggiungibile
    ///     (offline boot).
    ///  3. Dopo recovery riuscita il report segnala alla UI di ricostruire la lista.
    /// </summary>
    public static class StartupRecoveryFromStuckState
    {
        /// <summary>
        /// Guards _retryTimer and _retryCount. Both are touched by callers of ScheduleRecoveryRetry
        /// and by the timer callback, which runs on thread-pool threads.
        /// </summary>
        private static readonly object _retryLock = new object();
        /// <summary>
        /// Non-null while a retry chain is armed. A later ScheduleRecoveryRetry sees it and
        /// returns, which also stops the timer's own call to Run from arming a second timer.
        /// </summary>
        private static System.Threading.Timer _retryTimer;
        /// <summary>
        /// Attempt number within the current chain. It is reset to 0 only when a new timer is
        /// armed.
        /// </summary>
        private static int _retryCount;
        /// <summary>
        /// The first attempt fires 30 s after arming, so the 20th and last attempt fires 600 s
        /// after arming.
        /// </summary>
        private const int RECOVERY_RETRY_MAX = 20;        // ~10 min di retry
        /// <summary>
        /// Used as both the initial delay and the period, so no retry runs immediately when the
        /// chain is armed.
        /// </summary>
        private const int RECOVERY_RETRY_INTERVAL_MS = 30_000;

        /// <summary>
        /// Outcome of one Run. Counters stay 0 and flags stay false for every step that was
        /// skipped, so a report from an early return carries only Reason and possibly Notes.
        /// </summary>
        public sealed class RecoveryReport
        {
            public bool DetectedStuckState;
            public bool CloudReachable;
            /// <summary>
            /// Taken from the response's registry_version. It is written into the local snapshot
            /// only when greater than the stored value, and sent to the callback only when above 0.
            /// </summary>
            public int CloudRegistryVersion;
            public int CloudActiveCount;
            /// <summary>
            /// Counts cloud-active sites whose local entry was pending_delete or deleted and was
            /// flipped back to active. LocalActiveSeeded counts cloud-active sites that had no
            /// local entry and were created.
            /// </summary>
            public int LocalPendingDeleteCleared;
            public int LocalActiveSeeded;
            public int PendingTombstonesArchived;
            public bool UiRebuildSignaled;
            /// <summary>
            /// Holds the detector's reason code, or missing_userid_or_token. Notes collects
            /// space-prefixed exception fragments from the fetch, parse and archive steps.
            /// </summary>
            public string Reason = "";
            public string Notes = "";
        }

        /// <summary>
        /// Detector pure: condizioni "stato impossibile" che meritano recovery
        /// agressiva invece del retry classico. Restituisce true se raccogliamo
        /// abbastanza segnali.
        /// </summary>
        public static bool DetectStuckState(string userId, int lastSeenRegistryVersion, out string reason)
        {
            reason = "";
            if (string.IsNullOrEmpty(userId)) { reason = "no_user_id"; return false; }
            // The three checks run in a fixed order, and the first match sets reason and returns.
            // For example, with lastSeenRegistryVersion 0 and 3 stored projects, reason becomes
            // stale_registry_version_zero_with_local_entries entries=3 and the queue is never
            // read.
            ProjectRegistryStore.RegistrySnapshot snap = ProjectRegistryStore.Load(userId);
            // A null Projects map counts as empty, so checks #1 and #3 cannot fire for an empty
            // store and only the queue check remains.
            int total = snap.Projects != null ? snap.Projects.Count : 0;

            // Stato sospetto #1: lastSeen=0 ma cache disco popolata (mai dichiarato cloud)
            if (lastSeenRegistryVersion == 0 && total > 0)
            {
                reason = "stale_registry_version_zero_with_local_entries entries=" + total;
                return true;
            }

            // Stato sospetto #2: tombstone pending in coda da >5 retry consecutivi
            // (segnale che il backend rifiuta delete ma l'UI mostra comunque stato
            // "in corso" perche' la pending tombstone impedisce il merge).
            try
            {
                // Any exception while reading the queue is swallowed. A broken queue therefore
                // only skips this check, and detection falls through to check #3.
                List<PendingTombstoneQueue.Entry> entries = PendingTombstoneQueue.ListAll();
                if (entries != null)
                {
                    foreach (PendingTombstoneQueue.Entry e in entries)
                    {
                        if (e == null) continue;
                        // Entries owned by another user are skipped. Entries with no owner are
                        // counted for every user.
                        if (!string.IsNullOrEmpty(e.OwnerUserId)
                            && !string.Equals(e.OwnerUserId, userId, StringComparison.Ordinal))
                            continue;
                        // Exactly 5 attempts does not trigger; an entry at 6 does. Only the first
                        // matching entry is reported.
                        if (e.RetryAttempts > 5)
                        {
                            reason = "stuck_pending_tombstone site=" + e.SiteName
                                + " retries=" + e.RetryAttempts;
                            return true;
                        }
                    }
                }
            }
            catch { }

            // Stato sospetto #3: nessuna entry locale e' active o pending_add.
            if (total > 0)
            {
                int activeOrPending = 0;
                // Null values are skipped rather than counted. A store whose entries are all null
                // therefore reaches activeOrPending 0 and is reported stuck.
                foreach (KeyValuePair<string, ProjectRegistryStore.ProjectEntry> kv in snap.Projects)
                {
                    if (kv.Value == null) continue;
                    // The status comparison is ordinal and case-sensitive. Any other value,
                    // including pending_delete and deleted, counts as not visible.
                    if (kv.Value.Status == "active" || kv.Value.Status == "pending_add") activeOrPending++;
                }
                if (activeOrPending == 0)
                {
                    reason = "all_local_entries_non_visible entries=" + total
                        + " active_or_pending=0";
                    return true;
                }
            }

            // Reached only when no check matched, with reason still empty.
            return false;
        }

        /// <summary>
        /// Lane 9.1: recovery in-session periodica. Se al boot cloud non era
        /// raggiungibile, schedula un retry ogni 30s per max ~10 min: quando
        /// cloud torna, il recovery completa automaticamente senza bisogno di
        /// restart manuale. Il timer si disarma da solo dopo SUCCESS o timeout.
        /// </summary>
        private static void ScheduleRecoveryRetry(
            string userId,
            string bearerToken,
            string workstationLabel,
            int currentLastSeenVersion,
            Action<int> onLastSeenVersionUpdate)
        {
            lock (_retryLock)
            {
                // A chain that is already running keeps the arguments it was armed with, and the
                // arguments of this call are dropped.
                if (_retryTimer != null) return; // gia' armato
                _retryCount = 0;
                // The counter is incremented under the lock because System.Threading.Timer can
                // start a new callback while a slow previous one is still running.
                _retryTimer = new System.Threading.Timer(delegate
                {
                    int attempt;
                    lock (_retryLock)
                    {
                        attempt = ++_retryCount;
                    }
                    bool disarm = false;
                    try
                    {
                        // Every attempt reuses the currentLastSeenVersion captured when the chain
                        // was armed. If the cloud is still down, Run calls ScheduleRecoveryRetry
                        // again, which returns at once because _retryTimer is still set.
                        RecoveryReport rep = Run(userId, bearerToken, workstationLabel,
                            currentLastSeenVersion, onLastSeenVersionUpdate);
                        // The chain stops once the cloud answered, since the recovery was then
                        // applied, or once the detector no longer finds a stuck state. An
                        // exception leaves disarm false, so the chain continues up to the cap.
                        if (rep == null || rep.CloudReachable || !rep.DetectedStuckState)
                        {
                            disarm = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        try { FO.Log("LANE9_1 STARTUP_RECOVERY retry n=" + attempt + " ex=" + ex.Message); } catch { }
                    }
                    // The cap applies whatever the outcome, so attempt 20 always ends the chain.
                    if (attempt >= RECOVERY_RETRY_MAX) disarm = true;
                    if (disarm)
                    {
                        lock (_retryLock)
                        {
                            // The null check covers another callback that has already disposed and
                            // cleared the timer.
                            if (_retryTimer != null)
                            {
                                try { _retryTimer.Dispose(); } catch { }
                                _retryTimer = null;
                            }
                        }
                        try { FO.Log("LANE9_1 STARTUP_RECOVERY retry chain ended n=" + attempt); } catch { }
                    }
                }, null, RECOVERY_RETRY_INTERVAL_MS, RECOVERY_RETRY_INTERVAL_MS);
                try { FO.Log("LANE9_1 STARTUP_RECOVERY: in-session retry armed (every " + (RECOVERY_RETRY_INTERVAL_MS / 1000) + "s, max " + RECOVERY_RETRY_MAX + ")"); } catch { }
            }
        }

        /// <summary>
        /// Esegue la recovery sincrona. Forza una fetch cloud reale,
        /// applica cloud-as-authoritative, archivia stable delete e segnala
        /// alla UI di ricostruire la lista senza aspettare il prossimo poll.
        /// </summary>
        public static RecoveryReport Run(
            string userId,
            string bearerToken,
            string workstationLabel,
            int currentLastSeenVersion,
            Action<int> onLastSeenVersionUpdate)
        {
            var report = new RecoveryReport();
            // Both values are required because the token authorizes the cloud fetch. When either
            // is missing, the detector does not run and nothing is read or written.
            if (string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(bearerToken))
            {
                report.Reason = "missing_userid_or_token";
                return report;
            }

            string reason;
            // Detection gates every step below, so a registry the detector considers healthy is
            // never overwritten from the cloud here.
            bool stuck = DetectStuckState(userId, currentLastSeenVersion, out reason);
            report.DetectedStuckState = stuck;
            report.Reason = reason;
            if (!stuck)
            {
                try { FO.Log("LANE9_1 STARTUP_RECOVERY: no stuck state detected — skip"); } catch { }
                return report;
            }

            try
            {
                // Only the first 12 characters of the user id are logged; shorter ids are logged
                // whole.
                FO.Log("LANE9_1 STARTUP_RECOVERY_RUN reason=" + reason
                    + " user_short=" + (userId.Length > 12 ? userId.Substring(0, 12) : userId));
            }
            catch { }

            ApiResponse resp = null;
            try
            {
                // A thrown exception is recorded in Notes and then handled exactly like a failed
                // response, because resp stays null.
                resp = AuthClient.ProjectsList(bearerToken);
            }
            catch (Exception ex)
            {
                report.Notes += " fetch_ex=" + ex.Message;
            }

            // On failure the local store is left untouched and the retry chain is armed. The
            // report returns with CloudReachable false and DetectedStuckState true, which is
            // exactly the case in which the timer callback keeps going.
            if (resp == null || !resp.Ok)
            {
                report.CloudReachable = false;
                try
                {
                    FO.Log("LANE9_1 STARTUP_RECOVERY: cloud unreachable code="
                        + (resp == null ? "(null)" : (resp.Code ?? ""))
                        + " -> keep local cache visible, arm in-session retry (no manual restart needed)");
                }
                catch { }
                // Lane 9.1 v2: auto-retry in-session, niente piu' restart manuale necessario.
                ScheduleRecoveryRetry(userId, bearerToken, workstationLabel,
                    currentLastSeenVersion, onLastSeenVersionUpdate);
                return report;
            }
            report.CloudReachable = true;
            report.CloudRegistryVersion = resp.DataInt("registry_version");
            // Stored as reported and never compared with the number of active sites actually
            // parsed from the body.
            report.CloudActiveCount = resp.DataInt("active_count");
            string rawCloud = resp.RawBody ?? "";
            // Both maps are keyed by site name, ignoring case, and hold the project_id. A site
            // listed twice keeps the last value parsed.
            Dictionary<string, string> cloudActive = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> cloudDeleted = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // A parse exception keeps whatever entries were added before it, and recovery
                // continues with those partial maps.
                ParseCloudProjectsBlock(rawCloud, cloudActive, cloudDeleted);
            }
            catch (Exception ex)
            {
                report.Notes += " parse_ex=" + ex.Message;
            }

            try
            {
                FO.Log("LANE9_1 STARTUP_RECOVERY: cloud_state registry_version="
                    + report.CloudRegistryVersion + " active=" + cloudActive.Count
                    + " deleted=" + cloudDeleted.Count);
            }
            catch { }

            // 4) Cloud-as-authoritative apply
            int seeded = 0;
            int clearedPending = 0;
            // Load, every change and Save run under SyncRoot, so no other code holding that lock
            // can save between this read and this write.
            lock (ProjectRegistryStore.SyncRoot)
            {
                ProjectRegistryStore.RegistrySnapshot snap = ProjectRegistryStore.Load(userId);
                if (snap.Projects == null)
                    snap.Projects = new Dictionary<string, ProjectRegistryStore.ProjectEntry>(StringComparer.OrdinalIgnoreCase);
                foreach (KeyValuePair<string, string> kv in cloudActive)
                {
                    string site = kv.Key;
                    string pid = kv.Value;
                    if (string.IsNullOrEmpty(site)) continue;
                    // Local entries are changed only when hidden as pending_delete or deleted. An
                    // active or pending_add entry keeps its own ProjectId and fields, even if the
                    // cloud value differs.
                    if (snap.Projects.ContainsKey(site) && snap.Projects[site] != null)
                    {
                        ProjectRegistryStore.ProjectEntry e = snap.Projects[site];
                        if (e.Status == "pending_delete" || e.Status == "deleted")
                        {
                            e.Status = "active";
                            e.UpdatedAtUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                            // The site's local tombstone is also removed, so the registry and its
                            // tombstones agree that the site is live.
                            if (snap.Tombstones.ContainsKey(site))
                                snap.Tombstones.Remove(site);
                            clearedPending++;
                            try
                            {
                                FO.Log("LANE9_1 STARTUP_RECOVERY: cleared local pending_delete for cloud-active site=" + site);
                            }
                            catch { }
                        }
                    }
                    else
                    {
                        // A missing site is created from the cloud project_id, with the site name
                        // as display name and workspace projects/<site>. For example, site alpha
                        // gets LocalWorkspace projects/alpha and the given workstation label, or
                        // an empty label when it is null.
                        snap.Projects[site] = new ProjectRegistryStore.ProjectEntry
                        {
                            SiteName = site,
                            ProjectId = pid,
                            Status = "active",
                            DisplayName = site,
                            LocalWorkspace = "projects/" + site,
                            CreatedAtUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                            CreatedByWorkstation = workstationLabel ?? "",
                            UpdatedAtUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")
                        };
                        if (snap.Tombstones.ContainsKey(site))
                            snap.Tombstones.Remove(site);
                        seeded++;
                    }
                }
                // Materializza cloud-deleted come Tombstone sticky (visibility
                // invariant). Se gia' presente non sovrascrive.
                foreach (KeyValuePair<string, string> kv in cloudDeleted)
                {
                    string site = kv.Key;
                    if (string.IsNullOrEmpty(site)) continue;
                    // An existing tombstone is left as it is, including its original deletion time
                    // and workstation.
                    if (!snap.Tombstones.ContainsKey(site))
                    {
                        snap.Tombstones[site] = new ProjectRegistryStore.TombstoneEntry
                        {
                            SiteName = site,
                            ProjectId = kv.Value,
                            Status = "deleted",
                            DeletedAtUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                            DeletedByWorkstation = "cloud_authoritative_recovery",
                            Sticky = true
                        };
                    }
                    // A local entry for a cloud-deleted site stays in Projects with status
                    // deleted, so it is hidden rather than removed.
                    if (snap.Projects.ContainsKey(site))
                    {
                        snap.Projects[site].Status = "deleted";
                        snap.Projects[site].UpdatedAtUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                    }
                }
                // The stored version only moves forward. For example, cloud 7 over local 9 keeps 9
                // and leaves LastGoodUtc unchanged.
                if (report.CloudRegistryVersion > snap.RegistryVersion)
                {
                    snap.RegistryVersion = report.CloudRegistryVersion;
                    snap.LastGoodUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                }
                // All changes are written in a single Save.
                ProjectRegistryStore.Save(userId, snap);
            }
            report.LocalPendingDeleteCleared = clearedPending;
            report.LocalActiveSeeded = seeded;

            // 5) Archive pending tombstones whose site is now stably deleted su
            // cloud (o riattivato su cloud): la coda e' stata risolta dal backend,
            // possiamo smettere di colpirlo ad ogni ciclo.
            int archived = 0;
            try
            {
                // The queue is read again after Save. Entries of other owners are skipped, as in
                // detection.
                List<PendingTombstoneQueue.Entry> entries = PendingTombstoneQueue.ListAll();
                if (entries != null)
                {
                    foreach (PendingTombstoneQueue.Entry e in entries)
                    {
                        if (e == null || string.IsNullOrEmpty(e.SiteName)) continue;
                        if (!string.IsNullOrEmpty(e.OwnerUserId)
                            && !string.Equals(e.OwnerUserId, userId, StringComparison.Ordinal))
                            continue;
                        // Any queued delete whose site the cloud lists is dropped, whether the
                        // site is deleted or active, because the cloud outcome settles it either
                        // way. Sites the cloud does not mention stay queued. A Remove failure is
                        // swallowed but still counted in archived.
                        if (cloudDeleted.ContainsKey(e.SiteName))
                        {
                            try { PendingTombstoneQueue.Remove(e.SiteName); } catch { }
                            archived++;
                            try
                            {
                                FO.Log("LANE9_1 STARTUP_RECOVERY: archive resolved pending_tombstone site="
                                    + e.SiteName + " retries=" + e.RetryAttempts);
                            }
                            catch { }
                        }
                        else if (cloudActive.ContainsKey(e.SiteName))
                        {
                            try { PendingTombstoneQueue.Remove(e.SiteName); } catch { }
                            archived++;
                            try
                            {
                                FO.Log("LANE9_1 STARTUP_RECOVERY: drop pending_tombstone (cloud reactivated) site="
                                    + e.SiteName);
                            }
                            catch { }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                report.Notes += " archive_ex=" + ex.Message;
            }
            report.PendingTombstonesArchived = archived;

            // 6) Aggiorna lastSeen + segnala UI
            if (report.CloudRegistryVersion > 0 && onLastSeenVersionUpdate != null)
            {
                try { onLastSeenVersionUpdate(report.CloudRegistryVersion); } catch { }
            }
            // Set on every successful fetch, even when nothing changed locally, so the caller
            // rebuilds its list from the saved store.
            report.UiRebuildSignaled = true;

            try
            {
                FO.Log("LANE9_1 STARTUP_RECOVERY_COMPLETE cloud_version=" + report.CloudRegistryVersion
                    + " seeded=" + report.LocalActiveSeeded
                    + " cleared_pending=" + report.LocalPendingDeleteCleared
                    + " archived_tombstones=" + report.PendingTombstonesArchived);
                try
                {
                    // Nested inside the outer try, so a failure to emit the event never hides the
                    // completed report from the caller.
                    SnLog.Emit(
                        "recovery",
                        "startup_recovery_complete",
                        EventClass.Verified,
                        EventLevel.Info,
                        decision: "startup_recovery_complete",
                        context: new System.Collections.Generic.Dictionary<string, object>
                        {
                            { "reason", report.Reason ?? "" },
                            { "cloud_registry_version", report.CloudRegistryVersion },
                            { "seeded", report.LocalActiveSeeded },
                            { "cleared_pending_delete", report.LocalPendingDeleteCleared },
                            { "archived_tombstones", report.PendingTombstonesArchived }
                        });
                }
                catch { }
            }
            catch { }

            return report;
        }

        // ------- helpers (parsing minimale grezzo, evita regex nuove) -------
        // Cerca { "projects": { "site": {"status":"...","project_id":"..."} ... } }
        private static void ParseCloudProjectsBlock(
            string raw,
            Dictionary<string, string> cloudActive,
            Dictionary<string, string> cloudDeleted)
        {
            if (string.IsNullOrEmpty(raw)) return;
            // Uses the first occurrence of "projects" in the body and the first brace after it.
            // For example, {"ok":true,"projects":{"alpha":{"status":"active","project_id":"p1"}}}
            // yields the block "alpha":{"status":"active","project_id":"p1"}.
            int projStart = raw.IndexOf("\"projects\"", StringComparison.Ordinal);
            if (projStart < 0) return;
            int firstBrace = raw.IndexOf('{', projStart);
            if (firstBrace < 0) return;
            int end = FindMatchingBrace(raw, firstBrace);
            // Also covers the -1 returned for an unbalanced object.
            if (end <= firstBrace) return;
            string block = raw.Substring(firstBrace + 1, end - firstBrace - 1);
            // Iterare entries: "<site>": { ... }
            // Strategia: scan quoted keys at depth 0 di sotto-blocco.
            int p = 0;
            // Each pass takes the next quoted string as the site key and the next brace-delimited
            // object after it as that site's entry, then resumes just past that object.
            while (p < block.Length)
            {
                int q1 = block.IndexOf('"', p);
                if (q1 < 0) break;
                int q2 = block.IndexOf('"', q1 + 1);
                if (q2 < 0) break;
                string key = block.Substring(q1 + 1, q2 - q1 - 1);
                int b1 = block.IndexOf('{', q2);
                if (b1 < 0) break;
                int b2 = FindMatchingBrace(block, b1);
                if (b2 < 0) break;
                string entryBlock = block.Substring(b1 + 1, b2 - b1 - 1);
                string status = ExtractStringField(entryBlock, "status");
                string pid = ExtractStringField(entryBlock, "project_id");
                // Only the statuses active and deleted are kept; entries with any other status are
                // dropped. A missing project_id becomes an empty string. An active row whose access
                // is not member (ZeroLocalState.IsNonMemberAccess, as in the hydrator's membership
                // filter) is dropped too, so a removed member's deleted project stays deleted.
                if (status == "active" && !ZeroLocalState.IsNonMemberAccess(ExtractStringField(entryBlock, "access"))) cloudActive[key] = pid ?? "";
                else if (status == "deleted") cloudDeleted[key] = pid ?? "";
                p = b2 + 1;
            }
        }

        /// <summary>
        /// Counts braces from openPos and returns the index of the closing brace that brings depth
        /// back to 0. It returns -1 when openPos is not an opening brace or the text ends first.
        /// For example, in {a{b}c} starting at 0 it returns 6.
        /// </summary>
        private static int FindMatchingBrace(string s, int openPos)
        {
            if (openPos < 0 || openPos >= s.Length || s[openPos] != '{') return -1;
            int depth = 0;
            for (int i = openPos; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '{') depth++;
                else if (c == '}') { depth--; if (depth == 0) return i; }
            }
            return -1;
        }

        private static string ExtractStringField(string body, string key)
        {
            // Finds the first quoted key that is followed by a colon after optional whitespace,
            // and returns the raw text between the following pair of quotes.
            if (string.IsNullOrEmpty(body) || string.IsNullOrEmpty(key)) return null;
            string needle = "\"" + key + "\"";
            int from = 0;
            int i;
            while (true)
            {
                int k = body.IndexOf(needle, from, StringComparison.Ordinal);
                if (k < 0) return null;
                i = k + needle.Length;
                while (i < body.Length && (body[i] == ' ' || body[i] == '\t' || body[i] == '\r' || body[i] == '\n')) i++;
                if (i < body.Length && body[i] == ':') break;
                // Moving one character past the match skips an occurrence used as a value. For
                // example, in {"type":"status","status":"active"} the first "status" is followed
                // by a comma, so the search continues to the real key.
                from = k + 1;
            }
            int colon = i;
            int q = colon + 1;
            while (q < body.Length && (body[q] == ' ' || body[q] == '\t' || body[q] == '\r' || body[q] == '\n')) q++;
            // Non-string values such as numbers, null or objects return null.
            if (q >= body.Length || body[q] != '"') return null;
            int start = q;
            int end = body.IndexOf('"', start + 1);
            // A quote after an odd run of backslashes is treated as escaped and skipped. The result
            // is not unescaped, so the backslash stays in the returned text.
            while (end > 0 && CloudProjectRegistryHydrator.IsEscapedQuote(body, end, start))
                end = body.IndexOf('"', end + 1);
            if (end < 0) return null;
            return body.Substring(start + 1, end - start - 1);
        }
    }
}
