/*
 * The plain values the sign-in side hands between its services and its views: one AuthReply per
 * auth call (with the code countdowns the server sent and, after a verified code, the session),
 * the AuthSession itself, and the vault's answers for a password field (VaultCheck, CodeRequest,
 * RevealAttempt). The registration request, the privacy notice and the saved sign-in preferences
 * are the core's own types (AuthClient.RegisterArgs, AuthClient.PrivacyNotice, AuthPrefs), named
 * here the way the app's auth code calls them.
 */
global using RegisterRequest = global::GalsaTra.AuthClient.RegisterArgs;
global using PrivacyNoticeInfo = global::GalsaTra.AuthClient.PrivacyNotice;
global using AuthPrefsInfo = global::GalsaTra.AuthPrefs;

namespace GalsaTra.App.Areas.Auth;

/// <summary>
/// One auth call's outcome. Strings are never null; the countdown numbers are null when the reply
/// did not carry them.
/// </summary>
public sealed class AuthReply
{
    /// <summary>The sentence a transport failure shows when nothing better is known.</summary>
    public const string NoAnswerText = "GalsaTra could not reach the cloud — the cloud did not answer (no answer)";

    public bool Ok { get; set; }
    public string Code { get; set; } = "";
    public string Message { get; set; } = "";
    public bool TransportError { get; set; }
    /// <summary>A readable sentence for the reply, shown when no mapped text exists.</summary>
    public string Describe { get; set; } = "";

    /// <summary>A code for this email is already out and still valid.</summary>
    public bool CodeActive { get; set; }
    public int? ExpiresIn { get; set; }
    public int? ResendAfter { get; set; }
    public int? RetryAfterSeconds { get; set; }
    public int? SecondsRemaining { get; set; }
    public int? AttemptsLeft { get; set; }

    /// <summary>Set only on a verified code that opened a session.</summary>
    public AuthSession? Session { get; set; }

    /// <summary>A failed request that never got an answer; a null or empty description takes
    /// <see cref="NoAnswerText"/>.</summary>
    public static AuthReply Transport(string? describe) => new()
    {
        Ok = false,
        TransportError = true,
        Describe = string.IsNullOrEmpty(describe) ? NoAnswerText : describe,
    };
}

/// <summary>The signed-in account a verified code opened.</summary>
public sealed class AuthSession
{
    public string UserId { get; set; } = "";
    public string Email { get; set; } = "";
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public bool RememberMe { get; set; }
    /// <summary>Non-empty when Stay signed in was asked for but the session could not be saved.</summary>
    public string PersistWarning { get; set; } = "";
}

/// <summary>What the vault says about one stored password.</summary>
public sealed class VaultCheck
{
    public bool Reached { get; set; }
    public bool Stored { get; set; }
    public bool Unreadable { get; set; }
    public bool CanReveal { get; set; }
    /// <summary>The stored password's length, -1 when unknown.</summary>
    public int Length { get; set; } = -1;
    public string Error { get; set; } = "";
}

/// <summary>The answer to asking for a reveal code.</summary>
public sealed class CodeRequest
{
    public bool Ok { get; set; }
    public bool Sent { get; set; }
    /// <summary>A reveal window is already open: no code is needed.</summary>
    public bool WindowOpen { get; set; }
    public bool Unreadable { get; set; }
    /// <summary>Where the code went (a masked address).</summary>
    public string To { get; set; } = "";
    public string ServerCode { get; set; } = "";
    public string Message { get; set; } = "";
}

/// <summary>The answer to one reveal.</summary>
public sealed class RevealAttempt
{
    public bool Ok { get; set; }
    public string Password { get; set; } = "";
    public bool CodeRequired { get; set; }
    public bool Unreadable { get; set; }
    /// <summary>-1 when the server did not report a count.</summary>
    public int AttemptsLeft { get; set; } = -1;
    public string ServerCode { get; set; } = "";
    public string Message { get; set; } = "";
}
