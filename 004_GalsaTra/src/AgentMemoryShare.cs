/*
 * Decides which Markdown notes in a Claude Code memory folder concern a given cloud project, packs
 * them into one JSON body with name, modification time and content, and turns the counts into a
 * status line for the agent. MemoryDir derives the folder from the client source and working
 * directory, and finds one only for the claude-code source. A note counts when its front matter
 * lists the project host under projects:, or, when it has no such key, when the tokens of its
 * name, description or first body line contain the project key as a contiguous run. Relevance is
 * checked before the size limits, so unrelated notes never use up the budget.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace GalsaTra {

// Copia nella memoria collettiva del progetto in cloud i file di auto-memory
// nativa di Claude Code che parlano di quel progetto, cosi' gli altri agenti la
// trovano all'apertura del progetto.
static class AgentMemoryShare {

    // Limiti: i file oltre i limiti si dichiarano come "skipped", mai troncati.
    internal const int MaxFiles = 300;
    /// <summary>
    /// 128 KiB, that is 131072 bytes per file.
    /// </summary>
    internal const int MaxFileBytes = 128 * 1024;
    /// <summary>
    /// 2 MiB, that is 2097152 bytes over all copied files, counted on the raw file bytes.
    /// </summary>
    internal const int MaxTotalBytes = 2 * 1024 * 1024;

    // Slug della cwd usato da Claude Code per la cartella del progetto: ogni
    // carattere non alfanumerico ASCII diventa '-'.
    internal static string ClaudeSlug(string cwd) {
        // Example: "C:\work\my.site" becomes "C--work-my-site"; each character is replaced one for
        // one, so the length is unchanged.
        return Regex.Replace(cwd ?? "", "[^A-Za-z0-9]", "-");
    }

    // Sorgente dedotta da initialize.clientInfo.name dell'harness.
    internal static string SourceOf(string clientName) {
        // "claude" is tested first, so a client name containing both words gives claude-code.
        string s = (clientName ?? "").ToLowerInvariant();
        if (s.IndexOf("claude", StringComparison.Ordinal) >= 0) return "claude-code";
        if (s.IndexOf("codex", StringComparison.Ordinal) >= 0) return "codex";
        return "other";
    }

    // Cartella memory di Claude Code: <config>/projects/<slug>/memory; null per gli altri client.
    internal static string MemoryDir(string source, string cwd, string claudeConfigDir, string userProfile) {
        // An explicit config folder wins; otherwise the .claude folder in the user profile is
        // used, and with neither the result is null.
        if (source != "claude-code" || String.IsNullOrEmpty(cwd)) return null;
        string root = !String.IsNullOrEmpty(claudeConfigDir) ? claudeConfigDir
            : (String.IsNullOrEmpty(userProfile) ? null : Path.Combine(userProfile, ".claude"));
        if (root == null) return null;
        return Path.Combine(Path.Combine(Path.Combine(root, "projects"), ClaudeSlug(cwd)), "memory");
    }

    // GALSATRA_AGENT_MEMORY_SHARE=0 oppure agent-memory.off nella cartella dati
    // di GalsaTra: interruttore immediato. Un errore di lettura non disattiva.
    internal static bool Disabled(string galsaTraDir) {
        // Only the exact value "0" disables; any other value, or no variable, falls through to the
        // marker-file check.
        if (Environment.GetEnvironmentVariable("GALSATRA_AGENT_MEMORY_SHARE") == "0") return true;
        try {
            return !String.IsNullOrEmpty(galsaTraDir)
                && File.Exists(Path.Combine(galsaTraDir, "agent-memory.off"));
        } catch { return false; }
    }

    // Token alfanumerici ASCII, in minuscolo.
    internal static List<string> Tokens(string? value) {
        // Only A–Z are lowered by adding 32; every other character, including non-ASCII letters,
        // acts as a separator. Example: "My-Site.com" gives ["my", "site", "com"], and an empty or
        // null input gives an empty list.
        List<string> values = new List<string>();
        StringBuilder current = new StringBuilder();
        string s = value ?? "";
        for (int i = 0; i < s.Length; i++) {
            char ch = s[i];
            char lower = unchecked(ch >= 'A' && ch <= 'Z') ? (char)(ch + 32) : ch;
            bool letters = (lower >= 'a' && lower <= 'z');
            bool digits = (lower >= '0' && lower <= '9');
            if (letters || digits) current.Append(lower);
            else if (current.Length > 0) { values.Add(current.ToString()); current.Clear(); }
        }
        if (current.Length > 0) values.Add(current.ToString());
        return values;
    }

    /// <summary>
    /// Lowers only ASCII A–Z and keeps every other character unchanged, so the result does not
    /// depend on the current culture.
    /// </summary>
    private static string AsciiLower(string? text)
    {
        StringBuilder t = new StringBuilder();
        string s = text ?? "";
        for (int i = 0; i < s.Length; i++) {
            char ch = s[i];
            t.Append(unchecked(ch >= 'A' && ch <= 'Z') ? (char)(ch + 32) : ch);
        }
        return t.ToString();
    }

    // Host del progetto: minuscolo, senza schema, percorso, "www." e punto finale.
    internal static string ProjectHost(string? site) {
        string value = "";
        if (site != null) {
            value = AsciiLower(site.Trim(PhpTrim));
        }
        value = Regex.Replace(value, "^[a-z][a-z0-9+.\\-]*://", "");
        int slash = value.IndexOf('/');
        if (slash >= 0) { value = value.Substring(0, slash); }
        if (value.StartsWith("www.", StringComparison.Ordinal)) { value = value.Substring(4); }
        return value.TrimEnd('.');
    }

    // Chiave del progetto: i token del primo label dell'host (o dell'host intero se
    // il primo label e' piu' corto di 4); nessuna chiave per host vuoti o prj_*.
    internal static List<string> ProjectKey(string site)
    {
        // Examples: "shop.example.org" gives ["shop"]; "my-blog.net" gives ["my", "blog"];
        // "abc.net" has a first label shorter than 4, so it gives ["abc", "net"]; hosts such as
        // prj_ab12 give no key.
        string host = ProjectHost(site);
        if (host.Length == 0 || Regex.IsMatch(host, "^prj_[a-z0-9]+$")) return new List<string>();
        int dot = host.IndexOf('.');
        if (dot >= 0) {
            string first = host.Substring(0, dot);
            if (first.Length >= 4) return Tokens(first);
            return Tokens(host);
        }
        List<string> tokens = Tokens(host);
        // With no dot, only the first token is kept, and only if it has at least 4 characters:
        // "localhost" gives ["localhost"], while "my-site" gives nothing because "my" is too
        // short.
        if (tokens.Count <= 0 || tokens[0].Length < 4) return new List<string>();
        return new List<string> { tokens[0] };
    }

    // true se needle compare come sequenza contigua di token in haystack.
    private static bool HasSeq(List<string>? haystack, List<string>? needle)
    {
        // An empty or null needle always gives false, so a project without a key never matches.
        // Example: ["my", "blog", "notes"] contains ["my", "blog"] but not ["blog", "my"].
        int k = needle?.Count ?? 0;
        List<string> h = haystack ?? new List<string>();
        if (k == 0) return false;
        for (int i = 0; i + k <= (h?.Count ?? 0); i++) {
            bool match = k > 0;
            for (int j = 0; j < k && match; j++) {
                match = h![i + j] == needle![j];
            }
            if (match) return true;
        }
        return false;
    }

    // Separa il front matter (--- ... ---), il suo campo name e il corpo.
    private static void SplitFront(string pref, out string front, out string name, out string body)
    {
        // Without a leading front matter block, the whole text is the body and front and name are
        // empty; otherwise the body starts right after the closing --- line.
        Match m = FrontRx.Match(pref);
        if (!m.Success) {
            front = "";
            name = "";
            body = pref;
            return;
        }
        front = m.Groups[1].Value;
        Match nm = Regex.Match(front, "^name:\\s*(.+)$", RegexOptions.Multiline);
        // Surrounding spaces, tabs and single or double quotes are removed from the name value.
        name = nm.Success ? nm.Groups[1].Value.Trim(new char[] { ' ', '\t', '"', '\'' }) : "";
        body = pref.Substring(m.Length);
    }

    private static string[] Lines(string? text)
    {
        // Splits on LF or CRLF, so files with either line ending give the same lines.
        return Regex.Split(text ?? "", "\\r?\\n");
    }

    // Progetti dichiarati nel front matter sotto projects: (inline o come elenco);
    // null se la chiave manca.
    internal static List<string>? DeclaredProjects(string front)
    {
        // Only the first projects: line counts, and leading indentation is allowed. Inline
        // example: "projects: [a.com, 'b.org']" gives ["a.com", "b.org"].
        string[] lines = Lines(front);
        for (int i = 0; i < lines.Length; i++) {
            Match key = Regex.Match(lines[i], "^[ \\t]*projects:[ \\t]*(.*)$");
            if (!key.Success) continue;
            string inline = key.Groups[1].Value.Trim(PhpTrim);
            List<string> comment_text = new List<string>();
            if (inline.Length > 0) {
                foreach (string chunk in Regex.Split(inline, "[ \t,\\[\\]\"']+")) {
                    if (chunk.Length > 0) comment_text.Add(chunk);
                }
                return comment_text;
            }
            // With nothing after the colon, the following "- item" lines are collected up to the
            // first line that is not an item, each keeping only its first run without whitespace
            // and without quotes. A key with no items yields an empty list, not null.
            for (int j = i + 1; j < lines.Length; j++) {
                Match item = Regex.Match(lines[j], "^[ \\t]*-[ \\t]*([^ \\t]+)");
                if (!item.Success) break;
                comment_text.Add(item.Groups[1].Value.Trim(new char[] { '"', '\'' }));
            }
            return comment_text;
        }
        return null;
    }

    // Identita' del file: nome senza .md, name del front matter e description
    // (o, in mancanza, la prima riga non vuota del corpo).
    internal static string Identity(string file, string? text)
    {
        string t = text ?? "";
        // A leading byte order mark is dropped so the front matter regex can match at the start.
        if (t.Length > 0 && t[0] == '\uFEFF') t = t.Substring(1);
        string front, name, body;
        SplitFront(t, out front, out name, out body);
        List<string> tokens = new List<string>();
        // Example: "deploy-notes.md" with description "Steps for shop.example.org" gives
        // "deploy-notes Steps for shop.example.org", plus the front matter name in between when
        // there is one.
        tokens.Add(Regex.Replace(file ?? "", "\\.md$", "", RegexOptions.IgnoreCase));
        if (name.Length > 0) tokens.Add(name);
        string description = "";
        if (front.Length > 0) {
            Match d = Regex.Match(front, "^[ \\t]*description:[ \\t]*(.+)$", RegexOptions.Multiline);
            if (d.Success) {
                description = d.Groups[1].Value.Trim(new char[] { ' ', '\t', '"', '\'' });
            }
        }
        if (description.Length > 0) {
            tokens.Add(description);
            return String.Join(" ", tokens);
        }
        // With no description, the first non-blank body line stands in; with neither, the identity
        // is the file name and the name.
        foreach (string line in Lines(body)) {
            if (line.Trim(PhpTrim).Length == 0) continue;
            tokens.Add(line.Trim(PhpTrim));
            break;
        }
        return String.Join(" ", tokens);
    }

    // Un file parla del progetto se lo elenca sotto projects:, oppure (senza
    // projects:) se la sua identita' contiene la chiave del progetto. MEMORY.md mai.
    internal static bool AboutProject(string file, string? text, string site)
    {
        // The MEMORY.md index is excluded whatever it contains.
        if (string.Equals(file, "MEMORY.md", StringComparison.OrdinalIgnoreCase)) return false;
        string t = text ?? "";
        if (t.Length > 0 && t[0] == '\uFEFF') t = t.Substring(1);
        string front, name, body;
        SplitFront(t, out front, out name, out body);
        List<string>? declared = front.Length > 0 ? DeclaredProjects(front) : null;
        if (declared != null) {
            string host = ProjectHost(site);
            if (host.Length == 0) return false;
            foreach (string value in declared) {
                if (ProjectHost(value) == host) return true;
            }
            return false;
        }
        // Keyword fallback: the project key must appear as a contiguous token run in the tokenized
        // identity.
        return HasSeq(Tokens(Identity(file, t)), ProjectKey(site));
    }

    private static string Q(string s)
    {
        StringBuilder r = new StringBuilder("\"");
        string t = s ?? "";
        for (int i = 0; i < t.Length; i++) {
            char c = t[i];
            switch (c) {
                case '"': r.Append("\\\""); break;
                case '\\': r.Append("\\\\"); break;
                case '\n': r.Append("\\n"); break;
                case '\r': r.Append("\\r"); break;
                case '\t': r.Append("\\t"); break;
                default:
                    if (c < 0x20) r.Append("\\u").Append(((int)c).ToString("x4"));
                    else r.Append(c);
                    break;
            }
        }
        return r.Append('"').ToString();
    }

    // Corpo JSON con i file *.md della cartella memory che parlano del progetto,
    // in ordine di nome; conta i copiati, gli esclusi per limiti e quelli non pertinenti.
    internal static string BuildBody(string grantId, string source, string dir, string runtime, string project,
        out int files, out int skipped, out int notAbout)
    {
        files = 0;
        skipped = 0;
        notAbout = 0;
        // scope is the name of the folder above dir, so for .../projects/<slug>/memory it is the
        // slug. TrimEnd stops a trailing separator from turning it into the memory folder itself.
        StringBuilder B = new StringBuilder("{\"grant_id\":").Append(Q(grantId))
            .Append(",\"source\":").Append(Q(source))
            .Append(",\"scope\":").Append(Q(Path.GetFileName(Path.GetDirectoryName(dir.TrimEnd('\\', '/')) ?? "")))
            .Append(",\"runtime\":").Append(Q(runtime))
            .Append(",\"files\":[");
        string[] paths = Directory.GetFiles(dir, "*.md", SearchOption.TopDirectoryOnly);
        // Sorting gives the same file order on every run whatever order the file system returns.
        Array.Sort<string>(paths, StringComparer.OrdinalIgnoreCase);
        long total = 0;
        bool firstFile = true;
        foreach (string p in paths) {
            string name = Path.GetFileName(p);
            if (string.Equals(name, "MEMORY.md", StringComparison.OrdinalIgnoreCase)) {
                // Indice della memoria: non si copia.
                notAbout++;
                continue;
            }
            byte[] o;
            try { o = File.ReadAllBytes(p); }
            catch { skipped++; continue; }
            string text;
            // The decoder is built to throw on invalid bytes, so such a file is counted as skipped
            // instead of being sent with replacement characters.
            try { text = new UTF8Encoding(false, true).GetString(o); }
            catch { skipped++; continue; }      // UTF-8 non valido
            if (text.Length > 0 && text[0] == '\uFEFF') text = text.Substring(1);
            if (!AboutProject(name, text, project)) {
                notAbout++;
                continue;
            }
            // Size limits apply only to relevant files, and a skipped file adds nothing to total.
            // Example: sixteen files of exactly 131072 bytes fill 2097152 bytes and all fit; a
            // seventeenth is skipped, but a later empty file would still fit.
            if (files >= MaxFiles || o.Length > MaxFileBytes || total + o.Length > MaxTotalBytes) {
                skipped++;
                continue;
            }
            total += o.Length;
            // Last write time in UTC, to the second, formatted the same way whatever the machine
            // culture.
            string mtime = File.GetLastWriteTimeUtc(p).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'",
                CultureInfo.InvariantCulture);
            if (!firstFile) B.Append(',');
            firstFile = false;
            B.Append("{\"name\":").Append(Q(name))
                .Append(",\"mtime_utc\":").Append(Q(mtime))
                .Append(",\"content\":").Append(Q(text))
                .Append('}');
            files++;
        }
        return B.Append("]}").ToString();
    }

    // Riga di esito per l'agente; null quando non c'e' nulla da dire.
    internal static string AnswerLine(int files, int skipped, int notAbout, bool ok, string reason)
    {
        // A given reason takes precedence over the failure flag, and both take precedence over the
        // counts.
        if (reason != null) return "AGENT MEMORY: not copied to the project (" + reason + ").";
        if (!ok) return "AGENT MEMORY: the copy of your memory to the project failed this time; it is retried at your next finish_session.";
        string empty = (notAbout > 0) ? " " + notAbout + " memory file" + (notAbout == 1 ? " is" : "s are") + " not about this project (the MEMORY.md index included) and stayed on this PC: GalsaTra copies only the files whose name or description names the project, or whose header lists it under projects:." : "";
        // With nothing copied and nothing excluded the result is null, so files left out only by
        // the size limits produce no line.
        if (files == 0) return notAbout <= 0 ? null : "AGENT MEMORY: nothing copied to this project's collective memory." + empty;
        // Example: files 2, skipped 1, notAbout 1 gives "...2 memory files about this project
        // copied...; 1 left out by the size limits. 1 memory file is not about this project...".
        return "AGENT MEMORY: " + files + " memory file" + (files == 1 ? "" : "s") + " about this project copied to its collective memory " +
            "(Context tab; other agents receive it at open_project)" +
            (skipped > 0 ? "; " + skipped + " left out by the size limits" : "") + "." + empty;
    }

    // Caratteri rimossi da trim() di PHP.
    private static readonly char[] PhpTrim = new char[] { ' ', '\t', '\n', '\r', '\0', '\x0B' };

    // Front matter YAML in testa al file.
    private static readonly Regex FrontRx = new Regex(
        "\\A---\\r?\\n(.*?)\\r?\\n---\\r?\\n?",
        RegexOptions.Singleline);
}
}
