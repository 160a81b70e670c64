/*
 * Answers the code_map tool. BridgeBody checks the tool's arguments and builds a request body.
 * BridgeRelay turns that body into the server body with ServerBody and posts it, or calls
 * PostForTest, and RelayVerdict normalises transport failures, bodies without an envelope and
 * empty bodies. Render turns the relayed answer into the text the model sees; RenderData,
 * SymbolLine and the label helpers lay out a header, one block per file and a footer that says
 * whether more pages follow. OpenLineBody and OpenLine give a one-line summary from a summary-only
 * request on the short time budget, while FetchForExport walks every page by cursor, Markdown
 * renders the pages for CODEMAP.md and WriteExport saves that text on the PC.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace GalsaTra
{
  /// <summary>
  /// Tool <c>code_map</c>: where code is, without a FTP session and without reading files: one answer line per function, class, method and constant of every indexed source file, kept by the GalsaTra server. When the server keeps no map, the app has no route, or the map is being built or cannot be built, the tool explains itself instead of failing: grep_files and php_symbols stay the tools to locate code.
  /// </summary>
  internal static class AgentMcpCodeMap
  {
    /// <summary>App route of the tool.</summary>
    internal const string Route = "/mcp/bridge/code_map";
    /// <summary>Server endpoint that builds and serves the map.</summary>
    internal const string ServerPath = "/agent/code-map.php";
    /// <summary>Default answer cap.</summary>
    internal const int DEFAULT_MAX_BYTES = 40000;
    /// <summary>Minimum answer cap.</summary>
    internal const int MIN_MAX_BYTES = 4000;
    /// <summary>Time allowed for the open-line request.</summary>
    internal const int OPEN_LINE_TIMEOUT_MS = 3000;
    /// <summary>Time allowed for a relayed summary-only request.</summary>
    internal const int OPEN_LINE_SERVER_TIMEOUT_MS = 2500;
    /// <summary>Time allowed for one relayed request.</summary>
    internal const int RELAY_TIMEOUT_MS = 120000;
    /// <summary>Per line cap for the signature.</summary>
    internal const int SIG_MAX = 240;
    /// <summary>Per line cap for the doc line.</summary>
    internal const int DOC_MAX = 160;
    /// <summary>Error code of a server that keeps no map: the tool guides instead of failing.</summary>
    internal const string UnavailableCode = "CODE_MAP_UNAVAILABLE";
    /// <summary>
    /// Catalogue text the model reads through ToolJson. It names ERR_CODE_MAP_BUILDING and
    /// ERR_CODE_MAP_STALLED, the codes Render and OpenLine turn into explanations, so renaming one
    /// of those codes means changing both places.
    /// </summary>
    internal const string Description =
      "Find WHERE code is before you search or read: the server's code map, one line per function, class, method and constant (file, line, signature, first doc line). No FTP session and far fewer tokens than reading files. No arguments = the whole map, page by page (cursor); path = a folder or file; name = where that symbol is DEFINED; kind = function, class, method or constant. "+
      "Only PHP, JavaScript and TypeScript are mapped (vendor, minified and caches excluded by default). The first lines say when it was indexed and how many files are indexed, STALE or not yet: WHOLE PROJECT only when complete, otherwise a missing name may still exist - confirm with grep_files or php_symbols. "+
      "A [STALE] file has old line numbers: read_file it first. ERR_CODE_MAP_BUILDING = call again to continue building; ERR_CODE_MAP_STALLED says why it cannot be built (use grep_files / php_symbols meanwhile). It lists declarations, not what runs.";
    /// <summary>TEST HOOK: when set, the relay calls it instead of the network: (path, body, budgetMs) -> (httpStatus, rawResponseBody).</summary>
    internal static Func<string, string, int, KeyValuePair<int, string>> PostForTest;
    /// <summary>TEST HOOK: the time budget given to the last relay request.</summary>
    internal static int LastRelayTimeoutMsForTest;
    /// <summary>Constant answer when the server keeps no map: locate code with grep_files/php_symbols, nothing else to do.</summary>
    internal const string UnavailableText =
      "GALSATRA CODE MAP: not available - this GalsaTra server is older than 13.2.49.82 and keeps no code map. This is not an error and nothing was changed: use grep_files (text) or php_symbols (PHP definitions) to locate code, as before.";
    /// <summary>Constant answer when the app has no code_map route (NO_ROUTE): locate code with grep_files or php_symbols, nothing else to do.</summary>
    internal const string OldAppText =
      "GALSATRA CODE MAP: not available - the GalsaTra app on this PC is older than this MCP server and has no code_map route (NO_ROUTE). This is not an error and nothing was changed: use grep_files or php_symbols to locate code, or restart GalsaTra (tray icon > Exit, then open it) so both are the same version.";
    /// <summary>Code of a build that cannot move.</summary>
    internal const string StalledCode = "ERR_CODE_MAP_STALLED";
    /// <summary>Mapped file types when the answer carries no 'coverage' section.</summary>
    internal const string MappedTypesDefault = ".php .phtml .php5 .php7 .inc .js .mjs .cjs .jsx .ts .tsx";
    /// <summary>TEST HOOK for the open line.</summary>
    internal static bool OpenLineInTests;
    /// <summary>Label of the menu item that exports the map to 'CODEMAP.md'.</summary>
    internal const string MenuExport = "Export code map (CODEMAP.md)…";
    /// <summary>Maximum number of pages one export fetches.</summary>
    internal const int EXPORT_MAX_PAGES = 400;
    /// <summary>Bytes asked per export page (independent of <see cref="DEFAULT_MAX_BYTES"/>).</summary>
    internal const int EXPORT_PAGE_BYTES = 400000;

    /// <summary>
    /// Highest answer cap the tool honours.
    /// </summary>
    internal static int MaxMaxBytes { get { return 45000; } }

    /// <summary>
    /// The catalogue entry of the tool.
    /// </summary>
    internal static string ToolJson()
    {
      // The entry opens with a comma, so it is valid JSON only when appended after a preceding
      // entry of the tools array.
      StringBuilder sb = new StringBuilder();
      sb.Append(",{\"name\":\"code_map\",\"description\":").Append(MiniJson.Q(Description));
      sb.Append(",\"inputSchema\":{\"type\":\"object\",\"properties\":{");
      sb.Append("\"grant_id\":{\"type\":\"string\"}");
      sb.Append(",\"project_name\":{\"type\":\"string\"}");
      sb.Append(",\"path\":{\"type\":\"string\",\"description\":").Append(MiniJson.Q("a folder (everything under it) or one file")).Append("}");
      sb.Append(",\"name\":{\"type\":\"string\",\"description\":").Append(MiniJson.Q("where this symbol is defined")).Append("}");
      sb.Append(",\"kind\":{\"type\":\"string\",\"description\":").Append(MiniJson.Q("function, class, method or constant")).Append("}");
      sb.Append(",\"cursor\":{\"type\":\"string\",\"description\":").Append(MiniJson.Q("next page: the cursor of the previous answer (same path/name/kind)")).Append("}");
      // The advertised range is built from the constants, so with the shown values it reads
      // 'default 40000, 4000-45000' and stays in step with the clamp in BridgeBody.
      sb.Append(",\"max_bytes\":{\"type\":\"integer\",\"description\":").Append(MiniJson.Q("answer cap: default " + DEFAULT_MAX_BYTES + ", " + MIN_MAX_BYTES + "-" + MaxMaxBytes)).Append("}");
      sb.Append("}}}");
      return sb.ToString();
    }

    /// <summary>
    /// The body forwarded to the relay: validates the arguments and builds the request. No grant_id/project_name, or a path that is not allowed: nothing is sent.
    /// <paramref name="note"/> is filled with the max_bytes adjustment made (above the maximum or below the minimum), or null.
    /// </summary>
    internal static string BridgeBody(string args, out string err, out string note)
    {
      err = null;
      note = null;
      // Empty or missing arguments parse as an empty object, and a null parse result falls back to
      // an empty dictionary, so the checks below always have a dictionary to read and unusable
      // input ends in the missing-project error.
      Dictionary<string, object> a = MiniJson.ParseObject(string.IsNullOrEmpty(args) ? "{}" : args) ?? new Dictionary<string, object>();
      string grant = MiniJson.Str(a, "grant_id").Trim();
      string proj = MiniJson.Str(a, "project_name").Trim();
      // Either identifier is enough and both may be sent; whitespace-only values count as absent
      // because of the Trim above.
      if (grant == "" && proj == "")
      {
        err = "code_map needs 'grant_id' (from open_project) or 'project_name' to identify the project. Nothing was sent.";
        return null;
      }
      /* path is refused here, before anything is sent, when it is not authorized. */
      string path = MiniJson.Str(a, "path").Trim();
      string name = MiniJson.Str(a, "name").Trim();
      string kind = MiniJson.Str(a, "kind").Trim();
      string cursor = MiniJson.Str(a, "cursor").Trim();
      // A null answer from the authorization check means the path is refused; an empty path skips
      // the check and asks for the whole map.
      if (path != "" && AgentAuthorizationCore.ReadPathAllowedRel(path) == null)
      {
        err = "code_map: path '" + path + "' escapes the project root or is the .sync/.galsatra control area, which is never mapped. Nothing was sent.";
        return null;
      }
      int maxBytes = DEFAULT_MAX_BYTES;
      object mb;
      // Only a numeric JSON value, read here as double, is honoured; a string such as "5000" or
      // any other type keeps the default 40000 and produces no note.
      if (a.TryGetValue("max_bytes", out mb) && mb is double)
      {
        // The cast truncates any fraction, so 5000.9 becomes 5000. Example: 100 is raised to 4000
        // and 90000 is lowered to 45000, each with a note for the model, while 20000 passes
        // unchanged.
        long req = (long)(double)mb;
        /* Anything outside the cap range is brought into it here and never sent as asked. */
        if (req < MIN_MAX_BYTES) { maxBytes = MIN_MAX_BYTES; note = "max_bytes " + req + " is below the minimum: " + MIN_MAX_BYTES + " was used."; }
        else if (req > MaxMaxBytes) { maxBytes = MaxMaxBytes; note = "max_bytes " + req + " is more than your client accepts (~" + MaxMaxBytes + "): " + MaxMaxBytes + " was used."; }
        else maxBytes = (int)req;
      }
      // Only non-empty fields are written, each followed by a comma, and max_bytes always closes
      // the object, so no comma is left dangling. project_name travels under the key project_id.
      StringBuilder sb = new StringBuilder("{");
      if (grant != "") sb.Append("\"grant_id\":").Append(MiniJson.Q(grant)).Append(",");
      if (proj != "") sb.Append("\"project_id\":").Append(MiniJson.Q(proj)).Append(",");
      if (path != "") sb.Append("\"path\":").Append(MiniJson.Q(path)).Append(",");
      if (name != "") sb.Append("\"name\":").Append(MiniJson.Q(name)).Append(",");
      if (kind != "") sb.Append("\"kind\":").Append(MiniJson.Q(kind)).Append(",");
      if (cursor != "") sb.Append("\"cursor\":").Append(MiniJson.Q(cursor)).Append(",");
      sb.Append("\"max_bytes\":").Append(maxBytes).Append("}");
      return sb.ToString();
    }

    /// <summary>
    /// Body forwarded to the server: the project's wire identifier plus path/name/kind/cursor/max_bytes of the bridge body.
    /// <paramref name="summaryOnly"/> receives "summary_only" of the bridge body, which is passed on.
    /// </summary>
    internal static string ServerBody(string projWire, string bridgeBody, out bool summaryOnly)
    {
      // The bridge body is parsed again rather than passed through, so only the keys listed below
      // reach the server and grant_id never does; the project travels only as projWire.
      Dictionary<string, object> a = MiniJson.ParseObject(bridgeBody ?? "") ?? new Dictionary<string, object>();
      object so;
      // summary_only counts only as a JSON true. OpenLineBody writes it and BridgeBody never does.
      summaryOnly = a.TryGetValue("summary_only", out so) && so is bool && (bool)so;
      // A null projWire is sent as an empty string.
      StringBuilder sb = new StringBuilder("{\"project_id\":").Append(MiniJson.Q(projWire ?? ""));
      foreach (string k in new string[] { "path", "name", "kind", "cursor" })
      {
        string v = MiniJson.Str(a, k).Trim();
        if (v != "") sb.Append(",").Append(MiniJson.Q(k)).Append(":").Append(MiniJson.Q(v));
      }
      object mb;
      // max_bytes is forwarded only when positive and is not clamped again here; its range comes
      // from BridgeBody or OpenLineBody.
      if (a.TryGetValue("max_bytes", out mb) && mb is double && (double)mb > 0) sb.Append(",\"max_bytes\":").Append((long)(double)mb);
      if (summaryOnly) sb.Append(",\"summary_only\":true");
      return sb.Append("}").ToString();
    }

    /// <summary>Envelope of an unavailable map: "ok" false with code and error CODE_MAP_UNAVAILABLE and the reason.</summary>
    internal static string UnavailableJson(string why)
    {
      // The code is written under both 'code' and 'error', so Code finds it whichever key is
      // present, and Render maps it to UnavailableText.
      return "{\"ok\":false,\"code\":\"" + UnavailableCode + "\",\"error\":\"" + UnavailableCode + "\",\"reason\":" + MiniJson.Q(why) + "}";
    }

    /// <summary>
    /// Relay of one request: returns the (status, raw body) to render for the model, as judged by <see cref="RelayVerdict"/>.
    /// Rejects a "path" that escapes the project root before calling the server.
    /// </summary>
    internal static KeyValuePair<int, string> BridgeRelay(string projWire, string bridgeBody, string bearer)
    {
      // The path rule is checked again here, independently of BridgeBody, so any body given to the
      // relay with a denied path is refused before the network is used; the 403 reason tells the
      // model to omit path.
      string path = MiniJson.Str(MiniJson.ParseObject(bridgeBody ?? "") ?? new Dictionary<string, object>(), "path").Trim();
      if (path != "" && AgentAuthorizationCore.ReadPathAllowedRel(path) == null)
        return new KeyValuePair<int, string>(403, "{\"ok\":false,\"error\":\"PATH_DENIED\",\"reason\":\"the path escapes the project root, or is the .sync/.galsatra control area, which is never mapped. Omit 'path' for the whole map.\"}");
      bool summaryOnly;
      string body = ServerBody(projWire, bridgeBody, out summaryOnly);
      // A summary-only request gets 2500 ms so the open line does not wait long, and every other
      // request gets up to 120000 ms. The chosen budget is recorded for tests.
      int budget = summaryOnly ? OPEN_LINE_SERVER_TIMEOUT_MS : RELAY_TIMEOUT_MS;
      LastRelayTimeoutMsForTest = budget;
      int status; string raw;
      // The hook is read once into a local, so a reset between the null test and the call cannot
      // leave a null delegate being invoked. A null body from the hook becomes an empty string.
      Func<string, string, int, KeyValuePair<int, string>> hook = PostForTest;
      if (hook != null) { KeyValuePair<int, string> t = hook(ServerPath, body, budget); status = t.Key; raw = t.Value ?? ""; }
      else { ApiResponse r = RemoteApi.PostJson(ServerPath, body, bearer, budget); status = r != null && r.HttpStatus > 0 ? r.HttpStatus : 0; raw = r != null && r.RawBody != null ? r.RawBody : ""; }
      return RelayVerdict(status, raw);
    }

    /// <summary>
    /// Verdict of one relayed request: a transport failure becomes a retryable 503, a 404/405 without a JSON envelope an unavailable map, an empty body a CODE_MAP_FAILED; anything else is returned as received.
    /// </summary>
    internal static KeyValuePair<int, string> RelayVerdict(int status, string raw)
    {
      // Status 0 means no HTTP answer at all, and it becomes 503 with transient true and
      // retry_after_seconds 5.
      if (status == 0) return new KeyValuePair<int, string>(503, "{\"ok\":false,\"error\":\"CODE_MAP_FAILED\",\"reason\":\"relay_transport\",\"retry_after_seconds\":5,\"transient\":true}");
      Dictionary<string, object> root = MiniJson.ParseObject(raw ?? "");
      // An answer counts as an envelope only when it parses as an object holding an 'ok' key; a
      // 404 page of HTML or plain text does not.
      bool json = root != null && root.ContainsKey("ok");
      // A 404 or 405 without an envelope means the server has no such endpoint and is reported as
      // the unavailable map. A 404 that carries an envelope, such as ERR_NOT_FOUND, is passed on
      // unchanged.
      if ((status == 404 || status == 405) && !json) return new KeyValuePair<int, string>(404, UnavailableJson("server_without_code_map"));
      // An empty body keeps an error status, but a status below 400 is replaced by 502 because
      // there is nothing to render. Example: (200, "") gives 502 with CODE_MAP_FAILED and
      // empty_body.
      if (string.IsNullOrEmpty(raw)) return new KeyValuePair<int, string>(status >= 400 ? status : 502, "{\"ok\":false,\"error\":\"CODE_MAP_FAILED\",\"reason\":\"empty_body\"}");
      return new KeyValuePair<int, string>(status, raw);
    }

    /// <summary>Code of an error envelope: {"code":...}, else {"error":...}.</summary>
    private static string Code(Dictionary<string, object> root)
    {
      // 'code' wins over 'error', so an envelope holding both returns the value of 'code'.
      string c = MiniJson.Str(root, "code");
      return c != "" ? c : MiniJson.Str(root, "error");
    }

    /// <summary>Boolean field with default false (envelopes come from JSON: only a boolean counts).</summary>
    private static bool Bool(Dictionary<string, object> d, string k) { object v; return d != null && d.TryGetValue(k, out v) && v is bool && (bool)v; }

    /// <summary>Single line field: whitespace runs become one space, cut at 'max' (a value never reaches a message through its own line breaks).</summary>
    private static string OneLine(string s, int max)
    {
      // Only CR, LF, tab and space count as whitespace. A run of them becomes one space, and
      // leading ones are dropped because nothing is appended while the builder is empty. Example:
      // two spaces, 'a', two line breaks, a tab and 'b' give 'a b'.
      if (string.IsNullOrEmpty(s)) return "";
      StringBuilder sb = new StringBuilder(s.Length);
      bool space = false;
      foreach (char c in s)
      {
        if (c == '\r' || c == '\n' || c == '\t' || c == ' ') { if (!space && sb.Length > 0) sb.Append(' '); space = true; continue; }
        sb.Append(c); space = false;
      }
      // Trim removes the single space left behind by whitespace at the end of the input.
      string t = sb.ToString().Trim();
      // A cut adds three dots after max characters, so a cut result is max + 3 characters long.
      return t.Length > max ? t.Substring(0, max) + "..." : t;
    }

    /// <summary>Numeric field ("?" when missing; InvariantCulture always).</summary>
    private static string Num(Dictionary<string, object> d, string k) { long v = MiniJson.Num(d, k, -1); return v >= 0 ? v.ToString(CultureInfo.InvariantCulture) : "?"; }

    /// <summary>
    /// Final picture of the tool: parses the relayed answer ("ok" true -> the data rendered as text; otherwise the answer as received), turns NO_ROUTE, an unavailable map, a map being built and a stalled build into explanations (ok = true: not an MCP tool error), and words a not-found answer.
    /// </summary>
    internal static string Render(string fwd, int status, string label, string note, int maxBytes, out bool ok)
    {
      // ok stays false only for answers passed on as received and for the reworded not-found
      // answer. Each explained state sets it true, so the client does not report a tool error.
      ok = false;
      Dictionary<string, object> root = MiniJson.ParseObject(fwd ?? "");
      string code = root != null ? Code(root) : "";
      // Recognised codes are checked before the 'ok' flag, so an envelope with ok false and one of
      // these codes becomes an explanation rather than an error.
      if (code == "NO_ROUTE") { ok = true; return OldAppText; }
      // A 404 whose body is not JSON at all is also read as a server without a map, which covers a
      // non-JSON 404 that reaches Render without being rewritten.
      if (code == UnavailableCode || (root == null && status == 404)) { ok = true; return UnavailableText; }
      if (code == "ERR_CODE_MAP_BUILDING") { ok = true; return BuildingText(root, false); }
      if (code == StalledCode) { ok = true; return StalledText(root, false); }
      // Any other non-JSON answer is returned exactly as received, with ok false.
      if (root == null) return fwd;
      object sok;
      if (!(root.TryGetValue("ok", out sok) && sok is bool && (bool)sok))
      {
        // A not-found answer is rebuilt with only its message and the two not_found fields. The
        // message prefers 'message', then 'reason', then the words 'not found'.
        if (code == "ERR_NOT_FOUND")
        {
          string note404 = MiniJson.Str(root, "message");
          if (note404 == "") note404 = MiniJson.Str(root, "reason");
          Dictionary<string, object> d404 = MiniJson.Obj(root, "data");
          string missing = MiniJson.Str(d404, "not_found");
          string why = MiniJson.Str(d404, "not_found_reason");
          // When a symbol is missing from a file, the hint about checking the project and the path
          // is left out. For any other not_found value the hint is added, because absence from the
          // map proves nothing about the hosting.
          bool symbolLevel = missing == "symbol_not_in_file" || missing == "symbol_absent";
          return "{\"ok\":false,\"code\":\"ERR_NOT_FOUND\"" + (missing != "" ? ",\"not_found\":" + MiniJson.Q(missing) : "") + (why != "" ? ",\"not_found_reason\":" + MiniJson.Q(why) : "") + ",\"message\":" + MiniJson.Q("code_map: " + (note404 != "" ? note404 : "not found") + (symbolLevel ? "" : " - check the project name (list_projects) and the path (list_dir); a folder or file that is not in the map is not proof it does not exist on the hosting.")) + "}";
        }
        return fwd;
      }
      ok = true;
      // The payload under 'data' is rendered, and an envelope without 'data' is rendered from its
      // root fields.
      return RenderData(MiniJson.Obj(root, "data") ?? root, label, note, maxBytes);
    }

    /// <summary>
    /// Text of a map that is still being built: its progress, state, the server's message and the time to wait.
    /// </summary>
    internal static string BuildingText(Dictionary<string, object> root, bool openLine)
    {
      // Progress is read from data.progress, or else from data itself; in that case data fields
      // such as 'state' also appear in the progress list.
      Dictionary<string, object> data = root != null ? MiniJson.Obj(root, "data") : null;
      Dictionary<string, object> prog = data != null ? (MiniJson.Obj(data, "progress") ?? data) : null;
      List<string> pv = new List<string>();
      if (prog != null) foreach (KeyValuePair<string, object> p in prog)
      {
        // Numbers are shown as whole numbers and strings only up to 60 characters, while booleans,
        // objects and longer strings are left out. Example: progress {done: 120, total: 400} gives
        // ' (progress: done 120, total 400)'.
        if (p.Value is double) pv.Add(p.Key + " " + ((long)(double)p.Value).ToString(CultureInfo.InvariantCulture));
        else if (p.Value is string && ((string)p.Value).Length <= 60) pv.Add(p.Key + " " + (string)p.Value);
      }
      string pg = pv.Count > 0 ? " (progress: " + string.Join(", ", pv.ToArray()) + ")" : "";
      string state = data != null ? MiniJson.Str(data, "state") : "";
      // The open-line form is short and never includes the server message; it names started_utc
      // only when a state is present.
      if (openLine)
      {
        if (state == "") return "GALSATRA CODE MAP: being built for this project" + pg + "; until it is ready use grep_files / php_symbols (code_map says when it is).";
        string started = OneLine(MiniJson.Str(data, "started_utc"), 40);
        return "GALSATRA CODE MAP: being built for this project" + pg + (started != "" ? ", since " + started : "") + "; each code_map call continues it (about 10 s of work), until it is ready use grep_files / php_symbols.";
      }
      // Without a state, the full text carries no server message and no wait time, only the
      // instruction to call again.
      if (state == "") return "GALSATRA CODE MAP: being built for this project" + pg + " (ERR_CODE_MAP_BUILDING). This is not an error and nothing was changed: call code_map again in a little while; meanwhile locate code with grep_files or php_symbols.";
      string msg = root != null ? OneLine(MiniJson.Str(root, "message"), 700) : "";
      // Only a positive retry_after_seconds is quoted; a value of 0 or a missing value gives 'in a
      // little while'.
      long retry = MiniJson.Num(data, "retry_after_seconds", -1);
      return "GALSATRA CODE MAP: being built for this project" + pg + " (ERR_CODE_MAP_BUILDING, state " + OneLine(state, 20) + ")." + (msg != "" ? " SERVER: " + msg : "") + " This is not an error and nothing was changed: call code_map again" + (retry > 0 ? " in " + retry.ToString(CultureInfo.InvariantCulture) + " s" : " in a little while") + " - each call continues the build; meanwhile locate code with grep_files or php_symbols.";
    }

    /// <summary>Short words for the build's failure reason.</summary>
    private static string ReasonShort(string r)
    {
      // An unknown reason is shown as received and an empty reason gets a generic phrase; 'paced'
      // and 'busy' share one wording.
      switch (r)
      {
        case "ftp_login": return "the hosting refuses GalsaTra's FTP login";
        case "ftp_connect": return "the FTP server of the hosting does not answer";
        case "vault": return "the hosting password stored in GalsaTra cannot be decrypted";
        case "repo_unreadable": return "the project's repository on GalsaTra cannot be read";
        case "error": return "an internal error of the GalsaTra server";
        case "lock_unavailable": return "the GalsaTra server cannot store the map";
        case "step_killed": return "the GalsaTra server stops the build steps before they save";
        case "paced": case "busy": return "no progress for a long time";
        default: return r != "" ? r : "the last attempt failed";
      }
    }

    /// <summary>
    /// Text of a build that cannot move: the reason, the number of attempts, the server's message and the time to wait.
    /// </summary>
    internal static string StalledText(Dictionary<string, object> root, bool openLine)
    {
      Dictionary<string, object> data = root != null ? MiniJson.Obj(root, "data") : null;
      string reason = OneLine(MiniJson.Str(data, "reason"), 40);
      string next = OneLine(MiniJson.Str(data, "next_try_utc"), 40);
      string since = OneLine(MiniJson.Str(data, "since_utc"), 40);
      // The open-line form shows the reason in words together with since_utc and next_try_utc,
      // each already cut to 40 characters by OneLine.
      if (openLine) return "GALSATRA CODE MAP: not available now - " + ReasonShort(reason) + (since != "" ? " (since " + since + ")" : "") + (next != "" ? "; GalsaTra tries again after " + next : "") + "; use grep_files / php_symbols (code_map gives the reason and the fix).";
      string msg = root != null ? OneLine(MiniJson.Str(root, "message"), 1200) : "";
      // A tries value of 0 is still shown as 'attempts 0', and only a missing or negative value is
      // left out. A server message, when present, replaces the ReasonShort wording.
      long tries = MiniJson.Num(data, "tries", -1);
      long retry = MiniJson.Num(data, "retry_after_seconds", -1);
      StringBuilder sb = new StringBuilder("GALSATRA CODE MAP: NOT AVAILABLE right now (ERR_CODE_MAP_STALLED");
      if (reason != "") sb.Append(", reason ").Append(reason);
      if (tries >= 0) sb.Append(", attempts ").Append(tries.ToString(CultureInfo.InvariantCulture));
      sb.Append("): ").Append(msg != "" ? msg : ReasonShort(reason) + ".");
      if (retry > 0) sb.Append(" retry_after_seconds: ").Append(retry.ToString(CultureInfo.InvariantCulture)).Append(".");
      sb.Append(" This is not an error of your work and nothing was changed: locate code with grep_files or php_symbols.");
      return sb.ToString();
    }

    /// <summary>Label of a file whose symbols are shown only in part: which ones, and where the rest is; empty for a whole file.</summary>
    internal static string PartLabel(Dictionary<string, object> f, int shown, bool hasCursor)
    {
      // The offset defaults to 0 and the total to -1, and a total of -1 prints as '?'.
      long total = MiniJson.Num(f, "symbols_total", -1);
      long offset = MiniJson.Num(f, "symbols_offset", 0);
      bool trunc = Bool(f, "symbols_truncated");
      // A file given whole, meaning not truncated and starting at its first symbol, gets no label.
      if (!trunc && offset <= 0) return "";
      // A negative offset on a truncated file is treated as 0, so the range still starts at 1.
      if (offset < 0) offset = 0;
      string scope = total >= 0 ? total.ToString(CultureInfo.InvariantCulture) : "?";
      // The range is one-based. Example: offset 50, 30 symbols shown, total 120, truncated with
      // symbols_continue and a cursor gives '[symbols 51-80 of 120: the rest of this file is on
      // the next page (cursor)]'.
      StringBuilder sb = new StringBuilder("  [symbols ").Append(offset + 1).Append("-").Append(offset + shown).Append(" of ").Append(scope);
      // A non-truncated part with an offset is the last chunk of its file. A truncated part
      // without symbols_continue, or without a cursor in this answer, cannot be paged to, so the
      // label tells the model to narrow the request.
      if (!trunc) sb.Append(", the rest of this file]");
      else if (Bool(f, "symbols_continue") && hasCursor) sb.Append(": the rest of this file is on the next page (cursor)]");
      else sb.Append(": the other symbols of this file are NOT shown - ask with name or kind, or with path set to this file]");
      return sb.ToString();
    }

    /// <summary>Label of a file's index level: a path-only file is searched with grep_files.</summary>
    internal static string LevelLabelOf(Dictionary<string, object> f)
    {
      // Only the 'path' and 'functions' levels get a label; any other or missing level gets none.
      string lv = MiniJson.Str(f, "index_level");
      if (lv == "path") return "  [path only: code not analysed, use grep_files]";
      if (lv == "functions") return "  [level functions: methods of unnamed objects not listed]";
      return "";
    }

    /// <summary>
    /// List of the server's coverage types, e.g. ".php .phtml .js .ts"; answers without it keep <see cref="MappedTypesDefault"/>.
    /// </summary>
    internal static string MappedTypes(Dictionary<string, object> coverage)
    {
      // Non-string entries, empty strings and entries over 12 characters are dropped, and the
      // fixed MappedTypesDefault list is used when nothing remains.
      List<object> tl = coverage != null ? MiniJson.Arr(coverage, "file_types") : null;
      List<string> parts = new List<string>();
      if (tl != null) foreach (object t in tl)
      {
        string s = t as string;
        if (!string.IsNullOrEmpty(s) && s.Length <= 12) parts.Add(s);
      }
      return parts.Count > 0 ? string.Join(" ", parts.ToArray()) : MappedTypesDefault;
    }

    /// <summary>Renders the 'data' of an 'ok' envelope: header (indexed_at, source, counts, coverage, stale files, mapped types), server notes and symbols grouped by file, cut at a file boundary when the answer would exceed the cap.</summary>
    internal static string RenderData(Dictionary<string, object> d, string label, string note, int maxBytes)
    {
      // A zero or negative cap falls back to the default 40000.
      if (maxBytes <= 0) maxBytes = DEFAULT_MAX_BYTES;
      Dictionary<string, object> counts = MiniJson.Obj(d, "counts");
      Dictionary<string, object> src = MiniJson.Obj(d, "source");
      bool complete = Bool(d, "complete");
      bool building = Bool(d, "building");
      // Missing counts read as 0 here, so the coverage logic treats them as absent, while the
      // header prints them as '?' through Num.
      long pending = MiniJson.Num(counts, "files_pending", 0);
      long stale = MiniJson.Num(counts, "files_stale", 0);
      long excluded = MiniJson.Num(counts, "files_excluded", 0);
      string sk = MiniJson.Str(src, "kind");
      string sref = OneLine(MiniJson.Str(src, "ref"), 80);
      // Example: kind repo with ref abc gives 'repository commit abc', and kind walk without a ref
      // gives 'walk of the hosting'. An unknown kind is shown as received and a missing one as
      // '?'.
      string kindLabel = sk == "repo" ? "repository commit " + (sref != "" ? sref : "?") : sk == "walk" ? "walk of the hosting" + (sref != "" ? " (" + sref + ")" : "") : sk != "" ? sk : "?";
      StringBuilder hdr = new StringBuilder();
      hdr.Append("GALSATRA CODE MAP").Append(string.IsNullOrEmpty(label) ? "" : " of " + label).Append(" - one line per symbol: line  kind  signature  - doc\n");
      hdr.Append("indexed_at: ").Append(MiniJson.Str(d, "indexed_at") != "" ? MiniJson.Str(d, "indexed_at") : "?");
      hdr.Append(" | source: ").Append(kindLabel);
      hdr.Append("\n");
      hdr.Append("files: ").Append(Num(counts, "files_indexed")).Append(" indexed, ").Append(Num(counts, "files_stale")).Append(" stale, ").Append(Num(counts, "files_pending")).Append(" not indexed yet, ").Append(Num(counts, "files_excluded")).Append(" excluded | symbols: ").Append(Num(counts, "symbols")).Append("\n");
      List<object> flist = MiniJson.Arr(d, "files");
      string cursor = MiniJson.Str(d, "next_cursor");
      // Partly shown files are collected before the listing because the coverage line above it
      // must already name them.
      List<string> trunc = new List<string>();
      if (flist != null) foreach (object f in flist)
      {
        Dictionary<string, object> fd = f as Dictionary<string, object>;
        if (fd != null && Bool(fd, "symbols_truncated")) trunc.Add(OneLine(MiniJson.Str(fd, "path"), 200));
      }
      if (trunc.Count > 0)
      {
        // A partly shown file overrides the whole-project claim for this page even when the map
        // itself is complete. Only the first path is named and the others are counted.
        hdr.Append("COVERAGE: NOT the whole project in this page - ").Append(trunc[0]).Append(trunc.Count > 1 ? " and " + (trunc.Count - 1).ToString() + " more" : "").Append(" shows only PART of its symbols (see the file line)").Append(complete && !building && pending == 0 ? "; the map itself covers the whole project" : "; the map is not complete either").Append(".\n");
      }
      else if (complete && !building && pending == 0) hdr.Append("COVERAGE: the WHOLE project's source files are indexed").Append(excluded > 0 ? " (except the " + excluded + " excluded by the map's rules)" : "").Append(".\n");
      else hdr.Append("COVERAGE: NOT the whole project").Append(pending > 0 ? " - " + pending + " files are not indexed yet" : "").Append(building ? " (the map is still being built)" : "").Append(". A name missing here may still be defined in a file not indexed yet: confirm with grep_files or php_symbols.\n");
      if (stale > 0) hdr.Append("STALE: ").Append(stale).Append(" files have symbols from an older content (changed outside GalsaTra, or a GalsaTra write that could not be re-read and indexed at once), marked [STALE]: their line numbers may be wrong - read_file before relying on them.\n");
      hdr.Append("MAPPED FILE TYPES: ").Append(MappedTypes(MiniJson.Obj(d, "coverage"))).Append(" only (a .phtml template is mapped, as PHP). HTML, CSS, JSON, other template formats (.twig .tpl .mustache .hbs ...) and every other extension are never mapped: a file that is not in the map is not proof that it does not exist (list_dir, stat_many and grep_files see every file).\n");
      /* The server's notes, each line cut to 600 characters. */
      List<object> notes = MiniJson.Arr(d, "notes");
      // Non-string and empty notes are skipped, and each note is flattened to one line so it
      // cannot break the layout.
      if (notes != null) foreach (object n in notes) { string line = n as string; if (!string.IsNullOrEmpty(line)) hdr.Append("SERVER NOTE: ").Append(OneLine(line, 600)).Append("\n"); }
      // The caller's note is printed unchanged, without OneLine.
      if (!string.IsNullOrEmpty(note)) hdr.Append("NOTE: ").Append(note).Append("\n");
      StringBuilder body = new StringBuilder();
      int shownFiles = 0, shownSym = 0; string lastPath = null; bool cutByClient = false;
      // 600 bytes are held back for the closing MORE, END or CUT line. Example: a cap of 40000 and
      // a 1400-byte header leave 38000 bytes for the file blocks.
      int budget = maxBytes - Encoding.UTF8.GetByteCount(hdr.ToString()) - 600;
      if (flist != null) foreach (object f in flist)
      {
        Dictionary<string, object> fd = f as Dictionary<string, object>; if (fd == null) continue;
        StringBuilder part = new StringBuilder();
        string lang = MiniJson.Str(fd, "lang");
        List<object> syms = MiniJson.Arr(fd, "symbols");
        // Each file block is its path line with its labels followed by one line per symbol. The
        // block is built whole before the size test, so a cut can fall only between files.
        part.Append(OneLine(MiniJson.Str(fd, "path"), EXPORT_MAX_PAGES)).Append(lang != "" ? "  [" + lang + "]" : "").Append(Bool(fd, "stale") ? "  [STALE]" : "").Append(Bool(fd, "from_write") ? "  [written after the indexed commit]" : "").Append(LevelLabelOf(fd)).Append(PartLabel(fd, syms == null ? 0 : syms.Count, cursor != "")).Append("\n");
        int nSym = 0;
        if (syms != null) foreach (object s in syms)
        {
          Dictionary<string, object> sd = s as Dictionary<string, object>; if (sd == null) continue;
          part.Append(SymbolLine(sd, lang)).Append("\n"); nSym++;
        }
        /* Cut at a file boundary: a cap mid file hides symbols the model thinks do not exist. */
        if (Encoding.UTF8.GetByteCount(body.ToString()) + Encoding.UTF8.GetByteCount(part.ToString()) > budget && shownFiles > 0) { cutByClient = true; break; }
        // lastPath keeps the last file actually shown, which the cut footer names.
        body.Append(part); shownFiles++; shownSym += nSym; lastPath = MiniJson.Str(fd, "path");
      }
      StringBuilder out0 = new StringBuilder(hdr.ToString());
      // When no file is shown, 'name' from the answer explains an empty definition search. The
      // incompleteness warning is added unless the map is complete with nothing pending.
      if (shownFiles == 0)
      {
        string name = MiniJson.Str(d, "name");
        out0.Append("No symbols in this selection").Append(name != "" ? " (no definition of '" + name + "' in the indexed files)" : "").Append(".").Append(complete && pending == 0 ? "" : " The map is not complete, so this does not prove the code is absent.").Append("\n");
      }
      else out0.Append(body);
      // When the client cut the page, the server cursor is withheld because following it would
      // skip the files dropped here, so the model must narrow with path or name.
      if (cutByClient) out0.Append("CUT BY THE CLIENT at about ").Append(maxBytes).Append(" bytes after ").Append(lastPath ?? "?").Append(" (").Append(shownFiles).Append(" files, ").Append(shownSym).Append(" symbols shown): the server sent more than max_bytes. The files after it in this page are NOT shown and the cursor was NOT given, because following it would skip them - narrow with path or name.");
      else if (cursor != "") out0.Append("MORE: this is one page (").Append(shownFiles).Append(" files, ").Append(shownSym).Append(" symbols). For the next page call code_map again with cursor:").Append(MiniJson.Q(cursor)).Append(" and the same path/name/kind.");
      else out0.Append("END: ").Append(shownFiles).Append(" files, ").Append(shownSym).Append(" symbols in this answer; no more pages.");
      return out0.ToString();
    }

    /// <summary>
    /// Line of one symbol for the answer and for <c>CODEMAP.md</c>: line, kind, signature, and the first doc line. Methods carry their parent; the signature is used when there is one.
    /// </summary>
    internal static string SymbolLine(Dictionary<string, object> s, string lang)
    {
      // A missing or non-positive line number prints as '?', and so does a missing kind.
      long line = MiniJson.Num(s, "line", 0);
      string kind = OneLine(MiniJson.Str(s, "kind"), 20);
      string name = OneLine(MiniJson.Str(s, "name"), 120);
      string sig = OneLine(MiniJson.Str(s, "signature"), SIG_MAX);
      string parent = OneLine(MiniJson.Str(s, "parent"), 120);
      string doc = OneLine(MiniJson.Str(s, "doc"), DOC_MAX);
      string what = sig != "" ? sig : name;
      // The parent is prefixed only when the text does not already contain it, using '::' for php
      // and '.' otherwise. Example: parent Cart, name add and lang php give 'Cart::add', while a
      // signature already reading 'Cart.add(x)' stays unchanged.
      if (parent != "" && what.IndexOf(parent, StringComparison.Ordinal) < 0) what = parent + (lang == "php" ? "::" : ".") + what;
      StringBuilder sb = new StringBuilder("  ");
      sb.Append(line > 0 ? line.ToString(CultureInfo.InvariantCulture) : "?").Append("  ").Append(kind != "" ? kind : "?").Append("  ").Append(what);
      // approx marks a symbol found by a pattern match rather than by a tokenizer, as the export's
      // format line explains.
      if (Bool(s, "approx")) sb.Append("  ~approx");
      if (doc != "") sb.Append("  - ").Append(doc);
      return sb.ToString();
    }

    /// <summary>
    /// Body of the summary-only request of the open line: the grant, else the project, at the minimum answer cap.
    /// </summary>
    internal static string OpenLineBody(string grantId, string projectName)
    {
      StringBuilder sb = new StringBuilder("{");
      // The grant takes precedence, and without one the project name is sent, as an empty string
      // when null. The cap is the minimum 4000, and summary_only selects the short relay budget in
      // BridgeRelay.
      if (!string.IsNullOrEmpty(grantId)) sb.Append("\"grant_id\":").Append(MiniJson.Q(grantId)).Append(",");
      else sb.Append("\"project_id\":").Append(MiniJson.Q(projectName ?? "")).Append(",");
      return sb.Append("\"summary_only\":true,\"max_bytes\":").Append(MIN_MAX_BYTES).Append("}").ToString();
    }

    /// <summary>Renders the answer into the single line code_map shows at open: counts and indexed_at, plus 'stale'/'pending' when the indexing is not over, and the reminder of the tool order. Returns null when the answer is not an 'ok' envelope or carries no counts.</summary>
    internal static string OpenLine(string bridgeAnswer)
    {
      Dictionary<string, object> root = MiniJson.ParseObject(bridgeAnswer ?? "");
      // A null result means there is no line to show. That covers an unparsable answer, a non-ok
      // envelope that is neither building nor stalled, and an answer without usable counts.
      if (root == null) return null;
      string code = Code(root);
      if (code == "ERR_CODE_MAP_BUILDING") return BuildingText(root, true);
      if (code == StalledCode) return StalledText(root, true);
      if (!Bool(root, "ok")) return null;
      Dictionary<string, object> d = MiniJson.Obj(root, "data") ?? root;
      Dictionary<string, object> counts = MiniJson.Obj(d, "counts");
      if (counts == null) return null;
      long files = MiniJson.Num(counts, "files_indexed", -1), syms = MiniJson.Num(counts, "symbols", -1);
      // Both files_indexed and symbols must be present and non-negative; if either is missing the
      // whole line is absent rather than showing '?'.
      if (files < 0 || syms < 0) return null;
      long stale = MiniJson.Num(counts, "files_stale", 0), pending = MiniJson.Num(counts, "files_pending", 0);
      // The map counts as whole only when it is complete, not building and has nothing pending,
      // the same rule RenderData uses for its coverage line.
      bool whole = Bool(d, "complete") && !Bool(d, "building") && pending == 0;
      string ia = OneLine(MiniJson.Str(d, "indexed_at"), 40);
      StringBuilder sb = new StringBuilder("GALSATRA CODE MAP: "); sb.Append(files).Append(" files, ").Append(syms).Append(" symbols, updated ").Append(ia != "" ? ia : "(time not given)");
      List<string> st = new List<string>();
      // Example: 120 files, 950 symbols, 3 pending and 2 stale give '... updated T (not the whole
      // project yet: 3 files not indexed; 2 stale); use code_map before grep_files/read_file.'
      if (!whole) st.Add(pending > 0 ? "not the whole project yet: " + pending + " files not indexed" : "not the whole project yet");
      if (stale > 0) st.Add(stale + " stale");
      if (st.Count > 0) sb.Append(" (").Append(string.Join("; ", st.ToArray())).Append(")");
      sb.Append("; use code_map before grep_files/read_file.");
      return sb.ToString();
    }

    /// <summary>Fetches every page of the map for an export and renders it as markdown; on a transport failure, an unavailable, building or stalled map, or a failed answer, returns the error and saves nothing.</summary>
    internal static Export FetchForExport(string projWire, string label, Func<string, KeyValuePair<int, string>> post, DateTime nowUtc)
    {
      Export r = new Export();
      List<Dictionary<string, object>> pages = new List<Dictionary<string, object>>();
      // The first request carries no cursor and each later one sends the previous page's
      // next_cursor. No path, name or kind is ever sent, so the export always asks for the whole
      // map.
      string cursor = "";
      for (int page = 0; page < EXPORT_MAX_PAGES; page++)
      {
        StringBuilder body = new StringBuilder("{\"project_id\":").Append(MiniJson.Q(projWire ?? ""));
        if (cursor != "") body.Append(",\"cursor\":").Append(MiniJson.Q(cursor));
        // Each page asks for 400000 bytes, far above the tool's 45000 cap, so a large map needs
        // fewer requests.
        body.Append(",\"max_bytes\":").Append(EXPORT_PAGE_BYTES).Append("}");
        KeyValuePair<int, string> answer;
        // Any exception from the post delegate ends the export, reporting only the exception's
        // type name, and no page is kept.
        try { answer = post(body.ToString()); }
        catch (Exception ex) { r.Error = "The GalsaTra server could not be reached (" + ex.GetType().Name + "). Nothing was saved."; return r; }
        // Pages go through RelayVerdict like tool answers, so status 0 becomes a CODE_MAP_FAILED
        // envelope that the generic failure branch below reports with its code.
        KeyValuePair<int, string> verdict = RelayVerdict(answer.Key, answer.Value);
        Dictionary<string, object> root = MiniJson.ParseObject(verdict.Value ?? "");
        string code = root != null ? Code(root) : "";
        if (code == UnavailableCode) { r.Error = "This GalsaTra server is older than 13.2.49.82 and keeps no code map, so there is nothing to export yet. Nothing was saved."; return r; }
        if (code == "ERR_CODE_MAP_BUILDING") { r.Error = "The code map of this project is still being built" + ProgressOf(root) + ". Try again in a little while. Nothing was saved."; return r; }
        if (code == StalledCode) { string msg = MiniJson.Str(root, "message"), r2 = MiniJson.Str(MiniJson.Obj(root, "data"), "reason"); r.Error = "The code map of this project cannot be built right now (" + ReasonShort(OneLine(r2, 40)) + ")" + (msg != "" ? ": " + OneLine(msg, 500) : ".") + " Nothing was saved."; return r; }
        // Any remaining non-ok answer is reported with its code, or with 'HTTP' and the status
        // when there is no code, plus its message or reason cut to 200 characters.
        if (root == null || !Bool(root, "ok")) { string msg = root != null ? MiniJson.Str(root, "message") : ""; if (msg == "" && root != null) msg = MiniJson.Str(root, "reason"); r.Error = "The GalsaTra server did not give the code map (" + (code != "" ? code : "HTTP " + verdict.Key) + (msg != "" ? ": " + OneLine(msg, 200) : "") + "). Nothing was saved."; return r; }
        Dictionary<string, object> data = MiniJson.Obj(root, "data") ?? root;
        pages.Add(data);
        string next = MiniJson.Str(data, "next_cursor");
        // The loop ends on an empty cursor, and also when the server returns the cursor it was
        // given, which would otherwise request the same page again until the page limit.
        if (next == "" || next == cursor) break;
        cursor = next;
        // Reaching the 400th page with a further cursor fails the whole export rather than saving
        // a partial map.
        if (page == EXPORT_MAX_PAGES - 1) { r.Error = "The code map has more than " + EXPORT_MAX_PAGES + " pages: the export stopped there. Nothing was saved."; return r; }
      }
      // Markdown runs only after every page has been fetched, so a failure on any page produces no
      // markdown at all.
      r.Markdown = Markdown(pages, label, nowUtc, out r.Files, out r.Symbols, out r.Complete);
      r.Ok = true;
      return r;
    }

    /// <summary>The " (progress: ...)" part of the building text of an answer; empty when it carries none.</summary>
    private static string ProgressOf(Dictionary<string, object> root)
    {
      // The building text of the open line is reused, and the part from ' (progress: ' to the next
      // ')' is extracted. When the answer has no progress the marker is absent and the result is
      // empty.
      string o = BuildingText(root, true), m = " (progress: ";
      int i = o.IndexOf(m, StringComparison.Ordinal);
      if (i < 0) return "";
      int j = o.IndexOf(')', i);
      return j > i ? o.Substring(i, j - i + 1) : "";
    }

    /// <summary>
    /// Renders the paged answers of the server as the markdown of <c>CODEMAP.md</c>: the header with when the map was indexed and how much of the project it covers, one '## file' section per file, and a note when the server gave only part of a file's symbols. Returns the summary counts too.
    /// </summary>
    internal static string Markdown(List<Dictionary<string, object>> pages, string label, DateTime nowUtc, out int files, out int symbols, out bool whole)
    {
      files = 0; symbols = 0; whole = false;
      // Header counts and coverage come from the first page only. With no pages an empty
      // dictionary is read, so the counts print as '?' and the export is not whole.
      Dictionary<string, object> first = pages != null && pages.Count > 0 ? pages[0] : new Dictionary<string, object>();
      Dictionary<string, object> counts = MiniJson.Obj(first, "counts");
      Dictionary<string, object> src = MiniJson.Obj(first, "source");
      long pending = MiniJson.Num(counts, "files_pending", 0), stale = MiniJson.Num(counts, "files_stale", 0), excluded = MiniJson.Num(counts, "files_excluded", 0);
      whole = Bool(first, "complete") && !Bool(first, "building") && pending == 0;
      /* whole holds only when no page has a file whose symbols were only partly given */
      if (pages != null) foreach (Dictionary<string, object> p in pages)
      {
        List<object> fl = MiniJson.Arr(p, "files"); if (fl == null) continue;
        // A file truncated without symbols_continue has symbols that no page carries, and one such
        // file anywhere clears whole.
        foreach (object f in fl) { Dictionary<string, object> fd = f as Dictionary<string, object>; if (fd != null && Bool(fd, "symbols_truncated") && !Bool(fd, "symbols_continue")) whole = false; }
      }
      StringBuilder md = new StringBuilder();
      md.Append("# CODEMAP - ").Append(OneLine(label, 200)).Append("\n\n");
      // nowUtc is supplied by the caller and formatted with InvariantCulture, so the header does
      // not depend on the PC's regional settings.
      md.Append("Exported from the GalsaTra app on ").Append(nowUtc.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)).Append(" UTC. ");
      md.Append("The map is kept by the GalsaTra server (indexed_at ").Append(MiniJson.Str(first, "indexed_at") != "" ? MiniJson.Str(first, "indexed_at") : "?");
      string sk = MiniJson.Str(src, "kind");
      string sref = OneLine(MiniJson.Str(src, "ref"), 80);
      md.Append(", source: ").Append(sk == "repo" ? "repository commit " + sref : sk == "walk" ? "walk of the hosting" : sk != "" ? sk : "?").Append("). ");
      md.Append("This file lives only on this PC: GalsaTra never writes it to the hosting.\n\n");
      md.Append("Files: ").Append(Num(counts, "files_indexed")).Append(" indexed, ").Append(Num(counts, "files_stale")).Append(" stale, ").Append(Num(counts, "files_pending")).Append(" not indexed yet, ").Append(Num(counts, "files_excluded")).Append(" excluded. Symbols: ").Append(Num(counts, "symbols")).Append(".\n\n");
      if (whole) md.Append("Coverage: the whole project's source files are indexed").Append(excluded > 0 ? " (except the " + excluded + " excluded by the map's rules)" : "").Append(".\n\n");
      else md.Append("Coverage: NOT the whole project").Append(pending > 0 ? " - " + pending + " files are not indexed yet" : "").Append(". A name missing here may still exist in the project.\n\n");
      if (stale > 0) md.Append("Stale: ").Append(stale).Append(" files have symbols from an older content (changed outside GalsaTra, or a GalsaTra write that could not be re-read and indexed at once), marked STALE: their line numbers may be wrong.\n\n");
      md.Append("Format: `line  kind  signature  - first line of the doc comment`; `~approx` = found by a pattern match (JavaScript), not by the PHP tokenizer.\n");
      string lastPath = null; bool truncatedAny = false;
      if (pages != null) foreach (Dictionary<string, object> p in pages)
      {
        List<object> fl = MiniJson.Arr(p, "files"); if (fl == null) continue;
        foreach (object f in fl)
        {
          Dictionary<string, object> fd = f as Dictionary<string, object>; if (fd == null) continue;
          string lang = MiniJson.Str(fd, "lang");
          string path = OneLine(MiniJson.Str(fd, "path"), EXPORT_MAX_PAGES);
          // A heading is written for a file that starts at its first symbol or has a new path. A
          // continuation of the same file on the next page has an offset above 0 and the previous
          // path, so its symbols go under the existing heading and the file is not counted again.
          if (MiniJson.Num(fd, "symbols_offset", 0) <= 0 || path != lastPath)
          {
            md.Append("\n## ").Append(path).Append(lang != "" ? " (" + lang + ")" : "").Append(Bool(fd, "stale") ? " STALE" : "").Append(Bool(fd, "from_write") ? " (written after the indexed commit)" : "").Append("\n");
            files++;
          }
          lastPath = path;
          List<object> syms = MiniJson.Arr(fd, "symbols");
          if (syms != null) foreach (object s in syms)
          {
            Dictionary<string, object> sd = s as Dictionary<string, object>; if (sd == null) continue;
            /* SymbolLine opens with two spaces; a markdown list entry is one hyphen and one space. */
            md.Append("-").Append(SymbolLine(sd, lang).Substring(1)).Append("\n");
            // Symbols are counted as written, across every page.
            symbols++;
          }
          // A truncated file with symbols_continue counts as continued on a later page, so only
          // truncation without that flag gets the 'only part' line.
          if (Bool(fd, "symbols_truncated") && !Bool(fd, "symbols_continue"))
          {
            truncatedAny = true;
            long tot = MiniJson.Num(fd, "symbols_total", -1);
            md.Append("- (only part of the ").Append(tot >= 0 ? tot.ToString(CultureInfo.InvariantCulture) + " " : "").Append("symbols of this file was given by the server: the others are not listed here)\n");
          }
        }
      }
      // The closing note is added once, however many files were listed in part.
      if (truncatedAny) { whole = false; md.Append("\nNOTE: some files above are listed with only part of their symbols, so this export is NOT the whole map.\n"); }
      return md.ToString();
    }

    /// <summary>
    /// Writes 'markdown' as UTF-8 without BOM to 'fullPath' through a temporary file that then replaces it; returns false with 'err' when no file is chosen, the folder does not exist or the write fails.
    /// </summary>
    internal static bool WriteExport(string fullPath, string markdown, out string err)
    {
      err = null;
      try
      {
        // A missing or empty path is reported before any file-system access.
        if (string.IsNullOrEmpty(fullPath)) { err = "no file chosen"; return false; }
        // GetFullPath resolves a relative path against the process's current directory before the
        // folder is checked.
        string dir = Path.GetDirectoryName(Path.GetFullPath(fullPath));
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) { err = "the folder does not exist"; return false; }
        // The temporary name adds six hex characters of a new GUID, so two exports to the same
        // target do not share a temporary file.
        string tmp = fullPath + ".tmp-" + Guid.NewGuid().ToString("N").Substring(0, 6);
        File.WriteAllText(tmp, markdown ?? "", new UTF8Encoding(false));
        // The existing file is removed before the move because File.Move without an overwrite flag
        // throws when the target exists.
        if (File.Exists(fullPath)) File.Delete(fullPath);
        File.Move(tmp, fullPath);
        return true;
      }
      catch (Exception ex)
      {
        // Every failure, including an invalid path or denied access, is returned as the exception
        // type and message instead of being thrown.
        err = ex.GetType().Name + ": " + ex.Message;
        return false;
      }
    }

    /// <summary>Result of an export: the markdown and its counts, or the error.</summary>
    internal sealed class Export
    {
      /// <summary>
      /// Ok stays false and Error holds the reason unless FetchForExport reached the end. Error and
      /// Markdown start empty, never null.
      /// </summary>
      public bool Ok;
      public int Files;
      public int Symbols;
      /// <summary>
      /// Complete receives Markdown's whole flag, which is false when the map is incomplete or any
      /// file was given only in part.
      /// </summary>
      public bool Complete;
      public string Error = "";
      public string Markdown = "";
    }
  }
}
