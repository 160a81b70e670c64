/*
 * Turns rules, memory the agents learned and files read back from the computers into one list of
 * ContextEntry rows, then decides which rows a search, agent, type and period filter keep and how
 * each row and detail header reads. Build is the entry point: it gives every entry a Key prefixed
 * by its kind ("rule:", "memory:", "cloud:"), so ids from the three sources never collide. Filter
 * narrows that list by combining a local word search with an optional set of server search hits
 * for memory entries. Agents, RowMeta, DetailByLine and MemoryMarks format what the screen shows.
 * Everything is static and keeps no state, and the current time is passed in wherever a result
 * depends on the clock.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GalsaTra.App.Areas.Manifest;

// The Context screen's data, read model and rules (plan-68): it reads all
// three kinds of context - rules, memory learned by the agents and the
// agents' memory files - together, so a person sees exactly what the
// agents see and can correct it without an agent involved (SCR-031).
//
// One readable list holds the three kinds. Every entry carries the same
// extra information: which agent it comes from, what wrote it and when it
// was written.
internal static class ContextModel
{
    public const string AllAgents = "All agents";
    public const string FiltersText = "Filters";
    public const string TypeMenu = "Type";
    public const string AllTypes = "All types";
    /// <summary>
    /// PeriodDays and PeriodLabels are read by the same index, which is the period number passed to
    /// PeriodStart and InPeriod. Index 0 ("Any time") means no lower bound, and the 1-day entry is
    /// treated as "since local midnight" rather than 24 hours back.
    /// </summary>
    public static readonly int[] PeriodDays = { 0, 1, 7, 30 };
    public static readonly string[] PeriodLabels =
        { "Any time", "Today", "Last 7 days", "Last 30 days" };
    public const string PeriodMenu = "Period";
    public const string ClearAllText = "Clear all";

    public const string CloudSection = "Memories from the PCs";
    public const string CloudEmpty = "No memories from the computers yet";
    public const string CloudReading = "Reading the memories from the PCs...";
    public const string CloudReadLink = "Read the file";
    public const string CloudLoading = "Reading the file...";
    public const string TextLoading = "Reading the entry...";
    public const string MemorySearching = "Searching the agents' memory...";
    public const string NoMatchText = "Nothing matches your search or filters.";
    public const string ClearFiltersText = "Clear filters";
    public const string NothingSelected =
        "Choose an entry on the left to read it in full.";
    public const string MemoryReading = "Reading the agents' memory...";
    public const string ShowHidden = "Show hidden entries";
    public const string HideHidden = "Hide the hidden entries";
    public const string RuleNote = "Always applies · no approval needed";
    public const string MemoryNote =
        "Experience, not a rule: agents receive it when they open the project. Correct or hide what is wrong.";

    /// <summary>
    /// A count of zero or less gives the plain label, and 2 gives "Filters (2)". The invariant
    /// culture keeps the digits the same on every machine.
    /// </summary>
    public static string FiltersLabel(int n) =>
        n <= 0 ? FiltersText : "Filters (" + n.ToString(CultureInfo.InvariantCulture) + ")";

    /// <summary>
    /// These are the type codes in menu order; TypeLabel, TypeMenuLabel and IsCloudType all switch
    /// on them, and any other code gets an empty label.
    /// </summary>
    public static readonly string[] Types =
        { "rule", "memory", "agent_memory", "project_file" };
    public const string AnAgent = "An agent";

    public static string TypeLabel(string t) => t switch
    {
        "rule" => "Rule",
        "memory" => "Learned by the agents",
        "agent_memory" => "Agent memory",
        "project_file" => "Project file",
        _ => "",
    };

    // Files read back from the PCs are kept apart from the agent memory the
    // agents wrote themselves.
    public static bool IsCloudType(string t) =>
        t == "agent_memory" || t == "project_file";

    /// <summary>
    /// Only the rule type reads differently in the menu, as the plural "Rules"; the other types
    /// reuse the row label.
    /// </summary>
    public static string TypeMenuLabel(string t) => t switch
    {
        "rule" => "Rules",
        _ => TypeLabel(t),
    };

    /// <summary>
    /// With 3 of 10 entries shown this gives "3 of 10 entries". When every entry is shown it gives
    /// only the count, so 1 of 1 gives "1 entry" and 0 of 0 gives "0 entries".
    /// </summary>
    public static string EntriesCaption(int shown, int total)
    {
        var s = shown.ToString(CultureInfo.InvariantCulture);
        return shown != total
            ? s + " of " + total.ToString(CultureInfo.InvariantCulture) + " entries"
            : s + (shown == 1 ? " entry" : " entries");
    }

    // Client sources: Claude Code and Codex today.
    public static string SourceLabel(string s) => s switch
    {
        "claude-code" => "Claude Code",
        "codex" => "Codex",
        _ => "agent",
    };

    /// <summary>
    /// This is the same as the full Build but with no files from the computers.
    /// </summary>
    public static List<ContextEntry> Build(List<PlanItem> items, AgentMemoryList memory)
        => Build(items, memory, null);

    /// <summary>
    /// Rules come first, then memory entries, then files, and the list keeps that order. A null
    /// items list counts as empty, a memory list that is null or not Ok adds nothing, and a null
    /// cloud list is skipped.
    /// </summary>
    public static List<ContextEntry> Build(List<PlanItem> items, AgentMemoryList memory,
        List<MemoryCloudEntry> cloud)
    {
        var list = new List<ContextEntry>();
        foreach (var r in ManifestProtocol.Rules(items ?? new List<PlanItem>()))
        {
            // Code is kept only when ManifestProtocol.IsCode accepts the short code and is empty
            // otherwise, so the search and the row never see a short code that failed that check.
            list.Add(new ContextEntry
            {
                Key = "rule:" + r.Id,
                Type = "rule",
                Title = ManifestText.OneLine(r.Title),
                Text = ManifestProtocol.Txt(r.Description),
                Author = ManifestText.RuleAuthor(r),
                Code = ManifestProtocol.IsCode(r.ShortCode) ? r.ShortCode : "",
                WhenUtc = ManifestText.RuleWhenUtc(r),
                Rule = r,
            });
        }
        // A memory listing that failed adds no rows here; the error stays on the AgentMemoryList
        // for the screen to show.
        if (memory != null && memory.Ok)
        {
            foreach (var m in memory.Entries)
            {
                // Title falls back to the entry's Name when it has no first line. Author falls
                // back to the AnAgent placeholder, which DetailByLine later recognises, and
                // Program holds the readable source label.
                list.Add(new ContextEntry
                {
                    Key = "memory:" + m.Name,
                    Type = "memory",
                    Title = m.FirstLine.Length > 0 ? ManifestText.OneLine(m.FirstLine) : m.Name,
                    Text = m.Content ?? "",
                    Author = m.Author.Length > 0 ? ManifestText.OneLine(m.Author) : AnAgent,
                    Program = SourceLabel(m.Source),
                    WhenUtc = ManifestText.Utc(m.UpdatedUtc),
                    Hidden = m.Hidden,
                    Memory = m,
                });
            }
        }
        if (cloud != null)
        {
            foreach (var f in cloud)
            {
                // Only the exact kind "project_file" keeps its type; every other kind, unknown
                // ones included, is filed as agent memory.
                var type = f.Kind == "project_file" ? "project_file" : "agent_memory";
                // File rows carry no text in the listing, so a word search can only hit their
                // title, author or path (held in Program). Title falls back to the file's Id.
                list.Add(new ContextEntry
                {
                    Key = "cloud:" + f.Id,
                    Type = type,
                    Title = f.Name.Length > 0 ? f.Name : f.Id,
                    Text = "",
                    Author = f.Author.Length > 0 ? ManifestText.OneLine(f.Author) : AnAgent,
                    Program = f.Path,
                    WhenUtc = ManifestText.Utc(f.UpdatedUtc),
                    Cloud = f,
                });
            }
        }
        return list;
    }

    // One search covers what is shown: every word has to appear somewhere
    // in the entry.
    public static bool Matches(ContextEntry e, string query)
    {
        // A null or blank query matches every entry.
        var q = (query ?? "").Trim();
        if (q.Length == 0) return true;
        // Words are split on spaces and tabs, and every word must be found, though each may be in
        // a different field. For example "deploy Tabs" matches an entry whose title has "Deploy"
        // and whose text has "tabs".
        foreach (var w in q.Split(new[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries))
        {
            if (!In(e.Title, w) && !In(e.Text, w) && !In(e.Author, w)
                && !In(e.Program, w) && !In(e.Code, w)) return false;
        }
        return true;
    }

    /// <summary>
    /// A null field never matches. The comparison ignores case but is ordinal, so it does no
    /// culture-specific folding.
    /// </summary>
    static bool In(string s, string w) =>
        s != null && s.IndexOf(w, System.StringComparison.OrdinalIgnoreCase) >= 0;

    // The time window, counted back from now. "Today" starts at the local
    // midnight, in UTC.
    public static System.DateTime PeriodStart(int period, System.DateTime nowUtc)
    {
        // Period 0 and any index outside PeriodDays give DateTime.MinValue, which sets no lower
        // bound.
        if (period <= 0 || period >= PeriodDays.Length) return System.DateTime.MinValue;
        var days = PeriodDays[period];
        // Every window except "Today" is an exact span back from now; period 2 gives nowUtc minus
        // 7 days.
        if (days != 1) return nowUtc.AddDays(-days);
        // ManifestText.Zone is used when set, and the machine's local zone otherwise.
        var zone = ManifestText.Zone ?? System.TimeZoneInfo.Local;
        // The value is forced to Utc kind because TimeZoneInfo.ConvertTimeFromUtc rejects a value
        // whose Kind is Local.
        var u = System.DateTime.SpecifyKind(nowUtc, System.DateTimeKind.Utc);
        var local = System.TimeZoneInfo.ConvertTimeFromUtc(u, zone).Date;
        // The local midnight is marked Unspecified because ConvertTimeToUtc rejects a Local-kind
        // value paired with a different zone. For example, 05:30 UTC in a UTC+2 zone is 07:30
        // local, so local midnight falls at 22:00 UTC the previous day.
        return System.TimeZoneInfo.ConvertTimeToUtc(
            System.DateTime.SpecifyKind(local, System.DateTimeKind.Unspecified), zone);
    }

    public static bool InPeriod(ContextEntry e, int period, System.DateTime nowUtc)
    {
        // With a period set, an entry without a time (MinValue) is always excluded, even though
        // MinValue is also the start PeriodStart gives for an invalid period.
        if (period <= 0) return true;
        return e.WhenUtc != System.DateTime.MinValue && e.WhenUtc >= PeriodStart(period, nowUtc);
    }

    /// <summary>
    /// This is the same as the full Filter but with no server search hits.
    /// </summary>
    public static List<ContextEntry> Filter(List<ContextEntry> all, string query,
        string agent, string type, int period, System.DateTime nowUtc)
        => Filter(all, query, agent, type, period, nowUtc, null);

    // Agent memory is searched by the server across the whole project
    // (plan-102): "memoryHits" carries the agent-memory matches; rules still
    // match locally.
    public static List<ContextEntry> Filter(List<ContextEntry> all, string query,
        string agent, string type, int period, System.DateTime nowUtc,
        System.Collections.Generic.HashSet<string> memoryHits)
    {
        // Each row must pass the search, the agent, the type and the period. Files from the
        // computers always pass the search. A memory entry passes it either by a local match or by
        // being in memoryHits under its Memory.Name. An empty agent or type means any, and the
        // agent is compared with Author ignoring case.
        return all.Where(e =>
        {
            // Files from the PCs are never filtered away by the search.
            var byMemory = e.IsCloud || Matches(e, query)
                || (memoryHits != null && e.IsMemory && memoryHits.Contains(e.Memory.Name));
            return byMemory
                && (string.IsNullOrEmpty(agent) || string.Equals(e.Author, agent, System.StringComparison.OrdinalIgnoreCase))
                && (string.IsNullOrEmpty(type) || e.Type == type)
                && InPeriod(e, period, nowUtc);
        }).ToList();
    }

    // The agents the list can be filtered by, with how many entries each
    // has: drawn from the entries themselves, so an agent never offers a
    // filter that shows nothing.
    public static List<System.Collections.Generic.KeyValuePair<string, int>> Agents(
        System.Collections.Generic.IEnumerable<ContextEntry> entries)
    {
        // Both dictionaries ignore case, so "Dev" and "dev" are counted as one agent. names keeps
        // the spelling seen first, and that spelling becomes both the label and the sort key.
        var counts = new System.Collections.Generic.Dictionary<string, int>(
            System.StringComparer.OrdinalIgnoreCase);
        var names = new System.Collections.Generic.Dictionary<string, string>(
            System.StringComparer.OrdinalIgnoreCase);
        foreach (var e in entries)
        {
            // Entries without an author never produce a filter.
            if (e.Author.Length == 0) continue;
            counts.TryGetValue(e.Author, out var n);
            counts[e.Author] = n + 1;
            if (!names.ContainsKey(e.Author)) names[e.Author] = e.Author;
        }
        // The result is ordered by display name, ignoring case, and each pair is the name with its
        // entry count.
        return counts.OrderBy(k => names[k.Key], System.StringComparer.OrdinalIgnoreCase)
            .Select(k => new System.Collections.Generic.KeyValuePair<string, int>(names[k.Key], k.Value))
            .ToList();
    }

    // The secondary row: the kind always, then the agent and the date
    // whichever of them the entry has.
    public static string RowMeta(ContextEntry e) => RowMeta(e, System.DateTime.UtcNow);

    // Files from the PCs show a relative time rather than a full date, so the
    // clock makes it.
    public static string RowMeta(ContextEntry e, System.DateTime nowUtc)
    {
        // A file row leaves out the type label and shows the author and a relative time from
        // ContextCloud.Relative. Either part is left out when it is empty, so an empty string can
        // come back.
        if (e.IsCloud)
        {
            var parts = new System.Collections.Generic.List<string>();
            if (e.Author.Length > 0) parts.Add(e.Author);
            var rel = ContextCloud.Relative(e.WhenUtc, nowUtc);
            if (rel.Length > 0) parts.Add(rel);
            return string.Join(" · ", parts);
        }
        // Other rows always start with the type label, then add the author, the date if one is
        // known and "Hidden" if the entry is hidden, each joined with " · ".
        var meta = new List<string> { TypeLabel(e.Type) };
        if (e.Author.Length > 0) meta.Add(e.Author);
        if (e.WhenUtc != System.DateTime.MinValue) meta.Add(ManifestText.DateText(e.WhenUtc));
        if (e.Hidden) meta.Add("Hidden");
        return string.Join(" · ", meta);
    }

    /// <summary>
    /// A rule's line comes from ManifestText.RuleDrawerByLine. A file shows its author, its full
    /// date and time and its path. A memory entry says who remembered it, then the source program
    /// and the date and time.
    /// </summary>
    public static string DetailByLine(ContextEntry e)
    {
        if (e.IsRule) return ManifestText.RuleDrawerByLine(e.Rule);
        if (e.IsCloud)
        {
            var parts = new System.Collections.Generic.List<string>();
            if (e.Author.Length > 0) parts.Add(e.Author);
            if (e.WhenUtc != System.DateTime.MinValue) parts.Add(ManifestText.DateTimeText(e.WhenUtc));
            if (e.Cloud.Path.Length > 0) parts.Add(e.Cloud.Path);
            return string.Join(" · ", parts);
        }
        var who = e.Author;
        var parts2 = new List<string>();
        // Build puts AnAgent in place of a missing author, and that placeholder turns into the
        // general wording here instead of "An agent's agent".
        parts2.Add(who == AnAgent ? "Remembered by an agent" : "Remembered by " + who + "'s agent");
        if (e.Program.Length > 0) parts2.Add(e.Program);
        if (e.WhenUtc != System.DateTime.MinValue) parts2.Add(ManifestText.DateTimeText(e.WhenUtc));
        return string.Join(" · ", parts2);
    }

    // What the server noticed about a memory entry: the same account
    // remembered elsewhere, or remembered differently elsewhere.
    public static List<string> MemoryMarks(AgentMemoryEntry e)
    {
        // A null entry gives an empty list, so the caller can always iterate the result.
        var l = new List<string>();
        if (e == null) return l;
        // For example, AlsoFrom 1 gives "Also remembered by 1 other agent" and 3 gives "... 3
        // other agents".
        if (e.AlsoFrom > 0)
            l.Add("Also remembered by " + e.AlsoFrom + " other agent" + (e.AlsoFrom == 1 ? "" : "s"));
        // One conflict reads "1 other entry" and two read "2 other entries".
        if (e.ConflictsWith.Count > 0)
            l.Add("Disagrees with " + e.ConflictsWith.Count + " other entr"
                + (e.ConflictsWith.Count == 1 ? "y" : "ies"));
        // An entry a person edited also says whether the agent rewrote it after that edit.
        if (e.Edited)
            l.Add(e.AgentChangedSinceEdit
                ? "Corrected by a person · the agent changed it since"
                : "Corrected by a person");
        if (e.Hidden) l.Add("Hidden");
        return l;
    }
}
