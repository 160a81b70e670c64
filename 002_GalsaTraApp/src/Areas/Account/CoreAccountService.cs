/*
 * Connects the account panel to the core. Each operation reads the current session from
 * CoreBoot.Session and captures its token on the calling thread. It then runs the portal call on
 * the thread pool with Task.Run and turns the ApiResponse into an AccountResult. The service also
 * keeps per-window state: a pending email change and a dirty profile, both tied to the session
 * they began in, plus the origin of the next sign-out. RaiseSignedOut and RaiseProfileChanged are
 * where that state is settled and cleared. CoreInternals forwards the remaining logic to
 * CoreSeamBridge.Account, replacing any exception with a fixed fallback.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GalsaTra.Core.Feedback;
using GalsaTra.Core.Networking;
using GalsaTra.Core.Session;
using GalsaTra.App.Areas.Onboarding;

namespace GalsaTra.App.Areas.Account
{
    public sealed class CoreAccountService : IAccountService
    {
        static AuthState State
        {
            // Any exception while reading CoreBoot.Session counts as no session, so callers below
            // see null and take their signed-out path.
            get { try { return CoreBoot.Session; } catch { return null; } }
        }
        static string Token
        {
            get { AuthState s = State; return s == null ? "" : s.Token ?? ""; }
        }

        public AccountProfile Profile
        {
            // No session or an empty token gives null. Otherwise it returns a fresh copy with
            // every null field turned into "".
            get
            {
                AuthState s = State;
                if (s == null || String.IsNullOrEmpty(s.Token)) return null;
                return new AccountProfile {
                    FirstName = s.FirstName ?? "", LastName = s.LastName ?? "", Email = s.Email ?? "",
                    Phone = s.Phone ?? "", UserId = s.UserId ?? "", MachineLabel = s.MachineLabel ?? ""
                };
            }
        }

        string _pendingEmail = "";
        /// <summary>
        /// Setting a non-empty value claims the current session as owner. Both getter and setter
        /// first drop values left from an earlier session.
        /// </summary>
        public string PendingEmail { get { ForgetIfOtherSession(); return _pendingEmail; } set { ForgetIfOtherSession(); _pendingEmail = value ?? ""; if (_pendingEmail.Length > 0) _owner = State; } }

        /// <summary>
        /// Gives "-" without a token, and also whenever the call fails or throws, since exceptions
        /// are swallowed.
        /// </summary>
        public Task<string> MemberSinceAsync()
        {
            string tok = Token;
            if (tok.Length == 0) return Task.FromResult("-");
            return Task.Run<string>(delegate {
                string since = "-";
                try {
                    ApiResponse r = AuthClient.GetAccountStats(tok);
                    if (r != null && r.Ok) since = AccountTexts.FormatDateShort(r.DataString("member_since"));
                } catch { }
                return since;
            });
        }

        public Task<SessionsResult> OtherSessionsAsync()
        {
            string tok = Token;
            if (tok.Length == 0) return Task.FromResult(new SessionsResult());
            return Task.Run<SessionsResult>(delegate {
                var result = new SessionsResult();
                ApiResponse r = null;
                try {
                    r = AuthClient.GetSessions(tok);
                    // Checked before the Ok test, so a deleted account ends the call here, without
                    // FailureText and without parsing peers.
                    if (AuthClient.IsAccountDeletedResponse(r))
                    {
                        // The account was deleted: show the detector's copy and settle the sign-out here.
                        result.AccountDeletedText = SessionRevocationDetector
                            .AnalyzeServerResponse(r.HttpStatus, "ACCOUNT_DELETED",
                                                   DateTime.UtcNow).CopyIt;
                        try { AuthClient.ClearLocalSession(); } catch { }
                        AuthState still = State;
                        // The sign-out is settled only if the session still holds the token this
                        // call used; a session signed in meanwhile is left alone. _closedHere then
                        // stops RaiseSignedOut from running the same sign-out again.
                        if (still != null && String.Equals(still.Token ?? "", tok,
                                StringComparison.Ordinal))
                        {
                            _signOutOrigin = AccountDeletedOrigin;
                            _closedHere = true;
                            LastSignOut = CoreSignOut.Run(AccountDeletedOrigin);
                        }
                        return result;
                    }
                } catch (Exception ex) { try { FO.Log("ACCOUNT_PANEL_GET_SESSIONS_FAIL ex=" + ex.Message); } catch { } }
                // If GetSessions threw, r is still null and the failure text reads "no answer from
                // GalsaTra".
                string fail = r != null && r.Ok
                    ? null : AccountTexts.OtherSessionsFailureText(r == null ? null : CoreResults.From(r));
                if (fail != null) { result.FailureText = fail; return result; }
                // Peers are parsed against the UtcNow seam. A parse error is logged, and the
                // result is returned without FailureText.
                try { result.Peers.AddRange(CoreSessionsReader.Peers(r.RawBody, UtcNow())); }
                catch (Exception ex) { try { FO.Log("ACCOUNT_PANEL_GET_SESSIONS_FAIL ex=" + ex.Message); } catch { } }
                return result;
            });
        }

        public Task<AccountResult> RevokeSessionAsync(string sessionId)
        {
            string tok = Token;
            // Unlike the read calls, an empty token is not short-circuited here: it is passed to
            // the portal and its answer is returned.
            return Task.Run<AccountResult>(delegate { return Wrap(delegate { return AuthClient.RevokeSession(tok, sessionId); }); });
        }

        public Task<LanguageState> GetLanguageAsync()
        {
            string tok = Token;
            // Without a token, LanguageState.Failed(null) is returned at once and no call is made.
            if (tok.Length == 0) return Task.FromResult(LanguageState.Failed(null));
            return Task.Run<LanguageState>(delegate { return CoreInternals.LanguageGet(tok); });
        }

        public Task<LanguageState> SetLanguageAsync(string code)
        {
            string tok = Token;
            if (tok.Length == 0) return Task.FromResult(LanguageState.Failed(null));
            return Task.Run<LanguageState>(delegate { return CoreInternals.LanguageSet(tok, code); });
        }

        public const string LogoutOrigin = "logout-from-account-panel";
        public const string DeleteOrigin = "delete-me-from-account-panel";
        public const string AccountDeletedOrigin = "account-deleted-from-account-panel";
        string _signOutOrigin;
        // Set when a server death was settled while the window was open (the Sessions panel discovering the
        // portal's ACCOUNT_DELETED): the next RaiseSignedOut, which is the window closing, must not settle
        // the death a second time.
        volatile bool _closedHere;
        // The account's email before the first edit that stuck; compared when the edit is over to keep the
        // remembered login email in step.
        string _emailBeforeEdit;
        /// <summary>
        /// True from the first applied edit until RaiseProfileChanged or a sign-out, and the signal
        /// that the saved session must be written again.
        /// </summary>
        bool _profileDirty;
        /// <summary>
        /// Compared by reference, so a new session object, even for the same account, drops the
        /// pending email and edit.
        /// </summary>
        AuthState _owner;
        // A pending code or edit belongs to the session it was typed in: once another session is current,
        // it is dropped.
        void ForgetIfOtherSession()
        {
            AuthState cur = State;
            if (_owner != null && !ReferenceEquals(_owner, cur))
            {
                _pendingEmail = "";
                _profileDirty = false;
                _emailBeforeEdit = null;
                _owner = null;
            }
        }

        public Task LogoutAsync()
        {
            string tok = Token;
            // The origin is set before the call so the RaiseSignedOut that follows records a
            // logout. A failed portal call is only logged, and the local sign-out happens in
            // RaiseSignedOut, not here.
            _signOutOrigin = LogoutOrigin;
            // Only the portal call runs off the UI thread.
            return Task.Run(delegate {
                try { if (!String.IsNullOrEmpty(tok)) AuthClient.Logout(tok); }
                catch (Exception ex) { try { FO.Log("ACCOUNT_PANEL_OFFUI_FAIL ex=" + ex.Message); } catch { } }
            });
        }

        public Task<AccountResult> RequestDeleteCodeAsync()
        {
            string tok = Token;
            return Task.Run<AccountResult>(delegate { return Wrap(delegate { return AuthClient.RequestDeleteCode(tok); }); });
        }
        public Task<AccountResult> DeleteAccountAsync(string code, string typedEmail)
        {
            string tok = Token;
            return Task.Run<AccountResult>(delegate {
                // The delete origin is recorded only for answers that settle the account; any
                // other answer keeps the earlier origin.
                AccountResult r = Wrap(delegate { return AuthClient.DeleteMe(tok, code, typedEmail); });
                // The rule itself is the core's (CoreInternals.DeleteMeClearsLocalSession).
                if (DeleteClearsLocalSession(r)) _signOutOrigin = DeleteOrigin;
                return r;
            });
        }

        // Is this DeleteMe answer a settlement (verdict, do not retry)? Delegates to the core.
        public bool DeleteClearsLocalSession(AccountResult r)
        {
            ApiResponse resp = CoreResults.Of(r);
            return resp != null && CoreInternals.DeleteMeClearsLocalSession(resp);
        }

        // Did this call land on the death branch because the account itself was deleted? Delegates to
        // the portal's own predicate (AuthClient.IsAccountDeletedResponse).
        public bool IsAccountDeletedResponse(AccountResult r)
        {
            ApiResponse resp = CoreResults.Of(r);
            return resp != null && AuthClient.IsAccountDeletedResponse(resp);
        }

        public Task<AccountResult> UpdateNameAsync(string firstName, string lastName)
        {
            string tok = Token;
            return Task.Run<AccountResult>(delegate { return Wrap(delegate { return AuthClient.ProfileUpdateName(tok, firstName, lastName); }); });
        }
        public Task<AccountResult> RequestEmailChangeAsync(string newEmail, string intent)
        {
            string tok = Token;
            return Task.Run<AccountResult>(delegate { return Wrap(delegate { return AuthClient.EmailChangeRequest(tok, newEmail, intent); }); });
        }
        public Task<AccountResult> ConfirmEmailChangeAsync(string code)
        {
            string tok = Token;
            return Task.Run<AccountResult>(delegate { return Wrap(delegate { return AuthClient.EmailChangeConfirm(tok, code); }); });
        }

        public bool ApplyProfile(AccountResult r)
        {
            AuthState s = State;
            ApiResponse resp = CoreResults.Of(r);
            if (s == null || resp == null) return false;
            string before = s.Email ?? "";
            ForgetIfOtherSession();
            // The profile update itself lives in the core (CoreInternals.ApplyProfile); only the first-edit
            // capture of _emailBeforeEdit/_owner stays on this side.
            if (!CoreInternals.ApplyProfile(s, resp)) return false;
            if (!_profileDirty) { _profileDirty = true; _emailBeforeEdit = before; _owner = s; }
            return true;
        }

        // What the most recent sign-out settled; null until a sign-out has run here.
        public SignOutSteps LastSignOut { get; private set; }

        public event Action SignedOut;
        public void RaiseSignedOut()
        {
            // With no recorded origin the sign-out is labelled "sign_out". The origin is cleared
            // at once so it cannot carry into a later sign-out.
            string origin = _signOutOrigin ?? "sign_out";
            _signOutOrigin = null;
            // A sign-out already settled while the window was open is not run a second time.
            bool verdictStands = _closedHere && State == null;
            _closedHere = false;
            if (!verdictStands) try { LastSignOut = CoreSignOut.Run(origin); } catch { }
            _pendingEmail = "";
            _profileDirty = false; _emailBeforeEdit = null; _owner = null;
            if (SignedOut != null) SignedOut();
        }

        public event Action ProfileChanged;
        public void RaiseProfileChanged()
        {
            ForgetIfOtherSession();
            AuthState s = State;
            // The edited profile is written back into the saved session now, and the remembered login
            // email follows a changed email.
            if (s != null && _profileDirty)
            {
                // The session is written to disk again only when it was kept with RememberMe.
                try { if (s.RememberMe) AuthClient.PersistAuthStateVerified(s, "profile_edit"); } catch { }
                // Emails that differ only in letter case do not count as a change.
                if (!String.Equals(_emailBeforeEdit ?? "", s.Email ?? "", StringComparison.OrdinalIgnoreCase))
                {
                    try { AuthPrefs p = AuthClient.LoadPrefs(); p.LastLoginEmail = s.Email ?? ""; AuthClient.SavePrefs(p); }
                    catch { }
                }
            }
            // Cleared even without a session, so the next edit starts from a fresh baseline.
            _profileDirty = false; _emailBeforeEdit = null;
            if (ProfileChanged != null) ProfileChanged();
        }

        static AccountResult Wrap(Func<ApiResponse> call)
        {
            // An exception is logged and leaves r null, which is still handed to CoreResults.From,
            // so callers get its result instead of an exception.
            ApiResponse r = null;
            try { r = call(); }
            catch (Exception ex) { try { FO.Log("ACCOUNT_PANEL_OFFUI_FAIL ex=" + ex.Message); } catch { } }
            return CoreResults.From(r);
        }

        // ---- pure-logic seams (test use) ----
        internal Func<DateTime> UtcNow = () => DateTime.UtcNow;
    }

    // Thin forwards to the core's account logic; when the core throws, the fallback value is returned.
    public static class CoreInternals
    {
        public static bool ApplyProfile(AuthState s, ApiResponse r)
        {
            try { return CoreSeamBridge.Account.ApplyProfile(s, r); }
            catch { return false; }
        }
        public static bool DeleteMeClearsLocalSession(ApiResponse r)
        {
            try { return CoreSeamBridge.Account.DeleteMeClearsLocalSession(r); }
            catch { return false; }
        }
        public static int AgentBridgeSignedOut(string why)
        {
            try { return CoreSeamBridge.Account.AgentBridgeSignedOut(why); }
            catch { return -1; }
        }
        public static int AgentIoWipeAll()
        {
            try { return CoreSeamBridge.Account.AgentIoWipeAll(); }
            catch { return -1; }
        }
        public static string AgentIoRoot()
        {
            try { return CoreSeamBridge.Account.AgentIoRoot(); }
            catch { return null; }
        }
        public static string McpCtrlPath()
        {
            try { return CoreSeamBridge.Account.McpCtrlPath(); }
            catch { return null; }
        }

        public static LanguageState LanguageGet(string bearer)
        {
            return Lang(delegate { return CoreSeamBridge.Account.LanguageGet(bearer); });
        }
        public static LanguageState LanguageSet(string bearer, string code)
        {
            return Lang(delegate { return CoreSeamBridge.Account.LanguageSet(bearer, code); });
        }
        /// <summary>
        /// A throwing call and a null answer both give LanguageState.Failed(null). Otherwise the
        /// fields are copied, with Language defaulting to "en" and the text fields to "".
        /// </summary>
        static LanguageState Lang(Func<CoreSeamBridge.Account.LanguageState> call)
        {
            CoreSeamBridge.Account.LanguageState r;
            try { r = call(); } catch { return LanguageState.Failed(null); }
            if (r == null) return LanguageState.Failed(null);
            return new LanguageState {
                Ok = r.Ok, OldServer = r.OldServer, Chosen = r.Chosen,
                Language = r.Language ?? "en", Source = r.Source ?? "",
                Error = r.Error ?? "", Code = r.Code ?? ""
            };
        }
    }
}
