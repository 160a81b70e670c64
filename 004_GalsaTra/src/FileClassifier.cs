/*
 * Sorts a relative path into one class by checking critical content, then log, backup and
 * temporary patterns, with source as the fallback. The first match wins, so "backups/app.log" is
 * LogLike.
 */
namespace GalsaTra;

/// <summary>
/// Classifies a relative path (critical, log, backup, derived/temporary or source) so the
/// rollback shield can tell benign hash reuse from a dangerous one.
/// </summary>
public static class FileClassifier
{
    private static string Norm(string path)
    {
        if (string.IsNullOrEmpty(path)) return "";
        // Backslashes become slashes, outer slashes are trimmed and case is lowered, so
        // "\Logs\A.TXT" becomes "logs/a.txt" and matches the logs/ prefix rule.
        return path.Replace('\\', '/').Trim('/').ToLowerInvariant();
    }

    public static FileClass Classify(string relPath)
    {
        if (string.IsNullOrEmpty(relPath)) return FileClass.Unknown;
        string norm = Norm(relPath);
        // The critical test gets the raw path, not the normalized one.
        if (CriticalContent.IsCritical(relPath)) return FileClass.Critical;

        // Logs, including rotated ones.
        if (norm.EndsWith(".log")) return FileClass.LogLike;
        if (norm.Contains("/logs/") || norm.StartsWith("logs/")) return FileClass.LogLike;
        if (norm.EndsWith(".log.old") || norm.EndsWith(".log.gz") || norm.EndsWith(".log.bz2")
            || EndsWithLogRotationNumber(norm))
            return FileClass.LogLike;

        // Backups.
        if (norm.Contains("/backup/") || norm.Contains("/backups/")
            || norm.StartsWith("backup/") || norm.StartsWith("backups/"))
            return FileClass.BackupLike;
        if (norm.EndsWith(".bak") || norm.EndsWith("~")) return FileClass.BackupLike;
        if (norm.Contains("_pre_") || norm.Contains("_backup_")) return FileClass.BackupLike;

        // Derived / temporary files.
        if (norm.EndsWith(".tmp") || norm.EndsWith(".temp") || norm.EndsWith(".cache")
            || norm.EndsWith(".swp") || norm.EndsWith(".swo"))
            return FileClass.DerivedOrTemp;
        if (norm.Contains("/.tmp/") || norm.Contains("/tmp/") || norm.Contains("/temp/") || norm.Contains("/cache/"))
            return FileClass.DerivedOrTemp;

        return FileClass.SourceLike;
    }

    /// <summary>
    /// True when everything after the last ".log." is one or more digits: "app.log.3" passes, while
    /// "app.log." and "app.log.3a" fail.
    /// </summary>
    private static bool EndsWithLogRotationNumber(string norm)
    {
        int idx = norm.LastIndexOf(".log.");
        if (idx < 0) return false;
        string suffix = norm.Substring(idx + 5);
        if (string.IsNullOrEmpty(suffix)) return false;
        foreach (char ch in suffix)
        {
            if (!char.IsDigit(ch)) return false;
        }
        return true;
    }
}
