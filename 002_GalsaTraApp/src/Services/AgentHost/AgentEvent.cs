/*
 * Defines the uniform event shape both stream parsers emit, the token counters they attach, and
 * AgentMarkers, the shared helpers they call on every line. A parser passes each raw line to
 * TryParse and reads fields with Str and Get, which never throw on a missing or wrongly typed
 * member. It builds AgentEvent objects and fills AgentTokenUsage through Num and Add. At a turn's
 * end it searches the last message with Find for marker lines. Nullable fields throughout keep
 * "not reported" apart from zero or empty.
 */
using System.Text.Json;

namespace GalsaTra.App.Services.AgentHost;

/// <summary>
/// Token accounting for one turn, as the provider reported it. Every field is nullable: not every provider's stream
/// carries usage, so "unknown" must stay distinct from zero.
/// </summary>
public sealed class AgentTokenUsage
{
    /// <summary>
    /// Each counter stays null until a provider field supplies it; Add keeps null only while both
    /// sides are null.
    /// </summary>
    public long? Input;
    public long? Output;
    public long? CacheRead;
    public long? CacheWrite;
    public long? Reasoning;

    /// <summary>Where the figures came from, so audit can show which provider field each number was read from.</summary>
    public string? Source;

    /// <summary>
    /// True when at least one counter was reported, even if that counter is 0. Parsers use it to
    /// drop a usage object that read nothing.
    /// </summary>
    public bool Any => Input != null || Output != null || CacheRead != null || CacheWrite != null || Reasoning != null;

    /// <summary>
    /// Returns the property only when it is a non-negative integral number that fits a long: 120
    /// gives 120, while 12.5, -3, "120" or a missing key give null.
    /// </summary>
    internal static long? Num(JsonElement o, string k)
    {
        if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty(k, out var v)
            || v.ValueKind != JsonValueKind.Number || !v.TryGetInt64(out var n) || n < 0) return null;
        return n;
    }

    /// <summary>
    /// Null plus null stays null, and a single reported side counts the other as 0: Add(null, 5) is
    /// 5 and Add(3, 4) is 7.
    /// </summary>
    internal static long? Add(long? a, long? b) => (a == null && b == null) ? null : (a ?? 0) + (b ?? 0);
}

/// <summary>
/// One normalised event from a provider's stream.
/// </summary>
/// <remarks>
/// WHY the parser classifies and the engine only reacts, rather than the engine reading JSON. Every question of "what
/// counts as a tool call" and "what counts as a question" belongs to the wire format, and putting it anywhere else is how
/// the same stream parses two different ways in two places.
/// </remarks>
public sealed class AgentEvent
{
    /// <summary>
    /// The parsers set the other fields according to Kind. Started carries SessionId and Model,
    /// ToolCall carries ToolName, Question carries Text and Via, Error carries Code and Text, and
    /// Result carries Ok, Turns, CostUsd and Usage.
    /// </summary>
    public AgentEventKind Kind;

    /// <summary>Session/conversation id from the provider, to resume the next turn in the same context.</summary>
    public string? SessionId;

    public string? Text;
    public string? ToolName;

    /// <summary>For <see cref="AgentEventKind.Error"/>: the provider's own reason code.</summary>
    public string? Code;

    public bool Ok;
    public int? Turns;
    public double? CostUsd;

    /// <summary>How a question was detected: "tool" or "marker".</summary>
    public string? Via;

    /// <summary>
    /// Token usage, when this event carries it. Its absence must survive to the audit record and must never be
    /// defaulted to zero.
    /// </summary>
    public AgentTokenUsage? Usage;

    /// <summary>
    /// The model the stream reports itself as running, from the provider's init event.
    /// </summary>
    public string? Model;

    /// <summary>
    /// Whether this <see cref="AgentEventKind.Result"/> came from the host's own PHP core rather than from the agent.
    /// </summary>
    public bool FromHost;

    /// <summary>
    /// A short log form such as "ToolCall shell", or the kind followed by at most 80 characters of
    /// text.
    /// </summary>
    public override string ToString() =>
        Kind + (ToolName != null ? " " + ToolName : "") +
        (Code != null ? " " + Code : "") +
        (Text != null ? ": " + (Text.Length > 80 ? Text[..80] : Text) : "");
}

internal static class AgentMarkers
{
    /// <remarks>
    /// WHY the LAST occurrence, and why only at the start of a trimmed line. The prompt itself may contain the marker
    /// text, so an earlier hit can be the instruction rather than the answer, and a substring search would match the
    /// marker wherever it is merely mentioned.
    /// </remarks>
    internal static string? Find(string? text, string marker)
    {
        if (string.IsNullOrEmpty(text)) return null;
        string? found = null;
        // Carriage returns are removed first, so CRLF and LF text split into the same lines.
        foreach (var line in text.Replace("\r", "").Split('\n'))
        {
            var t = line.Trim();
            // An ordinal StartsWith on the trimmed line: "  GALSATRA_RESULT: ok" matches, while
            // "Done. GALSATRA_RESULT: ok" does not.
            if (!t.StartsWith(marker, StringComparison.Ordinal)) continue;
            var v = t[marker.Length..].Trim();
            // A marker with nothing after it does not replace an earlier answer. With the lines
            // "GALSATRA_RESULT: a" and "GALSATRA_RESULT:", the result is still "a".
            if (v.Length > 0) found = v;
        }
        return found;
    }

    /// <summary>
    /// Every marked line, in file order, at most <paramref name="max"/> of them and each cut to 300 characters.
    /// </summary>
    internal static List<string> All(string? text, string marker, int max)
    {
        // Returns an empty list, never null, for null or empty text. With max 2 and five marked
        // lines only the first two are kept, though the loop still reads to the end.
        var outl = new List<string>();
        if (string.IsNullOrEmpty(text)) return outl;
        foreach (var line in text.Replace("\r", "").Split('\n'))
        {
            var t = line.Trim();
            if (!t.StartsWith(marker, StringComparison.Ordinal)) continue;
            var v = t[marker.Length..].Trim();
            // WHY a cap: one agent emitting hundreds of markers must not be obeyed hundreds of times.
            if (v.Length > 0 && outl.Count < max) outl.Add(v.Length > 300 ? v[..300] : v);
        }
        return outl;
    }

    /// <summary>
    /// Gives null rather than throwing for a non-object, a missing key or a non-string value.
    /// </summary>
    internal static string? Str(JsonElement o, string k) =>
        o.ValueKind == JsonValueKind.Object && o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    /// <summary>
    /// Missing members return default(JsonElement), whose ValueKind is Undefined. Because that is
    /// not Object, a further Get on it also returns default, so chains like Get(Get(root,
    /// "message"), "content") never throw.
    /// </summary>
    internal static JsonElement Get(JsonElement o, string k) =>
        o.ValueKind == JsonValueKind.Object && o.TryGetProperty(k, out var v) ? v : default;

    /// <summary>
    /// Parse one line as a JSON object, or say it was not one.
    /// </summary>
    /// <remarks>
    /// WHY a boolean and not a throw. A JSONL provider interleaves JSON with human diagnostics, and a plain line from the
    /// provider is not a protocol fault.
    /// </remarks>
    internal static bool TryParse(string line, out JsonDocument? doc)
    {
        // The caller owns a returned document and must dispose it; when the method returns false,
        // the out value is null.
        doc = null;
        if (string.IsNullOrWhiteSpace(line)) return false;
        // WHY a cheap first-character gate rather than catching JsonException on every plain line: a line that does not
        // begin with '{' cannot be a JSON object.
        var t = line.TrimStart();
        if (t.Length == 0 || t[0] != '{') return false;
        try
        {
            // Trailing text after the object, as in "{}{}" or "{} x", is a parse error and so
            // yields false. Nesting deeper than 64 levels yields false too.
            doc = JsonDocument.Parse(t, new JsonDocumentOptions { MaxDepth = 64 });
            return doc.RootElement.ValueKind == JsonValueKind.Object;
        }
        catch (JsonException) { doc = null; return false; }
    }

    /// <summary>
    /// The text of an asking tool call: subject and body on separate lines, or whichever of them is present.
    /// </summary>
    internal static string AskText(JsonElement input)
    {
        var subject = Str(input, "subject");
        var body = Str(input, "body");
        // Example: subject "Deploy?" and body "Tests fail" give "Deploy?\nTests fail"; with
        // neither present the text is empty.
        if (subject != null && body != null) return subject + "\n" + body;
        return body ?? subject ?? "";
    }
}
