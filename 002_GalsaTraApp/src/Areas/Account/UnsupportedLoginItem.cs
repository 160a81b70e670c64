/*
 * Provides the login-item helper for systems without the native service: it reports itself
 * unavailable, its status is always Unsupported, and every request fails.
 */
namespace GalsaTra.App.Areas.Account
{
    // A build that is not the app bundle, a macOS without the service the helper needs, or
    // any other OS: the account screen keeps no visible row for the login item and every
    // call is a no-op.
    public sealed class UnsupportedLoginItem : ILoginItemNative
    {
        public static readonly UnsupportedLoginItem Instance = new UnsupportedLoginItem();
        public bool Available { get { return false; } }
        public LoginItemState Status() { return LoginItemState.Unsupported; }
        /// <summary>
        /// OpenAtLoginOption never reaches these reasons, because its Set returns early when
        /// Available is false.
        /// </summary>
        public bool Register(out string why) { why = "not available on this system"; return false; }
        public bool Unregister(out string why) { why = "not available on this system"; return false; }
        public bool OpenLoginItemsSettings() { return false; }
    }
}
