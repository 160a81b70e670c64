/*
 * Keeps the set of registered helper sessions under one lock and decides whether each registration
 * can be believed. Register first runs cheap field and caller checks. It then opens the bridge and
 * agent processes outside the lock, compares their creation times with the claimed ones, and walks
 * a process snapshot to confirm that the bridge descends from the agent, either directly or
 * through one launcher. Accepted entries own the opened process handles. Unregister, Snapshot and
 * Clear remove entries under the lock and dispose the handles only after releasing it, and
 * Snapshot is the only place that prunes expired or exited sessions.
 */
using System;
using System.Collections.Generic;
using static GalsaTra.Platform;

namespace GalsaTra.App.Services.Workload
{
    /// <summary>
    /// The session set. Appendix B/6, BEH-09…15. Separate from the sender for the same reasons the queue is separate: the
    /// same policy has to be drivable from a unit test. LOCKING (B0 invariant): the wire thread mutates this and BOTH
    /// owner threads read it, so the dictionary is lock-guarded; enumerate outside the lock or not at all.
    ///
    /// REGISTRATION is the authentication path, so it is re-proven from OS evidence rather than trusted from the wire. The
    /// bridge supplies PIDs and a configuration; the CREATION TIMES beside them must match what those PIDs are NOW, the
    /// registering caller must be the bridge, and the parentage must name the agent that declared the session. A PID can be
    /// reused, so any mismatch refuses. BEH-12: refuse, log the code, send nothing. BEH-13: a re-register keeps the same
    /// counted agent code.
    /// </summary>
    internal sealed class WorkloadSessions : IDisposable
    {
        /// <summary>
        /// Checked only before process verification: once the map holds this many keys, every new
        /// key is refused, while re-registering an existing key still succeeds.
        /// </summary>
        public const int MaxSessions = 64;
        public const long ExpireMs = 300000;        // 5 MIN, BEH-15
        const long Tolerance = 10000000;             // 1 s of FILETIME: absorbs timer rounding, nothing real

        readonly object _lk = new object();
        // Keyed by (bridge_pid, bridge_start_filetime); see KeyOf.
        readonly Dictionary<string, Entry> _byKey = new Dictionary<string, Entry>(StringComparer.Ordinal);
        readonly IWorkloadProbe _os;
        readonly IWorkloadClock _clock;
        readonly Func<bool> _enabled;
        /// <summary>
        /// Monotonic registration counter, incremented only under the lock; Snapshot sorts its
        /// copies by it so the oldest registration comes first.
        /// </summary>
        long _order;
        /// <summary>
        /// Counts only refusals that go through No; empty input, an unsupported OS and disabled
        /// measurement return their codes without touching it.
        /// </summary>
        int _refused;
        string _lastRefusal;

        public WorkloadSessions(IWorkloadProbe os, IWorkloadClock clock, Func<bool> enabled)
        {
            // A null predicate means measurement is treated as always enabled.
            _os = os; _clock = clock; _enabled = enabled ?? (() => true);
        }

        public int Count { get { lock (_lk) return _byKey.Count; } }
        public int Refused { get { lock (_lk) return _refused; } }
        public string LastRefusal { get { lock (_lk) return _lastRefusal; } }

        /// <summary>The map key. The same key must result from a register, an append and a failure (B1).</summary>
        public static string KeyOf(int pid, long creation) => pid + ":" + creation;

        /// <summary>
        /// Must be called with _lk held, since it writes the refusal fields that the properties
        /// read under the same lock.
        /// </summary>
        string No(string code)
        {
            _refused++;
            _lastRefusal = code;
            return code;        // BEH-12: the caller logs this; nothing else happens
        }

        /// <summary>Register one session. Returns null on success and the refusal code otherwise.</summary>
        public string Register(CoreWorkloadChannel.Registration r)
        {
            if (r == null) return "ERR_WORKLOAD_EMPTY";
            if (!_os.Supported) return "NOT_SUPPORTED";
            if (!_enabled()) return "NOT_MEASURING";
            if (!Wo.SiteRe.IsMatch(r.SiteName ?? "") || !CoreWorkloadChannel.IsSessionId(r.AgentSessionId))
                lock (_lk) return No("ERR_WORKLOAD_FIELDS");
            // A CallerPid of zero or less means no caller was reported and this check is skipped;
            // a positive value must equal the bridge PID.
            if (r.CallerPid > 0 && r.CallerPid != r.BridgePid)
                lock (_lk) return No("ERR_WORKLOAD_CALLER");

            // For example, bridge PID 1234 started at 5678 gives the key "1234:5678", the same
            // string Unregister rebuilds for an exact match.
            string key = KeyOf(r.BridgePid, r.BridgeStartFileTime);
            long now = _clock.MonoMs;
            lock (_lk)
            {
                // A known key skips all OS verification: the session keeps its proven PIDs and
                // handles, and only its info and last-seen time are refreshed, which also
                // postpones its expiry.
                if (_byKey.TryGetValue(key, out Entry existing))
                {
                    // BEH-13: same counted agent code as before.
                    existing.S.Info = new SessionInfo { AgentSessionId = r.AgentSessionId, SiteName = r.SiteName, TaskId = r.TaskId };
                    existing.S.LastSeenMono = now;
                    return null;
                }
                if (_byKey.Count >= MaxSessions) return No("ERR_WORKLOAD_TOO_MANY");
            }

            // Open and verify OUTSIDE the lock: OpenProcess can block and the wire thread must not.
            IWorkloadProcess bridge = null, agent = null;
            try
            {
                bridge = _os.Open(r.BridgePid);
                if (bridge == null) { lock (_lk) return No("BRIDGE_NOT_OBSERVABLE"); }
                // Creation times are FILETIME ticks of 100 ns, so Tolerance is one second: a
                // claimed start of 5,000,000 against an observed 17,000,000 differs by 12,000,000
                // and is refused as a reused PID.
                if (Math.Abs(bridge.CreationFileTime - r.BridgeStartFileTime) > Tolerance)
                { lock (_lk) return No("BRIDGE_PID_REUSED"); }

                agent = _os.Open(r.AgentPid);
                if (agent == null) { lock (_lk) return No("AGENT_NOT_OBSERVABLE"); }
                if (Math.Abs(agent.CreationFileTime - r.AgentStartFileTime) > Tolerance)
                { lock (_lk) return No("AGENT_PID_REUSED"); }
                // The agent must be no younger than the bridge, within tolerance, because it is
                // expected to have started the bridge.
                if (agent.CreationFileTime > bridge.CreationFileTime + Tolerance)
                { lock (_lk) return No("AGENT_BORN_AFTER_BRIDGE"); }

                var snap = new List<WorkloadProcEntry>(512);
                if (!_os.Snapshot(snap)) { lock (_lk) return No("SNAPSHOT_FAILED"); }
                // ParentOf returns 0 for a PID absent from the snapshot; that never equals a
                // positive agent PID, so it takes the launcher path, where lp <= 0 refuses.
                int parent = ParentOf(snap, r.BridgePid);
                int launcher = 0; long launcherCreation = 0;
                if (parent != r.AgentPid)
                {
                    // One launcher layer between bridge and agent is the only shape the channel was built for. Anything
                    // else is a bridge that is not running the agent, and a wrapper in the ownership chain would credit
                    // the wrapper's footprint to the agent.
                    int lp = parent;
                    if (lp <= 0 || ParentOf(snap, lp) != r.AgentPid)
                    { lock (_lk) return No("BRIDGE_NOT_CHILD_OF_AGENT"); }
                    using (IWorkloadProcess lh = _os.Open(lp))
                    {
                        if (lh == null) { lock (_lk) return No("LAUNCHER_NOT_OBSERVABLE"); }
                        // The launcher must have been created between the agent's start less one
                        // second and the bridge's start plus one second; a PID outside that window
                        // belongs to another process reusing the number.
                        if (lh.CreationFileTime < agent.CreationFileTime - Tolerance ||
                            lh.CreationFileTime > bridge.CreationFileTime + Tolerance)
                        { lock (_lk) return No("LAUNCHER_PID_REUSED"); }
                        launcher = lp; launcherCreation = lh.CreationFileTime;
                    }
                }

                var s = new WorkloadSession
                {
                    Key = key,
                    BridgePid = r.BridgePid, BridgeCreation = bridge.CreationFileTime,
                    LauncherPid = launcher, LauncherCreation = launcherCreation,
                    AgentPid = r.AgentPid, AgentCreation = agent.CreationFileTime,
                    Info = new SessionInfo { AgentSessionId = r.AgentSessionId, SiteName = r.SiteName, TaskId = r.TaskId },
                    RegisteredFileTime = _clock.UtcNow.ToFileTimeUtc(),
                    RegisteredMono = now, LastSeenMono = now,
                };
                lock (_lk)
                {
                    // Another thread may have registered the same key while verification ran
                    // unlocked; the existing entry wins, and because bridge and agent are still
                    // set here, the finally block disposes this call's handles.
                    if (_byKey.TryGetValue(key, out Entry dup))
                    {
                        dup.S.Info = s.Info; dup.S.LastSeenMono = now; return null;
                    }
                    s.Order = ++_order;
                    _byKey[key] = new Entry { S = s, Bridge = bridge, Agent = agent };
                    // Nulling the locals is what stops the finally block from disposing handles
                    // the entry now owns.
                    bridge = null; agent = null;   // ownership moved into the entry
                }
                return null;
            }
            finally
            {
                // Dispose on every path that did not hand the handles to the entry. Otherwise a refused registration would
                // pin a process object for as long as the bridge keeps retrying.
                try { bridge?.Dispose(); } catch { }
                try { agent?.Dispose(); } catch { }
            }
        }

        static int ParentOf(List<WorkloadProcEntry> snap, int pid)
        {
            // Linear scan of the snapshot; the first entry with a matching PID wins.
            foreach (var e in snap) if (e.Pid == pid) return e.ParentPid;
            return 0;
        }

        /// <summary>BEH-15 unregister. Retained footprint means any owner pass that included the session stays counted
        /// until its own window closes, so removing the key here cannot erase shared Drive pressure from the chart.</summary>
        public void Unregister(int bridgePid, long bridgeStart)
        {
            Entry e = null;
            lock (_lk)
            {
                string key = KeyOf(bridgePid, bridgeStart);
                if (!_byKey.TryGetValue(key, out e))
                    foreach (var kv in _byKey)   // no exact key: fall back to PID + creation time within tolerance
                        if (kv.Value.S.BridgePid == bridgePid && Math.Abs(kv.Value.S.BridgeCreation - bridgeStart) <= Tolerance)
                        { e = kv.Value; key = kv.Key; break; }
                // Removes by the matched key, which may differ from the requested one when the
                // tolerance fallback found it.
                if (e != null) _byKey.Remove(key);
            }
            // Handles are disposed after the lock is released, as in Snapshot and Clear, so
            // disposal never holds up other threads.
            if (e != null) Close(e);
        }

        static void Close(Entry e)
        {
            try { e.Bridge?.Dispose(); } catch { }
            try { e.Agent?.Dispose(); } catch { }
        }

        /// <summary>BEH-50. Copied snapshot, ordered by registration. Expired and exited entries are removed here
        /// and nowhere else, so one enumerator is responsible for the cleanup (B). Called on the owner, not the wire thread.</summary>
        public List<WorkloadSession> Snapshot()
        {
            long now = _clock.MonoMs;
            var drop = new List<Entry>();
            var outList = new List<WorkloadSession>();
            lock (_lk)
            {
                var keys = new List<string>();
                foreach (var kv in _byKey)
                {
                    var e = kv.Value;
                    // For example, last seen at 1,000 ms with now at 301,001 ms gives 300,001,
                    // which is over ExpireMs, so the entry is dropped; a gap of exactly 300,000
                    // still survives.
                    bool expired = now - e.S.LastSeenMono > ExpireMs;
                    // A PID can have EXITED. BEH-55: an exited PID is removed, and once removed its counted bytes stop
                    // being owed.
                    bool exited = !expired && (Exited(e.Bridge) || Exited(e.Agent));
                    if (expired || exited) { keys.Add(kv.Key); drop.Add(e); }
                    else outList.Add(e.S.Copy());
                }
                // Keys are collected and removed after the loop because a Dictionary cannot be
                // modified while it is being enumerated.
                foreach (var k in keys) _byKey.Remove(k);
            }
            foreach (var d in drop) Close(d);
            // Copies are sorted by Order because dictionary enumeration order is not registration
            // order.
            outList.Sort((a, b) => a.Order.CompareTo(b.Order));
            return outList;
        }

        static bool Exited(IWorkloadProcess p)
        {
            // A missing handle counts as exited; a read that throws, fails or reports no known
            // exit state keeps the session.
            if (p == null) return true;
            WorkloadProcCounters c = default;
            try { return p.Read(out c) && c.ExitKnown && c.Exited; }
            catch { return false; }
        }

        /// <summary>Test and shutdown cleanup. Not a normal code path.</summary>
        public void Clear()
        {
            List<Entry> all;
            // Values are copied and the map is cleared in one lock, then handles are disposed
            // outside it, the same pattern Unregister uses.
            lock (_lk) { all = new List<Entry>(_byKey.Values); _byKey.Clear(); }
            foreach (var e in all) Close(e);
        }

        public void Dispose() => Clear();

        sealed class Entry
        {
            public WorkloadSession S;
            public IWorkloadProcess Bridge, Agent;
        }
    }
}
