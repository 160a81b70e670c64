/*
 * Declares what the Account page needs from the outside. It covers profile and sessions, language,
 * sign-out, account deletion by emailed code, name and email changes, login-item control, and
 * problem reports. Most calls are asynchronous, return an AccountResult, and are then read back
 * through helper predicates on the same service.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GalsaTra.App.Areas.Account;

public interface IAccountService
{
    AccountProfile Profile { get; }
    Task<string> MemberSinceAsync();
    Task<SessionsResult> OtherSessionsAsync();
    Task<AccountResult> RevokeSessionAsync(string sessionId);
    Task<LanguageState> GetLanguageAsync();
    Task<LanguageState> SetLanguageAsync(string code);
    Task LogoutAsync();
    Task<AccountResult> RequestDeleteCodeAsync();
    Task<AccountResult> DeleteAccountAsync(string code, string typedEmail);
    /// <summary>
    /// Deletion results are classified by the service itself rather than by the caller, using these
    /// two predicates.
    /// </summary>
    bool DeleteClearsLocalSession(AccountResult r);
    bool IsAccountDeletedResponse(AccountResult r);
    Task<AccountResult> UpdateNameAsync(string firstName, string lastName);
    Task<AccountResult> RequestEmailChangeAsync(string newEmail, string intent);
    Task<AccountResult> ConfirmEmailChangeAsync(string code);
    bool ApplyProfile(AccountResult r);
    string PendingEmail { get; set; }
    /// <summary>
    /// A C# event can be raised only inside its own type. RaiseSignedOut and RaiseProfileChanged
    /// let other code trigger SignedOut and ProfileChanged.
    /// </summary>
    event Action SignedOut;
    void RaiseSignedOut();
    event Action ProfileChanged;
    void RaiseProfileChanged();
}

public interface ILoginItemNative
{
    bool Available { get; }
    LoginItemState Status();
    /// <summary>
    /// Register and Unregister report failure through a false return, and the out string carries
    /// the reason.
    /// </summary>
    bool Register(out string why);
    bool Unregister(out string why);
    bool OpenLoginItemsSettings();
}

public interface IReportService
{
    List<string[]> DetailRows(string pageLabel);
    string InstallId();
    Task<ReportSendResult> SendAsync(ReportRequest request);
}

public enum LoginItemState
{
    /// <summary>
    /// Unsupported is the only negative value. Off keeps 0, so an unset field reads as Off.
    /// </summary>
    Unsupported = -1,
    Off = 0,
    On = 1,
    NeedsApproval = 2,
    NotFound = 3,
}
