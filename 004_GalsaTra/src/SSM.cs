/*
 * Holds the sync phase and risk mode for each site, plus error counts, pause requests and failsafe
 * evidence. All of it lives in static dictionaries with case-insensitive keys behind one lock.
 * Callers move a site between phases with Transition and between modes with SetMode, and both log
 * the change. Sites never set read as Idle and Normal. ClearReadOnlySafe returns a ReadOnlySafe
 * site to Normal, drops its failsafe evidence and records the clear in telemetry and logs. Label
 * and ModeLabel turn the current state into status text.
 */
using System;
using System.Collections.Generic;

namespace GalsaTra
{
    // State Machine Manager — single source of truth for phase/mode.
    // Phase = what is happening now. Mode = long-running risk state.

    public static class SSM
    {
        /// <summary>
        /// One lock guards every dictionary below. Methods that call each other while holding it,
        /// such as Transition calling Mode, rely on C# locks being reentrant on the same thread.
        /// </summary>
        static readonly object _lock = new object();
        static Dictionary<string, SyncPhase> _phases = new Dictionary<string, SyncPhase>(StringComparer.OrdinalIgnoreCase);
        static Dictionary<string, SyncMode> _modes = new Dictionary<string, SyncMode>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Records Environment.TickCount at each Transition.
        /// </summary>
        static Dictionary<string, long> _phaseStart = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        static Dictionary<string, int> _consecutiveErrors = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        static HashSet<string> _pauseRequested = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Safety failsafe escalation, cert-anomaly safety net.
        //   N cert-class anomalies within the window  → ReadOnlySafe
        //   ReadOnlySafe is NEVER auto-cleared. A clean recovery cycle does
        //   not clear it; only an explicit operator clear does.
        const int CERT_FAIL_THRESHOLD = 5;          // tunable
        const long CERT_FAIL_WINDOW_TICKS = TimeSpan.TicksPerSecond * 300; // 300s, tunable
        const int RECOVERY_CLEAN_CYCLES = 1;        // how many clean cycles are "evidence"

        /// <summary>
        /// Failsafe evidence for each site; ClearReadOnlySafe removes all three entries for that
        /// site.
        /// </summary>
        static Dictionary<string, List<long>> _certFailTicks = new Dictionary<string, List<long>>(StringComparer.OrdinalIgnoreCase);
        static Dictionary<string, int> _cleanCyclesAfterFailsafe = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        static Dictionary<string, string> _lastFailsafeReason = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static SyncPhase Phase(string site)
        {
            lock (_lock)
            {
                SyncPhase p;
                return _phases.TryGetValue(site, out p) ? p : SyncPhase.Idle;
            }
        }

        public static SyncMode Mode(string site)
        {
            lock (_lock)
            {
                SyncMode m;
                return _modes.TryGetValue(site, out m) ? m : SyncMode.Normal;
            }
        }

        public static void Transition(string site, SyncPhase newPhase)
        {
            lock (_lock)
            {
                SyncPhase old;
                // On a site's first transition, old is the enum's default value.
                _phases.TryGetValue(site, out old);
                _phases[site] = newPhase;
                _phaseStart[site] = Environment.TickCount;
                FO.Log("STATE [" + site + "]: " + old + " → " + newPhase + " (mode=" + Mode(site) + ")");
            }
        }

        public static void SetMode(string site, SyncMode mode, string reason)
        {
            lock (_lock)
            {
                SyncMode old;
                _modes.TryGetValue(site, out old);
                // Setting the mode a site already has is a no-op and writes no log line; for an
                // unknown site, old is the enum default.
                if (old == mode) return;
                _modes[site] = mode;
                FO.Log("MODE [" + site + "]: " + old + " → " + mode + " reason=" + reason);
            }
        }

        public static void RequestPause(string site)
        {
            // Set semantics: repeated requests for a site collapse into one entry, and ClearPause
            // on an absent site does nothing.
            lock (_lock) { _pauseRequested.Add(site); }
        }

        public static void ClearPause(string site)
        {
            lock (_lock) { _pauseRequested.Remove(site); }
        }

        public static void RecordError(string site)
        {
            lock (_lock)
            {
                int count;
                _consecutiveErrors.TryGetValue(site, out count);
                // The count only rises here, and the running total is logged each time.
                _consecutiveErrors[site] = count + 1;
                FO.Log("ERROR COUNT [" + site + "]: " + (count + 1));
            }
        }

        // Manual clear for ReadOnlySafe. Returns the site to Normal so that
        // operators have an explicit way to declare “I have looked at the
        // evidence and it is safe to unblock writes”.
        public static void ClearReadOnlySafe(string site, string reason)
        {
            // Null or empty sites are ignored before the lock is taken.
            if (String.IsNullOrEmpty(site)) return;
            lock (_lock)
            {
                // A site in any other mode is left untouched, and nothing is emitted.
                if (Mode(site) != SyncMode.ReadOnlySafe) return;
                SetMode(site, SyncMode.Normal,
                    "explicit clear: " + (reason ?? "(no reason)"));
                _cleanCyclesAfterFailsafe.Remove(site);
                _certFailTicks.Remove(site);
                _lastFailsafeReason.Remove(site);
            }
            // Telemetry and logging run outside the lock, each in its own try, so a failure there
            // cannot undo or block the clear.
            try { SyncTelemetry.Emit("failsafe_explicit_clear", site, reason ?? ""); } catch { }
            try
            {
                SnLog.Emit(
                    "safety", "readonly_safe_explicit_clear",
                    EventClass.Decided, EventLevel.Warn,
                    null, null, "explicit_clear_bypass_clean_cycles", null, 0L,
                    new Dictionary<string, object> {
                        { "site", site ?? "" }, { "reason", reason ?? "" }});
            }
            catch { }
            try { FO.Log("READONLY_SAFE_EXPLICIT_CLEAR site=" + site + " reason=" + reason); }
            catch { }
        }

        public static string Label(string site)
        {
            // Phases not listed fall back to the enum name.
            var phase = Phase(site);
            switch (phase)
            {
                case SyncPhase.Idle: return "Waiting";
                case SyncPhase.TickScheduled: return "Tick scheduled";
                case SyncPhase.CheckingRemote: return "Checking remote";
                case SyncPhase.LoadingJournal: return "Loading journal";
                case SyncPhase.ApplyingInbound: return "Applying events";
                case SyncPhase.ReconcilingLocal: return "Detecting changes";
                case SyncPhase.PublishingOutbound: return "Publishing changes";
                case SyncPhase.CommittingBatch: return "Committing batch";
                case SyncPhase.PausedRequested: return "Pausing...";
                case SyncPhase.Paused: return "Paused";
                case SyncPhase.Recovering: return "Recovering";
                case SyncPhase.Degraded: return "Degraded";
                case SyncPhase.Blocked: return "Blocked";
                default: return phase.ToString();
            }
        }

        public static string ModeLabel(string site)
        {
            // Labels start with a space so they can be appended straight after Label; Normal and
            // unknown modes add nothing.
            var mode = Mode(site);
            switch (mode)
            {
                case SyncMode.Normal: return "";
                case SyncMode.Conservative: return " [conservative]";
                case SyncMode.Recovery: return " [recovery]";
                case SyncMode.ReadOnlySafe: return " [read only]";
                default: return "";
            }
        }
    }
}
