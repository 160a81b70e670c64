/*
 * Turns per-project coordination state into what one project-list row shows, and keeps that state
 * current from the server. Row combines the badge label from StateLabel, the working roster from
 * WorkingNow, the activity line from ActivityText, and the connection and write-pause flags.
 * Signature packs the same inputs into a string, so a row repaints only when that string changes.
 * RefreshSummary posts the activity summary and hands the body to ApplySummary, which splits it
 * into per-project objects and fills the busy, session, presence, write-health and activity
 * stores. The overview round runs only after a successful summary and shares the lock-guarded
 * timing, account and switch-off fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;

namespace GalsaTra
{
    /// <summary>Row state-label, recency, busy, and roster bridge into core.</summary>
    public static class CoreRowsBridge
    {
        /// <summary>Presence rings: offline, online, working.</summary>
        private const int PresOffline = 0, PresOnline = 1, PresWorking = 2;

        /// <summary>Project-overview round interval in the background; the foreground cadence is OverviewEveryFgMs.</summary>
        public const int OverviewEveryMs = 60000;
        /// <summary>
        /// Foreground overview interval in milliseconds. MaybeRefreshProjectOverview also passes
        /// this value as the timeout argument of the overview request.
        /// </summary>
        public const int OverviewEveryFgMs = 20000;
        /// <summary>
        /// Guards the three fields below, which MaybeRefreshProjectOverview reads and writes and
        /// ResetRoundStateForTests clears.
        /// </summary>
        static readonly object _ovLk = new object();
        /// <summary>
        /// Stamp of the last overview send, in the caller's nowMs clock. -1 means none yet, so the
        /// first round is never throttled.
        /// </summary>
        static long _overviewLastMs = -1;
        /// <summary>
        /// Set when the server answered as an old server without the overview endpoint. Rounds then
        /// stop until the account key changes or the test reset runs.
        /// </summary>
        static bool _overviewOff;
        /// <summary>
        /// Account key the cached overview statuses belong to. It starts empty, so the first
        /// non-empty user id clears the overview store once.
        /// </summary>
        static string _overviewUser = "";

        /// <summary>One project row's state-bridge outputs.</summary>
        public sealed class RowFacts
        {
            public bool SomeoneWorking;   // working-dot is on (someone else working and notifications on)
            public bool DerivedError;     // the user-state derivation resolved to Error right now
            public bool ConnectionProblem; // last connect/test attempt failed (yellow sign, not the red X)
            public bool WritesPaused;     // host back-pressure: writes held back to protect the host
            public string StateLabel = ""; // badge label for the row
            public string StateTip = "";   // "Not verified" / "Banned" explanation ("" otherwise)
            public IReadOnlyList<string> WorkingNames = new List<string>(); // everyone working now
            public IReadOnlyList<string> WorkingOthers = new List<string>(); // working now, excluding the current user
            public string ActivityText = ""; // the row's one visual activity line
            public System.DateTime RecencyUtc = DateTime.MinValue; // newest known activity
        }

        public static RowFacts Row(string site, SC sc, string me, DateTime nowUtc)
        {
            // Fills the row in a fixed order: badge and tip first, then the working roster. The
            // roster's Others count drives the dot and its Names feed the activity line. Each
            // store call that can throw is wrapped, so a failing store leaves only its own field
            // at the default.
            var f = new RowFacts();
            // A null site is used as the empty key for every store call below.
            string ss = site ?? "";
            f.StateLabel = StateLabel(ss, sc, nowUtc, out string tip);
            f.StateTip = tip;
            var w = WorkingNow(ss, me, nowUtc);
            f.WorkingNames = w.Names;
            f.WorkingOthers = w.Others;
            f.SomeoneWorking = WorkingDotOn(ss, w.Others.Count);
            DerivedUserState d = null;
            // A failed derivation leaves d null. ActivityText then falls back to the working
            // phrase alone, and DerivedError stays false.
            try { d = UserStateDeriver.Derive(CoordContext(ss, nowUtc)); } catch { }
            f.ActivityText = ActivityText(d, w.Names);
            f.DerivedError = d != null && d.State == UserFacingSiteState.Error;
            try { f.ConnectionProblem = ConnectionHealthStore.HasProblem(ss); } catch { }
            try { f.WritesPaused = WriteHealthStore.IsBlocked(ss, nowUtc); } catch { }
            // Recency catches its own failures and returns DateTime.MinValue.
            f.RecencyUtc = Recency(ss);
            return f;
        }

        /// <summary>
        /// Maps the project's credential, grant and busy state to the badge label.
        /// Out-param carries CoordBusyStore.NotVerifiedWhy when the label is "Not verified",
        /// and the revocation text when it is "Banned".
        /// </summary>
        public static string StateLabel(string site, SC sc, DateTime nowUtc, out string tip)
        {
            // Revocation is read from the credential status alone, compared case-insensitively, so
            // "Revoked" and "revoked" both count. A null sc is never revoked.
            bool revoked = sc != null && string.Equals(
                sc.CredentialStatus, "revoked", StringComparison.OrdinalIgnoreCase);
            bool liveGrant = false;
            try
            {
                // A live grant counts when it is filed under the raw site key or under the derived
                // project id. Any store error leaves liveGrant false.
                liveGrant = AgentGrantStore.GetLiveGrantForProject(site ?? "") != null
                         || AgentGrantStore.GetLiveGrantForProject(
                                ProjectMetadataStore.DeriveProjectId(site) ?? "") != null;
            }
            catch { }
            var busy = CoordBusyStore.Get(site ?? "");
            // CoordBusyStore.BadgeLabel decides the label from the revoked flag, the grant flag,
            // the busy record and the current time.
            string label = CoordBusyStore.BadgeLabel(revoked, liveGrant, busy, nowUtc);
            tip = "";
            try
            {
                // The tip stays empty for every other label, and also when NotVerifiedWhy throws.
                if (label == "Not verified")
                    tip = CoordBusyStore.NotVerifiedWhy(busy, nowUtc);
            }
            catch { }
            // Runs after the try, so the revocation text is set even when the lookup above threw.
            if (label == "Banned") tip = "Your access to this project was revoked by its owner.";
            return label;
        }

        /// <summary>
        /// One tick's view of who is working on this project: the deduplicated display
        /// names, the same list without the current user, and the raw fresh sessions
        /// and presence rows they came from.
        /// </summary>
        public sealed class Working
        {
            /// <summary>
            /// Sessions and Presence keep the raw inputs, so Signature can recompute presence rings
            /// from the same snapshot without a second store read. Either may be null.
            /// </summary>
            internal List<SessSnap> Sessions;
            internal List<SessSnap> Presence;
            public IReadOnlyList<string> Names
            {
                get { return N; }
            }
            public IReadOnlyList<string> Others
            {
                get { return O; }
            }
            /// <summary>
            /// N and O are filled by WorkingFrom. Names and Others expose them as read-only lists.
            /// </summary>
            internal List<string> N = new List<string>();
            internal List<string> O = new List<string>();
        }

        public static Working WorkingNow(string site, string me, DateTime nowUtc)
        {
            List<SessSnap> presence = null;
            // A failed presence read counts as no presence data (null), in the same way
            // FreshSessions returns null on failure.
            try { presence = ProjectPresenceStore.GetFresh(site ?? "", nowUtc); } catch { }
            return WorkingFrom(presence, FreshSessions(site, nowUtc), me, nowUtc);
        }

        private static Working WorkingFrom(List<SessSnap> presence, List<SessSnap> sessions,
                                           string me, DateTime nowUtc)
        {
            var w = new Working { Sessions = sessions, Presence = presence };
            w.N = WorkingNames(presence, sessions, nowUtc);
            // O is N minus the entries IsMe matches, in N's order. With N = [Ana, Bo] and display
            // names "Ana" and "Ana Lee" matching through SameUser, O is [Bo].
            foreach (var x in w.N)
            {
                if (!IsMe(x, me)) w.O.Add(x);
            }
            return w;
        }

        private static List<SessSnap> FreshSessions(string site, DateTime nowUtc)
        {
            try
            {
                // The session strip is used only while the busy record is fresh, so a stale strip
                // cannot keep names on the working list. A null return means no session data.
                if (CoordBusyStore.IsFresh(CoordBusyStore.Get(site ?? ""), nowUtc))
                    return SessionStripStore.Get(site ?? "");
            }
            catch { }
            return null;
        }

        private static bool IsMe(string name, string me)
        {
            string n = (name ?? "").Trim();
            // "Someone" marks an unnamed holder and never counts as the current user. "Me" always
            // does, whatever me holds.
            if (n.Length == 0 || n == "Someone") return false;
            if (n == "Me") return true;
            // An empty me matches nobody, so Others then equals Names apart from any "Me" entry.
            return !string.IsNullOrEmpty(me) && SameUser(n, me);
        }

        /// <summary>
        /// Working names: session holders first, then presence rows ringed as Working.
        /// Names are reduced to first names and deduplicated; an unnamed holder shows as
        /// "Someone" only when nobody else is listed.
        /// </summary>
        private static List<string> WorkingNames(List<SessSnap> presence, List<SessSnap> sessions,
                                                 DateTime nowUtc)
        {
            // Session holders are added before presence rows, so when both name the same person
            // the session entry's spelling wins and comes first.
            var outList = new List<string>();
            Action<string> add = n => {
                string f = FirstName(n);
                // An empty first name becomes "Someone", so the unnamed holder still counts toward
                // the list.
                if (f.Length == 0) f = "Someone";
                // Duplicates are found by a case-insensitive compare of first names, so two people
                // who share a first name collapse into one entry.
                foreach (var x in outList) if (string.Equals(x, f, StringComparison.OrdinalIgnoreCase)) return;
                outList.Add(f);
            };
            if (sessions != null) foreach (var s in sessions) add(s.User);
            if (presence != null)
            {
                foreach (var s in presence)
                {
                    // A presence row whose user also holds a live session rings Working, but the
                    // duplicate check skips its already listed name.
                    int ring = PresenceRing(s, sessions, nowUtc);
                    if (ring == PresWorking) add(s.User);
                }
            }
            // The placeholder is dropped once a real name exists: [Someone, Ana] becomes [Ana],
            // while a lone [Someone] is kept. Remove is case-sensitive and takes only the first
            // match.
            if (outList.Count > 1) outList.Remove("Someone");
            return outList;
        }

        /// <summary>0 offline, 1 online and never seen working, 2 online but idle, 3 working (tx within 5 min).</summary>
        private static int PresenceKind(SessSnap s, DateTime nowUtc)
        {
            // Offline wins over everything, then an unset LastTxUtc, then the five-minute window.
            // A last tx 299 s ago gives 3, and one 300 s ago gives 2.
            if (!s.Online) return 0;
            if (s.LastTxUtc == DateTime.MinValue) return 1; // never seen working
            return (nowUtc - s.LastTxUtc).TotalSeconds < 300 ? 3 : 2;
        }

        /// <summary>Name/email identity test.</summary>
        private static bool SameUser(string a, string b)
        {
            // Both sides are trimmed and passed through Sem.DisplayName. An empty result on either
            // side never matches.
            string x = Sem.DisplayName((a ?? "").Trim());
            string y = Sem.DisplayName((b ?? "").Trim());
            if (x.Length == 0 || y.Length == 0) return false;
            if (string.Equals(x, y, StringComparison.OrdinalIgnoreCase)) return true;
            // A first-name match counts only when at least one display name is a single word.
            // "Ana" and "Ana Lee" match; "Ana Lee" and "Ana Ruiz" do not.
            return string.Equals(FirstName(x), FirstName(y), StringComparison.OrdinalIgnoreCase)
                && (x.IndexOf(' ') < 0 || y.IndexOf(' ') < 0);
        }

        /// <summary>Index of the live session held by the same user, or -1.</summary>
        private static int LiveSessionOf(string user, List<SessSnap> sessions)
        {
            if (sessions == null) return -1;
            // Returns the first match in list order. Callers only test the result against zero.
            for (int i = 0; i < sessions.Count; i++)
                if (SameUser(user, sessions[i].User)) return i;
            return -1;
        }

        private static int PresenceRing(SessSnap s, List<SessSnap> sessions, DateTime nowUtc)
        {
            // A live session outranks the presence row's own flags, so a session holder rings
            // Working even when the row says offline.
            if (LiveSessionOf(s.User, sessions) >= 0) return PresWorking;
            int kind = PresenceKind(s, nowUtc);
            // PresenceKind's four kinds fold into three rings: kind 3 gives Working, kinds 1 and 2
            // give Online, and kind 0 gives Offline.
            if (kind == 3) return PresWorking;
            return kind != 0 ? PresOnline : PresOffline;
        }

        private static string FirstName(string name)
        {
            string n = Sem.DisplayName((name ?? "").Trim());
            // An '@' that is not the first character cuts the name there, so an email-shaped
            // string keeps only its local part.
            int at = n.IndexOf('@');
            if (at > 0) n = n.Substring(0, at);
            // Without the exception below, the name is cut at the first space: "Ana Lee" gives
            // "Ana".
            int sp = n.IndexOf(' ');
            if (sp > 0)
            {
                string rest = n.Substring(sp + 1).Trim();
                // A single trailing word ending in '.' or starting with '#' keeps the whole name.
                // "Ana L." and "Ana #2" stay whole, while "Ana Lee Ruiz" becomes "Ana" because its
                // rest contains a space.
                if (rest.IndexOf(' ') < 0 && (rest.EndsWith(".", StringComparison.Ordinal)
                                              || rest.StartsWith("#", StringComparison.Ordinal)))
                {
                    return n; // an initial or device number after the name is part of the name
                }
            }
            return sp > 0 ? n.Substring(0, sp) : n;
        }

        /// <summary>The working dot shows when someone else is working and the project's notifications are on.</summary>
        public static bool WorkingDotOn(string site, int workingCount)
        {
            // A count of zero or below, or an empty site, hides the dot without reading
            // preferences.
            if (workingCount <= 0 || string.IsNullOrEmpty(site)) return false;
            // If the preference read throws, the dot shows.
            try { return ProjectPrefs.NotificationsOn(site); }
            catch { return true; }
        }

        /// <summary>"X working now", "X and Y working now" or "X and N others working now"; null when nobody.</summary>
        public static string WorkingPhrase(IList<string> names)
        {
            // From three names on, only the first is spelled out: [A, B, C] gives "A and 2 others
            // working now".
            if (names == null || names.Count == 0) return null;
            if (names.Count == 1) return names[0] + " working now";
            if (names.Count == 2) return names[0] + " and " + names[1] + " working now";
            return names[0] + " and " + (names.Count - 1).ToString() + " others working now";
        }

        /// <summary>
        /// Joins the working phrase and the activity line with " · ". When the activity line
        /// already starts with the single working person's name, that name is not repeated.
        /// </summary>
        public static string WithWorking(string phrase, string activity)
        {
            // A null activity counts as empty, so a phrase with no activity returns the phrase
            // alone.
            string act = activity ?? "";
            if (string.IsNullOrEmpty(phrase)) return act;
            if (act.Trim().Length == 0) return phrase;
            int dot = act.IndexOf(" · ", StringComparison.Ordinal);
            // single is the lone name in a one-person phrase: "Ana working now" gives "Ana".
            // Phrases for two or more people contain " and ", so single stays null.
            string single = phrase.EndsWith(" working now", StringComparison.Ordinal)
                            && phrase.IndexOf(" and ", StringComparison.Ordinal) < 0
                ? phrase.Substring(0, phrase.Length - " working now".Length) : null;
            // When the text before the first " · " has that lone name as its FirstName, the
            // leading name is dropped. Phrase "Ana working now" with activity "Ana · modified
            // a.txt" gives "Ana working now · modified a.txt". dot > 0 requires a non-empty
            // prefix.
            if (single != null && dot > 0
                && string.Equals(FirstName(act.Substring(0, dot)), single, StringComparison.OrdinalIgnoreCase))
                return phrase + act.Substring(dot);
            return phrase + " · " + act;
        }

        private static UserStateContext CoordContext(string site, DateTime nowUtc)
        {
            // The deriver gets only this site's coordination activity line. Every other context
            // field keeps its default.
            return new UserStateContext { CoordLastActivity = CoordActivityStore.RowLine(site ?? "", nowUtc) };
        }

        /// <summary>Derived activity line right now for one project row.</summary>
        public static string ActivityTextNow(string site, string me, DateTime nowUtc)
        {
            DerivedUserState d = null;
            try { d = UserStateDeriver.Derive(CoordContext(site, nowUtc)); } catch { }
            // Uses the same derivation and roster as Row, for callers that need only the text.
            return ActivityText(d, WorkingNow(site, me, nowUtc).Names);
        }

        private static string ActivityText(DerivedUserState d, IReadOnlyList<string> workingNames)
        {
            try
            {
                // With nothing derived, the code is "", and the catalog lookup runs with that
                // empty code.
                string code = d != null ? (d.ReasonCode ?? "") : "";
                string primary, extended;
                var entry = ErrorCatalog.TryGet(code);
                CardTexts(d, entry, out primary, out extended);
                // The roster is copied because WorkingPhrase takes an IList. A null roster becomes
                // an empty list and adds no phrase.
                var names = new System.Collections.Generic.List<string>(workingNames ?? new System.Collections.Generic.List<string>());
                // The working phrase is prepended only when there is no catalog entry or its Level
                // is the default value. Catalogued states with a level show their own text alone.
                if (entry == null || entry.Level == default)
                    primary = WithWorking(WorkingPhrase(names), primary ?? "");
                return primary ?? "";
            }
            catch { return ""; }
        }

        /// <summary>Primary and detail texts for a row card, from the derived state and its catalog entry.</summary>
        private static void CardTexts(DerivedUserState dCached, ErrorCatalog.Entry entry,
                                      out string extPrimary, out string extDetail)
        {
            // The two analysis codes keep the deriver's own texts, bypassing the catalog, whenever
            // it supplied a primary. Every other case prefers the catalog texts.
            string code = dCached != null ? (dCached.ReasonCode ?? "") : "";
            if ((code == "analysis_in_progress" || code == "analysis_slowing")
                && dCached != null && !string.IsNullOrEmpty(dCached.PrimaryText))
            {
                extPrimary = dCached.PrimaryText;
                extDetail = dCached.SecondaryText ?? "";
            }
            else
            {
                // The primary is the catalog Primary if set, otherwise the derived PrimaryText,
                // otherwise "".
                if (entry != null && !string.IsNullOrEmpty(entry.Primary))
                    extPrimary = entry.Primary;
                else
                    extPrimary = dCached != null ? (dCached.PrimaryText ?? "") : "";

                // The detail falls through four sources in order: catalog Extended, derived
                // SecondaryText, catalog Secondary, then "".
                if (entry != null && !string.IsNullOrEmpty(entry.Extended))
                    extDetail = entry.Extended;
                else if (dCached != null && !string.IsNullOrEmpty(dCached.SecondaryText))
                    extDetail = dCached.SecondaryText;
                else if (entry != null && !string.IsNullOrEmpty(entry.Secondary))
                    extDetail = entry.Secondary;
                else
                    extDetail = "";

                // For waiting_next_cycle with a positive countdown, the detail is replaced by a
                // formatted wait. A countdown of zero or below keeps the fallback chosen above.
                if (code == "waiting_next_cycle" && dCached != null && dCached.SecondsUntilNextSync > 0)
                {
                    int secs = dCached.SecondsUntilNextSync;
                    string left;
                    if (secs >= 3600)
                    {
                        // Hours and zero-padded minutes, with seconds dropped: 3725 s gives 1 h
                        // and 125 s left over, so "1h 02m".
                        int h = secs / 3600;
                        int m = secs % 3600 / 60;
                        left = h.ToString() + "h " + (m < 10 ? "0" + m.ToString() : m.ToString()) + "m";
                    }
                    else if (secs >= 60)
                    {
                        // Minutes and zero-padded seconds: 125 s gives "2m 05s".
                        int m = secs / 60;
                        int s = secs % 60;
                        left = m.ToString() + "m " + (s < 10 ? "0" + s.ToString() : s.ToString()) + "s";
                    }
                    else
                    {
                        // Under a minute the seconds are shown plainly: 45 s gives "45s".
                        left = secs.ToString() + "s";
                    }
                    extDetail = "The current cycle is finished. Next check in " + left + ".";
                }
            }
            // Any catalog code other than "OK" is prefixed, in the analysis branch as well. Code X
            // with primary "Sync stopped" reads "X — Sync stopped".
            if (entry != null && entry.Code != "OK" && !string.IsNullOrEmpty(entry.Code))
                extPrimary = entry.Code + " — " + extPrimary;
        }

        public static void NotConnectedText(string site, SC sc, bool needsCredentials, DateTime nowUtc,
                                            out string title, out string body)
        {
            // Exactly one explanation is chosen, by priority: revoked credentials, missing
            // credentials, recorded connection problems, a write pause, then generic wording. The
            // first match wins and the others go unmentioned.
            title = "Project not connected";
            // Problems is read up front but used only when neither of the first two cases applies.
            var problems = ConnectionHealthStore.Problems(site ?? "");
            if (sc != null && string.Equals(sc.CredentialStatus, "revoked", StringComparison.OrdinalIgnoreCase))
            {
                body = "Your access to this project has been revoked by the account owner.\r\n\r\n"
                     + "GalsaTra can no longer connect to it on your behalf. Ask the owner to re-share the project to restore access.";
            }
            else if (needsCredentials)
            {
                body = "This project has no usable FTP credentials, so GalsaTra cannot connect to it.\r\n\r\n"
                     + "Open the project settings and enter (or restore) the FTP server address, "
                     + "username and password. GalsaTra resumes observing once valid credentials are saved.";
            }
            else if (problems.Count > 0)
            {
                // Real error with its own reason: show ONLY that — no generic
                // "not connected" noise alongside.
                title = "Connection problem";
                var sb = new System.Text.StringBuilder();
                bool anyFtp = false, anyDb = false;
                foreach (var p in problems)
                {
                    // Each problem becomes one bullet with its message capitalised and its local
                    // clock time. A message "timeout" at 14:05 local reads "• Timeout (at
                    // 14:05).".
                    sb.Append("• ").Append(char.ToUpperInvariant(p.Message[0])).Append(p.Message.Substring(1))
                      .Append(" (at ").Append(p.Utc.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture));
                    sb.Append(").\r\n");
                    // Any Kind other than "ftp" counts as a database problem, so both hint
                    // paragraphs can appear together.
                    if (p.Kind == "ftp") anyFtp = true; else anyDb = true;
                }
                sb.Append("\r\n");
                if (anyFtp)
                    sb.Append("Open the project (click its name) and check the FTP server, username and password, then save: GalsaTra tests them before saving. ");
                if (anyDb)
                    sb.Append("Open the project, find the database under Databases, click Edit and Test, then Save. ");
                sb.Append("The yellow sign goes away by itself as soon as a connection succeeds again.");
                body = sb.ToString();
                return; // a real problem answers the question
            }
            else if (WriteHealthStore.IsBlocked(site ?? "", nowUtc))
            {
                // Back-pressure pause: not an error and not a connection problem; the text
                // explains why writes are held back.
                title = "Writes paused";
                // A null health record reads as phase "", which leads to the pacing wording.
                var wh = WriteHealthStore.Get(site ?? "");
                // "host_write_blocked": the host is reachable and reads work, but every write
                // is rejected — a host-side limit, not a credential fault.
                string phase = wh != null ? wh.Phase : "";
                // The ETA text is used only in the refusing and pacing wordings, not in the
                // host_write_blocked one.
                string eta = WriteHealthStore.EtaText(wh, nowUtc);
                if (phase == "host_write_blocked")
                {
                    body = "The hosting accepts the connection and READS work, but is REJECTING "
                         + "writes — a HOST-side limit, not a GalsaTra or credential problem.\r\n\r\n"
                         + "Most likely the account's file-count (inode) limit is reached (common "
                         + "on \"unlimited space\" plans — the space is unlimited, the number of "
                         + "files is not), the disk quota is full, or the FTP account is read-only. "
                         + "Free space by deleting old or abandoned files (database dumps, logs, "
                         + "snapshots), or check your hosting control panel. Writes resume "
                         + "automatically once the host accepts them again.";
                }
                else if (phase == "host_refusing")
                {
                    body = "This project's hosting is temporarily refusing connections — a host-level "
                         + "rate-limit/ban, usually triggered by too many connections in a short time."
                         + eta
                         + "\r\n\r\nGalsaTra cannot lift a host-side ban; it clears on its own. Writes "
                         + "resume automatically once the host accepts connections again — no action "
                         + "needed.";
                }
                else
                {
                    body = "GalsaTra is pacing writes to this project's host to protect it from a "
                         + "temporary FTP ban (too many logins in a short window)." + eta
                         + "\r\n\r\nWrites resume automatically — no action needed.";
                }
            }
            else
            {
                // No error on record: generic not-connected wording.
                body = "GalsaTra is not currently connected to this project.\r\n\r\nCheck the project settings and that GalsaTra is signed in to the cloud and observing.";
            }
        }

        public static DateTime Recency(string site)
        {
            try
            {
                // Returns whichever of the authority index's server recency and the overview
                // store's last activity ProjectOverviewStore.Newest picks. Any failure gives
                // DateTime.MinValue.
                return ProjectOverviewStore.Newest(
                    ProjectAuthorityIndex.ServerRecencyUtc(site), ProjectOverviewStore.LastActivityUtc(site));
            }
            catch { return DateTime.MinValue; }
        }

        /// <summary>
        /// The row's repaint signature: badge label, activity line, write pause, session
        /// count, cloud reach, working names, overview summary, unread badge and the
        /// presence rings. A row repaints only when this string changes.
        /// </summary>
        public static string Signature(string site, SC sc, string me, int cloudReach, DateTime nowUtc)
        {
            string s = site ?? "";
            // Fields are separated by '|' and most carry a short tag, so adjacent fields cannot
            // run together. An exception stops appending and returns the part built so far.
            var b = new System.Text.StringBuilder();
            try
            {
                bool revoked = sc != null && string.Equals(sc.CredentialStatus, "revoked", StringComparison.OrdinalIgnoreCase);
                // Unlike StateLabel, this checks for a live grant under the raw site key only.
                bool live = AgentGrantStore.GetLiveGrantForProject(s) != null;
                b.Append(CoordBusyStore.BadgeLabel(revoked, live, CoordBusyStore.Get(s), nowUtc));
                b.Append('|').Append(CoordActivityStore.RowLine(s, nowUtc));
                b.Append('|').Append(WriteHealthStore.IsBlocked(s, nowUtc) ? 'W' : '-');
                var strip = SessionStripStore.Get(s);
                // A missing strip writes -1, so it differs from an empty strip (0).
                b.Append("|s").Append(strip != null ? strip.Count : -1);
                // Only the sign of cloudReach is kept, so a change in its size alone does not
                // repaint: 5 and 9 both give "r1".
                b.Append("|r").Append(Math.Sign(cloudReach));
                var w = WorkingNow(s, me, nowUtc);
                // Names joined by commas, then the count of others, for example "wAna,Bo/1".
                b.Append("|w").Append(string.Join(",", w.N.ToArray())).Append('/').Append(w.O.Count);
                var o = ProjectOverviewStore.Get(s, nowUtc);
                // "-" is written when there is no overview or when Summary returns null.
                b.Append("|o").Append(o != null ? ProjectOverviewStore.Summary(o, w.O) ?? "-" : "-");
                b.Append("|u").Append(UnreadBadgeFor(s));
                // Presence rings, not LastTx/Online, so a moving tx age does not repaint.
                if (w.Presence != null)
                {
                    b.Append("|p");
                    foreach (var p in w.Presence)
                    {
                        // One ring digit (0, 1 or 2) per presence row, in store order.
                        b.Append(PresenceRing(p, w.Sessions, nowUtc));
                    }
                }
            }
            catch { }
            return b.ToString();
        }

        static string UnreadBadgeFor(string site)
        {
            // An empty site gives "" without touching the unread stores. The second output of
            // OfProject is passed straight to BadgeText.
            if (string.IsNullOrEmpty(site)) return "";
            try { bool x; return UnreadStore.BadgeText(UnreadTotals.OfProject(site, out x), x); }
            catch { return ""; }
        }

        /// <summary>Current user's name for the working list: full name, else email.</summary>
        public static string MeName(AuthState a)
        {
            if (a == null) return null;
            // First and last names are trimmed and joined. When both are empty the email is used,
            // and a missing email gives "". A null auth state gives null, which IsMe treats as no
            // current user.
            string n = ((a.FirstName ?? "").Trim() + " " + (a.LastName ?? "").Trim()).Trim();
            return n.Length > 0 ? n : (a.Email ?? "");
        }

        /// <summary>True iff a connection problem is recorded for this project.</summary>
        public static bool ConnectionProblem(string site)
        {
            // Any store failure reads as no problem.
            try { return ConnectionHealthStore.HasProblem(site ?? ""); } catch { return false; }
        }

        /// <summary>Wires database refs -> site-label resolution into ConnectionHealthStore.</summary>
        public static void WireConnectionHealthSites(Func<List<KeyValuePair<string, SC>>> sites)
        {
            // Passing null unhooks the resolver. Otherwise the lambda keeps the provider and calls
            // it on every lookup, so each lookup sees the site list of that moment.
            ConnectionHealthStore.SiteForRef = sites == null ? null
                : r => SiteForRef(r, sites);
        }

        internal static string SiteForRef(string r, Func<List<KeyValuePair<string, SC>>> sites)
        {
            try
            {
                // Only refs starting with "prj_" are resolved. Any other ref, a missing provider
                // or a null snapshot gives null.
                if (string.IsNullOrEmpty(r) || !r.StartsWith("prj_", StringComparison.Ordinal)
                    || sites == null) return null;
                var snapshot = sites();
                if (snapshot == null) return null;
                // Prefer the site whose recorded project id matches exactly; fall back to
                // deriving the canonical id for sites not yet recorded.
                foreach (var kv in snapshot)
                {
                    if (kv.Value != null && !string.IsNullOrEmpty(kv.Key)
                        && string.Equals(kv.Value.Pid, r, StringComparison.Ordinal))
                        return kv.Key;
                }
                // Second pass, reached only when no recorded Pid matched: each site's canonical
                // ref is derived and compared exactly. A derivation that throws counts as no match
                // for that site.
                foreach (var kv in snapshot)
                {
                    if (!string.IsNullOrEmpty(kv.Key))
                    {
                        string c = ""; try { c = ProjectRef.Canonical(kv.Key, null) ?? ""; } catch { }
                        if (string.Equals(c, r, StringComparison.Ordinal))
                            return kv.Key;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>Non-member access predicate for a project.</summary>
        public static bool IsNonMemberAccess(string site)
        {
            // Any failure reads as member access (false).
            try { return ZeroLocalState.IsNonMemberAccess(ProjectAuthorityIndex.Access(site ?? "")); }
            catch { return false; }
        }

        /// <summary>
        /// Outcome of one coordination round: POST /coord/activity/summary.php, then,
        /// when due, /coord/overview.php.
        /// </summary>
        public sealed class SummaryRound
        {
            /// <summary>
            /// False only when no bearer was given, and then nothing was sent.
            /// </summary>
            public bool Attempted;
            public bool Ok;          // 200 with rows applied
            /// <summary>
            /// Number of project rows whose activity event changed, as counted by ApplySummary.
            /// </summary>
            public int Changed;
            /// <summary>True when /coord/overview.php was actually sent this round.</summary>
            public bool OverviewAsked;
            /// <summary>True when overview.php answered and its statuses were merged into the cache.</summary>
            public bool OverviewOk;
            /// <summary>
            /// Failure description taken from the response or the exception. Empty on success.
            /// </summary>
            public string Why = "";
        }

        public static SummaryRound RefreshSummary(string bearer, string userId, bool foreground,
                                                  long nowMs, string reason)
        {
            var r = new SummaryRound();
            // Without a bearer no request is made, and the result has every flag false.
            if (string.IsNullOrEmpty(bearer)) return r;
            r.Attempted = true;
            try
            {
                // Posts an empty JSON object with 15000 as the timeout argument.
                var resp = RemoteApi.PostJson("/coord/activity/summary.php", "{}", bearer, 15000);
                if (resp != null && resp.Ok)
                {
                    // The poll is recorded as good before the body is applied, even if the body
                    // later turns out to hold no project rows.
                    CoordBusyStore.NotePoll(true, "", DateTime.UtcNow);
                    r.Ok = true;
                    r.Changed = ApplySummary(resp.RawBody ?? "", DateTime.UtcNow);
                    // The overview round runs after the summary is applied; a failed overview
                    // call leaves the prior snapshot untouched.
                    try { MaybeRefreshProjectOverview(bearer, userId, foreground, nowMs, false, r); }
                    catch (Exception oe) { try { FO.Log("PROJECT_OVERVIEW_EX " + oe.Message); } catch { } }
                }
                else
                {
                    // A null response and a non-OK response both count as a failed poll. The
                    // reason goes to the busy store, the round result and the log.
                    string why = resp != null ? resp.Describe() : "no answer at all (the call did not even start)";
                    CoordBusyStore.NotePoll(false, why, DateTime.UtcNow);
                    r.Why = why;
                    try { FO.Log("COORD_ACTIVITY_SUMMARY_FAIL reason=" + reason + " why=" + why); } catch { }
                }
            }
            catch (Exception ex)
            {
                // An exception also records a failed poll, and the overview round is not reached
                // on this path.
                try { CoordBusyStore.NotePoll(false, ex.Message, DateTime.UtcNow); } catch { }
                r.Why = ex.Message;
                try { FO.Log("COORD_ACTIVITY_SUMMARY_EX reason=" + reason + " ex=" + ex.Message); } catch { }
            }
            return r;
        }

        /// <summary>
        /// Sends /coord/overview.php at most once per interval (foreground or background
        /// cadence, unless forced). A change of account clears the cached statuses; an old
        /// server without the endpoint switches the round off.
        /// </summary>
        static void MaybeRefreshProjectOverview(string bearer, string userId, bool foreground,
                                                long nowMs, bool force, SummaryRound r)
        {
            // The account check, throttle decision and stamp happen together under the lock, so
            // two overlapping rounds cannot both pass the interval check. The request itself runs
            // outside the lock.
            if (string.IsNullOrEmpty(bearer)) return;
            string acctKey = userId ?? "";
            lock (_ovLk)
            {
                // A different user id, including a change to or from empty, resets the off switch
                // and clears cached statuses before any throttling check.
                if (!string.Equals(acctKey, _overviewUser, StringComparison.Ordinal))
                {
                    _overviewUser = acctKey;
                    _overviewOff = false;
                    ProjectOverviewStore.Clear(); // never show one account's statuses to another
                }
                if (_overviewOff) return;
                int every = foreground ? OverviewEveryFgMs : OverviewEveryMs;
                // With the 20000 ms foreground interval, a last send at 100000 and now at 115000
                // skips, and now at 120000 sends. force bypasses the check, and the stamp moves
                // even if the send then fails.
                if (!force && _overviewLastMs >= 0 && nowMs - _overviewLastMs < every) return;
                _overviewLastMs = nowMs;
            }
            r.OverviewAsked = true;
            var resp = RemoteApi.PostJson("/coord/overview.php", "{}", bearer, OverviewEveryFgMs);
            if (resp != null && resp.Ok)
            {
                // Parse may return null. Then nothing is replaced, passed to ConversationsGate or
                // noted for unread totals, and OverviewOk stays false.
                var parsed = ProjectOverviewStore.Parse(resp.RawBody ?? "", DateTime.UtcNow);
                if (parsed != null) ProjectOverviewStore.ReplaceAll(parsed); // the snapshot is the current truth
                // Each parsed project's Solo flag is handed to ConversationsGate under that
                // project's key.
                if (parsed != null) foreach (var kv in parsed) ConversationsGate.NoteServer(kv.Key, kv.Value.Solo);
                // The overview also carries the unread totals; a null parse changes nothing.
                if (parsed != null) { try { UnreadTotals.NoteOverview(acctKey, parsed); } catch { } }
                r.OverviewOk = parsed != null;
            }
            else if (SyndicationNotices.IsOldServer(resp))
            {
                // Once the round is switched off, later rounds return early until the account key
                // changes or the test reset runs.
                lock (_ovLk) { _overviewOff = true; }
                try { FO.Log("PROJECT_OVERVIEW_OLD_SERVER: overview.php not on the server yet; rows keep the latest-activity phrase"); } catch { }
            }
            else
            {
                try { FO.Log("PROJECT_OVERVIEW_FAIL why=" + (resp != null ? resp.Describe() : "no answer")); } catch { }
            }
        }
        /// <summary>Test-only — resets the overview round state.</summary>
        public static void ResetRoundStateForTests()
        {
            lock (_ovLk)
            {
                _overviewLastMs = -1;
                _overviewOff = false;
                _overviewUser = "";
            }
        }

        /// <summary>
        /// Applies a /coord/activity/summary.php body to all bridge state: the busy store,
        /// the live-sessions strip, presence, write health and the latest-activity line.
        /// Returns the number of project rows whose activity changed.
        /// </summary>
        public static int ApplySummary(string raw, DateTime rxUtc)
        {
            // Scans the body by hand: find the "projects" key, then the '[' after it, then walk
            // each top-level {...} object in turn.
            if (string.IsNullOrEmpty(raw)) return 0;
            int changed = 0;
            DateTime rx = rxUtc;
            try
            {
                // Read the projects array and its rows directly.
                int projKey = raw.IndexOf("\"projects\"", StringComparison.Ordinal);
                // With no projects key, or no array after it, 0 is returned and no store is
                // touched.
                if (projKey < 0) return 0;
                int lb = raw.IndexOf('[', projKey);
                if (lb < 0) return 0;
                int i = lb + 1;
                // Sites that reported a write phase this round. At the end, write-health records
                // for all other sites are dropped.
                var healthPresent = new System.Collections.Generic.HashSet<string>(
                                                                                    StringComparer.OrdinalIgnoreCase);
                while (i < raw.Length)
                {
                    while (i < raw.Length && raw[i] != '{' && raw[i] != ']') i++;
                    // Separators are skipped up to the next object or the array's closing bracket,
                    // and reaching ']' ends the scan.
                    if (i >= raw.Length || raw[i] == ']') break;
                    int start = i;
                    int depth = 0;
                    int end = -1;
                    bool inStr = false;
                    // Brace matching ignores braces inside quoted strings and skips the character
                    // after a backslash, so a '}' inside a value does not end the object.
                    for (int k = start; k < raw.Length; k++)
                    {
                        char c = raw[k];
                        if (inStr) { if (c == '\\') k++; else if (c == '"') inStr = false; continue; }
                        if (c == '"') { inStr = true; continue; }
                        if (c == '{') { depth++; continue; }
                        if (c == '}') { depth--; if (depth == 0) { end = k; break; } continue; }
                    }
                    // An unterminated object stops the scan, and rows already applied stay
                    // applied.
                    if (end < 0) break;
                    string obj = raw.Substring(start, end - start + 1);
                    i = end + 1;
                    string key = _ActStr(obj, "site_name");
                    // Objects without site_name are skipped entirely, with no store updated for
                    // them.
                    if (string.IsNullOrEmpty(key)) continue;

                    try
                    {
                        // Each store update has its own try, so a failure in one does not stop the
                        // others for this row.
                        CoordBusyStore.Set(key,
                            _ActInt(obj, "busy") > 0,
                            _ActStr(obj, "busy_by"),
                            _ActStr(obj, "busy_since"),
                            _ActInt(obj, "queue"),
                            _ActStr(obj, "objective"),
                            _ActStr(obj, "expires_at"),
                            _ActStr(obj, "session_id"),
                            _ActStr(obj, "session_status"));
                    }
                    catch { }
                    try { SessionStripStore.Set(key, SessionsFromSummary(obj, rx)); }
                    catch { }
                    try
                    {
                        System.Collections.Generic.Dictionary<string, DateTime> pSeen;
                        System.Collections.Generic.Dictionary<string, string> pFull;
                        var pres = PresenceFromSummary(obj, out pSeen, out pFull);
                        ProjectPresenceStore.Set(key, pres, rx);
                        PresenceSeenStore.Set(key, pSeen);
                        PresenceNameStore.Set(key, pFull);
                    }
                    catch { }
                    try
                    {
                        string phase = _ActStr(obj, "write_phase"); // "" = healthy (key absent)
                        WriteHealthStore.Set(key, phase, _ActInt(obj, "write_retry_s"), rx);
                        // Only sites with a non-empty phase are kept for the RetainOnly call after
                        // the loop.
                        if (!string.IsNullOrEmpty(phase)) healthPresent.Add(key);
                    }
                    catch { }
                    // Coordination activity: the newest event by another actor.
                    int latestSeq = _ActInt(obj, "latest_seq");
                    string latestType = _ActStr(obj, "latest_type");
                    // Only rows with a positive latest_seq and a non-empty latest_type produce an
                    // activity event. Other rows just have their activity timestamp refreshed
                    // through Touch.
                    if (latestSeq > 0 && !string.IsNullOrEmpty(latestType))
                    {
                        string actString = "";
                        DateTime actUtc = DateTime.MinValue;
                        string actWho = "";
                        string sessObj = _ActStr(obj, "last_session_other_obj");
                        // A session objective from another actor wins over the last event, and the
                        // line reads "Actor · objective", or the objective alone when the actor
                        // name is empty.
                        if (!string.IsNullOrEmpty(sessObj))
                        {
                            string sa = CoordActivityStore.NiceName(_ActStr(obj, "last_session_other_actor"));
                            actUtc = MainForm.ParseActUtc(_ActStr(obj, "last_session_other_ts"));
                            var sb = new StringBuilder();
                            if (!string.IsNullOrEmpty(sa)) sb.Append(sa).Append(" · ");
                            sb.Append(sessObj);
                            actString = sb.ToString();
                            actWho = sa ?? "";
                        }
                        else
                        {
                            string at = _ActStr(obj, "latest_other_ts"), cl = _ActStr(obj, "latest_other_type");
                            // Otherwise both a timestamp and a type are needed. If either is
                            // missing, SetEvent still runs, with an empty text and MinValue time.
                            if (!string.IsNullOrEmpty(at) && !string.IsNullOrEmpty(cl))
                            {
                                actUtc = MainForm.ParseActUtc(at);
                                actWho = CoordActivityStore.NiceName(_ActStr(obj, "latest_other_actor")) ?? "";
                                actString = BuildActivityLabel(actWho, cl, _ActStr(obj, "latest_other_path"));
                            }
                        }
                        // Each SetEvent that reports a change counts once toward the return value.
                        // The sequence number comes from CoordActivityStore.NextSeq, not from
                        // latest_seq.
                        if (CoordActivityStore.SetEvent(key, actUtc, actString, CoordActivityStore.NextSeq(), rx, actWho)) changed++;
                    }
                    else
                    {
                        try { CoordActivityStore.Touch(key, rx); } catch { }
                    }
                }
                try { WriteHealthStore.RetainOnly(healthPresent); } // a lane the newest answer stopped reporting has no stall any more
                catch { }
            }
            catch (Exception ex)
            {
                try { FO.Log("COORD_ACTIVITY_APPLY_EX ex=" + ex.Message); } catch { }
            }
            if (changed > 0)
            {
                try { FO.Log("COORD_ACTIVITY_SUMMARY applied changed=" + changed.ToString()); } catch { }
            }
            return changed;
        }

        /// <summary>
        /// Server-side event row -> the display label the activity store uses:
        /// "actor · verb path" (actor and path only when present).
        /// </summary>
        private static string BuildActivityLabel(string actor, string type, string path)
        {
            // Known types map to fixed verbs, and session start and end leave out the path.
            // Unknown types show with underscores as spaces. Type file_modified, actor "Ana" and
            // path "/a.txt" give "Ana · modified /a.txt".
            string verb; bool hasPath = true;
            switch (type ?? "")
            {
                case "grant_authorized": verb = "working on"; break;
                case "grant_rejected": verb = "waiting on"; break;
                case "agent_session_started": verb = "started a session"; hasPath = false; break;
                case "agent_session_ended": verb = "finished a session"; hasPath = false; break;
                case "file_created": verb = "created"; break;
                case "file_modified": verb = "modified"; break;
                case "file_deleted": verb = "deleted"; break;
                case "file_renamed": verb = "moved"; break;
                case "file_copied": verb = "copied"; break;
                default: verb = (type ?? "").Replace('_', ' '); break;
            }
            var sb = new StringBuilder();
            if (!string.IsNullOrEmpty(actor))
                sb.Append(actor).Append(" · ");
            sb.Append(verb);
            if (hasPath && !string.IsNullOrEmpty(path))
                sb.Append(' ').Append(path);
            return sb.ToString();
        }

        private static bool ParseUtc(string s, out DateTime utc)
        {
            utc = DateTime.MinValue;
            if (string.IsNullOrEmpty(s)) return false;
            DateTime t;
            // A string without an offset is read as UTC, and the result is converted to UTC. On
            // failure utc stays MinValue and false is returned.
            if (!DateTime.TryParse(s, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out t)) return false;
            utc = t.ToUniversalTime(); return true;
        }

        /// <summary>Start time for a session whose start timestamp is missing or unparseable.</summary>
        private static readonly DateTime UnknownStart = DateTime.MinValue;

        /// <summary>
        /// Live-session roster rows from the summary body's '|'-joined sessions_* lists.
        /// With no session rows but busy set, one roster entry is built from
        /// busy_by/objective/busy_since.
        /// </summary>
        private static List<SessSnap> SessionsFromSummary(string obj, DateTime nowUtc)
        {
            var list = new List<SessSnap>();
            string txs = _ActStr(obj, "sessions_tx");
            string starts = _ActStr(obj, "sessions_start");
            string actors = _ActStr(obj, "sessions_actor");
            string objs = _ActStr(obj, "sessions_obj");
            string users = _ActStr(obj, "sessions_user");
            // The sessions_* lists are parallel by position. sessions_tx drives the loop, so a row
            // whose tx does not parse is dropped, and extra entries in the other lists are
            // ignored.
            string[] aTx = string.IsNullOrEmpty(txs) ? new string[0] : txs.Split('|');
            string[] aSt = string.IsNullOrEmpty(starts) ? new string[0] : starts.Split('|');
            string[] aAc = string.IsNullOrEmpty(actors) ? new string[0] : actors.Split('|');
            string[] aOb = string.IsNullOrEmpty(objs) ? new string[0] : objs.Split('|');
            string[] aUs = string.IsNullOrEmpty(users) ? new string[0] : users.Split('|');
            for (int i = 0; i < aTx.Length; i++)
            {
                DateTime tx;
                if (!ParseUtc(aTx[i], out tx)) continue;
                DateTime st;
                // A missing or unparseable start becomes UnknownStart instead of dropping the row.
                if (i >= aSt.Length || !ParseUtc(aSt[i], out st)) st = UnknownStart;
                // A missing trailing field reads as empty.
                string h = i < aAc.Length ? (aAc[i] ?? "") : "";
                string o = i < aOb.Length ? (aOb[i] ?? "") : "";
                // Shorter lists leave fields empty: tx "T1|T2" with users "Ana" gives two rows,
                // the second with an empty user.
                string dn = i < aUs.Length ? (aUs[i] ?? "") : "";
                list.Add(new SessSnap(st, tx, h, o, dn));
            }
            if (list.Count == 0)
            {
                // Legacy fallback: no session rows, one roster entry from busy_by/objective/busy_since.
                if (_ActInt(obj, "busy") > 0)
                {
                    DateTime bs;
                    bool has = ParseUtc(_ActStr(obj, "busy_since"), out bs);
                    // The holder's name falls back from busy_by to last_session_actor, and the
                    // goal from objective to last_session_obj.
                    string bb = _ActStr(obj, "busy_by");
                    if (string.IsNullOrEmpty(bb)) bb = _ActStr(obj, "last_session_actor");
                    string oj = _ActStr(obj, "objective");
                    if (string.IsNullOrEmpty(oj)) oj = _ActStr(obj, "last_session_obj");
                    // A parsed busy_since fills both start and tx. Without it, start is
                    // UnknownStart and tx is the receive time, so the holder looks recently
                    // active.
                    list.Add(new SessSnap(has ? bs : UnknownStart, has ? bs : nowUtc, "", oj, bb));
                }
                return list;
            }
            return list;
        }

        /// <summary>
        /// Presence rows from the summary body's '|'-joined conn_* lists, plus the last-seen
        /// time and the full display name per presence name.
        /// </summary>
        private static List<SessSnap> PresenceFromSummary(string obj, out Dictionary<string, DateTime> seen,
                                                          out Dictionary<string, string> full)
        {
            var list = new List<SessSnap>();
            seen = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            full = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string users = _ActStr(obj, "conn_user");
            // Without a conn_user list there are no presence rows, and both maps stay empty.
            if (string.IsNullOrEmpty(users)) return list;
            string ops = _ActStr(obj, "conn_op");
            string onlines = _ActStr(obj, "conn_online");
            string seens = _ActStr(obj, "conn_seen");
            string fulls = _ActStr(obj, "conn_full");
            string[] aFu = string.IsNullOrEmpty(fulls) ? new string[0] : fulls.Split('|');
            string[] aUs = users.Split('|');
            string[] aOp = string.IsNullOrEmpty(ops) ? new string[0] : ops.Split('|');
            string[] aOn = string.IsNullOrEmpty(onlines) ? new string[0] : onlines.Split('|');
            string[] aSe = string.IsNullOrEmpty(seens) ? new string[0] : seens.Split('|');
            for (int i = 0; i < aUs.Length; i++)
            {
                string u = (aUs[i] ?? "").Trim();
                if (u.Length == 0) continue;
                DateTime tx = DateTime.MinValue;
                // A missing or unparseable op time leaves tx at MinValue, which PresenceKind reads
                // as never seen working.
                if (i < aOp.Length) ParseUtc(aOp[i], out tx);
                // An absent conn_online list marks everyone online. When present, only an exact
                // "1" at the same index does, so users past its end are offline.
                bool online = aOn.Length == 0 || (i < aOn.Length && aOn[i] == "1");
                string nice = CoordActivityStore.NiceName(u);
                // The op time fills both the start and the last-tx slot. The NiceName form of the
                // user is the row's name and keys both maps.
                var snap = new SessSnap(tx, tx, "", "", nice);
                snap.Online = online;
                list.Add(snap);
                DateTime sn;
                if (i < aSe.Length && ParseUtc(aSe[i], out sn)) seen[nice] = sn;
                string fn = i < aFu.Length ? Sem.DisplayName((aFu[i] ?? "").Trim()) : "";
                // A full name is stored only when it differs from the short name, ignoring case.
                if (fn.Length > 0 && !string.Equals(fn, nice, StringComparison.OrdinalIgnoreCase))
                    full[nice] = fn;
            }
            return list;
        }

        /// <summary>String value of "key" in a flat JSON object ("" when absent).</summary>
        private static string _ActStr(string obj, string key)
        {
            // Takes the first occurrence of the quoted key text and the quoted text after the next
            // colon. Escape sequences inside the value are decoded; text that does not decode is
            // returned as written.
            string needle = "\"" + key + "\"";
            int k = obj.IndexOf(needle, StringComparison.Ordinal);
            if (k < 0) return "";
            int colon = obj.IndexOf(':', k);
            if (colon < 0) return "";
            int q1 = obj.IndexOf('"', colon);
            if (q1 < 0) return "";
            // The search for the closing quote steps past quotes preceded by a backslash.
            int q2 = obj.IndexOf('"', q1 + 1);
            while (q2 > 0 && obj[q2 - 1] == '\\') q2 = obj.IndexOf('"', q2 + 1);
            if (q2 < 0) return "";
            string raw = obj.Substring(q1 + 1, q2 - q1 - 1);
            return raw.IndexOf('\\') < 0 ? raw : (MiniJson.Parse("\"" + raw + "\"") as string ?? raw);
        }

        /// <summary>Non-negative integer value of "key" in a flat JSON object (0 when absent).</summary>
        private static int _ActInt(string obj, string key)
        {
            string needle = "\"" + key + "\"";
            int k = obj.IndexOf(needle, StringComparison.Ordinal);
            if (k < 0) return 0;
            int colon = obj.IndexOf(':', k);
            if (colon < 0) return 0;
            // Reads only the ASCII digits after the colon and any spaces or tabs. "queue": 12
            // gives 12. A negative, quoted or missing value gives 0.
            int p = colon + 1;
            while (p < obj.Length && (obj[p] == ' ' || obj[p] == '\t')) p++;
            int start = p;
            while (p < obj.Length && obj[p] >= '0' && obj[p] <= '9') p++;
            if (p == start) return 0;
            int v;
            // A digit run too large for int makes TryParse fail, and v is then 0.
            int.TryParse(obj.Substring(start, p - start), out v);
            return v;
        }

        public static void Observe(string site, SC sc, string bearer)
        {
            // The whole observation pass is handled by ObserveCycle.Run.
            ObserveCycle.Run(site, sc, bearer);
        }

        /// <summary>
        /// True when another project with a live agent grant uses the same FTP host, port
        /// and user as this one, so this project's observation yields to it.
        /// </summary>
        public static bool ObserveYieldsToAgent(string observingSite, SC sc, IDictionary<string, SC> sites)
        {
            try
            {
                if (sc == null || sites == null) return false;
                string host = (sc.Ho ?? "").Trim().ToLowerInvariant();
                string user = (sc.Us ?? "").Trim();
                if (host.Length == 0 || user.Length == 0) return false;
                // The identity key is the lowercased host, the port (21 when the stored port is
                // not positive) and the user, in the form "host|21|user".
                int port = sc.Po > 0 ? sc.Po : 21;
                string mine = host + "|" + port.ToString() + "|" + user;
                var live = AgentGrantStore.SnapshotLiveProjectIds();
                // With no live grants anywhere, nothing yields.
                if (live == null || live.Count == 0) return false;
                foreach (string other in live)
                {
                    SC osc;
                    // The observing site itself, ids missing from sites, and entries without a
                    // host or user are skipped.
                    if (string.IsNullOrEmpty(other) || string.Equals(other, observingSite, StringComparison.Ordinal)
                        || !sites.TryGetValue(other, out osc) || osc == null) continue;
                    string oh = (osc.Ho ?? "").Trim().ToLowerInvariant();
                    string ou = (osc.Us ?? "").Trim();
                    if (oh.Length == 0 || ou.Length == 0) continue;
                    int op = osc.Po > 0 ? osc.Po : 21;
                    // The host was lowercased first, but the user is compared exactly and
                    // case-sensitively.
                    if (string.Equals(oh + "|" + op.ToString() + "|" + ou, mine, StringComparison.Ordinal))
                        return true;
                }
            }
            catch { }
            // Reached when nothing matched or any step threw.
            return false;
        }
    }
}
