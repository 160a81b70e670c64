/*
 * Turns project-list state into the strings and decisions the Projects page shows, with no UI
 * types involved, so each rule can be called and checked on its own. ProjectsRules holds the
 * logic: search matching, local-time wording from a UTC instant and a time zone, banner and badge
 * choices, fitting the title beside its badges, the row menu, New project form checks and port
 * defaults, the local folder name and the duplicate-project question. ProjectsText is the
 * catalogue of wording that the rules and the page draw from, and the rules read its menu labels
 * and its Protocols and Encryptions arrays by index. SiteCheck is the site field's result, and
 * MissingFor reads only its CanContinue flag. Every method works from its arguments and the
 * constants, so no state is carried between calls.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
// Pure rules behind the Projects page and its New project flow (Lane G99):
// the search filter, the date wording, the split decision of the em-dash title,
// how the row badges map onto a project's state, what the row's ⋯ menu holds and
// the single new-folder rule the site validation obeys. Plain .NET, no Avalonia:
// it is tested without a window.

namespace GalsaTra.App.Areas.Projects
{
    /// <summary>
    /// Every member is static, and nothing is written outside the arguments except the shown array
    /// that TitleLine fills in for its caller.
    /// </summary>
    public static class ProjectsRules
    {
        // The title never gives up less than this slice of its own width before
        // `status` is sacrificed to save it.
        public const double TitleMinW = 72;
        /// <summary>
        /// Counted once, and only when at least one badge or the WORKING dot sits beside the title;
        /// a bare title gets the whole available width.
        /// </summary>
        public const double TitleGap = 10;   // the title's margin right of the title
        /// <summary>
        /// Added after every shown badge, the last one included, so two badges of 80 and 60 claim
        /// 152, not 146.
        /// </summary>
        public const double BadgeGap = 6;    // the badges' StackPanel Spacing
        // ---- search ----------------------------------------------------------
        // One query, in the same vocabulary as the toolbar search: every
        // whitespace-separated term must appear somewhere in the text.
        public static bool ProjectMatches(string query, string text)
        {
            // A null or whitespace-only query matches every project, so an empty search box hides
            // nothing.
            string q = (query ?? "").Trim();
            if (q.Length == 0) return true;
            // A null text becomes empty, so any non-empty query fails against it.
            string t = text ?? "";
            // Terms are split on space, tab, CR and LF with empty pieces dropped, and each must
            // occur somewhere, in any order, under ordinal case-insensitive comparison: the query
            // "shop blog" matches "My Blog Shop" but not "My Shop".
            foreach (string term in q.Split(new[] { ' ', '\t', '\r', '\n' },
                StringSplitOptions.RemoveEmptyEntries))
                if (t.IndexOf(term, StringComparison.OrdinalIgnoreCase) < 0) return false;
            return true;
        }

        // ---- dates -----------------------------------------------------------
        // A point of time as the people around us say it: the clock for today,
        // the weekday for this week, the date once it is over. The same wording
        // serves "Created" and "Last session".
        public static string When(DateTime utc, DateTime nowUtc, TimeZoneInfo tz)
        {
            // DateTime.MinValue is the never-happened marker here and yields an empty string
            // instead of a time.
            if (utc == DateTime.MinValue) return "";
            // Invariant culture keeps weekday and month abbreviations in English whatever the
            // machine's locale is.
            var c = System.Globalization.CultureInfo.InvariantCulture;
            // Both instants are moved to the same zone before comparing, so the difference counts
            // calendar days in that zone, not 24-hour spans.
            DateTime t = Local(utc, tz), n = Local(nowUtc, tz);
            // At local 00:10, an event at 23:50 the evening before is one day back and reads
            // "yesterday 23:50", although only twenty minutes passed.
            int days = (int)(n.Date - t.Date).TotalDays;
            // Zero or negative: a time earlier today, or one in the future, shows just the clock.
            if (days <= 0) return t.ToString("HH:mm", c);          // today
            if (days == 1) return "yesterday " + t.ToString("HH:mm", c);
            // Two to six calendar days back show the abbreviated weekday with the clock.
            if (days < 7) return t.ToString("ddd HH:mm", c);        // a week back
            // Seven days or more within the same local year give day, abbreviated month and clock;
            // an earlier year gives day, month and year without the clock.
            if (t.Year == n.Year) return t.ToString("d MMM HH:mm", c);
            return t.ToString("d MMM yyyy", c);
        }
        /// <summary>
        /// Banner wording shows the clock alone when both instants fall on the same local day, and
        /// otherwise day, abbreviated month and clock; unlike When, it has no weekday, yesterday or
        /// year forms.
        /// </summary>
        static string Quando(DateTime utc, DateTime nowUtc, TimeZoneInfo tz)
        {
            DateTime t = Local(utc, tz), n = Local(nowUtc, tz);
            return t.Date == n.Date
                ? t.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture)
                : t.ToString("d MMM HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// SpecifyKind relabels the value as UTC without shifting it, which ConvertTimeFromUtc
        /// needs because it rejects values marked Local; a null zone falls back to the machine's
        /// zone.
        /// </summary>
        static DateTime Local(DateTime utc, TimeZoneInfo tz)
        {
            return TimeZoneInfo.ConvertTimeFromUtc(
                DateTime.SpecifyKind(utc, DateTimeKind.Utc), tz ?? TimeZoneInfo.Local);
        }

        // The title of the list's empty state. The account is said to be empty
        // only once the server has confirmed it and nothing is unverified since;
        // otherwise the title says the list has not been verified.
        public static string EmptyListTitle(DateTime lastVerifiedUtc,
            DateTime unverifiedSinceUtc, DateTime nowUtc, TimeZoneInfo tz)
        {
            // Both conditions are required: a confirmation on record (lastVerified set) and no
            // open outage (unverifiedSince at MinValue). If either fails, the title says the list
            // is unverified.
            if (unverifiedSinceUtc == DateTime.MinValue && lastVerifiedUtc != DateTime.MinValue)
                return "No projects on your account (checked with the server " + When(lastVerifiedUtc, nowUtc, tz) + ")";
            return "No projects to show - the list has not been verified by the GalsaTra server";
        }

        // The "project list unverified" banner. It is always a statement about the
        // server, never about the project: until the first confirmation the banner
        // says so and shows the list saved on this PC; afterwards it names the
        // moment that confirmation is about, and the time it broke when that moment
        // differs.
        public static string UnverifiedBannerText(DateTime unverifiedSinceUtc,
            DateTime lastVerifiedUtc, DateTime nowUtc, TimeZoneInfo tz)
        {
            // MinValue for unverifiedSince means no outage is open, and the empty string means no
            // banner is drawn.
            if (unverifiedSinceUtc == DateTime.MinValue) return "";
            string since = Quando(unverifiedSinceUtc, nowUtc, tz);
            // No confirmation was ever recorded, so the list on screen can only be the copy saved
            // on this PC.
            if (lastVerifiedUtc == DateTime.MinValue)
                return "GalsaTra can't reach the server to load your projects (trying since "
                    + since + "). The list shown is the one saved on this PC.";
            string check = Quando(lastVerifiedUtc, nowUtc, tz);
            // The two instants are compared as formatted text, so they count as one moment when
            // they read alike to the minute: a check at 09:14:05 and an outage from 09:14:50 on
            // the same day both give 09:14 and take the shorter wording.
            if (check == since)
                return "GalsaTra can't reach the server since " + since
                    + ". Your projects are shown as they were then; the list updates by"
                    + " itself when the connection is back.";
            return "GalsaTra can't reach the server since " + since
                + ". Your projects are shown as they were at " + check
                + "; the list updates by itself when the connection is back.";
        }

        // The one banner drawn when the change is shared by several projects,
        // or the unverified text when there is none. `problemNames` are the
        // project names whose own state needs attention.
        public static string SystemicBannerText(IList<string> problemNames,
            string unverifiedTxt, string mcpNotice)
        {
            string text;
            // A null list counts as zero names.
            int n = problemNames == null ? 0 : problemNames.Count;
            // With no problem project, the unverified text stands in, and it may itself be empty.
            if (n == 0) text = unverifiedTxt ?? "";
            else if (n == 1)
                text = problemNames[0] + " needs attention: open it to see what is wrong.";
            else
                text = n + " projects need attention: " + string.Join(", ", problemNames);
            // The notice follows a blank line, or stands alone when nothing came before, so the
            // result is empty only when all three inputs give nothing.
            if (!string.IsNullOrEmpty(mcpNotice))
                text = text.Length == 0 ? mcpNotice : text + "\n\n" + mcpNotice;
            return text;
        }

        // ---- badges ----------------------------------------------------------
        // The badge the row carries for a project state, or null for none: the
        // quiet states ("Free", "Aligned") read as the absence of a problem, so
        // they are not loud; the badge speaks only when a project needs
        // attention.
        public static string RowBadgeText(string stateLbl, int working, int cloudReach)
        {
            // A null label is treated like an empty one and gets no badge; a null return means no
            // badge is drawn.
            switch (stateLbl ?? "")
            {
                case "":
                case "Free":
                case "Aligned": return null;          // nothing to say
                case "Workflow": return null;         // the WORKING dot carries it
                case "Banned": return "Access revoked";
                case "Not verified":
                    // Unconfirmed while GalsaTra is online is rare enough to speak.
                    return cloudReach > 0 ? "Not verified" : null;
                // Any label not listed above, such as Syncing or Error, is shown as its own text.
                default: return stateLbl;
            }
        }
        /// <summary>
        /// Gives the tone for the same labels; anything not listed, including Free, Aligned and Not
        /// verified, falls to Neutral. It does not check whether RowBadgeText draws a badge at all.
        /// </summary>
        public static BadgeTone RowBadgeTone(string stateLbl)
        {
            switch (stateLbl ?? "")
            {
                // Workflow has no text badge, yet it still maps to Primary.
                case "Workflow": return BadgeTone.Primary;
                case "Syncing": return BadgeTone.Success;
                case "Banned":
                case "Error": return BadgeTone.Danger;
                case "Attention":
                case "Empty folder": return BadgeTone.Warning;
                case "Paused": return BadgeTone.Muted;
                default: return BadgeTone.Neutral;
            }
        }

        // ---- the title's line ------------------------------------------------
        // One line, the full name visible: badges and the WORKING dot are set
        // first; when there are more of them than fit, the last badge still
        // shown is hidden first. A one-line title then ellipses onto what room
        // is left. Units: the caller's (DIP).
        public static double TitleLine(double avail, double titleNat,
            double[] badgeW, double dotW, bool[] shown)
        {
            // shown must be at least as long as badgeW. It is both the working set and the result
            // the caller reads back, with one flag per badge.
            int n = badgeW != null ? badgeW.Length : 0;
            // A badge of zero or negative width starts hidden and is never counted.
            for (int i = 0; i < n; i++) shown[i] = badgeW[i] > 0;
            // Each pass either returns or hides one more badge, so the loop ends after at most n+1
            // passes.
            for (;;)
            {
                double badges = 0; bool any = false;
                for (int i = 0; i < n; i++)
                    if (shown[i]) { badges += badgeW[i] + BadgeGap; any = true; }
                // With nothing beside the title, side is zero; the dot alone still brings
                // TitleGap.
                double side = (any || dotW > 0 ? TitleGap + badges + dotW : 0);
                // Example with avail 200, title 250, badges 80 and 60 and no dot: side is 10+86+66
                // = 162 and the title gets 38, below 72, so the second badge is hidden. On the
                // next pass side is 96, and 104 is returned with shown set to true, false.
                double titleW = Math.Min(titleNat, avail - side);
                // The loop stops when the title has its minimum or no badge is left to give up;
                // the dot is never hidden.
                if (!any || titleW >= Math.Min(titleNat, TitleMinW))
                    return Math.Max(0, titleW);
                // Too little room for the title: hide the last badge still
                // shown, and measure again.
                for (int i = n - 1; i >= 0; i--)
                    if (shown[i]) { shown[i] = false; break; }
            }
        }

        // ---- the row menu ----------------------------------------------------
        // The entries of a project's ⋯ menu, top to bottom; "-" is a separator.
        // The owner detaches it ("Remove project…"), a collaborator leaves it
        // ("Leave project…").
        public static List<string> RowMenu(bool collaborator, ProjectExit exit)
        {
            // Activity and Project settings are always present; Connections appears only when
            // collaborator is false.
            var menu = new List<string> { ProjectsText.MenuActivity };
            if (!collaborator) menu.Add(ProjectsText.MenuConnections);
            menu.Add(ProjectsText.MenuSettings);
            // ProjectExit.None ends the menu with no trailing separator.
            if (exit == ProjectExit.None) return menu;
            // The separator sits only between the common entries and the exit entry.
            menu.Add("-");
            // Any exit value other than Remove and None yields Leave project.
            menu.Add(exit == ProjectExit.Remove
                ? ProjectsText.MenuRemove : ProjectsText.MenuLeave);
            return menu;
        }

        // ---- the New project dialog (Lane G99 §5.3) --------------------------
        // What is still missing before "Add project" is allowed, named plainly.
        // The folder is not asked as a choice: it is taken from the remote
        // folder derived out of Server, and a manual Remote FTP folder, when
        // present, is held to the same syntax rules.
        public static List<string> MissingFor(SiteCheck site, bool siteApplies, string siteText,
            bool hosting, bool editMode, string host, string user, string pass, string root)
        {
            // Entries come out in a fixed order (website, server, user, password, remote folder),
            // which MissingText turns into one sentence.
            var missing = new List<string>();
            // When siteApplies, the SiteCheck decides and a null check counts as missing;
            // otherwise any non-blank raw text is enough.
            if (siteApplies ? site == null || !site.CanContinue : (siteText ?? "").Trim().Length == 0)
                missing.Add("website");
            // Without hosting, the FTP fields are not asked for at all.
            if (!hosting) return missing;
            string h = (host ?? "").Trim();
            // Create mode demands a recognisable server name; edit mode does not.
            string rootDerived = h.Length > 0 ? FtpRemoteRootDeriver.DeriveFromHost(h) : "";
            // A blank host and an unrecognised one get different labels, never both, and edit mode
            // skips the recognition check.
            if (h.Length == 0) missing.Add("FTP server");
            else if (!editMode && rootDerived.Length == 0) missing.Add("a valid FTP server (e.g. ftp.example.com)");
            if ((user ?? "").Trim().Length == 0) missing.Add("user");
            // The password is not trimmed, so a value made only of spaces counts as given.
            if (string.IsNullOrEmpty(pass)) missing.Add("password");
            string folder = (root ?? "").Trim();
            // In create mode a blank folder means the derived one, so the derived value is what
            // gets syntax-checked; edit mode checks the folder exactly as typed, blank included.
            if (folder.Length == 0 && !editMode) folder = rootDerived;   // the effective value
            // The folder is judged only when the server passed the checks above, so a bad server
            // does not also raise a folder complaint. Any non-null answer from ValidateRootSyntax
            // counts as a problem.
            if (h.Length > 0 && (editMode || rootDerived.Length > 0))
                if (FtpRemoteRootDeriver.ValidateRootSyntax(folder) != null)
                    missing.Add("remote folder");
            return missing;
        }
        public static string MissingText(List<string> missing)
        {
            // A null or empty list gives an empty string, meaning nothing is missing.
            if (missing == null || missing.Count == 0) return "";
            if (missing.Count == 1) return "Still needed: " + missing[0] + ".";
            // All entries but the last are joined by commas and the last follows "and": website,
            // user, password becomes "Still needed: website, user and password."
            return "Still needed: " + string.Join(", ", missing.GetRange(0, missing.Count - 1).ToArray())
                + " and " + missing[missing.Count - 1] + ".";
        }
        // ---- the default port ------------------------------------------------
        // The port follows the protocol and the encryption while it holds a
        // default: 21 for FTP, 22 for SFTP, 990 for implicit TLS. Value semantics
        // only: the caller owns the fields and writes the result.
        public static string PortAfterProtocol(string protocol, string port)
        {
            // This is an exact, case-sensitive match against Protocols[1], and choosing that entry
            // always sets 22.
            if (protocol == ProjectsText.Protocols[1]) return "22";
            // Leaving SFTP turns a 22 back into 21, while a custom port such as 2121 is kept.
            return port == "22" ? "21" : port;
        }
        public static string PortAfterEncryption(string encryption, string port)
        {
            // Only the FTP default is swapped: 21 becomes 990 on Encryptions[2], and any other
            // port is left as typed.
            if (encryption == ProjectsText.Encryptions[2] && port == "21") return "990";
            // Moving to any other non-null encryption turns 990 back into 21; a null encryption
            // changes nothing.
            if (encryption != null && encryption != ProjectsText.Encryptions[2] && port == "990") return "21";
            return port;
        }
        public static bool ShowsUnencrypted(string protocol, string encryption)
        {
            // SFTP is matched case-insensitively here, unlike in the port rules, and is never
            // called unencrypted whatever the encryption field says.
            if (string.Equals(protocol, ProjectsText.Protocols[1], StringComparison.OrdinalIgnoreCase))
                return false;
            string e = (encryption ?? "").Trim();
            // Blank text, Encryptions[0] or the literal Nessuna count as no encryption, all
            // compared case-insensitively; any other text, known or not, counts as encrypted.
            return e.Length == 0 || string.Equals(e, ProjectsText.Encryptions[0], StringComparison.OrdinalIgnoreCase)
                || string.Equals(e, "Nessuna", StringComparison.OrdinalIgnoreCase);
        }

        // True when the Remote FTP folder the person is looking at no longer
        // matches the value GalsaTra suggests from Server, trailing slash ignored:
        // the signal the confirmation dialog acts on.
        public static bool IsManualOverride(string current, string suggested)
        {
            // Trailing slashes are stripped but a lone slash is kept, so "/public_html/" against
            // "/PUBLIC_HTML" is no override, and two blanks also match.
            string c = (current ?? "").Trim(), s = (suggested ?? "").Trim();
            while (c.Length > 1 && c.EndsWith("/")) c = c.Substring(0, c.Length - 1);
            while (s.Length > 1 && s.EndsWith("/")) s = s.Substring(0, s.Length - 1);
            return !string.Equals(c, s, StringComparison.OrdinalIgnoreCase);
        }

        // The single new-folder rule: the root of the projects area under
        // `baseDir`, then the project name with its spaces made underscores and
        // anything else unsafe removed ("project" when nothing is left).
        public static string LocalFolderFor(string baseDir, string name)
        {
            // Spaces become underscores before the filter, which keeps only ASCII letters, digits,
            // dot, underscore and hyphen: "My Site (2)" gives "My_Site_2", and a name made only of
            // accented letters gives an empty leaf.
            string leaf = Regex.Replace((name ?? "").Replace(' ', '_'), "[^a-zA-Z0-9._\\-]", "");
            // An empty leaf falls back to "project". A null baseDir becomes empty, which leaves a
            // relative path starting at projects.
            return System.IO.Path.Combine(baseDir ?? "", "projects", leaf == "" ? "project" : leaf);
        }

        // ---- the project already exists --------------------------------------
        // What the duplicate question of the New project flow says, and what its
        // wording promises. Two situations reach it:
        //  - the site is already on this PC but the server does not know it
        //    (`notRegistered`, the orphan case): the answer registers it on the
        //    server, exactly as a first creation does;
        //  - the account already has the project on the server too: the answer
        //    rewrites the entry on this PC and the server's saved connection
        //    from the values above, and both undertakings are in the wording.
        // The counts of the working files in the folder name what the answer
        // would remove.
        public static ExistsQuestion ExistsQuestionFor(string site,
            bool notRegistered, string folder, int syncFiles, int galsatraFiles)
        {
            // A null site is shown as an empty quoted name.
            string s = site ?? "";
            var q = new ExistsQuestion();
            // The same removal sentence is built once and placed into whichever body is chosen.
            string removed = RemovedText(folder, syncFiles, galsatraFiles);
            if (notRegistered)
            {
                q.Title = "Project already on this PC";
                q.Body = "\"" + s + "\" is already in the project list on this PC, but"
                    + " the GalsaTra server does not know it: it was added here and"
                    + " never registered.\n\nIf you continue, GalsaTra first creates the"
                    + " project on the GalsaTra server with the details you just"
                    + " entered, and only then replaces the entry on this PC. "
                    + removed + "\n\nIf the server cannot create it, nothing changes.";
                q.Ok = "Create on the server";
                // The orphan answer is not marked Danger, and its body states that nothing changes
                // if the server cannot create the project.
                q.Danger = false;
            }
            else
            {
                q.Title = "Project already exists";
                q.Body = "\"" + s + "\" is already in the project list on this PC and"
                    + " on the GalsaTra server.\n\nIf you continue, the entry on this PC is"
                    + " replaced with the details you just entered, and the hosting"
                    + " connection you entered replaces the one saved on the GalsaTra"
                    + " server for this project. " + removed + "\n\nThe project is"
                    + " not deleted from the server.";
                q.Ok = "Replace and continue";
                // Only the replace answer is marked Danger, matching a body that says the server's
                // saved connection is overwritten.
                q.Danger = true;
            }
            return q;
        }
        // The destructive clause of the question above: one sentence, naming
        // how many working files the folder holds and what will become of them
        // and of the rest. No files: nothing is removed and nothing is said
        // about removing it.
        static string RemovedText(string folder, int syncFiles, int galsatraFiles)
        {
            // A null or empty folder is named generically.
            string f = string.IsNullOrEmpty(folder) ? "the project folder" : folder;
            var kinds = new List<string>();
            // Any non-zero count lists its kind, a negative one included; zero leaves it out.
            if (syncFiles != 0) kinds.Add(".sync" + Conteggio(syncFiles));
            if (galsatraFiles != 0) kinds.Add(".galsatra" + Conteggio(galsatraFiles));
            // With neither kind listed, the sentence says nothing is removed.
            if (kinds.Count == 0)
                return "Nothing in " + f + " is removed, and the files on the hosting are not touched.";
            // The plural "folders" is used only with two kinds: counts 3 and 1 read ".sync (3
            // files) and .galsatra (1 file)".
            return "In " + f + " GalsaTra removes only its own working folder"
                + (kinds.Count > 1 ? "s " : " ") + string.Join(" and ", kinds.ToArray())
                + ", which it recreates by itself. Every other file in that folder"
                + " and every file on the hosting stays as it is.";
        }
        static string Conteggio(int n)
        {
            // A negative count prints no number, so the kind is named without a count; a count of
            // one takes the singular.
            return n < 0 ? "" : " (" + n + (n == 1 ? " file)" : " files)");
        }
        // The initials of the invitation dialog's inviter chip.
        public static string InviteInitials(string site)
        {
            // Passes the site text unchanged to ComputeInitials and returns its answer.
            return Controls.SiteRowCard.ComputeInitials(site);
        }
    }

    // The strings of this area live here, not in the form's constructors, so a
    // test can compare an alert against its catalog line.
    public static class ProjectsText
    {
        public const string PageTitle = "Projects";
        public const string PageSubtitle = "Create your own project, and let GalsaTra do the rest.";
        public const string NewProject = "New project";
        public const string SearchCue = "Search projects, planning, chats or activity";
        public const string SearchingWider = "Searching planning, chats and activity…";
        public const string SearchName = "Search projects";
        public const string ClearSearch = "Clear search";
        /// <summary>
        /// Joins the site and the reason with a spaced em dash.
        /// </summary>
        public static string FoundIn(string site, string why) { return site + " — " + why; }
        public static string NoMatch(string query)
        {
            // The query is trimmed, and null is shown as empty, inside curly quotes.
            return "No projects match “" + (query ?? "").Trim() + "”.";
        }
        public const string EmptyBody = "Add a project with New project in the sidebar:"
            + " GalsaTra then coordinates the agents working on it and records what they do in"
            + " its Activity.";
        public const string EmptyNote = "Missing a project you created on another PC?"
            + " Refresh the list from the cloud.";
        public const string RefreshFromCloud = "Refresh from cloud";
        public const string Refreshing = "Refreshing...";
        public const string CannotRefreshTitle = "Cannot refresh";
        public const string CannotRefreshBody = "You must be signed in to refresh from cloud.";
        public const string RefreshedTitle = "Refreshed";
        public static string LoadedFromCloud(int projects, int invites)
        {
            string s = "Loaded " + projects + " project(s) from cloud.";
            // The invites sentence is added only for a positive count.
            if (invites > 0) s += " " + invites + " pending invite(s).";
            return s;
        }
        public const string NoProjectsFoundTitle = "No projects found";
        public const string NoProjectsFoundBody = "Your account has no active projects on the cloud. Create a new project from the top-right button.";
        public static string OnlyInvites(int invites)
        {
            return "No active projects on the cloud, but you have " + invites + " pending invite(s). Accept them below.";
        }
        public const string CloudUnreachableTitle = "Cloud unreachable";
        public static string CloudUnreachable(string why)
        {
            // A null or empty reason ends the sentence at a full stop; otherwise the reason
            // follows a colon.
            return "The project list could not be read from the GalsaTra server"
                + (string.IsNullOrEmpty(why) ? "." : ": " + why);
        }
        public static string RefreshFailed(string msg) { return "Refresh failed: " + msg; }
        // -- row: the ⋯ menu ------------------------------------------------
        public const string MenuActivity = "Activity";
        public const string MenuConnections = "Connections";
        public const string MenuSettings = "Project settings";
        public const string MenuRemove = "Remove project…";
        public const string MenuLeave = "Leave project…";
        public const string MenuExportCodeMap = "Export code map (CODEMAP.md)…";
        public const string ExportCodeMapFileName = "CODEMAP.md";
        public const string ExportCodeMapFilterMd = "Markdown (*.md)";
        public const string ExportCodeMapFilterAll = "All files (*.*)";
        public static string ExportCodeMapDialogTitle(string site)
        {
            return "Save the code map of " + site + " on this PC";
        }
        public const string MoreTip = "More actions";
        public const string WorkingDotTip = "Someone is working on this project";
        // -- row: invitation -------------------------------------------------
        public static string InvitationFrom(string inviter, string expiresShort)
        {
            // The expiry part, with its dot separator, appears only when expiresShort is
            // non-empty.
            return "Invitation from " + inviter
                + (string.IsNullOrEmpty(expiresShort) ? "" : "  ·  Expires " + expiresShort);
        }
        public const string InvitePendingLine = "Pending invitation - accept to start syncing this project.";
        public const string Accept = "Accept";
        public const string Decline = "Decline";
        public const string InviteNotAcceptedTitle = "Invitation not accepted";
        public static string InviteOpened(string site)
        {
            return "Invitation accepted: " + site + " is open.";
        }
        public static string InviteWaiting(string site)
        {
            return "Invitation accepted. Opening " + site
                + " as soon as GalsaTra's server confirms you are a manager…";
        }
        // The reasons named when a newly accepted invitation's project could not
        // be opened yet, so the hint can say why GalsaTra did not open it.
        public const string InviteWhyNotSignedIn = "you are not signed in to GalsaTra";
        public const string InviteWhyNoAnswer = "GalsaTra's server did not answer";
        public const string InviteWhyNotMember =
            "the server has not confirmed your membership of the project yet";
        public static string InviteNotOpenedYet(string site, string why)
        {
            return "Invitation accepted, but " + site + " could not be opened yet: "
                + (string.IsNullOrEmpty(why) ? InviteWhyNoAnswer : why)
                + ". It is in your projects: open it again in a moment.";
        }
        public const string InviteNotDeclinedTitle = "Invitation not declined";
        public const string DeclineTitle = "Decline invitation";
        public const string DeclineBody = "Do you want to permanently decline this invitation?";
        // -- row: remove / leave ---------------------------------------------
        // One presentation for both exits: the dialog says what happens, what
        // is kept and what cannot be undone.
        public static string RemoveTitle(string site) { return "Remove project \"" + site + "\"?"; }
        public const string RemoveOk = "Remove project";
        public const string Cancel = "Cancel";
        public static string Removing(string site) { return "Removing project \"" + site + "\""; }
        public const string RemovingDetail = "Revoking credentials and managers' access.";
        // Determinate progress: a percentage under the label, clamped to 0–100.
        public static string WithPercent(string line, int pct)
        {
            // The percentage is clamped, so 130 shows 100% and -5 shows 0%.
            return line + "\n" + Math.Min(100, Math.Max(0, pct)) + "%";
        }
        public static string DeleteWarningBody(string siteName, bool asManager)
        {
            // asManager picks the wording: false gives the owner's text, and true says the project
            // goes for everyone and points to Leave project instead. Both use CRLF line breaks.
            if (!asManager)
                // The owner's wording: "your copy", never "everyone".
                return "This removes \"" + siteName + "\" from GalsaTra. Your website"
                    + " is not touched: its files and its databases stay exactly as"
                    + " they are. The only file GalsaTra removes from the hosting is"
                    + " its own database gateway, if it installed one.\r\n\r\nRemoved:\r\n"
                    + "  - GalsaTra's access: the FTP and MySQL credentials, from the"
                    + " cloud vault and from this PC\r\n"
                    + "  - The project settings in GalsaTra, on every PC signed in to"
                    + " your account\r\n"
                    + "  - Manager access: every manager you invited loses this project"
                    + " and is notified by email; pending invitations stop working\r\n"
                    + "  - This project's agent work counters (tasks and uptime)\r\n"
                    + "  - GalsaTra's own control files on this PC (.sync, .galsatra,"
                    + " CLAUDE.md)\r\n\r\n"
                    + "Kept:\r\n"
                    + "  - Your website, its files and its databases\r\n"
                    + "  - Your local folder, and every file in it that GalsaTra did"
                    + " not create\r\n"
                    + "  - The activity history, kept as a record of the work done\r\n\r\n"
                    + "This cannot be undone. To work on this project again, add it"
                    + " back and enter its credentials.";
            return "This removes \"" + siteName + "\" from GalsaTra for everyone."
                + " Your website is not touched: its files and its databases stay exactly"
                + " as they are. The only file GalsaTra removes from the hosting is its own"
                + " database gateway, if it installed one.\r\n\r\n"
                + "Removed:\r\n"
                + "  - GalsaTra's access: the FTP and MySQL credentials, from the cloud"
                + " vault and from this PC\r\n"
                + "  - The project, from your GalsaTra and from the owner's and every other"
                + " manager's: each of them is notified by email\r\n"
                + "  - Your access and every other manager's; pending invitations stop"
                + " working\r\n"
                + "  - This project's agent work counters (tasks and uptime)\r\n"
                + "  - GalsaTra's own control files on this PC (.sync, .galsatra, CLAUDE.md)\r\n\r\n"
                + "Kept:\r\n"
                + "  - Your website, its files and its databases\r\n"
                + "  - Your local folder, and every file in it that GalsaTra did not create\r\n"
                + "  - The activity history, kept as a record of the work done\r\n"
                + "  - The owner stays the owner, and can add the project back\r\n\r\n"
                + "This cannot be undone. To leave the project without removing it for"
                + " the others, use Leave project instead.";
        }
        public static string DisconnectBody(string site)
        {
            return "Leave \"" + site + "\"? You will stop managing this project and lose"
                + " proxy access to its files. The owner keeps the project and can"
                + " re-invite you later. Your local files are not touched.";
        }
        public const string DisconnectTitle = "Disconnect from project";
        public const string DisconnectOk = "Disconnect";
        public const string DisconnectNeedsSignInTitle = "Disconnect";
        public const string DisconnectNeedsSignIn =
            "You must be signed in to disconnect from a project.";
        public static string Disconnecting(string site) { return "Disconnecting from \"" + site + "\""; }
        public const string DisconnectingDetail = "Revoking your access…";
        public static string Disconnected(string site) { return "Disconnected from '" + site + "'."; }
        public static string DisconnectFailed(string site, string why)
        {
            return "Could not disconnect from \"" + site + "\": " + why;
        }
        public static string Removed(string site) { return "Project '" + site + "' removed from GalsaTra."; }
        public const string RemovedWithWarningsTitle = "Project removed, with warnings";
        // The named, faithful list: what the cloud could not revoke, and why
        // MySQL access may remain.
        public static string RemovedWithWarnings(string site, IList<string> fails)
        {
            // The cast binds Join to its IEnumerable<string> overload so each entry becomes its
            // own bullet; a null fails list makes Join throw.
            return "\"" + site + "\" was removed from GalsaTra, but these could not be revoked"
                + " in the cloud:\r\n\r\n  - " + string.Join("\r\n  - ", (System.Collections.Generic.IEnumerable<string>)fails)
                + "\r\n\r\nThey may still grant access. A MySQL entry here also means GalsaTra's"
                + " database gateway may still be installed on the host.\r\n\r\nGalsaTra retries"
                + " the credential revoke server-side. To clear the rest, add the project back"
                + " while online and delete it again.";
        }
        // -- row: restore ----------------------------------------------------
        public const string RestoreTitle = "Restore project";
        public static string RestoreBody(string site)
        {
            return "Project '" + site + "' exists as deleted on the cloud.\n\n"
                + "Restore reactivates the project's coordination record - its collective memory,"
                + " timeline, journal, changelog and settings are kept and brought back - and"
                + " propagates it to your other PCs. Your website files and folders are NOT"
                + " touched (GalsaTra no longer syncs files).";
        }
        /// <summary>
        /// The text is the same as RestoreBody, except that em dashes set off the parenthetical
        /// instead of hyphens.
        /// </summary>
        public static string RestoreBodyLane(string site)
        {
            return "Project '" + site + "' exists as deleted on the cloud.\n\n"
                + "Restore reactivates the project's coordination record — its collective memory,"
                + " timeline, journal, changelog and settings are kept and brought back — and"
                + " propagates it to your other PCs. Your website files and folders are NOT"
                + " touched (GalsaTra no longer syncs files).";
        }
        public const string RestoreOk = "Restore";
        public const string RestoreFailedTitle = "Restore failed";
        public const string RestoreFailed = "Restore did not succeed. Check your connection and try again.";
        public static string Restored(string site) { return "Project '" + site + "' restored."; }
        // -- creating a project ----------------------------------------------
        // What GalsaTra shows when a create was not confirmed by the server,
        // instead of "Project created", which is only true of a confirmed answer.
        public static string NotCreatedStatus(string site) { return "Project not created: " + site; }
        public static string NotConfirmedStatus(string site) { return "Project not confirmed: " + site; }
        // a create that arrived after this PC's session had already ended: the
        // server may still hold it, but GalsaTra is no longer signed in to ask.
        public static string SessionEndedStatus(bool uncertain)
        {
            // uncertain picks the not-confirmed wording over the not-created one; unlike the
            // statuses around it, this one names no site.
            return (uncertain ? "Project not confirmed" : "Project not created")
                + ": your GalsaTra session has ended.";
        }
        public static string StillDeletedStatus(string site)
        {
            return "Project not created: '" + site + "' is still deleted on the server.";
        }
        public static string StaysDeletedStatus(string site)
        {
            return "Project not created: '" + site + "' stays deleted.";
        }
        public const string CloudSyncIncompleteTitle = "Cloud sync incomplete";
        public const string RetryNow = "Retry now";
        public const string NotNow = "Not now";
        public static string CreatedStatus(string site)
        {
            return "Project '" + site + "' created. Starting to observe the project cloud...";
        }
        public static string RetryNowQuestion(string msg)
        {
            return msg + "\n\nRetry now?";
        }
        public static string RegisteredOnControlPlane(string site)
        {
            return "Project '" + site + "' registered on the control plane.";
        }
        public static string DeletedInThePast(string why)
        {
            // why is placed inside the parentheses as given, even when it is empty.
            return "The control plane refused it: this project was deleted from this account in the past (" + why + ").";
        }
        // The connection credentials have no local copy: they are either saved
        // on the server or GalsaTra says so.
        public const string ConnectionsNotSavedTitle = "Connections not saved on the server";
        public static string ConnectionsSaved(string site)
        {
            return "Connections of " + site + " saved on the GalsaTra server.";
        }
        public static string ConnectionsNotSaved(string site, string why)
        {
            return "The hosting connection and the databases of " + site
                + " are not saved on the GalsaTra server"
                + (string.IsNullOrEmpty(why) ? "." : ":\n\n" + why)
                + "\n\nGalsaTra keeps connections only on the server, never on this PC:"
                + " open the project's Connections and enter them again when GalsaTra is online.";
        }
        public const string ConfirmRootTitle = "Confirm remote folder";
        public static string HostingFailedText(string reason)
        {
            // A null or empty reason reads as unknown error.
            return "Hosting connection failed: " + (string.IsNullOrEmpty(reason) ? "unknown error" : reason)
                + "\n\nCheck the server, user and password and try again.";
        }
        // Only shown when the auto-suggested folder has been changed: asking "are
        // you sure?" on every create would be noise.
        public static string ConfirmRootBody(string suggested, string selected)
        {
            return "This is not the auto-suggested folder.\n\nSuggested: " + suggested
                + "\nSelected: " + selected
                + "\n\nMake sure it is the correct root folder for your site on the server.";
        }
        public const string ConfirmRootOk = "Yes, use this folder";
        // -- the remote folder picker ----------------------------------------
        public const string BrowseTitle = "Browse remote FTP folder";
        public const string SelectedPath = "Selected path:";
        public const string Connecting = "Connecting...";
        public const string UseThisPath = "Use this path";
        public const string NoPathTitle = "No path";
        public const string NoPath = "Please select a folder from the tree or type one above.";
        public const string ConnectionFailed = "Connection failed. Check credentials.";
        public const string LoadingNode = "(loading...)";
        // -- New project dialog copy -----------------------------------------
        public const string NewHeader = "New project";
        public const string SiteLabel = "Project website";
        public const string SiteCue = "www.example.com";
        public const string SiteNote = "GalsaTra will connect to this site and discover its environment.";
        public const string HostingHead = "Hosting connection";
        public const string HostingNote = "The FTP access of the hosting where this site lives,"
            + " as shown in your hosting control panel.";
        public const string Protocol = "Protocol";
        public const string Encryption = "Encryption";
        // The same word as Databases' MySQL host: where the FTP server lives.
        public const string Server = "Server";
        // The same word as Databases' MySQL port.
        public const string Port = "Port";
        public const string User = "User";
        public const string Password = "Password";
        public const string ServerCue = "ftp.example.com";
        public const string RootLabel = "Remote FTP folder (project root on server)";
        public const string RootName = "Remote FTP folder";
        public const string Browse = "Browse";
        public const string BrowseTip = "Browse remote folder";
        public const string UnencryptedText = "This connection is not encrypted.";
        public const string RootOverrideWarning = "This is not the auto-suggested folder."
            + " Make sure it is your site's root folder on the server — the wrong folder means"
            + " GalsaTra will track the wrong location.";
        /// <summary>
        /// Order matters because PortAfterProtocol and ShowsUnencrypted read index 1 as SFTP, so
        /// reordering changes the port defaults and the warning.
        /// </summary>
        public static readonly string[] Protocols = { "FTP", "SFTP" };
        /// <summary>
        /// Index 0 is the no-encryption entry and index 2 the implicit one paired with port 990;
        /// the port and warning rules rely on these positions.
        /// </summary>
        public static readonly string[] Encryptions = { "None", "TLS/SSL Explicit", "TLS/SSL Implicit" };
        public const string AddProject = "Add project";
        public const string Testing = "Testing connection...";
        public const string Creating = "Creating project...";
        public const string Warning = "Warning";
        public const string HostingFailedTitle = "Hosting connection failed";
        public const string MissingCredentialsTitle = "Missing credentials";
        public const string MissingCredentials =
            "Please fill host, user and password before browsing remote folders.";
        public const string ErrorTitle = "Error";
        public static string CannotCreateFolder(string why)
        {
            return "Cannot create the local folder:\n" + why;
        }
        public static string CouldNotCreate(string why)
        {
            return "Could not create the project: " + why;
        }
        // Create while another creation is still running: the new site is not
        // guessed at or dropped, it is named back with the one already going.
        public static string StillCreating(string creating, string asked)
        {
            return "GalsaTra is still creating " + creating + " on the GalsaTra server."
                + " Wait for it to finish"
                + (!string.IsNullOrEmpty(asked) && !string.Equals(asked, creating, StringComparison.OrdinalIgnoreCase)
                    ? ", then add " + asked + " again" : "")
                + ": nothing else was sent.";
        }
        // The create arrived while the server still held its row as deleted:
        // GalsaTra restored it first, and says so when the server still refuses.
        public static string RestoredStillDeleted(string site, string why)
        {
            return "GalsaTra restored " + site + " on the GalsaTra server, but"
                + " the server still answers that it is deleted ("
                + (string.IsNullOrEmpty(why) ? "no answer from GalsaTra" : why)
                + ").\n\nNothing was added and GalsaTra does not ask again now."
                + " Try again later; if it keeps happening, report it from"
                + " Report a problem.";
        }
    }

    // -- the site field's own states ----------------------------------------
    public sealed class SiteCheck
    {
        /// <summary>
        /// A new instance starts at Empty, the first member, with every text empty and CanContinue
        /// false.
        /// </summary>
        public enum Kind { Empty, Invalid, Ok, Normalized, Duplicate, SimilarExists }

        public Kind State;
        public string Value = "";
        /// <summary>
        /// MissingFor reads only this field: while the site check applies, false keeps website in
        /// the missing list.
        /// </summary>
        public bool CanContinue;
        public string Message = "";
        public string Note = "";
        public string Address = "";
        public string Detail = "";
    }
}
