/*
 * Central emit path for the v2 event stream. The typed helpers (Cycle, File, Ui, Suppressed) feed
 * the string-reason Emit, which first lower-cases upper-case reason codes the catalog knows. It
 * then writes a diagnostic warning for codes still unknown, lets PowerEventTracker lower the level
 * shortly after a resume, and hands off to EmitInternal. EmitInternal stamps correlation fields
 * from CorrelationContext, records the time of user-facing events per site and passes the event to
 * SnLogWriter. The ReasonDef overload skips the three pre-steps. Ui adds a process-wide 30-second
 * suppression of repeated (event, decision, reason) tuples; each static map has its own lock.
 */
using System;
using System.Collections.Generic;

namespace GalsaTra
{
    /// <summary>
    /// Logging v2 — Event catalog (STAGE2_DELTA_FOR_CODEX §B).
    ///
    /// Static class that emits events on the v2 stream. Accepts ReasonDef or
    /// string for reason; emits event_class on every event (mandatory).
    /// </summary>
    public static class SnLog
    {
        /// <summary>
        /// F2 user-facing event set. The last_event_at cross-link is updated only
        /// when a user-facing event passes the dedupe filter. Internal events
        /// (cycle lifecycle, idempotency_key_simulated, etc.) preserve the
        /// existing ev on file_index but don't push global note age.
        /// Keep this list small and explicit. New events default to internal;
        /// add to the list only when they represent a real user-perceived
        /// signal change.
        /// </summary>
        public static bool IsUserFacingEvent(string evName)
        {
            // Matching below is exact and ordinal, so "File_Created" counts as internal; null or
            // empty names are never user-facing.
            if (string.IsNullOrEmpty(evName)) return false;
            switch (evName)
            {
                // Only names listed here move the per-site timestamp in EmitInternal; every other
                // name is still written but leaves that timestamp untouched.
                case "file_upload_completed":
                case "agent_session_started":
                case "file_upload_failed":
                case "file_deleted_local":
                case "file_download_completed":
                case "incident_status_changed":
                case "file_download_failed":
                case "incident_re_observed":
                case "file_deleted_remote":
                case "multi_gate_conflict":
                case "agent_session_ended":
                case "file_downloaded":
                case "file_restored":
                case "file_modified":
                case "file_renamed":
                case "file_created":
                case "file_deleted":
                case "file_moved":
                case "conflict_resolved_by_user":
                case "conflict_detected":
                case "incident_resolved":
                case "force_resync_requested":
                case "upload_blocked_remote_newer":
                case "file_copied":
                case "incident_created":
                case "grant_authorized":
                case "action_skipped":
                case "grant_rejected":
                    return true;
                default: return false;
            }
        }

        // Per-site latest user-facing event timestamp. Read by cross-link code
        // to compute accurate note age (independent of file_index.json which
        // uses millisecond precision events like ftp_acceptance_pending_flush).
        private static readonly System.Collections.Generic.Dictionary<string, System.DateTime>
            _lastEventTsBySite = new System.Collections.Generic.Dictionary<string, System.DateTime>(
                System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards _lastEventTsBySite, a plain Dictionary that EmitInternal may update from any
        /// thread. Site keys compare case-insensitively, so "SiteA" and "sitea" share one
        /// timestamp.
        /// </summary>
        private static readonly object _lastEventTsLock = new object();

        /// <summary>
        /// Entry point for string reason codes. It runs case normalisation, the uncatalogued
        /// warning and resume demotion, in that order, before EmitInternal. A caller-supplied
        /// context dictionary is modified in place when any step annotates it.
        /// </summary>
        public static void Emit(
            string component,
            string eventName,
            EventClass cls,
            EventLevel level = EventLevel.Info,
            string pathRel = null,
            string decision = null,
            string reasonCode = null,
            string result = null,
            long durationMs = 0,
            Dictionary<string, object> context = null
        )
        {
            // §6.5 CROSS-REF — sanityze PascalCase reason codes auto-derived from
            // enum-style switches into registered snake_case. Catches uncatalogued
            // codes that slip past the build-time validator's lowercase-only scan.
            // Mapping is safe for PascalCase only: literal strings already
            // snake_case in the registry pass through unchanged.
            if (!string.IsNullOrEmpty(reasonCode))
            {
                // Detect PascalCase: contains uppercase letters. snake_case has none.
                bool hasUpper = false;
                // Only ASCII A–Z counts as upper case; a code with no such letter skips the
                // rebinding entirely.
                for (int i = 0; i < reasonCode.Length; i++)
                    if (reasonCode[i] >= 'A' && reasonCode[i] <= 'Z') { hasUpper = true; break; }
                if (hasUpper)
                {
                    // This only lowers case and inserts no underscores, so it helps codes that
                    // differ from a registered one only by letter case, e.g. "Watcher_Clean"
                    // becomes "watcher_clean".
                    string snake = reasonCode.ToLowerInvariant();
                    // Called before IsKnown so that codes added by the registry are present, not
                    // only those seeded in ReasonCatalogV2's static constructor.
                    ReasonCodeRegistry.EnsureRegistered();
                    // The catalog compares case-insensitively, so this test gives the same answer
                    // the original casing would; the branch's effect is to log the lower-case
                    // form. When unknown, reasonCode keeps its casing and reaches the warning
                    // below.
                    if (ReasonCatalogV2.IsKnown(snake))
                    {
                        // Original caller passed an enum-style camel/Pascal — rebind.
                        if (context == null) context = new Dictionary<string, object>();
                        // An attempted_code_raw value already supplied by the caller is kept.
                        if (!context.ContainsKey("attempted_code_raw")) context["attempted_code_raw"] = reasonCode;
                        reasonCode = snake;
                    }
                }
            }

            // P7 SR1+SR2: runtime warn for uncatalogued reason codes. Comparison
            // happens AFTER the snake_case sanitization above so PascalCase
            // calls don't spam. "uncatalogued_reason_code" itself is exempt.
            if (!string.IsNullOrEmpty(reasonCode)
                && reasonCode != "uncatalogued_reason_code")
            {
                // Repeated here because the earlier call only runs for codes that contained
                // upper-case letters.
                ReasonCodeRegistry.EnsureRegistered();
                if (!ReasonCatalogV2.IsKnown(reasonCode))
                {
                    try
                    {
                        // A separate dictionary, so the warning's fields never leak into the host
                        // event's context.
                        var wCtx = new System.Collections.Generic.Dictionary<string, object>
                        {
                            { "attempted_code", reasonCode },
                            { "host_event", eventName ?? "" },
                            { "host_component", component ?? "" },
                        };
                        // Goes through EmitInternal, not Emit, so the warning skips normalisation
                        // and demotion. It is written before the host event, which still follows
                        // with the unknown code. Any exception is swallowed so the warning can
                        // never stop the host event.
                        EmitInternal("diagnostic", "uncatalogued_reason_code",
                            EventClass.Observed, EventLevel.Warn,
                            null, null, "uncatalogued_reason_code",
                            null, 0L, wCtx);
                    }
                    catch { }
                }
            }

            // §7.4 SR1 fence (Wave 1 Stream B): demote user-facing events that fire
            // during the post-resume quiet window. Watcher-originated event names are
            // filtered at the watcher callback layer separately.
            EventLevel originalLevel = level;
            // Any exception from the tracker or the context update is ignored, and the event goes
            // out with whatever level had been assigned by then.
            try
            {
                // Annotation happens only when the returned level differs from the caller's; an
                // unchanged level leaves context alone.
                level = PowerEventTracker.DemoteIfRecentResume(level, eventName);
                if (level != originalLevel)
                {
                    if (context == null) context = new Dictionary<string, object>();
                    // Existing keys win, so a caller's own value for either key is never
                    // overwritten.
                    if (!context.ContainsKey("level_demoted_from_sleep_wake"))
                        context["level_demoted_from_sleep_wake"] = originalLevel.ToString();
                    if (!context.ContainsKey("resume_quiet_window"))
                        context["resume_quiet_window"] = true;
                }
            }
            catch { }

            EmitInternal(component, eventName, cls, level,
                         pathRel, decision, reasonCode, result, durationMs, context);
        }

        // Overload accepting ReasonDef
        public static void Emit(
            string component,
            string eventName,
            EventClass cls,
            ReasonDef reason,
            EventLevel level = EventLevel.Info,
            string pathRel = null,
            string decision = null,
            string result = null,
            long durationMs = 0,
            Dictionary<string, object> context = null
        )
        {
            // A null ReasonDef yields a null reason code. None of the case normalisation,
            // uncatalogued warning or resume demotion of the string overload applies on this path.
            EmitInternal(component, eventName, cls, level,
                         pathRel, decision, reason?.Code, result, durationMs, context);
        }

        /// <summary>
        /// Shared sink for both Emit overloads and the diagnostic warning; it filters nothing and
        /// writes every event it receives.
        /// </summary>
        private static void EmitInternal(
            string component,
            string eventName,
            EventClass cls,
            EventLevel level,
            string pathRel,
            string decision,
            string reasonCode,
            string result,
            long durationMs,
            Dictionary<string, object> context
        )
        {
            // P7 H: track per-component emit volume for the transport-layer
            // health probe.
            try { TelemetryTransportCheck.Track(component); } catch { }
            // Correlation fields are read from CorrelationContext at emit time. EntityKind is
            // "file" whenever pathRel is non-null, even empty. Otherwise it is "site" when a site
            // is set, and null when neither is present.
            var ev = new SnLogEvent
            {
                Component = component,
                Event = eventName,
                Class = cls,
                Level = level,
                Site = CorrelationContext.Site,
                CycleId = CorrelationContext.CycleId,
                PathRel = pathRel,
                // Intent taxonomy (2026-05-06): derive entity_kind from the
                // emission shape so consumers can filter without re-parsing
                // component+path+event.
                EntityKind = pathRel != null ? "file"
                    : CorrelationContext.Site != null ? "site"
                    : null,
                Decision = decision,
                DecisionId = CorrelationContext.DecisionId,
                ReasonCode = reasonCode,
                Result = result,
                DurationMs = durationMs,
                PublishAttemptId = CorrelationContext.PublishAttemptId,
                OtaSessionId = CorrelationContext.OtaSessionId,
                UiSnapshotId = CorrelationContext.UiSnapshotId,
                CorrectionId = CorrelationContext.CorrectionId,
                Context = context,
            };

            // F2: track last user-facing event time per site so the cross-link
            // can compute accurate "last_event_age_ms" without being polluted
            // by hot internal events.
            if (!string.IsNullOrEmpty(ev.Site) && IsUserFacingEvent(ev.Event))
            {
                // Stamped with the wall-clock time of emission; the latest user-facing event for a
                // site overwrites the previous value.
                lock (_lastEventTsLock)
                {
                    _lastEventTsBySite[ev.Site] = System.DateTime.UtcNow;
                }
            }

            SnLogWriter.Emit(ev);
        }

        // Convenient typed emitters ---------------------------------------------

        public static void Cycle(string eventName, EventClass cls = EventClass.Observed,
                                 string result = null, long durationMs = 0,
                                 Dictionary<string, object> context = null)
        {
            // No reason code is passed, so resume demotion is the only Emit pre-step that can
            // affect cycle events.
            Emit("cycle", eventName, cls,
                 level: EventLevel.Info, result: result, durationMs: durationMs,
                 context: context);
        }

        public static void File(string pathRel, string eventName, EventClass cls,
                                string decision = null, string reasonCode = null,
                                string result = null,
                                Dictionary<string, object> context = null)
        {
            // Level falls back to Emit's Info default; the reason code still goes through
            // normalisation and the uncatalogued check.
            Emit("file", eventName, cls,
                 pathRel: pathRel, decision: decision, reasonCode: reasonCode,
                 result: result, context: context);
        }

        /// <summary>
        /// UI dedupe: summary/derived events the renderer may re-emit on every
        /// frame must carry a stable tuple so downstream filters can collapse
        /// duplicates that arrive inside WINDOW_MS.
        /// Stable tuple = (ev, decision, reason_code).
        /// Recommended: ≥ 30s for SUMMARY_CHANGED, CYCLE_FINALIZED,
        /// LAST_GOOD_STATE_PRESERVED.
        /// Process-scoped (sufficient for a single tray process).
        /// C6.1.5: also enforces a time-based dedupe window per stable tuple.
        /// Identical facts repeated within WINDOW_MS are suppressed at emit
        /// time (not just filter time) so the file does not balloon with
        /// renderer-driven re-entries every frame.
        /// </summary>
        private static readonly Dictionary<string, DateTime> _uiDedupeLastUtc =
            new Dictionary<string, DateTime>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards _uiDedupeLastUtc for both the read-only check and the check-and-record in Ui.
        /// </summary>
        private static readonly object _uiDedupeLock = new object();

        /// <summary>
        /// Public so consumers (e.g. SiteFileIndex.OnUiTelemetry) can apply the
        /// same suppression window and avoid double-updating last_sent_evidence
        /// for records that were never written to telemetry.
        /// </summary>
        public const int UI_DEDUPE_WINDOW_MS = 30_000;

        /// <summary>
        /// Returns false iff <paramref name="eventName"/>+<paramref name="decision"/>+
        /// <paramref name="reasonCode"/> tuple was emitted within UI_DEDUPE_WINDOW_MS.
        /// This method is a pure READ — it does NOT update the dedupe map.
        /// </summary>
        public static bool UiWouldEmit(string eventName, string decision, string reasonCode)
        {
            // Must match the key format in Ui. Null parts concatenate as empty strings, so a null
            // decision and an empty decision map to the same key, "ev||reason".
            string key = eventName + "|" + decision + "|" + reasonCode;
            DateTime now = DateTime.UtcNow;
            lock (_uiDedupeLock)
            {
                // A tuple never seen before has no entry and so would emit.
                if (_uiDedupeLastUtc.TryGetValue(key, out DateTime prev))
                    if ((now - prev).TotalMilliseconds < UI_DEDUPE_WINDOW_MS) return false;
            }
            // The lock is released before returning, so the answer can change before a following
            // Ui call; Ui repeats the check itself.
            return true;
        }

        /// <summary>
        /// Emits a Derived "ui" event unless the same tuple was emitted within UI_DEDUPE_WINDOW_MS.
        /// Suppressed calls return without writing anything.
        /// </summary>
        public static void Ui(string eventName, string decision, string reasonCode,
                              Dictionary<string, object> context = null)
        {
            // C6.1.5: emit-time dedupe. If the same (ev, decision, reason)
            // tuple was emitted within UI_DEDUPE_WINDOW_MS, suppress this
            // call entirely instead of writing a redundant record. Operators
            // ask explicitly whether each summary signal fired so spurious
            // repeats become noise on the file (e.g. the 2026-05-01 incident
            // where mtime drift produced ~500K LAST_GOOD_STATE_PRESERVED
            // re-emits and 2.5 GB of telemetry in 2 days).
            string key = eventName + "|" + decision + "|" + reasonCode;
            DateTime now = DateTime.UtcNow;
            bool suppress = false;
            // Check and record happen under one lock, so two threads racing on the same tuple emit
            // it at most once per window.
            lock (_uiDedupeLock)
            {
                if (_uiDedupeLastUtc.TryGetValue(key, out DateTime prev))
                    if ((now - prev).TotalMilliseconds < UI_DEDUPE_WINDOW_MS) suppress = true;
                // Only emitted calls refresh the timestamp, so the window runs from the last
                // emission. Calls at 0, 10, 20 and 30 s emit at 0 and 30 s, since 30,000 ms is not
                // below 30,000.
                if (!suppress) _uiDedupeLastUtc[key] = now;
            }
            if (suppress) return;

            // Goes through the string Emit, so the reason code still gets case normalisation, the
            // uncatalogued warning and resume demotion.
            Emit("ui", eventName, EventClass.Derived,
                 level: EventLevel.Info, decision: decision, reasonCode: reasonCode,
                 context: context);
        }

        public static void Suppressed(string component, string eventName,
                                      string pathRel, string reasonCode,
                                      Dictionary<string, object> context = null)
        {
            // Level falls back to Info; the EventClass.Suppressed class marks the action as not
            // taken.
            Emit(component, eventName, EventClass.Suppressed,
                 pathRel: pathRel, reasonCode: reasonCode, context: context);
        }
    }
}
