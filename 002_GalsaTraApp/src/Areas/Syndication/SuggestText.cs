/*
 * The words of the suggested-questions drawer in Chats: the order suggestions are listed in, who
 * suggested one and when, its kind, whom it is meant for, its evidence, the ask link, and the
 * dismissed-suggestions menu, footer and meta lines. Dates are read from the server's ISO text
 * and shown in the zone the view passes in; an unreadable date leaves the date part out. The
 * wording follows the Planning drawer's (ManifestText) so both drawers read the same.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace GalsaTra.App.Areas.Syndication;

internal static class SuggestText
{
    private static readonly CultureInfo En = CultureInfo.GetCultureInfo("en-US");

    /// <summary>Relevance order: high first, then the rest, then low.</summary>
    public static int Rank(ChatModel.Suggestion s)
    {
        return s.Relevance == "high" ? 0 : s.Relevance == "low" ? 2 : 1;
    }

    public static string DismissedMenu(int n)
    {
        // A negative count shows as 0.
        return "Dismissed suggestions (" + Math.Max(0, n).ToString(CultureInfo.InvariantCulture) + ")";
    }

    public static string DismissedFooter(int n)
    {
        // Only n == 1 takes the singular wording.
        return n.ToString(CultureInfo.InvariantCulture)
            + " dismissed suggestion" + (n == 1 ? " does not come back by itself" : "s do not come back by themselves")
            + ", not even from the agents. Restore or delete " + (n == 1 ? "it" : "them") + " from Dismissed suggestions in the menu.";
    }

    public static string DeletedCountText(int n)
    {
        return n.ToString(CultureInfo.InvariantCulture)
            + " deleted permanently: only " + (n == 1 ? "its fingerprint is" : "their fingerprints are")
            + " kept, so " + (n == 1 ? "it is" : "they are") + " never suggested again.";
    }

    /// <summary>"To: Sam Lee (Manager)" — whom a directed suggestion asks, with the role when known.</summary>
    public static string AskToLine(ChatModel.Suggestion s)
    {
        var who = OneLine(s.AskToLabel);
        var role = OneLine(s.AskToRole);
        return "To: " + who + (role.Length > 0 ? " (" + role + ")" : "");
    }

    /// <summary>Who suggested it and on which day; empty when the server named nobody.</summary>
    public static string ByLine(ChatModel.Suggestion s, TimeZoneInfo zone)
    {
        var who = Who(s.ProposerLabel, s.ProposerType);
        if (who.Length == 0) return "";
        var when = Utc(s.SuggestedUtc);
        return when == DateTime.MinValue ? who : who + " · " + Local(when, zone).ToString("d MMM yyyy", En);
    }

    /// <summary>The tooltip of the byline: the proposer in full and the time it was suggested.</summary>
    public static string ByLineTip(string proposerLabel, string proposerType, string suggestedUtc, TimeZoneInfo zone)
    {
        var who = OneLine(proposerLabel);
        if (who.Length == 0) return "";
        var when = Utc(suggestedUtc);
        var on = when == DateTime.MinValue ? "" : " on " + Local(when, zone).ToString("d MMM yyyy 'at' HH:mm", En);
        return proposerType == "GALSATRA" ? "Suggested by GalsaTra from the project data" + on
                                          : "Suggested by " + who + on;
    }

    /// <summary>The kind as the server labels it, and "Dismissed before" when it was dismissed earlier.</summary>
    public static string KindLine(ChatModel.Suggestion s)
    {
        var kind = OneLine(s.KindLabel);
        if (s.PreviouslyDismissed) kind = kind.Length > 0 ? kind + " · Dismissed before" : "Dismissed before";
        return kind;
    }

    /// <summary>One evidence line: its text, with the reference it points at when there is one.</summary>
    public static string EvidenceLine(ChatModel.Evidence ev)
    {
        var text = OneLine(ev.Text);
        var r = OneLine(ev.Ref);
        if (r.Length == 0) return text;
        return text.Length > 0 ? text + " (" + r + ")" : r;
    }

    /// <summary>The action under a suggestion: asking the named person, or a new chat with it.</summary>
    public static string AskLinkText(ChatModel.Suggestion s)
    {
        return s.HasAsk ? "Ask " + OneLine(s.AskToLabel) : "Ask this question";
    }

    public static string AskPersonTip(ChatModel.Suggestion s)
    {
        var reason = OneLine(s.AskToReason);
        return "Start a new chat with " + OneLine(s.AskToLabel) + ": you can change the question before you send it."
            + (reason.Length > 0 ? " Why them: " + reason : "");
    }

    /// <summary>Dismissed, by whom and when, and the reason chosen, in one line.</summary>
    public static string MetaLine(ChatModel.DismissedItem it, TimeZoneInfo zone)
    {
        var parts = new List<string>();
        parts.Add("Dismissed" + (OneLine(it.ByLabel).Length > 0 ? " by " + OneLine(it.ByLabel) : ""));
        var when = Utc(it.DismissedUtc);
        if (when != DateTime.MinValue) parts.Add(Local(when, zone).ToString("d MMM yyyy", En));
        if (OneLine(it.Reason).Length > 0) parts.Add(OneLine(it.Reason));
        return string.Join(" · ", parts);
    }

    private static string Who(string label, string type)
    {
        var who = OneLine(label);
        if (who.Length == 0) return "";
        return type == "AGENT" ? who + " (agent)" : who;
    }

    /// <summary>Runs of blanks and line breaks collapse to one space; null reads as empty.</summary>
    private static string OneLine(string s)
    {
        return string.Join(" ", (s ?? "").Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
    }

    private static DateTime Utc(string iso)
    {
        DateTime d;
        if (string.IsNullOrEmpty(iso) || !DateTime.TryParse(iso, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out d))
            return DateTime.MinValue;
        return d;
    }

    private static DateTime Local(DateTime utc, TimeZoneInfo zone)
    {
        return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), zone ?? TimeZoneInfo.Local);
    }
}
