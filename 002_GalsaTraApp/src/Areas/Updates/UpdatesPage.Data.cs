/*
 * Gives the Updates page a service that can only report. The running version comes from the app's
 * own assembly, every check returns the same Error report pointing to the download page, and the
 * changelog fetch returns a fixed message. Installing and opening the offline package do nothing.
 */
using System.Reflection;
using Avalonia.Controls;

namespace GalsaTra.App.Areas.Updates;

/// <summary>
/// The update service used while the update engine is not wired into this app: every check answers that
/// updates are not available right now and points to the download page, and nothing is installed.
/// </summary>
public sealed class UnwiredUpdatesService : IUpdatesService
{
    public string RunningVersion
    {
        get
        {
            // Prefers the informational version and falls back to the assembly version; if both
            // are missing the result is an empty string. For example "1.2.3+abc" becomes "1.2.3",
            // while a "+" at index 0 leaves the text whole.
            var asm = typeof(UnwiredUpdatesService).Assembly;
            // InformationalVersion may carry a "+commit" suffix, which is not part of the version.
            var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? asm.GetName().Version?.ToString();
            var plus = info?.IndexOf('+') ?? -1;
            return plus > 0 ? info!.Substring(0, plus) : info ?? "";
        }
    }

    /// <summary>
    /// Completes synchronously, and the only state it changes is the last-check mark.
    /// </summary>
    public Task<UpdateCheck> CheckAsync(bool pageOpen = true)
    {
        // The update engine is not available here, so every check answers with an error that points to the download page.
        _last = DateTime.Now;
        return Task.FromResult(new UpdateCheck
        {
            Outcome = UpdateOutcome.Error,
            LocalVersion = RunningVersion,
            ErrorTitle = "Updates are not available right now",
            ErrorBody = "GalsaTra could not load its core, the part that checks for updates and installs them, so nothing is checked or installed now. The Download page says whether there is a newer version: " + DownloadUrl,
            ErrorMessage = "OTA engine not wired in the Avalonia app",
            DiagnosticLine = "OTA_DIAG class=NOT_WIRED (the GalsaTra core is not loaded)",
        });
    }

    public Task<string> FetchChangelogAsync() =>
        Task.FromResult("Could not download the changelog (offline or server unreachable).");
    public DateTime LastCheckLocal => _last;
    public DateTime NowLocal => DateTime.Now;
    public TimeSpan BackoffRemaining() => TimeSpan.Zero;
    /// <summary>
    /// MinValue until the first check, when CheckAsync replaces it with the local time.
    /// </summary>
    private DateTime _last = DateTime.MinValue;
    public bool AutomaticChecks { get; set; } = true;
    public int AutomaticCadenceMs => 60000;
    public InstalledRelease Installed() => new() { Version = RunningVersion };
    public void InstallUpdate(UpdateCheck check) { }

    public void OpenOfflinePackage() { }

    /// <summary>The address of the download page (the same link the error message quotes).</summary>
    public const string DownloadUrl = "https://downloads.example/download.php";
    public string DownloadPageUrl => DownloadUrl;
}
