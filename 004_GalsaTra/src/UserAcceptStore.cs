/*
 * Stores, per sync directory, the (path, hash) pairs the user accepted, in shield_accept.tsv.
 * Every change reads, modifies and rewrites the whole file. Every public method swallows
 * exceptions, so a failure means no accept is recorded or found, not an error. Expiry is applied
 * on read: an entry older than its TTL in days is invisible to IsAccepted and is dropped on the
 * next Accept or Purge.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GalsaTra;

/// <summary>
/// V3.0 state-aware — user explicit rollback-accept store.
///
/// Accepted rollbacks live in the local file:
///     &lt;syncdir&gt;\shield_accept.tsv
///
/// Format (TSV with header, fixed columns):
///     hash&lt;TAB&gt;path&lt;TAB&gt;accepted_utc&lt;TAB&gt;ttl_days
///
/// The Shield consults this store BEFORE evaluating P1/P4. A matching entry
/// means the change for that (path, hash) is accepted with
/// reason_code = "user_accepted_rollback".
///
/// Entries expire when (now - accepted_utc) &gt; ttl_days.
/// </summary>
public static class UserAcceptStore
{
    /// <summary>
    /// A null directory becomes "", giving a bare relative file name; public callers return early
    /// on an empty directory first.
    /// </summary>
    private static string FilePath(string? syncDir)
        => Path.Combine(syncDir ?? "", "shield_accept.tsv");

    private class Entry
    {
        public string? Hash;
        public string? Path;
        public string? AcceptedUtcIso;
        public int TtlDays;
    }

    public static void Accept(string? syncDir, string? relPath, string? hashHex, int? ttlDays = null)
    {
        if (string.IsNullOrEmpty(syncDir) || string.IsNullOrEmpty(relPath) || string.IsNullOrEmpty(hashHex)) return;
        int td = ttlDays ?? RollbackShield.UserAcceptTtlDays;
        // A zero or negative TTL, passed or configured, falls back to 30 days.
        if (td <= 0) td = 30;
        try
        {
            if (!Directory.Exists(syncDir)) Directory.CreateDirectory(syncDir!);
            string fp = FilePath(syncDir);
            // Expired entries are left out of this read, so the rewrite below also drops them.
            var entries = ReadEntries(fp);
            // Removing the same pair first means a repeated accept replaces the old row and
            // restarts its TTL instead of adding a duplicate; path and hash compare
            // case-insensitively.
            entries.RemoveAll(e => string.Equals(e.Path, relPath, StringComparison.OrdinalIgnoreCase)
                                   && string.Equals(e.Hash, hashHex, StringComparison.OrdinalIgnoreCase));
            entries.Add(new Entry {
                Hash = hashHex,
                Path = relPath,
                AcceptedUtcIso = DateTime.UtcNow.ToString("o"),
                TtlDays = td
            });
            WriteEntries(fp, entries);
            // Only the first 12 hash characters go to the log.
            FO.Log("SHIELD_USER_ACCEPT path=" + relPath + " hash=" + hashHex.Substring(0, Math.Min(12, hashHex.Length))
                   + " ttl_days=" + td);
        }
        catch { }
    }

    public static bool IsAccepted(string? syncDir, string? relPath, string? hashHex)
    {
        if (string.IsNullOrEmpty(syncDir) || string.IsNullOrEmpty(relPath) || string.IsNullOrEmpty(hashHex)) return false;
        try
        {
            // Only unexpired entries are read, so an entry past its TTL stops matching even while
            // it is still in the file.
            var entries = ReadEntries(FilePath(syncDir));
            foreach (var e in entries)
            {
                if (!string.Equals(e.Path, relPath, StringComparison.OrdinalIgnoreCase)) continue;
                if (!string.Equals(e.Hash, hashHex, StringComparison.OrdinalIgnoreCase)) continue;
                return true;
            }
        }
        catch { }
        return false;
    }

    /// <summary>Drops any accept entry matching (path, hash). Empty hash drops all
    /// accepts of that path (useful for UI "revoke").</summary>
    public static void Revoke(string? syncDir, string? relPath, string? hashHex)
    {
        if (string.IsNullOrEmpty(syncDir)) return;
        try
        {
            string fp = FilePath(syncDir);
            // Expired entries are read too so the rewrite keeps them; the file is rewritten only
            // when something matched.
            var entries = ReadEntries(fp, includeExpired: true);
            int removed = entries.RemoveAll(e => string.Equals(e.Path, relPath, StringComparison.OrdinalIgnoreCase)
                                                  && (string.IsNullOrEmpty(hashHex) || string.Equals(e.Hash, hashHex, StringComparison.OrdinalIgnoreCase)));
            if (removed > 0) WriteEntries(fp, entries);
        }
        catch { }
    }

    /// <summary>Purges expired entries (TTL exceeded). Cheap maintenance helper.
    /// Returns the number of entries dropped.</summary>
    public static int Purge(string? syncDir)
    {
        if (string.IsNullOrEmpty(syncDir)) return 0;
        try
        {
            string fp = FilePath(syncDir);
            if (!File.Exists(fp)) return 0;
            var all = ReadEntries(fp, includeExpired: true);
            // Reading the file twice and subtracting gives the number of expired entries; the file
            // is rewritten with the fresh set only when that number is positive.
            var fresh = ReadEntries(fp, includeExpired: false);
            int dropped = all.Count - fresh.Count;
            if (dropped > 0) WriteEntries(fp, fresh);
            return dropped;
        }
        catch { return 0; }
    }

    private static List<Entry> ReadEntries(string path, bool includeExpired = false)
    {
        var list = new List<Entry>();
        if (!File.Exists(path)) return list;
        var now = DateTime.UtcNow;
        foreach (var line in File.ReadAllLines(path, Encoding.UTF8))
        {
            if (string.IsNullOrEmpty(line) || line[0] == '#') continue;
            var f = line.Split('\t');
            if (f.Length < 4) continue;
            // An unparsable TTL stays 0; expiry then uses 30 days, while an includeExpired read
            // keeps the 0 so it is written back unchanged.
            int ttl; int.TryParse(f[3], out ttl);
            DateTime accepted;
            if (!DateTime.TryParse(f[2], null, System.Globalization.DateTimeStyles.RoundtripKind, out accepted)) continue;
            if (!includeExpired)
            {
                if (ttl <= 0) ttl = 30;
                // Example: an entry accepted 31 days ago with TTL 30 gives 31 > 30 and is skipped;
                // at exactly 30 days it is kept.
                if ((now - accepted.ToUniversalTime()).TotalDays > ttl) continue;
            }
            list.Add(new Entry { Hash = f[0], Path = f[1], AcceptedUtcIso = f[2], TtlDays = ttl });
        }
        return list;
    }

    private static void WriteEntries(string path, List<Entry> list)
    {
        var sb = new StringBuilder();
        // The header starts with '#', which ReadEntries skips.
        sb.AppendLine("#shield_accept v1\thash\tpath\taccepted_utc\tttl_days");
        foreach (var e in list)
        {
            // Tabs and line breaks in the path become spaces so each entry stays one row of four
            // fields.
            sb.Append(e.Hash ?? "").Append('\t')
              .Append((e.Path ?? "").Replace('\t', ' ').Replace('\n', ' ')).Append('\t')
              .Append(e.AcceptedUtcIso ?? "").Append('\t')
              .Append(e.TtlDays).AppendLine();
        }
        // Each write replaces the whole file; nothing is appended.
        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
    }
}
