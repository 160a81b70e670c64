/*
 * Carries work-session announcements from the bridge process to the daemon over a loopback HTTP
 * endpoint. On the receiving side, HandleBridgeRequest parses a small JSON body and checks process
 * identities, identifier formats and, through LookupGrant, that the grant is live. It then hands a
 * Registration or an unregister call to whichever Sink is installed. On the sending side,
 * ClientSessionsChanged records the newest eligible session under _clk and wakes a background
 * thread whose ClientStep decides whether to register, heartbeat, unregister or wait. Send builds
 * the JSON from cached process identity, and Post delivers it with the bearer token found by
 * Discover.
 */
namespace GalsaTra;

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;

// Work-unit session channel between the MCP bridge process and the daemon.
// Server side: validates register/unregister requests and hands them to the installed sink.
// Client side: keeps the newest live session registered over the loopback control port.
public static class CoreWorkloadChannel {
  public const string BridgePath = "/mcp/workload/session";
  /// <summary>
  /// An unchanged registration is sent again once this many seconds have passed since the last send
  /// attempt, whether that attempt succeeded or not.
  /// </summary>
  public const int HeartbeatSeconds = 60;

  /// <summary>
  /// Session and local grant ids are the literal prefix followed by exactly 32 lowercase hex
  /// digits, so uppercase hex does not match.
  /// </summary>
  internal static readonly Regex SessionIdRe = new("^agt_[0-9a-f]{32}$", RegexOptions.CultureInvariant);
  /// <summary>
  /// Site names are 1 to 128 ASCII letters, digits, dots, underscores or hyphens, so an empty site
  /// fails.
  /// </summary>
  internal static readonly Regex SiteRe = new("^[A-Za-z0-9._-]{1,128}$", RegexOptions.CultureInvariant);
  /// <summary>
  /// Task ids are the literal prefix followed by exactly 26 ASCII letters or digits.
  /// </summary>
  internal static readonly Regex TaskIdRe = new("^tsk_[A-Za-z0-9]{26}$", RegexOptions.CultureInvariant);

  /// <summary>
  /// The single installed receiver, read and written through Volatile so request threads see an
  /// install without taking a lock.
  /// </summary>
  static Sink _sink;
  internal static Func<string, string, GrantView> GrantLookupForTest;

  static volatile bool _clientEnabled;
  /// <summary>
  /// _want is the session that should be registered, and _sentKey is the KeyOf value the daemon
  /// last accepted, or null when nothing is registered; both, together with the two timestamps, are
  /// guarded by _clk.
  /// </summary>
  static ClientSession _want;
  static string _sentKey;
  static Thread _thr;
  static volatile bool _stopping;
  /// <summary>
  /// Holds the cached identity fragment; even an empty result is cached, so identification runs
  /// once until ResetClientForTest clears it.
  /// </summary>
  static string _identityJson;
  /// <summary>
  /// Remembers the last logged send outcome so that repeated identical outcomes are not logged
  /// again.
  /// </summary>
  static string _lastLogged;
  static readonly object _clk = new();
  static DateTime _lastSentUtc = DateTime.MinValue;
  static DateTime _retryAtUtc = DateTime.MinValue;
  /// <summary>
  /// Set to make the loop thread run a step at once instead of waiting out its 15-second poll.
  /// </summary>
  static readonly AutoResetEvent _wake = new(false);

  internal static Func<string, string, KeyValuePair<int, string>> ClientSendHookForTest;
  internal static Func<string> IdentityJsonForTest;
  internal static Action<string, int> ClientSentForTest;
  internal static bool ManualStepForTest;

  public static bool IsSessionId(string s) {
    return !string.IsNullOrEmpty(s) && SessionIdRe.IsMatch(s);
  }

  public static void InstallSink(Sink s) {
    // Replaces any sink that was installed before.
    Volatile.Write(ref _sink, s);
  }

  public static void RemoveSink(Sink s) {
    // Clears the slot only while s is still the installed sink, so removing an old sink never
    // drops a newer one.
    Interlocked.CompareExchange(ref _sink, null, s);
  }

  public static bool SinkInstalled => Volatile.Read(ref _sink) != null;

  /// <summary>
  /// Looks up the grant by local grant id first; if that finds nothing, it scans the live cloud
  /// grants for one whose CloudGrantId equals serverId. A store that throws counts as not found,
  /// and the result is null when nothing matches.
  /// </summary>
  static GrantView LookupGrant(string localGrant, string serverId) {
    var hook = GrantLookupForTest;
    if (hook != null) return hook(localGrant, serverId);
    AgentGrant grant = null;
    try {
      if (!string.IsNullOrEmpty(localGrant)) grant = AgentGrantStore.Get(localGrant);
    } catch { grant = null; }
    if (grant == null) {
      try {
        foreach (var g in AgentGrantStore.SnapshotLiveCloudGrants()) {
          if (string.Equals(g.CloudGrantId, serverId, StringComparison.Ordinal)) { grant = g; break; }
        }
      } catch { }
    }
    if (grant == null) return null;
    // A grant found by local id that carries a cloud id must carry this session's id, so a local
    // id cannot vouch for another session; a grant with no cloud id passes.
    if (!string.IsNullOrEmpty(grant.CloudGrantId) && !string.Equals(grant.CloudGrantId, serverId, StringComparison.Ordinal)) return null;
    string site = "";
    // If wire formatting throws, the raw project id is used as the site instead.
    try { site = ProjectRef.Wire(grant.ProjectId, grant); }
    catch { site = grant.ProjectId ?? ""; }
    return new GrantView { Live = grant.IsLive, Site = site ?? "" };
  }

  static KeyValuePair<int, string> Answer(int code, string json) {
    return new KeyValuePair<int, string>(code, json);
  }

  static KeyValuePair<int, string> Refuse(int code, string err) {
    // Callers pass fixed codes, or codes filtered through Code, which limits them to uppercase
    // letters, digits and underscores.
    return Answer(code, "{\"ok\":false,\"error\":\"" + err + "\"}");
  }

  /// <summary>
  /// Returns an HTTP status and a JSON body. Checks run cheapest first: method, size, JSON shape,
  /// bridge identity, caller match, then op. Unregister needs only the bridge identity, while
  /// register also needs the agent identity, valid id formats and a live grant. A callerPid of 0 or
  /// less means the caller is unknown, and the caller check is then skipped.
  /// </summary>
  internal static KeyValuePair<int, string> HandleBridgeRequest(string method, string body, int callerPid) {
    try {
      if (!string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase)) return Refuse(405, "METHOD_NOT_ALLOWED");
      // Length is counted in UTF-16 characters: a body of 4096 characters passes and one of 4097
      // is refused.
      if (string.IsNullOrEmpty(body) || body.Length > 4096) return Refuse(400, "ERR_WORKLOAD_BODY");
      using (var doc = JsonDocument.Parse(body)) {
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object) return Refuse(400, "ERR_WORKLOAD_BODY");
        string op = Str(root, "op");
        // Missing, non-numeric or fractional fields read as 0 and so fail the positive checks.
        int bridgePid = (int)Num(root, "bridge_pid");
        long bridgeStart = Num(root, "bridge_start_filetime");
        if (bridgePid <= 0 || bridgeStart <= 0L) return Refuse(400, "ERR_WORKLOAD_BRIDGE");
        // When the transport reports the connecting process, it must be the same bridge that the
        // body names.
        if (callerPid > 0 && callerPid != bridgePid) return Refuse(403, "ERR_WORKLOAD_CALLER");
        var sink = Volatile.Read(ref _sink);
        if (op == "unregister") {
          if (sink != null && sink.Unregister != null) {
            // Unregister always answers ok, even with no sink or a sink that throws, so repeated
            // or late withdrawals succeed.
            try { sink.Unregister(bridgePid, bridgeStart); } catch { }
          }
          return Answer(200, "{\"ok\":true}");
        }
        if (op != "register") return Refuse(400, "ERR_WORKLOAD_OP");
        var reg = new Registration {
          BridgePid = bridgePid,
          BridgeStartFileTime = bridgeStart,
          AgentPid = (int)Num(root, "agent_pid"),
          AgentStartFileTime = Num(root, "agent_start_filetime"),
          AgentSessionId = Str(root, "agent_session_id"),
          TaskId = NullableStr(root, "task_id"),
          CallerPid = callerPid
        };
        string localGrant = Str(root, "local_grant_id");
        string site = Str(root, "site_name");
        // The agent must be a process other than the bridge itself.
        if (reg.AgentPid <= 0 || reg.AgentStartFileTime <= 0L || reg.AgentPid == bridgePid) return Refuse(400, "ERR_WORKLOAD_AGENT");
        if (!SessionIdRe.IsMatch(reg.AgentSessionId ?? "")) return Refuse(400, "ERR_WORKLOAD_SESSION");
        // An empty local grant id is allowed; LookupGrant then goes straight to the cloud-grant
        // scan.
        if (localGrant.Length > 0 && !SessionIdRe.IsMatch(localGrant)) return Refuse(400, "ERR_WORKLOAD_SESSION");
        if (!SiteRe.IsMatch(site)) return Refuse(400, "ERR_WORKLOAD_SITE");
        // An absent or JSON-null task_id is allowed, but a non-string value reads as an empty
        // string in NullableStr and is refused here.
        if (reg.TaskId != null && !TaskIdRe.IsMatch(reg.TaskId)) return Refuse(400, "ERR_WORKLOAD_TASK");
        var grant = LookupGrant(localGrant, reg.AgentSessionId);
        // An unknown or dead grant also withdraws any existing registration for this bridge before
        // the 409 refusal.
        if (grant == null || !grant.Live) {
          if (sink != null && sink.Unregister != null) {
            try { sink.Unregister(bridgePid, bridgeStart); } catch { }
          }
          return Refuse(409, "GRANT_NOT_LIVE");
        }
        // The grant's own site wins when it is well formed; otherwise the already-validated
        // requested site is used.
        reg.SiteName = SiteRe.IsMatch(grant.Site ?? "") ? grant.Site : site;
        // With no sink the request still succeeds, reporting measuring:false, and the client
        // records it as registered.
        if (sink == null || sink.Register == null) return Answer(200, "{\"ok\":true,\"measuring\":false}");
        string refusal;
        try { refusal = sink.Register(reg); }
        catch { refusal = "ERR_WORKLOAD_INTERNAL"; }
        // A sink refusal becomes a 409 carrying the refusal as its code, or REFUSED if the refusal
        // fails Code's pattern.
        if (refusal != null) return Refuse(409, Code(refusal));
        return Answer(200, "{\"ok\":true,\"measuring\":true}");
      }
    } catch (JsonException) {
      return Refuse(400, "ERR_WORKLOAD_BODY");
    } catch {
      return Refuse(500, "ERR_WORKLOAD_INTERNAL");
    }
  }

  static string Code(string s) {
    // Accepts 2 to 64 characters: an uppercase letter, then uppercase letters, digits or
    // underscores. For example, GRANT_NOT_LIVE passes unchanged, while "busy" or null becomes
    // REFUSED.
    if (!Regex.IsMatch(s ?? "", "^[A-Z][A-Z0-9_]{1,63}$")) return "REFUSED";
    return s;
  }

  static string Str(JsonElement o, string name) {
    // Absent and non-string members both read as an empty string.
    if (!o.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.String) return "";
    return v.GetString() ?? "";
  }

  static string NullableStr(JsonElement o, string name) {
    // Returns null for an absent or null member but an empty string for a present non-string
    // value, so the caller can reject the latter.
    if (!o.TryGetProperty(name, out var v) || v.ValueKind == JsonValueKind.Null) return null;
    if (v.ValueKind != JsonValueKind.String) return "";
    return v.GetString() ?? "";
  }

  static long Num(JsonElement o, string name) {
    // Fractional values and values outside Int64 also read as 0.
    if (!o.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.Number || !v.TryGetInt64(out long n)) return 0L;
    return n;
  }

  // ---------------------------------------------------------------- client side

  public static void EnableClient() {
    _clientEnabled = true;
  }

  public static bool ClientEnabled => _clientEnabled;

  internal static void ClientSessionsChanged(List<ClientSession> live) {
    // Nothing happens until EnableClient is called, unless a test send hook is installed.
    if (!_clientEnabled && ClientSendHookForTest == null) return;
    ClientSession newest = null;
    if (live != null) {
      foreach (var s in live) {
        if (s == null) continue;
        // Only sessions with a well-formed ServerId and a non-empty project are eligible; among
        // them the latest OpenedUtc wins, and on ties the earlier entry in the list is kept.
        if (SessionIdRe.IsMatch(s.ServerId ?? "") && !string.IsNullOrEmpty(s.Project)) {
          if (newest == null || s.OpenedUtc > newest.OpenedUtc) newest = s;
        }
      }
    }
    lock (_clk) {
      // The chosen session is copied, so later changes to the caller's objects do not alter what
      // is sent.
      _want = newest == null ? null : new ClientSession {
        LocalGrant = newest.LocalGrant ?? "",
        ServerId = newest.ServerId,
        Project = newest.Project,
        OpenedUtc = newest.OpenedUtc
      };
      // Clearing the retry deadline makes a changed wish go out on the next step, even after a
      // failure had deferred sending.
      _retryAtUtc = DateTime.MinValue;
      // The loop thread starts lazily on the first change and only once; in manual-step mode,
      // tests call ClientStep themselves.
      if (_thr == null && !_stopping && !ManualStepForTest) {
        _thr = new Thread(ClientLoop) { IsBackground = true, Name = "mcp-workload-session" };
        _thr.Start();
      }
    }
    try { _wake.Set(); } catch { }
  }

  static string KeyOf(ClientSession s) {
    // Any change in server id, project or local grant produces a new key and therefore a fresh
    // register; a missing session has a null key.
    return s != null ? s.ServerId + "|" + s.Project + "|" + s.LocalGrant : null;
  }

  static void ClientLoop() {
    while (!_stopping) {
      // Waking at least every 15 seconds lets heartbeats and retry deadlines be checked without a
      // signal.
      try { _wake.WaitOne(TimeSpan.FromSeconds(15)); } catch { }
      if (_stopping) break;
      try { ClientStep(DateTime.UtcNow); } catch { }
    }
  }

  /// <summary>
  /// Takes a snapshot of state under the lock and sends outside it, so a slow request never blocks
  /// ClientSessionsChanged, then records the outcome under the lock again. With no wanted session
  /// it unregisters only if something is registered; otherwise it registers when the key has
  /// changed or a heartbeat is due.
  /// </summary>
  internal static void ClientStep(DateTime nowUtc) {
    ClientSession want;
    string sentKey;
    DateTime lastSent, retryAt;
    lock (_clk) {
      want = _want;
      sentKey = _sentKey;
      lastSent = _lastSentUtc;
      retryAt = _retryAtUtc;
    }
    if (nowUtc < retryAt) return;
    string key = KeyOf(want);
    if (key == null) {
      if (sentKey == null) return;
      var gone = Send("unregister", null, 3000);
      lock (_clk) {
        _lastSentUtc = nowUtc;
        // Status 0 means nothing reached the daemon, so the step retries after 30 seconds. Any
        // reply clears _sentKey, unless a new session was wished for in the meantime; that session
        // is then registered on the next step because its key differs.
        if (gone.Key == 0) _retryAtUtc = nowUtc.AddSeconds(30);
        else if (KeyOf(_want) == null) _sentKey = null;
      }
      return;
    }
    // Example: after a register at 12:00:00 with the same key, a step at 12:00:45 does nothing,
    // while a step at 12:01:00 sends again, since 60 is not below 60.
    if (key == sentKey && (nowUtc - lastSent).TotalSeconds < HeartbeatSeconds) return;
    var res = Send("register", want, 3000);
    lock (_clk) {
      _lastSentUtc = nowUtc;
      if (res.Key == 200) {
        // The key is marked registered only if the wish did not change while the request was in
        // flight.
        if (KeyOf(_want) == key) _sentKey = key;
      } else if (res.Key == 404 || res.Key == 405) {
        _sentKey = null;
        _retryAtUtc = nowUtc.AddMinutes(10);
      } else if (res.Key == 0) {
        _retryAtUtc = nowUtc.AddSeconds(30);
      } else {
        // Any other status, such as a 409 refusal, forgets the registration and retries after a
        // minute.
        _sentKey = null;
        _retryAtUtc = nowUtc.AddSeconds(60);
      }
    }
  }

  /// <summary>
  /// Stops the loop and, if the daemon last accepted a registration, sends a final unregister with
  /// a shorter 1.5-second timeout. Clearing _want means any later step sees no session.
  /// </summary>
  public static void ClientStop() {
    try {
      bool registered;
      lock (_clk) {
        _stopping = true;
        registered = _sentKey != null;
        _want = null;
      }
      try { _wake.Set(); } catch { }
      if (registered) {
        Send("unregister", null, 1500);
        lock (_clk) _sentKey = null;
      }
    } catch { }
  }

  /// <summary>
  /// Restores client state between tests; the loop thread and the test hooks are left as they are.
  /// </summary>
  internal static void ResetClientForTest() {
    lock (_clk) {
      _want = null;
      _sentKey = null;
      _lastSentUtc = DateTime.MinValue;
      _retryAtUtc = DateTime.MinValue;
      _stopping = false;
      _identityJson = null;
    }
  }

  internal static string RegisteredKeyForTest {
    get { lock (_clk) return _sentKey; }
  }

  /// <summary>
  /// Builds the identity part of the request body, without braces. If ClientFromArgs names a client
  /// process, that process is the agent only when its real start time is within one second
  /// (10,000,000 ticks) of the given ticks; if no client is named, the parent process is the agent
  /// instead. The fragment is produced only when both start times are known and the agent started
  /// no later than one second after the bridge.
  /// </summary>
  static string IdentityJson() {
    var hook = IdentityJsonForTest;
    if (hook != null) return hook();
    string cached = _identityJson;
    if (cached != null) return cached;
    string json = "";
    try {
      int bridgePid = Environment.ProcessId;
      DateTime bridgeStart = Platform.Processes.StartTimeUtc(bridgePid);
      int agentPid = 0;
      DateTime agentStart = DateTime.MinValue;
      if (McpConversation.ClientFromArgs(Environment.GetCommandLineArgs(), out int argPid, out long argTicks)) {
        DateTime started = Platform.Processes.StartTimeUtc(argPid);
        if (started != DateTime.MinValue && Math.Abs(started.Ticks - argTicks) <= 10000000L) {
          agentPid = argPid;
          agentStart = started;
        }
      } else {
        int parent = McpConversation.ParentPid(bridgePid);
        if (parent > 0) {
          agentPid = parent;
          agentStart = Platform.Processes.StartTimeUtc(parent);
        }
      }
      if (bridgeStart != DateTime.MinValue && agentPid > 0 && agentStart != DateTime.MinValue && agentStart <= bridgeStart.AddSeconds(1)) {
        // Start times are sent as UTC FILETIME values, which the server requires to be positive.
        json = "\"bridge_pid\":" + bridgePid.ToString() + ",\"bridge_start_filetime\":" + bridgeStart.ToFileTimeUtc().ToString()
             + ",\"agent_pid\":" + agentPid.ToString() + ",\"agent_start_filetime\":" + agentStart.ToFileTimeUtc().ToString();
      }
    } catch { json = ""; }
    _identityJson = json;
    if (json.Length == 0) {
      try { McpDiag.Log("workload: bridge or agent process not identified - no work-unit registration"); } catch { }
    }
    return json;
  }

  static string Esc(string s) {
    var sb = new StringBuilder();
    foreach (char ch in s ?? "") {
      if (ch == '"' || ch == '\\') sb.Append('\\').Append(ch);
      else if (ch < ' ') sb.Append("\\u").Append(((int)ch).ToString("x4"));
      else sb.Append(ch);
    }
    return sb.ToString();
  }

  /// <summary>
  /// Returns status 0 without contacting the daemon when the process identity is unknown. The body
  /// always carries op and identity; a register also adds the session fields, with task_id always
  /// null. Each distinct "op -&gt; status" outcome is logged once until it changes, so steady
  /// heartbeats do not flood the log.
  /// </summary>
  static KeyValuePair<int, string> Send(string op, ClientSession s, int timeoutMs = 3000) {
    string identity = IdentityJson();
    if (string.IsNullOrEmpty(identity)) return new KeyValuePair<int, string>(0, "");
    var sb = new StringBuilder("{\"op\":\"").Append(op).Append("\",").Append(identity);
    if (s != null) {
      sb.Append(",\"agent_session_id\":\"").Append(Esc(s.ServerId)).Append("\"");
      sb.Append(",\"local_grant_id\":\"").Append(Esc(s.LocalGrant)).Append("\"");
      sb.Append(",\"site_name\":\"").Append(Esc(s.Project)).Append("\"");
      sb.Append(",\"task_id\":null");
    }
    sb.Append("}");
    var hook = ClientSendHookForTest;
    var res = hook != null ? hook(BridgePath, sb.ToString()) : Post(sb.ToString(), timeoutMs);
    try { ClientSentForTest?.Invoke(op, res.Key); } catch { }
    string line = op + " -> " + res.Key.ToString();
    if (line != _lastLogged) {
      _lastLogged = line;
      try { McpDiag.Log("workload: " + line); } catch { }
    }
    return res;
  }

  /// <summary>
  /// Environment variables take precedence when both are set and the port parses as a positive
  /// number; otherwise the port and token come from the control file. A missing file, bad JSON or a
  /// missing field gives false.
  /// </summary>
  static bool Discover(out int port, out string token) {
    port = 0;
    token = null;
    string envPort = Environment.GetEnvironmentVariable("GALSATRA_MCP_CTRL_PORT");
    string envToken = Environment.GetEnvironmentVariable("GALSATRA_MCP_CTRL_TOKEN");
    if (!string.IsNullOrEmpty(envPort) && !string.IsNullOrEmpty(envToken) && int.TryParse(envPort, out int p) && p > 0) {
      port = p;
      token = envToken;
      return true;
    }
    try {
      string path = CoreMcpPlatform.McpCtrlFile();
      if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
      using (var doc = JsonDocument.Parse(File.ReadAllText(path))) {
        var root = doc.RootElement;
        if (root.TryGetProperty("port", out var v) && v.ValueKind == JsonValueKind.Number) port = v.GetInt32();
        if (root.TryGetProperty("token", out v) && v.ValueKind == JsonValueKind.String) token = v.GetString();
      }
      return port > 0 && !string.IsNullOrEmpty(token);
    } catch { return false; }
  }

  /// <summary>
  /// Status 0 means no endpoint was found or the transport failed; HTTP error statuses arrive
  /// through WebException and are returned with their body when it can be read.
  /// </summary>
  static KeyValuePair<int, string> Post(string body, int timeoutMs) {
    if (!Discover(out int port, out string token)) return new KeyValuePair<int, string>(0, "");
    try {
      var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port.ToString() + BridgePath);
      req.Method = "POST";
      // With no proxy, the request goes straight to 127.0.0.1.
      req.Proxy = null;
      req.Timeout = timeoutMs;
      req.ReadWriteTimeout = timeoutMs;
      req.Headers["Authorization"] = "Bearer " + token;
      req.ContentType = "application/json; charset=utf-8";
      byte[] bytes = Encoding.UTF8.GetBytes(body);
      req.ContentLength = bytes.Length;
      using (var rs = req.GetRequestStream()) rs.Write(bytes, 0, bytes.Length);
      using (var resp = (HttpWebResponse)req.GetResponse())
      using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) {
        return new KeyValuePair<int, string>((int)resp.StatusCode, reader.ReadToEnd());
      }
    } catch (WebException ex) {
      if (ex.Response is HttpWebResponse resp) {
        try {
          using (resp)
          using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) {
            return new KeyValuePair<int, string>((int)resp.StatusCode, reader.ReadToEnd());
          }
        } catch {
          return new KeyValuePair<int, string>((int)resp.StatusCode, "");
        }
      }
      return new KeyValuePair<int, string>(0, "");
    } catch {
      return new KeyValuePair<int, string>(0, "");
    }
  }

  /// <summary>
  /// The validated register request handed to Sink.Register; start times are the FILETIME values
  /// sent by the bridge, and CallerPid is the pid reported by the transport, or 0 or less when
  /// unknown.
  /// </summary>
  public sealed class Registration {
    public int BridgePid;
    public long BridgeStartFileTime;
    public int AgentPid;
    public long AgentStartFileTime;
    public string AgentSessionId;
    public string SiteName;
    public string TaskId;
    public int CallerPid;
  }

  /// <summary>
  /// Register returns null to accept, or a refusal code; Unregister receives the bridge pid and
  /// start time. Either delegate may be null, and a null delegate is skipped.
  /// </summary>
  public sealed class Sink {
    public Func<Registration, string> Register;
    public Action<int, long> Unregister;
  }

  internal sealed class GrantView {
    public bool Live;
    public string Site = "";
  }

  /// <summary>
  /// What the client wants registered; KeyOf combines ServerId, Project and LocalGrant, and
  /// OpenedUtc decides which session is newest.
  /// </summary>
  public sealed class ClientSession {
    public DateTime OpenedUtc;
    public string LocalGrant = "";
    public string ServerId = "";
    public string Project = "";
  }
}
