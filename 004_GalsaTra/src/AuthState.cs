/*
 * Holds the signed-in user's session and profile fields in AuthState, and runs the one-time-code
 * countdown in OtpClock. OtpClock reads expiry, resend-lock and remaining-attempt values from a
 * server response body and anchors them to a monotonic stopwatch. It derives SecondsLeft, Expired
 * and ResendIn on every read rather than with a timer. A response with a positive expiry restarts
 * the whole clock; one with only a resend value moves the resend lock without touching expiry.
 */
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace GalsaTra
{
    public class AuthState
    {
        // Identificativo utente restituito dal login.
        public string UserId = "";

        // Nome.
        public string FirstName = "";

        // Cognome.
        public string LastName = "";

        // Telefono, se disponibile.
        public string Phone = "";

        // Email e gender.
        public string Email = "";
        public string Gender = "";

        // Token Bearer.
        // Header: Authorization: Bearer <token>
        public string Token = "";
        /// <summary>
        /// Kept as a string; nothing here parses it or compares it with the current time.
        /// </summary>
        public string ExpiresUtc = "";

        // Etichetta workstation.
        public string MachineLabel = "";

        // IANA timezone. Predefinita per tutti.
        public string Timezone = "Europe/Rome";
        public string AuthSchemaVersion = "";
        public string WorkstationId = "";
        public string WorkstationAlias = "";

        // ME.2 - marker UTC che traccia l'ultimo relogin completed, per evitare
        // relogin in serie quando piu' sites ne richiedono uno nella stessa tick.
        // Default vuoto = mai completato.
        public string ReloginCompletedAtUtc = "";

        public bool TelemetryConsent;     // ul_tlm        (0/1)
        public bool RememberMe;
        public DateTime LastAuthUtc;      // ul_last_auth
    }

    /// <summary>
    /// Boundary OTP clock.
    ///
    /// `otp_expired_local` is authoritative and PURELY LOCAL: it transitions only
    /// via elapsed → 0 (here), an expired OTP error code, or successful OTP
    /// verification. Server heartbeats MUST NOT drive this state — so the clock
    /// cannot flicker. Values reset when a new OTP/login flow begins, so no stale
    /// timer leaks across flows.
    /// </summary>
    internal sealed class OtpClock
    {
        private readonly Stopwatch _sw = Stopwatch.StartNew(); // monotonic (immune to wall-clock jumps)
        /// <summary>
        /// Deadlines are whole seconds counted from the last Set, with _shift added on top for
        /// tests.
        /// </summary>
        private int _expiresIn, _resendAfter, _shift;
        private bool _expired;

        public bool Known { get; private set; }   // a server TTL was provided
        public int AttemptsLeft { get; private set; }

        /// <summary>
        /// Truncates, so 59.9 s elapsed counts as 59 and countdowns step on whole-second
        /// boundaries.
        /// </summary>
        private int Elapsed { get { return (int)_sw.Elapsed.TotalSeconds + _shift; } }

        /// <summary>Construct from an OTP-request response.</summary>
        public static OtpClock From(ApiResponse r) { var c = new OtpClock(); c.Update(r); return c; }
        /// <summary>Construct directly from known values (used by tests).</summary>
        public static OtpClock Of(int expiresIn, int resendAfter) { var c = new OtpClock(); c.Set(expiresIn, resendAfter); return c; }

        private void Set(int expiresIn, int resendAfter)
        {
            // Restarting the stopwatch re-anchors both deadlines to now and clears the test shift
            // and the expiry latch.
            _sw.Restart(); _shift = 0;
            _expiresIn = Math.Max(0, expiresIn);
            _resendAfter = Math.Max(0, resendAfter);
            _expired = (_expiresIn == 0);
            // A zero TTL, as in Of(0, 30), sets the latch but leaves Known false, so SecondsLeft
            // is 0 while Expired reports false.
            Known = (_expiresIn > 0);
        }

        public void Update(ApiResponse r)
        {
            if (r == null) return;
            int exp = Num(r, "expires_in");
            // Num returns int.MinValue for an absent key, so each fallback applies only when the
            // preferred key is missing.
            if (exp == int.MinValue && r.Code == "ERR_OTP_ALREADY_ACTIVE")
                exp = Num(r, "seconds_remaining");
            int resend = Num(r, "resend_after");
            if (resend == int.MinValue) resend = Num(r, "retry_after_seconds");
            // A server that already rejected this OTP as ALREADY_ACTIVE has
            // established the resend lock for the code's remaining lifetime.
            if (resend == int.MinValue && r.Code == "ERR_OTP_ALREADY_ACTIVE")
                resend = exp;
            int attempts = Num(r, "attempts_left");
            if (attempts != int.MinValue) AttemptsLeft = attempts;
            // A zero or negative expiry is never applied. Example: after Of(300, 60) and 100 s, a
            // body with only "resend_after": 30 sets the lock to 130, so ResendIn is 30 and
            // SecondsLeft stays 200.
            if (exp != int.MinValue && exp > 0) Set(exp, (resend == int.MinValue) ? 0 : resend);
            else if (resend != int.MinValue) _resendAfter = Elapsed + Math.Max(0, resend);
        }

        private static int Num(ApiResponse r, string key)
        {
            // Takes the first integer value of the key found anywhere in the raw body, whatever
            // its nesting; values outside the int range fail TryParse and count as absent.
            Match m = Regex.Match(r.RawBody ?? "", "\"" + key + "\"\\s*:\\s*(-?[0-9]+)");
            int v;
            return (m.Success && int.TryParse(m.Groups[1].Value, out v)) ? v : int.MinValue;
        }

        /// <summary>Authoritative local countdown. 0 until a TTL is known; 0 once expired.</summary>
        public int SecondsLeft { get { return (_expired || !Known) ? 0 : Math.Max(0, _expiresIn - Elapsed); } }
        public bool Expired { get { return Known && SecondsLeft == 0; } }
        /// <summary>
        /// Example: Of(300, 60) after 45 s gives SecondsLeft 255 and ResendIn 15, and MmSs(255)
        /// gives 04:15.
        /// </summary>
        public int ResendIn { get { return Expired ? 0 : Math.Max(0, _resendAfter - Elapsed); } }

        /// <summary>Freeze as expired (latch).</summary>
        public void Expire() { _expired = true; Known = true; _resendAfter = 0; }
        /// <summary>Unlock resend without changing OTP validity.</summary>
        public void FreeResend() { _resendAfter = 0; }
        /// <summary>
        /// Moves Elapsed forward without waiting; the next Set discards the shift.
        /// </summary>
        internal void AdvanceForTest(int seconds) { _shift += seconds; }

        /// <summary>Zero-padded mm:ss.</summary>
        public static string MmSs(int s)
        {
            // Minutes are not capped at 59, so 3600 gives 60:00; negative input shows as 00:00.
            s = Math.Max(0, s);
            return string.Format("{0:D2}:{1:D2}", s / 60, s % 60);
        }
    }
}
