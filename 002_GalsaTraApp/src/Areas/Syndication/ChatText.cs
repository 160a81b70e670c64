/*
 * The words of the Chats page over the app's ChatModel types: who someone is, how a time reads in
 * the zone the view passes in ("10:42", "Yesterday", "7 May"), the lines around a deleted chat, the
 * agents at work, the filter labels and the attachment refusals. It follows the core's ChatText and
 * DeletedText sentence for sentence, with the page's own word "chat" where the core says
 * "conversation"; FromCore turns a core sentence into that wording. Nothing here keeps state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace GalsaTra.App.Areas.Syndication;

internal static class ChatText
{
    private static readonly CultureInfo En = CultureInfo.GetCultureInfo("en-US");

    internal const string EditedText = "Edited";
    internal const string FiltersText = "Filters";
    internal const string AgentRuntimeFallback = "Agent";
    /// <summary>The error shown when a call came back with no answer at all.</summary>
    internal const string Unavailable = "GalsaTra could not be reached. Try again in a moment.";

    /// <summary>Parallel to ChatModel.Filters: matched by position.</summary>
    internal static readonly string[] FilterLabels = { "All", "Unread", "Waiting" };
    /// <summary>Parallel to the date choices (ChatModel.SinceDays): matched by position.</summary>
    internal static readonly string[] DateLabels = { "Any time", "Last 7 days", "Last 30 days" };

    /// <summary>A core sentence in the page's words: the core says "conversation", the page "chat".</summary>
    internal static string FromCore(string s)
    {
        return (s ?? "").Replace("Conversations", "Chats").Replace("conversations", "chats")
                        .Replace("Conversation", "Chat").Replace("conversation", "chat");
    }

    /// <summary>Filters button text, with the count of filters in use: "Filters · 2".</summary>
    internal static string FiltersLabel(int n)
    {
        return n <= 0 ? FiltersText : FiltersText + " · " + n.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>The filter counter: "" when nothing is filtered, else the number.</summary>
    internal static string FilterCount(int n)
    {
        return n <= 0 ? "" : n.ToString(CultureInfo.InvariantCulture);
    }

    internal static string DeletedMenu(int n)
    {
        return "Deleted chats" + (n > 0 ? " (" + n.ToString(CultureInfo.InvariantCulture) + ")" : "");
    }

    /// <summary>The link to the suggested questions, with how many there are.</summary>
    internal static string SuggestionsText(int n)
    {
        return n.ToString(CultureInfo.InvariantCulture) + (n == 1 ? " suggested question" : " suggested questions");
    }

    /// <summary>The link that shows the messages before the ones built.</summary>
    internal static string EarlierMessages(int n)
    {
        return n == 1 ? "Show 1 earlier message" : "Show " + n.ToString(CultureInfo.InvariantCulture) + " earlier messages";
    }

    /// <summary>Under a list the server cut: the page holds only the newest chats.</summary>
    internal static string ShowingMostRecent(int n)
    {
        return "Showing the " + n.ToString(CultureInfo.InvariantCulture) + " most recent chats. Search to find older ones.";
    }

    /// <summary>A UTC time in the zone (the machine's when none is given); MinValue stays MinValue.</summary>
    internal static DateTime Local(DateTime utc, TimeZoneInfo zone)
    {
        if (utc == DateTime.MinValue) return DateTime.MinValue;
        return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), zone ?? TimeZoneInfo.Local);
    }

    /// <summary>"10:42" for today; before that the day, "Yesterday", "7 May" this year or
    /// "7 May 2026", which the compact one-line form follows with the clock ("Yesterday 10:42")
    /// and the other form leaves alone.</summary>
    internal static string When(DateTime utc, DateTime nowUtc, bool compact, TimeZoneInfo zone)
    {
        if (utc == DateTime.MinValue) return "";
        DateTime when = Local(utc, zone), now = Local(nowUtc, zone);
        string clock = when.ToString("HH:mm", CultureInfo.InvariantCulture);
        if (when.Date == now.Date) return clock;
        if (when.Date == now.Date.AddDays(-1)) return compact ? "Yesterday " + clock : "Yesterday";
        string date = when.Year == now.Year ? when.ToString("d MMM", En) : when.ToString("d MMM yyyy", En);
        return compact ? date + " " + clock : date;
    }

    /// <summary>The date a divider names: "Today", "Yesterday", or the date.</summary>
    internal static string Day(DateTime utc, DateTime nowUtc, TimeZoneInfo zone)
    {
        DateTime when = Local(utc, zone), now = Local(nowUtc, zone);
        if (when.Date == now.Date) return "Today";
        if (when.Date == now.Date.AddDays(-1)) return "Yesterday";
        return when.Year == now.Year ? when.ToString("ddd d MMM", En) : when.ToString("d MMM yyyy", En);
    }

    /// <summary>"Edited · Yesterday 09:40", or just "Edited" when the time is unknown.</summary>
    internal static string EditedAt(DateTime utc, DateTime nowUtc, TimeZoneInfo zone)
    {
        string w = When(utc, nowUtc, true, zone);
        return w.Length > 0 ? EditedText + " · " + w : EditedText;
    }

    /// <summary>What a chat is waiting on: "Waiting for Cyber Designer (agent)", "Waiting for the
    /// agents" or "Waiting for an agent".</summary>
    internal static string Waiting(string toType, string to)
    {
        if (toType == "person" && (to ?? "").Length > 0) return "Waiting for " + to + " (agent)";
        return toType == "all" ? "Waiting for the agents" : "Waiting for an agent";
    }

    /// <summary>True for a technical id (wsi_, agt_, peer_, usr_): a handle, not a name to show.</summary>
    internal static bool LooksTechnical(string s)
    {
        s = (s ?? "").Trim().ToLowerInvariant();
        return s.StartsWith("wsi_", StringComparison.Ordinal) || s.StartsWith("agt_", StringComparison.Ordinal)
            || s.StartsWith("peer_", StringComparison.Ordinal) || s.StartsWith("usr_", StringComparison.Ordinal);
    }

    /// <summary>Who a participant is on one line; a missing or technical label reads "An agent" /
    /// "Someone", never an id.</summary>
    internal static string PersonLabel(ChatModel.Person p)
    {
        if (p == null) return "Someone";
        if (p.Type == "SYSTEM") return "GalsaTra";
        if (p.Label.Length > 0 && !LooksTechnical(p.Label)) return p.Label;
        return p.IsAgent ? "An agent" : "Someone";
    }

    /// <summary>A message's sender: the label, and for an agent its runtime beside it ("An agent ·
    /// Agent"); a runtime that reads like an id is not shown.</summary>
    internal static string Sender(ChatModel.Person p)
    {
        if (p == null) return "Someone";
        if (p.Type == "SYSTEM") return "GalsaTra";
        string label = PersonLabel(p);
        if (!p.IsAgent) return label;
        string runtime = (p.Runtime ?? "").Trim();
        return label + " · " + (runtime.Length > 0 && !LooksTechnical(runtime) ? runtime : AgentRuntimeFallback);
    }

    /// <summary>The chat's subject in the drawer's title row; "(no title)" when it has none.</summary>
    internal static string DrawerTitle(ChatModel.Topic t)
    {
        if (t == null) return "";
        return t.Title.Length > 0 ? t.Title : "(no title)";
    }

    /// <summary>How many agents work on the project now, for the footer; "" when none.</summary>
    internal static string AgentsLine(ChatModel.ListResult r, DateTime nowUtc, TimeZoneInfo zone)
    {
        if (r == null || !r.Ok) return "";
        int count = Math.Max(r.AgentsActive, r.Sessions.Count);
        if (count <= 0) return "";
        if (count >= 2) return count.ToString(CultureInfo.InvariantCulture) + " agents are working on this project";
        ChatModel.Session s = r.Sessions.Count > 0 ? r.Sessions[0] : null;
        string runtime = s != null ? (s.UserLabel ?? "").Trim() : "";
        if (runtime.Length == 0 || LooksTechnical(runtime)) return "An agent is working on this project";
        string since = s.SinceUtc != DateTime.MinValue ? " · since " + When(s.SinceUtc, nowUtc, true, zone) : "";
        return runtime + " (agent) is working now" + since;
    }

    /// <summary>What Copy puts on the clipboard: the words as they are, the attachments named after.</summary>
    internal static string CopyText(ChatModel.Message m)
    {
        if (m == null) return "";
        string body = m.Body ?? "";
        if (m.Attachments.Count == 0) return body;
        var names = new List<string>();
        foreach (var a in m.Attachments) names.Add(a.Name);
        string files = "Attachments: " + string.Join(", ", names);
        return body.Trim().Length > 0 ? body + "\n\n" + files : files;
    }

    /// <summary>Who deleted it and when: "Deleted by You · 13 May 2026", "Deleted by Designer
    /// (agent)"; the date is left out when unknown.</summary>
    internal static string DeletedByLine(string by, string byType, string utc, TimeZoneInfo zone)
    {
        string who = string.Join(" ", (by ?? "").Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
        bool agent = byType == "AGENT" || who.EndsWith("'s agent", StringComparison.OrdinalIgnoreCase);
        if (who.EndsWith("'s agent", StringComparison.OrdinalIgnoreCase))
            who = who.Substring(0, who.Length - "'s agent".Length).TrimEnd();
        var parts = new List<string> { "Deleted" + (who.Length > 0 ? " by " + who + (agent ? " (agent)" : "") : "") };
        string date = DateLabel(utc, zone);
        if (date.Length > 0) parts.Add(date);
        return string.Join(" · ", parts);
    }

    /// <summary>When the purge takes it, or "" when that date is unknown.</summary>
    internal static string RemovesLine(string removesUtc, TimeZoneInfo zone)
    {
        string date = DateLabel(removesUtc, zone);
        return date.Length > 0 ? "Removed permanently on " + date : "";
    }

    private static string DateLabel(string iso, TimeZoneInfo zone)
    {
        DateTime t;
        if (string.IsNullOrEmpty(iso) || !DateTime.TryParse(iso, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out t)) return "";
        return Local(t, zone).ToString("d MMM yyyy", En);
    }

    internal static string Uploading(int files, int percent)
    {
        return "Uploading " + files.ToString(CultureInfo.InvariantCulture) + (files == 1 ? " file" : " files") + "... "
            + Math.Max(0, Math.Min(100, percent)).ToString(CultureInfo.InvariantCulture) + "%";
    }

    // ---- attachments: refusals before anything is sent, and the download's outcome ----------------

    internal static string TooMany(int max)
    {
        return "You can attach at most " + max.ToString(CultureInfo.InvariantCulture) + " files to a message.";
    }

    internal static string TooLarge(string name, long size, long max)
    {
        return name + " is " + Size(size) + ": each file can be at most " + LimitSize(max) + ".";
    }

    internal static string RefusedType(string name, string ext)
    {
        return name + " can't be attached: GalsaTra does not accept ." + ext + " files.";
    }

    internal static string EmptyFile(string name) { return name + " is empty: there is nothing to attach."; }

    internal static string Unreadable(string name)
    {
        return "GalsaTra could not read " + name + ": check that the file still exists and is not open in another program.";
    }

    internal static string ProjectFull(long max)
    {
        return "These files don't fit: a project can keep at most " + LimitSize(max) + " of attachments.";
    }

    internal static string Saved(string path) { return "Saved: " + path; }

    internal static string ShaDiffers(string name)
    {
        return "The downloaded copy of " + name
            + " is not the file that was sent (its SHA-256 differs), so GalsaTra did not save it. Try again.";
    }

    internal static string CouldNotSave(string name) { return "GalsaTra could not save " + name + " there: choose another folder."; }

    internal static string RemoveFileTip(string name) { return "Remove " + name; }

    /// <summary>"512 B", "3 KB" (kilobytes round up), "4.8 MB", "1.2 GB"; negative counts read 0.</summary>
    internal static string Size(long bytes)
    {
        long b = Math.Max(0L, bytes), k = 1024, m = k * k, g = m * k;
        if (b < k) return b.ToString(CultureInfo.InvariantCulture) + " B";
        if (b < m) return ((b + k - 1) / k).ToString(CultureInfo.InvariantCulture) + " KB";
        return b < g ? (b / (double)m).ToString("0.0", CultureInfo.InvariantCulture) + " MB"
                     : (b / (double)g).ToString("0.0", CultureInfo.InvariantCulture) + " GB";
    }

    /// <summary>A limit that is a whole number of megabytes (binary, then decimal) prints round.</summary>
    internal static string LimitSize(long bytes)
    {
        if (bytes >= 1048576 && bytes % 1048576 == 0) return (bytes / 1048576).ToString(CultureInfo.InvariantCulture) + " MB";
        if (bytes >= 1000000 && bytes % 1000000 == 0) return (bytes / 1000000).ToString(CultureInfo.InvariantCulture) + " MB";
        return Size(bytes);
    }
}
