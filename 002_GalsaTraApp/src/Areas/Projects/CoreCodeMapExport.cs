/*
 * Exports a project's code map from the server into a local markdown file. Run checks the token,
 * resolves the project id sent on the wire, and hands FetchForExport a page sender. FetchForExport
 * posts one JSON request per page and runs each reply through RelayVerdict. It stops on an error
 * code or when the cursor no longer advances, and keeps each page's data object. Markdown turns
 * the kept pages into the document and counts files and symbols, and WriteExport saves it through
 * a temp file. A failed fetch never reaches WriteExport, and every path ends in an outcome with a
 * title and a one-sentence body.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace GalsaTra.App.Areas.Projects
{
    // EXPORT CODE MAP to markdown. Fetches the whole map page by page (400 KB a page)
    // through the relay and writes it to the chosen file on this PC; the saved file also
    // says how much of the project the map covers.
    internal static class CoreCodeMapExport
    {
        internal const string ServerPath = "/agent/code-map.php";

        /// <summary>
        /// Timeout in milliseconds handed to the sender for each page, so a long export can spend
        /// this much time on every one of its pages.
        /// </summary>
        internal const int RELAY_TIMEOUT_MS = 120000;
        /// <summary>
        /// Character caps for the signature and the doc text in SymbolLine; longer text is cut by
        /// OneLine and ends in "...".
        /// </summary>
        internal const int SIG_MAX = 240;
        internal const int DOC_MAX = 160;
        /// <summary>
        /// FetchForExport compares the reply's code with this value, and RelayVerdict builds an
        /// envelope carrying it for a 404 or 405 reply that has no server envelope.
        /// </summary>
        internal const string UnavailableCode = "CODE_MAP_UNAVAILABLE";
        // Page cap: the export stops with an error when the cursor still advances after it.
        internal const int EXPORT_MAX_PAGES = 400;
        // max_bytes asked for each page.
        internal const int EXPORT_PAGE_BYTES = 400000;

        /// <summary>
        /// These wrappers forward to CoreSeamBridge.Json so the parsing and lookup calls below stay
        /// short; P parses a body into a dictionary.
        /// </summary>
        private static Dictionary<string, object> P(string s) { return CoreSeamBridge.Json.ParseObject(s); }
        private static string Str(Dictionary<string, object> d, string k) { return CoreSeamBridge.Json.Str(d, k); }
        private static Dictionary<string, object> Obj(Dictionary<string, object> d, string k) { return CoreSeamBridge.Json.Obj(d, k); }
        private static List<object> Arr(Dictionary<string, object> d, string k) { return CoreSeamBridge.Json.Arr(d, k); }
        private static long N(Dictionary<string, object> d, string k, long def) { return CoreSeamBridge.Json.Num(d, k, def); }
        private static string Q(string s) { return CoreSeamBridge.Json.Q(s); }

        /// <summary>
        /// Returns an outcome instead of throwing: any exception ends in the generic "Unexpected
        /// error" body. post can be injected, and null sends through RemoteApi.PostJson. nowUtc
        /// only feeds the export's header line.
        /// </summary>
        internal static CodeMapExportOutcome Run(string site, string path, string token, Func<string, string, string, int, ApiResponse> post, DateTime nowUtc)
        {
            try
            {
                // Without a token no request is sent at all.
                if (string.IsNullOrEmpty(token))
                    return new CodeMapExportOutcome { Ok = false, Title = "Code map not exported",
                        Body = "GalsaTra could not get read access to " + site + " (NOT_SIGNED_IN). Nothing was saved." };
                string wire;
                // If the workspace lookup throws or gives an empty id, the site name itself is
                // sent as project_id.
                try { wire = CoreSeamBridge.Workspace.Wire(site); } catch { wire = site; }
                if (string.IsNullOrEmpty(wire)) wire = site;
                Func<string, string, string, int, ApiResponse> send = post ?? new Func<string, string, string, int, ApiResponse>(delegate(string p, string body, string tok, int ms) { return RemoteApi.PostJson(p, body, tok, ms); });
                var exp = FetchForExport(wire, site, sb =>
                {
                    // A null response or a non-positive status becomes status 0, which
                    // RelayVerdict turns into a transient transport failure; a null body becomes
                    // an empty string.
                    ApiResponse resp = send(ServerPath, sb, token, RELAY_TIMEOUT_MS);
                    return new KeyValuePair<int, string>(resp != null && resp.HttpStatus > 0 ? resp.HttpStatus : 0, resp != null && resp.RawBody != null ? resp.RawBody : "");
                }, nowUtc);
                string werr = null;
                // werr is set only when the fetch succeeded and the write then failed, so the
                // failure body below names the write error only in that case and otherwise repeats
                // the fetch error.
                if (exp.Ok && WriteExport(path, exp.Markdown, out werr))
                    return new CodeMapExportOutcome { Ok = true, Title = "Code map exported",
                        Body = "Saved " + path + ": " + exp.Files + " files, " + exp.Symbols + " symbols"
                               + (exp.Complete ? "." : " (the map is NOT the whole project yet: the file says how much is missing).")
                               + " The file is only on this PC: GalsaTra never writes it to the hosting." };
                return new CodeMapExportOutcome { Ok = false, Title = "Code map not exported",
                    Body = exp.Ok ? "The file could not be written (" + werr + "). Nothing was saved." : exp.Error };
            }
            catch (Exception ex)
            {
                return new CodeMapExportOutcome { Ok = false, Title = "Code map not exported",
                    Body = "Unexpected error (" + ex.GetType().Name + "). Nothing was saved." };
            }
        }

        /// <summary>
        /// Result of FetchForExport. Ok stays false and Error holds a user-facing sentence on any
        /// failure; Markdown, Files, Symbols and Complete are filled only on success.
        /// </summary>
        internal sealed class Export
        {
            public bool Ok;
            public string Error = "";
            public string Markdown = "";
            public int Files;
            public int Symbols;
            public bool Complete;
        }

        // One relay page = (status, raw server body) through {project_id, cursor, max_bytes}.
        // Pages are merged in order; the first page's header (indexed_at/source/counts)
        // describes the map.
        internal static CoreCodeMapExport.Export FetchForExport(string projWire, string label, Func<string, KeyValuePair<int, string>> post, DateTime nowUtc)
        {
            Export rr = new Export();
            List<Dictionary<string, object>> pages = new List<Dictionary<string, object>>();
            string cursor = "";
            // guard caps the loop at EXPORT_MAX_PAGES requests.
            for (int guard = 0; guard < EXPORT_MAX_PAGES; guard++)
            {
                // Builds the request body: the first page sends project_id and max_bytes (400000),
                // and later pages add the cursor the previous page returned.
                StringBuilder body = new StringBuilder("{\"project_id\":").Append(Q(projWire == null ? "" : projWire));
                if (cursor != "") body.Append(",\"cursor\":").Append(Q(cursor));
                body.Append(",\"max_bytes\":").Append(EXPORT_PAGE_BYTES).Append("}");
                KeyValuePair<int, string> page;
                // A throwing sender ends the export at once, and no partial file is written.
                try { page = post(body.ToString()); }
                catch (Exception ex) { rr.Error = "The GalsaTra server could not be reached (" + ex.GetType().Name + "). Nothing was saved."; return rr; }
                KeyValuePair<int, string> verdict = RelayVerdict(page.Key, page.Value);
                // The verdict body is parsed rather than the raw one, so transport failures and
                // bare 404s are read through the envelopes RelayVerdict builds.
                Dictionary<string, object> root = P(verdict.Value ?? "");
                string code = root == null ? "" : Code(root);
                // The unavailable and still-building codes are checked before "ok", because both
                // arrive with ok false and each gets its own message.
                if (code == UnavailableCode) { rr.Error = "This GalsaTra server is older than 13.2.49.82 and keeps no code map, so there is nothing to export yet. Nothing was saved."; return rr; }
                if (code == "ERR_CODE_MAP_BUILDING") { rr.Error = "The code map of this project is still being built" + ProgressOf(root) + ". Try again in a little while. Nothing was saved."; return rr; }
                // Any other reply without ok true shows its message, or else its reason, cut to
                // 200 characters. With no code the HTTP status stands in, e.g. "(HTTP 500: boom)".
                if (root == null || !Bool(root, "ok"))
                {
                    string er = root == null ? "" : Str(root, "message");
                    if (er == "" && root != null) er = Str(root, "reason");
                    rr.Error = "The GalsaTra server did not give the code map (" + (code != "" ? code : "HTTP " + verdict.Key) + (er != "" ? ": " + OneLine(er, 200) : "") + "). Nothing was saved.";
                    return rr;
                }
                // A page's payload is its data object when there is one, otherwise the root
                // itself.
                Dictionary<string, object> data = Obj(root, "data") ?? root;
                pages.Add(data);
                string nx = Str(data, "next_cursor");
                if (nx == "" || nx == cursor) break; // no more pages, or the cursor did not advance
                cursor = nx;
                // Reached only when the last allowed page still returned a new cursor, so a map of
                // exactly EXPORT_MAX_PAGES pages still succeeds.
                if (guard == EXPORT_MAX_PAGES - 1) { rr.Error = "The code map has more than " + EXPORT_MAX_PAGES + " pages: the export stopped there. Nothing was saved."; return rr; }
            }
            int files, symbols;
            bool whole;
            rr.Markdown = Markdown(pages, label, nowUtc, out files, out symbols, out whole);
            rr.Files = files; rr.Symbols = symbols; rr.Complete = whole;
            rr.Ok = true;
            return rr;
        }

        /// <summary>
        /// Takes BuildingText's short form and cuts out just the " (progress: …)" part with its
        /// closing parenthesis, e.g. " (progress: files_done 12)". Without progress values it
        /// returns an empty string.
        /// </summary>
        private static string ProgressOf(Dictionary<string, object> root)
        {
            string text = BuildingText(root, true);
            int pos = text.IndexOf(" (progress: ", StringComparison.Ordinal);
            if (pos < 0) return "";
            int end = text.IndexOf(')', pos);
            return end <= pos ? "" : text.Substring(pos, end - pos + 1);
        }

        // Pure mapping of a relay round (HTTP status + raw body) to an export verdict.
        // Status 0 = transport failed; 404/405 without a server envelope = the server has
        // no code map (CODE_MAP_UNAVAILABLE); an empty body otherwise = failed.
        internal static KeyValuePair<int, string> RelayVerdict(int status, string raw)
        {
            // A failed transport is reported as 503 with a transient CODE_MAP_FAILED envelope.
            if (status == 0)
                return new KeyValuePair<int, string>(503, "{\"ok\":false,\"error\":\"CODE_MAP_FAILED\",\"reason\":\"relay_transport\",\"retry_after_seconds\":5,\"transient\":true}");
            Dictionary<string, object> probe = P(raw ?? "");
            // env is true only for a body that parses to an object with an "ok" key, so a server's
            // own 404 envelope passes through unchanged.
            bool env = probe != null && probe.ContainsKey("ok");
            if ((status == 404 || status == 405) && !env)
                return new KeyValuePair<int, string>(404, "{\"ok\":false,\"code\":\"CODE_MAP_UNAVAILABLE\",\"error\":\"CODE_MAP_UNAVAILABLE\",\"reason\":" + Q("server_without_code_map") + "}");
            // An empty body with a status below 400 is reported as 502; a status of 400 or more is
            // kept.
            if (string.IsNullOrEmpty(raw))
                return new KeyValuePair<int, string>(status >= 400 ? status : 502, "{\"ok\":false,\"error\":\"CODE_MAP_FAILED\",\"reason\":\"empty_body\"}");
            return new KeyValuePair<int, string>(status, raw);
        }

        // Markdown for the parsed page bodies (one page or many). Pure (no network, no
        // clock) and deterministic.
        internal static string Markdown(List<Dictionary<string, object>> pages, string label, DateTime nowUtc, out int files, out int symbols, out bool whole)
        {
            files = 0; symbols = 0; whole = false;
            // With no pages an empty header is used, so every count prints "?" and whole stays
            // false.
            Dictionary<string, object> first = pages != null && pages.Count > 0 ? pages[0] : new Dictionary<string, object>();
            Dictionary<string, object> counts = Obj(first, "counts");
            Dictionary<string, object> srcObj = Obj(first, "source");
            long pending = N(counts, "files_pending", 0);
            long stale = N(counts, "files_stale", 0);
            long excluded = N(counts, "files_excluded", 0);
            // The header fields come from the first page only. whole needs complete true, building
            // not true and zero pending, e.g. complete with files_pending 3 gives false.
            whole = Bool(first, "complete") && !Bool(first, "building") && pending == 0;
            // files whose symbol list was cut and not continued on a later page
            if (pages != null)
                foreach (Dictionary<string, object> page in pages)
                    foreach (object fo in (Arr(page, "files") ?? new List<object>()))
                        if (fo is Dictionary<string, object> fm && Bool(fm, "symbols_truncated") && !Bool(fm, "symbols_continue")) whole = false;

            StringBuilder sb = new StringBuilder();
            sb.Append("# CODEMAP - ").Append(OneLine(label, 200)).Append("\n\n");
            sb.Append("Exported from the GalsaTra app on ").Append(nowUtc.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)).Append(" UTC. ");
            sb.Append("The map is kept by the GalsaTra server (indexed_at ").Append(Str(first, "indexed_at") != "" ? Str(first, "indexed_at") : "?");
            string sk = Str(srcObj, "kind"); string sref = OneLine(Str(srcObj, "ref"), 80);
            // Source kind "repo" shows the commit ref and "walk" a walk of the hosting; any other
            // kind prints as it is, and a missing kind prints "?".
            sb.Append(", source: ").Append(sk == "repo" ? "repository commit " + sref : sk == "walk" ? "walk of the hosting" : (sk != "" ? sk : "?")).Append("). ");
            sb.Append("This file lives only on this PC: GalsaTra never writes it to the hosting.\n\n");
            // Num prints "?" for a missing counter, while the coverage text below reads a missing
            // counter as 0.
            sb.Append("Files: ").Append(Num(counts, "files_indexed")).Append(" indexed, ").Append(Num(counts, "files_stale")).Append(" stale, ")
              .Append(Num(counts, "files_pending")).Append(" not indexed yet, ").Append(Num(counts, "files_excluded")).Append(" excluded. Symbols: ")
              .Append(Num(counts, "symbols")).Append(".\n\n");
            if (whole)
                sb.Append("Coverage: the whole project's source files are indexed").Append(excluded > 0 ? " (except the " + excluded + " excluded by the map's rules)" : "").Append(".\n\n");
            else
                sb.Append("Coverage: NOT the whole project").Append(pending > 0 ? " - " + pending + " files are not indexed yet" : "").Append(". A name missing here may still exist in the project.\n\n");
            if (stale > 0)
                sb.Append("Stale: ").Append(stale).Append(" files have symbols from an older content (changed outside GalsaTra, or a GalsaTra write that could not be re-read and indexed at once), marked STALE: their line numbers may be wrong.\n\n");
            sb.Append("Format: `line  kind  signature  - first line of the doc comment`; `~approx` = found by a pattern match (JavaScript), not by the PHP tokenizer.\n");
            // last holds the previous file entry's path so a file split across pages gets one
            // heading; any records whether some file's symbol list stayed cut.
            string last = null; bool any = false;
            if (pages != null)
                foreach (Dictionary<string, object> page in pages)
                    foreach (object fo in (Arr(page, "files") ?? new List<object>()))
                    {
                        Dictionary<string, object> f = fo as Dictionary<string, object>;
                        if (f == null) continue;
                        string lang = Str(f, "lang"); string path = OneLine(Str(f, "path"), 400);
                        // a later page of a file already printed only adds symbols
                        if (!(N(f, "symbols_offset", 0) > 0 && path == last))
                        {
                            sb.Append("\n## ").Append(path).Append(lang != "" ? " (" + lang + ")" : "").Append(Bool(f, "stale") ? " STALE" : "").Append(Bool(f, "from_write") ? " (written after the indexed commit)" : "").Append("\n");
                            files++;
                        }
                        last = path;
                        foreach (object so in (Arr(f, "symbols") ?? new List<object>()))
                        {
                            Dictionary<string, object> s = so as Dictionary<string, object>;
                            if (s == null) continue;
                            // SymbolLine starts with two spaces; dropping one and prepending "-"
                            // gives a list item, e.g. "- 42  method  User::save".
                            sb.Append("-").Append(SymbolLine(s, lang).Substring(1)).Append("\n");
                            symbols++;
                        }
                        // symbols_truncated without symbols_continue means no later page carries
                        // the rest of this file's symbols; symbols_total, when given, tells how
                        // many exist.
                        if (Bool(f, "symbols_truncated") && !Bool(f, "symbols_continue"))
                        {
                            any = true;
                            long tot = N(f, "symbols_total", -1);
                            sb.Append("- (only part of the ").Append(tot >= 0 ? tot.ToString(CultureInfo.InvariantCulture) + " " : "").Append("symbols of this file was given by the server: the others are not listed here)\n");
                        }
                    }
            // whole was already set to false for such files by the first scan; this step adds the
            // closing note.
            if (any) { whole = false; sb.Append("\nNOTE: some files above are listed with only part of their symbols, so this export is NOT the whole map.\n"); }
            return sb.ToString();
        }

        // UTF-8 without BOM, written to a temp file next to the target, then moved over it.
        internal static bool WriteExport(string fullPath, string markdown, out string err)
        {
            // Returns false with a short reason instead of throwing. The target folder must
            // already exist.
            err = null;
            try
            {
                if (string.IsNullOrEmpty(fullPath)) { err = "no file chosen"; return false; }
                string dir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(fullPath));
                if (string.IsNullOrEmpty(dir) || !System.IO.Directory.Exists(dir)) { err = "the folder does not exist"; return false; }
                // A six-hex-character random suffix keeps the temp file apart from the target and
                // from other exports to the same path.
                string tmp = fullPath + ".tmp-" + Guid.NewGuid().ToString("N").Substring(0, 6);
                System.IO.File.WriteAllText(tmp, markdown ?? "", new UTF8Encoding(false));
                // The old target is deleted first because File.Move without the overwrite flag
                // fails when the destination exists.
                if (System.IO.File.Exists(fullPath)) System.IO.File.Delete(fullPath);
                System.IO.File.Move(tmp, fullPath);
                return true;
            }
            catch (Exception ex) { err = ex.GetType().Name + ": " + ex.Message; return false; }
        }

        /// <summary>
        /// The error code is read from "code", falling back to "error".
        /// </summary>
        private static string Code(Dictionary<string, object> root) { string c = Str(root, "code"); return c == "" ? Str(root, "error") : c; }
        /// <summary>
        /// Only a boolean true counts: a missing key, a null dictionary, 1 or "true" all read as
        /// false.
        /// </summary>
        private static bool Bool(Dictionary<string, object> d, string k) { object v; return d != null && d.TryGetValue(k, out v) && v is bool && (bool)v; }
        /// <summary>
        /// Collapses each run of spaces, tabs and line breaks into one space and drops them at the
        /// ends. It then cuts the text to max characters and appends "...", e.g. "a\n\n  b" gives
        /// "a b".
        /// </summary>
        private static string OneLine(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder(s.Length);
            bool space = false;
            foreach (char c in s)
            {
                if (c == '\r' || c == '\n' || c == '\t' || c == ' ') { if (!space && sb.Length > 0) sb.Append(' '); space = true; continue; }
                sb.Append(c); space = false;
            }
            string o = sb.ToString().Trim();
            return o.Length <= max ? o : o.Substring(0, max) + "...";
        }

        // numeric counter from the parsed json, "?" when absent
        private static string Num(Dictionary<string, object> d, string k) { long v = N(d, k, -1); return v < 0 ? "?" : v.ToString(CultureInfo.InvariantCulture); }

        // Text for a map that is still being built (ERR_CODE_MAP_BUILDING); openLine = the short form.
        internal static string BuildingText(Dictionary<string, object> root, bool openLine)
        {
            // Progress values come from data.progress, or from data itself when it has no progress
            // object.
            Dictionary<string, object> prog0 = root == null ? null : Obj(root, "data");
            Dictionary<string, object> prog = prog0 == null ? null : (Obj(prog0, "progress") ?? prog0);
            List<string> parts = new List<string>();
            if (prog != null)
                foreach (KeyValuePair<string, object> kv in prog)
                {
                    // double values are truncated to whole numbers (12.7 prints 12), strings of at
                    // most 60 characters are kept, and all other values are skipped.
                    if (kv.Value is double) parts.Add(kv.Key + " " + ((long)(double)kv.Value).ToString(CultureInfo.InvariantCulture));
                    else if (kv.Value is string && ((string)kv.Value).Length <= 60) parts.Add(kv.Key + " " + (string)kv.Value);
                }
            string progText = parts.Count > 0 ? " (progress: " + string.Join(", ", parts.ToArray()) + ")" : "";
            if (openLine)
                return "GALSATRA CODE MAP: being built for this project" + progText + "; until it is ready use grep_files / php_symbols (code_map says when it is).";
            return "GALSATRA CODE MAP: being built for this project" + progText + " (ERR_CODE_MAP_BUILDING). This is not an error and nothing was changed: call code_map again in a little while; meanwhile locate code with grep_files or php_symbols.";
        }


        // one indented line per symbol: line kind signature - doc
        internal static string SymbolLine(Dictionary<string, object> s, string lang)
        {
            // A missing or non-positive line and an empty kind print as "?". The signature is
            // shown when present, otherwise the name.
            long line = N(s, "line", 0);
            string kind = OneLine(Str(s, "kind"), 20);
            string name = OneLine(Str(s, "name"), 120);
            string sig = OneLine(Str(s, "signature"), SIG_MAX);
            string par = OneLine(Str(s, "parent"), 120);
            string doc = OneLine(Str(s, "doc"), DOC_MAX);
            string show = sig != "" ? sig : name;
            if (par != "" && show.IndexOf(par, StringComparison.Ordinal) < 0)
                show = par + (lang == "php" ? "::" : ".") + show;
            StringBuilder sb = new StringBuilder("  ");
            sb.Append(line > 0 ? line.ToString(CultureInfo.InvariantCulture) : "?").Append("  ").Append(kind != "" ? kind : "?").Append("  ").Append(show);
            if (Bool(s, "approx")) sb.Append("  ~approx");
            if (doc != "") sb.Append("  - ").Append(doc);
            return sb.ToString();
        }
    }
}
