/*
 * Holds the login's user-facing strings and the small pure functions that choose among them. It
 * has no UI or network dependency, so each choice can be tested directly. The views read the
 * constants, while the functions format countdowns, attempt counts and greetings and check an
 * email's shape. LoginErrorText builds the red error line on top of MapErrorMessage: it handles a
 * missing reply and transport failures first, then asks the mapper, then falls back to the reply's
 * own description. The nested SavedSignIn class builds the warnings shown when a session could not be
 * saved or opened.
 */
using System.Text.RegularExpressions;

namespace GalsaTra.App.Areas.Auth;

/// <summary>
/// Every string the login shows, plus the small pure decisions behind them.
///
/// Mirrors vendor/cms/public/auth.html and auth.js exactly; a CHECK greps this file for those
/// strings and for the old invented one (Notice-To-Mail). Keep the order below: it is the POST
/// add-on's ClientTexts section order, which the CHECK also compares.
///
/// Everything here is pure on purpose - no Avalonia, no network - so the behaviour the audit's
/// 9.1 "proof" pins (the OTP send gate, the mm:ss clock, email check) is a direct test rather
/// than a description of intent in comments.
/// </summary>
public static class AuthTexts
{
    // ---- Window ---------------------------------------------------------------

    /// <summary>The window title is a product contract, not style.</summary>
    public const string WindowTitle = "Sign in to GalsaTra";

    // ---- auth.html ------------------------------------------------------------

    public const string AlreadyUsedText =
        "This code was already used. Request a new one.";
    public const string SupersededText =
        "This code was replaced by a newer one. Use the code in the latest email, or request a new one.";
    public const string NoCodeText =
        "There is no valid code for this email. Request a new one.";
    public const string ExpiredText = "Code expired. Request a new code.";
    public const string SendingText = "Sending request…";
    public const string SignInText  = "Sign in";

    public const string SendingNewCode = "Sending a new code…";
    public const string Verifying      = "Verifying…";
    public const string NewCodeSent    = "New code sent. Use the code in the latest email.";
    public const string CodeSentMomentAgo =
        "A code was sent a moment ago. Check your email: Resend code turns green when you can ask for another.";

    public const string EnterSixDigits = "Enter the 6 digits of the code";
    public const string OutOfAttempts  = "You've run out of attempts. Request a new code with Resend code.";

    public const string WelcomeTitle    = "Welcome to GalsaTra";
    public const string WelcomeSubtitle =
        "Sign in to your account or create a new one to get started.";
    public const string WelcomeSignInTitle = "Sign in";
    public const string WelcomeSignInSub   = "Already have an account";
    public const string WelcomeSignUpTitle = "Sign up";
    public const string WelcomeSignUpSub   = "Create a new account";

    public const string RegisterTitle    = "Create an account";
    public const string RegisterSubtitle =
        "Fill in the fields to register. GalsaTra collects the Markdown files and AI agent memories on your computers for your projects.";
    public const string PrivacyReadText  = "I have read the GalsaTra privacy notice and I agree to it";
    public const string PrivacyLinkText  = "Read the privacy notice";
    public const string PrivacyRequiredText =
        "To create an account, confirm that you have read and agree to the privacy notice";
    public const string PrivacyStaleText =
        "The privacy notice has changed. Read it again, then confirm.";
    public const string PrivacyUnavailableText =
        "GalsaTra could not load the privacy notice. Check your connection and try again.";
    public const string PrivacyLoadingText = "Loading the privacy notice…";
    public const string PrivacyClose       = "Close";

    public const string FirstName = "First name";
    public const string LastName  = "Last name";
    public const string Email     = "Email";
    public const string Continue  = "Continue";
    public const string Back      = "Back";
    /// <summary>Cancel is the app's word and stays next to Continue.</summary>
    public const string Cancel    = "Cancel";

    public const string NeedFirstName  = "Please enter your first name";
    public const string NeedLastName   = "Please enter your last name";
    public const string InvalidEmail   = "Invalid email";

    public const string AlreadyExistsTitle = "Account already exists";
    public const string AlreadyExistsSubtitle =
        "An active account already exists with this email. Do you want to sign in?";

    public const string LoginTitle    = "Sign in";
    public const string LoginSubtitle = "Enter your email. You'll receive a verification code.";

    public const string StaySignedIn = "Stay signed in";

    public const string OtpTitle = "Enter the code";

    /// <summary>
    /// codeWasActive picks the wording for an earlier code that is still valid; the email is
    /// inserted exactly as given, without trimming.
    /// </summary>
    public static string OtpSubtitle(bool codeWasActive, string email) =>
        codeWasActive
            ? "We already sent a code to " + email + ". It is still valid."
            : "We sent a security code to " + email;

    public const string ResendCode        = "Resend code";
    /// <summary>
    /// w is whole seconds left to wait. Zero or less shows the plain button text, while 125 gives
    /// "Resend code in 2:05" (125 / 60 = 2, and 125 % 60 = 5 is padded to two digits).
    /// </summary>
    public static string ResendIn(int w)  => w <= 0
        ? ResendCode
        : $"Resend code in {w / 60}:{w % 60:D2}";
    public static string ValidFor(int seconds) => "Code valid for " + OtpClock.MmSs(seconds);

    public const string VerifyCode = "Verify code";

    public const string SuccessSubtitle = "Your code is correct and you are signed in.";
    public static string SuccessTitle(string firstName)
    {
        // A null or whitespace-only name gives "Welcome back" with no comma; " Alex " is trimmed
        // and gives "Welcome back, Alex".
        var n = (firstName ?? "").Trim();
        return n.Length > 0 ? "Welcome back, " + n : "Welcome back";
    }
    /// <summary>HTML shows it for two seconds and then the page is closed; here it is the gate's job.</summary>
    public const string OpeningProjects   = "Opening your projects…";
    public const string OpeningIconName   = "Opening your projects";

    /// <summary>
    /// Only exactly 1 takes the singular "last attempt" sentence. 0, 2 and negative values all use
    /// the plural form; for example 3 gives "Wrong code. 3 attempts remaining."
    /// </summary>
    public static string WrongCode(int left) => left == 1
        ? "Wrong code. 1 last attempt remaining before lockout."
        : "Wrong code. " + left + " attempts remaining.";

    /// <summary>
    /// Ends with a colon and a space so that a detail can follow it directly.
    /// </summary>
    public const string SomethingWentWrong = "Something went wrong: ";

    public static bool ValidateEmail(string e)
    {
        if (string.IsNullOrEmpty(e)) return false;
        if (e.Length < 5 || e.Length > 254) return false;
        return Regex.IsMatch(e, @"^[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}$");
    }

    // ---- Machine-code mapping ------------------------------------------------

    /// <summary>
    /// Turn a server error code into the user's words, mirroring CORE\src\Auth\AuthErrorMessage.php.
    /// The code is the contract (SKELETON.md section 12.4), never the Dutch server text in
    /// error.message, which is ready for a future multi-language mode. Returns null when the
    /// code is not one the mapping knows about.
    /// </summary>
    public static string MapErrorMessage(string code, string serverMessage)
    {
        // A known code always wins, even when the server also sent a message, so the server text
        // only matters for codes outside this list.
        switch (code)
        {
            case "ERR_INVALID_EMAIL":          return InvalidEmail;
            case "ERR_INVALID_PHONE":          return "Invalid phone number";
            case "ERR_INVALID_GENDER":         return "Gender required: male or female";
            case "ERR_MISSING_FIELD":          return "Please fill in all fields";
            case "ERR_USER_ALREADY_ACTIVE":    return "An account with this email already exists";
            case "ERR_RATE_LIMITED":           return "Too many attempts. Please try again later.";
            case "ERR_OTP_INVALID_OR_EXPIRED": return "Invalid or expired code";
            case "ERR_INTERNAL":               return "Internal server error";
        }
        // For an unknown code the server's message comes first, then "Error (CODE)" so the user at
        // least sees the code. A null or whitespace-only code with no message returns null.
        if (!string.IsNullOrEmpty(serverMessage)) return serverMessage;
        if (!string.IsNullOrEmpty((code ?? "").Trim())) return "Error (" + code + ")";
        return null;
    }

    /// <summary>
    /// The red line text for a reply, in product order:
    /// no answer -> what the connection says; a known code -> the mapped sentence with the
    /// server's Dutch message as the fallback; otherwise whatever the client could make of it.
    /// </summary>
    public static string LoginErrorText(AuthReply resp)
    {
        // A null reply gets a fixed sentence. A transport error skips the mapper, because there is
        // no server code to map, and shows the reply's description.
        if (resp == null) return "No answer from GalsaTra (the request did not start)";
        if (resp.TransportError) return resp.Describe;
        var msg = MapErrorMessage(resp.Code, resp.Message);
        // When the mapper returns null or empty (no code and no message), the reply's own
        // description is shown instead.
        return !string.IsNullOrEmpty(msg) ? msg : resp.Describe;
    }

    // ---- 9.1 file.20260724 ---------------------------------------------------

    public static class SavedSignIn
    {
        /// <summary>The title too, so the line reads as a sentence of its own.</summary>
        public const string NotSavedTitle = "Your sign-in was not saved";

        public static string PasteCode(string code) => "Paste " + code;

        /// <summary>
        /// The warning to show when auth.dat could not be written - the platform-app promise
        /// "never pretend success when the durable write failed". The session still works in
        /// memory, so the sign-in goes through and this line travels with it.
        /// </summary>
        public static string NotSavedText(string why)
        {
            // A null or blank reason drops the colon entirely. Reason "disk full" gives "…on this
            // computer: disk full. You are signed in now…", while null gives "…on this computer.
            // You are signed in now…".
            var w = (why ?? "").Trim();
            return "GalsaTra could not save your session on this computer"
                 + (w.Length > 0 ? ": " + w : "")
                 + ". You are signed in now, but you will need a new code after GalsaTra restarts.";
        }

        /// <summary>
        /// The line to show when a saved sign-in could not be opened - the core DLL could not
        /// load, a bad token, a corrupt auth.dat, an unreadable vault - so the user knows their
        /// saved sign-in exists and why the login is visible again. Deliberately NO
        /// error.message: SKELETON.md section 12.4 - the client maps the CODE, the server's
        /// Dutch text is ready for a future multi-language mode, never shown as-is.
        /// </summary>
        public static string SavedSessionNotOpened(string why)
        {
            // Trims the reason the same way as NotSavedText but wraps it in parentheses: "bad
            // token" gives "GalsaTra could not open your saved sign-in (bad token). Please sign in
            // again."
            var w = (why ?? "").Trim();
            return "GalsaTra could not open your saved sign-in"
                 + (w.Length > 0 ? " (" + w + ")" : "")
                 + ". Please sign in again.";
        }
    }
}
