/* ===========================================================================
 * ErrorCatalog.cs — CONSTITUTION v1 §7 (localized messages, normative).
 * -------------------------------------------------------------------------
 * Shared, single-source catalog of the operator-facing messages. Keyed by the
 * SAME reason codes build_activity_summary already publishes (incident_kind /
 * status_reason / finding), so the catalog is a pure copy-rename layer: the
 * engine logic is untouched and build_activity_summary's JSON shape is unchanged.
 *
 *  - INC-0x : incidents (a file that needs a decision)
 *  - NET-0x : connectivity / remote access / name problems
 *  - CFG-0x : configuration
 *  - DAT-0x : data / history anomalies
 *  - SYS-0x : system / engine / bootstrap / OTA
 *  - PUB-0x : publish side
 *  - OK     : healthy states (banner only)
 *
 * No em dash (U+2014) in the secondary strings (one-space-hyphen). ASCII code IDs. The UI is EN-only.
 * ======================================================================== */
using System;
using System.Collections.Generic;

namespace GalsaTra
{
    /// <summary>
    /// Severity drives the dot/banner and the popup template:
    /// Info = banner only; Warning/Error = open the incident popup.
    /// </summary>
    public static class ErrorCatalog
    {
        /// <summary>
        /// Each entry sets one of these levels. Info, Warning and Error have the underlying values
        /// 0, 1 and 2, so an Entry whose initializer left out Level would get Info, the zero value.
        /// No member of ErrorCatalog branches on Level.
        /// </summary>
        public enum Severity { Info, Warning, Error }

        /// <summary>
        /// One catalog row. The fields are public and mutable, and TryGet returns the same instance
        /// that is stored in ByReasonCode, so writing to an Entry obtained from TryGet changes what
        /// every later lookup returns for that reason code. A field left out of an initializer
        /// stays null, and FormatPrimary, FormatBadge and FormatExtended then return the caller's
        /// fallback, just as they do for an empty string.
        /// </summary>
        public class Entry
        {
            /// <summary>
            /// Not unique. Every healthy entry uses the literal OK, and FormatSecondary compares it
            /// with a case-sensitive ==, so only that exact spelling suppresses the code tag. Other
            /// codes are a family prefix plus a two-digit number, with a trailing letter for
            /// sub-cases such as NET-02b and NET-03b. Their order in the dictionary initializer has
            /// no meaning, which is why SYS-08 can sit between SYS-02 and SYS-03.
            /// </summary>
            public string Code;       // e.g. "INC-01" (shown as a muted footer tag)
            /// <summary>
            /// FormatBadge returns this short label, or the caller's fallback when it is null or
            /// empty. Several entries share a label, for example Up to date, Waiting, Update
            /// required, Slow reading and Retrying, so the badge alone does not identify the reason
            /// code.
            /// </summary>
            public string Badge;      // short label for the project-box badge
            /// <summary>
            /// FormatPrimary returns this headline under the same rule: null or empty means the
            /// fallback. For most healthy entries it is the only line with content besides the
            /// badge, because their Secondary is an empty string.
            /// </summary>
            public string Primary;    // Problem/Decision line (row headline, <= ~45 chars)
            /// <summary>
            /// FormatSecondary builds its result from this line. For a non-OK entry the result is
            /// Code, a space, an em dash, a space and this text, so ftp_timeout yields NET-04 —
            /// Will retry at the next cycle. Healthy entries such as aligned_clean set it to an
            /// empty string, and FormatSecondary then returns an empty string, not the caller's
            /// fallback.
            /// </summary>
            public string Secondary;  // Action/Impact line (one sentence, imperative if error)
            /// <summary>
            /// FormatExtended returns this plain-language text, or the fallback when it is null or
            /// empty. Every entry in the table fills it, including the healthy ones whose Secondary
            /// is empty.
            /// </summary>
            public string Extended;   // click target (plain language), replaces the raw engine log for non-devs
            /// <summary>
            /// Each entry sets this explicitly. Credential, name-resolution, configuration, engine,
            /// repeated-failure and unsafe-bootstrap codes use Error. Incidents and most other
            /// problems use Warning. All OK entries, plus states that recover on their own such as
            /// analysis_slowing, sync_stalled_retrying, sync_progress_slow, preimage_backup_made
            /// and bulk_upload_oversize, use Info.
            /// </summary>
            public Severity Level;
        }

        // Keyed by reason code (case-insensitive).
        public static readonly Dictionary<string, Entry> ByReasonCode =
            new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase)
        {
            // ---------- INCIDENTS (decide on a file) ----------
            { "incident_awaiting_user_decision", new Entry {
                Code = "INC-01", Badge = "Difference",
                Primary = "This file changed both on this PC and on the project cloud",
                Secondary = "Open the project to review both versions",
                Extended = "The same file was modified on this PC and on the project cloud. GalsaTra recorded both changes: open the project to compare the two versions.",
                Level = Severity.Warning } },

            { "rollback_blocked_dejavu", new Entry {
                Code = "INC-02", Badge = "Older version observed",
                Primary = "A file appears to have reverted to an older version",
                Secondary = "Open the project to review this observation",
                Extended = "GalsaTra observed that the version of this file on the project cloud is older than the one previously recorded. Open the project to review the timeline for this file.",
                Level = Severity.Warning } },

            { "hash_deja_vu", new Entry {
                Code = "INC-03", Badge = "Previously seen content",
                Primary = "This file's content matches a previously recorded version",
                Secondary = "Check whether this is an unintended restore",
                Extended = "This file now has content that GalsaTra had already recorded in the past. It may be an intentional restore or an accidental one: review it.",
                Level = Severity.Warning } },

            { "sync_batch_zero_progress", new Entry {
                Code = "INC-04", Badge = "No progress",
                Primary = "Observation started but no activity is being recorded",
                Secondary = "Possible connection or permission problem. Check the log",
                Extended = "The cycle started but is not recording any activity. This usually means an unstable network, a server that is not responding, or insufficient permissions on the server.",
                Level = Severity.Warning } },

            // ---------- CONNECTIVITY / REMOTE ACCESS / NAME ----------
            { "connection_auth_failure", new Entry {
                Code = "NET-01", Badge = "FTP credentials",
                Primary = "Cannot reach the FTP server",
                Secondary = "Check host, username and password in the project settings",
                Extended = "GalsaTra could not sign in to the server. Check the server address, the username and the password in the project settings.",
                Level = Severity.Error } },

            { "analysis_stalled", new Entry {
                Code = "NET-02", Badge = "Slow server",
                Primary = "The server has not responded for more than 3 minutes",
                Secondary = "We will retry automatically at the next cycle",
                Extended = "The FTP server is taking too long to respond while GalsaTra reads the project cloud. GalsaTra will keep retrying on its own.",
                Level = Severity.Warning } },

            { "analysis_slowing", new Entry {
                Code = "NET-02b", Badge = "Slow reading",
                Primary = "Reading the project cloud is running slowly",
                Secondary = "The server is responding more slowly than usual",
                Extended = "GalsaTra is still reading the activity on the project cloud, but the server is slower than usual. This is normal for projects with many files.",
                Level = Severity.Info } },

            { "sync_stalled_retrying", new Entry {
                Code = "NET-03", Badge = "Retrying",
                Primary = "Reading was interrupted, retrying",
                Secondary = "Check the stability of the connection",
                Extended = "Reading the project cloud was interrupted. GalsaTra will start again from the beginning. If this keeps happening, check the internet connection.",
                Level = Severity.Info } },

            { "sync_progress_slow", new Entry {
                Code = "NET-03b", Badge = "Slow reading",
                Primary = "Reading in progress, slower than usual",
                Secondary = "The server is responding with delays",
                Extended = "GalsaTra is reading the project cloud but it is slower than usual. This can happen with large files or when the network is congested.",
                Level = Severity.Info } },

            { "ftp_timeout", new Entry {
                Code = "NET-04", Badge = "FTP timeout",
                Primary = "The FTP server did not respond within the time limit",
                Secondary = "Will retry at the next cycle",
                Extended = "The connection exceeded the maximum wait time. GalsaTra will retry at the next cycle. If this happens often, check the network or the hosting.",
                Level = Severity.Warning } },

            { "ftp_name_invalid", new Entry {
                Code = "NET-05", Badge = "Invalid file name",
                Primary = "Some files have names the server does not accept",
                Secondary = "Rename the files, avoiding special characters (e.g. / : ? * | < > \")",
                Extended = "The FTP server rejects some file names because they contain unsupported characters. Rename them using only letters, numbers, hyphens and underscores.",
                Level = Severity.Warning } },

            { "net_dns_host_unreachable", new Entry {
                Code = "NET-06", Badge = "Server unreachable",
                Primary = "The FTP server name cannot be resolved",
                Secondary = "Check the internet connection or the server address in the settings",
                Extended = "This PC cannot find the address of the FTP server. It may be a connection problem, a DNS problem, or the server name in the project settings may be incorrect.",
                Level = Severity.Error } },

            // ---------- CONFIGURATION ----------
            { "folder_missing", new Entry {
                Code = "CFG-01", Badge = "Folder missing",
                Primary = "The local folder no longer exists",
                Secondary = "Reconnect the drive or change the path in the settings",
                Extended = "The project's local folder can no longer be reached. It may be a disconnected external drive or a changed path.",
                Level = Severity.Error } },

            { "remote_root_missing", new Entry {
                Code = "CFG-02", Badge = "Remote folder missing",
                Primary = "The configured remote folder does not exist on the server",
                Secondary = "Check the remote path in the project settings",
                Extended = "The remote path (e.g. /www.mysite.com/) does not exist on the FTP server. Check it in the project settings.",
                Level = Severity.Error } },

            { "permission_denied", new Entry {
                Code = "CFG-03", Badge = "Permission denied",
                Primary = "Insufficient permissions on the server",
                Secondary = "Contact the FTP administrator to enable access",
                Extended = "The server refused an operation because the FTP user does not have the required permissions. Contact the hosting administrator.",
                Level = Severity.Error } },

            // ---------- DATA / HISTORY ----------
            { "overwrite_local_prevented", new Entry {
                Code = "DAT-01", Badge = "Newer local version",
                Primary = "This PC has a newer version than the project cloud",
                Secondary = "Open the project to review this observation",
                Extended = "GalsaTra observed that the copy of this file on the project cloud is older than the one on this PC. GalsaTra recorded the difference in the timeline; nothing on this PC was changed.",
                Level = Severity.Warning } },

            { "preimage_backup_made", new Entry {
                Code = "DAT-02", Badge = "Change recorded",
                Primary = "A change to this file was recorded on the project cloud",
                Secondary = "Open the project timeline to see the recorded versions",
                Extended = "GalsaTra recorded that this file changed on the project cloud and noted the previous version in the timeline. You can review the history from the project view.",
                Level = Severity.Info } },

            // ---------- SYSTEM / ENGINE / BOOTSTRAP / OTA ----------
            { "engine_error", new Entry {
                Code = "SYS-01", Badge = "Engine error",
                Primary = "The observation engine stopped",
                Secondary = "Restart GalsaTra. If it persists, check for updates",
                Extended = "The observation engine ran into an error and stopped. Close and reopen GalsaTra. If the problem returns, check the Updates page.",
                Level = Severity.Error } },

            { "ota_required", new Entry {
                Code = "SYS-02", Badge = "Update required",
                Primary = "A required update has not been applied yet",
                Secondary = "Open the update window and install the new version",
                Extended = "A required GalsaTra update is available. Go to Updates and install it to keep observing this project.",
                Level = Severity.Warning } },

            // Deliberate pause by the GalsaTra update gate (NOT an engine failure): the project
            // cycle is on standby until the user installs the pending update. Calm Warning, not a panicked Error.
            { "sync_blocked_ota_pending", new Entry {
                Code = "SYS-08", Badge = "Update required",
                Primary = "Observation paused, waiting for an update",
                Secondary = "Install the update from the Updates window to resume",
                Extended = "Observation is paused: your version of GalsaTra is out of date. This is not an engine error, it is a user step. Open the Updates window and install the new version — observation resumes automatically.",
                Level = Severity.Warning } },

            { "bulk_upload_oversize", new Entry {
                Code = "SYS-03", Badge = "Large project",
                Primary = "The project exceeds the limits for fast reading",
                Secondary = "Using the file-by-file mode (slower but reliable)",
                Extended = "The project is too large to read as a single archive. GalsaTra will read the files one at a time: it will take longer but it is just as reliable.",
                Level = Severity.Info } },

            { "retry_max_exceeded", new Entry {
                Code = "SYS-04", Badge = "Too many failed attempts",
                Primary = "Reading the project cloud failed several times in a row",
                Secondary = "Check the connection and the credentials, then restart the project",
                Extended = "GalsaTra tried several times to read the project cloud without success. This usually means a network problem, wrong credentials or a server that is offline. Check these, then restart the project.",
                Level = Severity.Error } },

            { "bootstrap_unsafe_for_auto", new Entry {
                Code = "SYS-05", Badge = "Initial check",
                Primary = "The project needs a check before observation starts",
                Secondary = "Open the details and check the remote path",
                Extended = "Before it starts observing, GalsaTra noticed something unexpected: for example an apparently empty server while this PC has many files. Check that the remote path is correct before continuing.",
                Level = Severity.Error } },

            { "bootstrap_needs_review", new Entry {
                Code = "SYS-06", Badge = "Needs a check",
                Primary = "Starting the project needs a check from you",
                Secondary = "Open the details to confirm the initial configuration",
                Extended = "GalsaTra is not fully certain how to start observing this project. Open the details and confirm the configuration.",
                Level = Severity.Warning } },

            { "bootstrap_missing_stable", new Entry {
                Code = "SYS-07", Badge = "Files not yet read",
                Primary = "Some files have not been read yet",
                Secondary = "Open the details to see which ones and why",
                Extended = "GalsaTra is trying to read some files from the server but has not been able to for several cycles. Open the details to see which files and the specific reason for each.",
                Level = Severity.Warning } },

            // ---------- PUBLISH SIDE ----------
            { "publish_pending_systemic", new Entry {
                Code = "PUB-01", Badge = "Many records pending",
                Primary = "Many observations are awaiting confirmation from the server",
                Secondary = "Open the details to see which; GalsaTra will retry on its own",
                Extended = "The recorded observations were sent but the server has not yet confirmed they arrived correctly. If there are many, it is best to wait a few minutes or check the connection.",
                Level = Severity.Warning } },

            { "queue_blocked_by_incident", new Entry {
                Code = "PUB-02", Badge = "Recording on hold",
                Primary = "Some observations are on hold",
                Secondary = "Review the open differences first to resume recording",
                Extended = "There are observations waiting to be recorded, but the queue is on hold because other files have differences that have not been reviewed yet. Open the project and review the differences.",
                Level = Severity.Warning } },

            // ---------- HEALTHY (banner only) ----------
            { "aligned_clean", new Entry {
                Code = "OK", Badge = "Up to date",
                Primary = "History up to date", Secondary = "",
                Extended = "This PC and the project cloud match. No action needed: GalsaTra will check again at the next cycle.",
                Level = Severity.Info } },

            { "analysis_in_progress", new Entry {
                Code = "OK", Badge = "Reading",
                Primary = "Reading the project cloud", Secondary = "",
                Extended = "GalsaTra is reading the project cloud and comparing it with this PC to record what changed.",
                Level = Severity.Info } },

            { "sync_progress_normal", new Entry {
                Code = "OK", Badge = "Recording",
                Primary = "Recording activity", Secondary = "",
                Extended = "GalsaTra is recording the activity observed on the project cloud into the timeline. The bar below the title shows the progress.",
                Level = Severity.Info } },

            { "security_check_in_progress", new Entry {
                Code = "OK", Badge = "Checking",
                Primary = "Safety check in progress", Secondary = "",
                Extended = "GalsaTra observed a situation worth checking and is verifying it before continuing. If it needs a choice from you, it will appear as a difference.",
                Level = Severity.Info } },

            { "retry_in_progress", new Entry {
                Code = "OK", Badge = "Retrying",
                Primary = "Retrying", Secondary = "",
                Extended = "The last cycle did not complete. GalsaTra is retrying it automatically.",
                Level = Severity.Info } },

            { "waiting_next_cycle", new Entry {
                Code = "OK", Badge = "Waiting",
                Primary = "Waiting for the next cycle", Secondary = "",
                Extended = "The current cycle is finished. GalsaTra is waiting for the next automatic check (shown as a countdown).",
                Level = Severity.Info } },

            { "queued_for_lock", new Entry {
                Code = "OK", Badge = "Waiting",
                Primary = "Waiting for the connection to the same server", Secondary = "Another project on the same server is using it now",
                Extended = "Two projects that share the same FTP server cannot read it at the same time over the same connection. This project starts automatically as soon as the other one frees the line. Projects on different servers run in parallel.",
                Level = Severity.Info } },

            { "paused_manual", new Entry {
                Code = "OK", Badge = "Paused",
                Primary = "Observation paused", Secondary = "Click Play to resume",
                Extended = "You paused observation for this project. No activity will be recorded until you click Play.",
                Level = Severity.Info } },

            // CONSTITUTION v1 Annex A (normative) - optimistic synchronized + adversarial subordinate (CONSTITUTION_v1 §9).
            { "synchronized_with_incomplete", new Entry {
                Code = "OK", Badge = "Up to date",
                Primary = "Up to date, with some files still being read",
                Secondary = "GalsaTra is reading the remaining files one at a time",
                Extended = "Most of the project has been read. Some files have not been read yet and will be picked up in the next cycles without holding anything up.",
                Level = Severity.Info } },

            { "synchronized_with_publish_pending", new Entry {
                Code = "OK", Badge = "Up to date",
                Primary = "Up to date, awaiting confirmation from the server",
                Secondary = "GalsaTra will retry the confirmation automatically",
                Extended = "The recorded observations were sent but the server has not yet confirmed it received them. GalsaTra will check at the next cycle; confirmation usually arrives within a few seconds.",
                Level = Severity.Info } },

            { "synchronized_with_reviewable", new Entry {
                Code = "OK", Badge = "Up to date",
                Primary = "Up to date, with new items to look at",
                Secondary = "Open the project to see the details",
                Extended = "The timeline is up to date, but there are files with new items (differences or other versions) you may want to look at. Open the project to examine them.",
                Level = Severity.Info } },
        };

        /// <summary>Lookup by reason code; returns null if the code is unknown (caller falls back).</summary>
        public static Entry TryGet(string reasonCode)
        {
            // Null has to be rejected before the lookup, because Dictionary.TryGetValue throws
            // ArgumentNullException on a null key. An empty string is also stopped here, since no
            // key in the table is empty. In both cases the caller gets null, exactly as for an
            // unknown code, and every Format helper below relies on that null to switch to its
            // fallback.
            if (string.IsNullOrEmpty(reasonCode)) return null;
            Entry e;
            // The match ignores case because ByReasonCode was built with
            // StringComparer.OrdinalIgnoreCase, so FTP_TIMEOUT and ftp_timeout find the same
            // entry. Surrounding whitespace is not trimmed, so a code with a trailing space is
            // unknown and returns null.
            return ByReasonCode.TryGetValue(reasonCode, out e) ? e : null;
        }

        /// <summary>
        /// Convenience: the operator-facing secondary text for a reason code.
        /// Healthy codes OK collapse to the bare secondary (no code id shown in the banner);
        /// every other code shows "CODE — secondary". Unknown code: returns the fallback.
        /// (The banner keeps the Decision text, built by the caller from the body.)
        /// </summary>
        public static string FormatSecondary(string reasonCode, string fallback)
        {
            // All four Format helpers share the first step: an unknown, null or empty reason code
            // makes TryGet return null, and the caller's fallback is used instead of catalog text.
            Entry e = TryGet(reasonCode);
            // A null fallback is replaced with an empty string here, as in the other helpers, so
            // FormatSecondary never returns null.
            if (e == null) return fallback ?? "";
            // A healthy entry is recognized only by the exact Code OK. Its Secondary is returned
            // as stored, even when empty, so a known healthy code never falls back. With any
            // fallback, aligned_clean gives an empty string, while queued_for_lock gives its
            // one-line explanation with no code tag.
            if (e.Code == "OK") return e.Secondary ?? "";
            // Every other known code carries its id in front. For example, rollback_blocked_dejavu
            // gives INC-02 — Open the project to review this observation. An empty Secondary does
            // not trigger the fallback here; the result is then just the code and the separator.
            return e.Code + " — " + e.Secondary;
        }

        /// <summary>
        /// Returns the entry's headline. If the code is unknown or the entry's Primary is null or
        /// empty, it returns the fallback instead, with a null fallback turned into an empty
        /// string. For example, paused_manual gives Observation paused whatever the fallback is,
        /// while an unknown code returns the fallback unchanged.
        /// </summary>
        public static string FormatPrimary(string reasonCode, string fallback)
        {
            // Unlike FormatSecondary, this helper treats OK entries like any other and adds no
            // code tag.
            Entry e = TryGet(reasonCode);
            return (e != null && !string.IsNullOrEmpty(e.Primary)) ? e.Primary : (fallback ?? "");
        }

        /// <summary>
        /// Applies the same rule as FormatPrimary to Badge. Healthy states share labels, so
        /// aligned_clean and synchronized_with_incomplete both return Up to date; a caller that
        /// needs to tell them apart must keep the reason code or use FormatPrimary.
        /// </summary>
        public static string FormatBadge(string reasonCode, string fallback)
        {
            // An unknown code and a known code with an empty Badge give the same result here, so
            // the returned text cannot tell the caller which of the two happened.
            Entry e = TryGet(reasonCode);
            return (e != null && !string.IsNullOrEmpty(e.Badge)) ? e.Badge : (fallback ?? "");
        }

        /// <summary>
        /// Applies the same rule to Extended. OK entries are included, so waiting_next_cycle
        /// returns its countdown explanation here, whereas FormatSecondary returns an empty string
        /// for that same code.
        /// </summary>
        public static string FormatExtended(string reasonCode, string fallback)
        {
            // The entry is looked up again rather than shared with the other helpers, so calling
            // several Format helpers for one code costs one dictionary lookup each.
            Entry e = TryGet(reasonCode);
            return (e != null && !string.IsNullOrEmpty(e.Extended)) ? e.Extended : (fallback ?? "");
        }
    }
}
