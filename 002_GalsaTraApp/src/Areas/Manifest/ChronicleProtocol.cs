/*
 * Talks to the project-context endpoint. ChronicleProtocol builds each JSON request body as text
 * and turns each answer into a plain result object, and ChronicleService pairs one builder with
 * one parser per call. Every call goes through Post, which turns a thrown exception into a
 * transport-error response. Every parser first runs ManifestProtocol.WsData, so a failed answer
 * yields an object with Error set instead of an exception. The view parser reads the reference
 * registry before the sections, because sentences keep only references found in it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace GalsaTra.App.Areas.Manifest;

/// <summary>
/// One sentence of the project context, with the references that support it.
/// </summary>
internal sealed class ChronicleSentence
{
    public string Text = "";
    /// <summary>
    /// Numbers of ChronicleDoc.Refs entries; ParseView keeps only numbers that are present there.
    /// </summary>
    public List<int> Refs = new();
    /// <summary>The registry entry of the sentence: ref, match and label.</summary>
    public int RegistryRef;
    public string RegistryMatch = "";
    public string RegistryLabel = "";
    /// <summary>
    /// Read from the sentence's interpretation flag; false when the flag is absent or not a
    /// boolean.
    /// </summary>
    public bool Interpretation;
}

internal sealed class ChronicleBlock
{
    public string Type = "";
    public string Text = "";
    /// <summary>
    /// Holds only the sentences that kept at least one known reference.
    /// </summary>
    public List<ChronicleSentence> Sentences = new();
}

internal sealed class ChronicleSection
{
    public string Id = "";
    public string Title = "";
    /// <summary>
    /// Holds only the blocks that have text or sentences, in answer order.
    /// </summary>
    public List<ChronicleBlock> Blocks = new();
}

internal sealed class ChronicleRef
{
    public int N;
    public string DocumentId = "";
    public string VersionId = "";
    /// <summary>
    /// Line range of the referenced passage; 0 when the answer omits it.
    /// </summary>
    public int From, To;
    public string Heading = "";
    public string Name = "";
    /// <summary>
    /// Read from current_version: whether the reference points at the file's current version.
    /// </summary>
    public bool Current;
}

/// <summary>
/// The project context as sent: the coverage counters (never a percentage), the state
/// of the view, the AI switch, the validated sections and the reference registry.
/// </summary>
internal sealed class ChronicleDoc
{
    /// <summary>The error of the request, empty on success.</summary>
    public string Error = "";
    /// <summary>
    /// Error code reported by WsData on failure; empty on success.
    /// </summary>
    public string Code = "";
    public bool Ok => Error.Length == 0;

    public string State = "";
    public string UpdatedUtc = "";
    /// <summary>
    /// Coverage counters; all stay 0 when the answer has no coverage object.
    /// </summary>
    public int Available, Processed, Waiting, Failed, NotAuthorized;
    public bool Complete;
    public string WhyNot = "";
    public string RequestedUtc = "";
    public bool Automatic;
    public bool Consult;
    public bool AiOn, ServerReady, CanSwitch;
    public string AiReason = "";
    /// <summary>
    /// Stays true unless the answer carries can_refresh.
    /// </summary>
    public bool CanRefresh = true;
    public int SourcesAvailable;
    public bool CanSelect;
    public int Excluded;
    /// <summary>Whether the manual has something to show (a state, text, or selectable files).</summary>
    public bool Visible => Ok && (Consult || Sections.Count > 0
        || State == "READY" || State == "UPDATING"
        || State == "NOT_GENERATED" || State == "NO_SOURCES");
    /// <summary>The section the context window opens on: the written text when there is some.</summary>
    public bool OpensFirst => Sections.Count > 0 || (Consult && SourcesAvailable > 0);
    /// <summary>
    /// Holds only sections with at least one kept block, in answer order.
    /// </summary>
    public List<ChronicleSection> Sections = new();
    /// <summary>
    /// Keyed by reference number; a repeated number keeps the later entry.
    /// </summary>
    public Dictionary<int, ChronicleRef> Refs = new();
}

/// <summary>A file of the manual: the current version the view reads, the earlier ones for choosing.</summary>
internal sealed class ChronicleSource
{
    public string Id = "", Name = "", Author = "", DocumentDate = "";
    /// <summary>Entries of the file flagged to be left out.</summary>
    public int EntriesExcluded;
    /// <summary>Whether the file contributes to the manual. True when the answer does not say.</summary>
    public bool Included = true;
    public string VersionId = "", State = "", Kind = "";
    public int Versions;
}

/// <summary>One passage of a file, in lines.</summary>
internal sealed class ChronicleEntry
{
    public string Id = "", Title = "", Heading = "", Kind = "";
    /// <summary>
    /// Line range of the passage within its file.
    /// </summary>
    public int From, To;
    /// <summary>
    /// True when the answer omits included; a present value that is not a boolean reads as false.
    /// </summary>
    public bool Included = true;
}

/// <summary>The passages of a file, and whether the operator may flag them.</summary>
internal sealed class ChronicleEntries
{
    public string Error = "";
    public bool Ok => Error.Length == 0;
    public string DocumentId = "";
    public bool CanSelect;
    public List<ChronicleEntry> Items = new();
}

/// <summary>The files the manual is built from. An empty list is a valid answer.</summary>
internal sealed class ChronicleSources
{
    public string Error = "";
    public bool Ok => Error.Length == 0;
    public List<ChronicleSource> Items = new();
    public bool CanSelect;
}

/// <summary>The markdown of one file of the manual.</summary>
internal sealed class ChronicleText
{
    public string Error = "";
    public bool Ok => Error.Length == 0;
    public string Name = "", Author = "", DocumentDate = "", VersionId = "", Content = "";
    /// <summary>
    /// Whether the returned text is the file's current version.
    /// </summary>
    public bool Current;
}

/// <summary>Request formation and closed response parsing, as in the other context areas.</summary>
internal static class ChronicleProtocol
{
    /// <summary>
    /// Endpoint that every ChronicleService request is posted to.
    /// </summary>
    public const string Path = "/coord/context/chronicle.php";

    /// <summary>
    /// Body with only site_name and action, used for view, sources and refresh; a null project is
    /// sent as an empty string.
    /// </summary>
    public static string Body(string project, string action)
        => "{\"site_name\":" + ManifestJson.Q(project ?? "") + ",\"action\":" + ManifestJson.Q(action) + "}";

    /// <summary>
    /// The ai action carries the switch as a JSON boolean literal.
    /// </summary>
    public static string SwitchBody(string project, bool on)
        => "{\"site_name\":" + ManifestJson.Q(project ?? "") + ",\"action\":\"ai\",\"enabled\":"
            + (on ? "true" : "false") + "}";

    /// <summary>
    /// A null id list is sent as an empty array and a null id as an empty string, so the array has
    /// one element per input id. Example: ids a and null with include false give
    /// source_document_ids ["a",""] and included false.
    /// </summary>
    public static string SelectBody(string project, IList<string> ids, bool include)
        => "{\"site_name\":" + ManifestJson.Q(project ?? "") + ",\"action\":\"select\",\"source_document_ids\":["
            + string.Join(",", (ids ?? new List<string>()).Select(i => ManifestJson.Q(i ?? ""))) + "],\"included\":"
            + (include ? "true" : "false") + "}";

    public static string EntriesBody(string project, string doc)
        => "{\"site_name\":" + ManifestJson.Q(project ?? "") + ",\"action\":\"entries\",\"source_document_id\":"
            + ManifestJson.Q(doc ?? "") + "}";

    /// <summary>
    /// Same shape as SelectBody, but scoped to one file through source_document_id.
    /// </summary>
    public static string SelectEntriesBody(string project, string doc, IList<string> ids, bool include)
        => "{\"site_name\":" + ManifestJson.Q(project ?? "") + ",\"action\":\"select_entries\",\"source_document_id\":"
            + ManifestJson.Q(doc ?? "") + ",\"entry_ids\":["
            + string.Join(",", (ids ?? new List<string>()).Select(i => ManifestJson.Q(i ?? ""))) + "],\"included\":"
            + (include ? "true" : "false") + "}";

    /// <summary>
    /// Reads the passages of one file. When WsData yields no data, the server's error is kept, or a
    /// default text is used when the server gave none.
    /// </summary>
    public static ChronicleEntries ParseEntries(ManifestHttpResponse r)
    {
        var result = new ChronicleEntries();
        var d = ManifestProtocol.WsData(r, out string? err, out _);
        if (d == null) { result.Error = string.IsNullOrEmpty(err) ? "The entries of the file could not be read." : err!; return result; }
        result.DocumentId = ManifestJson.Str(d, "source_document_id");
        result.CanSelect = Flag(d, "can_select");
        // Elements that are not objects are skipped by Objs, and missing line numbers read as 0.
        foreach (var e in Objs(d, "entries")) result.Items.Add(new ChronicleEntry {
            Id = ManifestJson.Str(e, "entry_id"), Title = ManifestJson.Str(e, "title"),
            Heading = ManifestJson.Str(e, "heading"), Kind = ManifestJson.Str(e, "kind"),
            From = (int)ManifestJson.Num(e, "line_start", 0), To = (int)ManifestJson.Num(e, "line_end", 0),
            Included = !e.ContainsKey("included") || Flag(e, "included") });
        return result;
    }

    /// <summary>
    /// Asks for one version of one file; both ids are sent as strings, and null ones as empty
    /// strings.
    /// </summary>
    public static string SourceBody(string project, string doc, string ver)
        => "{\"site_name\":" + ManifestJson.Q(project ?? "") + ",\"action\":\"source\",\"source_document_id\":"
            + ManifestJson.Q(doc ?? "") + ",\"source_version_id\":" + ManifestJson.Q(ver ?? "") + "}";

    /// <summary>
    /// Yields only the elements that are objects, and nothing when the key is missing or not an
    /// array.
    /// </summary>
    private static IEnumerable<Dictionary<string, object?>> Objs(Dictionary<string, object?>? d, string k)
    {
        var a = ManifestJson.Arr(d, k);
        if (a != null) foreach (var e in a) if (e is Dictionary<string, object?> o) yield return o;
    }

    /// <summary>
    /// True only for a boolean true; a null dictionary, a missing key or any other value gives
    /// false.
    /// </summary>
    private static bool Flag(Dictionary<string, object?>? d, string k)
        => d != null && d.TryGetValue(k, out var v) && v is bool b && b;

    /// <summary>
    /// References are parsed before sections so that each sentence's refs and registry ref can be
    /// checked against them.
    /// </summary>
    public static ChronicleDoc ParseView(ManifestHttpResponse r)
    {
        var result = new ChronicleDoc();
        var d = ManifestProtocol.WsData(r, out string? err, out string? code);
        // On failure Code takes the code WsData reported, and nothing more is read.
        if (d == null) { result.Code = code!; result.Error = string.IsNullOrEmpty(err) ? "The project context could not be read." : err!; return result; }
        result.State = ManifestJson.Str(d, "state");
        result.UpdatedUtc = ManifestJson.Str(d, "updated_utc");
        result.WhyNot = ManifestJson.Str(d, "why_not_updating");
        result.RequestedUtc = ManifestJson.Str(d, "requested_utc");
        result.Automatic = Flag(d, "automatic");
        result.CanSelect = Flag(d, "can_select");
        // Only a present can_refresh overrides the default of true.
        if (d.ContainsKey("can_refresh")) result.CanRefresh = Flag(d, "can_refresh");
        result.Consult = Flag(d, "consult");
        result.SourcesAvailable = (int)ManifestJson.Num(d, "sources_available", 0);
        var ai = ManifestJson.Obj(d, "ai");
        // Without an ai object the switch fields stay false and AiReason stays empty.
        if (ai != null) { result.AiOn = Flag(ai, "on"); result.ServerReady = Flag(ai, "server_ready"); result.CanSwitch = Flag(ai, "can_switch"); result.AiReason = ManifestJson.Str(ai, "reason"); }
        var c = ManifestJson.Obj(d, "coverage");
        if (c != null)
        {
            result.Available = (int)ManifestJson.Num(c, "available", 0);
            result.Processed = (int)ManifestJson.Num(c, "processed", 0);
            result.Waiting = (int)ManifestJson.Num(c, "waiting", 0);
            result.Failed = (int)ManifestJson.Num(c, "failed", 0);
            result.NotAuthorized = (int)ManifestJson.Num(c, "not_authorized", 0);
            result.Complete = Flag(c, "complete");
            result.Excluded = (int)ManifestJson.Num(c, "excluded", 0);
        }
        foreach (var o in Objs(d, "references"))
        {
            var rr = new ChronicleRef {
                N = (int)ManifestJson.Num(o, "n", 0), From = (int)ManifestJson.Num(o, "line_start", 0),
                To = (int)ManifestJson.Num(o, "line_end", 0), DocumentId = ManifestJson.Str(o, "source_document_id"),
                VersionId = ManifestJson.Str(o, "source_version_id"), Heading = ManifestJson.Str(o, "heading_path"),
                Name = ManifestJson.Str(o, "name"), Current = Flag(o, "current_version"),
            };
            // References without a positive number are dropped.
            if (rr.N > 0) result.Refs[rr.N] = rr;
        }
        foreach (var s in Objs(d, "sections"))
        {
            var sec = new ChronicleSection { Id = ManifestJson.Str(s, "id"), Title = ManifestJson.Str(s, "title") };
            foreach (var b in Objs(s, "blocks"))
            {
                var blk = new ChronicleBlock { Type = ManifestJson.Str(b, "type"), Text = ManifestJson.Str(b, "text") };
                foreach (var se in Objs(b, "sentences"))
                {
                    var sent = new ChronicleSentence
                    {
                        Text = ManifestJson.Str(se, "text"), Interpretation = Flag(se, "interpretation"),
                    };
                    var reg = ManifestJson.Obj(se, "registry");
                    if (reg != null)
                    {
                        sent.RegistryMatch = ManifestJson.Str(reg, "match");
                        sent.RegistryLabel = ManifestJson.Str(reg, "label");
                        var fr = (int)ManifestJson.Num(reg, "ref", 0);
                        // The registry ref is kept only when it is a known reference number.
                        if (fr > 0 && result.Refs.ContainsKey(fr)) sent.RegistryRef = fr;
                        // Example: a match other than NONE whose ref is 9, with 9 absent from
                        // Refs, ends with RegistryRef 0 and an empty match and label; a NONE match
                        // keeps both texts.
                        if (sent.RegistryMatch != "NONE" && sent.RegistryRef == 0) { sent.RegistryMatch = ""; sent.RegistryLabel = ""; }
                    }
                    var refs = ManifestJson.Arr(se, "refs");
                    if (refs != null) foreach (var refObj in refs)
                    {
                        // Each ref is turned into invariant text and parsed as an integer. A 4 is
                        // kept when 4 is in Refs, while 2.5 or a non-numeric string is skipped.
                        if (int.TryParse(Convert.ToString(refObj, CultureInfo.InvariantCulture), out var n)
                            && result.Refs.ContainsKey(n)) sent.Refs.Add(n);
                    }
                    // A sentence left with no known reference is dropped, whatever its registry
                    // data.
                    if (sent.Refs.Count > 0) blk.Sentences.Add(sent);
                }
                // A block survives when it has text or at least one sentence, and a section
                // survives when it has at least one block.
                if (blk.Text.Length > 0 || blk.Sentences.Count > 0) sec.Blocks.Add(blk);
            }
            if (sec.Blocks.Count > 0) result.Sections.Add(sec);
        }
        return result;
    }

    /// <summary>
    /// Reads the file list; an empty sources array gives Ok with no items.
    /// </summary>
    public static ChronicleSources ParseSources(ManifestHttpResponse r)
    {
        var result = new ChronicleSources();
        var d = ManifestProtocol.WsData(r, out string? err, out _);
        if (d == null) { result.Error = string.IsNullOrEmpty(err) ? "The sources could not be read." : err!; return result; }
        result.CanSelect = Flag(d, "can_select");
        foreach (var s in Objs(d, "sources"))
            result.Items.Add(new ChronicleSource {
                Id = ManifestJson.Str(s, "source_document_id"), Name = ManifestJson.Str(s, "name"),
                Author = ManifestJson.Str(s, "author"), DocumentDate = ManifestJson.Str(s, "document_date"),
                VersionId = ManifestJson.Str(s, "source_version_id"), State = ManifestJson.Str(s, "state"),
                Kind = ManifestJson.Str(s, "kind"), Versions = (int)ManifestJson.Num(s, "versions", 0),
                Included = !s.ContainsKey("included") || Flag(s, "included"),
                EntriesExcluded = (int)ManifestJson.Num(s, "entries_excluded", 0),
            });
        return result;
    }

    public static ChronicleText ParseSource(ManifestHttpResponse r)
    {
        var result = new ChronicleText();
        var d = ManifestProtocol.WsData(r, out string? err, out _);
        // Checks d before reading source, so both a failed answer and an answer without a source
        // object fall into the error branch.
        var s = d is null ? null : ManifestJson.Obj(d, "source");
        if (s == null) { result.Error = string.IsNullOrEmpty(err) ? "The source could not be read." : err!; return result; }
        result.Name = ManifestJson.Str(s, "name");
        result.Author = ManifestJson.Str(s, "author");
        result.DocumentDate = ManifestJson.Str(s, "document_date");
        result.VersionId = ManifestJson.Str(s, "source_version_id");
        result.Content = ManifestJson.Str(s, "content");
        result.Current = Flag(s, "current_version");
        return result;
    }

    /// <summary>Readable wording for the states the coverage report can carry.</summary>
    public static string StateText(string s) => s switch
    {
        "AI_OFF" => "",
        "WAITING" => "Waiting",
        "FAILED" => "Could not be processed",
        "NOT_AUTHORIZED" => "Not shared with the AI",
        "NOT_RELEVANT" => "Nothing about the project",
        "EXCLUDED" => "Not used in the manual",
        _ => "Processed",
    };

    /// <summary>"2 of 3 sources processed · 1 waiting", never a percentage.</summary>
    public static string CoverageText(ChronicleDoc d)
    {
        // Processed and available always lead, and the noun is singular only when Available is 1.
        // Example: Available 1, Processed 0, Failed 1 gives "0 of 1 source processed · 1 not
        // processed".
        var parts = new List<string> { d.Processed + " of " + d.Available + (d.Available == 1 ? " source" : " sources") + " processed" };
        // Each other counter is added only when it is above zero, always in this order.
        if (d.Waiting > 0) parts.Add(d.Waiting + " waiting");
        if (d.Failed > 0) parts.Add(d.Failed + " not processed");
        if (d.NotAuthorized > 0) parts.Add(d.NotAuthorized + " not shared with the AI");
        if (d.Excluded > 0) parts.Add(d.Excluded + " left out of the manual");
        return string.Join(" · ", parts);
    }
}

/// <summary>
/// The chronicle endpoint. Any answer that is not the documented shape becomes an empty
/// view with its error, never an unhandled exception.
/// </summary>
internal sealed class ChronicleService : IChronicleService
{
    /// <summary>
    /// Called again for every request, so each post uses whatever transport the factory returns at
    /// that moment.
    /// </summary>
    private readonly Func<IManifestTransport> _transport;
    public ChronicleService(Func<IManifestTransport> transport) { _transport = transport; }

    /// <summary>
    /// Each read call is a single post: build the body, await Post, then parse the answer.
    /// </summary>
    public async Task<ChronicleDoc> ViewAsync(string project)
        => ChronicleProtocol.ParseView(await Post(ChronicleProtocol.Body(project, "view")));

    public async Task<ChronicleSources> SourcesAsync(string project)
        => ChronicleProtocol.ParseSources(await Post(ChronicleProtocol.Body(project, "sources")));

    public async Task<ChronicleText> SourceAsync(string project, string documentId, string versionId)
        => ChronicleProtocol.ParseSource(await Post(
            ChronicleProtocol.SourceBody(project, documentId, versionId)));

    /// <summary>
    /// Returns null on success and an error text otherwise; only whether WsData yields data
    /// matters, and its content is not read.
    /// </summary>
    public async Task<string?> RefreshAsync(string project)
    {
        var d = ManifestProtocol.WsData(await Post(ChronicleProtocol.Body(project, "refresh")), out string? err, out _);
        return d != null ? null : string.IsNullOrEmpty(err) ? "The update could not be requested." : err;
    }

    public async Task<string?> SwitchAiAsync(string project, bool on)
    {
        var d = ManifestProtocol.WsData(await Post(ChronicleProtocol.SwitchBody(project, on)), out string? err, out _);
        return d != null ? null : string.IsNullOrEmpty(err) ? "The AI synthesis could not be changed." : err;
    }

    public async Task<string?> SelectAsync(string project, IList<string> documentIds, bool include)
    {
        var d = ManifestProtocol.WsData(await Post(ChronicleProtocol.SelectBody(project, documentIds, include)),
            out string? err, out _);
        return d != null ? null : string.IsNullOrEmpty(err) ? "The files of the manual could not be changed." : err;
    }

    public async Task<ChronicleEntries> EntriesAsync(string project, string documentId)
        => ChronicleProtocol.ParseEntries(await Post(ChronicleProtocol.EntriesBody(project, documentId)));

    public async Task<string?> SelectEntriesAsync(string project, string documentId, IList<string> entryIds, bool include)
    {
        var d = ManifestProtocol.WsData(await Post(ChronicleProtocol.SelectEntriesBody(project, documentId, entryIds, include)), out string? err, out _);
        return d != null ? null : string.IsNullOrEmpty(err) ? "The entries of the manual could not be changed." : err;
    }

    private async Task<ManifestHttpResponse> Post(string body)
    {
        // A null transport falls back to UnavailableManifestTransport. Any exception, including
        // one thrown by the factory, becomes a response with TransportError set, so callers get a
        // result instead of a throw.
        try { return await (_transport() ?? new UnavailableManifestTransport()).PostJsonAsync(ChronicleProtocol.Path, body, 30000).ConfigureAwait(false); }
        catch { return new ManifestHttpResponse { TransportError = true }; }
    }
}
