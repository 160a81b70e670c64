/*
 * Forwards an agent's tool calls from this MCP child to the running desktop GUI and shapes the
 * answers, with helpers for grant persistence, splitting long posts, the policy gate and version
 * probing. SaveGrants writes grants held in the shared session registry to per-grant state
 * files, and RestoreGrant brings them back; both depend on the persistence and
 * policy-acknowledged flags. Forward finds the GUI through DiscoverGuiControl and runs the
 * blocking HTTP exchange on a worker thread while WaitForBridge pings the bridge. It turns
 * silence, timeouts and busy 503 answers into one retry or a structured JSON answer. SplitPost
 * cuts an oversized post with SplitBody and sends each numbered part back through the tool
 * handler, stopping at the first failure. The version helpers compare file versions numerically
 * and answer null or false whenever they cannot tell.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace GalsaTra
{
    internal static partial class AgentMcpServer
    {
        // Throttle of re-saving a held grant while it is used - including the LIVE
        // ONE, whose in-registry lastSeen the beat already touches a few seconds
        // apart: an eternal session must not write its file to disk on every call.
        // (_grantTouchedAt is declared once, in AgentMcpServer.SharedState.cs.)
        /// <summary>
        /// Writes every well-formed grant in the registry to its state file. Without force it
        /// returns early while the last save is more recent than TouchEvery, so frequent calls
        /// cost at most one disk pass per interval. The throttle stamp is shared by all grants, not
        /// kept per grant.
        /// </summary>
        private static void SaveGrants(bool force)
        {
            // Nothing is persisted unless persistence is on and the policy has been acknowledged.
            // RestoreGrant refuses files that were never acknowledged, so this keeps the two in
            // step.
            if (!_convPersist || !_policyAcked) return;
            try
            {
                if (!force && DateTime.UtcNow - _grantTouchedAt < TouchEvery) return;
                var list = new List<McpSess>();
                // Takes a snapshot of the sessions under the lock, so the file writes below happen
                // without holding _sessLock.
                lock (_sessLock) { foreach (var s in _sessioni.Values) list.Add(s); }
                DateTime now = DateTime.UtcNow;
                foreach (var x in list)
                {
                    // Only IDs of the form agt_ followed by 32 lowercase hex digits are saved.
                    // Sessions with no grant or a malformed one are skipped, and a null LocalGrant
                    // is tested as an empty string.
                    if (Regex.IsMatch(x.LocalGrant ?? "", "^agt_[0-9a-f]{32}$"))
                        McpConversation.Save(GrantKey(x.LocalGrant), GrantStateJson(
                            x.LocalGrant, x.ServerId, x.Project, x.Opened, x.Talk, now));
                }
                // The stamp moves forward even when no session qualified, so the next unforced
                // call still waits out the full interval.
                _grantTouchedAt = now;
            }
            catch (Exception e) { McpDiag.Ex("grant-save", e); }
        }

        /// <summary>Brings a held grant back into the in-memory registry when a call
        /// arrives and it was not there: across an MCP-server restart
        /// (_convPersist) or an idle eviction. policy_acked is restored TOO: the
        /// client has no signal of the restart (keep-across-restart exists so the
        /// same conversation does not pay the policy twice), so acknowledging
        /// again would make Codex force-close its tool set - more stale-looking.
        /// LastLive = NOW, not the persisted one: the client demonstrated itself
        /// alive by this very call (else how would it know the grant id), and that
        /// same call carries the beat. Returns false when the state file is absent,
        /// corrupt, never policy-acknowledged, or already handed onward.</summary>
        internal static bool RestoreGrant(string gid)
        {
            // Any exception while loading or parsing is logged and reported as false, so a bad
            // state file never fails the incoming call.
            try
            {
                // Restore is possible only with persistence on and a grant-shaped ID. A null gid
                // is matched as an empty string and rejected.
                if (!_convPersist || !Regex.IsMatch(gid ?? "", "^agt_[0-9a-f]{32}$")) return false;
                if (ReplacedBy(gid) != null) return false; // not this one's any more
                // The state file's own TTL decides whether it can still be loaded.
                string raw = McpConversation.Load(GrantKey(gid), DateTime.UtcNow);
                // A missing or expired file yields a null raw, and null short-circuits the parse,
                // so both cases reach the false return below.
                Dictionary<string, object?>? o = raw == null ? null : MiniJson.ParseObject(raw);
                // The file must name this same grant under "local". A state file that holds some
                // other grant is never adopted under this key.
                if (o == null || MiniJson.Str(o, "local") != gid) return false;
                bool wasAcked = o.TryGetValue("policy_acked", out object? pa) && pa is bool && (bool)pa;
                // A grant that was never policy-acknowledged has NO business being
                // restorable: acknowledging first is the whole point.
                if (!wasAcked) return false;
                // A server ID that is not grant-shaped is blanked rather than rejected, so the
                // local grant is still restored without it.
                string srv = MiniJson.Str(o, "server");
                if (srv != "" && !Regex.IsMatch(srv, "^agt_[0-9a-f]{32}$")) srv = "";
                DateTime opened;
                // The opening time is read as UTC in the invariant culture. If it is unreadable,
                // the restore time stands in, so Opened is never left unset.
                if (!DateTime.TryParse(MiniJson.Str(o, "opened_utc"), CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out opened))
                    opened = DateTime.UtcNow;
                bool talk = o.TryGetValue("talk", out object? tk) && tk is bool && (bool)tk;
                string proj = MiniJson.Str(o, "project");
                // If another call restored or opened the same grant meanwhile, the entry already
                // present is kept and not overwritten with file data.
                lock (_sessLock)
                {
                    if (!_sessioni.ContainsKey(gid))
                        _sessioni[gid] = new McpSess
                        { LocalGrant = gid, ServerId = srv, Project = proj, Opened = opened,
                          LastLive = DateTime.UtcNow, Talk = talk };
                }
                // Captured before the flags are forced on, so the log line can tell a restore into
                // an already-acknowledged process from one into a fresh restart.
                bool wasAcked2 = _policyAcked;
                // Setting both flags on the whole process means the policy gate is not shown again
                // in this conversation after a restart.
                _policyAcked = true; _policyServed = true;
                McpDiag.Log("conversation: session " + gid.Substring(0, ContinueMaxRounds) +
                    "... restored from its grant state after an MCP restart (policy_acked was " +
                    wasAcked2 + ")");
                // Returns true whether this call added the session or it was already there; either
                // way the registry now holds it.
                WorkloadSessionsChanged();
                return true;
            }
            catch (Exception e) { McpDiag.Ex("grant-restore", e); return false; }
        }

        /// <summary>331.3 - tests: drop a grant from THIS agent's memory (the state
        /// of a reconnected MCP child) and report whether it is a session of this
        /// agent - exactly what SessFor + the restore path do on a call.</summary>
        internal static void ForgetSessionForTest(string gid) { ForgetSession(gid); }
        /// <summary>
        /// Wraps the grant ID, escaped with JEsc, in a minimal tools/call envelope with
        /// arguments.grant_id, so SessFor resolves it exactly as it would a real call.
        /// </summary>
        internal static bool IsSessionOfThisAgentForTest(string gid)
        { return SessFor("{\"params\":{\"arguments\":{\"grant_id\":\"" + JEsc(gid) + "\"}}}") != null; }
        /// <summary>Expires the cached liveness beat so the next call beats for
        /// REAL: tests of the lost-session landing do not sleep 60 s between calls
        /// to let the TTL run out on its own.</summary>
        internal static void MakeLiveDueForTest(string gid)
        {
            // Matches on either the local grant or the server ID. MinValue makes any liveness age
            // check see the beat as long overdue.
            lock (_sessLock)
                foreach (McpSess s in _sessioni.Values)
                    if (s.LocalGrant == gid || s.ServerId == gid) s.LastLive = DateTime.MinValue;
        }

        /// <summary>
        /// Sends one HTTP request to the GUI control endpoint and returns the response body. ok
        /// reports success as judged by ForwardSucceeded, and _lastForwardStatus holds the HTTP
        /// status, or 0 when none was obtained. When no HTTP status comes back, the body is a
        /// structured JSON answer built here, not an exception. Other failures are thrown.
        /// </summary>
        private static string Forward(string httpMethod, string path, string? body, out bool ok)
        {
            ok = false;
            // Reset up front so a thrown or synthesized outcome never leaves the previous call's
            // status visible.
            _lastForwardStatus = 0;
            // One retry on busy: when the GUI answers 503 with RETRY_LATER or a
            // bridge restart, the MCP client would see a failed call. Back off a
            // little and repeat - a busy operation is transient.
            // Tests inject a fake forwarder (no real GUI needed).
            for (int attempt = 0; attempt < 2; attempt++)
            {
                // Read into a local once, so a hook cleared by another thread mid-attempt cannot
                // change the path taken.
                var hook = ForwardHookForTest;
                if (hook != null)
                {
                    var r = hook(httpMethod, path, body);
                    _lastForwardStatus = r.Key;
                    if (SessionSecondsLeftForTest != 0) _lastSessionSecondsLeft = SessionSecondsLeftForTest - 1;
                    if (SessionAtHardCapForTest) _lastSessionAtHardCap = true;
                    string hb = r.Value ?? "";
                    // The same busy signals as the real path, but the test path retries with no
                    // sleep. Only the first attempt retries, so a second busy answer is returned
                    // as is.
                    if (attempt == 0 && r.Key == 503 &&
                        (hb.IndexOf("RETRY_LATER", StringComparison.Ordinal) >= 0 ||
                         hb.IndexOf("bridge_restart", StringComparison.OrdinalIgnoreCase) >= 0))
                    { continue; } // test path: retried at once
                    ok = ForwardSucceeded(r.Key, r.Value); return r.Value;
                }
                int port; string? tok;
                // With no endpoint, or a port of 0, there is nothing to send to, and the caller
                // gets an exception, not a JSON answer.
                if (!DiscoverGuiControl(out port, out tok) || port == 0) throw new Exception("GalsaTra control endpoint not found");
                if (_bridgeSilentThisCall)
                {
                    // A silent bridge was already met on this call: a second wait
                    // would hang too, so answer now - but say the truth in
                    // STRUCTURED form (a bare 503 string is what models misread as
                    // "Gemini is down"). No PING here by design.
                    ok = false; _lastForwardStatus = 0;
                    // Elapsed time is reported as 0 because this call did not wait at all. The
                    // last argument is whether DbReadOp returns something for this path and
                    // body.
                    return BridgeNotRespondingJson(path, 0, PingMissesMax,
                        AgentMcpDati.DbReadOp(path, body) != null);
                }
                // The wait is computed HERE from the call's deadline, so the client
                // never has to estimate it; _fwdCapMs, when set, caps the forward's
                // silence (the work itself goes on and is polled).
                int timeoutMs = ForwardTimeoutFor(path, DateTime.UtcNow, _callDeadlineUtc);
                // Example: if the deadline leaves 90000 ms and _fwdCapMs is 20000, both the
                // connect and the read timeouts become 20000.
                if (_fwdCapMs > 0 && timeoutMs > _fwdCapMs) timeoutMs = _fwdCapMs;
                var req = LoopbackRequest("http://127.0.0.1:" + port + path);
                req.Method = httpMethod;
                req.Timeout = timeoutMs;
                req.ReadWriteTimeout = timeoutMs;
                var sentAt = DateTime.UtcNow;      // handed to a transport open call
                var bridgeSent = false;
                req.Headers["Authorization"] = "Bearer " + tok;
                // Declares the version this MCP child was built with, so the GUI can
                // compare it with its own. Absent header = an older child.
                try { req.Headers["X-Galsatra-Mcp-Version"] = Assembly.GetExecutingAssembly().GetName().Version.ToString(); } catch { }
                // Stays null for calls without a body, so no content type or length is set and the
                // worker skips the send step.
                byte[]? bytes = null;
                if (body != null)
                {
                    req.ContentType = "application/json; charset=utf-8";
                    bytes = Encoding.UTF8.GetBytes(body);
                    req.ContentLength = bytes.Length;
                }
                Exception? err = null;
                try
                {
                    // Transport - send the body, start GetResponse, read the body -
                    // all BLOCKING, on a background thread this Thread WAITS on
                    // (one place to wait, same success path).
                    HttpWebResponse? fResp = null; Exception? fErr = null; string? fBody = null; bool fSent = false;
                    // The event is set in the worker's finally, so the waiting thread wakes on
                    // success and on failure alike.
                    var fatto = new ManualResetEvent(false);
                    var worker = new Thread(() =>
                    {
                        try
                        {
                            if (bytes != null)
                            {
                                using (Stream s = req.GetRequestStream()) { s.Write(bytes, 0, bytes.Length); }
                                fSent = true;
                            }
                            fResp = (HttpWebResponse)req.GetResponse();
                            using (var rd = new StreamReader(fResp.GetResponseStream())) fBody = rd.ReadToEnd();
                        }
                        catch (Exception e) { fErr = e; }
                        finally { try { fatto.Set(); } catch { } }
                    }) { IsBackground = true, Name = "mcp-forward" };
                    // The worker is a background thread, so one still blocked in I/O never keeps
                    // the process alive.
                    worker.Start();
                    var forwardStart = DateTime.UtcNow;
                    int missesUsed;
                    int pPort = port; string? pTok = tok;
                    // Liveness instead of a blind wait: a dead bridge answers silence
                    // to pings TOO, and that is what ends the wait at
                    // PingMissesMax x PingEveryMs.
                    var wwait = WaitForBridge(
                        ms => fatto.WaitOne(ms),
                        () => PingBridge(pPort, pTok),
                        timeoutMs, PingEveryMs, PingMissesMax, () => DateTime.UtcNow, out missesUsed);
                    bridgeSent = fSent;   // whether the body had left when the wait ended
                    // Answered means the worker finished, with a response or with an exception.
                    // Every other outcome is handled here without touching fResp or fErr.
                    if (wwait != BridgeWait.Answered)
                    {
                        // Aborting unblocks the worker's pending I/O. The 2 s wait lets it reach
                        // its finally before this thread moves on.
                        try { req.Abort(); } catch { }
                        try { fatto.WaitOne(2000); } catch { }
                        ok = false; _lastForwardStatus = 0;
                        int spentSec = (int)(DateTime.UtcNow - forwardStart).TotalSeconds;
                        McpDiag.Log("forward " + path + ": " +
                            (wwait == BridgeWait.Silent ? "bridge not serving requests (ping silent)" : "no answer within " + (timeoutMs / 1000) + " s") +
                            " after " + spentSec + " s" +
                            (wwait == BridgeWait.TimedOut ? " (" + missesUsed + " pings answered)" : ""));
                        // Order of the answers: a silent bridge first, then a database read with
                        // no answer, then a bridge that answers pings but is stuck, and finally a
                        // generic outcome-unknown timeout.
                        if (wwait == BridgeWait.Silent)
                        {
                            // Marks the call, so any further forward in the same call returns at
                            // once instead of waiting on the same bridge again.
                            _bridgeSilentThisCall = true;
                            return BridgeNotRespondingJson(path, spentSec, PingMissesMax,
                                AgentMcpDati.DbReadOp(path, body) != null);
                        }
                        string noAns = AgentMcpDati.DbReadNoAnswer(path, body, timeoutMs / 1000, null);
                        if (noAns != null)
                        {
                            _bridgeSilentThisCall = true;
                            return noAns;
                        }
                        // Pings were answered yet the call stayed stuck: report the
                        // stuck bridge with the same discipline.
                        if (BridgeStuck(path, missesUsed))
                        {
                            _bridgeSilentThisCall = true;
                            return BridgeStuckJson(path, spentSec, missesUsed);
                        }
                        // The only timeout path that does not mark the call silent, so a later
                        // forward in the same call still tries the bridge.
                        return OutcomeUnknownJsonAfter(path, "Timeout", timeoutMs);
                    }
                    // A WebException thrown here lands in the handler below, where HTTP status and
                    // wire status are sorted out. An error held in err is rethrown after the try
                    // and skips that handler.
                    if (fErr != null)
                    {
                        if (bytes != null && !fSent) err = fErr;   // failed before the body left: a plain error
                        else throw fErr;                            // after the send: fails ambiguous
                    }
                    if (err == null)
                    {
                        // The response the worker opened is disposed here, after its body was
                        // already read into fBody.
                        using (var resp = fResp!)
                        {
                            // Session headers are captured from every answered response, success
                            // or not, before the status is judged.
                            _lastSessionSecondsLeft = SessionSecondsFrom(resp);
                            _lastSessionAtHardCap = SessionHardCapFrom(resp);
                            string responseBody = fBody ?? "";
                            _lastForwardStatus = (int)resp.StatusCode;
                            ok = ForwardSucceeded(_lastForwardStatus, responseBody);
                            return responseBody;
                        }
                    }
                }
                catch (WebException we)
                {
                    // The request's WebException carries the response for HTTP error statuses;
                    // with no response it was a wire failure.
                    var resp = we.Response as HttpWebResponse;
                    if (resp != null)
                    {
                        string respBody;
                        using (var rd = new StreamReader(resp.GetResponseStream())) respBody = rd.ReadToEnd();
                        var code = resp.StatusCode;
                        _lastForwardStatus = (int)code;
                        _lastSessionSecondsLeft = SessionSecondsFrom(resp);
                        _lastSessionAtHardCap = SessionHardCapFrom(resp);
                        // Busy means exactly a 503 whose body contains RETRY_LATER
                        // (case-sensitive) or bridge_restart (any case). Any other error status is
                        // returned as-is with ok false.
                        bool transient = code == HttpStatusCode.ServiceUnavailable &&
                            respBody != null && (respBody.IndexOf("RETRY_LATER", StringComparison.Ordinal) >= 0 ||
                                                 respBody.IndexOf("bridge_restart", StringComparison.OrdinalIgnoreCase) >= 0);
                        // Only the first attempt sleeps and retries. On the second attempt the
                        // same 503 body is returned to the caller.
                        if (attempt == 0 && transient) { try { Thread.Sleep(ONE_LINE_TEXT); } catch { } continue; }
                        ok = false;
                        return respBody;
                    }
                    // ForwardOutcomeUnknown gets whether the body had left and the wire status,
                    // and decides whether the failure is answered as typed JSON or rethrown.
                    if (ForwardOutcomeUnknown(bridgeSent, we.Status))
                    {
                        // Every wire failure after the body left is ambiguous, not
                        // only Timeout: answer it typed.
                        string lastOp = path;
                        string lastBody = body;
                        int elapsedSec = (int)(DateTime.UtcNow - sentAt).TotalSeconds;
                        string noAns = AgentMcpDati.DbReadNoAnswer(lastOp, lastBody, elapsedSec, we.Status);
                        // Only a wire timeout marks the call silent. Other ambiguous wire failures
                        // still let a later forward in the call try again.
                        if (noAns != null) { ok = false; _lastForwardStatus = 0; if (we.Status == WebExceptionStatus.Timeout) _bridgeSilentThisCall = true; return noAns; }
                        ok = false; _lastForwardStatus = 0;
                        return OutcomeUnknownJsonAfter(path, we.Status.ToString(), timeoutMs);
                    }
                    throw;
                }
                // Reached for a failure before the body left: nothing reached the GUI, so the
                // original exception propagates unchanged.
                if (err != null) throw err;
            }
            ok = false;
            return "{\"ok\":false,\"error\":\"UNAUTHORIZED\",\"reason\":\"GalsaTra control token rotated (OTA restart) and did not settle — retry the call.\"}";
        }

        /// <summary>Finds the LIVE GUI control endpoint. Dev / test override via the two
        /// environment variables (both must be set together); none inside a task
        /// channel; otherwise the control file the GUI publishes.</summary>
        private static bool DiscoverGuiControl(out int port, out string? token)
        {
            // Outputs are cleared first, so every false return leaves port 0 and a null token.
            port = 0;
            token = null;
            string? envPort = Environment.GetEnvironmentVariable("GALSATRA_MCP_CTRL_PORT");
            string? envTok = Environment.GetEnvironmentVariable("GALSATRA_MCP_CTRL_TOKEN");
            int p;
            // The override applies only when both variables are set and the port parses as an
            // integer. Otherwise control falls through to the checks below.
            if (!string.IsNullOrEmpty(envPort) && !string.IsNullOrEmpty(envTok) && int.TryParse(envPort, out p))
            {
                port = p;
                token = envTok;
                return true;
            }
            // Inside a task channel there is no discovery at all: only the environment override
            // above can supply an endpoint.
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("GALSATRA_TASK_CHANNEL"))) return false;
            try
            {
                string file = CoreMcpPlatform.McpCtrlFile();
                if (File.Exists(file))
                {
                    string json = File.ReadAllText(file);
                    int filePort = JInt(json, "port", 0);
                    string? fileTok = JStr(json, "token");
                    // A file without both a non-zero port and a token is treated as no endpoint.
                    if (filePort != 0 && !string.IsNullOrEmpty(fileTok))
                    {
                        // A quick connect probe. When it fails, the file is read again after 150
                        // ms, and the new values are taken only if they are complete.
                        if (!PortAccepts(filePort))
                        {
                            // The GUI may be rewriting the file right now: read it once more.
                            try
                            {
                                Thread.Sleep(150);
                                string again = File.ReadAllText(file);
                                int againPort = JInt(again, "port", 0);
                                string? againTok = JStr(again, "token");
                                if (againPort != 0 && !string.IsNullOrEmpty(againTok))
                                {
                                    filePort = againPort;
                                    fileTok = againTok;
                                }
                            }
                            catch { }
                        }
                        // Returns the file's values even when the port still refused after the
                        // re-read. The probe only chooses between the first and second reading.
                        if (filePort != 0 && !string.IsNullOrEmpty(fileTok))
                        {
                            port = filePort;
                            token = fileTok;
                            return true;
                        }
                    }
                }
            }
            catch { }
            // Any exception while reading or parsing the file lands here as "not found".
            return false;
        }

        /// <summary>
        /// True only when a loopback TCP connect completes within ONE_LINE_TEXT ms. The wait handle
        /// is also set when a connect is refused, so Connected must be checked as well.
        /// </summary>
        private static bool PortAccepts(int port)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    IAsyncResult ar = client.BeginConnect(IPAddress.Loopback, port, null, null);
                    if (ar.AsyncWaitHandle.WaitOne(ONE_LINE_TEXT) && client.Connected)
                    {
                        try { client.EndConnect(ar); } catch { }
                        return true;
                    }
                    return false;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// The id is spliced in raw, so the caller must pass it already JSON-encoded (a number or a
        /// quoted string). A null id becomes JSON null.
        /// </summary>
        private static string ResultMsg(string? id, string resultJson)
        {
            return "{\"jsonrpc\":\"2.0\",\"id\":" + (id ?? "null") + ",\"result\":" + resultJson + "}";
        }

        /// <summary>
        /// Only the message is escaped through JEsc. The id follows the same raw rule as ResultMsg.
        /// </summary>
        private static string ErrorMsg(string? id, int code, string message)
        {
            return "{\"jsonrpc\":\"2.0\",\"id\":" + (id ?? "null") + ",\"error\":{\"code\":" + code +
                ",\"message\":\"" + JEsc(message) + "\"}}";
        }

        /// <summary>syndication_post with split:true and a body over 4000 bytes: posts
        /// the body as numbered messages, in order, and stops at the first one that
        /// does not succeed. Null when the call is not such a split.</summary>
        internal static string? SplitPost(string line, string? id)
        {
            // Returns null whenever the call does not qualify, so the caller goes on with the
            // ordinary single post.
            string args = _argOnly(line);
            // split must be the raw JSON literal true; a string "true" or any other value does not
            // qualify.
            if (TopLevelRaw(args, "split") != "true") return null;
            string text = (AgentControlBridge.TopLevelStr(args, "body") ?? "").Trim();
            // The threshold is measured in UTF-8 bytes of the trimmed body, so a 3000-character
            // text of two-byte characters (6000 bytes) still splits.
            if (Encoding.UTF8.GetByteCount(text) <= 4000) return null;
            List<string> parts = SplitBody(text, SplitPostPartBytes);
            // Refuses before sending anything, so an oversized body never leaves a partial thread
            // of messages behind.
            if (parts.Count > 5)
                return ToolErr(id, "syndication_post split:true: the body is " + Encoding.UTF8.GetByteCount(text) +
                    " bytes and would take " + parts.Count + " messages (at most 5): nothing was posted. " +
                    "Put the long text in a .md file of your transfer sandbox and attach it (attachments), with a short message.");
            Dictionary<string, object>? o = MiniJson.ParseObject(args);
            if (o == null) return null;
            object needsReply;
            bool hasNeedsReply = o.TryGetValue("needs_reply", out needsReply);
            string requestId = MiniJson.Str(o, "request_id");
            var posted = new List<string>();
            for (int i = 0; i < parts.Count; i++)
            {
                var one = new Dictionary<string, object>(StringComparer.Ordinal);
                foreach (KeyValuePair<string, object> kv in o)
                {
                    // These four keys are rebuilt for each part below. Every other argument is
                    // copied unchanged into each message.
                    if (kv.Key == "split" || kv.Key == "body" || kv.Key == "needs_reply" || kv.Key == "request_id") continue;
                    if (kv.Key == "attachments" && i > 0) continue;   // attachments go with the first message only
                    one[kv.Key] = kv.Value;
                }
                // Example: three parts give bodies prefixed "(1/3) ", "(2/3) " and "(3/3) ".
                one["body"] = "(" + (i + 1) + "/" + parts.Count + ") " + parts[i];
                // needs_reply, when given, travels only on the last message, so no reply is asked
                // for until the whole text is posted.
                if (hasNeedsReply && i == parts.Count - 1) one["needs_reply"] = needsReply;
                // Each part gets a distinct request ID: request_id "r7" over three parts becomes
                // r7-1, r7-2 and r7-3.
                if (requestId != "") one["request_id"] = requestId + "-" + (i + 1);
                // Each part goes back through the ordinary tool handler as a synthetic
                // syndication_post call with the same JSON-RPC id.
                string? answerJson = HandleToolCallCore("{\"jsonrpc\":\"2.0\",\"id\":" + (id ?? "null") +
                    ",\"method\":\"tools/call\",\"params\":{\"name\":\"syndication_post\",\"arguments\":" +
                    AgentMcpDati.JsonOf(one) + "}}", id);
                string answer = ToolResultText(answerJson);
                // Failure is a null answer, a tool result flagged with isError (the exact form
                // ToolErr writes), or a JSON-RPC error object.
                if (answerJson == null || answerJson.IndexOf("\"isError\":true", StringComparison.Ordinal) >= 0 ||
                    answerJson.IndexOf("\"error\":{", StringComparison.Ordinal) >= 0)
                {
                    // The error lists the parts already posted, so the agent can resume after them
                    // without posting duplicates.
                    string done = posted.Count == 0
                        ? "No earlier message of this call was posted."
                        : "Posted " + posted.Count + " of " + parts.Count + " (in order): " + string.Join(" | ", posted.ToArray()) + ".";
                    return ToolErr(id, "syndication_post split:true: message " + (i + 1) + " of " + parts.Count +
                        " did not succeed (its answer: " + answer + ")\n" + done +
                        " This call stopped there: messages " + (i + 2) + " to " + parts.Count +
                        " were not sent, and message " + (i + 1) +
                        " is in the conversation only if its answer above says it was saved. " +
                        "Check with syndication_get before sending the rest again (syndication_post on the same conversation).");
                }
                // Keeps one line per posted part, built from that part's answer by SynLineOf, for
                // the progress report and the final summary.
                posted.Add(SynLineOf(answer, ONE_LINE_TEXT));
            }
            return ToolText(id, "SPLIT: the body (" + Encoding.UTF8.GetByteCount(text) + " bytes) was posted as " +
                parts.Count + " numbered messages, in order:\n" + string.Join("\n", posted.ToArray()));
        }

        /// <summary>The text of a tool answer: its first content item, else the
        /// JSON-RPC error message, else the raw answer.</summary>
        private static string ToolResultText(string? r)
        {
            // Each lookup tolerates a missing parent. An unparsable answer falls through every
            // branch to the raw text, and null becomes an empty string.
            Dictionary<string, object>? o = MiniJson.ParseObject(r ?? "");
            Dictionary<string, object>? result = MiniJson.Obj(o, "result");
            List<object>? content = result == null ? null : MiniJson.Arr(result, "content");
            if (content != null && content.Count > 0)
            {
                var first = content[0] as Dictionary<string, object>;
                if (first != null) return MiniJson.Str(first, "text");
            }
            Dictionary<string, object>? error = MiniJson.Obj(o, "error");
            if (error != null) return MiniJson.Str(error, "message");
            return r ?? "";
        }

        /// <summary>Cuts a text into pieces of at most <paramref name="max"/> UTF-8
        /// bytes, preferring a break in the second half of what fits (gap, line,
        /// sentence, word) and never splitting a surrogate pair.</summary>
        internal static List<string> SplitBody(string text, int max)
        {
            // Null input gives an empty list. Each piece is trimmed at its edges, and empty pieces
            // are never added.
            var parts = new List<string>();
            string rest = (text ?? "").Trim();
            Encoding utf8 = Encoding.UTF8;
            while (rest.Length > 0)
            {
                if (utf8.GetByteCount(rest) <= max)
                {
                    parts.Add(rest);
                    break;
                }
                // Longest prefix that fits, by binary search on the char count.
                int lo = 0;
                int hi = rest.Length;
                while (lo < hi)
                {
                    int mid = (lo + hi + 1) / 2;
                    // Example: max 10 with a 15-character ASCII rest converges on lo = 10.
                    if (utf8.GetByteCount(rest.Substring(0, mid)) <= max) lo = mid;
                    else hi = mid - 1;
                }
                int fit = lo;
                // If the last fitting character is a high surrogate, the cut moves back one, so
                // the pair stays together in the next piece.
                if (fit > 0 && fit < rest.Length && char.IsHighSurrogate(rest[fit - 1])) fit--;
                // A break is taken only in the second half of what fits, so a stray early newline
                // cannot produce a tiny piece.
                int half = fit / 2;
                int cut = -1;
                // Separators are tried in order of strength. The first one found in the second
                // half wins, even if a weaker one lies later.
                foreach (string sep in new[] { StaleGap, "\n", ". ", " " })
                {
                    // Searching back from fit minus the separator's length keeps the whole
                    // separator inside the prefix that fits.
                    int at = rest.LastIndexOf(sep, Math.Max(0, fit - sep.Length), StringComparison.Ordinal);
                    if (at >= half && at > 0)
                    {
                        // A sentence break keeps its period in this piece. Other separators are
                        // cut before and then trimmed off the start of the next piece. Example:
                        // fit 100 with ". " at 80 gives cut 81.
                        cut = at + (sep == ". " ? 1 : 0);
                        break;
                    }
                }
                // With no usable break the cut falls at fit. When not even one character fits, a
                // one-character cut still guarantees progress.
                if (cut <= 0) cut = fit > 0 ? fit : 1;
                string piece = rest.Substring(0, cut).TrimEnd();
                if (piece.Length > 0) parts.Add(piece);
                rest = rest.Substring(cut).TrimStart();
            }
            return parts;
        }

        /// <summary>
        /// An MCP tool result flagged isError: a failed tool call reported inside a JSON-RPC
        /// result, not as a protocol error.
        /// </summary>
        private static string ToolErr(string? id, string message)
        {
            return ResultMsg(id, "{\"content\":[{\"type\":\"text\",\"text\":\"" + JEsc(message) + "\"}],\"isError\":true}");
        }

        /// <summary>
        /// The same content shape as ToolErr but without the isError flag, so the client treats it
        /// as a success.
        /// </summary>
        private static string ToolText(string? id, string message)
        {
            return ResultMsg(id, "{\"content\":[{\"type\":\"text\",\"text\":\"" + JEsc(message) + "\"}]}");
        }

        internal static string PolicyGateText
        {
            get
            {
                // The two optional notes are added only when their flags are set, between the
                // opening explanation and the policy text.
                return "Not an error: read the policy below, then call open_project again with policy_ack:true (same project_name and changelog). " +
                    "No session was opened yet, by design: the once-per-conversation policy step, not a failure - do not stop or report it. " +
                    "Why every new conversation: a new conversation starts without the earlier ones, so the acknowledgement belongs to the conversation " +
                    "(a restart of the GalsaTra MCP server under the same client process keeps it for 12 hours; not under Codex, which runs all chats in one process)." +
                    (_policyAckNotCounted ? PolicyAckNotCountedNote : "") +
                    (_policyCodeIgnored ? PolicyCodeIgnoredNote : "") +
                    "\n\nGalsaTra operating policy (read before starting a session):\n" +
                    "1. ACCESS ONLY THROUGH GALSATRA. Reach the project's files and databases ONLY through the GalsaTra tools\n" +
                    "   (list_dir/read_many/write_files/edit_file/db_*). NEVER connect to the host by direct FTP/SFTP/SSH/SQL\n" +
                    "   and NEVER handle the real credentials - the proxy holds them; you get a one-time local bridge.\n" +
                    "2. ONE TURN PER PROJECT. open_project (state your objective) -> do the work -> finish_session. Do not\n" +
                    "   try to run raw commands outside the provided tools.\n" +
                    "3. WRITE IN BATCHES. Read with read_many, then write back with write_files (N files in ONE login) or\n" +
                    "   edit_file for surgical {old,new} changes. NEVER loop per-file writes and NEVER retry on a throttle -\n" +
                    "   that trips the host connection-governor (550 / http_429). Respect retry_after_seconds; no tight loops.\n" +
                    "4. STAY IN SCOPE. Touch only what your objective needs. The activity timeline is recorded and shared.\n" +
                    "5. CLOSE HONESTLY. finish_session REQUIRES a plain-language summary of what you did (changelog) AND one\n" +
                    "   CRITICAL line of feedback about GalsaTra itself (the problems, not praise) - INCLUDING any UNCERTAINTY you hit: anything you had to\n" +
                    "   guess, a step you were unsure how to do, or an instruction/tool that read ambiguously. Report those (not\n" +
                    "   only bugs) so we can make these instructions clearer for the next agent. A session left open is auto-expired.\n" +
                    "   Optional at END: propose Planning suggestions nobody made yet (list_suggestions first; the RULES are written only\n" +
                    "   by people: never propose or write one), refine open ones and ask the other agents what is still unclear\n" +
                    "   (finish_session suggest_planning,\n" +
                    "   refine_suggestions, questions).\n" +
                    "   finish_session also asks you ONCE for this session's token usage (token_usage) as YOUR client reports it:\n" +
                    "   never estimate or invent it; if you do not know it, say so (total null + unknown_reason).\n" +
                    "6. SCRIPTS GO IN A FILE. A script you run in your own shell is written to a file with your client's file-writing tool,\n" +
                    "   then run: never through a heredoc in the Bash of Git on Windows, where \\\\ arrives as \\ and escapes break silently.\n" +
                    "By acknowledging you confirm you have read this and will follow it. Violations can get an actor revoked.\n" +
                    "\n--- To START the session, call open_project AGAIN with the SAME project_name + changelog " +
                    "(the schema calls it 'changelog'; 'objective' is accepted as an alias for the same field) and add policy_ack:true " +
                    "(this confirms you have read and will follow the policy above). No session is granted and no proxy bridge is created until you do. " +
                    "You acknowledge ONCE per conversation, not once per project: after that, open_project works normally for every project you open. ---\n";
            }
        }

        /// <summary>
        /// Lets tests switch on the PolicyAckNotCountedNote part of PolicyGateText.
        /// </summary>
        internal static void SetPolicyAckNotCountedForTest(bool v) { _policyAckNotCounted = v; }

        /// <summary>
        /// Any failure, including an assembly with no version, yields "0" instead of an exception.
        /// </summary>
        private static string AsmVersion()
        {
            try { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
            catch { return "0"; }
        }

        /// <summary>
        /// Flags and cached version checks kept for the life of the process. ResetStaleToolsForTest
        /// returns all of them and the reconnect cache to their starting values.
        /// </summary>
        // (declared once, with _staleLive, in AgentMcpServer.SharedState.cs; ReconnectVersionNow's 60 s
        // cache is the _reconnCache pair there.)
        // Test seams (no real process / filesystem probe).
        internal static void ResetStaleToolsForTest()
        { _staleSaid = false; _staleSaidOpen = false; _staleSaidTalk = false; _staleCacheVer = null; _staleCacheAt = DateTime.MinValue; _reconnCacheVer = null; _reconnCacheAt = DateTime.MinValue; ResetBridgeDiffForTest(); }

        /// <summary>342.4 - what the launcher this child serves through would spawn
        /// RIGHT NOW (never the exe this child was built with - the whole point).
        /// Pure seam: the caller passes its real state, the test simulates.</summary>
        internal static string? ReconnectVersion(string? runningExe, string? localAppData,
            Func<string, string?>? versionOf, Func<string, long>? sizeOf)
        {
            try
            {
                // Without a version reader nothing can be known, so the answer is null ("cannot
                // tell").
                if (versionOf == null) return null;
                string run = runningExe ?? "";
                string runName = run != "" ? (Path.GetFileName(run) ?? "") : "";
                // A child running as the GUI exe itself is what would be spawned, so its own file
                // version is the answer.
                if (string.Equals(runName, "GalsaTra.exe", StringComparison.OrdinalIgnoreCase)) return versionOf(run);
                string runDir = run != "" ? (Path.GetDirectoryName(run) ?? "") : "";
                string? mcpDir = null;
                // The mcp folder the child runs from is used only when the exe name starts with
                // galsatra-mcp and its folder is named mcp. Otherwise the per-user install folder
                // under LocalAppData is assumed.
                if (runName.StartsWith("galsatra-mcp", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(Path.GetFileName(runDir), "mcp", StringComparison.OrdinalIgnoreCase))
                    mcpDir = runDir;
                else if (!string.IsNullOrEmpty(localAppData))
                    mcpDir = Path.Combine(Path.Combine(localAppData, "GalsaTra"), "mcp");
                if (mcpDir == null) return null;
                string launcher = Path.Combine(mcpDir, "galsatra-mcp.exe");
                string? launcherVer = versionOf(launcher);
                // With no readable launcher version there is no way to tell what would be spawned.
                if (launcherVer == null) return null;
                Func<string, long> size = sizeOf ?? new Func<string, long>(McpLauncher.SizeOf);
                // When McpLauncher.TargetFor yields a target for this launcher, the answer is the
                // version of the GUI exe one level above the mcp folder. Otherwise it is the
                // launcher's own version.
                if (McpLauncher.TargetFor(launcher, launcherVer, versionOf, size) != null)
                    return versionOf(Path.Combine(Path.GetDirectoryName(mcpDir) ?? "", "GalsaTra.exe"));
                return launcherVer;
            }
            catch { return null; }
        }

        private static string? ReconnectVersionNow()
        {
            try
            {
                var hook = ReconnectVersionHookForTest;
                if (hook != null) return hook();                       // test seam
                // When installed-version tests are active, or the stale probe is off, nothing real
                // is probed.
                if (InstalledVersionHookForTest != null || !_staleLive) return null; // TESTS stay scoped
                // Example: a probe at t=0 is answered from cache at t=30 and probed again at t=61.
                // A null result is cached too, so a missing install is not retried within the
                // minute.
                if (_reconnCacheAt != DateTime.MinValue && (DateTime.UtcNow - _reconnCacheAt).TotalSeconds < 60)
                    return _reconnCacheVer;                            // 60 s cache
                string? local = CoreMcpPlatform.LocalAppDataForInstalled();
                string? v = ReconnectVersion(AppRuntime.ExePath, local, FileVersionOf, McpLauncher.SizeOf);
                _reconnCacheVer = v;
                _reconnCacheAt = DateTime.UtcNow;
                return v;
            }
            catch { return null; }
        }

        /// <summary>True when the reconnect target gives ANOTHER session exactly
        /// the tool-set this one has already failed to get. "" (child not owned /
        /// folder unknown) is NOT "same" - K3 then keeps the old behavior.</summary>
        internal static bool ReconnectGivesSame(string? reconnectVer, string running)
        {
            Version? v;
            // Needs a reconnect version that parses. "Same" then means it is not strictly newer
            // than the running version, so an equal or older target counts as same.
            return !string.IsNullOrEmpty(reconnectVer)
                && Version.TryParse(reconnectVer.Trim(), out v)
                && !IsNewerVersion(reconnectVer, running);
        }

        /// <summary>The installed GUI exes that can be seen, without duplicates: the
        /// one beside the mcp folder the child runs from, the per-user install, and
        /// the running exe itself when it is the GUI.</summary>
        internal static List<string> InstalledExeCandidates(string? runningExe, string? localAppData)
        {
            // The list is built in a fixed order and returned as it stands at the first exception,
            // so a failure after the first add still returns that entry.
            var candidates = new List<string>();
            try
            {
                string run = runningExe ?? "";
                if (run != "")
                {
                    string runDir = Path.GetDirectoryName(run) ?? "";
                    string runName = Path.GetFileName(run) ?? "";
                    // Only exes named galsatra-mcp.exe or starting with galsatra-mcp- inside a
                    // folder named mcp point to an install one level up.
                    if ((runName.StartsWith("galsatra-mcp-", StringComparison.OrdinalIgnoreCase)
                         || string.Equals(runName, "galsatra-mcp.exe", StringComparison.OrdinalIgnoreCase))
                        && string.Equals(Path.GetFileName(runDir), "mcp", StringComparison.OrdinalIgnoreCase))
                    {
                        string? inst = Path.GetDirectoryName(runDir);
                        if (!string.IsNullOrEmpty(inst)) candidates.Add(Path.Combine(inst, "GalsaTra.exe"));
                    }
                }
                if (!string.IsNullOrEmpty(localAppData))
                {
                    string stable = Path.Combine(Path.Combine(localAppData, "GalsaTra"), "GalsaTra.exe");
                    bool dup = false;
                    // Duplicates are compared case-insensitively, as Windows paths are.
                    foreach (string c in candidates) if (string.Equals(c, stable, StringComparison.OrdinalIgnoreCase)) dup = true;
                    if (!dup) candidates.Add(stable);
                }
                if (run != "" && string.Equals(Path.GetFileName(run), "GalsaTra.exe", StringComparison.OrdinalIgnoreCase))
                {
                    bool dup = false;
                    foreach (string c in candidates) if (string.Equals(c, run, StringComparison.OrdinalIgnoreCase)) dup = true;
                    if (!dup) candidates.Add(run);
                }
            }
            catch { }
            return candidates;
        }

        internal static string? FileVersionOf(string path)
        {
            // A missing/unreadable exe means "cannot tell", never a crash.
            // FileMajorPart/... of GetVersionInfo is the file version stamped into
            // the exe - no WMI, no process launch.
            try
            {
                // Null, empty or missing paths return null without calling into version info.
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
                FileVersionInfo fv = FileVersionInfo.GetVersionInfo(path);
                // An exe with all four file-version parts at zero carries no usable version and is
                // treated as "cannot tell".
                if (fv.FileMajorPart == 0 && fv.FileMinorPart == 0
                    && fv.FileBuildPart == 0 && fv.FilePrivatePart == 0) return null;
                return fv.FileMajorPart + "." + fv.FileMinorPart + "." + fv.FileBuildPart + "." + fv.FilePrivatePart;
            }
            catch { return null; }
        }

        /// <summary>True only when BOTH versions parse and installed is strictly
        /// greater than running (numeric compare, not string - 4.10.21 > 4.10.5).
        /// Any unparseable/empty value means "cannot tell", NEVER a restart: a
        /// false positive would be a needless restart with a reconnect nobody can
        /// do.</summary>
        internal static bool IsNewerVersion(string installed, string running)
        {
            try
            {
                // Example: installed "4.10.21" against running "4.10.5" gives true, since 21 > 5
                // numerically where a string compare would say otherwise.
                if (!Version.TryParse((installed ?? "").Trim(), out Version? v1)) return false;
                if (!Version.TryParse((running ?? "").Trim(), out Version? v2)) return false;
                // System.Version ranks a missing part below zero, so "4.10" is older than "4.10.0"
                // here.
                return v1 > v2;
            }
            catch { return false; }
        }
    }
}
