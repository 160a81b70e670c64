/*
 * The sign-in service while the core did not come up: every call answers, without throwing, that
 * sign-in is not available and why, so the sign-in page shows the reason instead of a spinner.
 */
using System;

namespace GalsaTra.App.Areas.Auth;

public sealed class UnwiredAuthService : IAuthService
{
    public const string Why = "the Avalonia app is not connected to the GalsaTra core yet";

    public string MachineLabel => Environment.MachineName;

    public AuthPrefsInfo LoadPrefs() => new AuthPrefsInfo();

    public AuthReply Register(RegisterRequest args, string intent) => NotWired();

    public AuthReply GetPrivacyNotice(out PrivacyNoticeInfo notice)
    {
        notice = null;
        return NotWired();
    }

    public AuthReply RequestLoginOtp(string email, bool rememberMe, string intent) => NotWired();

    public AuthReply VerifyRegistrationOtp(string email, string otp, bool rememberMe, string machineLabel) => NotWired();

    public AuthReply LoginOtp(string email, string otp, bool rememberMe, string machineLabel) => NotWired();

    private static AuthReply NotWired() => new()
    {
        Ok = false, Message = "Sign-in is not available: " + Why, Describe = "Sign-in is not available: " + Why,
    };
}
