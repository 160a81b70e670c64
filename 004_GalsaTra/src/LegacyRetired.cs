/*
 * Counts calls to retired features that are now blocked, records the most recent one as
 * "kind@where", and logs each block. The counters use Interlocked, so callers on any thread can
 * increment them, and HeartbeatJsonFields reads them into a JSON fragment for heartbeat reports.
 * IsRemoteSyncPath tells whether a remote path lies in or is a ".sync" folder.
 */
using System;
using System.Threading;

namespace GalsaTra
{
    /// <summary>
    /// Skaitītāji un žurnāla ieraksts katram bloķētajam novecojušās
    /// funkcionalitātes izsaukumam.
    /// </summary>
    public static class LegacyRetired
    {
        /// <summary>
        /// Each counter changes only through its Count method and is read through its property.
        /// Interlocked.Read keeps 64-bit reads whole even in 32-bit processes.
        /// </summary>
        private static long _snapshotPhpCalls;
        private static long _remoteSyncWrites;
        private static long _legacyContextReads;
        private static long _legacyJournalReads;
        private static long _onboardingSyncCreates;

        public static long SnapshotPhpCalls => Interlocked.Read(ref _snapshotPhpCalls);
        public static long RemoteSyncWrites => Interlocked.Read(ref _remoteSyncWrites);
        public static long LegacyContextReads => Interlocked.Read(ref _legacyContextReads);
        public static long LegacyJournalReads => Interlocked.Read(ref _legacyJournalReads);
        public static long OnboardingSyncCreates => Interlocked.Read(ref _onboardingSyncCreates);

        /// <summary>
        /// Written without a lock, so under concurrent calls it holds whichever Note wrote last.
        /// </summary>
        private static string _lastWhere = "";
        public static string LastWhere => _lastWhere ?? "";

        public static void CountSnapshotPhpCall(string where)
        {
            Interlocked.Increment(ref _snapshotPhpCalls);
            Note("snapshot_php", where);
        }

        public static void CountRemoteSyncWrite(string where)
        {
            Interlocked.Increment(ref _remoteSyncWrites);
            Note("remote_sync_write", where);
        }

        public static void CountLegacyContextRead(string where)
        {
            Interlocked.Increment(ref _legacyContextReads);
            Note("legacy_context_read", where);
        }

        public static void CountLegacyJournalRead(string where)
        {
            Interlocked.Increment(ref _legacyJournalReads);
            Note("legacy_journal_read", where);
        }

        public static void CountOnboardingSyncCreate(string where)
        {
            Interlocked.Increment(ref _onboardingSyncCreates);
            Note("onboarding_sync_create", where);
        }

        /// <summary>
        /// The counter is incremented before Note runs, so a failing FO.Log call never loses a
        /// count. Exceptions from FO.Log are swallowed, so the Count methods never throw.
        /// </summary>
        private static void Note(string kind, string where)
        {
            _lastWhere = kind + "@" + where;
            try { FO.Log("LEGACY_RETIRED_BLOCKED kind=" + kind + " where=" + where); }
            catch { }
        }

        /// <summary>Vai attālais ceļš ir <c>.sync</c> mape vai atrodas tajā.</summary>
        public static bool IsRemoteSyncPath(string remotePath)
        {
            // A null or empty path is never treated as a sync path.
            if (string.IsNullOrEmpty(remotePath)) return false;
            string p = remotePath.Replace('\\', '/');
            // Separators are normalised first. The four checks cover ".sync" as the last segment,
            // as the whole path, as the first segment and as an inner segment, all
            // case-insensitively. For example, "proj/.sync" and ".SYNC/x" match, but
            // "proj/.syncdata" does not, because a slash or the end of the path must follow
            // ".sync".
            if (p.EndsWith("/.sync", StringComparison.OrdinalIgnoreCase)) return true;
            if (p.Equals(".sync", StringComparison.OrdinalIgnoreCase)) return true;
            if (p.StartsWith(".sync/", StringComparison.OrdinalIgnoreCase)) return true;
            return p.IndexOf("/.sync/", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Skaitītāji kā JSON lauki heartbeat ziņojumam.</summary>
        public static string HeartbeatJsonFields()
        {
            // Returns bare "name":value pairs with no braces and no leading or trailing comma, so
            // the caller must splice them into a JSON object.
            return
                "\"legacy_snapshot_php_calls\":" + SnapshotPhpCalls +
                ",\"legacy_remote_sync_writes\":" + RemoteSyncWrites +
                ",\"legacy_context_reads\":" + LegacyContextReads +
                ",\"legacy_journal_reads\":" + LegacyJournalReads +
                ",\"legacy_onboarding_sync_creates\":" + OnboardingSyncCreates;
        }

        // Testiem: nomet skaitītājus.
        internal static void ResetForTest()
        {
            // Each counter is reset atomically, but the five resets together are not one atomic
            // step.
            Interlocked.Exchange(ref _snapshotPhpCalls, 0);
            Interlocked.Exchange(ref _remoteSyncWrites, 0);
            Interlocked.Exchange(ref _legacyContextReads, 0);
            Interlocked.Exchange(ref _legacyJournalReads, 0);
            Interlocked.Exchange(ref _onboardingSyncCreates, 0);
            _lastWhere = "";
        }
    }
}
