/*
 * Holds process-wide state about the update provider: the last verified manifest, the last error,
 * and a pause that blocks retries after rate limiting. Every read and write goes through the
 * single _gate lock. Queries take the caller's clock, so their answers depend only on recorded
 * times and nowUtc. A successful RecordVerifiedManifest clears the error class and lifts the
 * pause, and RecordError sets them. Callers must pass UTC times, because every age here is a plain
 * subtraction.
 */
using System;

namespace GalsaTra
{
    /// <summary>
    /// v13.1.7: tracks comportamentale dello stato dei provider OTA per
    /// prevenire sync distorti durante finestre manifest/provider incoerenti
    /// (es. Render in transizione, 429 rate-limit, manifest viewed=15.1.5
    /// mentre VERSION.txt e' gia' 15.1.6).
    ///
    /// Semantica:
    /// - VERIFIED: last verified manifest snapshot (currentVersion + hash).
    ///   Vale 60 min — se scaduto, considerato stale.
    /// - ERROR: ultimo errore provider (HTTP_429 / HTTP_500 / TIMEOUT /
    ///   DNS_FAIL / TLS_FAIL / CDN_PLACEHOLDER). Influenza circuit breaker.
    /// - Circuit breaker state: blocca retry per N minuti.
    ///
    /// Plugged into:
    /// - Watchdog (GalsaTra.cs) -> gates restart su provider state.
    /// - Sync runtime (SyncRunner) -> gate upload se OTA outdated.
    /// - Diagnostica (agent_events, sync_decisions) -> emit decisioni.
    /// </summary>
    public static class OtaProviderState
    {
        /// <summary>
        /// Shared by every member. C# locks are re-entrant, so a locked query that calls another
        /// locked query on the same thread does not deadlock.
        /// </summary>
        public static readonly object _gate = new object();

        // ---- VERIFIED state ----
        public static DateTime LastVerifiedUtc { get; private set; }
        /// <summary>
        /// Statics start as null and DateTime.MinValue, the same values ResetForTest restores, so
        /// MinValue means never recorded.
        /// </summary>
        public static string LastVerifiedCurrentVersion { get; private set; }
        public static string LastVerifiedMinimumVersion { get; private set; }
        public static string LastVerifiedSha256 { get; private set; }

        // ---- ERROR state ----
        public static DateTime LastErrorUtc { get; private set; }
        public static string LastErrorClass { get; private set; }

        // ---- CIRCUIT BREAKER state ----
        public static DateTime CircuitBreakerUntilUtc { get; private set; }

        /// <summary>Validita' temporale VERIFIED: 60 minuti. Oltre,
        /// considerato stale e ignorato.</summary>
        public const int VERIFIED_TTL_MINUTES = 60;

        /// <summary>Durata blocco circuit breaker dopo HTTP 429: 15 min.
        /// Successivi HTTP errors estendono il blocco.</summary>
        public const int CIRCUIT_BREAKER_MINUTES_AFTER_429 = 15;

        /// <summary>Registra un manifest verified. Aggiorna timestamp e
        /// resetta eventuali error flags.</summary>
        public static void RecordVerifiedManifest(string currentVersion, string minVersion, string sha256, DateTime nowUtc)
        {
            lock (_gate)
            {
                LastVerifiedUtc = nowUtc;
                LastVerifiedCurrentVersion = currentVersion ?? "";
                LastVerifiedMinimumVersion = minVersion ?? "";
                // Stored lowercased, so hex digests compare equal whatever case the manifest used.
                LastVerifiedSha256 = (sha256 ?? "").ToLowerInvariant();
                // LastErrorUtc is kept. With the class null, however, the recent-error check in
                // IsPrimaryProviderUnavailable no longer matches.
                LastErrorClass = null;  // success clears error state
                CircuitBreakerUntilUtc = DateTime.MinValue;  // success closes circuit
            }
        }

        /// <summary>Registra un errore provider. Se HTTP_429, attiva
        /// circuit breaker.</summary>
        public static void RecordError(string errorClass, DateTime nowUtc)
        {
            lock (_gate)
            {
                LastErrorUtc = nowUtc;
                // A null class is stored as "UNKNOWN", which is not in the unavailable list.
                LastErrorClass = errorClass ?? "UNKNOWN";

                if (string.Equals(errorClass, "HTTP_429", StringComparison.OrdinalIgnoreCase))
                {
                    // The pause only grows. A 429 at 10:00 sets it to 10:15, another at 10:05
                    // moves it to 10:20, and one at 09:50 reported late leaves it at 10:15. Only
                    // HTTP_429, in any casing, starts or extends the pause.
                    DateTime until = nowUtc.AddMinutes(CIRCUIT_BREAKER_MINUTES_AFTER_429);
                    if (until > CircuitBreakerUntilUtc)
                        CircuitBreakerUntilUtc = until;
                }
            }
        }

        /// <summary>True se VERIFIED recente (<=60 min) e manifest valido.</summary>
        public static bool IsRecentlyVerified(DateTime nowUtc)
        {
            lock (_gate)
            {
                if (LastVerifiedUtc == DateTime.MinValue) return false;
                // A nowUtc earlier than the verification gives a negative age, which still counts
                // as recent. An age of exactly 60 minutes is also still recent.
                double minutesOld = (nowUtc - LastVerifiedUtc).TotalMinutes;
                return minutesOld <= VERIFIED_TTL_MINUTES;
            }
        }

        /// <summary>True se circuit breaker attivo (block retry).</summary>
        public static bool IsInCircuitBreaker(DateTime nowUtc)
        {
            lock (_gate)
            {
                if (CircuitBreakerUntilUtc == DateTime.MinValue) return false;
                // The end time itself is already outside the pause.
                return nowUtc < CircuitBreakerUntilUtc;
            }
        }

        /// <summary>v13.1.7: True se il manifest VERIFIED dice <MinimumRequiredVersion
        /// rispetto alla local version → blocca upload (no stale propagation).</summary>
        public static bool ShouldBlockSyncBasedOnOta(string localVersion, DateTime nowUtc)
        {
            lock (_gate)
            {
                // Re-entering _gate through IsRecentlyVerified is allowed. A stale or missing
                // snapshot, a missing minimum or a missing local version never blocks.
                if (!IsRecentlyVerified(nowUtc)) return false;  // snapshot stale, non blocca
                if (string.IsNullOrEmpty(LastVerifiedMinimumVersion)) return false;
                if (string.IsNullOrEmpty(localVersion)) return false;

                // Compare: se local < minimumRequiredVersion -> block upload
                int cmp = CompareVersions(localVersion, LastVerifiedMinimumVersion);
                // Example: local 2.3.4 against minimum 2.4 compares as -1 and blocks. Equal
                // versions do not block.
                return cmp < 0;
            }
        }

        /// <summary>True se il provider primary non e' disponibile (errore
        /// recente, oppure circuit breaker attivo).
        /// Watchdog deve bloccare restart e schedulare retry.</summary>
        public static bool IsPrimaryProviderUnavailable(DateTime nowUtc)
        {
            lock (_gate)
            {
                // Se circuit breaker attivo, primary e' inaccessibile
                if (IsInCircuitBreaker(nowUtc)) return true;

                // Se ultimo fetch fallito di recente, inaccessibile
                if (LastErrorUtc != DateTime.MinValue &&
                    (nowUtc - LastErrorUtc).TotalSeconds < 60)
                {
                    // Se error recente (<60s) e di tipo 5xx/429/timeout, possiamo assumere
                    // che il fetch fallira' anche a breve -- meglio aspettare piu' che stressare
                    string cls = LastErrorClass;
                    // Error classes are compared exactly, including case. Example: a TIMEOUT at
                    // 10:00:00 makes the provider unavailable at 10:00:45 but not at 10:01:00,
                    // because 60 seconds is not under 60.
                    if (cls == "HTTP_429" || cls == "HTTP_500" || cls == "TIMEOUT" ||
                        cls == "DNS_FAIL" || cls == "TLS_FAIL" || cls == "CDN_PLACEHOLDER")
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>Reset (per test).</summary>
        public static void ResetForTest()
        {
            lock (_gate)
            {
                LastVerifiedUtc = DateTime.MinValue;
                LastVerifiedCurrentVersion = null;
                LastVerifiedMinimumVersion = null;
                LastVerifiedSha256 = null;
                LastErrorUtc = DateTime.MinValue;
                LastErrorClass = null;
                CircuitBreakerUntilUtc = DateTime.MinValue;
            }
        }

        // Helper semver-like compare (xx.yy.zzzz numerico)
        public static int CompareVersions(string a, string b)
        {
            // Compares dot-separated parts as numbers, padding the shorter version with zeros, so
            // "1.2" equals "1.2.0" and "1.10" is greater than "1.9". A part that is not a plain
            // integer, such as "3b", counts as 0 because TryParse sets its output to 0 on failure.
            if (a == null) a = "";
            if (b == null) b = "";
            string[] pa = a.Split('.');
            string[] pb = b.Split('.');
            int n = Math.Max(pa.Length, pb.Length);
            for (int i = 0; i < n; i++)
            {
                int va = 0, vb = 0;
                if (i < pa.Length) int.TryParse(pa[i], out va);
                if (i < pb.Length) int.TryParse(pb[i], out vb);
                if (va != vb) return va < vb ? -1 : 1;
            }
            return 0;
        }
    }
}
