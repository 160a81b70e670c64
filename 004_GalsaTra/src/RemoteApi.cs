/*
 * Sends every control-plane request for the agent over HTTPS and turns each outcome into an
 * ApiResponse, with no UI dependencies. All public entry points (GetJson, PostJson,
 * PostJsonWithInstall, PostJsonWithPresence, PostNdjson) go through _Send, which adds an optional
 * screen-cache conditional round, and then through _SendRaw, which does the I/O, adds the identity
 * headers, keeps the sticky 429 back-off and updates the process-wide reachability timestamps.
 * PostJson also layers on the FTP-exec extras: combining a pending pre-write snapshot into one
 * WRITE_PW request, re-minting a capability token once, and absorbing server pacer refusals with
 * bounded sleeps. Thread-static ambient fields carry per-call context into the headers, and a
 * locked in-flight registry lets a wake-from-sleep handler cut registered exec, db and delete
 * calls that were blocked across the sleep.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace GalsaTra
{
    /// <summary>
    /// HTTPS client for the GalsaTra remote control plane.
    ///
    /// Self-contained - no UI deps. Constructs all paths relative to the configured
    /// base, for example:
    ///   {BASE}/agent/ftp/exec.php
    ///   {BASE}/agent/ftp/delete.php
    ///   {BASE}/agent/db-exec.php
    /// </summary>
    public static class RemoteApi
    {
        /// <summary>
        /// Used until SetBaseUrl accepts an override; request paths are appended to it.
        /// </summary>
        private const string DEFAULT_BASE_URL = "https://www.galsatra.example/api";
        /// <summary>
        /// Default request and read/write timeout for JSON calls; log uploads through PostNdjson
        /// default to the longer ingest ceiling on the next line.
        /// </summary>
        private const int    DEFAULT_TIMEOUT_MS = 8000;
        private const int    LOGS_INGEST_TIMEOUT_MS = 30000;

        // Longer ceiling for the project-creation calls.
        internal const int PROJECT_CREATE_TIMEOUT_MS = 30000;

        // Test seam. When set, every request is routed through this delegate instead of the
        // network; method, path and body are handed to it. It returns the raw response body,
        // or null to simulate a transport failure.
        internal static Func<string, string, string, string> TestTransport;

        // Test seam, outcome-aware variant: returns HTTP status + body (a null body = no
        // answer). Takes precedence over TestTransport when both are set.
        internal static Func<string, string, string, KeyValuePair<int, string>> TestTransportStatus;

        // Test seam for the pacer sleep (which would block a unit test for seconds).
        // Production: Thread.Sleep.
        internal static Action<int> PacerSleepForTest;

        // Client-side pacer absorb budget: read ops get more bounces than writes, and
        // bounces caused by another login have their own counter and total budget.
        internal const int PacerReadBounces    = 3;
        /// <summary>
        /// A write op gets a single pacer bounce and, unlike reads, no total-time budget check.
        /// </summary>
        internal const int PacerWriteBounces   = 1;
        /// <summary>
        /// Total sleep, in ms, that read-class ops may spend across all their pacer bounces.
        /// </summary>
        internal const int PacerReadBudgetMs   = 10000;
        /// <summary>
        /// Bounce count and total budget used instead of the read/write caps whenever the refusal
        /// names another login holding the lock.
        /// </summary>
        internal const int PacerOtherBounces   = 4;
        internal const int PacerOtherBudgetMs  = 20000;
        // The single bounded sleep before re-sending after a host-refused login.
        internal const int HostConcurrentWaitMs = 8000;

        /// <summary>
        /// The ambient fields below are per thread: a caller sets them before a request on its own
        /// thread, and _SendRaw copies each non-empty one into its own request header.
        /// </summary>
        [ThreadStatic]
        public static string AmbientCorrelationId;
        [ThreadStatic]
        public static string AmbientBatchId;
        [ThreadStatic]
        public static string AmbientMcpVersion;
        [ThreadStatic]
        public static string AmbientGrantId;
        /// <summary>
        /// A pending pre-write context: when set, the next combinable write that PostJson sends to
        /// the exec path is folded into one WRITE_PW request, and the context is cleared by that
        /// send.
        /// </summary>
        [ThreadStatic]
        internal static RemoteApi.PwCtx AmbientPw;
        /// <summary>
        /// The combined_99 result of the last combined write on this thread, filled by PostJson and
        /// handed out once by TakePwCombined.
        /// </summary>
        [ThreadStatic]
        private static string _pwCombined;
        /// <summary>
        /// Only while this is true on the calling thread do exec, db and delete calls enter the
        /// cut-at-wake registry.
        /// </summary>
        [ThreadStatic]
        internal static bool AmbientCutAtWake;
        /// <summary>
        /// The registered call of this thread's latest request if that request was cut at wake-up,
        /// otherwise null; LeaveInflight sets it after every registered call.
        /// </summary>
        [ThreadStatic]
        internal static RemoteApi.InflightCall LastCutAtWake;

        /// <summary>
        /// These paths are matched as substrings of the request path, so a path with a query string
        /// still matches.
        /// </summary>
        internal const string CutAtWakePath = "/agent/ftp/exec.php";
        internal const string CutAtWakeDbPath = "/agent/db-exec.php";
        internal const string CutAtWakeDeletePath = "/agent/ftp/delete.php";

        // One extra short bounce for the batch transfer ops when another login holds the
        // lock and the server asks for a short wait.
        internal static bool PacerBatchExtraRetry(string op, int retryAfterS, string otherLogin)
        {
            // Only waits of zero to five seconds qualify; the op is compared case-insensitively
            // against the batch transfer list, and a null op becomes empty and never matches.
            if (retryAfterS < 0 || retryAfterS > 5) return false;
            if (Array.IndexOf(PacerBatchTransferOps, (op ?? "").ToUpperInvariant()) < 0) return false;
            return otherLogin == "other_person" || otherLogin == "other_session_same_person";
        }

        /// <summary>
        /// At least three seconds, otherwise the server's wait plus 250 ms: retryAfterS 1 gives
        /// max(3000, 1250) = 3000; retryAfterS 5 gives 5250.
        /// </summary>
        internal static int PacerBatchExtraWaitMs(int retryAfterS)
        {
            return Math.Max(3000, retryAfterS * 1000 + 250);
        }

        /// <summary>
        /// The reason and other_login values come from the 429 body; PostJson allows this re-send
        /// once per call, with a fixed HostConcurrentWaitMs sleep.
        /// </summary>
        internal static bool HostConcurrentRetry(string reason, string otherLogin)
        {
            // Only an unclassified login refusal while another login is named earns the
            // single re-send.
            return reason == "ftp_login_rejected_unclassified"
                && (otherLogin == "other_session_same_person" || otherLogin == "other_person");
        }
        /// <summary>
        /// Returns the ms to sleep before re-sending after pacer bounce number bounce (counted from
        /// 1), or -1 to stop absorbing. waitedMs is the sleep already spent on this call. Worked
        /// for RETR with retry_after 5: wait 5250, bounce 1 fits (0+5250 ≤ 10000), bounce 2 does
        /// not (5250+5250 = 10500), so -1. With retry_after 2 the three allowed read bounces total
        /// 6750 ms and a fourth is refused by the count cap.
        /// </summary>
        internal static int PacerAbsorbWaitMs(string op, int bounce, int retryAfterS, int waitedMs, string otherLogin = null)
        {
            // A missing retry_after_seconds arrives as -1 and ends absorption here, as does any
            // value over five seconds.
            if (retryAfterS < 0 || retryAfterS > 5 || bounce < 1) return -1;
            bool read = Array.IndexOf(PacerReadOps, (op ?? "").ToUpperInvariant()) >= 0;
            bool other = otherLogin == "other_session_same_person" || otherLogin == "other_person";
            // Each wait adds 250 ms to the server's seconds, e.g. 3 s becomes 3250 ms.
            int wait = retryAfterS * 1000 + 250;
            if (other)
            {
                // Another owner's lock: a separate PacerOtherBounces axis with its own
                // total PacerOtherBudgetMs.
                if (bounce <= PacerOtherBounces && waitedMs + wait <= PacerOtherBudgetMs) return wait;
                return -1;
            }
            // Writes stop after their single bounce; reads also face the time budget on the next
            // lines.
            int cap = read ? PacerReadBounces : PacerWriteBounces;
            if (bounce > cap) return -1;
            if (read && waitedMs + wait > PacerReadBudgetMs) return -1;
            return wait;
        }

        // Read/scan/inventory class ops.
        internal static readonly string[] PacerReadOps = new string[]
        {
            "RETR", "RETR_BATCH", "LIST", "STAT", "STAT_BATCH", "GREP",
            "DATASCAN", "PHPMAP", "LOGSCAN", "LEFTOVERS", "VERSIONS",
        };
        // The batch transfer ops - the only ones that get the short extra bounce.
        internal static readonly string[] PacerBatchTransferOps = new string[]
        {
            "STOR_BATCH", "RETR_BATCH",
        };

        /// <summary>
        /// Process-wide, with no lock; changed only through SetBaseUrl.
        /// </summary>
        private static string _baseUrl = DEFAULT_BASE_URL;
        // Default names the gate; SetUserAgent overrides it.
        private static string _userAgent = "GalsaTra/" + SyncProtocol.CURRENT_GATE;

        // The https hosts a base-url override may point at.
        internal static readonly string[] AllowedApiHosts = new string[]
        {
            "www.galsatra.example",
        };

        // Writes that can be combined with the pre-write snapshot.
        internal static readonly string[] PwOps = new string[]
        {
            "STOR_BATCH", "PATCH", "PATCH_BATCH",
        };

        /// <summary>
        /// The effective base, already trimmed and without a trailing slash.
        /// </summary>
        public static string BaseUrl
        {
            get { return _baseUrl; }
        }

        public static bool SetBaseUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return false;
            string trimmed = url.Trim().TrimEnd('/');
            if (!IsAcceptableBaseUrl(trimmed))
            {
                // Only scheme and host of a refused value are logged, so any path, user info or
                // query in it stays out of the log.
                string shown = "(not an absolute URL)";
                try
                {
                    Uri u;
                    if (Uri.TryCreate(trimmed, UriKind.Absolute, out u)) shown = u.Scheme + "://" + u.Host;
                }
                catch { }
                try { FO.Log("REMOTE API: base url override REFUSED " + shown + " - only https://www.galsatra.example, or localhost/127.0.0.1; keeping " + _baseUrl); } catch { }
                return false;
            }
            _baseUrl = trimmed;
            FO.Log("REMOTE API: base url set to " + _baseUrl);
            return true;
        }

        internal static bool IsAcceptableBaseUrl(string url)
        {
            Uri u;
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out u)) return false;
            if (!string.IsNullOrEmpty(u.UserInfo)) return false;
            if (!string.IsNullOrEmpty(u.Query) || !string.IsNullOrEmpty(u.Fragment)) return false;
            if (string.IsNullOrEmpty(u.Host)) return false;
            bool local = string.Equals(u.Host, "localhost", StringComparison.OrdinalIgnoreCase) || u.Host == "127.0.0.1";
            // Any scheme other than http or https is refused on the line after.
            if (u.Scheme == Uri.UriSchemeHttp) return local;
            if (u.Scheme != Uri.UriSchemeHttps) return false;
            if (local) return true;
            foreach (string host in AllowedApiHosts)
            {
                if (string.Equals(u.Host, host, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// A null or empty value is ignored and the current user agent is kept.
        /// </summary>
        public static void SetUserAgent(string ua)
        {
            if (!string.IsNullOrEmpty(ua)) _userAgent = ua;
        }

        /// <summary>
        /// Convenience overload that sends without an install id header.
        /// </summary>
        public static ApiResponse GetJson(string path, string bearer = null, int timeoutMs = DEFAULT_TIMEOUT_MS)
        {
            return GetJson(path, bearer, null, timeoutMs);
        }

        /// <summary>
        /// When the bearer is a capability token and the answer says it is invalid, the token is
        /// re-minted once and the GET repeated with the fresh token; that repeat sends no install
        /// id header. Any exception during the re-mint leaves the first answer as the result.
        /// </summary>
        public static ApiResponse GetJson(string path, string bearer, string installIdHeader, int timeoutMs)
        {
            ApiResponse resp = _Send("GET", path, null, null, bearer, installIdHeader, timeoutMs);
            try
            {
                if (AgentCapability.IsCapabilityToken(bearer) && AgentCapability.IsCapabilityInvalid(resp))
                {
                    string fresh = AgentCapability.RemintAfterInvalid(bearer);
                    if (!string.IsNullOrEmpty(fresh))
                        resp = _Send("GET", path, null, null, fresh, null, timeoutMs);
                }
            }
            catch { }
            return resp;
        }

        // When the latest request failed to round-trip to the remote host.
        private static DateTime _lastOkUtc  = DateTime.MinValue;
        /// <summary>
        /// Reachability is judged by comparing the two timestamps: _lastOkUtc moves when a
        /// control-plane answer arrives, _lastFailUtc on a transport failure or a non-2xx answer
        /// that is not the control plane's.
        /// </summary>
        private static DateTime _lastFailUtc = DateTime.MinValue;
        // Why the latest attempt failed - published so the agent can name it.
        private static string   _lastFailWhy = "";

        /// <summary>Most recent non-success reason.</summary>
        public static string LastFailureWhy { get { return _lastFailWhy; } }

        /// <summary>Hand the combined_99 captured for the combined write attempt to
        /// the caller (once - reads and clears).</summary>
        internal static string TakePwCombined()
        {
            // Read-and-clear, so a second call on the same thread returns null until another
            // combined write runs.
            string c = _pwCombined;
            _pwCombined = null;
            return c;
        }

        /// <summary>The op-tagged combined write body (the op renamed WRITE_PW, the
        /// original op in "write_op", prewrite + live inside "pw99"), or null when it
        /// does not apply (not a combinable op, no prewrite, or the op field is not
        /// found exactly once).</summary>
        internal static string PwBody(string jsonBody, string op, string prewrite, string live)
        {
            // Rewrites an exec body into the combined write. Example: {"op":"PATCH","path":"a"}
            // with prewrite P and live L becomes
            // {"op":"WRITE_PW","write_op":"PATCH","path":"a","pw99":{"prewrite":P,"live":L}}; with
            // no live the "live" member is left out. The op must match a PwOps entry exactly,
            // including case.
            if (string.IsNullOrEmpty(jsonBody) || string.IsNullOrEmpty(prewrite)) return null;
            if (Array.IndexOf(PwOps, op) < 0) return null;
            string t = jsonBody.TrimEnd();
            // The envelope must name this operation exactly once.
            string marker = "\"op\":\"" + op + "\"";
            int opAt = t.IndexOf(marker, StringComparison.Ordinal);
            // The marker must occur exactly once and the body must end with a closing brace;
            // otherwise nothing is rewritten, which PostJson turns into a refusal without sending
            // anything.
            if (opAt < 0 || t.IndexOf(marker, opAt + 1, StringComparison.Ordinal) >= 0 || !t.EndsWith("}", StringComparison.Ordinal)) return null;
            t = t.Substring(0, opAt) + "\"op\":\"WRITE_PW\",\"write_op\":\"" + op + "\"" + t.Substring(opAt + marker.Length);
            // The final brace is removed so the pw99 member can be appended; a comma is added
            // unless the object is then empty, as in "{".
            t = t.Substring(0, t.Length - 1).TrimEnd();
            return t + (t.EndsWith("{", StringComparison.Ordinal) ? "" : ",")
                + "\"pw99\":{\"prewrite\":" + prewrite + (string.IsNullOrEmpty(live) ? "" : ",\"live\":" + live) + "}}";
        }

        /// <summary>The combined_99 object out of a response body: the LAST
        /// one, found by a string-aware brace-balance scan. Null when absent.</summary>
        internal static string PwCombinedOf(string raw)
        {
            // Takes the last "combined_99": occurrence, skips whitespace, and requires an object
            // there. The scan counts braces only outside strings, tracking backslash escapes, so
            // {"a":"}"} is returned whole. The object is returned with its braces; an object still
            // open at the end of the body yields null.
            if (string.IsNullOrEmpty(raw)) return null;
            int k = raw.LastIndexOf("\"combined_99\":", StringComparison.Ordinal);
            if (k < 0) return null;
            int i = k + "\"combined_99\":".Length;
            while (i < raw.Length && char.IsWhiteSpace(raw[i])) i++;
            if (i >= raw.Length || raw[i] != '{') return null;
            int depth = 0, start = i;
            bool inStr = false, esc = false;
            for (; i < raw.Length; i++)
            {
                char c = raw[i];
                if (inStr) { if (esc) esc = false; else if (c == '\\') esc = true; else if (c == '"') inStr = false; continue; }
                if (c == '"') { inStr = true; continue; }
                if (c == '{') depth++;
                else if (c == '}') { depth--; if (depth == 0) return raw.Substring(start, i - start + 1); }
            }
            return null;
        }

        /// <summary>
        /// Builds the combined result a caller sees after re-sends: the prewrite captured on the
        /// first bounced attempt paired with the final answer's live snapshot, tagged prewrite_from
        /// first_attempt. The final answer is kept unchanged when either input is empty or when it
        /// reports "held":true.
        /// </summary>
        private static string PwMergeFirst(string firstPrewrite, string finalCombined)
        {
            if (string.IsNullOrEmpty(firstPrewrite) || string.IsNullOrEmpty(finalCombined)) return finalCombined;
            if (finalCombined.IndexOf("\"held\":true", StringComparison.Ordinal) >= 0) return finalCombined;
            string live = AgentExecutorClient.JsonObjAfter(finalCombined, "live");
            return "{\"v\":1,\"prewrite\":" + firstPrewrite + (live != null ? ",\"live\":" + live : "") + ",\"prewrite_from\":\"first_attempt\"}";
        }

        // The cut-at-wake registry: which paths are registered, and under which kind.
        internal static string CutAtWakeKind(string path)
        {
            // Checked in the order exec, db, delete; a path matching none returns null and is
            // never registered.
            if (string.IsNullOrEmpty(path)) return null;
            if (path.IndexOf(CutAtWakePath, StringComparison.Ordinal) >= 0) return "exec";
            if (path.IndexOf(CutAtWakeDbPath, StringComparison.Ordinal) >= 0) return "db";
            if (path.IndexOf(CutAtWakeDeletePath, StringComparison.Ordinal) >= 0) return "delete";
            return null;
        }
        /// <summary>
        /// Read under the same lock the registry's writers use.
        /// </summary>
        internal static int InflightCount { get { lock (_inflight) { return _inflight.Count; } } }

        /// <summary>
        /// Returns null, and registers nothing, unless this thread enabled cut-at-wake and the path
        /// is registered. The op comes from the body's first "op" string, and DryRun is computed
        /// only for delete calls.
        /// </summary>
        private static InflightCall EnterInflight(string path, string body)
        {
            if (!AmbientCutAtWake) return null;
            string kind = CutAtWakeKind(path);
            if (kind == null) return null;
            string b = body ?? "";
            var call = new InflightCall(DateTime.UtcNow, _ExtractTopString(b, "op"), kind, kind == "delete" && TopDryRun(b));
            lock (_inflight) { _inflight.Add(call); }
            return call;
        }

        private static bool TopDryRun(string body)
        {
            int i = (body ?? "").IndexOf("\"dry_run\":", StringComparison.Ordinal);
            // Looks for the exact text "dry_run":true with no space after the colon; the offset 10
            // is the length of "dry_run": including its quotes. Any other spelling counts as not a
            // dry run.
            return i >= 0 && string.CompareOrdinal(body, i + 10, "true", 0, 4) == 0;
        }

        /// <summary>
        /// Always removes the call from the registry, and overwrites this thread's LastCutAtWake,
        /// clearing it when the answer was not a cut.
        /// </summary>
        private static void LeaveInflight(InflightCall call, ApiResponse resp)
        {
            if (call == null) return;
            lock (_inflight) { _inflight.Remove(call); }
            LastCutAtWake = resp != null && resp.CutAtWake ? call : null;
        }

        /// <summary>
        /// Marks, under the registry lock, every registered call that started strictly before
        /// resumedUtc and was not already marked, and returns the newly marked ones. Marking alone
        /// aborts nothing; Attach and AttachResponse abort at once if the mark came first, and
        /// AbortNow does it for calls already attached.
        /// </summary>
        internal static List<InflightCall> MarkCutStartedBefore(DateTime resumedUtc)
        {
            var cut = new List<InflightCall>();
            lock (_inflight)
            {
                foreach (InflightCall call in _inflight)
                {
                    if (call.StartedUtc < resumedUtc && call.MarkCut(resumedUtc)) cut.Add(call);
                }
            }
            return cut;
        }

        /// <summary>
        /// Overwrites whatever partial result the call had with a transport-error answer: status 0,
        /// TransportKind "unknown" because the request may already have reached the server, and
        /// CutAtWake set so LeaveInflight records the call.
        /// </summary>
        private static ApiResponse CutAnswer(ApiResponse resp, string method, string path, InflightCall call)
        {
            resp.HttpStatus = 0;
            resp.RawBody = "";
            resp.Ok = false;
            resp.Code = "";
            resp.Message = "";
            resp.TransportError = true;
            resp.TransportKind = "unknown";
            resp.TransportStatus = "RequestCanceled";
            resp.TransportErrorMessage = "the computer was asleep during this call: GalsaTra stopped waiting for it when the computer woke up";
            resp.CutAtWake = true;
            try { FO.Log("REMOTE API: cut at the wake-up " + method + " " + path + " op=" + call.Op + " started=" + call.StartedUtc.ToString("o") + " resumed=" + call.ResumedUtc.ToString("o")); } catch { }
            return resp;
        }

        /// <summary>
        /// The pre-write snapshot (and optional live snapshot) that PostJson embeds into the next
        /// combinable write; both are JSON object texts placed verbatim into the body.
        /// </summary>
        internal sealed class PwCtx
        {
            public string Prewrite;
            public string Live;
        }

        /// <summary>
        /// One registered in-flight call. The cut flag, resume time and attached request/response
        /// are guarded by _g because the wake handler and the sending thread touch them
        /// concurrently.
        /// </summary>
        internal sealed class InflightCall
        {
            internal readonly DateTime StartedUtc;
            internal readonly string Op;
            internal readonly string Kind;    // exec | db | delete
            internal readonly bool DryRun;    // delete dry-run
            private bool _cut;
            private DateTime _resumedUtc;
            private HttpWebRequest _req;
            private WebResponse _resp;
            private readonly object _g = new object();
            internal InflightCall(DateTime startedUtc, string op) : this(startedUtc, op, "exec", false) { }
            internal InflightCall(DateTime startedUtc, string op, string kind, bool dryRun)
            {
                StartedUtc = startedUtc; Op = op ?? ""; Kind = kind ?? "exec"; DryRun = dryRun;
            }
            internal bool Cut { get { lock (_g) { return _cut; } } }
            internal DateTime ResumedUtc { get { lock (_g) { return _resumedUtc; } } }
            /// <summary>
            /// If the call was marked before its request existed, the request is aborted as soon as
            /// it is attached, so a cut that lands early is not lost.
            /// </summary>
            internal void Attach(HttpWebRequest r)
            {
                bool abortNow;
                lock (_g) { _req = r; abortNow = _cut; }
                if (abortNow) AbortNow();
            }
            /// <summary>
            /// Same early-cut check for the response: closing it makes the body read in _SendRaw
            /// throw, which then becomes a cut answer.
            /// </summary>
            internal void AttachResponse(WebResponse r)
            {
                bool abortNow;
                lock (_g) { _resp = r; abortNow = _cut; }
                if (abortNow) AbortNow();
            }
            /// <summary>
            /// Only the first mark succeeds and records the resume time; later marks return false,
            /// so each call is counted once.
            /// </summary>
            internal bool MarkCut(DateTime resumedUtc)
            {
                lock (_g)
                {
                    if (_cut) return false;     // races: exactly one mark
                    _cut = true; _resumedUtc = resumedUtc; return true;
                }
            }
            /// <summary>
            /// The references are copied under the lock but aborted and closed outside it, and each
            /// step ignores its own exception.
            /// </summary>
            internal void AbortNow()
            {
                HttpWebRequest r; WebResponse p;
                lock (_g) { r = _req; p = _resp; }
                try { if (r != null) r.Abort(); } catch { }
                try { if (p != null) p.Close(); } catch { }
            }
        }
        /// <summary>
        /// Shared by all threads; every access locks the list itself.
        /// </summary>
        private static readonly List<InflightCall> _inflight = new List<InflightCall>();

        /// <summary>
        /// ACTIVITY plus the pacer read list, compared case-insensitively; null or empty is not
        /// read-only.
        /// </summary>
        internal static bool IsReadOnlyExecOp(string op)
        {
            string o = (op ?? "").ToUpperInvariant();
            return o == "ACTIVITY" || (o.Length > 0 && Array.IndexOf(PacerReadOps, o) >= 0);
        }

        /// <summary>
        /// Case-insensitive membership in DbReadOps; an empty op is never read-only.
        /// </summary>
        internal static bool IsReadOnlyDbOp(string op)
        {
            string o = (op ?? "").ToUpperInvariant();
            return o.Length > 0 && Array.IndexOf(DbReadOps, o) >= 0;
        }

        // Database ops that only read.
        internal static readonly string[] DbReadOps = new string[]
        {
            "QUERY", "TABLES", "DESCRIBE", "SCHEMA", "DATABASES", "CONNECTIONS", "PING",
        };

        /// <summary>Whether an answer is really the control plane's: a JSON object
        /// carrying an "ok" field. An HTML page from a firewall or hosting layer is
        /// not.</summary>
        public static bool IsControlPlaneAnswer(string body)
        {
            // A leading byte-order mark and whitespace are skipped. The test is textual: a body
            // starting with { that contains "ok" anywhere counts, while an HTML error page does
            // not.
            string t = (body ?? "").TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
            if (t.Length == 0 || t[0] != '{') return false;
            return t.IndexOf("\"ok\"", StringComparison.Ordinal) >= 0;
        }

        /// <summary>The diagnostic line a non-control-plane answer earns - naming the
        /// observed status + server. The class signal is the status, never the
        /// server string.</summary>
        public static string NotControlPlaneWhy(int httpStatus, string server)
        {
            // The server banner is trimmed and cut to 60 characters. A 429 gets the rate-limit
            // wording; every other status is reported as the site not being served.
            string s = (server ?? "").Trim();
            if (s.Length > 60) s = s.Substring(0, 60);
            string named = s == "" ? "" : " from " + s;
            if (httpStatus == 429)
                return "www.galsatra.example is rate-limiting this PC (HTTP 429" + named + "): GalsaTra waits before trying again";
            return "www.galsatra.example answers, but GalsaTra is not there - HTTP " + httpStatus + named + ": the hosting is not serving the GalsaTra site (the cloud is down, not your connection)";
        }

        /// <summary>
        /// DateTime.MinValue until the first control-plane answer.
        /// </summary>
        public static DateTime LastOkUtc { get { return _lastOkUtc; } }

        /// <summary>
        /// With no evidence either way the cloud counts as online; otherwise the newer of the two
        /// timestamps wins, and a tie counts as online.
        /// </summary>
        public static bool CloudOnline
        {
            get
            {
                if (_lastOkUtc == DateTime.MinValue && _lastFailUtc == DateTime.MinValue) return true;
                return _lastOkUtc >= _lastFailUtc;
            }
        }

        // Tri-state for banner logic: 0 unknown, +1 reachable, -1 hosted host down.
        public static int CloudReachOf(DateTime lastOkUtc, DateTime lastFailUtc)
        {
            // Same rule as CloudOnline, but no evidence gives 0 instead of online: for example ok
            // at 10:00 and fail at 10:05 gives -1.
            if (lastOkUtc == DateTime.MinValue && lastFailUtc == DateTime.MinValue) return 0;
            return (lastOkUtc >= lastFailUtc) ? 1 : -1;
        }

        /// <summary>
        /// Applies CloudReachOf to the current process-wide timestamps.
        /// </summary>
        public static int CloudReach
        {
            get { return CloudReachOf(_lastOkUtc, _lastFailUtc); }
        }

        /// <summary>POST with an explicit X-Install-Id install-identity header.</summary>
        public static ApiResponse PostJsonWithInstall(
            string path,
            string jsonBody,
            string bearer,
            string installIdHeader,
            int timeoutMs)
        {
            // Passing an install id here also keeps the request out of the screen-cache
            // conditional round in _Send.
            return _Send("POST", path, jsonBody, "application/json", bearer, installIdHeader, timeoutMs);
        }

        /// <summary>Session presence ("in" / "out") rides this one call as a header.
        /// The static is consumed inside _Send and cleared afterwards.</summary>
        [ThreadStatic]
        private static string _harvestPresence;
        public static ApiResponse PostJsonWithPresence(
            string path, string jsonBody, string bearer, string presence, int timeoutMs)
        {
            // The presence value lives in a thread-static field for this one call, and the finally
            // clears it even on an exception, so it never leaks into a later request on the
            // thread; both sends of a cache retry carry it.
            _harvestPresence = presence;
            try
            {
                return _Send("POST", path, jsonBody, "application/json", bearer, null, timeoutMs);
            }
            finally
            {
                _harvestPresence = null;
            }
        }

        /// <summary>
        /// Flow: fold a pending pre-write context into the write, send, re-mint a capability token
        /// once if it is refused, then for FTP exec calls absorb pacer and host-login 429s with
        /// bounded sleeps and re-sends, record the outcome, and finally store the combined
        /// pre-write result for TakePwCombined.
        /// </summary>
        public static ApiResponse PostJson(string path, string jsonBody, string bearer = null, int timeoutMs = DEFAULT_TIMEOUT_MS)
        {
            // A pending pw99 context turns the next combinable exec write into one
            // combined WRITE_PW request. A write that cannot be combined is refused -
            // it is never sent unprotected.
            bool pw99 = false;
            // The prewrite from the first attempt that bounced; the last re-send's own prewrite
            // may differ from it, so PwMergeFirst prefers this one.
            string pwFirstPrewrite = null;
            RemoteApi.PwCtx pwc = AmbientPw;
            // Only calls to the exec path take part; a context set before a non-combinable op
            // stays pending for a later write.
            if (pwc != null && path != null && path.IndexOf(CutAtWakePath, StringComparison.Ordinal) >= 0)
            {
                string w = _ExtractTopString(jsonBody ?? "", "op");
                if (Array.IndexOf(PwOps, w) >= 0)
                {
                    // Cleared before the rewrite is tried, so even a refused combination consumes
                    // the context and cannot be applied twice.
                    AmbientPw = null;          // one combined write consumes the context
                    _pwCombined = null;
                    string combo = PwBody(jsonBody, w, pwc.Prewrite, pwc.Live);
                    if (combo == null)
                    {
                        // Refused locally with a 501 answer and the unsupported marker, so a write
                        // that cannot be combined is never sent without its pre-write.
                        _pwCombined = "{\"unsupported\":true}";
                        return new ApiResponse { Ok = false, HttpStatus = 501, Code = "WRITE_COMBINED_UNSUPPORTED",
                            RawBody = "{\"ok\":false,\"code\":\"WRITE_COMBINED_UNSUPPORTED\",\"message\":\"The write could not be combined with the pre-write; nothing was sent.\"}" };
                    }
                    jsonBody = combo;
                    pw99 = true;
                }
            }
            // All later re-sends reuse this body, so a combined write stays combined on every
            // attempt.
            ApiResponse resp = _Send("POST", path, jsonBody, "application/json", bearer, null, timeoutMs);
            bool wasCapAuth = false;
            try
            {
                // A refused capability token is re-minted at most once; the fresh bearer is kept
                // for any pacer re-sends that follow.
                if (AgentCapability.IsCapabilityToken(bearer) && AgentCapability.IsCapabilityInvalid(resp))
                {
                    string fresh = AgentCapability.RemintAfterInvalid(bearer);
                    if (!string.IsNullOrEmpty(fresh))
                    {
                        bearer = fresh;
                        wasCapAuth = true;
                        resp = _Send("POST", path, jsonBody, "application/json", bearer, null, timeoutMs);
                    }
                }
            }
            catch { }
            if (wasCapAuth) { try { FO.Log("REMOTE API: capability re-minted once after 401 ERR_CAPABILITY_INVALID: " + path + " -> " + (resp != null ? resp.HttpStatus : 0)); } catch { } }
            // Every FTP exec op except ACTIVITY: absorb pacer bounces below the caller,
            // and one bounded re-send after a host-refused login.
            try
            {
                // ACTIVITY calls get neither pacer absorption nor an outcome record.
                if (path != null && path.IndexOf(CutAtWakePath, StringComparison.Ordinal) >= 0
                    && _ExtractTopString(jsonBody ?? "", "op") != "ACTIVITY")
                {
                    string execOp = _ExtractTopString(jsonBody ?? "", "op");
                    // For a combined write the budgets use the op it carries, so a WRITE_PW
                    // wrapping STOR_BATCH is treated as a batch write.
                    if (execOp == "WRITE_PW") execOp = _ExtractTopString(jsonBody ?? "", "write_op");
                    // bounce counts only pacer refusals, waited sums all sleeps, resent counts
                    // every repeat, and extraUsed and hostRetried hold the two one-time
                    // allowances.
                    int bounce = 0; int waited = 0; int resent = 0; bool extraUsed = false;
                    bool hostRetried = false;
                    // A sticky-back-off skip also reports 429 but carries TransportError, so the
                    // loop stops instead of spinning on answers that were never sent.
                    while (resp != null && resp.HttpStatus == 429 && !resp.TransportError)
                    {
                        string rb = resp.RawBody ?? "";
                        string reason = _ExtractTopString(rb, "reason");
                        // Any reason other than the two pacer reasons is eligible only for the
                        // single host-login re-send; any other refusal ends the loop with that
                        // answer.
                        if (reason != "ftp_login_pace_backoff" && reason != "ftp_login_lock_saturated")
                        {
                            if (hostRetried || !HostConcurrentRetry(reason, _ExtractTopString(rb, "other_login")))
                                break;
                            hostRetried = true;
                            try { FtpOutcomeLog.Record(execOp, resp.HttpStatus, _ExtractTopString(rb, "code"),
                                reason, _ExtractTopInt(rb, "retry_after_seconds", -1),
                                _ExtractTopString(rb, "other_login")); } catch { }
                            // The test hook, when set, receives the wait instead of the thread
                            // actually sleeping.
                            try { var hook = PacerSleepForTest; if (hook != null) hook(HostConcurrentWaitMs); else System.Threading.Thread.Sleep(HostConcurrentWaitMs); } catch { }
                            waited += HostConcurrentWaitMs;
                            try { FO.Log("REMOTE API: host refused the FTP login while another session was logged in - re-sending once: " + path); } catch { }
                            // The prewrite is taken from the bounced answer before the re-send
                            // replaces it.
                            if (pw99 && pwFirstPrewrite == null)
                                pwFirstPrewrite = AgentExecutorClient.JsonObjAfter(PwCombinedOf(resp != null ? resp.RawBody : null) ?? "", "prewrite");
                            resp = _Send("POST", path, jsonBody, "application/json", bearer, null, timeoutMs);
                            resent++;
                            continue;
                        }
                        // bounce is incremented before the budget check, so the first refusal is
                        // bounce 1.
                        int retryAfter = _ExtractTopInt(rb, "retry_after_seconds", -1);
                        int wait = PacerAbsorbWaitMs(execOp, ++bounce, retryAfter, waited, _ExtractTopString(rb, "other_login"));
                        // The batch allowance is used at most once and only after the normal
                        // budget refuses. Its wait is not counted against PacerOtherBudgetMs:
                        // STOR_BATCH with another login and retry_after 5 can spend 15750 ms on
                        // three bounces and then 5250 more.
                        if (wait < 0 && !extraUsed && PacerBatchExtraRetry(execOp, retryAfter, _ExtractTopString(rb, "other_login")))
                        { extraUsed = true; wait = PacerBatchExtraWaitMs(retryAfter); }
                        // A refused budget returns the latest 429 to the caller as it is.
                        if (wait < 0) break;
                        { try { FtpOutcomeLog.Record(execOp, resp.HttpStatus, _ExtractTopString(rb, "code"),
                            reason, retryAfter, _ExtractTopString(rb, "other_login")); } catch { } }
                        // Same sleep path as the host-login re-send, with the computed wait.
                        try { var hook = PacerSleepForTest; if (hook != null) hook(wait); else System.Threading.Thread.Sleep(wait); } catch { }
                        waited += wait;
                        // The log shows the server's seconds, not the padded wait.
                        try { FO.Log("REMOTE API: absorbed FTP pacer bounce #" + bounce + " (" + reason + ") wait=" + retryAfter + "s — re-sending: " + path); } catch { }
                        // Same first-attempt capture as in the host-login branch.
                        if (pw99 && pwFirstPrewrite == null)
                            pwFirstPrewrite = AgentExecutorClient.JsonObjAfter(PwCombinedOf(resp != null ? resp.RawBody : null) ?? "", "prewrite");
                        resp = _Send("POST", path, jsonBody, "application/json", bearer, null, timeoutMs);
                        resent++;
                    }
                    // Expose the absorbed re-sends so an eventual pacer 429 reports them.
                    if (resent > 0) resp = WithPacerRetries(resp, resent, waited);
                    // The final exec body is passed on once, after all re-sends.
                    try { if (resp != null) OtaReport.NoteRelayedExecResult(resp.RawBody); } catch { }
                    // One record per final FTP exec answer.
                    try { var fb = resp != null ? (resp.RawBody ?? "") : ""; FtpOutcomeLog.Record(_ExtractTopString(jsonBody ?? "", "op"),
                        resp != null ? resp.HttpStatus : 0, _ExtractTopString(fb, "code"),
                        _ExtractTopString(fb, "reason"), _ExtractTopInt(fb, "retry_after_seconds", -1),
                        _ExtractTopString(fb, "other_login")); } catch { }
                }
            }
            catch { }
            // Passive connection evidence at the same single boundary.
            try { ConnectionHealthStore.ObserveCall(path, jsonBody, resp != null ? resp.HttpStatus : 0,
                resp == null || resp.TransportError, resp != null ? resp.RawBody : ""); } catch { }
            // The relay outcome for the combined write, captured after the re-sends.
            if (pw99)
            {
                // ERR_OP_NOT_ALLOWED on the combined write stores the unsupported marker;
                // otherwise the last combined_99 is merged with the first attempt's prewrite. Any
                // exception leaves nothing for TakePwCombined.
                try
                {
                    string rx2 = resp != null ? (resp.RawBody ?? "") : "";
                    if (_ExtractTopString(rx2, "code") == "ERR_OP_NOT_ALLOWED")
                        _pwCombined = "{\"unsupported\":true}";
                    else
                        _pwCombined = PwMergeFirst(pwFirstPrewrite, PwCombinedOf(rx2));
                }
                catch { _pwCombined = null; }
            }
            // Failed transports come back as a response with TransportError set, never as an
            // exception.
            return resp;
        }

        /// <summary>NDJSON upload. Content-type is set to application/x-ndjson. Supply
        /// an installIdHeader only when the endpoint needs identity proof.</summary>
        public static ApiResponse PostNdjson(string path, string ndjsonBody, string bearer = null, string installIdHeader = null, int timeoutMs = LOGS_INGEST_TIMEOUT_MS)
        {
            // Defaults to the 30-second ingest timeout, since log uploads are larger than JSON
            // calls.
            return _Send("POST", path, ndjsonBody, "application/x-ndjson", bearer, installIdHeader, timeoutMs);
        }

        /// <summary>Process-lifetime call tally for REMOTE_API_RATE observability.
        /// Endpoint key = the request path minus the query string; counts reset each
        /// minute, and the line is emitted when the next minute starts.</summary>
        private static readonly object _rateLock = new object();
        /// <summary>
        /// These fields are reached only under _rateLock; the bucket is replaced, not cleared, when
        /// a window closes.
        /// </summary>
        private static Dictionary<string, int> _rateBucket = new Dictionary<string, int>();
        private static DateTime _rateWindowStart = DateTime.UtcNow;
        private static int _rateSkips = 0;
        /// <summary>
        /// Keys drop any query string and trailing slash, start at "/api/" when present and are
        /// capped at 48 characters, so "/agent/ftp/exec.php?x=1" counts as "/agent/ftp/exec.php".
        /// The line is written only when a call arrives after 60 seconds, so window_s can exceed 60
        /// after a quiet spell. A back-off skip is counted under its path and again under
        /// "(429-skip)".
        /// </summary>
        private static void _Tally(string path, bool skip)
        {
            try
            {
                string key;
                if (skip) key = "(429-skip)";
                else
                {
                    string p = (path ?? "").Split('?')[0].TrimEnd('/');
                    int api = p.IndexOf("/api/");
                    key = api >= 0 ? p.Substring(api) : p;
                    if (key.Length > 48) key = key.Substring(0, 48);
                }
                lock (_rateLock)
                {
                    if (skip) _rateSkips++;
                    int c; _rateBucket[key] = _rateBucket.TryGetValue(key, out c) ? c + 1 : 1;
                    if ((DateTime.UtcNow - _rateWindowStart).TotalSeconds >= 60)
                    {
                        int total = 0; var sb = new System.Text.StringBuilder();
                        foreach (var kv in _rateBucket) { total += kv.Value; sb.Append(' ').Append(kv.Key).Append('=').Append(kv.Value); }
                        try { AppLog.UI("REMOTE_API_RATE calls=" + total + " skips=" + _rateSkips
                            + " window_s=" + (int)(DateTime.UtcNow - _rateWindowStart).TotalSeconds
                            + " by_endpoint:" + sb); } catch { }
                        _rateBucket = new Dictionary<string, int>(); _rateSkips = 0; _rateWindowStart = DateTime.UtcNow;
                    }
                }
            }
            catch { }
        }

        // Conditional send: when the screen cache has a key for the request, the held
        // hash rides along; if the cache refuses the answer, the request is sent once
        // more with "none".
        private static ApiResponse _Send(
            string method,
            string path,
            string body,
            string contentType,
            string bearer,
            string installIdHeader,
            int timeoutMs)
        {
            // Only requests without an install id are offered to the screen cache. When the cache
            // refuses the first answer, the request is sent once more with "none" and that second
            // answer is returned whatever the cache then decides.
            string ifKey = (installIdHeader == null) ? CoreScreenCache.KeyOf(method, path, body, bearer) : null;
            if (ifKey != null)
            {
                string ifHash = CoreScreenCache.HashFor(ifKey);
                ApiResponse ifr = _SendRaw(method, path, body, contentType, bearer, installIdHeader, timeoutMs, ifHash);
                if (!CoreScreenCache.Accept(ifKey, ifHash, path, body, ifr))
                {
                    ifr = _SendRaw(method, path, body, contentType, bearer, installIdHeader, timeoutMs, "none");
                    CoreScreenCache.Accept(ifKey, "none", path, body, ifr);
                }
                return ifr;
            }
            return _SendRaw(method, path, body, contentType, bearer, installIdHeader, timeoutMs, null);
        }

        private static ApiResponse _SendRaw(
            string method,
            string path,
            string body,
            string contentType,
            string bearer,
            string installIdHeader,
            int timeoutMs,
            string ifHash)
        {
            // Sends one request and always returns an ApiResponse; every failure becomes
            // TransportError with a TransportKind instead of an exception.
            var resp = new ApiResponse();
            // A path without a leading slash gets one, so "agent/x" and "/agent/x" build the same
            // URL.
            string url = _baseUrl + (path.StartsWith("/") ? path : "/" + path);
            _Tally(path, false);
            try { AgentCapability.NoteOutgoing(path, bearer); } catch { }
            // While the sticky back-off is active nothing is sent. The answer is a synthesized 429
            // whose retry_after_seconds rounds up: 4500 ms remaining gives 5. The reachability
            // timestamps are not touched.
            if (Backoff429State.ShouldSkip())
            {
                long remainingMs = Backoff429State.GetRemainingMs();
                resp.TransportError = true;
                resp.TransportErrorMessage = "429_BACKOFF_ACTIVE remaining_ms=" + remainingMs;
                resp.TransportKind = "not_sent";   // nothing was emitted
                resp.HttpStatus = 429;
                resp.RawBody = "{\"ok\":false,\"code\":\"ERR_CLIENT_BACKOFF\",\"message\":\"GalsaTra is holding requests in a sticky back-off after the project host's web front rate-limited recent traffic (too many requests in a short window). Wait retry_after_seconds, then retry ONCE - do NOT hammer, each early retry can extend the back-off. Call write_status to read the remaining time.\",\"data\":{\"retry_after_seconds\":" + ((remainingMs / 1000) + 1) + ",\"transient\":true,\"reason\":\"client_sticky_backoff\"}}";
                _Tally("(429-skip)", true);
                try { FO.Log("REMOTE API: skipped " + method + " " + path + " (429 backoff " + remainingMs + "ms)"); } catch { }
                return resp;
            }
            // Test-only transports: no I/O.
            var tsT = TestTransportStatus;
            // Test transports bypass the cut registry, headers and back-off updates; a null body
            // stands for no answer and a returned body counts as reachable.
            if (tsT != null)
            {
                KeyValuePair<int, string> outcome;
                try { outcome = tsT(method, path, body); } catch { outcome = new KeyValuePair<int, string>(0, null); }
                if (outcome.Value == null) { resp.TransportError = true; resp.TransportKind = "not_sent"; resp.TransportErrorMessage = "test transport: no answer"; return resp; }
                resp.HttpStatus = outcome.Key;
                resp.RawBody = outcome.Value;
                _lastOkUtc = DateTime.UtcNow;
                _ParseEnvelope(resp);
                return resp;
            }
            var tsTest = TestTransport;
            if (tsTest != null)
            {
                string raw = null;
                try { raw = tsTest(method, path, body); } catch { raw = null; }
                if (raw == null) { resp.TransportError = true; resp.TransportKind = "not_sent"; resp.TransportErrorMessage = "test transport: no answer"; return resp; }
                resp.HttpStatus = 200;
                resp.RawBody = raw;
                _lastOkUtc = DateTime.UtcNow;
                _ParseEnvelope(resp);
                return resp;
            }
            // Registered before the request exists, so a wake that arrives during setup is still
            // caught by Attach.
            InflightCall cutCall = EnterInflight(path, body);   // cut-at-wake registry
            try
            {
                try
                {
                    // Adds TLS 1.2 to whatever protocols are already enabled rather than replacing
                    // them.
                    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                }
                catch { }

                // Attached right away so an earlier cut aborts the request before anything is
                // written.
                var req = (HttpWebRequest)WebRequest.Create(url);
                if (cutCall != null) cutCall.Attach(req);
                req.Method = method;
                // The same limit applies to connecting and to each read or write.
                req.Timeout = timeoutMs;
                req.ReadWriteTimeout = timeoutMs;
                req.UserAgent = _userAgent;
                req.Accept = "application/json";
                req.KeepAlive = true;
                // Redirects are not followed; a 3xx comes back as its own status and is judged
                // like any other answer.
                req.AllowAutoRedirect = false;
                req.AutomaticDecompression = DecompressionMethods.GZip;

                // The Authorization header is added only for a non-empty bearer.
                if (bearer != null && bearer.Length > 0)
                {
                    req.Headers["Authorization"] = "Bearer " + bearer;
                }

                // Correlation, identity and ambient context headers.
                try { string c = AmbientCorrelationId; if (!string.IsNullOrEmpty(c)) { req.Headers["X-GalsaTra-Correlation"] = c; } } catch { }
                // Each header source sits in its own try, so a failing provider drops only its own
                // header.
                try { string __w = Workstation.Id; if (!string.IsNullOrEmpty(__w)) { req.Headers["X-GalsaTra-Workstation"] = __w; } } catch { }
                try { string s2 = BridgeSession.Id; if (!string.IsNullOrEmpty(s2)) { req.Headers["X-GalsaTra-Session"] = s2; } } catch { }
                try { string __b = AmbientBatchId; if (!string.IsNullOrEmpty(__b)) { req.Headers["X-GalsaTra-Batch"] = __b; } } catch { }
                try { string __g = AmbientGrantId; if (!string.IsNullOrEmpty(__g)) { req.Headers["X-GalsaTra-Grant"] = __g; } } catch { }
                try { string __mv = AmbientMcpVersion; if (!string.IsNullOrEmpty(__mv)) req.Headers["X-Galsatra-Mcp-Version"] = __mv; } catch { }
                if (installIdHeader != null && installIdHeader.Length > 0)
                {
                    req.Headers["X-Install-Id"] = installIdHeader;
                }
                // Outcome cache: declare what result version we hold.
                if (!string.IsNullOrEmpty(ifHash))
                {
                    req.Headers["X-GalsaTra-If-Hash"] = ifHash;
                }
                if (!string.IsNullOrEmpty(_harvestPresence))
                    req.Headers["X-GalsaTra-Harvest-Presence"] = _harvestPresence;

                // UTF-8 bytes; a Content-Type is set only when there is a body, defaulting to
                // JSON.
                byte[] bodyBytes = body != null
                    ? Encoding.UTF8.GetBytes(body)
                    : null;
                if (bodyBytes != null)
                {
                    req.ContentType = contentType ?? "application/json";
                }

                // CoreHttp carries calls outside the cut-at-wake registry when enabled;
                // otherwise the body is written here and HttpWebRequest answers.
                bool useCoreHttp = cutCall == null && CoreHttp.Enabled;
                // On the CoreHttp path the bytes are handed to CoreHttp.Send instead of being
                // written here.
                if (bodyBytes != null && !useCoreHttp)
                {
                    req.ContentLength = bodyBytes.LongLength;
                    using (Stream stream = req.GetRequestStream())
                    {
                        stream.Write(bodyBytes, 0, bodyBytes.Length);
                    }
                }

                // Server banner and next-poll hint, filled by whichever path answers and read
                // further down.
                HttpWebResponse httpResp = null;
                string __coreSrv = "";
                string __coreNext = null;
                try
                {
                    if (useCoreHttp)
                    {
                        var __ca = CoreHttp.Send(req, bodyBytes, timeoutMs);
                        resp.HttpStatus = __ca.Status; resp.RawBody = __ca.Body;
                        __coreSrv = __ca.Server; __coreNext = __ca.NextPoll;
                        resp.Hash = __ca.Hash ?? "";
                    }
                    else
                    {
                        // Registered calls use the begin/end pair and others the blocking call;
                        // both return the response or throw.
                        httpResp = (HttpWebResponse)(cutCall != null
                            ? req.EndGetResponse(req.BeginGetResponse(null, null))
                            : req.GetResponse());
                    }
                }
                catch (WebException wex)
                {
                    // Some non-2xx statuses surface as WebException on .NET; the
                    // .Response object still carries the body.
                    httpResp = wex.Response as HttpWebResponse;
                    // A cut at wake-up is not a network fault.
                    if (httpResp == null && cutCall != null && cutCall.Cut) return CutAnswer(resp, method, path, cutCall);
                    // No response object at all means a transport failure; it is classified,
                    // counted as a reachability failure and returned.
                    if (httpResp == null)
                    {
                        resp.TransportError = true;
                        resp.TransportErrorMessage = wex.Message;
                        resp.TransportKind = TransportKindOf(wex);
                        try { resp.TransportStatus = wex.Status.ToString(); } catch { }
                        _lastFailUtc = DateTime.UtcNow;
                        try { _lastFailWhy = resp.Describe(); } catch { }
                        FO.Log("REMOTE API: transport error " + method + " " + path + " → " + wex.Message);
                        return resp;
                    }
                }

                // If a cut came first, attaching closes the response, so the body read below
                // throws and ends as a cut answer.
                if (cutCall != null) cutCall.AttachResponse(httpResp);
                    // A response obtained from a WebException is read the same way as a normal
                    // one.
                    if (httpResp != null)
                    {
                    using (httpResp)
                    {
                        resp.HttpStatus = (int)httpResp.StatusCode;
                        // Harvest the server's next-poll hint.
                        try { __coreNext = httpResp.Headers != null ? httpResp.Headers["X-SN-Next-Poll-Min-Seconds"] : null; } catch { }
                        // Capture the server banner so a non-control-plane answer names its layer.
                        try { __coreSrv = httpResp.Headers != null ? (httpResp.Headers["Server"] ?? "") : ""; } catch { }
                        using (Stream s = httpResp.GetResponseStream())
                        using (var reader = new StreamReader(s, Encoding.UTF8))
                        {
                            // The whole body is read as UTF-8 into RawBody.
                            resp.RawBody = reader.ReadToEnd();
                        }
                    }
                }

                // Reachability mirrors "the control plane answered".
                if (IsControlPlaneAnswer(resp.RawBody))
                {
                    // Any control-plane answer, even ok:false or a 4xx, counts as reachable and
                    // clears the failure reason.
                    _lastOkUtc = DateTime.UtcNow;
                    _lastFailWhy = "";
                }
                else if (resp.HttpStatus < 200 || resp.HttpStatus >= 300)
                {
                    // A 2xx that is not the control plane's leaves both timestamps unchanged.
                    _lastFailUtc = DateTime.UtcNow;
                    _lastFailWhy = NotControlPlaneWhy(resp.HttpStatus, __coreSrv);
                    try { FO.Log("REMOTE API: not the control plane " + method + " " + path + " → HTTP " + resp.HttpStatus + " " + __coreSrv); } catch { }
                }

                // A 429 puts THIS PC in the sticky client-side back-off, unless it is an
                // app-level 429 carrying the GalsaTra envelope.
                if (resp.HttpStatus == 429)
                {
                    // A 429 carrying "ok" plus "code", "error" or "retry_after" is a per-op
                    // refusal and leaves the global back-off alone; any other 429 trips it.
                    string rb = resp.RawBody ?? "";
                    if (rb.IndexOf("\"ok\"", StringComparison.Ordinal) >= 0
                        && (rb.IndexOf("\"code\"", StringComparison.Ordinal) >= 0
                            || rb.IndexOf("\"error\"", StringComparison.Ordinal) >= 0
                            || rb.IndexOf("retry_after", StringComparison.Ordinal) >= 0))
                    {
                        // App-level 429 (quota / lock / per-op pace) - keeps the global
                        // client back-off off.
                        try { FO.Log("REMOTE API: app-level 429 (per-op pace, NOT tripping global backoff) " + method + " " + path); } catch { }
                    }
                    else
                        Backoff429State.Hit429();
                }
                else if (resp.HttpStatus >= 200 && resp.HttpStatus < 300)
                {
                    // Any 2xx resets the back-off, whether or not the body is the control plane's.
                    Backoff429State.Reset();
                }

                // A served poll hint within range is passed to the back-off state.
                try
                {
                    // Only a positive whole-second hint of at most 1800 is applied; anything else
                    // is ignored.
                    string hdr = __coreNext;
                    int hintS;
                    if (!string.IsNullOrEmpty(hdr)
                        && int.TryParse(hdr, out hintS)
                        && hintS > 0 && hintS <= 1800)
                        Backoff429State.ApplyServerHint(hintS);
                }
                catch { }

                // A non-2xx answer from another layer becomes a transport error: its status moves
                // to HostHttpStatus and HttpStatus becomes 0. A non-envelope 429 keeps its status
                // and goes on to envelope parsing, with Ok left unset.
                if (!IsControlPlaneAnswer(resp.RawBody))
{
                    if (resp.HttpStatus < 200 || resp.HttpStatus >= 300)
                    {
                        if (resp.HttpStatus == 429) { }
                        else
                        {
                            resp.HostHttpStatus = resp.HttpStatus;
                            resp.HostServer = __coreSrv ?? "";
                            resp.TransportError = true;
                            resp.TransportKind = "not_control_plane";
                            resp.TransportStatus = "NotControlPlane";
                            resp.TransportErrorMessage = "HTTP " + resp.HttpStatus + (string.IsNullOrEmpty(__coreSrv) ? "" : " from " + __coreSrv);
                            resp.HttpStatus = 0;
                            return resp;
                        }
                    }
                }
                // A 2xx body that is not the control plane's also reaches here; an empty one
                // becomes an empty_body transport error.
                _ParseEnvelope(resp);
                return resp;
            }
            catch (Exception ex)
            {
                // A cut call reports the cut rather than the exception that the abort caused.
                if (cutCall != null && cutCall.Cut) return CutAnswer(resp, method, path, cutCall);
                resp.TransportError = true;
                resp.TransportErrorMessage = ex.Message;
                WebException wex2 = ex as WebException;
                // A WebException is classified only when no status and no kind were recorded yet;
                // anything still unclassified is "unknown".
                if (wex2 != null && resp.HttpStatus == 0 && resp.TransportKind == "")
                {
                    resp.TransportKind = TransportKindOf(wex2);
                    try { resp.TransportStatus = wex2.Status.ToString(); } catch { }
                }
                if (resp.TransportKind == "") resp.TransportKind = "unknown";
                _lastFailUtc = DateTime.UtcNow;
                try { _lastFailWhy = resp.Describe(); } catch { }
                FO.Log("REMOTE API: exception " + method + " " + path + " → " + ex.Message);
                return resp;
            }
            finally
            {
                // Runs on every exit, including the early returns, so a registered call never
                // stays in the registry.
                LeaveInflight(cutCall, resp);
            }
        }

        /// <summary>Classify a WebExceptionStatus as nothing-emitted (not_sent)
        /// versus everything else (unknown - the send may have happened).</summary>
        internal static string TransportKindOf(WebExceptionStatus s)
        {
            // These failures happen before the request can reach the server, so a caller may
            // resend; everything else is "unknown" because the server may have received it.
            switch (s)
            {
                case WebExceptionStatus.NameResolutionFailure:
                case WebExceptionStatus.ProxyNameResolutionFailure:
                case WebExceptionStatus.ConnectFailure:
                case WebExceptionStatus.TrustFailure:
                case WebExceptionStatus.SecureChannelFailure:
                    return "not_sent";
                default:
                    return "unknown";
            }
        }

        /// <summary>WebException overload: also descends the InnerException chain to
        /// the SocketException, whose refused/unresolved codes mean nothing was sent.</summary>
        internal static string TransportKindOf(WebException wex)
        {
            // After the status check, the first SocketException in the inner chain decides:
            // refused or unresolved means not sent, any other socket code means unknown.
            if (wex == null) return "unknown";
            if (TransportKindOf(wex.Status) == "not_sent") return "not_sent";
            for (Exception e = wex.InnerException; e != null; e = e.InnerException)
            {
                System.Net.Sockets.SocketException se = e as System.Net.Sockets.SocketException;
                if (se != null)
                {
                    switch (se.SocketErrorCode)
                    {
                        case System.Net.Sockets.SocketError.ConnectionRefused:
                        case System.Net.Sockets.SocketError.HostNotFound:
                        case System.Net.Sockets.SocketError.NoData:
                        case System.Net.Sockets.SocketError.TryAgain:
                        case System.Net.Sockets.SocketError.NoRecovery:
                            return "not_sent";
                        default:
                            return "unknown";
                    }
                }
            }
            return "unknown";
        }

        /// <summary>Read the {ok, code, message} envelope out of the raw body
        /// without a full JSON parser.</summary>
        private static void _ParseEnvelope(ApiResponse resp)
        {
            // Ok is true only when the literal true follows the first "ok" key after optional
            // spaces or tabs; anything else, including "TRUE" or a missing key, leaves Ok unset.
            // Code and message are the first string values under those keys.
            string raw = resp.RawBody ?? "";
            if (raw.Length == 0)
            {
                resp.TransportError = true;
                resp.TransportErrorMessage = "empty response body";
                resp.TransportKind = "empty_body";
                return;
            }

            int okIdx = raw.IndexOf("\"ok\"", StringComparison.Ordinal);
            if (okIdx >= 0)
            {
                int colon = raw.IndexOf(':', okIdx);
                if (colon > 0)
                {
                    int p = colon + 1;
                    // skip whitespace
                    while (p < raw.Length && (raw[p] == ' ' || raw[p] == '\t')) p++;
                    if (p + 4 <= raw.Length && raw.Substring(p, 4) == "true") resp.Ok = true;
                }
            }

            resp.Code    = _ExtractTopString(raw, "code");
            resp.Message = _ExtractTopString(raw, "message");
        }

        /// <summary>Make pacer absorption visible. Only a 429 whose body says a
        /// pacer refused the op may carry the resend trace, added as leading fields.</summary>
        internal static ApiResponse WithPacerRetries(ApiResponse r, int resent, int waitedMs)
        {
            // Only a non-transport 429 with a pacer reason whose body is an object gets the trace,
            // and only once. Example: resent 2 and waited 4500 turn {"ok":false,...} into
            // {"galsatra_resent":2,"galsatra_waited_ms":4500,"ok":false,...}; an empty {} gets no
            // comma.
            if (r == null || resent <= 0 || r.HttpStatus != 429 || r.TransportError) return r;
            string body = r.RawBody ?? "";
            string reason = _ExtractTopString(body, "reason");
            if (reason != "ftp_login_pace_backoff" && reason != "ftp_login_lock_saturated") return r;
            string t = body.TrimStart();
            if (!t.StartsWith("{", StringComparison.Ordinal)) return r;
            if (t.IndexOf("\"galsatra_resent\"", StringComparison.Ordinal) >= 0) return r;
            string rest = t.Substring(1).TrimStart();
            r.RawBody = "{\"galsatra_resent\":" + resent + ",\"galsatra_waited_ms\":" + Math.Max(0, waitedMs)
                + (rest.StartsWith("}", StringComparison.Ordinal) ? "" : ",") + rest;
            return r;
        }

        // Lightweight extractor for the first "key":"value"; returns "" if absent or
        // unterminated.
        private static string _ExtractTopString(string raw, string key)
        {
            // Matches the first "key":" anywhere in the text, nested or not, with no space allowed
            // after the colon. \" \\ \n \t \/ and \uXXXX are decoded; any other escape keeps its
            // backslash and the following character is appended on the next pass. A missing key or
            // an unterminated value gives "".
            string sig = "\"" + key + "\":\"";
            int start = raw.IndexOf(sig, StringComparison.Ordinal);
            if (start < 0) return "";
            int v = start + sig.Length;
            // Scan for the closing unescaped quote.
            var sb = new System.Text.StringBuilder();
            for (int i = v; i < raw.Length; i++)
            {
                char ch = raw[i];
                if (ch == '\\' && i + 1 < raw.Length)
                {
                    char nx = raw[i + 1];
                    if (nx == '"')  { sb.Append('"');  i++; continue; }
                    if (nx == '\\') { sb.Append('\\'); i++; continue; }
                    if (nx == 'n')  { sb.Append('\n'); i++; continue; }
                    if (nx == 't')  { sb.Append('\t'); i++; continue; }
                    if (nx == '/')  { sb.Append('/');  i++; continue; }
                    if (nx == 'u' && MiniJson.Hex4(raw, i + 2, out char hex)) { sb.Append(hex); i += 5; continue; }
                    sb.Append(ch);
                    continue;
                }
                if (ch == '"') return sb.ToString();
                sb.Append(ch);
            }
            return "";
        }

        /// <summary>Integer sibling of _ExtractTopString for numeric envelope
        /// fields such as retry_after_seconds.</summary>
        private static int _ExtractTopInt(string raw, string key, int def)
        {
            try
            {
                // Spaces or tabs after the colon and a leading minus are allowed; a value that
                // does not start with a digit, such as null or a quoted number, gives def. For
                // example "retry_after_seconds": 3 yields 3.
                string sig = "\"" + key + "\":";
                int i = raw.IndexOf(sig, StringComparison.Ordinal);
                if (i < 0) return def;
                int p = i + sig.Length;
                while (p < raw.Length && (raw[p] == ' ' || raw[p] == '\t')) p++;
                bool neg = false;
                if (p < raw.Length && raw[p] == '-') { neg = true; p++; }
                int n = 0; bool any = false;
                while (p < raw.Length && raw[p] >= '0' && raw[p] <= '9')
                {
                    n = n * 10 + (raw[p] - '0'); p++; any = true;
                }
                if (!any) return def;
                return neg ? -n : n;
            }
            catch { return def; }
        }
    }
}
