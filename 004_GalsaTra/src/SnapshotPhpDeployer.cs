/*
 * Keeps the retired snapshot.php deploy surface. It provides the delegate types through which a
 * caller would supply the perimeter check, version probe, remote fetch, upload and hash, plus
 * result and context classes that carry no data. Deploy, AttemptRollback and the helpers never
 * invoke the delegates they receive; each only records its name with
 * LegacyRetired.CountSnapshotPhpCall and returns null, false or nothing.
 */
namespace GalsaTra
{
    /// <summary>
    /// SnapshotPhpDeployer - retired deploy of snapshot.php. Every member
    /// only counts the call and returns an empty result.
    /// </summary>
    public static class SnapshotPhpDeployer
    {
        internal static string BuildBackupName(string remotePath, string timestampSuffix)
        {
            LegacyRetired.CountSnapshotPhpCall("SnapshotPhpDeployer.BuildBackupName");
            return null;
        }

        /// <summary>
        /// Retired rollback: counts the call only.
        /// </summary>
        internal static void AttemptRollback(UploadRemoteFn uploadRemote,
                                             string remotePath, byte[] originalBytes)
        {
            LegacyRetired.CountSnapshotPhpCall("SnapshotPhpDeployer.AttemptRollback");
        }

        /// <summary>
        /// Retired: counts the call and returns false.
        /// </summary>
        internal static bool IsLargeOrMassive(string projectMode)
        {
            LegacyRetired.CountSnapshotPhpCall("SnapshotPhpDeployer.IsLargeOrMassive");
            return false;
        }

        /// <summary>
        /// DeployResult and DeployContext carry no data and serve only as parameter and return
        /// types; Deploy returns null rather than an instance.
        /// </summary>
        public sealed class DeployResult
        {
            public DeployResult() { }
        }

        public sealed class DeployContext
        {
            public DeployContext() { }
        }

        public delegate string         ComputeShaFn      (byte[] data);
        public delegate byte[]         FetchRemoteFn     (string remotePath);
        public delegate bool           PerimeterCheckFn  (string ftpRoot);
        public delegate bool           UploadRemoteFn    (string remotePath, byte[] content);
        /// <summary>
        /// Because this public delegate returns SnapshotPhpVersionProbe.ProbeResult, that nested
        /// class must stay public or the declaration fails to compile.
        /// </summary>
        public delegate SnapshotPhpVersionProbe.ProbeResult ProbeFn();

        internal static SnapshotPhpDeployer.DeployResult Deploy(
            SnapshotPhpDeployer.DeployContext ctx,
            SnapshotPhpDeployer.PerimeterCheckFn perimeterCheck,
            SnapshotPhpDeployer.ProbeFn probe,
            SnapshotPhpDeployer.FetchRemoteFn fetchRemote,
            SnapshotPhpDeployer.UploadRemoteFn uploadRemote,
            SnapshotPhpDeployer.ComputeShaFn computeSha)
        {
            LegacyRetired.CountSnapshotPhpCall("SnapshotPhpDeployer.Deploy");
            return null;
        }

    }
}
