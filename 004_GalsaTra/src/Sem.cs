/*
 * Turns the tool's raw values into the words the interface shows. Connection status and problem
 * text become a connection state and its label, and roadmap states become in-progress, blocked and
 * closed wording and counts. Applies-to, priority and category keys become labels, and provenance
 * sources become a small vocabulary. Keys and labels sit in parallel arrays, where the index of a
 * key gives its label, and unknown values are shown through one rule, underscores to spaces with
 * the first letter capitalised, rather than hidden. A lazily built English culture fixes date
 * abbreviations, and DisplayName recases names written in a single case.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace GalsaTra
{
    internal static class Sem
    {
        /// <summary>
        /// ConnOf picks one of these states from a status and a problem text, and Label turns the
        /// state into words.
        /// </summary>
        internal enum Conn { Connected, Offline, AuthRequired, NotConfigured, Checking, AccessRevoked }

        internal const string NoIssues = "No issues";
        internal const string NeedsAttention = "Needs attention";
        internal const string PlanInProgressLabel = "In progress";
        internal const string PlanCompletedLabel = "Completed";
        internal const string PlanBlockedLabel = "Blocked";
        internal const string PlanNoLead = "Nothing in progress";
        internal const string PlanAppliesDefault = "BOTH";
        internal const string PlanAppliesNotSet = "Not set";
        internal const string PlanAllEnvironments = "All environments";
        internal const string PlanAppliesCaption = "Applies to";
        internal const string PriorityDefault = "MEDIUM";
        internal const string PriorityCaption = "Priority";
        internal const string PlanNoCategory = "No category";
        internal const string PlanDefaultCategory = "FEATURE";
        internal const string PlanAllCategories = "All categories";

        /// <summary>
        /// Checking, and any value outside the named ones, both read Checking….
        /// </summary>
        internal static string Label(Conn c)
        {
            switch (c)
            {
                case Conn.Connected: return "Connected";
                case Conn.Offline: return "Offline";
                case Conn.AuthRequired: return "Authentication required";
                case Conn.NotConfigured: return "Not configured";
                case Conn.AccessRevoked: return "Access revoked";
                default: return "Checking…";
            }
        }

        // The four connection states are not synonyms: an offline preference
        // holds its configuration, and a machine that never connected has
        // nothing to restart and must not be sold that idea. Unknown states
        // stay Checking rather than being guessed.
        internal static Conn ConnOf(string status, string problem)
        {
            // The status is trimmed and upper-cased, so ready and READY are the same, and an empty
            // status is handled like READY.
            string s = (status ?? "").Trim().ToUpperInvariant();
            // A problem that mentions revoked wins over every status, because it is tested before
            // anything else.
            if ((problem ?? "").IndexOf("revoked", StringComparison.OrdinalIgnoreCase) >= 0)
                return Conn.AccessRevoked;
            // What went wrong and what the operator has to do about it are
            // different questions: a wrong Keychain password on an offline
            // preference needs signing in again, not a server restart.
            bool credential = IsCredentialProblem(problem);
            // READY with no problem is Connected, and a problem turns it into AuthRequired or
            // Offline. For example, READY with 'Login failed' gives AuthRequired, and READY with
            // 'Connection timed out' gives Offline.
            if (s == "READY" || s == "")
                return string.IsNullOrEmpty(problem) ? Conn.Connected
                     : (credential ? Conn.AuthRequired : Conn.Offline);
            // INCOMPLETE without a credential problem is NotConfigured. CHECKING stays Checking
            // even when the problem names credentials. Any other status reaches the last line and
            // becomes Offline or AuthRequired, never Connected.
            if (s == "INCOMPLETE")
                return credential ? Conn.AuthRequired : Conn.NotConfigured;
            if (s == "CHECKING") return Conn.Checking;
            return credential ? Conn.AuthRequired : Conn.Offline;
        }

        /// <summary>
        /// Lowercases the text and looks for each listed fragment as a plain substring. The
        /// fragment '530 ' needs its trailing space, so 530 followed directly by another character
        /// does not match. Null or empty text is never a credential problem.
        /// </summary>
        internal static bool IsCredentialProblem(string problem)
        {
            string p = (problem ?? "").ToLowerInvariant();
            if (p.Length == 0) return false;
            foreach (string w in new[] { "credential", "password", "login", "sign-in", "sign in", "username", "user name", "authentication", "530 ", "access denied", "not authorized" })
                if (p.IndexOf(w, StringComparison.Ordinal) >= 0) return true;
            return false;
        }

        // The product has two vocabularies that must not mix:
        // the tool says Plan, the interface says Roadmap.
        internal static readonly string[] PlanInProgressStates = { "ACTIVE", "PLANNED", "IDEA", "BLOCKED" };
        /// <summary>
        /// The closed states and their labels are parallel: a state's index in PlanClosedStates
        /// picks its label, and PlanCountsText relies on COMPLETED coming first.
        /// </summary>
        internal static readonly string[] PlanClosedStates = { "COMPLETED", "SUPERSEDED", "ABANDONED" };
        internal static readonly string[] PlanClosedLabels = { "Completed", "Superseded", "Abandoned" };
        // The two choices the window offers: a person checking the roadmap
        // asks what is moving and what moved. Idea and Planned are not two
        // places a person can be between, they are one thing under two names,
        // so a window that split them only made it look like two filters.
        internal static readonly string[] PlanFilterLabels = { "In progress", "Completed" };
        /// <summary>
        /// Each key array lines up by index with the label array after it; MEDIUM is shown as
        /// Normal.
        /// </summary>
        internal static readonly string[] PlanAppliesTo = { "STAGING", "PRODUCTION", "BOTH" };
        internal static readonly string[] PlanAppliesLabels = { "Staging", "Production", "Both" };
        internal static readonly string[] Priorities = { "HIGH", "MEDIUM", "LOW" };
        internal static readonly string[] PriorityLabels = { "High", "Normal", "Low" };
        /// <summary>
        /// Category keys and labels are likewise parallel and must keep the same order and length.
        /// </summary>
        internal static readonly string[] PlanCategories = { "FEATURE", "IMPROVEMENT", "BUG_FIX", "SECURITY", "PERFORMANCE", "INFRASTRUCTURE", "INTEGRATION", "DATA", "UI_UX", "REFACTORING", "DOCUMENTATION", "COMPLIANCE" };
        internal static readonly string[] PlanCategoryLabels = { "Feature", "Improvement", "Bug fix", "Security", "Performance", "Infrastructure", "Integration", "Data & database", "UI & UX", "Refactoring & tech debt", "Documentation", "Compliance & legal" };
        internal static readonly string[] ProvenanceWords = { "Measured", "Declared", "Inferred", "Suggested", "Unknown" };

        // One item at a time, in the same words the badge and the
        // filters use: a lead line of a blocked item that says
        // "In progress" contradicts the badge that says Blocked.
        internal static string PlanCount(int n, string status)
        {
            // For example, 3 and ACTIVE give '3 in progress' and 2 and BLOCKED give '2 blocked';
            // an unknown status is appended as given, lower-cased.
            return n + " " + PlanStateLabel(status).ToLowerInvariant();
        }

        /// <summary>
        /// A BLOCKED status keeps its own label here, so the lead line of a blocked entry reads
        /// 'Blocked: title'; other statuses take their own label.
        /// </summary>
        internal static string PlanLead(string status, string title)
        {
            return PlanStateLabel(status) + ": " + title;
        }

        /// <summary>
        /// Trims and upper-cases first. BLOCKED counts as in progress, so callers that need it
        /// apart test for it separately.
        /// </summary>
        internal static bool PlanInProgress(string status)
        {
            return Array.IndexOf(PlanInProgressStates, (status ?? "").Trim().ToUpperInvariant()) >= 0;
        }

        internal static string PlanStateLabel(string status)
        {
            string s = (status ?? "").Trim().ToUpperInvariant();
            // BLOCKED is tested before the in-progress check because it is also an in-progress
            // state and would otherwise read In progress.
            if (s == "BLOCKED") return PlanBlockedLabel;
            if (PlanInProgress(s)) return PlanInProgressLabel;
            int i = Array.IndexOf(PlanClosedStates, s);
            // A state in neither list comes back as given, untrimmed, and null comes back as
            // empty.
            return i < 0 ? (status ?? "") : PlanClosedLabels[i];
        }

        // The lead line of the plan section in a status report: the
        // states present in the list, in the interface's words.
        internal static string PlanCountsText(System.Collections.Generic.IEnumerable<string> statuses, bool withMore)
        {
            // Blocked entries count both as in progress and as blocked; states that are in no list
            // go to other, which is never printed.
            int inProgress = 0, blocked = 0;
            int[] closed = new int[PlanClosedStates.Length];
            int other = 0;
            if (statuses != null) foreach (string raw in statuses)
            {
                string s = (raw ?? "").Trim().ToUpperInvariant();
                if (PlanInProgress(s))
                {
                    inProgress++;
                    if (s == "BLOCKED") blocked++;
                }
                else
                {
                    int i = Array.IndexOf(PlanClosedStates, s);
                    if (i >= 0) closed[i]++; else other++;
                }
            }
            // Blocked and the closed states after Completed are printed only
            // when they are above zero: "0 blocked" beside a four item list is
            // noise that makes the eye search for the state that is actually
            // there.
            System.Collections.Generic.List<string> parts = new System.Collections.Generic.List<string>();
            // For example, ACTIVE, BLOCKED, COMPLETED and ABANDONED with withMore give '2 in
            // progress · 1 blocked · 1 completed · 1 abandoned', and without withMore give '2 in
            // progress · 1 completed'. In progress and completed are printed even at zero.
            parts.Add(inProgress + " " + PlanInProgressLabel.ToLowerInvariant());
            if (withMore && blocked > 0) parts.Add(blocked + " " + PlanBlockedLabel.ToLowerInvariant());
            // closed[0] is COMPLETED and is printed whether or not withMore is set; the loop after
            // it starts at 1 so it is not printed twice.
            parts.Add(closed[0] + " " + PlanCompletedLabel.ToLowerInvariant());
            if (withMore) for (int i = 1; i < PlanClosedStates.Length; i++)
                if (closed[i] > 0) parts.Add(closed[i] + " " + PlanClosedLabels[i].ToLowerInvariant());
            return string.Join(" · ", parts.ToArray());
        }

        // The progress-window summary: only what is being worked on,
        // because that is what the window exists to say.
        internal static string PlanSummaryText(System.Collections.Generic.IEnumerable<string> statuses, bool withBlocked)
        {
            int inProgress = 0, blocked = 0;
            if (statuses != null) foreach (string raw in statuses)
            {
                string s = (raw ?? "").Trim().ToUpperInvariant();
                if (!PlanInProgress(s)) continue;
                inProgress++;
                if (s == "BLOCKED") blocked++;
            }
            // Returns an empty string rather than '0 in progress' when nothing is being worked on,
            // so the caller can leave the summary out. For example, ACTIVE, BLOCKED and COMPLETED
            // with withBlocked give '2 in progress · 1 blocked'.
            if (inProgress == 0) return "";
            return inProgress + " " + PlanInProgressLabel.ToLowerInvariant()
                 + (withBlocked && blocked > 0 ? " · " + blocked + " " + PlanBlockedLabel.ToLowerInvariant() : "");
        }

        // "Applies to" in the interface's words: BOTH is the usual
        // state of the product and means staging and production, so it
        // is stated once as meaning rather than left to be decoded from
        // its initials.
        internal static string PlanAppliesLabel(string key)
        {
            string k = (key ?? "").Trim().ToUpperInvariant();
            // Empty or null gives an empty label, which also keeps w[0] below from being read on
            // an empty string.
            if (k.Length == 0) return "";
            int i = Array.IndexOf(PlanAppliesTo, k);
            if (i >= 0) return PlanAppliesLabels[i];
            // Unknown values go through the same name-to-words rule the
            // badges are judged by: an underscore is not a reading.
            string w = k.Replace('_', ' ').ToLowerInvariant();
            // For example, dev_only becomes 'Dev only'.
            return char.ToUpperInvariant(w[0]) + w.Substring(1);
        }

        // The same applicability as a whole sentence fragment, used where
        // applicability sits among other facts of a row and must stand
        // alone: "both" stops short of saying where both are, and the
        // tooltip decodes the badge but not a bare area. A custom value
        // is never invented into a sentence the tool did not say.
        internal static string PlanAppliesTerms(string key)
        {
            // Only BOTH, in any case, gains the expansion, so both gives 'Both Staging and
            // Production'; STAGING stays 'Staging', and custom values keep their plain label.
            string label = PlanAppliesLabel(key);
            return (key ?? "").Trim().ToUpperInvariant() == PlanAppliesDefault
                ? label + " Staging and Production" : label;
        }

        // A filter of Staging or Production also lists the entries that
        // both apply, because BOTH means both: a staging filter that hid
        // the product's usual state would be wrong, not precise.
        internal static bool PlanAppliesMatches(string appliesTo, string filter)
        {
            string f = (filter ?? "").Trim().ToUpperInvariant();
            string a = (appliesTo ?? "").Trim().ToUpperInvariant();
            // No filter lists everything, a BOTH filter lists only BOTH entries, and a STAGING
            // filter lists STAGING and BOTH. An entry with no applies-to value matches only the
            // empty filter.
            if (f.Length == 0) return true;
            if (f == PlanAppliesDefault) return a == PlanAppliesDefault;
            return a == f || a == PlanAppliesDefault;
        }

        // Priority: absence is normal and is never remarked on; an
        // explicit High is stated, in words, because it is the one the
        // people scanning the list are looking for.
        internal static string PriorityLabel(string priority)
        {
            // MEDIUM, empty and Normal all show as 'Normal' through PriorityKey, critical shows as
            // 'Critical', and urgent_now as 'Urgent now'. PriorityKey never returns an empty
            // string, so w[0] always exists.
            string k = PriorityKey(priority);
            int i = Array.IndexOf(Priorities, k);
            if (i >= 0) return PriorityLabels[i];
            if (k == "CRITICAL") return "Critical";
            string w = k.Replace('_', ' ').ToLowerInvariant();
            return char.ToUpperInvariant(w[0]) + w.Substring(1);
        }

        // The value the tool stores: absence and the tool's own legacy
        // "Normal" are the same thing, and a value it does not know is
        // never shown as being wrong.
        internal static string PriorityKey(string priority)
        {
            string k = (priority ?? "").Trim().ToUpperInvariant();
            // The key is trimmed and upper-cased so the stored value is canonical, and empty and
            // NORMAL both become MEDIUM.
            return k.Length == 0 || k == "NORMAL" ? PriorityDefault : k;
        }

        // Priority is metadata: a marker, not a colour hierarchy, so the
        // note says nothing at all for the usual state and stays short
        // for the two the list is scanned for.
        internal static string PriorityMeta(string priority)
        {
            string k = PriorityKey(priority);
            // For example, HIGH gives 'High priority', LOW gives 'Low priority', CRITICAL gives
            // just 'Critical', and MEDIUM or no value gives an empty note.
            if (k == PriorityDefault) return "";
            return k == "CRITICAL" ? PriorityLabel(k) : PriorityLabel(k) + " priority";
        }

        // The same discipline as categories and applies-to: a value the
        // tool did not define is still shown rather than hidden, so an
        // entry the editor opens never loses the priority it arrived
        // with. Tool keys come with their interface words.
        internal static string[] PriorityChoices(string current)
        {
            var all = new System.Collections.Generic.List<string>(Priorities);
            string c = PriorityKey(current);
            // An unknown current value is put first so the editor can still select what the entry
            // had, so critical gives CRITICAL, HIGH, MEDIUM, LOW. A missing value becomes MEDIUM,
            // which is already listed.
            if (!all.Contains(c)) all.Insert(0, c);
            return all.ToArray();
        }

        internal static string[] PriorityChoiceLabels(string[] choices)
        {
            string[] words = new string[choices.Length];
            // Labels come back in the same order as the choices, so one index picks both the key
            // and its word.
            for (int i = 0; i < choices.Length; i++) words[i] = PriorityLabel(choices[i]);
            return words;
        }

        // Categories are defined by the tool; an unknown value is still
        // shown rather than hidden, so an entry the editor opens never
        // loses the category it arrived with.
        internal static string PlanCategoryLabel(string key)
        {
            // The key is trimmed but not upper-cased, so the table lookup is exact-case. FEATURE
            // reads 'Feature' from the table, while feature and data fall to the rule below and
            // read 'Feature' and 'Data'.
            string k = (key ?? "").Trim();
            if (k.Length == 0) return "";
            int i = Array.IndexOf(PlanCategories, k);
            if (i >= 0) return PlanCategoryLabels[i];
            string w = k.Replace('_', ' ').ToLowerInvariant();
            return char.ToUpperInvariant(w[0]) + w.Substring(1);
        }

        // The source names live in the wire and storage layers, never in an
        // interface: the window speaks Measured, Declared, Inferred and
        // Suggested, and a source the tool does not define is Unknown, so
        // nothing is asserted to be verified that the tool did not say was.
        internal const string ProvMeasured = "Measured";
        internal const string ProvDeclared = "Declared";
        internal const string ProvInferred = "Inferred";
        internal const string ProvSuggested = "Suggested";
        internal const string ProvUnknown = "Unknown";

        // The source token, wherever it has to be compared or written back: one
        // place aliases names, and a source the tool did not define is UNKNOWN.
        internal static string ProvenanceKey(string source)
        {
            // An empty source counts as DECLARED; DETECTED and DISCOVERY are aliases of MEASURED,
            // and AI_SUGGESTION of SUGGESTED. Anything else, after trimming and upper-casing, is
            // UNKNOWN.
            switch ((source ?? "").Trim().ToUpperInvariant())
            {
                case "DECLARED": case "": return "DECLARED";
                case "MEASURED": case "DETECTED": case "DISCOVERY": return "MEASURED";
                case "INFERRED": return "INFERRED";
                case "SUGGESTED": case "AI_SUGGESTION": return "SUGGESTED";
                default: return "UNKNOWN";
            }
        }

        // The bare word, so a window can say it on its own and use it as a
        // filter key; the window's own vocabulary, never a source name.
        internal static string Provenance(string source)
        {
            // Every path goes through ProvenanceKey, so aliases and empty input get the same word
            // as their key.
            switch (ProvenanceKey(source))
            {
                case "DECLARED": return ProvDeclared;
                case "MEASURED": return ProvMeasured;
                case "INFERRED": return ProvInferred;
                case "SUGGESTED": return ProvSuggested;
                default: return ProvUnknown;
            }
        }

        // The two sources the product calls verified, and the window calls
        // Measured and Declared: one test, so the lozenge tooltip that explains
        // a mark and the filter that selects it can never disagree.
        internal static bool ProvenanceVerified(string source)
        {
            // An empty source counts as verified, since ProvenanceKey reads it as DECLARED.
            string k = ProvenanceKey(source);
            return k == "MEASURED" || k == "DECLARED";
        }

        // What a suggestion is, by what it is worth: those derived from the
        // technology list describe what was measured, the rest are written to
        // be read first. An unrecognised label is Suggested, never Inferred:
        // asserting that something was derived is not something the window may
        // do when it does not know how the label was decided.
        internal static string SuggestionProvenance(string label)
        {
            // DECLARED and UNKNOWN both fall to Suggested here, so a suggestion is never shown as
            // Declared.
            switch (ProvenanceKey(label))
            {
                case "MEASURED": return ProvMeasured;
                case "INFERRED": return ProvInferred;
                default: return ProvSuggested;
            }
        }

        static CultureInfo _en;
        internal static CultureInfo En
        {
            get
            {
                // Built on first read and then cached: a clone of en-GB with fixed English
                // abbreviations, made read-only so callers cannot change the shared formats.
                if (_en == null)
                {
                    var c = (CultureInfo)CultureInfo.GetCultureInfo("en-GB").Clone();
                    // .NET month name arrays take thirteen entries, the last one empty for
                    // calendars with a thirteenth month. The genitive names are set as well, so
                    // formats that put a day before the month use the same abbreviations.
                    string[] months = { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec", "" };
                    c.DateTimeFormat.AbbreviatedMonthNames = months;
                    c.DateTimeFormat.AbbreviatedMonthGenitiveNames = months;
                    c.DateTimeFormat.AbbreviatedDayNames = new[] { "Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat" };
                    _en = CultureInfo.ReadOnly(c);
                }
                return _en;
            }
        }

        // Mail routes are stored in the mailbox's own format as the mail name
        // operator declared it: the interface says the same name in capitals
        // (Logmail), because a name that is written like a mailbox reads as if
        // it were one, and the badge colours meaning would be fighting what the
        // words say. The stored value is untouched and goes back out unchanged;
        // only this window's reading changes.
        internal static string DisplayName(string name)
        {
            string t = (name ?? "").Trim();
            // An empty name, or one that contains @, is returned trimmed and otherwise as stored.
            if (t.Length == 0 || t.IndexOf('@') >= 0) return t;
            bool letter = false, allLower = true, allUpper = true;
            foreach (char c in t)
                if (char.IsLetter(c)) { letter = true; if (char.IsLower(c)) allLower = false; if (char.IsUpper(c)) allUpper = false; }
            // Only names whose letters are all one case are recased: logmail and LOGMAIL both give
            // 'Logmail', LogMail stays as written, and a name with no letters is unchanged.
            return letter && (allLower || allUpper)
                ? CultureInfo.InvariantCulture.TextInfo.ToTitleCase(t.ToLowerInvariant()) : t;
        }
    }
}
