/*
 * The Manifest area's JSON reader, over the core's MiniJson and WsJson: parsed objects are
 * Dictionary<string, object>, arrays List<object>, numbers double. Each getter reads one key of an
 * object that may be null and falls back to "", a default number, false or null when the key is
 * absent or of another kind. Strs keeps the string elements of an array, NonEmptyStrs only the
 * ones that are not empty, and both answer an empty list rather than null. Q writes a quoted JSON
 * string for the hand-built request bodies.
 */
using System.Collections.Generic;

namespace GalsaTra.App.Areas.Manifest;

internal static class ManifestJson
{
    public static Dictionary<string, object>? ParseObject(string? json) => MiniJson.ParseObject(json);

    public static string Str(Dictionary<string, object>? d, string key) => MiniJson.Str(d, key);

    public static long Num(Dictionary<string, object>? d, string key, long def) => MiniJson.Num(d, key, def);

    /// <summary>True only for a JSON true; a string "true" or a number reads as false.</summary>
    public static bool Bool(Dictionary<string, object>? d, string key) => WsJson.Bool(d, key);

    public static Dictionary<string, object>? Obj(Dictionary<string, object>? d, string key) => MiniJson.Obj(d, key);

    public static List<object>? Arr(Dictionary<string, object>? d, string key) => MiniJson.Arr(d, key);

    public static List<string> Strs(Dictionary<string, object>? d, string key)
    {
        var l = new List<string>();
        var a = MiniJson.Arr(d, key);
        if (a != null) foreach (var v in a) if (v is string s) l.Add(s);
        return l;
    }

    public static List<string> NonEmptyStrs(Dictionary<string, object>? d, string key) => WsJson.Strs(d, key);

    public static string Q(string? s) => MiniJson.Q(s);
}
