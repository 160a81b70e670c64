/*
 * Finds project folders under the base directory's projects folder that are not in the current
 * configuration and have not been written for at least MIN_AGE_DAYS days, then reports them
 * without touching them. Scan builds a case-insensitive set of configured names and checks each
 * subfolder's last-write age. For each orphan it samples size and file count up to a cap and logs
 * a line. It then emits one summary safety event and writes a timestamped PowerShell script that
 * only prints the list. TryPeriodicScan throttles Scan through a static timestamp shared by all
 * callers. Every failure is caught and logged, and failures while logging, emitting or writing the
 * report never change the returned count.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;

namespace GalsaTra
{
    public static class OrphanFsScanner
    {
        /// <summary>
        /// Folders younger than this many whole days are skipped, whether or not they are
        /// configured.
        /// </summary>
        public const int MIN_AGE_DAYS = 30;
        /// <summary>
        /// Minimum gap between scans started through TryPeriodicScan; calling Scan directly is
        /// never throttled.
        /// </summary>
        public static readonly TimeSpan ScanInterval = TimeSpan.FromHours(6);
        /// <summary>
        /// Report names are this prefix plus a UTC "yyyyMMdd-HHmmss" stamp and ".ps1", so runs in
        /// different seconds write separate files.
        /// </summary>
        public const string REPORT_FILENAME_PREFIX = "orphan-fs-report-";

        /// <summary>
        /// ApproxSizeBytes and ApproxFileCount cover at most 500 readable files, so for larger
        /// folders they are lower bounds.
        /// </summary>
        public sealed class OrphanEntry
        {
            public string SiteFolderName;
            public string FullPath;
            public DateTime LastWriteUtc;
            public int AgeDays;
            public long ApproxSizeBytes;
            public int ApproxFileCount;
        }

        /// <summary>
        /// DateTime.MinValue makes the first TryPeriodicScan call always run.
        /// </summary>
        static DateTime _lastScanUtc = DateTime.MinValue;

        public static int TryPeriodicScan(IEnumerable<string> currentConfigSites)
        {
            DateTime now = DateTime.UtcNow;
            // The timestamp is set before scanning, so a scan that fails or finds nothing still
            // counts. With calls at 00:00 and 05:59, the second call returns 0 without scanning.
            if (now - _lastScanUtc < ScanInterval) return 0;
            _lastScanUtc = now;
            return Scan(currentConfigSites);
        }

        public static int Scan(IEnumerable<string> currentConfigSites)
        {
            try
            {
                // A missing base or projects directory returns 0 without a log line.
                string baseDir = AppPaths.BaseDir;
                if (string.IsNullOrEmpty(baseDir)) return 0;
                string projectsDir = System.IO.Path.Combine(baseDir, "projects");
                if (!System.IO.Directory.Exists(projectsDir)) return 0;

                HashSet<string> knownNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Null and empty names are dropped, and lookups ignore case, so a configured
                // "Alpha" also covers a folder named "alpha".
                if (currentConfigSites != null) foreach (string s in currentConfigSites) if (!string.IsNullOrEmpty(s)) knownNames.Add(s);

                List<OrphanEntry> orphans = new List<OrphanEntry>();
                DateTime now = DateTime.UtcNow;
                string[] dirs;
                // If the folder list cannot be read, the scan ends at once with 0 and only this
                // error line.
                try { dirs = System.IO.Directory.GetDirectories(projectsDir); }
                catch (Exception ex) { try { FO.Log("ORPHAN_FS_SCAN_ENUM_ERR ex=" + ex.Message); } catch { } return 0; }

                foreach (string full in dirs)
                {
                    // Only the folder name is compared with configured names; the full path is
                    // kept for the report.
                    string name = System.IO.Path.GetFileName(full) ?? "";
                    if (string.IsNullOrEmpty(name)) continue;
                    if (knownNames.Contains(name)) continue;

                    DateTime lw;
                    // A folder whose last-write time can't be read is left out instead of being
                    // reported.
                    try { lw = System.IO.Directory.GetLastWriteTimeUtc(full); }
                    catch { continue; }
                    // The cast truncates, so 29.9 days becomes 29, which is below the 30-day
                    // threshold.
                    int ageDays = (int)(now - lw).TotalDays;
                    if (ageDays < MIN_AGE_DAYS) continue;

                    long approxBytes = 0; int approxCount = 0;
                    try
                    {
                        // Stops after 500 counted files so that a huge folder can't stall the
                        // scan. Files whose length can't be read are skipped and not counted.
                        int capFiles = 500;
                        foreach (string f in System.IO.Directory.EnumerateFiles(full, "*", System.IO.SearchOption.AllDirectories))
                        {
                            try
                            {
                                FileInfo fi = new FileInfo(f);
                                approxBytes += fi.Length;
                                approxCount++;
                                // A folder with 1200 files reports ApproxFileCount 500 and the
                                // byte total of only those 500 files.
                                if (approxCount >= capFiles) break;
                            }
                            catch { }
                        }
                    }
                    catch { }

                    orphans.Add(new OrphanEntry {
                        SiteFolderName = name,
                        FullPath = full,
                        LastWriteUtc = lw,
                        AgeDays = ageDays,
                        ApproxSizeBytes = approxBytes,
                        ApproxFileCount = approxCount
                    });
                }

                // With no orphans there is a single summary log line, no event and no report file.
                if (orphans.Count == 0)
                {
                    try { FO.Log("ORPHAN_FS_SCAN ok no_orphans known_sites=" + knownNames.Count); } catch { }
                    return 0;
                }

                foreach (OrphanEntry o in orphans)
                {
                    try { FO.Log("ORPHAN_FS_DETECTED folder=" + o.SiteFolderName + " age_days=" + o.AgeDays + " approx_files=" + o.ApproxFileCount + " approx_bytes=" + o.ApproxSizeBytes); } catch { }
                }

                try
                {
                    // Emits one event per scan however many orphans there are, naming only the
                    // first as a sample. Per-folder detail goes to the log lines above and to the
                    // report.
                    SnLog.Emit("safety", "orphan_fs_detected", EventClass.Observed, EventLevel.Warn,
                        pathRel: null, reasonCode: "orphan_fs_no_gc",
                        context: new Dictionary<string, object> {
                            { "orphan_count", orphans.Count },
                            { "min_age_days_threshold", MIN_AGE_DAYS },
                            { "known_sites", knownNames.Count },
                            { "sample_first", orphans[0].SiteFolderName ?? "" }
                        });
                }
                catch { }

                try
                {
                    // The clock is read again here, so the file stamp can differ slightly from the
                    // time used to compute ages.
                    string tsFile = System.DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
                    // The report is written into the base directory, beside the projects folder.
                    string reportPath = System.IO.Path.Combine(baseDir, REPORT_FILENAME_PREFIX + tsFile + ".ps1");
                    System.Text.StringBuilder sb = new System.Text.StringBuilder();
                    sb.AppendLine("# GalsaTra — Orphan filesystem report (READ-ONLY)");
                    sb.AppendLine("# Generated: " + System.DateTime.UtcNow.ToString("o"));
                    sb.AppendLine("# PURPOSE: list directories under projects/ that are NOT in the current");
                    sb.AppendLine("#          GalsaTra configuration. NO deletion or modification commands are");
                    sb.AppendLine("#          included for privacy + safety. Review the list and decide manually");
                    sb.AppendLine("#          (e.g. zip + move to Archive folder, or Explorer-delete after");
                    sb.AppendLine("#          confirming the data is yours and no longer needed).");
                    sb.AppendLine("# ");
                    sb.AppendLine("# Class 1 privacy mandate: NEVER auto-reclaim cross-user data.");
                    sb.AppendLine();
                    sb.AppendLine("$entries = @(");
                    foreach (OrphanEntry o in orphans)
                    {
                        sb.AppendLine("  [PSCustomObject]@{");
                        // Single quotes, including the typographic ones PowerShell also accepts,
                        // are doubled because that is how a PowerShell single-quoted string
                        // escapes a quote. Without it, a name such as "Ann's" would end the
                        // string early.
                        sb.AppendLine("    Name        = '" + PsQuoted(o.SiteFolderName) + "'");
                        sb.AppendLine("    Path        = '" + PsQuoted(o.FullPath) + "'");
                        sb.AppendLine("    AgeDays     = " + o.AgeDays);
                        sb.AppendLine("    ApproxFiles = " + o.ApproxFileCount);
                        sb.AppendLine("    ApproxBytes = " + o.ApproxSizeBytes);
                        sb.AppendLine("  },");
                    }
                    sb.AppendLine(")");
                    sb.AppendLine();
                    sb.AppendLine("Write-Host 'Orphan project directories (NOT in current GalsaTra config):' -ForegroundColor Yellow");
                    sb.AppendLine("$entries | Format-Table -AutoSize");
                    sb.AppendLine();
                    sb.AppendLine("Write-Host ''");
                    sb.AppendLine("Write-Host 'To open one in Explorer (no modification):' -ForegroundColor Cyan");
                    // Inside single quotes "$entries[0].Path" is printed literally, not expanded;
                    // the script itself opens nothing.
                    sb.AppendLine("Write-Host '  explorer.exe $entries[0].Path'");
                    sb.AppendLine("Write-Host ''");
                    sb.AppendLine("Write-Host 'GalsaTra will NOT delete or rebind these — privacy + safety.' -ForegroundColor Green");
                    // Written as UTF-8 without a byte-order mark.
                    System.IO.File.WriteAllText(reportPath, sb.ToString(), new System.Text.UTF8Encoding(false));
                    try { FO.Log("ORPHAN_FS_REPORT_WRITTEN path=" + reportPath + " orphans=" + orphans.Count); } catch { }
                }
                catch (Exception rex) { try { FO.Log("ORPHAN_FS_REPORT_WRITE_ERR ex=" + rex.Message); } catch { } }

                // Returns the number of orphans even if the event or the report failed.
                return orphans.Count;
            }
            catch (Exception ex) { try { FO.Log("ORPHAN_FS_SCAN_ERR ex=" + ex.Message); } catch { } return 0; }
        }

        /// <summary>
        /// Text for a PowerShell single-quoted string: each quote PowerShell takes as one, the
        /// plain ' and the typographic \u2018-\u201B, is doubled. Null gives "".
        /// </summary>
        internal static string PsQuoted(string s)
        {
            return (s ?? "").Replace("'", "''").Replace("\u2018", "\u2018\u2018").Replace("\u2019", "\u2019\u2019").Replace("\u201A", "\u201A\u201A").Replace("\u201B", "\u201B\u201B");
        }
    }
}
