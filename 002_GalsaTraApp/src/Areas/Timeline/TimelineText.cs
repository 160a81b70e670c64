/*
 * Supplies the fixed strings, sizes and timings of the activity timeline, and turns raw server
 * answers into display text. A /timeline/list body is checked by TimelineAnswerProblem and cut
 * into per-event JSON objects by SplitEvents. ParseCloudEventJson then reads each object into a
 * TimelineItem, using the hand-written ExtractStr, ExtractFirstArrayStr and ExtractLongField
 * scanners. Items then feed HumanLabel, ActionColor, When or RowTimeLabel, and Signature for
 * labels, colours, times and recognising events already loaded. Every member is static and no
 * state is kept between calls, so the helpers can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Avalonia.Media;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Timeline {
public static class TimelineText {
    /// <summary>
    /// Layout sizes for the header, each row and the body's top offset; BodyTopPad (74) is ten more
    /// than HeaderHeight (64).
    /// </summary>
    public const int HeaderHeight = 64;
    public const int RowHeight = 26;
    public const int BodyTopPad = 74;
    /// <summary>
    /// These timings are in milliseconds: 7000 is a seven-second refresh period, and the
    /// Backoff429Ms wait of 60000 is one minute.
    /// </summary>
    public const int RefreshIntervalMs = 7000;
    /// <summary>
    /// PageSize (50) and ItemsCap (5000) are event counts, so the cap equals a hundred pages.
    /// </summary>
    public const int PageSize = 50;
    public const int Backoff429Ms = 60000;
    public const int ItemsCap = 5000;

    public const string Title = "Activity";
    public const string FilterByAuthor = "Filter by author";
    public const string AllTab = "All";
    public const string RetryNow = "Retry now";
    public const string Retrying = "Retrying...";
    public const string CopyDiagnostics = "Copy diagnostics";
    public const string Copied = "Copied!";
    public const string LoadingTimeline = "Loading timeline...";
    public const string NoRecentActivity = "No recent activity for this project.";

    /// <summary>
    /// The seconds are written exactly as given, with no rounding or clamping: 42 gives "Throttled
    /// (42s)".
    /// </summary>
    public static string Throttled(long secsLeft) { return "Throttled (" + secsLeft + "s)"; }
    public static string LoadingSubtitle(string site) { return site + " · loading..."; }

    /// <summary>Empty-state message. When the cloud timeline is unavailable it says exactly
    /// that (plus the real reason) instead of claiming "no recent activity".</summary>
    public static string EmptyMessage(bool cloudOk, string err, DateTime failUtc, DateTime nowUtc, TimeZoneInfo tz) {
        // The error branch wins over the loading text. An unavailable cloud with a reason shows
        // that reason, then the local failure time only when failUtc is set (DateTime.MinValue
        // means unknown), then the retry note. Without a reason the cloud counts as still loading,
        // and only a working cloud with nothing to show gets NoRecentActivity.
        if (!cloudOk && !string.IsNullOrEmpty(err)) {
            return "Online timeline unavailable for this project:\n" + err
                + (failUtc != DateTime.MinValue ? "\n(" + When(failUtc, nowUtc, tz) + ")" : "")
                + "\nGalsaTra retries every few seconds.";
        }
        if (!cloudOk) return LoadingTimeline;
        return NoRecentActivity;
    }

    /// <summary>Header subtitle. When the cloud timeline is unavailable and nothing is loaded
    /// it says that (with the reason) instead of the generic "no recent activity".</summary>
    public static string Subtitle(string site, int total, bool cloudOk, string err) {
        // The unavailable wording applies only when nothing is loaded; once total is above zero
        // the count line is shown whatever the cloud state. The no-reason case returns text
        // without the site.
        if (!cloudOk && total == 0) {
            if (!string.IsNullOrEmpty(err)) return site + " · online timeline unavailable (" + err + ")";
            return "No recent activity";
        }
        // The singular is used only for exactly one. A total of 1 gives "1 recent event on this
        // project, newest first", while 0 or 12 use "events".
        string eventWord = total == 1 ? "event" : "events";
        return total + " recent " + eventWord + " on this project, newest first";
    }

    /// <summary>Single clear line for the banner while the CLOUD timeline is unavailable and
    /// there is nothing new from it. Without this the panel just "didn't refresh" with no explanation.</summary>
    public static string OfflineBannerText(string err, DateTime failUtc, DateTime nowUtc, TimeZoneInfo tz) {
        // Each middle part is optional and joined with " · ". An err of "timeout" and a failure at
        // 14:32 today give "Online timeline unavailable (timeout) · 14:32 · showing the events
        // already loaded". An empty err and an unset failUtc leave only the first and last parts.
        return "Online timeline unavailable"
            + (string.IsNullOrEmpty(err) ? "" : " (" + err + ")")
            + (failUtc == DateTime.MinValue ? "" : " · " + When(failUtc, nowUtc, tz))
            + " · showing the events already loaded";
    }

    /// <summary>"14:32" for today, "yesterday 14:32" for yesterday, "Mon 14:32" for this week,
    /// "3 Nov 14:32" for this year, "3 Nov 2025" otherwise. Empty when utc is unset.</summary>
    public static string When(DateTime utc, DateTime nowUtc, TimeZoneInfo tz) {
        // DateTime.MinValue is the unset marker, the same one EmptyMessage and OfflineBannerText
        // test before calling here.
        if (utc == DateTime.MinValue) return "";
        // Invariant culture keeps English day and month names and 24-hour digits whatever the
        // user's locale.
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var local = ToLocal(utc, tz);
        var nowLocal = ToLocal(nowUtc, tz);
        // Days are counted between local calendar dates, not elapsed hours. So 23:50 yesterday
        // seen at 00:10 today is one day apart and reads "yesterday 23:50".
        int daysDiff = (int)(nowLocal.Date - local.Date).TotalDays;
        // Zero or negative covers both same-day and future timestamps, which show the time only.
        if (daysDiff <= 0) return local.ToString("HH:mm", inv);
        if (daysDiff == 1) return "yesterday " + local.ToString("HH:mm", inv);
        // Two to six days back show the short weekday and time. Seven or more fall through to the
        // dated forms, which carry the year only when it differs from now's local year, and then
        // drop the time.
        if (daysDiff < 7) return local.ToString("ddd HH:mm", inv);
        if (local.Year == nowLocal.Year) return local.ToString("d MMM HH:mm", inv);
        return local.ToString("d MMM yyyy", inv);
    }

    public static DateTime ToLocal(DateTime utc, TimeZoneInfo tz) {
        // SpecifyKind relabels the value as UTC without shifting it, because ConvertTimeFromUtc
        // rejects a Local-kind value. A null zone falls back to the machine's local zone.
        return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), tz ?? TimeZoneInfo.Local);
    }

    public static string RowTimeLabel(DateTime tsUtc, DateTime nowUtc, TimeZoneInfo tz) {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var tsLocal = ToLocal(tsUtc, tz);
        var nowLocal = ToLocal(nowUtc, tz);
        // Today's rows show hours and minutes. Any other day, past or future, shows a two-digit
        // day and month separated by a slash, with no year.
        if (tsLocal.Date == nowLocal.Date) return tsLocal.ToString("HH:mm", inv);
        return tsLocal.ToString("dd/MM", inv);
    }

    /// <summary>"JORDAN" → "Jordan", "Jordan" → "Jordan" (unchanged),
    /// "jordan" → "jordan" (unchanged), "user@example.com" → unchanged (not an ALL-CAPS title).
    /// Leaves names with any lowercase letter untouched ("Jordan", "iPhone 15"); only names
    /// whose letters are all uppercase ("DESKTOP-ABC123") are normalized.</summary>
    public static string NiceName(string name) {
        // Null or empty input is returned unchanged, and whitespace-only input is returned
        // untrimmed; every other input comes back trimmed.
        if (string.IsNullOrEmpty(name)) return name;
        string trimmed = name.Trim();
        if (trimmed.Length == 0) return name;

        bool hasLower = false;
        bool hasLetter = false;
        // The scan stops at the first lowercase letter. Digits, dashes and symbols count as
        // neither, so "12345" has no letter and is returned as is.
        for (int i = 0; i < trimmed.Length; i++) {
            char c = trimmed[i];
            if (char.IsLetter(c)) {
                hasLetter = true;
                if (char.IsLower(c)) { hasLower = true; break; }
            }
        }

        // Only normalize when the name is entirely ALL CAPS (has letters, none lowercase).
        if (!hasLetter || hasLower) return trimmed;

        // Lower-cases everything, then raises the first character: "DESKTOP-ABC123" becomes
        // "desktop-abc123" and then "Desktop-abc123".
        string lower = trimmed.ToLowerInvariant();
        return char.ToUpperInvariant(lower[0]) + lower.Substring(1);
    }

    public static string Initials(string name) {
        // Splits on spaces, dots, @, underscores and dashes, dropping empty pieces, so null, empty
        // or separator-only names yield "?".
        string[] parts = (name ?? "").Split(new char[] { ' ', '.', '@', '_', '-' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return "?";
        string i = parts[0].Substring(0, 1);
        if (parts.Length > 1) {
            // Only take a second initial when the name is not an email address.
            if ((name ?? "").IndexOf('@') < 0) i += parts[1].Substring(0, 1);
        }
        // Upper-casing is invariant, so the result does not depend on the user's locale.
        return i.ToUpperInvariant();
    }

    /// <summary>Semantic per-class color (every event class is mapped to a real token color).</summary>
    public static Color ColorForClass(string cls) {
        // Class names are compared after lower-casing, so "Executed" and "executed" map alike;
        // null or unknown classes get Muted.
        switch ((cls ?? "").ToLowerInvariant()) {
            case "observed": case "classified": case "decided": return Theme.Tokens.Success;
            case "executed": case "verified": return Theme.Tokens.Primary;
            case "surfaced": case "derived": return Theme.Tokens.Warning;
            case "retained": case "suppressed": case "purged": return Theme.Tokens.Muted;
            case "diagnostic_alert": return Theme.Tokens.Warning;
            case "project_alert": return Theme.Tokens.Danger;
            default: return Theme.Tokens.Muted;
        }
    }

    /// <summary>Action-specific color for the row dot and header: the visual meaning comes from
    /// the EVENT (created=accent, modified=success, deleted=red, renamed/alerts=warning/red), not
    /// generically from the class. Falls back to <see cref="ColorForClass"/> for unknown events.</summary>
    public static Color ActionColor(string ev, string cls) {
        // Event names here are matched case-sensitively, unlike the class fallback, so
        // "File_Created" falls through to ColorForClass.
        switch (ev ?? "") {
            case "file_created": case "file_restored": case "file_upload_completed": case "file_download_completed": return Theme.Tokens.Primary;   // accent
            case "file_modified": return Theme.Tokens.Success;                                                                                      // green
            case "file_deleted": case "file_deleted_local": case "file_upload_failed": case "file_download_failed": return Theme.Tokens.Danger;     // red
            case "file_renamed": case "file_moved": case "file_copied": return Theme.Tokens.Warning;                                               // warning
            case "agent_session_started": case "grant_authorized": case "agent_session_ended": return Theme.Tokens.Primary; // accent / session
            case "grant_rejected": return Theme.Tokens.Danger;                                                              // project busy
            case "incident_re_observed": case "incident_created": case "multi_gate_conflict": case "conflict_detected": return Theme.Tokens.Warning;
            case "project_alert": return Theme.Tokens.Danger;
            default: return ColorForClass(cls);
        }
    }
    public static string FormatIncidentReason(string reasonCode) {
        // Null or empty codes give an empty string, and unknown codes pass through unchanged.
        if (string.IsNullOrEmpty(reasonCode)) return "";
        switch (reasonCode) {
            case "multi_gate_conflict": return "modified by another PC";
            case "remote_newer_multi_gate": return "server version is newer";
            case "local_newer": return "local version is newer";
            case "size_mismatch": return "size mismatch";
            case "hash_mismatch": return "content differs";
            case "stale_tracking": return "stale tracking";
            default: return reasonCode;
        }
    }

    /// <summary>Human-readable label for a timeline event, derived from the event name and its
    /// context (summary counts / result / reason_code). Unknown snake_case events fall back to
    /// "Event (class)", other unknown names to the raw name, then "Event".</summary>
    public static string HumanLabel(TimelineItem it) {
        // Matching is exact and case-sensitive, and a null EventName reaches the default branch.
        string ev = it.EventName;
        switch (ev) {
            // ---- one-shot effects ----
            case "file_created": return "File created";
            case "file_modified": return "File modified";
            case "file_deleted": return "File deleted";
            case "file_copied": return "File copied";
            case "file_renamed": return "File renamed/moved";
            case "file_moved": return "File moved";
            case "file_restored": return "File restored";

            // ---- cycle lifecycle ----
            case "cycle_started": return "Cycle started";
            case "cycle_completed": {
                // The four counts are summed first, so a cycle with all of them at zero gets a
                // fixed label. Otherwise only the non-zero counts are listed, in a fixed order.
                // For example, 3 uploaded and 1 server removal give "Cycle: 3 uploaded, 1 removed
                // (server)".
                if (it.CtxUploaded + it.CtxDownloaded + it.CtxDelLocal + it.CtxDelRemote == 0) return "Cycle: no changes";
                var parts = new List<string>();
                if (it.CtxUploaded > 0) parts.Add(it.CtxUploaded + " uploaded");
                if (it.CtxDownloaded > 0) parts.Add(it.CtxDownloaded + " downloaded");
                if (it.CtxDelLocal > 0) parts.Add(it.CtxDelLocal + " removed (local)");
                if (it.CtxDelRemote > 0) parts.Add(it.CtxDelRemote + " removed (server)");
                return "Cycle: " + string.Join(", ", parts.ToArray());
            }

            // ---- scans ----
            case "scan_local_completed": return "Local scan" + (it.CtxFiles > 0 ? " · " + it.CtxFiles + " files" : "");
            case "scan_remote_completed": return "Server scan" + (it.CtxFiles > 0 ? " · " + it.CtxFiles + " files" : "");

            // ---- publish ----
            case "publish_attempt_completed": return "Publish attempt" + (string.IsNullOrEmpty(it.Result) ? "" : " (" + it.Result + ")");
            case "publish_attempt_started": return "Publish started";

            // ---- authoritative states ----
            case "stale_tracking_detected": return "Stale tracking";
            case "size_drift_detected": return "Size drift";

            // ---- snapshots / purge ----
            case "periodic_snapshot_created": return "Hourly snapshot";
            case "tracking_state_purged": return "Tracking purged";
            case "force_resync_requested": return "Forced re-sync";

            // ---- conflict resolution (cross-actor) ----
            case "conflict_resolved_by_user": return "Conflict resolved" + (string.IsNullOrEmpty(it.Decision) ? "" : " (" + it.Decision + ")");

            // ---- executor result ----
            case "action_skipped": return "Skipped (" + it.ReasonCode + ")";
            case "file_upload_completed": return "File uploaded";
            case "file_upload_failed": return "Upload failed";
            case "file_deleted_local": return "File removed locally";

            // ---- derived UI ----
            case "ui_state_derived": return "UI updated" + (string.IsNullOrEmpty(it.Decision) ? "" : ": " + it.Decision);
            case "ui_summary_aggregated": return "Home summary";

            // ---- lifecycle ----
            case "app_started": return "GalsaTra started";
            case "app_stopping": return "GalsaTra shutting down";
            case "ota_download_started": return "Update download";
            case "ota_download_completed": return "Update downloaded";
            case "timeline_opened": return "Timeline opened";
            case "forensic_pack_exported": return "Diagnostic pack";
            case "cross_gate_activity_detected": return "Change from another gate detected";
            case "upload_blocked_remote_newer": return "Upload blocked (remote newer)";

            // ---- incident / conflict ----
            case "incident_created": return "File to review" + (string.IsNullOrEmpty(it.ReasonCode) ? "" : " (" + FormatIncidentReason(it.ReasonCode) + ")");
            case "incident_re_observed": return "File to review again" + (string.IsNullOrEmpty(it.ReasonCode) ? "" : " (" + FormatIncidentReason(it.ReasonCode) + ")");
            case "incident_resolved": return "File resolved" + (string.IsNullOrEmpty(it.Decision) ? "" : " (" + it.Decision + ")");
            case "incident_status_changed": return "File status changed" + (string.IsNullOrEmpty(it.Decision) ? "" : ": " + it.Decision);
            case "multi_gate_conflict": return "Multi-gate conflict";
            case "conflict_detected": return "Conflict detected";
            case "file_download_completed": return "File downloaded";
            case "file_download_failed": return "Download failed";
            case "timeline_cloud_fetch_failed": return "Diagnostic: online timeline unavailable";
            case "timeline_cloud_fetch_timeout": return "Diagnostic: online timeline timeout";
            case "timeline_cloud_unreachable": return "Diagnostic: online timeline unavailable";

            // ---- agent / grant ----
            case "grant_authorized": return "Authorized (agent)";
            case "grant_rejected": return "Rejected — project busy (agent)";
            case "agent_session_started":
                // The session's decision is its user-visible title; without one a generic label is shown.
                return string.IsNullOrEmpty(it.Decision) ? "Work session started" : it.Decision;
            case "agent_session_ended": return "Work session" + (string.IsNullOrEmpty(it.Decision) ? " ended" : ": " + it.Decision);

            default: {
                string raw = ev ?? "";
                // A non-empty, all-lowercase name containing an underscore counts as an unlisted
                // internal event and is shown by its class. For example, "sync_paused" with class
                // "executed" gives "Event (executed)". Anything else, such as "CustomThing", is
                // shown raw.
                if (!string.IsNullOrEmpty(raw) && raw.IndexOf('_') >= 0 && raw == raw.ToLowerInvariant()) {
                    return string.IsNullOrEmpty(it.EventClass) ? "Event" : "Event (" + it.EventClass + ")";
                }
                return string.IsNullOrEmpty(raw) ? "Event" : raw;
            }
        }
    }

    /// <summary>The user-facing summary label for a project's primary state. An empty value
    /// shows "(unknown)"; unknown values show the raw state name rather than a blank.</summary>
    public static string UserFacingPrimary(string p) {
        // Matching is exact and case-sensitive, so "alignedclean" is shown raw.
        if (string.IsNullOrEmpty(p)) return "(unknown)";
        switch (p) {
            case "AlignedClean":                return "Aligned (no issues)";
            case "OperationalWithReviewable":   return "Operational (some files to review)";
            case "OperationalWithPendingPublish": return "Operational (publishes queued)";
            case "AttentionRequiredSystemic":   return "Attention: persistent system error";
            case "BootstrapBlocked":            return "Bootstrap blocked";
            case "BootstrapNeedsReview":        return "Bootstrap needs review";
            case "BootstrapUnsafe":             return "Bootstrap unsafe";
            case "Paused":                      return "Paused (manual)";
            case "IncidentOpen":                return "Incident open";
            default:                            return p;
        }
    }

    /// <summary>True for any PRIMARY state that means the project needs the user
    /// (health/maintenance problem) as opposed to a healthy/neutral condition; aligned,
    /// operational, paused and review states do NOT match.</summary>
    public static bool IsProjectProblemState(string primaryState) {
        string p = primaryState ?? "";
        // Null is treated as empty and matches none of the four states.
        return p == "AttentionRequiredSystemic" || p == "IncidentOpen"
            || p == "BootstrapBlocked" || p == "BootstrapUnsafe";
    }

    // Delegate to SnLog, which owns the event taxonomy.
    public static bool IsUserFacingEvent(string evName) { return SnLog.IsUserFacingEvent(evName ?? ""); }

    /// <summary>Events of the legacy observe layer: file, scan, publish-attempt, cycle and
    /// drift/external-change events.</summary>
    public static bool IsLegacyObserveEvent(string ev) {
        if (string.IsNullOrEmpty(ev)) return false;
        // The name is lower-cased first, so prefixes and names match in any case. The
        // "publish_attempt" prefix covers both the started and the completed events.
        string e = ev.ToLowerInvariant();
        return e.StartsWith("file_", StringComparison.Ordinal)
            || e.StartsWith("scan_", StringComparison.Ordinal)
            || e.StartsWith("publish_attempt", StringComparison.Ordinal)
            || e == "cycle_started" || e == "cycle_completed"
            || e == "drift_observed" || e == "external_change_detected"
            || e == "size_drift_detected" || e == "cross_gate_activity_detected"
            || e == "upload_blocked_remote_newer";
    }

    /// <summary>Signature over timestamp, event, path and gate, used to recognize an event
    /// that was already loaded.</summary>
    public static string Signature(TimelineItem it) {
        // The round-trip "o" format keeps full tick precision, so two events a fraction of a
        // second apart differ. A null name, path or gate adds nothing between the bars, so null
        // and empty produce the same signature.
        return it.TsUtc.ToString("o", System.Globalization.CultureInfo.InvariantCulture)
            + "|" + it.EventName + "|" + it.PathRel + "|" + it.Gate;
    }

    /// <summary>True when the body is a real GalsaTra control-plane answer.</summary>
    public static bool IsControlPlaneAnswer(string body) { return RemoteApi.IsControlPlaneAnswer(body); }

    /// <summary>Null when the /timeline/list answer is usable; otherwise the human reason why
    /// it is not (not a GalsaTra answer, a refusal, or no events list).</summary>
    public static string TimelineAnswerProblem(string body) {
        // Checks run in order: the envelope, then a refusal, then the events key. The text is
        // searched as raw JSON rather than parsed, so both spacings of "ok":false are tried.
        if (!IsControlPlaneAnswer(body)) return "the answer is not from GalsaTra (no GalsaTra envelope)";
        string s = body ?? "";
        if (s.IndexOf("\"ok\":false", StringComparison.Ordinal) >= 0 || s.IndexOf("\"ok\": false", StringComparison.Ordinal) >= 0) {
            // Carries the error code when present; informational either way.
            int ci = s.IndexOf("\"code\"", StringComparison.Ordinal);
            string code = "";
            // The code is the first quoted value after the colon that follows the first "code"
            // key, so `"code":"x"` yields "x". If no closing quote is found, the code stays empty
            // and the message has no parentheses.
            if (ci >= 0) { int q1 = s.IndexOf('"', s.IndexOf(':', ci) + 1); int q2 = q1 >= 0 ? s.IndexOf('"', q1 + 1) : -1; if (q1 >= 0 && q2 > q1) code = s.Substring(q1 + 1, q2 - q1 - 1); }
            return "GalsaTra refused the request" + (code == "" ? "" : " (" + code + ")");
        }
        // Any "events" key anywhere in the body passes this check. An empty array still counts as
        // usable and simply gives no items.
        if (s.IndexOf("\"events\"", StringComparison.Ordinal) < 0) return "the GalsaTra answer has no events list";
        return null;
    }

    /// <summary>Parse one cloud event object (received_at/ts_utc, event_type/event, category,
    /// component, rel_path/path_rel, decision, result, reason_code, gate_id, user_label, seq,
    /// user_id ...) into a TimelineItem; null when it has no event name.</summary>
    public static TimelineItem ParseCloudEventJson(string json, DateTime fallbackUtc) {
        try {
            var ti = new TimelineItem();
            // Each field takes the first non-empty value among several alternative keys, in the
            // listed priority, so differently named keys for the same value all work. An absent or
            // unparsable timestamp takes fallbackUtc.
            string ts = FirstNonEmpty(ExtractStr(json, "received_at"), ExtractStr(json, "ts_utc"), ExtractStr(json, "created_at"));
            ti.TsUtc = ParseTs(ts, fallbackUtc);
            ti.EventClass = FirstNonEmpty(ExtractStr(json, "category"), ExtractStr(json, "class"));
            ti.EventName = FirstNonEmpty(ExtractStr(json, "event_type"), ExtractStr(json, "event"));
            ti.Component = ExtractStr(json, "component");
            // rel_path is an array; fall back to string forms.
            // For renames, build "old -> new" format.
            string newPath = FirstNonEmpty(ExtractFirstArrayStr(json, "rel_path"), ExtractStr(json, "path_rel"), ExtractStr(json, "path"));
            string oldPath = ExtractStr(json, "old_path");
            // Only file_renamed gets the "old -> new" form; a move or copy that carries old_path
            // keeps just the new path.
            if (!string.IsNullOrEmpty(oldPath) && ti.EventName == "file_renamed") {
                ti.PathRel = oldPath + " -> " + newPath;
            } else {
                ti.PathRel = newPath;
            }
            ti.Decision = FirstNonEmpty(ExtractStr(json, "decision"), ExtractStr(json, "objective"));
            ti.ReasonCode = ExtractStr(json, "reason_code");
            ti.Result = ExtractStr(json, "result");
            ti.Gate = FirstNonEmpty(ExtractStr(json, "gate_id"), ExtractStr(json, "_gate"), ExtractStr(json, "agent_id"));
            // The display name goes through NiceName, so an all-caps label is reduced to one
            // leading capital.
            ti.GateName = NiceName(FirstNonEmpty(ExtractStr(json, "user_label"), ExtractStr(json, "actor"), ExtractStr(json, "_gate_name")));
            // Counters read as 0 when a field is missing, quoted, unparsable or outside the int
            // range.
            ti.CtxUploaded = ExtractInt(json, "uploaded");
            ti.CtxDownloaded = ExtractInt(json, "downloaded");
            ti.CtxDelLocal = ExtractInt(json, "del_local");
            ti.CtxDelRemote = ExtractInt(json, "del_remote");
            ti.CtxFiles = ExtractInt(json, "files");
            ti.Seq = ExtractLongField(json, "seq", 0L);
            ti.UserId = ExtractStr(json, "user_id");
            // This check comes last, so an object without an event name is dropped after all its
            // fields were read. Any exception thrown inside the scanners also yields null.
            if (string.IsNullOrEmpty(ti.EventName)) return null;
            return ti;
        } catch { return null; }
    }

    /// <summary>Split /timeline/list answer into the raw JSON objects of its "events" array
    /// (brace matching — there are no newlines between objects).</summary>
    public static List<string> SplitEvents(string body) {
        var res = new List<string>();
        if (string.IsNullOrEmpty(body)) return res;
        // Only the first "events" key is used. The array runs from the first '[' after it to the
        // last ']' anywhere in the body.
        int evk = body.IndexOf("\"events\"", StringComparison.Ordinal);
        if (evk < 0) return res;
        int lb = body.IndexOf('[', evk);
        if (lb < 0) return res;
        int rb = body.LastIndexOf(']');
        if (rb < 0 || rb <= lb) return res;
        string arr = body.Substring(lb + 1, rb - lb - 1);
        int depth = 0, start = -1;
        // Depth counts open braces, so nested objects stay inside their parent. For
        // [{"a":{"b":1}},{"c":2}] the pieces are {"a":{"b":1}} and {"c":2}. Text between objects,
        // such as commas, is ignored.
        for (int i = 0; i < arr.Length; i++) {
            char c = arr[i];
            if (c == '{') { if (depth == 0) start = i; depth++; }
            else if (c == '}') {
                depth--;
                if (depth == 0 && start >= 0) { res.Add(arr.Substring(start, i - start + 1)); start = -1; }
            }
        }
        return res;
    }

    private static string FirstNonEmpty(params string[] vals) {
        // Returns "" rather than null when every value is empty, so callers can concatenate and
        // compare the result directly.
        if (vals != null) foreach (var v in vals) if (!string.IsNullOrEmpty(v)) return v;
        return "";
    }

    private static DateTime ParseTs(string s, DateTime fallbackUtc) {
        DateTime dt;
        // RoundtripKind honours a trailing Z or offset, and ToUniversalTime then converts,
        // treating a timestamp with no zone as local time. Empty or unparsable text yields
        // fallbackUtc unchanged.
        if (DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out dt)) return dt.ToUniversalTime();
        return fallbackUtc;
    }

    public static string ExtractStr(string line, string key) {
        // Scan string values char by char honoring escapes, so escaped quotes (\")
        // don't truncate user names or reasons.
        if (line == null) return "";
        // Only the compact form "key":"value" matches, so a space after the colon or a non-string
        // value gives "". The first occurrence anywhere in the text is used, nested objects
        // included.
        string pat = "\"" + key + "\":\"";
        int i = line.IndexOf(pat, StringComparison.Ordinal);
        if (i < 0) return "";
        int start = i + pat.Length, j = start;
        while (j < line.Length) {
            char ch = line[j];
            // A backslash skips itself and the next character, so \" does not end the value.
            if (ch == '\\') { j += 2; continue; }
            if (ch == '"') break;
            j++;
        }
        // A value with no closing quote yields "".
        if (j >= line.Length) return "";
        // Unescapes \" and \\ and turns \n and \t into spaces; other escapes stay in their escaped
        // form.
        return line.Substring(start, j - start).Replace("\\\"", "\"").Replace("\\\\", "\\").Replace("\\n", " ").Replace("\\t", " ");
    }

    /// <summary>First string inside a JSON array value: `"rel_path":["a/b.txt"]` → "a/b.txt".</summary>
    private static string ExtractFirstArrayStr(string json, string key) {
        // Scan char by char so escaped quotes (\") inside names don't truncate the value;
        // stop at the array's closing bracket so empty arrays yield "".
        try {
            int i = json.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
            if (i < 0) return "";
            int lb = json.IndexOf('[', i);
            if (lb < 0) return "";
            // The first quote after '[' must come before the first ']' after it, otherwise the
            // array counts as empty: ["x"] gives x and [] gives "".
            int q1 = json.IndexOf('"', lb + 1);
            if (q1 < 0) return "";
            int br = json.IndexOf(']', lb + 1);
            if (br >= 0 && br < q1) return "";
            var sb = new System.Text.StringBuilder();
            for (int k = q1 + 1; k < json.Length; k++) {
                char ch = json[k];
                // Any escaped character is kept without its backslash, so \" becomes a quote and
                // \n becomes the letter n.
                if (ch == '\\' && k + 1 < json.Length) { sb.Append(json[k + 1]); k++; continue; }
                if (ch == '"') break;
                sb.Append(ch);
            }
            return sb.ToString();
        } catch { return ""; }
    }

    /// <summary>Numeric JSON field ("seq":4123) → value, or <paramref name="absent"/> when
    /// missing/garbled. Same hand-parsed style as ExtractStr.</summary>
    public static long ExtractLongField(string line, string key, long absent) {
        // line must not be null, and the first occurrence of the key wins.
        string pat = "\"" + key + "\":";
        int i = line.IndexOf(pat, StringComparison.Ordinal);
        if (i < 0) return absent;
        int j = i + pat.Length;
        while (j < line.Length && (line[j] == ' ' || line[j] == '\t')) j++;
        if (j < line.Length && line[j] == '"') return absent;   // quoted, not a number
        int start = j;
        // Only digits and signs are collected, so "seq":4123, stops at the comma and yields 4123.
        // A run such as "1-2" fails TryParse and yields absent, as does a value beyond the long
        // range.
        while (j < line.Length) { char ch = line[j]; if (!char.IsDigit(ch) && ch != '-' && ch != '+') break; j++; }
        if (j == start) return absent;
        long v;
        if (!long.TryParse(line.Substring(start, j - start), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out v)) return absent;
        return v;
    }

    private static int ExtractInt(string line, string key) {
        long v = ExtractLongField(line, key, 0L);
        // Values outside the int range become 0, the same as a missing field, instead of wrapping.
        return (v >= int.MinValue && v <= int.MaxValue) ? (int)v : 0;
    }

    /// <summary>Deliberately non-reversible short form (first 4 bytes of SHA-256, hex) for the
    /// copied-diagnostics path; never embed a raw install/device secret here.</summary>
    public static string SanitizeInstallId(string installIdRaw) {
        // Null or empty ids give the fixed "[redacted]" text, and so does any failure while
        // hashing.
        if (string.IsNullOrEmpty(installIdRaw)) return "[redacted]";
        try {
            using (var sha = SHA256.Create()) {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(installIdRaw));
                var sb = new StringBuilder();
                // Each of the four bytes becomes two lowercase hex digits, giving eight characters
                // plus "..." for eleven in all.
                for (int i = 0; i < 4 && i < h.Length; i++) sb.Append(h[i].ToString("x2"));
                return sb.ToString() + "...";
            }
        } catch { return "[redacted]"; }
    }
}
}
