/*
 * Keeps the catalog of reason codes. ReasonDef holds a code's category, severity, Italian user
 * copy, support note and suggested action, and ReasonCatalogV2 stores entries in a
 * case-insensitive dictionary keyed by code. The static constructor seeds a base set through Add,
 * which derives RequiresUserAction from a non-empty action and the audience from the category.
 * AddV2 lets registry code supply those fields itself. Get and IsKnown are the lookups SnLog uses
 * to validate reason codes. ReasonCodes exposes frequently used codes as properties and calls
 * ReasonCodeRegistry.EnsureRegistered first, so codes not seeded here can still resolve.
 */
using System;
using System.Collections.Generic;

namespace GalsaTra
{
    /// <summary>
    /// Logging v2 — 6.3: ReasonCatalog for intent/rationale codes.
    /// Schema reasons.v1.
    ///
    /// Each ReasonDef carries:
    ///  • technical code (snake_case, stable in log)
    ///  • category (watcher, publish, verify, incident, ota, retention, bootstrap, ui)
    ///  • severity (mapped to EventLevel)
    ///  • user copy (short title + body, IT or EN based on focus → IT default)
    ///  • support diagnostic (technical detail for QA)
    ///  • suggested action (CTA, may be empty)
    ///
    /// QA seeded ~50 codes covering: watcher, publish, bootstrap, OTA, retention,
    /// UI summary. Full catalog ~150 codes — see SN_4_8_6_LOGGING_V2.md §6.
    /// </summary>
    public class ReasonDef
    {
        /// <summary>
        /// Key under which ReasonCatalogV2 stores the entry; lookups on it ignore case.
        /// </summary>
        public string Code;
        public ReasonCategory Category;
        /// <summary>
        /// SnLog takes an event's level from its caller, not from this field.
        /// </summary>
        public EventLevel Severity;
        public string UserCopyTitle;     // short banner/toast headline
        public string UserCopyBody;      // body / explanation
        public string SupportNote;       // technical detail for support
        public string SuggestedAction;   // CTA button label, may be empty
        /// <summary>
        /// Add sets this true exactly when SuggestedAction is non-empty; AddV2 takes it from the
        /// caller unchanged.
        /// </summary>
        public bool RequiresUserAction;
        /// <summary>
        /// Add always leaves this null; only AddV2 can set it.
        /// </summary>
        public string RecommendedCorrectionId;
        /// <summary>
        /// Add derives it from Category through InferAudienceFromCategory; AddV2 takes it from the
        /// caller.
        /// </summary>
        public ReasonAudience Audience;
        /// <summary>
        /// "1" for entries created by Add and null for entries created by AddV2, which tells the
        /// two registration paths apart.
        /// </summary>
        public string MigrationPhase;
    }

    /// <summary>
    /// Process-wide catalog. Entries are replaced, never removed, and callers get the stored
    /// ReasonDef instance itself, not a copy.
    /// </summary>
    public static class ReasonCatalogV2
    {
        /// <summary>
        /// Schema tag for the catalog format as a whole; nothing in this class reads it.
        /// </summary>
        public const string SCHEMA_VERSION = "reasons.v1";

        // Populated by the static constructor and AddV2(). Codes are append-only — once
        // registered, do not mutate fields of existing entries (deprecate by
        // adding a new code instead).
        private static readonly Dictionary<string, ReasonDef> _byCode =
            new Dictionary<string, ReasonDef>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Runs once, before the first use of any member of the class, so Get, IsKnown and Count
        /// always see at least the codes seeded here.
        /// </summary>
        static ReasonCatalogV2()
        {
            // ── Watcher ───────────────────────────────────────────
            Add("watcher_clean",       ReasonCategory.Watcher, EventLevel.Info,
                "Watcher attivo", "Filesystem watcher ok, nessun cambio", "", "");
            // Watcher-category codes get a Technical audience from InferAudienceFromCategory even
            // though they carry Italian user copy.
            Add("watcher_dirty",       ReasonCategory.Watcher, EventLevel.Info,
                "Cambio rilevato", "Il watcher ha rilevato modifiche locali", "", "");
            Add("watcher_overflow",    ReasonCategory.Watcher, EventLevel.Warn,
                "Troppi eventi", "Buffer watcher saturo, fallback scan completo",
                "FileSystemWatcher buffer >= max", "");
            Add("watcher_degraded_density", ReasonCategory.Watcher, EventLevel.Warn,
                "Watcher rallentato", "Troppi eventi consecutivi, modalita' degraded", "", "");
            // The only watcher code with an action, so the only one here whose RequiresUserAction
            // is true.
            Add("watcher_offline",     ReasonCategory.Watcher, EventLevel.Error,
                "Watcher non avviato", "Impossibile osservare cambiamenti",
                "FileSystemWatcher non inizializzato", "Riavvia GalsaTra");

            // ── Publish ──────────────────────────────────────────
            Add("publish_allowed",      ReasonCategory.Publish, EventLevel.Info,
                "Pubblicazione ok", "File inviato al server", "", "");
            // Publish is a user-facing category and the action is non-empty, so this entry is
            // UserFacing and requires user action.
            Add("publish_blocked_gate", ReasonCategory.Publish, EventLevel.Warn,
                "Pubblicazione bloccata", "Gate ha negato l'upload",
                "Incident aperto", "Risolvi l'incident");
            Add("publish_blocked_shield", ReasonCategory.Publish, EventLevel.Warn,
                "Protezione rollback", "Shield ha rilevato ritorno a versione precedente",
                "hash_deja_vu", "Apri progetto per decidere");
            Add("publish_not_confirmed", ReasonCategory.Publish, EventLevel.Warn,
                "Conferma mancante", "Upload inviato ma non confermato dal server",
                "post-publish listing weak", "");
            // Listed under the publish banner but categorised Verify, which is not in the
            // user-facing list, so its Audience is Technical.
            Add("verify_completed",     ReasonCategory.Verify, EventLevel.Info,
                "Verificato", "File confermato sul server", "", "");
            Add("verify_failed_invalid_path", ReasonCategory.Verify, EventLevel.Warn,
                "Path non valido", "Il percorso non e' rappresentabile su Windows",
                "Caratteri invalidi nel path", "Rinomina il file remoto");
            Add("verify_failed_hash_mismatch", ReasonCategory.Verify, EventLevel.Error,
                "Verifica fallita", "Hash del file remoto non coincide con atteso",
                "SHA-256 mismatch", "Riprova al prossimo ciclo");
            // Empty action, so RequiresUserAction is false.
            Add("retry_scheduled",      ReasonCategory.Publish, EventLevel.Info,
                "Riprovo", "Riprogrammato al prossimo ciclo", "", "");
            Add("retry_denied_terminal", ReasonCategory.Publish, EventLevel.Warn,
                "Retry rifiutato", "Il file ha raggiunto uno stato terminale, niente retry",
                "FileOutcome terminal", "");

            // ── Shield ───────────────────────────────────────────
            Add("shield_allow_no_history", ReasonCategory.Shield, EventLevel.Info,
                "Nessuna storia", "Shield non ha storia per il path", "", "");
            // Shield-category entries are Technical; of the four, only shield_block_rollback has
            // an action and so requires user action.
            Add("shield_allow_rotated_log",ReasonCategory.Shield, EventLevel.Info,
                "Log rotation benigna", "File di log rotato, riuso hash legittimo", "", "");
            Add("shield_block_rollback",   ReasonCategory.Shield, EventLevel.Warn,
                "Rollback sospetto", "Il contenuto sta regredendo a versione passata",
                "P1_hash_deja_vu", "Apri Explorer");
            Add("shield_user_accepted",    ReasonCategory.Shield, EventLevel.Info,
                "Accettato utente", "Rollback autorizzato esplicitamente", "", "");

            // ── Bootstrap ────────────────────────────────────────
            Add("bootstrap_ready_local", ReasonCategory.Bootstrap, EventLevel.Info,
                "Pronto (locale)", "Bootstrap pronto, origine locale", "", "");
            Add("bootstrap_ready_remote", ReasonCategory.Bootstrap, EventLevel.Info,
                "Pronto (remoto)", "Bootstrap pronto, origine remota", "", "");
            // Empty support note but a non-empty action: RequiresUserAction depends only on the
            // action, so it is true here.
            Add("bootstrap_needs_review", ReasonCategory.Bootstrap, EventLevel.Warn,
                "Da verificare", "Bootstrap ambiguo, richiede decisione",
                "", "Apri progetto");
            Add("bootstrap_unsafe", ReasonCategory.Bootstrap, EventLevel.Error,
                "Verifica iniziale", "Segnali sospetti, non partire in auto",
                "project score low", "Verifica percorsi");
            // Warn severity with an empty action gives RequiresUserAction false; severity never
            // feeds that flag.
            Add("bootstrap_incomplete", ReasonCategory.Bootstrap, EventLevel.Warn,
                "Bootstrap parziale", "Alcuni file non ancora scaricati", "", "");

            // ── Incident ─────────────────────────────────────────
            Add("incident_opened",    ReasonCategory.Incident, EventLevel.Warn,
                "Incident aperto", "Un file ha richiesto attenzione", "", "");
            Add("incident_reconciled",ReasonCategory.Incident, EventLevel.Info,
                "Incident chiuso", "Il problema e' rientrato da solo", "", "");
            // The age limit appears only in the copy text; nothing in this catalog enforces it.
            Add("incident_auto_resolved_stale", ReasonCategory.Incident, EventLevel.Info,
                "Incident vecchio chiuso", "Incident senza progressi >7 giorni",
                "age threshold", "");
            Add("incident_user_dismissed", ReasonCategory.Incident, EventLevel.Info,
                "Ignorato utente", "Incident dismesso dall'utente", "", "");

            // ── OTA ──────────────────────────────────────────────
            Add("ota_check_start",    ReasonCategory.Ota, EventLevel.Info,
                "Controllo aggiornamento", "Verifica disponibilita' nuova versione", "", "");
            Add("ota_check_up_to_date", ReasonCategory.Ota, EventLevel.Info,
                "Aggiornato", "Nessun aggiornamento disponibile", "", "");
            Add("ota_check_available", ReasonCategory.Ota, EventLevel.Info,
                "Disponibile", "Nuovo aggiornamento pronto", "", "");
            Add("ota_download_success",ReasonCategory.Ota, EventLevel.Info,
                "Download ok", "Aggiornamento scaricato", "", "");
            Add("ota_download_failed_hash", ReasonCategory.Ota, EventLevel.Error,
                "Hash fallito", "SHA-256 del download non coincide", "", "Riprova");
            Add("ota_apply_success",  ReasonCategory.Ota, EventLevel.Info,
                "Applicato", "Aggiornamento installato", "", "");
            // Error severity with a non-empty action: UserFacing through the Ota category, and
            // requires user action.
            Add("ota_apply_failed",   ReasonCategory.Ota, EventLevel.Error,
                "Apply fallito", "Impossibile sostituire l'eseguibile",
                "Defender/AV o file lock", "Disabilita temporaneamente AV");
            Add("ota_verified",       ReasonCategory.Ota, EventLevel.Info,
                "Verificato", "Nuova versione in esecuzione", "", "");

            // ── Retention ────────────────────────────────────────
            Add("log_rotation_completed", ReasonCategory.Retention, EventLevel.Info,
                "Log ruotati", "Log vecchi compressi/archiviati", "", "");
            Add("log_retention_purged",   ReasonCategory.Retention, EventLevel.Info,
                "Log purgati", "File di log oltre retention cancellati", "", "");
            // Retention-category entries are Technical; none of the three has an action.
            Add("log_retention_degraded", ReasonCategory.Retention, EventLevel.Warn,
                "Retention degraded", "Alcuni log non sono stati ruotati/purgati", "", "");

            // ── UI / Offline summary (da 6.1) ────────────────────
            Add("ui_waiting_for_server", ReasonCategory.Ui, EventLevel.Info,
                "In attesa", "Server non ha confermato le ultime modifiche",
                "pending_publish_retry", "");
            // Ui-category entries are UserFacing; none of the Ui codes carries an action, so none
            // requires user action.
            Add("ui_summary_aligned",    ReasonCategory.Ui, EventLevel.Info,
                "Tutto allineato", "Home summary: tutti i progetti ok", "", "");
            Add("ui_summary_mixed",      ReasonCategory.Ui, EventLevel.Info,
                "Stato misto", "Home summary: stati diversi tra progetti", "", "");

            // ── UI derived state (inferenza da timestamp di ProjectState) ────
            Add("aligned_clean",  ReasonCategory.Ui, EventLevel.Info,
                "Tutto allineato", "Stato derivato: nessuna modifica pendente, tutto ok", "", "");
            // Derived-state codes share ReasonCategory.Ui with the summary codes, so they are
            // UserFacing as well.
            Add("analysis_in_progress", ReasonCategory.Ui, EventLevel.Info,
                "Analisi in corso", "Stato derivato: il sito sta facendo un ciclo", "", "");
            Add("waiting_next_cycle", ReasonCategory.Ui, EventLevel.Info,
                "Attesa prossimo ciclo", "Stato derivato: timer pianificato, in attesa", "", "");
            Add("analysis_slowing", ReasonCategory.Ui, EventLevel.Info,
                "Analisi lenta", "Stato derivato: il ciclo sta impiegando piu' del previsto", "", "");

            // ── System ───────────────────────────────────────────
            Add("unclean_shutdown_detected", ReasonCategory.System, EventLevel.Warn,
                "Shutdown non pulito", "Trovata traccia di app chiusa senza app_stopping al precedente avvio",
                "last_operation.json presente", "");
            // Network category gives a Technical audience, yet the non-empty action still makes
            // RequiresUserAction true.
            Add("net_dns_host_unreachable", ReasonCategory.Network, EventLevel.Error,
                "Server non raggiungibile", "DNS non risolve l'host FTP",
                "NameResolutionFailure", "Verifica internet o impostazioni progetto");
            Add("net_ftp_timeout",          ReasonCategory.Network, EventLevel.Warn,
                "Timeout FTP", "Server non risponde nei tempi", "", "");
            Add("net_ftp_refused",          ReasonCategory.Network, EventLevel.Error,
                "Connessione rifiutata", "Server FTP ha rifiutato la connessione",
                "", "Verifica credenziali/porta");

            // ── Config / System ──────────────────────────────────
            Add("cfg_folder_missing", ReasonCategory.Config, EventLevel.Error,
                "Cartella mancante", "Cartella locale non esiste",
                "", "Ricollega disco o cambia percorso");
            // System category, so Technical, but it requires user action because the action is
            // set.
            Add("sys_blocked_ota_pending", ReasonCategory.System, EventLevel.Warn,
                "Aggiornamento richiesto", "Sync sospesa in attesa di OTA",
                "", "Installa l'aggiornamento");
            Add("sys_engine_error", ReasonCategory.System, EventLevel.Error,
                "Errore motore", "Il motore sync si e' fermato", "", "Riavvia GalsaTra");
        }

        /// <summary>
        /// Base registration used only by the static constructor. It fixes MigrationPhase to "1"
        /// and RecommendedCorrectionId to null, and derives the user-action flag and audience. For
        /// example, "publish_blocked_gate" gets UserFacing and true, while "watcher_clean" gets
        /// Technical and false.
        /// </summary>
        private static void Add(string code, ReasonCategory cat, EventLevel sev,
                                string title, string body, string supportNote, string action)
        {
            // Indexer assignment, so registering a code twice replaces the earlier entry instead
            // of throwing; the last registration wins.
            _byCode[code] = new ReasonDef {
                Code = code, Category = cat, Severity = sev,
                UserCopyTitle = title, UserCopyBody = body,
                SupportNote = supportNote, SuggestedAction = action,
                MigrationPhase = "1",
                RequiresUserAction = !string.IsNullOrEmpty(action),
                Audience = InferAudienceFromCategory(cat),
                RecommendedCorrectionId = null,
            };
        }

        /// <summary>
        /// 6.1.5 helper — populate a v2-extension ReasonDef directly from the
        /// registry. Keeps the legacy Add() unchanged but lets callers
        /// supply the new fields when needed. Used inside ReasonCodeRegistry.
        /// </summary>
        public static void AddV2(string code, ReasonCategory cat, EventLevel sev,
                                 string title, string body = "", string detail = "",
                                 string actionText = "", bool requiresHumanAction = false,
                                 string correctionAction = null, ReasonAudience audience = ReasonAudience.Technical)
        {
            // Also assigns through the indexer, so an AddV2 call for a code seeded by Add replaces
            // it and clears its MigrationPhase to null. There is no locking, so concurrent
            // registration and lookup are not coordinated here.
            _byCode[code] = new ReasonDef {
                Code = code, Category = cat, Severity = sev,
                UserCopyTitle = title, UserCopyBody = body,
                SupportNote = detail, SuggestedAction = actionText,
                RequiresUserAction = requiresHumanAction,
                RecommendedCorrectionId = correctionAction,
                Audience = audience,
                MigrationPhase = null,
            };
        }

        /// <summary>
        /// Bootstrap, Incident, Publish, Ota and Ui map to UserFacing. Every other category,
        /// including Watcher, Verify, Shield, Retention, System, Network and Config, maps to
        /// Technical.
        /// </summary>
        private static ReasonAudience InferAudienceFromCategory(ReasonCategory cat)
        {
            switch (cat)
            {
                case ReasonCategory.Bootstrap:
                case ReasonCategory.Incident:
                case ReasonCategory.Publish:
                case ReasonCategory.Ota:
                case ReasonCategory.Ui:
                    return ReasonAudience.UserFacing;
                default:
                    return ReasonAudience.Technical;
            }
        }

        /// <summary>Lookup ReasonDef by code. Returns null if unknown.</summary>
        public static ReasonDef Get(string code)
        {
            // Guard needed because Dictionary lookups throw ArgumentNullException on a null key;
            // empty is treated the same as null.
            if (string.IsNullOrEmpty(code)) return null;
            return _byCode.TryGetValue(code, out var d) ? d : null;
        }

        /// <summary>True if the code is registered.</summary>
        public static bool IsKnown(string code)
        {
            // Same null and empty guard as Get, so a missing reason code is reported as unknown
            // instead of throwing.
            return !string.IsNullOrEmpty(code) && _byCode.ContainsKey(code);
        }

        /// <summary>Number of registered codes (for tests).</summary>
        public static int Count => _byCode.Count;
    }

    /// <summary>
    /// Convenience constants for the most-used codes — avoids typo-driven
    /// misses and gives compile-time references in C# call-sites.
    /// </summary>
    public static class ReasonCodes
    {
        // 6.1.5: ensure the registry has every produced code (6.1 ~70 + 6.1.5
        // ~35 = ~104 producibles). Forcing initialisation here guarantees any
        // ReasonCodes.* accessor returns a definition even on the first call
        // in a fresh process.
        static ReasonCodes()
        {
            // Runs before any property below is read. The cycle, correction, schedule, snapshot,
            // runtime and uncatalogued codes are not among those seeded in ReasonCatalogV2's
            // static constructor, so their lookups depend on what this call registers.
            ReasonCodeRegistry.EnsureRegistered();
        }

        /// <summary>
        /// Looks the code up on every property read with no caching. A property returns null when
        /// its code is not registered and reflects any later replacement of the entry.
        /// </summary>
        private static ReasonDef R(string code) => ReasonCatalogV2.Get(code);

        // Cycle outcome taxonomy (6.1.5)
        public static ReasonDef CycleNormalEnd       => R("cycle_normal_end");
        /// <summary>
        /// If EnsureRegistered has not added this code, the property yields null, and passing that
        /// to the ReasonDef Emit overload emits a null reason code.
        /// </summary>
        public static ReasonDef CycleAbortedException=> R("cycle_aborted_exception");
        public static ReasonDef CycleAbortedTimeout  => R("cycle_aborted_timeout");
        public static ReasonDef CycleAbortedHostLock => R("cycle_aborted_host_lock");
        public static ReasonDef CycleAbortedUserPause=> R("cycle_aborted_user_pause");
        public static ReasonDef CycleDiedSilent      => R("cycle_died_silent");
        public static ReasonDef CycleDiedRecoveredOnStartup => R("cycle_died_recovered_on_startup");
        public static ReasonDef CycleStuckHeartbeat  => R("cycle_stuck_heartbeat");

        // Correction
        public static ReasonDef CorrectionPlanned       => R("correction_planned");
        public static ReasonDef CorrectionApplied       => R("correction_applied");
        public static ReasonDef CorrectionVerified      => R("correction_verified");
        public static ReasonDef CorrectionSkippedAlreadyHealthy => R("correction_skipped_already_healthy");
        public static ReasonDef CorrectionFailed        => R("correction_failed");

        // Schedule
        public static ReasonDef ScheduleApplied         => R("schedule_applied");
        public static ReasonDef ScheduleSkippedDuplicate => R("schedule_skipped_duplicate");
        public static ReasonDef ScheduleSkippedWorseHorizon => R("schedule_skipped_worse_horizon");
        public static ReasonDef SchedulerWatchdogTriggered => R("scheduler_watchdog_triggered");

        // Snapshot persistence
        public static ReasonDef SnapshotPersisted       => R("snapshot_persisted");
        public static ReasonDef SnapshotPersistFailed   => R("snapshot_persist_failed");
        public static ReasonDef SnapshotStaleDetected   => R("snapshot_stale_detected");
        public static ReasonDef SnapshotSchemaUpgraded  => R("snapshot_schema_upgraded");

        /// <summary>
        /// The code SnLog.Emit exempts from its uncatalogued check; the diagnostic warning uses it
        /// as its own reason code.
        /// </summary>
        public static ReasonDef UncataloguedReasonCode => R("uncatalogued_reason_code");

        // Runtime state (persistenza dello stato)
        public static ReasonDef RuntimeStateMissing        => R("runtime_state_missing");
        public static ReasonDef RuntimeStateInvalid        => R("runtime_state_invalid");
        public static ReasonDef RuntimeStateDriftDetected  => R("runtime_state_drift_detected");

        /// <summary>
        /// These seven codes are all seeded in ReasonCatalogV2's static constructor, so they
        /// resolve independently of the registry.
        /// </summary>
        public static ReasonDef WatcherDirty   => R("watcher_dirty");
        public static ReasonDef WatcherOverflow=> R("watcher_overflow");
        public static ReasonDef PublishBlockedShield => R("publish_blocked_shield");
        public static ReasonDef BootstrapNeedsReview => R("bootstrap_needs_review");
        public static ReasonDef BootstrapUnsafe      => R("bootstrap_unsafe");
        public static ReasonDef IncidentOpened       => R("incident_opened");
        public static ReasonDef SysEngineError       => R("sys_engine_error");
    }
}
