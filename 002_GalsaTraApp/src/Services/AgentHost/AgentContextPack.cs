/*
 * Parses a context pack string into a JsonObject after size, depth and shape checks, then serves
 * read-only views of it and recomputes its fingerprint. The fingerprint path runs from Parse to
 * BodyJson, which walks the top-level members and hands each value to the recursive PhpJson
 * writer; that writer uses Esc for every key and string. ComputeHash hashes the UTF-8 bytes of
 * that text, and HashOk compares the result with the stored hash. All accessors read the same Root
 * and never change it. They return empty, zero, false or null when a field is missing or has
 * another JSON type.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalsaTra.App.Services.AgentHost;

/// <summary>
/// A decoded GalsaTra context pack (<c>ctp.v1</c>) — C# port of the ContextPack half of
/// <c>Agent.php</c>. Decodes, validates, and re-verifies the body hash. A pack that does not check out is not a pack at all.
/// </summary>
/// <remarks>
/// WHY the body hash is recomputed rather than trusted. The agent call must carry the pack's hash, and that hash is what
/// makes a resulting file change legal to apply. If the pack were decoded and used without re-hashing, a pack whose
/// Omitted list had been edited after export would be accepted — and Omitted is exactly what says things were left out.
///
/// WHY the canonical form is reproduced byte for byte. PHP <c>json_encode</c> with these flags writes
/// <c>{"a":1,"b":[x,y]}</c> — no spaces, keys in insertion order, slashes and non-ASCII left as they are. Every choice
/// below is a concrete difference between that and System.Text.Json's defaults, and a dropped one changes the hash for
/// every pack.
///
/// WHY BodyJson is built by walking the parsed object. Members are written in their original order, dropping only
/// <c>context_pack_id</c> and <c>context_pack_hash</c>, and numbers are written from their raw text so their spelling is
/// kept.
/// </remarks>
public sealed class AgentContextPack
{
    /// <summary>
    /// Parse compares this with ordinal string equality, so "CTP.V1" or a non-string schema_version
    /// is refused.
    /// </summary>
    public const string Schema = "ctp.v1";

    /// <summary>The whole decoded object. Getters below are for the handful of fields shown.</summary>
    public JsonObject Root { get; private set; } = null!;

    /// <summary>
    /// Decode and validate a pack. Throws <see cref="FormatException"/> if it is not what the bridge expects.
    /// </summary>
    /// <remarks>
    /// WHY the same two preconditions as PHP, and in the same order. <c>Agent::exportPack</c> fails first when the JSON is
    /// missing or larger than 1 MiB and only then checks the schema. A port that ignored either would make Launch succeed
    /// where the bridge refuses, and the refusal would arrive later, after an account had been authorised and
    /// containment had been built.
    /// </remarks>
    public static AgentContextPack Parse(string json)
    {
        // The limit is compared with the string's Length, which counts UTF-16 characters. A string
        // of 1,048,577 characters is refused before any parsing, and null and "" are refused the
        // same way.
        if (string.IsNullOrEmpty(json) || json.Length > 1048576)
            throw new FormatException("context pack missing or larger than 1 MiB");

        JsonNode? node;
        // Nesting deeper than 16 levels makes the parser throw JsonException, which is reported as
        // the same FormatException as malformed text, so callers only ever handle one exception
        // type.
        try { node = JsonNode.Parse(json, null, new JsonDocumentOptions { MaxDepth = 16 }); }
        catch (JsonException) { throw new FormatException("the context pack is not valid JSON"); }

        // A top-level array or scalar fails this same check as a wrong schema, because the pattern
        // test runs first and short-circuits.
        if (node is not JsonObject o || Str(o, "schema_version") != Schema)
            throw new FormatException("schema_version must be ctp.v1");
        // Only the type of sections is checked here; Section reads its members leniently later.
        if (o["sections"] is not JsonObject)
            throw new FormatException("sections must be an object");

        // The parsed object is kept as it is, with nothing normalised, so BodyJson later sees the
        // members in the order they appeared in the text.
        return new AgentContextPack { Root = o };
    }

    /// <summary>
    /// Both return null when the key is absent or holds a non-string, which makes HashOk false for
    /// a pack whose hash is a number.
    /// </summary>
    public string? Id => Str(Root, "context_pack_id");
    public string? Hash => Str(Root, "context_pack_hash");

    /// <summary>
    /// SHA-256 over the canonical encoding of every key except <c>context_pack_id</c> and <c>context_pack_hash</c>, as
    /// lowercase hex.
    /// </summary>
    public string ComputeHash()
    {
        // The hash covers the exact UTF-8 bytes of BodyJson, so any difference in spacing, key
        // order or escaping changes the result.
        byte[] h = SHA256.HashData(Encoding.UTF8.GetBytes(BodyJson()));
        return AgentToolCatalog.Hex(h);
    }

    /// <summary>
    /// The hashed form: canonical JSON of the object with <c>context_pack_id</c> and <c>context_pack_hash</c> removed,
    /// in the original member order.
    /// </summary>
    public string BodyJson()
    {
        var sb = new StringBuilder();
        sb.Append('{');
        bool first = true;
        // JsonObject enumerates members in document order, and that is what keeps the output in
        // the original member order.
        foreach (var kv in Root)
        {
            // Only these two top-level keys are dropped; keys with the same name inside nested
            // objects are written by PhpJson like any other. Example:
            // {"context_pack_id":"x","a":1,"context_pack_hash":"h","b":[2]} becomes
            // {"a":1,"b":[2]}.
            if (kv.Key == "context_pack_id" || kv.Key == "context_pack_hash") continue;
            // The separator goes before every member except the first, which also stops the
            // skipped keys from leaving a stray comma.
            if (!first) sb.Append(',');
            first = false;
            Esc(sb, kv.Key);
            sb.Append(':');
            PhpJson(sb, kv.Value);
        }
        sb.Append('}');
        return sb.ToString();
    }

    /// <summary>Whether the body still matches the hash it was exported under.</summary>
    public bool HashOk => Hash is not null && string.Equals(ComputeHash(), Hash, StringComparison.Ordinal);

    /// <summary>Items in a section as (id, text) pairs — the agent cites ids, so they must be shown back.</summary>
    public List<KeyValuePair<string, string>> Section(string key)
    {
        // Returns an empty list when sections or the named key is missing or is not an array.
        // Array entries that are not objects are skipped, and a missing text becomes an empty
        // string.
        var outl = new List<KeyValuePair<string, string>>();
        if (Root["sections"] is JsonObject sec && sec[key] is JsonArray arr)
            foreach (var it in arr.OfType<JsonObject>())
                outl.Add(new KeyValuePair<string, string>(Str(it, "id")!, Str(it, "text") ?? ""));
        return outl;
    }

    /// <summary>
    /// Non-string elements become empty strings rather than being dropped, so the list keeps the
    /// array's length and positions. A missing or non-array key gives an empty list.
    /// </summary>
    public List<string> Strings(string key) =>
        Root[key] is JsonArray a ? a.Select(x => (x is JsonValue v && v.TryGetValue<string>(out var s)) ? s : "").ToList()
        : new List<string>();

    /// <summary>
    /// Absent keys, strings, fractions and numbers outside the long range all give 0, so 0 does not
    /// tell a missing value from a written zero.
    /// </summary>
    public long Long(string key) =>
        Root[key] is JsonValue v && v.TryGetValue<long>(out var n) ? n : 0;

    /// <summary>
    /// Only a JSON true gives true; the string "true", the number 1 or a missing key all give
    /// false.
    /// </summary>
    public bool Bool(string key) =>
        Root[key] is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    public string? Scalar(string key) => ScalarOf(Root[key]);

    /// <summary>
    /// PHP's <c>is_scalar()</c>, which the bridge applies to every value in <c>meta</c> before sending them on.
    /// </summary>
    /// <remarks>
    /// WHY null rather than a failure. A pack whose meta value is an object must simply not contribute that key,
    /// rather than the whole request failing.
    /// </remarks>
    public static string? ScalarOf(JsonNode? n)
    {
        if (n is not JsonValue v) return null;
        // A parsed JSON string is taken here. An empty string counts as absent, so "" and a
        // missing key both give null.
        if (v.TryGetValue<string>(out var s)) return s == "" ? null : s;
        // Parsed values are backed by a JsonElement, so numbers and booleans are decided here by
        // ValueKind; for example, 2.50 is returned as "2.50", not "2.5".
        if (v.TryGetValue<JsonElement>(out var je))
        {
            // WHY GetRawText rather than a parsed number: it preserves exactly what was written.
            if (je.ValueKind == JsonValueKind.Number) return je.GetRawText();
            if (je.ValueKind == JsonValueKind.True) return "1";     // (string)true in PHP
            if (je.ValueKind == JsonValueKind.String) { var t = je.GetString(); return t == "" ? null : t; }
            return null;                                            // false, null, arrays and objects contribute nothing
        }
        // Reached for values built in code rather than parsed, such as a JsonValue created from a
        // long; 42 becomes "42" in invariant culture.
        if (v.TryGetValue<long>(out var l)) return l.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return null;
    }

    /// <summary>omitted counts by section, for seeing at a glance that the pack is a compression.</summary>
    public Dictionary<string, long> Omitted()
    {
        var d = new Dictionary<string, long>(StringComparer.Ordinal);
        if (Root["omitted"] is JsonObject o)
            foreach (var kv in o) if (kv.Value is JsonValue v && v.TryGetValue<long>(out var n)) d[kv.Key] = n;
        return d;
    }

    /// <summary>retrieval passes, each with the tools it called.</summary>
    public List<KeyValuePair<string, List<string>>> Retrieval()
    {
        var outl = new List<KeyValuePair<string, List<string>>>();
        // Entries that are not objects are skipped. A missing section becomes "", and non-string
        // tool names become "" so each pass keeps its tool count.
        if (Root["retrieval"] is JsonArray a)
            foreach (var it in a.OfType<JsonObject>())
                outl.Add(new KeyValuePair<string, List<string>>(Str(it, "section") ?? "",
                    it["tools"] is JsonArray t ? t.Select(y => (y is JsonValue v && v.TryGetValue<string>(out var s)) ? s : "").ToList() : new List<string>()));
        return outl;
    }

    /// <summary>
    /// The shared getter: a null object, a missing key or a non-string value all give null.
    /// </summary>
    private static string? Str(JsonObject? o, string k) =>
        o is not null && o[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// <summary>
    /// Re-emit a parsed value in PHP's compact form (<c>with_unescaped_slashes</c> and <c>unescaped_unicode</c> set).
    /// </summary>
    /// <remarks>
    /// WHY a small writer is worth keeping over <c>Utf8JsonWriter</c>'s default: that escapes every non-ASCII character
    /// as <c>\uXXXX</c>, and that difference changes the string's bytes and therefore its hash.
    /// </remarks>
    public static string PhpJson(JsonNode? n)
    {
        // Public entry point that gives the same bytes for a node as BodyJson writes for a member
        // value.
        var sb = new StringBuilder();
        PhpJson(sb, n);
        return sb.ToString();
    }

    private static void PhpJson(StringBuilder sb, JsonNode? n)
    {
        // Nodes from JsonNode.Parse are JsonObject, JsonArray, JsonValue or null (JSON null), and
        // each is written with no whitespace.
        switch (n)
        {
            // JSON null parses to a null node, so this case is what writes null back out.
            case null: sb.Append("null"); break;
            case JsonObject o:
            {
                sb.Append('{');
                bool first = true;
                // Keys keep document order here too, at every nesting level.
                foreach (var kv in o)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    Esc(sb, kv.Key);
                    sb.Append(':');
                    PhpJson(sb, kv.Value);
                }
                sb.Append('}');
                break;
            }
            case JsonArray a:
            {
                sb.Append('[');
                bool first = true;
                foreach (var it in a)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    PhpJson(sb, it);
                }
                sb.Append(']');
                break;
            }
            case JsonValue v:
                // Parsed values are backed by a JsonElement and take this branch; the later
                // branches cover values built in code.
                if (v.TryGetValue<JsonElement>(out var el))
                {
                    switch (el.ValueKind)
                    {
                        // GetString unescapes string values and Esc re-escapes them, so an input
                        // written as "a\/b" comes out as "a/b".
                        case JsonValueKind.String: Esc(sb, el.GetString()!); break;
                        // WHY the raw text and not the parsed number. GetRawText keeps the spelling exactly as it was
                        // written; parsing to a double and printing back would change it.
                        case JsonValueKind.Number: sb.Append(el.GetRawText()); break;
                        case JsonValueKind.True: sb.Append("true"); break;
                        case JsonValueKind.False: sb.Append("false"); break;
                        default: sb.Append("null"); break;
                    }
                }
                else if (v.TryGetValue<string>(out var s)) Esc(sb, s);
                else if (v.TryGetValue<bool>(out var b)) sb.Append(b ? "true" : "false");
                else if (v.TryGetValue<long>(out var l)) sb.Append(l.ToString(System.Globalization.CultureInfo.InvariantCulture));
                else throw new FormatException("a context pack value that PHP would not write");
                break;
        }
    }

    /// <summary>
    /// Writes a quoted JSON string one UTF-16 unit at a time. Surrogate pairs are copied unit by
    /// unit, so the UTF-8 encoding in ComputeHash sees the whole character.
    /// </summary>
    private static void Esc(StringBuilder sb, string s)
    {
        // WHY every remaining non-ASCII character is passed through rather than examined: with_unescaped_unicode only
        // unescapes valid UTF-8, and .NET strings cannot hold malformed UTF-16 to begin with.
        sb.Append('"');
        foreach (char c in s)
        {
            switch (c)
            {
                // The quote and the backslash must be escaped to keep the string well formed; \b,
                // \f, \n, \r and \t use their short forms.
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                // WHY 2028/2029 are escaped but solidus and non-ASCII are not. PHP always escapes U+2028 and U+2029 —
                // they are valid JSON but terminate a JavaScript string literal — while JSON_UNESCAPED_SLASHES makes '/'
                // pass through raw and JSON_UNESCAPED_UNICODE leaves non-ASCII alone.
                case '\u2028': sb.Append("\\u2028"); break;
                case '\u2029': sb.Append("\\u2029"); break;
                default:
                    if (c < 0x20) sb.Append("\\u" + ((int)c).ToString("x4", System.Globalization.CultureInfo.InvariantCulture));
                    else sb.Append(c);
                    break;
            }
        }
        sb.Append('"');
    }
}
