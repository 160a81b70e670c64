/*
 * Builds every user-facing string of the account panel and holds the small pure rules behind them.
 * Constants cover the fixed labels. The static methods turn server answers (AccountResult,
 * SessionPeer, LanguageState, OtpClock) into one message each, testing specific error codes before
 * a generic fallback that quotes Describe(). Other helpers check input before a call is sent
 * (EmailOk, DeleteConfirmReady) and shape profile data for display (DisplayName, FullName,
 * Initials, FormatDateShort). Nothing here keeps state, so every method gives the same text for
 * the same input.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using GalsaTra.App.Areas.Onboarding;
namespace GalsaTra.App.Areas.Account
{
    public static class AccountTexts
    {
        public const string Title = "Account";
        public const string ProfileTitle = "Profile";
        public const string ProfileNote = "Your GalsaTra account and the PCs signed in to it.";
        public const string EditProfile = "Edit profile";
        public const string CurrentDevice = "Current device";
        public const string OtherSessions = "Other sessions";
        public const string Phone = "Phone";
        public const string MemberSince = "Member since";
        public const string SupportId = "Support ID";
        public const string CopyTip = "Copy to clipboard";
        public const string Copied = "Copied ✓";
        public const string ManageSessions = "Manage sessions";
        /// <summary>
        /// LanguageCodes and LanguageLabels are parallel arrays: the label for a code sits at the
        /// same index, so both must be edited together and keep the same length.
        /// </summary>
        public static readonly string[] LanguageCodes = { "it", "en" };
        public static readonly string[] LanguageLabels = { "Italiano", "English" };
        public const string LanguageTitle = "Language";
        public const string LanguageText =
            "The language of your content: GalsaTra writes its suggestions for you in it, and asks "
            + "your agents to write plans, facts, questions and answers in it. The app itself stays "
            + "in English.";
        public const string LanguageOldServer = "This GalsaTra server does not support a language yet: suggestions stay in English.";
        /// <summary>
        /// A null or unknown code falls back to the English label: "fr" is not found (index -1), so
        /// the label at the index of "en" is returned, giving "English". This relies on "en"
        /// staying in LanguageCodes.
        /// </summary>
        public static string LanguageLabelOf(string code)
        {
            int i = Array.IndexOf(LanguageCodes, code ?? "");
            return LanguageLabels[i < 0 ? Array.IndexOf(LanguageCodes, "en") : i];
        }
        public static string LanguageReadError(string error) { return "Could not read the language: " + error; }
        /// <summary>
        /// OldServer wins over any error text, so an old server always gets the LanguageOldServer
        /// explanation rather than the raw error.
        /// </summary>
        public static string LanguageSaveError(LanguageState s)
        {
            return "The language was not saved: " + (s.OldServer ? LanguageOldServer : s.Error);
        }
        public const string DockTitle = "Dock";
        public const string DockText = "Whether GalsaTra keeps its icon in the Dock while its window is closed.";
        public const string SessionTitle = "Session";
        public const string SessionText = "Sign out of GalsaTra on this PC.";
        public const string Logout = "Logout";
        public const string LogoutConfirmTitle = "Logout";
        public const string LogoutConfirmBody =
            "Do you want to logout from GalsaTra on this PC? Your projects, chats and activity stay "
            + "online in your account. On this PC the open sessions of the AI agents are closed (revoked), "
            + "the agents lose access until you sign in again, and their session folders are deleted. What "
            + "stays here is only GalsaTra's settings and diagnostics, the list of your projects, GalsaTra's "
            + "registration in your AI clients (Claude, Codex), and any file an agent left in the exchange "
            + "folder (agent_io).";
        public const string Cancel = "Cancel";
        public const string DeleteSectionTitle = "Delete account";
        public const string DeleteSectionText = "Delete your GalsaTra account and sign out everywhere. This cannot be undone.";
        public const string DeleteAccountButton = "Permanently delete account";
        public const string AccountNotDeletedTitle = "Account not deleted";
        public static string AccountNotDeletedBody(string why) { return "Your session ended before the account could be deleted (" + why + "). Sign in again and retry."; }
        // ---- Sessions dialog (list + per-device revoke) ----
        public const string SessionsTitle = "Sessions";
        public const string Close = "Close";
        public const string CurrentSession = "Current session";
        public const string ThisPc = "This PC";
        public const string ThisPcNote = "This PC. To end this session, use Logout.";
        public const string OtherActiveSessions = "Other active sessions";
        public const string NoOtherSessions = "No other active sessions.";
        public const string Revoke = "Revoke";
        public const string Revoking = "Revoking…";
        public const string RevokeConfirmTitle = "Revoke this session?";
        public static string RevokeConfirmBody(string name)
        {
            return "GalsaTra on " + name + " is signed out and asks to sign in again at its next contact with "
                 + "GalsaTra (within a minute if it is running). Its projects and files are not touched.";
        }
        public const string RevokeConfirmOk = "Revoke session";
        /// <summary>
        /// Null peers, null entries and peers without a name are skipped, and only the first two
        /// names are spelled out. With four named peers A, B, C, D the result is "A, B and 2 more";
        /// with none it is "None".
        /// </summary>
        public static string OtherSessionsSummary(IList<SessionPeer> peers)
        {
            var names = new List<string>();
            if (peers != null)
                foreach (var p in peers)
                    if (p != null && !String.IsNullOrEmpty(p.Name)) names.Add(p.Name);
            if (names.Count == 0) return "None";
            if (names.Count == 1) return names[0];
            if (names.Count == 2) return names[0] + ", " + names[1];
            return names[0] + ", " + names[1] + " and " + (names.Count - 2) + " more";
        }
        /// <summary>
        /// An empty LastSeen or the literal "now" reads as "active now", and any other value is
        /// quoted after "last seen". The version prefix appears only when a version is known, so
        /// version 2.1 with LastSeen x gives "GalsaTra 2.1 · last seen x".
        /// </summary>
        public static string SessionMeta(SessionPeer p)
        {
            if (p == null) return "";
            string seen = String.IsNullOrEmpty(p.LastSeen) || p.LastSeen == "now"
                ? "active now" : "last seen " + p.LastSeen;
            string ver = String.IsNullOrEmpty(p.Version) ? "" : "GalsaTra " + p.Version + " · ";
            return ver + seen;
        }
        // Tooltip body: the full picture behind the sidebar's count, one session per line.
        public static string SessionsTooltip(IList<SessionPeer> peers)
        {
            // Unlike OtherSessionsSummary, peers with an empty name still get a line. LastSeen is
            // printed raw, so an empty value leaves a trailing "· ".
            var lines = new List<string>();
            if (peers != null)
                foreach (var p in peers)
                    if (p != null)
                        lines.Add(p.Name + (String.IsNullOrEmpty(p.Version) ? "" : " · " + p.Version)
                                         + " · " + p.LastSeen);
            return String.Join("\n", lines);
        }
        /// <summary>
        /// Returns null when the answer is Ok, so null means there is nothing to show. A missing
        /// answer and a failed one both produce the "Could not load" text.
        /// </summary>
        public static string OtherSessionsFailureText(AccountResult resp)
        {
            if (resp != null && resp.Ok) return null;
            return "Could not load the other sessions: "
                 + (resp == null ? "no answer from GalsaTra" : resp.Describe());
        }
        public enum RevokeResult { Revoked, AlreadyGone, Failed }
        /// <summary>
        /// Checks run in order and the first match wins. The session codes are tested before the
        /// 405 check, so a coded answer is never reported as an old server, and a 405 counts
        /// whether it is in HttpStatus or HostHttpStatus. Only ERR_SESSION_NOT_FOUND maps to
        /// AlreadyGone. ERR_CURRENT_SESSION is a failure, because this PC's session ends only
        /// through Logout.
        /// </summary>
        public static RevokeResult RevokeOutcome(AccountResult r, out string text)
        {
            text = "";
            if (r != null && r.Ok) { text = "Session revoked: GalsaTra on that PC asks to sign in again."; return RevokeResult.Revoked; }
            // A null answer and a null Code both become "", so the string comparisons below never
            // meet null.
            string code = r == null ? "" : r.Code ?? "";
            if (code == "ERR_SESSION_NOT_FOUND") { text = "That session had already ended."; return RevokeResult.AlreadyGone; }
            if (code == "ERR_CURRENT_SESSION") { text = "This is the session you are using: use Logout to end it."; return RevokeResult.Failed; }
            if ((r != null && r.HttpStatus == 405) || (r != null && r.HostHttpStatus == 405))
            { text = "This GalsaTra server cannot revoke sessions yet. Nothing was changed."; return RevokeResult.Failed; }
            if (code == "ERR_RATE_LIMITED")
            { text = "Too many sessions revoked in a few minutes. Wait, then try again."; return RevokeResult.Failed; }
            text = "Could not revoke the session: " + (r == null ? "no answer from GalsaTra" : r.Describe());
            return RevokeResult.Failed;
        }

        // ---- Edit profile ----
        public const string ProfileDialogTitle = "Edit profile";
        public const string Save = "Save";
        public const string Saving = "Saving…";
        public const string ConfirmEmail = "Confirm email";
        public const string Confirming = "Confirming…";
        public const string CodeTitle = "Confirm the new email";
        public const string FirstName = "First name";
        public const string LastName = "Last name";
        public const string Email = "Email";
        public const string CodeFromEmail = "Code from the email";
        public const string ResendCode = "Resend code";
        public const string AlreadyUsedText = "This code was already used. Request a new one.";
        public const string SupersededText = "This code was replaced by a newer one. Use the code in the latest email, or request a new one.";
        public static string EmailHintText(string current)
        {
            string cur = String.IsNullOrEmpty(current) ? "your current email" : current;
            return "If you change it, GalsaTra sends a code to the new address, and the email changes "
                 + "only when you type that code here. Until then you sign in with " + cur + ".";
        }
        public static string CodeSentText(string newEmail, bool active, string origEmail)
        {
            return (active ? "A code was already sent to " + newEmail + " and it is still valid."
                           : "We sent a code to " + newEmail + ".")
                 + " Type it here to change the email. Until then the account keeps " + origEmail + ".";
        }
        public static string NewCodeSentText(string newEmail, string origEmail)
        {
            return "We sent a new code to " + newEmail + ". Type it here to change the email."
                 + " Until then the account keeps " + origEmail + ".";
        }
        /// <summary>
        /// wait is in seconds and is split into minutes and zero-padded seconds: 75 gives "Resend
        /// code in 1:15", and 5 gives "Resend code in 0:05". Zero or less gives the plain
        /// ResendCode label.
        /// </summary>
        public static string ResendText(int wait)
        {
            if (wait <= 0) return ResendCode;
            return String.Format(CultureInfo.InvariantCulture,
                "Resend code in {0}:{1:D2}", wait / 60, wait % 60);
        }
        /// <summary>
        /// A null clock, or one whose remaining time is not Known, gives an empty string, so no
        /// countdown is shown. Expired is checked first and wins over Known.
        /// </summary>
        public static string CountdownText(OtpClock c)
        {
            if (c == null) return "";
            if (c.Expired) return "The code expired. Request a new code.";
            return c.Known ? "Code valid for " + OtpClock.MmSs(c.SecondsLeft) : "";
        }
        /// <summary>
        /// email picks the closing sentence, "The email was not changed." or "Nothing was
        /// changed.". The 404 test comes first: a not_control_plane host 404, or a plain 404 with
        /// no error code, is read as a server without this endpoint. ERR_SAME_EMAIL and
        /// ERR_OTP_RESEND_TOO_SOON are returned without the tail.
        /// </summary>
        public static string ProfileErrorText(AccountResult r, bool email)
        {
            string code = r == null ? "" : r.Code ?? "";
            string tail = email ? " The email was not changed." : " Nothing was changed.";
            if ((r != null && r.TransportKind == "not_control_plane" && r.HostHttpStatus == 404)
                || (r != null && r.HttpStatus == 404 && code == ""))
                return "Editing the account is not available yet: the GalsaTra server must be updated first." + tail;
            if (code == "ERR_INVALID_FIELD" || code == "ERR_INVALID_EMAIL")
                return (r.Message ?? "Check the fields.") + tail;
            if (code == "ERR_SAME_EMAIL") return "This is already the email of your account.";
            if (code == "ERR_EMAIL_NOT_USABLE") return "This email cannot be used for your GalsaTra account. Use another address." + tail;
            if (code == "ERR_OTP_INVALID")
            {
                // attempts_left drives the count: 2 gives "Wrong code. 2 attempts left.", 1 gives
                // "1 attempt left.", and zero or less shows only "Wrong code." before the tail.
                int left = r.DataInt("attempts_left");
                return (left > 0 ? "Wrong code. " + left + (left == 1 ? " attempt" : " attempts") + " left."
                                 : "Wrong code.") + tail;
            }
            if (code == "ERR_OTP_USED") return AlreadyUsedText + tail;
            if (code == "ERR_OTP_SUPERSEDED") return SupersededText + tail;
            if (code == "ERR_OTP_EXPIRED") return "The code expired. Request a new code." + tail;
            if (code == "ERR_OTP_LOCKED") return "Too many wrong codes. Request a new code." + tail;
            if (code == "ERR_OTP_NO_CODE") return "There is no valid code for this change. Request a new code." + tail;
            if (code == "ERR_REAUTH_CODE_MISMATCH")
                return "This code was asked from another GalsaTra window. Request a new code here." + tail;
            if (code == "ERR_NO_EMAIL_CHANGE") return "No email change is waiting. Enter the new email again." + tail;
            if (code == "ERR_OTP_RESEND_TOO_SOON")
                return "A code was sent a moment ago. Check the new address: Resend code turns green "
                     + "when you can ask for another.";
            if (code == "ERR_RATE_LIMITED") return "Too many attempts. Wait a few minutes, then try again." + tail;
            if (code == "ERR_MAIL_UNAVAILABLE") return "The code could not be sent by email. Try again in a moment." + tail;
            if (code == "ERR_AGENT_FORBIDDEN")
                return "The account can be changed only in the GalsaTra window, never by an agent." + tail;
            return "Could not save: " + (r == null ? "no answer from GalsaTra" : r.Describe()) + "." + tail;
        }
        public static bool EmailOk(string e)
        {
            if (String.IsNullOrEmpty(e) || e.Length < 5 || e.Length > 254) return false;
            return Regex.IsMatch(e, @"^[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}$");
        }

        // ---- Delete account ----
        public static string DeleteConfirmText(string email)
        {
            return "We email a one-time code to " + (!String.IsNullOrEmpty(email) ? email : "the account email") + ".";
        }
        public static string[] DeleteConsequences()
        {
            return new string[] {
                "You are signed out of GalsaTra on every PC, and this account can no longer sign in.",
                "You lose access to all your GalsaTra projects. On a project you own, its managers keep "
                  + "working, but nobody can invite or remove managers any more unless the project has "
                  + "another owner.",
                "Websites, hosting, files and databases are not touched.",
                "You can register again with the same email, as a new, empty account."
            };
        }
        public const string DeleteDialogTitle = "Delete your account?";
        public const string DeleteButtonText = "Delete account permanently";
        public const string Deleting = "Deleting…";
        public const string DeleteIntro = "This permanently deletes your GalsaTra account. It cannot be undone.";
        public const string ConfirmItsYou = "Confirm it's you";
        public const string EmailMeACode = "Email me a code";
        public const string SendNewCode = "Send a new code";
        public const string Sending = "Sending…";
        public const string TypeEmailToConfirm = "Type your account email to confirm";

        public static string DeleteMeFailureText(AccountResult resp)
        {
            return "Your account was NOT deleted and you are still signed in: " + (resp == null ? "no answer from GalsaTra" : resp.Describe());
        }
        /// <summary>
        /// Each known OTP or confirmation code maps to a message ending "Nothing was deleted."; any
        /// other code, and a null answer, fall back to DeleteMeFailureText. Here ERR_OTP_EXPIRED
        /// also covers a used code, since this flow has no ERR_OTP_USED branch.
        /// </summary>
        public static string DeleteFailureText(AccountResult r)
        {
            string code = r == null ? "" : r.Code ?? "";
            if (code == "ERR_OTP_INVALID")
            {
                int left = r.DataInt("attempts_left");
                if (left <= 0) return "Wrong code. Nothing was deleted.";
                return "Wrong code. " + left + (left == 1 ? " attempt" : " attempts") + " left. Nothing was deleted.";
            }
            if (code == "ERR_OTP_LOCKED") return "Too many wrong codes. Ask for a new code. Nothing was deleted.";
            if (code == "ERR_OTP_EXPIRED") return "The code expired or was already used. Ask for a new code. Nothing was deleted.";
            if (code == "ERR_REAUTH_CODE_MISMATCH")
                return "This code was asked from another GalsaTra window. Ask for a new code here. Nothing was deleted.";
            if (code == "ERR_CONFIRM_MISMATCH") return "The email you typed is not the email of this account. Nothing was deleted.";
            if (code == "ERR_REAUTH_REQUIRED") return "Ask for a code first. Nothing was deleted.";
            if (code == "ERR_RATE_LIMITED") return "Too many attempts. Wait a few minutes, then try again. Nothing was deleted.";
            return DeleteMeFailureText(r);
        }
        /// <summary>
        /// Returns true when a code was sent or one is still active, and sets text in every branch.
        /// Validity comes from expires_in in seconds, cut to whole minutes and never below one: 600
        /// gives "10 minutes", 90 gives "1 minute", and 30 rounds to 0 and is raised to 1. When
        /// code_active is set, the minutes are not mentioned.
        /// </summary>
        public static bool DeleteCodeOutcome(AccountResult r, out string text)
        {
            if (r != null && r.Ok)
            {
                string to = r.DataString("to");
                if (String.IsNullOrEmpty(to)) to = "the account email";
                int mins = Math.Max(1, r.DataInt("expires_in") / 60);
                if (r.DataBool("code_active"))
                {
                    text = "A code was already sent to " + to + " a moment ago. Check your inbox.";
                    return true;
                }
                text = "We sent a code to " + to + ". It is valid for " + mins + (mins == 1 ? " minute." : " minutes.");
                return true;
            }
            string c = r == null ? "" : r.Code ?? "";
            // Same old-server test as in ProfileErrorText: a not_control_plane host 404, or a 404
            // with no code.
            if ((r != null && r.TransportKind == "not_control_plane" && r.HostHttpStatus == 404)
                || (r != null && r.HttpStatus == 404 && c == ""))
                text = "Deleting the account is not available yet: the GalsaTra server must be updated first. Nothing was deleted.";
            else if (c == "ERR_RATE_LIMITED")
                text = "Too many codes asked. Wait a few minutes, then ask again.";
            else if (c == "ERR_MAIL_UNAVAILABLE")
                text = "The code could not be sent by email. Nothing was deleted; try again later.";
            else text = "Could not send the code: " + (r == null ? "no answer from GalsaTra" : r.Describe());
            return false;
        }
        public static bool DeleteConfirmReady(string code, string typedEmail, string accountEmail)
        {
            string c = (code ?? "").Trim();
            if (c.Length < 4 || c.Length > 10) return false;
            foreach (char ch in c) if (ch < '0' || ch > '9') return false;
            string mine = (accountEmail ?? "").Trim(), typed = (typedEmail ?? "").Trim();
            return mine.Length > 0 && String.Equals(mine, typed, StringComparison.OrdinalIgnoreCase);
        }
        // A name written all in lowercase or all in capitals is title-cased ("jane doe" becomes
        // "Jane Doe", "JANE" becomes "Jane"). Auto rules, never a per-person table.
        public static string DisplayName(string name)
        {
            string n = (name ?? "").Trim();
            // Text containing @ is taken as an email and is only trimmed.
            if (n.Length == 0 || n.IndexOf('@') >= 0) return n;
            // Only letters count: digits, spaces and punctuation leave the flags alone. So "JOHN
            // 2" is all capitals and becomes "John 2", while "42" has no letter and comes back
            // unchanged.
            bool hasLetter = false, allLower = true, allUpper = true;
            foreach (char c in n)
            {
                if (!Char.IsLetter(c)) continue;
                hasLetter = true;
                if (Char.IsLower(c)) allUpper = false;
                if (Char.IsUpper(c)) allLower = false;
            }
            if (!hasLetter || !(allLower || allUpper)) return n; // mixed case: the user wrote it like this
            // Lowercasing first matters, because ToTitleCase leaves words written entirely in
            // capitals as they are, so "JANE" would otherwise stay "JANE".
            return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(n.ToLowerInvariant());
        }
        /// <summary>
        /// First and last name are each trimmed, joined by one space and trimmed again, so a
        /// missing part leaves no stray space. DisplayName then applies, so "JANE" with an empty
        /// last name gives "Jane".
        /// </summary>
        public static string FullName(AccountProfile p)
        {
            if (p == null) return "";
            return DisplayName(((p.FirstName ?? "").Trim() + " " + (p.LastName ?? "").Trim()).Trim());
        }
        public static string Initials(string name)
        {
            string[] t = (name ?? "").Split(new[] { ' ', '.', '@', '_', '-' },
                StringSplitOptions.RemoveEmptyEntries);
            if (t.Length == 0) return "?";
            string s = t[0].Substring(0, 1);
            if (t.Length > 1 && (name ?? "").IndexOf('@') < 0) s += t[1].Substring(0, 1);
            return s.ToUpperInvariant();
        }
        /// <summary>
        /// A value without an offset is read as UTC, then shown in local time as day, abbreviated
        /// English month and four-digit year. Empty or unparsable input gives "-", a plain hyphen,
        /// unlike the em dash of ValueOrDash.
        /// </summary>
        public static string FormatDateShort(string iso)
        {
            if (String.IsNullOrEmpty(iso)) return "-";
            DateTime dt;
            if (DateTime.TryParse(iso, null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out dt))
                return dt.ToLocalTime().ToString("d MMM yyyy", CultureInfo.InvariantCulture);
            return "-";
        }
        public static string ValueOrDash(string v) { return String.IsNullOrEmpty(v) ? "—" : v; }
        /// <summary>
        /// Null, empty, and the em dash placeholder (even with spaces around it) all count as no
        /// phone.
        /// </summary>
        public static bool HasPhone(AccountProfile p)
        {
            return p != null && !String.IsNullOrEmpty(p.Phone) && p.Phone.Trim() != "—";
        }
    }
}
