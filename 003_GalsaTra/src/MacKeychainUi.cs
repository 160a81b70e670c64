/*
 * Turns off keychain user interaction for the whole process through Security.framework, and does
 * nothing on other platforms.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace GalsaTra;

/// <summary>
/// Process-global switch for Security.framework's keychain user-interaction
/// setting (SecKeychainSetUserInteractionAllowed).
/// </summary>
public static class MacKeychainUi
{
    [DllImport("/System/Library/Frameworks/Security.framework/Security",
        EntryPoint = "SecKeychainSetUserInteractionAllowed")]
    [SupportedOSPlatform("macos")]
    private static extern int SecKeychainSetUserInteractionAllowed([MarshalAs(UnmanagedType.U1)] bool state);

    /// <summary>Turns keychain user interaction off for the whole process and
    /// returns the Security status.  On other platforms it answers 0 without
    /// reaching the framework.</summary>
    public static int DisallowUserInteraction()
    {
        // The platform check comes first so the framework path is never loaded off macOS.
        if (!System.OperatingSystem.IsMacOS())
            return 0;
        return SecKeychainSetUserInteractionAllowed(false);
    }
}
