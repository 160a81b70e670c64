/*
 * Builds the record the UI shows for a site, logs it as telemetry and formats it as a diagnostics
 * line. Derive picks the state and texts and hands them to Make. Make filters the text, emits an
 * ev_ui log entry when SnLog allows it, and fills a DerivedUserState, replacing null strings with
 * empty ones. Unknown builds a muted fallback directly, without telemetry. FormatDiagLine turns
 * any derived state into one space-separated key=value line.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace GalsaTra
{
    /// <summary>
    /// PAC-3 (CTO 29/1161): deriver stateful sopra <see cref="UserStateContext"/>.
    /// PAC-UX-E (CTO 29/1236): telemetria su emissione stato utente (write-behind per UI); compatibilità output read-only.
    /// </summary>
    public static class UserStateDeriver
    {
        public const int StallWarnSeconds = 30;
        public const int StallRetrySeconds = 180;
        public const int MaxRetriesAttention = 3;
        public const int PublishSystemicThreshold = 20;

        /// <summary>
        /// Always returns the Aligned state with the coordination_mode reason, no badge label, no
        /// progress, and attention and pause both off. Only the primary text depends on the
        /// context.
        /// </summary>
        public static DerivedUserState Derive(UserStateContext ctx)
        {
            {
                // A null context or an empty CoordLastActivity gives an empty primary text instead
                // of an exception or the Unknown state.
                string aSite = ctx != null && !string.IsNullOrEmpty(ctx.CoordLastActivity) ? ctx.CoordLastActivity : "";
                string aStatus = "";
                return Make(UserFacingSiteState.Aligned, aSite, aStatus,
                    "",
                    BadgeColorRole.Info, ProgressMode.None,
                    "coordination_mode", "Latest recorded interaction shown",
                    /*stale*/ 0, /*retry*/ 0,
                    /*attention*/ false, /*canPause*/ false);
            }
        }

        /// <summary>
        /// Every state record that Derive produces goes through here. The trailing optional
        /// parameters default to zero or empty, so callers that omit progress, recommended action
        /// or attention-since get neutral values.
        /// </summary>
        private static DerivedUserState Make(UserFacingSiteState state,
            string primary, string secondary,
            string badgeLabel, BadgeColorRole badgeColor,
            ProgressMode progressMode,
            string reasonCode, string reasonSummary,
            int stale, int retry, bool attention, bool canPause,
            // PAC-DT.2 v1.9.13: campi di completezza.
            double progressValue = 0.0,
            int progressDone = 0,
            int progressTotal = 0,
            string recommendedAction = "",
            string attentionSince = "")
        {
            // Filename filter safety net on user-facing text.
            string safePrimary = FilenameLeakFilter.SanitizeForUserFacing(primary ?? "");
            // Both texts are filtered once, before logging. The same filtered strings go to
            // telemetry and to the returned record, so the log never carries text the UI would not
            // show.
            string safeSecondary = FilenameLeakFilter.SanitizeForUserFacing(secondary ?? "");
            // PAC-UX-E (CTO 29/1236): telemetria SnLog ev_ui — UI chiama di continuo,
            // il log va solo quando SnLog.UiWouldEmit lo consente.
            try
            {
                // The lower-cased enum name is the telemetry key, e.g. Aligned becomes "aligned".
                string stStr = state.ToString().ToLowerInvariant();
                // UiWouldEmit is checked first, so the payload dictionary is only built when an
                // entry will be written. The surrounding empty catch means a logging failure never
                // stops the state from being returned.
                if (SnLog.UiWouldEmit("ui_state_derived", stStr, reasonCode))
                    SnLog.Ui("ui_state_derived", stStr, reasonCode, new Dictionary<string, object>
                    {
                        ["badge"] = badgeLabel ?? "",
                        ["badge_color"] = badgeColor.ToString(),
                        ["primary"] = safePrimary,
                        ["secondary"] = safeSecondary,
                        ["reason_summary"] = reasonSummary ?? "",
                        ["progress_mode"] = progressMode.ToString(),
                        ["progress_value"] = progressValue,
                        ["progress_done"] = progressDone,
                        ["progress_total"] = progressTotal,
                        ["attention"] = attention,
                        ["can_pause"] = canPause,
                        ["stale_s"] = stale,
                        ["retry"] = retry,
                        ["recommended_action"] = recommendedAction ?? "",
                        ["attention_since"] = attentionSince ?? "",
                    });
            }
            catch { }
            // ShowProgressBar follows the progress mode: it is true for any mode other than None.
            return new DerivedUserState
            {
                State = state,
                PrimaryText = safePrimary,
                SecondaryText = safeSecondary,
                BadgeLabel = badgeLabel ?? "",
                BadgeColor = badgeColor,
                ProgressMode = progressMode,
                // PAC-DT.2: completeness fields.
                ProgressValue = progressValue,
                ProgressDone = progressDone,
                ProgressTotal = progressTotal,
                ShowProgressBar = progressMode != ProgressMode.None,
                IsAttentionLevel = attention,
                StaleSeconds = stale,
                RetryAttempt = retry,
                ReasonCode = reasonCode ?? "",
                ReasonSummary = reasonSummary ?? "",
                CanPause = canPause,
                RecommendedAction = recommendedAction ?? "",
                AttentionSince = attentionSince ?? "",
            };
        }

        private static DerivedUserState Unknown()
        {
            // Fallback record with a Muted badge and reason code unknown_null_ctx. Numeric fields
            // and flags keep their defaults (zero and false).
            return new DerivedUserState
            {
                State = UserFacingSiteState.Unknown,
                PrimaryText = "",
                SecondaryText = "",
                ShowProgressBar = false,
                BadgeLabel = "",
                BadgeColor = BadgeColorRole.Muted,
                ProgressMode = ProgressMode.None,
                ReasonCode = "unknown_null_ctx",
                ReasonSummary = "Indeterminate state",
            };
        }

        /// <summary>Stable diag line per AGENT-03 plan §PC-A.3.5.</summary>
        public static string FormatDiagLine(string siteName, DerivedUserState s)
        {
            // A null state still produces a line, and a null site name prints as "?".
            if (s == null) return "site=" + (siteName ?? "?") + " derived=null";
            // Spaces in the badge become underscores so every key=value token stays free of
            // spaces. The progress value always uses three decimals with a dot, e.g. 0.5 becomes
            // "0.500", whatever the machine culture.
            return "site=" + (siteName ?? "?")
                + " state=" + s.State
                + " badge=" + (s.BadgeLabel ?? "").Replace(' ', '_')
                + " color=" + s.BadgeColor
                + " progress_mode=" + s.ProgressMode
                + " progress_value=" + s.ProgressValue.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)
                + " stale_s=" + s.StaleSeconds
                + " retry=" + s.RetryAttempt
                + " reason=" + s.ReasonCode
                + " attention=" + (s.IsAttentionLevel ? "1" : "0");
        }

    }
}
