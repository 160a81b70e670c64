/*
 * Holds the fixed English texts the interface shows, grouped by area into nested static classes,
 * plus two formatters that build badge and summary strings from counts. Texts with {0} or {1} are
 * composite format strings for string.Format, so the placeholder order is part of each constant's
 * contract. The formatters pick singular or plural forms and leave out zero counts instead of
 * printing them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalsaTra
{
    /// <summary>
    /// Centralized constants for all user-facing strings.
    /// Single source of truth for UI text: reuse these, do not hardcode strings.
    /// </summary>
    public static class UXCopy
    {
        // ---- Stati di sincronizzazione ----
        public const string Idle_Summary = "No active projects";

        // ---- Formatters generici per UI ----

        /// <summary>Restituisce "{n} recorded file" o "{n} recorded files" - plurale automatico.</summary>
        public static string FormatProtectedBadge(int count)
        {
            // Zero or negative counts give an empty string so the badge can be hidden; 1 gives "1
            // recorded file", 7 gives "7 recorded files".
            if (count <= 0) return "";
            return count == 1
                ? string.Format(Badges.ProtectedFile, count)
                : string.Format(Badges.ProtectedFiles, count);
        }

        /// <summary>Riepilogo globale per topbar/home card: "{n} aligned · {n} syncing · {n} need attention · {n} paused".</summary>
        public static string FormatGlobalSummary(int aligned, int active, int attention, int paused)
        {
            // Only positive counts get a segment, always in the order aligned, syncing, attention,
            // paused; the active parameter is labelled "syncing".
            var parts = new List<string>();
            if (aligned > 0) parts.Add(aligned + " aligned");
            if (active > 0) parts.Add(active + " syncing");
            // Only the attention segment changes its verb for a count of one: 1 gives "1 needs
            // attention", 2 gives "2 need attention".
            if (attention > 0) parts.Add(attention + (attention == 1 ? " needs attention" : " need attention"));
            if (paused > 0) parts.Add(paused + " paused");
            // Example: (3, 0, 1, 2) gives "3 aligned · 1 needs attention · 2 paused"; all counts
            // zero or negative give Idle_Summary.
            if (parts.Count == 0) return Idle_Summary;
            return string.Join(" · ", parts.ToArray());
        }

        // ---- Badge e label ----
        public static class Badges
        {
            /// <summary>
            /// ProtectedFile and ProtectedFiles are the singular and plural forms chosen by
            /// FormatProtectedBadge; both take the count as {0}.
            /// </summary>
            public const string ProtectedFile = "{0} recorded file";
            public const string ProtectedFiles = "{0} recorded files";
            public const string ProtectedTooltip = "GalsaTra recorded activity on {0} files";

            public const string Attention = "Attention";
            /// <summary>
            /// {0} is the number of files; the text is always plural, so a count of one still reads
            /// "files".
            /// </summary>
            public const string AttentionNFiles = "{0} files need attention";
            public const string PausedBadge = "Paused";

            public const string LastSync = "Last sync: {0}";
            /// <summary>
            /// LastProgress and NextRetry expect a number of seconds in {0}; LastSync inserts its
            /// {0} as given.
            /// </summary>
            public const string LastProgress = "Last advancement {0}s ago";
            public const string NextRetry = "Next retry in {0}s";
        }

        // Avviso "cartella su cloud service": viene mostrato quando l'utente seleziona
        // / crea come LOCALE un sottopath di un cloud service (OneDrive/Dropbox/Google
        // Drive/iCloud). Avverte del rischio di conflitti/ping-pong perche il cloud
        // service potrebbe spostare il file senza che GalsaTra lo noti.
        public static class CloudDrive
        {
            /// <summary>
            /// Title shared by every cloud-folder warning; one of the WarningSub texts below
            /// supplies the body.
            /// </summary>
            public const string WarningTitle = "Local folder on a cloud service";

            // Per-vendor messaging: il vendor viene selezionato a runtime in base al path scelto.
            public const string WarningSubOneDrive =
                "You selected a folder inside OneDrive. The cloud service can move or rename files without GalsaTra noticing, risking conflicts and ping-pong. Make sure this folder isn't also synced elsewhere.";
            /// <summary>
            /// The vendor variants differ only in the service named in their first sentence.
            /// </summary>
            public const string WarningSubDropbox =
                "You selected a folder inside Dropbox. The cloud service can move or rename files without GalsaTra noticing, risking conflicts and ping-pong. Make sure this folder isn't also synced elsewhere.";
            public const string WarningSubGoogle =
                "You selected a folder inside Google Drive. The cloud service can move or rename files without GalsaTra noticing, risking conflicts and ping-pong. Make sure this folder isn't also synced elsewhere.";
            public const string WarningSubICloud =
                "You selected a folder inside iCloud Drive. The cloud service can move or rename files without GalsaTra noticing, risking conflicts and ping-pong. Make sure this folder isn't also synced elsewhere.";
            /// <summary>
            /// Fallback body that names no service; unlike the vendor variants it leaves out the
            /// conflicts and ping-pong clause.
            /// </summary>
            public const string WarningSubGeneric =
                "You selected a folder inside a cloud service. The service can move or rename files without GalsaTra noticing. Make sure this folder isn't also synced elsewhere.";

            /// <summary>
            /// WarningBadge and WarningAction are short forms for a badge and its suggested step.
            /// </summary>
            public const string WarningBadge = "Cloud drive detected";
            public const string WarningAction = "Make sure the folder isn't synced elsewhere";
        }

        // ---- Pagine UI: titoli ed eyebrow ----
        public static class Titles
        {
            /// <summary>
            /// Each page title is paired with a subtitle; the Account section names are headings
            /// within that page.
            /// </summary>
            public const string ProjectsPage = "Projects";
            public const string ProjectsSubtitle = "Create your own project, and let GalsaTra do the rest.";

            public const string AccountPage = "Account";
            public const string AccountSubtitle = "Your profile, active session, and personal settings.";

            public const string AccountSectionProfile = "Profile";
            public const string AccountSectionSession = "Active session";
            public const string AccountSectionPrivacy = "Privacy and telemetry";
            public const string AccountSectionAdvanced = "Advanced settings";

            public const string UpdatePage = "Updates";
            public const string UpdateSubtitle = "Check if a new version is available and choose when to install it.";

            public const string ExplorerPage = "Explorer";
            public const string ExplorerSubtitle = "Check at a glance if the project is aligned and where there are differences.";

            public const string WizardPage = "New project";
            public const string WizardStepOrigin = "Origin";
            public const string WizardStepLocal = "Local folder";
            public const string WizardStepCloud = "Cloud";
            public const string WizardStepConfirm = "Confirm";
        }

        // ---- Stati dettagliati di sincronizzazione per card ----
        // Ogni stato Idle/Analyzing/Downloading/Uploading/Syncing/... ha una
        // label user-friendly separata dall'ID tecnico operativo, riusata
        // per coerenza tra card dashboard, badge e banner.
        public static class States
        {
            public const string Aligned    = "Aligned";
            public const string AlignedSubtitle = "No changes to sync";

            public const string Analyzing  = "Checking for changes";
            /// <summary>
            /// Most states come as a plain label plus a variant with {0}; here {0} is the number of
            /// files to verify.
            /// </summary>
            public const string AnalyzingWithCount = "Analyzing: {0} files to verify";

            public const string Syncing         = "Syncing";
            /// <summary>
            /// {0} is the number of files done and {1} the total, e.g. 12 and 40 give "12/40 files
            /// synced".
            /// </summary>
            public const string SyncingWithProgress = "{0}/{1} files synced";

            public const string Downloading = "Downloading";
            public const string Uploading   = "Uploading";

            public const string SecurityCheck = "Security check in progress";
            public const string SecurityCheckCount = "Security check on {0} files";

            public const string Waiting     = "Waiting for the server";
            /// <summary>
            /// The {0} in WaitingForOp and RetryingOp is inserted as given, after "Waiting: " and
            /// "Retrying ".
            /// </summary>
            public const string WaitingForOp = "Waiting: {0}";

            public const string Retrying = "Retrying sync";
            public const string RetryingOp = "Retrying {0}";

            public const string SlowConnection = "Slow connection";

            public const string AttentionRequired = "Attention needed";
            /// <summary>
            /// FilesMissing and FilesToVerify take a file count in {0} and are always plural.
            /// </summary>
            public const string FilesMissing = "{0} files missing";
            public const string FilesToVerify = "{0} files need verification";

            /// <summary>
            /// SyncFailed, ConnectionUnavailable and BootstrapFailed are the error-state titles.
            /// </summary>
            public const string SyncFailed      = "Sync failed";
            public const string ConnectionUnavailable = "Connection unavailable";
            public const string BootstrapFailed = "Could not complete bootstrap";

            public const string Paused = "Paused";
            public const string PausedManually = "Paused manually";

            /// <summary>
            /// The bootstrap-unsafe texts come in three lengths: a full title with subtitle, a
            /// badge, and a short title with a short subtitle.
            /// </summary>
            public const string BootstrapUnsafeForAuto =
                "Project not safe for automatic bootstrap";
            public const string BootstrapUnsafeForAutoSub =
                "The remote folder looks incomplete or inconsistent. Check the remote path before proceeding.";
            public const string BootstrapUnsafeForAutoBadge =
                "Bootstrap not safe";
            public const string BootstrapUnsafeShort =
                "Automatic bootstrap not safe";
            public const string BootstrapUnsafeShortSub =
                "Check the remote path";

            // --- Stati distinti per BOOTSTRAP PARZIALE / REVIEW ---
            // "Sincronizzato" è riservato al caso pulito. Quando il bootstrap è
            // parziale ma il sync continua, titolo onesto e sottotitolo che spiega il residuo.
            public const string SynchronizedIncomplete =
                "Synced, with files not yet completed";
            /// <summary>
            /// Subtitle for SynchronizedIncomplete, the partial-bootstrap title.
            /// </summary>
            public const string SynchronizedIncompleteSub =
                "Some files still need recovery or verification, but the project keeps syncing.";

            // Review esplicito: bootstrap con segnali che impediscono l'automazione.
            public const string BootstrapNeedsReview =
                "Automatic bootstrap needs review";
            /// <summary>
            /// Subtitle for BootstrapNeedsReview; it points the user to the project details.
            /// </summary>
            public const string BootstrapNeedsReviewSub =
                "GalsaTra detected signals that need review before proceeding automatically. Open the project details to see why.";
            public const string BootstrapNeedsReviewBadge =
                "Needs review";
        }

        // ---- Stati connettivita' (footer) ----
        public static class StatusBar
        {
            /// <summary>
            /// Footer connectivity labels, separate from the per-session online/offline strings
            /// built in OtherSessionsView.
            /// </summary>
            public const string Online  = "Online";
            public const string Offline = "Offline";
        }
    }
}
