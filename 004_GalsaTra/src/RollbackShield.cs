/*
 * Decides whether writing a new hash to a synced file should be blocked as a rollback. Check first
 * honours user accepts from UserAcceptStore, then looks up the path's history. That history is
 * built per sync directory from successful oplog.tsv rows inside HashHistoryDays and cached until
 * the oplog's write time or length changes. A target hash already in the history is judged by its
 * FileClassifier class: critical and source paths block, while log, backup and temporary paths
 * pass with a benign reason. A second pass compares against applies within OscillationMinutes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GalsaTra;

/// <summary>
/// Rollback Protection Shield vNext v3 / P1 — Hash-Deja-Vu detector (V3.0).
///
/// Problem being solved (the traditional rollback): a user/AI returns a file to a hash
/// it already had. The Shield reads the history of the site's local
/// <c>oplog.tsv</c> and, if the <c>target_hash</c> (= the hash the route
/// wants to apply) already appeared in the history for that path, proposes
/// blocking (P1_hash_deja_vu).
/// </summary>
public static class RollbackShield
{
    /// <summary>
    /// Mutable settings read when used: HashHistoryDays takes effect on the next rebuild,
    /// OscillationMinutes on every Check.
    /// </summary>
    public static int HashHistoryDays = 30;
    public static int OscillationMinutes = 60;       // fixed band for P4
    public static int UserAcceptTtlDays = 30;
    /// <summary>
    /// One cache per sync directory, keyed case-insensitively and guarded by _lock together with
    /// every SiteCache in it.
    /// </summary>
    private static readonly Dictionary<string, SiteCache> _sites
        = new Dictionary<string, SiteCache>(StringComparer.OrdinalIgnoreCase);
    private static readonly object _lock = new object();

    public class CheckResult
    {
        public bool Block;
        public string? Signal;   // "P1_hash_deja_vu" | "P4_rapid_oscillation" | "" | null
        public string? Detail;
        public int HistorySize;
        /// <summary>V3.0 state-aware: clasificación de path usada en la decisión.</summary>
        public FileClass PathClass;
        /// <summary>
        /// V3.0: código canónico de razón. Valores posibles:
        ///   possible_hash_rollback_same_path_critical  (Block=true, P1 en critical)
        ///   possible_hash_rollback_same_path  (Block=true, P1 source-like)
        ///   possible_rapid_oscillation        (Block=true, P4 source-like)
        ///   rotated_log_like_reuse            (Block=false, log benigno)
        ///   historical_backup_like_reuse      (Block=false, backup benigno)
        ///   derived_temp_historical_reuse     (Block=false, temp/cache benigno)
        ///   user_accepted_rollback            (Block=false, shield_accept.tsv)
        ///   benign_no_history_for_path        (Block=false, primer hash)
        /// </summary>
        public string ReasonCode = "";
    }

    private class SiteCache
    {
        public string? OplogPath;
        /// <summary>
        /// Oplog write time and length at the last rebuild; both stay 0 while the file is missing,
        /// so a new cache for a missing oplog is not rebuilt and stays empty.
        /// </summary>
        public long LastMtimeTicks;
        public long LastLength;
        public Dictionary<string, FileHistory> ByPath = new Dictionary<string, FileHistory>(StringComparer.Ordinal);
    }

    private class FileHistory
    {
        /// <summary>
        /// Every old or new hash seen for the path in the window; P1 tests membership here.
        /// </summary>
        public HashSet<string> AllHashes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One (timestamp, new hash) pair per successful apply, in file order; the P4 loop scans
        /// these.
        /// </summary>
        public List<KeyValuePair<long, string>> RecentApplies = new List<KeyValuePair<long, string>>();
    }

    private static SiteCache GetOrBuild(string syncDir)
    {
        string oplog = Path.Combine(syncDir, "oplog.tsv");
        long mtime = 0, len = 0;
        try
        {
            // The file is checked outside the lock; any failure leaves both values 0, which counts
            // the same as a missing file.
            if (File.Exists(oplog))
            {
                var fi = new FileInfo(oplog);
                mtime = fi.LastWriteTimeUtc.Ticks; len = fi.Length;
            }
        }
        catch { }

        lock (_lock)
        {
            if (!_sites.TryGetValue(syncDir, out var cache))
            {
                cache = new SiteCache { OplogPath = oplog };
                _sites[syncDir] = cache;
            }
            // A changed write time or length triggers a full reparse, so an append that grows the
            // file always counts as a change.
            if (mtime != cache.LastMtimeTicks || len != cache.LastLength)
            {
                Rebuild(cache);
                cache.LastMtimeTicks = mtime;
                cache.LastLength = len;
            }
            return cache;
        }
    }

    private static void Rebuild(SiteCache c)
    {
        c.ByPath.Clear();
        if (string.IsNullOrEmpty(c.OplogPath) || !File.Exists(c.OplogPath)) return;
        // The window is fixed when the rebuild runs, and rows are not aged out until the oplog
        // changes again; column 0 is compared against DateTime ticks.
        long cutoff = DateTime.UtcNow.Ticks - TimeSpan.FromDays(HashHistoryDays).Ticks;
        try
        {
            // FileShare.ReadWrite lets the oplog be read while another writer still has it open.
            using (var fs = new FileStream(c.OplogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var sr = new StreamReader(fs, Encoding.UTF8))
            {
                string? line;
                while ((line = sr.ReadLine()) != null)
                {
                    if (string.IsNullOrEmpty(line) || line[0] == '#') continue;
                    var f = line.Split('\t');
                    // A row needs at least 20 tab-separated fields: column 5 is the path, 10 the
                    // result, 16 the old hash and 17 the new hash.
                    if (f.Length < 20) continue;
                    string? rel = f[5];                  // rel_path (col 5)
                    if (string.IsNullOrEmpty(rel)) continue;
                    // Only rows whose result is exactly "Success" count toward history.
                    if (f[10] != "Success") continue;    // result
                    if (!long.TryParse(f[0], out long ts)) continue;
                    if (ts < cutoff) continue;
                    if (!c.ByPath.TryGetValue(rel, out var hist))
                    {
                        hist = new FileHistory();
                        c.ByPath[rel] = hist;
                    }
                    string oldH = f[16];
                    string newH = f[17];
                    // The old hash also goes into AllHashes, so going back to the state before an
                    // applied change is recognised; only the new hash is recorded as a recent
                    // apply.
                    if (!string.IsNullOrEmpty(oldH)) hist.AllHashes.Add(oldH);
                    if (!string.IsNullOrEmpty(newH))
                    {
                        hist.AllHashes.Add(newH);
                        hist.RecentApplies.Add(new KeyValuePair<long, string>(ts, newH));
                    }
                }
            }
        }
        catch
        {
            // A read failure leaves no history rather than a partial one, so Check then reports
            // benign_no_history_for_path.
            c.ByPath.Clear();
        }
    }

    public static void ResetForTests()
    {
        lock (_lock) { _sites.Clear(); }
    }

    /// <summary>
    /// V3.0 state-aware: extendido con `oldHash`, `oldSize`, `newSize`.
    /// El PathClass clasifica el file antes de aplicar el patrón hash-deja-vu.
    /// </summary>
    public static CheckResult Check(string? syncDir, string? relPath, string? oldHash,
                                     string newHash, long oldSize, long newSize)
    {
        var r = new CheckResult();
        // PathClass is set before the early returns, so callers always get the path's class.
        r.PathClass = FileClassifier.Classify(relPath ?? "");
        // A missing directory, path or target hash returns an empty result: Block false, Signal
        // null and ReasonCode "".
        if (string.IsNullOrEmpty(syncDir) || string.IsNullOrEmpty(relPath) || string.IsNullOrEmpty(newHash)) return r;

        // V3.0: aceptación explícita del usuario tiene precedencia absoluta.
        if (UserAcceptStore.IsAccepted(syncDir, relPath!, newHash))
        {
            r.Block = false;
            r.Signal = "";
            r.ReasonCode = "user_accepted_rollback";
            r.Detail = "newHash=" + Trunc(newHash, 12) + " explicitly accepted by the user";
            return r;
        }

        SiteCache cache;
        // A cache failure also returns an empty result that does not block.
        try { cache = GetOrBuild(syncDir); } catch { return r; }

        FileHistory? hist;
        lock (_lock) { if (!cache.ByPath.TryGetValue(relPath!, out hist)) hist = null; }
        if (hist == null)
        {
            r.ReasonCode = "benign_no_history_for_path";
            return r;
        }
        r.HistorySize = hist.AllHashes.Count;

        // P1 Hash-Deja-Vu: el destino ya pertenece a la historia local de esta ruta y no
        // es simplemente el mismo hash actual. V3.0 state-aware: dependiendo del PathClass
        // se decide si el match es benigno (log/backup/temp reuse) o peligroso (source/critical).
        bool isSelfRestoreCandidate = !string.IsNullOrEmpty(oldHash)
            && string.Equals(oldHash, newHash, StringComparison.OrdinalIgnoreCase);

        // P1 is skipped when oldHash equals newHash, ignoring case, because the file already holds
        // the target. Example: with AllHashes {A,B}, oldHash B and newHash A fires P1, while
        // oldHash A and newHash A does not.
        if (hist.AllHashes.Contains(newHash) && !isSelfRestoreCandidate)
        {
            // Critical and source-like paths block, and so does any other class through default;
            // log, backup and temporary paths pass with a named benign reason.
            switch (r.PathClass)
            {
                case FileClass.Critical:
                    r.Block = true;
                    r.Signal = "P1_hash_deja_vu";
                    r.ReasonCode = "possible_hash_rollback_same_path_critical";
                    r.Detail = "newHash=" + Trunc(newHash, 12) + " reappeared on a critical path (dangerous rollback)";
                    return r;
                case FileClass.LogLike:
                    r.Block = false;
                    r.Signal = "";
                    r.ReasonCode = "rotated_log_like_reuse";
                    r.Detail = "log file with benign historical reuse (rotation/truncation)";
                    return r;
                case FileClass.BackupLike:
                    r.Block = false;
                    r.Signal = "";
                    r.ReasonCode = "historical_backup_like_reuse";
                    r.Detail = "backup file with benign historical reuse";
                    return r;
                case FileClass.DerivedOrTemp:
                    r.Block = false;
                    r.Signal = "";
                    r.ReasonCode = "derived_temp_historical_reuse";
                    r.Detail = "derived/temporary file with benign historical reuse";
                    return r;
                case FileClass.SourceLike:
                default:
                    r.Block = true;
                    r.Signal = "P1_hash_deja_vu";
                    r.ReasonCode = "possible_hash_rollback_same_path";
                    r.Detail = "newHash=" + Trunc(newHash, 12) + " was already a recorded state of the file (suspected rollback)";
                    return r;
            }
        }

        // P4 Rapid oscillation: bounce A->B->A (or a longer chain) in a short time.
        // The target hash was applied recently and OldHash is clearly different
        // from NewHash in this new transition (a same-hash restore is not an oscillation).
        long cutFosc = DateTime.UtcNow.Ticks - TimeSpan.FromMinutes(OscillationMinutes).Ticks;
        // Only applies within OscillationMinutes of now count; with the default 60, an apply 90
        // minutes old is skipped.
        for (int i = 0; i < hist.RecentApplies.Count; i++)
        {
            var pair = hist.RecentApplies[i];
            if (pair.Key < cutFosc) continue;
            if (!string.Equals(pair.Value, newHash, StringComparison.OrdinalIgnoreCase)) continue;
            if (string.IsNullOrEmpty(oldHash) || !string.Equals(oldHash, newHash, StringComparison.OrdinalIgnoreCase))
            {
                // Whole minutes by integer division, so an apply 90 seconds ago shows as 1 min in
                // the detail.
                long deltaMinAgo = (DateTime.UtcNow.Ticks - pair.Key) / TimeSpan.TicksPerMinute;
                // Log, backup and temporary classes get the same benign outcome as in P1; only
                // other classes reach the P4 block.
                if (r.PathClass == FileClass.LogLike
                    || r.PathClass == FileClass.BackupLike
                    || r.PathClass == FileClass.DerivedOrTemp)
                {
                    r.Block = false;
                    r.Signal = "";
                    r.ReasonCode = r.PathClass == FileClass.LogLike ? "rotated_log_like_reuse"
                                  : r.PathClass == FileClass.BackupLike ? "historical_backup_like_reuse"
                                  : "derived_temp_historical_reuse";
                    r.Detail = "P4 observed but class=" + r.PathClass + " -> benign";
                    return r;
                }
                r.Block = true;
                r.Signal = "P4_rapid_oscillation";
                r.ReasonCode = "possible_rapid_oscillation";
                r.Detail = "newHash=" + Trunc(newHash, 12) + " was recorded " + deltaMinAgo + " min ago (rapid oscillation)";
                return r;
            }
        }

        // No rule fired: Block is false and ReasonCode is "" even though history exists.
        return r;
    }

    /// <summary>
    /// Cuts hashes to their first n characters for detail text; null or empty gives "".
    /// </summary>
    private static string Trunc(string s, int n)
    {
        if (string.IsNullOrEmpty(s)) return "";
        return s.Length <= n ? s : s.Substring(0, n);
    }
}
