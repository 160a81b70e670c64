/*
 * Holds every fixed text of the Updates page and update dialogs as constants, and builds the
 * variable texts from arguments. Each builder maps its inputs to a string and reads no clock or
 * settings, so callers pass the current local time wherever a day bucket is needed. Dates and
 * serials use the invariant culture, so month names and digits don't follow the user's locale.
 */
using System.Globalization;

namespace GalsaTra.App.Areas.Updates;

/// <summary>
/// Every string on the Updates page and the update dialog, in one UTF-8 source file.
/// </summary>
public static class UpdatesText
{
    /// <summary>
    /// The invariant culture keeps "HH:mm" and "d MMM" output the same on every machine, e.g. "30
    /// Nov".
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public const string PageTitle = "Updates";

    public const string CheckingForUpdates = "Checking for updates…";
    public const string CheckButton = "Check for updates";
    public const string Checking = "Checking…";
    public const string CheckFailed = "Could not check for updates. Try again.";
    public const string UpdateNotesTitle = "What's new in this update";
    public const string LoadingNotes = "Loading release notes…";
    public const string NoNotesPublished = "No release notes were published for this version.";

    public const string InstallRestarts = "Installing restarts GalsaTra when it finishes.";

    public const string UpToDate = "GalsaTra is up to date";

    public const string AutomaticChecksLabel = "Automatic checks";
    public const string AutomaticChecksNote =
        "Checks for new versions while GalsaTra is open. When off, GalsaTra still checks at start and twice a day for required updates.";

    public const string InstalledTitle = "Installed version";
    public const string InstalledNotesTitle = "What's new";
    public const string NoInstalledNotes = "This build does not include its release notes.";

    public const string SaturatedTitle = "Update server temporarily unavailable";
    public const string SaturatedBody =
        "The primary server is temporarily saturated. GalsaTra cannot download the update from this channel.\n\nYou can install the offline package or download from the alternate mirror.\nThe primary server will be retried automatically in a few minutes.";
    public const string UnreachableTitle = "Cannot reach the update server";
    /// <summary>
    /// Bodies named Prefix, and every OffBody text, end in ": " so that text placed after them
    /// completes the sentence.
    /// </summary>
    public const string UnreachableBodyPrefix = "The Download page says whether there is a newer version: ";
    public const string InstallOffline = "Install offline package";
    public const string AlternateMirror = "Download from alternate mirror";
    public const string SecondaryMirror = "Download from secondary mirror";
    public const string CopyDiagnostics = "Copy diagnostics";
    public const string RetryLater = "Retry later";
    public const string OpenDownloadPage = "Open the Download page";
    public const string ChangelogUnavailable = "Could not download the changelog (offline or server unreachable).";
    public const string DiagUnknownPrimary = "OTA_DIAG class=UNKNOWN";
    public const string DiagUnknown = "OTA_DIAG class=UNKNOWN (no diagnostic data captured)";

    public const string NotWiredTitle = "Updates are not available right now";
    public const string NotWiredBodyPrefix =
        "GalsaTra could not load its core, the part that checks for updates and installs them, so nothing is checked or installed now. The Download page says whether there is a newer version: ";
    public const string DiagNotWired = "OTA_DIAG class=NOT_WIRED (the GalsaTra core is not loaded)";

    public const string ApplyErrorTitle = "Update error";
    public const string ApplyFailedTitle = "Update failed";
    public const string ApplyFailedBody = "Update failed. Please try again later.";
    public const string DownloadErrorTitle = "Update download failed";
    public const string DownloadFailedTitle = "Download failed";
    public const string DownloadFailedBody = "Download failed. Please try again later.";

    public const string PromptTitle = "Update available";
    public const string PromptOk = "Update now";
    public const string PromptLater = "Later";

    /// <summary>
    /// Only "windows_only" gets its own title; any other reason, null included, falls to the
    /// general title.
    /// </summary>
    public static string OffTitle(string reason) => reason switch
    {
        "windows_only" => "Automatic updates are not enabled on this system",
        _ => "Updates are off in this copy of GalsaTra",
    };

    /// <summary>
    /// Unknown or null reasons fall to the last, general body.
    /// </summary>
    public static string OffBody(string reason) => (reason ?? "") switch
    {
        "sandbox" =>
            "This copy runs with a test folder (the GALSATRA_*_DIR variables are set): it never checks for updates and never installs one. The Download page says whether there is a newer version: ",
        "not_galsatra_exe" =>
            "The file name of this copy does not start with GalsaTra and end with .exe: it does not check for updates or install them. The Download page says whether there is a newer version: ",
        "dev_build" =>
            "This copy is a development build (GalsaTra.App.exe), not the GalsaTra.exe package: it does not check for updates or install them. The Download page says whether there is a newer version: ",
        "dev_folder" =>
            "This copy runs from a source or build folder (a folder above it holds a .git or a project file): it does not check for updates or install them. The Download page says whether there is a newer version: ",
        "windows_only" =>
            "This build does not update itself on this system. The Download page says whether there is a newer version: ",
        _ => "This copy does not check for updates. The Download page says whether there is a newer version: ",
    };

    /// <summary>
    /// The one-argument form passes no marker, so its text stops after the reason.
    /// </summary>
    public static string DiagOff(string reason) => DiagOff(reason, null);

    /// <summary>
    /// The marker is appended only when it is non-empty: reason "sandbox" with marker "x" gives
    /// "OTA_DIAG class=OTA_OFF reason=sandbox marker=x".
    /// </summary>
    public static string DiagOff(string reason, string? marker) =>
        "OTA_DIAG class=OTA_OFF reason=" + reason +
        (string.IsNullOrEmpty(marker) ? "" : " marker=" + marker);

    /// <summary>
    /// The percentage is clamped to 0..100, so 130 shows as 100% and -5 as 0%.
    /// </summary>
    public static string DownloadingStatus(string v, int pct) =>
        "Downloading update v" + v + "... " + Math.Max(0, Math.Min(100, pct)).ToString() + "%";

    public static string RestartingStatus(string v) =>
        "Update v" + v + " ready: GalsaTra restarts to finish it.";

    public static string ApplyErrorBody(string downloadUrl) =>
        "Could not apply the update.\n\nManual download:\n" + downloadUrl;

    /// <summary>
    /// The body always states the periodic retry and ends with the manual download address; only
    /// the Reason line in the middle varies.
    /// </summary>
    public static string DownloadErrorBody(string reason, string downloadUrl)
    {
        var why = reason ?? "";
        var line = "";
        // The order matters. "no_hash" is tested before "hash" because it contains it, so
        // "no_hash" gets the missing-SHA line and "bad_hash" gets the integrity line. These are
        // case-sensitive substring tests, and a reason that matches none adds no Reason line.
        if (why.Contains("no_hash")) line = "Reason: manifest missing SHA-256.\n";
        else if (why.Contains("hash")) line = "Reason: integrity check failed.\n";
        else if (why.Contains("sha256") || why.Contains("size"))
            line = "Reason: the downloaded file does not match the signed release (integrity check failed).\n";
        else if (why.Contains("unsigned")) line = "Reason: no signed release manifest for this download.\n";
        return "Update download failed.\n" +
               "The app will retry the download on the next periodic OTA check.\n" +
               line +
               "\nIf the failure persists, manual download:\n" + downloadUrl;
    }

    public static string PromptBody(string v) => "Version " + v + " is available.";

    public static string AvailableTitle(string v) => "GalsaTra " + v + " is available";

    public static string UpdateButton(string v) => "Update to v" + v;

    public static string HeldTitle(string held) => "Version " + held + " is on hold on this PC";

    public static string UpdatingStatus(string v) => "Updating to v" + v + " in progress...";

    public static string HeldBackText(string reason)
    {
        // This is an ordinal prefix test: "bad_local_start" gives the rollback text, while an
        // empty or any other reason gives the retry text.
        if (!string.IsNullOrEmpty(reason)
            && reason.StartsWith("bad_local", StringComparison.Ordinal))
        {
            return "It was rolled back after it failed to start on this PC; it will be offered again later.";
        }
        return "The last attempt to install it did not complete; GalsaTra will retry it automatically.";
    }

    /// <summary>The "Automatic checks" State cell. <paramref name="cadenceMs"/>
    /// is the normal in-session cadence; 0/negative means the checks are off.</summary>
    public static string AutomaticChecksState(int cadenceMs)
    {
        // Any non-positive cadence reads Off, and 1 ms or more reads On whatever the exact value.
        if (cadenceMs <= 0)
        {
            return "Off";
        }
        return "On";
    }

    /// <summary>"Last checked just now" / "today at 14:53" / "yesterday at …"
    /// / "30 Nov at …". <paramref name="nowLocal"/> decides the day bucket.</summary>
    public static string LastCheckedText(DateTime lastCheckLocal, DateTime nowLocal)
    {
        // DateTime.MinValue, meaning no check is recorded, reads as "just now".
        if (lastCheckLocal == DateTime.MinValue)
        {
            return "just now";
        }

        var time = lastCheckLocal.ToString("HH:mm", Inv);
        // The buckets compare calendar days, not elapsed hours: a check at 23:59 seen at 00:01
        // reads "yesterday at 23:59".
        if (lastCheckLocal.Date == nowLocal.Date)
        {
            return "today at " + time;
        }
        if (lastCheckLocal.Date == nowLocal.Date.AddDays(-1))
        {
            return "yesterday at " + time;
        }
        // Anything older than yesterday, or on a later day, shows day and month with no year, e.g.
        // "30 Nov at 14:53".
        return lastCheckLocal.ToString("d MMM", Inv) + " at " + time;
    }

    /// <summary>The muted line under the page title.</summary>
    public static string UpToDateMetaText(DateTime lastCheckLocal, DateTime nowLocal)
    {
        // A missing check therefore reads "Last checked just now".
        return "Last checked " + LastCheckedText(lastCheckLocal, nowLocal);
    }

    /// <summary>Optional result line directly under the checked/check button once
    /// the current user clicks Check.</summary>
    public static string CheckResultText(bool held)
    {
        // A held version drops the "No new version" claim and keeps only the time of the check.
        if (!held)
        {
            return "No new version — checked just now";
        }
        return "Checked just now";
    }

    /// <summary>Error-backoff message, one string, no separate "X" label. A
    /// non-positive <paramref name="remaining"/> reads as "a moment".</summary>
    public static string PausedText(TimeSpan remaining)
    {
        // A zero or negative remaining time gives an empty countdown, which is replaced by "a
        // moment".
        var count = FormatBackoffCountdown(remaining);
        return "Checks are paused after errors — try again in " + (count.Length > 0 ? count : "a moment") + ".";
    }

    /// <summary>Count-down text for the error backoff ("45s", "20m", "2h5m");
    /// empty when nothing remains.</summary>
    public static string FormatBackoffCountdown(TimeSpan remaining)
    {
        if (remaining <= TimeSpan.Zero)
        {
            return "";
        }
        // Each unit truncates toward zero: 59.9 s gives "59s", and a positive span under one
        // second gives "0s", not the empty string.
        if (remaining.TotalMinutes < 1)
        {
            return ((int)remaining.TotalSeconds).ToString() + "s";
        }
        if (remaining.TotalHours < 1)
        {
            return ((int)remaining.TotalMinutes).ToString() + "m";
        }
        // Hours come from TotalHours and minutes from the Minutes component: 125 minutes gives
        // "2h5m", and 26 hours gives "26h0m".
        return ((int)remaining.TotalHours).ToString() + "h" + remaining.Minutes.ToString() + "m";
    }

    /// <summary>Health facts: the manifest serial when the server published one,
    /// and the install date of this build.</summary>
    public static List<string> Facts(long serial, DateTime? installedLocal)
    {
        // Each fact is added only when its value is present, so the list comes back empty when the
        // serial is zero or negative and no install date is known.
        var facts = new List<string>();
        if (serial > 0)
        {
            facts.Add("Signed release #" + serial.ToString(Inv));
        }
        if (installedLocal is not null)
        {
            facts.Add("Installed " + installedLocal.Value.ToString("d MMM yyyy", Inv));
        }
        return facts;
    }

    public static string BuiltText(DateTime? builtLocal)
    {
        // A missing build date gives the empty string rather than a bare "Built" label.
        if (builtLocal is null)
        {
            return "";
        }
        return "Built " + builtLocal.Value.ToString("d MMM yyyy", Inv);
    }
}
