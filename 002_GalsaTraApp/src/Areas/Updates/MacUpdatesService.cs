/*
 * Turns the app's macOS update configuration into one set of updater options and runs the check,
 * install and quit sequence against them. A check first refuses when the configuration names a
 * not-ready reason. Otherwise it asks the updater and maps the result to up to date, an offered
 * update or a fail-closed error, and it remembers the verified offer. Installing needs that
 * remembered offer and a check whose version matches it. It downloads, prepares and applies on a
 * background task, and it quits only after a successful apply. The HTTP client, quit action, URL
 * opener, build time and changelog can each be injected, with defaults filled in by the
 * constructor.
 */
namespace GalsaTra.App.Areas.Updates;

using GalsaTra.MacOta;

/// <summary>The macOS update service. The running app's configuration becomes <see cref="MacUpdaterOptions"/>
/// in <see cref="OptionsFor"/>, so the check, the install and the health signal all read the same fields.</summary>
public sealed class MacUpdatesService : IUpdatesService
{
    /// <summary>The title shown when the configuration names a reason the updater is not ready and no
    /// more specific message exists.</summary>
    public const string NotReadyTitle = "Updates are not enabled in this build";

    /// <summary>The fail-closed ending that is not the user's own configuration. <c>check_error</c> and
    /// an unrecognised result have no user message, and "Up to date" would lie — so the surface says the
    /// check could not settle and points at Download, which is the truth. Not for the other reasons.</summary>
    public const string FailedTitle = "The update could not be verified";

    /// <summary>The body text that comes before the download page address.</summary>
    public const string FailedBodyPrefix = "Nothing was installed. The Download page has the current version for macOS: ";

    private readonly MacOtaConfig _cfg;
    private readonly MacUpdaterOptions _opt;
    private readonly System.Net.Http.HttpClient _http;
    private readonly System.Action _quit;
    private readonly System.Func<string, bool> _open;                  // Platform.Launcher.OpenUrl by default
    private bool _auto;
    /// <summary>
    /// The verified offer from the latest check that reached the updater; ToCheck replaces it every
    /// time, so it is null unless that check verified an offer, and InstallUpdate installs nothing
    /// else.
    /// </summary>
    private MacUpdateOffer? _offer;
    /// <summary>
    /// Null until the first InstallUpdate; while it is unfinished, further install requests are
    /// refused.
    /// </summary>
    private System.Threading.Tasks.Task? _install;
    private readonly System.Func<System.DateTime?> _builtUtc;
    private readonly System.Func<string> _changelog;

    /// <summary>The running install, finished once it has succeeded or failed; already completed when
    /// no install was started.</summary>
    public System.Threading.Tasks.Task InstallTask => _install ?? System.Threading.Tasks.Task.CompletedTask;
    /// <summary>
    /// Local time of the latest CheckAsync call, stamped before any early return so a not-ready or
    /// failed check still counts; MinValue means no check has run.
    /// </summary>
    private System.DateTime _last = System.DateTime.MinValue;

    /// <summary>How the last install ended — "" before any install, "ok" on success, else the reason.</summary>
    public string LastInstallResult { get; private set; } = "";

/// <summary>
/// A null cfg becomes an empty config, and options are built from it unless a caller passes its own
/// opt, in which case the two may disagree.
/// </summary>
public MacUpdatesService(MacOtaConfig cfg, MacUpdaterOptions? opt = null,
        System.Net.Http.HttpClient? http = null, System.Action? quit = null, System.Func<string, bool>? open = null,
        System.Func<System.DateTime?>? builtUtc = null, System.Func<string>? installedChangelog = null)
    {
        _cfg = cfg ?? new MacOtaConfig();
        _opt = opt ?? OptionsFor(_cfg);
        _http = http ?? new System.Net.Http.HttpClient { Timeout = System.TimeSpan.FromSeconds(60) };
        _quit = quit ?? DefaultQuit;
        _open = open ?? (u => Platform.Launcher.OpenUrl(u));
        _builtUtc = builtUtc ?? InstalledBuild.BuiltUtcOfThisApp;
        _changelog = installedChangelog ?? InstalledBuild.EmbeddedChangelog;
    }

    /// <summary>The single construction: what is on disk becomes the options here and nowhere else.</summary>
    public static MacUpdaterOptions OptionsFor(MacOtaConfig cfg) => new()
    {
        CurrentVersion = cfg.AppVersion ?? "",
        TeamId         = cfg.TeamId ?? "",
        AppPath        = cfg.AppPath ?? "",
        StateDir       = cfg.StateDir ?? "",
        SerialFloor    = cfg.SerialFloor,
        InstallId      = cfg.InstallId ?? "",
        TrustedKeys    = OtaTrust.TrustedKeys,
        VerifySignature = OtaTrust.VerifySignature,
        Log            = s => { try { AppLog.OTA(s); } catch { } },
    };

    /// <summary>
    /// The install ends on a thread-pool task, so the quit is posted to the UI thread, and the
    /// lifetime and main window are read there at quit time.
    /// </summary>
    private static void DefaultQuit() => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
    {
        var lifetime = Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime;
        // A shutdown with exit code 0 is offered only when the app runs under a classic desktop
        // lifetime.
        QuitThroughTheShell(GalsaTra.App.Shell.MacShell.Window, lifetime?.MainWindow as GalsaTra.App.Shell.MainWindow,
            lifetime is null ? null : () => lifetime.Shutdown(0));
    });

    /// <summary>Quits through the shell host if there is one, else through the current or main window,
    /// else through the given shutdown; false when none of them is there.</summary>
    internal static bool QuitThroughTheShell(GalsaTra.App.Shell.IShellWindow? shell,
        GalsaTra.App.Shell.MainWindow? mainWindow, System.Action? shutdown)
    {
        // Order matters: a shell host's own Exit wins, then a non-host shell's current window,
        // then the main window, and only then the raw shutdown.
        if (shell is GalsaTra.App.Shell.ShellWindowHost host) { host.Exit(); return true; }
        if ((shell?.Current ?? mainWindow) is { } current) { current.ExitApp(); return true; }
        if (shutdown is not null) { shutdown(); return true; }
        // DefaultQuit discards this result, so when nothing can quit the app simply keeps running.
        return false;
    }

    // ---- What the man sees when the button will not act ------------------------------

    /// <summary>The title and body shown for a reason the updater is not ready.</summary>
    public static void NotReadyText(string reason, out string title, out string body)
    {
        const string dl = "https://www.product-site.example/download.php";
        switch (reason ?? "")
        {
            // A null reason falls to the default case; translocation and running outside
            // Applications share one remedy, moving the app.
            case "mac_ota_translocated":
            case "mac_ota_not_in_applications":
                title = MoveToApplicationsTitle;
                body  = MoveToApplicationsBody + dl;
                break;
            case "mac_ota_running_app_not_signed":
                title = NotSignedTitle;
                body  = NotSignedBody + dl;
                break;
            // Any reason not listed here gets the generic title with the failed-body text.
            default:
                title = NotReadyTitle;
                body  = FailedBodyPrefix + dl;
                break;
        }
    }
    public const string MoveToApplicationsTitle = "Move GalsaTra to Applications";
    public const string MoveToApplicationsBody  =
        "GalsaTra installs its updates only when it runs from the Applications folder. " +
        "Quit GalsaTra, drag GalsaTra.app into Applications, open it from there and check again. " +
        "The Download page has the current version for macOS: ";

public const string NotSignedTitle = "This copy of GalsaTra does not update itself";
    public const string NotSignedBody  =
        "Only the GalsaTra app signed by GalsaTra installs its updates. " +
        "Install GalsaTra from the Download page: ";

    /// <summary>
    /// Taken from the config's app version by OptionsFor; empty when unknown.
    /// </summary>
    public string RunningVersion => _opt.CurrentVersion ?? "";

    public async System.Threading.Tasks.Task<UpdateCheck> CheckAsync(bool pageOpen = true)
    {
        _last = System.DateTime.Now;
        // A non-empty reason short-circuits before any network call, and it becomes both the error
        // message and the diagnostic's reason field.
        var notReady = _cfg.NotReadyReason;
        if (notReady.Length > 0)
        {
            NotReadyText(notReady, out var title, out var body);
            var d = Error(title, "OTA_DIAG class=MAC_NOT_READY reason=" + notReady, notReady);
            // Replaces the generic body that Error builds with the reason-specific one from
            // NotReadyText.
            d.ErrorBody = body;
            return d;
        }
        MacUpdateResult r;
        // Any exception from the updater becomes a check_error result named after its type, so it
        // ends as the fail-closed error instead of propagating.
        try { r = await MacUpdater.CheckAsync(_opt, _http).ConfigureAwait(false); }
        catch (System.Exception e) { r = MacUpdateResult.Fail("check_error:" + e.GetType().Name); }
        // Writing the field directly means a later non-offer result clears an older offer, so a
        // stale offer cannot be installed.
        return ToCheck(r, RunningVersion, out _offer);
    }

    /// <summary>The mapping a test holds: one verified offer, one of the ways the check may not be able
    /// to answer, or any other reason. Nothing else is a result — a reason this does not recognise is a
    /// fail-closed check_error, never Up to date.</summary>
    public static UpdateCheck ToCheck(MacUpdateResult r, string running, out MacUpdateOffer? offer)
    {
        offer = null;
        // All four conditions must hold; an Ok result whose offer fails IsVerified falls through
        // to the reason mapping below.
        if (r is not null && r.Ok && r.Offer is not null && MacUpdater.IsVerified(r.Offer))
        {
            offer = r.Offer;
            // Forced when the offer says so, or when the running version is below the minimum:
            // running 2.1 against minimum 2.3 compares negative and forces, while an empty minimum
            // never does.
            var forced = r.Offer.ForceUpdate
                || (r.Offer.MinimumVersion.Length > 0
                    && MacUpdater.CompareVersions(running, r.Offer.MinimumVersion) < 0);
            return new UpdateCheck
            {
                Outcome          = forced ? UpdateOutcome.UpdateRequired : UpdateOutcome.UpdateAvailable,
                AvailableVersion = r.Offer.Version,
                LocalVersion     = running,
                ReleaseNotes     = r.Offer.Manifest.Notes.Length > 0 ? r.Offer.Manifest.Notes : r.Offer.Notes,
            };
        }
        // A null result becomes "unknown", which matches neither up-to-date form and so ends as
        // the fail-closed error.
        var reason = r is null ? "unknown" : r.Reason;
        // An ordinal prefix match, so every no_update: variant counts as up to date, with the
        // available version equal to the running one.
        if (reason == "up_to_date" || reason.StartsWith("no_update:", System.StringComparison.Ordinal))
            return new UpdateCheck { Outcome = UpdateOutcome.UpToDate, LocalVersion = running, AvailableVersion = running };
        // A reason of check_error:HttpRequestException, for example, gives the diagnostic OTA_DIAG
        // class=MAC_check_error:HttpRequestException and that same reason as the message.
        var e = Error(FailedTitle, "OTA_DIAG class=MAC_" + reason, reason);
        e.LocalVersion = running;
        return e;
    }

    /// <summary>
    /// A null message becomes empty; callers may overwrite the body afterwards.
    /// </summary>
    private static UpdateCheck Error(string title, string diag, string message) => new()
    {
        Outcome      = UpdateOutcome.Error,
        ErrorTitle   = title,
        ErrorBody    = FailedBodyPrefix + "https://www.product-site.example/download.php",
        ErrorMessage = message ?? "",
        DiagnosticLine = diag,
    };

    /// <summary>
    /// Uses the same notes preference as ToCheck, read from the remembered offer; empty when there
    /// is none, and it completes synchronously.
    /// </summary>
    public System.Threading.Tasks.Task<string> FetchChangelogAsync()
        => System.Threading.Tasks.Task.FromResult(_offer is null ? ""
            : (_offer.Manifest is not null && _offer.Manifest.Notes.Length > 0 ? _offer.Manifest.Notes : _offer.Notes));

    public System.DateTime LastCheckLocal => _last;
    public System.DateTime NowLocal => System.DateTime.Now;
    /// <summary>
    /// Always zero; this service keeps no retry backoff.
    /// </summary>
    public System.TimeSpan BackoffRemaining() => System.TimeSpan.Zero;
    public int AutomaticCadenceMs => 0;   // the macOS session runs no elapsed-time scheduler
    public bool AutomaticChecks { get => _auto; set => _auto = value; }
    /// <summary>
    /// The build time and the notes are each fetched inside their own try, so a failing provider
    /// gives empty text instead of an exception.
    /// </summary>
    public InstalledRelease Installed()
    {
        var i = new InstalledRelease { Version = RunningVersion };
        System.DateTime? b = null;
        try { b = _builtUtc(); } catch { }
        i.BuiltText = UpdatesText.BuiltText(b?.ToLocalTime());
        try { i.Notes = InstalledBuild.NotesFor(_changelog(), i.Version); } catch { i.Notes = ""; }
        return i;
    }

    public void InstallUpdate(UpdateCheck check)
    {
        var offer = _offer;
        // A missing offer, a missing check or a version mismatch records no_verified_offer and
        // starts nothing.
        if (offer is null || check is null || check.AvailableVersion != offer.Version)
        { LastInstallResult = "no_verified_offer"; return; }              // never install on a version the offer does not carry
        // A repeat request while an install runs returns silently and leaves LastInstallResult
        // unchanged.
        if (_install is not null && !_install.IsCompleted) return;        // one install at a time
        // Passes the local copy, so a later check that replaces _offer cannot change what this
        // install applies.
        _install = System.Threading.Tasks.Task.Run(() => RunInstallAsync(offer));
    }

    private async System.Threading.Tasks.Task RunInstallAsync(MacUpdateOffer offer)
    {
        string? zip = null;
        try
        {
            // The directory must exist before the download is written into it; the file name
            // carries the version, for example download-2.4.0.zip.
            System.IO.Directory.CreateDirectory(_opt.StateDir);
            zip = System.IO.Path.Combine(_opt.StateDir, "download-" + offer.Version + ".zip");
            var dl = await MacUpdater.DownloadAsync(offer, _opt, zip, _http).ConfigureAwait(false);
            // Each stage runs only when the one before it was Ok; otherwise the failing result is
            // carried forward, so its reason becomes LastInstallResult.
            var prepared = dl.Ok ? MacUpdater.Prepare(offer, _opt, zip) : dl;
            // The zip is removed once Prepare has had its turn, whichever stage failed; Apply
            // reads only prepared.Path.
            TryDelete(zip);
            var applied = prepared.Ok ? MacUpdater.Apply(offer, _opt, prepared.Path) : prepared;
            LastInstallResult = applied.Ok ? "ok" : applied.Reason;
            _opt.Log?.Invoke("MAC_OTA_INSTALL result=" + LastInstallResult);
            // The app quits only after a successful apply, so on any failure it keeps running.
            if (applied.Ok) _quit();
        }
        catch (System.Exception e)
        {
            // The exception is not rethrown, so InstallTask still completes normally and the
            // reason is left in LastInstallResult.
            LastInstallResult = "install_error:" + e.GetType().Name;
            if (zip is not null) TryDelete(zip);
        }
    }

    /// <summary>
    /// Swallows every failure, so a locked or missing file never becomes an exception.
    /// </summary>
    private static void TryDelete(string f) { try { if (System.IO.File.Exists(f)) System.IO.File.Delete(f); } catch { } }

    public void OpenOfflinePackage()
    {
        // Both the opener's return value and any exception it throws are ignored.
        try { _open("https://www.product-site.example/download.php"); } catch { }
    }

    public string DownloadPageUrl => "https://www.product-site.example/download.php";
}
