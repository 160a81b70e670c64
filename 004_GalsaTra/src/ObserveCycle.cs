/*
 * Runs read-only observation cycles for configured sites. Run admits at most one cycle per site
 * per minute and at most three in flight, then queues RunInner on the thread pool. RunInner walks
 * the remote tree in resumable segments through AgentObserveClient and handles vault onboarding
 * and login failures along the way. It then diffs the result against the site's saved snapshot,
 * classifies the differences into file events, and rewrites the snapshot, status.json and
 * files.tsv. Static per-site state (tick times, in-flight set, recent deletes, failure streaks)
 * lives for the process only and is shared across cycles under locks.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace GalsaTra
{
    /// <summary>
    /// Cloud-first read-only observation (buildplan Architectural Invariant 4+5 / Task 6).
    ///
    /// One observation cycle for one configured site = walk the remote tree through the GalsaTra
    /// control plane (agent/observe/walk, bounded, resumable — AgentObserveClient), diff against
    /// the site's local snapshot, build fs.* events, and refresh the passive LOCAL inventory
    /// (.galsatra/files.tsv) plus the bridge-maintained control-plane bundle.
    ///
    /// This cycle itself issues ZERO FTP commands: the server owns the single FTP session and the
    /// persistent listing cache. The first cycle per site records a baseline and emits no events
    /// (emitting the whole pre-existing tree as created would flood the control plane).
    /// </summary>
    internal static class ObserveCycle
    {
        /// <summary>
        /// Also used by WriteStatus as the offset for next_attempt_utc, so the advertised next
        /// attempt is the earliest admission time, not a schedule.
        /// </summary>
        const int MIN_INTERVAL_MS = 60_000;   // per site — per invariant 5, at most once per minute
        /// <summary>
        /// Invoked with the site name by ClearLocalCredentialOnce, at most once per site per
        /// process, and only while EnableCredentialClearing is true.
        /// </summary>
        internal static Action<string> ClearLocalCredential;
        /// <summary>
        /// Invoked with the site name and the walk error code when a login failure is judged hard:
        /// a revoked credential, or the streak reaching CREDENTIAL_FAIL_ALERT_THRESHOLD.
        /// </summary>
        internal static Action<string, string> OnCredentialRejected;
        /// <summary>
        /// Raised through FireRemoteChanged for created, modified and deleted paths only; renamed,
        /// copied and restored paths do not raise it.
        /// </summary>
        internal static Action<string, string> OnRemoteFileChanged;
        /// <summary>
        /// With 3, the first two consecutive ERR_FTP_LOGIN results are reported as transient and
        /// the third is treated as a rejected password.
        /// </summary>
        const int CREDENTIAL_FAIL_ALERT_THRESHOLD = 3;
        // S2.1: log-only when false (code intact). Flipping the FTP password should NOT wipe the
        // vaulted agent credential — the control plane holds it server-side — and a silent local
        // delete produced "cloud guidance said AvailableLocal while Settings said it was deleted".
        internal static bool EnableCredentialClearing = false;
        /// <summary>
        /// Guards _lastTick, _running, _recentDeletes, _vaulted and _credCleared; _loginFailStreak
        /// is locked on itself instead.
        /// </summary>
        static readonly object _lock = new object();

        /// <summary>
        /// Copies the delegate to a local before testing it, so a concurrent unsubscribe cannot
        /// null it between the check and the call; subscriber exceptions are swallowed so one
        /// handler cannot abort the diff.
        /// </summary>
        static void FireRemoteChanged(string site, string rel)
        {
            var a = OnRemoteFileChanged;
            if (a != null) { try { a(site, rel); } catch { } }
        }

        /// <summary>
        /// The site is marked before the callback runs, so a callback that throws is not retried
        /// for that site in this process.
        /// </summary>
        static void ClearLocalCredentialOnce(string siteName)
        {
            if (!EnableCredentialClearing) return;
            lock (_lock)
            {
                if (_credCleared.Contains(siteName)) return;
                _credCleared.Add(siteName);
            }
            var a = ClearLocalCredential;
            if (a != null) { try { a(siteName); } catch { } }
        }
        /// <summary>
        /// Environment.TickCount at the start of the last admitted cycle per site, compared
        /// case-insensitively like all the per-site maps here.
        /// </summary>
        static readonly Dictionary<string, int> _lastTick = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Sites whose cycle is queued or running; entries are removed only in the worker's finally
        /// block.
        /// </summary>
        static readonly HashSet<string> _running = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Paths deleted per site, kept in memory only, so after a restart a reappearing path is
        /// reported as created rather than restored.
        /// </summary>
        static readonly Dictionary<string, HashSet<string>> _recentDeletes = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        static readonly HashSet<string> _vaulted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static readonly HashSet<string> _credCleared = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Consecutive cloud login failures per site; cleared only after a complete walk with no
        /// unreadable folders.
        /// </summary>
        static readonly Dictionary<string, int> _loginFailStreak = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Admission gate that returns at once; the actual walk runs on a thread-pool thread, so
        /// callers never block on network work.
        /// </summary>
        internal static void Run(string siteName, SC sc, string bearer)
        {
            // Sites without a host value are never observed.
            if (string.IsNullOrEmpty(siteName) || sc == null || string.IsNullOrEmpty(sc.Ho)) return;
            lock (_lock)
            {
                // A cycle already in flight for this site wins; the duplicate call is dropped, not
                // queued.
                if (_running.Contains(siteName)) return;
                // GalsaTra v13.2.45 (R8.SYNC REMOTE-OBSERVE): bound concurrent cloud walks so a
                // single noisy site or a small host's IP-flood protection doesn't starve the rest,
                // and a hung walk can't pile up workers. A site dropped by the gate is picked up
                // again on a later call.
                if (_running.Count >= 3) { try { FO.Log("OBSERVE deferred (concurrency gate) " + siteName + " inflight=" + _running.Count.ToString()); } catch { } return; }
                // The unchecked subtraction gives the right elapsed time across TickCount
                // wrap-around. For example, t = int.MaxValue - 10000 and now = int.MinValue +
                // 20000 gives el = 30001, which is under 60000, so the call is skipped. A negative
                // el lets the cycle run.
                int t;
                if (_lastTick.TryGetValue(siteName, out t))
                {
                    int el = unchecked(Environment.TickCount - t);
                    if (el >= 0 && el < MIN_INTERVAL_MS) return;
                }
                // The tick is recorded before the walk, so a cycle that later fails still holds
                // off the next one for a full minute. Calls dropped by the concurrency gate above
                // record nothing and can run on the next call.
                _lastTick[siteName] = Environment.TickCount;
                _running.Add(siteName);
            }
            // The finally block always removes the site from _running, even when RunInner throws,
            // so a failed cycle never blocks the site permanently.
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                try { RunInner(siteName, sc, bearer); }
                catch (Exception e) { try { FO.Log("OBSERVE err " + siteName + ": " + e.Message); } catch { } }
                finally { lock (_lock) { _running.Remove(siteName); } }
            });
        }

        /// <summary>
        /// The gates run in a fixed order: guidance write-through, authority, Cutover, session
        /// presence, then cool-down. Only after all of them pass does any walk request go out.
        /// </summary>
        static void RunInner(string siteName, SC sc, string bearer)
        {
            if (sc == null || string.IsNullOrEmpty(siteName)) return;
            // GalsaTra v13.0.59: the cloud catalogue write-through (agent guidance) must run for
            // LOCAL-authority projects too, or the control plane has nothing to re-map when an
            // agent later reads the project. It is run before the authority gate.
            try { WorkContextBundle.EnsureAgentGuidance(siteName, sc); } catch { }
            // GalsaTra v11.7.117: route through ProjectAuthorityIndex.
            if (!ProjectAuthorityIndex.ShouldWalk(siteName)) {
                // FirstSkip limits this log line, so a site that is skipped every cycle does not
                // flood the log.
                if (ProjectAuthorityIndex.FirstSkip(siteName)) { try { FO.Log("OBSERVE skip " + siteName + ": authority=galsatra (control plane reconciles; live delta invalidates the read cache)"); } catch { } }
                return;
            }
            // Returns without writing status, because WriteStatus is also disabled while
            // Cutover.Enabled is set.
            if (Cutover.Enabled) return;
            if (string.IsNullOrEmpty(bearer))
            {
                WriteStatus(sc, "skipped: sign in to GalsaTra (cloud observation needs your account session)");
                return;
            }

            // Server-side auth gate: while the account is in its post-failure cool-down, do not walk
            // at all — a wrong-password retry every cycle is what tips the remote host into an access
            // ban.
            if (FO.Is530CoolingDown(sc))
            {
                // The wait is rounded down to whole minutes but shown as at least 1. For example,
                // 90000 ms shows "~1 min" and 30000 ms also shows "~1 min".
                int remMs = FO.Cooldown530RemainingMs(sc);
                WriteStatus(sc, "skipped: FTP cooling down (server rate-limit) — retry in ~" + Math.Max(1, remMs / 60000) + " min");
                try { FO.Log("OBSERVE skip " + siteName + ": ftp cooling down rem_ms=" + remMs.ToString()); } catch { }
                return;
            }

            // One wire reference is used both for walking and for vault onboarding, so the stored
            // credential and the walk refer to the same project.
            string wire = ProjectRef.Wire(siteName, null);
            // Maps each relative path to its mtime, case-insensitively, so two remote paths
            // differing only by case collapse into one entry.
            var cur = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            string walkId = "";
            bool complete = false;
            bool onboarded = false;
            int segments = 0;
            // Folders the control plane could not read this cycle. Silently treating their files
            // as deleted is what would create events we can't undo.
            var unreadableDirs = new List<string>();
            // Each loop iteration is one Walk request resumed by walkId. A tree that needs more
            // than 300 segments ends the cycle as partial.
            const int MAX_SEGMENTS = 300;   // safety cap per cycle
            while (!complete && segments < MAX_SEGMENTS)
            {
                segments++;
                // An empty walkId starts a new walk; a non-empty one asks the server to continue
                // from where the previous segment stopped.
                var w = AgentObserveClient.Walk(bearer, wire, walkId);
                if (w == null || !w.Ok)
                {
                    // Onboarding is attempted at most once per cycle; a second
                    // ERR_CREDENTIAL_NOT_FOUND in the same cycle falls through to the generic
                    // error path.
                    if (w != null && w.Error == "ERR_CREDENTIAL_NOT_FOUND" && !onboarded)
                    {
                        onboarded = true;
                        // Onboarding needs the locally stored password; without it the cycle stops
                        // and asks for the password to be entered again.
                        string pwd = SecretStore.GetPassword(sc);
                        if (!string.IsNullOrEmpty(pwd) && !string.IsNullOrEmpty(sc.Ho))
                        {
                            var st = CredentialVaultClient.Store(bearer, wire, sc.Ho, sc.Us, sc.Po,
                                string.IsNullOrEmpty(sc.Ro) ? "/" : sc.Ro, pwd);
                            if (st != null && st.Ok)
                            {
                                // The server grant state is the single source of truth. Keep
                                // the opaque id when the catalogue returned one; otherwise keep the
                                // project id as a stable wire reference.
                                try
                                {
                                    // A returned credential id takes precedence; otherwise an
                                    // existing id is kept, and only an empty one is replaced by
                                    // the wire reference.
                                    if (!string.IsNullOrEmpty(st.CredentialId)) sc.CredentialId = st.CredentialId;
                                    else if (string.IsNullOrEmpty(sc.CredentialId)) sc.CredentialId = wire;
                                    // A NeedsReauth or revoked status is never overwritten by a
                                    // successful store.
                                    if (sc.CredentialStatus != "NeedsReauth" && sc.CredentialStatus != "revoked")
                                        sc.CredentialStatus = "AvailableLocal";
                                    sc.CredentialVersion = st.CredentialVersion;
                                }
                                catch { }
                                try { FO.Log("VAULT onboarded " + siteName + " (cloud-observe; status=AvailableLocal)"); }
                                catch { }
                                // Restarts the walk from the beginning now that the credential
                                // exists; this retry still counts toward MAX_SEGMENTS.
                                walkId = "";
                                continue;
                            }
                            WriteStatus(sc, "error: vault onboarding failed (" + (st != null ? st.Error : "null") + ")");
                            return;
                        }
                        WriteStatus(sc, "skipped: not in cloud vault + no local credential — open the project and re-enter the FTP password");
                        return;
                    }
                    string we = w != null ? w.Error : "null";
                    FO.Log("OBSERVE cloud walk fail " + siteName + ": " + we);
                    // Only these two codes feed the failure streak; every other error returns
                    // without touching it.
                    if (we == "ERR_FTP_LOGIN" || we == "ERR_CREDENTIAL_REVOKED")
                    {
                        // A revoked credential, or repeated login failures, is treated as proof the
                        // stored FTP password is wrong; single failures are treated as transient.
                        bool hard;
                        int n;
                        lock (_loginFailStreak)
                        {
                            // TryGetValue leaves n at 0 for a site with no streak, so the first
                            // failure records 1.
                            _loginFailStreak.TryGetValue(siteName, out n);
                            n++;
                            _loginFailStreak[siteName] = n;
                            hard = (we == "ERR_CREDENTIAL_REVOKED") || (n >= CREDENTIAL_FAIL_ALERT_THRESHOLD);
                        }
                        WriteStatus(sc, hard
                            ? "credentials rejected by the server — the FTP password may have changed; update it"
                            : "cloud login failed (attempt " + n.ToString() + "/" + CREDENTIAL_FAIL_ALERT_THRESHOLD.ToString() + ") — retrying (likely a transient host throttle)");
                        if (hard)
                        {
                            try { sc.CredentialStatus = "NeedsReauth"; } catch { }
                            var a = OnCredentialRejected;
                            if (a != null) { try { a(siteName, we); } catch { } }
                        }
                        // A login failure ends the cycle without touching the snapshot, so no
                        // deletions are inferred from a walk that never ran.
                        return;
                    }
                    if (we == "ERR_SESSION_EXPIRED")
                    {
                        WriteStatus(sc, "session: GalsaTra's user session on this PC has expired (" + we + ") - a HUMAN must re-login in the GalsaTra app. This is NOT a grant/open_project issue.");
                        return;
                    }
                    // Unlike an expired session, these codes keep the local session and rely on a
                    // later cycle to retry.
                    if (we == "ERR_SESSION_REVOKED" || we == "ERR_UNAUTHORIZED")
                    {
                        WriteStatus(sc, "session: the server refused this observe request with the user session (" + we + "); the session on this PC is kept and the next cycle retries. This is NOT a grant/open_project issue.");
                        return;
                    }
                    WriteStatus(sc, "error: cloud observe — " + we);
                    return;
                }
                // The server's walk id is carried into the next request. Because it is a local
                // variable, a cycle that stops early begins a fresh walk next time.
                walkId = w.WalkId;
                foreach (var f in w.Files)
                {
                    if (f == null) continue;
                    // Noise paths never enter cur, so they never reach the snapshot, the events or
                    // files.tsv.
                    if (IsNoise(f.Rel)) continue;
                    // If a later segment reports a path again, its mtime replaces the earlier
                    // value.
                    cur[f.Rel] = f.Mtime;
                }
                // Unreadable folders are collected across all segments and are checked only after
                // the walk completes.
                if (w.UnreadableDirs != null) unreadableDirs.AddRange(w.UnreadableDirs);
                complete = w.Complete;
            }
            if (!complete)
            {
                // A partial walk saves nothing; the previous snapshot stays the baseline until a
                // walk completes within one cycle.
                WriteStatus(sc, "partial: cloud observe did not finish this cycle (large tree) — continues next cycle");
                return;
            }
            if (unreadableDirs.Count > 0)
            {
                // Server walk completed but one or more directories could not be read. Those dirs
                // have NO entries in `cur`, which would otherwise emit bogus file_deleted events for
                // every file they used to contain. Hold the rest of the cycle: don't save the
                // snapshot, don't emit events, don't refresh the manifest.
                WriteStatus(sc, "partial: " + unreadableDirs.Count + " folder(s) could not be read by the server this cycle (e.g. " + unreadableDirs[0] + ") — no deletions recorded, retrying next cycle");
                // Only the first unreadable folder is named, so the log line stays short however
                // many folders failed.
                try { FO.Log("OBSERVE partial " + siteName + ": unreadable_dirs=" + unreadableDirs.Count + " first=" + unreadableDirs[0]); } catch { }
                return;
            }

            // v11.7.76: walk completed successfully — clear any cloud-login streak for this site
            // so a transient miss doesn't carry into the next cycle's failure counter.
            FO.NotifyAuthSuccess(sc);
            // The streak is reset only here, after both partial-walk checks, so a partial cycle
            // leaves a running count intact.
            lock (_loginFailStreak) { _loginFailStreak.Remove(siteName); }

            int totalVisible = cur.Count;
            // SnapshotPath can move a legacy snapshot into the state directory first, so an
            // existing baseline is not lost.
            string snapPath = SnapshotPath(siteName, sc);
            var oldS = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            bool firstRun = true;
            try
            {
                // A missing snapshot file means firstRun stays true: this cycle records a baseline
                // and emits no events.
                if (File.Exists(snapPath))
                {
                    firstRun = false;
                    // Each line is rel<TAB>mtime, the same format written below.
                    foreach (string ln in File.ReadAllLines(snapPath))
                    {
                        int tab = ln.IndexOf('\t');
                        // Lines without a tab, or with an empty path before it, are skipped.
                        if (tab <= 0) continue;
                        string rel = ln.Substring(0, tab);
                        // Noise is filtered again here, so noise paths in an older snapshot do not
                        // turn into deletes.
                        if (IsNoise(rel)) continue;
                        long mt;
                        // A line whose mtime does not parse is dropped, so that path will appear
                        // as added in this cycle.
                        if (long.TryParse(ln.Substring(tab + 1), out mt)) oldS[rel] = mt;
                    }
                }
            }
            catch { firstRun = true; oldS.Clear(); }

            var events = new List<string>();
            string latest = null;
            if (!firstRun)
            {
                var added = new List<string>();
                var modified = new List<string>();
                var removed = new List<string>();
                // Example: old {a.php:5, b.php:7} and current {a.php:5, b.php:9, c.php:4} give
                // added [c.php] and modified [b.php], with nothing removed.
                foreach (var kv in cur)
                {
                    long was;
                    if (!oldS.TryGetValue(kv.Key, out was)) added.Add(kv.Key);
                    else if (was != kv.Value) modified.Add(kv.Key);
                }
                foreach (var kv in oldS)
                    if (!cur.ContainsKey(kv.Key)) removed.Add(kv.Key);

                // pass 1: recreated paths whose delete we recorded this run → restored, not new
                var pool = new List<string>();
                // A path that reappears after a delete recorded in this process is reported as
                // restored and removed from the delete memory.
                foreach (string rel in added)
                {
                    if (WasRecentlyDeleted(siteName, rel))
                    {
                        Emit(events, ref latest, "file_restored", rel, null);
                        ForgetDelete(siteName, rel);
                    }
                    else pool.Add(rel);
                }
                // pass 2: pair each remaining added path with a removed path bearing the SAME
                // mtime (consumed once per pair) → rename/move. Re-upload almost always yields
                // a fresh mtime, so genuine renames are the ones that survive to be paired.
                var remRest = new List<string>(removed);
                var added2 = new List<string>();
                // Example: removed old.php had mtime 500 and added new.php has mtime 500, so
                // new.php is reported as renamed from old.php. The first removed path with a
                // matching mtime wins, and each removed path can pair only once.
                foreach (string rel in pool)
                {
                    long mtA = cur[rel];
                    string match = null;
                    foreach (string c in remRest)
                    {
                        long o;
                        if (oldS.TryGetValue(c, out o) && o == mtA) { match = c; break; }
                    }
                    if (match != null)
                    {
                        Emit(events, ref latest, "file_renamed", rel, match);
                        remRest.Remove(match);
                    }
                    else added2.Add(rel);
                }
                // An added path whose mtime equals a still-present path from the previous snapshot
                // is a copy-candidate; emit it as file_copied. Renames already consumed those paths.
                var stillRemaining = new List<string>();
                // Example: a.php is still present with mtime 500 and added a-copy.php also has
                // mtime 500, so a-copy.php is reported as copied. Only paths present in both
                // snapshots count as sources; the check scans all of cur for each candidate.
                foreach (string rel in added2)
                {
                    long mtA = cur[rel];
                    bool mtMatchInSurvivors = false;
                    foreach (var kv in cur)
                    {
                        if (kv.Value == mtA && oldS.ContainsKey(kv.Key) && kv.Key != rel) { mtMatchInSurvivors = true; break; }
                    }
                    if (mtMatchInSurvivors) Emit(events, ref latest, "file_copied", rel, null);
                    else stillRemaining.Add(rel);
                }
                // Only paths that matched no restore, rename or copy are reported as created.
                foreach (string rel in stillRemaining)
                {
                    Emit(events, ref latest, "file_created", rel, null);
                    FireRemoteChanged(siteName, rel);
                }
                foreach (string rel in modified)
                {
                    Emit(events, ref latest, "file_modified", rel, null);
                    FireRemoteChanged(siteName, rel);
                }
                // Each delete is remembered, so if the path comes back in a later cycle it is
                // reported as restored.
                foreach (string rel in remRest)   // unconsumed removed = genuine deletes
                {
                    Emit(events, ref latest, "file_deleted", rel, null);
                    RememberDelete(siteName, rel);
                    FireRemoteChanged(siteName, rel);
                }
            }

            // Replacing a previously missing or unreadable snapshot is a silent resync, not a
            // file_deleted burst. Always (re)write the snapshot when it's missing or changed so
            // the NEXT cycle has a baseline to diff against.
            if (firstRun || events.Count > 0)
            {
                try
                {
                    string dirS = Path.GetDirectoryName(snapPath);
                    if (!string.IsNullOrEmpty(dirS) && !Directory.Exists(dirS)) Directory.CreateDirectory(dirS);
                    var ss = new System.Text.StringBuilder();
                    // Written in cur's enumeration order, in the same rel<TAB>mtime format that
                    // the parser above reads.
                    foreach (var kv in cur) ss.Append(kv.Key).Append('\t').Append(kv.Value).Append('\n');
                    File.WriteAllText(snapPath, ss.ToString());
                }
                catch (Exception ex) { try { FO.Log("OBSERVE local snapshot save err " + siteName + ": " + ex.Message); } catch { } }
            }

            // The bundle is refreshed on every completed walk, whether or not there were events.
            try { WorkContextBundle.Refresh(siteName, sc, bearer); } catch { }
            // Refresh the inventory whenever we learned something new (first run or changed events)
            // or when it is missing.
            try
            {
                // The inventory is also rewritten when files.tsv is missing, even on a cycle with
                // no changes.
                if (firstRun || events.Count > 0
                    || !File.Exists(Path.Combine(sc.Fo ?? "", ".galsatra", "files.tsv")))
                    WriteLocalManifest(sc, cur);
            }
            catch { }

            // Best-effort; never crashes the observe cycle.
            try { ClearLocalCredentialOnce(siteName); } catch { }
            // The file count is taken after noise filtering; firstRun adds the "(baseline)"
            // marker.
            WriteStatus(sc, "ok — files=" + totalVisible + " events=" + events.Count + (firstRun ? " (baseline)" : ""));
            try { FO.Log("OBSERVE(cloud) " + siteName + ": files=" + totalVisible + " events=" + events.Count + " firstRun=" + firstRun + " segments=" + segments); }
            catch { }
        }

        /// <summary>
        /// GalsaTra v11.7.23 (S5 cleanup): compute this site's local snapshot DIRECTORY,
        /// AppPaths.BaseDir/state/{slug}, with invalid file-name characters replaced by '_'.
        /// </summary>
        internal static string StateDirFor(string siteName)
        {
            // A null name becomes an empty string and then "_". Characters invalid in file names
            // are replaced by "_"; on Windows, for example, "my:site" becomes "my_site".
            string s = siteName ?? "";
            foreach (char ch in Path.GetInvalidFileNameChars()) s = s.Replace(ch, '_');
            if (s.Length == 0) s = "_";
            return Path.Combine(Path.Combine(AppPaths.BaseDir, "state"), s);
        }
        // Migration: if the new path is missing but a legacy .sync/observe_snapshot.tsv exists
        // in the project folder, move it to the new location so the next cycle sees a real
        // baseline rather than treating the site as new.
        internal static string SnapshotPath(string siteName, SC sc)
        {
            // Returns the new path whether or not the migration succeeded; migration errors are
            // swallowed, and a missing file there makes the next cycle a baseline.
            string dir = StateDirFor(siteName);
            string agent = Path.Combine(dir, "observe_snapshot.tsv");
            try
            {
                if (!File.Exists(agent) && sc != null && !string.IsNullOrEmpty(sc.Fo))
                {
                    string legacy = Path.Combine(Path.Combine(sc.Fo, ".sync"), "observe_snapshot.tsv");
                    if (File.Exists(legacy))
                    {
                        if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                        // The file is moved, not copied, so the old location stops being read once
                        // the migration succeeds.
                        File.Move(legacy, agent);
                        try { FO.Log("OBSERVE snapshot migrated out of the project folder for " + siteName); } catch { }
                    }
                }
            }
            catch { }
            return agent;
        }

        /// <summary>
        /// Appends the JSON event and keeps a short human-readable line for the most recent event
        /// in latest.
        /// </summary>
        static void Emit(List<string> events, ref string latest, string type, string rel, string oldRel)
        {
            events.Add(BuildEvent(type, rel, oldRel));
            latest = FormatActivity(type, rel, oldRel);
        }

        // One JSONL line per event, matching the agent event schema.
        static string BuildEvent(string type, string rel, string oldRel)
        {
            var sb = new System.Text.StringBuilder();
            // Each event gets a fresh id made of "evt_" and 32 hex digits, so two events for the
            // same path never share an id.
            sb.Append("{\"event_id\":\"evt_").Append(Guid.NewGuid().ToString("N")).Append("\",");
            sb.Append("\"category\":\"file\",\"event_type\":\"").Append(type).Append("\",");
            // rel_path is a one-element array, while old_path is a plain string that appears only
            // for events that carry an oldRel (renames here).
            sb.Append("\"rel_path\":[\"").Append(JsonEsc(rel)).Append("\"],");
            if (!string.IsNullOrEmpty(oldRel)) sb.Append("\"old_path\":\"").Append(JsonEsc(oldRel)).Append("\",");
            sb.Append("\"agent_id\":\"observer\",\"source\":\"ftp_observe\"}");
            return sb.ToString();
        }

        static string FormatActivity(string type, string rel, string oldRel)
        {
            string verb;
            switch (type)
            {
                case "file_created": verb = "created"; break;
                case "file_deleted": verb = "deleted"; break;
                case "file_renamed": verb = "renamed/moved"; break;
                case "file_copied": verb = "copied"; break;
                case "file_restored": verb = "restored"; break;
                // file_modified and any unrecognised type both read as "modified".
                default: verb = "modified"; break;
            }
            string name = Base(rel);
            if (type == "file_renamed" && !string.IsNullOrEmpty(oldRel))
                return FmtTime(DateTime.Now) + " · " + verb + " " + Base(oldRel) + " -> " + name;
            return FmtTime(DateTime.Now) + " · " + verb + " " + name;
        }

        static bool IsNoise(string rel)
        {
            if (string.IsNullOrEmpty(rel)) return true;
            // Matching is case-insensitive. For example, "a/logs/x.php" and "B.BAK" are noise,
            // while "catalogs/x.php" is not, because "logs/" must start the path or follow a
            // slash.
            string r = rel.ToLowerInvariant();
            if (r.EndsWith(".log") || r.EndsWith(".tmp") || r.EndsWith(".bak") || r.EndsWith("~")) return true;
            if (r.StartsWith(".sync/") || r.Contains("/.sync/")) return true;
            if (r.StartsWith("logs/") || r.Contains("/logs/")) return true;
            return false;
        }
        static string Base(string rel)
        {
            if (string.IsNullOrEmpty(rel)) return "";
            // Both slash kinds are accepted. For example, "a/b/c.php" gives "c.php", while a path
            // ending in a slash, such as "dir/", is returned unchanged.
            int i = rel.LastIndexOfAny(new[] { '/', '\\' });
            return i >= 0 && i < rel.Length - 1 ? rel.Substring(i + 1) : rel;
        }

        static string FmtTime(DateTime dt) { return dt.ToString("HH:mm"); }

        static void WriteStatus(SC sc, string result)
        {
            // Status writes are skipped while Cutover.Enabled is set, and also when the site has
            // no local folder.
            if (Cutover.Enabled) return;
            try
            {
                if (sc == null || string.IsNullOrEmpty(sc.Fo)) return;
                string d = Path.Combine(sc.Fo, ".galsatra");
                if (!Directory.Exists(d)) Directory.CreateDirectory(d);
                DateTime now = DateTime.UtcNow;
                var sb = new System.Text.StringBuilder();
                sb.Append("{\n");
                // The file is rewritten whole on every call, so it always shows only the latest
                // attempt; next_attempt_utc is now plus MIN_INTERVAL_MS.
                sb.Append("  \"last_attempt_utc\": \"").Append(now.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'")).Append("\",\n");
                sb.Append("  \"last_result\": \"").Append(JsonEsc(result)).Append("\",\n");
                sb.Append("  \"next_attempt_utc\": \"").Append(now.AddMilliseconds(MIN_INTERVAL_MS).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'")).Append("\",\n");
                sb.Append("  \"ai_agent\": \"This is a GalsaTra-managed project. Read CLAUDE.md in the PROJECT ROOT first. The canonical source lives on the GalsaTra control plane and the hosting is its deploy target; nothing here is the source, and .galsatra/files.tsv is only an inventory of the hosting. NEVER use direct FTP/SFTP/curl — you will get this machine IP-banned (530 Access denied). Read/write files ONLY via the GalsaTra proxy described in .galsatra/agent_bridge.json. If agent_bridge.json is absent the bridge is still starting (see last_result above) — wait ~1-2 min and re-check, do NOT fall back to direct FTP.\",\n");
                sb.Append("  \"report_problem\": \"BLOCKED and cannot use the GalsaTra tools at all (MCP tools not registered / bridge down / GalsaTra not signed in / grant dead)? Stop and tell your human exactly what failed and what you tried: a person must open GalsaTra and sign in. The feedback endpoint api/agent/feedback.php requires a signed-in GalsaTra session since 19/09/2026 (401 otherwise), so it is not a way around a missing session.\"\n");
                sb.Append("}\n");
                // Written as UTF-8 without a byte-order mark.
                File.WriteAllText(Path.Combine(d, "status.json"), sb.ToString(), new System.Text.UTF8Encoding(false));
            }
            catch { }
        }

        // Best-effort JSON string escape for the free-text fields we emit — escapes backslash
        // and double-quote so the on-disk JSON stays parseable by tools that read it.
        static string JsonEsc(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Only backslash and double quote are escaped; the backslash is done first so the
            // escapes added for quotes are not doubled.
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        // R5.a: one-time onboarding of a site's FTP credential into the cloud vault.
        // Idempotent per site per process; a failed attempt is logged and may be retried.
        static void EnsureCloudCredential(string siteName, SC sc, string pwd, string bearer)
        {
            if (string.IsNullOrEmpty(bearer) || string.IsNullOrEmpty(pwd) || sc == null || string.IsNullOrEmpty(sc.Ho)) return;
            lock (_lock)
            {
                if (_vaulted.Contains(siteName)) return;
            }
            try
            {
                string root = string.IsNullOrEmpty(sc.Ro) ? "/" : sc.Ro;
                var st = CredentialVaultClient.Store(bearer, siteName, sc.Ho, sc.Us, sc.Po, root, pwd);
                if (st != null && st.Ok)
                {
                    lock (_lock) { _vaulted.Add(siteName); }
                    string id = st.CredentialId ?? "";
                    try { FO.Log("VAULT onboarded " + siteName + " (cred=" + (id.Length > 12 ? id.Substring(0, 12) : id) + " v" + st.CredentialVersion.ToString() + ")"); }
                    catch { }
                    return;
                }
                try { FO.Log("VAULT onboard pending " + siteName + ": " + (st != null ? st.Error : "null")); } catch { }
            }
            catch (Exception e)
            {
                try { FO.Log("VAULT onboard err " + siteName + ": " + e.Message); } catch { }
            }
        }

        /// <summary>
        /// Rewrite the agent-readable
        /// local inventory. Header documents the file as a read-only observation, never a file copy.
        ///
        /// One TSV line per cloud-visible file (rel path + UTC mtime). Noise paths are already
        /// excluded by IsNoise; everything else mirrors the snapshot the observer maintains.
        /// </summary>
        static void WriteLocalManifest(SC sc, Dictionary<string, long> curTk)
        {
            try
            {
                // Checked inside the try, so the Cutover test and all later I/O failures are
                // swallowed alike.
                if (Cutover.Enabled) return;
                if (sc == null || string.IsNullOrEmpty(sc.Fo) || curTk == null) return;
                string d = Path.Combine(sc.Fo, ".galsatra");
                if (!Directory.Exists(d)) Directory.CreateDirectory(d);
                var keys = new List<string>(curTk.Keys);
                // Sorted case-insensitively, so the file order is stable from cycle to cycle
                // whatever order the walk returned.
                keys.Sort(StringComparer.OrdinalIgnoreCase);
                var sb = new System.Text.StringBuilder();
                sb.Append("# GalsaTra observed file inventory — read-only FTP observation (NOT a local copy of the files).\n");
                sb.Append("# generated_utc\t").Append(DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'")).Append("\tfiles\t").Append(keys.Count).Append('\n');
                sb.Append("# columns: rel_path<TAB>mtime_utc\n");
                foreach (string rel in keys)
                {
                    long ms = curTk[rel];
                    string mt;
                    // The stored value is read as DateTime ticks in UTC; a value outside the
                    // DateTime range throws and is written as an empty mtime instead of failing
                    // the whole file.
                    try { mt = new DateTime(ms, DateTimeKind.Utc).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"); }
                    catch { mt = ""; }
                    sb.Append(rel).Append('\t').Append(mt).Append('\n');
                }
                // Replaces any previous inventory entirely, so paths that are gone drop out.
                File.WriteAllText(Path.Combine(d, "files.tsv"), sb.ToString(), new System.Text.UTF8Encoding(false));
            }
            catch { }
        }

        static void RememberDelete(string site, string rel)
        {
            lock (_lock)
            {
                HashSet<string> s;
                if (!_recentDeletes.TryGetValue(site, out s)) { s = new HashSet<string>(StringComparer.OrdinalIgnoreCase); _recentDeletes[site] = s; }
                // When a site's set holds more than 2000 paths it is emptied before adding, so it
                // never holds more than 2001 entries.
                if (s.Count > 2000) s.Clear();   // bound memory; worst case a late "created" instead of "restored"
                s.Add(rel);
            }
        }
        static bool WasRecentlyDeleted(string site, string rel)
        {
            lock (_lock)
            {
                HashSet<string> s;
                // A site with no recorded deletes gives false without creating a set.
                return _recentDeletes.TryGetValue(site, out s) && s.Contains(rel);
            }
        }
        static void ForgetDelete(string site, string rel)
        {
            lock (_lock)
            {
                HashSet<string> s;
                // Removing a path that is not present does nothing.
                if (_recentDeletes.TryGetValue(site, out s)) s.Remove(rel);
            }
        }
    }
}
