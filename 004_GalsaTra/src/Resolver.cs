/*
 * Decides what to do with one file from whether it exists locally and remotely, its two
 * modification times, its saved record and a direction mode. Saved records are read from, and
 * deleted as, a tab-separated file under the project's .sync folder. A lock-guarded table per site
 * counts files and bytes during a cycle. SetSiteCycleStart resets the counters, the scan and plan
 * setters fill them in, and IncrementSiteTransferred adds progress and refreshes a byte-rate
 * estimate. GetLargeProjectCounters reads a snapshot and computes its own file-rate estimate. The
 * remaining internal methods only pass their own qualified name to
 * LegacyRetired.CountRemoteSyncWrite and return a neutral value such as null, 0, false or default.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace GalsaTra
{
    /// <summary>
    /// Static and stateful: the progress table and the stored provider live for the whole process
    /// and are shared by every caller, so all progress access goes through one lock.
    /// </summary>
    public static class Resolver
    {
        public const string VERSION = "13.0.1";

        private static Func<string, bool>? _isTimerAliveProvider;
        /// <summary>
        /// A later call replaces any provider set before, and passing null clears it.
        /// </summary>
        public static void SetIsTimerAliveProvider(Func<string, bool>? provider)
        {
            _isTimerAliveProvider = provider;
        }
        /// <summary>
        /// LoadState and ResetState both combine this name as
        /// projectFolder/.sync/resolver_state.tsv, so both always act on the same file.
        /// </summary>
        public const string STATE_FILE = "resolver_state.tsv";
        /// <summary>
        /// Minimum gap between byte-rate samples in UpdateAdaptiveEta; a call that comes sooner
        /// than this after the last sample returns without changing anything.
        /// </summary>
        public const int PROGRESS_SAMPLE_INTERVAL_MS = 1000;
        /// <summary>
        /// Weight of the newest sample in the byte-rate average: new = 0.3 × instant + 0.7 × old,
        /// so an old sample's weight drops to 0.49 after two further samples.
        /// </summary>
        public const double PROGRESS_EMA_ALPHA = 0.3;
        public const string RETIRED_STATUS = "legacy sync engine retired";

        internal static void BackupLocalBeforeOverwrite(string projectFolder, string relPath, string localFull, string siteName)
        {
            LegacyRetired.CountRemoteSyncWrite("Resolver.BackupLocalBeforeOverwrite");
        }

        internal static string? BuildHelperUrl(string siteName)
        {
            LegacyRetired.CountRemoteSyncWrite("Resolver.BuildHelperUrl");
            return null;
        }

        internal static int BulkZipPendingCooldownRemainingMin(string siteName)
        {
            LegacyRetired.CountRemoteSyncWrite("Resolver.BulkZipPendingCooldownRemainingMin");
            return 0;
        }

        internal static void CacheDeepCheckRemote(string siteName, Dictionary<string, DateTime> map)
        {
            LegacyRetired.CountRemoteSyncWrite("Resolver.CacheDeepCheckRemote");
        }

        internal static string? ClassifyEx(Exception ex)
        {
            LegacyRetired.CountRemoteSyncWrite("Resolver.ClassifyEx");
            return null;
        }

        internal static void CleanupLegacyArtifacts(string siteName, SC cfg)
        {
            LegacyRetired.CountRemoteSyncWrite("Resolver.CleanupLegacyArtifacts");
        }

        internal static void CleanupRemoteSyncOrphans(string siteName, SC cfg, TimeSpan maxAge)
        {
            LegacyRetired.CountRemoteSyncWrite("Resolver.CleanupRemoteSyncOrphans");
        }

        internal static void ClearBulkZipPendingCooldown(string siteName)
        {
            LegacyRetired.CountRemoteSyncWrite("Resolver.ClearBulkZipPendingCooldown");
        }

        internal static void ClearRemoteDirCache()
        {
            LegacyRetired.CountRemoteSyncWrite("Resolver.ClearRemoteDirCache");
        }

        internal static string? ComputeSkipBucket(string relPath)
        {
            LegacyRetired.CountRemoteSyncWrite("Resolver.ComputeSkipBucket");
            return null;
        }

        /// <summary>
        /// Callers get skipCount 0 and a null list; SetSiteSkipCandidates accepts a null list and
        /// then only clears the stored directories.
        /// </summary>
        internal static void ComputeSkipCandidatesDiagnostic(
            Dictionary<string, System.DateTime> localMap,
            string projectFo,
            out int skipCount,
            out List<string> topNDirs)
        {
            skipCount = 0;
            topNDirs = null!;
            LegacyRetired.CountRemoteSyncWrite("Resolver.ComputeSkipCandidatesDiagnostic");
        }

        internal static bool ConsumePendingDeepCheck(string siteName)
        {
            LegacyRetired.CountRemoteSyncWrite("Resolver.ConsumePendingDeepCheck");
            return false;
        }

        internal static void EmitCycleAbortedAndPersist(
            string siteName,
            SC cfg,
            ReasonDef reason,
            string lastStage,
            long durationMs,
            Dictionary<string, object>? extraCtx)
        {
            LegacyRetired.CountRemoteSyncWrite("Resolver.EmitCycleAbortedAndPersist");
        }

        internal static void EmitCycleCompletedAndPersist(
            string siteName,
            SC cfg,
            string result,
            long durationMs,
            Dictionary<string, object>? ctx)
        {
            LegacyRetired.CountRemoteSyncWrite("Resolver.EmitCycleCompletedAndPersist");
        }

        internal static void EnsureRemoteDirs(SC cfg, string root, string relPath)
        {
            LegacyRetired.CountRemoteSyncWrite("Resolver.EnsureRemoteDirs");
        }

        /// <summary>
        /// C# requires out parameters to be assigned on every path, so both are zeroed before the
        /// name is counted and null is returned.
        /// </summary>
        internal static Dictionary<string, DateTime>? FetchRemoteListViaHttpCore(
            string siteName,
            SC cfg,
            out long remoteBytes,
            out int remoteErrors)
        {
            remoteBytes = 0L;
            remoteErrors = 0;
            LegacyRetired.CountRemoteSyncWrite("Resolver.FetchRemoteListViaHttpCore");
            return null;
        }

        internal static Dictionary<string, DateTime>? FetchRemoteListViaHttp(
            string siteName,
            SC cfg,
            out long remoteBytes,
            out int remoteErrors)
        {
            remoteBytes = 0L;
            remoteErrors = 0;
            LegacyRetired.CountRemoteSyncWrite("Resolver.FetchRemoteListViaHttp");
            return null;
        }

        internal static void ForceDeepCheck(string siteName)
        {
            LegacyRetired.CountRemoteSyncWrite("Resolver.ForceDeepCheck");
        }

        internal static string? GetGateId()
        {
            LegacyRetired.CountRemoteSyncWrite("Resolver.GetGateId");
            return null;
        }

        internal static SemaphoreSlim? GetHostLock(string host)
        {
            LegacyRetired.CountRemoteSyncWrite("Resolver.GetHostLock");
            return null;
        }

        internal static DateTime GetLastFullScanUtc(string projectFolder)
        {
            LegacyRetired.CountRemoteSyncWrite("Resolver.GetLastFullScanUtc");
            // default(DateTime) is DateTime.MinValue, the same value SiteProgress uses to mean a
            // time not yet set.
            return default!;
        }

        internal static string? GetLastPublishErr(string site)
        {
            LegacyRetired.CountRemoteSyncWrite("Resolver.GetLastPublishErr");
            return null;
        }

        internal static bool HasNtfsIllegalChars(string? relPath)
        {
            LegacyRetired.CountRemoteSyncWrite("Resolver.HasNtfsIllegalChars");
            return false;
        }

        internal static string? HttpPostRaw(string url, string body, int timeoutMs, out int httpStatus)
        {
            httpStatus = 0;
            LegacyRetired.CountRemoteSyncWrite("Resolver.HttpPostRaw");
            return null;
        }

        internal static int IncrementMarkerInvalidationCounter(string site)
        {
            LegacyRetired.CountRemoteSyncWrite("Resolver.IncrementMarkerInvalidationCounter");
            return 0;
        }

        internal static bool IsFirstSyncCompleted(string projectFolder)
        {
            LegacyRetired.CountRemoteSyncWrite("Resolver.IsFirstSyncCompleted");
            return false;
        }

        internal static bool IsInBulkZipPendingCooldown(string siteName)
        {
            LegacyRetired.CountRemoteSyncWrite("Resolver.IsInBulkZipPendingCooldown");
            return false;
        }

        internal static string? JsonEscape(string? s)
        {
            LegacyRetired.CountRemoteSyncWrite("Resolver.JsonEscape");
            return null;
        }

        internal static void MarkFirstSyncCompleted(string projectFolder, string mode, int fileCount, string? gateId)
        {
            LegacyRetired.CountRemoteSyncWrite("Resolver.MarkFirstSyncCompleted");
        }

        internal static void MarkLastFullScanUtc(string projectFolder, int filesCount, string? via)
        {
            LegacyRetired.CountRemoteSyncWrite("Resolver.MarkLastFullScanUtc");
        }

        internal static bool MatchesSkipPattern(string relPath)
        {
            LegacyRetired.CountRemoteSyncWrite("Resolver.MatchesSkipPattern");
            return false;
        }

        internal static string? NormRel(string rel)
        {
            LegacyRetired.CountRemoteSyncWrite("Resolver.NormRel");
            return null;
        }

        internal static int ParseIntFromRootJson(string? raw, string key)
        {
            LegacyRetired.CountRemoteSyncWrite("Resolver.ParseIntFromRootJson");
            return 0;
        }

        internal static long ParseLongFromRootJson(string? raw, string key)
        {
            LegacyRetired.CountRemoteSyncWrite("Resolver.ParseLongFromRootJson");
            return 0L;
        }

        internal static string? ParseStrFromRootJson(string? raw, string key)
        {
            LegacyRetired.CountRemoteSyncWrite("Resolver.ParseStrFromRootJson");
            return null;
        }

        internal static void PersistRuntimeStateAfterCycle(string siteName, SC cfg, string closureType)
        {
            LegacyRetired.CountRemoteSyncWrite("Resolver.PersistRuntimeStateAfterCycle");
        }

        internal static int QuickCountLocalFiles(string projectFolder)
        {
            LegacyRetired.CountRemoteSyncWrite("Resolver.QuickCountLocalFiles");
            return 0;
        }

        internal static int QuickCountStateRows(string projectFolder)
        {
            LegacyRetired.CountRemoteSyncWrite("Resolver.QuickCountStateRows");
            return 0;
        }

        internal static bool QuickLocalCheck(SC cfg, out int changedCount)
        {
            changedCount = 0;
            LegacyRetired.CountRemoteSyncWrite("Resolver.QuickLocalCheck");
            return false;
        }

        internal static void ResetFastPathStreak(string siteName)
        {
            LegacyRetired.CountRemoteSyncWrite("Resolver.ResetFastPathStreak");
        }

        internal static void ResetMarkerInvalidationCounter(string site)
        {
            LegacyRetired.CountRemoteSyncWrite("Resolver.ResetMarkerInvalidationCounter");
        }

        /// <summary>
        /// Neither progress nor onDone is invoked, and cfg is not read.
        /// </summary>
        internal static void RunInner(string siteName, SC cfg, Action<int, string> progress, Action onDone)
        {
            LegacyRetired.CountRemoteSyncWrite("Resolver.RunInner");
        }

        internal static void RunPrecheckStep(string stepName, string siteName, int timeoutMs, Action action)
        {
            LegacyRetired.CountRemoteSyncWrite("Resolver.RunPrecheckStep");
        }

        internal static void RunResolverStage(string stage, string siteName, int timeoutMs, Action action)
        {
            LegacyRetired.CountRemoteSyncWrite("Resolver.RunResolverStage");
        }

        /// <summary>
        /// The action is never run and the supplied fallback is not used; the result is default(T),
        /// for example null for a reference type or 0 for int.
        /// </summary>
        internal static T RunResolverStage<T>(string stage, string siteName, int timeoutMs, T fallback, Func<T> action)
        {
            LegacyRetired.CountRemoteSyncWrite("Resolver.RunResolverStage");
            return default!;
        }

        internal static int SeedVirtualStateFromSnapshot(
            string siteName,
            SC cfg,
            Dictionary<string, Entry> state,
            Dictionary<string, DateTime>? remoteMap,
            Dictionary<string, string>? remoteHashes,
            Dictionary<string, long>? remoteSizes)
        {
            LegacyRetired.CountRemoteSyncWrite("Resolver.SeedVirtualStateFromSnapshot");
            return 0;
        }

        internal static void SetBulkZipPendingCooldown(string siteName)
        {
            LegacyRetired.CountRemoteSyncWrite("Resolver.SetBulkZipPendingCooldown");
        }

        internal static void SetLastPublishErr(string site, string? msg)
        {
            LegacyRetired.CountRemoteSyncWrite("Resolver.SetLastPublishErr");
        }

        internal static void SetPhase(string phase)
        {
            LegacyRetired.CountRemoteSyncWrite("Resolver.SetPhase");
        }

        internal static void SetPhase(string siteName, string phase)
        {
            LegacyRetired.CountRemoteSyncWrite("Resolver.SetPhase");
        }

        internal static bool ShouldRunDeepCheck(string siteName, int? thresholdOverride)
        {
            LegacyRetired.CountRemoteSyncWrite("Resolver.ShouldRunDeepCheck");
            return false;
        }

        internal static string? TruncHash(string? h)
        {
            LegacyRetired.CountRemoteSyncWrite("Resolver.TruncHash");
            return null;
        }

        internal static string? TruncPath(string? p)
        {
            LegacyRetired.CountRemoteSyncWrite("Resolver.TruncPath");
            return null;
        }

        internal static string? TruncStack(Exception ex)
        {
            LegacyRetired.CountRemoteSyncWrite("Resolver.TruncStack");
            return null;
        }

        internal static string? TruncStr(string? s, int max)
        {
            LegacyRetired.CountRemoteSyncWrite("Resolver.TruncStr");
            return null;
        }

        internal static bool TryBulkDownload(
            string siteName,
            SC cfg,
            Dictionary<string, DateTime> localMap,
            Dictionary<string, Entry> state,
            Action<int, string> progress)
        {
            LegacyRetired.CountRemoteSyncWrite("Resolver.TryBulkDownload");
            return false;
        }

        internal static bool TryBulkUploadPending(
            string siteName,
            SC cfg,
            List<Resolver.PendingOp> pendingOps,
            Dictionary<string, Entry> state,
            string? gateId,
            out int uploadedCount)
        {
            uploadedCount = 0;
            LegacyRetired.CountRemoteSyncWrite("Resolver.TryBulkUploadPending");
            return false;
        }

        internal static bool TryBulkUpload(
            string siteName,
            SC cfg,
            Dictionary<string, DateTime> localMap,
            Dictionary<string, DateTime>? remoteMap,
            Dictionary<string, Entry> state,
            Action<int, string> progress)
        {
            LegacyRetired.CountRemoteSyncWrite("Resolver.TryBulkUpload");
            return false;
        }

        internal static Dictionary<string, DateTime>? TryConsumeDeepCheckRemoteCache(string siteName)
        {
            LegacyRetired.CountRemoteSyncWrite("Resolver.TryConsumeDeepCheckRemoteCache");
            return null;
        }

        internal static bool TryDeleteLocalFileLogged(string path, string op, string? siteName)
        {
            LegacyRetired.CountRemoteSyncWrite("Resolver.TryDeleteLocalFileLogged");
            return false;
        }

        internal static bool TryDeleteRemoteFileLogged(SC cfg, string remotePath, string op, string? siteName)
        {
            LegacyRetired.CountRemoteSyncWrite("Resolver.TryDeleteRemoteFileLogged");
            return false;
        }

        internal static bool TryQuickPublish(
            string siteName,
            SC cfg,
            Dictionary<string, Entry> state,
            Action<int, string> progress,
            DateTime startUtc)
        {
            LegacyRetired.CountRemoteSyncWrite("Resolver.TryQuickPublish");
            return false;
        }

        internal static void UpdateAndSaveLargeProjectProgress(string siteName, string projectFolder, EvidenceBundle bundle)
        {
            LegacyRetired.CountRemoteSyncWrite("Resolver.UpdateAndSaveLargeProjectProgress");
        }

        internal static void WipeLocalFolder(string projectFolder, string? preserveFile)
        {
            LegacyRetired.CountRemoteSyncWrite("Resolver.WipeLocalFolder");
        }

        /// <summary>
        /// As with RunResolverStage, the action is not run and default(T) comes back instead of the
        /// fallback.
        /// </summary>
        internal static T WithTimeout<T>(Func<T> action, int timeoutMs, T fallback, string stageName, string siteName)
        {
            LegacyRetired.CountRemoteSyncWrite("Resolver.WithTimeout");
            return default!;
        }

        /// <summary>
        /// Refreshes the byte-per-second average and the remaining-time estimate for one site. It
        /// is throttled to one sample per PROGRESS_SAMPLE_INTERVAL_MS and is normally reached
        /// through IncrementSiteTransferred.
        /// </summary>
        public static void UpdateAdaptiveEta(string siteName) {
            if (string.IsNullOrEmpty(siteName)) return;
            var now = DateTime.UtcNow;
            // Unlike the setters below, an unknown site is not created here; without an existing
            // entry there are no counters to measure.
            lock (_siteProgressLock) {
                if (!_siteProgress.TryGetValue(siteName, out var sp) || sp == null) return;
                // LastRateSampleUtc is MinValue before the first sample, so the first call always
                // passes this throttle and only records a baseline without computing a rate.
                if (sp.LastRateSampleUtc != DateTime.MinValue &&
                    (now - sp.LastRateSampleUtc).TotalMilliseconds < PROGRESS_SAMPLE_INTERVAL_MS) return;
                long curBytes = sp.BytesTransferred;
                if (sp.LastRateSampleUtc != DateTime.MinValue) {
                    // Worked example: 5,000,000 bytes more over 2 s gives 2.5 MB/s; blended with
                    // an old average of 1 MB/s this becomes 0.3 × 2.5 + 0.7 × 1 = 1.45 MB/s.
                    double deltaB = curBytes - sp.LastBytesObservedForRate;
                    double deltaS = (now - sp.LastRateSampleUtc).TotalSeconds;
                    // Guards the division; an interval shorter than a millisecond leaves the
                    // average unchanged, but the baseline below is still moved forward.
                    if (deltaS > 0.001) {
                        double inst = deltaB / deltaS;
                        // While the average is zero or negative, the instant rate replaces it
                        // outright instead of being blended, so the first real sample sets the
                        // starting level.
                        if (sp.BytesPerSecondEma <= 0) sp.BytesPerSecondEma = inst;
                        else sp.BytesPerSecondEma = (PROGRESS_EMA_ALPHA * inst) + ((1 - PROGRESS_EMA_ALPHA) * sp.BytesPerSecondEma);
                    }
                }
                // The baseline moves on every accepted call, so the next delta measures only bytes
                // added since this sample.
                sp.LastBytesObservedForRate = curBytes;
                sp.LastRateSampleUtc = now;
                // Clamped at zero in case more bytes were counted than planned.
                long bytesLeft = sp.BytesToTransfer - sp.BytesTransferred; if (bytesLeft < 0) bytesLeft = 0;
                // Rates of 1 B/s or less give TimeSpan.Zero, which therefore means either nothing
                // left or no usable rate. Example: 50 MB left at 1.45 MB/s gives about 34.5 s.
                if (sp.BytesPerSecondEma > 1.0) {
                    double remainingSeconds = bytesLeft / sp.BytesPerSecondEma;
                    // Capped at 86,400 s (one day), so a very slow rate cannot produce an absurd
                    // or overflowing TimeSpan.
                    if (remainingSeconds > 86400.0) remainingSeconds = 86400.0;
                    sp.EstimatedRemainingTime = TimeSpan.FromSeconds(remainingSeconds);
                } else sp.EstimatedRemainingTime = TimeSpan.Zero;
                // Stamped only when a sample was actually taken, not on throttled calls.
                sp.LastProgressUpdateUtc = now;
            }
        }
        /// <summary>
        /// Starts a new cycle: it creates the site entry if needed and zeroes the file and byte
        /// counters. Done, Total, Uploaded, Downloaded and all rate fields (baseline, average,
        /// estimate) keep their previous values.
        /// </summary>
        public static void SetSiteCycleStart(string siteName) {
            if (string.IsNullOrEmpty(siteName)) return;
            lock (_siteProgressLock) {
                if (!_siteProgress.TryGetValue(siteName, out var sp)) { sp = new SiteProgress(); _siteProgress[siteName] = sp; }
                sp.CycleStartUtc = DateTime.UtcNow;
                sp.FilesScanned = 0; sp.FilesToTransfer = 0; sp.FilesTransferred = 0; sp.FilesSkippedCandidates = 0;
                sp.BytesToTransfer = 0; sp.BytesTransferred = 0;
                // The existing list instance is cleared rather than replaced.
                if (sp.SkipCandidateDirsTopN == null) sp.SkipCandidateDirsTopN = new List<string>(); else sp.SkipCandidateDirsTopN.Clear();
            }
        }
        /// <summary>
        /// Overwrites rather than adds; the entry is created on demand, so the call order against
        /// SetSiteCycleStart does not cause a failure.
        /// </summary>
        public static void SetSiteFilesScanned(string siteName, int filesScanned) {
            if (string.IsNullOrEmpty(siteName)) return;
            lock (_siteProgressLock) {
                if (!_siteProgress.TryGetValue(siteName, out var sp)) { sp = new SiteProgress(); _siteProgress[siteName] = sp; }
                sp.FilesScanned = filesScanned;
            }
        }
        /// <summary>
        /// Sets the plan totals that both estimates measure against; calling it again replaces the
        /// earlier plan.
        /// </summary>
        public static void SetSitePlanCounters(string siteName, int filesToTransfer, long bytesToTransfer) {
            if (string.IsNullOrEmpty(siteName)) return;
            lock (_siteProgressLock) {
                if (!_siteProgress.TryGetValue(siteName, out var sp)) { sp = new SiteProgress(); _siteProgress[siteName] = sp; }
                sp.FilesToTransfer = filesToTransfer;
                sp.BytesToTransfer = bytesToTransfer;
            }
        }
        /// <summary>
        /// Adds deltas to the running totals without any range check; negative deltas lower them.
        /// </summary>
        public static void IncrementSiteTransferred(string siteName, int filesDelta, long bytesDelta) {
            if (string.IsNullOrEmpty(siteName)) return;
            lock (_siteProgressLock) {
                if (!_siteProgress.TryGetValue(siteName, out var sp)) { sp = new SiteProgress(); _siteProgress[siteName] = sp; }
                sp.FilesTransferred += filesDelta;
                sp.BytesTransferred += bytesDelta;
            }
            // UpdateAdaptiveEta takes the same lock itself, so it runs after this block has
            // released it. Any exception it throws is swallowed, and the counters above are
            // already updated either way.
            try { UpdateAdaptiveEta(siteName); } catch {}
        }
        /// <summary>
        /// Stores the skip-candidate count and up to five directory names for the site.
        /// </summary>
        public static void SetSiteSkipCandidates(string siteName, int filesSkippedCandidates, List<string>? topNDirs) {
            if (string.IsNullOrEmpty(siteName)) return;
            lock (_siteProgressLock) {
                if (!_siteProgress.TryGetValue(siteName, out var sp)) { sp = new SiteProgress(); _siteProgress[siteName] = sp; }
                sp.FilesSkippedCandidates = filesSkippedCandidates;
                if (sp.SkipCandidateDirsTopN == null) sp.SkipCandidateDirsTopN = new List<string>(); else sp.SkipCandidateDirsTopN.Clear();
                if (topNDirs != null) {
                    // Only the first five positions are looked at, and empty names among them are
                    // dropped, not replaced by later ones. Example: ["a","","b","c","d","e"]
                    // stores a, b, c, d.
                    int n = topNDirs.Count > 5 ? 5 : topNDirs.Count;
                    for (int i = 0; i < n; i++) if (!string.IsNullOrEmpty(topNDirs[i])) sp.SkipCandidateDirsTopN.Add(topNDirs[i]);
                }
            }
        }
        /// <summary>
        /// Returns a copy made under the lock, so callers can read or change it without racing the
        /// setters. An unknown or empty site gives an empty list, never null.
        /// </summary>
        public static List<string> GetSkipCandidateDirsTopN(string siteName) {
            if (string.IsNullOrEmpty(siteName)) return new List<string>();
            lock (_siteProgressLock) {
                if (!_siteProgress.TryGetValue(siteName, out var sp) || sp == null || sp.SkipCandidateDirsTopN == null) return new List<string>();
                return new List<string>(sp.SkipCandidateDirsTopN);
            }
        }
        /// <summary>
        /// All outputs start at zero, and the estimate starts at -1, meaning unknown; an empty or
        /// unknown site returns these values unchanged.
        /// </summary>
        public static void GetLargeProjectCounters(string siteName, out int filesScanned,
            out int filesToTransfer, out int filesTransferred, out int filesSkippedCandidates,
            out int filesPending, out long bytesToTransfer, out long bytesTransferred, out long estimatedRemainingSeconds) {
            filesScanned = 0; filesToTransfer = 0; filesTransferred = 0; filesSkippedCandidates = 0;
            filesPending = 0; bytesToTransfer = 0; bytesTransferred = 0; estimatedRemainingSeconds = -1;
            if (string.IsNullOrEmpty(siteName)) return;
            SiteProgress? sp;
            DateTime startLocal;
            // Only copies values while holding the lock; the arithmetic below runs on the copies.
            lock (_siteProgressLock) {
                if (!_siteProgress.TryGetValue(siteName, out sp) || sp == null) return;
                filesScanned = sp.FilesScanned;
                filesToTransfer = sp.FilesToTransfer;
                filesTransferred = sp.FilesTransferred;
                filesSkippedCandidates = sp.FilesSkippedCandidates;
                bytesToTransfer = sp.BytesToTransfer;
                bytesTransferred = sp.BytesTransferred;
                startLocal = sp.CycleStartUtc;
            }
            // Clamped so that transferring more files than planned reports 0 pending, not a
            // negative count.
            filesPending = filesToTransfer - filesTransferred;
            if (filesPending < 0) filesPending = 0;
            // An estimate needs a recorded start, pending work, at least 60 s elapsed, at least
            // one file done and a rate of at least 0.5 files/s. Example: 120 files in 120 s gives
            // 1 file/s, so 300 pending gives 300 s. This estimate counts files and does not use
            // the byte average.
            if (startLocal != DateTime.MinValue && filesPending > 0) {
                double elapsed = (DateTime.UtcNow - startLocal).TotalSeconds;
                if (elapsed >= 60.0 && filesTransferred > 0) {
                    double rate = filesTransferred / elapsed;
                    if (rate >= 0.5) {
                        double est = filesPending / rate;
                        // Rejects values too large to convert safely to long.
                        if (est > 0 && est < long.MaxValue / 2) estimatedRemainingSeconds = (long)est;
                    }
                }
            } else if (filesPending == 0 && filesToTransfer > 0) {
                estimatedRemainingSeconds = 0;
            }
        }

        public sealed class CachedRemoteList {
        }
        public sealed class PendingOp {
        }
        /// <summary>
        /// Keys compare case-insensitively, so "SiteA" and "sitea" share one entry. Every read and
        /// write in this class happens under _siteProgressLock.
        /// </summary>
        private static readonly Dictionary<string, SiteProgress> _siteProgress = new Dictionary<string, SiteProgress>(StringComparer.OrdinalIgnoreCase);
        private static readonly object _siteProgressLock = new object();
        /// <summary>
        /// Mutable counters for one site. DateTime.MinValue in the time fields means not yet set,
        /// and the readers above check for it.
        /// </summary>
        public class SiteProgress {
            public int Done = 0, Total = 0, Uploaded = 0, Downloaded = 0;
            public int FilesScanned = 0;
            public int FilesToTransfer = 0;
            public int FilesTransferred = 0;
            public int FilesSkippedCandidates = 0;
            public long BytesToTransfer = 0;
            public long BytesTransferred = 0;
            public DateTime CycleStartUtc = DateTime.MinValue;
            public List<string> SkipCandidateDirsTopN = new List<string>();
            public DateTime LastProgressUpdateUtc = DateTime.MinValue;
            public long LastBytesObservedForRate = 0;
            public DateTime LastRateSampleUtc = DateTime.MinValue;
            public double BytesPerSecondEma = 0.0;
            public TimeSpan EstimatedRemainingTime = TimeSpan.Zero;
        }
        /// <summary>
        /// One saved row of the state file. The column order is Path, LocalHash, LocalMtime,
        /// RemoteMtime, LastSyncedUtc, Size. Times stay as raw text; Decide only checks whether
        /// LocalMtime is empty.
        /// </summary>
        public class Entry {
            public long Size;
            public string Path = "";
            public string LocalHash = "";
            public string LocalMtime = "";
            public string RemoteMtime = "";
            public string LastSyncedUtc = "";
        }
        public enum Act { InSync, UploadLocalToRemote, DownloadRemoteToLocal, DeleteLocal, DeleteRemote, Skip }
        /// <summary>
        /// Rules in order: exists on neither side, exists on one side, then both sides compared by
        /// time. A previous record counts as having seen the file locally only when its LocalMtime
        /// is non-empty.
        /// </summary>
        public static Act Decide(bool localExists, bool remoteExists,
            DateTime localMtime, DateTime remoteMtime,
            Entry? prev, string syncDirection = "bi") {
            // Nothing exists on either side, so there is nothing to do in any mode.
            if (!localExists && !remoteExists) return Act.Skip;
            // Modes compare case-insensitively. Any other value, including the default "bi", an
            // unknown string or null, gives two-way behaviour.
            bool isMirror = string.Equals(syncDirection, "mirror", StringComparison.OrdinalIgnoreCase);
            bool isPushOnly = string.Equals(syncDirection, "push_only", StringComparison.OrdinalIgnoreCase);
            bool isPullOnly = string.Equals(syncDirection, "pull_only", StringComparison.OrdinalIgnoreCase);
            // Local only. In mirror mode with a record of the file, it is deleted locally.
            // Pull-only skips it. Every other case, including mirror without a record, uploads it.
            if (localExists && !remoteExists) {
                if (isMirror && prev != null && !string.IsNullOrEmpty(prev.LocalMtime)) return Act.DeleteLocal;
                if (isPullOnly) return Act.Skip;
                return Act.UploadLocalToRemote;
            }
            // Remote only. With a local record, the file was known locally and is now missing:
            // push-only skips, pull-only and mirror download it again, and two-way deletes it
            // remotely.
            if (!localExists && remoteExists) {
                if (prev != null && !string.IsNullOrEmpty(prev.LocalMtime)) {
                    if (isPushOnly) return Act.Skip;
                    if (isPullOnly || isMirror) return Act.DownloadRemoteToLocal;
                    return Act.DeleteRemote;
                }
                // No local record, so the remote file is treated as new and downloaded unless the
                // mode is push-only.
                if (isPushOnly) return Act.Skip;
                return Act.DownloadRemoteToLocal;
            }
            // Both exist. Times within the tolerance count as in sync in every mode. Example:
            // 10:00:00 against 10:04:59 is InSync; 10:00:00 against 10:05:01 is not.
            if (MtimeEquals(localMtime, remoteMtime)) return Act.InSync;
            // Push-only uploads a newer local copy, and a newer remote copy is reported as InSync,
            // so it is never pulled.
            if (isPushOnly) {
                if (localMtime > remoteMtime) return Act.UploadLocalToRemote;
                return Act.InSync;
            }
            // Pull-only is the mirror image of push-only: only a newer remote copy causes a
            // transfer.
            if (isPullOnly) {
                if (remoteMtime > localMtime) return Act.DownloadRemoteToLocal;
                return Act.InSync;
            }
            // Two-way and mirror both take the newer side. A remote copy exactly as new as the
            // local one downloads, though that case is already InSync above.
            return localMtime > remoteMtime ? Act.UploadLocalToRemote : Act.DownloadRemoteToLocal;
        }

        // v12.15: 5-min tolerance pro mtime comparison (asymmetric OS/cloud clock skew).
        private static bool MtimeEquals(DateTime a, DateTime b) {
            // The bound is inclusive, so exactly 300 s apart still counts as equal. DateTime
            // subtraction ignores Kind, so both values must use the same time zone for the result
            // to be meaningful.
            return Math.Abs((a - b).TotalSeconds) <= 300.0;
        }

        /// <summary>
        /// Returns a case-insensitive map from path to record, empty when the file does not exist.
        /// If reading fails partway, the error is passed to FO.Log and the rows read so far are
        /// returned.
        /// </summary>
        public static Dictionary<string, Entry> LoadState(string projectFolder) {
            var dict = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
            try {
                string p = Path.Combine(projectFolder, ".sync", STATE_FILE);
                if (!File.Exists(p)) return dict;

                // Estimace capacity podle velikosti souboru (line: 130-150 chars, Path+5pole+\t+\n).
                long fileSize = 0;
                // If the size cannot be read, it stays 0 and the capacity falls back to 256.
                try { fileSize = new FileInfo(p).Length; } catch { }
                // Example: a 1,500,000-byte file gives 1,500,000 / 150 + 16 = 10,016 slots.
                int capacityHint = fileSize > 0 ? (int)Math.Min(int.MaxValue, fileSize / 150L) + 16 : 256;
                if (capacityHint > 1_000_000) capacityHint = 1_000_000; // hard cap proti pathological
                dict = new Dictionary<string, Entry>(capacityHint, StringComparer.OrdinalIgnoreCase);

                int loadCount = 0;
                var sw = Environment.TickCount;
                // FileShare.Read lets other readers open the file but blocks writers while it is
                // being loaded; the 64 KB buffer reduces the number of reads.
                using (var fs = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.Read, 65536))
                using (var sr = new StreamReader(fs, Encoding.UTF8)) {
                    string? ln;
                    while ((ln = sr.ReadLine()) != null) {
                        // Blank lines and lines starting with # are skipped.
                        if (ln.Length == 0 || ln[0] == '#') continue;
                        // manual split bez StringSplitOptions a bez params string[] — lower GC
                        int tab1 = ln.IndexOf('\t'); if (tab1 < 0) continue;
                        int tab2 = ln.IndexOf('\t', tab1 + 1); if (tab2 < 0) continue;
                        int tab3 = ln.IndexOf('\t', tab2 + 1); if (tab3 < 0) continue;
                        int tab4 = ln.IndexOf('\t', tab3 + 1); if (tab4 < 0) continue;
                        // Lines with fewer than five tabs are dropped without a message. Any tabs
                        // after the fifth stay in the size text, which then fails to parse.
                        int tab5 = ln.IndexOf('\t', tab4 + 1); if (tab5 < 0) continue;
                        // The key is the raw first column with no normalisation. Because of the
                        // case-insensitive comparer and the indexer assignment below, a later line
                        // for the same path, in any letter case, replaces the earlier one.
                        string pathKey = ln.Substring(0, tab1);
                        var entry = new Entry {
                            Path = pathKey,
                            LocalHash = ln.Substring(tab1 + 1, tab2 - tab1 - 1),
                            LocalMtime = ln.Substring(tab2 + 1, tab3 - tab2 - 1),
                            RemoteMtime = ln.Substring(tab3 + 1, tab4 - tab3 - 1),
                            LastSyncedUtc = ln.Substring(tab4 + 1, tab5 - tab4 - 1)
                        };
                        // Empty or non-numeric size text leaves size at 0, and the row is still
                        // kept.
                        long.TryParse(ln.Substring(tab5 + 1), out long size);
                        entry.Size = size;
                        dict[pathKey] = entry;
                        loadCount++;
                    }
                }
                // Logged only for large or slow loads: at least 5000 rows or at least 200 ms.
                int loadMs = Environment.TickCount - sw;
                if (loadCount >= 5000 || loadMs >= 200)
                    FO.Log("RESOLVER_LOAD_STATE entries=" + loadCount + " bytes=" + fileSize + " ms=" + loadMs);
            } catch (Exception ex) { FO.Log("RESOLVER_LOAD_STATE_ERR " + ex.Message); }
            return dict;
        }
        /// <summary>
        /// Deletes the state file, so the next LoadState returns an empty map. The log line and
        /// telemetry are emitted even when no file existed, and failures are logged rather than
        /// thrown.
        /// </summary>
        public static void ResetState(string projectFolder) {
            try {
                string p = Path.Combine(projectFolder, ".sync", STATE_FILE);
                if (File.Exists(p)) File.Delete(p);
                FO.Log("RESOLVER_STATE_RESET project=" + projectFolder);
                EmitTelemetry("resolver.state_reset", "info", "", KV("project", projectFolder));
            } catch (Exception ex) { FO.Log("RESOLVER_RESET_ERR " + ex.Message); }
        }

        // v12 T-055 helper
        private static KeyValuePair<string, object> KV(string k, object? v) => new KeyValuePair<string, object>(k, v!);

        // Resolver events emise.
        private static void EmitTelemetry(string eventType, string severity, string siteName, params KeyValuePair<string, object>[] kvs) {
            try {
                var d = new Dictionary<string, object>();
                // "site" is added only for a non-empty name. A later pair with the key "site", or
                // a repeated key, overwrites the earlier value.
                if (!string.IsNullOrEmpty(siteName)) d["site"] = siteName;
                if (kvs != null) { foreach (var kv in kvs) d[kv.Key] = kv.Value; }
                TelemetryClient.Emit(eventType, severity, siteName ?? "", d);
            } catch { }
        }
    }
}
