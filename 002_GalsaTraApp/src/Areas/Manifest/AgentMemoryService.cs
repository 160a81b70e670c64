/*
 * Reads and corrects agents' stored memory entries on the server through one JSON endpoint.
 * AgentMemoryProtocol builds every request body and turns each response into a result whose Ok
 * means only that Error is empty. AgentMemoryService posts those bodies through a transport
 * fetched fresh for each request and turns any thrown exception into an error result, so callers
 * never have to catch. Lists are always requested light, so entries may arrive without text and be
 * opened later with TextAsync. Bulk hide and restore split the names into chunks and add up the
 * per-chunk counts.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GalsaTra.App.Areas.Manifest;

/// <summary>One agent-memory entry as the list returns it. Every field is optional,
/// and a field the server has not sent stays empty.</summary>
internal sealed class AgentMemoryEntry
{
    public string Name = "";
    public string Author = "";
    public string Source = "";
    public string UpdatedUtc = "";
    public string FirstLine = "";
    public string Content = "";
    /// <summary>
    /// Set by ParseList from EditedBy being non-empty, not from a server flag.
    /// </summary>
    public bool Edited;
    public string EditedBy = "";
    public bool AgentChangedSinceEdit;
    /// <summary>How many other sources carry the same name.</summary>
    public int AlsoFrom;
    public bool Hidden;
    /// <summary>A light list left this entry's text out; it must be opened to be read.</summary>
    public bool TextMissing;
    /// <summary>The other names the server reports as conflicting with this entry.</summary>
    public List<string> ConflictsWith = new();
    public string TextError = "";
}

/// <summary>The whole text of one entry, or the reason it could not be read.</summary>
internal sealed class AgentMemoryText
{
    /// <summary>
    /// Ok depends only on Error, so an answer with empty Content and no Error still counts as read.
    /// </summary>
    public bool Ok => Error.Length == 0;
    public string Content = "";
    public string Error = "";
}

/// <summary>A list answer: either the entries, or in <see cref="Error"/> the reason the
/// project's memory could not be read.</summary>
internal sealed class AgentMemoryList
{
    /// <summary>
    /// Ok depends only on Error; Entries may be empty on success.
    /// </summary>
    public bool Ok => Error.Length == 0;
    /// <summary>Whether <see cref="Error"/> is worth trying again (a transport failure or a
    /// server error) rather than a settled answer.</summary>
    public bool Transient;
    /// <summary>True when the server sent a light list without the entries' text.</summary>
    public bool Light;
    public List<AgentMemoryEntry> Entries = new();
    public string Error = "";
    /// <summary>Whether the Hide/Restore buttons may be shown; stays true when the answer
    /// said nothing about it.</summary>
    public bool CanCorrect = true;
}

/// <summary>The outcome of <see cref="AgentMemoryService.CorrectManyAsync"/>
/// over the whole list, with separate counts for what changed, what already was so and what was not found.</summary>
internal sealed class AgentMemoryBulkResult
{
    /// <summary>
    /// Ok depends only on Error. When a later chunk fails, the counts of earlier chunks remain
    /// alongside the error.
    /// </summary>
    public bool Ok => Error.Length == 0;
    public int Changed;
    public int Unchanged;
    public int NotFound;
    public string Error = "";
}

/// <summary>
/// TextAsync and SearchAsync have default bodies, so an implementation that omits them still
/// compiles. The default search reports Ok with no entries.
/// </summary>
internal interface IAgentMemoryService
{
    /// <summary>Every entry the role may see.<paramref name="withHidden"/>
    /// adds the ones already hidden, which a person may want to restore.</summary>
    Task<AgentMemoryList> ListAsync(string project, bool withHidden);
    /// <summary>The whole text of one entry. A service without a way to open one
    /// entry answers that there is no such entry.</summary>
    Task<AgentMemoryText> TextAsync(string project, string name, bool withHidden) =>
        Task.FromResult(new AgentMemoryText { Error = "No agent memory entry with that name." });
    /// <summary>Takes one entry out of sight ("hide") or back ("restore"); returns null on
    /// success or the reason when it did not land.</summary>
    Task<string> CorrectAsync(string project, string name, string action, string content);
    /// <summary>Hides or restores several entries at once, asking the server in chunks of
    /// at most <c>BulkMax</c> names.</summary>
    Task<AgentMemoryBulkResult> CorrectManyAsync(string project, IList<string> names, string action);
    /// <summary>The server-side search. A service without a search path answers with an
    /// empty list.</summary>
    Task<AgentMemoryList> SearchAsync(string project, string query, bool withHidden) =>
        Task.FromResult(new AgentMemoryList());
}

internal static class AgentMemoryProtocol
{
    public const string Path = "/coord/context/agent-memory.php";
    /// <summary>The largest search string a caller may send, in UTF-8 bytes.</summary>
    public const int SearchMaxBytes = 400;
    // The most names sent in one request; longer lists go in chunks.
    public const int BulkMax = 1000;

    /// <summary>
    /// Always asks for the light list. The "hidden" key is sent only when true, and a null project
    /// is sent as an empty string.
    /// </summary>
    public static string ListBody(string project, bool hidden) =>
        "{\"site_name\":" + ManifestJson.Q(project ?? "") + ",\"action\":\"list\",\"light\":true" +
        (hidden ? ",\"hidden\":true" : "") + "}";

    /// <summary>The list asked for one search string.</summary>
    public static string SearchBody(string project, string query, bool hidden)
    {
        // The limit is counted in UTF-8 bytes, as the service counts it. A long query is cut
        // back until it fits, without leaving half a surrogate pair at the end.
        string q = query ?? "";
        while (q.Length > 0 && System.Text.Encoding.UTF8.GetByteCount(q) > SearchMaxBytes) q = q[..^1];
        // Drops a trailing high surrogate so the query never ends in half a pair. Example: 150
        // three-byte characters make 450 bytes, and the loop cuts 17 to reach 133 characters,
        // which is 399 bytes.
        if (q.Length > 0 && char.IsHighSurrogate(q[^1])) q = q[..^1];
        return "{\"site_name\":" + ManifestJson.Q(project ?? "") + ",\"action\":\"list\",\"light\":true,\"q\":" + ManifestJson.Q(q) +
            (hidden ? ",\"hidden\":true" : "") + "}";
    }

    /// <summary>
    /// Uses the "get" action for one named entry; a null name is sent as an empty string.
    /// </summary>
    public static string TextBody(string project, string name, bool hidden) =>
        "{\"site_name\":" + ManifestJson.Q(project ?? "") + ",\"action\":\"get\",\"name\":" + ManifestJson.Q(name ?? "") +
        (hidden ? ",\"hidden\":true" : "") + "}";

    /// <summary>Either one entry, or the reason GalsaTra could not open it.</summary>
    public static AgentMemoryText ParseText(ManifestHttpResponse r)
    {
        // data is null when the response carries no usable data; message and code then describe
        // the failure.
        Dictionary<string, object> data = ManifestProtocol.WsData(r, out string message, out string code);
        Dictionary<string, object> entry = data != null ? ManifestJson.Obj(data, "entry") : null;
        // Succeeds only when the entry has a "content" key, so an entry whose content is empty
        // still counts as read.
        return entry != null && entry.ContainsKey("content")
            ? new AgentMemoryText { Content = ManifestJson.Str(entry, "content") }
            : new AgentMemoryText
            {
                Error = code == "ERR_NOT_FOUND" ? "This entry is no longer there."
                    : code == "ERR_CAPABILITY" ? "Your role on this project does not allow reading its memory."
                    : string.IsNullOrEmpty(message) ? "GalsaTra could not read this entry." : message,
            };
    }

    /// <summary>
    /// The "content" key is sent only when content is non-null, so hide and restore can omit it.
    /// </summary>
    public static string CorrectBody(string project, string name, string action, string content) =>
        "{\"site_name\":" + ManifestJson.Q(project ?? "")
        + ",\"action\":" + ManifestJson.Q(action) + ",\"name\":" + ManifestJson.Q(name ?? "")
        + (content != null ? ",\"content\":" + ManifestJson.Q(content) : "") + "}";

    /// <summary>Either the entries, or the reason GalsaTra could not read them.</summary>
    public static AgentMemoryList ParseList(ManifestHttpResponse r)
    {
        AgentMemoryList list = new();
        Dictionary<string, object> data = ManifestProtocol.WsData(r, out string message, out string code);
        if (data == null)
        {
            // A 404 without ERR_NOT_FOUND is read as the server lacking this endpoint. A 404 with
            // ERR_NOT_FOUND falls through to the server's message. The property pattern also
            // handles a null response.
            list.Error = r is { HttpStatus: 404 } && code != "ERR_NOT_FOUND"
                ? "This GalsaTra server does not have the agents' memory yet."
                : code == "ERR_CAPABILITY"
                    ? "Your role on this project does not allow reading its memory."
                    : string.IsNullOrEmpty(message) ? "GalsaTra could not reach the server." : message;
            // A transport failure or a server error says nothing about the project, so the caller may retry.
            list.Transient = r == null || r.TransportError || r.HttpStatus >= 500;
            return list;
        }
        // Absent "light" reads as false, so a full list marks no entry as TextMissing.
        list.Light = ManifestJson.Bool(data, "light");
        // Only a present value changes whether the Hide/Restore buttons may be shown.
        if (data.ContainsKey("can_correct")) list.CanCorrect = ManifestJson.Bool(data, "can_correct");
        // A missing entries array gives an empty list, and elements that are not objects are
        // skipped.
        foreach (object n in ManifestJson.Arr(data, "entries") ?? new List<object>())
        {
            if (n is not Dictionary<string, object> e) continue;
            AgentMemoryEntry entry = new()
            {
                Name = ManifestJson.Str(e, "name"),
                Author = ManifestJson.Str(e, "author"),
                Source = ManifestJson.Str(e, "source"),
                UpdatedUtc = ManifestJson.Str(e, "updated_utc"),
                FirstLine = ManifestJson.Str(e, "first_line"),
                Content = ManifestJson.Str(e, "content"),
                EditedBy = ManifestJson.Str(e, "edited_by"),
                Hidden = ManifestJson.Bool(e, "hidden"),
                AgentChangedSinceEdit = ManifestJson.Bool(e, "agent_changed_since_edit"),
            };
            entry.Edited = entry.EditedBy.Length > 0;
            // A light list leaves the text out; the entry must stay openable.
            entry.TextMissing = list.Light && !e.ContainsKey("content");
            // Only the length of the also_from array is kept, and it is 0 when the key is absent.
            entry.AlsoFrom = ManifestJson.Arr(e, "also_from")?.Count ?? 0;
            entry.ConflictsWith = ManifestJson.Strs(e, "conflicts_with") ?? new List<string>();
            list.Entries.Add(entry);
        }
        return list;
    }

    /// <summary>The reason GalsaTra could not do it, or null when the change landed.</summary>
    public static string ParseCorrect(ManifestHttpResponse r)
    {
        // Any data at all counts as success; its contents are not inspected.
        if (ManifestProtocol.WsData(r, out string message, out string code) != null) return null;
        return code == "ERR_CAPABILITY"
            ? "Your role on this project does not allow correcting its memory."
            : message ?? "GalsaTra could not reach the server.";
    }

    /// <summary>The bulk hide/restore request body, carrying the names as one list.</summary>
    public static string CorrectManyBody(string project, IList<string> names, string action)
    {
        // A null names list gives an empty array, and a null name is sent as an empty string.
        System.Text.StringBuilder s = new();
        s.Append("{\"site_name\":").Append(ManifestJson.Q(project ?? ""))
            .Append(",\"action\":").Append(ManifestJson.Q(action ?? "")).Append(",\"names\":[");
        for (int i = 0; names != null && i < names.Count; i++)
        {
            if (i > 0) s.Append(',');
            s.Append(ManifestJson.Q(names[i] ?? ""));
        }
        return s.Append("]}").ToString();
    }

    /// <summary>The counts of one bulk request, or the reason GalsaTra could not do it.</summary>
    public static AgentMemoryBulkResult ParseCorrectMany(ManifestHttpResponse r)
    {
        AgentMemoryBulkResult result = new();
        Dictionary<string, object> data = ManifestProtocol.WsData(r, out string message, out string code);
        if (data == null)
        {
            result.Error = code == "ERR_CAPABILITY"
                ? "Your role on this project does not allow correcting its memory."
                : code == "ERR_NOT_FOUND"
                    // A server that predates the bulk action does not know it
                    ? "This GalsaTra server cannot hide or restore several entries at once yet: do it one entry at a time."
                    : message ?? "GalsaTra could not reach the server.";
            return result;
        }
        // A missing count reads as 0. The cast truncates any fractional part.
        result.Changed = (int)ManifestJson.Num(data, "changed", 0);
        result.Unchanged = (int)ManifestJson.Num(data, "unchanged", 0);
        result.NotFound = (int)ManifestJson.Num(data, "not_found_count", 0);
        return result;
    }
}

internal sealed class AgentMemoryService : IAgentMemoryService
{
    /// <summary>
    /// Called on every request, so a transport replaced later is picked up by the next call.
    /// </summary>
    private readonly Func<IManifestTransport> _t;
    public AgentMemoryService(Func<IManifestTransport> transport) => _t = transport;

    private async Task<ManifestHttpResponse> Post(string body)
    {
        try
        {
            // A null transport is replaced by UnavailableManifestTransport, so Post never
            // dereferences null.
            return await (_t() ?? new UnavailableManifestTransport()).PostJsonAsync(AgentMemoryProtocol.Path, body, 30000).ConfigureAwait(false);
        }
        catch
        {
            // Any exception from the transport becomes a TransportError response, which ParseList
            // marks Transient.
            return new ManifestHttpResponse { TransportError = true };
        }
    }

    public async Task<AgentMemoryList> ListAsync(string project, bool withHidden)
    {
        try
        {
            // The catch covers failures while parsing. Such results carry the exception text and
            // are not marked Transient.
            return AgentMemoryProtocol.ParseList(await Post(AgentMemoryProtocol.ListBody(project, withHidden)).ConfigureAwait(false));
        }
        catch (System.Exception ex)
        {
            return new AgentMemoryList { Error = ex.Message };
        }
    }

    public async Task<AgentMemoryText> TextAsync(string project, string name, bool withHidden)
    {
        try
        {
            return AgentMemoryProtocol.ParseText(await Post(AgentMemoryProtocol.TextBody(project, name, withHidden)).ConfigureAwait(false));
        }
        catch (System.Exception ex)
        {
            return new AgentMemoryText { Error = ex.Message };
        }
    }

    public async Task<AgentMemoryList> SearchAsync(string project, string query, bool withHidden)
    {
        try
        {
            return AgentMemoryProtocol.ParseList(
                await Post(AgentMemoryProtocol.SearchBody(project, query, withHidden)).ConfigureAwait(false));
        }
        catch (System.Exception ex)
        {
            return new AgentMemoryList { Error = ex.Message };
        }
    }

    public async Task<string> CorrectAsync(string project, string name, string action, string content)
    {
        try
        {
            return AgentMemoryProtocol.ParseCorrect(
                await Post(AgentMemoryProtocol.CorrectBody(project, name, action, content)).ConfigureAwait(false));
        }
        catch (System.Exception ex)
        {
            // Because ParseCorrect returns null only on success, a thrown exception is reported as
            // a reason and never as success.
            return ex.Message;
        }
    }

    public async Task<AgentMemoryBulkResult> CorrectManyAsync(string project, IList<string> names, string action)
    {
        AgentMemoryBulkResult total = new();
        try
        {
            // The names go in chunks of at most BulkMax per request.
            IList<string> all = names ?? new List<string>();
            // Example: 2500 names give chunks of 1000, 1000 and 500 at i = 0, 1000 and 2000. An
            // empty or null list sends no request and returns Ok with zero counts.
            for (int i = 0; i < all.Count; i += AgentMemoryProtocol.BulkMax)
            {
                List<string> chunk = new();
                for (int k = i; k < all.Count && k < i + AgentMemoryProtocol.BulkMax; k++) chunk.Add(all[k]);
                AgentMemoryBulkResult one = AgentMemoryProtocol.ParseCorrectMany(
                    await Post(AgentMemoryProtocol.CorrectManyBody(project, chunk, action)).ConfigureAwait(false));
                // Later chunks are never sent. The counts already added stay in total, but Ok is
                // false.
                if (!one.Ok) { total.Error = one.Error; return total; } // stop at the first refused chunk
                total.Changed += one.Changed;
                total.Unchanged += one.Unchanged;
                total.NotFound += one.NotFound;
            }
        }
        catch (System.Exception ex)
        {
            // The counts of chunks that succeeded before the exception are kept.
            total.Error = ex.Message;
        }
        return total;
    }
}
