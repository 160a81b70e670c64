/*
 * Saves agent grants to an encrypted per-user file and restores one after a restart only when the
 * cloud session still answers. Upsert and Remove rewrite the whole grant file from LoadRecs while
 * holding the _io lock. TryRehydrate sends concurrent callers for the same grant through one
 * shared per-grant gate. Under that gate it checks, in order, the in-memory store, a 30-second
 * negative cache, the saved record and owner, a capability lookup and a heartbeat. A grant the
 * cloud denies is negatively cached and deleted from the file. A second file, written by
 * RecordFinished, remembers finished sessions for 12 hours.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace GalsaTra
{
    internal static class AgentGrantPersistence
    {
        /// <summary>
        /// Separates fields within one record line. Every text field is Base64-encoded, and Base64
        /// contains no tab, so no field can hold this separator.
        /// </summary>
        private const char FS = '\t';
        /// <summary>
        /// Separates records. Base64 output never contains a newline, so splitting on it cannot cut
        /// a record in two.
        /// </summary>
        private const char LS = '\n';
        /// <summary>
        /// WriteRecLines keeps only the last 64 lines. Upsert appends the grant it writes at the
        /// end, so the records dropped are the ones written longest ago.
        /// </summary>
        private const int MAX_RECORDS = 64;
        /// <summary>
        /// A record is dropped on load once now is more than 6 hours past its expiry. With expiry
        /// 10:00, the record survives a load at 15:59 and is gone at 16:01.
        /// </summary>
        private const double STALE_PRUNE_HOURS = 6d;
        /// <summary>
        /// How long a grant the cloud denied is answered Dead from memory, without loading the file
        /// or calling out again.
        /// </summary>
        private const int NEG_CACHE_MS = 30000;
        /// <summary>
        /// Finished-session rows older than 12 hours are skipped on load, and RecordFinished keeps
        /// at most the newest 128.
        /// </summary>
        private const double FINISHED_KEEP_HOURS = 12d;
        private const int FINISHED_MAX = 128;

        /// <summary>
        /// When false, every entry point returns its empty result and nothing is read or written.
        /// </summary>
        internal static bool Enabled = true;
        /// <summary>
        /// Serializes the read-modify-write of both files within this process. Each writer loads,
        /// filters and rewrites the whole file while holding this lock.
        /// </summary>
        private static readonly object _io = new object();
        /// <summary>
        /// Holds one gate per grant id while at least one TryRehydrate call for that id is
        /// registered. An entry is removed when its user count drops to zero.
        /// </summary>
        private static readonly Dictionary<string, RehydrateGate> _rehydrateGates = new Dictionary<string, RehydrateGate>(StringComparer.Ordinal);
        /// <summary>
        /// Maps a grant id to the Environment.TickCount value until which the grant is reported
        /// Dead. Expiry is tested by wrapping subtraction, so overflow of the tick counter does not
        /// break it.
        /// </summary>
        private static readonly Dictionary<string, int> _negUntilTick = new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// Lock object for one grant's rehydration. Users counts the registered callers, including
        /// ones still waiting for the lock, and is changed only under the _rehydrateGates lock.
        /// </summary>
        private sealed class RehydrateGate
        {
            public int Users;
        }

        /// <summary>
        /// One parsed grant line. Line keeps the raw text so an unchanged record is rewritten
        /// exactly as read, including the issued time, which is never parsed out.
        /// </summary>
        private sealed class Rec
        {
            public string Line;
            public string GrantId;
            public string CloudGrantId;
            public string ProjectId;
            public string AgentLabel;
            public string Operation;
            public string Objective;
            public string OwnerUserId;
            public string ExpiresUtc;
            public bool IsWrite;
            public bool FullSession;
            public int TtlSeconds;
            public int MaxFiles;
            public long MaxUploadBytes;
            public List<string> AllowedPaths = new List<string>();
            public List<string> AllowedActions = new List<string>();
        }

        /// <summary>
        /// NotFound means nothing usable was saved, or the call is disabled, signed out or not from
        /// the owner. Dead means the grant is known to be unusable. Transient means try again after
        /// retryAfterSec.
        /// </summary>
        internal enum Outcome
        {
            NotFound = 0,
            Recreated = 1,
            Dead = 2,
            Transient = 3,
        }

        private static string FilePath()
        {
            return Path.Combine(Path.Combine(AppPaths.BaseDir, "data"), "agent_grants.dat");
        }

        /// <summary>
        /// Null becomes an empty string, so a null field reads back as empty.
        /// </summary>
        private static string B64(string s)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(s ?? ""));
        }

        /// <summary>
        /// Malformed Base64 gives an empty string instead of throwing, so one bad field cannot
        /// abort parsing a line.
        /// </summary>
        private static string UnB64(string s)
        {
            try
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(s ?? ""));
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Encodes each item in Base64 before joining with spaces, since Base64 never contains a
        /// space. For example, ["a","b"] becomes "YQ== Yg==", and RecLine then encodes the joined
        /// string again.
        /// </summary>
        private static string JoinList(List<string> list)
        {
            if (list == null || list.Count == 0)
            {
                return "";
            }
            string[] parts = new string[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                parts[i] = B64(list[i]);
            }
            return string.Join(" ", parts);
        }

        private static List<string> SplitList(string s)
        {
            var list = new List<string>();
            if (string.IsNullOrEmpty(s))
            {
                return list;
            }
            // Empty pieces are skipped, so empty items are lost on the round trip. The list [""]
            // reads back as an empty list.
            foreach (string part in s.Split(' ', StringSplitOptions.None))
            {
                if (part.Length > 0)
                {
                    list.Add(UnB64(part));
                }
            }
            return list;
        }

        /// <summary>
        /// Builds the 16 fields in this order: 0-6 Base64 text, 7-8 flags as 0 or 1, 9-11 plain
        /// integers, 12-13 issued and expiry times in round-trip "o" format, and 14-15 the lists.
        /// ParseLine reads fields back by position, so the order must not change.
        /// </summary>
        private static string RecLine(AgentGrant g)
        {
            string[] fields = new string[]
            {
                B64(g.GrantId),
                B64(g.CloudGrantId),
                B64(g.ProjectId),
                B64(g.AgentLabel),
                B64(g.Operation),
                B64(g.Objective),
                B64(g.OwnerUserId),
                g.IsWrite ? "1" : "0",
                g.FullSession ? "1" : "0",
                g.TtlSeconds.ToString(),
                g.MaxFiles.ToString(),
                g.MaxUploadBytes.ToString(),
                B64(g.IssuedUtc.ToString("o")),
                B64(g.ExpiresUtc.ToString("o")),
                B64(JoinList(g.AllowedPaths)),
                B64(JoinList(g.AllowedActions))
            };
            return string.Join(FS.ToString(), fields);
        }

        /// <summary>
        /// Returns null for a line with fewer than 16 fields, on any exception, or when either
        /// grant id is empty. Extra trailing fields are ignored. Field 12, the issued time,
        /// survives only inside Line.
        /// </summary>
        private static Rec ParseLine(string line)
        {
            try
            {
                string[] fields = line.Split(FS, StringSplitOptions.None);
                if (fields.Length < 16)
                {
                    return null;
                }
                var rec = new Rec
                {
                    Line = line,
                    GrantId = UnB64(fields[0]),
                    CloudGrantId = UnB64(fields[1]),
                    ProjectId = UnB64(fields[2]),
                    AgentLabel = UnB64(fields[3]),
                    Operation = UnB64(fields[4]),
                    Objective = UnB64(fields[5]),
                    OwnerUserId = UnB64(fields[6]),
                    IsWrite = fields[7] == "1",
                    FullSession = fields[8] == "1",
                    ExpiresUtc = UnB64(fields[13]),
                    AllowedPaths = SplitList(UnB64(fields[14])),
                    AllowedActions = SplitList(UnB64(fields[15]))
                };
                // A number that fails to parse leaves 0 instead of rejecting the record.
                int.TryParse(fields[9], out rec.TtlSeconds);
                int.TryParse(fields[10], out rec.MaxFiles);
                long.TryParse(fields[11], out rec.MaxUploadBytes);
                if (string.IsNullOrEmpty(rec.GrantId) || string.IsNullOrEmpty(rec.CloudGrantId))
                {
                    return null;
                }
                return rec;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads a time string without an offset as UTC, and converts the result to UTC in every
        /// case.
        /// </summary>
        private static bool ParseUtc(string iso, out DateTime dt)
        {
            return DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out dt);
        }

        /// <summary>
        /// The file holds Base64 text of a current-user DPAPI blob whose plaintext is
        /// newline-separated record lines. Unparseable lines and stale records are skipped. Any
        /// failure returns what was gathered so far, which is empty when the blob cannot be decoded
        /// or decrypted.
        /// </summary>
        private static List<Rec> LoadRecs()
        {
            var recs = new List<Rec>();
            try
            {
                string path = FilePath();
                if (!File.Exists(path))
                {
                    return recs;
                }
                string content = File.ReadAllText(path);
                if (string.IsNullOrEmpty(content))
                {
                    return recs;
                }
                byte[] plain = ProtectedData.Unprotect(Convert.FromBase64String(content.Trim()), null, DataProtectionScope.CurrentUser);
                string text = Encoding.UTF8.GetString(plain);
                DateTime now = DateTime.UtcNow;
                foreach (string line in text.Split(LS, StringSplitOptions.None))
                {
                    if (line.Length == 0)
                    {
                        continue;
                    }
                    Rec rec = ParseLine(line);
                    if (rec == null)
                    {
                        continue;
                    }
                    DateTime expires;
                    // Keeps the record when its expiry cannot be parsed or when now is no more
                    // than 6 hours past it.
                    if (!ParseUtc(rec.ExpiresUtc, out expires) || !(now > expires.AddHours(STALE_PRUNE_HOURS)))
                    {
                        recs.Add(rec);
                    }
                }
            }
            catch
            {
            }
            return recs;
        }

        /// <summary>
        /// Every caller builds its lines from LoadRecs, so each rewrite also drops stale and
        /// unparseable lines from the file. Any failure here is swallowed, and callers never learn
        /// whether the write happened.
        /// </summary>
        private static void WriteRecLines(List<string> lines)
        {
            try
            {
                if (lines.Count > MAX_RECORDS)
                {
                    lines = lines.GetRange(lines.Count - MAX_RECORDS, MAX_RECORDS);
                }
                var sb = new StringBuilder();
                foreach (string line in lines)
                {
                    sb.Append(line).Append(LS);
                }
                byte[] protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(sb.ToString()), null, DataProtectionScope.CurrentUser);
                string path = FilePath();
                try
                {
                    // An error creating the directory is ignored here; any real problem then shows
                    // up in the write, and the outer catch swallows it.
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                }
                catch
                {
                }
                AppPaths.WriteAtomic(path, Convert.ToBase64String(protectedBytes));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Replaces any record with the same GrantId and appends the new one last. A grant missing
        /// either id is not stored, matching ParseLine's rejection of such lines. Because LoadRecs
        /// returns an empty list for an unreadable file, an upsert in that case leaves a file
        /// holding only this grant.
        /// </summary>
        internal static void Upsert(AgentGrant g)
        {
            if (!Enabled || g == null || string.IsNullOrEmpty(g.GrantId) || string.IsNullOrEmpty(g.CloudGrantId))
            {
                return;
            }
            lock (_io)
            {
                var lines = new List<string>();
                foreach (Rec rec in LoadRecs())
                {
                    if (!string.Equals(rec.GrantId, g.GrantId, StringComparison.Ordinal))
                    {
                        lines.Add(rec.Line);
                    }
                }
                lines.Add(RecLine(g));
                WriteRecLines(lines);
            }
        }

        /// <summary>
        /// Rewrites the file only when a matching record was found, so removing an unknown id never
        /// touches the file.
        /// </summary>
        internal static void Remove(string grantId)
        {
            if (!Enabled || string.IsNullOrEmpty(grantId))
            {
                return;
            }
            lock (_io)
            {
                var lines = new List<string>();
                bool found = false;
                foreach (Rec rec in LoadRecs())
                {
                    if (string.Equals(rec.GrantId, grantId, StringComparison.Ordinal))
                    {
                        found = true;
                    }
                    else
                    {
                        lines.Add(rec.Line);
                    }
                }
                if (found)
                {
                    WriteRecLines(lines);
                }
            }
        }

        /// <summary>
        /// Restores a saved grant after a restart. A global 429 backoff returns Transient before
        /// any gate is taken. Otherwise the caller registers on the grant's gate, does the work in
        /// RehydrateGated, and deregisters in finally, so the gate entry disappears once no call
        /// for that grant is active.
        /// </summary>
        internal static Outcome TryRehydrate(string grantId, string bearer, string currentUserId, out AgentGrant grant, out int retryAfterSec)
        {
            grant = null;
            retryAfterSec = 0;
            if (!Enabled || string.IsNullOrEmpty(grantId) || string.IsNullOrEmpty(bearer))
            {
                return Outcome.NotFound;
            }
            try
            {
                if (Backoff429State.ShouldSkip())
                {
                    // Gives whole seconds of remaining backoff plus one: 2500 ms gives 3 and 0 ms
                    // gives 1. The clamp below covers a negative remainder.
                    retryAfterSec = (int)(Backoff429State.GetRemainingMs() / 1000L) + 1;
                    if (retryAfterSec < 1)
                    {
                        retryAfterSec = 1;
                    }
                    return Outcome.Transient;
                }
            }
            catch
            {
            }
            RehydrateGate gate;
            // Registering before taking the gate's own lock gives a second caller, arriving while
            // the first is working, the same gate object. That caller then waits on the gate
            // instead of running in parallel.
            lock (_rehydrateGates)
            {
                if (!_rehydrateGates.TryGetValue(grantId, out gate))
                {
                    gate = new RehydrateGate();
                    _rehydrateGates[grantId] = gate;
                }
                gate.Users++;
            }
            try
            {
                return RehydrateGated(gate, grantId, currentUserId, out grant, out retryAfterSec);
            }
            finally
            {
                // Deregistration runs even if RehydrateGated throws, so the count returns to zero
                // and the dictionary keeps no idle gates.
                lock (_rehydrateGates)
                {
                    gate.Users--;
                    if (gate.Users <= 0)
                    {
                        _rehydrateGates.Remove(grantId);
                    }
                }
            }
        }

        /// <summary>
        /// Marks the grant Dead for the next 30 seconds. A later denial moves the deadline forward.
        /// </summary>
        private static void NegSet(string grantId)
        {
            lock (_negUntilTick)
            {
                _negUntilTick[grantId] = Environment.TickCount + NEG_CACHE_MS;
            }
        }

        /// <summary>
        /// Runs under the per-grant gate, and the order of steps matters. The in-memory store comes
        /// first, so a caller that queued behind another can return whatever the store then holds.
        /// Next come the negative cache, then the file and owner check, and only then the
        /// capability lookup and the heartbeat.
        /// </summary>
        private static Outcome RehydrateGated(RehydrateGate gate, string grantId, string currentUserId, out AgentGrant grant, out int retryAfterSec)
        {
            grant = null;
            retryAfterSec = 0;
            lock (gate)
            {
                AgentGrant existing = AgentGrantStore.Get(grantId);
                if (existing != null)
                {
                    // A grant still in the store is returned only if IsLive. A grant that is not
                    // live reports Dead without consulting the file.
                    if (existing.IsLive)
                    {
                        grant = existing;
                        return Outcome.Recreated;
                    }
                    return Outcome.Dead;
                }

                lock (_negUntilTick)
                {
                    // Sweeps every expired entry, not just this grant's, so the map holds only
                    // denials from the last 30 seconds. The subtraction keeps working across
                    // TickCount wrap: with until = 31000, a check at tick 20000 gives -11000, so
                    // the grant is still cached.
                    if (_negUntilTick.Count > 0)
                    {
                        List<string> expired = null;
                        foreach (KeyValuePair<string, int> entry in _negUntilTick)
                        {
                            if (Environment.TickCount - entry.Value >= 0)
                            {
                                if (expired == null)
                                {
                                    expired = new List<string>();
                                }
                                expired.Add(entry.Key);
                            }
                        }
                        if (expired != null)
                        {
                            foreach (string key in expired)
                            {
                                _negUntilTick.Remove(key);
                            }
                        }
                    }
                    int until;
                    if (_negUntilTick.TryGetValue(grantId, out until) && Environment.TickCount - until < 0)
                    {
                        return Outcome.Dead;
                    }
                }

                // The first matching record wins. LoadRecs has already dropped records more than 6
                // hours past expiry, so such grants return NotFound.
                Rec record = null;
                foreach (Rec rec in LoadRecs())
                {
                    if (string.Equals(rec.GrantId, grantId, StringComparison.Ordinal))
                    {
                        record = rec;
                        break;
                    }
                }
                if (record == null || string.IsNullOrEmpty(record.CloudGrantId))
                {
                    return Outcome.NotFound;
                }
                // Rejects only when both ids are present and differ. A record with no owner, or a
                // caller with no user id, passes.
                if (!string.IsNullOrEmpty(record.OwnerUserId) && !string.IsNullOrEmpty(currentUserId) &&
                    !string.Equals(record.OwnerUserId, currentUserId, StringComparison.Ordinal))
                {
                    return Outcome.NotFound;
                }

                // capability.Token authorizes the heartbeat below, and capability.ProjectId
                // becomes the grant's CanonicalProjectId.
                AgentCapability.Result capability = AgentCapability.ForSession(record.ProjectId, record.CloudGrantId);
                if (!capability.Ok)
                {
                    // When the capability is unavailable, the caller retries in 5 seconds and the
                    // record is kept. A signed-out user gets NotFound and the record is also kept,
                    // so the grant can still be restored later. Any other error is final: the
                    // grant is negatively cached, deleted from the file and reported Dead.
                    if (capability.Error == "ERR_CAPABILITY_UNAVAILABLE")
                    {
                        retryAfterSec = 5;
                        return Outcome.Transient;
                    }
                    if (capability.Error == "NOT_SIGNED_IN")
                    {
                        return Outcome.NotFound;
                    }
                    NegSet(grantId);
                    Remove(grantId);
                    try
                    {
                        FO.Log("AGENTGRANT REHYDRATE_DENIED grant=" + grantId + " capability=" + capability.Error + " (server session not active / project not available)");
                    }
                    catch
                    {
                    }
                    return Outcome.Dead;
                }

                AgentExecutorClient.BatchResult heartbeat;
                // The ambient flag is changed only for the heartbeat and restored in finally, so
                // an exception cannot leave it changed for later calls.
                bool previousOrigin = AgentCapability.AmbientAgentOrigin;
                AgentCapability.AmbientAgentOrigin = true;
                try
                {
                    heartbeat = AgentExecutorClient.HeartbeatSession(capability.Token, record.ProjectId, record.CloudGrantId, -1);
                }
                catch
                {
                    // An exception is handled the same as a missing response, which becomes
                    // Transient below.
                    heartbeat = null;
                }
                finally
                {
                    AgentCapability.AmbientAgentOrigin = previousOrigin;
                }

                if (heartbeat == null)
                {
                    retryAfterSec = 5;
                    return Outcome.Transient;
                }
                if (heartbeat.Ok)
                {
                    // The expiry comes from the live session, not from the saved record.
                    // ExtractField gives an empty string when the field is absent.
                    string expiresAt = ExtractField(heartbeat.RawData, "expires_at_utc");
                    grant = AgentGrantStore.RecreateFromPersisted(record.GrantId, record.CloudGrantId, record.ProjectId, record.AgentLabel,
                        record.Operation, record.Objective, record.OwnerUserId, record.IsWrite, record.FullSession,
                        record.AllowedPaths, record.AllowedActions, record.TtlSeconds, record.MaxFiles, record.MaxUploadBytes, expiresAt);
                    try
                    {
                        if (grant != null)
                        {
                            grant.CanonicalProjectId = capability.ProjectId ?? "";
                        }
                    }
                    catch
                    {
                    }
                    try
                    {
                        FO.Log("AGENTGRANT REHYDRATED grant=" + grantId + " project=" + record.ProjectId + " (cloud session live)");
                    }
                    catch
                    {
                    }
                    return Outcome.Recreated;
                }

                // Status 0 retries in 5 seconds and 429 retries in 60. Any other non-OK status
                // ends the grant: it is negatively cached, removed from the file and reported
                // Dead.
                int status = heartbeat.HttpStatus;
                if (status == 0)
                {
                    retryAfterSec = 5;
                    return Outcome.Transient;
                }
                if (status == 429)
                {
                    retryAfterSec = 60;
                    return Outcome.Transient;
                }
                NegSet(grantId);
                // Remove takes _io while this gate is held. No path here takes a gate while
                // holding _io, so these locks are always taken in the same order.
                Remove(grantId);
                try
                {
                    FO.Log("AGENTGRANT REHYDRATE_DENIED grant=" + grantId + " http=" + status.ToString() + " (cloud session gone/closed)");
                }
                catch
                {
                }
                return Outcome.Dead;
            }
        }

        /// <summary>
        /// Reads a saved grant's identifiers without contacting the cloud, using the same owner
        /// rule as rehydration and stopping at the first record with the id. Returns false when
        /// disabled, for an unknown id, on an owner mismatch, or when the record's cloud id is
        /// empty.
        /// </summary>
        internal static bool TryGetRecord(string grantId, string currentUserId, out string cloudGrantId, out string projectId, out string agentLabel)
        {
            cloudGrantId = "";
            projectId = "";
            agentLabel = "";
            if (!Enabled || string.IsNullOrEmpty(grantId))
            {
                return false;
            }
            lock (_io)
            {
                foreach (Rec rec in LoadRecs())
                {
                    if (!string.Equals(rec.GrantId, grantId, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    if (!string.IsNullOrEmpty(rec.OwnerUserId) && !string.IsNullOrEmpty(currentUserId) &&
                        !string.Equals(rec.OwnerUserId, currentUserId, StringComparison.Ordinal))
                    {
                        return false;
                    }
                    cloudGrantId = rec.CloudGrantId;
                    projectId = rec.ProjectId;
                    agentLabel = rec.AgentLabel;
                    return !string.IsNullOrEmpty(cloudGrantId);
                }
            }
            return false;
        }

        private static string FinishedPath()
        {
            return Path.Combine(Path.Combine(AppPaths.BaseDir, "data"), "agent_finished.dat");
        }

        internal static string FinishedPathForTest()
        {
            return FinishedPath();
        }

        /// <summary>
        /// Each row has four Base64 fields (grant id, cloud grant id, project id, agent label)
        /// followed by raw UTC ticks. Rows come back decoded, with the ticks left as text. Rows
        /// with fewer than five fields, unparseable or out-of-range ticks, or an age over 12 hours
        /// are skipped. Any other failure returns what was read so far.
        /// </summary>
        private static List<string[]> LoadFinished()
        {
            var rows = new List<string[]>();
            try
            {
                string path = FinishedPath();
                if (!File.Exists(path))
                {
                    return rows;
                }
                string content = File.ReadAllText(path);
                if (string.IsNullOrEmpty(content))
                {
                    return rows;
                }
                string text = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(content.Trim()), null, DataProtectionScope.CurrentUser));
                DateTime now = DateTime.UtcNow;
                foreach (string line in text.Split(LS, StringSplitOptions.None))
                {
                    if (line.Length == 0)
                    {
                        continue;
                    }
                    string[] fields = line.Split(FS, StringSplitOptions.None);
                    long ticks;
                    if (fields.Length < 5 || !long.TryParse(fields[4], out ticks))
                    {
                        continue;
                    }
                    DateTime at;
                    try
                    {
                        // The DateTime constructor throws for ticks outside its range, which is
                        // why this step has its own catch.
                        at = new DateTime(ticks, DateTimeKind.Utc);
                    }
                    catch
                    {
                        continue;
                    }
                    // A row recorded at 08:00 is kept through 20:00 and skipped afterwards. A
                    // future timestamp gives a negative age, so that row is kept.
                    if (!((now - at).TotalHours > FINISHED_KEEP_HOURS))
                    {
                        rows.Add(new string[] { UnB64(fields[0]), UnB64(fields[1]), UnB64(fields[2]), UnB64(fields[3]), fields[4] });
                    }
                }
            }
            catch
            {
            }
            return rows;
        }

        /// <summary>
        /// Remembers that a grant's session finished. atUtc must already be UTC, because only its
        /// ticks are stored and they are read back as UTC. An earlier row for the same grant is
        /// replaced and the new row goes last, so trimming to 128 drops the oldest rows.
        /// </summary>
        internal static void RecordFinished(string grantId, string cloudGrantId, string projectId, string agentLabel, DateTime atUtc)
        {
            if (!Enabled || string.IsNullOrEmpty(grantId))
            {
                return;
            }
            lock (_io)
            {
                try
                {
                    var lines = new List<string>();
                    foreach (string[] row in LoadFinished())
                    {
                        if (!string.Equals(row[0], grantId, StringComparison.Ordinal))
                        {
                            // Re-encodes each row from its decoded values, which reproduces the
                            // text it was first written with.
                            lines.Add(string.Join(FS.ToString(), new string[] { B64(row[0]), B64(row[1]), B64(row[2]), B64(row[3]), row[4] }));
                        }
                    }
                    lines.Add(string.Join(FS.ToString(), new string[] { B64(grantId), B64(cloudGrantId), B64(projectId), B64(agentLabel), atUtc.Ticks.ToString() }));
                    if (lines.Count > FINISHED_MAX)
                    {
                        lines = lines.GetRange(lines.Count - FINISHED_MAX, FINISHED_MAX);
                    }
                    var sb = new StringBuilder();
                    foreach (string line in lines)
                    {
                        sb.Append(line).Append(LS);
                    }
                    byte[] protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(sb.ToString()), null, DataProtectionScope.CurrentUser);
                    string path = FinishedPath();
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                    }
                    catch
                    {
                    }
                    AppPaths.WriteAtomic(path, Convert.ToBase64String(protectedBytes));
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Returns the first unexpired finished row for the grant. atUtc stays DateTime.MinValue
        /// only if the ticks fail to parse, which LoadFinished already rules out.
        /// </summary>
        internal static bool TryGetFinished(string grantId, out string cloudGrantId, out string projectId, out string agentLabel, out DateTime atUtc)
        {
            cloudGrantId = "";
            projectId = "";
            agentLabel = "";
            atUtc = DateTime.MinValue;
            if (!Enabled || string.IsNullOrEmpty(grantId))
            {
                return false;
            }
            lock (_io)
            {
                foreach (string[] row in LoadFinished())
                {
                    if (!string.Equals(row[0], grantId, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    cloudGrantId = row[1];
                    projectId = row[2];
                    agentLabel = row[3];
                    long ticks;
                    if (long.TryParse(row[4], out ticks))
                    {
                        atUtc = new DateTime(ticks, DateTimeKind.Utc);
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Pulls a string value out of JSON-like text with a regex rather than a parser:
        /// {"expires_at_utc": "X"} gives X. Missing keys, non-string values and regex failures all
        /// give an empty string.
        /// </summary>
        private static string ExtractField(string raw, string key)
        {
            if (string.IsNullOrEmpty(raw))
            {
                return "";
            }
            try
            {
                Match match = Regex.Match(raw, "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"([^\"]*)\"");
                return match.Success ? match.Groups[1].Value : "";
            }
            catch
            {
                return "";
            }
        }
    }
}
