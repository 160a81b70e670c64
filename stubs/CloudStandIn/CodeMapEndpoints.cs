/*
 * STAND-IN, not the real service. /agent/code-map.php as CoreCodeMapExport (Projects row menu,
 * Export code map) and the MCP code_map tool (AgentMcpCodeMap) read it: the project's code map,
 * built on each call from the project's files on its FTP server (the stored credential, FluentFTP),
 * never kept. Every .php .phtml .php5 .php7 .inc .js .mjs .cjs .jsx .ts .tsx file below the root is
 * read; vendor, node_modules, .git, cache folders, the .sync / .galsatra control area, *.min.js and
 * files over 2 MB are counted as excluded. Symbols are found by a plain pattern match line by line
 * (classes, interfaces, traits, functions, methods with their class, constants, and the first line
 * of a /** doc comment above them), so each is marked approx. Filters: path (a folder or a file),
 * name (where that symbol is defined), kind; summary_only gives the counts alone. Pages are cut at
 * a file boundary near max_bytes; next_cursor is the index of the next file. A refused FTP login or
 * an unreachable server answers ERR_CODE_MAP_STALLED with the reason the client words.
 */
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using FluentFTP;
using static GalsaTra.Stubs.CloudStandIn.StandInHost;
using static GalsaTra.Stubs.CloudStandIn.StandInStore;

namespace GalsaTra.Stubs.CloudStandIn
{
    internal static class CodeMapEndpoints
    {
        static readonly string[] Types = { ".php", ".phtml", ".php5", ".php7", ".inc", ".js", ".mjs", ".cjs", ".jsx", ".ts", ".tsx" };
        static readonly HashSet<string> SkippedFolders = new(StringComparer.OrdinalIgnoreCase) { "vendor", "node_modules", ".git", "cache", ".sync", ".galsatra" };
        const long MaxFileBytes = 2L * 1024 * 1024;

        static readonly Regex PhpClass = new(@"^\s*(?:(?:abstract|final|readonly)\s+)*(class|interface|trait|enum)\s+(\w+)");
        static readonly Regex PhpFunction = new(@"^\s*((?:(?:public|private|protected|static|abstract|final)\s+)*)function\s+&?(\w+)\s*\(");
        static readonly Regex PhpConst = new(@"^\s*(?:(?:public|private|protected|final)\s+)*const\s+(\w+)\s*=");
        static readonly Regex PhpDefine = new(@"^\s*define\s*\(\s*['""](\w+)['""]");
        static readonly Regex JsClass = new(@"^\s*(?:export\s+)?(?:default\s+)?(?:abstract\s+)?(class|interface)\s+(\w+)");
        static readonly Regex JsFunction = new(@"^\s*(?:export\s+)?(?:default\s+)?(?:async\s+)?function\s*\*?\s*(\w+)\s*\(");
        static readonly Regex JsArrow = new(@"^\s*(?:export\s+)?(?:const|let|var)\s+(\w+)\s*=\s*(?:async\s+)?(?:function\b|\([^)]*\)\s*=>|\w+\s*=>)");
        static readonly Regex JsConst = new(@"^\s*(?:export\s+)?const\s+([A-Z][A-Z0-9_]*)\s*=");
        static readonly Regex JsMethod = new(@"^\s*(?:(?:static|async|get|set|public|private|protected|readonly)\s+)*(\w+)\s*\([^;]*\)\s*(?::\s*[^={]+)?\{");
        static readonly HashSet<string> NotMethods = new(StringComparer.Ordinal) { "if", "for", "while", "switch", "catch", "function", "return", "with" };

        internal static void Map(StandInHost h)
        {
            h.Route("POST", "/agent/code-map.php", r =>
            {
                var p = ProjectEndpoints.Find(h, r.UserId, r.S("project_id"));
                if (p == null) return Err(404, "ERR_PROJECT_NOT_FOUND", "no such project for this account");
                if (!r.Can("source.read")) return Err(403, "ERR_CAPABILITY", "this capability does not allow reading the site's files");
                var cred = p["ftp_credential"] as JsonObject;
                if (cred == null) return Err(409, "ERR_NO_CREDENTIAL", "the project's owner has not stored the FTP credentials yet");
                return Build(cred, r.Body);
            });
        }

        static Reply Stalled(string reason, string message) =>
            Err(502, "ERR_CODE_MAP_STALLED", message, new JsonObject { ["reason"] = reason, ["since_utc"] = Now(), ["tries"] = 1 });

        static Reply Build(JsonObject cred, JsonObject body)
        {
            string root = "/" + Str(cred, "root").Trim('/');
            using var ftp = FtpWork.Client(cred);
            try { ftp.Connect(); }
            catch (FluentFTP.Exceptions.FtpAuthenticationException ex) { return Stalled("ftp_login", "the FTP server refused the login: " + ex.Message); }
            catch (Exception ex) { return Stalled("ftp_connect", "could not reach the FTP server: " + ex.Message); }
            try
            {
                // Every mapped file below the root, by path; the excluded ones are only counted.
                var mapped = new List<(string Rel, string Full)>();
                int excluded = 0;
                foreach (var it in ftp.GetListing(root, FtpListOption.Recursive))
                {
                    if (it.Type != FtpObjectType.File) continue;
                    string rel = it.FullName.StartsWith(root, StringComparison.Ordinal) ? it.FullName.Substring(root.Length) : it.FullName;
                    rel = rel.TrimStart('/');
                    if (!Types.Contains(Path.GetExtension(rel).ToLowerInvariant())) continue;
                    var folders = rel.Split('/');
                    if (folders.Take(folders.Length - 1).Any(SkippedFolders.Contains) || rel.EndsWith(".min.js", StringComparison.OrdinalIgnoreCase) || it.Size > MaxFileBytes)
                    {
                        excluded++;
                        continue;
                    }
                    mapped.Add((rel, it.FullName));
                }
                mapped.Sort((a, b) => string.CompareOrdinal(a.Rel, b.Rel));

                var all = new List<JsonObject>();
                int symbols = 0;
                foreach (var (rel, full) in mapped)
                {
                    if (!ftp.DownloadBytes(out byte[] bytes, full)) continue;
                    var f = MapFile(rel, Encoding.UTF8.GetString(bytes));
                    symbols += ((JsonArray)f["symbols"]!).Count;
                    all.Add(f);
                }

                var data = new JsonObject
                {
                    ["indexed_at"] = Now(),
                    ["source"] = new JsonObject { ["kind"] = "walk", ["ref"] = root },
                    ["counts"] = new JsonObject { ["files_indexed"] = all.Count, ["files_stale"] = 0, ["files_pending"] = 0, ["files_excluded"] = excluded, ["symbols"] = symbols },
                    ["complete"] = true, ["building"] = false,
                    ["coverage"] = new JsonObject { ["file_types"] = new JsonArray(Types.Select(t => (JsonNode)t).ToArray()) },
                };
                if (Bool(body, "summary_only")) return Ok(data);

                // The selection: a folder or file, where a name is defined, a kind.
                string path = Str(body, "path").Replace('\\', '/').Trim('/');
                string name = Str(body, "name"), kind = Str(body, "kind");
                var chosen = new List<JsonObject>();
                foreach (var f in all)
                {
                    string fp = Str(f, "path");
                    if (path.Length > 0 && fp != path && !fp.StartsWith(path + "/", StringComparison.Ordinal)) continue;
                    if (name.Length == 0 && kind.Length == 0) { chosen.Add(f); continue; }
                    var keep = ((JsonArray)f["symbols"]!).OfType<JsonObject>()
                        .Where(s => (name.Length == 0 || string.Equals(Str(s, "name"), name, StringComparison.OrdinalIgnoreCase))
                                 && (kind.Length == 0 || string.Equals(Str(s, "kind"), kind, StringComparison.OrdinalIgnoreCase)))
                        .Select(s => (JsonNode)s.DeepClone()).ToArray();
                    if (keep.Length > 0) chosen.Add(new JsonObject { ["path"] = fp, ["lang"] = Str(f, "lang"), ["symbols"] = new JsonArray(keep) });
                }
                if (name.Length > 0) data["name"] = name;

                // One page: from the cursor's file, whole files, until max_bytes is reached.
                long maxBytes = Num(body, "max_bytes", 40000);
                int start = int.TryParse(Str(body, "cursor"), out int c) && c > 0 ? c : 0;
                var page = new JsonArray();
                long used = 0;
                int next = start;
                for (; next < chosen.Count; next++)
                {
                    long size = Encoding.UTF8.GetByteCount(chosen[next].ToJsonString(JsonOut));
                    if (page.Count > 0 && used + size > maxBytes) break;
                    page.Add(chosen[next].DeepClone());
                    used += size;
                }
                data["files"] = page;
                if (next < chosen.Count) data["next_cursor"] = next.ToString();
                return Ok(data);
            }
            catch (Exception ex) { return Stalled("error", ex.Message); }
            finally { try { ftp.Disconnect(); } catch { } }
        }

        /// <summary>One file's symbols, line by line, with the class each method or constant is in.</summary>
        static JsonObject MapFile(string rel, string text)
        {
            string ext = Path.GetExtension(rel).ToLowerInvariant();
            string lang = ext is ".ts" or ".tsx" ? "ts" : ext is ".js" or ".mjs" or ".cjs" or ".jsx" ? "js" : "php";
            var lines = text.Replace("\r\n", "\n").Split('\n');
            var symbols = new JsonArray();
            string cls = "";
            int depth = 0, clsDepth = -1;
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                string inClass = depth > clsDepth && clsDepth >= 0 ? cls : "";
                Match m;
                void Add(string kind, string name, string parent) => symbols.Add(new JsonObject
                {
                    ["line"] = i + 1, ["kind"] = kind, ["name"] = name, ["signature"] = Signature(line),
                    ["parent"] = parent, ["doc"] = Doc(lines, i), ["approx"] = true,
                });
                if (lang == "php")
                {
                    if ((m = PhpClass.Match(line)).Success) { Add("class", m.Groups[2].Value, ""); cls = m.Groups[2].Value; clsDepth = depth; }
                    else if ((m = PhpFunction.Match(line)).Success) Add(inClass.Length > 0 ? "method" : "function", m.Groups[2].Value, inClass);
                    else if ((m = PhpConst.Match(line)).Success) Add("constant", m.Groups[1].Value, inClass);
                    else if ((m = PhpDefine.Match(line)).Success) Add("constant", m.Groups[1].Value, "");
                }
                else
                {
                    if ((m = JsClass.Match(line)).Success) { Add("class", m.Groups[2].Value, ""); cls = m.Groups[2].Value; clsDepth = depth; }
                    else if ((m = JsFunction.Match(line)).Success) Add("function", m.Groups[1].Value, "");
                    else if ((m = JsArrow.Match(line)).Success) Add("function", m.Groups[1].Value, "");
                    else if ((m = JsConst.Match(line)).Success) Add("constant", m.Groups[1].Value, "");
                    else if (inClass.Length > 0 && depth == clsDepth + 1 && (m = JsMethod.Match(line)).Success && !NotMethods.Contains(m.Groups[1].Value))
                        Add("method", m.Groups[1].Value, inClass);
                }
                depth += line.Count(ch => ch == '{') - line.Count(ch => ch == '}');
                if (clsDepth >= 0 && depth <= clsDepth && line.Contains('}')) clsDepth = -1;
            }
            return new JsonObject { ["path"] = rel, ["lang"] = lang, ["symbols"] = symbols };
        }

        /// <summary>The declaration as written, without its body.</summary>
        static string Signature(string line)
        {
            string s = line.Trim();
            int brace = s.IndexOf('{');
            if (brace > 0) s = s.Substring(0, brace);
            return s.TrimEnd(' ', ';', '{');
        }

        /// <summary>The first text line of a /** doc comment that ends right above the line.</summary>
        static string Doc(string[] lines, int at)
        {
            int end = at - 1;
            if (end < 0 || !lines[end].Trim().EndsWith("*/", StringComparison.Ordinal)) return "";
            int start = end;
            while (start > 0 && !lines[start].Contains("/**")) start--;
            if (!lines[start].Contains("/**")) return "";
            for (int i = start; i <= end; i++)
            {
                string t = lines[i].Trim().Replace("/**", "").Replace("*/", "").TrimStart('*').Trim();
                if (t.Length > 0 && !t.StartsWith('@')) return t;
            }
            return "";
        }
    }
}
