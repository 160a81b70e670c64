/*
 * Keeps one user's project mirror in memory and on disk. Load reads the JSON file once per user
 * into a shared snapshot. Each mutator edits that same snapshot under the static lock and calls
 * Save, which rewrites the whole file through a .tmp file. Per-site LastEventVersion and the
 * snapshot-wide RegistryVersion only move upward, and incoming event versions are checked against
 * them so that older events are dropped. Cloud listings arrive either through ReplaceFromCloud,
 * which throws when it cannot persist, or through ValidateAndBuildDiff followed by ApplyDiff. A
 * hand-written serializer is paired with a small parser that reads back only its own layout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;

namespace GalsaTra
{
    // Desktop-side durable mirror of the per-user portal registry.
    //
    // DESIGN CONTRACT:
    //
    // 1. THIS IS *A CACHE*, NOT THE SOURCE OF TRUTH.
    //    Portal is the only authority for cross-host project state in
    //    Lane 8 context (see Project/UECF-RC-Lane8.contract.md Section 16).
    //    This cache EXISTS ONLY TO PREVENT FALSE ADD/DELETE CONFUSION ON
    //    DISK that can disagree with the portal. It is NOT a license to
    //    invent Desktop authority. Every Upsert/Remove driven from
    //    cfg-reconcile must be derivable from a portal observation; no
    //    speculative writes are permitted here.
    //
    // 2. STORE PATH.
    //      <AppPaths.BaseDir>\account-registry\<user_id>\project_registry_cache.json
    //
    // 3. SCOPE.
    //    One file per user. One host (this machine) is the writer; cross-
    //    host sync of this cache file is NOT performed by Lane 8 (it is a
    //    local cache by definition). If a future lane wants to mirror
    //    between hosts, that mirror must round-trip through portal, not
    //    by sharing this file.
    //
    // 4. CONCURRENCY / LOCKING.
    //    Single static lock object guards Load/Save. The whole JSON file
    //    is rewritten on every Save (small file, simple correctness).
    //
    // 5. PER-USER FAULT TOLERANCE.
    //    If the file is missing or unreadable, Load returns an empty
    //    snapshot and the caller continues giving full-disk admission —
    //    Lane 8 spoke protection then degrades exactly to Lane 6 behavior.
    //
    // 6. WHAT THIS CACHE EXPLICITLY DOES NOT DO.
    //      - It does NOT retain passwords.
    //      - It does NOT store a full docroot manifest.
    //      - It does NOT track file-by-file freshness.
    //      - It does NOT broadcast to peers; portal owns fan-out.
    //      - It does NOT own the registry; it MIRRORS it.
    public static class ProjectRegistryStore
    {
        /// <summary>
        /// One static lock guards the cached snapshot and every read or mutation of it. The
        /// mutators call Load and Save while already holding it; this works because C# lock is
        /// re-entrant on the same thread.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Identifies which user _cached belongs to. Only one user is held in memory at a time, so
        /// asking Load for a different user discards the cached snapshot and reads that user's file
        /// instead.
        /// </summary>
        private static string _cachedUserId = "";

        /// <summary>
        /// Load returns this very object rather than a copy. Every mutator edits it in place before
        /// calling Save, so all callers share one instance per user until the cache is cleared.
        /// </summary>
        private static RegistrySnapshot _cached;

        /// <summary>
        /// Lets other code in the assembly hold the same lock across several reads, so the snapshot
        /// cannot change part-way through.
        /// </summary>
        internal static object SyncRoot
        {
            get { return _lock; }
        }

        // ---- Fail-closed exceptions --------------------------------------
        //
        // Raised by ReplaceFromCloud when its Save returns false. The
        // caller must propagate this exception so the canonical
        // observation NEVER lands when the durable mirror is in an
        // unknown state.
        public sealed class RegistrySaveFailedException : Exception
        {
            /// <summary>
            /// Carries only a message. ReplaceFromCloud builds it with the user id cut to at most
            /// 12 characters.
            /// </summary>
            public RegistrySaveFailedException(string message) : base(message) { }
        }

        // ---- Types --------------------------------------------------------

        public sealed class ProjectEntry
        {
            /// <summary>
            /// Like the other string fields, a null here is written as an empty string. After a
            /// reload it comes back as "" rather than null, which is why the merge code tests with
            /// IsNullOrEmpty.
            /// </summary>
            public string ProjectId;
            public string SiteName;
            /// <summary>
            /// Both the serializer and the parser fall back to "active" when this is null or
            /// missing. StatusOf and GetVisibleProjects also treat null as active, but
            /// GetActiveOrPendingAdd and ActiveCount do not count a null status.
            /// </summary>
            public string Status = "active"; // active | pending_add | pending_delete | restore_pending | quarantine_pending | deleted | error_registry
            public string DisplayName;
            public string FaviconHash;
            /// <summary>
            /// Every method here that creates an entry sets this to "projects/" plus the site name,
            /// unless MarkPendingAdd is given an explicit value.
            /// </summary>
            public string LocalWorkspace;      // typically "projects/<SiteName>"
            /// <summary>
            /// Timestamps here are UTC strings in the fixed "yyyy-MM-ddTHH:mm:ssZ" form, always
            /// produced with DateTime.UtcNow.
            /// </summary>
            public string CreatedAtUtc;
            public string CreatedByWorkstation;
            public string UpdatedAtUtc;
            public string LastError;
            /// <summary>
            /// Written to and read from the file as a plain integer. No method in this class
            /// changes it.
            /// </summary>
            public int RetryCount;
            // per-site event version watermark. We track the
            // highest registry_version observed in an event for THIS
            // specific project. The aggregate RegistrySnapshot.RegistryVersion
            // is too coarse: a stale restore event for site-A could be
            // admitted past a valid 'delete' event for site-A as long as
            // other sites had subsequent edits, because the global
            // watermark had advanced past the delete event's version.
            //
            // Persisted as the JSON field 'last_event_version';
            // legacy mirrors missing the field default to 0, which
            // means "no successfully ordered event yet" and admits
            // any versioned event.
            public int LastEventVersion;

            // server region 宿主/SFTP 主机 (秘密: 不内嵌 definitive 凭据;
            // 但 host/protocol/remote_root 是服务器只读容器 — 用来重建本机
            // project_sites.json, 这样 store 在删除本地 cfg 后依旧可读出
            // 这些值)。
            public string Host;
            /// <summary>
            /// ReplaceFromCloud overwrites Host, Protocol and RemoteRoot on an existing row
            /// whenever the cloud row carries a non-empty value for them. An empty cloud value
            /// keeps the local one.
            /// </summary>
            public string Protocol;   // "sftp" | "ftp" (lower-case canonical)
            public string RemoteRoot;
        }

        /// <summary>
        /// Holds one record per deleted site name, kept beside (not instead of) any Projects row
        /// for the same site. Every writer in this class sets Sticky to true.
        /// </summary>
        public sealed class TombstoneEntry
        {
            public string SiteName;
            public string ProjectId;
            public string Status = "deleted"; // deleted | pending_delete | quarantined
            public string DeletedAtUtc;
            public string DeletedByWorkstation;
            /// <summary>
            /// A sticky tombstone makes MarkPendingAdd refuse the site and makes
            /// ValidateAndBuildDiff ignore a remote active listing for it. A tombstone with Sticky
            /// false blocks neither.
            /// </summary>
            public bool Sticky = true;
        }

        /// <summary>
        /// Both dictionaries use case-insensitive keys, so "SiteA" and "sitea" are the same
        /// project. ParseJson builds a new snapshot, so a reloaded file keeps that comparer.
        /// </summary>
        public sealed class RegistrySnapshot
        {
            public string UserId;
            /// <summary>
            /// Highest registry version seen across all sites. It is the baseline MarkDeleted uses
            /// when a site has no row, and every mutator only raises it.
            /// </summary>
            public int RegistryVersion;
            /// <summary>
            /// Save fills this only when it is empty. After that, ReplaceFromCloud and ApplyDiff
            /// refresh it only when the registry version advances, so ordinary saves leave it
            /// unchanged.
            /// </summary>
            public string LastGoodUtc;
            public Dictionary<string, ProjectEntry> Projects = new Dictionary<string, ProjectEntry>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, TombstoneEntry> Tombstones = new Dictionary<string, TombstoneEntry>(StringComparer.OrdinalIgnoreCase);
        }

        // ---- DiffPlan / CloudReplaceReport (recovery-path helpers) -------

        /// <summary>
        /// in-memory plan for applying a fresh portal read back
        /// into the local mirror. Returned by ValidateAndBuildDiff and
        /// consumed by ApplyDiff. The plan is purely declarative: nothing
        /// is mutated until ApplyDiff commits.
        /// </summary>
        public sealed class DiffPlan
        {
            /// <summary>True iff the remote view is safe to apply (no
            /// transport errors, no missing user_id, no version regression,
            /// raw body parseable). When false, the caller MUST treat the
            /// remote enumeration as TransportError and skip ApplyDiff.</summary>
            public bool IsValid;

            /// <summary>Stable reason bucket when IsValid is false.</summary>
            public string ValidationReason;

            /// <summary>Site names in remote.sites (active set) that are
            /// either unknown locally or pending_add locally; ApplyDiff
            /// turns them into active entries.</summary>
            public List<string> ToActivate = new List<string>();

            /// <summary>Site names whose remote entry refreshes a mirror
            /// row but does not change status. Only the update timestamp
            /// is touched.</summary>
            public List<string> ToUpdate = new List<string>();

            /// <summary>Site names that must NOT be mirrored into the
            /// local active set because the local mirror already has a
            /// sticky tombstone or a pending_delete / deleted row for
            /// them. Reported separately so the caller can WARN-log
            /// remote-revival attempts.</summary>
            public List<string> RemoteActiveIgnoredDueToTombstone = new List<string>();

            /// <summary>Site names currently in the local mirror (status=
            /// active or pending_add) that are absent from the remote
            /// active set. Recorded for telemetry only — cross-host
            /// missing-from-remote does NOT auto-delete.</summary>
            public List<string> LocalActiveAbsentFromRemote = new List<string>();

            /// <summary>Remote tombstones NOT already present in the local
            /// mirror as tombstones. ApplyDiff records these as sticky
            /// tombstones.</summary>
            public List<string> RemoteTombstonesApplied = new List<string>();

            /// <summary>
            /// Copied from the remote view only after validation passes. ApplyDiff raises the
            /// snapshot's RegistryVersion to it when it is higher.
            /// </summary>
            public int RemoteRegistryVersion;
        }

        /// <summary>
        /// fail-closed report returned by ReplaceFromCloud so the
        /// caller can record summary telemetry without reparsing the body.
        /// </summary>
        public sealed class CloudReplaceReport
        {
            /// <summary>
            /// SeededFromCloud counts rows created from a cloud-active site.
            /// RestoredFromPendingDelete counts existing rows flipped back from pending_delete or
            /// deleted. CloudDeletedApplied counts only tombstones that were newly added.
            /// </summary>
            public int SeededFromCloud;
            public int RestoredFromPendingDelete;
            public int CloudDeletedApplied;
            /// <summary>
            /// Counts local rows in "active" status that were absent from both cloud lists and left
            /// alone because membership was not declared authoritative.
            /// </summary>
            public int PreservedLocalOnly;
            /// <summary>
            /// Set when the report is created, so even the early return for an empty user id
            /// carries the caller's version.
            /// </summary>
            public int CloudRegistryVersion;
            // Rows whose status was flipped to "not_on_server" because the
            // cloud membership response was treated as authoritative and
            // the row was neither cloud-active nor cloud-deleted.
            public int MarkedNotOnServer;
        }

        /// <summary>
        /// in-memory snapshot of the remote /api/list payload.
        /// Stage 1 parses these fields off the Transfer in the adapter;
        /// Stage 2 calls ValidateAndBuildDiff with it. Keeping the
        /// observation in a typed object (rather than passing the raw
        /// Transfer through) lets ValidateAndBuildDiff stay testable
        /// without constructing a Transfer.
        /// </summary>
        public sealed class RemoteRegistryView
        {
            /// <summary>
            /// ValidateAndBuildDiff checks TransportOk, then RawBodyParseable, then HasUserId, in
            /// that order, and reports the first one that fails.
            /// </summary>
            public bool TransportOk;
            public bool RawBodyParseable;
            public bool HasUserId;
            /// <summary>
            /// A value of 0 or less skips the regression check entirely, so an unversioned remote
            /// view is never rejected as a regression.
            /// </summary>
            public int RegistryVersion;

            /// <summary>Active remote site → entry mapping. Pre-populated
            /// by the Stage-1 adapter; Stage 2 only consumes.</summary>
            public Dictionary<string, SC> RemoteSites = new Dictionary<string, SC>(StringComparer.OrdinalIgnoreCase);

            /// <summary>Remote tombstones (deleted/pending_delete).</summary>
            public HashSet<string> RemoteTombstones = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        // ---- Public API ----------------------------------------------------

        public static string GetStorePath(string userId)
        {
            // Returns null when there is no user id or no base directory. Load, Save and
            // ResetForUser all treat a null path as nothing to read or write. The user id is used
            // directly as one directory name.
            if (string.IsNullOrEmpty(userId)) return null;
            var baseDir = AppPaths.BaseDir;
            if (string.IsNullOrEmpty(baseDir)) return null;
            return Path.Combine(baseDir, "account-registry", userId, "project_registry_cache.json");
        }

        /// <summary>
        /// Load the snapshot for <paramref name="userId"/>. Returns an empty
        /// snapshot (NOT null) when the file is missing or unreadable —
        /// callers can treat the empty snapshot as "no tombstones known".
        /// This is a deliberate degradation: Lane 8 enables safety when the
        /// mirror is present; on first-launch / wiped-cache hosts it falls
        /// back to pre-Lane-8 behavior so nothing regresses.
        /// </summary>
        public static RegistrySnapshot Load(string userId)
        {
            // An empty user id gets a fresh snapshot that is neither cached nor read from disk.
            // Changes made to it are therefore lost, and Save refuses an empty id anyway.
            if (string.IsNullOrEmpty(userId))
                return new RegistrySnapshot { UserId = "" };

            lock (_lock)
            {
                // A cache hit returns the shared object itself. Changes that were made but never
                // saved are visible to the next caller.
                if (_cached != null && _cachedUserId == userId)
                    return _cached;

                string path = GetStorePath(userId);
                // A missing file is cached as an empty snapshot. Later loads do not touch the disk
                // again until Save, ResetForUser or _ResetCache replaces the cache.
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    _cached = new RegistrySnapshot { UserId = userId };
                    _cachedUserId = userId;
                    return _cached;
                }

                try
                {
                    string json = File.ReadAllText(path, Encoding.UTF8);
                    // ParseJson returns null for empty text or any parse exception. Either way the
                    // user ends up with an empty snapshot instead of an error.
                    _cached = ParseJson(json);
                    if (_cached == null)
                        _cached = new RegistrySnapshot { UserId = userId };
                    // The file normally records its owner, but an empty user_id field is filled
                    // from the requested id so the snapshot always names its user.
                    if (string.IsNullOrEmpty(_cached.UserId))
                        _cached.UserId = userId;
                    _cachedUserId = userId;
                    return _cached;
                }
                catch (Exception ex)
                {
                    // A read or parse failure is logged and cached as an empty snapshot. This is
                    // the degraded "no tombstones known" state, and it lasts until the cache is
                    // reset.
                    try { FO.Log("ProjectRegistryStore.Load err path=" + path + " ex=" + ex.Message); }
                    catch { }
                    _cached = new RegistrySnapshot { UserId = userId };
                    _cachedUserId = userId;
                    return _cached;
                }
            }
        }

        /// <summary>
        /// Save the snapshot back. Atomic-rename pattern (write to .tmp,
        /// then move over final). Failures are logged but not thrown —
        /// the caller's read path must continue working even if
        /// persistence fails (e.g. cloud sync folder read-only).
        ///
        /// Returns true on a successful filesystem commit, false on any
        /// failure path (CreateDirectory, File.WriteAllText on the temp
        /// file, or the final Replace/Move). Lane 8.1 callers should
        /// inspect the return value to fail closed when persistence
        /// fails.
        /// </summary>
        public static bool Save(string userId, RegistrySnapshot snapshot)
        {
            // Returns false without touching the disk for an empty user id or a null snapshot. The
            // cache stays as it was.
            if (string.IsNullOrEmpty(userId) || snapshot == null) return false;

            lock (_lock)
            {
                // Stamps the owner onto the snapshot itself, so the file's user_id always matches
                // the folder it is written under.
                snapshot.UserId = userId;
                // Only fills an empty value. Routine saves by the mutators therefore leave
                // LastGoodUtc at whatever a cloud merge last set.
                if (string.IsNullOrEmpty(snapshot.LastGoodUtc))
                    snapshot.LastGoodUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");

                string path = GetStorePath(userId);
                if (string.IsNullOrEmpty(path)) return false;

                try
                {
                    string dir = Path.GetDirectoryName(path);
                    if (!Directory.Exists(dir))
                        Directory.CreateDirectory(dir);
                    // The full JSON is written to the .tmp file first. The real path is only
                    // swapped for the finished file, so an interrupted write leaves the earlier
                    // cache file in place.
                    string tmp = path + ".tmp";
                    string json = SerializeJson(snapshot);
                    // UTF8Encoding(false) writes no byte-order mark, so the file begins directly
                    // with the opening brace.
                    File.WriteAllText(tmp, json, new UTF8Encoding(false));
                    // File.Replace needs the destination to exist already, so the very first save
                    // for a user uses File.Move instead.
                    if (File.Exists(path))
                        File.Replace(tmp, path, null);
                    else
                        File.Move(tmp, path);
                    // On success the object that was just written becomes the cached snapshot.
                    // Later Loads return it without reading the disk.
                    _cached = snapshot;
                    _cachedUserId = userId;
                    return true;
                }
                catch (Exception ex)
                {
                    try { FO.Log("ProjectRegistryStore.Save err path=" + path + " ex=" + ex.Message); }
                    catch { }
                    // Invalidate the in-memory cache so the next Load
                    // re-reads disk.
                    _cached = null;
                    // Setting the user to null means no later id matches the cache, so the next
                    // Load always re-reads the disk.
                    _cachedUserId = null;
                    return false;
                }
            }
        }

        // ---- Mutators -----------------------------------------------------

        /// <summary>
        /// Record a project the local user just created.
        /// Sets the Projects entry with status=pending_add so other
        /// sources of truth (e.g. startup self-heal) know NOT to
        /// tombstone it based on cloud absence. Refuses to act when the
        /// site carries a sticky tombstone.
        ///
        /// Status transitions:
        ///   (none) -> pending_add -> active (via MarkActive)
        /// </summary>
        public static void MarkPendingAdd(string userId, string siteName, string projectId,
                                          string displayName, string workstation,
                                          string localWorkspace)
        {
            // Load runs before the lock and takes the lock itself. The same lock is then taken
            // again around the edit and the Save call.
            var snap = Load(userId);
            lock (_lock)
            {
                // Guard: refuse to revive a sticky tombstone.
                if (snap.Tombstones.ContainsKey(siteName) && snap.Tombstones[siteName].Sticky)
                {
                    try { FO.Log("LANE8 REGISTRY: MarkPendingAdd REFUSED for tombstoned site " + siteName + " (sticky=true)"); }
                    catch { }
                    return;
                }

                // The new entry replaces any existing row whole. A previous LastEventVersion,
                // Host, Protocol or RemoteRoot for that site is therefore reset to its default.
                var entry = new ProjectEntry
                {
                    ProjectId = projectId,
                    SiteName = siteName,
                    Status = "pending_add",
                    DisplayName = displayName ?? siteName,
                    LocalWorkspace = localWorkspace ?? ("projects/" + siteName),
                    CreatedAtUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                    CreatedByWorkstation = workstation ?? "",
                    UpdatedAtUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")
                };
                // Saving here lets a later ReplaceFromCloud keep this pending_add row even though
                // the cloud does not list it yet, because its preserve pass only touches active
                // rows.
                snap.Projects[siteName] = entry;
                Save(userId, snap);
            }
        }

        /// <summary>
        /// Flips an existing row to active and raises watermarks, but has no stale-event gate.
        /// Example: a row at version 7 given version 5 still becomes active and keeps 7. An unknown
        /// site gets no row, yet the snapshot version may still rise and the file is saved.
        /// </summary>
        public static void MarkActive(string userId, string siteName, int registryVersion)
        {
            var snap = Load(userId);
            lock (_lock)
            {
                if (snap.Projects.ContainsKey(siteName))
                {
                    snap.Projects[siteName].Status = "active";
                    snap.Projects[siteName].UpdatedAtUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                    // remember the event version this entry was
                    // last confirmed against by the server.
                    if (registryVersion > 0 && registryVersion > snap.Projects[siteName].LastEventVersion)
                        snap.Projects[siteName].LastEventVersion = registryVersion;
                }
                // The snapshot version is raised even when the site has no row, so a later
                // MarkDeleted for an unknown site measures against this higher baseline.
                if (registryVersion > snap.RegistryVersion)
                    snap.RegistryVersion = registryVersion;
                Save(userId, snap);
            }
        }

        /// <summary>
        /// Remove a site's tombstone (if any) AND reset entry status from
        /// deleted/pending_delete back to active. Used by the cloud-wins path
        /// to honor an explicit cloud active row.
        ///
        /// Background: after one host deletes a site, another host's
        /// ReplaceFromCloud writes a sticky tombstone but never touches the
        /// Projects[site] entry, so the entry can stay status=pending_delete.
        /// Clearing only the tombstone would leave the site looking deleted
        /// locally; resetting the entry status here closes that hole.
        /// </summary>
        public static void ClearTombstone(string userId, string siteName)
        {
            // Needs both a user and a site name. Otherwise it returns without loading anything.
            if (string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(siteName)) return;
            var snap = Load(userId);
            lock (_lock)
            {
                bool changed = false;
                if (snap.Tombstones.ContainsKey(siteName))
                {
                    snap.Tombstones.Remove(siteName);
                    changed = true;
                }
                if (snap.Projects.ContainsKey(siteName))
                {
                    string st = snap.Projects[siteName].Status;
                    // Only deleted and pending_delete rows are brought back to active. Rows that
                    // are not_on_server, config_missing or in any other status keep their status.
                    if (st == "deleted" || st == "pending_delete")
                    {
                        snap.Projects[siteName].Status = "active";
                        snap.Projects[siteName].UpdatedAtUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                        changed = true;
                    }
                }
                // When there is neither a tombstone nor a deleted row, it returns without saving
                // and without the log line below.
                if (!changed) return;
                Save(userId, snap);
            }
            try { FO.Log("REGISTRY ClearTombstone site=" + siteName); }
            catch { }
        }

        /// <summary>
        /// Has no version gate. It always writes a fresh sticky pending_delete tombstone, replacing
        /// any earlier tombstone including a "deleted" one. A site with no Projects row gets only
        /// the tombstone.
        /// </summary>
        public static void MarkPendingDelete(string userId, string siteName, string projectId, string workstation)
        {
            var snap = Load(userId);
            lock (_lock)
            {
                snap.Tombstones[siteName] = new TombstoneEntry
                {
                    SiteName = siteName,
                    ProjectId = projectId,
                    Status = "pending_delete",
                    DeletedAtUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                    DeletedByWorkstation = workstation ?? "",
                    Sticky = true
                };
                if (snap.Projects.ContainsKey(siteName))
                {
                    snap.Projects[siteName].Status = "pending_delete";
                    snap.Projects[siteName].UpdatedAtUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                }
                Save(userId, snap);
            }
        }

        /// <summary>
        /// Accepts a delete only when it can be ordered. The version must be positive, there must
        /// be a row or a hydrated snapshot version, and the version must be above the relevant
        /// baseline.
        /// </summary>
        public static void MarkDeleted(string userId, string siteName, int registryVersion)
        {
            var snap = Load(userId);
            lock (_lock)
            {
                // REJECT unversioned MarkDeleted (registryVersion <= 0).
                // An unversioned tombstone write cannot be ordered against
                // other events and could later be overridden by an
                // UpsertActive on the same site. The delete path is
                // REQUIRED to supply a versioned event; if it cannot, the
                // delete must not be considered authoritative.
                if (registryVersion <= 0)
                {
                    try { FO.Log("LANE9_2 MarkDeleted REJECT_NO_VERSION site=" + siteName
                        + " (unversioned event cannot be ordered)"); }
                    catch { }
                    return;
                }
                // If we know nothing (no entry AND snapshot version <= 0) we cannot
                // order this event against any baseline.
                bool hasEntry = snap.Projects.ContainsKey(siteName);
                // With no row and a snapshot version of 0, there is nothing to compare the event
                // against, so the delete is dropped instead of guessed.
                if (!hasEntry && snap.RegistryVersion <= 0)
                {
                    try { FO.Log("LANE9_2 MarkDeleted REJECT_NO_BASELINE site=" + siteName
                        + " ev_v=" + registryVersion + " (registry never hydrated; cannot order this event)"); }
                    catch { }
                    return;
                }
                // A site with a row is compared with its own watermark; otherwise the snapshot
                // version is used. Example: a row at 12 rejects event 12 and accepts 13. With no
                // row and a snapshot at 20, event 18 is ignored and event 21 is applied.
                int baselineV = hasEntry ? snap.Projects[siteName].LastEventVersion : snap.RegistryVersion;
                if (registryVersion <= baselineV)
                {
                    try { FO.Log("LANE9_2 MarkDeleted STALE_EVENT_IGNORED site=" + siteName
                        + " ev_v=" + registryVersion + " <= base_v=" + baselineV
                        + (hasEntry ? "" : " (no entry; snapshot baseline)")); }
                    catch { }
                    return;
                }
                // An existing tombstone keeps its original DeletedAtUtc, workstation and Sticky
                // flag. Only its status is set to deleted.
                if (!snap.Tombstones.ContainsKey(siteName))
                {
                    snap.Tombstones[siteName] = new TombstoneEntry
                    {
                        SiteName = siteName,
                        Status = "deleted",
                        DeletedAtUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                        Sticky = true
                    };
                }
                else
                {
                    snap.Tombstones[siteName].Status = "deleted";
                }
                // Creating a row here means Projects[siteName] always exists below, so the
                // watermark update that follows cannot miss.
                if (!snap.Projects.ContainsKey(siteName))
                {
                    // always materialize a Projects entry alongside
                    // the tombstone, so the UI does not have to derive the
                    // deleted state purely from the tombstone map.
                    snap.Projects[siteName] = new ProjectEntry
                    {
                        SiteName = siteName,
                        Status = "deleted",
                        DisplayName = siteName,
                        LocalWorkspace = "projects/" + siteName,
                        CreatedAtUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                        UpdatedAtUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")
                    };
                }
                else
                {
                    snap.Projects[siteName].Status = "deleted";
                    snap.Projects[siteName].UpdatedAtUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                }
                // Raising the per-site watermark to the delete's version is what makes a later
                // UpsertActive with an equal or lower version ignore a stale restore.
                if (registryVersion > 0
                    && registryVersion > snap.Projects[siteName].LastEventVersion)
                    snap.Projects[siteName].LastEventVersion = registryVersion;
                if (registryVersion > snap.RegistryVersion)
                    snap.RegistryVersion = registryVersion;
                Save(userId, snap);
            }
        }

        /// <summary>
        /// Counts any tombstone, whether sticky or not and whatever its status.
        /// </summary>
        public static bool IsTombstoned(string userId, string siteName)
        {
            var snap = Load(userId);
            lock (_lock) { return snap.Tombstones.ContainsKey(siteName); }
        }

        /// <summary>
        /// Return every Projects entry whose status is "active" or
        /// "pending_add". Callers treat this as the canonical
        /// "which projects the user has" list.
        /// </summary>
        public static List<ProjectEntry> GetActiveOrPendingAdd(string userId)
        {
            // The returned list holds the cached entry objects themselves. A caller that changes
            // an entry changes the shared snapshot, though not the file until some later Save.
            var snap = Load(userId);
            lock (_lock)
            {
                var result = new List<ProjectEntry>();
                foreach (var kv in snap.Projects)
                {
                    if (kv.Value == null) continue;
                    // A null status is not included here, although GetVisibleProjects and StatusOf
                    // treat null as active.
                    var s = kv.Value.Status;
                    if (s == "active" || s == "pending_add")
                        result.Add(kv.Value);
                }
                return result;
            }
        }

        /// <summary>
        /// Add (or update) the canonical active entry for a cloud-enumerated
        /// site name. Used to repair local mirrors that have lost a project
        /// entry but are still visible in the portal registry.
        /// tombstone-clear-on-restore is built into UpsertActive
        /// itself, guarded by a stale-event gate that keeps us from
        /// clearing a tombstone on an older event.
        /// </summary>
        public static void UpsertActive(string userId, string siteName, string projectId,
                                        string displayName, string workstation, int registryVersion)
        {
            // Needs both a user and a site name. Otherwise nothing is loaded or changed.
            if (string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(siteName)) return;
            var snap = Load(userId);
            lock (_lock)
            {
                // stale-event gate: ignore an event whose version is older
                // than what we already know about THIS site. Callers that don't
                // have a server version (registryVersion <= 0) are unaffected.
                if (registryVersion > 0
                    && snap.Projects.ContainsKey(siteName)
                    && registryVersion <= snap.Projects[siteName].LastEventVersion)
                {
                    try { FO.Log("LANE9_2 UpsertActive STALE_EVENT_IGNORED site=" + siteName
                        + " ev_v=" + registryVersion + " <= last_v=" + snap.Projects[siteName].LastEventVersion); }
                    catch { }
                    return;
                }
                // clear any tombstone on UpsertActive. The
                // caller has just confirmed that this site should be
                // active in the canonical registry, so a stale tombstone
                // that survived a prior session must not win.
                if (snap.Tombstones.ContainsKey(siteName))
                {
                    snap.Tombstones.Remove(siteName);
                    try { FO.Log("LANE9_2 UpsertActive cleared tombstone site=" + siteName
                        + " (newer restore/add ev_v=" + registryVersion + ")"); } catch { }
                }
                if (snap.Projects.ContainsKey(siteName))
                {
                    // An existing row becomes active. ProjectId and DisplayName are filled only
                    // when empty, so values already held locally are never overwritten here.
                    snap.Projects[siteName].Status = "active";
                    snap.Projects[siteName].UpdatedAtUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                    if (!string.IsNullOrEmpty(projectId) && string.IsNullOrEmpty(snap.Projects[siteName].ProjectId))
                        snap.Projects[siteName].ProjectId = projectId;
                    if (!string.IsNullOrEmpty(displayName) && string.IsNullOrEmpty(snap.Projects[siteName].DisplayName))
                        snap.Projects[siteName].DisplayName = displayName;
                }
                else
                {
                    // For a new row the project id falls back to
                    // ProjectMetadataStore.DeriveProjectId of the site name, and the workstation
                    // falls back to "cloud_event".
                    snap.Projects[siteName] = new ProjectEntry
                    {
                        SiteName = siteName,
                        ProjectId = !string.IsNullOrEmpty(projectId) ? projectId : ProjectMetadataStore.DeriveProjectId(siteName),
                        Status = "active",
                        DisplayName = displayName ?? siteName,
                        LocalWorkspace = "projects/" + siteName,
                        CreatedAtUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                        CreatedByWorkstation = workstation ?? "cloud_event",
                        UpdatedAtUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")
                    };
                    try { FO.Log("LANE9_2 UpsertActive CREATED new site=" + siteName + " v=" + registryVersion); }
                    catch { }
                }
                // The row is guaranteed to exist at this point, because the branch above either
                // found it or created it.
                if (registryVersion > 0
                    && registryVersion > snap.Projects[siteName].LastEventVersion)
                    snap.Projects[siteName].LastEventVersion = registryVersion;
                if (registryVersion > snap.RegistryVersion)
                    snap.RegistryVersion = registryVersion;
                Save(userId, snap);
            }
        }

        // ---- Replace + DiffPlan + ApplyDiff --------------------
        //
        // These helpers let callers consume a fresh, validated portal read
        // while keeping the in-memory mirror safe: a failed enumeration
        // (transport error, missing user_id, version regression) MUST NOT
        // damage the mirror.

        /// <summary>
        /// Status of a single user site in the local mirror, or null when
        /// the site is not in the cache. Read-only.
        /// </summary>
        public static string StatusOf(string userId, string siteName)
        {
            // Returns null when the user or site name is empty, or when the site has no row.
            if (string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(siteName)) return null;
            var snap = Load(userId);
            lock (_lock)
            {
                ProjectEntry e;
                // A row with a null status is reported as "active", which is how the serializer
                // writes it too.
                return snap.Projects.TryGetValue(siteName, out e) && e != null ? (e.Status ?? "active") : null;
            }
        }

        /// <summary>
        /// Merge an authoritative cloud listing for <paramref name="userId"/>
        /// into the durable mirror without deleting any local rows that
        /// have not yet reached cloud.
        ///
        /// Merge invariants:
        ///   - cloudActive entries are upserted as canonical "active" rows
        ///     and any local tombstone for them is removed. A local
        ///     pending_delete/deleted row that is in cloudActive is
        ///     restored to active.
        ///   - cloudDeleted entries are written as sticky tombstones. If the
        ///     local mirror has a matching Projects[site] row, it is set to
        ///     status="deleted".
        ///   - Local active rows that are neither cloud-active nor
        ///     cloud-deleted are LEFT UNTOUCHED (missing from cloud does
        ///     NOT imply remote delete) unless membershipAuthoritative is
        ///     set, in which case they become "not_on_server".
        /// Throws RegistrySaveFailedException when the merged mirror cannot
        /// be persisted.
        /// </summary>
        public static CloudReplaceReport ReplaceFromCloud(
            string userId,
            Dictionary<string, ProjectEntry> cloudActive,
            Dictionary<string, string> cloudDeleted,
            int cloudRegistryVersion,
            string workstationLabel,
            bool membershipAuthoritative = false)
        {
            // An empty user id returns a report with all counts at zero. Nothing is loaded, saved
            // or thrown.
            var report = new CloudReplaceReport { CloudRegistryVersion = cloudRegistryVersion };
            if (string.IsNullOrEmpty(userId)) return report;
            var snap = Load(userId);
            lock (_lock)
            {
                if (cloudActive != null)
                {
                    // Entries with empty keys are skipped. A null entry value still marks the site
                    // active; it only leaves the server-side fields unset.
                    foreach (var kv in cloudActive)
                    {
                        string site = kv.Key;
                        ProjectEntry entry = kv.Value;
                        if (string.IsNullOrEmpty(site)) continue;
                        // Cloud-active overrides sticky tombstone, so a later
                        // tombstone propagation does NOT re-delete the site
                        // from local cfg.
                        if (snap.Tombstones.ContainsKey(site))
                        {
                            snap.Tombstones.Remove(site);
                            try { FO.Log("LANE9_2 ReplaceFromCloud: removed local sticky tombstone for cloud-active site=" + site); }
                            catch { }
                        }
                        if (snap.Projects.ContainsKey(site))
                        {
                            // The status before the flip is kept only so restores can be counted.
                            // Example: a pending_delete row listed as active adds one to
                            // RestoredFromPendingDelete.
                            string prior = snap.Projects[site].Status;
                            snap.Projects[site].Status = "active";
                            snap.Projects[site].UpdatedAtUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                            // The per-site watermark is raised to the listing version with no
                            // positive check, so a listing version of 0 never lowers it.
                            if (cloudRegistryVersion > snap.Projects[site].LastEventVersion)
                                snap.Projects[site].LastEventVersion = cloudRegistryVersion;
                            // cloud row 自带服务器真值 → 同步到本地镜像,
                            // 这样本地 cfg 即便被 reset 也有恢复路径。
                            if (entry != null)
                            {
                                // ProjectId is filled only when empty. DisplayName from the cloud
                                // is applied only to newly created rows, never to existing ones.
                                if (!string.IsNullOrEmpty(entry.ProjectId) && string.IsNullOrEmpty(snap.Projects[site].ProjectId))
                                    snap.Projects[site].ProjectId = entry.ProjectId;
                                if (!string.IsNullOrEmpty(entry.Host))        snap.Projects[site].Host = entry.Host;
                                if (!string.IsNullOrEmpty(entry.Protocol))    snap.Projects[site].Protocol = entry.Protocol;
                                if (!string.IsNullOrEmpty(entry.RemoteRoot))  snap.Projects[site].RemoteRoot = entry.RemoteRoot;
                            }
                            if (prior == "pending_delete" || prior == "deleted")
                                report.RestoredFromPendingDelete++;
                        }
                        else
                        {
                            // The new row starts with LastEventVersion equal to the listing
                            // version, so any later event at that version or lower for this site
                            // is treated as stale.
                            snap.Projects[site] = new ProjectEntry
                            {
                                SiteName = site,
                                ProjectId = entry != null && !string.IsNullOrEmpty(entry.ProjectId)
                                              ? entry.ProjectId
                                              : ProjectMetadataStore.DeriveProjectId(site),
                                Status = "active",
                                DisplayName = entry != null && !string.IsNullOrEmpty(entry.DisplayName)
                                                  ? entry.DisplayName : site,
                                LocalWorkspace = "projects/" + site,
                                CreatedAtUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                                CreatedByWorkstation = workstationLabel ?? "cloud_hydrate",
                                UpdatedAtUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                                LastEventVersion = cloudRegistryVersion,
                                // the server listing carries
                                // host/protocol/remote_root; persist them so a
                                // cold start can rebuild project_sites.json with
                                // each project's own remote_root.
                                Host = entry != null ? entry.Host : null,
                                Protocol = entry != null ? entry.Protocol : null,
                                RemoteRoot = entry != null ? entry.RemoteRoot : null
                            };
                            report.SeededFromCloud++;
                        }
                    }
                }
                // Deletions are applied after activations. A site listed in both ends up with a
                // tombstone and deleted status, because the second loop undoes what the first did.
                if (cloudDeleted != null)
                {
                    foreach (var kv in cloudDeleted)
                    {
                        string site = kv.Key;
                        if (string.IsNullOrEmpty(site)) continue;
                        // An existing tombstone is kept unchanged, even one still marked
                        // pending_delete, and is not counted. Only newly added tombstones raise
                        // CloudDeletedApplied.
                        if (!snap.Tombstones.ContainsKey(site))
                        {
                            snap.Tombstones[site] = new TombstoneEntry
                            {
                                SiteName = site,
                                ProjectId = kv.Value ?? "",
                                Status = "deleted",
                                DeletedAtUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                                DeletedByWorkstation = "cloud_hydrate",
                                Sticky = true
                            };
                            report.CloudDeletedApplied++;
                        }
                        // If a Projects entry exists locally, force its status
                        // to "deleted".
                        if (snap.Projects.ContainsKey(site))
                        {
                            snap.Projects[site].Status = "deleted";
                            snap.Projects[site].UpdatedAtUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                            if (cloudRegistryVersion > snap.Projects[site].LastEventVersion)
                                snap.Projects[site].LastEventVersion = cloudRegistryVersion;
                        }
                    }
                }
                // Preserve local-only rows. Any active row that is absent
                // from both halves of THIS cloud response is kept as local
                // state, unless the caller declares the membership
                // response authoritative.
                foreach (var kv in snap.Projects)
                {
                    if (kv.Value == null) continue;
                    if (kv.Value.Status != "active") continue;
                    // ContainsKey uses the comparers of the caller's dictionaries. A case mismatch
                    // between the cloud keys and the local keys is only ignored if the caller
                    // built them case-insensitive.
                    if (cloudActive != null && cloudActive.ContainsKey(kv.Key)) continue;
                    if (cloudDeleted != null && cloudDeleted.ContainsKey(kv.Key)) continue;
                    if (membershipAuthoritative)
                    {
                        kv.Value.Status = "not_on_server";
                        kv.Value.UpdatedAtUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                        report.MarkedNotOnServer++;
                        continue;
                    }
                    report.PreservedLocalOnly++;
                }
                // The version and LastGoodUtc move only when the listing is newer than the
                // snapshot. An equal or older listing still merges rows but leaves both unchanged.
                if (cloudRegistryVersion > snap.RegistryVersion)
                {
                    snap.RegistryVersion = cloudRegistryVersion;
                    snap.LastGoodUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                }
                // Fail closed: when persistence fails, the caller must not
                // treat the merged cloud snapshot as observed.
                if (!Save(userId, snap))
                {
                    throw new RegistrySaveFailedException(
                        "ReplaceFromCloud failed to persist registry for user "
                        + (userId.Length > 12 ? userId.Substring(0, 12) : userId));
                }
            }
            // The summary log runs after the lock is released, and only when the save succeeded.
            try { FO.Log("LANE9_2 ReplaceFromCloud user_short=" + (userId.Length > 12 ? userId.Substring(0, 12) : userId)
                + " v=" + cloudRegistryVersion
                + " seeded=" + report.SeededFromCloud
                + " restored_pending=" + report.RestoredFromPendingDelete
                + " cloud_deleted=" + report.CloudDeletedApplied
                + " preserved_local=" + report.PreservedLocalOnly); } catch { }
            return report;
        }

        // ---- GetVisibleProjects ---------------------------
        //
        // Returns the set of Projects entries that the UI dropdown should
        // present: 'active', 'pending_add', 'error_registry', 'config_missing'.
        // Excludes 'pending_delete', 'deleted', and 'restore_pending'.
        public static List<ProjectEntry> GetVisibleProjects(string userId)
        {
            // Besides the exclusions listed above, not_on_server and quarantine_pending rows are
            // also left out. A null status counts as active.
            var snap = Load(userId);
            lock (_lock)
            {
                var result = new List<ProjectEntry>();
                foreach (var kv in snap.Projects)
                {
                    if (kv.Value == null) continue;
                    var s = kv.Value.Status ?? "active";
                    if (s == "active"
                        || s == "pending_add"
                        || s == "error_registry"
                        || s == "config_missing")
                        result.Add(kv.Value);
                }
                return result;
            }
        }

        // Self-heal (config_missing leg): mirror entry
        // says active/pending_add but definitive cfg is missing. Mark the
        // mirror entry 'config_missing' so the dropdown shows the warning
        // state. Does NOT touch tombstones — cloud remains the authority
        // for project existence.
        public static void MarkConfigMissing(string userId, string siteName)
        {
            // Does nothing, and does not save, for an unknown site or for a row that is neither
            // active nor pending_add.
            var snap = Load(userId);
            lock (_lock)
            {
                if (!snap.Projects.ContainsKey(siteName)) return;
                if (snap.Projects[siteName].Status == ProjectRegistryStore.Status.Active
                    || snap.Projects[siteName].Status == ProjectRegistryStore.Status.PendingAdd)
                {
                    snap.Projects[siteName].Status = "config_missing";
                    snap.Projects[siteName].UpdatedAtUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                    Save(userId, snap);
                }
            }
        }

        /// <summary>
        /// Promote cfg site names to active mirror entries. Skips tombstoned
        /// sites and rows already active or not_on_server. Returns number
        /// of entries added or promoted.
        /// </summary>
        public static int BulkMigrateCfgSitesToActive(string userId, IEnumerable<string> siteNames, string workstation)
        {
            // Returns 0 for an empty user id or a null name list, without loading anything.
            if (string.IsNullOrEmpty(userId) || siteNames == null) return 0;
            var snap = Load(userId);
            int added = 0;
            lock (_lock)
            {
                foreach (var name in siteNames)
                {
                    if (string.IsNullOrEmpty(name)) continue;
                    // Any tombstone skips the name, sticky or not. A local cfg name never
                    // overrides a recorded deletion.
                    if (snap.Tombstones.ContainsKey(name)) continue;
                    if (snap.Projects.ContainsKey(name))
                    {
                        // Rows that are not_on_server or already active are skipped and not
                        // counted. Any other status, such as pending_add, config_missing or a
                        // deleted row without a tombstone, is promoted. Example: for [a
                        // tombstoned, b active, c unknown] only c is added, so the result is 1.
                        if (snap.Projects[name].Status == "not_on_server" || snap.Projects[name].Status == "active")
                            continue;
                        snap.Projects[name].Status = "active";
                        snap.Projects[name].UpdatedAtUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                        added++;
                        continue;
                    }
                    snap.Projects[name] = new ProjectEntry
                    {
                        ProjectId = ProjectMetadataStore.DeriveProjectId(name),
                        SiteName = name,
                        Status = "active",
                        DisplayName = name,
                        LocalWorkspace = "projects/" + name,
                        CreatedAtUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                        CreatedByWorkstation = workstation ?? "",
                        UpdatedAtUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")
                    };
                    added++;
                }
                // The file is written only when at least one row was added or promoted. A run that
                // changes nothing causes no disk write.
                if (added > 0) Save(userId, snap);
            }
            return added;
        }

        /// <summary>
        /// Uses the same status filter as GetActiveOrPendingAdd but only counts. Null statuses are
        /// not counted.
        /// </summary>
        public static int ActiveCount(string userId)
        {
            var snap = Load(userId);
            lock (_lock)
            {
                int n = 0;
                foreach (var kv in snap.Projects)
                {
                    var e = kv.Value;
                    if (e == null) continue;
                    var s = e.Status;
                    if (s == "active" || s == "pending_add") n++;
                }
                return n;
            }
        }

        /// <summary>
        /// Returns true even when no file existed. False means an empty user, no store path, or an
        /// exception from the delete.
        /// </summary>
        public static bool ResetForUser(string userId)
        {
            if (string.IsNullOrEmpty(userId)) return false;
            try
            {
                string path = GetStorePath(userId);
                if (string.IsNullOrEmpty(path)) return false;
                if (File.Exists(path))
                {
                    // The delete happens before the lock is taken. The cache is cleared only if it
                    // belongs to this user; another user's cached snapshot is left alone.
                    File.Delete(path);
                    try { FO.Log("PROJECT_REGISTRY_STORE_RESET user_short=" + (userId.Length > 12 ? userId.Substring(0, 12) : userId) + " path=" + path); } catch { }
                }
                lock (_lock)
                {
                    if (_cachedUserId == userId)
                    {
                        _cached = null;
                        _cachedUserId = "";
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                try { FO.Log("PROJECT_REGISTRY_STORE_RESET_FAIL user=" + userId + " ex=" + ex.Message); } catch { }
                return false;
            }
        }

        // Validate the remote observation BEFORE comparing it to the local
        // mirror. No remote I/O.
        //
        // Reasons:
        //   "OK" happy path
        //   "REMOTE_VIEW_NULL"
        //   "TRANSPORT_ERROR" (remote.TransportOk == false)
        //   "RAW_BODY_NOT_PARSEABLE"
        //   "MISSING_USER_ID"
        //   "REGISTRY_VERSION_REGRESSION" remote version behind last seen version
        public static DiffPlan ValidateAndBuildDiff(string userId, RemoteRegistryView remote, int lastSeenRegistryVersion)
        {
            // No disk is read until every validation passes. A rejected view returns a plan with
            // empty lists and IsValid false.
            var plan = new DiffPlan();
            if (remote == null) { plan.IsValid = false; plan.ValidationReason = "REMOTE_VIEW_NULL"; return plan; }
            if (!remote.TransportOk) { plan.IsValid = false; plan.ValidationReason = "TRANSPORT_ERROR"; return plan; }
            if (!remote.RawBodyParseable) { plan.IsValid = false; plan.ValidationReason = "RAW_BODY_NOT_PARSEABLE"; return plan; }
            if (!remote.HasUserId) { plan.IsValid = false; plan.ValidationReason = "MISSING_USER_ID"; return plan; }
            // Regression is checked only when both versions are positive, and only a strictly
            // lower remote version fails. Example: last seen 15 rejects remote 14 but accepts 15.
            // A remote version of 0 passes.
            if (lastSeenRegistryVersion > 0 && remote.RegistryVersion > 0
                && remote.RegistryVersion < lastSeenRegistryVersion)
            { plan.IsValid = false; plan.ValidationReason = "REGISTRY_VERSION_REGRESSION"; return plan; }

            plan.RemoteRegistryVersion = remote.RegistryVersion;
            plan.IsValid = true;
            plan.ValidationReason = "OK";

            // Classification runs against the cached mirror under the lock. An empty user id gives
            // an empty snapshot, which puts every remote site into ToActivate.
            var snap = Load(userId);
            lock (_lock)
            {
                // Classification rules (deterministic order):
                //   1. Local sticky tombstone wins over remote active
                //      presence: RemoteActiveIgnoredDueToTombstone.
                //   2. Remote site is in local mirror as active: ToUpdate.
                //   3. Remote site is in local mirror as pending_add:
                //      ToActivate.
                //   4. Remote site is in local mirror as pending_delete or
                //      deleted: RemoteActiveIgnoredDueToTombstone.
                //   5. Any other local status: ToUpdate.
                //   6. Remote site is not in local mirror at all:
                //      ToActivate (new cross-host project).
                foreach (var kv in remote.RemoteSites)
                {
                    string site = kv.Key;
                    if (string.IsNullOrEmpty(site)) continue;
                    // Only a sticky tombstone short-circuits here. A site with a non-sticky
                    // tombstone is classified by its row status, or goes to ToActivate when it has
                    // no row.
                    if (snap.Tombstones.ContainsKey(site) && snap.Tombstones[site].Sticky)
                    {
                        plan.RemoteActiveIgnoredDueToTombstone.Add(site);
                        continue;
                    }
                    if (snap.Projects.ContainsKey(site))
                    {
                        var localStatus = snap.Projects[site].Status;
                        if (localStatus == "active")
                            plan.ToUpdate.Add(site);
                        else if (localStatus == "pending_add")
                            plan.ToActivate.Add(site);
                        else if (localStatus == "pending_delete" || localStatus == "deleted")
                            plan.RemoteActiveIgnoredDueToTombstone.Add(site);
                        else
                            plan.ToUpdate.Add(site);
                    }
                    else
                    {
                        plan.ToActivate.Add(site);
                    }
                }

                // Tombstones in remote not already in local mirror.
                foreach (var tombSite in remote.RemoteTombstones)
                {
                    // Remote tombstones already present locally are skipped whatever their status.
                    // The list also does not check whether the same site appears among the remote
                    // active sites.
                    if (string.IsNullOrEmpty(tombSite)) continue;
                    if (snap.Tombstones.ContainsKey(tombSite)) continue;
                    plan.RemoteTombstonesApplied.Add(tombSite);
                }

                // Local active set absent from remote active set: report
                // only; nothing destructive runs here.
                foreach (var kv in snap.Projects)
                {
                    if (kv.Value == null) continue;
                    // Active and pending_add rows missing from the remote view are only listed
                    // here. Nothing in this method changes them.
                    if (kv.Value.Status != "active" && kv.Value.Status != "pending_add") continue;
                    if (!remote.RemoteSites.ContainsKey(kv.Key))
                        plan.LocalActiveAbsentFromRemote.Add(kv.Key);
                }
            }

            return plan;
        }

        /// <summary>
        /// commit a plan returned by
        /// <see cref="ValidateAndBuildDiff"/> inside one lock, ending with
        /// at most one Save.
        ///
        /// Entries are inserted into the local mirror for ToActivate site
        /// names so the caller can rely on the ensuing
        /// <see cref="GetActiveOrPendingAdd"/> readback to see a
        /// consistent active set.
        /// </summary>
        public static bool ApplyDiff(string userId, DiffPlan plan,
                                     Dictionary<string, SC> remoteSitesById)
        {
            // A null or invalid plan returns false before anything is loaded, so a rejected remote
            // view never alters the mirror.
            if (plan == null || !plan.IsValid) return false;
            var snap = Load(userId);
            bool changed = false;
            lock (_lock)
            {
                foreach (var site in plan.ToActivate)
                {
                    // The display name and project id of a new row come only from the site name,
                    // via ProjectMetadataStore.DeriveProjectId.
                    string remoteDisplay = site;
                    string remoteProjectId = ProjectMetadataStore.DeriveProjectId(site);
                    // An existing row, usually pending_add, is flipped to active with its other
                    // fields kept. LastEventVersion is not raised.
                    if (snap.Projects.ContainsKey(site))
                    {
                        snap.Projects[site].Status = "active";
                        snap.Projects[site].UpdatedAtUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                    }
                    else
                    {
                        snap.Projects[site] = new ProjectEntry
                        {
                            SiteName = site,
                            ProjectId = remoteProjectId,
                            Status = "active",
                            DisplayName = remoteDisplay,
                            LocalWorkspace = "projects/" + site,
                            CreatedAtUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                            UpdatedAtUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")
                        };
                    }
                    changed = true;
                }

                // Refreshing a timestamp does not set changed. A plan with only updates and no
                // version advance therefore saves nothing and returns false, and the timestamps
                // exist only in memory.
                foreach (var site in plan.ToUpdate)
                {
                    if (snap.Projects.ContainsKey(site))
                    {
                        snap.Projects[site].UpdatedAtUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                    }
                }

                foreach (var site in plan.RemoteTombstonesApplied)
                {
                    // The tombstone is written with the default empty ProjectId. Any tombstone
                    // that appeared since the plan was built is replaced by this one.
                    snap.Tombstones[site] = new TombstoneEntry
                    {
                        SiteName = site,
                        Status = "deleted",
                        DeletedAtUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                        DeletedByWorkstation = "remote_propagated",
                        Sticky = true
                    };
                    if (snap.Projects.ContainsKey(site))
                    {
                        snap.Projects[site].Status = "deleted";
                        snap.Projects[site].UpdatedAtUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                    }
                    changed = true;
                }

                // The snapshot version and LastGoodUtc advance only when the plan's remote version
                // is higher.
                if (plan.RemoteRegistryVersion > snap.RegistryVersion)
                {
                    snap.RegistryVersion = plan.RemoteRegistryVersion;
                    snap.LastGoodUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                    changed = true;
                }

                // All changes go out in one Save at the end. The return value reports whether the
                // mirror was changed, not whether the write succeeded.
                if (changed)
                    Save(userId, snap);
            }

            // The ignored-revival logging runs after the lock is released, one log call per site.
            if (plan.RemoteActiveIgnoredDueToTombstone.Count > 0)
            {
                try
                {
                    foreach (var site in plan.RemoteActiveIgnoredDueToTombstone)
                        FO.Log("LANE8 REMOTE_ACTIVE_IGNORED_LOCAL_TOMBSTONE site=" + site);
                }
                catch { }
            }

            return changed;
        }

        // ---- JSON serialization (kept tiny & predictable) ----------------

        /// <summary>
        /// Exposed for tests: serialize then re-parse a snapshot in-process
        /// so format invariants can be asserted.
        /// </summary>
        public static RegistrySnapshot RoundTripForTest(RegistrySnapshot s)
        {
            // Because empty strings come back as "" rather than null, a round trip can turn null
            // fields into empty strings while keeping every other value.
            return ParseJson(SerializeJson(s));
        }

        /// <summary>
        /// Writes a fixed layout: every field of every entry in a set order, nulls as empty
        /// strings, and entries whose value is null left out. ParseJson depends on this layout, for
        /// example on integers being written with no surrounding spaces.
        /// </summary>
        private static string SerializeJson(RegistrySnapshot s)
        {
            var sb = new StringBuilder();
            sb.Append("{\n");
            sb.Append("  \"user_id\": \"").Append(JsonEscape(s.UserId ?? "")).Append("\",\n");
            sb.Append("  \"registry_version\": ").Append(s.RegistryVersion).Append(",\n");
            sb.Append("  \"last_good_utc\": \"").Append(JsonEscape(s.LastGoodUtc ?? "")).Append("\",\n");
            // Each entry goes on its own line under its dictionary key, with the comma written
            // before every entry except the first.
            sb.Append("  \"projects\": {");
            bool first = true;
            foreach (var kv in s.Projects)
            {
                var e = kv.Value; if (e == null) continue;
                if (!first) sb.Append(",");
                first = false;
                sb.Append("\n    \"").Append(JsonEscape(kv.Key)).Append("\": {");
                sb.Append("\"project_id\":\"").Append(JsonEscape(e.ProjectId ?? "")).Append("\",");
                sb.Append("\"site_name\":\"").Append(JsonEscape(e.SiteName ?? "")).Append("\",");
                sb.Append("\"status\":\"").Append(JsonEscape(e.Status ?? "active")).Append("\",");
                sb.Append("\"display_name\":\"").Append(JsonEscape(e.DisplayName ?? "")).Append("\",");
                sb.Append("\"favicon_hash\":\"").Append(JsonEscape(e.FaviconHash ?? "")).Append("\",");
                sb.Append("\"local_workspace\":\"").Append(JsonEscape(e.LocalWorkspace ?? "")).Append("\",");
                sb.Append("\"created_at_utc\":\"").Append(JsonEscape(e.CreatedAtUtc ?? "")).Append("\",");
                sb.Append("\"created_by_workstation\":\"").Append(JsonEscape(e.CreatedByWorkstation ?? "")).Append("\",");
                sb.Append("\"updated_at_utc\":\"").Append(JsonEscape(e.UpdatedAtUtc ?? "")).Append("\",");
                sb.Append("\"last_error\":\"").Append(JsonEscape(e.LastError ?? "")).Append("\",");
                // Integers are written unquoted. ExtractIntField reads only digits and a minus
                // sign, so the value must start right after the colon apart from spaces or tabs.
                sb.Append("\"retry_count\":").Append(e.RetryCount).Append(",");
                // host/protocol/remote_root 持久化, 这样本机冷启动/状态钳闭都不丢失。
                sb.Append("\"host\":\"").Append(JsonEscape(e.Host ?? "")).Append("\","); 
                sb.Append("\"protocol\":\"").Append(JsonEscape(e.Protocol ?? "")).Append("\","); 
                sb.Append("\"remote_root\":\"").Append(JsonEscape(e.RemoteRoot ?? "")).Append("\",");
                // The last field has no trailing comma, so each entry body ends cleanly before its
                // closing brace.
                sb.Append("\"last_event_version\":").Append(e.LastEventVersion);
                sb.Append("}");
            }
            sb.Append("\n  },\n");
            sb.Append("  \"tombstones\": {");
            first = true;
            foreach (var kv in s.Tombstones)
            {
                var e = kv.Value; if (e == null) continue;
                if (!first) sb.Append(",");
                first = false;
                sb.Append("\n    \"").Append(JsonEscape(kv.Key)).Append("\": {");
                sb.Append("\"site_name\":\"").Append(JsonEscape(e.SiteName ?? "")).Append("\",");
                sb.Append("\"project_id\":\"").Append(JsonEscape(e.ProjectId ?? "")).Append("\",");
                sb.Append("\"status\":\"").Append(JsonEscape(e.Status ?? "deleted")).Append("\",");
                sb.Append("\"deleted_at_utc\":\"").Append(JsonEscape(e.DeletedAtUtc ?? "")).Append("\",");
                sb.Append("\"deleted_by_workstation\":\"").Append(JsonEscape(e.DeletedByWorkstation ?? "")).Append("\",");
                // Sticky is written as a bare true or false, which ExtractBoolField matches by
                // prefix.
                sb.Append("\"sticky\":").Append(e.Sticky ? "true" : "false");
                sb.Append("}");
            }
            sb.Append("\n  }\n");
            sb.Append("}\n");
            return sb.ToString();
        }

        /// <summary>
        /// Finds the projects and tombstones blocks by their quoted names, slices out each body
        /// with FindMatchingBrace and hands it to the block parser. A missing block leaves that
        /// dictionary empty rather than failing.
        /// </summary>
        private static RegistrySnapshot ParseJson(string json)
        {
            // Tiny tolerant parser — handles only the format we serialize.
            // If parsing fails we return null and Load() falls back to empty.
            if (string.IsNullOrEmpty(json)) return null;
            var s = new RegistrySnapshot();
            try
            {
                s.UserId = ExtractStringField(json, "user_id") ?? "";
                s.LastGoodUtc = ExtractStringField(json, "last_good_utc") ?? "";
                s.RegistryVersion = ExtractIntField(json, "registry_version");

                // Parse projects block
                int pStart = json.IndexOf("\"projects\"", StringComparison.Ordinal);
                if (pStart >= 0)
                {
                    int pOpen = json.IndexOf('{', pStart);
                    int pClose = FindMatchingBrace(json, pOpen);
                    // Both the open and the close brace must have been found, with the close after
                    // the open. Otherwise the block is skipped and the top-level fields still
                    // load.
                    if (pOpen > 0 && pClose > pOpen)
                    {
                        string body = json.Substring(pOpen + 1, pClose - pOpen - 1);
                        ParseProjectsBlock(body, s.Projects);
                    }
                }
                int tStart = json.IndexOf("\"tombstones\"", StringComparison.Ordinal);
                if (tStart >= 0)
                {
                    int tOpen = json.IndexOf('{', tStart);
                    int tClose = FindMatchingBrace(json, tOpen);
                    if (tOpen > 0 && tClose > tOpen)
                    {
                        string body = json.Substring(tOpen + 1, tClose - tOpen - 1);
                        ParseTombstonesBlock(body, s.Tombstones);
                    }
                }
                return s;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Repeatedly takes the next quoted key, the next opening brace and its matching close, and
        /// parses the fields between them. Example: "a": {...}, "b": {...} yields two entries. The
        /// first malformed piece ends the loop, keeping the entries parsed so far.
        /// </summary>
        private static void ParseProjectsBlock(string block, Dictionary<string, ProjectEntry> map)
        {
            // Each entry: "<key>": { ... fields ... }
            int idx = 0;
            while (idx < block.Length)
            {
                int keyStart = block.IndexOf('"', idx);
                if (keyStart < 0) break;
                int keyEnd = block.IndexOf('"', keyStart + 1);
                if (keyEnd < 0) break;
                string key = block.Substring(keyStart + 1, keyEnd - keyStart - 1);
                int openBrace = block.IndexOf('{', keyEnd);
                if (openBrace < 0) break;
                int closeBrace = FindMatchingBrace(block, openBrace);
                if (closeBrace < 0) break;
                string body = block.Substring(openBrace + 1, closeBrace - openBrace - 1);
                var e = new ProjectEntry
                {
                    ProjectId = ExtractStringField(body, "project_id"),
                    SiteName = ExtractStringField(body, "site_name") ?? key,
                    Status = ExtractStringField(body, "status") ?? "active",
                    DisplayName = ExtractStringField(body, "display_name"),
                    FaviconHash = ExtractStringField(body, "favicon_hash"),
                    LocalWorkspace = ExtractStringField(body, "local_workspace"),
                    CreatedAtUtc = ExtractStringField(body, "created_at_utc"),
                    CreatedByWorkstation = ExtractStringField(body, "created_by_workstation"),
                    UpdatedAtUtc = ExtractStringField(body, "updated_at_utc"),
                    LastError = ExtractStringField(body, "last_error"),
                    RetryCount = ExtractIntField(body, "retry_count"),
                    // mirror files without a last_event_version
                    // field decode to 0 (no-event-yet).
                    LastEventVersion = ExtractIntField(body, "last_event_version"),
                    // 类型: host/protocol/remote_root optional strings.
                    Host = ExtractStringField(body, "host"),
                    Protocol = ExtractStringField(body, "protocol"),
                    RemoteRoot = ExtractStringField(body, "remote_root")
                };
                // A key that appears twice keeps the later entry.
                map[key] = e;
                idx = closeBrace + 1;
            }
        }

        /// <summary>
        /// Uses the same scanning loop as the projects block. A missing or unreadable sticky field
        /// defaults to true, so older tombstones stay blocking.
        /// </summary>
        private static void ParseTombstonesBlock(string block, Dictionary<string, TombstoneEntry> map)
        {
            int idx = 0;
            while (idx < block.Length)
            {
                int keyStart = block.IndexOf('"', idx);
                if (keyStart < 0) break;
                int keyEnd = block.IndexOf('"', keyStart + 1);
                if (keyEnd < 0) break;
                string key = block.Substring(keyStart + 1, keyEnd - keyStart - 1);
                int openBrace = block.IndexOf('{', keyEnd);
                if (openBrace < 0) break;
                int closeBrace = FindMatchingBrace(block, openBrace);
                if (closeBrace < 0) break;
                string body = block.Substring(openBrace + 1, closeBrace - openBrace - 1);
                var t = new TombstoneEntry
                {
                    SiteName = ExtractStringField(body, "site_name") ?? key,
                    ProjectId = ExtractStringField(body, "project_id"),
                    Status = ExtractStringField(body, "status") ?? "deleted",
                    DeletedAtUtc = ExtractStringField(body, "deleted_at_utc"),
                    DeletedByWorkstation = ExtractStringField(body, "deleted_by_workstation"),
                    Sticky = ExtractBoolField(body, "sticky", true)
                };
                map[key] = t;
                idx = closeBrace + 1;
            }
        }

        /// <summary>
        /// Counts brace depth from the given opening brace and returns the index where it falls
        /// back to zero. Example: "{a{b}c}" from 0 returns 6. It returns -1 for a bad start
        /// position or when no match exists.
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

        /// <summary>
        /// Find the position of the ':' that terminates the key. Necessary
        /// because values (e.g. display names) can legitimately contain the
        /// quoted key text, which must not be mistaken for a key match.
        /// </summary>
        private static int KeyColonIndex(string body, string key)
        {
            if (string.IsNullOrEmpty(body) || string.IsNullOrEmpty(key)) return -1;
            string needle = "\"" + key + "\"";
            int searchFrom = 0;
            while (true)
            {
                // Example: in "display_name":"status","status":"active", looking for status first
                // hits the value "status". That is followed by a comma, not a colon, so the search
                // moves on and finds the real key.
                int ka = body.IndexOf(needle, searchFrom, StringComparison.Ordinal);
                if (ka < 0) return -1;
                int after = ka + needle.Length;
                while (after < body.Length && (body[after] == ' ' || body[after] == '\t' || body[after] == '\r' || body[after] == '\n'))
                    after++;
                if (after < body.Length && body[after] == ':') return after;
                // Restarting one character past the rejected match guarantees progress, so the
                // loop always ends either at a real key or at -1.
                searchFrom = ka + 1;
            }
        }

        /// <summary>
        /// Returns null when the key is missing or its value does not start with a quote. An empty
        /// string is returned as "", not null.
        /// </summary>
        private static string ExtractStringField(string body, string key)
        {
            int colon = KeyColonIndex(body, key);
            if (colon < 0) return null;
            int vStart = colon + 1;
            while (vStart < body.Length && (body[vStart] == ' ' || body[vStart] == '\t' || body[vStart] == '\r' || body[vStart] == '\n'))
                vStart++;
            if (vStart >= body.Length || body[vStart] != '"') return null;
            int sStart = vStart;
            int sEnd = body.IndexOf('"', sStart + 1);
            // A quote after an odd run of backslashes is taken as escaped, so the search goes on
            // to the next quote.
            while (sEnd > 0 && CloudProjectRegistryHydrator.IsEscapedQuote(body, sEnd, sStart))
                sEnd = body.IndexOf('"', sEnd + 1);
            if (sEnd < 0) return null;
            // Turns the escaped quote, backslash and newline sequences back into the characters
            // JsonEscape started from.
            return body.Substring(sStart + 1, sEnd - sStart - 1)
                .Replace("\\\"", "\"")
                .Replace("\\\\", "\\")
                .Replace("\\n", "\n");
        }

        /// <summary>
        /// Returns 0 for a missing key, an empty digit run, or a number that int.TryParse rejects,
        /// such as one that overflows.
        /// </summary>
        private static int ExtractIntField(string body, string key)
        {
            int colon = KeyColonIndex(body, key);
            if (colon < 0) return 0;
            int vStart = colon + 1;
            while (vStart < body.Length && (body[vStart] == ' ' || body[vStart] == '\t')) vStart++;
            int vEnd = vStart;
            while (vEnd < body.Length && ((body[vEnd] >= '0' && body[vEnd] <= '9') || body[vEnd] == '-')) vEnd++;
            int result;
            if (int.TryParse(body.Substring(vStart, vEnd - vStart), out result)) return result;
            return 0;
        }

        /// <summary>
        /// Matches true or false case-insensitively by prefix right after the colon. Anything else
        /// falls back to the given default.
        /// </summary>
        private static bool ExtractBoolField(string body, string key, bool defaultIfMissing)
        {
            int colon = KeyColonIndex(body, key);
            if (colon < 0) return defaultIfMissing;
            int vStart = colon + 1;
            while (vStart < body.Length && (body[vStart] == ' ' || body[vStart] == '\t')) vStart++;
            if (vStart + 4 <= body.Length && body.Substring(vStart, 4).Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
            if (vStart + 5 <= body.Length && body.Substring(vStart, 5).Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
            return defaultIfMissing;
        }

        private static string JsonEscape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 32) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        // ---- Diagnostics --------------------------------------------------

        public static void _ResetCache()
        {
            // Clears the in-memory snapshot so the next Load re-reads the disk. The file itself is
            // not touched.
            lock (_lock)
            {
                _cached = null;
                _cachedUserId = "";
            }
        }

        // Status constants exposed for callers.
        public static class Status
        {
            /// <summary>
            /// These constants match the literal strings the methods above compare against.
            /// config_missing is used as a literal and has no constant here.
            /// </summary>
            public const string Active = "active";
            public const string PendingAdd = "pending_add";
            public const string PendingDelete = "pending_delete";
            public const string Deleted = "deleted";
            public const string RestorePending = "restore_pending";
            public const string QuarantinePending = "quarantine_pending";
            public const string ErrorRegistry = "error_registry";
            /// <summary>
            /// Set only by ReplaceFromCloud when membership is authoritative.
            /// BulkMigrateCfgSitesToActive skips rows in this status, so a local cfg name does not
            /// make them active again.
            /// </summary>
            public const string NotOnServer = "not_on_server";
        }
    }
}
