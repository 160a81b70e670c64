/*
 * Keeps a shell wrapper in the data folder that points at the app executable inside its bundle,
 * then registers that wrapper as the galsatra MCP server for the claude and codex CLIs. Ensure is
 * the single entry point. It checks where the executable runs from, rewrites the wrapper only when
 * its text changed, and checks opt-out. It then hands codex to CodexMcpConfig and handles the
 * default claude profile through EnsureDefault and every other profile folder through
 * EnsureProfiles, saving RegState once if any of them changed it. StartForApp builds the
 * environment with FromEnvironment, runs Ensure, and starts one background loop that calls
 * RecheckProfilesOnce with the same MacMcpEnv, so its ProfileCalls counter caps CLI calls per
 * profile across passes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace GalsaTra;

/// <summary>
/// Automatic MCP registration on macOS. Ensure writes a stable wrapper script,
/// &lt;data folder&gt;/mcp/galsatra-mcp, an exec of the app executable inside the
/// GalsaTra.app bundle with the SAME arguments. It writes it only when the script body
/// differs, through a temporary file, the executable bit and a rename.
///
/// Unless automatic registration is off, Codex is then handed to CodexMcpConfig.
/// "galsatra" is registered in the default Claude Code profile and in every profile
/// folder found under Claude-Data, through the Claude Code CLI. A galsatra entry that
/// is not ours is never touched, and an entry the user removed is not added back.
/// </summary>
public static class MacMcpRegistration
{
    /// <summary>The stable wrapper name in the data folder's mcp/ dir.</summary>
    public const string StableFileName = "galsatra-mcp";
    /// <summary>Shell files read for exports, in sourced order (later files override):
    /// zsh first, then bash.</summary>
    public static readonly string[] ShellFilesZsh = { ".zshenv", ".zprofile", ".zshrc", ".zlogin" };
    public static readonly string[] ShellFilesBash = { ".bash_profile", ".bashrc", ".profile" };
    /// <summary>MaxCliPerProfile is this process' cap of CLI calls per profile.</summary>
    public const int MaxCliPerProfile = 3;

    /// <summary>StablePath is the wrapper path for the app base dir: base + "/mcp/" + StableFileName.</summary>
    public static string StablePath(string appBaseDir) => (appBaseDir ?? "").TrimEnd('/') + "/mcp/" + StableFileName;

    /// <summary>IsInsideAppBundle: the executable runs from inside a .app bundle.</summary>
    public static bool IsInsideAppBundle(string exe) => !string.IsNullOrEmpty(exe)
        && exe.Replace('\\', '/').IndexOf(".app/Contents/MacOS/", StringComparison.Ordinal) > 0;
    /// <summary>IsTranslocated: the executable runs from an App Translocation copy.</summary>
    public static bool IsTranslocated(string exe) => !string.IsNullOrEmpty(exe)
        && exe.IndexOf("/AppTranslocation/", StringComparison.Ordinal) >= 0;

    /// <summary>ScriptText is the wrapper body: it execs the app with the same arguments,
    /// or reports on stderr and exits 127 when the app is missing. Single quotes escaped.</summary>
    public static string ScriptText(string appExe)
    {
        // Inside single quotes the shell allows no escape, so each ' becomes '\'' to close the
        // quote, emit an escaped quote and reopen. For example, /A's.app ends up as
        // APP='/A'\''s.app'.
        string exe = (appExe ?? "").Replace("'", "'\\''");
        // The wrapper tests the target with -x on every launch, so a moved or deleted app gives a
        // message on stderr and exit 127. exec replaces the shell with the app process, and "$@"
        // forwards every argument unchanged.
        return
            "#!/bin/sh\n" +
            "# GalsaTra - il comando MCP stabile per gli agenti (Claude Code, Codex). Lo riscrive l'app GalsaTra a ogni avvio:\n" +
            "# non modificarlo a mano. Avvia il server MCP dell'app installata con gli stessi argomenti (--mcp).\n" +
            "APP='" + exe + "'\n" +
            "if [ ! -x \"$APP\" ]; then echo \"GalsaTra MCP: $APP not found - open GalsaTra once to repair this command\" >&2; exit 127; fi\n" +
            "exec \"$APP\" \"$@\"\n";
    }

    /// <summary>ClaudeCandidates is the CLI search, in order: every absolute PATH entry,
    /// then the HOME candidates (.claude/local, .local/bin, .npm-global/bin), then
    /// /opt/homebrew/bin and /usr/local/bin.</summary>
    public static List<string> ClaudeCandidates(string home, string pathEnv)
        => Candidates("claude", home, pathEnv,
               new[] { ".claude/local/claude", ".local/bin/claude", ".npm-global/bin/claude" });
    /// <summary>CodexCandidates is the same idea for the `codex` CLI.</summary>
    public static List<string> CodexCandidates(string home, string pathEnv)
        => Candidates("codex", home, pathEnv,
               new[] { ".local/bin/codex", ".npm-global/bin/codex" });
    /// <summary>
    /// Builds the ordered, duplicate-free list without touching the disk; callers filter it through
    /// Exists. For example, a PATH of bin:/usr/bin/ yields /usr/bin/claude, then the HOME entries,
    /// then the two fixed folders.
    /// </summary>
    private static List<string> Candidates(string name, string home, string pathEnv, string[] inHome)
    {
        var o = new List<string>();
        foreach (string d in (pathEnv ?? "").Split(':'))
        {
            string t = d.Trim();
            // An empty or relative entry such as . would resolve against the working directory, so
            // only absolute entries are kept. The trailing slash is trimmed so /usr/bin and
            // /usr/bin/ collapse into one candidate through Add.
            if (t.Length > 0 && t.StartsWith("/", StringComparison.Ordinal)) Add(o, t.TrimEnd('/') + "/" + name);
        }
        // Without a HOME the home-relative candidates are left out rather than resolved against
        // the root.
        if (!string.IsNullOrEmpty(home))
            foreach (string h in inHome) Add(o, home.TrimEnd('/', '\\') + "/" + h);
        // The fixed folders come last and are deduplicated, so if PATH already lists
        // /opt/homebrew/bin, its candidate keeps its earlier PATH position.
        Add(o, "/opt/homebrew/bin/" + name);
        Add(o, "/usr/local/bin/" + name);
        return o;
    }
    /// <summary>
    /// Contains keeps the first-seen order, and that order is the search priority.
    /// </summary>
    private static void Add(List<string> o, string p) { if (!o.Contains(p)) o.Add(p); }

    /// <summary>IsOurCommand: our stable path or the current app executable --
    /// literal comparison, never a pattern: a foreign galsatra entry must not be taken
    /// for our own.</summary>
    public static bool IsOurCommand(string cmd, string stable, string appExe)
    {
        if (string.IsNullOrEmpty(cmd)) return false;
        // Separators are normalized on both sides before an exact ordinal comparison. So a/b
        // matches a\b, but a different casing or a symlink to the same file does not.
        string c = cmd.Replace('\\', '/');
        if (!string.IsNullOrEmpty(stable) && c == stable.Replace('\\', '/')) return true;
        return !string.IsNullOrEmpty(appExe) && c == appExe.Replace('\\', '/');
    }

    /// <summary>FromEnvironment reads the real environment. The shell exports are read
    /// from the files (see ApplyShellExports): an app opened from the Finder or the Dock
    /// never sees them.</summary>
    public static MacMcpEnv FromEnvironment()
    {
        CoreMcpBridge.PreparePaths();
        // An empty CLAUDE_CONFIG_DIR or CODEX_HOME becomes null, because null is what
        // ApplyShellExports and the profile code read as not set.
        var e = new MacMcpEnv
        {
            Home = Environment.GetEnvironmentVariable("HOME") ?? "",
            AppBaseDir = AppPaths.BaseDir,
            AppExe = AppRuntime.ExePath,
            ClaudeConfigDir = NullIfEmpty(Environment.GetEnvironmentVariable("CLAUDE_CONFIG_DIR")),
            CodexHome = NullIfEmpty(Environment.GetEnvironmentVariable("CODEX_HOME")),
            PathEnv = Environment.GetEnvironmentVariable("PATH") ?? ""
        };
        // Runs after the real variables are captured, so the shell files only fill gaps.
        ApplyShellExports(e);
        return e;
    }

    /// <summary>ApplyShellExports fills only the exports the real environment did not
    /// provide (the real environment wins). Every value read from the files must be an
    /// existing directory. Test seam.</summary>
    internal static void ApplyShellExports(MacMcpEnv e)
    {
        if (e == null) return;
        // The From markers let Ensure report in Detail where a folder came from; env is recorded
        // even when no shell file is read.
        if (e.ClaudeConfigDir != null) e.ClaudeConfigFrom = "env";
        if (e.CodexHome != null) e.CodexHomeFrom = "env";
        // When both are already set, the shell files are not read at all.
        if (e.ClaudeConfigDir != null && e.CodexHome != null) return;
        var se = ShellExports(e.Home, new[] { "CLAUDE_CONFIG_DIR", "CODEX_HOME" }, null);
        // A shell value naming a folder that does not exist is dropped, which leaves the variable
        // null and the default profile at HOME.
        if (e.ClaudeConfigDir == null && se.TryGetValue("CLAUDE_CONFIG_DIR", out string v) && DirExists(v))
        { e.ClaudeConfigDir = v; e.ClaudeConfigFrom = "shell"; }
        if (e.CodexHome == null && se.TryGetValue("CODEX_HOME", out v) && DirExists(v))
        { e.CodexHome = v; e.CodexHomeFrom = "shell"; }
    }
    private static bool DirExists(string d)
    {
        // Any exception from the check counts as absent.
        try { return !string.IsNullOrEmpty(d) && Directory.Exists(d); }
        catch { return false; }
    }

    /// <summary>ShellExports reads, from zsh (.zshenv, .zprofile, .zshrc, .zlogin) and
    /// else bash (.bash_profile, .bashrc, .profile), the `export NAME=value` of the
    /// given names. read(path) returns null when the file cannot be read; null -> the
    /// text from disk. Later files override; a zsh value wins over a bash one. Only a
    /// literal value is accepted (see ShellLiteral). No command is run.</summary>
    public static Dictionary<string, string> ShellExports(string home, string[] names, Func<string, string> read)
    {
        // Names are matched case-sensitively, as shell variable names are.
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        // With no HOME or no names the result is an empty map, never null.
        if (string.IsNullOrEmpty(home) || names == null) return result;
        // Each shell family is scanned into its own map. A name already found in the zsh pass is
        // not replaced by bash, so zsh wins even over a later bash file.
        foreach (string[] files in new[] { ShellFilesZsh, ShellFilesBash })
        {
            var onFiles = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string f in files)
            {
                string text = null;
                try
                {
                    string path = home.TrimEnd('/') + "/" + f;
                    // The injected read replaces the disk so a test can supply the file text; a
                    // missing file yields null.
                    text = read != null ? read(path) : (File.Exists(path) ? File.ReadAllText(path) : null);
                }
                catch { text = null; }
                // A missing, unreadable or empty file is skipped.
                if (string.IsNullOrEmpty(text)) continue;
                // CR is stripped so files with CRLF line endings still split into clean lines.
                foreach (string raw in text.Replace("\r", "").Split('\n'))
                {
                    string line = raw.Trim();
                    // Only whole-line comments are skipped here; a trailing comment is handled in
                    // ShellLiteral.
                    if (line.Length == 0 || line[0] == '#') continue;
                    // The export prefix is optional, so both export NAME=value and NAME=value are
                    // read. Other forms, such as typeset or declare, do not match.
                    if (line.StartsWith("export ", StringComparison.Ordinal)) line = line.Substring(7).TrimStart();
                    foreach (string name in names)
                    {
                        // The name must be followed directly by =, so CLAUDE_CONFIG_DIR_OLD=/x or
                        // NAME = /x does not match.
                        if (!line.StartsWith(name + "=", StringComparison.Ordinal)) continue;
                        string v = ShellLiteral(line.Substring(name.Length + 1), home);
                        // Within one family a later line, in the same file or a later one,
                        // overwrites an earlier value, following source order. A refused value
                        // (null) leaves an earlier accepted one in place.
                        if (v != null) onFiles[name] = v;
                    }
                }
            }
            // Copies this family's values only where the result has none yet.
            foreach (string name in names)
                if (!result.ContainsKey(name) && onFiles.TryGetValue(name, out string v)) result[name] = v;
        }
        return result;
    }
    /// <summary>Unquotes the right-hand side of `export A=...`, leaving only an absolute
    /// literal path: a quoted value, or an unquoted one with a $HOME / ~ expansion and an
    /// optional trailing " #" comment. A value still holding $, a backtick, a space or a ;
    /// is refused (null). Never runs a command.</summary>
    private static string ShellLiteral(string v, string home)
    {
        v = (v ?? "").Trim();
        int ci = -1;
        if (v.StartsWith("\"", StringComparison.Ordinal))
        {
            // For a double-quoted value only the text up to the next quote is kept, so "/a"/b
            // gives /a. That text still goes through the HOME expansion and the $ and backtick
            // refusal.
            int close = v.IndexOf('"', 1);
            // An unclosed quote is refused rather than guessed.
            if (close < 0) return null;
            v = v.Substring(1, close - 1);
        }
        else if (v.StartsWith("'", StringComparison.Ordinal))
        {
            int close = v.IndexOf('\'', 1);
            if (close < 0) return null;
            // Single-quoted text is taken as written, with no expansion and no $ check, so '/x/$y'
            // stays /x/$y; it must still be absolute.
            return Home(v.Substring(1, close - 1), home, false);
        }
        else
        {
            // A # starts a comment only after a space, so /a#b stays whole while /a #note becomes
            // /a.
            ci = v.IndexOf(" #", StringComparison.Ordinal);     // a trailing comment
            if (ci >= 0) v = v.Substring(0, ci).Trim();
            // A space or ; left over means more than one word or command, so the value is refused.
            if (v.IndexOf(' ') >= 0 || v.IndexOf(';') >= 0) return null;
        }
        return Home(v, home, true);
    }
    /// <summary>
    /// Expands a leading ~, $HOME or ${HOME} only when expand is set. For example, home /Users/u/
    /// with ~/cfg/ gives /Users/u/cfg. The result must be absolute and loses its trailing slashes,
    /// so a lone / becomes empty, which DirExists then rejects.
    /// </summary>
    private static string Home(string v, string home, bool expand)
    {
        if (v.Length == 0) return null;
        string h = home.TrimEnd('/');
        if (expand)
        {
            if (v == "~" || v.StartsWith("~/", StringComparison.Ordinal)) v = h + v.Substring(1);
            else if (v.StartsWith("$HOME", StringComparison.Ordinal)) v = h + v.Substring(5);
            else if (v.StartsWith("${HOME}", StringComparison.Ordinal)) v = h + v.Substring(7);
            // A $ or backtick left after expansion, as in $XDG_CONFIG_HOME/claude, would need the
            // shell to evaluate it, so the value is refused.
            if (v.IndexOf('$') >= 0 || v.IndexOf('`') >= 0) return null;
        }
        if (!v.StartsWith("/", StringComparison.Ordinal)) return null;
        return v.TrimEnd('/');
    }

    private static string NullIfEmpty(string s) => !string.IsNullOrEmpty(s) ? s : null;

    /// <summary>Ensure is the Mac sequence with every outside world injected. It never
    /// throws: any escaped error is recorded in Detail; the result says what was done.</summary>
    public static MacMcpResult Ensure(MacMcpEnv env)
    {
        // Claude and Codex start as skipped so an early refusal still reports both. The catch
        // below marks Script failed only if it is still empty, so an error after the wrapper step
        // keeps written or current.
        var r = new MacMcpResult { Claude = "skipped", Codex = "skipped" };
        try
        {
            // Without a data folder there is no place for the wrapper or for RegState, so nothing
            // else runs.
            if (env == null || string.IsNullOrEmpty(env.AppBaseDir))
            {
                r.Script = "failed"; r.Detail = "no data folder"; return Done(r);
            }
            // FileExists is the injected seam used only to find CLIs; the wrapper itself is always
            // read and written on the real disk.
            Func<string, bool> fileExists = env.FileExists ?? File.Exists;
            string stable = StablePath(env.AppBaseDir);
            r.StablePath = stable;
            string exe = env.AppExe ?? "";
            if (exe.Length == 0) { r.Script = "refused-no-exe"; r.Detail = "the app executable is unknown"; return Done(r); }
            // Checked before the bundle test because a translocated path may also contain
            // .app/Contents/MacOS/.
            if (IsTranslocated(exe))
            {
                r.Script = "refused-translocated";
                r.Detail = "GalsaTra runs from a temporary App Translocation copy: move GalsaTra.app to Applications and open it again";
                return Done(r);
            }
            // An executable outside a .app bundle gets neither a wrapper nor any registration.
            if (!IsInsideAppBundle(exe))
            {
                r.Script = "refused-not-bundle";
                r.Detail = "GalsaTra is not running from a GalsaTra.app bundle (" + exe + "): nothing registered";
                return Done(r);
            }

            string wanted = ScriptText(exe);
            string current = null;
            // A wrapper that cannot be read counts as absent and is rewritten.
            try { if (File.Exists(stable)) current = File.ReadAllText(stable); } catch { }
            // Comparing the full text leaves the file untouched when nothing changed, so a
            // repeated start reports current.
            if (current == wanted) r.Script = "current";
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(stable));
                // The process id in the temporary name keeps two app processes from writing the
                // same temporary file. The rename then replaces the wrapper as a whole, so an
                // agent never reads a half-written script.
                string tmp = stable + ".tmp-" + Environment.ProcessId;
                // UTF-8 without a BOM, because bytes before #! would stop the interpreter line
                // from being recognized.
                File.WriteAllText(tmp, wanted, new UTF8Encoding(false));
                // The mode is set on the temporary file before the rename, so the wrapper is
                // executable the moment it appears. The mode is 0755: the owner can write, and
                // everyone can read and run.
                if (env.SetExecutableBit && !OperatingSystem.IsWindows())
                    File.SetUnixFileMode(tmp, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
                                            | UnixFileMode.GroupRead | UnixFileMode.GroupExecute
                                            | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
                File.Move(tmp, stable, true);
                r.Script = "written";
            }

            // Opt-out is checked only after the wrapper is in place, so it stops CLI calls and
            // config writes but not the wrapper refresh.
            string off = OffReason(env);
            if (off != null)
            {
                r.Codex = "off"; r.Claude = "off"; r.Profiles = "off";
                r.Detail += "automatic registration is off (" + off + "): no CLI call, nothing written into Claude Code or Codex. ";
                return Done(r);
            }
            if (env.ClaudeConfigFrom == "shell")
                r.Detail += "claude: CLAUDE_CONFIG_DIR=" + env.ClaudeConfigDir + " read from the shell files (the app opened from the Finder does not see it). ";
            if (env.CodexHomeFrom == "shell")
                r.Detail += "codex: CODEX_HOME=" + env.CodexHome + " read from the shell files. ";
            // RegState is loaded once and shared by codex, the default profile and the other
            // profiles. changed collects whether any of them modified it, and a single Save
            // follows at the end.
            var st = McpAutoRegister.RegState.Load(env.AppBaseDir);
            bool changed = false;
            bool codexOn = false;
            // Codex counts as installed when any candidate exists through the injected seam; this
            // only sets codexOn for CodexMcpConfig.
            foreach (var p in CodexCandidates(env.Home, env.PathEnv))
                if (Exists(fileExists, p)) { codexOn = true; break; }
            // The ownership test is passed in as a lambda so CodexMcpConfig applies the same
            // literal match as the claude paths.
            CodexMcpConfig.Esito codexEsito = CodexMcpConfig.Ensure(
                stable, env.Home, env.CodexHome, codexOn,
                c => IsOurCommand(c, stable, env.AppExe), st, ref changed,
                out string codexDetail, out bool codexStable);
            r.Codex = codexEsito.ToString();
            r.Detail += "codex: " + codexDetail + ". ";
            // The launcher list is built once and shared by the default profile and every other
            // profile.
            List<string> launchers = Launchers(env);
            // The default profile goes first, and EnsureProfiles then skips that same folder.
            r.Claude = EnsureDefault(env, stable, launchers, st, ref changed, ref r.Detail);
            r.Profiles = EnsureProfiles(env, stable, launchers, false, st, ref changed, ref r.Detail);
            // Saved only when something changed, so a quiet start leaves the state file untouched.
            if (changed) st.Save();
        }
        catch (Exception ex) { r.Detail += "error " + ex.GetType().Name + ". "; if (r.Script == "") r.Script = "failed"; }
        // Every path, the catch included, ends in Done, so each outcome is logged.
        return Done(r);
    }

    /// <summary>The default profile: CLAUDE_CONFIG_DIR when set, otherwise the HOME root.
    /// An entry the user removed after GalsaTra had registered it is not added back.</summary>
    private static string EnsureDefault(MacMcpEnv env, string stable, List<string> launchers,
                                        McpAutoRegister.RegState st, ref bool stChanged, ref string detail)
    {
        // The same string keys RegState, so a default profile moved through CLAUDE_CONFIG_DIR
        // keeps its own declined and marked state.
        string profile = env.ClaudeConfigDir ?? env.Home;
        string file = string.IsNullOrEmpty(profile) ? null : Path.Combine(profile, ".claude.json");
        // A stored decline is honoured before any file is read.
        if (st != null && st.Declined("claude", profile))
        { detail += "claude: " + file + ": the galsatra entry was removed after GalsaTra had registered it there, so GalsaTra does not add it back (to use GalsaTra there again, add the galsatra entry yourself with the command of GalsaTra's data folder, mcp/galsatra-mcp, and the argument --mcp). "; return "declined"; }
        // A missing .claude.json counts as readable with no entry, so a first install takes the
        // add path.
        string ourCmd = null; bool readable = true; bool exists = file != null && File.Exists(file);
        // ReadShared returns null on any failure; ClaudeUserCommand's result decides readability
        // and puts the existing galsatra command, if any, into ourCmd.
        if (exists) readable = McpAutoRegister.ClaudeUserCommand(ReadShared(file), out ourCmd);
        if (!readable)
        {
            // not readable JSON: nothing is touched and no CLI is run
            detail += "claude: " + file + " is not readable JSON now - not touched. ";
            return "unreadable";
        }
        if (ourCmd != null && ourCmd == stable)
        {
            if (st != null && st.Mark("claude", profile, false)) stChanged = true;
            return "already";                           // ours, already current: no CLI call
        }
        // Any other command under the galsatra name, such as an entry the user made for another
        // binary, is left as it is.
        if (ourCmd != null && !IsOurCommand(ourCmd, stable, env.AppExe))
        { detail += "claude: a galsatra entry that is not this GalsaTra's (" + ourCmd + ") - not touched. "; return "foreign"; }
        // repair means our entry exists but runs the app executable directly rather than the
        // wrapper, so it is moved onto the wrapper.
        bool repair = ourCmd != null;
        // Only an absent entry in an existing file is checked here. If GalsaTra had registered this
        // profile before, UserRemoved reads the absence as the user's removal, and it may update
        // RegState through stChanged.
        if (!repair && exists && McpAutoRegister.UserRemoved(st, "claude", profile, false, ref stChanged))
        { detail += "claude: " + file + ": the galsatra entry was removed after GalsaTra had registered it there, so GalsaTra does not add it back (to use GalsaTra there again, add the galsatra entry yourself with the command of GalsaTra's data folder, mcp/galsatra-mcp, and the argument --mcp). "; return "declined"; }
        // Without a CLI nothing is written, since this profile is changed only through the claude
        // CLI.
        if (launchers.Count == 0)
        { detail += "claude: CLI not found - GalsaTra never writes a new entry into .claude.json by hand. "; return "no-cli"; }
        // the CLI runs with the data folder as its working directory
        CliRunner run = env.Run ?? new CliRunner((L, a, out o) => RealRun(L, a, env.AppBaseDir, out o));
        // an explicit CLAUDE_CONFIG_DIR is passed to the CLI through the config-dir runner
        ClaudeCliRunner cliRunIn = env.ClaudeConfigDir != null
            ? env.RunIn ?? (env.Run == null ? new ClaudeCliRunner((L, a, d, out o) => RealRunIn(L, a, d, env.AppBaseDir, out o)) : null)
            : null;
        // cliRunIn is used only when CLAUDE_CONFIG_DIR is set; otherwise plain run leaves the CLI
        // on its default profile. An injected Run with no RunIn sets cliRunIn to null, so every
        // call goes through that one runner. The repair call discards the CLI output; the add call
        // passes it on.
        bool ok = repair
            ? McpAutoRegister.RegisterWithLaunchers(launchers, (L, a) => cliRunIn != null ? cliRunIn(L, a, env.ClaudeConfigDir, out _) : run(L, a, out _), stable)
            : McpAutoRegister.AddWithLaunchers(launchers, (L, a, out o) => cliRunIn != null ? cliRunIn(L, a, env.ClaudeConfigDir, out o) : run(L, a, out o), stable);
        // Marking after success records that GalsaTra registered this profile, and that record is
        // what later lets an absent entry count as a user removal.
        if (ok && st != null && st.Mark("claude", profile, false)) stChanged = true;
        return !ok ? "failed" : repair ? "registered" : "added";
    }

    /// <summary>Claude Code CLIs to try, in order: the ClaudeCandidates that exist, then
    /// the Claude app's own CLI. Exists goes through the same injected seam.</summary>
    private static List<string> Launchers(MacMcpEnv env)
    {
        Func<string, bool> fileExists = env.FileExists ?? File.Exists;
        var list = new List<string>();
        foreach (var p in ClaudeCandidates(env.Home, env.PathEnv))
            if (Exists(fileExists, p)) list.Add(p);
        // The Claude app's own CLI comes last, so a CLI found on PATH or in HOME is preferred.
        string cowork = ClaudeAppCli(env.Home, fileExists);
        if (cowork != null && !list.Contains(cowork)) list.Add(cowork);
        return list;
    }

    /// <summary>The newest Claude app CLI: ~/Library/Application Support/Claude/
    /// claude-code/&lt;version&gt;/claude. null when the folder is absent or no
    /// version holds a CLI.</summary>
    public static string ClaudeAppCli(string home, Func<string, bool> fileExists = null)
    {
        // Any error while scanning yields null, as if no CLI existed.
        try
        {
            if (string.IsNullOrEmpty(home)) return null;
            string root = home.TrimEnd('/', '\\') + "/Library/Application Support/Claude/claude-code";
            if (!Directory.Exists(root)) return null;
            Func<string, bool> ex = fileExists ?? File.Exists;
            string best = null;
            Version bestVer = null;
            foreach (string d in Directory.GetDirectories(root))
            {
                string ver = Path.GetFileName(d.TrimEnd('/', '\\'));
                string cand = root + "/" + ver + "/claude";
                if (!Exists(ex, cand)) continue;
                // Versions compare numerically, so 1.0.10 beats 1.0.9. A name that Version cannot
                // parse, such as 2 or latest, ranks as 0.0. Only a strictly greater version
                // replaces the current best, so among equal versions the first folder listed wins.
                if (!Version.TryParse(ver, out Version v)) v = new Version(0, 0);
                if (bestVer == null || v > bestVer) { bestVer = v; best = cand; }
            }
            return best;
        }
        catch (Exception) { return null; }
    }

    /// <summary>ClaudeDataParent is ~/Library/Application Support.</summary>
    public static string ClaudeDataParent(string home)
        => (home ?? "").TrimEnd('/') + "/Library/Application Support";

    /// <summary>ClaudeProfileConfigDirs enumerates &lt;parent&gt;/Claude-Data/ one level deep:
    /// each &lt;entry&gt;/CodeConfig that holds a .claude.json, sorted by folder name.
    /// Missing/unreadable = nothing found.</summary>
    public static List<string> ClaudeProfileConfigDirs(string claudeDataParent)
    {
        var r = new List<string>();
        try
        {
            if (string.IsNullOrEmpty(claudeDataParent)) return r;
            string data = claudeDataParent.TrimEnd('/') + "/Claude-Data";
            if (!Directory.Exists(data)) return r;
            string[] subs = Directory.GetDirectories(data);
            // The ordinal sort keeps the profile order, and so the result string, the same on
            // every pass.
            Array.Sort(subs, StringComparer.Ordinal);
            foreach (string d in subs)
            {
                // A failure on one subfolder skips only that folder.
                try
                {
                    string cfg = data + "/" + Path.GetFileName(d.TrimEnd('/', '\\')) + "/CodeConfig";
                    // Only folders that already hold a .claude.json count as profiles; no profile
                    // is created here.
                    if (File.Exists(cfg + "/.claude.json")) r.Add(cfg);
                }
                catch { }
            }
        }
        catch { }
        return r;
    }

    /// <summary>ProfileDirsFor lists the profile folders besides the default: HOME (when
    /// CLAUDE_CONFIG_DIR points elsewhere and HOME holds a .claude.json), then the
    /// CodeConfig folders under the Claude-Data parents, without duplicates.</summary>
    internal static List<string> ProfileDirsFor(MacMcpEnv env)
    {
        var dirs = new List<string>();
        // An injected ClaudeDataParent replaces both defaults. Otherwise both Application Support
        // and Application Support/Claude are searched.
        var parents = env.ClaudeDataParent != null
            ? new List<string> { env.ClaudeDataParent }
            : new List<string> { ClaudeDataParent(env.Home), ClaudeDataParent(env.Home) + "/Claude" };
        string effective = env.ClaudeConfigDir ?? env.Home;
        // HOME is added only when CLAUDE_CONFIG_DIR moved the default profile away from it and
        // HOME still holds its own .claude.json.
        if (env.ClaudeConfigDir != null && !SameDir(env.Home, effective))
            try { if (File.Exists(Path.Combine(env.Home, ".claude.json"))) dirs.Add(env.Home); } catch { }
        foreach (string parent in parents)
            foreach (string d in ClaudeProfileConfigDirs(parent))
            {
                bool dup = false;
                // Duplicates are tested with SameDir, so a trailing slash or a different separator
                // does not create a second entry.
                foreach (string e in dirs) if (SameDir(e, d)) dup = true;
                if (!dup) dirs.Add(d);
            }
        return dirs;
    }

    /// <summary>EnsureProfiles runs ProfileOnce for every profile folder other than the
    /// default one and returns "name:result" pairs joined by commas, or "none".</summary>
    private static string EnsureProfiles(MacMcpEnv env, string stable, List<string> launchers,
                                         bool periodic, McpAutoRegister.RegState st, ref bool stChanged, ref string detail)
    {
        // parent is used only in the none message.
        string parent = env.ClaudeDataParent ?? ClaudeDataParent(env.Home);
        List<string> dirs = ProfileDirsFor(env);
        string effective = env.ClaudeConfigDir ?? env.Home;
        var per = new List<string>();
        foreach (var d in dirs)
        {
            if (SameDir(d, effective)) continue;       // that is the default profile, handled above
            // HOME is shown as ~, and a CodeConfig folder by the name of its parent. For example,
            // .../Claude-Data/work/CodeConfig gives an entry such as work:added.
            string name = SameDir(d, env.Home) ? "~" : ProfileName(d);
            string res = ProfileOnce(env, d, stable, launchers, periodic, st, ref stChanged);
            per.Add(name + ":" + res);
        }
        if (per.Count == 0)
        {
            detail += "profiles: none under " + parent + "/Claude-Data (path deduced for macOS, never verified on a Mac). ";
            return "none";
        }
        return string.Join(",", per.ToArray());
    }

    /// <summary>ProfileOnce: one pass over a profile folder. An entry the user removed
    /// after GalsaTra had registered it is not added back; a periodic pass only adds.</summary>
    private static string ProfileOnce(MacMcpEnv env, string dir, string stable, List<string> launchers,
                                      bool periodic, McpAutoRegister.RegState st, ref bool stChanged)
    {
        // Steps follow EnsureDefault's order: stored decline, readable file, already current,
        // foreign entry, user removal, then the CLI.
        if (st != null && st.Declined("claude", dir)) return "declined";
        if (!McpAutoRegister.ClaudeUserCommand(ReadShared(dir + "/.claude.json"), out string ourCmd)) return "unreadable";
        if (ourCmd != null && ourCmd == stable)
        {
            if (st != null && st.Mark("claude", dir, false)) stChanged = true;
            return "current";                           // already current, no CLI call
        }
        // A foreign galsatra entry is reported as user and left alone.
        if (ourCmd != null && !IsOurCommand(ourCmd, stable, env.AppExe)) return "user";
        if (ourCmd == null && McpAutoRegister.UserRemoved(st, "claude", dir, false, ref stChanged)) return "declined";
        bool add = ourCmd == null;
        // The periodic watch only adds missing entries. An entry that runs the app executable
        // directly is reported as behind and is repaired by the next Ensure, which passes periodic
        // false.
        if (periodic && !add) return "behind";
        if (launchers.Count == 0) return "no-cli";
        // the injected runner, or else the direct CLI with the profile's config dir
        var run = env.RunIn ?? (env.Run == null ? new ClaudeCliRunner((L, a, d, out o) => RealRunIn(L, a, d, env.AppBaseDir, out o)) : null);
        // An injected Run without RunIn gives no runner that can target a profile folder, so
        // nothing is attempted.
        if (run == null) return "no-runner";
        // For the HOME profile no folder is passed (null); every other profile passes its
        // CodeConfig folder.
        string cfgDir = SameDir(dir, env.Home) ? null : dir;
        // The counter is checked and raised under a lock before the call, because the watch thread
        // shares this env. It counts attempts, failures included, so with MaxCliPerProfile at 3
        // the fourth attempt for a folder in this process returns capped.
        lock (env.ProfileCalls) { env.ProfileCalls.TryGetValue(dir, out int n); if (n >= MaxCliPerProfile) return "capped"; env.ProfileCalls[dir] = n + 1; }
        bool ok = add
            ? McpAutoRegister.AddWithLaunchers(launchers, (L, a, out o) => run(L, a, cfgDir, out o), stable)
            : McpAutoRegister.RegisterWithLaunchers(launchers, (L, a) => run(L, a, cfgDir, out _), stable);
        if (ok && st != null && st.Mark("claude", dir, false)) stChanged = true;
        return !ok ? "failed" : add ? "added" : "registered";
    }

    /// <summary>ProfileName: the name of the folder that holds the CodeConfig folder,
    /// so the user sees which profile it is. Either separator is accepted.</summary>
    private static string ProfileName(string codeConfigDir)
    {
        // For example, /x/Claude-Data/work/CodeConfig/ gives work, and a single segment such as
        // abc returns itself.
        string p = (codeConfigDir ?? "").Replace('\\', '/').TrimEnd('/');
        int i = p.LastIndexOf('/');
        // i > 0 keeps a root-level path whole, so /CodeConfig gives CodeConfig instead of an empty
        // name.
        string parent = i > 0 ? p.Substring(0, i) : p;
        int j = parent.LastIndexOf('/');
        return j < 0 ? parent : parent.Substring(j + 1);
    }

    /// <summary>SameDir: ordinal comparison after normalizing separators and trailing
    /// slashes; empty never matches.</summary>
    private static bool SameDir(string a, string b)
    {
        // The comparison is case-sensitive, so /Users/A and /Users/a count as different folders.
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
        return string.Equals(a.Replace('\\', '/').TrimEnd('/'), b.Replace('\\', '/').TrimEnd('/'),
                             StringComparison.Ordinal);
    }

    private static string ReadShared(string f)
    {
        // Opened with ReadWrite and Delete sharing so a CLI writing or replacing the file at the
        // same moment does not block the read; any failure returns null.
        try { if (!File.Exists(f)) return null; using var fs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete); using var sr = new StreamReader(fs, new UTF8Encoding(false)); return sr.ReadToEnd(); }
        catch { return null; }
    }

    /// <summary>RealRunIn is RealRun with CLAUDE_CONFIG_DIR set on the child
    /// environment.</summary>
    private static int RealRunIn(string launcher, string args, string claudeConfigDir, string workDir, out string output)
    {
        // PATH is built from this process's PATH, with the launcher's folder and the two brew
        // folders put in front by ChildPathFor.
        var env = CliEnvFor(launcher, Environment.GetEnvironmentVariable("PATH"), true, claudeConfigDir);
        return McpAutoRegister.RunProc(launcher, args, env, workDir, out output);
    }

    /// <summary>
    /// An injected OptOut replaces the real read. An exception from either counts as not off, so
    /// registration goes on.
    /// </summary>
    private static string OffReason(MacMcpEnv env)
    { try { return env.OptOut != null ? env.OptOut() : McpAutoRegister.OptOutReasonNow(); } catch { return null; } }

    /// <summary>StartForApp is the app's call on macOS: Ensure from the real environment.
    /// Never throws. After a written or current wrapper it also starts the profile watch,
    /// a background loop that re-checks the Claude Code profiles every 10 minutes.</summary>
    public static MacMcpResult StartForApp()
    {
        // Stays null only if building the environment or Ensure itself throws.
        MacMcpResult r = null;
        try
        {
            // This env, with its ProfileCalls counter, is the same object the watch reuses on
            // every pass.
            var env = FromEnvironment();
            r = Ensure(env);
            // A refused or failed wrapper starts no watch, because the profiles would be given a
            // command that is not in place.
            if (r.Script == "written" || r.Script == "current")
                StartWatch(() => RecheckProfilesOnce(env), "mcp-config-watch-mac");
        }
        catch { }
        return r;
    }

    /// <summary>
    /// Holds 0 or 1, and is switched with Interlocked so two concurrent starts cannot both create
    /// the loop.
    /// </summary>
    private static int _watching;

    /// <summary>StartWatch: the endless 10-minute re-check loop on a background thread
    /// (the second start in a process is a no-op).</summary>
    internal static void StartWatch(Action once, string name)
    {
        if (Interlocked.Exchange(ref _watching, 1) == 1) return;
        try
        {
            // As a background thread it does not keep the process alive at exit.
            new Thread(() => { while (true)
            {
                // The first re-check runs ten minutes after start, since Ensure has just done a
                // full pass. An interrupt during the sleep ends the loop.
                try { Thread.Sleep(TimeSpan.FromMinutes(10)); }
                catch { break; }
                // An exception from one pass is dropped so the loop keeps running.
                try { once(); } catch { }
            } }) { IsBackground = true, Name = name }.Start();
        }
        catch { Interlocked.Exchange(ref _watching, 0); }       // a thread that would not start must not block the next try
    }

    /// <summary>
    /// A throwing existence check, injected or real, counts as absent.
    /// </summary>
    private static bool Exists(Func<string, bool> f, string p) { try { return f(p); } catch { return false; } }

    /// <summary>RealRun is the CliRunner the app uses: the launcher with its arguments
    /// and the child PATH of ChildPathFor.</summary>
    private static int RealRun(string launcher, string args, string workDir, out string output)
    { var env = CliEnvFor(launcher, Environment.GetEnvironmentVariable("PATH"), false, null); return McpAutoRegister.RunProc(launcher, args, env, workDir, out output); }

    /// <summary>CliEnvFor is the child environment for a CLI: PATH from ChildPathFor and,
    /// when asked, CLAUDE_CONFIG_DIR.</summary>
    public static Dictionary<string, string> CliEnvFor(string launcher, string pathEnv, bool withConfigDir, string claudeConfigDir)
    {
        var e = new Dictionary<string, string>(StringComparer.Ordinal) { ["PATH"] = ChildPathFor(launcher, pathEnv) };
        // With withConfigDir the key is set even when claudeConfigDir is null, as it is for the
        // HOME profile in ProfileOnce.
        if (withConfigDir) e["CLAUDE_CONFIG_DIR"] = claudeConfigDir;
        return e;
    }

    /// <summary>RecheckProfilesOnce is one watch pass over the profiles. Off produces
    /// nothing (the loop keeps sleeping).</summary>
    public static string RecheckProfilesOnce(MacMcpEnv env)
    {
        try
        {
            // Repeats Ensure's data-folder, bundle and translocation guards, because this entry
            // point does not go through Ensure.
            if (env == null || string.IsNullOrEmpty(env.AppBaseDir)
                || !IsInsideAppBundle(env.AppExe) || IsTranslocated(env.AppExe)) return "skipped";
            // Opt-out is read on every pass, so turning it on stops the next pass without a
            // restart.
            if (OffReason(env) != null) return "off";
            string s = ""; var st = McpAutoRegister.RegState.Load(env.AppBaseDir); bool ch = false;
            // periodic is true, so profiles are only added, never repaired, and the default
            // profile is not handled here.
            string result = EnsureProfiles(env, StablePath(env.AppBaseDir), Launchers(env), true, st, ref ch, ref s);
            if (ch) st.Save();
            // A pass that finds no profiles is not logged, which avoids a log entry every ten
            // minutes.
            if (result != "none") try { McpDiag.Log("MacMcpRegistration recheck: profiles=" + result + " " + s); } catch { }
            return result;
        }
        catch { return "failed"; }
    }

    /// <summary>ChildPathFor is the child PATH for a launcher: its directory,
    /// /opt/homebrew/bin, /usr/local/bin, then the inherited PATH entries.</summary>
    public static string ChildPathFor(string launcher, string pathEnv)
    {
        // For example, launcher /Users/u/.local/bin/claude with PATH /usr/bin:/opt/homebrew/bin/
        // gives /Users/u/.local/bin:/opt/homebrew/bin:/usr/local/bin:/usr/bin.
        var o = new List<string>();
        string l = (launcher ?? "").Replace('\\', '/');
        int i = l.LastIndexOf('/');
        // i > 0 skips a bare name with no folder, and a launcher placed directly under /.
        if (i > 0) Add(o, l.Substring(0, i));
        Add(o, "/opt/homebrew/bin");
        Add(o, "/usr/local/bin");
        foreach (string d in (pathEnv ?? "").Split(':'))
        { string t = d.Trim(); if (t.Length > 0) Add(o, t.Length > 1 ? t.TrimEnd('/') : t); }
        return string.Join(":", o.ToArray());
    }

    /// <summary>
    /// Logging errors are swallowed so Done never throws, and every return of Ensure passes through
    /// it.
    /// </summary>
    private static MacMcpResult Done(MacMcpResult r)
    { try { McpDiag.Log("MacMcpRegistration: " + r + " " + r.Detail); } catch { } return r; }
}
