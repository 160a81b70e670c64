/*
 * Persists cleanup plans in a site's .sync folder as three tab-separated files: one row per plan,
 * rewritten as a whole on every change; an append-only history of per-path status rows; and an
 * append-only event log. A read rebuilds each plan by joining its plan row with the newest row for
 * each (plan, path) pair in the path history, then sets those values on a freshly made plan
 * through reflection. Plan updates and retention purges load every plan, change the list in memory
 * and rewrite the plan file through a temp file and a replace. One static lock serializes every
 * read and write made by this process, so a read-modify-write cannot interleave with another.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace GalsaTra
{
    // v13.0.17 (2026-07-10) — Persistenza TSV del Cleanup Intent File 2.0.
    //
    // DURABILITÀ del piano: sopravvive nel campo a restart, network-loss,
    // user-switch, APPDATA move (R30, PRD §2(d)).
    //
    // Scrive nella cartella .sync/ del sito:
    //   - cleanup_plans.tsv  : uno per piano (ProjectCleanupPlan header rows)
    //   - cleanup_paths.tsv  : uno per path (CleanupPath per match)
    //   - cleanup_log.tsv    : audit append-only (ACTION_LOG style)
    //
    // Append solo dopo EnsureHeaders; tab e newline nei valori sostituiti con spazio.
    public static class CleanupIntentStore
    {
        /// <summary>
        /// File names are combined with the caller's syncDir, so each site keeps its own set of
        /// three files.
        /// </summary>
        private const string FILE_PLANS = "cleanup_plans.tsv";
        private const string FILE_PATHS = "cleanup_paths.tsv";
        private const string FILE_LOG = "cleanup_log.tsv";
        // cleanup_plans.tsv include execute_completed_utc e
        // cycle_count_since_completion (11 colonne).
        private const string HEADER_PLANS = "plan_id\tsite\tcreated_utc\tcreated_by\tstatus\tfile_count\tuser_signature\tlast_status_change_utc\tfailure_reason\texecute_completed_utc\tcycle_count_since_completion";
        /// <summary>
        /// Nine columns. Readers skip any row with fewer fields; column 7 (zero-based) holds the
        /// integer value of CleanupPathStatus and column 0 the round-trip timestamp of the append.
        /// </summary>
        private const string HEADER_PATHS = "ts_utc\tplan_id\tpath_rel\tpreimage_source\tpreimage_hash\tpreimage_backup_path\tsize_bytes\tstatus\terror_msg";
        /// <summary>
        /// The last column is free text, written after TsvSafe has flattened tabs and newlines, so
        /// a JSON context with embedded newlines is stored on one row.
        /// </summary>
        private const string HEADER_LOG = "ts_utc\tplan_id\tevent_name\tcontext_json";

        // Retention automatica (PRD §2(d)): DRAFT/PREVIEW scartati silently.
        public static readonly TimeSpan DRAFT_RETENTION = TimeSpan.FromDays(7);
        public static readonly TimeSpan ARCHIVE_THRESHOLD = TimeSpan.FromDays(90);

        // Lock estremamente coarse — TSV è Excel-compatible, scrittura raramente concorrente
        private static readonly object _lock = new object();

        // ========================================================================
        // SAVE / UPDATE PLAN
        // ========================================================================

        public static void UpdatePlanStatus(string syncDir, ProjectCleanupPlan plan)
        {
            // Matches rows by PlanId with ordinal string equality and rewrites the whole plan file
            // with the new object in place; when no row matches, nothing is written and only a log
            // entry results, so this method never adds a plan.
            if (plan == null) throw new ArgumentNullException("plan");
            lock (_lock)
            {
                // Loading inside the lock makes the read, replace and rewrite one step for this
                // process, so two concurrent updates cannot drop each other's change.
                var plans = LoadPlansInternal(syncDir);
                // Sostituisci se esiste stesso plan_id, altrimenti solo log
                for (int i = 0; i < plans.Count; i++)
                {
                    if (plans[i].PlanId == plan.PlanId)
                    {
                        plans[i] = plan;
                        WritePlansAtomic(syncDir, plans);
                        return;
                    }
                }
                FO.Log("CLEANUP_INTENT_STORE: UpdatePlanStatus on missing plan_id=" + plan.PlanId);
            }
        }

        /// <summary>
        /// Records a status change by appending a transition row rather than editing earlier rows;
        /// the preimage columns are left empty and size is "0", which is harmless because on load a
        /// later row for a known (plan, path) only overwrites status, timestamp and error.
        /// </summary>
        public static void UpdatePathStatus(string syncDir, string planId, string pathRel, CleanupPathStatus newStatus, string errorMsg = "")
        {
            lock (_lock)
            {
                // Creates any missing file with its header first, so row 0 of every file is a
                // header, which all readers skip by starting at index 1.
                EnsureHeaders(syncDir);
                // Append riga di transizione (Excel-friendly: ogni stato è una riga)
                string[] cols = new string[] {
                    DateTime.UtcNow.ToString("o"),
                    TsvSafe(planId),
                    TsvSafe(pathRel),
                    "",       // preimage_source: not known at update time
                    "",
                    "",
                    "0",
                    ((int)newStatus).ToString(),
                    TsvSafe(errorMsg ?? ""),
                };
                // Opening in append mode per call and closing at once means each row is on disk
                // when the method returns; no writer is held between calls.
                using (var sw = new StreamWriter(Path.Combine(syncDir, FILE_PATHS), true, Encoding.UTF8))
                {
                    sw.WriteLine(string.Join("\t", cols));
                }
            }
        }

        /// <summary>
        /// The context is stored exactly as given after tab and newline replacement; nothing checks
        /// that it is valid JSON, and a null argument becomes an empty field.
        /// </summary>
        public static void AppendLog(string syncDir, string planId, string eventName, string contextJson)
        {
            lock (_lock)
            {
                EnsureHeaders(syncDir);
                string[] cols = new string[] {
                    DateTime.UtcNow.ToString("o"),
                    TsvSafe(planId ?? ""),
                    TsvSafe(eventName ?? ""),
                    TsvSafe(contextJson ?? ""),
                };
                using (var sw = new StreamWriter(Path.Combine(syncDir, FILE_LOG), true, Encoding.UTF8))
                {
                    sw.WriteLine(string.Join("\t", cols));
                }
            }
        }

        // ------------------------------------------------------------------------
        // READ
        // ------------------------------------------------------------------------

        public static List<ProjectCleanupPlan> LoadAllPlans(string syncDir)
        {
            // Returns a fresh list built from disk on every call, with each plan's paths
            // reflecting the latest appended status per path.
            lock (_lock) { return LoadPlansInternal(syncDir); }
        }

        // Retention enforcement: DRAFT/PREVIEW > 7d scartati silently
        // Returns: number of plans discarded
        public static int EnforceRetention(string syncDir)
        {
            // Drops Draft and Preview plans whose last status change is older than
            // DRAFT_RETENTION, logging one event per drop; for example, with a 7-day retention a
            // Draft last changed 7.5 days ago is removed and logged with age_days "7" (the int
            // cast truncates), while one changed 6 days ago is kept. Plans in any other status are
            // kept regardless of age.
            int discarded = 0;
            lock (_lock)
            {
                var plans = LoadPlansInternal(syncDir);
                var kept = new List<ProjectCleanupPlan>(plans.Count);
                DateTime now = DateTime.UtcNow;
                DateTime draftCutoff = now - DRAFT_RETENTION;

                for (int i = 0; i < plans.Count; i++)
                {
                    var p = plans[i];
                    if ((p.Status == CleanupPlanStatus.Draft || p.Status == CleanupPlanStatus.Preview) && p.LastStatusChangeUtc < draftCutoff)
                    {
                        // AppendLog takes the same lock again on this thread; C# lock is
                        // reentrant, so this nested call does not block.
                        AppendLog(syncDir, p.PlanId, "cleanup_plan_auto_discarded",
                            "{\"reason\":\"draft_preview_retention_expired\",\"age_days\":\"" + ((int)(now - p.LastStatusChangeUtc).TotalDays) + "\"}");
                        discarded++;
                        continue; // skip → scarta
                    }
                    kept.Add(p);
                }

                // The plan file is rewritten only when something was removed, so a run that finds
                // nothing stale leaves the file untouched.
                if (discarded > 0)
                    WritePlansAtomic(syncDir, kept);
            }
            return discarded;
        }

        // ========================================================================
        // INTERNAL
        // ========================================================================

        private static void EnsureSyncDir(string syncDir)
        {
            if (string.IsNullOrEmpty(syncDir)) throw new ArgumentException("syncDir required");
            if (!Directory.Exists(syncDir)) Directory.CreateDirectory(syncDir);
        }

        private static void EnsureHeaders(string syncDir)
        {
            // All three files are created together, even when only one is about to be appended to.
            EnsureHeader(Path.Combine(syncDir, FILE_PLANS), HEADER_PLANS);
            EnsureHeader(Path.Combine(syncDir, FILE_PATHS), HEADER_PATHS);
            EnsureHeader(Path.Combine(syncDir, FILE_LOG), HEADER_LOG);
        }

        private static void EnsureHeader(string filePath, string header)
        {
            // An existing file is never read or rewritten here, so its first row is assumed to be
            // the header.
            if (File.Exists(filePath)) return;
            using (var sw = new StreamWriter(filePath, false, Encoding.UTF8))
            {
                sw.WriteLine(header);
            }
        }

        /// <summary>
        /// Missing plan file or an IOException on read yields an empty list rather than an error.
        /// Path rows are loaded first so each plan can receive its path list; a plan with no path
        /// rows gets an empty list.
        /// </summary>
        private static List<ProjectCleanupPlan> LoadPlansInternal(string syncDir)
        {
            var result = new List<ProjectCleanupPlan>();
            string planPath = Path.Combine(syncDir, FILE_PLANS);
            if (!File.Exists(planPath)) return result;

            var pathMap = LoadPathsLatestByPlan(syncDir);

            string[] lines;
            try { lines = File.ReadAllLines(planPath, Encoding.UTF8); }
            catch (IOException) { return result; }

            // Skip header (row 0)
            for (int i = 1; i < lines.Length; i++)
            {
                var line = lines[i];
                // Blank rows, such as a trailing empty line, are skipped without logging.
                if (string.IsNullOrEmpty(line)) continue;
                var cols = line.Split('\t');
                // Minimo 9 colonne. Gli ultimi 2 campi sono opzionali per
                // preservare compat con piani scritti con lo schema precedente
                // (il parser li inizializza a default).
                if (cols.Length < 9) continue;

                // A bad timestamp in column 2 or 7 throws into the catch below, which logs and
                // skips the row; a non-numeric status in column 4 skips the row silently through
                // continue.
                try
                {
                    string planId = cols[0];
                    string site = cols[1];
                    // RoundtripKind keeps the UTC kind carried by the "o" format's trailing Z, so
                    // comparisons against DateTime.UtcNow in EnforceRetention line up.
                    DateTime createdUtc = DateTime.Parse(cols[2], null, DateTimeStyles.RoundtripKind);
                    string createdBy = cols[3];
                    int statusInt;
                    if (!int.TryParse(cols[4], out statusInt)) continue;
                    int fileCount = int.TryParse(cols[5], out int fc) ? fc : 0;
                    string userSig = cols[6];
                    DateTime lastChangeUtc = DateTime.Parse(cols[7], null, DateTimeStyles.RoundtripKind);
                    string failReason = cols[8];
                    DateTime execCompletedUtc = DateTime.MinValue;
                    int cycSince = 0;
                    // Rows with 9 or 10 columns keep MinValue and 0 for the two trailing fields;
                    // with 11 columns, an unparsable completion time also stays MinValue instead
                    // of dropping the row.
                    if (cols.Length >= 11)
                    {
                        try { execCompletedUtc = DateTime.Parse(cols[9], null, DateTimeStyles.RoundtripKind); } catch { }
                        if (int.TryParse(cols[10], out int ci)) cycSince = ci;
                    }

                    List<CleanupPath> paths;
                    if (!pathMap.TryGetValue(planId, out paths)) paths = new List<CleanupPath>();

                    // The integer is cast straight to CleanupPlanStatus without checking that it
                    // names a defined member.
                    var plan = ReconstructPlan(planId, site, createdUtc, createdBy, paths,
                        (CleanupPlanStatus)statusInt,
                        userSig, lastChangeUtc, failReason, execCompletedUtc, cycSince);
                    result.Add(plan);
                }
                catch
                {
                    // i is the zero-based row index with the header as row 0.
                    FO.Log("CLEANUP_INTENT_STORE: skipped corrupt plans.tsv line " + i);
                }
            }
            return result;
        }

        /// <summary>
        /// Ricostruisce un piano da riga TSV. Seguendo RULE_FORBIDDEN_INVOKE_NEW_RUNTIME
        /// non usiamo Activator — chiamiamo tramite factory statica.
        /// Accetta execute_completed_utc + cycle_count_since_completion
        /// dalle colonne 10/11.
        /// </summary>
        private static ProjectCleanupPlan ReconstructPlan(
            string planId, string site,
            DateTime createdUtc, string createdBy,
            List<CleanupPath> paths,
            CleanupPlanStatus status, string userSignature,
            DateTime lastStatusChangeUtc, string failureReason,
            DateTime executeCompletedUtc, int cycleCountSinceCompletion)
        {
            // Null signature or failure reason become empty strings before the loader sets them.
            return ProjectCleanupPlanInternalLoader.Load(planId, site, createdUtc, createdBy,
                paths, status, userSignature ?? "", lastStatusChangeUtc, failureReason ?? "",
                executeCompletedUtc, cycleCountSinceCompletion);
        }

        /// <summary>
        /// Per ogni plan_id, prende lo stato più recente dalla cleanup_paths.tsv append log.
        /// </summary>
        private static Dictionary<string, List<CleanupPath>> LoadPathsLatestByPlan(string syncDir)
        {
            // Folds the append-only path history into one CleanupPath per (plan, path), where the
            // last row in file order wins for status, timestamp and error, while source, hash,
            // backup path and size come from the first row seen. Example: rows (A, x, status 0,
            // hash h) then (A, x, status 3, empty hash) give one path x under A with status 3, the
            // second row's timestamp and hash h.
            var result = new Dictionary<string, List<CleanupPath>>(StringComparer.Ordinal);
            string pathsFile = Path.Combine(syncDir, FILE_PATHS);
            if (!File.Exists(pathsFile)) return result;

            // The composite key lets the same path_rel appear under different plans without
            // colliding; ordinal comparison makes it case-sensitive.
            var latest = new Dictionary<string, CleanupPath>(StringComparer.Ordinal); // key = plan_id + "\x01" + path_rel

            string[] lines;
            try { lines = File.ReadAllLines(pathsFile, Encoding.UTF8); }
            catch (IOException) { return result; }

            for (int i = 1; i < lines.Length; i++)
            {
                var line = lines[i];
                if (string.IsNullOrEmpty(line)) continue;
                var cols = line.Split('\t');
                // Rows with fewer than 9 fields are skipped without logging.
                if (cols.Length < 9) continue;
                try
                {
                    string planId = cols[1];
                    string pathRel = cols[2];
                    string srcStr = cols[3];
                    string hashStr = cols[4];
                    string backupPath = cols[5];
                    long size = long.TryParse(cols[6], out long sz) ? sz : 0;
                    int statusInt;
                    // A non-numeric status skips the row silently, so that row neither creates nor
                    // updates a path.
                    if (!int.TryParse(cols[7], out statusInt)) continue;
                    string errMsg = cols[8];

                    // Key encoded come "planId\x01pathRel" per dedup
                    string key = planId + "\x01" + pathRel;

                    CleanupPath existing;
                    // The existing object is changed in place, so the instance already in the
                    // dictionary carries the newest state.
                    if (latest.TryGetValue(key, out existing))
                    {
                        // Update status
                        existing.Status = (CleanupPathStatus)statusInt;
                        // v13.0.17 UI fix (Piano B, 2026-07-10): re-parse LastCheckUtc
                        // dal timestamp corrente della riga append, altrimenti il Detail
                        // mostra l'ultima timestamp scoperta a Scan (con AgeDays
                        // artificiosamente alto) invece del FINAL_PURGED corrente.
                        try { existing.LastCheckUtc = DateTime.Parse(cols[0], null, DateTimeStyles.RoundtripKind); } catch { }
                        existing.ErrorMsg = errMsg ?? "";
                    }
                    else
                    {
                        // An empty or non-numeric source column, as written by UpdatePathStatus,
                        // falls back to Local; this happens only when such a row is the first one
                        // seen for its path.
                        PreimageSource src = PreimageSource.Local;
                        if (!string.IsNullOrEmpty(srcStr) && int.TryParse(srcStr, out int ps))
                            src = (PreimageSource)ps;

                        var path = new CleanupPath(pathRel, src, hashStr, backupPath, size);
                        path.Status = (CleanupPathStatus)statusInt;
                        // v13.0.17: LastCheckUtc deve rifletter il timestamp REALE dell'append,
                        // non il DateTime.UtcNow della ricostruzione (altrimenti AgeDays è
                        // sempre ~0 e il campo è inservibile come audit).
                        try { path.LastCheckUtc = DateTime.Parse(cols[0], null, DateTimeStyles.RoundtripKind); } catch { }
                        path.ErrorMsg = errMsg ?? "";
                        latest[key] = path;
                    }
                }
                catch
                {
                    FO.Log("CLEANUP_INTENT_STORE: skipped corrupt paths.tsv line " + i);
                }
            }

            // Convert to per-plan lists
            foreach (var kvp in latest)
            {
                // Splits at the first separator; a key whose plan part is empty (separator at
                // index 0) is dropped.
                int sep = kvp.Key.IndexOf('\x01');
                if (sep <= 0) continue;
                string planId = kvp.Key.Substring(0, sep);
                List<CleanupPath> list;
                if (!result.TryGetValue(planId, out list))
                {
                    list = new List<CleanupPath>();
                    result[planId] = list;
                }
                list.Add(kvp.Value);
            }
            return result;
        }

        /// <summary>
        /// Scrittura atomica: write temp file + File.Replace (singola operation atomic NTFS).
        /// Se fail, il tmp viene eliminato.
        /// </summary>
        private static void WritePlansAtomic(string syncDir, List<ProjectCleanupPlan> plans)
        {
            // The temp file sits beside the target, so the replace or move stays on the same
            // volume.
            string target = Path.Combine(syncDir, FILE_PLANS);
            string tmp = target + ".tmp";

            // Mode false truncates any leftover .tmp from an earlier interrupted write before the
            // header and rows are written.
            using (var sw = new StreamWriter(tmp, false, Encoding.UTF8))
            {
                sw.WriteLine(HEADER_PLANS);
                // The file_count column is written from Paths.Count, so it always reflects the
                // paths attached on load rather than the value read from the file.
                for (int i = 0; i < plans.Count; i++)
                {
                    var p = plans[i];
                    string[] cols = new string[] {
                        TsvSafe(p.PlanId),
                        TsvSafe(p.Site),
                        p.CreatedUtc.ToString("o"),
                        TsvSafe(p.CreatedBy),
                        ((int)p.Status).ToString(),
                        p.Paths.Count.ToString(),
                        TsvSafe(p.UserSignature ?? ""),
                        p.LastStatusChangeUtc.ToString("o"),
                        TsvSafe(p.FailureReason ?? ""),
                        p.ExecuteCompletedUtc.ToString("o"),
                        p.CycleCountSinceCompletion.ToString(),
                    };
                    sw.WriteLine(string.Join("\t", cols));
                }
            }

            // Suffisso ".tmp" puro — atomicity preservata via File.Replace/Move.
            try
            {
                // File.Replace swaps the new content over an existing target with no backup file;
                // File.Move handles the first write. On IOException the temp file is removed, the
                // previous plan file stays as it was, and the error is logged and rethrown to the
                // caller. Other exception types propagate.
                if (File.Exists(target))
                    File.Replace(tmp, target, null, false); // atomic NTFS op
                else
                    File.Move(tmp, target);
            }
            catch (IOException ex)
            {
                // Fallback: pulisce tmp
                FO.Log("CLEANUP_INTENT_STORE: WritePlansAtomic failed: " + ex.Message);
                try { File.Delete(tmp); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Null or empty becomes "". Each tab, LF and CR becomes one space, so length is kept:
        /// "a\tb\r\n" turns into "a b  " and splitting on tab can no longer shift columns.
        /// </summary>
        private static string TsvSafe(string s)
        {
            // TSV must not contain tab or newline characters — replace with space
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');
        }
    }

    // Factory interna per ricostruzione plan (accesso a campi readonly e backing field)
    internal static class ProjectCleanupPlanInternalLoader
    {
        /// <summary>
        /// Builds a plan through CreateDraft with the site, paths and creator, then overwrites the
        /// persisted fields through reflection, so a loaded plan keeps its stored id, timestamps
        /// and status instead of the new draft's.
        /// </summary>
        public static ProjectCleanupPlan Load(
            string planId, string site, DateTime createdUtc, string createdBy,
            List<CleanupPath> paths, CleanupPlanStatus status, string userSignature,
            DateTime lastStatusChangeUtc, string failureReason,
            DateTime executeCompletedUtc, int cycleCountSinceCompletion)
        {
            // Create plan via factory, poi sovrascrive lo stato persistito via reflection
            var plan = ProjectCleanupPlan.CreateDraft(site, paths, createdBy);

            // SECURITY NOTE: uso reflection tipizzata (non Activator generico) — il type è statico noto.
            var t = typeof(ProjectCleanupPlan);
            // PlanId and CreatedUtc are looked up as public instance fields by name and set
            // without a null check.
            var fPlanId = t.GetField("PlanId");
            var fCreatedUtc = t.GetField("CreatedUtc");
            // These names target the backing fields of auto-properties by their exact generated
            // name; each lookup returns null when no such non-public field exists.
            var fStatus = t.GetField("<Status>k__BackingField", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            var fUserSig = t.GetField("<UserSignature>k__BackingField", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            var fLastChange = t.GetField("<LastStatusChangeUtc>k__BackingField", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            var fFailReason = t.GetField("<FailureReason>k__BackingField", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            // Setter per ExecuteCompletedUtc e CycleCountSinceCompletion.
            var fExecCompleted = t.GetField("<ExecuteCompletedUtc>k__BackingField", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            var fCycleSince = t.GetField("<CycleCountSinceCompletion>k__BackingField", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

            fPlanId.SetValue(plan, planId);
            fCreatedUtc.SetValue(plan, createdUtc);
            // Each set is skipped when its field was not found, so that property keeps whatever
            // CreateDraft gave it.
            if (fStatus != null) fStatus.SetValue(plan, status);
            if (fUserSig != null) fUserSig.SetValue(plan, userSignature ?? "");
            if (fLastChange != null) fLastChange.SetValue(plan, lastStatusChangeUtc);
            if (fFailReason != null) fFailReason.SetValue(plan, failureReason ?? "");
            if (fExecCompleted != null) fExecCompleted.SetValue(plan, executeCompletedUtc);
            if (fCycleSince != null) fCycleSince.SetValue(plan, cycleCountSinceCompletion);

            return plan;
        }
    }
}
