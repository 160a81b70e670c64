/*
 * The registration engine shared by the Windows and macOS drivers: it puts the "galsatra" MCP
 * server into Claude Code (through the claude CLI: `claude mcp add --scope user galsatra -- <exe>
 * --mcp`) and into Codex (through CodexMcpConfig), pointing at a stable copy of the executable in
 * the data folder. RegState remembers, per tool and config folder, where GalsaTra registered
 * itself and where the user removed the entry afterwards, so a removed entry is never added back.
 * Automatic registration is off when GALSATRA_MCP_AUTOREGISTER says so or the user turned it off
 * (mcp/autoregister.off in the data folder). RunProc runs a CLI with its own environment and
 * returns its exit code and output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace GalsaTra
{
    internal static class McpAutoRegister
    {
        internal const string ServerName = "galsatra";
        internal const string OptOutVariable = "GALSATRA_MCP_AUTOREGISTER";
        internal const string SwitchOffFile = "autoregister.off";
        internal const int CliTimeoutMs = 60000;

        /// <summary>The states of the stable copy of the executable.</summary>
        internal enum StableState { Current, Created, Swapped, KeptOlder, Unavailable }

        /// <summary>Where a file write or CLI call runs (the seam a test can replace).</summary>
        internal sealed class CfgRun
        {
            internal Func<string, bool> FileExists = File.Exists;
            internal Func<string, string> ReadText = p => File.Exists(p) ? File.ReadAllText(p) : null;
            internal Action<string, string> CopyFile = (from, to) => File.Copy(from, to, true);
        }

        /// <summary>The engine's environment, built by the platform driver.</summary>
        internal sealed class Env
        {
            internal string GuiExe, AppDir, UserProfile, CodexHome, ClaudeConfigDir, LocalAppData, CliWorkDir;
            internal bool CodexCli;
            internal CfgRun Run = new CfgRun();
            internal Func<string, bool> OpenConversationForTest;
            internal Func<string> OptOut;
            internal Func<string, bool> RegisterClaude, AddClaude;
            internal Func<string, string, bool> RegisterClaudeIn, AddClaudeIn;
            /// <summary>Set when a registration changed the command an open conversation uses:
            /// the previous command (the client must reconnect to get the new one).</summary>
            internal string Reconnect;
        }

        /// <summary>Per tool and config folder: registered by GalsaTra (marked) or removed by the
        /// user afterwards (declined). Kept in mcp/autoregister.json of the data folder.</summary>
        internal sealed class RegState
        {
            private string _file;
            private readonly HashSet<string> _marked = new HashSet<string>(StringComparer.Ordinal);
            private readonly HashSet<string> _declined = new HashSet<string>(StringComparer.Ordinal);

            private static string Key(string tool, string path) { return (tool ?? "") + "|" + Norm(path); }

            internal static RegState Load(string dataDir)
            {
                var st = new RegState { _file = string.IsNullOrEmpty(dataDir) ? null : Path.Combine(dataDir, "mcp", "autoregister.json") };
                try
                {
                    if (st._file == null || !File.Exists(st._file)) return st;
                    var o = MiniJson.ParseObject(File.ReadAllText(st._file));
                    foreach (object k in MiniJson.Arr(o, "marked") ?? new List<object>()) if (k is string s) st._marked.Add(s);
                    foreach (object k in MiniJson.Arr(o, "declined") ?? new List<object>()) if (k is string s) st._declined.Add(s);
                }
                catch { }
                return st;
            }

            internal bool Save()
            {
                if (_file == null) return false;
                try
                {
                    var sb = new StringBuilder("{\"marked\":[");
                    int n = 0; foreach (string k in _marked) { if (n++ > 0) sb.Append(","); sb.Append(MiniJson.Q(k)); }
                    sb.Append("],\"declined\":[");
                    n = 0; foreach (string k in _declined) { if (n++ > 0) sb.Append(","); sb.Append(MiniJson.Q(k)); }
                    sb.Append("]}");
                    Directory.CreateDirectory(Path.GetDirectoryName(_file));
                    string tmp = _file + ".tmp";
                    File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
                    File.Move(tmp, _file, true);
                    return true;
                }
                catch { return false; }
            }

            internal bool Declined(string tool, string path) { return _declined.Contains(Key(tool, path)); }

            /// <summary>Records that GalsaTra's entry is in place there; true when that changed the state.</summary>
            internal bool Mark(string tool, string path, bool declined)
            {
                string k = Key(tool, path);
                if (declined) { _marked.Remove(k); return _declined.Add(k); }
                bool ch = _marked.Add(k);
                return _declined.Remove(k) || ch;
            }

            internal bool WasMarked(string tool, string path) { return _marked.Contains(Key(tool, path)); }

            /// <summary>The config folders where the user removed the entry.</summary>
            internal List<string> DeclinedPaths()
            {
                var l = new List<string>();
                foreach (string k in _declined) { int i = k.IndexOf('|'); l.Add(i < 0 ? k : k.Substring(i + 1)); }
                l.Sort(StringComparer.Ordinal);
                return l;
            }

            internal void ClearDeclined() { _declined.Clear(); }
        }

        private static string Norm(string p) { return (p ?? "").Replace('\\', '/').TrimEnd('/'); }

        // ---- opt-out -------------------------------------------------------------------------

        /// <summary>The variable's value when it turns registration off ("0", "off", "false", "no").</summary>
        internal static string EnvironmentOffReason()
        {
            string v = (Environment.GetEnvironmentVariable(OptOutVariable) ?? "").Trim();
            string l = v.ToLowerInvariant();
            return l == "0" || l == "off" || l == "false" || l == "no" ? OptOutVariable + "=" + v : null;
        }

        private static string SwitchFile(string dataDir)
        {
            string d = dataDir;
            if (string.IsNullOrEmpty(d)) { try { d = AppPaths.BaseDir; } catch { d = null; } }
            return string.IsNullOrEmpty(d) ? null : Path.Combine(d, "mcp", SwitchOffFile);
        }

        /// <summary>True unless the user turned automatic registration off.</summary>
        internal static bool SwitchOn(string dataDir = null)
        {
            string f = SwitchFile(dataDir);
            try { return f == null || !File.Exists(f); } catch { return true; }
        }

        /// <summary>Turns automatic registration on or off; turning it on forgets the removals, so
        /// the entry goes back where the user had removed it. False when it cannot be written.</summary>
        internal static bool SetSwitch(bool on, string dataDir = null)
        {
            string f = SwitchFile(dataDir);
            if (f == null) return false;
            try
            {
                if (on)
                {
                    if (File.Exists(f)) File.Delete(f);
                    var st = RegState.Load(Path.GetDirectoryName(Path.GetDirectoryName(f)));
                    st.ClearDeclined();
                    st.Save();
                }
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(f));
                    File.WriteAllText(f, DateTime.UtcNow.ToString("o"));
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>Why automatic registration is off now, or null.</summary>
        internal static string OptOutReasonNow()
        {
            string env = EnvironmentOffReason();
            if (env != null) return env;
            return SwitchOn() ? null : "turned off in GalsaTra (Account)";
        }

        // ---- claude --------------------------------------------------------------------------

        /// <summary>Reads a .claude.json: false when it is not readable JSON; ourCmd is the command
        /// of the user-scope "galsatra" server, or null when there is none. A missing file (null
        /// text) reads as no entry.</summary>
        internal static bool ClaudeUserCommand(string json, out string ourCmd)
        {
            ourCmd = null;
            if (json == null) return true;
            var root = MiniJson.ParseObject(json);
            if (root == null) return false;
            var servers = MiniJson.Obj(root, "mcpServers");
            var entry = MiniJson.Obj(servers, ServerName);
            if (entry == null) return true;
            string c = MiniJson.Str(entry, "command");
            ourCmd = c == "" ? null : c;
            return true;
        }

        internal static string AddArgs(string exe) { return "mcp add --scope user " + ServerName + " -- " + Quote(exe) + " --mcp"; }
        internal static string RemoveArgs() { return "mcp remove --scope user " + ServerName; }

        private static string Quote(string s) { return (s ?? "").IndexOf(' ') >= 0 ? "\"" + s + "\"" : s ?? ""; }

        /// <summary>Adds the entry with the first launcher that succeeds ("already exists" counts).</summary>
        internal static bool AddWithLaunchers(List<string> launchers, CliRunner run, string exe)
        {
            if (launchers == null || run == null || string.IsNullOrEmpty(exe)) return false;
            foreach (string l in launchers)
            {
                string o;
                int rc;
                try { rc = run(l, AddArgs(exe), out o); } catch { continue; }
                if (rc == 0 || (o ?? "").IndexOf("already exists", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>Replaces the entry (remove, then add) with the first launcher whose add succeeds.</summary>
        internal static bool RegisterWithLaunchers(List<string> launchers, Func<string, string, int> run, string exe)
        {
            if (launchers == null || run == null || string.IsNullOrEmpty(exe)) return false;
            foreach (string l in launchers)
            {
                try { run(l, RemoveArgs()); } catch { }
                int rc;
                try { rc = run(l, AddArgs(exe)); } catch { continue; }
                if (rc == 0) return true;
            }
            return false;
        }

        /// <summary>The child environment of a CLI run for a config folder: CLAUDE_CONFIG_DIR when the
        /// folder is not the user profile's own (null otherwise).</summary>
        internal static Dictionary<string, string> ChildEnvFor(string configDir, string profile)
        {
            if (string.IsNullOrEmpty(configDir) || Norm(configDir) == Norm(profile)) return null;
            return new Dictionary<string, string>(StringComparer.Ordinal) { ["CLAUDE_CONFIG_DIR"] = configDir };
        }

        /// <summary>The user profile a config folder belongs to: the folder itself when it holds a
        /// .claude.json, else null.</summary>
        internal static string ProfileOfConfigDir(string cfgDir)
        {
            if (string.IsNullOrEmpty(cfgDir)) return null;
            try { return File.Exists(Path.Combine(cfgDir, ".claude.json")) ? cfgDir : null; } catch { return null; }
        }

        /// <summary>The claude executable in the places the installers use, or null.</summary>
        internal static string ResolveClaudeFullPathIn(string userProfile, string appData, string localAppData, string profileOfCfg)
        {
            var c = new List<string>();
            foreach (string home in new[] { profileOfCfg, userProfile })
                if (!string.IsNullOrEmpty(home)) { c.Add(Path.Combine(home, ".local", "bin", "claude.exe")); c.Add(Path.Combine(home, ".claude", "local", "claude.exe")); }
            if (!string.IsNullOrEmpty(appData)) c.Add(Path.Combine(appData, "npm", "claude.cmd"));
            if (!string.IsNullOrEmpty(localAppData)) c.Add(Path.Combine(localAppData, "Programs", "claude", "claude.exe"));
            foreach (string p in c) { try { if (File.Exists(p)) return p; } catch { } }
            return null;
        }

        private static List<string> LaunchersFor(string cfgDir, string profile, string appData, string localAppData)
        {
            var l = new List<string>();
            if (RunProc(OperatingSystem.IsWindows() ? "cmd.exe" : "/bin/sh", OperatingSystem.IsWindows() ? "/c where claude" : "-c \"command -v claude\"", null, out _) == 0) l.Add(null);
            string full = ResolveClaudeFullPathIn(profile ?? "", appData ?? "", localAppData ?? "", ProfileOfConfigDir(cfgDir));
            if (full != null) l.Add(full);
            return l;
        }

        /// <summary>The claude CLI with a config folder: remove, then add.</summary>
        internal static bool RegisterViaCliCon(List<string> launchers, string exe, string cfgDir, string childCfgDir, string profile, string workDir)
        {
            var env = ChildEnvFor(childCfgDir, profile);
            return RegisterWithLaunchers(launchers, (l, a) => RunProc(l, a, env, workDir, out _), exe);
        }

        /// <summary>The claude CLI with a config folder: add only.</summary>
        internal static bool AddViaCliCon(List<string> launchers, string exe, string cfgDir, string childCfgDir, string profile, string workDir)
        {
            var env = ChildEnvFor(childCfgDir, profile);
            return AddWithLaunchers(launchers, (string l, string a, out string o) => RunProc(l, a, env, workDir, out o), exe);
        }

        /// <summary>Runs a CLI and waits for it; a null launcher is "claude" found on PATH. Returns
        /// its exit code, or -1 when it could not start or did not end in time.</summary>
        internal static int RunProc(string launcher, string args, Dictionary<string, string> env, out string output)
        {
            return RunProc(launcher, args, env, null, out output);
        }

        internal static int RunProc(string launcher, string args, Dictionary<string, string> env, string workDir, out string output)
        {
            output = "";
            try
            {
                var psi = new ProcessStartInfo
                {
                    UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                    CreateNoWindow = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
                };
                if (launcher == null)
                {
                    if (OperatingSystem.IsWindows()) { psi.FileName = "cmd.exe"; psi.Arguments = "/c claude " + args; }
                    else { psi.FileName = "claude"; psi.Arguments = args; }
                }
                else if (OperatingSystem.IsWindows() && launcher.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase))
                { psi.FileName = "cmd.exe"; psi.Arguments = "/c \"" + launcher + "\" " + args; }
                else { psi.FileName = launcher; psi.Arguments = args ?? ""; }
                if (!string.IsNullOrEmpty(workDir) && Directory.Exists(workDir)) psi.WorkingDirectory = workDir;
                if (env != null)
                    foreach (var kv in env)
                    {
                        if (kv.Value == null) psi.Environment.Remove(kv.Key);
                        else psi.Environment[kv.Key] = kv.Value;
                    }
                using (var p = Process.Start(psi))
                {
                    if (p == null) return -1;
                    var err = p.StandardError.ReadToEndAsync();
                    string so = p.StandardOutput.ReadToEnd();
                    if (!p.WaitForExit(CliTimeoutMs)) { try { p.Kill(true); } catch { } output = so; return -1; }
                    output = so + err.Result;
                    return p.ExitCode;
                }
            }
            catch (Exception e) { output = e.GetType().Name + ": " + e.Message; return -1; }
        }

        /// <summary>Called for a config whose galsatra entry is absent: true when GalsaTra had
        /// registered there (recorded in RegState, or shown by writtenBefore, such as the backup
        /// GalsaTra leaves beside a file it edited), so the absence is the user's removal, recorded
        /// as declined (stChanged set).</summary>
        internal static bool UserRemoved(RegState st, string tool, string path, bool writtenBefore, ref bool stChanged)
        {
            if (st == null) return false;
            if (!st.WasMarked(tool, path) && !writtenBefore) return false;
            if (st.Mark(tool, path, true)) stChanged = true;
            return true;
        }

        // ---- stable copy and the whole run --------------------------------------------------------

        private static string StablePathOf(Env e)
        {
            string name = OperatingSystem.IsWindows() ? WindowsMcpRegistration.StableFileName : "galsatra-mcp";
            return Path.Combine(e.AppDir ?? "", "mcp", name);
        }

        /// <summary>Brings the stable copy of the executable up to date.</summary>
        internal static StableState RetryStableOnce(Env e, out string stablePath)
        {
            stablePath = StablePathOf(e);
            try
            {
                if (string.IsNullOrEmpty(e.GuiExe) || !e.Run.FileExists(e.GuiExe)) return StableState.Unavailable;
                bool existed = e.Run.FileExists(stablePath);
                if (existed && SameFile(e.GuiExe, stablePath)) return StableState.Current;
                Directory.CreateDirectory(Path.GetDirectoryName(stablePath));
                try { e.Run.CopyFile(e.GuiExe, stablePath); }
                catch { return existed ? StableState.KeptOlder : StableState.Unavailable; }
                return existed ? StableState.Swapped : StableState.Created;
            }
            catch { return StableState.Unavailable; }
        }

        private static bool SameFile(string a, string b)
        {
            var fa = new FileInfo(a); var fb = new FileInfo(b);
            if (fa.Length != fb.Length) return false;
            using (var sa = fa.OpenRead()) using (var sb = fb.OpenRead())
                return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(sa)) == Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(sb));
        }

        /// <summary>The whole registration: stable copy, Claude Code's default profile, Codex.
        /// Returns "claude=...;codex=..." (or "off=..."); state is the stable copy's state and
        /// claudeExe the command registered in Claude Code.</summary>
        internal static string EnsureRegisteredIn(Env e, out StableState state, out string claudeExe)
        {
            claudeExe = null;
            state = RetryStableOnce(e, out string stable);
            string cmd = state == StableState.Unavailable ? e.GuiExe : stable;
            string off = null;
            try { off = e.OptOut != null ? e.OptOut() : OptOutReasonNow(); } catch { off = null; }
            if (off != null) return "off=" + off;
            var st = RegState.Load(e.AppDir);
            bool changed = false;
            string claude = ClaudeOnce(e, cmd, null, st, ref changed);
            if (claude == "already" || claude == "added" || claude == "registered") claudeExe = cmd;
            string codexWhy;
            CodexMcpConfig.Esito codex = CodexMcpConfig.Ensure(cmd, e.UserProfile, e.CodexHome, e.CodexCli,
                c => IsOurs(c, cmd, e.GuiExe), st, ref changed, out codexWhy, out _);
            if (changed) st.Save();
            return "claude=" + claude + ";codex=" + codex;
        }

        private static bool IsOurs(string c, string stable, string gui)
        {
            if (string.IsNullOrEmpty(c)) return false;
            return string.Equals(Norm(c), Norm(stable), StringComparison.OrdinalIgnoreCase) || string.Equals(Norm(c), Norm(gui), StringComparison.OrdinalIgnoreCase)
                || Path.GetFileName(c).StartsWith("galsatra-mcp", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>One Claude Code config folder (null = the default one).</summary>
        private static string ClaudeOnce(Env e, string cmd, string dir, RegState st, ref bool changed)
        {
            string profile = dir ?? e.ClaudeConfigDir ?? e.UserProfile;
            if (string.IsNullOrEmpty(profile)) return "no-profile";
            if (st.Declined("claude", profile)) return "declined";
            string file = Path.Combine(profile, ".claude.json");
            string text = null;
            try { text = e.Run.ReadText(file); } catch { return "unreadable"; }
            if (!ClaudeUserCommand(text, out string ours)) return "unreadable";
            if (ours != null && string.Equals(Norm(ours), Norm(cmd), StringComparison.OrdinalIgnoreCase))
            { if (st.Mark("claude", profile, false)) changed = true; return "already"; }
            if (ours != null && !IsOurs(ours, cmd, e.GuiExe)) return "foreign";
            if (ours == null && text != null && UserRemoved(st, "claude", profile, false, ref changed)) return "declined";
            bool ok;
            if (dir == null) ok = ours != null ? e.RegisterClaude != null && e.RegisterClaude(cmd) : e.AddClaude != null && e.AddClaude(cmd);
            else ok = ours != null ? e.RegisterClaudeIn != null && e.RegisterClaudeIn(cmd, dir) : e.AddClaudeIn != null && e.AddClaudeIn(cmd, dir);
            if (!ok) return "failed";
            if (st.Mark("claude", profile, false)) changed = true;
            if (ours != null) e.Reconnect = ours;
            return ours != null ? "registered" : "added";
        }

        /// <summary>One config watch check of a Claude Code folder: the entry put back or left as it is.</summary>
        internal static string CheckConfigsOnce(Env e, string target)
        {
            if (e == null || string.IsNullOrEmpty(target)) return null;
            string off = null;
            try { off = e.OptOut != null ? e.OptOut() : OptOutReasonNow(); } catch { }
            if (off != null) return "off";
            var st = RegState.Load(e.AppDir);
            bool changed = false;
            string r = ClaudeOnce(e, target, null, st, ref changed);
            if (changed) st.Save();
            return "claude=" + r;
        }

        /// <summary>The last reconnect notice of this process.</summary>
        internal static string ReconnectNotice { get; private set; }

        /// <summary>The sentence that asks to reconnect the client after the command changed; null
        /// when nothing changed.</summary>
        internal static string ReconnectNoticeText(string previousCommand)
        {
            if (string.IsNullOrEmpty(previousCommand)) return null;
            string t = "GalsaTra updated its MCP server entry in Claude Code (it used " + previousCommand + "). Restart Claude Code, or run /mcp and reconnect galsatra, to use the new one.";
            ReconnectNotice = t;
            return t;
        }
    }
}
