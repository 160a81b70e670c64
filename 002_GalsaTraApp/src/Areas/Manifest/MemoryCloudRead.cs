/*
 * Builds the JSON bodies for the memory cloud's list, get and delete actions, posts them through a
 * transport and turns the answers into list, item or error results. MemoryCloudService never
 * throws: transport failures and exceptions become error results, while SampleMemoryCloudService
 * answers without any network. ContextCloud caches the list and each full text fetched by id, and
 * raises Changed after every state change and Reported after a delete. Each request records the
 * generation and project it started under. An answer that comes back after a Reset, a newer fetch
 * or a project switch is dropped without touching the cache.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

namespace GalsaTra.App.Areas.Manifest;

// The read-only memory cloud: a cheap listing without text, one full text by id
// on request, and the author's own remove.

internal static class MemoryCloudProtocol
{
  /// <summary>
  /// The one endpoint for all three actions; the action field in the body tells them apart.
  /// </summary>
  public const string Path = "/coord/context/memory-cloud.php";

  /// <summary>
  /// site_name and action are always sent. For example, ListBody("p", "", "x", null) yields
  /// {"site_name":…,"action":"list","q":…} with no kind or author key.
  /// </summary>
  public static string ListBody(string project, string kind, string query, string author)
  {
    var b = new System.Text.StringBuilder();
    b.Append("{\"site_name\":").Append(ManifestJson.Q(project ?? "")).Append(",\"action\":\"list\"");
    // Kind follows the same rule: null and empty both leave the key out rather than sending an
    // empty value.
    if (!string.IsNullOrEmpty(kind)) { b.Append(",\"kind\":").Append(ManifestJson.Q(kind)); }
    // The query and the author are optional filters, sent only when given.
    if (!string.IsNullOrEmpty(query)) { b.Append(",\"q\":").Append(ManifestJson.Q(query)); }
    if (!string.IsNullOrEmpty(author)) { b.Append(",\"author\":").Append(ManifestJson.Q(author)); }
    return b.Append('}').ToString();
  }

  /// <summary>
  /// A null project or id is sent as the quoted empty string, never as JSON null; DeleteBody below
  /// does the same.
  /// </summary>
  public static string GetBody(string project, string id) =>
      "{\"site_name\":" + ManifestJson.Q(project ?? "") + ",\"action\":\"get\",\"id\":" + ManifestJson.Q(id ?? "") + "}";

  public static string DeleteBody(string project, string id) =>
      "{\"site_name\":" + ManifestJson.Q(project ?? "") + ",\"action\":\"delete\",\"id\":" + ManifestJson.Q(id ?? "") + "}";

  /// <summary>
  /// Reasons is never null on the result, and Content stays null unless the row holds a string
  /// under "content".
  /// </summary>
  static MemoryCloudEntry Entry(Dictionary<string, object?> x) => new()
  {
    Id = ManifestJson.Str(x, "id"),
    Name = ManifestJson.Str(x, "name"),
    Path = ManifestJson.Str(x, "path"),
    Kind = ManifestJson.Str(x, "kind"),
    AuthorUserId = ManifestJson.Str(x, "author_user_id"),
    Author = ManifestJson.Str(x, "author"),
    UpdatedUtc = ManifestJson.Str(x, "updated_utc"),
    FirstSeenUtc = ManifestJson.Str(x, "first_seen_utc"),
    Bytes = ManifestJson.Num(x, "bytes", 0),
    Reasons = ManifestJson.Strs(x, "reasons") ?? new List<string>(),
    Content = Content(x),
  };

  // The full text, when the answer carries one.
  static string? Content(Dictionary<string, object?> x) =>
      x.TryGetValue("content", out var c) && c is string ? (string)c : null;

  // The failures worded here rather than with the server's message.
  static string Message(string err, string code) => code switch
  {
    "ERR_OWNER_ONLY" => "You cannot read the memories from the PCs of this project.",
    "ERR_NOT_AUTHOR" when err.Length == 0 => "Only who sent this file from their PC can remove it.",
    _ => err,
  };

  public static MemoryCloudList ParseList(ManifestHttpResponse r)
  {
    var result = new MemoryCloudList();
    // A null data means the answer failed; err and code then carry what the server reported.
    var data = ManifestProtocol.WsData(r, out var err, out var code);
    if (data == null)
    {
      result.Code = code;
      // This flag is what ContextCloud.Visible reads to hide the memories.
      result.OwnerOnly = code == "ERR_OWNER_ONLY";
      result.Error = Message(err, code);
      return result;
    }
    // Even a successful answer can report that nothing is configured, so this is checked apart
    // from the error path.
    result.NotConfigured = ManifestJson.Str(data, "state") == "KEY_NOT_CONFIGURED";
    // A missing "entries" array leaves Entries empty, and any element that is not an object is
    // skipped.
    if (ManifestJson.Arr(data, "entries") is { } list)
      foreach (var e in list)
        if (e is Dictionary<string, object?> d)
        {
          var entry = Entry(d);
          // The listing's no-text promise, enforced client-side too.
          entry.Content = null;
          result.Entries.Add(entry);
        }
    return result;
  }

  public static MemoryCloudItem ParseGet(ManifestHttpResponse r)
  {
    var result = new MemoryCloudItem();
    var data = ManifestProtocol.WsData(r, out var err, out var code);
    if (data == null)
    {
      result.Code = code;
      result.Error = Message(err, code);
      return result;
    }
    // The row may come nested under "entry" or as the data object itself.
    var row = (ManifestJson.Obj(data, "entry") ?? data);
    result.Entry = Entry(row);
    result.Entry.Content ??= "";   // an entry without text is just empty
    return result;
  }

  /// <summary>
  /// Null means the delete succeeded; otherwise the worded error message is returned.
  /// </summary>
  public static string? ParseDelete(ManifestHttpResponse r)
  {
    return ManifestProtocol.WsData(r, out var err, out var code) == null ? Message(err, code) : null;
  }
}

// The real transport. ListAsync → a cheap list (no text); GetAsync → one full
// text by id; DeleteAsync → the author's remove.
internal sealed class MemoryCloudService(Func<IManifestTransport> transport, Func<string> currentUserId) : IMemoryCloudService
{
  // The signed in account; empty when there is none or it cannot be read.
  public string CurrentUserId { get { try { return currentUserId?.Invoke() ?? ""; } catch { return ""; } } }

  /// <summary>
  /// Never throws: a thrown transport or post becomes a response with TransportError set, which the
  /// Parse methods then handle.
  /// </summary>
  async Task<ManifestHttpResponse> Post(string body)
  {
    try
    {
      // The transport is asked for on every post, so it follows the current configuration; a null
      // one falls back to UnavailableManifestTransport.
      var t = transport();
      // A 30 s timeout.
      return await (t ?? new UnavailableManifestTransport()).PostJsonAsync(MemoryCloudProtocol.Path, body, 30000).ConfigureAwait(false);
    }
    catch { return new ManifestHttpResponse { TransportError = true }; }
  }

  public async Task<MemoryCloudList> ListAsync(string project, string? kind, string? query, string? author)
  {
    try
    {
      // Null filters become empty strings, which ListBody then leaves out of the body.
      return MemoryCloudProtocol.ParseList(await Post(MemoryCloudProtocol.ListBody(project, kind ?? "", query ?? "", author ?? "")).ConfigureAwait(false));
    }
    catch (Exception ex) { return new MemoryCloudList { Error = ex.Message }; }
  }

  public async Task<MemoryCloudItem> GetAsync(string project, string id)
  {
    try
    {
      return MemoryCloudProtocol.ParseGet(await Post(MemoryCloudProtocol.GetBody(project, id)).ConfigureAwait(false));
    }
    catch (Exception ex) { return new MemoryCloudItem { Error = ex.Message }; }
  }

  public async Task<string?> DeleteAsync(string project, string id)
  {
    try
    {
      return MemoryCloudProtocol.ParseDelete(await Post(MemoryCloudProtocol.DeleteBody(project, id)).ConfigureAwait(false));
    }
    catch (Exception ex) { return ex.Message; }
  }
}

// Sample transport: nothing configured, so it never reaches the network and
// nothing is shown fabricated.
internal sealed class SampleMemoryCloudService : IMemoryCloudService
{
  public string CurrentUserId => "";   // no account in the sample
  /// <summary>
  /// Reports "not configured" with an empty entry list, so no sample data ever appears.
  /// </summary>
  public Task<MemoryCloudList> ListAsync(string project, string? kind, string? query, string? author) =>
      Task.FromResult(new MemoryCloudList { NotConfigured = true });
  public Task<MemoryCloudItem> GetAsync(string project, string id) =>
      Task.FromResult(new MemoryCloudItem { Error = "No such entry." });
  public Task<string?> DeleteAsync(string project, string id) =>
      Task.FromResult<string?>("No such entry.");
}

/// <summary>One keeper for the read-only list and the full texts already
/// fetched.</summary>
internal sealed class ContextCloud
{
  private readonly IMemoryCloudService _svc;
  private string _project;
  private int _gen;          // the generation counter — every reset and every fetch bumps it, and a callback checks it on its way back
  public MemoryCloudList? List { get; private set; }
  public bool Loading { get; private set; }
  // What the cached list was asked with.
  public string? AskedQuery { get; private set; }
  public string? AskedKind { get; private set; }
  /// <summary>
  /// Both counters go up when a request is sent, not when its answer arrives, so a dropped answer
  /// still counts.
  /// </summary>
  public int ListRequests { get; private set; }
  public int GetRequests { get; private set; }
  public event Action? Changed;
  // The last task of each entry point, so a caller may await it. CompletedTask
  // until then, never null.
  public Task Loaded { get; private set; } = Task.CompletedTask;
  public Task LastRead { get; private set; } = Task.CompletedTask;
  public Task LastDelete { get; private set; } = Task.CompletedTask;
  // The full texts asked for, by id, kept until the project changes or a reset.
  readonly Dictionary<string, MemoryCloudItem> _items = new(StringComparer.Ordinal);
  /// <summary>
  /// The ids with a get in flight, so a second Read of the same id does nothing until the first
  /// returns.
  /// </summary>
  readonly HashSet<string> _reading = new(StringComparer.Ordinal);
  // The outcome of a delete: the message and whether it is an error.
  public event Action<string, bool>? Reported;

  public ContextCloud(IMemoryCloudService svc, string project) { _svc = svc; _project = project ?? ""; }

  public string CurrentUserId => _svc.CurrentUserId;

  // An owner-only answer hides the memories.
  public bool Visible => List == null || !List.OwnerOnly;

  /// <summary>
  /// Without a list, or with a failed one, a new empty list is returned each time, so changing it
  /// changes no state.
  /// </summary>
  public List<MemoryCloudEntry> Entries => List is { Ok: true } l ? l.Entries : new List<MemoryCloudEntry>();

  public void SetProject(string project)
  {
    // A null project counts as "", so SetProject(null) on an empty project keeps the cache.
    if ((project ?? "") == _project) return;
    // _gen is not bumped here, so an answer already on its way is dropped by the project check in
    // each Core method instead.
    _project = project ?? "";
    List = null;
    _items.Clear();
    AskedQuery = null;
    AskedKind = null;
  }

  public void Reset()
  {
    _gen++;    // an answer still due back finds its generation over and changes nothing
    List = null;
    _items.Clear();
    // A read still in flight after a Reset no longer blocks a new Read of the same id.
    _reading.Clear();
    Loading = false;
    AskedQuery = null;
    AskedKind = null;
  }

  // Whether the cache is stale against a query/kind pair.
  public bool NeedsList(string query, string kind) =>
      AskedQuery == null || AskedQuery != (query ?? "") || AskedKind != (kind ?? "");

  /// <summary>
  /// Null arguments become "", the same values NeedsList compares against, so Fetch(null, null)
  /// followed by NeedsList("", "") returns false.
  /// </summary>
  public Task Fetch(string query, string kind) => Loaded = FetchCore(query ?? "", kind ?? "");

  async Task FetchCore(string query, string kind)
  {
    // Overlapping fetches are dropped by generation.
    var gen = ++_gen;
    // The snapshot that the check after the await compares with _project.
    var project = _project;
    // These are set before the answer arrives, so NeedsList reports the pair as asked while it
    // loads and also after it fails.
    AskedQuery = query;
    AskedKind = kind;
    Loading = true;
    ListRequests++;
    Changed?.Invoke();
    MemoryCloudList result;
    try { result = await _svc.ListAsync(project, kind, query, null); }
    catch (Exception ex) { result = new MemoryCloudList { Error = ex.Message }; }
    // A newer fetch or another project wins; this answer is no one's then.
    if (gen != _gen || project != _project) return;
    // A null result from the service is turned into a connection error, so List is never left null
    // after an answer.
    List = result ?? new MemoryCloudList { Error = "GalsaTra could not reach the server. Check the connection and try again." };
    Loading = false;
    Changed?.Invoke();
  }

  /// <summary>
  /// A null id is looked up as "".
  /// </summary>
  public MemoryCloudItem? ItemOf(string id) => _items.TryGetValue(id ?? "", out var item) ? item : null;

  // A failed read is not worth caching: the next open tries again.
  public void ForgetFailed(string id)
  {
    var item = ItemOf(id);
    // A successful text stays cached; only a failed one is removed.
    if (item is { Ok: false }) _items.Remove(id);
  }

  public bool IsReading(string id) => _reading.Contains(id ?? "");

  public Task Read(string id) => LastRead = ReadCore(id);

  async Task ReadCore(string id)
  {
    // An empty id, or one already being read, starts nothing.
    if (string.IsNullOrEmpty(id) || _reading.Contains(id)) return;
    var cached = ItemOf(id);
    // A cached failure does not stop the read, so a failed text is fetched again.
    if (cached is { Ok: true }) return;
    // The generation is read, not bumped, so reads never cancel a list fetch or each other; only
    // Reset and Fetch make them stale.
    var gen = _gen;
    var project = _project;
    _reading.Add(id);
    GetRequests++;
    Changed?.Invoke();
    MemoryCloudItem result;
    try { result = await _svc.GetAsync(project, id); }
    catch (Exception ex) { result = new MemoryCloudItem { Error = ex.Message }; }
    // Removed before the staleness check, so the id is freed even when the answer is dropped.
    _reading.Remove(id);
    if (gen != _gen || project != _project) return;
    _items[id] = result ?? new MemoryCloudItem { Error = "GalsaTra could not reach the server. Check the connection and try again." };
    Changed?.Invoke();
  }

  // Whether the signed in account is the entry's author.
  public bool IsMine(MemoryCloudEntry? e)
  {
    var me = CurrentUserId;
    // An empty account id never matches, even an entry whose AuthorUserId is empty.
    return e != null && me.Length > 0 && string.Equals(e.AuthorUserId, me, StringComparison.Ordinal);
  }

  public Task Delete(MemoryCloudEntry? e) => LastDelete = DeleteCore(e);

  async Task DeleteCore(MemoryCloudEntry? e)
  {
    if (e == null) return;
    var project = _project;
    var gen = _gen;    // a project left mid-delete has nobody waiting for the answer
    string? err;
    try { err = await _svc.DeleteAsync(project, e.Id); }
    catch (Exception ex) { err = ex.Message; }
    if (gen != _gen || project != _project) return;
    if (err == null)
    {
      // The entry is removed from the cached list locally instead of the list being fetched again;
      // without a list only the text cache is cleared.
      List?.Entries.RemoveAll(x => x.Id == e.Id);
      _items.Remove(e.Id);
      Reported?.Invoke($"Removed: \"{e.Name}\" is no longer among the memories from the PCs.", false);
    }
    else Reported?.Invoke(err, true);
    // Raised after a failed delete too, so the view redraws either way.
    Changed?.Invoke();
  }

  // A relative date; past 30 days the whole date.
  public static string Relative(DateTime utc, DateTime nowUtc)
  {
    // DateTime.MinValue stands for "no date" and shows as nothing.
    if (utc == DateTime.MinValue) return "";
    var age = nowUtc - utc;
    if (age.TotalMinutes < 1) return "just now";
    // For example, 90 seconds gives TotalMinutes 1.5, cast to 1, which reads "1 minute ago". A
    // future time has a negative age and reads "just now".
    if (age.TotalMinutes < 60) { var m = (int)age.TotalMinutes; return m == 1 ? "1 minute ago" : m.ToString(CultureInfo.InvariantCulture) + " minutes ago"; }
    if (age.TotalHours < 24) { var h = (int)age.TotalHours; return h == 1 ? "1 hour ago" : h.ToString(CultureInfo.InvariantCulture) + " hours ago"; }
    // For example, 25 hours fails the 24-hour test and gives days = 1, so it reads "yesterday";
    // 29.9 days still reads "29 days ago".
    var days = (int)age.TotalDays;
    if (days == 1) return "yesterday";
    if (days < 30) return days.ToString(CultureInfo.InvariantCulture) + " days ago";
    return ManifestText.DateText(utc);
  }
}
