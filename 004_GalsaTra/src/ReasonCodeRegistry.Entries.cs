/*
 * Fills the reason-code catalogue once per process, so that events can later be looked up by their
 * code. EnsureRegistered is the only entry point. It checks a flag, takes a private lock, runs
 * five private Register methods in a fixed order, and marks the work done only after all of them
 * return. Each Register method is a straight run of ReasonCatalogV2.AddV2 calls, one per code: a
 * category, an EventLevel, an Italian title and explanation, and, where needed, detail,
 * actionText, requiresHumanAction, correctionAction and audience. The last method also adds two
 * lists of codes through loops that ask ReasonCatalogV2.IsKnown first and skip any code already
 * present.
 */
namespace GalsaTra {

    /// <summary>
    /// Registra in ReasonCatalogV2 i reason code V2 attivi nel sistema,
    /// usati dai chiamanti (Resolver, ConflictStateStore, HeartbeatMonitor, etc.)
    /// quando emettono eventi SnLog.
    /// </summary>
    public static class ReasonCodeRegistry {

        /// <summary>Garantisce che tutti i reason_code V2 siano
        /// registrati in ReasonCatalogV2.
        /// Chiamare una volta al boot prima di qualsiasi emit.</summary>
        public static void EnsureRegistered() {
            // Fast path: once a full registration has finished, every later call returns here
            // without taking the lock. The flag is checked again inside the lock below, because
            // two threads starting together can both see false here before either has finished
            // registering.
            if (_initialized) return;
            // The lock object is private and static, so only calls into EnsureRegistered compete
            // for it. A second thread that arrives during start-up waits here until the first
            // thread has run all five methods. It then sees the flag set at the recheck and leaves
            // without adding anything.
            lock (_initLock) {
                // Second check inside the lock. Without it, a thread that waited on the lock while
                // another thread registered would get in afterwards and pass every code to AddV2 a
                // second time.
                if (_initialized) return;
                // The five methods run in this fixed order, and each only calls AddV2 or IsKnown.
                // The order therefore decides which entries already exist when the two IsKnown
                // loops near the end of RegisterDiagnostic run. If any call throws, the lock
                // statement still releases the lock, and the flag below is never set.
                RegisterCycleLifecycle();
                RegisterCorrectionActuators();
                RegisterScheduler();
                RegisterSnapshot();
                // RegisterDiagnostic holds most of the catalogue, across many categories and not
                // only ReasonCategory.Diagnostic. The second AddV2 argument decides an entry's
                // category; the method that holds the call does not.
                RegisterDiagnostic();
                // Set last, only after all five methods have returned. A failure part-way leaves
                // it false, so the next call to EnsureRegistered starts again from
                // RegisterCycleLifecycle. That call repeats every AddV2 call, including those that
                // had already gone through before the failure.
                _initialized = true;
            }
        }

        /// <summary>
        /// Codes for how a sync cycle ends or is found dead. Every AddV2 call here and below passes
        /// five positional arguments in order: the code key, its ReasonCategory, its EventLevel, a
        /// short Italian title and a longer Italian explanation. Detail, actionText,
        /// requiresHumanAction, correctionAction and audience are named optional arguments, given
        /// only where an entry needs them. An omitted one takes whatever default AddV2 declares for
        /// it.
        /// </summary>
        private static void RegisterCycleLifecycle() {
            // The normal end is the only outcome here with no extra fields at all. The abort codes
            // that follow differ in level and in the correctionAction they carry. The exception
            // and stuck-heartbeat cases name a retry or a full scan. The host-lock and user-pause
            // cases stay at Info and carry no correction.
            ReasonCatalogV2.AddV2("cycle_normal_end", ReasonCategory.Cycle,
                EventLevel.Info, "Ciclo terminato",
                "Sincronizzazione completata regolarmente");

            // The correctionAction is a plain string. cycle_died_recovered_on_startup below uses
            // the same value, force_next_cycle, so a change of spelling has to be made in every
            // entry that shares it, or those entries stop carrying the same action.
            ReasonCatalogV2.AddV2("cycle_aborted_exception", ReasonCategory.Cycle,
                EventLevel.Warn, "Ciclo interrotto",
                "Eccezione durante il ciclo, riprovera' al prossimo turno",
                detail: "stack in cycle_aborted event context",
                correctionAction: "force_next_cycle");

            // promote_full_scan is shared with cycle_stuck_heartbeat and with stage_timeout in
            // RegisterDiagnostic. All three describe a cycle or stage running past its time
            // budget. The detail here tells the reader to look for last_stage in the event context
            // to see which stage overran.
            ReasonCatalogV2.AddV2("cycle_aborted_timeout", ReasonCategory.Cycle,
                EventLevel.Warn, "Tempo scaduto",
                "Lo stage ha sforato il budget tempo, ciclo interrotto",
                detail: "vedi last_stage in event context",
                correctionAction: "promote_full_scan");

            // Info rather than Warn: the explanation says the cycle will retry because another
            // site holds the same server. The 8 minute wait quoted in the detail is plain text.
            // Nothing in this registry measures or applies it, so it is only read by people going
            // through the log.
            ReasonCatalogV2.AddV2("cycle_aborted_host_lock", ReasonCategory.Cycle,
                EventLevel.Info, "Server occupato",
                "Altro sito sta usando lo stesso server, riprovera'",
                detail: "host_lock_timeout dopo 8min di attesa");

            // The only cycle-end code here that sets audience Both and gives no detail. A user
            // pause is recorded at Info, not as an abort to be corrected, so it names no
            // correctionAction.
            ReasonCatalogV2.AddV2("cycle_aborted_user_pause", ReasonCategory.Cycle,
                EventLevel.Info, "Sospeso da utente",
                "L'utente ha messo in pausa durante il ciclo",
                audience: ReasonAudience.Both);

            // The most severe cycle code: Error, requiresHumanAction true and audience Both. It
            // gives two follow-ups at once, an actionText for the person and
            // raise_user_review_task as correctionAction. correction_failed carries the same pair
            // further down, so both failure paths point to the same diagnostic bundle and review
            // task.
            ReasonCatalogV2.AddV2("cycle_died_silent", ReasonCategory.Cycle,
                EventLevel.Error, "Ciclo perso",
                "Il ciclo non ha emesso ne' completed ne' aborted",
                detail:"heartbeat ancora vivo ma cycle_completed mancante",
                actionText:"Apri Diagnostic Bundle",
                requiresHumanAction:true,
                correctionAction:"raise_user_review_task",
                audience: ReasonAudience.Both);

            // The \' in the detail string is a valid C# escape that yields a plain apostrophe, the
            // same character the other strings write without a backslash. The entry is Warn, below
            // cycle_died_silent's Error, and its explanation reports the recovery as already under
            // way. It shares force_next_cycle with cycle_aborted_exception.
            ReasonCatalogV2.AddV2("cycle_died_recovered_on_startup",
                ReasonCategory.Cycle, EventLevel.Warn, "Recupero post-crash",
                "Trovato ciclo morto al precedente avvio, recupero in corso",
                detail:"cycle_heartbeat.json presente all\'avvio",
                correctionAction:"force_next_cycle");

            // The detail states the rule as last_heartbeat_age_s > 60 while the process is alive.
            // A heartbeat 61 seconds old fits it; one exactly 60 seconds old does not. The
            // condition is text only, applied by whoever emits the code. The correction is
            // promote_full_scan, the same as for a stage that ran out of time.
            ReasonCatalogV2.AddV2("cycle_stuck_heartbeat", ReasonCategory.Cycle,
                EventLevel.Warn, "Ciclo bloccato",
                "Heartbeat fermo da troppo tempo, considero il ciclo bloccato",
                detail:"last_heartbeat_age_s > 60 ma processo vivo",
                correctionAction:"promote_full_scan");
        }

        /// <summary>
        /// Codes for the lifecycle of one corrective action: planned, then applied, then verified;
        /// or skipped because the state was already healthy; or failed. All are
        /// ReasonCategory.Correction. Only the failure rises above Info and asks a person to act.
        /// The planned and applied details point to correction_id and action_id in the event
        /// context, so a reader can match the steps of one correction.
        /// </summary>
        private static void RegisterCorrectionActuators() {
            ReasonCatalogV2.AddV2("correction_planned", ReasonCategory.Correction,
                EventLevel.Info, "Correzione pianificata",
                "Pianificata azione correttiva", detail:"vedi correction_id e action_id in context");

            ReasonCatalogV2.AddV2("correction_applied", ReasonCategory.Correction,
                EventLevel.Info, "Correzione applicata",
                "Azione correttiva eseguita", detail:"vedi correction_id in context");

            // Verified means the expected effect was measured; the detail records this as
            // expected_effect_observed=true. It is the opposite outcome to correction_failed,
            // whose explanation says the expected effect did not happen.
            ReasonCatalogV2.AddV2("correction_verified", ReasonCategory.Correction,
                EventLevel.Info, "Correzione verificata",
                "Effetto della correzione misurato e confermato",
                detail:"expected_effect_observed=true");

            // Info because nothing was done. The detail names anti-duplication: when a watchdog
            // finds the state already healthy, this code is logged instead of a second correction
            // being planned.
            ReasonCatalogV2.AddV2("correction_skipped_already_healthy",
                ReasonCategory.Correction, EventLevel.Info, "Correzione non necessaria",
                "Stato gia' sano, nessuna azione",
                detail:"anti-duplicazione watchdog");

            // Warn with requiresHumanAction true and audience Both. Its correctionAction is
            // raise_user_review_task, the same as cycle_died_silent. A failed correction therefore
            // leads to a review task, not to another automatic correction.
            ReasonCatalogV2.AddV2("correction_failed", ReasonCategory.Correction,
                EventLevel.Warn, "Correzione fallita",
                "L'azione correttiva non ha avuto l'effetto atteso",
                detail:"vedi context.failure_reason",
                actionText:"Apri Diagnostic Bundle",
                requiresHumanAction:true,
                correctionAction:"raise_user_review_task",
                audience: ReasonAudience.Both);
        }

        /// <summary>
        /// Codes for setting the timer of the next cycle. The two skip codes are logged at Info, so
        /// a scheduling request that changes nothing still leaves a trace. Only the watchdog entry
        /// is Warn and names a correctionAction.
        /// </summary>
        private static void RegisterScheduler() {
            ReasonCatalogV2.AddV2("schedule_applied", ReasonCategory.Scheduler,
                EventLevel.Info, "Prossimo controllo pianificato",
                "Timer impostato per il prossimo ciclo",
                detail:"next_due_utc in context");

            // Skipped when a timer for the site already exists and is enabled, as the detail
            // spells out. It is the scheduler's anti-duplication case, the counterpart of
            // correction_skipped_already_healthy.
            ReasonCatalogV2.AddV2("schedule_skipped_duplicate",
                ReasonCategory.Scheduler, EventLevel.Info, "Pianificazione gia' attiva",
                "Timer esistente sano, niente da fare",
                detail:"anti-duplicazione: tmrs[site].Enabled=true");

            // The detail gives the rule current_due_utc < new_due_utc: the existing schedule is
            // kept when it fires earlier. For example, a timer due in 2 minutes stays, and a new
            // request due in 5 minutes is ignored. If the new request were due in 1 minute, the
            // rule would not hold and this code would not apply.
            ReasonCatalogV2.AddV2("schedule_skipped_worse_horizon",
                ReasonCategory.Scheduler, EventLevel.Info, "Pianificazione corrente migliore",
                "Nuova schedule peggiore di quella esistente, ignorata",
                detail:"current_due_utc < new_due_utc");

            // Warn with correctionAction recreate_scheduler, the same value
            // site_stalled_recreate_scheduler uses further down. The threshold in the detail, a
            // null or disabled timer after more than 2 missed cycles, is for the reader and is not
            // checked here.
            ReasonCatalogV2.AddV2("scheduler_watchdog_triggered",
                ReasonCategory.Scheduler, EventLevel.Warn, "Watchdog scheduler attivato",
                "Timer mancante o morto, ricreazione in corso",
                detail:"tmrs[site] is null o Enabled=false dopo > 2 cicli persi",
                correctionAction:"recreate_scheduler");
        }

        /// <summary>
        /// Codes about runtime_state.json, the saved operational snapshot. Writing it, a failed
        /// write, staleness and a schema upgrade each get their own code. runtime_state_missing and
        /// runtime_state_invalid are about the same file but are registered much later, in
        /// RegisterDiagnostic.
        /// </summary>
        private static void RegisterSnapshot() {
            ReasonCatalogV2.AddV2("snapshot_persisted", ReasonCategory.Snapshot,
                EventLevel.Info, "Stato operativo salvato",
                "runtime_state.json scritto correttamente",
                detail:"schema_v + cycle_id + pid in context");

            // Error with requiresHumanAction true. The actionText sends the user to check the
            // permissions of the .sync folder. It names no correctionAction, unlike
            // snapshot_stale_detected below, which names persist_runtime_state.
            ReasonCatalogV2.AddV2("snapshot_persist_failed", ReasonCategory.Snapshot,
                EventLevel.Error, "Salvataggio stato fallito",
                "Impossibile scrivere runtime_state.json",
                detail:"vedi context.failure_reason",
                actionText:"Verifica permessi cartella .sync",
                requiresHumanAction: true,
                audience: ReasonAudience.Both);

            // persist_runtime_state appears here and on runtime_state_missing and
            // runtime_state_invalid. A stale, absent or unreadable snapshot all lead to the same
            // follow-up: writing the file again.
            ReasonCatalogV2.AddV2("snapshot_stale_detected", ReasonCategory.Snapshot,
                EventLevel.Warn, "Stato non aggiornato",
                "runtime_state.json piu' vecchio di soglia",
                detail:"derived_at_utc + age_s in context",
                correctionAction:"persist_runtime_state");

            // Info only. The detail asks for from_v and to_v in the context, so a migration from
            // one schema version to the next is logged with both numbers side by side.
            ReasonCatalogV2.AddV2("snapshot_schema_upgraded", ReasonCategory.Snapshot,
                EventLevel.Info, "Schema snapshot aggiornato",
                "runtime_state.json migrato a nuova versione schema",
                detail:"from_v + to_v in context");
        }

        /// <summary>
        /// Holds most of the catalogue, grouped by the comments inside it rather than by category.
        /// Entries here use Cycle, Ui, Network, Publish, Incident, Bootstrap, System, Config,
        /// Retention, Snapshot and Diagnostic. Every entry is a plain AddV2 call except the two
        /// loops near the end. Those loops add generic entries for lists of codes and skip any code
        /// IsKnown already reports.
        /// </summary>
        private static void RegisterDiagnostic() {
            // The entry for a code that was emitted without being registered. Its actionText tells
            // the reader to add the missing code through AddV2 in this class. EnsureRegistered
            // runs the Register methods only once per process, so a newly added entry takes effect
            // only after the next start.
            ReasonCatalogV2.AddV2("uncatalogued_reason_code",
                ReasonCategory.Diagnostic, EventLevel.Warn, "Codice non in catalogo",
                "Un componente ha emesso un reason_code non registrato",
                detail:"vedi context.attempted_code, host_event, host_component",
                actionText:"Aggiungi al catalogo via AddV2 in ReasonCodeRegistry");

            // It sits among the diagnostic entries but is registered under ReasonCategory.Cycle.
            // It shares promote_full_scan with cycle_aborted_timeout and cycle_stuck_heartbeat.
            // Its detail points to context.stage and context.budget_ms, which name the stage that
            // overran and its budget.
            ReasonCatalogV2.AddV2("stage_timeout", ReasonCategory.Cycle,
                EventLevel.Warn, "Stage in timeout",
                "Uno stage del ciclo non ha rispettato il budget di tempo",
                detail:"vedi context.stage e context.budget_ms",
                actionText:"Investiga FTP/snapshot lentezza al stage",
                correctionAction:"promote_full_scan");

            // Info-level telemetry with no action and no audience. The starred names in the
            // detail, such as emit_* and cloud_queue_*, read as prefixes for groups of counters in
            // the event context, not as single keys.
            ReasonCatalogV2.AddV2("transport_check", ReasonCategory.Diagnostic,
                EventLevel.Info, "Telemetry transport check",
                "Snapshot periodico dei counter di transport telemetry",
                detail:"vedi context.emit_*, cloud_queue_*, snlog_writer_*");

            // Phase 6.7 dedicated codes (era unknown_reason_code legacy v2)
            ReasonCatalogV2.AddV2("analysis_stalled", ReasonCategory.Ui,
                EventLevel.Warn, "Analisi bloccata",
                "Stato derivato: il ciclo non ha mostrato progressi da troppo tempo",
                detail: "ui_state_derived deriver, no progress > stale_threshold",
                actionText: "Attendi o riprova",
                requiresHumanAction: false,
                audience: ReasonAudience.Both);

            // Error, requiresHumanAction true, audience Both. The key is the lowercase form that
            // the detail calls the normalised one, and HTTP 403 in the explanation is the status
            // this entry stands for. The actionText asks the user to check the project
            // credentials, since the server refused them.
            ReasonCatalogV2.AddV2("forbidden", ReasonCategory.Network,
                EventLevel.Error, "Accesso negato",
                "Server ha rifiutato la richiesta (HTTP 403)",
                detail: "credenziali o autorizzazione rifiutate dal server; raw 'FORBIDDEN' normalizzato a 'forbidden'",
                actionText: "Verifica credenziali progetto",
                requiresHumanAction: true,
                audience: ReasonAudience.Both);

            // Warn, with requiresHumanAction set to false explicitly. The explanation says the
            // bandwidth drop is met by lowering parallelism, so no actionText is given.
            ReasonCatalogV2.AddV2("bandwidth_collapse", ReasonCategory.Network,
                EventLevel.Warn, "Banda collassata",
                "Larghezza banda crollata, parallelism ridotto",
                detail: "AdaptiveConcurrency.ParallelismGovernor scale-down trigger",
                requiresHumanAction: false);

            // One of two auto-download outcomes under ReasonCategory.Publish. Here the local and
            // remote hashes match and the download is skipped. auto_download_local_edit_backed_up,
            // a few entries below, is the case where the local file changed and a backup is made
            // first.
            ReasonCatalogV2.AddV2("auto_download_local_unchanged", ReasonCategory.Publish,
                EventLevel.Info, "Download saltato",
                "File locale identico al remoto, download non necessario",
                detail: "Resolver/file ops auto-skip su hash match locale=remoto");

            // Cycle category at Info: the 10 minute cap is a fairness yield to other sites, and
            // the explanation says work resumes in the next cycle. The 10 minutes appear in the
            // key, the title and the explanation, so the text only matches the real cap while all
            // three are kept in step with it.
            ReasonCatalogV2.AddV2("cap_10min", ReasonCategory.Cycle,
                EventLevel.Info, "Download parallelo: cap 10 min raggiunto",
                "Il sito ha yieldato dopo 10 min di parallel download per dare turno ad altri siti. Ripresa al prossimo cycle.",
                detail: "Resolver parallel_download_capped emit; yield fairness scheduler");

            // Incident category with audience UserFacing instead of Both. It requires human
            // action, and its actionText asks the user to check the remote changes before saving
            // the local copy, because another PC edited the file after this PC's last sync.
            ReasonCatalogV2.AddV2("multi_gate_conflict", ReasonCategory.Incident,
                EventLevel.Warn, "Conflitto multi-gate",
                "Il file e' stato modificato da un altro PC dopo l'ultimo sync di questo PC. Verificare prima di salvare.",
                detail: "IncidentStateStore.Upsert con Signal=remote_newer_multi_gate; user-facing Timeline UI",
                actionText: "Verifica modifiche remote prima di salvare locale",
                requiresHumanAction: true,
                audience: ReasonAudience.UserFacing);

            // Publish category at Info even though a local edit was replaced. The explanation
            // reports that a copy was saved under .sync/backup/ before the new version was
            // downloaded. The detail gives the trigger as a hash mismatch between the local file
            // and the previous download.
            ReasonCatalogV2.AddV2("auto_download_local_edit_backed_up", ReasonCategory.Publish,
                EventLevel.Info, "Auto-download: locale modificato, backup creato",
                "Il file locale era stato modificato dall'ultimo download. GalsaTra ha salvato una copia di sicurezza in .sync/backup/ prima di scaricare la nuova versione.",
                detail: "GalsaTra.cs auto-download path: hash mismatch locale vs precedente download => backup-then-refresh");

            // Warn with no action: the explanation says the cycle continues and the step is
            // retried on the next round. The detail ties it to a worker thread's Join with a
            // timeout, so the step did not finish in time rather than reporting a failure of its
            // own.
            ReasonCatalogV2.AddV2("precheck_step_timeout", ReasonCategory.Cycle,
                EventLevel.Warn, "Precheck timeout (watchdog fallback)",
                "Uno step di precheck non ha risposto entro il timeout. Il cycle prosegue e ritenta al prossimo giro.",
                detail: "Resolver.cs cycle_precheck_step worker.Join(timeoutMs) scaduto");

            // Start of a run of user-facing state codes whose details name UserFacingState. Most
            // use audience UserFacing. The ones that need the user to act also set
            // requiresHumanAction and an actionText; the others only report a state.
            ReasonCatalogV2.AddV2("bootstrap_missing_stable", ReasonCategory.Bootstrap,
                EventLevel.Warn, "Bootstrap senza baseline stabile",
                "Il progetto non ha ancora una baseline stabile dopo il bootstrap iniziale.",
                detail: "UserFacingState bootstrap_missing_stable",
                actionText: "Apri progetto per verificare",
                requiresHumanAction: true,
                audience: ReasonAudience.UserFacing);

            // Same shape as bootstrap_missing_stable, but the explanation says auto-sync is
            // suspended because suspicious signals were seen during bootstrap. The detail gives
            // the cause as a project score below the auto threshold.
            ReasonCatalogV2.AddV2("bootstrap_unsafe_for_auto", ReasonCategory.Bootstrap,
                EventLevel.Warn, "Bootstrap non sicuro per auto-sync",
                "Segnali sospetti durante il bootstrap: auto-sync sospeso.",
                detail: "UserFacingState project score below auto threshold",
                actionText: "Apri progetto per verifica manuale",
                requiresHumanAction: true,
                audience: ReasonAudience.UserFacing);

            // System category at Error. The explanation calls the engine error unrecoverable, and
            // the actionText's restart is the only remedy offered.
            ReasonCatalogV2.AddV2("engine_error", ReasonCategory.System,
                EventLevel.Error, "Errore motore",
                "Il motore sync ha riscontrato un errore non recuperabile.",
                detail: "UserFacingState engine fault",
                actionText: "Riavvia GalsaTra",
                requiresHumanAction: true,
                audience: ReasonAudience.UserFacing);

            // Info with no action: a manual pause is reported as a state, not a fault. Compare
            // cycle_aborted_user_pause, which records a pause that interrupted a running cycle and
            // uses audience Both.
            ReasonCatalogV2.AddV2("paused_manual", ReasonCategory.Ui,
                EventLevel.Info, "In pausa manuale",
                "Sync sospeso manualmente dall'utente.",
                detail: "UserFacingState user_paused",
                audience: ReasonAudience.UserFacing);

            // Warn without requiresHumanAction. The explanation promises an automatic retry, so
            // the user gets no action text even though publishing is held up by a network or
            // server problem.
            ReasonCatalogV2.AddV2("publish_pending_systemic", ReasonCategory.Publish,
                EventLevel.Warn, "Pubblicazione pendente",
                "Pubblicazione bloccata da problema sistemico (rete/server). Riproveremo automaticamente.",
                detail: "UserFacingState systemic publish backlog",
                audience: ReasonAudience.UserFacing);

            ReasonCatalogV2.AddV2("queued_for_lock", ReasonCategory.Ui,
                EventLevel.Info, "In coda per lock",
                "In attesa che un altro processo rilasci il lock del progetto.",
                detail: "UserFacingState lease_pending",
                audience: ReasonAudience.UserFacing);

            // Info while a retry is pending. Its pair, retry_max_exceeded, is Error with
            // requiresHumanAction once the attempts run out, so the two mark the start and the end
            // of the automatic retry window.
            ReasonCatalogV2.AddV2("retry_in_progress", ReasonCategory.Publish,
                EventLevel.Info, "Ritento",
                "Riprovo automatico in corso.",
                detail: "UserFacingState retry pending",
                audience: ReasonAudience.UserFacing);

            ReasonCatalogV2.AddV2("retry_max_exceeded", ReasonCategory.Publish,
                EventLevel.Error, "Retry esauriti",
                "I tentativi automatici sono stati esauriti. Verifica manualmente.",
                detail: "UserFacingState retry_max_attempts reached",
                actionText: "Apri progetto",
                requiresHumanAction: true,
                audience: ReasonAudience.UserFacing);

            // System category: sync is blocked until an update is installed.
            // ota_provider_unavailable and ota_block_cleared_unverifiable, registered later,
            // describe this block being lifted when no fresh manifest can be verified, so those
            // three entries are read together.
            ReasonCatalogV2.AddV2("sync_blocked_ota_pending", ReasonCategory.System,
                EventLevel.Warn, "Sync sospesa: aggiornamento richiesto",
                "Sync bloccata in attesa che venga installato l'aggiornamento OTA.",
                detail: "UserFacingState OTA pending block",
                actionText: "Installa l'aggiornamento",
                requiresHumanAction: true,
                audience: ReasonAudience.UserFacing);

            ReasonCatalogV2.AddV2("sync_stalled_retrying", ReasonCategory.Publish,
                EventLevel.Warn, "Sync rallentato",
                "Il sync sta procedendo lentamente. Riproviamo automaticamente.",
                detail: "UserFacingState stalled cycle retry",
                audience: ReasonAudience.UserFacing);

            // Two aligned-but-not-finished states under ReasonCategory.Ui at Info. This one is for
            // files still waiting, the next for publications still queued. Neither asks for
            // action.
            ReasonCatalogV2.AddV2("synchronized_with_incomplete", ReasonCategory.Ui,
                EventLevel.Info, "Sincronizzato (alcuni file in attesa)",
                "Sync allineato ma alcuni file restano in attesa.",
                detail: "UserFacingState aligned_with_pending",
                audience: ReasonAudience.UserFacing);

            ReasonCatalogV2.AddV2("synchronized_with_publish_pending", ReasonCategory.Ui,
                EventLevel.Info, "Sincronizzato (publish in coda)",
                "Sync allineato; alcune pubblicazioni sono in coda.",
                detail: "UserFacingState aligned_with_publish_queue",
                audience: ReasonAudience.UserFacing);

            // Audience Technical, unlike the UserFacing entries around it. It records a guard that
            // found a null context, so no decision could be made and there is nothing for the user
            // to read. The Warn level marks a caller error.
            ReasonCatalogV2.AddV2("unknown_null_ctx", ReasonCategory.Diagnostic,
                EventLevel.Warn, "Contesto sconosciuto (ctx=null)",
                "Stato derivato richiesto senza contesto: nessuna decisione possibile.",
                detail: "UserFacingState ctx == null guard",
                audience: ReasonAudience.Technical);

            // First of four boundary classifications. Only the empty path is Warn. Include,
            // server_owned and sync_excluded are Info and carry the classifier value in their
            // details, such as classifier=include, so the log shows which branch each path took.
            ReasonCatalogV2.AddV2("boundary_empty_path", ReasonCategory.Config,
                EventLevel.Warn, "Boundary: path vuoto",
                "Path vuoto rilevato dal boundary classifier.",
                detail: "BoundaryPolicy empty path guard");

            ReasonCatalogV2.AddV2("boundary_include", ReasonCategory.Config,
                EventLevel.Info, "Boundary: include",
                "Path classificato come incluso nello scope di sync.",
                detail: "BoundaryPolicy classifier=include");

            ReasonCatalogV2.AddV2("boundary_server_owned", ReasonCategory.Config,
                EventLevel.Info, "Boundary: server-owned",
                "Path appartiene allo spazio server-owned: GalsaTra non interviene.",
                detail: "BoundaryPolicy classifier=server_owned");

            ReasonCatalogV2.AddV2("boundary_sync_excluded", ReasonCategory.Config,
                EventLevel.Info, "Boundary: escluso da sync",
                "Path escluso esplicitamente dalla sync per regola boundary.",
                detail: "BoundaryPolicy classifier=sync_excluded");

            // Error with requiresHumanAction under ReasonCategory.Bootstrap. The detail calls it a
            // hard rule: missing critical files stop the preflight outright rather than lowering a
            // score. The actionText asks the user to check the project and run the preflight
            // again.
            ReasonCatalogV2.AddV2("critical_content_missing_hard_rule", ReasonCategory.Bootstrap,
                EventLevel.Error, "Critical content mancante (hard rule)",
                "Il preflight ha rilevato che file critici (CSV) sono assenti.",
                detail: "BootstrapPreflight critical content not present",
                actionText: "Verifica progetto e ripeti il preflight",
                requiresHumanAction: true,
                audience: ReasonAudience.Both);

            // Next come the bootstrap preflight and probe codes. Outcomes that need the user, such
            // as probe warnings, a missing local folder, scale on an existing project or low root
            // confidence, set requiresHumanAction and audience UserFacing. Benign or informational
            // outcomes are Info or Warn without either.
            ReasonCatalogV2.AddV2("heavy_bootstrap_needs_review_non_new", ReasonCategory.Bootstrap,
                EventLevel.Warn, "Bootstrap pesante richiede revisione",
                "Bootstrap di grandi dimensioni su progetto non-nuovo: serve revisione manuale.",
                detail: "BootstrapPreflight scale guard non-new project",
                actionText: "Apri progetto per revisione",
                requiresHumanAction: true,
                audience: ReasonAudience.UserFacing);

            ReasonCatalogV2.AddV2("preflight_null_context", ReasonCategory.Bootstrap,
                EventLevel.Warn, "Preflight: contesto null",
                "Preflight chiamato senza contesto progetto valido.",
                detail: "BootstrapPreflight guard ctx==null");

            ReasonCatalogV2.AddV2("probe_completed_benign", ReasonCategory.Bootstrap,
                EventLevel.Info, "Probe completato (benigno)",
                "Probe di bootstrap completato senza segnali sospetti.",
                detail: "BootstrapProbeEngine probe ok");

            ReasonCatalogV2.AddV2("probe_completed_with_warnings", ReasonCategory.Bootstrap,
                EventLevel.Warn, "Probe completato con avvisi",
                "Probe di bootstrap completato con segnali da rivedere.",
                detail: "BootstrapProbeEngine probe with warnings",
                actionText: "Apri progetto per dettagli",
                requiresHumanAction: true,
                audience: ReasonAudience.UserFacing);

            // Warn without action: the probe stopped because of project size. Unlike
            // heavy_bootstrap_needs_review_non_new, it does not ask the user to review anything.
            ReasonCatalogV2.AddV2("probe_failed_due_to_scale", ReasonCategory.Bootstrap,
                EventLevel.Warn, "Probe fallito per dimensioni",
                "Probe non completato per dimensione del progetto.",
                detail: "BootstrapProbeEngine scale guard");

            // Error with requiresHumanAction. A missing or inaccessible local folder will not come
            // back by retrying, so the actionText asks the user to reconnect the disk or
            // reconfigure the folder.
            ReasonCatalogV2.AddV2("probe_failed_local_folder_missing", ReasonCategory.Bootstrap,
                EventLevel.Error, "Probe fallito: cartella locale mancante",
                "Probe ha trovato la cartella locale assente o non accessibile.",
                detail: "BootstrapProbeEngine local folder absent",
                actionText: "Ricollega disco o riconfigura cartella",
                requiresHumanAction: true,
                audience: ReasonAudience.UserFacing);

            // Has an actionText but neither requiresHumanAction nor audience. It suggests checking
            // file naming without marking the entry as one that needs a person to act.
            ReasonCatalogV2.AddV2("probe_suspicious_path_characters", ReasonCategory.Bootstrap,
                EventLevel.Warn, "Probe: caratteri sospetti nel path",
                "Probe ha rilevato caratteri non standard nei path.",
                detail: "BootstrapProbeEngine path char audit",
                actionText: "Verifica naming progetto");

            // Two thresholds on root confidence. Below the block threshold is Error and blocks
            // bootstrap. Below the review threshold, the entry after this one, is Warn and asks
            // for review. root_confidence_low_no_destructive_signal and
            // root_confidence_low_with_destructive_signal, at the end of this method, add two more
            // root-confidence codes under ReasonCategory.Diagnostic.
            ReasonCatalogV2.AddV2("root_confidence_below_block_threshold", ReasonCategory.Bootstrap,
                EventLevel.Error, "Confidenza root sotto soglia di blocco",
                "Il preflight ha rilevato confidenza root troppo bassa: bootstrap bloccato.",
                detail: "BootstrapPreflight root_confidence < block",
                actionText: "Rivedi configurazione root remota",
                requiresHumanAction: true,
                audience: ReasonAudience.UserFacing);

            ReasonCatalogV2.AddV2("root_confidence_below_review_threshold", ReasonCategory.Bootstrap,
                EventLevel.Warn, "Confidenza root sotto soglia di revisione",
                "Confidenza root marginale: serve revisione manuale.",
                detail: "BootstrapPreflight root_confidence < review",
                actionText: "Apri progetto per revisione",
                requiresHumanAction: true,
                audience: ReasonAudience.UserFacing);

            // Retention decisions for baselines and preimages. Codes that keep an item (current
            // baseline, open incident, keep window, recent recovery) and codes that make it
            // eligible for purge (not strategic, past max age) are all Info. Only the two orphan
            // codes are Warn, since a metadata entry and its file no longer match.
            ReasonCatalogV2.AddV2("current_baseline_protected", ReasonCategory.Retention,
                EventLevel.Info, "Baseline corrente protetta",
                "La baseline corrente non e' eligible per retention purge.",
                detail: "BaselineRetentionPolicy current_baseline guard");

            // incident_open_protected is for preimages and incident_open_related is for baselines,
            // as their details name PreimageRetentionPolicy and BaselineRetentionPolicy. The keys
            // stay distinct, so the log shows which store kept the item.
            ReasonCatalogV2.AddV2("incident_open_protected", ReasonCategory.Retention,
                EventLevel.Info, "Preimage protetta da incident aperto",
                "Backup non purgato perche' un incident aperto lo richiede.",
                detail: "PreimageRetentionPolicy incident_open guard");

            ReasonCatalogV2.AddV2("incident_open_related", ReasonCategory.Retention,
                EventLevel.Info, "Baseline correlata a incident aperto",
                "Baseline mantenuta perche' correlata a incident aperto.",
                detail: "BaselineRetentionPolicy incident_open related");

            ReasonCatalogV2.AddV2("not_strategic", ReasonCategory.Retention,
                EventLevel.Info, "Non strategico (eligible per purge)",
                "Voce retention classificata come non strategica: eligible.",
                detail: "Baseline/PreimageRetentionPolicy not_strategic");

            // The two orphan codes mirror each other: a preimage record whose backup file is gone,
            // and a baseline entry whose metadata file is gone.
            ReasonCatalogV2.AddV2("orphan_missing_backup_file", ReasonCategory.Retention,
                EventLevel.Warn, "Preimage orfana (backup file mancante)",
                "Voce metadata preimage senza file di backup associato.",
                detail: "PreimageRetentionPolicy backup file absent");

            ReasonCatalogV2.AddV2("orphan_missing_meta", ReasonCategory.Retention,
                EventLevel.Warn, "Baseline orfana (meta mancante)",
                "Voce baseline senza metadata file associato.",
                detail: "BaselineRetentionPolicy meta file absent");

            ReasonCatalogV2.AddV2("recent_less_than_keep_window", ReasonCategory.Retention,
                EventLevel.Info, "Recente, sotto keep window",
                "Voce retention dentro la keep window: protetta.",
                detail: "BaselineRetentionPolicy keep_window guard");

            ReasonCatalogV2.AddV2("recent_recovery_retained", ReasonCategory.Retention,
                EventLevel.Info, "Preimage recente di recovery, mantenuta",
                "Preimage recente associata a recovery: non purgata.",
                detail: "PreimageRetentionPolicy recent recovery guard");

            // stale_beyond_max_age is for baselines and depends only on age. stale_not_strategic
            // is for preimages and needs both conditions, stale and not strategic, before the
            // preimage becomes eligible for purge.
            ReasonCatalogV2.AddV2("stale_beyond_max_age", ReasonCategory.Retention,
                EventLevel.Info, "Stantia oltre max age",
                "Voce retention oltre max_age_days: eligible per purge.",
                detail: "BaselineRetentionPolicy max_age threshold");

            ReasonCatalogV2.AddV2("stale_not_strategic", ReasonCategory.Retention,
                EventLevel.Info, "Stantia e non strategica",
                "Preimage stantia e non strategica: eligible per purge.",
                detail: "PreimageRetentionPolicy stale + not_strategic");

            // Rate limiting is Warn with no action, because the explanation promises an automatic
            // retry. The two publish codes after it are Error with an actionText: a rejected file
            // name or a missing target folder will not clear by retrying.
            ReasonCatalogV2.AddV2("net_ftp_rate_limited", ReasonCategory.Network,
                EventLevel.Warn, "FTP rate-limited",
                "Server FTP ha imposto rate limiting. Riproveremo automaticamente.",
                detail: "RetryPolicy rate_limit detected");

            ReasonCatalogV2.AddV2("publish_blocked_filename_rejected", ReasonCategory.Publish,
                EventLevel.Error, "Filename rifiutato dal server",
                "Il server FTP ha rifiutato il nome del file (caratteri invalidi).",
                detail: "RetryPolicy filename rejected by server",
                actionText: "Rinomina il file localmente",
                requiresHumanAction: true,
                audience: ReasonAudience.UserFacing);

            ReasonCatalogV2.AddV2("publish_target_not_found", ReasonCategory.Publish,
                EventLevel.Error, "Target di publish non trovato",
                "Cartella di destinazione assente sul server.",
                detail: "RetryPolicy target dir 404",
                actionText: "Verifica configurazione root remota",
                requiresHumanAction: true,
                audience: ReasonAudience.UserFacing);

            // Catch-all for errors the retry policy did not classify: Warn, retried, no action.
            // Every unclassified error ends up under this one key, so a cause that needs separate
            // handling or reading needs its own code.
            ReasonCatalogV2.AddV2("retry_unknown_error", ReasonCategory.Publish,
                EventLevel.Warn, "Retry: errore sconosciuto",
                "Tentativo fallito per errore non classificato. Riproveremo.",
                detail: "RetryPolicy default catch-all");

            // A global fetch timeout and a generic HTTP error, both Warn without action.
            // http_error is the catch-all for failed fetches, as retry_unknown_error is for
            // publishing.
            ReasonCatalogV2.AddV2("fetch_remote_http_global_timeout", ReasonCategory.Network,
                EventLevel.Warn, "Fetch HTTP: timeout globale",
                "Fetch remoto HTTP oltre timeout globale.",
                detail: "Resolver remote fetch global timeout");

            ReasonCatalogV2.AddV2("http_error", ReasonCategory.Network,
                EventLevel.Warn, "Errore HTTP",
                "Errore HTTP generico durante fetch.",
                detail: "Resolver http_error catch-all");

            ReasonCatalogV2.AddV2("lfl_error", ReasonCategory.Cycle,
                EventLevel.Warn, "LFL error",
                "Errore nel local file listing durante cycle.",
                detail: "Resolver local file listing fault");

            ReasonCatalogV2.AddV2("local_mtime_newer_than_remote", ReasonCategory.Cycle,
                EventLevel.Info, "Local mtime piu' recente del remoto",
                "Decisione cycle: locale piu' recente del remoto.",
                detail: "Resolver mtime comparison");

            ReasonCatalogV2.AddV2("no_activity_5min", ReasonCategory.Cycle,
                EventLevel.Info, "Nessuna attivita' (5 min)",
                "Nessuna attivita' di sync rilevata da 5 min.",
                detail: "Resolver idle marker");

            // Warn under Publish: a file above the size guard is held back from publishing. The
            // entry sets no actionText and no human flag.
            ReasonCatalogV2.AddV2("size_guard_exceeded", ReasonCategory.Publish,
                EventLevel.Warn, "Size guard superato",
                "File supera la soglia size guard: pubblicazione bloccata.",
                detail: "Resolver size_guard threshold");

            // Info under Network: per the explanation, the concurrency logic falls back to its
            // defaults when no provider is present, so nothing is reported as a warning.
            ReasonCatalogV2.AddV2("no_provider", ReasonCategory.Network,
                EventLevel.Info, "Nessun provider concurrency",
                "AdaptiveConcurrency senza provider attivo: usa defaults.",
                detail: "AdaptiveConcurrency provider absent");

            ReasonCatalogV2.AddV2("stale_tracking_drift", ReasonCategory.Cycle,
                EventLevel.Warn, "Tracking stantio (drift)",
                "Tracking lifecycle ha rilevato drift su voce stantia.",
                detail: "TransitionResolver stale tracking drift");

            // User interface codes. The invoke timeout is Warn because the main thread answered
            // late. The two close codes that follow are Info and differ only in whether a modal
            // dialog was open when the user closed the window.
            ReasonCatalogV2.AddV2("ui_invoke_timeout", ReasonCategory.Ui,
                EventLevel.Warn, "UI invoke timeout",
                "Invocazione UI oltre timeout: thread principale lento.",
                detail: "GalsaTra MainForm Invoke timeout");

            ReasonCatalogV2.AddV2("user_close_idle", ReasonCategory.Ui,
                EventLevel.Info, "Chiusura utente (idle)",
                "Utente ha chiuso GalsaTra mentre era idle.",
                detail: "GalsaTra user close while idle");

            ReasonCatalogV2.AddV2("user_close_modal", ReasonCategory.Ui,
                EventLevel.Info, "Chiusura utente (modal)",
                "Utente ha chiuso GalsaTra con un modal aperto.",
                detail: "GalsaTra user close with modal");

            // Incident category with audience UserFacing: the user's choice on a conflict is an
            // Info record. conflict_resolved_by_user, registered later under Publish, records the
            // side chosen and says the transfer runs in the next cycle.
            ReasonCatalogV2.AddV2("user_conflict_choice", ReasonCategory.Incident,
                EventLevel.Info, "Decisione utente su conflitto",
                "L'utente ha scelto come risolvere un conflitto.",
                detail: "ConflictResolutionDialog user decision",
                audience: ReasonAudience.UserFacing);

            ReasonCatalogV2.AddV2("user_force_resync", ReasonCategory.Ui,
                EventLevel.Info, "Resync forzato dall'utente",
                "L'utente ha richiesto manualmente un resync completo.",
                detail: "ProjectExplorer manual resync action",
                audience: ReasonAudience.UserFacing);

            // Warn under Publish: a safety guard stopped a rollback. The entry gives no action, so
            // it reports the block rather than asking anyone to lift it.
            ReasonCatalogV2.AddV2("rollback_blocked", ReasonCategory.Publish,
                EventLevel.Warn, "Rollback bloccato",
                "Operazione di rollback bloccata da safety guard.",
                detail: "SyncEngine rollback safety block");

            // Delete project diagnostic
            ReasonCatalogV2.AddV2("delete_project_initiated", ReasonCategory.Diagnostic,
                EventLevel.Info, "Eliminazione progetto: avviata",
                "L'utente ha cliccato 'Elimina' nella schermata di modifica progetto.",
                detail: "GalsaTra.cs bDelete.Click handler entry");

            // The delete-project codes are all Info under Diagnostic and trace each exit of the
            // confirmation chain. A deletion starts with delete_project_initiated, then ends in
            // one of three ways: cancelled at the first modal, cancelled at the three-option
            // modal, or confirmed after both. A log showing initiated followed by confirmed is a
            // completed deletion; initiated followed by one of the two cancel codes is a cancelled
            // one.
            ReasonCatalogV2.AddV2("delete_project_pre_confirm_cancelled", ReasonCategory.Diagnostic,
                EventLevel.Info, "Eliminazione progetto: annullata pre-conferma",
                "L'utente ha annullato l'eliminazione al primo modal di conferma (sicurezza).",
                detail: "GalsaTra.cs pre-modal MessageBox NO branch");

            ReasonCatalogV2.AddV2("delete_project_confirmed", ReasonCategory.Diagnostic,
                EventLevel.Info, "Eliminazione progetto: confermata",
                "L'utente ha confermato l'eliminazione del progetto via modal pre-conferma e modal 3-opzioni.",
                detail: "GalsaTra.cs delete project full confirmation chain");

            ReasonCatalogV2.AddV2("delete_project_cancelled_modal", ReasonCategory.Diagnostic,
                EventLevel.Info, "Eliminazione progetto: annullata modal 3-opzioni",
                "L'utente ha annullato l'eliminazione al modal 3-opzioni (Mantieni/Elimina/Annulla).",
                detail: "GalsaTra.cs modal 3-opzioni Cancel branch");

            // Edit project cancel button
            ReasonCatalogV2.AddV2("edit_project_cancelled", ReasonCategory.Diagnostic,
                EventLevel.Info, "Modifica progetto: annullata",
                "L'utente ha cliccato 'Annulla' nella schermata di modifica progetto: nessuna modifica salvata.",
                detail: "GalsaTra.cs bCancel.Click in edit mode (Issue #1 v13.2.40)");

            // UI responsive start/pause
            ReasonCatalogV2.AddV2("ui_optimistic_toggle", ReasonCategory.Ui,
                EventLevel.Info, "UI play/pause: toggle ottimistico",
                "Click su tasto play/pause: UI aggiornata immediatamente prima del callback runtime.",
                detail: "SiteRow click handler optimistic update + rollback on runtime fail (Issue #7 v13.2.40)");

            // Reports a change in a site button among the three visual states the explanation
            // lists: active sync, idle aligned and alert. It is Info and purely diagnostic.
            ReasonCatalogV2.AddV2("site_button_state_visual", ReasonCategory.Ui,
                EventLevel.Info, "Site button: stato visivo",
                "Tasto sito ha cambiato stato visivo (active sync / idle aligned / alert) basato su runtime_state.",
                detail: "SiteRow Paint logic 3-state visual (Issue #8 v13.2.40)");

            // Scheduler watchdog OSS site-stall
            ReasonCatalogV2.AddV2("site_no_cycle_warning", ReasonCategory.Cycle,
                EventLevel.Warn, "Sito fermo: nessun cycle entro soglia",
                "Il sito non ha completato cicli entro la soglia attesa (3x interval o 3 min). Watchdog osservativo.",
                detail: "SchedulerWatchdog.EvaluateSiteStallGap warning threshold (Issue #5 v13.2.40)");

            // Error with correctionAction recreate_scheduler and audience Both: the critical level
            // above site_no_cycle_warning, which is Warn with no correction. The detail limits the
            // correction to a scheduler that is Alive or UnknownOrUnverified with no cycle active.
            // A stall with a running cycle is therefore not a case for recreating the scheduler.
            ReasonCatalogV2.AddV2("site_stalled_recreate_scheduler", ReasonCategory.Cycle,
                EventLevel.Error, "Sito stallato: correction recreate_scheduler",
                "Il sito non ha completato cicli oltre soglia critica (5x interval o 10 min) con scheduler Alive/UnknownOrUnverified e nessun cycle attivo. Trigger correction.",
                detail: "SchedulerWatchdog.EvaluateSiteStallGap critical threshold (Issue #5 v13.2.40, PM constraint: solo se Alive/UnknownOrUnverified AND no cycle_active)",
                correctionAction: "recreate_scheduler",
                audience: ReasonAudience.Both);

            // Cycle speed monitor OSS
            ReasonCatalogV2.AddV2("rate_baseline_deviation_detected", ReasonCategory.Diagnostic,
                EventLevel.Info, "Rate cycle: deviazione dal baseline",
                "Il rate corrente del sito devia significativamente dal baseline 24h (>50%). Telemetry only, NESSUNA correzione automatica.",
                detail: "SchedulerWatchdog.EvaluateSiteRateDeviation telemetry-only (Issue #6 v13.2.40, PM correzione: no correzione)");

            // Cleanup intent handling OSS
            ReasonCatalogV2.AddV2("cleanup_intent_detected", ReasonCategory.Diagnostic,
                EventLevel.Warn, "Cleanup intent: conferma utente",
                "L'utente ha confermato l'intenzione di rimuovere uno o piu' file dal progetto. ProjectCleanupPlan registra il cleanup come decisione canonica.",
                detail: "ProjectCleanupPlan API entry (Issue #9 v13.2.40 Strada B foundation)",
                requiresHumanAction: false,
                audience: ReasonAudience.Both);

            // Cleanup outcomes. A verified removal is Info. A failed removal, a resurrection and a
            // blocked cleanup are Error or Warn with requiresHumanAction, audience Both and an
            // actionText, since their explanations say the file can come back through the next
            // sync.
            ReasonCatalogV2.AddV2("cleanup_remote_delete_verified", ReasonCategory.Diagnostic,
                EventLevel.Info, "Cleanup verificato: file rimosso lato server",
                "Il file e' stato rimosso dal server e la verifica post-delete conferma assenza. Cleanup persistente.",
                detail: "ProjectCleanupPlan post-delete verification (Issue #9)");

            ReasonCatalogV2.AddV2("cleanup_remote_delete_failed", ReasonCategory.Diagnostic,
                EventLevel.Error, "Cleanup fallito: file ancora presente lato server",
                "Tentativo di rimozione server-side fallito. Il file potrebbe essere reidratato dal prossimo sync.",
                detail: "ProjectCleanupPlan delete failure (Issue #9)",
                actionText: "Verificare permessi FTP o stato server",
                requiresHumanAction: true,
                audience: ReasonAudience.Both);

            // The explanation and actionText give the order a lasting cleanup needs: pause the
            // project, delete on the server first, then remove locally. A local delete while the
            // remote still holds the file lets the sync restore it.
            ReasonCatalogV2.AddV2("cleanup_resurrection_detected", ReasonCategory.Diagnostic,
                EventLevel.Warn, "Cleanup non persistente: file ricomparso",
                "Un file rimosso localmente e' stato reidratato dal sync perche' il remoto lo considerava ancora presente. Per cleanup persistente serve operazione server-first o ProjectCleanupPlan.",
                detail: "SyncEngine RestoreLocal apply su file precedentemente materializzato (Issue #9 v13.2.40 detector telemetry-only)",
                actionText: "Mettere in pausa il progetto + cleanup lato server (FTP/cPanel) prima di rimuovere localmente",
                requiresHumanAction: true,
                audience: ReasonAudience.Both);

            ReasonCatalogV2.AddV2("cleanup_blocked_remote_still_authoritative", ReasonCategory.Diagnostic,
                EventLevel.Warn, "Cleanup bloccato: remoto ancora autoritativo",
                "Il cleanup non e' stato eseguito perche' il remoto risulta ancora la fonte canonica per quel path. Verificare journal/baseline/plan coerenza prima di riprovare.",
                detail: "DeleteResolver/CleanupPlan: remote_state inconsistent (Issue #9)",
                actionText: "Verificare coerenza journal/baseline o forzare cleanup server-first",
                requiresHumanAction: true,
                audience: ReasonAudience.Both);

            // Lifecycle emit per ProjectCleanupPlan + CleanupExecutor + CleanupVerifier + CleanupGuard
            ReasonCatalogV2.AddV2("cleanup_plan_created", ReasonCategory.Diagnostic,
                EventLevel.Info, "Cleanup plan: creato",
                "Un nuovo piano di cleanup e' stato creato per il progetto. Lista paths registrata, in attesa di preview e conferma utente.",
                detail: "ProjectCleanupPlan.CreateDraft (Issue #9 v13.2.41 lifecycle phase 1)",
                audience: ReasonAudience.Both);

            // The steps of a cleanup plan, in the order their details number them: created,
            // preview generated, confirmed by the user, the lock acquired and released around
            // execution, then completed or needing user review. The preview and lock codes use
            // audience Technical; the steps the user sees use Both.
            ReasonCatalogV2.AddV2("cleanup_preview_generated", ReasonCategory.Diagnostic,
                EventLevel.Info, "Cleanup plan: preview generato",
                "Preview del cleanup pronto: file inclusi, esclusi (critical/incident/active), preimage source per ogni path, score rischio.",
                detail: "CleanupExecutor.GeneratePreview (Issue #9 v13.2.41 lifecycle phase 2)",
                audience: ReasonAudience.Technical);

            // Warn although nothing failed: the user's confirmation is what allows files to be
            // removed. The explanation says the plan is then ready for execution through the
            // mutation gate.
            ReasonCatalogV2.AddV2("cleanup_user_confirmed", ReasonCategory.Diagnostic,
                EventLevel.Warn, "Cleanup plan: confermato dall'utente",
                "L'utente ha confermato esplicitamente il cleanup tramite il modal pre-conferma. Plan pronto per esecuzione tramite mutation gate.",
                detail: "ProjectCleanupPlan.MarkUserConfirmed (Issue #9 v13.2.41 lifecycle phase 3, intent canonico)",
                audience: ReasonAudience.Both);

            // The explanation states the lock's effect. While it is held, no ordinary sync cycle
            // starts and no watcher event becomes a change, and the default timeout is 30 minutes.
            // cleanup_lock_released covers both the release after execution and the automatic
            // release when that timeout passes.
            ReasonCatalogV2.AddV2("cleanup_lock_acquired", ReasonCategory.Diagnostic,
                EventLevel.Info, "Cleanup lock: acquisito",
                "Stato cleanup_lock_active per il sito. Durante il lock nessun ciclo sync ordinario parte, nessun watcher event diventa mutazione. Timeout default 30 min.",
                detail: "CleanupLock.AcquireLock (Issue #9 v13.2.41 PM correzione C5)",
                audience: ReasonAudience.Technical);

            ReasonCatalogV2.AddV2("cleanup_lock_released", ReasonCategory.Diagnostic,
                EventLevel.Info, "Cleanup lock: rilasciato",
                "Lock cleanup rilasciato. Sync ordinaria del sito puo' riprendere.",
                detail: "CleanupLock.ReleaseLock (post-execute o timeout auto-release)",
                audience: ReasonAudience.Technical);

            // Error with requiresHumanAction. The explanation lists the hard preconditions the
            // gate checks: plan not confirmed, signature missing, lock not held, cycle running,
            // critical pending publish, or an open incident on the path. Any single one of these
            // is enough to refuse execution.
            ReasonCatalogV2.AddV2("cleanup_execution_blocked", ReasonCategory.Diagnostic,
                EventLevel.Error, "Cleanup esecuzione bloccata: precondizione fallita",
                "Il mutation gate ExecuteConfirmedPlan ha rifiutato l'esecuzione. Una o piu' precondizioni hard non soddisfatte (status non confirmed, signature mancante, lock non acquisito, cycle running, pending_publish critico, incident open su path).",
                detail: "CleanupExecutor.ExecuteConfirmedPlan precondition fail (Issue #9 v13.2.41 PM correzione C4 hard mutation gate)",
                actionText: "Verificare stato plan + esegui di nuovo dopo che le condizioni di runtime sono ripristinate",
                requiresHumanAction: true,
                audience: ReasonAudience.Both);


            // Per-path start of the remote delete. The explanation fixes the order: FTP delete,
            // then a probe that the remote file is gone, and only if that probe succeeds, the
            // local delete. The reverse order would remove the local copy while the server still
            // holds the file.
            ReasonCatalogV2.AddV2("cleanup_remote_delete_started", ReasonCategory.Diagnostic,
                EventLevel.Info, "Cleanup: rimozione remota avviata",
                "Inizio della rimozione FTP per il path. Sara' seguita da probe remote-not-exists e, solo se OK, dal delete locale (ordine obbligatorio C2).",
                detail: "CleanupExecutor.ExecuteConfirmedPlan FTP DELETE start (per-path emit)",
                audience: ReasonAudience.Technical);

            // The TTL escalation. After 2 cycles or 10 minutes, per the explanation, the cleanup
            // guard stops suppressing RestoreLocal, the file is restored, and the plan moves to
            // requires_user_review, the state whose code is registered two entries below.
            ReasonCatalogV2.AddV2("cleanup_remote_still_authoritative", ReasonCategory.Diagnostic,
                EventLevel.Error, "Cleanup TTL scaduto: remoto ancora autoritativo",
                "Il file e' tornato dal remoto oltre il TTL guard (2 cicli o 10 min). CleanupGuard NON sopprime piu' RestoreLocal: il file viene reidratato e il plan passa a requires_user_review.",
                detail: "CleanupGuard TTL guard exceeded (Issue #9 v13.2.41 PM correzione C6 escalation)",
                actionText: "Aprire plan in stato requires_user_review e decidere: accettare reidratazione o investigare causa server-side",
                requiresHumanAction: true,
                audience: ReasonAudience.Both);

            // Completed only when every path was removed and none came back within the TTL window.
            // A single path restored from the remote sends the plan to
            // cleanup_plan_requires_user_review instead.
            ReasonCatalogV2.AddV2("cleanup_plan_completed", ReasonCategory.Diagnostic,
                EventLevel.Info, "Cleanup plan: completato",
                "Tutti i path del plan sono stati rimossi con successo e verificati post-cycle (no resurrection nel TTL window). Cleanup confermato persistente.",
                detail: "CleanupVerifier.RunPendingVerifications -> all paths verified (Issue #9 v13.2.41 lifecycle phase 5)",
                audience: ReasonAudience.Both);

            ReasonCatalogV2.AddV2("cleanup_plan_requires_user_review", ReasonCategory.Diagnostic,
                EventLevel.Error, "Cleanup plan: richiede revisione utente",
                "Almeno un path del plan e' stato reidratato dal remoto oppure il TTL guard e' scaduto. Il plan passa a requires_user_review: l'utente deve decidere se accettare la reidratazione o investigare la causa.",
                detail: "CleanupVerifier resurrection detected o TTL exceed (Issue #9 v13.2.41 escalation)",
                actionText: "Aprire dettagli plan: identificare path resurrected, decidere accept/investigate/retry server-first",
                requiresHumanAction: true,
                audience: ReasonAudience.Both);

            // Drift mlock_rules.php detector + ResolverStateStore extension
            ReasonCatalogV2.AddV2("drift_probe_started", ReasonCategory.Diagnostic,
                EventLevel.Info, "Drift detector: probe avviato",
                "Inizio scansione defensive size/hash mismatch per verificare drift su file dichiarato InSync.",
                detail: "Resolver post-Decide override v13.2.41 Issue #10",
                actionText: "Nessuna azione utente richiesta");

            // Drift overrides for files that Decide() called InSync. The size is checked first;
            // the hash is checked when the sizes are equal, for example after an in-place edit
            // that keeps the same byte count. Both overrides force an upload and use audience
            // Both, with an actionText saying no user action is needed.
            ReasonCatalogV2.AddV2("drift_candidate_forced_by_size_mismatch", ReasonCategory.Diagnostic,
                EventLevel.Warn, "Drift forzato: size mismatch",
                "File classificato InSync da Decide() ma local_size != resolver_size. Defensive override forza UploadLocalToRemote per evitare false-clean.",
                detail: "Resolver Issue #10 fix: hash/size in resolver_state.tsv ora consultati anche dal path InSync",
                actionText: "Nessuna azione utente: il file viene caricato automaticamente",
                audience: ReasonAudience.Both);

            ReasonCatalogV2.AddV2("drift_candidate_forced_by_hash_mismatch", ReasonCategory.Diagnostic,
                EventLevel.Warn, "Drift forzato: hash mismatch",
                "File classificato InSync da Decide() ma hash locale != hash resolver pur con size identica (in-place edit con stesso byte count). Defensive override forza UploadLocalToRemote.",
                detail: "Resolver Issue #10 fix: hash check post-Decide quando size matches",
                actionText: "Nessuna azione utente: il file viene caricato automaticamente",
                audience: ReasonAudience.Both);

            // The opposite outcome: a suspect that proved InSync by size and hash is written as a
            // skip decision for audit, so false positives stay visible in the record.
            ReasonCatalogV2.AddV2("drift_skip_decision_recorded", ReasonCategory.Diagnostic,
                EventLevel.Info, "Drift skip decision recorded",
                "Decisione di skip registrata in drift_decisions.tsv per audit. File riconosciuto InSync con prove (size+hash match).",
                detail: "Audit trail per sospetti che NON sono drift (false positives)",
                actionText: "Nessuna azione richiesta");

            // Keeps the invariant its detail names: the primary state cannot become AlignedClean
            // while drift suspects are pending. A single pending suspect is enough to show
            // OperationalWithReviewable or AttentionRequired instead.
            ReasonCatalogV2.AddV2("drift_false_clean_prevented", ReasonCategory.Diagnostic,
                EventLevel.Warn, "False AlignedClean prevenuto",
                "Lo state deriver ha rilevato drift_suspect_count > 0 e bloccato il primary_state da diventare AlignedClean. Stato propagato come OperationalWithReviewable o AttentionRequired.",
                detail: "SiteOperationalStateDeriver Issue #10 invariant: AlignedClean impossibile se drift suspects pendenti",
                actionText: "Verificare i file in drift_decisions.tsv pendenti",
                requiresHumanAction: true,
                audience: ReasonAudience.Both);

            // Info: the hash cache entry for the uploaded path is dropped, and the explanation
            // says this lets the next cycle notice edits made after the upload.
            ReasonCatalogV2.AddV2("drift_cache_invalidated_after_upload", ReasonCategory.Diagnostic,
                EventLevel.Info, "Cache drift invalidata post-upload",
                "Hash cache (HC) invalidata per il path appena caricato. Il prossimo cycle riconoscerà eventuali edit successivi all'upload.",
                detail: "Resolver Issue #10 fix: cache invalidate dopo sync_upload riuscito",
                actionText: "Nessuna azione richiesta");

            // Request and completion of a forced full rescan. The request's explanation lists what
            // is invalidated: the hash cache, last_full_scan and pending drift decisions. The
            // completion code comes once the first cycle after the rescan has run.
            ReasonCatalogV2.AddV2("force_rescan_requested", ReasonCategory.Diagnostic,
                EventLevel.Info, "Force rescan richiesto",
                "Richiesta esplicita di full rescan per il sito: invalida cache HC, last_full_scan, drift_decisions pendenti. Forza re-evaluation completa al prossimo ciclo.",
                detail: "Resolver.ForceFullRescan(site) action interna v13.2.41",
                actionText: "Nessuna azione utente: rescan automatico al prossimo cycle");

            ReasonCatalogV2.AddV2("force_rescan_completed", ReasonCategory.Diagnostic,
                EventLevel.Info, "Force rescan completato",
                "Full rescan terminato: tutte le cache invalidate, primo cycle post-rescan eseguito. Eventuali drift latenti ora visibili.",
                detail: "Resolver.ForceFullRescan emit a fine ciclo trigger",
                actionText: "Nessuna azione richiesta");

            // Diagnostica esplicita timeline cloud vs sintetico + retry + copia diagnostica
            ReasonCatalogV2.AddV2("timeline_cloud_unreachable", ReasonCategory.Diagnostic,
                EventLevel.Warn, "Timeline online non disponibile",
                "Il fetch del log cloud (admin-tail / timeline-query) e' fallito. La sincronizzazione file NON risulta bloccata: GalsaTra locale continua a monitorare il progetto. La timeline mostra l'ultimo stato locale noto come fallback.",
                detail: "PM LANE 7.2: distingue Timeline online (endpoint cloud) da Sync file (FTP) da Account cloud (registry/sessions). Cloud log down NON significa progetto rotto.",
                actionText: "Riprova fetch tra 30s. Se persiste, verifica connessione internet o stato www.vendor.example",
                audience: ReasonAudience.Both);

            // Timeline failures are kept apart from sync failures. The entry before says file sync
            // is not blocked when the cloud log cannot be reached. This one records that a
            // synthetic event was injected so the timeline is not left empty. The next one covers
            // local events being shown with no technical alert injected.
            ReasonCatalogV2.AddV2("timeline_cloud_fetch_failed", ReasonCategory.Diagnostic,
                EventLevel.Warn, "Fetch eventi cloud fallito",
                "Il request HTTPS al server timeline-query.php non ha risposto entro il timeout o ha restituito errore. Iniettato evento sintetico in timeline per non lasciarla vuota.",
                detail: "Synthetic diagnostic_alert in TimelineSlidePanel.FetchCloudEventsAndMerge",
                actionText: "Vedi dettagli evento timeline + stato locale fallback");

            // PM LANE 7.2 — timeline cloud vs locale + separation cloud log failure
            ReasonCatalogV2.AddV2("timeline_cloud_unreachable_local_fallback_active", ReasonCategory.Diagnostic,
                EventLevel.Info, "Timeline online non disponibile, eventi locali OK",
                "Timeline cloud endpoint non risponde ma eventi locali disponibili. Banner discreto mostrato: 'Timeline online non disponibile · sincronizzazione file non bloccata'. La sync FTP del progetto continua normalmente. Nessuna injection di alert tecnico in timeline.",
                detail: "PM LANE 7.2 mandate: separare timeline cloud failure da sync file failure. Wording esplicito per non confondere.",
                actionText: "Nessuna azione richiesta — la sync file continua.");

            // PM A11 (P0 OPERATIVO) — account-bound registry & anti-push-back-stale
            ReasonCatalogV2.AddV2("server_authoritative_removal", ReasonCategory.Config,
                EventLevel.Info, "Progetto rimosso dall'account",
                "Il progetto e' stato rimosso dall'account cloud autorevole. Tombstone applicato in locale: cfg.Sites entry rimossa, scheduler fermato. Cartella locale e file remoti PRESERVATI per safety.",
                detail: "PM A11 mandate: account-bound registry consistency multi-PC.",
                actionText: "Nessuna azione automatica. Per ri-collegare il progetto, usare wizard nuovo progetto.",
                audience: ReasonAudience.Both);

            // Warn without human action. After an HTTP 409 caused by a registry version that no
            // longer matches the server's, the explanation gives the recovery as automatic: a
            // forced LoadConfig, then a retry.
            ReasonCatalogV2.AddV2("stale_project_registry", ReasonCategory.Config,
                EventLevel.Warn, "Registro progetti server piu' recente",
                "Il client ha tentato config-save con last_seen_registry_version diverso da quello corrente sul server (HTTP 409 STALE_PROJECT_REGISTRY). Auto-recovery: LoadConfig forzato + retry.",
                detail: "PM A11.1 mandate: anti-resurrection. PC stale non puo' sovrascrivere version piu' recente.",
                actionText: "Auto-recovery: GalsaTra ricarica config dal server e ritenta. Nessuna azione utente richiesta.");

            // HTTP 410 for a project removed from another PC. Unlike the 409 case it is not
            // retried. requiresHumanAction is set, and the actionText says re-adding goes through
            // the new-project wizard, which creates a fresh entry.
            ReasonCatalogV2.AddV2("project_tombstoned", ReasonCategory.Config,
                EventLevel.Warn, "Progetto tombstoned, ri-add bloccato",
                "Il server ha rifiutato config-save (HTTP 410 PROJECT_TOMBSTONED) perche' un progetto nel payload e' tombstoned (rimosso da altro PC). Anti-resurrection mandate: re-add non permesso.",
                detail: "PM A11.1 mandate: i progetti rimossi dall'account non possono essere riportati in vita da un PC stale.",
                actionText: "Se il progetto deve tornare attivo, ri-aggiungerlo manualmente via wizard nuovo progetto (genera nuovo entry pulito).",
                requiresHumanAction: true,
                audience: ReasonAudience.Both);

            // Network category at Warn with audience Both. Per the explanation, an unavailable
            // update provider removes the sync block, because that block is allowed only with a
            // freshly verified manifest. ota_block_cleared_unverifiable records that removal. The
            // 15 minute retry in the actionText is text only here.
            ReasonCatalogV2.AddV2("ota_provider_unavailable", ReasonCategory.Network,
                EventLevel.Warn, "Server di aggiornamento temporaneamente non disponibile",
                "Il provider OTA principale (Aruba) e' rate-limited o irraggiungibile (HTTP_429 / TIMEOUT / DNS_FAIL). SYS-08 (blocco sync per aggiornamento richiesto) viene RIMOSSO perche' la regola PM A13.4 non permette di bloccare la sync senza un manifest fresco verificato. L'utente puo' usare il pacchetto offline o il mirror secondario.",
                detail: "PM A13.4 mandate (2026-05-11 P0 OPERATIVO): no single-provider block on sync+update.",
                actionText: "Installa pacchetto offline oppure scarica da mirror alternativo. Aruba viene ritentato automaticamente dopo 15 minuti (circuit breaker).",
                audience: ReasonAudience.Both);

            // The detail makes the block valid only with a verified manifest at most 60 minutes
            // old. With a manifest verified 61 minutes ago and no fresh check succeeding, the
            // block is removed and this code is logged.
            ReasonCatalogV2.AddV2("ota_block_cleared_unverifiable", ReasonCategory.Network,
                EventLevel.Warn, "Blocco aggiornamento rimosso (manifest non verificabile)",
                "Il flag _otaBlockSync era stato settato da un check OTA precedente che ha verificato un manifest con min_version > local. Il check successivo non riesce a verificare un manifest fresco (provider non disponibile). PM A13.4 mandate: senza manifest fresco verificato, il blocco va rimosso.",
                detail: "PM A13.4 mandate (2026-05-11): SYS-08 valido solo con verified manifest <= 60min vecchio.",
                actionText: "Nessuna azione utente. GalsaTra continua a sincronizzare i progetti come prima. Il prossimo check OTA tentera' di nuovo il provider.");

            // All OTA endpoints failed. The specific error class is not part of the key but sits
            // in context.class, so one code covers DNS, TLS, rate-limit and timeout failures
            // alike.
            ReasonCatalogV2.AddV2("ota_server_unreachable", ReasonCategory.Network,
                EventLevel.Warn, "Server di aggiornamento non raggiungibile",
                "Tutti gli endpoint OTA della chain (primary + fallback) sono falliti. La classe errore specifica (DNS_FAIL / TLS_FAIL / HTTP_429 / TIMEOUT / CDN_PLACEHOLDER / etc.) e' nel context.class del SnLog event. Diagnostica sanitizzata disponibile via UI 'Copia diagnostica'.",
                detail: "PM A13 mandate: errore classificato + UI Riprova/Copia diagnostica/Scarica manualmente + manual recovery link.",
                actionText: "L'utente puo' Riprovare automaticamente, Copiare la diagnostica per support, o aprire la pagina https://www.vendor.example/download.php, che dice se c'e' una versione da scaricare.",
                audience: ReasonAudience.Both);

            // Publish category: records the user's choice of keep_local or keep_remote for a
            // staged conflict. The explanation says the choice is saved at once and the transfer
            // happens in the next cycle, not the current one.
            ReasonCatalogV2.AddV2("conflict_resolved_by_user", ReasonCategory.Publish,
                EventLevel.Info, "Conflitto risolto dall'utente",
                "L'utente ha scelto esplicitamente la versione (keep_local o keep_remote) per un conflitto staged. Resolution status persistito in meta.json. Transfer effettivo (upload/download) viene eseguito al prossimo ciclo dal ExecuteSyncPlan (D8 wiring pending).",
                detail: "PM D1+D6+D7: audit-only nel ciclo corrente, no auto-apply, user approval mandatory pre-persist.",
                actionText: "Nessuna azione utente richiesta. La sync applicherà la scelta al prossimo ciclo.",
                audience: ReasonAudience.Both);

            // A retry of the timeline fetch is recorded as three codes: requested, then completed
            // or failed. Only the failure is Warn with requiresHumanAction and audience Both. Its
            // actionText points to the copy-diagnostic button, whose use is recorded as
            // timeline_diagnostic_copied.
            ReasonCatalogV2.AddV2("timeline_retry_requested", ReasonCategory.Ui,
                EventLevel.Info, "Riprova fetch timeline richiesta",
                "L'utente ha cliccato 'Riprova ora' nella timeline durante un cloud timeout. Rilanciato fetch HTTPS al server cloud log.",
                detail: "TimelineSlidePanel.HandleRetryNow user action button",
                actionText: "Nessuna ulteriore azione richiesta");

            ReasonCatalogV2.AddV2("timeline_retry_completed", ReasonCategory.Ui,
                EventLevel.Info, "Riprova fetch timeline completata",
                "Il retry manuale dell'utente ha avuto successo: cloud log fetchato correttamente.",
                detail: "Cloud fetch ok dopo HandleRetryNow");

            ReasonCatalogV2.AddV2("timeline_retry_failed", ReasonCategory.Ui,
                EventLevel.Warn, "Riprova fetch timeline fallita",
                "Il retry manuale dell'utente non ha risolto: cloud log ancora non raggiungibile. Suggerimento: verifica connessione o usa 'Copia diagnostica' per supporto.",
                detail: "Cloud fetch fail dopo HandleRetryNow",
                actionText: "Verifica connessione o copia diagnostica per supporto",
                requiresHumanAction: true,
                audience: ReasonAudience.Both);

            // The field list in the explanation is plain text. It has to be edited by hand
            // whenever the set of copied fields changes, or the log will describe a different
            // export than the one made.
            ReasonCatalogV2.AddV2("timeline_diagnostic_copied", ReasonCategory.Ui,
                EventLevel.Info, "Diagnostica timeline copiata",
                "L'utente ha cliccato 'Copia diagnostica' che esporta su clipboard: site, cloud_error, primary_state, activity_state, scheduler_status, last_completed_cycle_id, last_correction_action, timestamp.",
                detail: "TimelineSlidePanel.HandleCopyDiagnostic user action button",
                actionText: "Incolla nel ticket di supporto o report bug",
                audience: ReasonAudience.Both);

            // Connessione ripristinata post-errore FTP
            ReasonCatalogV2.AddV2("ftp_transport_success_observed", ReasonCategory.Diagnostic,
                EventLevel.Info, "Transport FTP attivo",
                "Operazione FTP riuscita (upload/download/delete/list/probe). TransportHealthStore aggiornato.",
                detail: "Emesso da FO methods on success path via NotifyTransportSuccess");

            // FTP success, recovery and stale-error suppression are all Info; together they let an
            // old sticky connection error be hidden once transport works again. The suppression
            // text lists three alternative conditions: an active transfer, a recent success, or an
            // error older than 5 minutes.
            ReasonCatalogV2.AddV2("transport_recovered", ReasonCategory.Diagnostic,
                EventLevel.Info, "Connessione ripristinata",
                "Il transport FTP è tornato operativo. Ultimo problema FTP superato; eventuali alert NET-01 stali sono soppressi.",
                detail: "TransportHealthStore.ShouldSuppressConnectionError = true (Issue #13 fix)",
                audience: ReasonAudience.Both);

            ReasonCatalogV2.AddV2("transport_error_stale_suppressed", ReasonCategory.Diagnostic,
                EventLevel.Info, "Errore FTP stale soppresso",
                "Lo state deriver ha sopresso un alert NET-01 sticky perché il transport è operativo (active transfer, recent success o error stale > 5min).",
                detail: "SiteOperationalStateDeriver Issue #13 guard");

            // Error with requiresHumanAction: an FTP authentication failure does not heal by
            // retrying. The explanation lists the causes to check: wrong credentials, an expired
            // password, a blocked IP or an unreachable server.
            ReasonCatalogV2.AddV2("connection_auth_failure", ReasonCategory.Diagnostic,
                EventLevel.Error, "Connessione al server non riuscita",
                "Il client non riesce ad autenticarsi al server FTP del progetto. Possibili cause: credenziali errate, password scaduta, IP bloccato, server temporaneamente non raggiungibile.",
                detail: "Emesso da ui_state_derived path quando FTP credential check fallisce. Pre-existing in v13.2.40 ma non a catalog (era uncatalogued_reason_code legacy).",
                actionText: "Verifica credenziali, rete o stato del server FTP nelle impostazioni del progetto",
                requiresHumanAction: true,
                audience: ReasonAudience.Both);

            // Crash and restart of the cloud log worker. The crash is Error but needs no action,
            // since the explanation says the global catch schedules the restart. The restart is
            // Warn and carries restart_count and downtime_ms in its context.
            ReasonCatalogV2.AddV2("cloud_worker_fatal", ReasonCategory.Diagnostic,
                EventLevel.Error, "Worker cloud: eccezione catturata",
                "Il worker thread di SnLogCloudQueue (o SnLogWriter) ha lanciato una eccezione non gestita. Il catch globale l'ha catturata e schedulato il restart.",
                detail: "vedi context.worker_name, ex_type, ex_message, restart_count_pre");

            ReasonCatalogV2.AddV2("cloud_worker_restarted", ReasonCategory.Diagnostic,
                EventLevel.Warn, "Worker cloud: ripartito",
                "Il worker thread di SnLogCloudQueue (o SnLogWriter) è ripartito dopo cattura eccezione. Eventi in coda ripristinati.",
                detail: "vedi context.worker_name, restart_count, downtime_ms");

            // PM Checkpoint 10 Step E — greenfield observability candidates
            ReasonCatalogV2.AddV2("cloud_worker_heartbeat", ReasonCategory.Diagnostic,
                EventLevel.Info, "Worker cloud: heartbeat",
                "Il worker thread di SnLogCloudQueue ha completato un tick di lavoro sano (push o idle). Stato locale cloud_worker_health.json aggiornato.",
                detail: "Emesso ogni N tick dal WorkerLoop hardened; usato dal watchdog per stall detection.");

            // Heartbeat, stall and stall recovery for the cloud worker. A stall is a gap of more
            // than 5 minutes with no heartbeat or push while the process is alive: a 300 second
            // gap does not count, 301 seconds does. Detection writes cloud_stall_marker.txt, and
            // recovery removes it.
            ReasonCatalogV2.AddV2("cloud_worker_stall_detected", ReasonCategory.Diagnostic,
                EventLevel.Warn, "Worker cloud: stall rilevato",
                "Il watchdog ha rilevato che il worker SnLogCloudQueue non produce heartbeat o push da oltre 5 minuti mentre il processo è vivo. Marker cloud_stall_marker.txt scritto localmente.",
                detail: "CloudWorkerWatchdog gap > 5min check; vedi context.gap_seconds, last_heartbeat_utc");

            ReasonCatalogV2.AddV2("cloud_worker_stall_recovered", ReasonCategory.Diagnostic,
                EventLevel.Info, "Worker cloud: stall recuperato",
                "Il watchdog ha rilevato che il worker SnLogCloudQueue è tornato a produrre heartbeat/push dopo un periodo di stall. Marker cloud_stall_marker.txt rimosso.",
                detail: "CloudWorkerWatchdog stall→active transition; vedi context.stall_duration_seconds");

            ReasonCatalogV2.AddV2("timeline_local_details_opened", ReasonCategory.Ui,
                EventLevel.Info, "Dettagli locali aperti",
                "L'utente ha aperto la finestra modale 'Apri dettagli locali' che mostra i campi di runtime_state.json del progetto formattati in italiano.",
                detail: "TimelineSlidePanel.HandleOpenLocalDetails user action button (v13.2.42 Issue #11 follow-up)");

            // The synthetic project alert is raised only for the closed set of primary states
            // named in the explanation. A new problem state is covered only once it is added to
            // that set.
            ReasonCatalogV2.AddV2("timeline_project_alert_synthetic", ReasonCategory.Ui,
                EventLevel.Warn, "Alert progetto: stato locale segnala problema",
                "Il timeline panel ha iniettato un evento sintetico project_alert (pallino rosso) perché runtime_state.primary_state è in un set chiuso di problem-states (AttentionRequiredSystemic, IncidentOpen, BootstrapBlocked, BootstrapUnsafe).",
                detail: "TimelineSlidePanel.MaybeInjectProjectAlertFromRuntimeState; vedi context.primary_state, recommended_action",
                actionText: "Apri dettagli locali",
                requiresHumanAction: true,
                audience: ReasonAudience.Both);

            // Info: a UI state change held back to stop flapping, with a minimum hold of 5
            // seconds. For example, Error followed by Aligned within 3 seconds keeps Error on
            // screen until the new state has held steady for 5 seconds.
            ReasonCatalogV2.AddV2("ui_state_hold_active", ReasonCategory.Ui,
                EventLevel.Info, "Stato UI in hold (anti-flap)",
                "Una transizione di stato UI è stata trattenuta da StateHoldPolicy per evitare flapping (es. Error↔Aligned in pochi secondi). Lo stato precedente resta visibile fino a conferma stabile (min-hold 5s).",
                detail: "GalsaTra.cs StateHoldPolicy.ApplyHold; vedi context.proposed, confirmed, site");

            // diagnostic_evidence v1
            ReasonCatalogV2.AddV2("evidence_emit_throttled", ReasonCategory.Diagnostic,
                EventLevel.Debug, "Evidence dedotta entro finestra (throttled)",
                "EvidenceCollector ha rilevato un osservazione duplicata della stessa anomalia entro la DEDUP_WINDOW (5 min). Il record è stato saltato per evitare disk thrash; lo stato è già rappresentato dal record esistente.",
                detail: "EvidenceCollector.TryEmit dedup hash raw_values; vedi context.site, scope, source");

            // Counterpart of ftp_transport_success_observed: the error path updates last_error_utc
            // in the same health store. The entry just before this one is the only one registered
            // at EventLevel.Debug, because a duplicate observation within the 5 minute window is
            // skipped, not reported.
            ReasonCatalogV2.AddV2("ftp_transport_error_observed", ReasonCategory.Network,
                EventLevel.Warn, "Errore FTP osservato",
                "Una operazione FTP (upload/download/list/probe) ha fallito. TransportHealthStore.last_error_utc aggiornato.",
                detail: "FO.NotifyTransportError invocato da catch path UFS/DLS/DL/TLS/ProbeExistsStrict; vedi context.operation, error_code, ex_type, ex_msg");

            // Ui category at Info: a large backlog after the first sync is shown as syncing, not
            // as a problem. The detail ties it to FirstSyncCompleted being true.
            ReasonCatalogV2.AddV2("sync_massive_post_bootstrap", ReasonCategory.Ui,
                EventLevel.Info, "Sincronizzazione massiva post-bootstrap",
                "Il primo sync è già completato; il cycle corrente sta processando un backlog massivo di file (es. coda upload accumulata). Le modifiche locali sono al sicuro e verranno catturate nei cicli successivi.",
                detail: "UserFacingState.cs case resolve_parallel_upload return early con State=Syncing quando ctx.FirstSyncCompleted=true",
                audience: ReasonAudience.Both);

            // Nuovi SnLog events (audit/observabilità)
            // Riferimenti: ADR-146 (article: large project misleading UX), ADR-149 (wiring)
            ReasonCatalogV2.AddV2("large_project_pending_transfer", ReasonCategory.Ui,
                EventLevel.Info, "Trasferimento in corso",
                "Il sito ha un piano sync attivo: file da trasferire o pending in coda. Il cycle sta progredendo. Counter separati scanned/transferred/pending visibili nel runtime_state.",
                detail: "SiteOperationalStateDeriver.DerivePrimaryState branch 7.5 closure rule: hasPendingTransfer=true → primary=OperationalWithPendingPublish",
                audience: ReasonAudience.Both);

            // Four sub-rules joined by OR, per the detail: pending not falling for 5 or more
            // cycles; pending growing for 3 or more cycles; 30 or more minutes with no drop and no
            // active transfer; or a cycle of 10 or more minutes with no file transferred. A 12
            // minute cycle that moved nothing is enough on its own.
            ReasonCatalogV2.AddV2("large_project_non_converging", ReasonCategory.Cycle,
                EventLevel.Warn, "Sync non sta convergendo",
                "Il cycle non sta progredendo: stagnation 5+ cycle senza decremento pending, OPPURE pending in crescita 3+ cycle, OPPURE 30+ min senza decremento + nessun transfer attivo, OPPURE cycle 10+ min senza alcun file trasferito. Richiede intervento utente: verificare candidati skip dirs (cache/log/backup) o decidere strategia.",
                detail: "SiteOperationalStateDeriver.ComputeNonConvergingSignal: 4 sub-rule OR. Signal=true → primary=AttentionRequiredSystemic. PM mandate 2026-05-05 punto J.1.",
                actionText: "Apri i dettagli del progetto. Considera escludere directory non operative (cache/log/backup) o re-bootstrap.",
                requiresHumanAction: true,
                audience: ReasonAudience.Both);

            // Diagnostic only. The explanation says no exclusion is applied and the count sits in
            // runtime_state.counts.files_skipped_candidates. Exclusions happen only after the user
            // decides, recorded later as user_skip_paths_applied.
            ReasonCatalogV2.AddV2("skip_candidates_detected", ReasonCategory.Diagnostic,
                EventLevel.Info, "Candidate esclusioni rilevate",
                "Lo scan ha rilevato file/directory che corrispondono a pattern tipici di esclusione (cache, vendor, logs, backup, cpanel). DIAGNOSTIC ONLY: nessuna esclusione è stata applicata; counter visibile in runtime_state.counts.files_skipped_candidates.",
                detail: "Phase 1 (PM mandate 2026-05-05 punto E.1): solo diagnostico. Auto-skip / auto-exclude vietati in Phase 1, deferred Phase 2 user-confirmed.",
                actionText: "Apri il dialog dettagli per vedere candidate skip dirs. Decidere manualmente se aggiungere a exclude_paths nel config.",
                audience: ReasonAudience.Both);

            // A mode change among Standard, Large and Massive, triggered by any of the thresholds
            // or by an override in config. The explanation limits it to detection and audit, with
            // no change in cycle behaviour.
            ReasonCatalogV2.AddV2("project_mode_changed", ReasonCategory.Cycle,
                EventLevel.Info, "Modalità progetto cambiata",
                "ProjectModeDetector ha rilevato un cambio di mode (Standard/Large/Massive) per questo sito. Trigger può essere: file count >= soglia, folder bytes >= soglia, growth_factor (files attuali / bootstrap files) >= soglia, OR override esplicito da config.txt mode_override field. Phase 2 Checkpoint 1 scope: solo detection + audit, nessun behavior change cycle automatico (LargeProjectMode operativo è Checkpoint 2+).",
                detail: "ProjectModeDetector.Detect: pure function. SiteEvidenceCollector.EmitProjectModeChangedIfDifferent confronta con runtime_state.flags.project_mode precedente.",
                audience: ReasonAudience.Both);

            // LargeProjectUx 4 stati user-facing nuovi.
            // PM mandate 2026-05-06: distinzioni visibili per minimizzare UX confusion
            // "perché 200k resta verde mentre 23k mostra trasferimento?" applicato a 200k.
            ReasonCatalogV2.AddV2("large_project_initial_bootstrap", ReasonCategory.Ui,
                EventLevel.Info, "Sincronizzazione massiva — primo bootstrap",
                "Il sito è in modalità Large/Massive e sta eseguendo il primo bootstrap (first_sync_completed marker assente). Il trasferimento iniziale dell'inventario può richiedere tempo prolungato; counters scanned/transferred separati visibili in runtime_state.",
                detail: "LargeProjectStateMapper.Map case 5 (FirstSyncCompleted=false). Solo Large/Massive: Standard usa la UI legacy (T917 anti-regression).",
                audience: ReasonAudience.Both);
            // The four Large/Massive UI states are mapped by case number in their details:
            // attention is case 3, quiet case 4, initial bootstrap case 5 and incremental sync
            // case 6. Incremental is the residual case, chosen only when none of the earlier cases
            // applies.
            ReasonCatalogV2.AddV2("large_project_incremental_sync", ReasonCategory.Ui,
                EventLevel.Info, "Sincronizzazione massiva — backlog in calo",
                "Il sito è in modalità Large/Massive con first sync già completato e backlog in corso (pending > 0 oppure transfer attivo). ETA confidence visibile (high/medium/low/unknown). UI mostra il numero residuo + ETA solo se confidence != unknown (PM Checkpoint 5 vincolo no-fake-estimate).",
                detail: "LargeProjectStateMapper.Map case 6 (residuale dopo che severe + Attention + Quiet + InitialBootstrap non triggerano).",
                audience: ReasonAudience.Both);
            // Quiet needs all five stop conditions at once: files_pending=0, bytes_to_transfer=0,
            // no non-converging signal, no pending human intervention, and a verify sample that
            // passed within 24 hours. A site with every count at zero but a verify sample 25 hours
            // old is not quiet.
            ReasonCatalogV2.AddV2("large_project_quiet", ReasonCategory.Ui,
                EventLevel.Info, "Sincronizzazione massiva — completata",
                "Il sito è allineato. Stop condition 5-AND tutti veri: files_pending=0, bytes_to_transfer=0, !non_converging_signal, no human intervention pending (incidents+reviewables=0), verify_sample passato e recente (entro 24h).",
                detail: "LargeProjectStateMapper.Map case 4 + LargeProjectStopCondition.Evaluate AllMet=true. PM mandate 'LargeProjectQuiet solo se stop condition completa'.",
                audience: ReasonAudience.Both);
            // The only Large/Massive state at Warn with requiresHumanAction. It covers a
            // non-converging signal, open incidents or reviewable items, and any one of these is
            // enough.
            ReasonCatalogV2.AddV2("large_project_attention", ReasonCategory.Cycle,
                EventLevel.Warn, "Sincronizzazione massiva — attenzione richiesta",
                "Il sito è in modalità Large/Massive con segnali di problema specifici: non_converging_signal attivo, oppure open_incidents>0, oppure reviewable>0. Richiede analisi utente (vedi FailureReason in CopyContext).",
                detail: "LargeProjectStateMapper.Map case 3. Branch separato dal generico AttentionRequiredSystemic (severe states preservati come pass-through).",
                actionText: "Apri i dettagli del progetto per vedere la causa specifica.",
                requiresHumanAction: true,
                audience: ReasonAudience.Both);

            // Fallback diagnostici — caller error / null contesto, NON lane-specifici.
            ReasonCatalogV2.AddV2("large_project_copy_caller_error", ReasonCategory.Diagnostic,
                EventLevel.Warn, "Caller error: BuildCopy fuori dominio",
                "LargeProjectUiCopy.BuildCopy invocato con CopyContext.Primary che NON è uno dei 4 LargeProject states (10-13). Errore di chiamata: il caller deve filtrare con LargeProjectStateMapper.IsLargeProjectState prima di invocare BuildCopy.",
                detail: "Default branch in switch su CopyContext.Primary. Diagnostic only — non blocca operatività.");

            // Two caller-error fallbacks, both Warn with no action. The entry before covers
            // BuildCopy called with a primary state outside the four Large/Massive states; this
            // one covers a null context passed to a pure helper.
            ReasonCatalogV2.AddV2("null_context", ReasonCategory.Diagnostic,
                EventLevel.Warn, "Caller error: contesto null",
                "Un helper pure ha ricevuto null come argomento di contesto. Errore di chiamata: il caller deve costruire il contesto prima di invocare la funzione.",
                detail: "Defensive null-check in helper pure (LargeProjectUiCopy.BuildCopy, etc).");

            // Adds a generic entry for each alignment-guard code in the list, but only when
            // IsKnown reports it absent, so a code already registered keeps its own title and
            // level. Every entry goes under ReasonCategory.Cycle with audience Both and the same
            // explanation and detail. Only the title varies: the prefix plus the code, for example
            // "AlignmentGuard event: no_baseline".
            foreach (string code in new string[]{"no_baseline", "new_file_no_remote", "no_op_idempotent", "only_mine_changed", "remote_changed_by_other_workstation", "idempotent_same_edit", "local_remote_diverged", "null_input", "guard_invalid_input", "pre_task_alignment_check_started", "pre_task_alignment_check_passed", "pre_task_alignment_check_failed", "push_blocked_stale_local", "push_allowed_after_alignment", "file_stale_before_push"}) {
                // The IsKnown check lets this loop run after earlier registrations of the same
                // key. A listed code that is already present is skipped rather than passed to
                // AddV2 again.
                if (!ReasonCatalogV2.IsKnown(code)) {
                    // Four codes count as blocking: any code starting with push_blocked_ (in this
                    // list only push_blocked_stale_local), plus
                    // remote_changed_by_other_workstation, local_remote_diverged and
                    // file_stale_before_push. pre_task_alignment_check_failed matches none of
                    // these, so it is registered as Info with requiresHumanAction false.
                    bool blocking = code.StartsWith("push_blocked_") || code == "remote_changed_by_other_workstation" || code == "local_remote_diverged" || code == "file_stale_before_push";
                    // Blocking codes become Warn and the rest Info. The same flag sets
                    // requiresHumanAction below, so every Warn code from this loop also asks for a
                    // person. These entries set requiresHumanAction without an actionText, unlike
                    // the other human-action entries in this class.
                    EventLevel level = blocking ? EventLevel.Warn : EventLevel.Info;
                    // Titles and explanations come out the same for every listed code. A code in
                    // this list that needs its own wording has to be registered by a direct AddV2
                    // call that runs before this loop; the IsKnown check then leaves that entry
                    // alone.
                    ReasonCatalogV2.AddV2(code, ReasonCategory.Cycle,
                        level, "AlignmentGuard event: " + code,
                        "Phase 4 Step 6 multi-workstation alignment guard emit.",
                        detail: "Phase 4 Step 6 helper API — AlignmentDecisionEngine / StalePushGuard / PreTaskAlignmentCheck.",
                        requiresHumanAction: blocking,
                        audience: ReasonAudience.Both);
                }
            }

            // The same guarded pattern for a second list, with no blocking split. Every listed
            // code not already known becomes an Info entry under ReasonCategory.Cycle. Its title
            // is "Sync acceleration strategy: " plus the code, and it shares one explanation and
            // detail about the transfer strategy selector. No audience or requiresHumanAction is
            // passed, so these take AddV2's defaults, unlike the alignment loop, which sets
            // audience Both.
            foreach (string code in new string[]{"no_files", "bulk_many_small_files", "hot_set_priority", "large_files_parallel", "medium_files_parallel", "default_serial", "skipped_standard_mode_preserved", "applied", "no_path", "hash_unknown", "hash_mismatch", "remote_hash_stale", "inventory_skip_hash_match", "selector_null", "no_account_label_or_registry", "same_account_multi_workstation", "single_active_workstation", "current_version_missing", "no_min_version_constraint", "app_version_safe", "app_version_below_min_safe", "no_state_or_no_version", "modal_already_visible_in_session", "newer_version_overrides_snooze", "snooze_active", "snooze_expired_or_none"}) {
                if (!ReasonCatalogV2.IsKnown(code)) {
                    ReasonCatalogV2.AddV2(code, ReasonCategory.Cycle,
                        EventLevel.Info, "Sync acceleration strategy: " + code,
                        "Phase 4 Step 12 TransferStrategySelector ha selezionato la strategia di trasferimento per il batch corrente.",
                        detail: "Phase 4 Step 12 helper API — TransferStrategySelector.Decide / ParallelStreamsConfig.ResolveStreams. Pure decision tree, no runtime side-effects in Step 12.");
                }
            }

            // Records path exclusions chosen by the user. The explanation says exclude_paths is
            // changed only in memory and the caller must persist it, and that nothing is deleted
            // locally or remotely. Taking the paths back out of the config restores scanning.
            ReasonCatalogV2.AddV2("user_skip_paths_applied", ReasonCategory.Cycle,
                EventLevel.Info, "Esclusioni utente applicate",
                "L'utente ha applicato esplicitamente decisioni di esclusione path tramite SkipDecisionDialog. La config exclude_paths è stata aggiornata in-memory (caller responsabile della persistence). NESSUNA cancellazione locale o remota è stata eseguita: exclude_paths solo evita scan/transfer futuri (PM mandate Checkpoint 7 punto 3).",
                detail: "SkipDecisionStore.Apply emette best-effort SnLog. Audit trail richiesto per Checkpoint 7. Reversibilità: rimuovere paths da config ripristina lo scan (T923).",
                audience: ReasonAudience.Both);

            // Fail-open: an exception in the large-project hook at cycle close is logged as Warn,
            // and the cycle still completes. Only the Large/Massive fields of runtime_state miss
            // that cycle's update; per the detail, Standard mode bypasses the hook.
            ReasonCatalogV2.AddV2("large_project_cycle_hook_fail_open", ReasonCategory.Diagnostic,
                EventLevel.Warn, "Hook large project fail-open",
                "Il LargeProjectCycleHook ha catturato un'eccezione durante il cycle close (Append throughput, ETA, StopCondition o StateMapper) ma ha continuato fail-open. Il cycle è stato completato normalmente — solo i campi runtime_state Large/Massive non sono stati aggiornati questo cycle.",
                detail: "Standard mode bypass questa via prima di reach hook. Solo Large/Massive può triggerare. PM correzione vincolante #4 Checkpoint 7.");

            // Missing and invalid snapshots both need a person and both name
            // persist_runtime_state. They differ in level: Warn when the file is absent, Error
            // when it exists but cannot be read, with the parse error in the context.
            ReasonCatalogV2.AddV2("runtime_state_missing", ReasonCategory.Snapshot,
                EventLevel.Warn, "Stato non disponibile",
                "Il file runtime_state.json non e' presente: la home non puo' mostrare lo stato vero del sito",
                detail: "snapshot mai scritto (primo boot post-upgrade) o file cancellato",
                actionText: "Apri dettagli progetto",
                requiresHumanAction: true,
                correctionAction: "persist_runtime_state",
                audience: ReasonAudience.Both);

            ReasonCatalogV2.AddV2("runtime_state_invalid", ReasonCategory.Snapshot,
                EventLevel.Error, "Stato corrotto",
                "Il file runtime_state.json esiste ma non e' leggibile: la home non puo' mostrare lo stato vero",
                detail: "vedi context.parse_error",
                actionText: "Apri dettagli progetto",
                requiresHumanAction: true,
                correctionAction: "persist_runtime_state",
                audience: ReasonAudience.Both);

            // Warn with an actionText but no human flag and no audience. A disagreement between
            // snapshot counts and the legacy stores is reported as a diagnostic-only bug signal,
            // as the actionText says.
            ReasonCatalogV2.AddV2("runtime_state_drift_detected", ReasonCategory.Diagnostic,
                EventLevel.Warn, "Snapshot non coerente",
                "Counts dello snapshot diversi dai counts dei legacy stores",
                detail: "vedi context.first_seen_utc, last_seen_utc, count_tuple_hash",
                actionText: "Diagnostic only - bug nel Collector o Deriver");

            // Three checks of the .sha256 sidecar next to the OTA binary. A match is Info. An
            // unreachable or malformed sidecar is Warn, and install still goes ahead if the
            // manifest hash was already validated. A mismatch is the only entry in the catalogue
            // at EventLevel.Critical, and the install is refused.
            ReasonCatalogV2.AddV2("ota_sidecar_match", ReasonCategory.Diagnostic,
                EventLevel.Info, "Sidecar SHA verificato",
                "Sidecar .sha256 del binario OTA coincide col manifest",
                detail: "OTA.cs StartupOTA.Download post-SHA verify LANE 1");

            ReasonCatalogV2.AddV2("ota_sidecar_unreachable", ReasonCategory.Diagnostic,
                EventLevel.Warn, "Sidecar OTA non disponibile",
                "Sidecar .sha256 del binario OTA non scaricabile o malformato (skip graceful per PM A13.4: provider unavailable != prova)",
                detail: "vedi context.sidecar_url, err. NON fail-close: install procede se manifest SHA gia validato.");

            ReasonCatalogV2.AddV2("ota_sidecar_vs_manifest_mismatch", ReasonCategory.Diagnostic,
                EventLevel.Critical, "Sidecar OTA non corrisponde al manifest",
                "Il file .sha256 sibling del binario OTA ha hash diverso da quello dichiarato nel manifest. Segnale di manifest tampered o deploy incoerente. Install rifiutato.",
                detail: "vedi context.manifest_sha_prefix, sidecar_sha_prefix. OTAState.Save FAILED:sidecar_mismatch.",
                actionText: "Contatta supporto: il binario OTA sembra alterato rispetto al manifest atteso.",
                requiresHumanAction: true,
                audience: ReasonAudience.Both);

            // Info level, yet requiresHumanAction is true: an auth.dat with an older schema needs
            // one new OTP login, which the actionText asks for.
            ReasonCatalogV2.AddV2("auth_schema_legacy", ReasonCategory.Diagnostic,
                EventLevel.Info, "Schema autenticazione legacy",
                "L'auth.dat locale ha schema precedente al backend multisession Batch7 (2026-05-07). Re-login OTP one-shot richiesto per allineamento.",
                detail: "AuthClient.NeedsReloginForAuthSchemaBump==true. Marker REQUIRED_AUTH_SCHEMA in AuthClient.",
                actionText: "Per aggiornare la gestione multi-postazione, accedi di nuovo una sola volta.",
                requiresHumanAction: true,
                audience: ReasonAudience.Both);

            // Project deletion as a tombstone flow: requested, then a save attempt, then save ok
            // or save failed. A failed save is queued and later produces pending_retry or
            // pending_retry_success. The details say other PCs receive the tombstone on their next
            // config load, polled at most every 5 minutes.
            ReasonCatalogV2.AddV2("project_delete_requested", ReasonCategory.Diagnostic,
                EventLevel.Info, "Eliminazione progetto richiesta",
                "L'utente ha confermato l'eliminazione di un progetto. Il metodo centralizzato RemoveProjectAndPublishTombstone sta avviando il flusso tombstone account-bound.",
                detail: "vedi context.site, project_id, workstation, was_in_config. Defense-in-depth: cfg.Sites.Remove direct e' bandito da LANE 3.");

            ReasonCatalogV2.AddV2("project_tombstone_save_attempt", ReasonCategory.Diagnostic,
                EventLevel.Info, "Tombstone progetto in invio al server",
                "Il client sta inviando config-save con sites - deleted_site. Il server genera tombstone account-bound + bump registry_version.",
                detail: "vedi context.site, last_seen_registry_version. Backend config-save.php v13.2.43.38 A11.1.");

            ReasonCatalogV2.AddV2("project_tombstone_save_ok", ReasonCategory.Diagnostic,
                EventLevel.Info, "Tombstone progetto salvato sul server",
                "Il server ha accettato il config-save con deletion. registry_version e' stato bumpato. Altri PC dell'account riceveranno il tombstone al prossimo config-load (max 5 minuti per polling).",
                detail: "vedi context.site, registry_version. PendingTombstoneQueue eventualmente svuotata.");

            // Warn, not Error: the local delete has already finished, and the entry is queued in
            // PendingTombstoneQueue, retried on the next poll and at each start. The user is given
            // no action.
            ReasonCatalogV2.AddV2("project_tombstone_save_failed", ReasonCategory.Diagnostic,
                EventLevel.Warn, "Tombstone progetto non ancora salvato",
                "Il config-save al server e' fallito (network/429/server-error). Il delete locale e' stato completato ma il tombstone non e' ancora propagato. La queue persistente provera nuovamente al prossimo polling (5 minuti) e ad ogni avvio.",
                detail: "vedi context.site, err. Entry enqueued in PendingTombstoneQueue.");

            ReasonCatalogV2.AddV2("project_tombstone_pending_retry", ReasonCategory.Diagnostic,
                EventLevel.Warn, "Tombstone progetto in coda di retry",
                "Una entry PendingTombstoneQueue ha provato un retry e fallito di nuovo. retry_attempts incrementato. Il drain riprovera al prossimo polling.",
                detail: "vedi context.site, attempts, err");

            ReasonCatalogV2.AddV2("project_tombstone_pending_retry_success", ReasonCategory.Diagnostic,
                EventLevel.Info, "Tombstone in coda recuperato",
                "Una entry PendingTombstoneQueue precedentemente fallita ha avuto successo al retry. Rimossa dalla queue, registry_version aggiornato.",
                detail: "vedi context.site, attempts");

            // The user-facing side of the same delay: audience Both and an actionText asking the
            // user to wait. The tombstone codes above pass no audience.
            ReasonCatalogV2.AddV2("project_delete_pending_remote_propagation", ReasonCategory.Diagnostic,
                EventLevel.Warn, "Rimozione progetto da propagare",
                "L'eliminazione del progetto e' stata applicata localmente ma il server non ha ancora confermato. Il tombstone verra propagato al prossimo polling (max 5 minuti) o al prossimo avvio.",
                detail: "vedi context.site, queued_for_retry=true. UI puo mostrare badge informativo.",
                actionText: "Attendi: la propagazione avviene automaticamente.",
                audience: ReasonAudience.Both);

            // Info: the local session is cleared because auth.dat held remember_me=false, and the
            // explanation says the next start asks for an OTP login.
            ReasonCatalogV2.AddV2("auth_dat_legacy_remember_me_false", ReasonCategory.Diagnostic,
                EventLevel.Info, "Sessione locale rimossa (rimani connesso disabilitato)",
                "Il file auth.dat conteneva remember_me=false (residuo del bug pre-A12.2). Pulito per onorare l'intenzione utente di non rimanere connesso. Al prossimo avvio sara' richiesto OTP login.",
                detail: "AuthClient.TryRestoreSession A12.2 gate. Vedi user_id_short, action=clear_local_session_force_otp.");

            // The first of two guards that keep the local project list when the server reply looks
            // wrong. This one covers a reply that fails validation: a version going backwards, a
            // missing user_id or corrupt JSON. The next covers a reply with 0 projects while local
            // ones exist. In both cases the list is kept and the load retried on the next cycle.
            ReasonCatalogV2.AddV2("lkg_validation_failed", ReasonCategory.Diagnostic,
                EventLevel.Warn, "Risposta server progetti non affidabile",
                "Il config-load del server non ha superato la validazione (versione regressiva, user_id mancante, oppure JSON corrotto). La lista locale e' stata preservata per non sparire intermittente.",
                detail: "GalsaTra.LoadRemoteConfig LastKnownGoodRegistry.Validate gate. Vedi reason, diagnostic, preserved_site_count.",
                actionText: "Riprova al prossimo ciclo; controllare /api/config-load.php response.");

            ReasonCatalogV2.AddV2("lkg_suspiciously_empty", ReasonCategory.Diagnostic,
                EventLevel.Warn, "Server progetti vuoto inatteso, lista locale preservata",
                "Il server ha risposto con 0 progetti ma localmente ne erano presenti. Considerato transient/parziale: la lista progetti non viene cancellata. Riprovo automaticamente al prossimo ciclo.",
                detail: "GalsaTra.LoadRemoteConfig LastKnownGoodRegistry.IsSuspiciouslyEmpty gate. Vedi received_site_count, previous_site_count.",
                actionText: "Riprovare config-load; se persiste, indagare backend.");

            // Fetching the favicon over HTTPS from the project domain is step 4 of a fallback
            // chain. A failure is only Info, because the UI shows a placeholder until another
            // source supplies the icon.
            ReasonCatalogV2.AddV2("favicon_http_fetch_ok", ReasonCategory.Diagnostic,
                EventLevel.Info, "Favicon scaricata da dominio",
                "Il client ha scaricato la favicon dal dominio del progetto e l'ha salvata in projects/<site>/.sync/favicon.ico (PM-spec A14).",
                detail: "ProjectMetadataStore.PromoteToProjectMetadata fallback chain step 4 (HTTPS GET favicon.ico).");

            ReasonCatalogV2.AddV2("favicon_http_fetch_fail", ReasonCategory.Diagnostic,
                EventLevel.Info, "Favicon non disponibile dal dominio",
                "Il client non e' riuscito a scaricare la favicon dal dominio. UI mostrera' placeholder finche' la favicon non sara' scaricata via FTP dal .sync/ remoto o tramite altre fonti.",
                detail: "ProjectMetadataStore.PromoteToProjectMetadata HTTPS fetch fallita (404 / timeout / network).");

            // Adding a project to the account: success is Info, failure is Warn with an
            // actionText. On failure the project stays on this PC but is not passed on to the
            // account's other PCs.
            ReasonCatalogV2.AddV2("add_project_ok", ReasonCategory.Diagnostic,
                EventLevel.Info, "Progetto aggiunto, propagazione account avviata",
                "Il client ha registrato il nuovo progetto sull'account remoto (action=add_project). Gli altri PC dell'account riceveranno la lista aggiornata al prossimo config-load.",
                detail: "AuthClient.AddProjectConfig success. Vedi site, registry_version_base, code.");

            ReasonCatalogV2.AddV2("add_project_fail", ReasonCategory.Diagnostic,
                EventLevel.Warn, "Propagazione progetto fallita",
                "Il server non ha accettato l'add_project (stale registry, tombstone esistente, network). Il progetto rimane sul PC corrente ma non e' propagato agli altri PC dell'account.",
                detail: "AuthClient.AddProjectConfig fail. Vedi http, code, registry_version_base.",
                actionText: "Verificare connettivita'; eventualmente LoadRemoteConfig + retry add_project.");

            // Anti-flicker entries for the project list. This one, rebuild_non_destructive_hold
            // and field_blocked_empty_project_render all describe a render that would have emptied
            // the list and was held back. Their details name the counts to compare, such as
            // snapshot_size and cfg_sites_count, to find which path tried to empty it.
            ReasonCatalogV2.AddV2("project_list_flicker_prevented", ReasonCategory.Diagnostic,
                EventLevel.Warn, "Lista progetti preservata da transient empty",
                "La scheda Progetti stava per essere svuotata da una mutation transient di cfg.Sites. Il StableProjectListSnapshot ha intercettato la situazione: UI preservata invariata, snapshot last-known-good usato come fonte di verita'. Riprovo Rebuild() dopo la prossima fetch valida.",
                detail: "GalsaTra.Rebuild StableProjectListSnapshot.DecideRenderSource → UseSnapshotPreventFlicker. Vedi snapshot_size, consecutive_empty_rebuilds, total_flicker_preventions.",
                actionText: "Verificare LoadRemoteConfig stability; eventualmente forensics su path che svuota cfg.Sites senza explicit reset.");

            // A sticky local tombstone wins over a remote "active" entry. A project the user
            // deleted on this PC is not brought back by a server reply that still lists it as
            // active.
            ReasonCatalogV2.AddV2("remote_active_ignored_local_tombstone", ReasonCategory.Diagnostic,
                EventLevel.Warn, "Progetto remoto ignorato (tombstone locale sticky)",
                "Il server ha incluso un progetto come 'active' nel config-load, ma il client ha un sticky tombstone locale per quel progetto (delete intent esplicito). PM regola: local sticky tombstone vince su stale remote active. Il progetto NON viene risuscitato.",
                detail: "GalsaTra.LoadRemoteConfig ProjectRegistryStore.IsTombstoned gate. Vedi site, expected status=deleted.",
                actionText: "Nessuna azione: comportamento PM-spec voluto. Server probabilmente aveva snapshot vecchia.");

            ReasonCatalogV2.AddV2("rebuild_non_destructive_hold", ReasonCategory.Diagnostic,
                EventLevel.Warn, "Lista progetti preservata (registry filter inconsistency)",
                "Rebuild() ha calcolato fl.Count=0 (nessun visibleEntry da registry) ma cfg.Sites contiene progetti noti. Comportamento defensive: NON svuotare UI. Probabile causa: registry filter EXCLUDED tutti i progetti perche' tutti pending_delete/deleted (= delete server-side mai confermato → LANE 9 DataInt fix + drain refresh resolve).",
                detail: "GalsaTra.Rebuild atomic swap defense-in-depth. Vedi fl_count, cfg_sites_count, snapshot_count, render_source_decision.",
                actionText: "Verificare DrainPendingTombstoneQueue + DataInt parsing; eventualmente refresh registry da /api/projects/list.php.");

            // Lists the conditions for a stuck state, any one of which starts recovery:
            // registry_version 0 with entries, pending tombstones retried more than 5 times, or no
            // visible entries. The detail says the routine runs only when DetectStuckState returns
            // true, so a second run on a recovered state changes nothing.
            ReasonCatalogV2.AddV2("startup_recovery_complete", ReasonCategory.Diagnostic,
                EventLevel.Info, "Recovery automatica da stato bloccato completata",
                "StartupRecoveryFromStuckState.Run ha rilevato local state contaminato (registry_version=0 con entries, pending_tombstones retry>5, OR tutti gli entries non-visible) + ha fetchato authoritative state via /api/projects/list.php + sostituito local pending_delete per progetti cloud-active + archiviato pending_tombstones già risolte cloud-side + ricostruito UI senza richiedere logout.",
                detail: "Idempotente: gira solo se DetectStuckState ritorna true. Vedi cloud_registry_version, seeded, cleared_pending_delete, archived_tombstones nel context.",
                actionText: "Nessuna azione richiesta: routine automatica post-login / post-session-restore.");

            // Cloud-first hydration at boot. On success, per the explanation, the project list is
            // filled without waiting for the 10 second poller. The next entry is the failure case,
            // where the last good local cache is shown and the poller retries.
            ReasonCatalogV2.AddV2("cloud_registry_hydrated", ReasonCategory.Diagnostic,
                EventLevel.Info, "Registro progetti cloud-materializzato all'avvio",
                "CloudProjectRegistryHydrator ha fetchato /api/projects/list.php e ha applicato la response al ProjectRegistryStore (ReplaceFromCloud). UI Progetti popolata immediatamente senza dipendere dal poller a 10s. PM mandate LANE 9.2: cloud-prima → locale-poi.",
                detail: "Vedi cloud_registry_version, cloud_active_count, cloud_deleted_count, seeded, restored_pending_delete nel context. trigger=session_restored o fresh_otp_login.",
                actionText: "Nessuna azione richiesta: idratazione automatica al boot autenticato.");

            ReasonCatalogV2.AddV2("cloud_registry_unreachable", ReasonCategory.Diagnostic,
                EventLevel.Warn, "Registro cloud temporaneamente non verificato",
                "Hydrator non ha potuto fetchare /api/projects/list.php al boot. Possibili cause: network down, server overload, transport timeout. Comportamento: keep last good cache locale come vista temporanea; il poller riprova periodicamente; banner UI informativo all'utente.",
                detail: "Vedi trigger + notes (eventuale exception). Self-healing: il poller a 10s ritenterà.",
                actionText: "Verificare connettività network; il client riprova automaticamente.");

            // The explanation lists the only two ways the project tab may be emptied: an explicit
            // logout, or a verified cloud zero together with an empty cache. Every other source of
            // an empty render is blocked and logged here.
            ReasonCatalogV2.AddV2("field_blocked_empty_project_render", ReasonCategory.Diagnostic,
                EventLevel.Warn, "Render scheda Progetti vuoto BLOCCATO (defense-in-depth)",
                "Rebuild() avrebbe svuotato la scheda Progetti, MA il blocker ha intercettato e preservato la UI precedente. PM mandate LANE 9.3: la scheda Progetti non può essere svuotata da LoadRemoteConfig/sync cycle/heartbeat/poller transient failure/empty events/registry parse failure/cfg.Sites mismatch/FTP sync status refresh. Può essere svuotata solo da logout esplicito o cloud verified zero+cache zero.",
                detail: "Vedi caller stack + cfg_sites_count + snapshot_count + registry_active_count + last_seen_registry_version nel context per identificare il path che ha tentato lo svuotamento.",
                actionText: "Nessuna azione richiesta: defense-in-depth blocca runtime empty render.");

            // A trace at Info with no action, one per rebuild, carrying the caller stack, the
            // thread id and the card counts before and after. An unexpected drop from, say, 4
            // cards to 0 can then be tied to the call that caused it.
            ReasonCatalogV2.AddV2("project_ui_mutation_trace", ReasonCategory.Diagnostic,
                EventLevel.Info, "Trace mutazione lista progetti",
                "Diagnostica forensic: cattura ogni Rebuild() della scheda Progetti con caller stack (top 5 frames), managed thread id, before/after card counts, cloud_active_count, local_registry_visible_count, cfg_sites_count, render_source (ProjectRegistryStore o cfg.Sites), reason, stack_marker. Usato per identificare path runtime che mutano la UI.",
                detail: "Filtrabile via admin-tail per analizzare PROJECT_UI_MUTATION_TRACE events. Confronta before/after counts per detect svuotamenti runtime.",
                actionText: "Nessuna azione: trace puramente diagnostico.");

            // States the limits on LoadRemoteConfig: it may update site credentials and schedule,
            // but must not change card visibility, create tombstones or force a rebuild. The
            // detail expects tombstone_applied_count to stay at 0 when the user is authenticated.
            ReasonCatalogV2.AddV2("load_remote_config_credentials_only", ReasonCategory.Diagnostic,
                EventLevel.Info, "LoadRemoteConfig completato (solo credenziali, no UI mutation)",
                "PM mandate LANE 9.3: LoadRemoteConfig() è declassed — può aggiornare cfg.Sites credentials (host/port/user/password/folder/schedule) MA NON deve modificare card visibility, NON deve creare tombstone, NON deve forzare Rebuild. Cloud /api/projects/* endpoints sono l'unico path autoritativo per lifecycle.",
                detail: "Vedi remote_sites_count + tombstone_applied_count (always 0 quando authenticated). LANE9_3 LRC_FINAL_DECOMMISSION log marker confirma.",
                actionText: "Nessuna azione: behavior corretto post-LANE-9.3.");

            // Info: the OTA binary came from the secondary mirror after the primary returned HTTP
            // 429, a timeout or a 5xx. The context holds both URLs, so how often the fallback is
            // used can be tracked.
            ReasonCatalogV2.AddV2("ota_download_mirror_fallback", ReasonCategory.Diagnostic,
                EventLevel.Info, "Download OTA via mirror alternativo (Aruba primary throttled)",
                "Il binary OTA non è stato scaricato da Aruba primary (download_url) per HTTP 429/timeout/5xx. Defense-in-depth: download chain ha automaticamente fallback a SecondaryUrl (Cloudflare Pages mirror). Behavior PM-mandate LANE 9.3: binary primary = mirror, Aruba = fallback per resilience.",
                detail: "Vedi primary_url + mirror_url nel context. Telemetria: monitora frequenza fallback per ottimizzare future deploy se Aruba persistentemente throttled.",
                actionText: "Nessuna azione utente: download riuscito via mirror.");

            // Restoring a tombstoned project moves it from deleted to active and bumps
            // registry_version. Per the explanation, other PCs learn of it through the events
            // poller within about 10 seconds. wizard_restore_required, next, is the path that asks
            // the user before calling the restore.
            ReasonCatalogV2.AddV2("project_restored", ReasonCategory.Diagnostic,
                EventLevel.Info, "Progetto ripristinato (deleted→active)",
                "Un progetto precedentemente tombstoned è stato esplicitamente ripristinato dall'utente via /api/projects/restore.php. Server transitiona projects[X].status da 'deleted' a 'active', bump registry_version, emit event project_restored per propagazione cross-PC. PC A vede card subito dopo ACK; PC B riceve event entro 10s via poller events/list.",
                detail: "Vedi site + registry_version nel context. PROJECT_RESTORE_USER_DECLINED log marker se utente clicca No al prompt.",
                actionText: "Nessuna azione: ripristino completato correttamente.");

            // The wizard case: an add that returns HTTP 410 for a tombstoned project must not be
            // taken as success. The user is asked whether to restore the project; a refusal is
            // logged and creates no card.
            ReasonCatalogV2.AddV2("wizard_restore_required", ReasonCategory.Diagnostic,
                EventLevel.Warn, "Wizard ha intercettato tombstone — prompt ripristino mostrato",
                "Mario field .54: ricreazione di un progetto (www.example.test) via Wizard → wizard chiudeva con redirect lista senza card visibile. Root cause: add.php restituiva HTTP 410 PROJECT_TOMBSTONED (anti-resurrection LANE 9.0) ma client trattava risposta come success silenzioso. Fix LANE 9.5: Wizard detect 410 → prompt 'Il progetto esiste come eliminato. Vuoi ripristinarlo?' → su confirm chiama ProjectsRestore + MarkActive; su decline log + no-op (no card creata).",
                detail: "Vedi site nel context. PROJECT_ADD_TOMBSTONED_DETECTED log marker; segui con PROJECT_RESTORE (success) o PROJECT_RESTORE_USER_DECLINED (decline).",
                actionText: "Nessuna azione: comportamento atteso post-LANE-9.5.");

            // The explanation works out the load behind the 6 hour cadence: one check every 60
            // seconds from 2 PCs is 2 checks a minute, and 2 × 60 × 24 = 2880 requests a day. The
            // detail expects next_check_ms near 21600000, which is 6 × 3600 × 1000 milliseconds.
            ReasonCatalogV2.AddV2("ota_steady_state_6h_schedule", ReasonCategory.Diagnostic,
                EventLevel.Info, "OTA cadence steady-state 6 ore (anti-saturation Aruba)",
                "Mario field .54: 2 PC accesi simultaneamente → page Aggiornamenti mostra 'Server temporaneamente saturo'. Root cause: cadenza 60s × 2 PC × 60min × 24h = 2880 req/giorno per /api/ota/version.php; Aruba shared rate-limit ~600 req/hour per IP → saturation in minuti. Fix LANE 9.5 (PM mandate 2026-05-15): OTA non è core sync, non deve polling frequente. Startup check resta; periodic check normale = 6 ore; manual check con backoff; failure backoff = 5m/15m/30m/60m preserved.",
                detail: "Vedi next_check_ms nel context (deve essere ~21600000 = 6h). LANE9_5 OTA_STEADY_STATE_SCHEDULE log marker emesso ad ogni reschedule.",
                actionText: "Nessuna azione: scheduling corretto post-LANE-9.5.");

            // Feedback for the developer left by an agent at session end. The explanation says it
            // goes to the developer channel rather than to the project's user timeline, and that
            // it is input, not an error.
            ReasonCatalogV2.AddV2("agent_session_end_dev_feedback", ReasonCategory.Diagnostic,
                EventLevel.Info, "Agent ha lasciato feedback per lo sviluppatore a fine sessione",
                "A END (finish_session) un agente può allegare 'feedback' — un suggerimento di miglioramento per lo sviluppatore GalsaTra (un attrito incontrato, una capacità mancante, un'istruzione poco chiara). È instradato al canale DEV (log ingest + evento coord), NON mostrato sulla timeline utente del progetto. Emesso da AgentControlBridge.RecordDevFeedback dopo un finish_session con campo feedback non vuoto.",
                detail: "Vedi site + agent nel context; il testo è nel campo 'feedback'. Non è un errore: è input prodotto dall'uso reale dell'agente.",
                actionText: "Nessuna azione: feedback raccolto per migliorare il prodotto.");

            // Resume from suspend or hibernation. Per the explanation, transient ERROR and
            // CRITICAL events are downgraded to WARN for the 120 seconds after resume. In the app,
            // background work also stays quiet for those 120 seconds, plus the wait for the
            // network, then runs one staggered round.
            ReasonCatalogV2.AddV2("power_mode_resume", ReasonCategory.Diagnostic,
                EventLevel.Info, "Sistema ripreso da sospensione/ibernazione",
                "PowerEventTracker ha ricevuto la ripresa: nella build WinForms da SystemEvents.PowerModeChanged=Resume, nell'app (dalla .91, Windows e macOS) dalla piattaforma tramite ShellBackgroundService (powrprof su Windows, NSWorkspaceDidWakeNotification sul Mac, o i due orologi di ripiego). SnLog declassa errori transienti (ERROR/CRITICAL→WARN) nella finestra di 120s post-resume (eventi critici mai declassati); nell'app, dentro l'account, i lavori di fondo restano in quiete per quei 120 s (piu' l'attesa della rete) e poi fanno un solo giro scaglionato.",
                detail: "Vedi utc, resume_count e sleep_duration_s nel context.",
                actionText: "Nessuna azione.");

            // Suspend is Info, and the pauses in network and scheduler that follow it are
            // expected. With the two fallback clocks, the explanation says this event only arrives
            // after wake, together with the resume, carrying an estimated time.
            ReasonCatalogV2.AddV2("power_mode_suspend", ReasonCategory.Diagnostic,
                EventLevel.Info, "Sistema in sospensione/ibernazione",
                "PowerEventTracker ha ricevuto la sospensione: nella build WinForms da SystemEvents.PowerModeChanged=Suspend, nell'app (dalla .91) dalla piattaforma (powrprof su Windows, NSWorkspaceWillSleepNotification sul Mac). Il PC sta entrando in sleep; le pause di rete/scheduler che seguono sono attese. Con i due orologi di ripiego del Mac arriva DOPO il risveglio, insieme alla ripresa, con l'ora stimata.",
                detail: null,
                actionText: "Nessuna azione.");

            // Applies to one build only. The explanation says the other build does not emit this
            // event and logs POWER_EVENTS on/off instead.
            ReasonCatalogV2.AddV2("subscribed_at_init", ReasonCategory.Diagnostic,
                EventLevel.Info, "PowerEventTracker sottoscritto a init",
                "Solo la build WinForms: sottoscrizione a SystemEvents.PowerModeChanged al bootstrap (PowerEventTracker.Init), per tracciare resume/suspend. Nell'app (dalla .91) questo evento non c'e': la sorgente la avvia ShellBackgroundService e il log dice POWER_EVENTS on/off.",
                detail: null,
                actionText: "Nessuna azione.");

            // OTA check and download outcomes. A newer version found is Info, and so is a download
            // whose SHA-256 matches the manifest. A mismatch is Warn: the file is rejected and
            // retried at the next check, unlike the sidecar mismatch above, which is Critical.
            ReasonCatalogV2.AddV2("ota_check_available", ReasonCategory.Diagnostic,
                EventLevel.Info, "OTA: versione piu' recente disponibile",
                "Il check OTA (version.php/version.json) ha rilevato una current_version superiore a quella installata.",
                detail: "Vedi current_version/installed nel context.",
                actionText: "Nessuna azione: l'update viene proposto/applicato secondo policy.");

            ReasonCatalogV2.AddV2("ota_download_success", ReasonCategory.Diagnostic,
                EventLevel.Info, "OTA: download bare-exe riuscito + SHA verificato",
                "Il bare GalsaTra.exe e' stato scaricato e lo SHA-256 combacia col manifest (anti-brick).",
                detail: null,
                actionText: "Nessuna azione: pronto per l'apply.");

            ReasonCatalogV2.AddV2("ota_download_failed_hash", ReasonCategory.Diagnostic,
                EventLevel.Warn, "OTA: SHA del download non combacia — scartato",
                "Lo SHA-256 del bare-exe scaricato non corrisponde al manifest: il file e' RIFIUTATO (protezione anti-brick). L'update non procede; si ritenta al prossimo check.",
                detail: "Vedi expected/got sha nel context.",
                actionText: "Nessuna azione: ritento automatico; se persiste, mirror/cache stale.");

            // Log retention: a purge is Info. A purge that could not finish because of I/O or a
            // lock is Warn, described as not critical, and retried in the next cycle.
            ReasonCatalogV2.AddV2("log_retention_purged", ReasonCategory.Diagnostic,
                EventLevel.Info, "Retention log: file vecchi eliminati",
                "SnLogRetention ha eliminato i file di log oltre la finestra di retention.",
                detail: null,
                actionText: "Nessuna azione.");

            ReasonCatalogV2.AddV2("log_retention_degraded", ReasonCategory.Diagnostic,
                EventLevel.Warn, "Retention log: pulizia non completata (degradato)",
                "SnLogRetention non ha potuto completare la pulizia (I/O/lock). Non critico; si ritenta al ciclo successivo.",
                detail: null,
                actionText: "Nessuna azione: ritento automatico.");

            // A clean exit on shutdown or logoff, as opposed to the unclean end found at the next
            // start. The second is Warn and is followed by automatic reconciliation, as is a stale
            // journal found at start-up.
            ReasonCatalogV2.AddV2("system_shutdown", ReasonCategory.Diagnostic,
                EventLevel.Info, "Shutdown/logoff Windows — uscita pulita",
                "GalsaTra esce immediatamente e pulito su shutdown/logoff (niente prompt che blocca lo spegnimento).",
                detail: null,
                actionText: "Nessuna azione.");

            ReasonCatalogV2.AddV2("unclean_shutdown_detected", ReasonCategory.Diagnostic,
                EventLevel.Warn, "Sessione precedente terminata in modo non pulito",
                "Allo startup e' stato rilevato che la sessione precedente non e' uscita pulita (crash/kill). Lo stato viene riconciliato.",
                detail: null,
                actionText: "Nessuna azione: riconciliazione automatica.");

            ReasonCatalogV2.AddV2("stale_journal_detected_at_startup", ReasonCategory.Diagnostic,
                EventLevel.Warn, "Journal stale rilevato allo startup",
                "Un journal residuo/incoerente e' stato rilevato all'avvio e gestito (non blocca l'osservazione).",
                detail: null,
                actionText: "Nessuna azione.");

            ReasonCatalogV2.AddV2("user_close_during_login", ReasonCategory.Diagnostic,
                EventLevel.Info, "Utente ha chiuso la finestra durante il login",
                "La finestra e' stata chiusa mentre il flusso di login/OTP era in corso.",
                detail: null,
                actionText: "Nessuna azione.");

            // Install id drift. The same id seen on more than one machine is Warn, since a copied
            // folder can duplicate an installation. Regenerating the id after a machine change is
            // Info.
            ReasonCatalogV2.AddV2("install_id_observed_on_multiple_machines", ReasonCategory.Diagnostic,
                EventLevel.Warn, "Install id visto su piu' macchine (drift da clone/copia)",
                "Lo stesso install id e' comparso su >1 macchina (cartella copiata/clonata). Puo' indicare un'installazione duplicata.",
                detail: null,
                actionText: "Nessuna azione automatica; l'install id viene rigenerato se necessario.");

            ReasonCatalogV2.AddV2("install_id_regenerated_after_machine_drift", ReasonCategory.Diagnostic,
                EventLevel.Info, "Install id rigenerato dopo drift macchina",
                "Rilevato un cambio di macchina/hardware: l'install id e' stato rigenerato per mantenere l'identita' per-macchina.",
                detail: null,
                actionText: "Nessuna azione.");

            // The quarantine cycle for a file that keeps failing: quarantined (Warn), released
            // when the file changes locally (local_file_changed, Info), and old records pruned.
            // Retries resume only after a change, which stops a flood of retries on an unchanged
            // file.
            ReasonCatalogV2.AddV2("file_quarantined", ReasonCategory.Diagnostic,
                EventLevel.Warn, "File messo in quarantena (fallimenti ripetuti)",
                "Un file che ha fallito ripetutamente e' stato messo in quarantena (PersistentFailureQuarantine) per fermare il flood di retry; verra' ritentato quando cambia.",
                detail: "Vedi path nel context.",
                actionText: "Nessuna azione: ritento alla modifica del file.");

            ReasonCatalogV2.AddV2("local_file_changed", ReasonCategory.Diagnostic,
                EventLevel.Info, "File in quarantena modificato localmente — ri-eleggibile",
                "Un file in quarantena e' cambiato localmente: esce dalla quarantena ed e' di nuovo eleggibile al processing.",
                detail: null,
                actionText: "Nessuna azione.");

            ReasonCatalogV2.AddV2("pfq_aged_records_pruned", ReasonCategory.Diagnostic,
                EventLevel.Info, "Record di quarantena obsoleti eliminati",
                "Record di quarantena troppo vecchi sono stati eliminati (manutenzione PersistentFailureQuarantine).",
                detail: null,
                actionText: "Nessuna azione.");

            // Plain user-facing states at Info with no action: aligned_clean, pending_first_sync,
            // first_sync_in_progress and waiting_next_cycle, plus sync_massive_per_file for
            // Large/Massive projects.
            ReasonCatalogV2.AddV2("aligned_clean", ReasonCategory.Diagnostic,
                EventLevel.Info, "Progetto allineato e pulito",
                "Stato user-facing: il progetto e' allineato col cloud, nessuna modifica in sospeso.",
                detail: null,
                actionText: "Nessuna azione.");

            ReasonCatalogV2.AddV2("pending_first_sync", ReasonCategory.Diagnostic,
                EventLevel.Info, "In attesa della prima osservazione/sync",
                "Stato user-facing: il progetto attende la prima osservazione/sync (bootstrap non ancora completato).",
                detail: null,
                actionText: "Nessuna azione.");

            ReasonCatalogV2.AddV2("first_sync_in_progress", ReasonCategory.Diagnostic,
                EventLevel.Info, "Prima osservazione/sync in corso",
                "Stato user-facing: la prima osservazione/sync del progetto e' in corso.",
                detail: null,
                actionText: "Nessuna azione.");

            ReasonCatalogV2.AddV2("waiting_next_cycle", ReasonCategory.Diagnostic,
                EventLevel.Info, "In attesa del prossimo ciclo",
                "Stato user-facing: idle, in attesa del prossimo ciclo di osservazione schedulato.",
                detail: null,
                actionText: "Nessuna azione.");

            ReasonCatalogV2.AddV2("sync_massive_per_file", ReasonCategory.Diagnostic,
                EventLevel.Info, "Sincronizzazione massiva (progresso per-file)",
                "Stato user-facing per progetti Large/Massive: sincronizzazione massiva in corso con progresso per-file.",
                detail: null,
                actionText: "Nessuna azione.");

            // Warn with requiresHumanAction but no audience, like site_credentials_missing and
            // sites_with_host_but_no_password below.
            ReasonCatalogV2.AddV2("bootstrap_needs_review", ReasonCategory.Diagnostic,
                EventLevel.Warn, "Bootstrap richiede revisione utente",
                "Il gate di preflight del bootstrap ha classificato il progetto come da rivedere (operativo incompleto/unsafe) prima di azioni di massa.",
                detail: null,
                actionText: "Rivedi lo stato del progetto prima di procedere.",
                requiresHumanAction: true);

            // Two wipes of stale local registry state: one for contaminated legacy state, one
            // forced on the first login after a migration. Both restart from the cloud as the
            // authority.
            ReasonCatalogV2.AddV2("legacy_contamination_safe_wipe", ReasonCategory.Diagnostic,
                EventLevel.Warn, "Wipe sicuro di stato locale legacy contaminato",
                "Rilevato stato locale legacy/contaminato (pre-cutover account-registry); pulizia sicura applicata.",
                detail: null,
                actionText: "Nessuna azione.");

            ReasonCatalogV2.AddV2("first_login_post_94_force_wipe", ReasonCategory.Diagnostic,
                EventLevel.Info, "Primo login post-.94: wipe forzato dello stato locale",
                "Al primo login dopo la migrazione .94, lo stato registry locale viene azzerato per ripartire dal cloud autoritativo.",
                detail: null,
                actionText: "Nessuna azione.");

            // Vault entries: a backfill of a local FTP credential, and
            // credential_uploaded_to_vault, whose explanation says the credential is encrypted
            // before it is stored.
            ReasonCatalogV2.AddV2("vault_auto_backfill", ReasonCategory.Diagnostic,
                EventLevel.Info, "Backfill automatico credenziale nel vault",
                "Una credenziale FTP locale e' stata caricata (backfill) nel vault cloud per abilitare l'esecutore credential-free.",
                detail: null,
                actionText: "Nessuna azione.");

            // Missing credentials need a person: a site with no usable credentials either locally
            // or in the vault, and, next, sites with a host but no password. Both set
            // requiresHumanAction and an actionText.
            ReasonCatalogV2.AddV2("site_credentials_missing", ReasonCategory.Diagnostic,
                EventLevel.Warn, "Credenziali sito mancanti",
                "Un progetto configurato non ha credenziali utilizzabili (ne' locali ne' nel vault) per l'osservazione cloud.",
                detail: "Vedi site nel context.",
                actionText: "Riconfigura le credenziali FTP del progetto.",
                requiresHumanAction: true);

            ReasonCatalogV2.AddV2("sites_with_host_but_no_password", ReasonCategory.Diagnostic,
                EventLevel.Warn, "Siti con host ma senza password",
                "Uno o piu' progetti hanno host FTP configurato ma nessuna password (locale o vault).",
                detail: null,
                actionText: "Reinserisci la password del progetto.",
                requiresHumanAction: true);

            ReasonCatalogV2.AddV2("ro_root_on_shared_aruba_account", ReasonCategory.Diagnostic,
                EventLevel.Warn, "Root read-only su account Aruba condiviso",
                "La root FTP risulta read-only sull'account condiviso Aruba; alcune operazioni di scrittura non sono possibili.",
                detail: null,
                actionText: "Verifica i permessi/perimetro della root configurata.");

            // Per-user guards. A change of logged-in user on this PC, and later a server-resolved
            // user id that differs from the bearer's, both keep per-user state from being applied
            // to the wrong user.
            ReasonCatalogV2.AddV2("user_id_changed_on_local_pc", ReasonCategory.Diagnostic,
                EventLevel.Warn, "User id cambiato sul PC locale",
                "L'utente loggato e' cambiato su questo PC; lo stato per-utente viene riconciliato (privacy multi-utente).",
                detail: null,
                actionText: "Nessuna azione.");

            // Count checks that protect the local list: the cloud returns 0 active while the local
            // list is not empty; the local list shows fewer than the cloud's active count; parsing
            // yields fewer than the server's declared active count. Each is Warn without human
            // action and waits for the next poll or a retry.
            ReasonCatalogV2.AddV2("cloud_returned_zero_active_but_local_nonempty", ReasonCategory.Diagnostic,
                EventLevel.Warn, "Cloud 0 progetti attivi ma locale non vuoto",
                "Il cloud ha restituito zero progetti attivi mentre il registry locale ne ha: si preserva il locale (no flicker/scomparsa) finche' non verificato.",
                detail: null,
                actionText: "Nessuna azione: guardia anti-flicker.");

            ReasonCatalogV2.AddV2("local_visible_fewer_than_cloud_active", ReasonCategory.Diagnostic,
                EventLevel.Warn, "Progetti visibili locali < attivi cloud",
                "Meno progetti visibili in locale rispetto agli attivi sul cloud: possibile applicazione registry incompleta.",
                detail: null,
                actionText: "Nessuna azione: riconciliazione al prossimo poll.");

            ReasonCatalogV2.AddV2("parsed_fewer_than_server_active_count", ReasonCategory.Diagnostic,
                EventLevel.Warn, "Parsati meno progetti del conteggio attivi server",
                "Il parsing della lista progetti ha prodotto meno elementi del count attivo dichiarato dal server (risposta troncata?).",
                detail: null,
                actionText: "Nessuna azione: fallback list.php / retry.");

            ReasonCatalogV2.AddV2("transient_download_failure_no_block", ReasonCategory.Diagnostic,
                EventLevel.Info, "Download fallito transitorio — non bloccante",
                "Un download e' fallito in modo transitorio; non blocca il ciclo (si ritenta).",
                detail: null,
                actionText: "Nessuna azione.");

            // DPI and display events: a DPI message received, a task panel reflow after a DPI or
            // display settings change, and the handler subscription at handle creation. All are
            // Info with no action.
            ReasonCatalogV2.AddV2("wm_dpi_message_received", ReasonCategory.Diagnostic,
                EventLevel.Info, "Messaggio WM_DPI ricevuto",
                "Ricevuto un messaggio Windows DPI (cambio scala/monitor).",
                detail: null,
                actionText: "Nessuna azione.");

            ReasonCatalogV2.AddV2("wm_dpichanged_taskp_reflow", ReasonCategory.Diagnostic,
                EventLevel.Info, "WM_DPICHANGED: reflow pannello task",
                "Cambio DPI: il pannello task viene rilayoutato per la nuova scala.",
                detail: null,
                actionText: "Nessuna azione.");

            ReasonCatalogV2.AddV2("display_settings_changed_taskp_reflow", ReasonCategory.Diagnostic,
                EventLevel.Info, "Cambio impostazioni schermo: reflow pannello task",
                "Le impostazioni schermo sono cambiate: reflow del pannello task.",
                detail: null,
                actionText: "Nessuna azione.");

            ReasonCatalogV2.AddV2("dpi_handler_subscribed_at_handle_created", ReasonCategory.Diagnostic,
                EventLevel.Info, "Handler DPI sottoscritto a HandleCreated",
                "L'handler degli eventi DPI e' stato sottoscritto alla creazione dell'handle della finestra.",
                detail: null,
                actionText: "Nessuna azione.");

            // Escalation of the layout watchdog. Zero-size or orphaned panels are Warn and get an
            // automatic reflow or re-mount. Repeated reflow failures, N consecutive invoke
            // timeouts and exhausted reflow attempts escalate to the emergency panel.
            // task_panel_back_to_renderable closes the episode.
            ReasonCatalogV2.AddV2("page_panel_collapsed_zero_size", ReasonCategory.Diagnostic,
                EventLevel.Warn, "Pannello pagina collassato a dimensione zero",
                "Un pannello di pagina e' risultato a dimensione 0 (layout degenerato); il watchdog layout interviene.",
                detail: null,
                actionText: "Nessuna azione: reflow automatico.");

            ReasonCatalogV2.AddV2("task_panel_collapsed_zero_size", ReasonCategory.Diagnostic,
                EventLevel.Warn, "Pannello task collassato a dimensione zero",
                "Il pannello task e' risultato a dimensione 0 (layout degenerato); il watchdog layout interviene.",
                detail: null,
                actionText: "Nessuna azione: reflow automatico.");

            ReasonCatalogV2.AddV2("task_panel_orphan_no_parent", ReasonCategory.Diagnostic,
                EventLevel.Warn, "Pannello task orfano (nessun parent)",
                "Il pannello task non ha un parent valido (gerarchia controlli degenerata); il watchdog layout interviene.",
                detail: null,
                actionText: "Nessuna azione: re-mount automatico.");

            ReasonCatalogV2.AddV2("layout_reflow_repeatedly_failed", ReasonCategory.Diagnostic,
                EventLevel.Warn, "Reflow layout fallito ripetutamente",
                "Tentativi ripetuti di reflow del layout non sono riusciti; escalation al pannello d'emergenza.",
                detail: null,
                actionText: "Nessuna azione: EmergencyPanel.");

            ReasonCatalogV2.AddV2("consecutive_invoke_timeouts_threshold_reached", ReasonCategory.Diagnostic,
                EventLevel.Warn, "Soglia di invoke-timeout consecutivi raggiunta",
                "Il watchdog layout (ThreadPool) ha registrato N BeginInvoke andati in timeout: la UI thread e' probabilmente degradata.",
                detail: null,
                actionText: "Nessuna azione: diagnostica + escalation.");

            ReasonCatalogV2.AddV2("reflow_attempts_exhausted", ReasonCategory.Diagnostic,
                EventLevel.Warn, "Tentativi di reflow esauriti",
                "Esauriti i tentativi di reflow (cap) del watchdog layout; marshalling all'EmergencyPanel.",
                detail: null,
                actionText: "Nessuna azione.");

            ReasonCatalogV2.AddV2("task_panel_back_to_renderable", ReasonCategory.Diagnostic,
                EventLevel.Info, "Pannello task tornato renderizzabile",
                "Il pannello task e' tornato in uno stato renderizzabile dopo un intervento del watchdog.",
                detail: null,
                actionText: "Nessuna azione.");

            // An unresponsive UI thread is logged and diagnosed only; the actionText rules out
            // automatic destructive steps, and the explanation says there is no kill or restart.
            ReasonCatalogV2.AddV2("ui_thread_unresponsive", ReasonCategory.Diagnostic,
                EventLevel.Warn, "UI thread non responsiva",
                "Il watchdog ha rilevato la UI thread non responsiva (pump degradata). Nessun kill/restart; log + diagnostica.",
                detail: null,
                actionText: "Nessuna azione automatica distruttiva.");

            // Hydrator filters: entries dropped by the strict client-side filter are Info. The
            // next entry keeps the local registry when the cloud reply is empty and unverified,
            // rather than clearing it.
            ReasonCatalogV2.AddV2("client_side_strict_filter_drop", ReasonCategory.Diagnostic,
                EventLevel.Info, "Filtro client-side strict ha scartato voci",
                "L'hydrator registry ha scartato voci non valide secondo il filtro strict client-side.",
                detail: null,
                actionText: "Nessuna azione.");

            ReasonCatalogV2.AddV2("cloud_empty_preserve_local_registry_unverified", ReasonCategory.Diagnostic,
                EventLevel.Warn, "Cloud vuoto: preservo registry locale (non verificato)",
                "Il cloud ha restituito vuoto in modo non verificato: l'hydrator preserva il registry locale invece di azzerarlo (anti-perdita progetti).",
                detail: null,
                actionText: "Nessuna azione: guardia.");

            ReasonCatalogV2.AddV2("server_resolved_user_id_differs_from_bearer", ReasonCategory.Diagnostic,
                EventLevel.Warn, "User id risolto dal server diverso dal bearer",
                "L'user id risolto server-side differisce da quello del bearer: possibile incoerenza di sessione; lo stato per-utente non viene applicato a quello sbagliato.",
                detail: null,
                actionText: "Nessuna azione: guardia di sicurezza.");

            ReasonCatalogV2.AddV2("credential_uploaded_to_vault", ReasonCategory.Diagnostic,
                EventLevel.Info, "Credenziale caricata nel vault",
                "Una credenziale FTP e' stata cifrata e salvata nel vault cloud (CredentialVaultClient.store).",
                detail: null,
                actionText: "Nessuna azione.");

            // Warn with automatic recovery: a watchdog on the thread pool re-arms the UI timer.
            // Thread-pool work does not depend on the UI message loop, so it can still run after
            // the timer has gone silent.
            ReasonCatalogV2.AddV2("winforms_timer_silent_death_recovery", ReasonCategory.Diagnostic,
                EventLevel.Warn, "Recovery da morte silente del WinForms.Timer",
                "Lo scheduler WinForms.Timer ha smesso di battere (silent death); il watchdog ThreadPool lo riarma.",
                detail: null,
                actionText: "Nessuna azione: recovery automatico.");

            // A read-only report: orphan project folders older than 30 days and absent from
            // cfg.sites are listed, not deleted.
            ReasonCatalogV2.AddV2("orphan_fs_no_gc", ReasonCategory.Diagnostic,
                EventLevel.Info, "Cartelle orfane rilevate (nessun GC)",
                "OrphanFsScanner ha rilevato cartelle di progetto orfane (>30g, non in cfg.sites); SOLO read-only, nessuna eliminazione (mandato privacy).",
                detail: null,
                actionText: "Nessuna azione: report read-only per l'utente.");

            // Leaving ReadOnlySafe after N consecutive clean cycles. systemic_failures_threshold,
            // further down, is what enters that mode, for example after 3 failures in 2 minutes.
            // explicit_clear_bypass_clean_cycles lets an explicit clear skip the clean-cycle wait.
            ReasonCatalogV2.AddV2("clean_cycle_recovery", ReasonCategory.Diagnostic,
                EventLevel.Info, "Recovery dopo cicli puliti",
                "Auto-recovery: dopo N cicli puliti consecutivi SyncCore esce da ReadOnlySafe e riprende l'operativita' normale.",
                detail: null,
                actionText: "Nessuna azione.");

            ReasonCatalogV2.AddV2("explicit_clear_bypass_clean_cycles", ReasonCategory.Diagnostic,
                EventLevel.Info, "Clear esplicito bypassa il gate dei cicli puliti",
                "Un clear esplicito (utente/recovery) ha bypassato il requisito di cicli puliti consecutivi.",
                detail: null,
                actionText: "Nessuna azione.");

            ReasonCatalogV2.AddV2("hash_cache_stale_mtime_preserved", ReasonCategory.Diagnostic,
                EventLevel.Info, "Hash cache stale, mtime preservato",
                "La cache hash e' risultata stale ma l'mtime e' stato preservato (igiene cache, ricalcolo lazy).",
                detail: null,
                actionText: "Nessuna azione.");

            ReasonCatalogV2.AddV2("systemic_failures_threshold", ReasonCategory.Diagnostic,
                EventLevel.Warn, "Soglia di fallimenti sistemici raggiunta",
                "Raggiunta la soglia di fallimenti sistemici (es. 3 in 2 min) → fail-safe verso ReadOnlySafe.",
                detail: null,
                actionText: "Nessuna azione: auto-recovery dopo cicli puliti.");

            // Approved local uploads are added to the resolver's plan even when the file watcher
            // reported nothing. approved_local_upload_authorized, later, records one such upload
            // passing the first-cycle marker.
            ReasonCatalogV2.AddV2("approved_files_injected_independent_of_watcher", ReasonCategory.Diagnostic,
                EventLevel.Info, "File approvati iniettati indipendentemente dal watcher",
                "Upload locali approvati (ApprovedLocalUploads) iniettati nel piano del Resolver a prescindere dal file-watcher.",
                detail: null,
                actionText: "Nessuna azione.");

            // Resolver guards against destructive steps: very low remote coverage with repeated
            // invalidations, an error flood, recovery or baseline mode blocking uploads, and the
            // deprecated local-as-baseline flag being ignored in favour of remote recovery.
            ReasonCatalogV2.AddV2("coverage_extreme_low_repeat_invalidations", ReasonCategory.Diagnostic,
                EventLevel.Warn, "Coverage remota estremamente bassa + invalidazioni ripetute",
                "Copertura remota molto bassa con invalidazioni ripetute: indicatore di drift-suspect; il Resolver evita azioni distruttive.",
                detail: null,
                actionText: "Nessuna azione: guardia drift.");

            ReasonCatalogV2.AddV2("deprecated_local_as_baseline_flag_ignored", ReasonCategory.Diagnostic,
                EventLevel.Info, "Flag deprecato local-as-baseline ignorato",
                "Il flag deprecato 'local come baseline' (path pericoloso F2.1) viene ignorato a favore del recovery remoto autoritativo.",
                detail: null,
                actionText: "Nessuna azione.");

            ReasonCatalogV2.AddV2("error_flood_short_circuit", ReasonCategory.Diagnostic,
                EventLevel.Warn, "Flood di errori: short-circuit",
                "Rilevato un flood di errori: il Resolver corto-circuita per evitare escalation/rumore.",
                detail: null,
                actionText: "Nessuna azione: protezione anti-flood.");

            ReasonCatalogV2.AddV2("recovery_baseline_mode_blocks_upload", ReasonCategory.Diagnostic,
                EventLevel.Warn, "Modalita' recovery/baseline blocca gli upload",
                "In modalita' recovery/baseline gli upload sono bloccati per sicurezza finche' la baseline non e' riconciliata.",
                detail: null,
                actionText: "Nessuna azione: si sblocca a riconciliazione completata.");

            // Automatic conflict resolution in favour of the server copy, and, next, a forced full
            // scan when the watcher's incremental harvest is not enough. Both are Info.
            ReasonCatalogV2.AddV2("server_wins_automatic", ReasonCategory.Diagnostic,
                EventLevel.Info, "Risoluzione conflitto: server wins (automatico)",
                "Risoluzione automatica del conflitto a favore della copia server (policy server-authoritative).",
                detail: null,
                actionText: "Nessuna azione.");

            ReasonCatalogV2.AddV2("watcher_harvest_requires_full_scan", ReasonCategory.Diagnostic,
                EventLevel.Info, "Harvest del watcher insufficiente: serve full scan",
                "L'harvest incrementale del file-watcher e' risultato insufficiente: si forza un full scan.",
                detail: null,
                actionText: "Nessuna azione.");

            // An evaluator exception handled without the paranoid full-safe path: Warn, no action,
            // no destructive escalation.
            ReasonCatalogV2.AddV2("evaluator_exception_no_paranoid_fullsafe", ReasonCategory.Diagnostic,
                EventLevel.Warn, "Eccezione evaluator senza paranoid full-safe",
                "Un'eccezione nell'evaluator NON ha innescato il paranoid full-safe: gestita in modo controllato (no escalation distruttiva).",
                detail: null,
                actionText: "Nessuna azione.");

            // Manifest confidence codes: none (no signal, or an exception while deriving), a
            // failed rebuild with suspect confidence, and a successful rebuild that promotes
            // confidence. Per their action texts, only the success lets a clean state be promoted;
            // the others hold it back.
            ReasonCatalogV2.AddV2("manifest_confidence_none", ReasonCategory.Diagnostic,
                EventLevel.Warn, "Manifest derivato senza confidenza",
                "La derivazione del manifest non ha prodotto alcun segnale di confidenza (input insufficiente).",
                detail: null,
                actionText: "Nessuna azione: il ciclo non promuove uno stato pulito senza confidenza.");

            ReasonCatalogV2.AddV2("manifest_derive_exception_confidence_none", ReasonCategory.Diagnostic,
                EventLevel.Warn, "Eccezione in derivazione manifest → confidenza nulla",
                "Un'eccezione durante la derivazione del manifest ha portato confidenza a 'none'.",
                detail: null,
                actionText: "Nessuna azione: gestione difensiva.");

            ReasonCatalogV2.AddV2("no_systemic_signal", ReasonCategory.Diagnostic,
                EventLevel.Info, "Nessun segnale sistemico",
                "Nessun segnale di fallimento sistemico rilevato nel ciclo.",
                detail: null,
                actionText: "Nessuna azione.");

            ReasonCatalogV2.AddV2("rebuild_failed_with_suspect_confidence", ReasonCategory.Diagnostic,
                EventLevel.Warn, "Rebuild manifest fallito con confidenza sospetta",
                "Il rebuild del manifest e' fallito con confidenza sospetta: lo stato pulito non viene promosso.",
                detail: null,
                actionText: "Nessuna azione: ritento al ciclo successivo.");

            ReasonCatalogV2.AddV2("rebuild_success_confidence_promoted", ReasonCategory.Diagnostic,
                EventLevel.Info, "Rebuild manifest riuscito: confidenza promossa",
                "Il rebuild del manifest e' riuscito e la confidenza e' stata promossa.",
                detail: null,
                actionText: "Nessuna azione.");

            // The remote-state recovery chain. A missing or empty file_alignment.tsv starts it. It
            // may then run as preview only, apply the remote baseline, or be held at preview when
            // coverage is low or conflicts exist. The no-baseline cycle cap skips the stage to
            // stop a flood of no_baseline conflicts.
            ReasonCatalogV2.AddV2("file_alignment_missing_or_empty", ReasonCategory.Diagnostic,
                EventLevel.Warn, "file_alignment.tsv mancante o vuoto",
                "Il file di allineamento e' mancante/vuoto a inizio ciclo → si innesca il RemoteStateRecovery (baseline remota autoritativa).",
                detail: null,
                actionText: "Nessuna azione: recovery automatico.");

            ReasonCatalogV2.AddV2("no_baseline_cycle_cap_reached_skip_stage", ReasonCategory.Diagnostic,
                EventLevel.Warn, "Cap cicli no-baseline raggiunto: stage saltato",
                "Raggiunto il cap di cicli senza baseline: lo stage viene saltato per fermare il flood di conflitti no_baseline.",
                detail: null,
                actionText: "Nessuna azione: guardia anti-flood.");

            ReasonCatalogV2.AddV2("recovery_preview_only_no_apply", ReasonCategory.Diagnostic,
                EventLevel.Info, "Recovery solo-preview (nessun apply)",
                "Il RemoteStateRecovery e' girato in modalita' preview-only: nessuna modifica applicata.",
                detail: null,
                actionText: "Nessuna azione.");

            ReasonCatalogV2.AddV2("remote_authoritative_recovery_apply", ReasonCategory.Diagnostic,
                EventLevel.Info, "Applicata recovery remota autoritativa",
                "Applicata la baseline SAFE_REMOTE_BASELINE da journal remoto a file_alignment.tsv (recovery autoritativa).",
                detail: null,
                actionText: "Nessuna azione.");

            ReasonCatalogV2.AddV2("remote_coverage_or_conflicts_block_auto_apply", ReasonCategory.Diagnostic,
                EventLevel.Warn, "Coverage/conflitti remoti bloccano l'auto-apply",
                "Copertura remota insufficiente o conflitti presenti: l'auto-apply della recovery e' bloccato (preview only).",
                detail: null,
                actionText: "Nessuna azione: revisione manuale se persiste.");

            // The cap on staged conflicts: Warn, and further staging stops until the queued
            // conflicts are reviewed.
            ReasonCatalogV2.AddV2("conflict_stage_cap_reached", ReasonCategory.Diagnostic,
                EventLevel.Warn, "Cap di staging conflitti raggiunto",
                "Raggiunto il cap di staging dei conflitti (VersionChainAndMergeGuard): si ferma l'accumulo ulteriore.",
                detail: null,
                actionText: "Nessuna azione: rivedi i conflitti in coda.");

            // The explanation's 10-condition guard decides whether an approved local upload may
            // pass the first-cycle marker; this Info entry records an upload that passed.
            ReasonCatalogV2.AddV2("approved_local_upload_authorized", ReasonCategory.Diagnostic,
                EventLevel.Info, "Upload locale approvato autorizzato",
                "Un upload locale approvato (10-condition guard) e' stato autorizzato a superare il marker di primo ciclo.",
                detail: null,
                actionText: "Nessuna azione.");

            // Two root-confidence outcomes under Diagnostic. Low confidence without a destructive
            // signal leads to review. Low confidence together with one, such as a possible mass
            // delete, leads to review or block. Both need a person, and neither allows
            // auto-bootstrap.
            ReasonCatalogV2.AddV2("root_confidence_low_no_destructive_signal", ReasonCategory.Diagnostic,
                EventLevel.Warn, "Bootstrap preflight: root confidence bassa, nessun segnale distruttivo",
                "BootstrapPreflight: lo score RootConfidence e' basso ma il piano candidato non mostra segnali distruttivi → decisione BootstrapNeedsReview (non si auto-bootstrappa su confidenza bassa, ma il rischio e' contenuto).",
                detail: "Vedi RootConfidence.Score nel rationale.",
                actionText: "Rivedi prima di confermare il bootstrap.",
                requiresHumanAction: true);

            ReasonCatalogV2.AddV2("root_confidence_low_with_destructive_signal", ReasonCategory.Diagnostic,
                EventLevel.Warn, "Bootstrap preflight: root confidence bassa CON segnale distruttivo",
                "BootstrapPreflight: RootConfidence basso E presenza di un segnale distruttivo (es. mass-delete potenziale) nel piano candidato → decisione di revisione/blocco (rischio piu' alto; mai auto-bootstrap).",
                detail: "Vedi RootConfidence.Score + il segnale distruttivo nel rationale.",
                actionText: "Revisione utente obbligatoria prima di procedere.",
                requiresHumanAction: true);
        }

        /// <summary>
        /// Private lock object, created by the static field initializer before EnsureRegistered can
        /// use it, so it is never null when locked. Being private, no other class can lock on it.
        /// </summary>
        private static readonly object _initLock = new object();
        /// <summary>
        /// Written only inside the lock, and only after all five methods finish. It is read once
        /// without the lock to skip locking on later calls. The explicit false is the same as the
        /// default value of a static bool.
        /// </summary>
        private static bool _initialized = false;
    }
}
