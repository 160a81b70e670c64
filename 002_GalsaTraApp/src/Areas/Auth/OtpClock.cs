/*
 * Tracks code validity and the resend gate as offsets in whole seconds from a start time read from
 * the injected clock, plus a test shift. Server replies reach Update, which restarts the clock on
 * a positive expiry and otherwise only moves the resend gate. Expire and FreeResend override the
 * gate from the caller's side. SecondsLeft, Expired and ResendIn are computed on each read, so
 * nothing needs ticking.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace GalsaTra.App.Areas.Auth;

// Timing of the one-time sign-in code: how long the code stays valid, when a
// new code may be requested, and how many attempts remain.
public sealed class OtpClock
{
    private readonly Func<double> _now;
    private double _start;
    private int _expiresIn;
    private int _resendAfter;
    private int _shift;
    private bool _expired;

    // False until a nonzero expiry has been set (or the code was expired explicitly).
    public bool Known { get; private set; }

    // Attempts the server says are left; 0 until a reply carries it.
    public int AttemptsLeft { get; private set; }

    public OtpClock(Func<double> now)
    {
        // A null clock always reads 0, so elapsed time then grows only through AdvanceForTest.
        _now = now ?? (() => 0d);
        _start = _now();
    }

    /// <summary>
    /// Fractions are truncated, so 9.9 seconds elapsed counts as 9.
    /// </summary>
    private int Elapsed => (int) (_now() - _start) + _shift;

    public static OtpClock From(AuthReply r, Func<double> now)
    {
        var c = new OtpClock(now);
        c.Update(r);
        return c;
    }

    public static OtpClock Of(int expiresIn, int resendAfter, Func<double> now)
    {
        var c = new OtpClock(now);
        c.Set(expiresIn, resendAfter);
        return c;
    }

    private void Set(int expiresIn, int resendAfter)
    {
        _start = _now();
        _shift = 0;
        _expiresIn = Math.Max(0, expiresIn);
        _resendAfter = Math.Max(0, resendAfter);
        // A zero or negative expiry leaves Known false, so Expired stays false and SecondsLeft
        // reads 0 until an expiry is known.
        _expired = _expiresIn == 0;
        Known = _expiresIn > 0;
    }

    // A reply with a positive expiry restarts the clock; a reply with only a
    // resend delay moves the resend gate; a reply with neither leaves it alone.
    public void Update(AuthReply r)
    {
        if (r == null) return;

        // int.MinValue marks an absent field; for ERR_OTP_ALREADY_ACTIVE the remaining seconds
        // stand in for a missing expiry and, if no resend value came, also gate the resend.
        var expires = r.ExpiresIn.GetValueOrDefault(int.MinValue);
        if (expires == int.MinValue && r.Code == "ERR_OTP_ALREADY_ACTIVE")
            expires = r.SecondsRemaining.GetValueOrDefault(int.MinValue);
        var resend = r.ResendAfter.GetValueOrDefault(int.MinValue);
        if (resend == int.MinValue) resend = r.RetryAfterSeconds.GetValueOrDefault(int.MinValue);
        if (resend == int.MinValue && r.Code == "ERR_OTP_ALREADY_ACTIVE") resend = expires;

        if (r.AttemptsLeft.HasValue) AttemptsLeft = r.AttemptsLeft.Value;

        if (expires != int.MinValue && expires > 0)
        {
            Set(expires, resend == int.MinValue ? 0 : resend);
        }
        else if (resend != int.MinValue)
        {
            // The gate is stored relative to the clock start: with 40 seconds elapsed and a resend
            // of 30, _resendAfter becomes 70, so ResendIn reads 30 now.
            _resendAfter = Elapsed + Math.Max(0, resend);
        }
    }

    // Whole seconds left on the code; 0 once expired or while no expiry is known.
    public int SecondsLeft => _expired || !Known ? 0 : Math.Max(0, _expiresIn - Elapsed);
    public bool Expired => Known && SecondsLeft == 0;
    // Seconds until a new code may be requested; 0 once the code has expired.
    public int ResendIn => Expired ? 0 : Math.Max(0, _resendAfter - Elapsed);

    // Marks the code expired and makes resending available at once.
    public void Expire() { _expired = true; Known = true; _resendAfter = 0; }

    // Makes resending available at once.
    public void FreeResend()
    {
        _resendAfter = 0;
    }

    internal void AdvanceForTest(int seconds) => _shift += seconds;

    // Formats seconds as mm:ss.
    public static string MmSs(int s)
    {
        s = Math.Max(0, s);
        // 125 seconds gives 02:05; values of 6000 or more print three or more minute digits.
        var (m, q) = (s / 60, s % 60);
        return $"{m:D2}:{q:D2}";
    }
}
