/*
 * Turns the server's plan, rule and suggestion records into the words the planning and context
 * pages show, and holds those pages' fixed strings. Server tokens for status, priority,
 * environment and category are trimmed, often upper-cased, and looked up in parallel key and label
 * arrays. When a token is unknown, underscores become spaces and only the first letter is
 * capitalised. Dates arrive as ISO strings, which Utc parses to UTC with DateTime.MinValue meaning
 * absent, and Local shows them in the Zone time zone. Bylines and tooltips collect their parts in
 * a list and join them, so a missing name or date simply drops its part.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace GalsaTra.App.Areas.Manifest
{
    // Every user-facing string and the value formatting for the project's plans and rules. Pure (no
    // Avalonia, no HTTP): the pages build their pixels on top of it. The words (plan, active, rule,
    // completed) stay the server's.
    internal static class ManifestText
    {
        // The time zone dates are shown in; when it is not set, the machine's local time is used.
        public static TimeZoneInfo Zone;

        /// <summary>
        /// Converts a server UTC time for display. SpecifyKind marks the value as UTC first,
        /// because ConvertTimeFromUtc rejects a Local-kind input. When Zone is null, ToLocalTime
        /// uses the machine's zone instead. Zone is a shared static, so setting it changes every
        /// date this class formats from then on.
        /// </summary>
        private static DateTime Local (DateTime utc)
        {
            return Zone != null ? TimeZoneInfo.ConvertTimeFromUtc (DateTime.SpecifyKind (utc, DateTimeKind.Utc), Zone)
                                : utc.ToLocalTime ();
        }

        /// <summary>
        /// A fixed culture for the date patterns below, so month abbreviations stay English
        /// whatever the machine's culture is.
        /// </summary>
        public static readonly CultureInfo En = CultureInfo.GetCultureInfo ("en-US");

        public const string PlanHeading = "Plan what's next";
        public const string PlanSubtitle = "What we are working on now and what comes next.";

        public const string ContextSubtitle =
            "What every agent receives when it opens this project: the rules people write, which always apply " +
            "in every environment, and what the agents learned while working, which is experience, not a rule.";

        public const string NewRuleTitle = "New rule";
        public const string EditRuleTitle = "Edit rule";

        public const string CopyRulesText = "Copy rules";
        public const string CopiedRulesText = "Copied";

        public const string TryAgain = "Try again";
        public const string SignInToChange = "Sign in to GalsaTra to change this page.";
        public const string SignInToVote = "Sign in to GalsaTra to vote on plans.";

        /// <summary>
        /// Any kind other than Plan gets the context wording. Every PlanKind choice in this class
        /// makes the same two-way test.
        /// </summary>
        public static string PageTitle (PlanKind k)
        {
            return k == PlanKind.Plan ? "Planning" : "Context";
        }

        public static string ContextHeading
        {
            get { return "Context"; }
        }

        public static string PrimaryText (PlanKind k)
        {
            return k == PlanKind.Plan ? "Add plan" : "Add rule";
        }

        public static string RuleEditorTitle (bool existing)
        {
            return existing ? EditRuleTitle : NewRuleTitle;
        }

        /// <summary>
        /// Zero or a negative count shows the bare title. For example, 0 gives Suggestions and 3
        /// gives Suggestions · 3.
        /// </summary>
        public static string SuggestionsText (int n)
        {
            return n <= 0 ? SuggestionsTitle : "Suggestions · " + n.ToString ();
        }

        public static string SearchPlaceholder (PlanKind k)
        {
            return k == PlanKind.Plan ? "Search the planning" : "Search the context";
        }

        /// <summary>
        /// The shared noun for the loading, error and sign-in sentences below. For example,
        /// LoadingText for a plan reads Loading the planning...
        /// </summary>
        public static string What (PlanKind k)
        {
            return k == PlanKind.Plan ? "planning" : "context";
        }

        public static string LoadingText (PlanKind k)
        {
            return "Loading the " + What (k) + "...";
        }

        public static string LoadErrorTitle (PlanKind k)
        {
            return "Couldn't load the " + What (k);
        }

        public static string SignInToRead (PlanKind k)
        {
            return "Sign in to GalsaTra to read the " + What (k) + " of this project.";
        }

        // The words an empty group shows. "No completed plans" reads as "we never finished
        // anything", which is wrong: the page promises that a plan an agent completes stays here.
        public static readonly string[] EmptyHints = new string[]
            { "Nothing in progress right now.",
              "Nothing completed yet. When an agent completes a plan it stays here as history." };

        // The promise above says that plans and rules never disappear. Removing them is still
        // possible, for the things that were added by mistake, and each removal is recorded in the
        // project journal.
        public const string NothingPlanned = "Nothing planned yet";
        public const string NothingPlannedText =
            "Add future work with Add plan, so agents know where the project is going: a module to build, " +
            "a migration, something to retire.";
        public const string NoMatchText = "Nothing matches your search.";
        public const string NothingBlocked = "Nothing is blocked.";
        public const string NothingHere = "Nothing here.";
        public const string BlockedClearText = "Clear";

        public const string EmptyRulesText =
            "No rules yet. Add one: agents follow it before every change, in every environment.";
        public const string EmptyContextText =
            "Nothing in the context yet. Add a rule: agents follow it before every change, in every environment. " +
            "What the agents learn appears here when they finish a session on this project.";
        public const string DescriptionCaption = "Description";
        public const string ByLineCaption = "Proposed by";
        public const string RuleTextCaption = "Rule";
        public const string AlwaysAppliesText = "Always applies · no approval needed";
        public const string RuleWrittenBy = "Written by";
        public const string CopiedRulesFailed = "The rules could not be copied: the clipboard is busy. Try again.";
        public const string RemovedText = "Removed.";
        public const string SuggestionsTitle = "Suggestions";
        public const string PlanDrawerTitle = "Plan";
        public const string SuggestionsIntro =
            "Possible next steps for this project, with the reason and the evidence. " +
            "A suggestion becomes a plan only when you save it.";
        public const string SuggestionsWorking = "Looking for suggestions...";
        public const string SuggestionsNotLoaded = "Suggestions are not loaded yet.";
        public const string SuggestionsNone = "No suggestions right now. GalsaTra looks again when the project changes.";
        public const string DismissWithoutReason = "Dismiss without a reason";
        // The dismissed reasons: four fixed words, chosen in this order, the first one default.
        public static readonly string[] DismissReasons = new string[] { "Not relevant", "Already done", "Not now", "It is wrong" };
        public const string RefreshSuggestions = "Refresh suggestions";
        public const string RuleDrawerTitle = "Rule";
        public const string PlanSaved = "Plan saved.";
        public const string PlanFromSuggestionAdded = "Suggestion added as a plan. Agents receive it before every change on this project.";
        public const string PlanAdded = "Plan added. Agents receive it before every change on this project.";
        public const string RuleSaved = "Rule saved. Agents follow it from now on.";
        public const string RuleAdded = "Rule added. It applies from now on: agents follow it before every change, in every environment.";
        public const string PlanTitleHint = "A short sentence, e.g. Move sessions to the database";
        public const string RuleTitleHint = "A short sentence, e.g. Never change the payment module by hand";
        public const string PlanInProgressLabel = "In progress";
        public const string PlanCompletedLabel = "Completed";
        public const string PlanBlockedLabel = "Blocked";
        /// <summary>
        /// The environment key that means staging and production together. PlanAppliesTerms and
        /// PlanAppliesMatches test for it specially.
        /// </summary>
        public const string PlanAppliesDefault = "BOTH";
        public const string PlanAppliesNotSet = "Not set";
        public const string PlanAllEnvironments = "All environments";
        public const string PlanAppliesCaption = "Applies to";
        /// <summary>
        /// PriorityKey maps a blank priority and NORMAL to this key, and PriorityMeta shows nothing
        /// for it.
        /// </summary>
        public const string PriorityDefault = "MEDIUM";
        public const string PlanNoCategory = "No category";
        public const string PlanDefaultCategory = "FEATURE";

        // The planning states beyond in-progress: they stay on the server as history, under a
        // collapsed Completed group, and the plan an agent completes is one of them.
        public static readonly string[] PlanInProgressStates = new string[] { "ACTIVE", "PLANNED", "IDEA", "BLOCKED" };
        /// <summary>
        /// Parallel to PlanClosedLabels: entry i here is shown as entry i there, so both arrays
        /// must change together.
        /// </summary>
        public static readonly string[] PlanClosedStates = new string[] { "COMPLETED", "SUPERSEDED", "ABANDONED" };
        public static readonly string[] PlanClosedLabels = new string[] { "Completed", "Superseded", "Abandoned" };

        // The word a Planning group header uses for its state. The client passes the keys through;
        // what a key means is decided here.
        public static string GroupLabel (string status)
        {
            // PlanStateLabel returns its input unchanged only for a status it does not know. So a
            // label that equals the input and is already upper case marks an unknown server token.
            // Known states, blanks and mixed-case unknowns are returned as they are.
            var label = PlanStateLabel (status);
            if (label.Length == 0 || label != (status ?? "") || label.ToUpperInvariant () != label) return label;
            // A state the client does not know, spelled as the server spells states: readable.
            var words = label.Replace ('_', ' ').ToLowerInvariant ();
            // Example: ON_HOLD becomes on hold and then On hold. The label cannot be empty here,
            // because the empty case returned above.
            return char.ToUpperInvariant (words[0]) + words.Substring (1);
        }

        public static readonly string[] PlanFilterLabels = new string[] { "In progress", "Completed" };

        public static string BlockedFilterText (int n)
        {
            // Invariant formatting keeps the digits independent of the machine's culture. For
            // example, 4 gives Blocked (4).
            return "Blocked (" + n.ToString (CultureInfo.InvariantCulture) + ")";
        }

        public static string GroupHeaderText (string label, int count)
        {
            return label + " · " + count.ToString (CultureInfo.InvariantCulture);
        }

        public static string StatusMenuText (string filter, string[] keys, string[] labels)
        {
            // keys and labels are parallel arrays, and a null filter is searched as an empty
            // string. A filter that is not among the keys falls back to the first label, so labels
            // needs at least one entry.
            var i = Array.IndexOf (keys, filter ?? "");
            return "Status: " + (i >= 0 ? labels[i] : labels[0]);
        }

        // Who a plan applies to. Three open words on the server; the same three filter words.
        public static readonly string[] PlanAppliesTo = new string[] { "STAGING", "PRODUCTION", "BOTH" };
        /// <summary>
        /// In the same order as PlanAppliesTo, because PlanAppliesLabel looks labels up by index.
        /// </summary>
        public static readonly string[] PlanAppliesLabels = new string[] { "Staging", "Production", "Both" };
        /// <summary>
        /// Only the two concrete environments, without BOTH.
        /// </summary>
        public static readonly string[] RuleLists = new string[] { "STAGING", "PRODUCTION" };

        public const string PlanCategoryCaption = "Category";
        public const string PlanAllCategories = "All categories";

        /// <summary>
        /// Parallel to PlanCategoryLabels by index. PlanCategoryLabel searches these keys
        /// case-sensitively.
        /// </summary>
        public static readonly string[] PlanCategories = new string[]
            { "FEATURE", "IMPROVEMENT", "BUG_FIX", "SECURITY", "PERFORMANCE", "INFRASTRUCTURE",
              "INTEGRATION", "DATA", "UI_UX", "REFACTORING", "DOCUMENTATION", "COMPLIANCE" };
        public static readonly string[] PlanCategoryLabels = new string[]
            { "Feature", "Improvement", "Bug fix", "Security", "Performance", "Infrastructure",
              "Integration", "Data & database", "UI & UX", "Refactoring & tech debt", "Documentation", "Compliance & legal" };

        public const string GalsaTraLabel = "GalsaTra";
        public const string AgentMarker = "agent";
        public const string LastChangedCaption = "Last changed";
        public static string RemoveTitle (PlanKind k)
        {
            return k == PlanKind.Plan ? "Remove from planning" : "Remove rule";
        }

        // What a person sees when removing a plan, with the rule that keeps a finished plan from
        // ever disappearing: no agent is made to leave the work undone.
        public static string RemoveBody (PlanKind k, PlanItem r)
        {
            // The tip about finished work is added only for a plan that is not a target and whose
            // status ManifestProtocol.Bucket does not place in ARCHIVE. Rules and archived plans
            // never get it.
            var donetip = k == PlanKind.Plan && !r.IsTarget && ManifestProtocol.Bucket (r.Status) != "ARCHIVE"
                ? "\n\nIf the work is done, do not remove it: the agent that finishes it marks it Completed, and it stays as history."
                : "";
            // The title is quoted on its own line, and blank lines separate the parts. The tip,
            // when present, already starts with its own blank line.
            return "\"" + r.Title + "\"\n\n" + (k == PlanKind.Plan
                ? "Agents will no longer receive it."
                : "Agents will no longer follow it.") + " Its history stays in the project journal." + donetip;
        }

        public static string SuggestionDismissFailed (string err)
        {
            return "The suggestion was not dismissed: " + err;
        }

        // In-progress and completed derived from the server's status for the page and the drawer.
        public static bool PlanInProgress (string status)
        {
            // The status is trimmed and upper-cased before the lookup, so " active " counts.
            // BLOCKED is in the list, so a blocked plan also counts as in progress. A null status
            // reads as empty and is not in progress.
            return Array.IndexOf (PlanInProgressStates, (status ?? "").Trim ().ToUpperInvariant ()) >= 0;
        }

        public static string PlanStateLabel (string status)
        {
            var s = (status ?? "").Trim ().ToUpperInvariant ();
            // BLOCKED is checked before PlanInProgress because it is also an in-progress state,
            // and would otherwise read In progress.
            if (s == "BLOCKED") return PlanBlockedLabel;
            if (PlanInProgress (s)) return PlanInProgressLabel;
            var i = Array.IndexOf (PlanClosedStates, s);
            // An unknown status comes back exactly as passed, untrimmed and in its own case, which
            // is what GroupLabel uses to detect unknown tokens. A null status gives an empty
            // string.
            return i >= 0 ? PlanClosedLabels[i] : status ?? "";
        }

        public static string PlanAppliesLabel (string key)
        {
            var k = (key ?? "").Trim ().ToUpperInvariant ();
            // A blank key gives an empty label, which also keeps the w[0] read below from meeting
            // an empty string.
            if (k.Length == 0) return "";
            var i = Array.IndexOf (PlanAppliesTo, k);
            if (i >= 0) return PlanAppliesLabels[i];
            // Anything else: readable instead of the raw token.
            var w = k.Replace ('_', ' ').ToLowerInvariant ();
            // Example: DEV_BOX is not a known key and reads Dev box.
            return char.ToUpperInvariant (w[0]) + w.Substring (1);
        }

        // What BOTH means, written out where room allows: BOTH includes staging and production,
        // and its badge reading as production alone is what people misread.
        public static string PlanAppliesTerms (string key)
        {
            // The key is compared, not the label, so only BOTH (in any case, with any padding)
            // gains the suffix. For example, both gives Both Staging and Production, while staging
            // stays Staging.
            var label = PlanAppliesLabel (key);
            return (key ?? "").Trim ().ToUpperInvariant () == PlanAppliesDefault
                ? label + " " + "Staging and Production"
                : label;
        }

        // Whether a plan belongs under an environment filter: no filter takes everything, the BOTH
        // filter takes only BOTH, and any other filter also takes the plans that apply to both.
        public static bool PlanAppliesMatches (string appliesTo, string filter)
        {
            // Both sides are trimmed and upper-cased, so case and padding never decide a match.
            var f = (filter ?? "").Trim ().ToUpperInvariant ();
            var a = (appliesTo ?? "").Trim ().ToUpperInvariant ();
            if (f.Length == 0) return true;
            // Examples: the STAGING filter takes STAGING and BOTH plans, and the BOTH filter takes
            // only BOTH plans. A plan with a blank environment is taken only when there is no
            // filter.
            if (f == PlanAppliesDefault) return a == PlanAppliesDefault;
            return a == f || a == PlanAppliesDefault;
        }

        public static string AppliesFilterText (string filter)
        {
            // A null or empty filter reads All environments. A filter of only spaces goes to
            // PlanAppliesLabel and comes back as an empty string.
            return string.IsNullOrEmpty (filter) ? PlanAllEnvironments : PlanAppliesLabel (filter);
        }

        // Blank or NORMAL reads as the same as MEDIUM, the word the client writes when nobody says
        // otherwise, so those items are not forced to carry one.
        public static string PriorityKey (string priority)
        {
            var p = (priority ?? "").Trim ().ToUpperInvariant ();
            // Any other word is returned upper-cased, so high and HIGH give the same key.
            return p.Length == 0 || p == "NORMAL" ? PriorityDefault : p;
        }

        private static string PriorityLabel (string priority)
        {
            var p = PriorityKey (priority);
            // MEDIUM is shown as Normal. p is never empty here, because PriorityKey turns a blank
            // priority into MEDIUM. An unknown key such as URGENT_FIX reads Urgent fix.
            switch (p)
            {
                case "HIGH": return "High";
                case "MEDIUM": return "Normal";
                case "LOW": return "Low";
                case "CRITICAL": return "Critical";
                default:
                    var w = p.Replace ('_', ' ').ToLowerInvariant ();
                    return char.ToUpperInvariant (w[0]) + w.Substring (1);
            }
        }

        // What a plan card reads about its priority: MEDIUM is the word the client writes when
        // nobody says otherwise, and a card full of a default means nothing.
        public static string PriorityMeta (string priority)
        {
            var p = PriorityKey (priority);
            if (p == PriorityDefault) return "";
            // CRITICAL stands alone, without the word priority. For example, HIGH gives High
            // priority, LOW gives Low priority and CRITICAL gives Critical.
            return p == "CRITICAL" ? "Critical" : PriorityLabel (p) + " priority";
        }

        // The word a card shows by its type: the server tokens stay where agents and the API meet
        // them, and a card reading FEATURE is jargon that means nothing on it.
        public static string PlanCategoryLabel (string key)
        {
            // The key is only trimmed, not upper-cased, so the lookup is case-sensitive. A
            // lowercase bug_fix misses the table and goes through the fallback below, which still
            // reads Bug fix.
            var k = (key ?? "").Trim ();
            if (k.Length == 0) return "";
            var i = Array.IndexOf (PlanCategories, k);
            if (i >= 0) return PlanCategoryLabels[i];
            // A category chosen from other tooling, spelled as the server spells categories:
            // readable, never the raw tokens.
            var w = k.Replace ('_', ' ').ToLowerInvariant ();
            return char.ToUpperInvariant (w[0]) + w.Substring (1);
        }

        public static string CategoryFilterText (string category)
        {
            // Same pattern as AppliesFilterText: a null or empty category means no category filter
            // is set.
            return string.IsNullOrEmpty (category) ? PlanAllCategories : PlanCategoryLabel (category);
        }

        // The words the filtered screen says instead of "no results" alone, so a person is not sent
        // back to a list that does not exist: nothing in progress and a type blocked never means
        // there is nothing in the project.
        public static string EmptyFiltered (string category, string applies, string filterLabel)
        {
            // Each filter adds its words only when it is set. For example, category SECURITY,
            // applies STAGING and filterLabel Completed give No Security plans completed for
            // Staging. filterLabel must not be null, because its Length is read directly.
            var what = string.IsNullOrEmpty (category) ? "" : CategoryFilterText (category) + " ";
            var targets = string.IsNullOrEmpty (applies) ? "" : " for " + AppliesFilterText (applies);
            return "No " + what + "plans" + (filterLabel.Length > 0 ? " " + filterLabel.ToLowerInvariant () : "") + targets + ".";
        }

        // A text on one line: line breaks become spaces, the ends are trimmed.
        public static string OneLine (string s)
        {
            // \r and \n are replaced separately, so a Windows line break becomes two spaces inside
            // the text. Only the ends are trimmed.
            return (s ?? "").Replace ("\r", " ").Replace ("\n", " ").Trim ();
        }

        // An ISO time from the server as UTC; MinValue when it is missing or unreadable.
        public static DateTime Utc (string iso)
        {
            DateTime d;
            // AssumeUniversal reads a string without an offset as UTC, and AdjustToUniversal
            // converts one with an offset to UTC, so the result always has Kind Utc. MinValue is
            // the missing-date marker that every caller here tests before formatting.
            if (string.IsNullOrEmpty (iso) || !DateTime.TryParse (iso, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out d))
                return DateTime.MinValue;
            return d;
        }

        public static string DateText (DateTime utc)
        {
            // Day without a leading zero, abbreviated English month and four-digit year, in Zone
            // or in machine time.
            return Local (utc).ToString ("d MMM yyyy", En);
        }

        public static string DateTimeText (DateTime utc)
        {
            // The same date followed by the 24-hour local time after a comma.
            return Local (utc).ToString ("d MMM yyyy, HH:mm", En);
        }

        public static string DateLabel (string iso)
        {
            // A missing or unreadable string gives an empty label, which callers use to drop the
            // date part.
            var d = Utc (iso);
            return d == DateTime.MinValue ? "" : DateText (d);
        }

        private static string Who (PlanItem it, bool full)
        {
            // full selects the tooltip form: the full name when there is one (otherwise the
            // label), plus the agent marker. The short form is the label alone. A GALSATRA
            // proposer gives GalsaTraLabel in either form.
            if (it == null) return "";
            // An item that came from GalsaTra has no person behind it.
            if (it.ProposerType == "GALSATRA") return GalsaTraLabel;
            var who = OneLine (it.ProposerLabel);
            // An empty label stops here even in the full form, so a full name with no label is
            // never shown.
            if (!full || who.Length == 0) return who;
            var name = OneLine (it.ProposerFullName);
            return (name.Length > 0 ? name : who) + (it.ProposerAgent ? " (" + AgentMarker + ")" : "");
        }

        // The moment that says something about a plan now: when the last vote changed was the
        // last change of the item itself. Without votes nothing moves, so the publish day stays.
        public static DateTime PlanWhenUtc (PlanItem it, out string caption)
        {
            // caption is always assigned, and stays empty when no date is found.
            caption = "";
            if (it == null) return DateTime.MinValue;
            // Only an item with a votes object uses ManifestProtocol.LastModifiedUtc. When that
            // time is missing or unreadable, the publish time is used instead, as it is for items
            // without votes.
            if (it.Votes != null)
            {
                var moved = Utc (ManifestProtocol.LastModifiedUtc (it));
                if (moved != DateTime.MinValue) { caption = LastChangedCaption; return moved; }
            }
            var d = Utc (it.PublishedUtc);
            // When neither time is readable, caption stays empty and MinValue is returned.
            if (d != DateTime.MinValue) caption = "Published";
            return d;
        }

        // "Name · 9 Jul 2026": who proposed the plan and its date.
        public static string PlanByLine (PlanItem it)
        {
            string caption;
            // The caption is ignored here: the short byline shows the date without saying whether
            // it is the publish time or the last-change time.
            var d = PlanWhenUtc (it, out caption); var sub = new List<string> ();
            var who = Who (it, false);
            if (who.Length > 0) sub.Add (who);
            if (d != DateTime.MinValue) sub.Add (DateText (d));
            return String.Join (" · ", sub);
        }

        // The same date, spelled out with the name resolved and the day and time, for the tooltip
        // the byline shows: it says the when (with its local hour), the why (publish vs last
        // vote) and who, full name first.
        public static string PlanByLineTip (PlanItem it)
        {
            // Unlike Who, the GALSATRA case is written here as a full sentence rather than the
            // bare label.
            string caption;
            var d = PlanWhenUtc (it, out caption); var lines = new List<string> ();
            if (it != null && it.ProposerType == "GALSATRA")
                lines.Add ("Added by GalsaTra");
            else
            {
                var who = Who (it, true);
                if (who.Length > 0) lines.Add ("Proposed by " + who);
            }
            // caption is never empty when d is set, so this line reads Published or Last changed,
            // followed by the local date and time.
            if (d != DateTime.MinValue) lines.Add (caption + " " + DateTimeText (d));
            return String.Join ("\n", lines);
        }

        // "Proposed by Name · Published 9 Jul 2026 · Added from an AI suggestion", the drawer sentence.
        public static string PlanDrawerByLine (PlanItem it)
        {
            if (it == null) return "";
            string caption;
            var d = PlanWhenUtc (it, out caption); var sub = new List<string> ();
            // As in the tooltip, an item from GalsaTra gets the sentence form, and other items get
            // the short name behind Proposed by.
            if (it.ProposerType == "GALSATRA")
                sub.Add("Added by GalsaTra");
            else
            {
                var who = Who (it, false);
                if (who.Length > 0) sub.Add ("Proposed by " + who);
            }
            // When PlanWhenUtc finds no date, UpdatedUtc is tried as a last resort, shown with the
            // Last changed caption.
            if (d != DateTime.MinValue) sub.Add (caption + " " + DateText (d));
            else
            {
                var moved = DateLabel (it.UpdatedUtc);
                if (moved.Length > 0) sub.Add (LastChangedCaption + " " + moved);
            }
            // Origin is compared exactly, case included.
            if (it.Origin == "AI_SUGGESTION") sub.Add ("Added from an AI suggestion");
            return String.Join (" · ", sub);
        }

        // The moment a rule says something about itself: last changed, or else when it was added.
        public static DateTime RuleWhenUtc (PlanItem it)
        {
            if (it == null) return DateTime.MinValue;
            // An unreadable UpdatedUtc falls through to PublishedUtc, the same way a missing one
            // does.
            var d = Utc (it.UpdatedUtc);
            return d != DateTime.MinValue ? d : Utc (it.PublishedUtc);
        }

        // Who wrote a rule, the word the page prefixes with "Written by".
        public static string RuleAuthor (PlanItem it)
        {
            // The short form: the label only, or GalsaTra.
            return Who (it, false);
        }

        // "Name · 9 Jul 2026": who wrote the rule and when it was last changed.
        public static string RuleByLine (PlanItem it)
        {
            if (it == null) return "";
            var who = Who (it, false);
            var d = RuleWhenUtc (it);
            // With a name, the date is appended to it. Without a name, the date gets the Last
            // changed caption so it does not stand alone. With neither, the result is empty.
            return who.Length > 0 ? who + (d != DateTime.MinValue ? " · " + DateText (d) : "")
                 : d != DateTime.MinValue ? LastChangedCaption + " " + DateText (d) : "";
        }

        // The rule with its day, month and year and local time, full name first.
        public static string RuleByLineTip (PlanItem it)
        {
            if (it == null) return "";
            var lines = new List<string> ();
            // Full form of the name. The date line always carries the Last changed caption,
            // whichever of UpdatedUtc or PublishedUtc RuleWhenUtc chose.
            var who = Who (it, true);
            if (who.Length > 0) lines.Add (RuleWrittenBy + " " + who);
            var d = RuleWhenUtc (it);
            if (d != DateTime.MinValue) lines.Add (LastChangedCaption + " " + DateTimeText (d));
            return String.Join ("\n", lines);
        }

        // The rule drawer reads "Written by Name · Last changed 9 Jul 2026".
        public static string RuleDrawerByLine (PlanItem it)
        {
            if (it == null) return "";
            var subline = new List<string> ();
            var who = Who (it, false);
            // Short name and day-only date, joined on one line, for the drawer.
            if (who.Length > 0) subline.Add (RuleWrittenBy + " " + who);
            var d = RuleWhenUtc (it);
            if (d != DateTime.MinValue) subline.Add (LastChangedCaption + " " + DateText (d));
            return String.Join (" · ", subline);
        }

        // The number a vote badge shows: the single source of the count, also for clients.
        public static string VoteCountText (PlanVotes v)
        {
            // Null votes give an empty badge. A count of zero shows 0, formatted invariantly.
            return v == null ? "" : v.Count.ToString (CultureInfo.InvariantCulture);
        }

        public const string NoVotesText = "No votes yet";

        public const string SuggestionByLineName = "Suggested by";
        public const string SuggestionsMenuName = "Suggestions menu";
        public const string DismissedMenuName = "Dismissed suggestions menu";
        public const string MoreActions = "More actions";

        // "2 votes · Name, Other" for the drawer and the tooltip; empty when there are no votes.
        public static string VotesText (PlanVotes v)
        {
            // A null votes object gives an empty string, while a zero or negative count gives No
            // votes yet.
            if (v == null) return "";
            if (v.Count <= 0) return NoVotesText;
            var head = v.Count.ToString (CultureInfo.InvariantCulture) + (v.Count == 1 ? " vote" : " votes");
            var names = new List<string> ();
            // Each voter shows its label, or its Ref when the label is empty.
            foreach (var who in v.Voters) names.Add (who.Label.Length > 0 ? who.Label : who.Ref);
            // Names are appended only when Voters has entries. For example, a count of 2 with
            // voters A and B gives 2 votes · A, B, and a count of 1 gives 1 vote.
            return v.Count > 0 && v.Voters.Count > 0 ? head + " · " + String.Join (", ", names) : head;
        }

        // The name the vote badge carries for screen readers: it always says how many and the state.
        public static string ThumbName (PlanVotes v)
        {
            // The singular is used only for exactly one vote. Without a votes object or without
            // CanVote, the name reports only the count. Otherwise it names the action a press
            // takes, based on YouVoted.
            var count = VoteCountText (v) + (v != null && v.Count == 1 ? " vote" : " votes");
            if (v == null || !v.CanVote) return "Votes, " + count;
            return (v.YouVoted ? "Remove your vote" : "Vote for this plan") + ", " + count;
        }

        // The word for what kind of suggestion this is, readable at a glance. ENV_MATCH is left out on
        // purpose: "consistent with production" already says what it is.
        public static string SuggestionKind (PlanSuggestion sg)
        {
            if (sg == null) return "";
            // Environment facts bring the answer from the server itself.
            if ((sg.Kind ?? "").StartsWith ("ENV_", StringComparison.Ordinal) && (sg.KindLabel ?? "").Length > 0)
                return sg.KindLabel;
            var t = sg.Title ?? "";
            // Prefixes are matched ignoring case and tried in this order. A title that matches
            // none gives an empty kind, which SuggestionKindLine handles.
            if (t.StartsWith ("Environment drift", StringComparison.OrdinalIgnoreCase))
                return "Possible drift";
            if (t.StartsWith ("Missing", StringComparison.OrdinalIgnoreCase))
                return "Missing information";
            if (t.StartsWith ("Possible missing dependency", StringComparison.OrdinalIgnoreCase))
                return "Suggested dependency";
            if (t.StartsWith ("Version should be verified", StringComparison.OrdinalIgnoreCase))
                return "Version to verify";
            if (t.StartsWith ("Should be measured again", StringComparison.OrdinalIgnoreCase))
                return "To measure again";
            return "";
        }

        // The server words the reason, benefit and impact, and AppChatWords rebuilds them rule by rule.
        public static string SuggestionReason (PlanSuggestion sg)
        {
            // A null suggestion gives an empty string. A null reason is passed as empty, together
            // with the suggestion's kind.
            return sg != null ? AppChatWords.FromServer (sg.Kind, sg.Reason ?? "") : "";
        }

        public static string SuggestionBenefit (PlanSuggestion sg)
        {
            return sg != null ? AppChatWords.FromServer (sg.Kind, sg.Benefit ?? "") : "";
        }

        // The "why:" note at the end of a created plan: the server words it like the heading.
        public static string SuggestionWhyForPlan (PlanSuggestion sg, string why)
        {
            // Without a suggestion, the why text is returned unchanged, with null read as empty.
            return sg != null ? AppChatWords.FromServer (sg.Kind, why ?? "") : (why ?? "");
        }

        // The dismissed list kind line: the server words the kind_label like the heading and the why.
        public static string DismissedKindLabel (DismissedSuggestion d)
        {
            // Passes the fixed key kind_label in place of a suggestion kind.
            return d != null ? AppChatWords.FromServer ("kind_label", d.KindLabel ?? "") : "";
        }

        // The kind line above the heading: who suggested it when no proposer is named, the kind, and
        // "Dismissed before" if it was dismissed earlier.
        public static string SuggestionKindLine (PlanSuggestion sg)
        {
            if (sg == null) return "";
            var kind = SuggestionKind (sg);
            // SuggestedBy is put in front only when ProposerLabel is empty, because a named
            // proposer already appears in SuggestionByLine. Example: SuggestedBy X, kind Possible
            // drift and a previous dismissal give X · Possible drift · Dismissed before.
            if ((sg.SuggestedBy ?? "").Length > 0 && (sg.ProposerLabel ?? "").Length == 0)
                kind = kind.Length > 0 ? sg.SuggestedBy + " · " + kind : sg.SuggestedBy;
            if (sg.PreviouslyDismissed)
                kind = kind.Length > 0 ? kind + " · Dismissed before" : "Dismissed before";
            return kind;
        }

        // The byline shown on a suggestion: who suggested it and when. Empty when the server gave
        // no name, and then the person keeps the kind line and the "Why:" below it.
        public static string SuggestionByLine (PlanSuggestion s)
        {
            if (s == null) return "";
            // Splitting on spaces, tabs and line breaks and rejoining with single spaces collapses
            // runs of whitespace. A label made only of blanks therefore counts as no name.
            var who = String.Join (" ", (s.ProposerLabel ?? "").Split (new char[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
            if (who.Length == 0) return "";
            var when = Utc (s.SuggestedUtc);
            // An unreadable SuggestedUtc leaves the name on its own.
            return when == DateTime.MinValue ? who : who + " · " + DateText (when);
        }

        // Relevance order: high first, then the rest, then low.
        public static int SuggestionRank (PlanSuggestion s)
        {
            // Compared exactly in lower case, so HIGH or a null relevance ranks 1, like any
            // ordinary value.
            return s.Relevance == "high" ? 0 : s.Relevance == "low" ? 2 : 1;
        }

        // Text from the plan payload built by GalsaTra, empty when missing.
        public static string PStr (PlanSuggestion s, string k)
        {
            // Reads key k of the Proposal payload through ManifestJson.Str. A null suggestion or
            // payload gives an empty string.
            return s != null && s.Proposal != null ? ManifestJson.Str (s.Proposal, k) : "";
        }

        public static List<string> PList (PlanSuggestion s, string k)
        {
            // Returns a new empty list, never null, when the suggestion or its payload is missing.
            return s != null && s.Proposal != null ? ManifestJson.NonEmptyStrs (s.Proposal, k) : new List<string> ();
        }

        // The words the title and description may cut, as separate lines of the card, prefixed with
        // their label so different texts stay readable.
        public static List<string> ProposalFullText (PlanSuggestion sg)
        {
            var lines = new List<string> ();
            if (sg == null || sg.Proposal == null) return lines;
            // The payload title is trimmed before it is compared with the suggestion's own Title.
            var title = PStr (sg, "title").Trim ();
            var objective = PStr (sg, "objective").Trim ();
            // AI sentences arrive with their dot: that is not a second sentence and is not to be
            // repeated. A rephrased objective, though, does deserve its line.
            if (title.Length > 0 && title != sg.Title) lines.Add ("Proposed plan: " + title);
            // Example: title Move sessions with objective Move sessions. adds no objective line.
            // An objective that rewords the title adds an Objective: line.
            if (objective.Length > 0 && objective != title && objective != title + "." && objective != sg.Title)
                lines.Add ("Objective: " + objective);
            return lines;
        }

        public static string DismissedFooterText (int n)
        {
            // Only n == 1 picks the singular wording. Any other count, zero included, takes the
            // plural, as in 3 dismissed suggestions do not come back by themselves.
            return n.ToString (CultureInfo.InvariantCulture)
                + " dismissed suggestion" + (n == 1 ? " does not come back by itself" : "s do not come back by themselves")
                + ", not even from the agents. Restore or delete " + (n == 1 ? "it" : "them") + " from Dismissed suggestions in the menu.";
        }

        // The tooltip the byline shows.
        public static string SuggestionByLineTip (PlanSuggestion s)
        {
            if (s == null) return "";
            // Same whitespace collapse as SuggestionByLine. A GALSATRA proposer still needs a
            // non-empty label to get a tip at all.
            var who = String.Join (" ", (s.ProposerLabel ?? "").Split (new char[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
            if (who.Length == 0) return "";
            var when = Utc (s.SuggestedUtc);
            // 'at' is quoted so the pattern prints it as literal text between the local date and
            // time.
            var moved = when == DateTime.MinValue ? "" : " on " + Local (when).ToString ("d MMM yyyy 'at' HH:mm", En);
            return s.ProposerType == "GALSATRA" ? "Suggested by GalsaTra from the project data" + moved
                                               : "Suggested by " + who + moved;
        }

        public static string DismissedMenuText (int n)
        {
            // A negative count shows as 0.
            return "Dismissed suggestions (" + Math.Max (0, n).ToString (CultureInfo.InvariantCulture) + ")";
        }

        public const string DismissedRefresh = "Refresh";
        public const string DismissedDrawerTitle = "Dismissed suggestions";

        public const string DismissedIntro =
            "Suggestions dismissed on this project. They never come back by themselves, neither from " +
            "GalsaTra nor from the agents. Restore puts one back among the suggestions. Each one is " +
            "removed for good 30 days after it was dismissed: only its fingerprint is kept.";
        public const string DismissedEmpty = "No dismissed suggestions.";
        public const string DismissedLoading = "Loading dismissed suggestions...";
        public const string DismissedBack = "Back to suggestions";
        public const string DismissedRestore = "Restore";
        public const string DismissedDelete = "Delete permanently";
        public const string DismissedCancel = "Cancel";

        public const string DismissedConfirm =
            "Delete this suggestion permanently? Its text is removed for good. GalsaTra keeps only its " +
            "fingerprint, so neither GalsaTra nor the agents will suggest it again.";
        public const string DismissedRestoredHidden = "Restored. It is not among the suggestions right now: what it was about no longer holds.";
        public const string DismissedRestoreTip = "Put it back among the suggestions.";
        public const string DismissedDeleteTip = "Remove its text for good; only its fingerprint is kept.";
        public const string DismissedNotRestored = "The suggestion was not restored: ";
        public const string DismissedNotDeleted = "The suggestion was not deleted: ";

        public static string DismissedDeletedText (int n)
        {
            // The same singular and plural choice as the footer: only exactly one takes its and it
            // is.
            return n.ToString (CultureInfo.InvariantCulture)
                + " deleted permanently: only " + (n == 1 ? "its fingerprint is" : "their fingerprints are")
                + " kept, so " + (n == 1 ? "it is" : "they are") + " never suggested again.";
        }

        // Dismissed, who and when, and the reason chosen when it was dismissed: all in one line.
        public static string DismissedMetaLine (DismissedSuggestion it)
        {
            if (it == null) return "";
            var parts = new List<string> ();
            // ByLabel and Reason must not be null here, because their Length is read directly.
            var when = DateLabel (it.DismissedUtc);
            // The Dismissed word is always present, so the line is never empty for a non-null
            // item. For example: Dismissed by A, then the date, then Not now.
            parts.Add ("Dismissed" + (it.ByLabel.Length > 0 ? " by " + it.ByLabel : ""));
            if (when.Length > 0) parts.Add (when);
            if (it.Reason.Length > 0) parts.Add (it.Reason);
            return String.Join (" · ", parts.ToArray ());
        }

        // When it is removed for good.
        public static string DismissedRemovesLine (DismissedSuggestion it)
        {
            if (it == null) return "";
            // A missing or unreadable RemovesUtc gives an empty line rather than a sentence
            // without a date.
            var when = DateLabel (it.RemovesUtc);
            return when.Length > 0 ? "Removed permanently on " + when : "";
        }

        public const string RetiredDrawerTitle = "Removed rules";

        public const string RetiredIntro =
            "These rules no longer apply: agents do not follow them. They are listed so that nobody " +
            "thinks they vanished, with who removed each one, when and why. The agents can read " +
            "this list too. To bring a rule back, add it again.";
        public const string RetiredLoading = "Loading removed rules...";
        public const string RetiredEmpty = "No rule of this project was ever removed.";
        public const string RetiredOldServer = "This GalsaTra server does not list removed rules yet.";
        public const string RetiredTryAgain = "Try again";

        public static string RetiredLinkText (int n)
        {
            // A negative count shows as 0, as in DismissedMenuText.
            return "Removed rules (" + Math.Max (0, n).ToString (CultureInfo.InvariantCulture) + ")";
        }

        // Who removed it (and when and under which code), in one line under the title.
        public static string RetiredByLine (RetiredRule r)
        {
            if (r == null) return "";
            var parts = new List<string> ();
            // A rules reset takes the place of a person, even when RemovedByLabel is set.
            // Otherwise the label is shown, with (agent) for an agent, or nobody is named.
            // RemovedByLabel must not be null.
            var who = r.RulesReset ? "the rules reset" : r.RemovedByLabel.Length > 0
                ? r.RemovedByLabel + (r.RemovedByAgent ? " (agent)" : "") : "";
            parts.Add ("Removed" + (who.Length > 0 ? " by " + who : ""));
            var when = DateLabel (r.RemovedUtc);
            if (when.Length > 0) parts.Add (when);
            // The short code is appended only when ShortCodeOk accepts it.
            if (ShortCodeOk (r.ShortCode)) parts.Add (r.ShortCode);
            return String.Join (" · ", parts.ToArray ());
        }

        // The why, marked so that it is not mistaken for the rule's own why.
        public static string RetiredWhyLine (RetiredRule r)
        {
            if (r == null) return "";
            // A removal by the rules reset gets a fixed explanation instead of its Why. An extra
            // sentence is added when Was equals fact.
            if (r.RulesReset)
                return "The rules reset of 16 Oct 2026 (GalsaTra 13.2.49.74) removed every environment fact " +
                    "and rule the project had then, with a backup on the server." +
                    (r.Was == "fact" ? " This one was an environment fact." : "");
            // The Why: prefix marks the text as the removal reason. An empty Why gives an empty
            // line.
            return r.Why.Length > 0 ? "Why: " + r.Why : "";
        }

        private static bool ShortCodeOk (string c)
        {
            // Accepts exactly four or six characters, drawn from the digits 2 to 9 and the capital
            // letters without I, L and O. Lower case and other lengths are rejected.
            return !String.IsNullOrEmpty (c) && System.Text.RegularExpressions.Regex.IsMatch (c, "^[2-9A-HJKMNP-Z]{4}(?:[2-9A-HJKMNP-Z]{2})?$");
        }
    }
}
