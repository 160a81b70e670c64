/*
 * Validates the folder and name-pattern arguments of a download tool, builds the JSON request
 * bodies, and turns the server's JSON answer into pairs of remote path and checked local path.
 * Folder arguments go through NormFolder, and through MoreFolders for extra folder entries,
 * before FolderReadBody builds the request. The answer then goes to FolderPairs or
 * FolderPairsMulti, which filter by folder prefix, depth and glob and write a folder_info JSON
 * object. The budget helpers turn skip errors and the server's "stopped" object into cause codes
 * and advice text, and the session helpers count leftover transfer files. Every member is static
 * and no state is shared, so the calls can be made in any order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace GalsaTra
{
    internal static class AgentMcpFolderDownload
    {
        /// <summary>
        /// Composite format string: {0} takes the name of the argument that arrived as JSON text
        /// and was rewritten into a list.
        /// </summary>
        internal const string JsonTextNote = "GalsaTra read '{0}' as the LIST it contains: it arrived as a string of JSON text (\"[...]\"), not as a list. Send the list itself next time.";
        /// <summary>
        /// Sent as total_max_bytes by both DownloadBatchBody and FolderReadBody, so batch and
        /// folder requests share one byte budget per request.
        /// </summary>
        internal const int DlRequestBytes = 9437184;
        internal const int DlMaxRounds = 8;
        internal const int NotSavedFullMax = 12;
        /// <summary>
        /// Placed in the answer that FolderNotContinued builds when a folder walk leaves a
        /// continue_from behind.
        /// </summary>
        internal const string FolderNotContinuedNote = "NOT continued by itself: GalsaTra re-requests by itself only the files you NAMED; a FOLDER entry is never walked whole in one call. This folder has more files: call download_path again with the SAME arguments plus continue_from (the value here, also in folder_info), and repeat until an answer has no continue_from.";
        internal const string RootFolderLocalDefault = "project_root";
        /// <summary>
        /// Reads a top-level value as an int. The quotes are stripped so that 12 and "12" both
        /// parse. Parsing as a double also accepts "3.0" or "1e3". Values outside the int range, or
        /// text that is not a number, give def. The cast truncates toward zero, so "7.9" gives 7
        /// and "-2.5" gives -2.
        /// </summary>
        internal static int TopInt(string obj, string key, int def)
        {
            string raw = AgentMcpServer.TopLevelRaw(obj ?? "", key);
            if (raw == null) return def;
            raw = raw.Trim().Trim('"');
            double d;
            if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return def;
            if (d > int.MaxValue || d < int.MinValue) return def;
            return (int)d;
        }
        /// <summary>
        /// An explicit "ok" key decides alone, and it counts only when it holds a real bool:
        /// {"ok":"true"} gives false. Only when "ok" is absent does the result pass, and then only
        /// with "exists" true and an empty "error".
        /// </summary>
        internal static bool ResultOk(Dictionary<string, object> r)
        {
            if (r == null) return false;
            object ok;
            if (r.TryGetValue("ok", out ok)) return (ok is bool) && (bool)ok;
            object ex;
            return r.TryGetValue("exists", out ex) && (ex is bool) && (bool)ex && MiniJson.Str(r, "error") == "";
        }
        // Se il valore della chiave e' una STRINGA di testo JSON che contiene una lista, la sostituisce con la lista stessa.
        internal static string DecodeJsonTextArg(string args, string key, out bool changed)
        {
            // Example: "paths":"[\"a.php\"]" becomes "paths":["a.php"] and changed is set to true.
            // In every other case the input string is returned untouched with changed left false.
            changed = false;
            if (string.IsNullOrEmpty(args)) return args;
            string raw = AgentMcpServer.TopLevelRaw(args, key);
            if (raw == null) return args;
            string raw2 = raw.Trim();
            // Only a JSON string value qualifies: real lists, numbers and objects start with
            // another character and are left as they are.
            if (raw.TrimStart().Length == 0 || raw.TrimStart()[0] != '"') return args;
            object inner = MiniJson.Parse(raw2);
            string txt = inner as string;
            if (txt == null) return args;
            string tr = txt.Trim();
            // The decoded text must itself begin with '[', so a string that holds an object or a
            // plain word is not rewritten.
            if (tr.TrimStart().Length == 0 || tr.TrimStart()[0] != '[') return args;
            object parsed = MiniJson.Parse(tr);
            List<object> ll = parsed as List<object>;
            // Text that begins with '[' but does not parse as a list, such as "[oops", leaves the
            // arguments unchanged.
            if (ll == null) return args;
            // The trimmed text tr is spliced in, so any spaces around the list inside the string
            // are dropped.
            string nuovo = ReplaceTopValue(args, key, raw, tr);
            // A null here means no occurrence of the key was followed by a colon and the raw
            // value, so nothing is replaced.
            if (nuovo == null) return args;
            changed = true;
            return nuovo;
        }
        private static string ReplaceTopValue(string args, string key, string raw, string nuovo)
        {
            // la chiave TOP-LEVEL che precede raw: prima apparizione del "key" seguita (dopo l'eventuale niente) da ":" + raw
            string needle = "\"" + key + "\"";
            // Walks every occurrence of the quoted key. It accepts the first one whose next
            // occurrence of raw is separated from the key by only a colon and whitespace. Example:
            // in {"note":"paths","paths":"[...]"} the first "paths" is a value, and the text
            // between it and raw is ,"paths": rather than a lone colon. The search therefore moves
            // past it and replaces at the real key.
            int from = 0;
            for (;;)
            {
                int i = args.IndexOf(needle, from, StringComparison.Ordinal);
                if (i < 0) return null;
                int j = args.IndexOf(raw, i + needle.Length, StringComparison.Ordinal);
                if (j < 0) return null;
                string between = args.Substring(i + needle.Length, j - (i + needle.Length));
                if (between.Trim() == ":") return args.Substring(0, j) + nuovo + args.Substring(j + raw.Length);
                from = i + needle.Length;
            }
        }
        /// <summary>
        /// Translates the glob into an anchored, case-insensitive regex and tests the whole name: *
        /// becomes .*, ? becomes ., a closed [..] becomes a character class, and every other
        /// character is escaped. Example: "*.PH?" matches "index.php". An empty glob matches
        /// everything, and a null name is tested as "".
        /// </summary>
        internal static bool NameGlobMatch(string name, string glob)
        {
            if (string.IsNullOrEmpty(glob)) return true;
            StringBuilder re = new StringBuilder("^");
            for (int i = 0; i < glob.Length; i++)
            {
                char ch = glob[i];
                if (ch == '*') re.Append(".*");
                else if (ch == '?') re.Append('.');
                else if (ch == '[')
                {
                    // '[' apre una classe '[!a-z]' solo quando e' CHIUSA da un ']'; altrimenti resta letterale.
                    int end = glob.IndexOf(']', i + 1);
                    // A '[' with no ']' after it is kept as a literal bracket instead of opening a
                    // class.
                    if (end < 0) re.Append("\\[");
                    else
                    {
                        string klass = glob.Substring(i + 1, end - i - 1);
                        // A leading '!' is the glob negation, so "[!a-z]" becomes the regex class
                        // "[^a-z]".
                        if (klass.StartsWith("!", StringComparison.Ordinal)) klass = "^" + klass.Substring(1);
                        // Backslashes inside the class are doubled so that they match a literal
                        // backslash.
                        re.Append('[').Append(klass.Replace("\\", "\\\\")).Append(']');
                        // Jumps to the closing ']' so that the class body is not translated a
                        // second time.
                        i = end;
                    }
                }
                else re.Append(Regex.Escape(ch.ToString()));
            }
            re.Append('$');
            // Singleline lets .* cross newlines in a name. A class the regex engine rejects, such
            // as "[z-a]", throws, and the catch turns that into no match.
            try { return Regex.IsMatch(name ?? "", re.ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline); }
            catch { return false; }
        }
        // Cartella -> percorso dalla radice del progetto; null con err impostato quando la cartella non e' accettabile.
        internal static string NormFolder(string folder, out string err)
        {
            // Passes no name_glob, so with this overload a root folder is always rejected.
            return NormFolder(folder, null, out err);
        }
        internal static string NormFolder(string folder, string nameGlob, out string err)
        {
            err = null;
            // Backslashes become forward slashes before the checks, so "assets\css" and
            // "assets/css" normalize to the same folder.
            string f = (folder ?? "").Replace('\\', '/').Trim();
            string core = f.Trim('/');
            // "." is treated as the project root, the same as "/".
            if (core == ".") { core = ""; f = "/"; }
            // An empty core covers "", "/" and "///". The untrimmed f tells an empty argument
            // apart from an explicit root.
            if (core == "")
            {
                // "/" = l'INTERO progetto: accettato solo con un name_glob che restringe.
                if (f != "" && !string.IsNullOrEmpty(nameGlob) && !RootGlobTakesAll(nameGlob.Trim())) return "/";
                err = f == "" ? "download_path: folder is empty. Pass a folder of the project (project-root-relative, e.g. \"assets/css\"), or \"/\" for the whole project together with a name_glob (e.g. \"*.php\"). NOTHING was downloaded." : "download_path: folder \"/\" (the whole project) needs a name_glob that narrows the files, e.g. \"*.php\" or \"*.css\" (not \"*\", \"*.*\" or \"**\"): without one the whole site - uploads and data folders included - would be walked. Add name_glob (and recursive:true for the sub-folders, exclude_globs for the data folders), or name one folder at a time. NOTHING was downloaded.";
                return null;
            }
            // Any ".." substring is refused, including names such as "a..b", and so is any glob
            // character, so patterns must go in name_glob.
            if (core.IndexOf("..", StringComparison.Ordinal) >= 0 || core.IndexOfAny(new[] { '*','?','[' }) >= 0)
            {
                err = "download_path: folder '" + folder + "' is not a plain folder path (no .., no * ? [ - a pattern goes in name_glob). NOTHING was downloaded.";
                return null;
            }
            // The result always has exactly one leading slash and no trailing slash: " assets\css/
            // " gives "/assets/css".
            return "/" + core;
        }
        // Causa del budget dalle voci di risultato: "time", "bytes", "inline", "both" (piu' di una) o "".
        internal static string BudgetCause(string resArr)
        {
            // Three flags collect the distinct causes found across all result entries. The array
            // is parsed here, and an empty or unparseable array gives "".
            bool time = false;
            bool bytes = false;
            bool inline = false;
            if (!string.IsNullOrEmpty(resArr))
            {
                List<object> list = MiniJson.Parse(resArr) as List<object>;
                if (list != null)
                {
                    foreach (object o in list)
                    {
                        Dictionary<string, object> e = o as Dictionary<string, object>;
                        if (e == null) continue;
                        string why = MiniJson.Str(e, "error");
                        // Entries skipped only because an earlier file hit the budget carry this
                        // phrase. For a byte-budget skip, such entries add a cause only when the
                        // text names the answer or the transfer cap.
                        bool earlier = why.IndexOf("an earlier file", StringComparison.Ordinal) >= 0;
                        if (why.StartsWith("skipped_time_budget", StringComparison.Ordinal)) time = true;
                        else if (why.StartsWith("skipped_total_budget", StringComparison.Ordinal))
                        {
                            // A file that itself exceeded the byte budget always counts as
                            // "bytes". For an earlier-file skip, a mention of the answer counts as
                            // "inline" and a mention of the transfer cap as "bytes".
                            if (!earlier) bytes = true;
                            else if (why.IndexOf("this ANSWER", StringComparison.Ordinal) >= 0) inline = true;
                            else if (why.IndexOf("transfer cap", StringComparison.Ordinal) >= 0) bytes = true;
                        }
                        object om;
                        // Omitted content counts as the inline cap unless the entry also says its
                        // credentials were withheld, which is not a budget cause.
                        if (e.TryGetValue("content_omitted", out om) && om is bool && (bool)om)
                        {
                            object cw;
                            if (!e.TryGetValue("credentials_withheld", out cw) || !(cw is bool) || !(bool)cw) inline = true;
                        }
                    }
                }
            }
            // Any two or three distinct causes collapse to "both". Example: one time skip plus one
            // omitted entry gives "both".
            int count = (time ? 1 : 0) + (bytes ? 1 : 0) + (inline ? 1 : 0);
            if (count > 1) return "both";
            if (time) return "time";
            if (bytes) return "bytes";
            if (inline) return "inline";
            return "";
        }
        // Causa dichiarata dal server nell'oggetto "stopped".
        internal static string StopCause(string fwd)
        {
            // Maps the server's own cause names onto the codes BudgetCause uses, so both sources
            // can feed the same advice text. A missing or unknown cause gives "".
            Dictionary<string, object> stopped = StoppedOf(fwd);
            string cause = stopped == null ? "" : MiniJson.Str(stopped, "cause");
            if (cause == "time") return "time";
            if (cause == "answer_bytes") return "inline";
            if (cause == "transfer_bytes") return "bytes";
            return "";
        }
        internal static string StopDetail(string fwd)
        {
            // Builds a one-line summary of the server's "stopped" object, or returns null when
            // there is none. Each numeric field defaults to -1 and is left out when negative.
            // Example: at_path "a/b.jpg", at_size 5000, files_read 3, bytes_read 9000 and
            // elapsed_s 24.37 give "the server stopped at a/b.jpg (5000 bytes) after 3 file(s) /
            // 9000 bytes read, 24.4 s into the request".
            Dictionary<string, object> stopped = StoppedOf(fwd);
            if (stopped == null) return null;
            string atPath = MiniJson.Str(stopped, "at_path");
            long atSize = MiniJson.Num(stopped, "at_size", -1L);
            long filesRead = MiniJson.Num(stopped, "files_read", -1L);
            long bytesRead = MiniJson.Num(stopped, "bytes_read", -1L);
            long answerBytes = MiniJson.Num(stopped, "answer_bytes", -1L);
            long capBytes = MiniJson.Num(stopped, "cap_bytes", -1L);
            object el;
            double elapsed = -1d;
            // The elapsed time is used only when the parsed value is a double; otherwise it stays
            // -1 and is left out.
            if (stopped.TryGetValue("elapsed_s", out el) && el is double) elapsed = (double)el;
            StringBuilder sb = new StringBuilder("the server stopped");
            if (atPath != "") sb.Append(" at ").Append(atPath).Append(atSize >= 0L ? " (" + atSize.ToString() + " bytes)" : "");
            if (filesRead >= 0L) sb.Append(" after ").Append(filesRead).Append(" file(s)").Append(bytesRead >= 0L ? " / " + bytesRead.ToString() + " bytes read" : "");
            // The answer byte count is shown only when the stop was caused by the answer size;
            // cap_bytes is shown only when it is positive.
            if (MiniJson.Str(stopped, "cause") == "answer_bytes" && answerBytes >= 0L) sb.Append(", ").Append(answerBytes).Append(" bytes already in its answer");
            if (capBytes > 0L) sb.Append(", cap ").Append(capBytes).Append(" bytes");
            if (elapsed >= 0d) sb.Append(", ").Append(elapsed.ToString("0.#", CultureInfo.InvariantCulture)).Append(" s into the request");
            return sb.ToString();
        }
        private static Dictionary<string, object> StoppedOf(string fwd)
        {
            Dictionary<string, object> r = MiniJson.ParseObject(fwd ?? "");
            if (r == null) return null;
            // The "stopped" object is looked up under "data" when that object exists, and at the
            // top level otherwise.
            return MiniJson.Obj(MiniJson.Obj(r, "data") ?? r, "stopped");
        }
        internal static string BudgetSkipAdvice(string why, string cause)
        {
            return BudgetSkipAdvice(why, cause, null);
        }
        /// <summary>
        /// Chooses the reason text for one not-fetched file. Detail, when given, is appended in
        /// brackets.
        /// </summary>
        internal static string BudgetSkipAdvice(string why, string cause, string detail)
        {
            string w = why ?? "";
            bool earlier = w.IndexOf("an earlier file", StringComparison.Ordinal) >= 0;
            string timeText = "the GalsaTra server's ~24 s per-request TIME budget (the size of the files is not the problem: fewer files per call, or continue_from with a folder, go further)";
            string bytesText = "the BYTE budget of one request of the GalsaTra server (about 9 MB of file content since 13.2.49.95, so that every file of the answer is checked for secrets; 50MB before): the rest goes in another request";
            string inlineText = "the cap on the bytes ONE answer of the GalsaTra server may carry (max_total_inline_bytes) - not the byte budget of the request and not the size of this file: a GalsaTra server older than 13.2.49.95 applied the 2 MB cap of read_many to batch downloads too";
            string c = cause ?? "";
            // A file's own skip reason overrides the cause passed in. Example: why
            // "skipped_total_budget" with no earlier-file phrase and cause "time" gives "bytes".
            // Earlier-file skips keep the caller's cause.
            if (w.StartsWith("skipped_time_budget", StringComparison.Ordinal)) c = "time";
            else if (!earlier && w.StartsWith("skipped_total_budget", StringComparison.Ordinal)) c = "bytes";
            else if (!earlier && w == "content_omitted") c = "inline";
            // A cause of "both", "" or any unknown value leaves text null, and the generic
            // time-or-bytes reason is used instead.
            string text = c == "time" ? timeText : c == "bytes" ? bytesText : c == "inline" ? inlineText : null;
            string reason;
            if (text == null)
                reason = (earlier ? "an earlier file of this call was skipped for the call's time or byte budget, so the call stopped there" : "the call's time or byte budget was reached") + " (~24 s per request; about 9 MB of file content per request since 13.2.49.95, 50MB before)";
            else if (earlier)
                reason = "an earlier file of this call was skipped for " + text + ", so the call stopped there";
            else
                reason = (c == "time" ? "the batch hit " : "the batch reached ") + text;
            // Every variant ends by telling the caller to retry only the files in not_saved.
            return "not fetched: " + reason + (string.IsNullOrEmpty(detail) ? "" : " [" + detail + "]") + " - nothing was written locally; call download_path again with ONLY the files in not_saved";
        }
        internal static string DownloadBatchBody(string gid, string pn, IList<string> paths)
        {
            // Grant and project ids are sent only when present. Each one ends with a comma, which
            // is valid because the fixed fields always follow. paths must not be null; an empty
            // list sends "paths":[].
            StringBuilder sb = new StringBuilder("{");
            if (!string.IsNullOrEmpty(gid)) sb.Append("\"grant_id\":").Append(MiniJson.Q(gid)).Append(",");
            if (!string.IsNullOrEmpty(pn)) sb.Append("\"project_id\":").Append(MiniJson.Q(pn)).Append(",");
            sb.Append("\"encoding\":\"base64\",\"r81\":false,\"max_total_inline_bytes\":71303168,\"total_max_bytes\":").Append(DlRequestBytes).Append(",\"paths\":[");
            for (int i = 0; i < paths.Count; i++)
            {
                if (i > 0) sb.Append(",");
                sb.Append(MiniJson.Q(paths[i]));
            }
            return sb.Append("]}").ToString();
        }
        internal static string DownloadOneBody(string gid, string pn, string path)
        {
            // One-file form: a single "path" key and no byte budget fields, used for a file that
            // the batch form cannot take.
            StringBuilder sb = new StringBuilder("{");
            if (!string.IsNullOrEmpty(gid)) sb.Append("\"grant_id\":").Append(MiniJson.Q(gid)).Append(",");
            if (!string.IsNullOrEmpty(pn)) sb.Append("\"project_id\":").Append(MiniJson.Q(pn)).Append(",");
            return sb.Append("\"path\":").Append(MiniJson.Q(path)).Append(",\"encoding\":\"base64\"}").ToString();
        }
        internal static string FolderNotReadNote(int n, string cause, string detail)
        {
            // cause uses the codes of BudgetCause and StopCause. "both" and "" fall through to
            // the generic wording.
            string because = cause == "time" ? "the GalsaTra server's ~24 s TIME budget of one request (not a size limit)"
                : cause == "bytes" ? "the byte budget of one request (about 9 MB of file content since 13.2.49.95)"
                : cause == "inline" ? "the cap on the bytes ONE answer of the GalsaTra server may carry"
                : "the time or byte budget of one request";
            return n.ToString() + " file(s) of this folder were reached but NOT read by this call, because of " + because + (string.IsNullOrEmpty(detail) ? "" : " [" + detail + "]") + ". Nothing was written for them. Call download_path again with the SAME arguments plus continue_from (in this folder_info): the next call starts from the first of them. They are not listed in not_saved.";
        }
        /// <summary>
        /// giri is the number of extra requests made, presi the number of files they saved, and
        /// fermo the reason the retries stopped, or null. Example: giri 2, presi 5 and fermo null
        /// give "...in 2 more request(s)...: 5 more saved".
        /// </summary>
        internal static string RoundsNote(int giri, int presi, string fermo)
        {
            // With no extra rounds and no stop reason there is nothing to report, so the caller
            // gets null.
            if (giri <= 0 && fermo == null) return null;
            if (giri <= 0) return "GalsaTra did NOT re-request them by itself: " + fermo;
            return "GalsaTra re-requested by itself, in " + giri.ToString() + " more request(s), the files the first request could not take (the time or byte budget of one request, or a file over the 25MB per-file cap of the batch, fetched alone with the one-file form): " + presi.ToString() + " more saved" + (fermo != null ? "; it stopped because " + fermo : "");
        }
        internal static string FolderNotContinued(string folderInfo)
        {
            Dictionary<string, object> info;
            // Text that cannot be parsed, or a folder_info without continue_from, gives null. Only
            // an unfinished folder walk produces this fixed answer with rounds and saved at 0.
            try { info = MiniJson.ParseObject(folderInfo ?? ""); }
            catch { return null; }
            string cont = info == null ? "" : MiniJson.Str(info, "continue_from");
            if (cont == "") return null;
            return "{\"rounds\":0,\"saved\":0,\"folder_entry\":true,\"continue_from\":" + MiniJson.Q(cont) + ",\"note\":" + MiniJson.Q(FolderNotContinuedNote) + "}";
        }
        // name_glob che alla radice prende TUTTO: vuoto, oppure fatto solo di '*' e '.' con almeno un '*'.
        internal static bool RootGlobTakesAll(string glob)
        {
            // Examples: "", "*", "*.*", "**" and ".*" take everything. "*.php" does not, because
            // of the letters. "..." does not either, because it has no '*'.
            string r = (glob ?? "").Trim();
            if (r == "") return true;
            foreach (char ch in r) if (ch != '*' && ch != '.') return false;
            return r.IndexOf('*') >= 0;
        }
        /// <summary>
        /// Builds the folder-walk request with the same budget fields as the batch form. Named
        /// files (alsoFiles) come first in paths, then the main folder, then any extra folders.
        /// </summary>
        internal static string FolderReadBody(string gid, string pn, string folder, string glob, bool recursive, string cont, string exclJson = null, IList<string> alsoFiles = null, IList<string[]> moreFolders = null)
        {
            StringBuilder sb = new StringBuilder("{");
            if (!string.IsNullOrEmpty(gid)) sb.Append("\"grant_id\":").Append(MiniJson.Q(gid)).Append(",");
            if (!string.IsNullOrEmpty(pn)) sb.Append("\"project_id\":").Append(MiniJson.Q(pn)).Append(",");
            sb.Append("\"encoding\":\"base64\",\"r81\":false,\"max_total_inline_bytes\":71303168,\"total_max_bytes\":").Append(DlRequestBytes);
            if (!string.IsNullOrEmpty(glob)) sb.Append(",\"name_glob\":").Append(MiniJson.Q(glob));
            // A walk that is not recursive is limited by sending max_depth 0; recursive walks send
            // no depth limit.
            if (!recursive) sb.Append(",\"max_depth\":0");
            if (!string.IsNullOrEmpty(cont)) sb.Append(",\"continue_from\":").Append(MiniJson.Q(cont));
            // exclJson is inserted as raw JSON, not quoted, and is left out when it is empty or
            // "[]".
            if (!string.IsNullOrEmpty(exclJson) && exclJson.Trim() != "[]") sb.Append(",\"exclude_globs\":").Append(exclJson.Trim());
            sb.Append(",\"paths\":[");
            if (alsoFiles != null) foreach (string pth in alsoFiles) sb.Append(MiniJson.Q(pth)).Append(",");
            // Folders are sent without a leading slash and with a trailing slash: "/assets/css"
            // becomes "assets/css/", and the root "/" stays "/".
            sb.Append(MiniJson.Q(folder.TrimStart('/') + "/"));
            if (moreFolders != null)
                for (int i = 1; i < moreFolders.Count; i++) sb.Append(",").Append(MiniJson.Q(moreFolders[i][0].TrimStart('/') + "/"));
            return sb.Append("]}").ToString();
        }
        // skip: i percorsi che il chiamante ha gia' richiesto nei files[]; non entrano due volte.
        internal static List<string[]> FolderPairs(string fwd, string folder, string localBase, string glob, bool recursive, string grant, bool keep, out List<string[]> refused, out string info, HashSet<string> skip = null)
        {
            // Returns null when the answer is not ok or has no results array. Otherwise it returns
            // [remote path, local path] pairs, and the out values carry the refused pairs and the
            // folder_info JSON.
            refused = new List<string[]>();
            info = null;
            Dictionary<string, object> r = MiniJson.ParseObject(fwd ?? "");
            object okv;
            if (r == null || !r.TryGetValue("ok", out okv) || !(okv is bool) || !(bool)okv) return null;
            Dictionary<string, object> data = MiniJson.Obj(r, "data") ?? r;
            List<object> results = MiniJson.Arr(data, "results");
            if (results == null) return null;
            List<string[]> good = new List<string[]>();
            HashSet<string> seenP = new HashSet<string>(StringComparer.Ordinal);
            // The folder gets exactly one trailing slash, so "/assets/css" matches
            // "/assets/css/x.css" but not "/assets/cssx/y.css".
            string pref = folder.TrimEnd('/') + "/";
            int filtered = 0;
            foreach (object o in results)
            {
                Dictionary<string, object> e = o as Dictionary<string, object>;
                if (e == null) continue;
                string p = MiniJson.Str(e, "path");
                // The first appearance of a path wins, so a path that is repeated in the answer is
                // saved only once.
                if (p == "" || !seenP.Add(p)) continue; // un'apparizione per path
                // Paths the caller already named in files[] are dropped so that they are not saved
                // twice.
                if (skip != null && skip.Contains(p)) continue;
                if (!p.StartsWith(pref, StringComparison.OrdinalIgnoreCase)) { filtered++; continue; }
                string rel = p.Substring(pref.Length);
                if (rel == "") continue; // il path della cartella stessa
                // When the walk is not recursive, any relative path that still contains a slash
                // lies in a sub-folder and is filtered out.
                if (!recursive && rel.IndexOf('/') >= 0) { filtered++; continue; }
                // The glob is tested on the leaf name only: rel "img/a.PNG" with "*.png" checks
                // "a.PNG" and matches.
                if (!NameGlobMatch(rel.Substring(rel.LastIndexOf('/') + 1), glob)) { filtered++; continue; }
                // Trailing separators of localBase are trimmed before joining: localBase "css\"
                // and rel "x/y.css" give "css/x/y.css".
                string local = (localBase ?? "").TrimEnd('/', '\\') + "/" + rel;
                string clean;
                string why;
                // AgentIo.ConfineDownload decides the final local path. A refusal is recorded with
                // its reason and the walk goes on with the other files.
                if (!AgentIo.ConfineDownload(local, grant, keep, out clean, out why))
                {
                    refused.Add(new string[] { p, "local_path " + local + ": " + why });
                    continue;
                }
                good.Add(new string[] { p, clean });
            }
            StringBuilder ii = new StringBuilder("{\"folder\":").Append(MiniJson.Q(folder)).Append(",\"recursive\":").Append(recursive ? "true" : "false");
            if (!string.IsNullOrEmpty(glob)) ii.Append(",\"name_glob\":").Append(MiniJson.Q(glob));
            // files_found counts saved plus refused files; files removed by the prefix, depth or
            // glob filters go only into filtered_here.
            ii.Append(",\"files_found\":").Append(good.Count + refused.Count).Append(",\"local_path\":").Append(MiniJson.Q(localBase ?? ""));
            if (filtered > 0) ii.Append(",\"filtered_here\":").Append(filtered);
            object trv;
            // The server's walk truncation flag and its reason are passed on so that the caller
            // sees that the listing was cut.
            if (data.TryGetValue("expand_truncated", out trv) && trv is bool && (bool)trv) ii.Append(",\"walk_truncated\":true,\"walk_truncate_reason\":").Append(MiniJson.Q(MiniJson.Str(data, "expand_truncate_reason")));
            string nextc = MiniJson.Str(data, "continue_from");
            // The hint wording depends on skip: when it is set, the call came from a files[] list
            // and must be repeated with that same list.
            if (nextc != "") ii.Append(",\"continue_from\":").Append(MiniJson.Q(nextc)).Append(",\"continue_hint\":").Append(MiniJson.Q(skip != null
                ? "INCOMPLETE: this folder has more files than one call takes (or the time ran out). Call download_path again with the SAME arguments - the same files[], with the files you named and this folder entry - plus continue_from (the value here) at the top level, for the rest; the files you named are not downloaded again. Repeat until an answer has no continue_from."
                : "INCOMPLETE: this folder has more files than one call takes (or the time ran out). Call download_path again with the SAME folder, name_glob, recursive and local_path plus continue_from (the value here) for the rest; repeat until an answer has no continue_from."));
            info = ii.Append("}").ToString();
            return good;
        }
        // Altre voci-cartella dei files[]: stesso filtro della prima, niente doppioni o annidamenti, una local_path ciascuna.
        internal static List<string[]> MoreFolders(string firstFolder, string firstLocal, string glob, bool recursive, string exclJson, List<string[]> entries, out string err)
        {
            // Returns the folder list with [firstFolder, firstLocal] always at index 0, or null
            // with err set. Each entry is [JSON object text, entry number].
            err = null;
            List<string[]> folders = new List<string[]>();
            folders.Add(new string[] { firstFolder, firstLocal });
            if (entries == null || entries.Count == 0) return folders;
            // A root first folder already covers every other folder, so any extra folder entry is
            // an error.
            if (firstFolder == "/")
            {
                err = "download_path: files[] has the folder entry \"/\" (the whole project) and other folder entries: \"/\" already holds them - keep one or the other. NOTHING was downloaded.";
                return null;
            }
            foreach (string[] entry in entries)
            {
                string obj = entry[0];
                string num = entry[1];
                string entryGlob = (AgentControlBridge.TopLevelStr(obj, "name_glob") ?? "").Trim();
                string folderErr;
                // Each entry is normalized with its own glob, so a root entry passes NormFolder
                // only when it has a narrowing glob and is then refused below.
                string norm = NormFolder((AgentControlBridge.TopLevelStr(obj, "folder") ?? "").Trim(), entryGlob, out folderErr);
                if (norm == null)
                {
                    err = folderErr + " (files[] entry #" + num + ")";
                    return null;
                }
                if (norm == "/")
                {
                    err = "download_path: files[] entry #" + num + " is the folder \"/\" (the whole project) next to other folder entries: \"/\" already holds them - keep one or the other. NOTHING was downloaded.";
                    return null;
                }
                // recursive counts only when its raw value is exactly true; a quoted "true" or a
                // missing key means not recursive.
                bool entryRecursive = AgentMcpServer.TopLevelRaw(obj, "recursive") == "true";
                string entryExcl = AgentMcpServer.ExtractJsonArrayForWr(obj, "exclude_globs");
                // All folders share one request and one filter, so glob, depth and excludes must
                // match the first folder exactly. The excludes are compared as ordered lists.
                if (entryGlob != (glob ?? "") || entryRecursive != recursive || NormArr(entryExcl) != NormArr(exclJson))
                {
                    err = "download_path: files[] entry #" + num + " is a folder with a different name_glob, recursive or exclude_globs than the first folder entry: the folders of ONE call are walked in one request with ONE filter. Give it the same ones, or download it in a call of its own. NOTHING was downloaded.";
                    return null;
                }
                string local = (AgentControlBridge.TopLevelStr(obj, "local_path") ?? "").Trim();
                // With no local_path, the entry saves into the folder's last name: "/assets/css"
                // gives "css".
                if (local == "") local = norm.Substring(norm.LastIndexOf('/') + 1);
                foreach (string[] have in folders)
                {
                    // Each new folder is checked against every folder accepted so far, the first
                    // one included, ignoring case, for three conflicts: the same folder, nesting,
                    // and a shared local path.
                    if (string.Equals(have[0], norm, StringComparison.OrdinalIgnoreCase))
                    {
                        err = "download_path: files[] entry #" + num + ": the folder " + norm + " is listed twice. NOTHING was downloaded.";
                        return null;
                    }
                    // The added slash keeps sibling names apart: "/a" and "/a/b" are nested, while
                    // "/a" and "/ab" are not.
                    if (norm.StartsWith(have[0] + "/", StringComparison.OrdinalIgnoreCase) || have[0].StartsWith(norm + "/", StringComparison.OrdinalIgnoreCase))
                    {
                        err = "download_path: files[] entry #" + num + ": the folder " + norm + " is inside " + have[0] + " or holds it - name only the outer one, with recursive:true. NOTHING was downloaded.";
                        return null;
                    }
                    if (string.Equals(have[1].Replace('\\', '/').Trim('/'), local.Replace('\\', '/').Trim('/'), StringComparison.OrdinalIgnoreCase))
                    {
                        err = "download_path: files[] entry #" + num + ": two folder entries would save into the same local_path '" + local + "' - give each its own local_path. NOTHING was downloaded.";
                        return null;
                    }
                }
                folders.Add(new string[] { norm, local });
            }
            return folders;
        }
        private static string NormArr(string arr)
        {
            // Turns an exclude list into one string for comparison by joining its items with
            // newlines. A missing or empty argument equals "[]". Order counts, so ["a","b"]
            // differs from ["b","a"]. JSON that is not a list gives "".
            List<object> list = MiniJson.Parse((arr ?? "").Trim() == "" ? "[]" : arr) as List<object>;
            List<string> items = new List<string>();
            if (list != null)
                foreach (object o in list) items.Add(Convert.ToString(o, CultureInfo.InvariantCulture));
            return string.Join("\n", items.ToArray());
        }
        internal static List<string[]> FolderPairsMulti(string fwd, List<string[]> folders, string glob, bool recursive, string grant, bool keep, out List<string[]> refused, out string info, HashSet<string> skip = null)
        {
            refused = new List<string[]>();
            info = null;
            Dictionary<string, object> r = MiniJson.ParseObject(fwd ?? "");
            object okv;
            if (r == null || !r.TryGetValue("ok", out okv) || !(okv is bool) || !(bool)okv) return null;
            Dictionary<string, object> data = MiniJson.Obj(r, "data") ?? r;
            List<object> results = MiniJson.Arr(data, "results");
            if (results == null) return null;
            List<string[]> good = new List<string[]>();
            HashSet<string> seenP = new HashSet<string>(StringComparer.Ordinal);
            int[] perFolder = new int[folders.Count];
            int filtered = 0;
            foreach (object o in results)
            {
                Dictionary<string, object> e = o as Dictionary<string, object>;
                if (e == null) continue;
                string p = MiniJson.Str(e, "path");
                if (p == "" || !seenP.Add(p)) continue;
                if (skip != null && skip.Contains(p)) continue;
                int idx = -1;
                // Because MoreFolders refuses nested folders, at most one folder prefix can
                // match a given path.
                for (int t = 0; t < folders.Count; t++)
                {
                    if (p.StartsWith(folders[t][0].TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase)) { idx = t; break; }
                }
                if (idx < 0) { filtered++; continue; }
                // The relative path starts after the folder with its trailing slash removed, plus
                // one for the separator.
                string rel = p.Substring(folders[idx][0].TrimEnd('/').Length + 1);
                if (rel == "") continue;
                if (!recursive && rel.IndexOf('/') >= 0) { filtered++; continue; }
                if (!NameGlobMatch(rel.Substring(rel.LastIndexOf('/') + 1), glob)) { filtered++; continue; }
                string local = (folders[idx][1] ?? "").TrimEnd('/', '\\') + "/" + rel;
                string clean;
                string why;
                if (!AgentIo.ConfineDownload(local, grant, keep, out clean, out why)) refused.Add(new string[] { p, "local_path " + local + ": " + why });
                else good.Add(new string[] { p, clean });
                // The count for each folder includes files that were refused as well as files that
                // were saved.
                perFolder[idx]++;
            }
            // The top-level "folder" key keeps the first folder, so this info has the same shape
            // as the one FolderPairs writes, plus the "folders" list.
            StringBuilder ii = new StringBuilder("{\"folder\":").Append(MiniJson.Q(folders[0][0])).Append(",\"folders\":[");
            for (int u = 0; u < folders.Count; u++)
            {
                if (u > 0) ii.Append(",");
                ii.Append("{\"folder\":").Append(MiniJson.Q(folders[u][0])).Append(",\"local_path\":").Append(MiniJson.Q(folders[u][1])).Append(",\"files_found\":").Append(perFolder[u]).Append("}");
            }
            ii.Append("],\"recursive\":").Append(recursive ? "true" : "false");
            if (!string.IsNullOrEmpty(glob)) ii.Append(",\"name_glob\":").Append(MiniJson.Q(glob));
            ii.Append(",\"files_found\":").Append(good.Count + refused.Count);
            if (filtered > 0) ii.Append(",\"filtered_here\":").Append(filtered);
            object trv;
            if (data.TryGetValue("expand_truncated", out trv) && trv is bool && (bool)trv) ii.Append(",\"walk_truncated\":true,\"walk_truncate_reason\":").Append(MiniJson.Q(MiniJson.Str(data, "expand_truncate_reason")));
            string nextc = MiniJson.Str(data, "continue_from");
            if (nextc != "") ii.Append(",\"continue_from\":").Append(MiniJson.Q(nextc)).Append(",\"continue_hint\":").Append(MiniJson.Q("INCOMPLETE: these folders have more files than one call takes (or the time ran out). Call download_path again with the SAME arguments - the same files[] with all its folder entries (and the files you named) - plus continue_from (the value here) at the top level, for the rest; repeat until an answer has no continue_from."));
            info = ii.Append("}").ToString();
            return good;
        }
        internal static HashSet<string> ResultPaths(string fwd)
        {
            // Collects every non-empty result path; an unparseable answer gives an empty set,
            // never null.
            HashSet<string> s = new HashSet<string>(StringComparer.Ordinal);
            Dictionary<string, object> r = MiniJson.ParseObject(fwd ?? "");
            if (r == null) return s;
            List<object> results = MiniJson.Arr(MiniJson.Obj(r, "data") ?? r, "results");
            if (results != null) foreach (object o in results) { Dictionary<string, object> e = o as Dictionary<string, object>; string p = e == null ? "" : MiniJson.Str(e, "path"); if (p != "") s.Add(p); }
            return s;
        }
        internal static string InfoWithNamedEarlier(string info, int n)
        {
            // Appends two keys before the final brace of info. Example: n 2 adds
            // "named_files_from_earlier_call":2 and a note. info is returned unchanged when n is
            // zero or less, or when it does not end with '}'.
            if (n <= 0 || string.IsNullOrEmpty(info) || !info.TrimEnd().EndsWith("}", StringComparison.Ordinal)) return info;
            string t = info.TrimEnd();
            return t.Substring(0, t.Length - 1) + ",\"named_files_from_earlier_call\":" + n.ToString()
                + ",\"named_files_note\":" + MiniJson.Q(n.ToString() + " of the files you named in files[] were taken by an earlier call of this continue_from chain: the server does not send them again, so this answer neither saves nor lists them (see that earlier answer).") + "}";
        }
        internal static string FolderEmpty(string info, string folder, string glob)
        {
            // Builds an ok answer with zero saved and an empty files list; a null info is written
            // as JSON null.
            return "{\"ok\":true,\"op\":\"DOWNLOAD_PATH\",\"saved\":0,\"requested\":0,\"folder_info\":" + (info ?? "null") + ",\"files\":[],\"note\":" + MiniJson.Q(
                "NO FILE was saved: folder " + folder + (string.IsNullOrEmpty(glob) ? " has no file" : " has no file matching name_glob \"" + glob + "\"") + " - or it does not exist (list_dir its parent folder to check). Nothing was written locally.") + "}";
        }
        // Conta i file della cartella di sessione (i file nascosti di GalsaTra esclusi) e ne raccoglie al piu' maxNames.
        internal static int SessionFiles(string dir, int maxNames, List<string> names)
        {
            // Counts the files in the whole tree, not only the top level. A missing or empty dir
            // gives 0.
            int n = 0;
            try {
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return 0;
                // Prefix used to turn full paths into names relative to dir; case is ignored when
                // matching it.
                string pre = dir.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories)) {
                    string leaf = Path.GetFileName(f);
                    // Hidden files whose name contains the agent's marker are skipped, so the
                    // agent's own files are never counted.
                    if (leaf.StartsWith(".", StringComparison.Ordinal) && leaf.IndexOf("galsatra", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    n++;
                    // Only the first maxNames names are kept, but counting goes on: 30 files with
                    // maxNames 5 return 30 with 5 names.
                    if (names != null && names.Count < maxNames) names.Add(f.StartsWith(pre, StringComparison.OrdinalIgnoreCase) ? f.Substring(pre.Length).Replace('\\', '/') : leaf);
                }
            } catch { }
            return n;
        }
        internal static string SessionFolderGoneText(int n, List<string> names, string dir)
        {
            // Returns null when no files were counted. The ", ..." suffix is added when there were
            // more files than names.
            if (n <= 0) return null;
            return "AGENT_IO: the " + n + " file(s) in this session's transfer folder " + dir + " were DELETED with the session (" + string.Join(", ", names ?? new List<string>()) + (names != null && n > names.Count ? ", ..." : "") + "). Next time, to keep files after finish_session: download_path with keep:true (saved in the root of agent_io, never deleted by GalsaTra), or out_file answers copied to the root before finishing.";
        }
        internal static string SessionFolderWillGoText(int n, string dir)
        {
            // Returns null when no files were counted, so callers can add the warning only when
            // there is one.
            if (n <= 0) return null;
            return "AGENT_IO: " + n + " file(s) are in this session's transfer folder " + dir + " and will be DELETED when the session ends (finish_session or expiry). Copy what you need to the root of agent_io first, or download it again with keep:true.";
        }
    }
}
