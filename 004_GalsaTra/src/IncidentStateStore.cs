/*
 * Persists sync incidents for one sync folder in a tab-separated file named incident_state.tsv,
 * and rewrites the whole file on every change. Upsert and ChangeStatus follow the same cycle:
 * count the open rows, load all rows, edit the matching entry in memory, write everything back and
 * count again. Only if the open count moved do they notify OnOpenCountChanged subscribers, and
 * then they log a structured event. CountOpen and IsPathBlockedByOpenIncident read the file
 * directly without building entries. Every public method swallows I/O and parse failures, so
 * callers see empty lists, zero, false or no change instead of exceptions.
 */
namespace GalsaTra
{

public static class IncidentStateStore
{
    /// <summary>
    /// Written as the first line of every file. Its leading '#' makes Load, CountOpen and
    /// IsPathBlockedByOpenIncident skip it. The names after it give the data column order that
    /// WriteAll writes and Load reads.
    /// </summary>
    const string HEADER = "#IncidentState v2\tsite\trelpath\tsignal\tnew_hash\told_hash\told_size\tnew_size\tstatus\tfirstseen_utc\tlastseen_utc\tack_utc\tresolved_utc\treason\trecommended\tdetail\tdismiss_reason\tnot_seen_cycles";

    /// <summary>
    /// Subscribers receive the sync folder and its open count, re-read from the file just after a
    /// change. The event is raised only when that count differs from the count taken before the
    /// change.
    /// </summary>
    public static event Action<string, int> OnOpenCountChanged;

    static void RaiseOpenCountChanged(string syncDir)
    {
        try
        {
            // Copying the delegate first keeps a handler that is removed concurrently from turning
            // the invocation into a null call. Any exception from a handler or from the recount is
            // swallowed, so it never aborts the caller's completed write.
            var h = OnOpenCountChanged;
            if (h != null)
                h(syncDir, CountOpen(syncDir));
        }
        catch { }
    }

    static string FilePath(string syncDir)
    {
        return System.IO.Path.Combine(syncDir, "incident_state.tsv");
    }

    /// <summary>
    /// Records a sighting. If an entry with the same Key() exists it is refreshed in place;
    /// otherwise the passed entry itself is stamped and appended. A null or empty folder or a null
    /// entry does nothing.
    /// </summary>
    public static void Upsert(string syncDir, IncidentStateEntry entry)
    {
        if (string.IsNullOrEmpty(syncDir) || entry == null) return;
        try
        {
            int before = CountOpen(syncDir);
            var list = Load(syncDir, true);
            string key = entry.Key();
            string now = DateTime.UtcNow.ToString("o");
            bool found = false;
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].Key() == key)
                {
                    // A re-observation resets the not-seen counter and moves LastSeenUtc forward.
                    // It keeps the original FirstSeenUtc unless that was missing.
                    list[i].LastSeenUtc = now;
                    if (string.IsNullOrEmpty(list[i].FirstSeenUtc)) list[i].FirstSeenUtc = now;
                    list[i].NotSeenCandidateCycles = 0;
                    // Only closed incidents whose DismissReason is one of the two automatic
                    // reasons are reopened. Closed incidents with any other reason stay closed and
                    // only get their timestamps refreshed.
                    if ((list[i].Status == "resolved" || list[i].Status == "dismissed") &&
                        (list[i].DismissReason == "resolved_auto_target_gone" ||
                         list[i].DismissReason == "resolved_auto_hash_diverged"))
                    {
                        FO.Log("INCIDENT_REOPENED_AUTO key=" + key +
                               " previous_reason=" + list[i].DismissReason +
                               " trigger=new_evidence_after_auto_resolve");
                        list[i].Status = "open";
                        list[i].ResolvedUtc = "";
                        list[i].DismissReason = "";
                    }
                    // Descriptive fields are overwritten only by non-empty incoming values, so a
                    // sparse re-observation does not erase earlier text.
                    if (!string.IsNullOrEmpty(entry.ReasonCode)) list[i].ReasonCode = entry.ReasonCode;
                    if (!string.IsNullOrEmpty(entry.RecommendedAction)) list[i].RecommendedAction = entry.RecommendedAction;
                    if (!string.IsNullOrEmpty(entry.Detail)) list[i].Detail = entry.Detail;
                    found = true; break;
                }
            }
            if (!found)
            {
                // New entries start with first-seen and last-seen equal, and a missing status
                // defaults to open. The caller's object is itself stored and mutated.
                entry.FirstSeenUtc = now;
                entry.LastSeenUtc = now;
                if (string.IsNullOrEmpty(entry.Status)) entry.Status = "open";
                list.Add(entry);
            }
            WriteAll(syncDir, list);
            int after = CountOpen(syncDir);
            if (after != before) RaiseOpenCountChanged(syncDir);
            try
            {
                string rp = entry.RelPath ?? "";
                // On a re-observation, the logged fields come from the incoming entry, not from
                // the stored one.
                var ev = found ? "incident_re_observed" : "incident_created";
                var ec = EventClass.Observed;
                string rc = entry.ReasonCode;
                // open_count_delta is after minus before: for example, 1 when a new open incident
                // is added to a folder that had 3 open. The hash is trimmed to its first 12
                // characters when it has at least that many; shorter values are logged whole.
                var extra = new Dictionary<string, object>
                {
                    { "site", entry.Site ?? "" },
                    { "signal", entry.Signal ?? "" },
                    { "status", entry.Status ?? "" },
                    { "new_hash_prefix", entry.NewHash != null && entry.NewHash.Length >= 12 ? entry.NewHash.Substring(0,12) : (entry.NewHash ?? "") },
                    { "open_count_delta", after - before },
                    { "recommended_action", entry.RecommendedAction ?? "" }
                };
                SnLog.File(rp, ev, ec, null, rc, null, extra);
            }
            catch { }
        }
        catch { }
    }

    /// <summary>
    /// Parses every data row into an entry and skips rows with fewer than 15 fields. The
    /// dismiss-reason and not-seen-count columns are optional, so shorter rows still load. A
    /// missing file gives an empty list; an error partway through returns the rows parsed so far.
    /// </summary>
    public static List<IncidentStateEntry> Load(string syncDir)
    {
        return Load(syncDir, false);
    }

    static List<IncidentStateEntry> Load(string syncDir, bool throwOnError)
    {
        var list = new List<IncidentStateEntry>();
        if (string.IsNullOrEmpty(syncDir)) return list;
        string file = FilePath(syncDir);
        if (!System.IO.File.Exists(file)) return list;
        try
        {
            string[] lines = System.IO.File.ReadAllLines(file, System.Text.Encoding.UTF8);
            foreach (string line in lines)
            {
                if (string.IsNullOrEmpty(line) || line[0] == '#') continue;
                string[] p = line.Split('\t');
                if (p.Length < 15) continue;
                long oldSz, newSz;
                // Unparsable sizes stay 0, because TryParse sets its output to 0 on failure.
                long.TryParse(p[5], out oldSz);
                long.TryParse(p[6], out newSz);
                var e = new IncidentStateEntry
                {
                    Site = Unesc(p[0]),
                    RelPath = Unesc(p[1]),
                    Signal = Unesc(p[2]),
                    NewHash = Unesc(p[3]),
                    OldHash = Unesc(p[4]),
                    OldSize = oldSz,
                    NewSize = newSz,
                    Status = Unesc(p[7]),
                    FirstSeenUtc = Unesc(p[8]),
                    LastSeenUtc = Unesc(p[9]),
                    AckUtc = Unesc(p[10]),
                    ResolvedUtc = Unesc(p[11]),
                    ReasonCode = Unesc(p[12]),
                    RecommendedAction = Unesc(p[13]),
                    Detail = Unesc(p[14])
                };
                if (p.Length >= 16) e.DismissReason = Unesc(p[15]);
                if (p.Length >= 17) { int nsc; int.TryParse(p[16], out nsc); e.NotSeenCandidateCycles = nsc; }
                list.Add(e);
            }
        }
        catch { if (throwOnError) throw; }
        return list;
    }

    /// <summary>
    /// Filters a full Load by exact, case-sensitive status text, so only the literal value open
    /// counts.
    /// </summary>
    public static List<IncidentStateEntry> GetOpen(string syncDir)
    {
        var all = Load(syncDir);
        var open = new List<IncidentStateEntry>();
        foreach (var e in all)
            if (e.Status == "open") open.Add(e);
        return open;
    }

    /// <summary>
    /// Counts open rows by reading only the status column, without building entries. Any error
    /// reports 0, and Upsert and ChangeStatus also use this figure for their before-and-after
    /// comparison.
    /// </summary>
    public static int CountOpen(string syncDir)
    {
        if (string.IsNullOrEmpty(syncDir)) return 0;
        string file = FilePath(syncDir);
        if (!System.IO.File.Exists(file)) return 0;
        try
        {
            int count = 0;
            string[] lines = System.IO.File.ReadAllLines(file, System.Text.Encoding.UTF8);
            foreach (string line in lines)
            {
                if (string.IsNullOrEmpty(line) || line[0] == '#') continue;
                string[] p = line.Split('\t');
                if (p.Length < 15) continue;
                string status = Unesc(p[7]);
                if (status == "open") count++;
            }
            return count;
        }
        catch { return 0; }
    }

    /// <summary>
    /// Marks the first entry with the given key as resolved and stamps ResolvedUtc, leaving the
    /// acknowledgement time and dismiss reason untouched. Returns false when no entry matches.
    /// </summary>
    public static bool Resolve(string syncDir, string key)
    {
        return ChangeStatus(syncDir, key, "resolved", null, false, true);
    }

    /// <summary>
    /// Dismisses every open incident at once, with reason admin_reset: followed by the label, or
    /// admin_reset:user when the label is null; for example, label ops gives admin_reset:ops.
    /// Returns how many were closed. It writes and notifies only when at least one changed.
    /// </summary>
    public static int ResetAllOpen(string syncDir, string operatorLabel)
    {
        if (string.IsNullOrEmpty(syncDir)) return 0;
        int closed = 0;
        try
        {
            var list = Load(syncDir, true);
            string now = DateTime.UtcNow.ToString("o");
            string reason = "admin_reset:" + (operatorLabel ?? "user");
            bool dirty = false;
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].Status == "open")
                {
                    list[i].Status = "dismissed";
                    list[i].ResolvedUtc = now;
                    list[i].DismissReason = reason;
                    closed++;
                    dirty = true;
                }
            }
            if (dirty)
            {
                WriteAll(syncDir, list);
                RaiseOpenCountChanged(syncDir);
                try { FO.Log("INCIDENT_ADMIN_RESET syncDir=" + syncDir + " closed=" + closed + " op=" + operatorLabel); }
                catch { }
            }
        }
        catch (Exception ex)
        {
            try { FO.Log("INCIDENT_ADMIN_RESET_EX " + ex.Message); } catch { }
        }
        return closed;
    }

    /// <summary>
    /// Updates the first entry whose Key() equals key, and can stamp AckUtc and ResolvedUtc with
    /// the same timestamp. DismissReason is replaced only when one is given. The previous status
    /// and identity fields are captured before the change for the log record.
    /// </summary>
    static bool ChangeStatus(string syncDir, string key, string newStatus, string dismissReason, bool ackNow = false, bool resolvedNow = false)
    {
        try
        {
            int before = CountOpen(syncDir);
            var list = Load(syncDir, true);
            string now = DateTime.UtcNow.ToString("o");
            bool found = false;
            string from = null, site = null, rp = null, sig = null;
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].Key() == key)
                {
                    from = list[i].Status;
                    site = list[i].Site;
                    rp = list[i].RelPath;
                    sig = list[i].Signal;
                    list[i].Status = newStatus;
                    if (ackNow) list[i].AckUtc = now;
                    if (resolvedNow) list[i].ResolvedUtc = now;
                    if (dismissReason != null) list[i].DismissReason = dismissReason;
                    found = true;
                    break;
                }
            }
            if (found)
            {
                WriteAll(syncDir, list);
                int after = CountOpen(syncDir);
                if (after != before) RaiseOpenCountChanged(syncDir);
                try
                {
                    SnLog.File(rp ?? "",
                               "incident_status_changed",
                               EventClass.Executed,
                               null,
                               dismissReason,
                               null,
                               new Dictionary<string, object>
                               {
                                   { "site", site ?? "" },
                                   { "signal", sig ?? "" },
                                   { "from_status", from ?? "" },
                                   { "to_status", newStatus ?? "" },
                                   { "open_count_delta", after - before },
                                   { "ack_now", ackNow },
                                   { "resolved_now", resolvedNow }
                               });
                }
                catch { }
            }
            return found;
        }
        catch { return false; }
    }

    /// <summary>
    /// Deletes the state file, after which Load returns an empty list and CountOpen returns 0. No
    /// open-count notification is raised.
    /// </summary>
    public static void Clear(string syncDir)
    {
        try
        {
            string file = FilePath(syncDir);
            if (System.IO.File.Exists(file)) System.IO.File.Delete(file);
        }
        catch { }
    }

    /// <summary>
    /// Rewrites the entire file from the header each time, in UTF-8 without a byte order mark, and
    /// creates the folder if needed. The column order must match the indexes that Load reads.
    /// </summary>
    static void WriteAll(string syncDir, List<IncidentStateEntry> list)
    {
        if (string.IsNullOrEmpty(syncDir)) return;
        try
        {
            if (!System.IO.Directory.Exists(syncDir)) System.IO.Directory.CreateDirectory(syncDir);
            using var sw = new System.IO.StreamWriter(FilePath(syncDir), false, new System.Text.UTF8Encoding(false));
            sw.WriteLine(HEADER);
            foreach (var e in list)
            {
                sw.WriteLine(string.Join("\t", new string[]
                {
                    Esc(e.Site), Esc(e.RelPath), Esc(e.Signal), Esc(e.NewHash), Esc(e.OldHash),
                    e.OldSize.ToString(), e.NewSize.ToString(), Esc(e.Status), Esc(e.FirstSeenUtc),
                    Esc(e.LastSeenUtc), Esc(e.AckUtc), Esc(e.ResolvedUtc), Esc(e.ReasonCode),
                    Esc(e.RecommendedAction), Esc(e.Detail), Esc(e.DismissReason),
                    e.NotSeenCandidateCycles.ToString()
                }));
            }
        }
        catch { }
    }

    /// <summary>
    /// Returns true when any open row has the same relative path, compared ordinally and ignoring
    /// case, regardless of site or signal. For example, an open incident on Docs/A.txt blocks
    /// docs/a.txt. Missing inputs, a missing file or an error all give false.
    /// </summary>
    public static bool IsPathBlockedByOpenIncident(string syncDir, string relPath)
    {
        if (string.IsNullOrEmpty(syncDir) || string.IsNullOrEmpty(relPath)) return false;
        try
        {
            string file = FilePath(syncDir);
            if (!System.IO.File.Exists(file)) return false;
            string[] lines = System.IO.File.ReadAllLines(file, System.Text.Encoding.UTF8);
            foreach (string line in lines)
            {
                if (string.IsNullOrEmpty(line) || line[0] == '#') continue;
                string[] p = line.Split('\t');
                if (p.Length < 15) continue;
                if (Unesc(p[7]) != "open") continue;
                string rp = Unesc(p[1]);
                if (string.Equals(rp, relPath, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
        catch { return false; }
    }

    /// <summary>
    /// Backslashes are doubled first, so the escapes added afterwards for tabs and newlines are not
    /// doubled themselves. A tab becomes backslash-t, which keeps the row's tab separators
    /// unambiguous. Carriage returns are dropped and do not survive a round trip.
    /// </summary>
    static string Esc(string s)
    {
        if (s == null) return "";
        return s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "");
    }
    /// <summary>
    /// Reverses Esc in one regex pass, so a stored double backslash followed by t becomes a literal
    /// backslash and t, not a tab.
    /// </summary>
    static string Unesc(string s)
    {
        if (s == null) return "";
        return System.Text.RegularExpressions.Regex.Replace(s, @"\\([tn\\])",
            m => m.Groups[1].Value == "t" ? "\t" : m.Groups[1].Value == "n" ? "\n" : "\\");
    }
}

}
