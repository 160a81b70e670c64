/*
 * Declares the sign-in side of the app. It covers registration and one-time-code login, the
 * privacy notice, the hand-off of a finished session, and password fields whose secret may live on
 * this PC, in a vault, or on the server. The calls on IAuthService are synchronous and each
 * returns an AuthReply.
 */
using System;

namespace GalsaTra.App.Areas.Auth;

public interface IAuthService
{
    AuthPrefsInfo LoadPrefs();
    string MachineLabel { get; }
    AuthReply Register(RegisterRequest args, string intent);
    /// <summary>
    /// The notice comes back through the out parameter, while the AuthReply tells how the call
    /// went.
    /// </summary>
    AuthReply GetPrivacyNotice(out PrivacyNoticeInfo notice);
    AuthReply RequestLoginOtp(string email, bool rememberMe, string intent);
    /// <summary>
    /// Both verify calls take the same email, code and rememberMe that RequestLoginOtp received,
    /// plus a machine label.
    /// </summary>
    AuthReply VerifyRegistrationOtp(string email, string otp, bool rememberMe, string machineLabel);
    AuthReply LoginOtp(string email, string otp, bool rememberMe, string machineLabel);
}

public interface IAuthSessionSink
{
    void SignedIn(AuthSession session);
}

public interface IPasswordTextHost
{
    string Text { get; set; }
    bool Hidden { get; set; }
    /// <summary>
    /// The event is meant only for edits made by the user, so setting Text in code is kept apart
    /// from typing.
    /// </summary>
    event Action TextChangedByUser;
}

public interface IVaultSecretSource
{
    VaultCheck Check();
    RevealAttempt Reveal(string code);
    CodeRequest RequestCode();
    bool HasWindow();
}

public interface IVaultSourceFactory
{
    /// <summary>
    /// A secret source is chosen by the combination of project, kind and connection.
    /// </summary>
    IVaultSecretSource For(string project, string kind, string connection);
}

public enum PasswordFieldState
{
    /// <summary>
    /// None is the default value of the enum.
    /// </summary>
    None,
    OnThisPc,
    InVault,
    ServerManaged,
    NeedsEntry,
    Checking,
    VaultUnreachable,
    VaultUnreadable,
}

internal enum QrEcc { M, L, H, Q }

public enum VaultAnswer
{
    /// <summary>
    /// Unknown comes first, so a default VaultAnswer means the vault has not said either way.
    /// </summary>
    Unknown,
    Stored,
    NotStored,
}
