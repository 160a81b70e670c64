/*
 * Deletes aged log output under a logs root: per-run day folders under snlog/scope/site/profile
 * that were last written more than one day ago, and .zip files in bundles that were last written
 * more than seven days ago. A failure on a single file or folder is counted as degraded instead of
 * stopping the run. The totals are reported through SnLog.Emit and FO.Log before the deleted-file
 * count is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace GalsaTra
{
    /// <summary>
    /// Per GalsaTra_SPEC §2.4.5 (v13.2.42 LOG-SCALE): operational logs are tactical, not archival.
    ///   - Local per-run folders: kept 24h (1 day).
    ///   - Export bundles (.zip): kept 7 days.
    /// Soft-failure: a directory we cannot delete is logged but doesn't break the run.
    /// </summary>
    public static class SnLogRetention
    {
        public const int LOCAL_RETENTION_DAYS    = 1;
        public const int BUNDLE_RETENTION_DAYS   = 7;
        public const int SUMMARY_RETENTION_DAYS  = 30;

        /// <summary>Returns number of files deleted.</summary>
        public static int PurgeOld(string logsRoot)
        {
            int deleted = 0;
            int degraded = 0;
            if (string.IsNullOrEmpty(logsRoot) || !Directory.Exists(logsRoot)) return 0;
            try
            {
                string stableHome = Path.Combine(logsRoot, "snlog");
                // Without an snlog folder the purge ends here with 0 and emits no events, so the
                // bundles are not checked either.
                if (!Directory.Exists(stableHome)) return 0;

                // At noon UTC on day 10 the local cutoff is noon on day 9 and the bundle cutoff is
                // noon on day 3; only items strictly older than a cutoff are purged.
                DateTime localCutoff = DateTime.UtcNow.AddDays(-LOCAL_RETENTION_DAYS);
                DateTime bundleCutoff = DateTime.UtcNow.AddDays(-BUNDLE_RETENTION_DAYS);
                foreach (string scopeRoot in Directory.GetDirectories(stableHome))
                {
                    // An enumeration failure inside one scope folder adds one degraded count and
                    // moves on to the next scope. Scope folders themselves are never deleted.
                    try
                    {
                        foreach (string siteDir in Directory.GetDirectories(scopeRoot))
                        {
                            foreach (string profileDir in Directory.GetDirectories(siteDir))
                            {
                                foreach (string dayDir in Directory.GetDirectories(profileDir))
                                {
                                    DirectoryInfo dInfo = new DirectoryInfo(dayDir);
                                    if (dInfo.LastWriteTimeUtc < localCutoff)
                                    {
                                        // Only the top-level files of a stale day folder are
                                        // deleted; each success adds to deleted and each failure
                                        // adds to degraded.
                                        foreach (string f in Directory.GetFiles(dayDir))
                                        {
                                            try { File.Delete(f); deleted++; }
                                            catch { degraded++; }
                                        }
                                        // The non-recursive delete fails on a folder that still
                                        // holds subfolders, and that failure is swallowed without
                                        // being counted.
                                        try { if (Directory.GetFiles(dayDir).Length == 0) Directory.Delete(dayDir); } catch { }
                                    }
                                }
                                // Empty profile folders, and then empty site folders, are removed
                                // after their children are processed, so a fully purged tree
                                // collapses up to the scope level.
                                try { if (Directory.GetDirectories(profileDir).Length == 0) Directory.Delete(profileDir); } catch { }
                            }
                            try { if (Directory.GetDirectories(siteDir).Length == 0) Directory.Delete(siteDir); } catch { }
                        }
                    }
                    catch { degraded++; }
                }

                string bundlesDir = Path.Combine(logsRoot, "bundles");
                if (Directory.Exists(bundlesDir))
                {
                    foreach (string file in Directory.GetFiles(bundlesDir, "*.zip"))
                    {
                        try
                        {
                            FileInfo dInfo = new FileInfo(file);
                            if (dInfo.LastWriteTimeUtc < bundleCutoff)
                            {
                                File.Delete(file); deleted++;
                            }
                        }
                        catch { degraded++; }
                    }
                }

                // Per spec §2.4.5.6: emit observability events for retention outcomes.
                if (deleted > 0)
                {
                    // Events are emitted only for non-zero counts, so a run that purges nothing
                    // and fails nothing emits none.
                    SnLog.Emit("retention", "log_retention_purged", EventClass.Purged, EventLevel.Info,
                        null, null, "log_retention_purged", "ok", 0L,
                        new Dictionary<string, object> { { "files_purged", deleted }, { "degraded_count", degraded }, { "local_cutoff", localCutoff.ToString("o") } });
                }
                if (degraded > 0)
                {
                    SnLog.Emit("retention", "log_retention_degraded", EventClass.Observed, EventLevel.Warn,
                        null, null, "log_retention_degraded", null, 0L,
                        new Dictionary<string, object> { { "degraded_count", degraded } });
                }
                try { FO.Log("LOG_RETENTION files_purged=" + deleted + " degraded=" + degraded); } catch { }
            }
            catch (Exception ex)
            {
                // An unexpected failure is only logged, and the files deleted before it are still
                // counted in the return value.
                try { FO.Log("LOG_RETENTION_EX " + ex.Message); } catch { }
            }
            return deleted;
        }

        static string SafeSite(string s)
        {
            // Each character other than a letter, digit, hyphen, underscore or dot becomes an
            // underscore, so "my site/a" yields "my_site_a". s must not be null.
            char[] chars = s.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                if (!char.IsLetterOrDigit(chars[i]) && chars[i] != '-' && chars[i] != '_' && chars[i] != '.')
                    chars[i] = '_';
            }
            return new string(chars);
        }
    }
}
