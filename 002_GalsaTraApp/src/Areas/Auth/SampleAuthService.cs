/*
 * The sign-in service of sample mode: no network and no core. Register and RequestLoginOtp make a
 * fresh random six-digit code for the email, valid for ten minutes with a one-minute resend gate
 * and five attempts, and "send" it to standard error (sample mode's mailbox). The verify calls
 * check the code the way the server does (wrong, used, expired, locked, no code) and open an
 * in-memory session. The privacy notice is a local text with its real SHA-256.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace GalsaTra.App.Areas.Auth;

public sealed class SampleAuthService : IAuthService
{
    public const int ExpiresInSeconds = 600;
    public const int ResendAfterSeconds = 60;
    public const int Attempts = 5;

    private const string NoticeTitle = "Privacy notice (sample)";
    private const string NoticeText =
        "# Privacy notice\n\n## What we keep\n- Your name and email, to sign you in.\n"
        + "- The projects you add, to sync them between your computers.\n\n"
        + "## Your rights\n- You can export or delete your account at any time from Account.\n";

    private sealed class Pending
    {
        public string Code = "";
        public DateTime IssuedUtc;
        public int AttemptsLeft;
        public bool Register;
        public string FirstName = "";
        public string LastName = "";
    }

    private readonly object _lock = new();
    private readonly Dictionary<string, Pending> _pending = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _used = new(StringComparer.Ordinal);
    private readonly Func<DateTime> _utcNow;
    private string _lastEmail = "";
    private bool _remember = true;

    public SampleAuthService(Func<DateTime>? utcNow = null)
    {
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    /// <summary>The last code this service "sent", for whoever reads sample mode's mailbox.</summary>
    internal string LastCodeSent { get; private set; } = "";

    public string MachineLabel => Environment.MachineName;

    public AuthPrefsInfo LoadPrefs()
    {
        lock (_lock) return new AuthPrefsInfo { RememberMeDefault = _remember, HasRememberMeDefault = true, LastLoginEmail = _lastEmail };
    }

    public AuthReply GetPrivacyNotice(out PrivacyNoticeInfo notice)
    {
        notice = new PrivacyNoticeInfo
        {
            Version = "sample-1",
            Sha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(NoticeText))).ToLowerInvariant(),
            Title = NoticeTitle,
            Text = NoticeText,
        };
        return new AuthReply { Ok = true, Code = "OK" };
    }

    public AuthReply Register(RegisterRequest args, string intent)
    {
        var a = args ?? new RegisterRequest();
        string email = (a.Email ?? "").Trim();
        if (!LooksLikeEmail(email)) return Fail("ERR_VALIDATION", "Enter a valid email address.");
        lock (_lock)
        {
            if (_accounts.Contains(email)) return Fail("ERR_USER_ALREADY_ACTIVE", "An active account already exists with this email.");
            // A first registration must carry the acknowledged notice; a resend reuses the first one.
            bool resend = string.Equals(intent, "resend", StringComparison.Ordinal);
            if (!resend && (a.Notice == null || !a.Notice.Valid || !a.NoticeAcknowledged))
                return Fail("ERR_PRIVACY_NOTICE_REQUIRED", "The privacy notice must be acknowledged.");
            return Issue(email, register: true, a.FirstName ?? "", a.LastName ?? "");
        }
    }

    public AuthReply RequestLoginOtp(string email, bool rememberMe, string intent)
    {
        email = (email ?? "").Trim();
        if (!LooksLikeEmail(email)) return Fail("ERR_VALIDATION", "Enter a valid email address.");
        lock (_lock)
        {
            _remember = rememberMe;
            return Issue(email, register: false, "", "");
        }
    }

    public AuthReply VerifyRegistrationOtp(string email, string otp, bool rememberMe, string machineLabel)
        => Verify(email, otp, rememberMe, register: true);

    public AuthReply LoginOtp(string email, string otp, bool rememberMe, string machineLabel)
        => Verify(email, otp, rememberMe, register: false);

    /// <summary>A code is exactly six ASCII digits.</summary>
    internal static bool IsCodeShape(string? otp)
    {
        if (otp == null || otp.Length != 6) return false;
        foreach (char ch in otp) if (ch < '0' || ch > '9') return false;
        return true;
    }

    private AuthReply Issue(string email, bool register, string first, string last)
    {
        DateTime now = _utcNow();
        if (_pending.TryGetValue(email, out var p) && p.Register == register)
        {
            int age = (int)(now - p.IssuedUtc).TotalSeconds;
            if (age < ResendAfterSeconds)
            {
                var soon = Fail("ERR_OTP_RESEND_TOO_SOON", "Wait before asking for a new code.");
                soon.RetryAfterSeconds = ResendAfterSeconds - age;
                soon.SecondsRemaining = Math.Max(0, ExpiresInSeconds - age);
                return soon;
            }
        }
        string code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        _pending[email] = new Pending
        {
            Code = code, IssuedUtc = now, AttemptsLeft = Attempts, Register = register,
            FirstName = first, LastName = last,
        };
        LastCodeSent = code;
        try { Console.Error.WriteLine($"[sample] GalsaTra code for {email}: {code}"); } catch { }
        return new AuthReply
        {
            Ok = true, Code = "OK", ExpiresIn = ExpiresInSeconds, ResendAfter = ResendAfterSeconds,
            AttemptsLeft = Attempts,
        };
    }

    private AuthReply Verify(string email, string otp, bool rememberMe, bool register)
    {
        email = (email ?? "").Trim();
        otp = (otp ?? "").Trim();
        lock (_lock)
        {
            if (!_pending.TryGetValue(email, out var p) || p.Register != register)
                return _used.Contains(email + "|" + otp) ? Fail("ERR_OTP_USED", "This code was already used.")
                    : Fail("ERR_OTP_NO_CODE", "There is no valid code for this email.");
            if ((_utcNow() - p.IssuedUtc).TotalSeconds > ExpiresInSeconds)
            {
                _pending.Remove(email);
                return Fail("ERR_OTP_EXPIRED", "The code has expired.");
            }
            if (p.AttemptsLeft <= 0) return Fail("ERR_OTP_LOCKED", "No attempts left.");
            if (!IsCodeShape(otp) || !string.Equals(otp, p.Code, StringComparison.Ordinal))
            {
                p.AttemptsLeft--;
                if (p.AttemptsLeft <= 0) return Fail("ERR_OTP_LOCKED", "No attempts left.");
                var wrong = Fail("ERR_OTP_INVALID", "Wrong code.");
                wrong.AttemptsLeft = p.AttemptsLeft;
                return wrong;
            }
            _pending.Remove(email);
            _used.Add(email + "|" + otp);
            _accounts.Add(email);
            _lastEmail = email;
            _remember = rememberMe;
            string first = p.FirstName.Length > 0 ? p.FirstName : email.Split('@')[0];
            return new AuthReply
            {
                Ok = true, Code = "OK",
                Session = new AuthSession
                {
                    UserId = "sample-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(email.ToLowerInvariant())))[..12].ToLowerInvariant(),
                    Email = email, FirstName = first, LastName = p.LastName, RememberMe = rememberMe,
                },
            };
        }
    }

    private static bool LooksLikeEmail(string email)
    {
        int at = email.IndexOf('@');
        return at > 0 && at < email.Length - 1 && email.IndexOf('@', at + 1) < 0 && !email.Contains(' ');
    }

    private static AuthReply Fail(string code, string message)
        => new() { Ok = false, Code = code, Message = message, Describe = message };
}
