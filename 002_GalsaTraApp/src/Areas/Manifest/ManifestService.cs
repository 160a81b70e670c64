/*
 * Talks to the coordination server's endpoints for planning items, rules, duplicate checks,
 * suggestions and dismissed suggestions. Each public method builds a JSON body with
 * ManifestProtocol or ManifestDismissed, sends it through the private Post helper and passes the
 * reply to the matching parser. Post turns every transport exception into a response flagged
 * TransportError, so parsers receive a failed response instead of an exception. The list, write
 * and retired-rule calls also catch parser exceptions and put the message into an Error field. The
 * transport is the only state, and a null transport is swapped for UnavailableManifestTransport at
 * construction.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;


namespace GalsaTra.App.Areas.Manifest;

internal sealed class ManifestService : IManifestService
{
    private readonly IManifestTransport _t;

    public ManifestService(IManifestTransport transport) =>
        _t = transport ?? new UnavailableManifestTransport();

    /// <summary>
    /// Whether a signed-in session exists RIGHT NOW (re-read on every call, so
    /// signing in makes it true with no restart).
    /// </summary>
    public bool SignedIn => _t.HasSession;

    /// <summary>List body. Planning asks for the lean response by appending
    /// "lean":true to the request; the Rules list stays full.</summary>
    internal static string LeanBody(string project, PlanKind kind)
    {
        string b = ManifestProtocol.ListBody(project, kind);
        // The closing brace is cut off and the flag is added in its place, so a body of {"p":"x"}
        // becomes {"p":"x","lean":true}. A Rules body, or a body that does not end in "}", is sent
        // unchanged.
        if (kind == PlanKind.Planning && b.EndsWith("}", StringComparison.Ordinal))
            return b.Substring(0, b.Length - 1) + ",\"lean\":true}";
        return b;
    }

    // Any transport failure (including a missing/expired session) is mapped to
    // TransportError, so callers can switch to the offline state instead of failing.
    private async Task<ManifestHttpResponse> Post(string path, string body, int timeout)
    {
        // The catch builds a response with only TransportError set, so HttpStatus and RawBody keep
        // their default values.
        try { return await _t.PostJsonAsync(path, body, timeout).ConfigureAwait(false); }
        catch                               { return new ManifestHttpResponse { TransportError = true }; }
    }

    public async Task<PlanListResult> ListAsync(string project, PlanKind kind)
    {
        try
        {
            var raw = await Post("/coord/program.php", LeanBody(project, kind), 30000).ConfigureAwait(false);
            return ManifestProtocol.ParseList(raw, kind);
        }
        catch (Exception ex) { return new PlanListResult { Error = ex.Message }; }
    }

    // Instant tab-switch: the SAME request ListAsync would send, but answered from
    // the transport's cache on a hit. Must mirror ListAsync's body exactly or the
    // keys won't match.
    public Task<PlanListResult> PeekListAsync(string project, PlanKind kind)
    {
        ManifestHttpResponse? r = null;
        // A Peek exception counts as a cache miss.
        try { r = _t.Peek("/coord/program.php", LeanBody(project, kind)); } catch { }
        // A miss returns a finished task whose result is null, not a PlanListResult with an Error,
        // so callers must check for null.
        if (r == null) return Task.FromResult<PlanListResult>(null!);
        // Parsing runs on the thread pool, and a parser exception also gives null, so a bad cached
        // entry looks the same as a miss.
        return Task.Run<PlanListResult>(() => { try { return ManifestProtocol.ParseList(r, kind); } catch { return null!; } });
    }

    public async Task<PlanWriteResult> WriteAsync(string body)
    {
        try
        {
            var raw = await Post("/coord/program.php", body, 30000).ConfigureAwait(false);
            return ManifestProtocol.ParseWrite(raw);
        }
        catch (Exception ex) { return new PlanWriteResult { Error = ex.Message }; }
    }

    public async Task<PlanVoteResult> VoteAsync(string body)
    {
        var raw = await Post("/coord/program.php", body, 30000).ConfigureAwait(false);
        // The null check covers a transport that returns null without throwing: that case is
        // passed on as status 0 with an empty body and counted as a transport error.
        return ManifestProtocol.ParseVote(raw?.HttpStatus ?? 0, raw?.RawBody ?? "",
                                          raw == null || raw.TransportError);
    }

    public async Task<PlanCheckResult> CheckAsync(string project, PlanKind kind, string text,
                                                  string? excludeId, string scope)
    {
        // Duplicate checks get a 60000 timeout, twice the 30000 used for list, write and vote
        // calls.
        var raw = await Post("/coord/rule-check.php",
            ManifestProtocol.CheckBody(project, kind, text, excludeId, scope), 60000).ConfigureAwait(false);
        return ManifestProtocol.ParseCheck(raw?.HttpStatus ?? 0, raw?.RawBody ?? "",
                                           raw == null || raw.TransportError);
    }

    public async Task<SuggestionList> SuggestionsAsync(string project, string section, bool refresh)
    {
        // The refresh flag only chooses the "refresh" or "list" action, and neither sends extra
        // fields.
        var raw = await Post("/coord/suggest.php",
            ManifestProtocol.SuggestBody(project, section, refresh ? "refresh" : "list", null), 60000).ConfigureAwait(false);
        return ManifestProtocol.ParseSuggestions(raw);
    }

    public async Task<SuggestionList> DismissSuggestionAsync(string project, string section, string id, string? reason)
    {
        var raw = await Post("/coord/suggest.php",
            ManifestProtocol.SuggestBody(project, section, "dismiss",
                ManifestProtocol.DismissExtra(id, reason)), 60000).ConfigureAwait(false);
        return ManifestProtocol.ParseSuggestions(raw);
    }

    public async Task AcceptSuggestionAsync(string project, string section, string id, string? createdItemId)
    {
        // The response is thrown away, so a failed accept is silent because Post does not throw on
        // transport errors.
        await Post("/coord/suggest.php",
            ManifestProtocol.SuggestBody(project, section, "accept",
                ManifestProtocol.AcceptExtra(id, createdItemId)), 60000).ConfigureAwait(false);
    }

    /// <summary>
    /// The dismissed-suggestion calls use a 20000 timeout and no ConfigureAwait(false), so they
    /// resume on the caller's context. The whole response, TransportError flag included, goes to
    /// ManifestDismissed.
    /// </summary>
    public async Task<DismissedList> DismissedAsync(string project, string section)
        => ManifestDismissed.Parse(
               await Post("/coord/suggest-dismissed.php",
                          ManifestDismissed.ListRequestBody(project, section), 20000));

    public async Task<DismissedWrite> RestoreDismissedAsync(string project, string section, string id)
        => ManifestDismissed.ParseWrite(
               await Post("/coord/suggest-dismissed.php",
                          ManifestDismissed.RestoreBody(project, section, id), 20000));

    public async Task<DismissedWrite> DeleteDismissedAsync(string project, string section, string id)
        => ManifestDismissed.ParseWrite(
               await Post("/coord/suggest-dismissed.php",
                          ManifestDismissed.DeleteBody(project, section, id), 20000));

    /// <summary>
    /// Retired rules follow the same pattern as ListAsync: the request goes to program.php with a
    /// 30000 timeout, and a parser exception becomes an Error string.
    /// </summary>
    public async Task<RetiredRulesList> RetiredRulesAsync(string project)
    {
        try
        {
            var raw = await Post("/coord/program.php",
                ManifestProtocol.RetiredBody(project), 30000).ConfigureAwait(false);
            return ManifestProtocol.ParseRetired(raw);
        }
        catch (Exception ex) { return new RetiredRulesList { Error = ex.Message }; }
    }
}
