/*
 * Sorts a workload's command lines into one recipe id. Classify passes each line through Words and
 * Collect, which yield Command records with shell wrappers unwrapped and inline scripts split
 * again, then asks RuleOf for each command's recipe. When several commands match, the recipe
 * listed earliest in Ordered wins. When nothing matches, the commands, root family and tree
 * families become a Signature string of family names and whitelisted switches, and its SHA-256 hex
 * is returned as the hash. All state is read-only static tables, so the calls need no particular
 * order.
 */
using System.Security.Cryptography;
using System.Text;

namespace GalsaTra.App.Services.Workload;

/// <summary>
/// The Armour recipe dictionary. Pure string work: shell lines are split with a tokenizer that knows
/// quoting, then each chain link is classified. Never touches the OS.
/// </summary>
internal static class WorkloadRecipes
{
    /// <summary>
    /// Priority order for Classify, where a lower index wins. A live suite therefore outranks a git
    /// or curl call in the same workload, and any recipe missing from this array ranks last.
    /// </summary>
    public static readonly string[] Ordered =
    [
        "SERVER_LIVE_SUITE",
        "SERVER_LOCAL_PROOF",
        "STATIC_PHP_LINT",
        "CLIENT_TEST_SUITE",
        "CLIENT_BUILD",
        "GIT_OPERATION",
        "HTTP_REQUEST",
        "TEXT_SEARCH",
        "FILE_LISTING",
    ];

    /// <summary>PHP suites that talk to a host. These stay SERVER_LIVE_SUITE even with a prova_ file argument.</summary>
    static readonly HashSet<string> LiveSuites = new(StringComparer.Ordinal)
    {
        "auth_contract_prove",
        "write_safety_prove",
        "p0_e2e",
        "run_suites",
    };

    /// <summary>
    /// Compared against a command's extension-stripped family, so 'bash.exe' and '/bin/sh' both
    /// count as wrappers.
    /// </summary>
    static readonly HashSet<string> Shells =
        new(StringComparer.Ordinal) { "bash", "sh", "zsh", "dash", "cmd", "powershell", "pwsh" };

    /// <summary>
    /// Matched case-insensitively, so '-command' and '/C' also hand the following word to a new
    /// shell parse.
    /// </summary>
    static readonly HashSet<string> CommandSwitches =
        new(StringComparer.OrdinalIgnoreCase) { "-c", "-lc", "-ic", "-Command", "-cmd", "/c", "/k", "/s" };

    /// <summary>Switch spellings that are safe to fold into a signature (closed POSIX/GNU + PowerShell list).</summary>
    static readonly HashSet<string> SignatureSwitches = new(StringComparer.OrdinalIgnoreCase)
    {
        "-c","-lc","-l","-i","-e","-x","-n","-r","-v","-q","-f","-a","-p","-m","-o","-s","-t","-u","-w","-y","-h",
        "--help","--version","--quiet","--verbose","--force","--all","--json","--yes","--dry-run","--no-pager","--recursive",
        "-NoProfile","-NonInteractive","-ExecutionPolicy","-Command","-File","-EncodedCommand","/c","/k","/s","/q",
    };

    /// <summary>
    /// Last resort in RuleOf, looked up by the full lower-cased base name with its extension kept.
    /// </summary>
    static readonly Dictionary<string, string> Cmdlets =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["invoke-webrequest"] = "HTTP_REQUEST",
            ["iwr"] = "HTTP_REQUEST",
            ["invoke-restmethod"] = "HTTP_REQUEST",
            ["irm"] = "HTTP_REQUEST",
            ["select-string"] = "TEXT_SEARCH",
            ["sls"] = "TEXT_SEARCH",
            ["get-childitem"] = "FILE_LISTING",
            ["gci"] = "FILE_LISTING",
        };

    /// <summary>
    /// Words that only introduce another command. In command position Collect skips them, so 'sudo
    /// git pull' yields git and 'if grep x f' yields grep.
    /// </summary>
    static readonly HashSet<string> Prefixes = new(StringComparer.Ordinal)
    {
        "time", "env", "nohup", "exec", "command", "sudo", "xargs", "nice", "timeout",
        "do", "then", "else", "elif", "if", "while", "until", "!",
    };

    /// <summary>
    /// LooksLikeLine uses these to reject a quoted path that merely contains a space.
    /// </summary>
    static readonly string[] ExeExts = [".exe", ".cmd", ".bat", ".com", ".ps1", ".sh", ".py", ".php"];

    // ---------------------------------------------------------------- names

    /// <summary>Last path segment of a word, lower-cased.</summary>
    static string BaseName(string? word)
    {
        if (string.IsNullOrEmpty(word)) return "";
        var trimmed = word.Trim();
        // Both separators are tried so Windows and POSIX paths work, e.g. 'C:\Tools/Git.EXE' cuts
        // at the later slash and gives 'git.exe'.
        int cut = Math.Max(trimmed.LastIndexOf('\\'), trimmed.LastIndexOf('/'));
        if (cut >= 0) trimmed = trimmed.Substring(cut + 1);
        return trimmed.ToLowerInvariant();
    }

    static string StripExt(string baseName)
    {
        int dot = baseName.LastIndexOf('.');
        // A dot at index 0 is kept, so '.bashrc' stays whole, while 'git.exe' gives 'git' and
        // 'a.b.c' gives 'a.b'.
        return dot <= 0 ? baseName : baseName.Substring(0, dot);
    }

    // ---------------------------------------------------------------- tokenizer

    /// <summary>
    /// Words of a shell line. Quoted segments keep their spaces; quotes are stripped.
    /// Operators stand alone as words. Best effort — never throws.
    /// </summary>
    internal static List<KeyValuePair<string, bool>> Words(string? line)
    {
        // Each entry pairs the word text with whether any part of it was quoted; Collect relies on
        // that flag to tell scripts from plain words and real operators from quoted ones.
        var r    = new List<KeyValuePair<string, bool>>();
        var cur  = new StringBuilder();
        // quote holds the open quote character, or '\0' outside quotes. any marks that the word
        // has content, so an empty "" still produces an empty quoted word.
        char quote = '\0';
        bool quoted = false, any = false;
        if (string.IsNullOrEmpty(line)) return r;

        void Flush()
        {
            if (any) r.Add(new KeyValuePair<string, bool>(cur.ToString(), quoted));
            cur.Clear();
            any    = false;
            quoted = false;
        }

        for (int i = 0; i < line.Length; i++)
        {
            char ch = line[i];
            if (quote != '\0')
            {
                // A closing quote ends the quoted run but not the word, so a"b c"d gives the
                // single word 'ab cd'.
                if (ch == quote) { quote = '\0'; continue; }
                // Only \" and \\ are escapes, and only inside double quotes; in single quotes a
                // backslash is literal.
                if (ch == '\\' && quote == '"' && i + 1 < line.Length && (line[i + 1] == '"' || line[i + 1] == '\\'))
                {
                    cur.Append(line[++i]);
                    continue;
                }
                cur.Append(ch);
                any = true;
                continue;
            }

            if (ch is '"' or '\'') { quote = ch; quoted = true; any = true; continue; }
            // Newlines are excluded here so they reach the switch below and become ';' separators.
            if (char.IsWhiteSpace(ch) && ch is not ('\n' or '\r'))
            {
                Flush();
                continue;
            }

            switch (ch)
            {
                case ';':
                case '|':
                case '&':
                case '\n':
                case '\r':
                case '(':
                case ')':
                case '`':
                case '{':
                case '}':
                {
                    Flush();
                    var op = ch.ToString();
                    // A doubled & or | becomes '&&' or '||'; '&&&' gives '&&' then '&'.
                    if (ch is '&' or '|' && i + 1 < line.Length && line[i + 1] == ch)
                    {
                        op += ch;
                        i++;
                    }
                    // CR and LF each become ';', so "a\r\nb" gives a, ';', ';', b.
                    if (ch is '\r' or '\n') op = ";";
                    r.Add(new KeyValuePair<string, bool>(op, false));
                    continue;
                }
                // '$(' becomes a ';' and its '(' is consumed, so 'echo $(git log)' gives echo,
                // ';', git, log, ')' and git is seen as a command.
                case '$' when i + 1 < line.Length && line[i + 1] == '(':
                    Flush();
                    r.Add(new KeyValuePair<string, bool>(";", false));
                    i++;
                    continue;
            }

            // Anything else, including a lone '$' and redirection characters, stays part of the
            // current word.
            cur.Append(ch);
            any = true;
        }
        Flush();
        return r;
    }

    /// <summary>
    /// Only unquoted words count, so a quoted ';' stays an ordinary argument.
    /// </summary>
    static bool IsOperator(KeyValuePair<string, bool> w) => !w.Value && w.Key is
        ";" or "|" or "&" or "&&" or "||" or "(" or ")" or "`" or "{" or "}";

    /// <summary>Conservative: only treat a quoted word as a shell script when it reads like one.</summary>
    static bool LooksLikeLine(string s)
    {
        if (string.IsNullOrEmpty(s)) return false;
        // An operator character makes the text a script even without spaces, e.g. 'a;b'.
        if (s.IndexOfAny([';', '|', '&', '\n']) >= 0) return true;
        if (s.IndexOfAny([' ', '\t']) < 0) return false;
        // A single path or executable name is not a line we should split.
        var lower = s.Trim().ToLowerInvariant();
        // For example, 'C:\Program Files\app.exe' has a space but ends in .exe, so it is not
        // split.
        foreach (var ext in ExeExts)
            if (lower.EndsWith(ext, StringComparison.Ordinal)) return false;
        return true;
    }

    /// <summary>
    /// Any word starting with '-' counts, plus a '/' word of at most three characters with no
    /// further slash: '/c' and '/k' count, '/usr' and '/a/b' do not.
    /// </summary>
    static bool IsSwitch(string a) =>
        !string.IsNullOrEmpty(a) && (a[0] == '-' || a[0] == '/' && a.Length <= 3 && a.IndexOf('/', 1) < 0);

    // ---------------------------------------------------------------- chain walk

    internal sealed class Command
    {
        /// <summary>
        /// NameLower is the lower-cased base name with its extension, and Family is the same name
        /// without it. Args keeps every later word as written, minus quote marks.
        /// </summary>
        public string Family     = "";
        public string NameLower  = "";
        public readonly List<string> Args = [];
    }

    /// <summary>
    /// Every command in the chain. Wrappers are unwrapped and their inline scripts are split again.
    /// Depth- and size-bounded so a hostile command line cannot stall decoration.
    /// </summary>
    internal static List<Command> Commands(string? line)
    {
        // Every command found, nested ones included, lands in this one list in the order Collect
        // reaches them.
        var outc = new List<Command>();
        Collect(line, 0, outc);
        return outc;
    }

    static void Collect(string? line, int depth, List<Command> into)
    {
        // Stops past nesting depth 4, or once more than 64 commands are collected; the count is
        // checked when each call begins.
        if (depth > 4 || string.IsNullOrWhiteSpace(line) || into.Count > 64) return;
        var words = Words(line);

        Command? cur = null;
        for (int i = 0; i < words.Count; i++)
        {
            var w = words[i];

            // An operator ends the current command, so the next word is back in command position.
            if (IsOperator(w)) { cur = null; continue; }

            if (cur is null)
            {
                var k = w.Key;
                // A word in command position becomes the command unless it is an assignment such
                // as 'FOO=1' or 'FOO="1"' (not a quoted script, an '=' after the first character,
                // no leading '-', no slash or backslash). Such assignments fall through and the
                // next word is tried.
                if ((w.Value && LooksLikeLine(k)) || k.IndexOf('=') <= 0 || k.StartsWith('-') || k.IndexOf('/') >= 0 || k.IndexOf('\\') >= 0)
                {
                    var nm = BaseName(k);
                    if (Prefixes.Contains(StripExt(nm))) continue;              // 'env X=1', 'time', ...
                    // A quoted script in command position, such as "'git pull; ls'", is parsed one
                    // level deeper and never becomes a command itself.
                    if (w.Value && LooksLikeLine(k)) { Collect(k, depth + 1, into); continue; }

                    cur = new Command { NameLower = nm, Family = StripExt(nm) };
                    into.Add(cur);
                }
                continue;
            }

            cur.Args.Add(w.Key);

            // Re-tokenize what a shell wrapper will execute again.
            if (Shells.Contains(cur.Family) && CommandSwitches.Contains(w.Key))
            {
                // For example, in bash -c "git pull && ls", the -c switch lands in bash's Args,
                // and git and ls are added as commands after bash.
                int j = i + 1;
                // 'pwsh -NoProfile -Command <script>' keeps its own switches before the script.
                while (j < words.Count && !words[j].Value && !IsOperator(words[j]) && IsSwitch(words[j].Key))
                {
                    // Switches before the script stay arguments of the wrapper. A quoted word or
                    // an operator stops the scan.
                    cur.Args.Add(words[j].Key);
                    j++;
                }
                // No script follows. The loop resumes at the stopping word, so an operator there
                // still resets cur.
                if (j >= words.Count || IsOperator(words[j])) { i = j - 1; continue; }

                // A quoted script for anything but cmd is split on its own and the walk continues
                // after it, so bash -c "ls" ; git status still sees git.
                if (words[j].Value && !string.Equals(cur.Family, "cmd", StringComparison.Ordinal))
                {
                    Collect(words[j].Key, depth + 1, into);
                    i = j;
                    continue;
                }
                // Unquoted script or a cmd chain: splice the remainder back into one definition.
                var rest = new StringBuilder();
                // Everything left, operators included, is rejoined with spaces (quoted words get
                // double quotes back) and parsed one level deeper, e.g. 'cmd /c dir & git status'
                // yields dir and git. The return follows because no words remain.
                for (int x = j; x < words.Count; x++)
                {
                    if (rest.Length > 0) rest.Append(' ');
                    rest.Append(words[x].Value ? "\"" + words[x].Key + "\"" : words[x].Key);
                }
                Collect(rest.ToString(), depth + 1, into);
                return;
            }
        }
    }

    // ---------------------------------------------------------------- classification

    internal static string? RuleOf(Command c)
    {
        // Checks run from the highest recipe down, so within one command the first hit is also the
        // highest-ranked one.
        if (c is null) return null;
        var family = c.Family;

        // Suite names can ride on any word (php tools/tests/prova_...\run-suites.php).
        var names = new List<string>();
        // Names are the command's base name plus the base name of every non-switch argument, so
        // 'php tools/run_suites.php' offers 'run_suites.php'.
        if (!string.IsNullOrEmpty(c.NameLower)) names.Add(c.NameLower);
        foreach (var a in c.Args)
            if (!IsSwitch(a)) names.Add(BaseName(a));

        // Live suites are checked first, so they win even when a prova_ file is also an argument.
        foreach (var n in names)
            if (LiveSuites.Contains(StripExt(n))) return "SERVER_LIVE_SUITE";

        // A prova_*.php argument is checked before '-l', so 'php -l prova_x.php' gives
        // SERVER_LOCAL_PROOF, not STATIC_PHP_LINT.
        if (family == "php")
        {
            foreach (var a in c.Args)
            {
                var ba = BaseName(a);
                if (ba.StartsWith("prova_", StringComparison.Ordinal) && ba.EndsWith(".php", StringComparison.Ordinal))
                    return "SERVER_LOCAL_PROOF";
            }
            foreach (var a in c.Args)
                if (a == "-l") return "STATIC_PHP_LINT";
        }

        // Script names are matched exactly, extension included.
        foreach (var n in names)
            if (n == "run-tests.ps1") return "CLIENT_TEST_SUITE";

        // 'dotnet test' is checked before the build scripts, matching the order in Ordered.
        if (family == "dotnet" && FirstVerb(c) == "test") return "CLIENT_TEST_SUITE";

        foreach (var n in names)
            if (n is "build-app-win.ps1" or "build-net.ps1") return "CLIENT_BUILD";

        if (family == "dotnet")
        {
            var v = FirstVerb(c);
            if (v is "build" or "publish") return "CLIENT_BUILD";
        }

        if (family == "git") return "GIT_OPERATION";
        if (family is "curl" or "wget") return "HTTP_REQUEST";
        if (family is "grep" or "egrep" or "fgrep" or "rg" or "findstr") return "TEXT_SEARCH";
        if (family is "ls" or "dir" or "find" or "tree" or "fd") return "FILE_LISTING";

        // Hence 'iwr' matches but 'iwr.exe' does not.
        return Cmdlets.TryGetValue(c.NameLower, out var cmdlet) ? cmdlet : null;
    }

    /// <summary>
    /// Takes the first argument not starting with '-', lower-cased. 'dotnet test --no-build' gives
    /// 'test', and a command with no such argument gives an empty string.
    /// </summary>
    static string FirstVerb(Command c)
    {
        foreach (var a in c.Args)
            if (!a.StartsWith('-')) return a.ToLowerInvariant();
        return "";
    }

    static int Priority(string recipe)
    {
        var i = Array.IndexOf(Ordered, recipe);
        return i < 0 ? int.MaxValue : i;
    }

    /// <summary>
    /// Classify strictly: empty / unclassified lines fall to <c>UNKNOWN</c>. Never guesses, never
    /// throws, and never re-reads files.
    /// </summary>
    public static RecipeMatch Classify(IList<string>? commandLines,
                                       string? rootFamily,
                                       IEnumerable<string>? treeFamilies)
    {
        // Because the comparison is strict, equal-priority matches keep the first one found.
        string? winner = null;
        var all = new List<Command>();

        if (commandLines is not null)
        {
            foreach (var line in commandLines)
            {
                if (string.IsNullOrEmpty(line)) continue;
                var cmds = Commands(line);
                // Every command is kept even after a match, since Signature needs them when
                // nothing matches.
                all.AddRange(cmds);

                foreach (var c in cmds)
                {
                    var rule = RuleOf(c);
                    if (rule is null) continue;
                    if (winner is null || Priority(rule) < Priority(winner)) winner = rule;
                }
            }
        }

        if (winner is not null) return new RecipeMatch { RecipeId = winner };

        // The UNKNOWN result carries only the hash of the signature.
        var sig = Signature(rootFamily, all, treeFamilies);
        return new RecipeMatch { RecipeId = "UNKNOWN", UnknownSignatureHash = SignatureHash(sig) };
    }

    /// <summary>
    /// Pseudonymous shape of an unrecognized workload. Family names and a closed whitelist of switch
    /// spellings only — never a path, a quoted argument or a command line.
    /// </summary>
    internal static string Signature(string? rootFamily, List<Command>? cmds, IEnumerable<string>? treeFamilies)
    {
        // Fields always appear in one fixed order with '|' separators, so equal shapes give equal
        // strings and equal hashes.
        var sb = new StringBuilder("wo.sig.v1");
        var root = Wo.Family(rootFamily);
        sb.Append("|root=").Append(root);
        // The root name is repeated under wrap only when it is one of Shells.
        sb.Append("|wrap=").Append(Shells.Contains(root) ? root : "-");

        var cmdNames = new List<string>();
        var switches = new SortedSet<string>(StringComparer.Ordinal);
        if (cmds is not null)
            foreach (var c in cmds)
            {
                var fam = Wo.Family(c.NameLower);
                // Command names stay in first-seen order, deduplicated and capped at 16. Switches
                // go into a sorted, lower-cased set, so '-Command' and '-command' add the same
                // entry and switch order never changes the signature.
                if (!cmdNames.Contains(fam) && cmdNames.Count < 16) cmdNames.Add(fam);
                foreach (var a in c.Args)
                    if (SignatureSwitches.Contains(a)) switches.Add(a.ToLowerInvariant());
            }
        sb.Append("|cmds=").Append(string.Join(",", cmdNames));
        sb.Append("|sw=").Append(string.Join(",", switches));

        // Tree families are sorted and deduplicated; the loop stops once 16 distinct entries
        // exist.
        var tree = new SortedSet<string>(StringComparer.Ordinal);
        if (treeFamilies is not null)
            foreach (var f in treeFamilies)
            {
                tree.Add(Wo.Family(f));
                if (tree.Count >= 16) break;
            }
        sb.Append("|tree=").Append(string.Join(",", tree));
        return sb.ToString();
    }

    /// <summary>
    /// Produces SHA-256 over the UTF-8 bytes as 64 lower-case hex characters; a null signature is
    /// hashed as an empty string.
    /// </summary>
    internal static string SignatureHash(string signature)
    {
        using var sha = SHA256.Create();
        var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(signature ?? ""));
        var sb = new StringBuilder(64);
        foreach (var b in bytes) sb.Append(b.ToString("x2"));
        return sb.ToString();
    }

    /// <summary>True for node-hosted MCP servers: <c>--mcp</c> / <c>--mcp-direct</c> or @modelcontextprotocol/*.</summary>
    public static bool IsMcpServer(string? commandLine, string? exeName)
    {
        // Only unquoted words are tested for the flags, while the package-name check below scans
        // the raw line, quoted parts included.
        if (string.IsNullOrEmpty(commandLine)) return false;
        foreach (var w in Words(commandLine))
        {
            if (w.Value) continue;
            var k = w.Key;
            if (string.Equals(k, "--mcp", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(k, "--mcp-direct", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        // BaseName lower-cases the name, so 'MCP-Server-Git.exe' becomes 'mcp-server-git' and
        // matches.
        var exe = StripExt(BaseName(exeName ?? ""));
        return exe.StartsWith("mcp-server", StringComparison.Ordinal)
            || commandLine.IndexOf("@modelcontextprotocol/", StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
