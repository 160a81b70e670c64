/*
 * STAND-IN, not the real service. The scan operations of /agent/ftp/exec.php, carried out on the
 * project's FTP files with the FtpClient FtpWork logged in with: GREP (a search over the files'
 * text), PHPMAP (PHP functions, classes, methods, constants and includes found by a plain line
 * scan, no tokenizer), LOGSCAN (the end of the site's error_log files), DATASCAN (a delimited data
 * file counted and sampled), LEFTOVERS (files that look left behind, by name, size and date) and
 * VERSIONS (the previous contents the stand-in kept when STOR / STOR_BATCH / DELE overwrote or
 * deleted a text file, stored with the project's FTP credential). Every answer is computed from the
 * files or from those kept copies.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using FluentFTP;
using static GalsaTra.Stubs.CloudStandIn.StandInHost;
using static GalsaTra.Stubs.CloudStandIn.StandInStore;

namespace GalsaTra.Stubs.CloudStandIn
{
    internal static class FtpExecOps
    {
        static readonly string[] ReadOps = { "GREP", "PHPMAP", "LOGSCAN", "DATASCAN", "LEFTOVERS", "VERSIONS" };
        static readonly string[] SkippedFolders = { "vendor", "node_modules", ".git" };
        const int KeepMaxBytes = 2 * 1024 * 1024;

        /// <summary>True for the ops here: they read, like LIST and RETR.</summary>
        internal static bool IsRead(string op) => Array.IndexOf(ReadOps, op) >= 0;

        /// <summary>One op of this file, or null when the op is none of them.</summary>
        internal static Reply Run(FtpClient ftp, JsonObject cred, Func<string, string> full, string op, JsonObject body)
        {
            string root = full("/");
            switch (op)
            {
                case "GREP": return Grep(ftp, root, full, body);
                case "PHPMAP": return PhpMap(ftp, root, full, body);
                case "LOGSCAN": return LogScan(ftp, root, full, body);
                case "DATASCAN": return DataScan(ftp, full, body);
                case "LEFTOVERS": return Leftovers(ftp, root, full, body);
                case "VERSIONS": return Versions(cred, body);
                default: return null;
            }
        }

        // ---- files ----------------------------------------------------------------------------

        /// <summary>The project-relative path of a full FTP path.</summary>
        static string Rel(string root, string fullPath)
        {
            string r = root.TrimEnd('/');
            return fullPath.StartsWith(r + "/", StringComparison.Ordinal) ? fullPath.Substring(r.Length) : fullPath;
        }

        /// <summary>Every file under a folder (recursive), vendor / node_modules / .git left out.</summary>
        static void Walk(FtpClient ftp, string dir, List<FtpListItem> into, int max)
        {
            foreach (var it in ftp.GetListing(dir))
            {
                if (into.Count >= max) return;
                if (it.Type == FtpObjectType.Directory)
                {
                    if (Array.IndexOf(SkippedFolders, it.Name) < 0) Walk(ftp, it.FullName, into, max);
                }
                else if (it.Type == FtpObjectType.File) into.Add(it);
            }
        }

        /// <summary>The files named by paths[] (files, folders, or a * ? glob in the last segment); the
        /// whole project when paths is absent.</summary>
        static List<FtpListItem> Files(FtpClient ftp, string root, Func<string, string> full, JsonObject body, int max)
        {
            var files = new List<FtpListItem>();
            var paths = (body["paths"] as JsonArray)?.Select(n => n?.GetValue<string>() ?? "").Where(s => s != "").ToList() ?? new List<string>();
            if (Str(body, "path") != "") paths.Add(Str(body, "path"));
            if (paths.Count == 0) paths.Add("/");
            foreach (string p in paths)
            {
                string name = p.Replace('\\', '/').TrimEnd('/');
                int cut = name.LastIndexOf('/');
                string last = cut >= 0 ? name.Substring(cut + 1) : name;
                if (last.IndexOfAny(new[] { '*', '?' }) >= 0)
                {
                    var rx = new Regex("^" + Regex.Escape(last).Replace("\\*", ".*").Replace("\\?", ".") + "$");
                    var under = new List<FtpListItem>();
                    Walk(ftp, full(cut >= 0 ? name.Substring(0, cut) : "/"), under, max);
                    files.AddRange(under.Where(f => rx.IsMatch(f.Name)));
                }
                else if (ftp.DirectoryExists(full(name))) Walk(ftp, full(name), files, max);
                else if (ftp.FileExists(full(name))) files.Add(new FtpListItem { FullName = full(name), Name = last, Type = FtpObjectType.File, Size = ftp.GetFileSize(full(name)) });
            }
            return files.GroupBy(f => f.FullName).Select(g => g.First()).Take(max).ToList();
        }

        static string Sha(byte[] b) => Convert.ToHexString(SHA256.HashData(b)).ToLowerInvariant();

        /// <summary>The file's lines, or null for a binary file (a NUL byte) or one that cannot be read.</summary>
        static string[] Lines(FtpClient ftp, string fullPath, out byte[] bytes)
        {
            if (!ftp.DownloadBytes(out bytes, fullPath) || Array.IndexOf(bytes, (byte)0) >= 0) return null;
            return Encoding.UTF8.GetString(bytes).Replace("\r\n", "\n").Split('\n');
        }

        static int Int(JsonObject o, string key, int dflt) => (int)Num(o, key, dflt);

        static string Cut(string line, int max) => max > 0 && line.Length > max ? line.Substring(0, max) : line;

        // ---- GREP -----------------------------------------------------------------------------

        static Reply Grep(FtpClient ftp, string root, Func<string, string> full, JsonObject body)
        {
            var queries = (body["queries"] as JsonArray)?.OfType<JsonObject>().ToList() ?? new List<JsonObject>();
            if (queries.Count == 0)
            {
                if (Str(body, "pattern") == "") return Err(400, "ERR_INVALID_FIELD", "GREP needs pattern or queries", new JsonObject { ["field"] = "pattern" });
                queries.Add(new JsonObject { ["pattern"] = Str(body, "pattern") });
            }
            int maxMatches = Math.Min(1000, Int(body, "max_matches", 200));
            int maxLineLen = Int(body, "max_line_len", 240);
            var files = Files(ftp, root, full, body, Int(body, "max_files", 500));
            var tests = new List<(string Id, Regex Rx, int Max)>();
            for (int i = 0; i < queries.Count; i++)
            {
                var q = queries[i];
                bool regex = Bool(q, "regex") || Bool(body, "regex");
                bool ignoreCase = Bool(q, "ignore_case") || Bool(body, "ignore_case");
                string pat = Str(q, "pattern");
                try { tests.Add((Str(q, "id") != "" ? Str(q, "id") : "q" + (i + 1), new Regex(regex ? pat : Regex.Escape(pat), ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None), Math.Min(maxMatches, Int(q, "max_matches", maxMatches)))); }
                catch (ArgumentException ex) { return Err(400, "ERR_INVALID_FIELD", "pattern is not a valid regular expression: " + ex.Message, new JsonObject { ["field"] = "pattern" }); }
            }
            var matches = new JsonArray();
            var perFile = new JsonArray();
            var found = new int[tests.Count];
            int scanned = 0, skippedBinary = 0;
            foreach (var f in files)
            {
                string[] lines = Lines(ftp, f.FullName, out byte[] bytes);
                if (lines == null) { skippedBinary++; continue; }
                scanned++;
                int inFile = 0;
                for (int n = 0; n < lines.Length; n++)
                    for (int t = 0; t < tests.Count; t++)
                    {
                        if (!tests[t].Rx.IsMatch(lines[n])) continue;
                        found[t]++;
                        inFile++;
                        if (Bool(body, "count_only") || found[t] > tests[t].Max) continue;
                        var m = new JsonObject { ["path"] = Rel(root, f.FullName), ["line_no"] = n + 1, ["line"] = Cut(lines[n], maxLineLen) };
                        if (tests.Count > 1) m["q"] = tests[t].Id;
                        matches.Add(m);
                    }
                if (inFile > 0) perFile.Add(new JsonObject { ["path"] = Rel(root, f.FullName), ["file_sha256"] = Sha(bytes), ["matches"] = inFile });
            }
            var perQuery = new JsonArray();
            bool complete = true;
            for (int t = 0; t < tests.Count; t++)
            {
                bool all = Bool(body, "count_only") || found[t] <= tests[t].Max;
                complete &= all;
                perQuery.Add(new JsonObject { ["id"] = tests[t].Id, ["pattern"] = tests[t].Rx.ToString(), ["matches"] = found[t], ["complete"] = all });
            }
            var data = new JsonObject
            {
                ["matches"] = matches, ["files"] = perFile, ["total_matches"] = found.Sum(), ["files_scanned"] = scanned,
                ["files_skipped_binary"] = skippedBinary, ["complete"] = complete,
            };
            if (tests.Count > 1) data["queries"] = perQuery;
            else if (!complete) data["partial"] = true;
            return Ok(data);
        }

        // ---- PHPMAP ---------------------------------------------------------------------------

        static readonly Regex ClassLine = new Regex(@"^\s*(?:(?:abstract|final|readonly)\s+)*(class|interface|trait|enum)\s+([A-Za-z_][A-Za-z0-9_]*)");
        static readonly Regex FunctionLine = new Regex(@"^\s*(?:(?:public|protected|private|static|abstract|final)\s+)*function\s+&?\s*([A-Za-z_][A-Za-z0-9_]*)\s*\(");
        static readonly Regex ConstLine = new Regex(@"^\s*(?:(?:public|protected|private|final)\s+)*const\s+([A-Za-z_][A-Za-z0-9_]*)\s*=|\bdefine\s*\(\s*['""]([A-Za-z_][A-Za-z0-9_]*)['""]");
        static readonly Regex IncludeLine = new Regex(@"\b(include|include_once|require|require_once)\b\s*\(?\s*(__DIR__\s*\.\s*)?['""]([^'""]+)['""]");

        static Reply PhpMap(FtpClient ftp, string root, Func<string, string> full, JsonObject body)
        {
            var files = Files(ftp, root, full, body, Math.Min(500, Int(body, "max_files", 128)))
                .Where(f => f.Name.EndsWith(".php", StringComparison.OrdinalIgnoreCase) || f.Name.EndsWith(".phtml", StringComparison.OrdinalIgnoreCase)).ToList();
            string symbol = Str(body, "symbol");
            var symbolRx = symbol == "" ? null : new Regex(@"\b" + Regex.Escape(symbol) + @"\b", Bool(body, "ignore_case") ? RegexOptions.IgnoreCase : RegexOptions.None);
            var rows = new JsonArray();
            var uses = new JsonArray();
            var definedAt = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            var known = new HashSet<string>(files.Select(f => Rel(root, f.FullName)), StringComparer.Ordinal);
            var missingIncludes = new JsonArray();
            foreach (var f in files)
            {
                string rel = Rel(root, f.FullName);
                string[] lines = Lines(ftp, f.FullName, out _);
                if (lines == null) continue;
                var functions = new JsonArray();
                var classes = new JsonArray();
                var constants = new JsonArray();
                var includes = new JsonArray();
                string currentClass = null;
                int depth = 0, classDepth = -1;
                for (int n = 0; n < lines.Length; n++)
                {
                    string line = lines[n];
                    Match m;
                    if ((m = ClassLine.Match(line)).Success)
                    {
                        classes.Add(new JsonObject { ["name"] = m.Groups[2].Value, ["kind"] = m.Groups[1].Value, ["line"] = n + 1 });
                        Note(definedAt, m.Groups[2].Value, rel);
                        currentClass = m.Groups[2].Value;
                        classDepth = depth;
                    }
                    else if ((m = FunctionLine.Match(line)).Success)
                    {
                        bool method = currentClass != null && depth > classDepth;
                        if (!method) { functions.Add(new JsonObject { ["name"] = m.Groups[1].Value, ["line"] = n + 1 }); Note(definedAt, m.Groups[1].Value + "()", rel); }
                        else if (Bool(body, "include_methods")) functions.Add(new JsonObject { ["name"] = currentClass + "::" + m.Groups[1].Value, ["line"] = n + 1, ["method"] = true });
                    }
                    if ((m = ConstLine.Match(line)).Success)
                        constants.Add(new JsonObject { ["name"] = m.Groups[1].Success && m.Groups[1].Value != "" ? m.Groups[1].Value : m.Groups[2].Value, ["line"] = n + 1 });
                    if ((m = IncludeLine.Match(line)).Success)
                    {
                        string target = m.Groups[3].Value;
                        string dir = rel.Substring(0, rel.LastIndexOf('/') + 1);
                        string resolved = Normalize(target.StartsWith("/") && !m.Groups[2].Success ? target : dir + target);
                        includes.Add(new JsonObject { ["kind"] = m.Groups[1].Value, ["target"] = target, ["resolved"] = resolved, ["line"] = n + 1 });
                        if (Bool(body, "check_includes") && resolved != null && !known.Contains(resolved) && !ftp.FileExists(full(resolved)))
                            missingIncludes.Add(new JsonObject { ["path"] = rel, ["line"] = n + 1, ["target"] = resolved });
                    }
                    if (symbolRx != null && symbolRx.IsMatch(line) && uses.Count < Int(body, "max_uses", 200))
                        uses.Add(new JsonObject { ["path"] = rel, ["line_no"] = n + 1, ["line"] = Cut(line.Trim(), 240) });
                    depth += line.Count(c => c == '{') - line.Count(c => c == '}');
                    if (currentClass != null && depth <= classDepth && line.Contains('}')) currentClass = null;
                }
                rows.Add(new JsonObject { ["path"] = rel, ["functions"] = functions, ["classes"] = classes, ["constants"] = constants, ["includes"] = includes });
            }
            var redeclared = new JsonArray();
            foreach (var kv in definedAt.Where(kv => kv.Value.Count > 1))
                redeclared.Add(new JsonObject { ["name"] = kv.Key, ["paths"] = new JsonArray(kv.Value.Select(p => (JsonNode)p).ToArray()) });
            var data = new JsonObject { ["files"] = rows, ["files_scanned"] = rows.Count, ["redeclarations"] = redeclared, ["scanner"] = "line scan (stand-in), not the PHP tokenizer" };
            if (symbolRx != null) { data["symbol"] = symbol; data["uses"] = uses; }
            if (Bool(body, "check_includes")) data["missing_includes"] = missingIncludes;
            return Ok(data);
        }

        static void Note(Dictionary<string, List<string>> at, string name, string path)
        {
            if (!at.TryGetValue(name, out var l)) at[name] = l = new List<string>();
            l.Add(path);
        }

        /// <summary>A /-rooted path with . and .. resolved, or null when it climbs out of the root.</summary>
        static string Normalize(string path)
        {
            var parts = new List<string>();
            foreach (var seg in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                if (seg == ".") continue;
                if (seg == "..") { if (parts.Count == 0) return null; parts.RemoveAt(parts.Count - 1); continue; }
                parts.Add(seg);
            }
            return "/" + string.Join("/", parts);
        }

        // ---- LOGSCAN --------------------------------------------------------------------------

        static readonly Regex Email = new Regex(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}");
        static readonly Regex Ip = new Regex(@"\b\d{1,3}(?:\.\d{1,3}){3}\b");

        static string Level(string line)
        {
            string l = line.ToLowerInvariant();
            if (l.Contains("parse error")) return "parse";
            if (l.Contains("fatal")) return "fatal";
            if (l.Contains("warning")) return "warning";
            if (l.Contains("notice")) return "notice";
            if (l.Contains("deprecated")) return "deprecated";
            if (l.Contains("error")) return "error";
            return "other";
        }

        static Reply LogScan(FtpClient ftp, string root, Func<string, string> full, JsonObject body)
        {
            var all = Files(ftp, root, full, body, Int(body, "max_files", 2000));
            bool named = Str(body, "path") != "" && ftp.FileExists(full(Str(body, "path")));
            var candidates = all.Where(f => named || f.Name == "error_log" || f.Name.EndsWith(".log", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(f => f.Name == "error_log").ThenByDescending(f => f.Modified).ToList();
            string near = Str(body, "near").Trim('/');
            if (near != "")
            {
                string nearDir = "/" + (near.Contains('/') ? near.Substring(0, near.LastIndexOf('/')) : "");
                candidates = candidates.OrderByDescending(f => Rel(root, f.FullName).StartsWith(nearDir.TrimEnd('/') + "/", StringComparison.Ordinal)).ToList();
            }
            var list = new JsonArray();
            foreach (var f in candidates)
                list.Add(new JsonObject { ["path"] = Rel(root, f.FullName), ["size"] = f.Size, ["mtime_utc"] = f.Modified == DateTime.MinValue ? "" : f.Modified.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ") });
            var read = new JsonArray();
            if (!Bool(body, "list_only"))
            {
                int tail = Math.Min(2000, Int(body, "tail_lines", 120));
                string contains = Str(body, "contains");
                var levels = (body["levels"] as JsonArray)?.Select(n => n?.GetValue<string>() ?? "").ToHashSet() ?? new HashSet<string>();
                foreach (var f in candidates.Take(Math.Min(5, Int(body, "read_files", 2))))
                {
                    string[] lines = Lines(ftp, f.FullName, out _);
                    if (lines == null) continue;
                    var counts = new JsonObject();
                    var kept = new List<string>();
                    foreach (string line in lines)
                    {
                        if (line.Length == 0) continue;
                        string level = Level(line);
                        counts[level] = Num(counts, level) + 1;
                        if (contains != "" && line.IndexOf(contains, StringComparison.OrdinalIgnoreCase) < 0) continue;
                        if (levels.Count > 0 && !levels.Contains(level)) continue;
                        kept.Add(Ip.Replace(Email.Replace(line, "[email]"), "[ip]"));
                    }
                    var row = new JsonObject { ["path"] = Rel(root, f.FullName), ["size"] = f.Size, ["lines_total"] = lines.Count(l => l.Length > 0), ["counts_by_level"] = counts, ["lines_matched"] = kept.Count };
                    if (!Bool(body, "count_only"))
                        row["tail"] = new JsonArray(kept.Skip(Math.Max(0, kept.Count - tail)).Select(l => (JsonNode)Cut(l, Int(body, "max_line_len", 0))).ToArray());
                    read.Add(row);
                }
            }
            return Ok(new JsonObject { ["candidates"] = list, ["logs"] = read, ["found"] = candidates.Count > 0, ["note"] = "only files under the FTP root were looked at" });
        }

        // ---- DATASCAN -------------------------------------------------------------------------

        static readonly Regex PersonalHeader = new Regex("mail|phone|tel|name|address|street|birth|iban|card|ssn|passport", RegexOptions.IgnoreCase);

        static Reply DataScan(FtpClient ftp, Func<string, string> full, JsonObject body)
        {
            string path = Str(body, "path");
            if (path == "") return Err(400, "ERR_INVALID_FIELD", "DATASCAN needs path", new JsonObject { ["field"] = "path" });
            string[] lines = Lines(ftp, full(path), out _);
            if (lines == null) return Err(404, "ERR_NOT_FOUND", "no such text file: " + path);
            string d = Str(body, "delimiter");
            char sep = d == "tab" || d == "\\t" ? '\t' : d.Length == 1 ? d[0] : ',';
            bool header = body["has_header"] == null || Bool(body, "has_header");
            var rows = lines.Where(l => l.Trim().Length > 0).Select(l => l.Split(sep)).ToList();
            string[] head = header && rows.Count > 0 ? rows[0] : null;
            if (header && rows.Count > 0) rows.RemoveAt(0);
            string select = Str(body, "select");
            if (select != "")
            {
                var rx = Bool(body, "select_regex") ? new Regex(select) : null;
                rows = rows.Where(r => rx != null ? rx.IsMatch(string.Join(sep, r)) : string.Join(sep, r).Contains(select, StringComparison.Ordinal)).ToList();
            }
            int cols = rows.Count > 0 ? rows.Max(r => r.Length) : head?.Length ?? 0;
            var personal = new HashSet<int>();
            for (int c = 0; c < cols; c++)
                if ((head != null && c < head.Length && PersonalHeader.IsMatch(head[c])) || rows.Take(200).Any(r => c < r.Length && Email.IsMatch(r[c]))) personal.Add(c);
            bool showPersonal = Bool(body, "include_personal");
            var wanted = (body["columns"] as JsonArray)?.Select(n => (int)(n?.GetValue<double>() ?? 0) - 1).Where(c => c >= 0).ToList();
            JsonArray Row(string[] r)
            {
                var a = new JsonArray();
                for (int c = 0; c < cols; c++)
                    if (wanted == null || wanted.Contains(c)) a.Add(c >= r.Length ? "" : personal.Contains(c) && !showPersonal ? "[withheld]" : r[c]);
                return a;
            }
            var data = new JsonObject
            {
                ["path"] = path, ["row_count"] = rows.Count, ["col_count"] = cols,
                ["sample"] = new JsonArray(rows.Take(Math.Min(200, Int(body, "sample_rows", 20))).Select(r => (JsonNode)Row(r)).ToArray()),
                ["personal_columns"] = new JsonArray(personal.Select(c => (JsonNode)(c + 1)).ToArray()),
            };
            if (head != null) data["header"] = new JsonArray(head.Select(h => (JsonNode)h).ToArray());
            string agg = Str(body, "agg_op");
            if (agg != "")
            {
                int c = Int(body, "agg_column", 1) - 1;
                var vals = rows.Where(r => c >= 0 && c < r.Length).Select(r => r[c].Trim()).ToList();
                var nums = vals.Select(v => double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ? (double?)x : null).Where(x => x != null).Select(x => x.Value).ToList();
                JsonNode value = agg switch
                {
                    "count" => vals.Count(v => v != ""),
                    "distinct" => vals.Distinct().Count(),
                    "sum" => nums.Sum(),
                    "min" => nums.Count > 0 ? nums.Min() : null,
                    "max" => nums.Count > 0 ? nums.Max() : null,
                    "avg" => nums.Count > 0 ? nums.Average() : null,
                    _ => null,
                };
                data["aggregate"] = new JsonObject { ["op"] = agg, ["column"] = c + 1, ["value"] = value, ["numeric_values"] = nums.Count };
            }
            return Ok(data);
        }

        // ---- LEFTOVERS ------------------------------------------------------------------------

        static readonly Regex LeftoverName = new Regex(@"(^test|^phpinfo|^info\.php$|^dump|^backup|^old[_.-]|copy|\.bak$|\.old$|\.orig$|\.save$|~$|\.swp$|\.sql(\.gz)?$|\.zip$|\.tar(\.gz)?$|\.tgz$|\d{4}-?\d{2}-?\d{2})", RegexOptions.IgnoreCase);
        static readonly Regex ServedName = new Regex(@"\.(php\d?|phtml|sql|gz|zip|tar|tgz|bak|old|orig|save|txt|csv|log|inc|json)$|~$", RegexOptions.IgnoreCase);

        static Reply Leftovers(FtpClient ftp, string root, Func<string, string> full, JsonObject body)
        {
            var files = Files(ftp, root, full, body, 5000);
            long minSize = Num(body, "min_size_bytes", 5L * 1024 * 1024);
            int minAge = Int(body, "min_age_days", 365);
            var rows = new JsonArray();
            foreach (var f in files)
            {
                var reasons = new JsonArray();
                if (LeftoverName.IsMatch(f.Name)) reasons.Add("name");
                double age = f.Modified == DateTime.MinValue ? 0 : (DateTime.UtcNow - f.Modified.ToUniversalTime()).TotalDays;
                if (f.Size >= minSize && age >= minAge) reasons.Add("size_and_age");
                if (reasons.Count == 0) continue;
                rows.Add(new JsonObject
                {
                    ["path"] = Rel(root, f.FullName), ["size"] = f.Size, ["weight"] = f.Size, ["age_days"] = (int)age,
                    ["mtime_utc"] = f.Modified == DateTime.MinValue ? "" : f.Modified.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ"),
                    ["reasons"] = reasons, ["exposed"] = ServedName.IsMatch(f.Name),
                });
                if (rows.Count >= Int(body, "max_results", 200)) break;
            }
            return Ok(new JsonObject { ["leftovers"] = rows, ["files_scanned"] = files.Count, ["note"] = "by name, size and date only: no file was opened" });
        }

        // ---- VERSIONS -------------------------------------------------------------------------

        /// <summary>Keeps the current content of a text file before it is overwritten or deleted.</summary>
        internal static void Keep(FtpClient ftp, JsonObject cred, string fullPath, string rel, string reason)
        {
            try
            {
                if (!ftp.FileExists(fullPath) || ftp.GetFileSize(fullPath) > KeepMaxBytes) return;
                if (!ftp.DownloadBytes(out byte[] b, fullPath) || Array.IndexOf(b, (byte)0) >= 0) return;
                var kept = Arr(cred, "kept_versions");
                kept.Add(new JsonObject
                {
                    ["version"] = "v" + (kept.Count + 1), ["path"] = "/" + rel.Replace('\\', '/').TrimStart('/'), ["kept_utc"] = Now(),
                    ["reason"] = reason, ["size"] = b.Length, ["sha256"] = Sha(b), ["content_b64"] = Convert.ToBase64String(b),
                });
            }
            catch { }
        }

        static Reply Versions(JsonObject cred, JsonObject body)
        {
            var kept = Arr(cred, "kept_versions").OfType<JsonObject>().ToList();
            string Norm(string p) => "/" + (p ?? "").Replace('\\', '/').TrimStart('/');
            string path = Str(body, "path");
            string version = Str(body, "version");
            if (version != "")
            {
                var v = kept.FirstOrDefault(k => Str(k, "version") == version && (path == "" || Str(k, "path") == Norm(path)));
                if (v == null) return Err(404, "ERR_NOT_FOUND", "no kept version " + version + (path != "" ? " of " + path : ""));
                byte[] b = Convert.FromBase64String(Str(v, "content_b64"));
                string[] lines = Encoding.UTF8.GetString(b).Split('\n');
                int from = Math.Max(1, Int(body, "start_line", 1));
                int to = Int(body, "end_line", 0) > 0 ? Math.Min(lines.Length, Int(body, "end_line", 0)) : lines.Length;
                return Ok(new JsonObject
                {
                    ["path"] = Str(v, "path"), ["version"] = version, ["kept_utc"] = Str(v, "kept_utc"), ["reason"] = Str(v, "reason"),
                    ["sha256"] = Str(v, "sha256"), ["total_size"] = Num(v, "size"), ["total_lines"] = lines.Length,
                    ["start_line"] = from, ["end_line"] = to, ["has_more_after"] = to < lines.Length,
                    ["content"] = from > to ? "" : string.Join("\n", lines.Skip(from - 1).Take(to - from + 1)),
                });
            }
            var wanted = (body["paths"] as JsonArray)?.Select(n => Norm(n?.GetValue<string>())).ToList() ?? new List<string>();
            if (path != "") wanted.Add(Norm(path));
            JsonObject Row(JsonObject k) => new JsonObject
            {
                ["path"] = Str(k, "path"), ["version"] = Str(k, "version"), ["kept_utc"] = Str(k, "kept_utc"),
                ["reason"] = Str(k, "reason"), ["size"] = Num(k, "size"), ["sha256"] = Str(k, "sha256"),
            };
            if (wanted.Count == 0)
                return Ok(new JsonObject
                {
                    ["versions_total"] = kept.Count, ["files"] = kept.Select(k => Str(k, "path")).Distinct().Count(),
                    ["bytes"] = kept.Sum(k => Num(k, "size")),
                });
            var files = new JsonArray();
            foreach (string p in wanted.Distinct())
                files.Add(new JsonObject { ["path"] = p, ["versions"] = new JsonArray(kept.Where(k => Str(k, "path") == p).Reverse().Select(k => (JsonNode)Row(k)).ToArray()) });
            return Ok(wanted.Count == 1 && body["paths"] == null ? (JsonObject)files[0]!.DeepClone() : new JsonObject { ["files"] = files });
        }
    }
}
