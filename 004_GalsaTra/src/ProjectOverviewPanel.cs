/*
 * Turns a project's member roster and a server "since your last visit" reply into display text.
 * ProjectOverviewPanel filters the roster to active non-owner members, keeping one row per user
 * id, and builds from them a footer line of count and short names plus a tooltip of full names.
 * OverviewBrief fetches the brief through the replaceable Transport delegate, and Parse turns the
 * JSON into a Brief, dropping empty or zero items and capping list lengths. WithoutConversations
 * strips conversation items for a solo project, and Signature lets a caller skip repainting an
 * unchanged brief. The time and plans helpers render a Brief's fields as short local-time lines.
 */
using System;
using System.Collections.Generic;

namespace GalsaTra
{
    /// <summary>
    /// The Overview's "who has access" footer (0.8.824).
    ///
    /// Access is people first: the managers, by name, not a count of seats.
    /// The count still appears, but only when the sentence actually says
    /// something. With nobody else on the project "Only you" is the real
    /// answer, so it stays.
    ///
    /// Pure function of the member roster: no I/O, easy to test.
    /// </summary>
    internal sealed class ProjectOverviewPanel
    {
        /// <summary>
        /// AccessLine also returns this when the roster has rows but none of them is an active
        /// non-owner.
        /// </summary>
        internal const string OnlyYouText = "Only you have access";

        /// <summary>
        /// Only exactly 1 takes the singular: Plural(1, "manager", "managers") gives "1 manager",
        /// and any other count takes the plural form.
        /// </summary>
        private static string Plural(int n, string one, string many)
        {
            return n + " " + (n == 1 ? one : many);
        }

        /// <param name="members">every member row, ANY status</param>
        /// <returns>the Overview footer text; empty string = leave the line blank</returns>
        internal static string AccessLine(List<MembersClient.Member> members)
        {
            // A null list gives an empty string, while an empty list falls through to OnlyYouText,
            // so "not loaded" and "nobody else" stay distinct.
            if (members == null) { return ""; }   // not loaded: don't guess

            var act = ActiveMembers(members);
            if (act.Count == 0) { return OnlyYouText; }

            string names = string.Join(", ", ShortNames(act).ToArray());
            // A single member with any other role switches the whole line to the "team member"
            // wording, because every member must pass.
            bool managers = act.TrueForAll(delegate(MembersClient.Member m) {
                // The bar is "runs things", not MAINTAINER specifically: a
                // contributor counts as a manager too. Empty only on an older
                // server that omits the field; those are administrators.
                return m.Role == "MAINTAINER" || m.Role == "CONTRIBUTOR" ||
                       string.IsNullOrEmpty(m.Role);
            });
            // Two active maintainers with full names "Dev One" and "Dev Two" give "2 managers ·
            // Dev One, Dev Two", since their first words clash.
            return (managers ? Plural(act.Count, "manager", "managers")
                             : Plural(act.Count, "team member", "team members")) +
                   " · " + names;
        }

        /// <summary>
        /// Every active person, one per line, {Full Name} — for the tooltip, so
        /// the footer's compact form is never the only place the real reach is
        /// learnable.
        /// </summary>
        internal static string AccessTip(List<MembersClient.Member> members)
        {
            if (members == null) { return ""; }
            // The tooltip uses the same active, deduplicated set as the footer, in roster order,
            // so its line count matches the footer's number.
            var act = ActiveMembers(members);
            return string.Join("\n",
                act.ConvertAll(delegate(MembersClient.Member m) { return FullName(m); }).ToArray());
        }

        private static List<MembersClient.Member> ActiveMembers(List<MembersClient.Member> members)
        {
            // The set ignores case, so user ids that differ only in case count as one person, and
            // the first row for each id is kept.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            return members.FindAll(delegate(MembersClient.Member m) {
                // Because of the short-circuit, seen.Add only runs for a non-empty user id, so
                // rows without an id are never deduplicated. Status must be exactly "active", and
                // owners are always excluded.
                return m != null && m.Status == "active" &&
                       m.Role != "OWNER" &&
                       ((m.UserId ?? "").Length == 0 || seen.Add(m.UserId));
            });
        }

        private static string FullName(MembersClient.Member m)
        {
            // The name wins when non-empty, otherwise the e-mail, otherwise an empty string, and
            // the result passes through Sem.DisplayName in every case.
            return Sem.DisplayName(((m.Name ?? "").Length > 0) ? m.Name : (m.Email ?? ""));
        }

        /// <summary>
        /// First names, for the footer line.
        ///
        /// A name is cut at its first space; an e-mail address and a name
        /// without a space stay whole. An owner-set label wins over both. Two
        /// people sharing one short form would read as a duplicated row, so
        /// anything that's still ambiguous falls back to the FULL name.
        /// Exposed so the rules are testable without driving the panel.
        /// </summary>
        internal static List<string> ShortNames(List<MembersClient.Member> act)
        {
            // Both lists stay index-aligned with act, and the loop below reads full[i],
            // shortened[i] and act[i] together.
            var full = act.ConvertAll(delegate(MembersClient.Member m) { return FullName(m); });
            var shortened = full.ConvertAll(delegate(string n) {
                if (n.IndexOf('@') >= 0) { return n; }            // an email stays whole
                // A name is only cut when sp > 0, so a name starting with a space stays whole.
                // "Dev One" becomes "Dev".
                int sp = n.IndexOf(' ');
                return sp > 0 ? n.Substring(0, sp) : n;
            });

            var outN = new List<string>();
            for (int i = 0; i < shortened.Count; i++)
            {
                string s = shortened[i];
                string lab = (act[i].Label ?? "").Trim();
                // A labelled member skips the clash check, but its shortened name still stays in
                // the list that other members are compared against.
                if (lab.Length > 0) { outN.Add(Sem.DisplayName(lab)); continue; }  // owner's nickname wins
                // The count includes the current entry itself, so a count above 1 means another
                // member shares the short form, compared without regard to case.
                bool clash = shortened.FindAll(
                    delegate(string x) { return string.Equals(x, s, StringComparison.OrdinalIgnoreCase); }
                ).Count > 1;
                // On a clash only the colliding entries take the full name. In "Dev One, Dev Two,
                // Max", Max stays short.
                outN.Add(clash ? full[i] : s);
            }
            return outN;
        }
    }

    /// <summary>
    /// The Overview tab's "Overview brief" panel (0.8.824). Built and rendered
    /// in Workspace.cs; this class is the pure layer: the endpoint, the data
    /// contract, the parser, the copy and the time lines. No controls, no I/O
    /// of its own beyond the one read, so every rule is testable without a
    /// window or a network.
    ///
    /// The call is wrapped to swallow everything; null / OldServer / !Ok
    /// leaves the panel untouched.
    /// </summary>
    internal static class OverviewBrief
    {
        internal const string Endpoint  = "/coord/overview-brief.php";
        internal const int    MaxChanges = 5;
        internal const int    MaxFocus   = 2;

        internal const string AttentionCaption = "NEEDS YOUR ATTENTION";
        internal const string ChangesCaption   = "WHAT CHANGED";
        internal const string FocusCaption     = "CURRENT FOCUS";
        internal const string UpToDate         = "You're up to date.";
        internal const string UpToDateDetail   =
            "No decisions, blockers or conversations need your attention.";
        // A solo project has no conversations to mention.
        internal const string UpToDateDetailSolo =
            "No decisions or blockers need your attention.";
        internal const string ViewText         = "View";
        internal const string ViewActivity     = "View activity";
        internal const string ViewPlanning     = "View planning";
        internal const string LoadingText      = "Reading what changed since your last visit\x2026";

        /// <summary>
        /// A copy of the brief with its Conversations items removed (0.8.832:
        /// a solo project gets no Conversations tab, no Conversations rail row
        /// and no Conversations items). Pure: fabricates no data and reports
        /// no count.
        /// </summary>
        internal static Brief WithoutConversations(Brief b)
        {
            // A null brief gives null, which keeps the "null leaves the panel untouched" rule for
            // callers.
            if (b == null) { return null; }
            Func<Target, bool> conv = delegate(Target t) {
                // A null target is never treated as a conversation, so items without a target are
                // always kept.
                return t != null && TabOf(t.Tab) == WsTab.Syndication;
            };

            // Scalar fields are copied one by one. The lists built below by FindAll are new lists,
            // but they hold the same item objects as the input.
            var o = new Brief
            {
                Ok = b.Ok, OldServer = b.OldServer,
                Error = b.Error, Code = b.Code,
                SinceUtc = b.SinceUtc, NowUtc = b.NowUtc, FirstVisit = b.FirstVisit,
                UpToDate = b.UpToDate, MeaningfulCount = b.MeaningfulCount,
                InProgress = b.InProgress, Blocked = b.Blocked, Solo = b.Solo
            };
            o.Attention = b.Attention.FindAll(delegate(AttentionItem a) { return !conv(a.Target); });
            o.Changes   = b.Changes.FindAll(delegate(Change c) { return !conv(c.Target); });
            o.Focus     = b.Focus.FindAll(delegate(FocusItem f) { return !conv(f.Target); });
            // Conversations were all this project had: the rest counts as
            // nothing the user must attend to. Kept true if the server said so.
            if (o.Attention.Count == 0 && o.Changes.Count == 0) { o.UpToDate = true; }
            return o;
        }

        /// <summary>Fetch signed in as the IPC user. null on any failure.</summary>
        internal static Brief Get(string bearer, string site)
        {
            // If the transport throws, r stays null and Parse still runs on it, so the caller gets
            // whatever Parse makes of a missing response.
            ApiResponse r = null;
            try
            {
                r = Transport("/coord/overview-brief.php" +
                              "?site_name=" + Uri.EscapeDataString(site ?? ""), bearer);
            }
            catch { /* offline: no panel */ }
            var b = Parse(r);
            // §3.5a (0.8.831). Cached, not latched: the gate learns the solo flag
            // from every successful brief.
            if (b != null && b.Ok) { ConversationsGate.NoteServer(site, b.Solo); }
            return b;
        }

        /// <summary>
        /// This is a writable static field, so any code can swap the network call for another
        /// delegate with the same signature.
        /// </summary>
        internal static Func<string, string, ApiResponse> Transport =
            delegate(string path, string bearer) { return RemoteApi.GetJson(path, bearer, 20000); };

        /// <summary>
        /// Pure contract parser, exposed for tests:
        ///   { ok:true, data:{ since_utc, now_utc, since_label_hint:"use_last_seen_at"|"first_visit",
        ///     up_to_date:bool,
        ///     attention:[{kind:"decision_awaiting_reply"|"blocker"|"conversation_reply",
        ///                 text, count?, target:{tab,filter,id}}],
        ///     changes:[{utc, kind, headline, detail?, by_label, target:{tab,filter?,id?}}],
        ///     focus:[{title, target:{tab:"planning",filter:"in_progress",id?},
        ///             line?,code:"release_palette_runs"|"stale_in_progress"}],
        ///     meaningful_count:int,
        ///     plans_summary:{in_progress:int,blocked:int} } }
        /// </summary>
        internal static Brief Parse(ApiResponse r)
        {
            var b = new Brief();
            string err, code;
            // On failure the brief carries the error, the code and the old-server check, and Ok
            // stays false.
            var o = WsJson.Data(r, out err, out code);
            if (o == null)
            {
                b.Error = err; b.Code = code;
                b.OldServer = SyndicationClient.IsOldServer(r);
                return b;
            }
            // §3.9: KnownGood's success-only store keeps the unwrapped payload.
            if (!o.ContainsKey("since_utc") && r != null)
            {
                var raw = MiniJson.ParseObject(r.RawBody ?? "");
                if (raw != null && raw.ContainsKey("since_utc")) { o = raw; }
            }
            // Refuse a valid object that is simply not a brief, rather than
            // showing it as a reassuring but wrong "up to date".
            if (!o.ContainsKey("since_utc") && !o.ContainsKey("changes") && !o.ContainsKey("attention"))
            {
                b.Error = "The server did not send the brief."; b.Code = "no_brief"; return b;
            }

            b.SinceUtc = WsJson.Utc(MiniJson.Str(o, "since_utc"));
            b.NowUtc = WsJson.Utc(MiniJson.Str(o, "now_utc"));
            // Any hint other than "first_visit" (case ignored), including a missing one, means a
            // normal returning visit.
            b.FirstVisit = string.Equals(MiniJson.Str(o, "since_label_hint"), "first_visit",
                                         StringComparison.OrdinalIgnoreCase);

            var att = MiniJson.Arr(o, "attention");
            if (att != null)
            {
                foreach (var av in att)
                {
                    // Entries that are not JSON objects are skipped silently, so one malformed
                    // item does not fail the whole brief.
                    var d = av as Dictionary<string, object>; if (d == null) { continue; }
                    var item = new AttentionItem
                    {
                        Kind = MiniJson.Str(d, "kind"),
                        Text = Clean(MiniJson.Str(d, "text")),
                        Count = WsJson.NInt(d, "count"),
                        Target = ParseTarget(MiniJson.Obj(d, "target"))
                    };
                    if (item.Text.Length == 0) { continue; }
                    // A missing count (null) is kept; only an explicit zero or negative count
                    // drops the item.
                    if (item.Count.HasValue && item.Count.Value <= 0) { continue; }   // "0 blockers" never shows
                    b.Attention.Add(item);
                }
            }
            var changes = MiniJson.Arr(o, "changes");
            if (changes != null)
            {
                foreach (var cv in changes)
                {
                    var d = cv as Dictionary<string, object>; if (d == null) { continue; }
                    // The cap is checked before an item is built, so entries skipped for an empty
                    // headline do not use a slot. At most five items are kept.
                    if (b.Changes.Count >= MaxChanges) { break; }   // cap client-side as well
                    var item = new Change
                    {
                        Utc = WsJson.Utc(MiniJson.Str(d, "utc")),
                        Kind = MiniJson.Str(d, "kind"),
                        Headline = Clean(MiniJson.Str(d, "headline")),
                        Detail = Clean(MiniJson.Str(d, "detail")),
                        By = Clean(MiniJson.Str(d, "by_label")),
                        Target = ParseTarget(MiniJson.Obj(d, "target"))
                    };
                    if (item.Headline.Length == 0) { continue; }
                    b.Changes.Add(item);
                }
            }
            var focus = MiniJson.Arr(o, "focus");
            if (focus != null)
            {
                foreach (var fv in focus)
                {
                    var d = fv as Dictionary<string, object>; if (d == null) { continue; }
                    // Same pattern as changes: titleless entries do not count, and at most two
                    // focus items are kept.
                    if (b.Focus.Count >= MaxFocus) { break; }   // cap at two
                    var item = new FocusItem
                    {
                        Code = Clean(MiniJson.Str(d, "code")),
                        Title = Clean(MiniJson.Str(d, "title")),
                        Line = Clean(MiniJson.Str(d, "line")),
                        Target = ParseTarget(MiniJson.Obj(d, "target"))
                    };
                    if (item.Title.Length == 0) { continue; }
                    b.Focus.Add(item);
                }
            }
            // A missing count becomes 0 and a negative one is clamped to 0, so ChangesMeta never
            // sees a negative number.
            b.MeaningfulCount = Math.Max(0, WsJson.NInt(o, "meaningful_count") ?? 0);
            var ps = MiniJson.Obj(o, "plans_summary");
            if (ps != null)
            {
                b.InProgress = WsJson.NInt(ps, "in_progress");
                b.Blocked = WsJson.NInt(ps, "blocked");
                // A negative plan count becomes null ("unknown") rather than zero, so PlansLine
                // can tell it apart from a real 0.
                if (b.InProgress.HasValue && b.InProgress.Value < 0) { b.InProgress = null; }
                if (b.Blocked.HasValue && b.Blocked.Value < 0) { b.Blocked = null; }
            }
            object utv;
            // A real JSON boolean from the server wins. Otherwise the flag is derived after
            // filtering, e.g. no attention items and one change gives false.
            b.UpToDate = (o.TryGetValue("up_to_date", out utv) && (utv is bool))
                         ? (bool)utv
                         : (b.Attention.Count == 0 && b.Changes.Count == 0);
            b.Solo = ConversationsGate.Flag(o);

            // Ok is set only after every section parsed, and only this path sets it to true.
            b.Ok = true;
            return b;
        }

        private static string Clean(string s)
        {
            // Line breaks become spaces before the trim, so "a\r\nb" becomes "a  b" with two
            // spaces, and null becomes "".
            return (s ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
        }

        private static Target ParseTarget(Dictionary<string, object> o)
        {
            // A missing target gives an empty Target rather than null, so later code can read Tab,
            // Filter and Id directly.
            if (o == null) { return new Target(); }
            return new Target
            {
                Tab = (MiniJson.Str(o, "tab") ?? "").Trim().ToLowerInvariant(),
                Filter = (MiniJson.Str(o, "filter") ?? "").Trim(),
                Id = (MiniJson.Str(o, "id") ?? "").Trim()
            };
        }

        internal sealed class Target
        {
            /// <summary>
            /// All three fields start as empty strings, so a Target built by the object initializer
            /// alone never holds null.
            /// </summary>
            public string Tab = "", Filter = "", Id = "";
            internal static Target Of(string tab) { return new Target { Tab = tab ?? "" }; }
        }
        internal sealed class AttentionItem
        {
            public string Kind = "", Text = "";
            public int? Count;
            public Target Target = new Target();
        }
        internal sealed class Change
        {
            /// <summary>
            /// DateTime.MinValue marks "no time", and TimeLine renders it as an empty string.
            /// </summary>
            public DateTime Utc = DateTime.MinValue;
            public string Kind = "", Headline = "", Detail = "", By = "";
            public Target Target = new Target();
        }
        internal sealed class FocusItem
        {
            public string Code = "", Title = "", Line = "";
            public Target Target = new Target();
        }
        /// <summary>
        /// When Ok is false, only Error, Code and OldServer carry meaning; the lists stay empty.
        /// </summary>
        internal sealed class Brief
        {
            public bool Ok;
            public bool OldServer;
            public string Error = "", Code = "";
            public DateTime SinceUtc = DateTime.MinValue, NowUtc = DateTime.MinValue;
            public bool FirstVisit;
            public bool UpToDate;
            public List<AttentionItem> Attention = new List<AttentionItem>();
            public List<Change> Changes = new List<Change>();
            public List<FocusItem> Focus = new List<FocusItem>();
            public int MeaningfulCount;
            public int? InProgress, Blocked;
            public bool? Solo;          // solo project: no Conversations tab, row or items (0.8.831)
        }

        /// <summary>
        /// A change-detection key over the fields that change what the panel
        /// paints. Deliberately opaque: two briefs with the same key render
        /// identically, so the panel skips the rebuild on a re-fetch that
        /// brought nothing new. Local time-of-day is a pure function of the
        /// instants already in the key, so it needs no bucket.
        /// </summary>
        internal static string Signature(Brief b)
        {
            // A null brief gives an empty key, which differs from the key of any real brief
            // because every real key contains separators.
            if (b == null) { return ""; }
            var sb = new System.Text.StringBuilder();
            // Fields are joined with '|' and each record ends with a separator character, so
            // adjacent records cannot run together.
            sb.Append(b.SinceUtc.Ticks).Append('|').Append(b.FirstVisit).Append('|')
              .Append(b.UpToDate).Append('|').Append(b.MeaningfulCount).Append('|')
              .Append(b.InProgress).Append('|').Append(b.Blocked).Append('\x1E');
            foreach (var a in b.Attention) { sb.Append(a.Kind).Append('|').Append(a.Text).Append('|').Append(TargetKey(a.Target)).Append('\x1E'); }
            foreach (var c in b.Changes) { sb.Append(c.Utc.Ticks).Append('|').Append(c.Kind).Append('|').Append(c.Headline).Append('|').Append(c.Detail).Append('|').Append(TargetKey(c.Target)).Append('\x1E'); }
            foreach (var f in b.Focus) { sb.Append(f.Code).Append('|').Append(f.Title).Append('|').Append(f.Line).Append('|').Append(TargetKey(f.Target)).Append('\x1E'); }
            return sb.ToString();
        }

        internal static string TargetKey(Target t)
        {
            // The three parts are joined with '/', so a target with tab "planning", filter
            // "in_progress" and no id gives "planning/in_progress/".
            return t == null ? "" : (t.Tab + "/" + t.Filter + "/" + t.Id);
        }

        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        private static DateTime Local(DateTime utc)
        {
            // SpecifyKind forces the value to be read as UTC whatever Kind it carried, so
            // ToLocalTime always converts.
            return DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime();
        }
        private static string Day(DateTime local, DateTime nowLocal)
        {
            // The invariant culture keeps English month abbreviations whatever the user's locale;
            // the year appears only when it differs from the current one.
            return local.ToString(local.Year == nowLocal.Year ? "d MMM" : "d MMM yyyy", Inv);
        }

        /// <summary>"Since your last visit · today at 11:05" (or a day form, or "Since 1 Jun (first visit)").</summary>
        internal static string SinceLine(Brief b, DateTime nowLocal)
        {
            // With no usable instant the line falls back to the plain phrase without any time.
            if (b == null || b.SinceUtc == DateTime.MinValue) { return "Since your last visit"; }
            DateTime since = Local(b.SinceUtc);
            // A first visit shows only the day, with no clock time.
            if (b.FirstVisit) { return "Since " + Day(since, nowLocal) + " (first visit)"; }
            string clock = since.ToString("HH:mm", Inv);
            // Both sides are compared by calendar date, so a visit just before midnight yesterday
            // reads "yesterday", not "today".
            if (since.Date == nowLocal.Date) { return "Since your last visit · today at " + clock; }
            if (since.Date == nowLocal.Date.AddDays(-1)) { return "Since your last visit · yesterday at " + clock; }
            // An older visit reads as the day, then a comma and the time, e.g. "Since 2 Jun,
            // 09:30" within the current year.
            return "Since " + Day(since, nowLocal) + ", " + clock;
        }

        /// <summary>One change's meta: "Today 11:05", "Yesterday 17:40", "2 Jun 09:30".</summary>
        internal static string TimeLine(DateTime utc, DateTime nowLocal)
        {
            // A change without a parsed time gets no meta line at all.
            if (utc == DateTime.MinValue) { return ""; }
            DateTime t = Local(utc);
            string clock = t.ToString("HH:mm", Inv);
            // A change at 11:05 today gives "Today 11:05", and one at 17:40 the day before gives
            // "Yesterday 17:40".
            if (t.Date == nowLocal.Date) { return "Today " + clock; }
            if (t.Date == nowLocal.Date.AddDays(-1)) { return "Yesterday " + clock; }
            return Day(t, nowLocal) + " " + clock;
        }

        internal static string ChangesMeta(Brief b, DateTime nowLocal)
        {
            // A count of zero gives an empty string, so no meta line appears.
            if (b == null || b.MeaningfulCount <= 0) { return ""; }
            string n = b.MeaningfulCount + (b.MeaningfulCount == 1 ? " meaningful change" : " meaningful changes");
            // The "since" wording needs both a first visit and a known start instant; otherwise
            // the generic "while you were away" wording is used.
            return b.FirstVisit && b.SinceUtc != DateTime.MinValue
                ? n + " since " + Day(Local(b.SinceUtc), nowLocal)
                : n + " while you were away";
        }

        internal static string PlansLine(int? inProgress, int? blocked)
        {
            if (!inProgress.HasValue && !blocked.HasValue) { return ""; }
            // A missing side counts as 0 here, but both missing gives the empty line above.
            int ip = inProgress ?? 0, bl = blocked ?? 0;
            // For example (3, 1) gives "3 plans in progress · 1 blocked", (0, null) gives "No
            // plans in progress", and (null, 2) gives "No plans in progress · 2 blocked".
            var s = (ip == 0 ? "No plans " : (ip + (ip == 1 ? " plan " : " plans "))) + "In progress".ToLowerInvariant();
            return bl > 0 ? s + " · " + bl + " " + "Blocked".ToLowerInvariant() : s;
        }

        /// <summary>
        /// The target tab of a "View" link. Conversations maps to the
        /// Conversations tab; unknown tabs fall back to Overview.
        /// </summary>
        internal static WsTab TabOf(string tab)
        {
            // Input is trimmed and lowercased first, so case and spaces don't matter. Several
            // names map to the same tab, and null or unknown values map to Overview.
            switch ((tab ?? "").Trim().ToLowerInvariant())
            {
                case "planning":   return WsTab.Planning;
                case "environment": return WsTab.Environment;
                case "connections": return WsTab.Connections;
                case "conversations":
                case "syndication": return WsTab.Syndication;
                case "managers":   return WsTab.Collaborators;
                case "activity":   return WsTab.Activity;
                case "insights":
                case "statistics": return WsTab.Statistics;
                default:           return WsTab.Overview;
            }
        }
    }
}
