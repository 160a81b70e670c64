/*
 * Checks that the running process is signed and meets a caller-supplied signing requirement by
 * calling Security and CoreFoundation directly through P/Invoke. CheckRunningCode screens the
 * platform and input, then CheckMac gets the running code, builds a requirement from the text and
 * validates one against the other. Every reference obtained is released in a finally block, so
 * calls share no state. The result is a raw OSStatus or a local negative code, which
 * RunningCodeSatisfies reduces to a bool.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace GalsaTra.MacOta;

/// <summary>
/// Answers "is the code that is currently running signed *and* satisfying this
/// requirement expression?" via the Security framework C API. No `codesign` child
/// process is started; the running code is checked directly.
/// </summary>
public static class MacCodeSign
{
    // OSStatus values we translate. Any other non-zero value is itself a failure.
    public const int ErrSecSuccess = 0;
    public const int ErrSecCSUnsigned = -67062; // errSecCSUnsigned
    public const int ErrSecCSReqFailed = -67050; // errSecCSReqFailed
    /// <summary>
    /// NotMacOs and LibraryMissing are local codes, kept apart from the Security codes above so
    /// callers can tell an unusable platform from a failed check.
    /// </summary>
    public const int NotMacOs = -1;
    public const int LibraryMissing = -2;

    private const string Security = "/System/Library/Frameworks/Security.framework/Security";
    private const string CoreFoundation =
        "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    [DllImport(Security, EntryPoint = "SecCodeCopySelf")]
    private static extern int SecCodeCopySelf(uint flags, out nint self);

    [DllImport(Security, EntryPoint = "SecRequirementCreateWithString")]
    private static extern int SecRequirementCreateWithString(nint text, uint flags, out nint requirement);

    [DllImport(Security, EntryPoint = "SecCodeCheckValidity")]
    private static extern int SecCodeCheckValidity(nint code, uint flags, nint requirement);

    [DllImport(CoreFoundation, EntryPoint = "CFStringCreateWithCString")]
    private static extern nint CFStringCreateWithCString(
        nint alloc,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string cStr,
        uint encoding);

    [DllImport(CoreFoundation, EntryPoint = "CFRelease")]
    private static extern void CFRelease(nint cf);

    /// <summary>
    /// Encoding passed to CFStringCreateWithCString; it must match the UTF-8 bytes that the
    /// LPUTF8Str marshalling produces from the requirement string.
    /// </summary>
    private const uint KCFStringEncodingUTF8 = 0x08000100;

    /// <summary>
    /// Returns the raw OSStatus from the Security framework, or <see cref="NotMacOs"/> /
    /// <see cref="LibraryMissing"/> if the framework itself is not usable (callers treat
    /// any non-zero as failure, same as every SecCode call).
    /// </summary>
    public static int CheckRunningCode(string requirement)
    {
        if (!OperatingSystem.IsMacOS())
        {
            return NotMacOs;
        }

        if (string.IsNullOrEmpty(requirement))
        {
            // A null or empty requirement never reaches Security and is reported as a failed
            // requirement.
            return ErrSecCSReqFailed;
        }

        // A missing framework or entry point surfaces only when a P/Invoke is first called, so
        // both exceptions are caught here and become LibraryMissing.
        try
        {
            return CheckMac(requirement);
        }
        catch (DllNotFoundException)
        {
            return LibraryMissing;
        }
        catch (EntryPointNotFoundException)
        {
            return LibraryMissing;
        }
    }

    /// <summary>True when the running code is signed and meets <paramref name="requirement"/>.</summary>
    public static bool RunningCodeSatisfies(string requirement) => CheckRunningCode(requirement) == 0;

    [SupportedOSPlatform("macos")]
    private static int CheckMac(string requirement)
    {
        // Handles start at zero so the finally block releases only those actually created,
        // whichever step returned early.
        var self = nint.Zero;
        var req = nint.Zero;
        var text = nint.Zero;

        try
        {
            var st = SecCodeCopySelf(0, out self);
            if (st != 0)
            {
                return st;
            }

            text = CFStringCreateWithCString(nint.Zero, requirement, KCFStringEncodingUTF8);
            if (text == nint.Zero)
            {
                return ErrSecCSReqFailed;
            }

            st = SecRequirementCreateWithString(text, 0, out req);
            if (st != 0)
            {
                return st;
            }

            // This status is returned unchanged; 0 is the only value RunningCodeSatisfies treats
            // as success.
            return SecCodeCheckValidity(self, 0, req);
        }
        finally
        {
            if (req != nint.Zero)
            {
                CFRelease(req);
            }

            if (text != nint.Zero)
            {
                CFRelease(text);
            }

            if (self != nint.Zero)
            {
                CFRelease(self);
            }
        }
    }
}
