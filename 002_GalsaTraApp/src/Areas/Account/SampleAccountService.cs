/*
 * Provides an in-memory account service whose answers are set by a Scenario chosen at
 * construction, plus public result fields that the harness can overwrite before a call. Every call
 * increments Calls and appends its name and arguments to Log, so a harness can check which
 * requests a page made and in what order. The profile it holds changes only through ApplyProfile,
 * LogoutAsync and a delete that clears the session. The Loading scenario returns tasks that never
 * complete, which keeps a page on its placeholder. RaiseSignedOut and RaiseProfileChanged fire the
 * service events on demand.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GalsaTra.App.Areas.Account
{
    // A working IAccountService for the sample (Sample.cs): the pages and
    // the sheets run against state in memory, and a scenario shapes that
    // state so the harness can capture every situation the real service
    // produces, including the failures.
    public sealed class SampleAccountService : IAccountService
    {
        public enum Scenario
        {
            /// <summary>
            /// Also the only scenario that fills Phone; every other scenario with a profile leaves
            /// it empty.
            /// </summary>
            Full,               // profile + sessions, a normal afternoon
            NoOtherSessions,
            Errors,             // sessions, member since and language all fail
            OldServer,          // the server answers but has no language yet
            Loading,            // answers never come (the placeholder stays)
            AccountDeletedElsewhere,
            ManyPeers,
            /// <summary>
            /// The constructor leaves the profile null, so Profile is null from the start.
            /// </summary>
            NoProfile,          // nothing cached
        }

        private readonly Scenario _sc;
        private AccountProfile _profile;

        /// <summary>
        /// Incremented by every async call, including calls whose tasks never complete.
        /// </summary>
        public int Calls;
        /// <summary>
        /// When set, SetLanguageAsync returns this object unchanged and does not store the
        /// requested code.
        /// </summary>
        public LanguageState SetLanguageResult;
        public string PendingEmail { get; set; } = "";
        public string Language = "en";
        public readonly List<string> Log = new List<string>();
        public AccountResult RevokeResult = AccountResult.Success();
        public AccountResult DeleteCodeResult = AccountResult.Success()
            .With("to", "mario.rossi@example.com").With("expires_in", 600);
        public AccountResult DeleteResult = AccountResult.Success();
        /// <summary>
        /// With the default null, UpdateNameAsync answers success with the names it was given,
        /// which ApplyProfile then copies into the profile.
        /// </summary>
        public AccountResult NameResult;            // null = success, echoing the new names
        public AccountResult EmailRequestResult = AccountResult.Success()
            .With("expires_in", 600).With("resend_after", 60);
        /// <summary>
        /// With the default null, the success carries PendingEmail as "email". If PendingEmail is
        /// still empty, ApplyProfile keeps the current address.
        /// </summary>
        public AccountResult ConfirmResult;         // null = success carrying PendingEmail

        public SampleAccountService(Scenario sc = Scenario.Full)
        {
            _sc = sc;
            if (sc != Scenario.NoProfile)
            {
                _profile = new AccountProfile
                {
                    FirstName = "MARIO",
                    LastName = "ROSSI",
                    Email = "mario.rossi@example.com",
                    Phone = sc == Scenario.Full ? "+39 02 0000 0000" : "",
                    UserId = "usr_7f3a9c21e4b8",
                    MachineLabel = "OFFICE-PC",
                };
            }
        }

        public AccountProfile Profile { get { return _profile; } }

        private static Task<T> Never<T>()
        {
            // The source is dropped at once, so the task can never complete and an awaiting page
            // stays in its loading state.
            return new TaskCompletionSource<T>().Task;
        }

        public Task<string> MemberSinceAsync()
        {
            Calls++;
            Log.Add("member_since");
            if (_sc == Scenario.Loading) return Never<string>();
            if (_sc == Scenario.Errors) return Task.FromResult("-");  // the service never returns "" : "-" is its shape
            return Task.FromResult("14 Mar 2026");
        }

        /// <summary>
        /// Static, so the harness can build the same peer list the service returns. The list has
        /// two peers, or four when many is true.
        /// </summary>
        public static List<SessionPeer> SamplePeers(bool many)
        {
            // The other copies of GalsaTra tied to this account.
            var list = new List<SessionPeer>
            {
                new SessionPeer
                {
                    SessionId = "ses_a1b2c3", Name = "LAPTOP-MARIO", Version = "13.2.48.97", LastSeen = "now",
                },
                new SessionPeer
                {
                    SessionId = "ses_d4e5f6", Name = "STUDIO-MAC", Version = "13.2.48.96", LastSeen = "3 min ago",
                },
            };
            if (many)
            {
                list.Add(new SessionPeer
                {
                    SessionId = "ses_g7h8i9", Name = "HOME-PC", Version = "13.2.48.97", LastSeen = "1 min ago",
                });
                list.Add(new SessionPeer
                {
                    SessionId = "ses_j0k1l2", Name = "TABLET-WIN", Version = "13.2.48.90", LastSeen = "2 min ago",
                });
            }
            return list;
        }

        public Task<SessionsResult> OtherSessionsAsync()
        {
            Calls++;
            Log.Add("sessions");
            var r = new SessionsResult();
            switch (_sc)
            {
                case Scenario.Loading:
                    return Never<SessionsResult>();
                case Scenario.Errors:
                    // Builds the failure wording through AccountTexts, the same path the real
                    // failure takes, from an error result with an empty code.
                    r.FailureText = AccountTexts.OtherSessionsFailureText(
                        AccountResult.Error("", "the GalsaTra server could not be reached (timeout after 15 s)"));
                    break;
                case Scenario.AccountDeletedElsewhere:
                    r.AccountDeletedText = "Account eliminato. Questa sessione e' stata disconnessa.";
                    break;
                // NoOtherSessions and OldServer both answer success with an empty Peers list and
                // no failure text.
                case Scenario.NoOtherSessions:
                    break;
                case Scenario.OldServer:
                    break;
                // Reached by Full, ManyPeers and NoProfile; only ManyPeers adds the two extra
                // peers.
                default:
                    r.Peers.AddRange(SamplePeers(_sc == Scenario.ManyPeers));
                    break;
            }
            return Task.FromResult(r);
        }

        // Revokes a peer: the sample records it and answers RevokeResult.
        public Task<AccountResult> RevokeSessionAsync(string sessionId)
        {
            Calls++;
            Log.Add("revoke " + sessionId);
            return Task.FromResult(RevokeResult);
        }

        public Task<LanguageState> GetLanguageAsync()
        {
            Calls++;
            Log.Add("language_get");
            if (_sc == Scenario.Loading) return Never<LanguageState>();
            if (_sc == Scenario.OldServer)
            {
                // Ok stays false here: the page tells an old server apart from a failure by
                // OldServer, not by Ok.
                var old = new LanguageState();
                old.OldServer = true;
                old.Code = "old_server";
                old.Error = "This GalsaTra server does not support a language yet: suggestions stay in English.";
                return Task.FromResult(old);
            }
            if (_sc == Scenario.Errors)
            {
                return Task.FromResult(LanguageState.Failed("no answer from GalsaTra"));
            }
            var s = new LanguageState();
            s.Ok = true;
            // Echoes the stored Language, so a code saved through SetLanguageAsync comes back on
            // the next read.
            s.Language = Language;
            s.Chosen = true;
            s.Source = "user";
            return Task.FromResult(s);
        }

        public Task<LanguageState> SetLanguageAsync(string code)
        {
            Calls++;
            Log.Add("language_set " + code);
            if (SetLanguageResult != null) return Task.FromResult(SetLanguageResult);
            Language = code;
            var s = new LanguageState();
            s.Ok = true;
            s.Language = code;
            s.Chosen = true;
            s.Source = "user";
            return Task.FromResult(s);
        }

        public Task LogoutAsync()
        {
            Calls++;
            Log.Add("logout");
            // After logout Profile is null and ApplyProfile always returns false.
            _profile = null;
            return Task.CompletedTask;
        }

        public Task<AccountResult> RequestDeleteCodeAsync()
        {
            Calls++;
            Log.Add("delete_code");
            return Task.FromResult(DeleteCodeResult);
        }

        public Task<AccountResult> DeleteAccountAsync(string code, string typedEmail)
        {
            Calls++;
            Log.Add("delete " + code + " " + typedEmail);
            // Clears the profile both on success and on an "ACCOUNT_DELETED" error. For example,
            // DeleteResult = AccountResult.Error("ACCOUNT_DELETED", "...") removes the profile
            // even though Ok is false.
            if (DeleteClearsLocalSession(DeleteResult)) _profile = null;
            return Task.FromResult(DeleteResult);
        }

        public bool DeleteClearsLocalSession(AccountResult r)
        {
            // True when the deletion succeeded or the account was already gone; false for null or
            // any other failure.
            return r != null && (r.Ok || IsAccountDeletedResponse(r));
        }

        public bool IsAccountDeletedResponse(AccountResult r)
        {
            return r != null && r.Code == "ACCOUNT_DELETED";
        }

        public Task<AccountResult> UpdateNameAsync(string firstName, string lastName)
        {
            Calls++;
            Log.Add("name " + firstName + " " + lastName);
            return Task.FromResult(NameResult ?? AccountResult.Success()
                .With("first_name", firstName).With("last_name", lastName));
        }

        public Task<AccountResult> RequestEmailChangeAsync(string newEmail, string intent)
        {
            Calls++;
            Log.Add("email_request " + newEmail + " " + intent);
            return Task.FromResult(EmailRequestResult);
        }

        public Task<AccountResult> ConfirmEmailChangeAsync(string code)
        {
            Calls++;
            Log.Add("email_confirm " + code);
            return Task.FromResult(ConfirmResult ?? AccountResult.Success().With("email", PendingEmail));
        }

        public bool ApplyProfile(AccountResult r)
        {
            // Only a successful result changes a profile that exists.
            if (_profile == null || r == null || !r.Ok) return false;
            bool changed = false;
            string fn = r.DataString("first_name");
            string ln = r.DataString("last_name");
            string em = r.DataString("email");
            // A field is copied only when it is non-empty and differs, so a result that carries
            // only last_name leaves the first name and email alone. A result whose values all
            // match the profile returns false.
            if (fn.Length > 0 && fn != _profile.FirstName) { _profile.FirstName = fn; changed = true; }
            if (ln.Length > 0 && ln != _profile.LastName) { _profile.LastName = ln; changed = true; }
            if (em.Length > 0 && em != _profile.Email) { _profile.Email = em; changed = true; }
            return changed;
        }

        public event System.Action SignedOut;

        // For the harness: raises the sign-out the real service reports.
        public void RaiseSignedOut()
        {
            Log.Add("signed_out");
            // Copies the delegate first, so a handler removed between the null check and the call
            // can't cause a null invocation.
            var h = SignedOut;
            if (h != null) h();
        }

        public event System.Action ProfileChanged;

        // For the harness: raises the profile change the real service reports.
        public void RaiseProfileChanged()
        {
            Log.Add("profile_changed");
            var h = ProfileChanged;
            if (h != null) h();
        }
    }
}
