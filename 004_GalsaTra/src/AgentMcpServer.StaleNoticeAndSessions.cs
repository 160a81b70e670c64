/*
 * Injects a one-time notice into tool-call JSON-RPC responses when the installed build is newer
 * than the running tool set, and reads that installed version through a 60-second cache. The
 * static flags _staleSaid, _staleSaidOpen and _staleSaidTalk make the notice appear once per
 * conversation, and open_project gets its own wording and placement. The light JSON helpers (JStr,
 * JInt, ExtractJsonArray, SplitTopLevelObjects) scan raw text for the first occurrence of a quoted
 * key instead of parsing. A session registry guarded by _sessLock maps local grant ids and server
 * session ids to McpSess records, and each add or removal publishes a snapshot to the workload
 * channel. DiffReport compares two file versions line by line and emits JSON fragments describing
 * the outermost differing range.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
namespace GalsaTra {
internal static partial class AgentMcpServer {
  /// <summary>
  /// Returns the installed build's file version, or null when there is no test hook and _staleLive
  /// is off, when no candidate exe exists, or on any exception. A test hook takes precedence over
  /// everything, including the cache.
  /// </summary>
  private static string InstalledVersionNow() {
    try {
      Func<string> hook = InstalledVersionHookForTest;
      if (hook != null) return hook();
      if (!_staleLive) return null;
      // DateTime.MinValue means nothing is cached yet. For example, with a value cached at
      // 10:00:00, a call at 10:00:59 reuses it and a call at 10:01:00 scans again.
      if (_staleCacheAt != DateTime.MinValue
          && (DateTime.UtcNow - _staleCacheAt).TotalSeconds < 60.0) return _staleCacheVer;
      string ver = null, localApp = CoreMcpPlatform.LocalAppDataForInstalled();
      // The first candidate that exists wins, in the order InstalledExeCandidates yields them;
      // later candidates are not checked.
      foreach (string exe in InstalledExeCandidates(AppRuntime.ExePath, localApp)) {
        if (File.Exists(exe)) { ver = FileVersionOf(exe); break; }
      }
      // A null result is cached as well, so a missing exe is looked for at most once per minute.
      _staleCacheVer = ver;
      _staleCacheAt = DateTime.UtcNow;
      return ver;
    } catch { return null; }
  }
  /// <summary>
  /// Overload without a reconnect version; it passes null to the five-argument form.
  /// </summary>
  internal static string StaleToolsText(string running, string installed, string examples, bool once) {
    return StaleToolsText(running, installed, examples, once, null);
  }
  internal static string StaleToolsText(string running, string installed,
                                         string examples, bool once, string reconnectVer) {
    // A null return means there is nothing to say, and every caller treats it that way. The
    // examples are added in parentheses only when they are non-empty.
    if (!IsNewerVersion(installed, running)) return null;
    string ex = string.IsNullOrEmpty(examples) ? "" : " (e.g. " + examples + ")";
    if (ReconnectGivesSame(reconnectVer, running)) {
      // A reconnect would start the same old version again: say so, and
      // that a tool or parameter named elsewhere may be missing from the list.
      return "STALE TOOLS (information, not blocking): your GalsaTra tools are from " + running +
        ", GalsaTra " + installed + " is installed on this PC, but GalsaTra has not yet been"
        + " able to prepare the MCP program of " + installed + " for your AI client, so a"
        + " reconnect or a new conversation would start " + reconnectVer + " again: nothing"
        + " to do, you can keep working (GalsaTra tries again by itself). A tool or a"
        + " parameter named in notes, answers or errors may be missing from your list" + ex
        + ": it arrived with a newer build, not a wrong name on your side. (Said once in"
        + " this conversation.)";
    }
    return "STALE TOOLS (information for the person, not blocking): your GalsaTra tools"
      + " are from " + running + ", GalsaTra " + installed + " is installed on this PC."
      + " Nothing is blocked: ask the user to reconnect GalsaTra (or open a new"
      + " conversation) when convenient; you can keep working - your calls go through the"
      + " GalsaTra running on this PC. (In Claude Code: /mcp, choose galsatra, Reconnect; in"
      + " Codex: a new conversation. You cannot do it yourself; a reconnect keeps your"
      + " policy acknowledgement and your open sessions.) It matters only if you need a"
      + " tool or a parameter your list lacks" + ex + ": then that call says what is"
      + " missing. (Said once in this conversation.)";
  }
  /// <summary>
  /// Counts tools_diff entries. missing_tools and not_in_installed are arrays counted by length;
  /// missing_params and missing_enum_values are objects whose array values are summed. Returns null
  /// for unparsable input or when every count is zero. Example:
  /// {"missing_tools":["a"],"missing_params":{"t":["x","y"]}} gives "Missing from your list: 1
  /// tool, 2 parameters - named in tools_diff (...)".
  /// </summary>
  internal static string ToolsDiffSummary(string diffJson) {
    Dictionary<string, object> d = MiniJson.ParseObject(diffJson ?? "");
    if (d == null) return null;
    // A value that is not a list counts as zero, so a wrong type lowers the count instead of
    // throwing.
    Func<object, int> nArr = delegate(object o) { List<object> a = o as List<object>; return a == null ? 0 : a.Count; };
    Func<string, int> nObj = delegate(string k) {
      int n = 0; Dictionary<string, object> o = MiniJson.Obj(d, k);
      if (o != null) foreach (KeyValuePair<string, object> kv in o) n += nArr(kv.Value);
      return n; };
    int missingTools = nArr(d.ContainsKey("missing_tools") ? d["missing_tools"] : null);
    int missingParams = nObj("missing_params");
    int missingEnums = nObj("missing_enum_values");
    int notInInstalled = nArr(d.ContainsKey("not_in_installed") ? d["not_in_installed"] : null);
    if (missingTools + missingParams + missingEnums + notInInstalled == 0) return null;
    List<string> parts = new List<string>();
    if (missingTools > 0) parts.Add(missingTools + (missingTools == 1 ? " tool" : " tools"));
    if (missingParams > 0) parts.Add(missingParams + (missingParams == 1 ? " parameter" : " parameters"));
    if (missingEnums > 0) parts.Add(missingEnums + (missingEnums == 1 ? " accepted value" : " accepted values"));
    // parts is empty only when not_in_installed alone is non-zero; the message then reads
    // "nothing" and is followed by the not_in_installed sentence.
    string msg = parts.Count == 0
      ? "Missing from your list: nothing."
      : "Missing from your list: " + string.Join(", ", parts.ToArray())
        + " - named in tools_diff (missing_tools, missing_params, missing_enum_values).";
    if (notInInstalled > 0)
      msg += " " + notInInstalled + (notInInstalled == 1 ? " tool of your list is" : " tools of your list are")
        + " no longer in the installed version (tools_diff.not_in_installed).";
    return msg;
  }
  /// <summary>
  /// Talk-session wording. saidBefore swaps the reconnect advice for a short back-reference to the
  /// earlier notice.
  /// </summary>
  internal static string StaleToolsTalkLine(string running, string installed, bool saidBefore) {
    if (!IsNewerVersion(installed, running)) return null;
    return "STALE TOOLS: your GalsaTra tools are from " + running + ", " + installed
      + " is installed. Nothing to do for a talk session"
      + (saidBefore
          ? " (said above in this conversation)."
          : ": ask the user to reconnect GalsaTra (or open a new conversation) when convenient;"
            + " you can keep working. (Said once in this conversation.)");
  }
  /// <summary>
  /// Short reminder for later calls. It gives the same null result when the installed build is not
  /// newer.
  /// </summary>
  internal static string StaleToolsRepeatLine(string running, string installed, string examples) {
    if (!IsNewerVersion(installed, running)) return null;
    return "STALE TOOLS (said above in this conversation): your GalsaTra tools are from "
      + running + ", " + installed + " is installed; missing from your list"
      + (string.IsNullOrEmpty(examples) ? "" : " e.g. " + examples) + ".";
  }
  /// <summary>
  /// Scans the raw response, in which the diff JSON sits inside another JSON string, so its quotes
  /// appear as backslash-quote and the patterns match that escaped form. Collects up to max
  /// "tool.param" pairs and returns "" when nothing matches or on any exception. Example:
  /// \"missing_params\":{\"sync\":[\"dry\",\"force\"]} with max 4 gives "sync.dry, sync.force".
  /// </summary>
  internal static string MissingParamsExamples(string rpc, int max) {
    try {
      // Names must be 1 to 64 letters, digits or underscores, and an array may not contain ']'. A
      // block that does not fit these rules is not matched, and the result is "".
      Match m = Regex.Match(rpc ?? "", "\\\\\"missing_params\\\\\":\\{((?:\\\\\"[A-Za-z0-9_]{1,64}\\\\\":\\[[^\\]]*\\],?)*)\\}");
      if (!m.Success) return "";
      List<string> outs = new List<string>();
      foreach (Match tool in Regex.Matches(m.Groups[1].Value, "\\\\\"([A-Za-z0-9_]{1,64})\\\\\":\\[([^\\]]*)\\]")) {
        foreach (Match p in Regex.Matches(tool.Groups[2].Value, "\\\\\"([A-Za-z0-9_]{1,64})\\\\\"")) {
          // The break only leaves the current tool's loop, but every later inner loop breaks at
          // once, so the list never exceeds max.
          if (outs.Count >= max) break;
          outs.Add(tool.Groups[1].Value + "." + p.Groups[1].Value);
        }
      }
      return string.Join(", ", outs.ToArray());
    } catch { return ""; }
  }
  internal static string MissingToolsExamples(string rpc, int max) {
    try {
      // Uses the same escaped-quote matching for the missing_tools array; only the first max names
      // are kept.
      Match m = Regex.Match(rpc ?? "", "\\\\\"missing_tools\\\\\":\\[([^\\]]*)\\]");
      if (!m.Success) return "";
      List<string> outs = new List<string>();
      foreach (Match p in Regex.Matches(m.Groups[1].Value, "\\\\\"([A-Za-z0-9_]{1,64})\\\\\"")) {
        if (outs.Count >= max) break;
        outs.Add(p.Groups[1].Value);
      }
      return string.Join(", ", outs.ToArray());
    } catch { return ""; }
  }
  internal static string WithStaleTools(string tool, string rpc) {
    return WithStaleTools(tool, rpc, false);
  }
  /// <summary>
  /// Inserts the notice as a new first text item of result.content. The response comes back
  /// unchanged when rpc is empty, a flag says the notice was already given, no installed version is
  /// known, the versions are not stale, the content marker is absent, or anything throws.
  /// </summary>
  internal static string WithStaleTools(string tool, string rpc, bool talk) {
    try {
      if (string.IsNullOrEmpty(rpc)) return rpc;
      // Talk path for open_project. It stays silent if any notice was already given, and
      // afterwards sets all three flags so the conversation gets no other notice.
      if (talk && tool == "open_project") {
        if (_staleSaidOpen || _staleSaidTalk || _staleSaid) return rpc;
        string fin = InstalledVersionNow();
        if (fin == null) return rpc;
        Func<string> rh = RunningVersionHookForTest;
        string frun = rh != null ? rh() : AsmVersion();
        string fln = StaleToolsTalkLine(frun, fin, _staleSaid);
        if (fln == null) return rpc;
        // An ordinal search for the exact compact text `"result":{"content":[`. A response that
        // has whitespace inside it does not match and comes back as it was.
        int fi = rpc.IndexOf("\"result\":{\"content\":[", StringComparison.Ordinal);
        if (fi < 0) return rpc;
        int fans = fi + "\"result\":{\"content\":[".Length;
        // An empty content array (next char ']') gets the item alone, with no comma and no
        // StaleGap suffix. Otherwise the suffix is added and a comma separates the item from
        // the existing ones.
        bool fclosed = fans < rpc.Length && rpc[fans] == ']';
        _staleSaidTalk = true;
        _staleSaid = true; _staleSaidOpen = true;
        return rpc.Substring(0, fans)
          + "{\"type\":\"text\",\"text\":\"" + JEsc(fln + (fclosed ? "" : StaleGap)) + "\"}"
          + (fclosed ? "" : ",") + rpc.Substring(fans);
      }
      bool open = tool == "open_project";
      if (_staleSaid) return rpc;                 // una linea por conversacion
      if (open && _staleSaidOpen) return rpc;     // open_project: anuncio propio
      string inst = InstalledVersionNow();
      if (inst == null) return rpc;
      Func<string> rh2 = RunningVersionHookForTest;
      string run = rh2 != null ? rh2() : AsmVersion();
      // The reconnect prognosis - the version a fresh client would start right now.
      string revUsed = ReconnectVersionNow();
      // Examples are gathered only for open_project; every other tool passes "" so its notice
      // lists none.
      string ex = open ? MissingToolsExamples(rpc, 4) : "";
      if (open) {
        // Los ejemplos incluyen tambien los parametros que faltan, no solo las tools.
        string mp = MissingParamsExamples(rpc, 4);
        if (mp != "") ex = ex == "" ? mp : ex + ", " + mp;
      }
      string text;
      if (open && NoToolMissing(rpc)) {
        // The one-line voice - nothing missing, installed build is
        // NEWER, say so and that's it (the person decides when to update).
        text = StaleToolsOneLine(run, inst, revUsed);
      } else {
        text = StaleToolsText(run, inst, ex, /* once */ !open, revUsed);
      }
      if (text == null) return rpc;
      // This is set before the content marker is found. If the marker is missing, open_project
      // will not try again, but _staleSaid stays false, so another tool can still give the notice.
      if (open) _staleSaidOpen = true;
      int i = rpc.IndexOf("\"result\":{\"content\":[", StringComparison.Ordinal);
      if (i < 0) return rpc;
      int ans = i + "\"result\":{\"content\":[".Length;
      // For open_project the item goes at the index that AfterSessionBlock returns, counted from
      // the start of the content array.
      if (open) ans = AfterSessionBlock(rpc, ans);
      bool closed = ans < rpc.Length && rpc[ans] == ']';
      string nBloque = "{\"type\":\"text\",\"text\":\""
        + JEsc(text + (closed ? "" : StaleGap)) + "\"}";
      // _staleSaid is set only on this path, where the block really is inserted.
      _staleSaid = true;
      return rpc.Substring(0, ans)
        + nBloque + (closed ? "" : ",") + rpc.Substring(ans);
    } catch { return rpc; }
  }
  private static string JEsc(string s) {
    if (string.IsNullOrEmpty(s)) return "";
    StringBuilder b = new StringBuilder(s.Length + 8);
    foreach (char c in s) {
      switch (c) {
        case '"':  b.Append("\\\""); break;
        case '\\': b.Append("\\\\"); break;
        case '\n': b.Append("\\n");  break;
        case '\r': b.Append("\\r");  break;
        case '\t': b.Append("\\t");  break;
        default:   if (c < 0x20) b.Append("\\u").Append(((int)c).ToString("x4"));
                   else b.Append(c); break;
      }
    }
    return b.ToString();
  }
  /// <summary>
  /// Finds the first "key" anywhere in the text, which may sit inside a value or a nested object,
  /// then the first '[' after it. Returns the balanced array text including its brackets, ignoring
  /// brackets inside strings. Returns null when the key, the '[' or the matching ']' is missing.
  /// Example: {"a":[1,[2]],"b":3} with key a gives [1,[2]].
  /// </summary>
  private static string ExtractJsonArray(string j, string key) {
    if (string.IsNullOrEmpty(j)) return null;
    int k = j.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
    if (k < 0) return null;
    // If the key's own value is not an array, this '[' can belong to a later field.
    int start = j.IndexOf('[', k);
    if (start < 0) return null;
    int depth = 0; bool inStr = false; bool esc = false;
    for (int i = start; i < j.Length; i++) {
      char c = j[i];
      if (inStr) {
        if (esc) { esc = false; continue; }
        if (c == '\\') { esc = true; continue; }
        if (c == '"') inStr = false;
        continue;
      }
      if (c == '"') { inStr = true; continue; }
      if (c == '[') depth++;
      else if (c == ']') { depth--; if (depth == 0) return j.Substring(start, i - start + 1); }
    }
    return null;
  }
  /// <summary>
  /// Returns the string value after the first "key" and its colon, or "" when that value is not a
  /// string (a number, null or an object). Escapes are decoded, and reading stops at the first
  /// unescaped quote; an unterminated string returns the rest of the text.
  /// </summary>
  internal static string JStr(string j, string key) {
    if (string.IsNullOrEmpty(j)) return "";
    int k = j.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
    if (k < 0) return "";
    int colon = j.IndexOf(':', k);
    if (colon < 0) return "";
    int q = colon + 1;
    while (q < j.Length && (j[q] == ' ' || j[q] == '\t' || j[q] == '\n' || j[q] == '\r')) q++;
    if (q >= j.Length || j[q] != '"') return "";
    StringBuilder sb = new StringBuilder();
    for (int i = q + 1; i < j.Length; i++) {
      char c = j[i];
      if (c == '\\' && i + 1 < j.Length) {
        char n = j[i + 1];
        switch (n) {
          case 'n':  sb.Append('\n'); break;
          case 'r':  sb.Append('\r'); break;
          case 't':  sb.Append('\t'); break;
          case 'b':  sb.Append('\b'); break;
          case 'f':  sb.Append('\f'); break;
          case 'u':
            if (i + 5 < j.Length) {
              int cp;
              if (int.TryParse(j.Substring(i + 2, 4), NumberStyles.HexNumber,
                               CultureInfo.InvariantCulture, out cp)) {
                sb.Append((char)cp);
                // Skips the four hex digits. The i++ after the switch then skips the escape
                // letter, and the loop's own i++ moves past it.
                i += 4;
              } else { sb.Append(n); }
            } else { sb.Append(n); }
            break;
          // \", \\ and \/ land here and append the escaped char itself.
          default:   sb.Append(n); break;
        }
        i++;
        continue;
      }
      if (c == '"') break;
      sb.Append(c);
    }
    return sb.ToString();
  }
  /// <summary>
  /// Skips spaces, tabs and quotes, so "7" written as a string also parses. It reads only unsigned
  /// digits: "007" gives 7, "-3" gives def, and a value too large for int fails TryParse and gives
  /// def.
  /// </summary>
  internal static int JInt(string j, string key, int def) {
    if (string.IsNullOrEmpty(j)) return def;
    int k = j.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
    if (k < 0) return def;
    int colon = j.IndexOf(':', k);
    if (colon < 0) return def;
    int p = colon + 1;
    while (p < j.Length && (j[p] == ' ' || j[p] == '\t' || j[p] == '"')) p++;
    StringBuilder sb = new StringBuilder();
    while (p < j.Length && j[p] >= '0' && j[p] <= '9') { sb.Append(j[p]); p++; }
    int v;
    if (sb.Length > 0 && int.TryParse(sb.ToString(), out v)) return v;
    return def;
  }
  /// <summary>
  /// Signed version of JInt: an optional leading '-' is accepted, so "-12" gives -12, while a lone
  /// "-" or no digits gives def.
  /// </summary>
  internal static int JIntS(string j, string key, int def) {
    if (string.IsNullOrEmpty(j)) return def;
    int k = j.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
    if (k < 0) return def;
    int colon = j.IndexOf(':', k);
    if (colon < 0) return def;
    int p = colon + 1;
    while (p < j.Length && (j[p] == ' ' || j[p] == '\t' || j[p] == '"')) p++;
    StringBuilder sb = new StringBuilder();
    if (p < j.Length && j[p] == '-') { sb.Append('-'); p++; }
    while (p < j.Length && j[p] >= '0' && j[p] <= '9') { sb.Append(j[p]); p++; }
    int v;
    if (sb.Length > 0 && sb.ToString() != "-" && int.TryParse(sb.ToString(), out v)) return v;
    return def;
  }
  private static string AgentIoRoot() { return AgentIo.Root(); }
  /// <summary>
  /// The grant id is first mapped through SandboxGrantId, so a server session id is confined as its
  /// local grant.
  /// </summary>
  private static bool ConfineAgentIo(string localPath, bool forWrite, string grantId,
                                      out string abs, out string err) {
    return AgentIo.Confine(localPath, forWrite, SandboxGrantId(grantId), out abs, out err);
  }
  /// <summary>
  /// A null input is hashed as an empty array. The result is always 64 lowercase hex chars.
  /// </summary>
  private static string Sha256Hex(byte[] b) {
    using (SHA256 s = SHA256.Create()) {
      byte[] h = s.ComputeHash(b ?? new byte[0]);
      StringBuilder sb = new StringBuilder(64);
      for (int i = 0; i < h.Length; i++) sb.Append(h[i].ToString("x2"));
      return sb.ToString();
    }
  }
  /// <summary>
  /// Splits on LF, drops one trailing empty part left by a final newline, and strips one trailing
  /// CR from each line. "a\r\nb\n" gives [a, b], while both "" and "\n" give [""], so an empty file
  /// and a lone newline compare equal.
  /// </summary>
  private static string[] CmpSplitLines(string s) {
    string[] parts = s.Split('\n');
    int n = parts.Length;
    if (n > 1 && parts[n - 1] == "") n--;
    string[] lines = new string[n];
    for (int i = 0; i < n; i++) {
      string l = parts[i];
      lines[i] = (l.Length > 0 && l[l.Length - 1] == '\r') ? l.Substring(0, l.Length - 1) : l;
    }
    return lines;
  }
  /// <summary>
  /// Returns a JSON fragment that starts with a comma, meant to be appended to an object that
  /// already holds the sha256 comparison. The checks run in order: size limit, then NUL bytes, then
  /// strict UTF-8 decoding, then prefix and suffix matching. Each of the first three returns only a
  /// line_diff reason.
  /// </summary>
  private static string DiffReport(byte[] remote, byte[] local) {
    if (remote.Length > CMP_MAX_BYTES || local.Length > CMP_MAX_BYTES)
      return ",\"line_diff\":\"not computed: one of the two files is over 4MB. The sha256 comparison above is still exact.\"";
    if (Array.IndexOf(remote, (byte)0) >= 0 || Array.IndexOf(local, (byte)0) >= 0)
      return ",\"line_diff\":\"not computed: the content is binary (it contains NUL bytes). The sha256 comparison above is still exact.\"";
    string rText, lText;
    try {
      // The second argument makes invalid byte sequences throw, which the catch turns into the
      // not-UTF-8 answer.
      UTF8Encoding strict = new UTF8Encoding(false, true);
      rText = strict.GetString(remote);
      lText = strict.GetString(local);
    } catch {
      return ",\"line_diff\":\"not computed: the content is not valid UTF-8. The sha256 comparison above is still exact.\"";
    }
    string[] rl = CmpSplitLines(rText), ll = CmpSplitLines(lText);
    int min = Math.Min(rl.Length, ll.Length);
    int pre = 0;
    while (pre < min && rl[pre] == ll[pre]) pre++;
    int suf = 0;
    while (suf < min - pre && rl[rl.Length - 1 - suf] == ll[ll.Length - 1 - suf]) suf++;
    // This holds only when the prefix covers both sides entirely, meaning the decoded lines match
    // and any byte difference is in line endings.
    if (pre == rl.Length && pre == ll.Length)
      return ",\"line_diff\":\"the two files have the SAME lines once line endings are normalised: the difference in the bytes is in the line endings (CRLF vs LF, or a stray carriage return) or in a trailing newline, not in the text of any line.\"";
    StringBuilder sb = new StringBuilder();
    sb.Append(",\"first_difference_line\":").Append(pre + 1);
    sb.Append(",\"remote_lines_total\":").Append(rl.Length)
      .Append(",\"local_lines_total\":").Append(ll.Length);
    sb.Append(DiffSpan("remote", rl, pre, rl.Length - suf));
    sb.Append(DiffSpan("local", ll, pre, ll.Length - suf));
    sb.Append(",\"line_diff_note\":\"this is the OUTERMOST differing range (common prefix and common suffix removed), NOT a minimal list of hunks: if line 10 and line 900 both changed, the range spans 10 to 900. At most 40 lines per side are listed - lines_truncated:true means the range held more - and each line is capped at 2000 characters, marked with ...[+N chars] when cut. A side with lines_in_range 0 has nothing there - the other side has extra lines at that point. Line endings are ignored in this line comparison; the sha256 above is over the raw bytes.\"");
    return sb.ToString();
  }
  /// <summary>
  /// from is a 0-based inclusive index and toExclusive an exclusive one. They are reported as
  /// 1-based from_line = from+1 and to_line = toExclusive, both inclusive. At most 40 lines are
  /// shown, each cut to 2000 chars.
  /// </summary>
  private static string DiffSpan(string side, string[] lines, int from, int toExclusive) {
    // The range can be EMPTY - the other side has extra lines at that
    // point. An empty range states that and reads no line.
    StringBuilder sb = new StringBuilder();
    // Clamping keeps len from going negative, so an inverted range is reported as an empty one.
    if (toExclusive < from) toExclusive = from;
    int len = toExclusive - from;
    sb.Append(",\"").Append(side).Append("_differs\":{");
    if (len == 0) {
      sb.Append("\"lines_in_range\":0,\"at_line\":").Append(from + 1);
      sb.Append(",\"note\":\"nothing on this side at that point: the other side has extra lines here\"}");
      return sb.ToString();
    }
    int shown = Math.Min(len, 40);
    sb.Append("\"from_line\":").Append(from + 1);
    sb.Append(",\"to_line\":").Append(toExclusive);
    sb.Append(",\"lines_in_range\":").Append(len);
    sb.Append(",\"lines\":[");
    for (int i = 0; i < shown; i++) {
      if (i > 0) sb.Append(',');
      string l = lines[from + i];
      // Example: a 2500-char line becomes its first 2000 chars plus " ...[+500 chars]".
      if (l.Length > 2000) l = l.Substring(0, 2000) + " ...[+" + (l.Length - 2000) + " chars]";
      sb.Append('"').Append(JEsc(l)).Append('"');
    }
    sb.Append("]");
    if (len > shown) sb.Append(",\"lines_truncated\":true");
    sb.Append("}");
    return sb.ToString();
  }
  internal static List<string> SplitTopLevelObjectsForBridge(string arr) { return SplitTopLevelObjects(arr); }
  internal static string ExtractJsonArrayForWr(string j, string key) { return ExtractJsonArray(j, key); }
  /// <summary>
  /// Returns each brace-balanced {...} at depth 0, ignoring braces inside strings. A stray '}' at
  /// depth 0 is ignored, elements that are not objects are skipped, and a final object that never
  /// closes is dropped.
  /// </summary>
  private static List<string> SplitTopLevelObjects(string arr) {
    List<string> outs = new List<string>();
    if (string.IsNullOrEmpty(arr)) return outs;
    int depth = 0, start = -1;
    bool inStr = false, esc = false;
    for (int i = 0; i < arr.Length; i++) {
      char c = arr[i];
      if (inStr) {
        if (esc) { esc = false; continue; }
        if (c == '\\') { esc = true; continue; }
        if (c == '"') inStr = false;
        continue;
      }
      if (c == '"') { inStr = true; continue; }
      if (c == '{') { if (depth == 0) start = i; depth++; continue; }
      if (c == '}') {
        if (depth > 0) {
          depth--;
          if (depth == 0 && start >= 0) {
            outs.Add(arr.Substring(start, i - start + 1));
            start = -1;
          }
        }
      }
    }
    return outs;
  }
  private static string SostituzioneLocale(string percorso, byte[] nuovi) {
    // Identidad de contenido para el barrido de sustitucion: null = archivo
    // ausente o identico a nuovi (nada que barrer), formato
    // "SHA256MINUSCULAS|longitud" si los bytes en disco son otros.
    try {
      if (!File.Exists(percorso)) return null;
      byte[] disco = File.ReadAllBytes(percorso);
      // A byte-for-byte comparison runs first, so identical content returns null without hashing.
      // A length difference goes straight to the hash.
      if (disco.Length == nuovi.Length) {
        bool igual = true;
        for (int i = 0; i < disco.Length; i++)
          if (disco[i] != nuovi[i]) { igual = false; break; }
        if (igual) return null;
      }
      // BitConverter gives uppercase hex with dashes; removing the dashes and lowercasing yields
      // the format the comment above describes. Any IO failure also returns null, the same as an
      // absent file.
      using (SHA256 s = SHA256.Create())
        return BitConverter.ToString(s.ComputeHash(disco))
                           .Replace("-", "").ToLowerInvariant() + "|" + disco.Length;
    } catch { return null; }
  }
  // Adopta via el bridge una sessio oberta per a un altre client: si el
  // servidor la confirma, queda registrada com a sessio LOCAL d'aquest client.
  private static bool AdoptedViaBridge(string line) {
    try {
      string args = _argOnly(line);
      string gid = JStr(args, "grant_id");
      // Only ids of the form agt_ followed by 32 lowercase hex digits are sent to the bridge.
      if (!Regex.IsMatch(gid ?? "", "^agt_[0-9a-f]{32}$")) return false;
      string proj = JStr(args, "project_name");
      bool fok;
      string adm = Forward("POST", "/mcp/bridge/adopt_session",
        "{\"grant_id\":\"" + JEsc(gid) + "\",\"project_name\":\"" + JEsc(proj) + "\"}", out fok);
      // Success requires the forward to succeed, a non-null reply and the literal text "ok":true;
      // anything else means the session is not adopted.
      if (!fok || adm == null || adm.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0) return false;
      RememberSession(JStr(adm, "project"), adm);
      // Looking the line up again confirms that the reply really registered a session under this
      // grant id; a reply without a matching grant_id yields false.
      return SessFor(line) != null;
    } catch { return false; }
  }
  private static void RememberObjective(string fwd, string objective) {
    // The grant id must appear in the exact agt_ form, or nothing changes.
    Match m = Regex.Match(fwd ?? "", "\"grant_id\"\\s*:\\s*\"(agt_[0-9a-f]{32})\"");
    if (!m.Success) return;
    lock (_sessLock) {
      McpSess s;
      // Only an existing session keyed by its local grant is updated, and a null objective is
      // stored as "".
      if (_sessioni.TryGetValue(m.Groups[1].Value, out s)) s.Objective = objective ?? "";
    }
  }
  internal static void RememberObjectiveForTest(string fwd, string objective) {
    RememberObjective(fwd, objective);
  }

  /// <summary>
  /// Requires a grant_id in fwd. It replaces any existing record for that local grant, so every
  /// timestamp is reset to now. The save, OpenKeyDone and the snapshot publish run after the lock
  /// is released.
  /// </summary>
  private static void RememberSession(string project, string fwd) {
    if (string.IsNullOrEmpty(fwd)) return;
    Match ml = Regex.Match(fwd, "\"grant_id\"\\s*:\\s*\"(agt_[0-9a-f]{32})\"");
    Match ms = Regex.Match(fwd, "\"server_session_id\"\\s*:\\s*\"(agt_[0-9a-f]{32})\"");
    if (!ml.Success) return;
    McpSess s = new McpSess { LocalGrant = ml.Groups[1].Value,
      ServerId = ms.Success ? ms.Groups[1].Value : "", Project = project ?? "",
      Opened = DateTime.UtcNow, LastLive = DateTime.UtcNow,
      LastUse = DateTime.UtcNow, LastExplicit = DateTime.UtcNow };
    lock (_sessLock) {
      // The previous-session map is keyed by the project name trimmed and lowercased;
      // PreviousSessionOfConversation looks it up with the same normalisation.
      _sessioni[s.LocalGrant] = s;
      // El ultimo server_session_id de la conversacion de este
      // project_name - para que continue_session distinga sesion muerta
      // de sesion ajena cerrada.
      if (s.ServerId != "" && !string.IsNullOrEmpty(project))
        _prevByProject[project.Trim().ToLowerInvariant()] = s.ServerId;
    }
    SaveGrants(true);
    OpenKeyDone(project);
    WorkloadSessionsChanged();
  }
  /// <summary>
  /// Copies the sessions under the lock, publishes the copy outside it, and swallows any exception
  /// so a failed notification never breaks the caller.
  /// </summary>
  private static void WorkloadSessionsChanged() {
    try {
      List<CoreWorkloadChannel.ClientSession> foto = new List<CoreWorkloadChannel.ClientSession>();
      lock (_sessLock) {
        foreach (McpSess x in _sessioni.Values) foto.Add(new CoreWorkloadChannel.ClientSession {
          LocalGrant = x.LocalGrant, ServerId = x.ServerId,
          Project = x.Project, OpenedUtc = x.Opened });
      }
      CoreWorkloadChannel.ClientSessionsChanged(foto);
    } catch { }
  }
  internal static string PreviousSessionOfConversation(string project) {
    if (string.IsNullOrEmpty(project)) return "";
    lock (_sessLock) {
      string v;
      // Returns "" for an unknown project as well as for an empty one.
      return _prevByProject.TryGetValue(project.Trim().ToLowerInvariant(), out v) ? v : "";
    }
  }
  internal static void ForgetPreviousSessionsForTest() {
    lock (_sessLock) _prevByProject.Clear();
  }
  /// <summary>
  /// gid matches either the local grant key or the server id. Keys are collected first and removed
  /// afterwards, because removing during enumeration would throw.
  /// </summary>
  private static void ForgetSession(string gid) {
    if (string.IsNullOrEmpty(gid)) return;
    lock (_sessLock) {
      List<string> borrar = new List<string>();
      foreach (KeyValuePair<string, McpSess> kv in _sessioni)
        if (kv.Key == gid || kv.Value.ServerId == gid) borrar.Add(kv.Key);
      foreach (string k in borrar) _sessioni.Remove(k);
      // Finalizacion explicita: borrado de disco inmediato.
      if (_convPersist) foreach (string k in borrar) McpConversation.Delete(GrantKey(k));
    }
    WorkloadSessionsChanged();
  }
  private static McpSess SessForProject(string project) {
    McpSess best = null;
    lock (_sessLock) {
      // The project match ignores case, and a null project matches sessions whose project is "".
      // When several match, the most recently opened wins.
      foreach (McpSess s in _sessioni.Values)
        if (string.Equals(s.Project, project ?? "", StringComparison.OrdinalIgnoreCase))
          if (best == null || s.Opened > best.Opened) best = s;
    }
    return best;
  }
  internal static string[] LiveSessionKeys() {
    lock (_sessLock) {
      // Copies the keys while holding the lock, so callers get a stable array.
      string[] ks = new string[_sessioni.Count];
      _sessioni.Keys.CopyTo(ks, 0);
      return ks;
    }
  }
  /// <summary>
  /// A grant_id takes precedence over project_name and matches either a local grant or a server id
  /// in memory. After a restore from disk, only the local grant is matched. Returns null when
  /// neither argument is present.
  /// </summary>
  private static McpSess SessFor(string line) {
    string args = _argOnly(line);
    string gid = JStr(args, "grant_id");
    if (gid != "") {
      lock (_sessLock)
        foreach (McpSess s in _sessioni.Values)
          if (s.LocalGrant == gid || s.ServerId == gid) return s;
      // No en memoria: es recupera del disc si el grant_id es pot restaurar.
      if (!RestoreGrant(gid)) return null;
      lock (_sessLock)
        foreach (McpSess s in _sessioni.Values)
          if (s.LocalGrant == gid) return s;
      return null;
    }
    string proj = JStr(args, "project_name");
    if (proj == "") return null;
    return SessForProject(proj);
  }
  /// <summary>
  /// Returns an error response to send, or null to let the call proceed. The checks run in order: a
  /// replaced grant, the one-shot _finishNotMine flag (reset on use), no grant_id at all, a session
  /// of this agent or one adopted over the bridge, and otherwise rejection.
  /// </summary>
  private static string GrantNonDiQuestoAgente(string tool, string line, string id) {
    // open_project/list_projects resuelven su propia identidad (o no la tienen).
    if (tool == "open_project" || tool == "list_projects") return null;
    string sust = ReplacedBy(JStr(_argOnly(line), "grant_id"));
    if (sust != null)
      return ToolErr(id, tool + ": SESSION_REPLACED - that grant_id was your session that"
        + " could NOT be continued; open_project opened a NEW session instead. Use the"
        + " NEW grant_id " + sust + " (nothing was done with the old one).");
    // finish_session ya respondio con su propio mensaje: un solo mensaje por llamada.
    if (tool == "finish_session" && _finishNotMine) { _finishNotMine = false; return null; }
    if (JStr(_argOnly(line), "grant_id") == "") return null;
    // The || short-circuits, so bridge adoption is tried only when no local session matches.
    if (SessFor(line) != null || AdoptedViaBridge(line)) return null;
    // No es nuestro: lo rechazamos, NO lo sustituimos por el grant de otro.
    return ToolErr(id, tool + ": that grant_id is not a live session opened by THIS agent in"
      + " this conversation (it belongs to another agent, or this agent already closed it)."
      + " A session identity is never borrowed: call open_project to get your own grant_id"
      + " (or continue_session to continue yours). Reads also work with project_name alone.");
  }
  /// <summary>
  /// Rewrites a server session id to this agent's local grant by text replacement of the quoted
  /// value. Every occurrence of that quoted string in the line is replaced. The line is returned
  /// unchanged when no grant is given, no mapping exists, or the id is malformed.
  /// </summary>
  private static string NormalizzaGrantDellAgente(string line) {
    try {
      string jsonArgs = _argOnly(line);
      string presented = JStr(jsonArgs, "grant_id");
      if (presented == "") return line;
      string local = SandboxGrantId(presented);
      if (string.IsNullOrEmpty(local) || local == presented
          || !Regex.IsMatch(presented, "^agt_[0-9a-f]{32}$")) return line;
      return line.Replace("\"" + presented + "\"", "\"" + local + "\"");
    } catch { return line; }
  }
  /// <summary>
  /// Maps a server session id to its local grant. A local grant, an unknown id, null or "" comes
  /// back unchanged.
  /// </summary>
  internal static string SandboxGrantId(string gid) {
    if (string.IsNullOrEmpty(gid)) return gid;
    lock (_sessLock) {
      foreach (McpSess s in _sessioni.Values)
        if (s.ServerId == gid && s.LocalGrant != "") return s.LocalGrant;
    }
    return gid;
  }
  /// <summary>
  /// An object-valued if_match is returned as its balanced text. For a string value it returns ""
  /// when absent, "!" when a paths array is given or there is no single path, and otherwise a
  /// one-entry object. Example: singlePath "a.txt" with if_match "abc123" gives {"a.txt":"abc123"}.
  /// </summary>
  internal static string DeleteIfMatchJson(string args, string singlePath, string pathsArr) {
    string dest = BalancedAfter(args, "if_match", '{', '}');
    if (dest != null) return dest;
    string fortin = JStr(args, "if_match");
    if (fortin == "") return "";
    if (!string.IsNullOrEmpty(pathsArr) || string.IsNullOrEmpty(singlePath)) return "!";
    return "{\"" + JEsc(singlePath) + "\":\"" + JEsc(fortin) + "\"}";
  }
}
}
