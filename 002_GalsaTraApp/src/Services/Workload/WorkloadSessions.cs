/*
 * Plain data holders for session attribution. SessionInfo carries the site, task and agent session
 * ids. WorkloadSession records the bridge, launcher and agent process ids with their creation
 * values, plus the registration, last-seen and order values.
 */
using System.Text.Json;

namespace GalsaTra.App.Services.Workload
{
    /// <summary>
    /// Attribution context carried by the core's channel record.
    /// </summary>
    internal sealed class SessionInfo
    {
        public string AgentSessionId;
        public string SiteName;
        public string TaskId;
    }

    /// <summary>One open session tree observed from the entry side.</summary>
    internal sealed class WorkloadSession
    {
        public string Key;
        public int BridgePid;
        public long BridgeCreation;
        public int LauncherPid;
        public long LauncherCreation;
        public int AgentPid;
        public long AgentCreation;
        public SessionInfo Info;
        public long RegisteredFileTime;
        public long RegisteredMono;
        public long LastSeenMono;
        public long Order;

        internal WorkloadSession Copy()
        {
            // MemberwiseClone is shallow, so the copy shares the same SessionInfo object.
            return (WorkloadSession)MemberwiseClone();
        }
    }
}
