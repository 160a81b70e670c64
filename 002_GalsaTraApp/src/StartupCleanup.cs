/*
 * Deletes leftovers in a data folder and, unless skipped, a temp root, and returns counts of what
 * was removed. Run works through fixed steps in order: the logs tree, flat log files, diagnostics
 * past the retention window, stale atomic-write temp files, then the temp list-helper folders.
 * Each step and each file has its own try, so one failure skips only that item and the later steps
 * still run. The caller passes nowUtc in UTC, because it is compared with UTC write times.
 */
using System;
using System.IO;

namespace GalsaTra.App;

/// <summary>
/// Prune stale files left by earlier versions: old logs, expired diagnostics, orphaned
/// atomic-write temp files and the old temp list-helper folder.
///
/// Tolerant: a held or locked file is skipped and retried next launch.
/// </summary>
public static class StartupCleanup
{
    /// <summary>Keep this much diagnostic history.</summary>
    public const int DiagnosticsKeepDays = 7;

    /// <summary>Leave younger .tmp files alone for this long: they may be a write still
    /// in flight.</summary>
    public static readonly TimeSpan OrphanTmpAge = TimeSpan.FromHours(1);

    /// <summary>Run the prune over the data folder and, unless sandboxed, the temp root;
    /// the result counts what was deleted and says why the temp scan was skipped.</summary>
    public static StartupCleanupResult Run(string baseDir, string? tempRoot, bool sandbox, DateTime nowUtc)
    {
        var r = new StartupCleanupResult();
        // An empty or null data folder returns the fresh result untouched, so TempSkipped is not
        // set and the temp scan is never attempted.
        if (string.IsNullOrEmpty(baseDir)) return r;

        // The per-project log directory is gone: delete whatever is there.
        var logs = Path.Combine(baseDir, "logs");
        try
        {
            if (Directory.Exists(logs))
            {
                foreach (var f in Directory.GetFiles(logs, "*", SearchOption.AllDirectories))
                {
                    try { File.Delete(f); r.LogFilesDeleted++; } catch { /* locked; retried next launch */ }
                }
                // Deepest first, so each directory is already empty when its turn comes.
                var dirs = Directory.GetDirectories(logs, "*", SearchOption.AllDirectories);
                // Longest path first puts every child before its parent, since a child path always
                // extends its parent's. Directory.Delete here is non-recursive and refuses a
                // non-empty folder, so a folder still holding a locked file stays.
                Array.Sort(dirs, (a, b) => b.Length.CompareTo(a.Length));
                foreach (var d in dirs)
                {
                    try { Directory.Delete(d); r.LogDirsDeleted++; } catch { }
                }
                // The logs root goes last, once everything under it is gone.
                try { Directory.Delete(logs); r.LogDirsDeleted++; } catch { }
            }
        }
        catch { }

        // Flat logs written by the original layout.
        try
        {
            foreach (var f in Directory.GetFiles(baseDir, "galsatra_*.log"))
                try { File.Delete(f); r.StrayLogsDeleted++; } catch { }
        }
        catch { }
        try
        {
            var flat = Path.Combine(baseDir, "galsatra.log");
            if (File.Exists(flat))
                try { File.Delete(flat); r.StrayLogsDeleted++; } catch { }
        }
        catch { }

        // Diagnostic reports older than the retention window.
        try
        {
            var diag = Path.Combine(baseDir, "diagnostics");
            if (Directory.Exists(diag))
            {
                foreach (var f in Directory.GetFiles(diag, "*", SearchOption.AllDirectories))
                {
                    try
                    {
                        var fi = new System.IO.FileInfo(f);
                        // The test is strictly older than seven days: a report last written 7.5
                        // days before nowUtc is deleted, and one at 6.9 days stays.
                        if (fi.Exists && (nowUtc - fi.LastWriteTimeUtc).TotalDays > DiagnosticsKeepDays)
                        { fi.Delete(); r.DiagnosticsDeleted++; }
                    }
                    catch { }
                }
            }
        }
        catch { }

        // Half-written atomic files (<file>.tmp.<guid>) a crash left behind.
        try
        {
            var stale = nowUtc - OrphanTmpAge;
            // Only the top level of the data folder is searched for this pattern; subfolders are
            // not scanned.
            foreach (var f in Directory.GetFiles(baseDir, "*.tmp.*"))
            {
                try
                {
                    // With nowUtc at 12:00 the cutoff is 11:00, so a temp file last written at
                    // 10:59 is deleted and one written at 11:30 is kept.
                    if (File.GetLastWriteTimeUtc(f) < stale)
                    {
                        File.Delete(f);
                        r.OrphanTmpDeleted++;
                    }
                }
                catch { }
            }
        }
        catch { }

        // The old temp list-helper folder: delete the files left in its subfolders.
        if (sandbox)
        {
            // TempSkipped is written only on the two skip branches; when the scan runs, it keeps
            // the result's default.
            r.TempSkipped = "sandbox";
        }
        else if (string.IsNullOrEmpty(tempRoot))
        {
            r.TempSkipped = "no_temp";
        }
        else
        {
            try
            {
                var lh = Path.Combine(tempRoot, "galsatra_list");
                if (Directory.Exists(lh))
                    foreach (var d in Directory.GetDirectories(lh))
                        foreach (var f in Directory.GetFiles(d))
                        { try { File.Delete(f); r.ListHelperDeleted++; } catch { } }
            }
            catch { }
        }

        return r;
    }
}
