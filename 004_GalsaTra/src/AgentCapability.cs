/*
 * Caches per-project capability tokens in memory and mints them from the CRM server only when the
 * cache misses. ForSession, ForRead and ForOpen either answer from the current task channel or go
 * through Get. Get checks the cache under one shared lock, then lets only one caller per key mint,
 * behind a per-key gate object. Mint builds the body and posts it, and Classify turns the response
 * into a Result. All the dictionaries and the refusal counter are shared static state guarded by
 * _lk, which is taken inside a gate but never the other way round. RemintAfterInvalid replaces a
 * token the server rejected, and NoteOutgoing counts agent-plane calls made with the user's
 * bearer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace GalsaTra
{
    // Short-lived capability tokens.
    //
    // The bridge must never be a permanent door to the canonical CRM host with the
    // user's bearer. A capability token is minted by POST /iam/capability.php and the local
    // agent then calls ONLY the agent plane API with it. The token lives only in memory.
    // Minting is per WORKING CONTEXT - one capability per task channel slot, or per
    // kind/project/session otherwise. Every per-item operation reads the cache; that is what
    // bounds one reading to a small number of mints.
    //
    // IDENTITY: the effective identity (authenticated user id) is part of the key. A
    // capability is valid only for the identity that minted it; on identity change it is
    // obtained again.
    internal static class AgentCapability
    {
        /// <summary>
        /// The TTL is sent as ttl_seconds and is also the fallback expiry when the server gives no
        /// expires_utc. With the margin below, a fallback entry is served from cache for 3600 - 660
        /// = 2940 seconds after its mint. After that the next caller mints a replacement.
        /// </summary>
        internal const int TTL_SECONDS = 3600;
        // Refresh this much before expiry, so a capability is never handed out too close
        // to the edge.
        internal const int REFRESH_MARGIN_SECONDS = 660;

        /// <summary>
        /// These strings are the Error values a Result can carry; Classify maps HTTP statuses onto
        /// them, and the For* methods return some directly without any network call.
        /// </summary>
        internal const string E_NOT_SIGNED_IN = "NOT_SIGNED_IN";
        internal const string E_PROJECT_NOT_FOUND = "PROJECT_NOT_FOUND";
        internal const string E_SESSION_NOT_ACTIVE = "SESSION_NOT_ACTIVE";
        internal const string E_DENIED = "CAPABILITY_DENIED";
        internal const string E_UNAVAILABLE = "ERR_CAPABILITY_UNAVAILABLE";
        internal const string E_SESSION_EXPIRED_PUBLIC = "SESSION_EXPIRED";

        // Capability sets per kind.
        internal static readonly string[] SessionCaps =
            { "project.view", "knowledge.read", "knowledge.write", "source.read",
              "source.write", "session.open", "deploy.run", "db.read", "db.write" };
        /// <summary>
        /// Each set becomes the caps array of the mint body: kind "S" sends SessionCaps, "R" sends
        /// ReadCaps and "O" sends OpenCaps.
        /// </summary>
        internal static readonly string[] ReadCaps =
            { "project.view", "source.read", "knowledge.read", "db.read" };
        internal static readonly string[] OpenCaps =
            { "project.view", "knowledge.read", "knowledge.write", "session.open" };

        /// <summary>
        /// A Result is either a success, with a Token and usually a ProjectId, or a refusal with
        /// Error set. HttpStatus stays 0 when no HTTP response was obtained.
        /// </summary>
        internal sealed class Result
        {
            /// <summary>
            /// Classify sets Token only when the extracted value starts with "snc1.", so Ok also
            /// implies that prefix.
            /// </summary>
            public string Token;            // snc1.<base64url(json)>.<hex>, or null
            public string Error = "";
            public int HttpStatus;
            public string ProjectId = "";
            /// <summary>
            /// Raw holds the response body, or the exception message when the transport threw.
            /// </summary>
            public string Raw = "";
            public bool Ok { get { return !string.IsNullOrEmpty(Token); } }
        }

        /// <summary>
        /// Stores one cached capability under its Key(). Ref, Sid and Kind are kept so that
        /// DropProject, DropSession and RemintAfterInvalid can match an entry or request it again
        /// without parsing the key.
        /// </summary>
        private sealed class Entry
        {
            public string Token = "";
            public string ProjectId = "";
            public string Ref = "";          // project ref the capability was minted for
            public string Sid = "";          // session id for kind S
            public string Kind = "";         // "S" session, "R" read, "O" open
            public string Uid = "";          // user_id the capability was minted for
            /// <summary>
            /// This is either the server's expires_utc or the mint time plus TTL_SECONDS. The fast
            /// path serves an entry only while more than REFRESH_MARGIN_SECONDS remain, and
            /// PruneLocked deletes it once this time is reached.
            /// </summary>
            public DateTime ExpiresUtc;      // when the BRIDGE stops serving it
        }

        /// <summary>
        /// Stores a refused mint for one key, so callers that were queued on the same gate get the
        /// same refusal.
        /// </summary>
        private sealed class Failure
        {
            public Result R;                 // the failure to answer with
            /// <summary>
            /// Seq is the value of _failSeq after the increment made for this refusal; GetGated
            /// compares it with the snapshot each caller took when it registered.
            /// </summary>
            public long Seq;                 // generation counter; waiters serve newer ones
            public DateTime AtUtc;           // prune horizon
        }

        /// <summary>
        /// _lk guards every dictionary here and _failSeq. It is held only for short bookkeeping,
        /// never across Mint, and is always taken inside a gate lock, never around one, so the two
        /// cannot deadlock.
        /// </summary>
        private static readonly object _lk = new object();
        // kind|identity|refkey|sid -> capability
        private static readonly Dictionary<string, Entry> _byKey =
            new Dictionary<string, Entry>(StringComparer.Ordinal);
        // token -> capability key, to drop a token the server rejected
        private static readonly Dictionary<string, string> _keyByToken =
            new Dictionary<string, string>(StringComparer.Ordinal);
        // per-key single-flight gate: one mint at a time per capability identity
        private static readonly Dictionary<string, object> _flight =
            new Dictionary<string, object>(StringComparer.Ordinal);
        // last refused mint, served to queued waiters for FAILURE_KEEP_SECONDS: a waiter
        // served by its gate must not downgrade a contract refusal to
        // ERR_CAPABILITY_UNAVAILABLE.
        private static readonly Dictionary<string, Failure> _failed =
            new Dictionary<string, Failure>(StringComparer.Ordinal);
        /// <summary>
        /// The refusal is kept for 60 seconds, measured from Failure.AtUtc, before PruneLocked
        /// drops it; pruning only runs after a successful mint.
        /// </summary>
        private const int FAILURE_KEEP_SECONDS = 60;

        // Refusal generation (counts every cached refusal; keys are already per
        // identity so the number may be global). A waiter whose gate wait observes a
        // GREATER number than the one observed before its own acquire was served by
        // the refusing gate owner, and returns that refusal instead of downgrading it.
        private static long _failSeq;

        // Per-key gate users: gates are pruned only when no caller references
        // them, so cleanup never invalidates a live gate.
        private static readonly Dictionary<string, int> _gateUsers =
            new Dictionary<string, int>(StringComparer.Ordinal);

        // Mint transport seam; null in production.
        internal static Func<string, ApiResponse> MintTransportForTest;
        // Clock seam of the cache; null reads utcnow.
        internal static Func<DateTime> NowForTest;
        /// <summary>
        /// The count rises only when a response was obtained. It does not rise when the bearer is
        /// missing or when the transport threw.
        /// </summary>
        internal static int MintCountForTest;

        // Called with the session id when the server answers SESSION_NOT_ACTIVE for it.
        internal static Action<string> SessionGoneHandler;

        /// <summary>
        /// The seam is read into a local once, so a concurrent reset cannot null it between the
        /// check and the call.
        /// </summary>
        private static DateTime Now()
        {
            Func<DateTime> n = NowForTest;
            return n != null ? n() : DateTime.UtcNow;
        }

        // The effective identity of this process: the authenticated user id.
        private static string Uid()
        {
            // A null user id or a throwing lookup both become "". Callers without an identity
            // therefore share the "" segment of the key.
            try { return AgentControlBridge.GetUserId() ?? ""; }
            catch { return ""; }
        }

        /// <summary>
        /// Only the project ref is normalized. For example, Key("R", " MyProj ", "", "u7") gives
        /// "R|u7|myproj|", so refs that differ in case or padding share one entry, but sid is used
        /// exactly as given.
        /// </summary>
        private static string Key(string kind, string projectRef, string sid, string uid)
        {
            return kind + "|" + uid + "|" + (projectRef ?? "").Trim().ToLowerInvariant()
                 + "|" + sid;
        }

        // ---------------------------------------------------------------- ForTask()
        // Reads the task channel slot: no bearer, no mint, no network.
        private static Result ForTask(TaskChannel c, string projectRef)
        {
            // A closed or tokenless channel answers 401 before the project is checked. The
            // channel's own token is returned unchanged and nothing is cached.
            if (c.Closed || string.IsNullOrEmpty(c.Token))
                return new Result { Error = E_NOT_SIGNED_IN, HttpStatus = 401 };
            if (!c.IsProject(projectRef))
                return new Result { Error = E_PROJECT_NOT_FOUND, HttpStatus = 404 };
            return new Result { Token = c.Token, ProjectId = c.ProjectId, HttpStatus = 200 };
        }

        // ------------------------------------------ ForSession / ForRead / ForOpen
        // ForSession: capability for an active agent session.
        internal static Result ForSession(string projectRef, string serverSessionId)
        {
            // A task channel never answers a session capability.
            TaskChannel tc = TaskChannels.Current;
            // Under a task channel a session capability is never minted: the answer is 403 when a
            // session id was given and 409 when it was not.
            if (tc != null)
            {
                if (!string.IsNullOrEmpty(serverSessionId))
                    return new Result { Error = E_DENIED, HttpStatus = 403 };
                return new Result { Error = E_SESSION_NOT_ACTIVE, HttpStatus = 409 };
            }
            // A missing session id outside a task channel is answered like an inactive session,
            // without calling the server.
            if (string.IsNullOrEmpty(serverSessionId))
                return new Result { Error = E_SESSION_NOT_ACTIVE, HttpStatus = 409 };
            return Get("S", projectRef, serverSessionId, SessionCaps);
        }

        // Read commands generate no session.
        internal static Result ForRead(string projectRef)
        {
            TaskChannel tc = TaskChannels.Current;
            // Read and open requests under a task channel are answered from the channel slot and
            // never reach the cache or the server.
            if (tc != null) return ForTask(tc, projectRef);
            return Get("R", projectRef, "", ReadCaps);
        }

        // Document open.
        internal static Result ForOpen(string projectRef)
        {
            TaskChannel tc = TaskChannels.Current;
            if (tc != null) return ForTask(tc, projectRef);
            return Get("O", projectRef, "", OpenCaps);
        }

        // One cached path:
        //   - a valid cached capability is returned WITHOUT any gate or network;
        //   - a miss takes the key's single-flight gate, re-checks, and mints at most once;
        //   - a refused mint is remembered FAILURE_KEEP_SECONDS so gate waiters cannot
        //     turn a contract refusal into a downgraded transport error;
        //   - identity (authenticated user) is read before the lock and keys the entry.
        private static Result Get(string kind, string projectRef, string sid, string[] caps)
        {
            // An empty ref is refused before the identity is read or any cache or gate state is
            // touched.
            if (string.IsNullOrEmpty(projectRef))
                return new Result { Error = E_PROJECT_NOT_FOUND, HttpStatus = 404 };
            // The identity is read outside _lk. It becomes part of the key, so a change of user
            // misses every entry minted for the previous user.
            string ident = Uid();
            string key = Key(kind, projectRef, sid, ident);

            // Fast path + registration of this caller's interest in a gate. The gate
            // object outlives the cache entry (a token near expiry stays cached while its
            // replacement is in flight), so it is created independently.
            object gate;
            long seenFail;
            lock (_lk)
            {
                Entry e;
                // An entry with 700 seconds left is returned here; one with 660 or fewer falls
                // through to the gate, so the old token stays cached until its replacement is
                // stored.
                if (_byKey.TryGetValue(key, out e)
                    && (e.ExpiresUtc - Now()).TotalSeconds > REFRESH_MARGIN_SECONDS)
                    return new Result { Token = e.Token, ProjectId = e.ProjectId, HttpStatus = 200 };
                // The gate is created before any mint and lives in _flight, not in the entry, so
                // that every caller for the key locks the same object.
                if (!_flight.TryGetValue(key, out gate)) { gate = new object(); _flight[key] = gate; }
                // The refusal counter is snapshotted under the same lock as the gate registration.
                // Any refusal stored later is therefore newer than this caller.
                seenFail = _failSeq;
                int u;
                _gateUsers.TryGetValue(key, out u);
                // Registering as a gate user stops PruneLocked from removing this gate while the
                // caller still holds it, so a later caller cannot get a second gate for the same
                // key.
                _gateUsers[key] = u + 1;
            }

            try
            {
                // The finally block unregisters the caller even when GetGated throws. It removes
                // the count entirely when it reaches one, so that an idle gate becomes prunable.
                return GetGated(kind, projectRef, sid, caps, ident, key, gate, seenFail);
            }
            finally
            {
                lock (_lk)
                {
                    int u;
                    if (_gateUsers.TryGetValue(key, out u))
                    {
                        if (u <= 1) _gateUsers.Remove(key); else _gateUsers[key] = u - 1;
                    }
                }
            }
        }

        private static Result GetGated(string kind, string projectRef, string sid,
            string[] caps, string uid, string key, object gate, long seenSeq)
        {
            // Only callers with the same key queue here; mints for other keys, users or sessions
            // proceed in parallel.
            lock (gate)
            {
                // quick recheck: the gate owner may have minted while this caller waited
                lock (_lk)
                {
                    Entry e;
                    if (_byKey.TryGetValue(key, out e)
                        && (e.ExpiresUtc - Now()).TotalSeconds > REFRESH_MARGIN_SECONDS)
                        return new Result { Token = e.Token, ProjectId = e.ProjectId, HttpStatus = 200 };
                    // For example, a caller that registered with a snapshot of 4 is served the
                    // refusal its gate owner stored as 5. A remembered refusal stored as 3
                    // predates it, so that caller mints again instead.
                    Failure f;
                    // Only failures produced AFTER this caller registered count, so a
                    // surviving Failure is never served to a caller newer than it.
                    if (_failed.TryGetValue(key, out f) && f.Seq > seenSeq)
                        return new Result { Error = f.R.Error, HttpStatus = f.R.HttpStatus,
                                            Raw = f.R.Raw, ProjectId = f.R.ProjectId };
                }

                // The network call runs while holding the gate but not _lk, so cache readers for
                // any key are never blocked by it.
                Result r = Mint(kind, projectRef, sid, caps);
                if (!r.Ok)
                {
                    // Each refusal overwrites the key's previous one and bumps the global counter,
                    // which all keys share.
                    lock (_lk) { _failed[key] = new Failure { R = r, Seq = ++_failSeq, AtUtc = Now() }; }
                    // SESSION_NOT_ACTIVE: the capabilities of this session are void.
                    if (r.Error == E_SESSION_NOT_ACTIVE && !string.IsNullOrEmpty(sid))
                    {
                        // DropSession removes every cached kind whose Sid matches, not only the
                        // entry for this key. After that the handler is told, and its exceptions
                        // are swallowed.
                        DropSession(sid);   // "S" entry for this sid
                        try { Action<string> f = SessionGoneHandler; if (f != null) f(sid); }
                        catch { /* best effort */ }
                    }
                    // A missing project drops every entry cached under that ref, across all kinds,
                    // identities and sessions.
                    if (r.Error == E_PROJECT_NOT_FOUND)
                        DropProject(projectRef);
                    return r;
                }
                // a success clears any remembered failure for this capability
                lock (_lk) { _failed.Remove(key); }
                if (r.Ok)
                {
                    // A parsed expires_utc is taken as UTC and replaces the default. If that time
                    // is already within the margin, the next Get mints again.
                    DateTime exp = Now().AddSeconds(TTL_SECONDS);
                    DateTime parsed;
                    string e = ExtractStr(r.Raw, "expires_utc");
                    if (!string.IsNullOrEmpty(e)
                        && DateTime.TryParse(e, CultureInfo.InvariantCulture,
                           DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed))
                        exp = parsed;
                    lock (_lk)
                    {
                        Entry old;
                        // The old token's reverse mapping is removed, so RemintAfterInvalid called
                        // with a superseded token finds nothing and returns null.
                        if (_byKey.TryGetValue(key, out old) && old.Token != null) _keyByToken.Remove(old.Token);
                        _byKey[key] = new Entry { Token = r.Token, ProjectId = r.ProjectId, Ref = projectRef,
                            Sid = sid ?? "", Kind = kind, Uid = uid, ExpiresUtc = exp };
                        _keyByToken[r.Token] = key;
                        // Pruning runs only here, after a successful store, while _lk is still
                        // held.
                        PruneLocked();
                    }
                }
                return r;
            }
        }

        // project_ref for the mint body: the canonical name when it resolves, else the ref
        // as given (the server validates it).
        internal static string ProjectParam(string projectRef)
        {
            try
            {
                // An empty canonical name, or an exception from the lookup, falls back to the ref
                // as given; a null ref becomes "".
                string can = ProjectRef.Canonical(projectRef, null);
                if (can != "") return can;
            }
            catch { /* the service validates */ }
            return projectRef ?? "";
        }

        // The kind -> body mapping of the mint request.
        internal static string BuildMintBody(string kind, string projectRef, string sid, string[] caps)
        {
            StringBuilder b = new StringBuilder();
            // Only the project and the sid pass through Esc; the caps names are appended unescaped
            // and come from the fixed arrays above.
            b.Append("{\"project\":\"").Append(AgentExecutorClient.Esc(ProjectParam(projectRef))).Append("\",\"caps\":[");
            for (int i = 0; i < caps.Length; i++)
            {
                if (i > 0) b.Append(',');
                b.Append('"').Append(caps[i]).Append('"');
            }
            // For kind "R" with no sid, the result is
            // {"project":"p","caps":["project.view","source.read","knowledge.read","db.read"],"ttl_seconds":3600,"purpose":"bridge
            // read"}.
            b.Append("],\"ttl_seconds\":").Append(TTL_SECONDS);
            if (!string.IsNullOrEmpty(sid))
                b.Append(",\"server_session_id\":\"").Append(AgentExecutorClient.Esc(sid)).Append("\"");
            // Any kind other than "S" or "R" is labelled "bridge open".
            b.Append(",\"purpose\":\"")
             .Append(kind == "S" ? "bridge" : (kind == "R" ? "bridge read" : "bridge open"))
             .Append("\"}");
            return b.ToString();
        }

        // POST /iam/capability.php with the USER bearer. Runs under the key's
        // single-flight gate only (Get(), GetGated), so concurrent callers
        // that ask for the same identity trigger exactly one mint.
        private static Result Mint(string kind, string projectRef, string sid, string[] caps)
        {
            Result r = new Result();
            string body = BuildMintBody(kind, projectRef, sid, caps);

            ApiResponse resp = null;
            // When the transport seam is set, it replaces both the bearer lookup and the HTTP
            // call.
            Func<string, ApiResponse> tr = MintTransportForTest;
            try
            {
                if (tr != null)
                {
                    resp = tr(body);
                }
                else
                {
                    string bearer = AgentControlBridge.GetBearer();
                    // A missing bearer returns 401 before any request is sent, and it is not
                    // counted as a mint.
                    if (string.IsNullOrEmpty(bearer)) { r.Error = E_NOT_SIGNED_IN; r.HttpStatus = 401; return r; }
                    resp = RemoteApi.PostJson("/iam/capability.php", body, bearer, 20000);
                }
            }
            catch (Exception e)
            {
                // A thrown exception becomes ERR_CAPABILITY_UNAVAILABLE with HttpStatus 0, never a
                // refusal, so GetGated still stores it as a Failure but drops nothing.
                r.Error = E_UNAVAILABLE;
                r.Raw = e.Message;
                return r;
            }
            Interlocked.Increment(ref MintCountForTest);
            return Classify(resp);
        }

        // Response -> result token. Success means HTTP 200 AND ok:true.
        // SESSION_NOT_ACTIVE is 409 and PROJECT_NOT_FOUND is 404; only 401 is authentication.
        internal static Result Classify(ApiResponse resp)
        {
            // The order of the checks decides overlaps. A 500 carrying ERR_SESSION_NOT_ACTIVE is
            // reported as unavailable. A 403 carrying that code becomes SESSION_NOT_ACTIVE,
            // because the code check runs before the 403 branch. A 200 without "ok":true falls
            // through to the later branches.
            Result r = new Result();
            // A transport failure, a 5xx or a 429 is not a contract refusal: it is
            // reported as ERR_CAPABILITY_UNAVAILABLE.
            if (resp == null) { r.Error = E_UNAVAILABLE; return r; }
            r.HttpStatus = resp.HttpStatus;
            r.Raw = resp.RawBody ?? "";
            string code = ExtractStr(r.Raw, "code");
            // Success is detected by the exact text "ok":true with no whitespace, searched
            // anywhere in the body.
            if (resp.HttpStatus == 200 && r.Raw.IndexOf("\"ok\":true", StringComparison.Ordinal) >= 0)
            {
                string t = ExtractStr(r.Raw, "token");
                // A 200 whose token lacks the snc1. prefix is treated as unavailable rather than
                // as a success.
                if (t.StartsWith("snc1.", StringComparison.Ordinal))
                {
                    r.Token = t;
                    r.ProjectId = ExtractStr(r.Raw, "project_id");
                }
                else
                    r.Error = E_UNAVAILABLE;
            }
            else if (resp.TransportError || resp.HttpStatus == 0 || resp.HttpStatus == 429
                     || resp.HttpStatus >= 500)
                r.Error = E_UNAVAILABLE;
            else if (resp.HttpStatus == 401) r.Error = E_NOT_SIGNED_IN;
            else if (resp.HttpStatus == 404) r.Error = E_PROJECT_NOT_FOUND;
            else if (resp.HttpStatus == 409 || code == "ERR_SESSION_NOT_ACTIVE" || code == "ERR_SESSION_ID")
                r.Error = E_SESSION_NOT_ACTIVE;
            else if (resp.HttpStatus == 403) r.Error = E_DENIED;
            else r.Error = E_UNAVAILABLE;
            return r;
        }

        // --- maintenance -----------------------------------------------------------

        // Expired capabilities, refused gates (FAILURE_KEEP_SECONDS), idle gates; their tokens.
        private static void PruneLocked()
        {
            // The caller must hold _lk. Keys are collected first because a Dictionary cannot be
            // modified while it is being enumerated.
            DateTime now = Now();
            List<string> kill = new List<string>();
            foreach (KeyValuePair<string, Entry> kv in _byKey)
                if (kv.Value.ExpiresUtc <= now) kill.Add(kv.Key);
            foreach (string k in kill) { _keyByToken.Remove(_byKey[k].Token); _byKey.Remove(k); }

            kill.Clear();
            foreach (KeyValuePair<string, Failure> kv in _failed)
                if ((now - kv.Value.AtUtc).TotalSeconds > FAILURE_KEEP_SECONDS) kill.Add(kv.Key);
            foreach (string k in kill) _failed.Remove(k);

            // idle / orphan gates (no cached capability, no remembered failure, no user)
            kill.Clear();
            // A gate survives while its key still has a cached entry, a remembered refusal or a
            // registered caller. This runs after the first two passes, so gates of entries and
            // refusals just expired go too.
            foreach (string k in _flight.Keys)
                if (!_byKey.ContainsKey(k) && !_failed.ContainsKey(k) && !_gateUsers.ContainsKey(k))
                    kill.Add(k);
            foreach (string k in kill) _flight.Remove(k);
        }

        internal static int FlightCountForTest()
        {
            lock (_lk) { return _flight.Count; }
        }

        // The session is gone: the capabilities minted for it are void.
        internal static void DropSession(string sid)
        {
            // An empty sid is ignored, so entries of kinds "R" and "O", which store Sid as "", are
            // never dropped here.
            if (string.IsNullOrEmpty(sid)) return;
            lock (_lk)
            {
                List<string> kill = new List<string>();
                foreach (KeyValuePair<string, Entry> kv in _byKey)
                    if (kv.Value.Sid == sid) kill.Add(kv.Key);
                foreach (string k in kill) { _keyByToken.Remove(_byKey[k].Token); _byKey.Remove(k); }
            }
        }

        // The capability server answered PROJECT_NOT_FOUND: every capability cached under
        // that ref is dropped.
        internal static void DropProject(string projectRef)
        {
            // The ref is normalized the same way as in Key and compared with each entry's stored
            // Ref, so " Proj" and "proj" both match.
            string want = (projectRef ?? "").Trim().ToLowerInvariant();
            if (want == "") return;
            lock (_lk)
            {
                List<string> kill = new List<string>();
                foreach (KeyValuePair<string, Entry> kv in _byKey)
                {
                    string r = kv.Value.Ref ?? "";
                    if (r.Trim().ToLowerInvariant() == want) kill.Add(kv.Key);
                }
                foreach (string k in kill) { _keyByToken.Remove(_byKey[k].Token); _byKey.Remove(k); }
            }
        }

        // All cached capabilities and remembered refusals.
        internal static void Clear()
        {
            // Gates, gate users and counters are left untouched, so callers in flight keep valid
            // gates.
            lock (_lk) { _byKey.Clear(); _keyByToken.Clear(); _failed.Clear(); }
        }

        internal static int CachedCountForTest() { lock (_lk) { return _byKey.Count; } }

        // Test hygiene: cache + remembered refusals + counters + seams restored.
        // Keeps _flight.
        internal static void ResetForTest()
        {
            // Clear runs first, and then the seams and counters go back to their defaults.
            Clear();
            MintTransportForTest = null;
            NowForTest = null;
            SessionGoneHandler = null;
            Interlocked.Exchange(ref MintCountForTest, 0);
            Interlocked.Exchange(ref _userBearerAgentCalls, 0L);
        }

        // --- executor client integration: "is this a server-obtained capability,
        //     and for which session?" (the token is self-describing).

        internal static bool IsCapabilityToken(string t)
        {
            return !string.IsNullOrEmpty(t) && t.StartsWith("snc1.", StringComparison.Ordinal);
        }

        // Extract the sid of the base64url(json) payload; "" without a valid snc1 token.
        // Decoding failures are not promoted to exceptions.
        internal static string SessionOfToken(string t)
        {
            if (!IsCapabilityToken(t)) return "";
            try
            {
                // A valid token has exactly three dot-separated parts, and the middle one is
                // base64url.
                string[] parts = t.Split('.');
                if (parts.Length != 3) return "";
                string b64 = parts[1].Replace('-', '+').Replace('_', '/');
                // Base64url omits padding. A remainder of 2 needs "==", 3 needs "=", 0 needs none,
                // and 1 cannot be valid base64, so it yields "".
                switch (b64.Length % 4)
                {
                    case 2: b64 += "=="; break;
                    case 3: b64 += "="; break;
                    case 1: return "";
                }
                byte[] raw = Convert.FromBase64String(b64);
                // Only a sid of the form agt_ followed by 32 lowercase hex digits is accepted;
                // anything else yields "".
                Match m = Regex.Match(Encoding.UTF8.GetString(raw), "\"sid\"\\s*:\\s*\"(agt_[0-9a-f]{32})\"");
                return m.Success ? m.Groups[1].Value : "";
            }
            catch { return ""; }
        }

        // A 401 caused by rotation/replacement of the capability (ERR_CAPABILITY_INVALID).
        // Never to be confused with a rejected USER bearer.
        internal static bool IsCapabilityInvalid(ApiResponse r)
        {
            // A 401 without that marker is left to callers to treat as a rejected user bearer.
            return r != null && r.HttpStatus == 401
                   && (r.RawBody ?? "").IndexOf("ERR_CAPABILITY_INVALID", StringComparison.Ordinal) >= 0;
        }

        // The server rejected a cached capability as invalid: drop it and mint a
        // replacement once for the same kind/project/session. null when the token was
        // not minted here or the replacement fails.
        internal static string RemintAfterInvalid(string oldToken)
        {
            // The token's mapping and entry are removed under the lock before minting. This forces
            // the For* call below to miss the cache. A second call with the same token then
            // returns null.
            Entry old = null;
            lock (_lk)
            {
                string key;
                if (oldToken == null || !_keyByToken.TryGetValue(oldToken, out key)) return null;
                _byKey.TryGetValue(key, out old);
                _keyByToken.Remove(oldToken);
                _byKey.Remove(key);
            }
            if (old == null) return null;
            try
            {
                // Only the first 12 characters of the sid are logged.
                FO.Log("AGENTCAP 401 ERR_CAPABILITY_INVALID kind=" + old.Kind + " project=" + old.Ref
                    + (old.Sid != "" ? " sid=" + old.Sid.Substring(0, Math.Min(12, old.Sid.Length)) : "")
                    + " -> re-mint once");
            }
            catch { /* logs off (read-only etc.) */ }
            // The replacement goes through the normal path, so it uses the current identity and
            // task channel. Under a task channel, a session replacement is refused and null is
            // returned.
            Result r = old.Kind == "S" ? ForSession(old.Ref, old.Sid)
                     : (old.Kind == "R" ? ForRead(old.Ref) : ForOpen(old.Ref));
            return r.Ok ? r.Token : null;
        }

        /// <summary>
        /// This holds the query-free path of the most recent agent-plane call made with a user
        /// bearer.
        /// </summary>
        private static string _lastUserBearerPath = "";

        // The agent execution endpoints, as ROUTES after stripping the base (accepts a
        // base with or without "/api"): the ONLY surface the bridge is authorised to call
        // with the server-obtained capability.
        private static readonly string[] _agentPlane = new string[] {
            "/agent/ftp/exec.php", "/agent/ftp/delete.php", "/agent/ftp/observe.php",
            "/agent/ftp/write-status.php", "/agent/db-exec.php",
            "/agent/feedback.php", "/agent/sessions/", "/agent/team/update.php", "/agent/syndication/",
            "/coord/activity/summary.php", "/coord/context/", "/coord/events/",
            "/project/canon.php", "/git/"
        };

        // Set for work that originates from the agent; only such calls are audited.
        [ThreadStatic] internal static bool AmbientAgentOrigin;
        /// <summary>
        /// The counter is read and changed only through Interlocked, and ResetForTest sets it back
        /// to zero.
        /// </summary>
        private static long _userBearerAgentCalls;
        internal static long AgentCallsWithUserBearer { get { return Interlocked.Read(ref _userBearerAgentCalls); } }
        internal static string LastUserBearerPath { get { return _lastUserBearerPath ?? ""; } }

        /// <summary>
        /// Matching is by prefix on the route. For example, "base/api/agent/db-exec.php?x=1" loses
        /// the query at "?". Cutting at the first "/api/" then leaves "/agent/db-exec.php", which
        /// matches.
        /// </summary>
        internal static bool IsAgentPlanePath(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            string route = path.Split('?')[0];
            int at = route.IndexOf("/api/", StringComparison.Ordinal);
            if (at >= 0) route = route.Substring(at + 4);
            if (!route.StartsWith("/")) route = "/" + route;
            foreach (string p in _agentPlane)
                if (route.StartsWith(p, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// A call is counted only when it is agent-originated on this thread, targets an
        /// agent-plane route and carries a non-empty bearer that is not a snc1 capability.
        /// </summary>
        internal static void NoteOutgoing(string path, string bearer)
        {
            if (!AmbientAgentOrigin) return;   // human/diagnostic ops are the user plane
            if (!IsAgentPlanePath(path)) return;
            if (IsCapabilityToken(bearer) || string.IsNullOrEmpty(bearer)) return;
            Interlocked.Increment(ref _userBearerAgentCalls);
            _lastUserBearerPath = (path ?? "").Split('?')[0];
            try { FO.Log("AGENTCAP USER_BEARER_ON_AGENT_PLANE path=" + _lastUserBearerPath + " (must never happen: agent calls use a capability)"); }
            catch { /* logs off (read-only etc.) */ }
        }

        // Machine field of the runtime heartbeat (observability only).
        internal static string HeartbeatJsonFields()
        {
            // The field is emitted without braces, so the caller has to place it inside an object.
            return "\"agent_calls_with_user_bearer\":" + AgentCallsWithUserBearer;
        }

        /// <summary>
        /// Returns the first "key":"string" pair anywhere in the body, including nested ones, or ""
        /// when there is none. Escaped characters are matched, but only \/ is unescaped; numbers,
        /// booleans and null are not matched.
        /// </summary>
        private static string ExtractStr(string raw, string key)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            try
            {
                Match m = Regex.Match(raw, "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"((?:\\\\.|[^\"\\\\])*)\"");
                return m.Success ? m.Groups[1].Value.Replace("\\/", "/") : "";
            }
            catch { return ""; }
        }
    }
}
