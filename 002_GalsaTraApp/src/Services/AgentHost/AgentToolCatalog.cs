/*
 * Decides which tool names an agent may be offered. Incoming names carry Prefix, which Short
 * strips. The predicates then classify the stripped name against the fixed arrays. All is the
 * union of the offered groups and leaves out Never, so membership in All is the test for being
 * offered. ToolsHash gives a fingerprint of a tool list that does not depend on order or
 * duplicates.
 */
namespace GalsaTra.App.Services.AgentHost;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

/// <summary>Tool allow sets offered to an agent. JSON-RPC names arrive as
/// <c>mcp__galsatra__&lt;tool&gt;</c>; canonical names here are unprefixed.</summary>
public static class AgentToolCatalog
{
    public const string Prefix = "mcp__galsatra__";

    public static readonly string[] Read = {
        "open_project", "read_file", "read_many", "list_dir", "grep_files", "code_map",
        "stat", "stat_many", "compare_file", "file_versions", "php_symbols", "resolve_code",
        "recent_changes", "project_activity", "project_memory", "get_planning",
        "search_planning", "get_environment", "search_environment", "preflight",
        "planning_preflight",
    };
    public static readonly string[] Syndication = { "syndication_get", "syndication_list", "syndication_search",
            "syndication_ask", "syndication_post" };
    public static readonly string[] Session = { "keep_session_alive", "finish_session" };
    public static readonly string[] Write = { "write_file", "edit_file", "edit_files",
            "write_files", "append_file" };
    public static readonly string[] Db = { "db_query", "db_tables", "db_describe" };
    public static readonly string[] Never = { "delete_path", "move_files", "upload_path", "download_path",
        "fetch_url", "db_exec", "restore_version", "source_access", "touch_file",
        "bump_number" };

    /// <summary>Asking tools: <c>syndication_ask</c>/<c>syndication_post</c>.</summary>
    public static readonly string[] Asking = { "syndication_ask", "syndication_post" };

    /// <summary>
    /// Never is not part of the union, so its names fail IsInCatalog exactly like unknown names.
    /// Asking needs no separate entry because both of its names are already in Syndication.
    /// </summary>
    private static readonly HashSet<string> All = new HashSet<string>(
        Read.Concat(Syndication).Concat(Session).Concat(Write).Concat(Db), StringComparer.Ordinal);

    /// <summary>
    /// Requiring a length beyond the prefix rejects the bare prefix, so Short never yields an empty
    /// name from a prefixed input.
    /// </summary>
    public static bool IsGalsaTraTool(string full) =>
        full != null && full.StartsWith(Prefix, StringComparison.Ordinal) && full.Length > Prefix.Length;

    /// <summary>
    /// Unprefixed names come back unchanged, so the predicates below also accept them; for example,
    /// a plain "write_file" still makes IsWriteTool return true.
    /// </summary>
    public static string Short(string full) => IsGalsaTraTool(full) ? full.Substring(Prefix.Length) : full;

    /// <summary>True for galsatra-prefixed tools in the catalog; the never set is not part of it.
    /// Unknown galsatra-prefixed tools are never offered.</summary>
    public static bool IsInCatalog(string full) => IsGalsaTraTool(full) && All.Contains(Short(full));

    public static bool IsWriteTool(string full)
    {
        var shortName = Short(full);
        return Array.IndexOf(Write, shortName) >= 0;
    }

    /// <summary>
    /// This matches on the "db_" start instead of the Db array, so any db_ name returns true,
    /// including db_exec from Never.
    /// </summary>
    public static bool IsDbTool(string full) => Short(full).StartsWith("db_", StringComparison.Ordinal);

    public static bool IsAskingTool(string full)
    {
        var shortName = Short(full);
        return Array.IndexOf(Asking, shortName) >= 0;
    }

    /// <summary>Hex sha256 over the distinct, ordinally sorted tool names joined by newlines.</summary>
    public static string ToolsHash(IEnumerable<string> tools)
    {
        // Distinct followed by an ordinal sort makes the hash ignore input order and repeats. For
        // example, ["b","a","a"] and ["a","b"] both hash the UTF-8 bytes of "a\nb", and an empty
        // list hashes an empty string.
        var sorted = tools.Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal).ToArray();
        using var sha = SHA256.Create();
        return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\n", sorted))));
    }

    internal static string Hex(byte[] b)
    {
        var sb = new StringBuilder(b.Length * 2);
        // Each byte becomes two lowercase hex digits, so a 32-byte SHA-256 digest yields 64
        // characters.
        foreach (var x in b) sb.Append(x.ToString("x2"));
        return sb.ToString();
    }
}
