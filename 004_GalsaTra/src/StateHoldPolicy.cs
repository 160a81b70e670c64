/*
 * Smooths per-site status changes that enter or leave Error or AttentionRequired: callers pass
 * each proposed state through ApplyHold and render whatever it returns. One lock-guarded
 * dictionary, keyed by site name, keeps the last state handed out for each site, plus the newest
 * proposal and when it was first seen. Routine changes and repeats of the confirmed state go
 * through at once. A critical change is released only when the same proposal is seen again after
 * at least MIN_HOLD_MS, so ApplyHold must keep being called for a held state ever to appear.
 */
using System;
using System.Collections.Generic;

namespace GalsaTra
{
    /// <summary>
    /// Hold-state E3.2 — anti-flicker su UserFacingSiteState (v13.2.50.3).
    ///
    /// Cosa fa:
    ///   Applica un'isteresi minima sugli stati "critici" (Error, AttentionRequired)
    ///   per evitare che un burst di errori transitori cambi UFSS più volte al
    ///   secondo. Gli stati "di routine" (Idle, Working, Syncing, Busy, Done,
    ///   Deferred) sono lasciati passare immediatamente: l'utente deve vedere
    ///   subito cosa sta facendo GalsaTra.
    ///
    /// Quando serve:
    ///   Una raffica di errori di rete (es. timeout cluster, rotazione token
    ///   ad alta frequenza, retry loop) genera UFSS=Error ripetuti. Senza hold,
    ///   l'utente vedrebbe il badge rosso lampeggiare Working↔Error↔Working
    ///   ad ogni tick. Con hold: ogni passaggio che tocca uno stato critico
    ///   resta sospeso finché la stessa proposta non persiste per MIN_HOLD_MS.
    ///
    /// Cosa NON fa:
    ///   - Non inghiotte stati di routine (Working↔Idle passa subito).
    ///   - Non muta UFSS per scelta: decide solo se ritardare il passaggio.
    ///
    /// Stato: puramente in memoria, perso al restart. Un restart fa ripartire
    /// i conteggi da zero. È il comportamento desiderato: l'hold è per
    /// stabilizzare la UI nelle prossime decine di secondi, non per persistere
    /// a lungo.
    /// </summary>
    public static class StateHoldPolicy
    {
        /// <summary>
        /// Hold minimo (ms) sugli stati critici. Sotto questa soglia, ogni
        /// nuovo valore proposto resta inghiottito. Default 5.000 ms.
        /// </summary>
        public const int MIN_HOLD_MS = 5000;

        // Stato volatile per site. key=site_name.
        private sealed class PendingTransition
        {
            /// <summary>
            /// Newest candidate state; ProposedUtc marks when it was first proposed and restarts
            /// whenever a different value arrives or the confirmed state is reaffirmed.
            /// </summary>
            public UserFacingSiteState ProposedState;
            public DateTime ProposedUtc;
            public UserFacingSiteState LastConfirmedState;
        }
        /// <summary>
        /// Keys ignore case, so two site names differing only in case share one entry; entries are
        /// never removed except by ResetForTests.
        /// </summary>
        private static readonly Dictionary<string, PendingTransition> _pending
            = new Dictionary<string, PendingTransition>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One lock for all sites serialises every ApplyHold, ResetForTests and EmitSnapshot call.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// Decide se applicare subito la proposta o tenere il valore attuale.
        /// Restituisce lo stato da usare per il rendering UI e la scrittura.
        ///
        /// Regole:
        ///   - Primo trigger su un site: applica subito.
        ///   - Stato identico al confermato: no-op, ritorna proposta.
        ///   - Nessuna delle due estremità è critica: applica subito.
        ///   - Almeno una estremità critica: tieni il confermato finché la
        ///     stessa proposta non persiste per MIN_HOLD_MS.
        /// </summary>
        public static UserFacingSiteState ApplyHold(string site, UserFacingSiteState proposed)
        {
            // A null or empty site bypasses the hold entirely and creates no entry.
            if (string.IsNullOrEmpty(site)) return proposed;

            lock (_lock)
            {
                PendingTransition pending;
                if (!_pending.TryGetValue(site, out pending))
                {
                    // The first state seen for a site is confirmed immediately, even Error,
                    // because there is no earlier state to hold.
                    _pending[site] = new PendingTransition
                    {
                        ProposedState = proposed,
                        ProposedUtc = DateTime.UtcNow,
                        LastConfirmedState = proposed
                    };
                    return proposed;
                }

                // Reaffirming the confirmed state discards any pending critical proposal: Working,
                // Error, Working, Error never confirms Error, because each Error arrives as a new
                // proposal with a fresh timer.
                if (pending.LastConfirmedState == proposed)
                {
                    // Ri-conferma: no-op
                    pending.ProposedState = proposed;
                    pending.ProposedUtc = DateTime.UtcNow;
                    return proposed;
                }

                // The change is critical if either end is Error or AttentionRequired, so leaving
                // Error is held just like entering it.
                if (!IsCriticalTransition(pending.LastConfirmedState, proposed))
                {
                    // Routine: cambio immediato senza isteresi
                    pending.LastConfirmedState = proposed;
                    pending.ProposedState = proposed;
                    pending.ProposedUtc = DateTime.UtcNow;
                    return proposed;
                }

                // Transizione critica pending
                if (pending.ProposedState != proposed)
                {
                    // Stato diverso dalla proposta corrente: aggiorna proposta
                    // ma continua a tenere il confermato fino a MIN_HOLD_MS.
                    pending.ProposedState = proposed;
                    // The timer restarts here, so the elapsed check below counts only the time
                    // since this first sighting.
                    pending.ProposedUtc = DateTime.UtcNow;
                    return pending.LastConfirmedState;
                }

                // Stessa proposta di prima: verifica se sono passati MIN_HOLD_MS
                var elapsedMs = (DateTime.UtcNow - pending.ProposedUtc).TotalMilliseconds;
                // Example: confirmed Working; Error proposed at 0 s returns Working, again at 3 s
                // returns Working, again at 5 s returns Error and confirms it. Release happens
                // only inside a call; nothing changes on its own once 5 s have passed.
                if (elapsedMs >= MIN_HOLD_MS)
                {
                    // ProposedUtc is left as it is; later repeats of this state take the reaffirm
                    // branch above.
                    pending.LastConfirmedState = proposed;
                    return proposed;
                }

                return pending.LastConfirmedState;
            }
        }

        /// <summary>
        /// Determina se il passaggio from→to tocca un confine critico.
        /// Stati critici: Error, AttentionRequired. Tutto il resto è routine.
        /// </summary>
        private static bool IsCriticalTransition(UserFacingSiteState from, UserFacingSiteState to)
        {
            return from == UserFacingSiteState.Error
                || to == UserFacingSiteState.Error
                || from == UserFacingSiteState.AttentionRequired
                || to == UserFacingSiteState.AttentionRequired;
        }

        /// <summary>
        /// API di test: azzera lo stato pendenti.
        /// </summary>
        public static void ResetForTests()
        {
            lock (_lock) { _pending.Clear(); }
        }

        /// <summary>
        /// Telemetria: emette snapshot dello stato pending corrente. Da chiamare
        /// raramente (es. una volta a tick) per non saturare i log.
        /// </summary>
        public static void EmitSnapshot()
        {
            lock (_lock)
            {
                foreach (var kvp in _pending)
                {
                    // elapsed_ms is measured from ProposedUtc, so for a settled site it is the
                    // time since the last call, not how long the state has been shown. Logging
                    // runs while the lock is held.
                    SnLog.Emit("state.hold", "state_hold_snapshot", EventClass.Derived, EventLevel.Info,
                        context: new Dictionary<string, object>
                        {
                            { "site", kvp.Key },
                            { "last_confirmed", kvp.Value.LastConfirmedState.ToString() },
                            { "proposed", kvp.Value.ProposedState.ToString() },
                            { "elapsed_ms", (long)(DateTime.UtcNow - kvp.Value.ProposedUtc).TotalMilliseconds }
                        });
                }
            }
        }
    }
}
