/*
 * Keeps the countdowns of a one-time sign-in code from the numbers in account replies, measured
 * against a seconds source that is a Stopwatch unless another one is injected. Update reads a
 * reply and either re-anchors both countdowns at the current moment or moves only the resend wait.
 * The read-only properties compute the remaining seconds from the anchor on each read. Expire and
 * FreeResend let the screen end the code or the wait itself, and MmSs formats any of the numbers
 * for display.
 */
using GalsaTra.App.Services;

namespace GalsaTra.App.Areas.Account;

/// <summary>
/// The countdowns of a one-time-code screen: the remaining life of the code, the server-set
/// wait before another one may be asked for, and the attempts left on it.
/// <para>Expiry comes from <c>expires_in</c> (or <c>seconds_remaining</c> on an
/// <c>ERR_OTP_ALREADY_ACTIVE</c> reply), and that number is anchored to a LOCAL monotonic clock
/// when the reply is read. Nothing here ever reads an absolute time, so a wrong device clock
/// cannot make a code look endless or already dead.</para>
/// <para>Nothing polls. Every number is computed from the anchor at the moment something asks
/// for it. <see cref="Known"/> exists so a screen that did NOT receive the numbers is never
/// shown a clock it does not have.</para></summary>
public sealed class OtpClock
{
    private readonly Func<double> _seconds;
    private double _t0;
    private int _expiresIn;
    private int _resendAfter;
    /// <summary>
    /// Added to every elapsed reading by AdvanceForTest; Set resets it to 0 together with the
    /// anchor.
    /// </summary>
    private int _shift;
    private bool _expired;

    /// <summary>False until a reply carrying the code's lifetime has been read, or the code has
    /// been expired.</summary>
    public bool Known { get; private set; }

    /// <summary>Attempts left on the current code. 0 until a reply has said so.</summary>
    public int AttemptsLeft { get; private set; }

    public OtpClock(Func<double>? seconds = null)
    {
        // Monotonic by default: a Stopwatch, never the wall clock.
        if (seconds == null)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            seconds = () => sw.Elapsed.TotalSeconds;
        }
        _seconds = seconds;
        _t0 = _seconds();
    }

    /// <summary>
    /// Whole seconds since the anchor, truncated: 62.9 seconds reads as 62.
    /// </summary>
    private int Elapsed => (int)(_seconds() - _t0) + _shift;

    /// <summary>A clock anchored at the reply it was read from. A reply with no challenge data
    /// yields a clock that <see cref="Known"/> reports as unknown, not a clock showing 00:00.</summary>
    public static OtpClock From(AccountResult r, Func<double>? seconds = null)
    {
        var c = new OtpClock(seconds);
        c.Update(r);
        return c;
    }

    /// <summary>
    /// Only reached from Update with a positive lifetime, so it always marks the clock known and
    /// clears an earlier Expire.
    /// </summary>
    private void Set(int expiresIn, int resendAfter)
    {
        _t0 = _seconds();
        _shift = 0;
        _expiresIn = Math.Max(0, expiresIn);
        _resendAfter = Math.Max(0, resendAfter);
        _expired = _expiresIn == 0;
        Known = _expiresIn > 0;
    }

    /// <summary>Read one reply. Every number is optional: a reply that carries only some of
    /// them updates those, and leaves the rest alone.</summary>
    public void Update(AccountResult r)
    {
        if (r == null) return;
        var ttl = r.DataNumber("expires_in");
        // int.MinValue marks a number the reply did not carry.
        if (ttl == int.MinValue && r.Code == "ERR_OTP_ALREADY_ACTIVE")
            ttl = r.DataNumber("seconds_remaining");
        var resend = r.DataNumber("resend_after");
        if (resend == int.MinValue) resend = r.DataNumber("retry_after_seconds");
        // An already-active code with no wait given blocks a new request until the code dies:
        // seconds_remaining 120 gives a resend wait of 120.
        if (resend == int.MinValue && r.Code == "ERR_OTP_ALREADY_ACTIVE") resend = ttl;
        var left = r.DataNumber("attempts_left");
        if (left != int.MinValue) AttemptsLeft = left;

        // Only a positive lifetime re-anchors. Otherwise a given wait counts from the current
        // anchor: with 100 seconds elapsed and retry_after_seconds 30, _resendAfter becomes 130
        // and ResendIn reads 30, then falls.
        if (ttl != int.MinValue && ttl > 0) Set(ttl, resend == int.MinValue ? 0 : resend);
        else if (resend != int.MinValue) _resendAfter = Elapsed + Math.Max(0, resend);
    }

    /// <summary>Whole seconds while the code is still valid; 0 after it expired or while the
    /// clock is unknown.</summary>
    public int SecondsLeft => _expired || !Known ? 0 : Math.Max(0, _expiresIn - Elapsed);

    /// <summary>
    /// An unknown clock is never expired, so a screen that lacks the numbers shows no expiry.
    /// </summary>
    public bool Expired => Known && SecondsLeft == 0;

    /// <summary>Whole seconds until another code may be asked for; 0 once the code has expired
    /// or the wait is over.</summary>
    public int ResendIn => Expired ? 0 : Math.Max(0, _resendAfter - Elapsed);

    /// <summary>Marks the code as expired from outside; this also ends the resend wait.</summary>
    public void Expire()
    {
        _expired = true;
        Known = true;
        _resendAfter = 0;
    }

    /// <summary>Ends the resend wait at once; the expiry is untouched.</summary>
    public void FreeResend() => _resendAfter = 0;

    /// <summary>Move the clocks forward as if time had passed. Tests only.</summary>
    internal void AdvanceForTest(int seconds) => _shift += seconds;

    /// <summary>The zero-padded minute:second every countdown on these screens is read in.
    /// Negative input reads as 0.</summary>
    public static string MmSs(int s)
    {
        // Minutes do not wrap into hours: 125 gives 02:05 and 3600 gives 60:00.
        s = Math.Max(0, s);
        return (s / 60).ToString("D2", System.Globalization.CultureInfo.InvariantCulture)
            + ":" + (s % 60).ToString("D2", System.Globalization.CultureInfo.InvariantCulture);
    }
}
