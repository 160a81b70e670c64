/*
 * Registers the Account page with the shell and builds its AccountView from services in the hub.
 */
using Avalonia.Controls;
using GalsaTra.App.Services;

namespace GalsaTra.App.Areas.Account
{
    /// <summary>The Account page, built against the service hub.</summary>
    /// <remarks>
    /// Context: the Account page is where the user sees how to reach support, what this computer's service is set to report, and
    /// which version this copy of GalsaTra is.
    /// </remarks>
    internal sealed class AccountPage : Shell.IPage
    {
        public string Area => "Account";
        public string Title => "Account";

        /// <summary>
        /// The account service comes from Get, while the lifecycle and options come from TryGet.
        /// The view is tagged "page:Account/Account".
        /// </summary>
        public Control Build(IServiceHub hub)
            => new AccountView(hub.Get<IAccountService>(), hub.TryGet<Shell.IShellLifecycle>(), hub.TryGet<AccountOptions>()) { Tag = "page:" + Area + "/" + Title };
    }
}
