/*
 * Declares the update core used by the page: check, changelog, timing of automatic checks, install
 * and manual download.
 */
using System.Threading.Tasks;

namespace GalsaTra.App.Areas.Updates;

/// <summary>What the page needs of the update core.</summary>
public interface IUpdatesService
{
    string RunningVersion { get; }
    /// <summary>
    /// pageOpen defaults to true, so a check that passes no argument counts as coming from the open
    /// page.
    /// </summary>
    Task<UpdateCheck> CheckAsync(bool pageOpen = true);
    Task<string> FetchChangelogAsync();
    System.DateTime LastCheckLocal { get; }
    System.DateTime NowLocal { get; }
    /// <summary>
    /// BackoffRemaining is a method, so its value is worked out at each call rather than stored.
    /// </summary>
    System.TimeSpan BackoffRemaining();
    int AutomaticCadenceMs { get; }
    bool AutomaticChecks { get; set; }
    InstalledRelease Installed();
    void InstallUpdate(UpdateCheck check);
    void OpenOfflinePackage();
    string DownloadPageUrl { get; }

}
