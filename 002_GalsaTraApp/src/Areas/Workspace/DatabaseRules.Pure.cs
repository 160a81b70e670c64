/*
 * Holds the database tab's wording and the decisions behind it. Everything is static and
 * stateless, so each result depends only on its arguments, plus WsText for local time and the test
 * headline. The Test button's probe and agent ping go through TestLine, which asks AgentMessage
 * for the ping's text. A save's probe or ping goes through SaveFacts into a SaveTestFacts, whose
 * Ok, Code, Via and Transport ClassifySaveTest turns into Ok, Rejected or NotVerifiable.
 * MySqlPasswordForSave decides the password value a save sends, and the remaining helpers build
 * titles, status lines, the card's meta line and a hand-built PING body.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;

namespace GalsaTra.App.Areas.Workspace
{
    // The managed database servers tab: the per-database dialog's validation and save
    // planning. Add and Edit share one dialog and one set of rules, and every
    // user-facing string is defined once here.
    internal static class DatabaseRules
    {
        /// <summary>
        /// Dialog and list strings. SaveFacts reuses NotVerifiableWhy and RejectedSavedWhy as
        /// reasons, and PasswordFieldCue reuses VaultUnreadableText.
        /// </summary>
        internal const string RemoveDbText = "Remove database";
        internal const string MoreActionsTip = "More actions";
        internal const string EditText = "Edit";
        internal const string BlockedTitle = "Connections not changed";
        internal const string DuplicateTitle = "Duplicate name";
        internal const string AddTitle = "Add database connection";
        internal const string EditTitle = "Edit database connection";
        internal const string NameLabel = "Name (how you and the agents refer to this database)";
        internal const string HostLabel = "MySQL host";
        internal const string UserLabel = "MySQL user";
        internal const string PasswordLabel = "Password";
        internal const string TestAction = "Test connection";
        internal const string SaveAction = "Save";
        internal const string AddAction = "Add";
        internal const string CancelAction = "Cancel";
        internal const string TestingText = "Testing connection...";
        internal const string TestingBeforeSaveText = "Testing the connection before saving...";
        internal const string NeedHostUserPassword = "Enter host, user and password to test.";
        internal const string NeedHostUser = "Enter at least the host and user.";
        internal const string NeedPassword = "Enter the password.";
        internal const string NoVaultCopy = "The GalsaTra vault does not have this password and this PC has no copy: type it.";
        internal const string NameNeedsLetters = "The name must contain letters or digits.";
        internal const string PrimaryReserved = "'primary' is reserved - choose another name.";
        internal const string NotVerifiableWhy = "the password is only in the GalsaTra vault.";
        internal const string RejectedSavedWhy = "MySQL rejected the saved user or password.";
        internal const string NotVerifiedTitle = "Connection not verified";
        internal const string SaveAnyway = "Save anyway";
        internal const string NotSavedNotVerified = "Not saved: the connection could not be verified.";
        internal const string VaultTypeToTest = "The password is in the GalsaTra vault: type it, then test.";
        internal const string VaultTypeToSave = "The password is in the GalsaTra vault: type it, so GalsaTra can test the new host or user before saving.";
        internal const string VaultUnreadableText = "The password in the GalsaTra vault cannot be read: type it again";
        internal const string NotChangedTitle = "Databases not changed";
        internal const string ChangedByOthersTitle = "Connections changed by someone else";
        internal const string NotSavedTitle = "Database not saved";
        internal const string NotVerifiedListTitle = "Database not verified";
        internal const string GatewayTitle = "Database ready (managed via your site)";
        internal const string SavingStatus = "Saving the database change on the GalsaTra server...";

        /// <summary>
        /// Uses DisplayName, so a row named "primary" is announced by its user or host, the same as
        /// on its card.
        /// </summary>
        internal static string MoreDbName(DatabaseInfo c) => "More actions for " + DisplayName(c);

        /// <summary>
        /// The id is quoted exactly as passed, with no sanitizing.
        /// </summary>
        internal static string DuplicateText(string id)
            => $"A database named '{id}' is already in the list.";

        /// <summary>
        /// The reason follows the colon unchanged, then a blank line and the save-anyway advice.
        /// </summary>
        internal static string NotVerifiedBody(string why)
            => $"GalsaTra could not verify this database connection: {why}\n\n" +
               "You can save it anyway. If the credentials are wrong, the project will show the yellow sign as soon as an agent uses it.";

        /// <summary>
        /// Only the exact via "site_gateway" adds the note, giving "Connection OK (checked from the
        /// project's site). Saving...". Any other value, null included, gives "Connection OK.
        /// Saving...".
        /// </summary>
        internal static string SavingText(string via)
            => "Connection OK" + (via == "site_gateway" ? " (checked from the project's site)" : "") + ". Saving...";
        // The connection's name as the whole UI shows it: the name you gave, or, for
        // `primary`, the user (else the host) of the connection.
        public static string DisplayName(DatabaseInfo c)
            => c == null
                ? ""
                : string.IsNullOrEmpty(c.Name) || string.Equals(c.Name, "primary", StringComparison.OrdinalIgnoreCase)
                    ? string.IsNullOrEmpty(c.User) ? c.Host ?? "" : c.User
                    : c.Name;

        // The dialog's default proposal: lowercase letters, digits, '_' and '-',
        // spaces and dots folded into '-', at most 40 characters.
        public static string SanitizeId(string s)
        {
            // Null or empty input proposes nothing.
            if (string.IsNullOrEmpty(s))
                return "";
            var sb = new StringBuilder();
            // Trimming and lowercasing run first, so " My Shop.DB " becomes "my shop.db" and then
            // "my-shop-db". Any other character, such as '!' or an accented letter, is dropped.
            string t = s.Trim().ToLowerInvariant();
            foreach (char ch in t)
            {
                if ((ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '_' || ch == '-')
                    sb.Append(ch);
                else if (ch == ' ' || ch == '.')
                    sb.Append('-');
            }

            // Dashes are trimmed from both ends before the 40-character cut, so ".x." yields "x"
            // and an input made only of symbols yields "".
            string r = sb.ToString().Trim('-');
            return r.Length > 40 ? r.Substring(0, 40) : r;
        }
        // The card's meta line: user@host, and who saved it and when.
        internal static string SubText(DatabaseInfo c, DateTime nowUtc, TimeZoneInfo z)
        {
            if (c == null)
                return "";

            // A null User or Host concatenates as empty text.
            string s = c.User + "@" + c.Host;
            if (!string.IsNullOrEmpty(c.SavedBy))
            {
                DateTime sv = c.SavedUtc;
                // A SavedUtc of DateTime.MinValue means no time is known, so only "saved by" and
                // the name appear. Otherwise When adds a relative time, e.g. "app@h1 · saved by X
                // yesterday 14:05".
                s += " · saved by " + c.SavedBy + (sv == DateTime.MinValue ? "" : " " + When(sv, nowUtc, z));
            }

            return s;
        }
        /// <summary>
        /// savedNow picks the ending: true says the change is saved immediately, false says it
        /// applies when the project is saved.
        /// </summary>
        internal static string RemoveDbBody(DatabaseInfo c, bool savedNow)
            => $"Remove '{DisplayName(c)}' from this project? The agent will no longer be able to use it. This does not delete any data in the database{(savedNow ? ". The change is saved immediately." : ", and takes effect when you save the project.")}";

        /// <summary>
        /// Compares calendar days in zone z, not 24-hour spans. A time today, or later than now,
        /// shows "HH:mm"; one day back shows "yesterday HH:mm"; two to six days show weekday and
        /// time. Older times show day and month with time in the same year, else day, month and
        /// year without time. For example, saved 23:50 and now 00:10 the next local day gives d =
        /// 1, so "yesterday 23:50". Invariant culture keeps weekday and month names in English on
        /// any PC.
        /// </summary>
        internal static string When(DateTime utc, DateTime nowUtc, TimeZoneInfo z)
        {
            if (utc == DateTime.MinValue)
                return "";
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            DateTime w = WsText.Local(utc, z);
            DateTime n = WsText.Local(nowUtc, z);
            // Both values are dates at midnight, so the difference is a whole number of days and
            // the cast loses nothing.
            int d = (int)(n.Date - w.Date).TotalDays;
            if (d <= 0)
                return w.ToString("HH:mm", inv);
            if (d == 1)
                return "yesterday " + w.ToString("HH:mm", inv);
            if (d < 7)
                return w.ToString("ddd HH:mm", inv);
            return w.Year == n.Year ? w.ToString("d MMM HH:mm", inv) : w.ToString("d MMM yyyy", inv);
        }

        // The save's verdict: OK, a plain rejection, or "not verified".
        internal static DbSaveTest ClassifySaveTest(bool ok, string code, string via, bool transport)
        {
            // An OK test wins, whatever the other arguments say.
            if (ok)
                return DbSaveTest.Ok;
            // Only a definitive credential rejection from the site gateway or the
            // agent blocks a save: a transport failure means the router could not be
            // reached, not a rejection, and falls through to "not verified".
            if (!transport && code == "ERR_DB_CREDENTIAL" && (via == "site_gateway" || via == "agent"))
                return DbSaveTest.Rejected;
            // Everything else lands here, including a code in another case or a via other than
            // those two. For example, ok false, code ERR_DB_CREDENTIAL, via "agent" and transport
            // false give Rejected; the same with transport true give NotVerifiable.
            return DbSaveTest.NotVerifiable;
        }
        internal static string EscJ(string s)
        {
            if (string.IsNullOrEmpty(s))
                return "";
            // Backslashes are doubled first; otherwise the backslash added before each quote would
            // be doubled again. For example, a"b\ becomes a\"b\\.
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
        /// <summary>
        /// The doubled braces are literal braces in the interpolated string. Site "p1" and id
        /// "shop" give {"project_id":"p1","op":"PING","connection":"shop"}.
        /// </summary>
        internal static string PingBody(string site, string connectionId)
            => $"{{\"project_id\":\"{EscJ(site)}\",\"op\":\"PING\",\"connection\":\"{EscJ(connectionId)}\"}}";

        // The password value a save sends. Null = block (a save would bake in a
        // connection without a password); "" = keep the saved password; otherwise
        // what is typed.
        internal static string MySqlPasswordForSave(string typed, string original, bool isEdit, bool untouched, string answer)
        {
            // The vault answered NotStored and this PC has no copy: the password is
            // known to be gone and must not silently carry over.
            bool knownGone = string.IsNullOrEmpty(original) && answer == "NotStored";
            // untouched only counts on an edit; an add always goes on to the typed value.
            if (isEdit && untouched && !knownGone)
                return ""; // keep the saved password, never read
            // Whitespace-only input counts as empty. An edit with original "", answer "NotStored"
            // and nothing typed returns null, while the same edit with answer "InVault" returns
            // "".
            if (string.IsNullOrWhiteSpace(typed))
                return isEdit && !knownGone
                    ? "" // keep the saved copy
                    : null; // add, or a password that must not silently carry over
            // On an add this comparison is skipped, so any non-blank typed value is returned as
            // typed.
            if (isEdit && typed == (original ?? ""))
                return ""; // same as the saved value: leave the vault alone
            return typed;
        }
        // The dialog's vault note: what is happening with the saved password.
        internal static string PasswordFieldCue(string where) => where switch
        {
            "InVault" => "Stored in the GalsaTra vault",
            "ServerManaged" => "Kept by the GalsaTra server",
            "NeedsEntry" => "Password needed: type it again",
            "Checking" => "Checking the GalsaTra vault...",
            "VaultUnreachable" => "Could not check the GalsaTra vault",
            "VaultUnreadable" => VaultUnreadableText,
            _ => ""
        };
        // The Test button's verdict line: the direct probe's result and, when the
        // agent was asked too, what the agents get with the saved credential.
        internal static DbTestLine TestLine(DbProbe r, bool agentTried, DbPing ar)
        {
            // Only a real, non-Null probe answer with Ok counts as connected; a null probe also
            // reports 0 ms.
            bool connected = r != null && !r.Null && r.Ok;
            long ms = r != null ? r.Ms : 0;
            // The detail is "MySQL " plus the server version on success (empty if there is none),
            // the probe's own error when a real answer carries one, else "unreachable".
            string head = WsText.ConnTestLine(
                connected,
                ms,
                connected ? (string.IsNullOrEmpty(r.ServerVersion) ? "" : "MySQL " + r.ServerVersion)
                          : (r != null && !r.Null && !string.IsNullOrEmpty(r.Error)) ? r.Error : "unreachable");

            // Without an agent ping the line is the headline alone: success adds the Save hint in
            // Primary tone, failure stays Danger.
            if (!agentTried)
                return connected
                    ? new DbTestLine { Text = head + "\nClick Save to apply (agents use the saved credential).", Tone = DbTone.Primary }
                    : new DbTestLine { Text = head, Tone = DbTone.Danger };

            bool agentPong;
            string agentMsg = AgentMessage(ar, out agentPong);
            // Denial is read from the text: "1045" anywhere, or "denied" in any case.
            // AgentMessage's "access denied (1045)" matches both.
            bool denied = agentMsg.IndexOf("1045", StringComparison.Ordinal) >= 0
                || agentMsg.IndexOf("denied", StringComparison.OrdinalIgnoreCase) >= 0;
            string line;
            bool stale;
            // The branches are tried in order. A pong wins. A denial while the typed credentials
            // connected marks the saved ones stale and sets RepairOnSave. A denial without a
            // connection points to the password field. CREDENTIAL_NOT_FOUND returns early.
            // Anything else is a plain failure.
            if (agentPong)
            {
                line = "Agents now: OK (the saved credential works).";
                stale = false;
            }
            else if (denied && connected)
            {
                line = "Agents now: FAILED - " + agentMsg
                     + " - the saved credential is stale; click Save to repair the vault with yours.";
                stale = true;
            }
            else if (denied)
            {
                line = "Agents now: FAILED - " + agentMsg + " - fix the password above, then Save.";
                stale = false;
            }
            else if (agentMsg.IndexOf("CREDENTIAL_NOT_FOUND", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                line = "Agents now: not saved in the vault yet - click Save"
                     + (connected ? " and the agents will use these credentials." : " after fixing the credentials above.");
                // RepairOnSave follows connected here, and the tone is Primary rather than Success
                // even when connected.
                return new DbTestLine { Text = head + "\n" + line, Tone = connected ? DbTone.Primary : DbTone.Danger, RepairOnSave = connected };
            }
            else
            {
                line = "Agents now: FAILED - " + agentMsg + ".";
                stale = false;
            }

            // Success needs both halves; an agent pong with a failed direct probe still shows
            // Danger under "Agents now: OK".
            bool bothOk = connected && agentPong;
            return new DbTestLine { Text = head + "\n" + line, Tone = bothOk ? DbTone.Primary : DbTone.Danger, RepairOnSave = stale };
        }
        // The agent ping's verdict text (a successful pong is the empty message).
        internal static string AgentMessage(DbPing ar, out bool agentOk)
        {
            // agentOk is set false first, so every return except the pong leaves it false.
            agentOk = false;
            // Checks run in order: no result, then a thrown call's text verbatim, then a pong as
            // "", then Has1045, then a real error, else "unreachable".
            if (ar == null)
                return "unreachable";
            if (ar.Exception != null)
                return ar.Exception;
            if (!ar.Null && ar.Ok)
            {
                agentOk = true;
                return "";
            }

            return ar.Has1045 ? "access denied (1045)" : (!ar.Null && !string.IsNullOrEmpty(ar.Error)) ? ar.Error : "unreachable";
        }
        // What the save's own probe/ping proves. Transport: the test itself failed
        // to run, so the verdict is not about the database.
        internal sealed class SaveTestFacts
        {
            /// <summary>
            /// The string fields start as "" rather than null, so comparisons such as
            /// ClassifySaveTest's need no null checks.
            /// </summary>
            public bool Ok;
            public bool Transport;
            public string Code = "";
            public string Why = "";
            public string Via = "";
        }
        /// <summary>
        /// Picks one source of proof. A typed password is checked with the direct probe r.
        /// Otherwise, when the vault copy is kept, the agent's ping ar of the saved connection is
        /// used. Otherwise nothing can be checked.
        /// </summary>
        internal static SaveTestFacts SaveFacts(bool typed, DbProbe r, bool keepVault, DbPing ar)
        {
            var f = new SaveTestFacts();
            if (typed)
            {
                // Only a real probe answer can prove a rejection: a thrown call or a
                // null answer stays "not verified".
                if (r != null && r.Exception != null) { f.Why = r.Exception; f.Transport = true; }
                else
                {
                    bool got = r != null && !r.Null;
                    f.Ok = got && r.Ok;
                    f.Code = got ? r.Code : "";
                    f.Why = got ? r.Error : "";
                    f.Via = got ? r.Via : "";
                    // A missing or Null answer counts as transport, as does a probe that reports
                    // transport itself.
                    f.Transport = !got || r.Transport;
                }
            }
            else if (keepVault)
            {
                if (ar != null && ar.Exception != null) { f.Why = ar.Exception; f.Transport = true; }
                else
                {
                    bool got = ar != null && !ar.Null;
                    f.Ok = got && ar.Ok;
                    f.Code = got ? (ar.Error ?? "") : "";
                    // The ping's Error doubles as its code, and the literal "transport" marks a
                    // failed ping; UnwiredWorkspaceService's ping returns exactly that.
                    f.Transport = !got || ar.Error == "transport";
                    // Via is fixed to "agent", so a ping that really answered ERR_DB_CREDENTIAL
                    // becomes Rejected in ClassifySaveTest.
                    f.Via = "agent";
                    // Any other failure names its code; for example, "ERR_X" gives "the saved
                    // connection could not be checked (ERR_X).".
                    f.Why = f.Ok ? "" : f.Code == "ERR_DB_CREDENTIAL" ? RejectedSavedWhy
                          : "the saved connection could not be checked (" + f.Code + ").";
                }
            }
            else
            {
                // Neither typed nor kept: Ok and Transport stay false and Via stays "", so
                // ClassifySaveTest returns NotVerifiable.
                f.Code = "ERR_DB_NOT_VERIFIABLE";
                f.Why = NotVerifiableWhy;
            }

            return f;
        }

        // The outcome lines after a save.
        internal static string NotChangedStatus(string site) => "Databases not changed: " + site;
        internal static string ReloadedStatus(string site) => "Databases reloaded from the server: " + site;
        internal static string OfflineStatus(string site) => "Databases not changed (offline): " + site;
        /// <summary>
        /// The server's error follows a blank line unchanged.
        /// </summary>
        internal static string NotSavedBody(string site, string error)
            => "The GalsaTra server did not save the database change for " + site
             + ":\n\n" + error;

        internal static string SavedStatus(DbSaveOutcome o, string site)
        {
            // A null outcome or an empty Saved list falls back to the generic line with the site.
            if (o == null || o.Saved.Count <= 0)
                return "Databases saved on the GalsaTra server: " + site;
            // Saved ids are joined with ", " and the site is left out; ["a","b"] gives "Database
            // a, b saved on the GalsaTra server: ...".
            return "Database " + string.Join(", ", o.Saved.ToArray())
                 + " saved on the GalsaTra server: the agents of the project use it.";
        }
        /// <summary>
        /// Each id goes on its own "  - " bullet line after a blank line.
        /// </summary>
        internal static string NotVerifiedListBody(List<string> notVerified)
            => "The change was saved, but GalsaTra could not make these databases reachable:\n\n  - "
             + string.Join("\n  - ", notVerified.ToArray())
             + "\n\nMake sure the project has a working hosting connection in GalsaTra (the on-site gateway is installed over FTP) and that the host / user / password are correct.";

        /// <summary>
        /// The id is inserted verbatim between single quotes.
        /// </summary>
        internal static string GatewayBody(string id)
            => "The database '" + id + "' could not be reached directly from GalsaTra's cloud, so GalsaTra set up a small secure gateway on this project's own website and manages it through there. Nothing else to do. (As with FTP, the agent never sees the database credentials.)";

        /// <summary>
        /// For example, "shop", "app" and "h1" give 'shop' (app@h1).
        /// </summary>
        internal static string SavedWhat(string id, string user, string host)
            => "'" + id + "' (" + user + "@" + host + ")";
    }
}
