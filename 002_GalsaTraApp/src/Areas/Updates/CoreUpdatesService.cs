/*
 * Drives the update screen. CoreUpdatesService checks the OTA config's Enabled flag before each
 * action. While it is on, checks run on the thread pool and the engine's answers become
 * UpdateCheck values for the UI. The last offer that carries a manifest is stored under a lock,
 * and only that exact offer is passed to the host's Installer, and only when its version matches
 * the one the user was shown. InstalledBuild reads the build stamp from assembly metadata and
 * takes this version's section from the embedded changelog. MacOtaConfig collects build metadata,
 * bundle location and signing status, and reports the first gate that keeps macOS self-update off.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia.Media;
using GalsaTra.Core.Compat;
using GalsaTra.Core.Ota;

namespace GalsaTra.App.Areas.Updates
{
    /// <summary>
    /// While OTA is off, no public member calls the engine, touches the network or writes account
    /// storage; answers come from local values instead. Each dependency comes in through the
    /// constructor with a production default, so tests can replace any of them.
    /// </summary>
    public sealed class CoreUpdatesService : IUpdatesService
    {
        /// <summary>
        /// Added to the off-state and unreachable-server error bodies, and exposed as
        /// DownloadPageUrl.
        /// </summary>
        private const string OfficialDownload = "https://www.downloads.example/download.php";

        /// <summary>
        /// May be null or empty; DataDir then falls back to CoreBoot.DataDir each time it is read.
        /// </summary>
        private readonly string _dataDir;
        private readonly Func<AC> _config;          // indirection: tests inject, production reads CoreBoot.Config
        /// <summary>
        /// Guards reads and writes of the config's AutoUpdateChecks flag; by default it is the lock
        /// CoreBoot shares with other users of the config.
        /// </summary>
        private readonly object _configLock;
        /// <summary>
        /// Opens a file path or URL; its bool result is ignored by this class.
        /// </summary>
        private readonly Func<string, bool> _open;
        private readonly WinOtaConfig _ota;
        private readonly WinOtaEngine _engine;
        /// <summary>
        /// Set only by the AutomaticChecks setter while OTA is off; while null, the getter falls
        /// through to the saved config flag.
        /// </summary>
        private bool? _autoLocal;                   // Off-build fallback only; off means OFF, never a saved account blob
        /// <summary>
        /// Written by FromEngine and read by InstallUpdate, both under _lk. A newer offer replaces
        /// an older one, and a later check with no update leaves it unchanged.
        /// </summary>
        private StartupOTAInfo _lastOffer;          // the last offer with a manifest — InstallUpdate hands back exactly it
        private readonly Func<DateTime?> _builtUtc;     // injectable so date rendering is testable without touching the real app file

        /// <summary>Fires (on the check's background task) when a check comes back Required.</summary>
        public event Action<StartupOTAInfo> RequiredUpdateFound;

        /// <summary>Starts a verified install. Wired by the host.</summary>
        public Func<StartupOTAInfo, bool> Installer { get; set; }

        /// <summary>What the last InstallUpdate call did: "off" / "no_verified_offer" / "no_installer" / "started" / "busy".</summary>
        public string LastInstallResult { get; private set; } = "";
        /// <summary>
        /// Local time of the latest CheckAsync call, set whether or not OTA is on; LastCheckLocal
        /// reports it only while OTA is off. MinValue means no check yet.
        /// </summary>
        private DateTime _last = DateTime.MinValue;
        /// <summary>
        /// Protects _lastOffer only; the config uses _configLock.
        /// </summary>
        private readonly object _lk = new object();

        /// <summary>
        /// Every parameter is optional and null selects the production source, so a test can
        /// replace any one dependency and keep the rest real.
        /// </summary>
        public CoreUpdatesService(string dataDir = null, Func<AC> config = null,
                                  object configLock = null, Func<string, bool> open = null,
                                  WinOtaConfig ota = null, WinOtaEngine engine = null,
                                  Func<DateTime?> builtUtc = null, Func<string> installedChangelog = null)
        {
            _dataDir = dataDir;   // resolved lazily, so the service can be built before CoreBoot.Initialize (container wiring, tests)
            // Read through a delegate on every access, so a config CoreBoot loads after
            // construction is still seen.
            _config = config ?? (() => CoreBoot.Config);
            // Captured once here, unlike the config, which is fetched through the delegate each
            // time.
            _configLock = configLock ?? CoreBoot.ConfigLock;
            _open = open ?? (url => Platform.Launcher.OpenUrl(url));
            _ota = ota ?? WinOtaConfig.ForThisProcess(false);
            _engine = engine ?? new WinOtaEngine();
            // Both defaults read the running assembly; tests pass fixed delegates instead.
            _builtUtc = builtUtc ?? InstalledBuild.BuiltUtcOfThisApp;
            _changelog = installedChangelog ?? InstalledBuild.EmbeddedChangelog;
        }

        /// <summary>The injected config. Production builds it with WinOtaConfig.ForThisProcess.</summary>
        public WinOtaConfig Ota => _ota;

        public bool OtaEnabled => _ota.Enabled;

        /// <summary>
        /// An empty string counts as unset, the same as null.
        /// </summary>
        private string DataDir => string.IsNullOrEmpty(_dataDir)
            ? CoreBoot.DataDir
            : _dataDir;

        /// <summary>
        /// Also used as LocalVersion when a check throws, so the error row still shows the running
        /// version.
        /// </summary>
        public string RunningVersion => SyncProtocol.CURRENT_GATE;

        /// <summary>Checks for an update on page open or on a manual press. The networked work runs on the thread pool,
        /// so the UI thread is never parked on it.</summary>
        public Task<UpdateCheck> CheckAsync(bool pageOpen = true)
        {
            // Stamped before the Enabled test, so the off-state LastCheckLocal reflects the latest
            // press or page open.
            _last = DateTime.Now;
            // OTA off: short-circuit BEFORE the worker — no engine, no network.
            if (!_ota.Enabled)
            {
                // Returns an already completed task, so an awaiting caller continues at once
                // without switching threads.
                return Task.FromResult<UpdateCheck>(OffCheck(RunningVersion, _ota.OffReason, _ota.DevMarker));
            }
            return Task.Run(() =>
            {
                StartupOTAInfo info;
                try
                {
                    // pageOpen true asks the page-open path and false the manual-button path; both
                    // return the same info type.
                    info = pageOpen ? _engine.CheckPageOpen() : _engine.CheckButton();
                }
                catch (Exception ex)   // a bug in Core must not crash the app; surface it as a read failure
                {
                    // An exception becomes an ordinary Error result, so FromEngine below adds the
                    // diagnostic and mirror exactly as for an engine-reported failure.
                    info = new StartupOTAInfo { Result = OTAResult.Error, ErrorMessage = ex.Message, LocalVersion = SyncProtocol.CURRENT_GATE };
                }
                // Runs on the worker thread before the event fires, so any Required offer is
                // already stored when handlers run and can call InstallUpdate.
                var check = FromEngine(info);
                if (info != null && info.Result == OTAResult.UpdateRequired)
                {
                    // Copied to a local so an unsubscribe between the null test and the call
                    // cannot leave a null delegate to invoke.
                    var handler = RequiredUpdateFound;
                    // Subscriber exceptions are swallowed so the check result is still returned.
                    // Handlers run on this thread-pool thread, so UI work inside them has to be
                    // marshalled.
                    if (handler != null) { try { handler(info); } catch { } }
                }
                return check;
            });
        }

        /// <summary>Records a usable offer and converts the engine's answer for the UI.</summary>
        public UpdateCheck FromEngine(StartupOTAInfo info)
        {
            // Record the offer only when it carries a manifest and is an update (InstallUpdate fails closed otherwise).
            if (info != null && info.Manifest != null && (info.Result == OTAResult.UpdateAvailable || info.Result == OTAResult.UpdateRequired))
            {
                // Error and up-to-date results never replace the stored offer, and neither does an
                // update without a manifest.
                lock (_lk) { _lastOffer = info; }
            }
            OtaDiagnostics.Diagnostic diag = null;
            var providerBackoff = false;
            // If reading the diagnostic throws, diag stays null and backoff false; if only the
            // provider test throws, diag keeps its value and backoff stays false.
            try { diag = StartupOTA.LastDiagnostic; providerBackoff = OtaProviderState.IsPrimaryProviderUnavailable(DateTime.UtcNow); } catch { }
            // All shared state has been read above, so ToCheck receives plain values and keeps no
            // state of its own.
            return ToCheck(info, diag, providerBackoff);
        }

        /// <summary>Testable without a check in flight: what OFF means to the user.</summary>
        public static UpdateCheck OffCheck(string localVersion, string reason) => OffCheck(localVersion, reason, null);
        /// <summary>
        /// Uses Outcome Error so the page shows its error row; reason is the config's OffReason and
        /// marker its DevMarker.
        /// </summary>
        public static UpdateCheck OffCheck(string localVersion, string reason, string marker)
        {
            return new UpdateCheck
            {
                Outcome = UpdateOutcome.Error,
                LocalVersion = localVersion ?? "",
                ErrorTitle = UpdatesText.OffTitle(reason),
                ErrorBody = UpdatesText.OffBody(reason) + OfficialDownload,
                ErrorMessage = "OTA off in this copy: " + reason,
                DiagnosticLine = UpdatesText.DiagOff(reason, marker)
            };
        }

        /// <summary>Pure conversion, so the host's truth stays one table away from the UI. The diagnostic's fields
        /// are the ONLY failure detail the row ever shows.</summary>
        public static UpdateCheck ToCheck(StartupOTAInfo info, OtaDiagnostics.Diagnostic diag, bool providerUnavailable)
        {
            var c = new UpdateCheck();
            // A null info becomes Error plus an empty placeholder, so the copies below read empty
            // strings. Any result other than UpdateAvailable, Required or Error maps to UpToDate.
            if (info == null) { c.Outcome = UpdateOutcome.Error; info = new StartupOTAInfo { Result = OTAResult.Error }; }
            else c.Outcome = info.Result == OTAResult.UpdateAvailable ? UpdateOutcome.UpdateAvailable
                : info.Result == OTAResult.UpdateRequired ? UpdateOutcome.UpdateRequired
                : info.Result == OTAResult.Error ? UpdateOutcome.Error
                : UpdateOutcome.UpToDate;
            // Nulls become "" so the UI never binds null. InstallUpdate later compares
            // AvailableVersion with the stored offer's CurrentVersion.
            c.AvailableVersion = info.CurrentVersion ?? "";
            c.LocalVersion = info.LocalVersion ?? "";
            c.ReleaseNotes = info.ReleaseNotes ?? "";
            c.HeldBackVersion = info.HeldBackVersion ?? "";
            c.HeldBackReason = info.HeldBackReason ?? "";
            c.ErrorMessage = info.ErrorMessage ?? "";
            // Error title, body, diagnostic and mirror are filled only for Error outcomes; other
            // outcomes leave them null.
            if (c.Outcome == UpdateOutcome.Error)
            {
                // The saturated message needs both the backoff flag and a diagnostic. With
                // providerUnavailable true but diag null, the unreachable branch below is taken.
                var nxb = providerUnavailable && diag != null;
                c.PrimaryUnavailable = nxb;
                if (nxb)
                {
                    c.ErrorTitle = UiText.T("update.server_saturated_title");
                    c.ErrorBody = UiText.T("update.server_saturated_body");
                }
                else if (diag != null)
                {
                    // A diagnostic without a human-readable class falls back to the generic
                    // failure title.
                    c.ErrorTitle = diag.ClassHuman ?? UiText.T("ota.failed");
                    c.ErrorBody = OtaDiagnostics.FormatUserFacingError(diag);
                }
                else
                {
                    c.ErrorTitle = UiText.T("update.server_unreachable_title");
                    c.ErrorBody = "The Download page says whether there is a newer version: " + OfficialDownload;
                }
                // The log line exists only when there is a diagnostic; otherwise it stays null.
                c.DiagnosticLine = diag != null ? diag.ToLogLine() : null;
                // MirrorShouldShow is the single gate.
                var mirror = OtaDiagnostics.ManualDownloadUrlSecondary;
                // A mirror link appears only on errors and only when it passes MirrorShouldShow;
                // otherwise it is null.
                c.MirrorUrl = MirrorShouldShow(mirror) ? mirror : null;
            }
            return c;
        }

        /// <summary>Whether the secondary download URL may be shown: pinned, not a do-not-ship marker, and absolute http(s).</summary>
        public static bool MirrorShouldShow(string mirrorUrl)
        {
            if (string.IsNullOrEmpty(mirrorUrl)) return false;
            // Pinning is required first; the substring and scheme checks below only narrow what is
            // already pinned.
            if (!OtaDiagnostics.IsPinnedMirror(mirrorUrl)) return false;
            var lower = mirrorUrl.ToLowerInvariant();
            if (lower.Contains("mirror-fallback.example")) return false;   // never the fallback Pages host
            if (lower.Contains("placeholder") || lower.Contains("example.com")) return false;   // never a do-not-ship url
            // Anything not starting with an http or https scheme, such as a relative path, is
            // rejected.
            return lower.StartsWith("http://") || lower.StartsWith("https://");
        }

        /// <summary>Downloaded off the UI thread and only when the user asks; a failure reads as "unavailable".</summary>
        public Task<string> FetchChangelogAsync()
        {
            // While OTA is off, returns the same text as a failed download without asking the
            // engine.
            if (!_ota.Enabled) return Task.FromResult("Could not download the changelog (offline or server unreachable)."); // OTA off: reaches nowhere
            // A null from the engine becomes an empty string, not the failure text; only an
            // exception produces the message.
            return Task.Run(() => { try { return _engine.FetchChangelog() ?? ""; } catch { return "Could not download the changelog (offline or server unreachable)."; } });
        }

        public DateTime LastCheckLocal
        {
            get
            {
                // OTA off: the engine is never asked; the last local check time is the answer.
                if (!_ota.Enabled) return _last;
                // While OTA is on, the engine's UTC time is used instead of _last.
                var t = StartupOTA.LastCheckUtc;
                // MinValue passes through unconverted as the never-checked marker, so the
                // time-zone conversion cannot shift it.
                return t == DateTime.MinValue ? DateTime.MinValue : t.ToLocalTime();
            }
        }

        /// <summary>The renderer's one "now", in local time.</summary>
        public DateTime NowLocal => DateTime.Now;

        public TimeSpan BackoffRemaining()
        {
            // OTA off => backoff is zero (engine not asked).
            if (!_ota.Enabled) return TimeSpan.Zero;
            // A positive span is reported only inside the backoff window; an exception from the
            // state reads as no backoff.
            try { return OTAState.IsInBackoffWindow() ? OTAState.TimeUntilNextRetry() : TimeSpan.Zero; } catch { return TimeSpan.Zero; }
        }

        /// <summary>The automatic check cadence: 60 seconds while OTA is on, 0 while OTA is off.</summary>
        public int AutomaticCadenceMs => _ota.Enabled ? 60000 : 0;

        /// <summary>Toggle for automatic checks: the saved account flag while OTA is on, an in-memory preference while it is off.</summary>
        public bool AutomaticChecks
        {
            get
            {
                // OTA off: a restored settings blob is not a reason to enable anything.
                if (!_ota.Enabled && _autoLocal.HasValue) return _autoLocal.Value;
                // Reached when OTA is on, or when it is off and no local choice has been made yet;
                // the saved flag then decides.
                var cfg = _config();
                // A missing config reads as enabled.
                if (cfg == null) return true;
                lock (_configLock) return cfg.AutoUpdateChecks;   // the saved account flag
            }
            set
            {
                // While OTA is off, the choice stays in memory and is never written to config or
                // account storage.
                if (!_ota.Enabled) { _autoLocal = value; return; }  // in-memory preference, never persisted
                var cfg = _config();
                // The config is updated under the shared lock first, then account storage; a
                // storage failure is swallowed and the config value stands.
                if (cfg != null) { lock (_configLock) cfg.AutoUpdateChecks = value; }
                try { CoreOtaWin.SetAccountAutoUpdateChecks(value); } catch { /* storage unavailable => the in-memory value is the whole answer */ }
            }
        }

        public InstalledRelease Installed()
        {
            // Null and empty fields are replaced so the page never gets null text.
            var r = new InstalledRelease { Version = RunningVersion ?? "" };
            DateTime? builtUtc;      // hoisted: one reading feeds the date
            // A throwing build-stamp reader is treated like a missing stamp.
            try { builtUtc = _builtUtc(); } catch { builtUtc = null; }
            // Converted to local time before formatting; with no stamp, BuiltText receives null.
            r.BuiltText = UpdatesText.BuiltText(builtUtc.HasValue ? builtUtc.Value.ToLocalTime() : null);
            try { r.Notes = InstalledBuild.NotesFor(_changelog(), r.Version); } catch { r.Notes = ""; }
            // OTA off => the fact source is never asked.
            if (!_ota.Enabled) return r;
            // Facts are read only while OTA is on; when it is off, r.Facts keeps its default.
            CoreOtaWin.CurrentFacts(out var total, out var last);
            r.Facts = UpdatesText.Facts(total, last.HasValue ? last.Value.ToLocalTime() : null);
            return r;
        }

        /// <summary>The installed build's changelog source; defaults to the embedded one.</summary>
        private readonly Func<string> _changelog;

        /// <summary>Passes ONLY the offer the last check recorded, and only when it matches the version the user was shown.</summary>
        public void InstallUpdate(UpdateCheck check)
        {
            if (!_ota.Enabled) { LastInstallResult = "off"; return; }   // OTA off: nothing installed, nothing relaunched
            StartupOTAInfo offer;
            // Taken as a snapshot under the lock, so a check finishing concurrently cannot swap
            // the offer partway through this call.
            lock (_lk) { offer = _lastOffer; }
            // Fail closed on a foreign, stale, or missing offer.
            if (offer == null || check == null || !string.Equals(offer.CurrentVersion ?? "", check.AvailableVersion ?? "", StringComparison.Ordinal))
            {
                LastInstallResult = "no_verified_offer";
                return;
            }
            // Read once so the null test and the call use the same delegate.
            var start = Installer;
            if (start == null) { LastInstallResult = "no_installer"; return; }
            bool started;
            try { started = start(offer); } catch { started = false; }   // a throwing installer counts as not started
            // A false return or a throw is reported as "busy"; only true gives "started".
            LastInstallResult = started ? "started" : "busy";
        }

        /// <summary>Opens the offline package README in the data folder, then its hotfix-pack copy, then the pinned mirror as the last resort.</summary>
        public void OpenOfflinePackage()
        {
            try
            {
                // Resolved inside the try, so a CoreBoot failure while reading DataDir is
                // swallowed as well.
                var dir = DataDir;
                if (string.IsNullOrEmpty(dir)) return;
                // Open order: the README in the data folder, then the copy inside
                // offline-hotfix-pack, then the mirror if it is pinned. If none applies, nothing
                // opens.
                var sibling = Path.Combine(dir, "README-INSTALLAZIONE-PC-B.md");
                var pack = Path.Combine(dir, "offline-hotfix-pack", "README-INSTALLAZIONE-PC-B.md");
                if (File.Exists(sibling)) _open(sibling);
                else if (File.Exists(pack)) _open(pack);
                else if (OtaDiagnostics.IsPinnedMirror(OtaDiagnostics.ManualDownloadUrlSecondary)) _open(OtaDiagnostics.ManualDownloadUrlSecondary);
            }
            catch { /* no package, no mirror, no shell on this system — nothing was installed either way */ }
        }

        /// <summary>
        /// Same constant that the error bodies above end with.
        /// </summary>
        public string DownloadPageUrl => OfficialDownload;
    }

    /// <summary>Build date and notes of the installed copy, read from its own assembly.</summary>
    public static class InstalledBuild
    {
        /// <summary>The assembly metadata key holding the build stamp.</summary>
        public const string BuiltMetadataKey = "GalsaTra.BuiltUtc";

        /// <summary>The build's own changelog, embedded as a manifest resource.</summary>
        public const string ChangelogResource = "GalsaTra.App.Updates.ServerChangelog";   // runtime manifest resource name = default namespace + folder + file

        /// <summary>Reads the build stamp from the assembly's metadata. Absent or unreadable => null.</summary>
        public static DateTime? BuiltUtc(Assembly a, DateTime nowUtc)
        {
            try
            {
                if (a == null) return null;
                // The first attribute whose key matches decides; a matching key with a bad value
                // yields null without checking later ones.
                foreach (var m in a.GetCustomAttributes<AssemblyMetadataAttribute>())
                    if (m != null && string.Equals(m.Key, BuiltMetadataKey, StringComparison.Ordinal))
                        return FromUnix(m.Value, nowUtc);
            }
            catch { }
            // Also reached when the assembly has no stamp key at all.
            return null;
        }

        /// <summary>Integer Unix seconds. Unparseable, negative, before 2024-01-01, or more
        /// than a day past now: null.</summary>
        public static DateTime? FromUnix(string value, DateTime nowUtc)
        {
            if (string.IsNullOrEmpty(value)) return null;
            // Trim removes outer whitespace, and NumberStyles.None then rejects signs, separators
            // and inner spaces, so "-5" and "1,000" fail and no negative value gets through.
            if (!long.TryParse(value.Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var seconds)) return null;
            DateTime utc;
            // AddSeconds throws when the result falls outside DateTime's range; that case returns
            // null instead.
            try { utc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds); }
            catch { return null; }
            var floor = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Stamps before the fixed floor are rejected, and so are stamps more than one day
            // after nowUtc, which allows a small clock difference. For example, "0" maps to the
            // Unix epoch, falls below the floor, and returns null.
            if (utc < floor || utc > nowUtc.AddDays(1)) return null;
            return utc;
        }

        /// <summary>The running app's own build stamp.</summary>
        public static DateTime? BuiltUtcOfThisApp() => BuiltUtc(typeof(InstalledBuild).Assembly, DateTime.UtcNow);

        /// <summary>This build's own embedded changelog; empty when the manifest resource is missing or unreadable.</summary>
        public static string EmbeddedChangelog()
        {
            try
            {
                // The stream is null when the resource was not embedded; that returns "".
                using (var s = typeof(InstalledBuild).Assembly.GetManifestResourceStream(ChangelogResource))
                {
                    if (s == null) return "";
                    // The text is read as UTF-8 to the end; any read failure falls to the catch
                    // and returns "".
                    using (var sr = new StreamReader(s, new System.Text.UTF8Encoding(false))) return sr.ReadToEnd();
                }
            }
            catch { return ""; }
        }

        /// <summary>Body of the "## v{version}" section (the header may carry a title after a space or tab),
        /// up to the next "## v" header; "" when there is no such section.</summary>
        public static string NotesFor(string changelog, string version)
        {
            if (string.IsNullOrEmpty(changelog) || string.IsNullOrEmpty(version)) return "";
            // CRLF is normalised so the multiline "$" matches at line ends and the "\n## v" search
            // below finds headers.
            var text = changelog.Replace("\r\n", "\n");
            var m = System.Text.RegularExpressions.Regex.Match(text,
                "^## v" + System.Text.RegularExpressions.Regex.Escape(version) + "(?:[ \\t][^\\n]*)?$",
                System.Text.RegularExpressions.RegexOptions.Multiline);
            if (!m.Success) return "";
            // The body starts right after the header line, before its newline, which the Trim
            // below removes.
            var start = m.Index + m.Length;
            // The header match is case-sensitive, but this search for the next header ignores
            // case; with no later header the body runs to the end of the text.
            var next = text.IndexOf("\n## v", start, StringComparison.OrdinalIgnoreCase);
            if (next < 0) next = text.Length;
            return text.Substring(start, next - start).Trim();
        }
    }

    /// <summary>The mac OTA configuration, resolved from the app's build metadata. OTA stays off unless every gate in NotReadyReason passes.</summary>
    public sealed class MacOtaConfig
    {
        public string TeamId = "";               // 10 uppercase alphanumeric; anything else => OTA off
        public string AppVersion = "";           // what THIS copy believes it is
        public string AppPath = "";              // the .app bundle (MacOS's grandparent)
        public string StateDir = "";             // Core DataDir/ota-mac
        public string InstallDir = "";           // AppPath's parent
        public string HomeDir = "";              // $HOME; /Applications and $HOME/Applications are the only valid install folders
        public string InstallId = "";            // this copy's install id, CoreBoot.InstallIdValue
        public bool Enabled;                     // the mac build flag; off without it
        public bool IsMac;                       // injected, or the real platform when not given
        public long SerialFloor;                 // build-baked serial floor
        public Func<bool> RunningBundleSigned;   // whether the RUNNING app satisfies its designated requirement — test seam

        private bool? _signed;                   // asked once per config, no matter how many decisions ask
        /// <summary>
        /// The result is cached the first time, including false from a null delegate or a throwing
        /// check, so the signing check runs at most once per config.
        /// </summary>
        private bool RunningSigned()
        {
            if (_signed.HasValue) return _signed.Value;
            bool v = false;
            try { v = RunningBundleSigned != null && RunningBundleSigned(); } catch { v = false; /* a failing check => same outcome as unsigned: off */ }
            _signed = v;
            return v;
        }

        /// <summary>A Translocated process's real location is a random read-only tmp copy: nothing built there may believe it is anchored.</summary>
        public bool Translocated
        {
            get
            {
                // Backslashes are turned into slashes before the ordinal, case-sensitive search
                // for the segment.
                var p = (AppPath ?? "").Replace('\\', '/');
                return p.IndexOf("/AppTranslocation/", StringComparison.Ordinal) >= 0;
            }
        }

        /// <summary>Only the two Applications folders are trusted as an install location.</summary>
        public bool InApplications
        {
            // Uses the exact-match rule of IsApplicationsFolder on InstallDir and HomeDir.
            get { return IsApplicationsFolder(InstallDir, HomeDir); }
        }

        /// <summary>Is <paramref name="dir"/> exactly /Applications or $HOME/Applications? An exact equality on normalised paths,
        /// never StartsWith/Contains (/Applications-evil and /tmp/Applications never match). Trailing slashes and backslashes normalise away; HomeDir "" / "/" add nothing.</summary>
        public static bool IsApplicationsFolder(string dir, string home)
        {
            string d = Norm(dir);
            if (d.Length == 0) return false;
            // The system folder needs no home directory.
            if (d == "/Applications") return true;
            string h = Norm(home);
            // h.Length > 1 excludes an empty home and "/". Example: home "/Users/x/" normalises to
            // "/Users/x", so dir "/Users/x/Applications/" matches.
            return h.Length > 1 && d == h + "/Applications";
        }

        private static string Norm(string p)
        {
            // No case folding, so "/applications" never matches.
            string s = (p ?? "").Replace('\\', '/');
            while (s.Length > 1 && s.EndsWith("/", StringComparison.Ordinal)) s = s.Substring(0, s.Length - 1);
            return s;
        }

        /// <summary>Why OTA is off, first failing gate wins; "" when ready.</summary>
        public string NotReadyReason
        {
            get
            {
                // Gates run in a fixed order and the first failure is returned, so the signing
                // check runs only after every cheaper gate has passed.
                if (!Enabled) return "mac_ota_disabled_in_build";
                if (!IsMac) return "mac_ota_not_macos";
                // Exactly ten uppercase letters or digits; lowercase or length nine fails.
                if (!Regex.IsMatch(TeamId ?? "", "^[A-Z0-9]{10}$")) return "mac_ota_team_id_not_configured";
                if (!Regex.IsMatch(AppVersion ?? "", @"^\d{1,5}\.\d{1,5}\.\d{1,5}\.\d{1,6}$") || AppVersion == "1.0.0.0") return "mac_ota_app_version_not_set";
                // The suffix test is ordinal, so a ".APP" ending fails.
                if (string.IsNullOrEmpty(AppPath) || !AppPath.EndsWith(".app", StringComparison.Ordinal)) return "mac_ota_not_in_app_bundle";
                if (Translocated) return "mac_ota_translocated";
                if (!InApplications) return "mac_ota_not_in_applications";
                if (string.IsNullOrEmpty(StateDir)) return "mac_ota_no_state_dir";
                // the last gate: the running process must pass its own signing requirement.
                if (!RunningSigned()) return "mac_ota_running_app_not_signed";
                return "";
            }
        }

        /// <summary>Ready => Core may probe for an update; not ready => OTA is unreachable.</summary>
        public bool Ready => NotReadyReason.Length == 0;

        /// <summary>Weaker than Ready on purpose: it skips the location and running-app signature gates.</summary>
        public bool CanSignalHealth => Enabled && IsMac && !string.IsNullOrEmpty(StateDir) && Regex.IsMatch(AppVersion ?? "", @"^\d{1,5}\.\d{1,5}\.\d{1,5}\.\d{1,6}$") && AppVersion != "1.0.0.0";

        /// <summary>Resolves the mac OTA metadata keys of the app assembly, its version and its bundle location into one config.</summary>
        /// <param name="isMac">Test seam: when omitted the real platform decides.</param>
        public static MacOtaConfig FromBuild(System.Reflection.Assembly app, string dataDir, bool? isMac = null, string baseDir = null, string installId = null)
        {
            // An explicit installId wins; otherwise CoreBoot is asked, giving "" when it is not
            // loaded.
            var c = new MacOtaConfig { InstallId = installId ?? CoreInstallId() };
            foreach (var m in app.GetCustomAttributes<AssemblyMetadataAttribute>())
            {
                // Only the exact value "on" enables the flag; if a key repeats, the later
                // attribute overwrites the earlier value.
                if (m.Key == "GalsaTra.MacOta") c.Enabled = (m.Value == "on");
                else if (m.Key == "GalsaTra.MacTeamId") c.TeamId = (m.Value ?? "").Trim();
                else if (m.Key == "GalsaTra.MacSerialFloor") { if (long.TryParse(m.Value ?? "", out long f) && f > 0) c.SerialFloor = f; }
            }
            // A test can force IsMac, but the signing delegate below also needs the real platform.
            c.IsMac = isMac ?? OperatingSystem.IsMacOS();
            var v = app.GetName().Version;
            c.AppVersion = v == null ? "" : v.ToString(4);
            c.AppPath = BundleOf(baseDir ?? AppContext.BaseDirectory);
            // Derived from AppPath, so an empty bundle path gives an empty InstallDir, which fails
            // the Applications gate.
            c.InstallDir = ParentOf(c.AppPath);
            // HOME unset becomes "", leaving /Applications as the only valid folder.
            c.HomeDir = Environment.GetEnvironmentVariable("HOME") ?? "";
            // Without a data directory, StateDir stays empty and the state-dir gate fails.
            c.StateDir = string.IsNullOrEmpty(dataDir) ? "" : System.IO.Path.Combine(dataDir, "ota-mac");
            // Designated requirement of THIS process, pinned to the bundle id and the embedded team; checked lazily, self only.
            string team = c.TeamId;
            // The delegate is installed only on a real macOS process with IsMac set and a valid
            // team. Otherwise it stays null and RunningSigned reports unsigned.
            if (OperatingSystem.IsMacOS() && c.IsMac && System.Text.RegularExpressions.Regex.IsMatch(team, "^[A-Z0-9]{10}$"))
            {
                var bundleId = new GalsaTra.MacOta.MacUpdaterOptions().BundleId;
                c.RunningBundleSigned = delegate
                {
                    // Status 0 means the running code satisfied the requirement built from the
                    // bundle id and team.
                    int st = GalsaTra.MacOta.MacCodeSign.CheckRunningCode(GalsaTra.MacOta.MacUpdater.DesignatedRequirement(bundleId, team));
                    // A logging failure is ignored, so it cannot change the signing result.
                    try { AppLog.OTA("MAC_OTA_CODESIGN status=" + st + " team=" + team); } catch { }
                    return st == 0;
                };
            }
            return c;
        }

        /// <summary>The install id from CoreBoot, or "" when Core isn't loaded or can't name it.</summary>
        private static string CoreInstallId()
        {
            try { return CoreBoot.IsLoaded ? (CoreBoot.InstallIdValue ?? "") : ""; }
            catch { return ""; }
        }

        /// <summary>The .app bundle a copy of the binary lives in, or "" when it doesn't live in one.
        /// <i>.../Something.app/Contents/MacOS/</i> -> ".../Something.app".</summary>
        public static string BundleOf(string baseDir)
        {
            if (string.IsNullOrEmpty(baseDir)) return "";
            // Trailing separators are trimmed so ".../MacOS/" and ".../MacOS" give the same
            // result; "/Applications/X.app/Contents/MacOS/" yields "/Applications/X.app".
            string d = baseDir.TrimEnd('/', '\\');
            string macos = Path.GetDirectoryName(d);
            // The last two folders must be exactly MacOS inside Contents, compared
            // case-sensitively.
            if (Path.GetFileName(d) != "MacOS" || macos == null || Path.GetFileName(macos) != "Contents") return "";
            string bundle = Path.GetDirectoryName(macos);
            return bundle != null && bundle.EndsWith(".app", StringComparison.Ordinal) ? bundle : "";
        }

        /// <summary>The parent folder of a normalised path: "/" for a child of the root, "" when there is none.</summary>
        public static string ParentOf(string appPath)
        {
            // Examples: "/Applications/X.app" gives "/Applications", "/X.app" gives "/", and
            // "X.app" or "" gives "".
            string p = Norm(appPath);
            int i = p.LastIndexOf('/');
            if (i > 0) return p.Substring(0, i);
            return i == 0 ? "/" : "";
        }

        public static bool BuildFlagOn(System.Reflection.Assembly app)
        {
            // The first matching key decides, and only the exact value "on" counts.
            foreach (var m in app.GetCustomAttributes<AssemblyMetadataAttribute>())
                if (m.Key == "GalsaTra.MacOta") return m.Value == "on";
            return false;   // a missing key must be OFF
        }
    }
}
