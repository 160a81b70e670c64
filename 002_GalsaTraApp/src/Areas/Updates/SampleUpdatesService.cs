/*
 * Stands in for the real update engine in tests and screenshots. The chosen Scenario decides the
 * installed version, what CheckAsync returns or throws, which changelog text is handed out and
 * whether a backoff is reported. Counters record how often the page asked for checks, installs and
 * offline opens. The clock is frozen, and a check only moves the last-check mark from its start
 * value to the fixed now. A test can assign HoldCheck or HoldNotes before a call to keep
 * CheckAsync or FetchChangelogAsync waiting until it completes that source. InstalledRelease
 * carries what the page shows about the running version, built here from the same embedded
 * changelog.
 */
using Avalonia.Controls;

namespace GalsaTra.App.Areas.Updates;

/// <summary>
/// A fake update engine for the test client and for screenshots. It answers one of the scenarios the Updates
/// page can be in, shows the next one at the software release cadence (60 seconds) instead of the real
/// three hours, and its "update" only counts, because nothing in the sample may replace a real program. The
/// timestamps are fixed so a screenshot says the same every day, with no waiting and no network.
/// </summary>
public sealed class SampleUpdatesService : IUpdatesService
{
    /// <summary>
    /// The two versions every scenario is built from: the running version is one of them, and a
    /// check offers, holds back or reports the other.
    /// </summary>
    public const string V83 = "13.2.49.83";
    public const string V84 = "13.2.49.84";

    /// <summary>The sample's fixed "now" and the time of its last check, so a screenshot never depends on the clock.</summary>
    public static readonly DateTime SampleNowLocal = new(2026, 11, 11, 13, 5, 0, DateTimeKind.Local);
    public static readonly DateTime SampleLastCheckLocal = new(2026, 11, 11, 12, 48, 0, DateTimeKind.Local);

    /// <summary>
    /// The embedded changelog, in the format ReleaseNotes parses: a title line, then one "##
    /// v&lt;version&gt;" heading per release, newest first, each followed by "- " points whose
    /// continuation lines are indented two spaces. Installed and FetchChangelogAsync cut their text
    /// from its two sections, V84 and V83.
    /// </summary>
    private const string SampleChangelog = "GalsaTra - Release changelog\n\n## v13.2.49.84\n\n- New projects: a project you add is now created on the GalsaTra server, with you as its owner (since 13.2.49.78 it stayed\n  only on your PC; this part has been live on the server since 10 November). It appears in the list only once the server has\n  created it: meanwhile the page says Creating project..., and if the server does not answer nothing is added and Retry tries\n  again. A project on this PC that the server does not know now shows one page, \"This project is not registered on the GalsaTra\n  server\", with Register on the server, instead of an error in every tab.\n- Settings: Leave project is shown only to who is not the owner. Rules no longer leaves an empty space above an error.\n- Conversations: syndication_ask always starts a new conversation and says where it went and who receives it; to continue a\n  conversation an agent writes in it. The reply reminder is quieter: when the agent opens the project, when the waiting\n  conversations change, otherwise at most every 10 minutes, no longer after every write, and an agent can say once why it\n  will not reply to one conversation. A message can stop asking for a reply when it is edited.\n- Writes: short answers of batch writes now count the files really read back (it was always 0) and give each file's\n  fingerprint. Dry runs compare if_match with the live file. Files a request could not reach in time are sent again by\n  themselves (in Codex the agent is told exactly which ones), and another session of the same person no longer makes a\n  write fail as busy: GalsaTra waits.\n- Deletions: a dry run with keep_version says which versions would not be kept, long lists of refusals are grouped, files\n  written in the same session need no new read, and cache files under private-storage/cache can be discarded with a reason\n  once their version is kept. move_files warns when a renamed file still ends with .php.\n- Reads: download_path takes a whole folder with a name filter and keeps its tree; stat_many filters while it lists and\n  gives an inventory of up to 4000 files per page; read_many names the paths that do not exist; read_file on a folder says\n  it is a folder; finish_session says which files of the session's transfer folder it deletes.\n- Sessions: in Claude Code, get_planning, get_environment and project_program get with an id never answered: fixed. A\n  restarted or resumed AI client, or 12 hours without calls, is a new conversation and the agent is told why the policy is\n  asked again. open_project stays within its size by shortening its longest lists, and lists the other live sessions with\n  the files they declared. A session ended because you signed out of GalsaTra says so.\n- Before writing: common words no longer count as names of a change, and a plan on a file of a batch stops the batch once,\n  before its first file.\n- Website checks: fetch_url says who refused a page (401/403), remembers only exact refused paths, for 7 days, can follow\n  redirects inside the proven domain, takes a timeout and can simulate the user agents of AI crawlers. verify_domain writes\n  nothing on the site when the proof is already there.\n- Error logs: read_error_log reads the log declared by the site first, filters by time, words and levels, and hides email\n  addresses, IP addresses and phone numbers in the lines.\n- Searches and the code map: grep_files can return only the matching part and count every occurrence; the code map sees\n  JavaScript methods declared in objects; the PHP check warns about a ?> inside a comment followed by code.\n- Secrets and privacy: a project owner or manager can exclude one exact file from the secret detector, for its current\n  content only (for now through GalsaTra's server, not yet in the app); agents cannot. A masked key with its last characters\n  visible is hidden too, and graphic themes give fewer false alarms. inspect_data withholds personal columns, and\n  open_project no longer returns the login of GalsaTra's local proxy.\n\n## v13.2.49.83\n\n- Projects: a project that just received a change slides smoothly to the top while the others move down. It waits while the\n  pointer is on the list or a menu is open, the row lights up briefly, and with Windows animations off it simply moves.\n  Activity is re-read about every 20 seconds while GalsaTra is in front.\n- After signing in, GalsaTra always opens on Projects. Sign-out now says what really stays on this PC and that the agents'\n  open sessions are closed.\n- Connections (hosting, databases and their passwords) are visible and editable only by the project owner, and the server\n  enforces it. Agents keep working as before.\n- Insights, Contributors: the same person with an old and a new account (same email and same name) is one contributor.\n- Secrets: one detector for both hiding values and protecting previous versions. Tokens after \"Bearer\", access headers,\n  tokens in addresses and keys in code are now hidden; icons and labels with spaces are no longer taken for secrets.\n  A file with a secret inside now keeps its previous version, with the secrets replaced, and restoring it puts them back.\n- Writes: one clear rule for acknowledging a file changed by someone else; whole-file uploads are paused only by notes about\n  what they really change; upload_path can write all files or none; download_path and stat_many work on whole lists and\n  folders with short answers.\n- Agents are asked for the problems they met, not for praise. Many tool texts and answers were corrected to say exactly what\n  GalsaTra does (versions, globs, conversations, the code map's coverage, the domain's environment, the hosting's PHP version).\n";

    /// <summary>
    /// Can be changed between calls, and every later call reads it again, so one instance can walk
    /// a test through several page states.
    /// </summary>
    public UpdatesSampleScenario Scenario { get; set; }
    /// <summary>
    /// Handed out unchanged as AutomaticCadenceMs.
    /// </summary>
    public int CadenceMs { get; set; } = 60_000; // sample: the release cadence, not the real three hours

    /// <summary>Assign a TaskCompletionSource to hold the next check.</summary>
    public TaskCompletionSource<bool>? HoldCheck { get; set; }

    /// <summary>Assign a TaskCompletionSource to hold the release notes fetch (for taking the spinner screenshot).</summary>
    public TaskCompletionSource<bool>? HoldNotes { get; set; }

    /// <summary>
    /// Only the service's own methods raise these, so a test can read how many checks, installs and
    /// offline-package opens the page asked for.
    /// </summary>
    public int Checks { get; private set; }
    public int Installs { get; private set; }
    public int OfflineOpened { get; private set; }
    /// <summary>
    /// The report passed to the latest InstallUpdate, null until the first one; nothing is ever
    /// installed.
    /// </summary>
    public UpdateCheck? LastInstalled { get; private set; }

    // The "last checked" mark starts at a fixed time so a screenshot does not depend on when it is taken;
    // a check moves it to the sample's "now".
    private DateTime _last = SampleLastCheckLocal;

    public bool AutomaticChecks { get; set; } = true;

    /// <summary>
    /// Without an argument the sample starts up to date, running V84.
    /// </summary>
    public SampleUpdatesService(UpdatesSampleScenario scenario = UpdatesSampleScenario.UpToDate) => Scenario = scenario;

    // The installed version of the sample: the app runs the last version (.84) unless the chosen scenario is
    // one in which the user is still on .83, a newer version that is offered or a version that was held back.
    private bool Runs83 => Scenario is UpdatesSampleScenario.UpdateAvailable or
        UpdatesSampleScenario.UpdateAvailableNoNotes or UpdatesSampleScenario.HeldBack or
        UpdatesSampleScenario.HeldBackRolledBack;

    /// <summary>
    /// For example UpdateAvailable gives V83, while UpToDate and Paused give V84.
    /// </summary>
    public string RunningVersion => Runs83 ? V83 : V84;

    public async Task<UpdateCheck> CheckAsync(bool pageOpen = true)
    {
        // Counted before any hold, so a test sees the check as started while HoldCheck still keeps
        // it waiting.
        Checks++;
        // HoldCheck is not cleared after use: once the test completes it, later checks await a
        // finished task and no longer wait.
        if (HoldCheck != null) await HoldCheck.Task;
        // Set after the hold and before the CheckThrows test, so even a check that throws moves
        // the mark from its start value to the fixed now, seventeen minutes later.
        _last = SampleNowLocal;
        if (Scenario == UpdatesSampleScenario.CheckThrows)
            // The check really reports "The operation has timed out." when the connection could not be established.
            throw new InvalidOperationException("The operation has timed out.");
        return Result();
    }

    /// <summary>
    /// Maps the scenario to a report. LocalVersion is always RunningVersion: V83 in the four
    /// scenarios Runs83 lists, V84 everywhere else.
    /// </summary>
    private UpdateCheck Result()
    {
        var running = RunningVersion;
        switch (Scenario)
        {
            // Both offer V84 to a machine on V83; they differ only in the changelog text
            // FetchChangelogAsync hands out.
            case UpdatesSampleScenario.UpdateAvailable:
            case UpdatesSampleScenario.UpdateAvailableNoNotes:
                return new UpdateCheck
                {
                    Outcome = UpdateOutcome.UpdateAvailable,
                    AvailableVersion = V84,
                    LocalVersion = running,
                };

            // The outcome is UpToDate because the version the server lets through, V83, is the one
            // already running, while V84 is reported as held back with its reason.
            case UpdatesSampleScenario.HeldBack:
                return new UpdateCheck
                {
                    Outcome = UpdateOutcome.UpToDate,
                    AvailableVersion = V83,
                    LocalVersion = running,
                    HeldBackVersion = V84,
                    HeldBackReason = "anti_loop:downloading",
                };

            // Same shape as HeldBack; only the held-back reason differs.
            case UpdatesSampleScenario.HeldBackRolledBack:
                return new UpdateCheck
                {
                    Outcome = UpdateOutcome.UpToDate,
                    AvailableVersion = V83,
                    LocalVersion = running,
                    HeldBackVersion = V84,
                    HeldBackReason = "bad_local",
                };

            // Carries a diagnostic line as well as a title and body, unlike ErrorNoDiagnostic.
            case UpdatesSampleScenario.ErrorTimeout:
                return new UpdateCheck
                {
                    Outcome = UpdateOutcome.Error,
                    LocalVersion = running,
                    ErrorMessage = "The operation has timed out.",
                    ErrorTitle = "Connessione scaduta (timeout)",
                    ErrorBody = "Connessione al server di aggiornamento scaduta.\n\nLa pagina Download dice se c'e' una versione da scaricare e, se c'e', ne mostra lo SHA-256:\nhttps://downloads.example/download.php",
                    DiagnosticLine = "OTA_DIAG class=TIMEOUT class_human=\"Connessione scaduta (timeout)\"",
                };

            // The only scenario that sets PrimaryUnavailable, and so the only one in which the
            // page offers the offline package and the mirror.
            case UpdatesSampleScenario.ErrorSaturated:
                return new UpdateCheck
                {
                    Outcome = UpdateOutcome.Error,
                    LocalVersion = running,
                    PrimaryUnavailable = true,
                    ErrorMessage = "HTTP 429",
                    ErrorTitle = "Update server temporarily unavailable",
                    ErrorBody = "The primary server is temporarily saturated. GalsaTra cannot download the update from this channel." +
                                "\n\nYou can install the offline package or download from the alternate mirror." +
                                "\nThe primary server will be retried automatically in a few minutes.",
                    DiagnosticLine = "OTA_DIAG class=HTTP_429 class_human=\"Server temporaneamente saturo (rate limit)\"",
                };

            // ErrorMessage stays empty and DiagnosticLine stays null, leaving the page only the
            // title and body to show.
            case UpdatesSampleScenario.ErrorNoDiagnostic:
                // The field report: an error the app could not explain, because the check died before it reached the server and there was no diagnostic in memory.
                return new UpdateCheck
                {
                    Outcome = UpdateOutcome.Error,
                    LocalVersion = running,
                    ErrorTitle = "Cannot reach the update server",
                    ErrorBody = "The Download page says whether there is a newer version: https://downloads.example/download.php",
                };

            // Reached by UpToDate, Paused and any scenario without its own case; CheckThrows never
            // gets here, because CheckAsync throws first.
            default:
                // Nothing newer is out: the server's version is the one already running.
                return new UpdateCheck
                {
                    Outcome = UpdateOutcome.UpToDate,
                    AvailableVersion = V84,
                    LocalVersion = running,
                };
        }
    }

    /// <summary>
    /// Waits on HoldNotes first, so the page's loading spinner stays on screen until a test
    /// completes the source.
    /// </summary>
    public async Task<string> FetchChangelogAsync()
    {
        if (HoldNotes != null) await HoldNotes.Task;
        // In UpdateAvailableNoNotes the offered V84 has no section in the returned text, because
        // ExtractSection yields only the V83 section, heading included; every other scenario gets
        // the whole changelog.
        return Scenario == UpdatesSampleScenario.UpdateAvailableNoNotes ? ReleaseNotes.ExtractSection(SampleChangelog, V83) : SampleChangelog;
    }

    /// <summary>
    /// SampleLastCheckLocal until the first check, SampleNowLocal after it.
    /// </summary>
    public DateTime LastCheckLocal => _last;
    /// <summary>
    /// Never moves, so the gap between the two marks is seventeen minutes before any check and zero
    /// after one.
    /// </summary>
    public DateTime NowLocal => SampleNowLocal;

    /// <summary>
    /// Only the Paused scenario reports a wait, a constant twelve minutes that never counts down.
    /// </summary>
    public TimeSpan BackoffRemaining() => Scenario == UpdatesSampleScenario.Paused
        ? TimeSpan.FromMinutes(12)
        : TimeSpan.Zero;

    public int AutomaticCadenceMs => CadenceMs;

    /// <summary>
    /// The version, build text, facts and notes all follow RunningVersion. The notes come from
    /// Section, so they are that release's body without its heading, and both sample versions have
    /// a section.
    /// </summary>
    public InstalledRelease Installed()
    {
        var running = RunningVersion;
        var on83 = running == V83;
        return new InstalledRelease
        {
            Version = running,
            BuiltText = UpdatesText.BuiltText(on83 ? new DateTime(2026, 11, 6) : new DateTime(2026, 11, 11)),
            Facts = UpdatesText.Facts(on83 ? 1100 : 1102, on83 ? new DateTime(2026, 11, 6) : new DateTime(2026, 11, 11)),
            Notes = ReleaseNotes.Section(SampleChangelog, running),
        };
    }

    /// <summary>
    /// Records the request instead of installing anything, so a test can check which report the
    /// page passed in.
    /// </summary>
    public void InstallUpdate(UpdateCheck check)
    {
        Installs++;
        LastInstalled = check;
    }

    public void OpenOfflinePackage() => OfflineOpened++;

    public string DownloadPageUrl => "https://downloads.example/download.php";
}

/// <summary>The running version as the Updates page shows it: build text, facts and its release notes.</summary>
public sealed class InstalledRelease
{
    /// <summary>
    /// Empty defaults, so a service that fills only Version, as the unwired one does, still gives
    /// the page no nulls in these fields.
    /// </summary>
    public string Version = "";
    public string BuiltText = "";
    public System.Collections.Generic.List<string> Facts = new();
    public string Notes = "";
}
