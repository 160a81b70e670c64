/*
 * Implements the app's auth service on the core AuthClient and converts every core reply into a
 * plain AuthReply. This keeps core types and exceptions out of the window. Each call goes through
 * Run or Verify; both turn exceptions into transport-error replies via Thrown, and both convert
 * results with ToReply, which reads countdown numbers from the raw body with Num. Verify adds the
 * sign-in step: after a successful OTP it hands the new state to the session callback and attaches
 * an AuthSession. It also attaches a warning when Stay signed in was asked for but the session
 * file is missing.
 */
using System;

namespace GalsaTra.App.Areas.Auth;

/// <summary>
/// The <see cref="IAuthService"/> that really talks to the API, over the surface the add-on's
/// CORE slice (file.20260724, ID 7108259481419353549) built for it: GalsaTra.Core.Auth.
///
/// This class replaces the <see cref="AppAuthWiring.AuthClientFacade"/> that used to live in the
/// wiring file - the audit (9.1 sub-task 2, "mount its own real CORE slice") and the vendor-package
/// rule both point at it: never leave an app-side copy of a CORE function in place.
///
/// <para>
/// The shape of a reply is the boundary the audit drew:
/// <c>state</c> is GalsaTra's own and equals BEAM's, <c>user.permissions</c> never reaches the
/// client (SKELETON.md 15.3), and no call answers 200 without one of <c>ok = true/false</c> or a
/// dotted <c>code</c> - so having no answer at all is a developer error and is reported as a
/// description, not as a guess about what the server meant.
/// </para>
/// </summary>
public sealed class CoreAuthService : IAuthService
{
    /// <summary>
    /// Receives the signed-in state and its origin. It defaults to CoreBoot.SetSession, but a
    /// caller may pass another callback.
    /// </summary>
    private readonly Action<AuthState, string> _onSignedIn;

    public CoreAuthService(Action<AuthState, string> onSignedIn = null)
    {
        _onSignedIn = onSignedIn ?? CoreBoot.SetSession;
    }

    public AuthPrefsInfo LoadPrefs()
    {
        try
        {
            AuthPrefs p = AuthClient.LoadPrefs();
            // add-on Decision 4: an absent preference reads as checked. A CHECK guards that the
            // OTP sign-in and restart paths apply the same rule, so two defaults cannot drift apart.
            var remember = p.HasRememberMeDefault ? p.RememberMeDefault : true;
            return new AuthPrefsInfo { RememberMeDefault = remember, LastLoginEmail = p.LastLoginEmail ?? "" };
        }
        catch (Exception ex)
        {
            Log($"LoadPrefs {ex.GetType().Name}: {ex.Message}");
            return new AuthPrefsInfo(); // no loaded core or unreadable prefs: a blank form is the fallback
        }
    }

    /// <summary>This PC's machine name, exactly what auth.html and app-shell.js send as machine_label.</summary>
    public string MachineLabel => Environment.MachineName;

    public AuthReply Register(RegisterRequest args, string intent)
    {
        // Null arguments become an empty request, and every null string field is sent as "", so
        // the core never receives a null string here.
        var a = args ?? new RegisterRequest();
        AuthClient.PrivacyNotice n = null;
        // Without a valid notice, Notice stays null and only the NoticeAcknowledged flag is sent.
        if (a.Notice != null && a.Notice.Valid)
        {
            // Exactly the values that were acknowledged, not a newer copy the
            // user never saw. A CHECK guards this.
            n = new AuthClient.PrivacyNotice
            {
                Version = a.Notice.Version,
                Sha256  = a.Notice.Sha256,
                Title   = a.Notice.Title,
                Text    = a.Notice.Text
            };
        }
        var ra = new AuthClient.RegisterArgs
        {
            FirstName = a.FirstName ?? "",
            LastName  = a.LastName  ?? "",
            Phone     = a.Phone     ?? "",
            Email     = a.Email     ?? "",
            Gender    = a.Gender    ?? "",
            Notice    = n,
            NoticeAcknowledged = a.NoticeAcknowledged
        };
        return Run("register", () => AuthClient.Register(ra, intent ?? ""));
    }

    public AuthReply GetPrivacyNotice(out PrivacyNoticeInfo notice)
    {
        AuthClient.PrivacyNotice n = null;
        notice = null;
        // The core fills n by ref. The reply is returned whatever happened, but notice is set only
        // when n came back valid, so a failed or partial fetch leaves it null.
        var reply = Run("privacy-notice", () => AuthClient.GetPrivacyNotice(out n));
        if (n != null && n.Valid)
        {
            notice = new PrivacyNoticeInfo
            {
                Version = n.Version, Sha256 = n.Sha256, Title = n.Title, Text = n.Text
            };
        }
        return reply;
    }

    public AuthReply RequestLoginOtp(string email, bool rememberMe, string intent) =>
        Run("request-login-otp", () => AuthClient.RequestLoginOtp(email ?? "", rememberMe, intent ?? ""));

    /// <summary>
    /// Registration and login share Verify and the same origin, so both open a session the same
    /// way.
    /// </summary>
    public AuthReply VerifyRegistrationOtp(string email, string otp, bool rememberMe, string machineLabel) =>
        Verify(SignInOrigin, (out AuthState st) =>
            AuthClient.VerifyRegistrationOtp(email ?? "", otp ?? "", rememberMe, machineLabel ?? "", out st));

    public AuthReply LoginOtp(string email, string otp, bool rememberMe, string machineLabel) =>
        Verify(SignInOrigin, (out AuthState st) =>
            AuthClient.LoginOtp(email ?? "", otp ?? "", rememberMe, machineLabel ?? "", out st));

    /// <summary>The origin every fresh OTP sign-in hands to the session, with the new state.</summary>
    internal const string SignInOrigin = "fresh_otp_login";

    /// <summary>
    /// The reply replaces the whole signed-out screen with nothing behind it, so this is the
    /// sentence the user is left with when the answer arrived but no session could be made with it.
    /// </summary>
    internal const string SessionNotStartedText =
        "Your code was accepted, but GalsaTra could not start the session on this PC. Please sign in again.";

    /// <summary>
    /// "When the user chooses remember me ... do not restart until there is a durable client
    /// session for the canonical profile" (session delivery behind GalsaTra restart, 2026-07-29).
    ///
    /// A build that predates the choice has nothing in auth.dat to keep or restart with, so the
    /// sign-in is kept in memory at least; treat it as Stay signed in, which is what the code always
    /// did before the choice existed.
    /// </summary>
    internal const bool StaySignedInWithoutPreference = true;

    /// <summary>
    /// The order matters. The state goes to the callback before Session is set, so a callback
    /// failure returns a failed reply with no session, and the gate cannot treat it as a sign-in.
    /// </summary>
    private AuthReply Verify(string origin, VerifyCall call)
    {
        ApiResponse r;
        AuthState st = null;
        try { r = call(out st); }
        catch (Exception ex) { return Thrown(origin, ex); }

        var reply = ToReply(r);
        // A reply that is Ok but carries no state is returned unchanged and without a session.
        if (r != null && r.Ok && st != null)
        {
            try { _onSignedIn(st, origin); }
            catch (Exception ex)
            {
                Log($"session {origin} {ex.GetType().Name}: {ex.Message}");
                return new AuthReply { Ok = false, Code = "", Message = SessionNotStartedText, Describe = SessionNotStartedText };
            }
            reply.Session = ToSession(st);
            // A success the platform app could not carry forward: the
            // sign-in works now, but after the next start the user is signed out because auth.dat
            // was never written, and nothing said so. Say it here, next to the payload the gate
            // already handles, instead of shipping a reason every caller has to remember to check.
            if (st.RememberMe && !AuthDatSaved())
            {
                var why = AuthClient.LastPersistFailure;
                reply.Session.PersistWarning = AuthTexts.SavedSignIn.NotSavedText(why);
                Log("stay signed in requested but the session was not saved: "
                    + (why.Length > 0 ? why : "auth.dat missing"));
            }
        }
        return reply;
    }

    /// <summary>Whether the sign-in was durably written to disk; never throws.</summary>
    private static bool AuthDatSaved()
    {
        // Any exception while resolving or checking the path counts as not saved.
        try { return System.IO.File.Exists(AppPaths.AuthDatFile); }
        catch { return false; }
    }

    private delegate ApiResponse VerifyCall(out AuthState state);

    /// <summary>
    /// what only labels the log line if the call throws.
    /// </summary>
    private static AuthReply Run(string what, Func<ApiResponse> call)
    {
        try { return ToReply(call()); }
        catch (Exception ex) { return Thrown(what, ex); }
    }

    /// <summary>
    /// No call into CORE may throw past the window (stop-rule 7): a throw here is a reply the UI
    /// cannot show and a crash the audit called "the loud head" of.
    /// </summary>
    internal static AuthReply Thrown(string what, Exception ex)
    {
        // The exception's type and message go only to the log. The caller gets the same generic
        // transport failure for every exception.
        Log($"{what} {ex.GetType().Name}: {ex.Message}");
        return ToReply(new ApiResponse { Ok = false, TransportError = true, TransportKind = "unknown", TransportErrorMessage = "no answer" });
    }

    /// <summary>
    /// Flatten a parsed CORE reply into the plain <see cref="AuthReply"/> the app can read without
    /// referencing CORE at all (platform app rule: one core pointer per platform app).
    /// </summary>
    internal static AuthReply ToReply(ApiResponse r)
    {
        // A null response becomes the same transport reply that a failed request gives.
        if (r == null) return AuthReply.Transport(null);
        // r.Describe() builds the sentence from r.RawBody, which the ApiResponse owns - and
        // when the CORE type could not be resolved that read throws, so a probe that meant to
        // report "I could not load the core" would die on its own diagnostic call. Use the CORE
        // sentence when there is one, and keep the app's own wording for the rest.
        var describe = "";
        try { describe = r.Describe() ?? ""; } catch { describe = ""; }
        var reply = new AuthReply
        {
            Ok             = r.Ok,
            Code           = r.Code ?? "",
            Message        = r.Message ?? "",
            TransportError = r.TransportError,
            Describe       = describe,
            CodeActive         = SafeDataBool(r, "code_active"),
            ExpiresIn          = Num(r, "expires_in"),
            ResendAfter    = Num(r, "resend_after"),
            RetryAfterSeconds  = Num(r, "retry_after_seconds"),
            SecondsRemaining   = Num(r, "seconds_remaining"),
            AttemptsLeft       = Num(r, "attempts_left")
        };
        // A transport failure always ends up with some description, even when the core gave none.
        if (reply.TransportError && reply.Describe == "") reply.Describe = AuthReply.Transport(null).Describe;
        return reply;
    }

    /// <summary>
    /// A missing truth is false by design (a response that lacks it is a hard rejection the client
    /// reads as "cannot verify", not as true) - except when the reply is not a payload at all.
    /// A saved session can be handed to this pair with no RawBody (see
    /// InvokeRestartWithSavedSession), and Data is null then too; reading DataBool there throws
    /// NullReferenceException out of the ContinueWith delegate on the UI thread - it is NOT
    /// wrapped in Thrown(), and Run only guards the calls whose replies are transport failures.
    /// </summary>
    private static bool SafeDataBool(ApiResponse r, string key)
    {
        // Any exception, including one from a reply with no payload, reads as false.
        try { return r.DataBool(key); }
        catch { return false; }
    }

    /// <summary>
    /// Read an integer from `data` by key. Only the gate's own countdowns and the two state
    /// copies use these; state.attempts_remaining and user.id deliberately never reach the
    /// client (SKELETON.md 15.3 and 8.4 - the envelope's revocation_marked belongs to the
    /// device version-check path, which is not implemented here), and a CHECK greps for that.
    /// </summary>
    internal static int? Num(ApiResponse r, string key)
    {
        // Same tolerance as ApiResponse.Data*: the value type does not matter, only the key.
        var m = System.Text.RegularExpressions.Regex.Match(
            r.RawBody ?? "", "\"" + key + "\"\\s*:\\s*(-?[0-9]+)");
        return m.Success && int.TryParse(m.Groups[1].Value, out var n) ? n : null;
    }

    /// <summary>
    /// Null strings in the state become "", so the session's text fields are never null.
    /// </summary>
    private static AuthSession ToSession(AuthState s) => new()
    {
        UserId = s.UserId ?? "", Email = s.Email ?? "", FirstName = s.FirstName ?? "", LastName = s.LastName ?? "",
        RememberMe = s.RememberMe
    };

    private static void Log(string m) { try { FO.Log("AUTH (app): " + m); } catch { /* trace must never break the flow */ } }
}
