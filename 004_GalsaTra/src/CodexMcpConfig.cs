/*
 * Finds the assistant's per-user settings folder and adds or repairs one [mcp_servers.galsatra]
 * table in its config.toml, refusing whenever the result could touch anything else. Ensure drives
 * the whole path: it locates the folder, follows a symbolic link, decodes strict UTF-8 with an
 * optional BOM, and asks Upsert for the new text. It then re-runs Upsert on that text as a
 * round-trip check and writes through a verified temp file, using File.Replace with a backup.
 * Upsert relies on Scan, a small strict TOML reader that records every header and every key's
 * value span as offsets into the text, so edits splice exact ranges and leave all other bytes
 * alone. Each outcome is reported as an Esito value plus a readable reason; the optional state
 * object st is consulted before and marked after, with stChanged raised whenever it reports a
 * change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace GalsaTra
{
    // Make Codex find GalsaTra's MCP server: it reads its settings from the file
    // config.toml in ~/.codex (or CODEX_HOME), server entries go to
    // [mcp_servers.<name>].  GalsaTra adds/repairs only the [mcp_servers.galsatra]
    // table and never an entry that belongs to anybody else.  It only acts when
    // Codex shows it was used in this account: an existing Codex settings
    // folder, or a codex CLI on PATH.
    //
    // The file is TOML, so a rewrite has to be able to READ TOML.  This file
    // has a strict reader (Scan):
    //
    //   - a document that does not parse is refused.  A duplicate or ambiguous
    //     [mcp_servers.galsatra] (the table twice, [[mcp_servers.galsatra]],
    //     dotted keys or an inline table, or sub-tables without the main table)
    //     is refused as well.
    //   - strings, including escapes and \u sequences, multi-line strings,
    //     comments and inline tables are understood, so text INSIDE a string
    //     is never mistaken for a table header.
    //   - the result must parse again and come back unchanged.  If not,
    //     nothing is written.
    //
    // The file's line ending and BOM are written back unchanged.
    internal static class CodexMcpConfig
    {
        /// <summary>
        /// Written as a bare integer into the startup_timeout_sec line of a newly appended table
        /// only; an existing table keeps its own value, because OnlyCommandAndArgs touches nothing
        /// but command and args.
        /// </summary>
        internal const int StartupTimeoutSec = 60;

        // Seam for the symlink check: tests swap this so they never have to be
        // elevated to create a real symbolic link.
        internal static Func<string, string> LinkTargetHookForTest = null;

        internal static string ConfigDir(string userProfile, string codexHome)
        {
            // A non-empty codexHome wins outright, even when userProfile is also set; with
            // neither, null tells Ensure there is nowhere to look. Example: profile P and no
            // codexHome gives P\.codex.
            if (!string.IsNullOrEmpty(codexHome)) return codexHome;     // CODEX_HOME
            if (string.IsNullOrEmpty(userProfile)) return null;
            return Path.Combine(userProfile, ".codex");
        }

        // Is a codex CLI installed here?
        internal static string FindCli(string pathEnv, string appData, string userProfile)
        {
            // Candidates are tried in a fixed order and the first that exists is returned:
            // codex.exe then codex.cmd in each PATH entry, then the npm folder under appData, then
            // .local\bin under the profile. PATH entries are split on ';', trimmed and stripped of
            // surrounding quotes, and empty ones are skipped. Any exception ends in null rather
            // than propagating.
            try
            {
                var cands = new List<string>();
                foreach (string dirRaw in (pathEnv ?? "").Split(';'))
                {
                    string d = dirRaw.Trim().Trim('"');
                    if (d.Length == 0) continue;
                    cands.Add(Path.Combine(d, "codex.exe"));
                    cands.Add(Path.Combine(d, "codex.cmd"));
                }
                if (!string.IsNullOrEmpty(appData))
                {
                    cands.Add(Path.Combine(appData, "npm", "codex.cmd"));
                    cands.Add(Path.Combine(appData, "npm", "codex.exe"));
                }
                if (!string.IsNullOrEmpty(userProfile))
                    cands.Add(Path.Combine(userProfile, ".local", "bin", "codex.exe"));
                foreach (string c in cands)
                {
                    // An exception on one candidate skips only that candidate, so one bad entry
                    // does not hide later ones.
                    try { if (File.Exists(c)) return c; } catch { }
                }
            }
            catch { }
            return null;
        }

        // Outcome, so the caller can log what happened.
        internal enum Esito
        {
            /// <summary>
            /// Every return from Ensure picks exactly one of these; only Written means the file on
            /// disk was created or replaced.
            /// </summary>
            Absent,         // Codex not installed here -> nothing created
            AlreadyCurrent, // already points at our copy
            Written,        // file created, or our entry updated
            Refused,        // a file GalsaTra will not touch (bad encoding, bad TOML,
                            // or a duplicate/ambiguous [mcp_servers.galsatra])
            Failed,         // I/O problem
            Foreign,        // [mcp_servers.galsatra].command is set to something else
            Declined,       // the user removed GalsaTra's entry; GalsaTra does not re-add it
        }

        internal static Esito Ensure(string exe, string userProfile, string codexHome, bool cliFound,
                                     out string why, out bool keepOldCopies)
        {
            // No ownership callback and no state object are passed, so OursByFolder decides
            // ownership; unused only absorbs the stChanged flag.
            bool unused = false;
            return Ensure(exe, userProfile, codexHome, cliFound,
                          null, null, ref unused, out why, out keepOldCopies);
        }

        /// <summary>
        /// The order is fixed: a recorded decline is checked before the folder or file is touched,
        /// the file must decode and scan before any edit, and the disk copy is compared with the
        /// first-read bytes right before it is replaced. keepOldCopies is set true when the file is
        /// left untouched and its raw bytes name some other galsatra-mcp-&lt;version&gt;.exe, and
        /// always after an unexpected exception; Absent and Declined leave it false.
        /// </summary>
        internal static Esito Ensure(string exe, string userProfile, string codexHome, bool cliFound,
                                     Func<string, bool> isOurs, McpAutoRegister.RegState st, ref bool stChanged,
                                     out string why, out bool keepOldCopies)
        {
            keepOldCopies = false;
            try
            {
                // Checked first so that TomlString, the comparisons and MentionsOtherExe never see
                // an empty exe.
                if (string.IsNullOrEmpty(exe)) { why = "no exe"; return Esito.Failed; }
                string dir = ConfigDir(userProfile, codexHome);
                if (dir == null) { why = "no USERPROFILE and no CODEX_HOME"; return Esito.Absent; }
                // logical is the path as the assistant sees it; every decline check and st.Mark
                // call keys on it, while reads and writes may move to a link's target below.
                string logical = Path.Combine(dir, "config.toml");

                // The user removed the entry before: this decides before
                // anything else.
                if (st != null && st.Declined("codex", logical))
                {
                    // Returned before the folder is created or the file is read, so a declined
                    // entry costs no disk access.
                    why = logical + ": the galsatra entry was removed after GalsaTra had registered it there, " +
                          "so GalsaTra does not add it back (to use GalsaTra there again, add the galsatra entry " +
                          "yourself with the command of GalsaTra's data folder, mcp/galsatra-mcp, and the " +
                          "argument --mcp)";
                    return Esito.Declined;
                }

                // Codex creates ~/.codex on first real use, not on install.
                if (!Directory.Exists(dir))
                {
                    // Without the folder, a found CLI is the only evidence of use; then the folder
                    // is created so the file can be made below. Example: cliFound false and no
                    // folder gives Absent, and nothing on disk changes.
                    if (!cliFound) { why = "Codex not installed (no " + dir + ", no codex CLI) - nothing created"; return Esito.Absent; }
                    Directory.CreateDirectory(dir);
                }

                // A link is followed to its target; one that cannot be followed
                // is refused without touching anything.
                string target = logical;
                if (File.Exists(logical))
                {
                    // LinkTargetOf returns null for a plain file, so target stays logical. A
                    // resolvable link returns a full path, and reads and writes then go to that
                    // file while the link itself stays. A link that cannot be followed returns "",
                    // which is refused.
                    string resolved = LinkTargetOf(logical);
                    if (resolved == "") { why = logical + " is a symbolic link that GalsaTra cannot follow here - left untouched (GalsaTra never replaces a link with a file)"; return Esito.Refused; }
                    if (resolved != null) target = resolved;
                }

                // exists is taken on the final target and later chooses between replacing with a
                // backup and creating with a move.
                bool exists = File.Exists(target);
                // A missing file reads as empty text, which Upsert turns into the block alone.
                byte[] orig = exists ? File.ReadAllBytes(target) : new byte[0];
                // EF BB BF is the UTF-8 byte order mark; it is left out of decoding and put back
                // on write, so its presence never changes.
                bool bom = orig.Length >= 3 && orig[0] == 0xEF && orig[1] == 0xBB && orig[2] == 0xBF;
                string text;
                // The decoder is built with throwOnInvalidBytes true, so invalid UTF-8 throws and
                // the file is refused instead of being rewritten with replacement characters.
                try { text = new UTF8Encoding(false, true).GetString(orig, bom ? 3 : 0, orig.Length - (bom ? 3 : 0)); }
                catch { why = target + " is not UTF-8 - left untouched"; keepOldCopies = MentionsOtherExe(orig, exe); return Esito.Refused; }

                // The outputs are checked in this order: foreign first, because a foreign table
                // also returns null and must be reported as Foreign rather than Refused; then a
                // null result; then tabellaAssente.
                string newText = Upsert(text, exe, isOurs, out string reason, out bool foreign,
                                        out bool tabellaAssente);
                if (foreign)
                {
                    why = target + ": " + reason + " - left untouched";
                    keepOldCopies = MentionsOtherExe(orig, exe);
                    return Esito.Foreign;
                }
                if (newText == null)
                {
                    why = target + ": " + reason + " - left untouched";
                    keepOldCopies = MentionsOtherExe(orig, exe);
                    return Esito.Refused;
                }
                // Only a missing table in a file that already existed is handed to
                // McpAutoRegister.UserRemoved, together with whether the .galsatra-bak backup
                // exists; stChanged goes by reference and may be raised there.
                if (tabellaAssente && exists && McpAutoRegister.UserRemoved(st, "codex", logical,
                    File.Exists(target + ".galsatra-bak"), ref stChanged))
                {
                    why = logical + ": the galsatra entry was removed after GalsaTra had registered it there, " +
                          "so GalsaTra does not add it back (to use GalsaTra there again, add the galsatra entry " +
                          "yourself with the command of GalsaTra's data folder, mcp/galsatra-mcp, and the " +
                          "argument --mcp)";
                    return Esito.Declined;
                }
                // Upsert returns the very same text when command already equals exe, ignoring
                // case, so no temp file and no backup are made; st.Mark is still called.
                if (newText == text)
                {
                    if (st != null && st.Mark("codex", logical, false)) stChanged = true;
                    why = target + " already points at " + exe;
                    return Esito.AlreadyCurrent;
                }
                // Never write a document this program would then refuse.
                if (Upsert(newText, exe, isOurs, out string reason2, out bool dopoExt,
                           out bool tabAssDopo) != newText)
                {
                    // The second Upsert must return its input unchanged, which proves the new text
                    // scans as TOML, has a single main table and reads its command back as exe.
                    // Example: a path containing ' is written as a basic string and comes back
                    // through CommandOf's basic branch, so it passes.
                    why = target + ": the edited text does not re-read as current (" + reason2 + ") - left untouched";
                    keepOldCopies = MentionsOtherExe(orig, exe);
                    return Esito.Refused;
                }

                // UTF8Encoding(false) emits no preamble of its own, so the only BOM written is the
                // one re-added when the original had it.
                byte[] outB = new UTF8Encoding(false).GetBytes(newText);
                byte[] wb = outB;
                if (bom) { wb = new byte[outB.Length + 3]; wb[0] = 0xEF; wb[1] = 0xBB; wb[2] = 0xBF; Buffer.BlockCopy(outB, 0, wb, 3, outB.Length); }
                // The temp file sits in the target's own folder, next to it, and is then moved or
                // swapped into place.
                string temp = target + ".galsatra-tmp";
                File.WriteAllBytes(temp, wb);
                // The temp file is read back and compared byte for byte before it can replace
                // anything; on a mismatch it is deleted and the target stays as it was.
                if (!SameBytes(File.ReadAllBytes(temp), wb))
                {
                    try { File.Delete(temp); } catch { }
                    why = target + ": temp copy verify FAILED - left untouched";
                    keepOldCopies = MentionsOtherExe(orig, exe);
                    return Esito.Failed;
                }
                if (exists)
                {
                    // Concurrent-edit guard: Replace keeps the old bytes in
                    // .galsatra-bak and cannot know that the user saved between
                    // the read above and right now.
                    if (!SameBytes(File.ReadAllBytes(target), orig))
                    {
                        try { File.Delete(temp); } catch { }
                        why = target + " changed while we were updating it - left untouched, retry next start";
                        keepOldCopies = MentionsOtherExe(orig, exe);
                        return Esito.Failed;
                    }
                    // File.Replace puts the temp content at target and keeps the previous content
                    // as .galsatra-bak, which is also the file later passed to UserRemoved as
                    // evidence.
                    File.Replace(temp, target, target + ".galsatra-bak");
                    why = "updated [mcp_servers.galsatra] in " + target +
                          (target != logical ? " (the file " + logical + " links to; the link stays)" : "") +
                          " -> " + exe + " (backup: " + target + ".galsatra-bak)";
                }
                else
                {
                    // No file existed at the read, so a file found now was created in the
                    // meantime; it is left alone rather than overwritten.
                    if (File.Exists(target))
                    {
                        try { File.Delete(temp); } catch { }
                        why = target + " appeared while we were creating it - left untouched, retry next start";
                        return Esito.Failed;
                    }
                    // File.Move without overwrite throws if a file appears in the short gap after
                    // the check, and the outer catch turns that into Failed.
                    File.Move(temp, target);
                    why = "created " + target + " with [mcp_servers.galsatra] -> " + exe;
                }
                // st.Mark runs only after a successful write or an already-current file, never
                // after a refusal or failure.
                if (st != null && st.Mark("codex", logical, false)) stChanged = true;
                return Esito.Written;
            }
            catch (Exception ex) { why = "error " + ex.GetType().Name + ": " + ex.Message; keepOldCopies = true; return Esito.Failed; }
        }

        // Where the path really ends: null when it is no link, "" when the
        // link cannot be followed.
        internal static string LinkTargetOf(string path)
        {
            // The hook is read once into a local, so a swap from another thread cannot change it
            // between the null check and the call.
            Func<string, string> hook = LinkTargetHookForTest;
            if (hook != null) return hook(path);
            try
            {
                var fi = new FileInfo(path);
                // LinkTarget is null for an ordinary file, the usual case, which returns null and
                // leaves Ensure on the logical path.
                if (fi.LinkTarget == null) return null;
                // ResolveLinkTarget(true) follows a chain of links to its final file; an end that
                // is null or does not exist gives "", as does any exception, so Ensure refuses
                // rather than guessing.
                var end = fi.ResolveLinkTarget(true);
                return end != null && end.Exists ? end.FullName : "";
            }
            catch { return ""; }
        }

        // Is this the GalsaTra command: the same exe, or a file with one of
        // GalsaTra's names in the exe's own folder.
        internal static bool OursByFolder(string cmd, string exe)
        {
            // An exact case-insensitive match wins first. Otherwise cmd must sit in exe's folder,
            // compared with slashes normalized, trailing separators ignored and case ignored, and
            // carry an accepted name. Example: exe D:\a\galsatra-mcp-2.1.exe and cmd
            // D:/a/galsatra-mcp-1.9~2.exe share a folder and fit the versioned pattern, so it
            // counts as ours; the same name in another folder does not.
            if (string.IsNullOrEmpty(cmd) || string.IsNullOrEmpty(exe)) return false;
            if (string.Equals(cmd, exe, StringComparison.OrdinalIgnoreCase)) return true;
            try
            {
                string dir = Path.GetDirectoryName(cmd.Replace('/', Path.DirectorySeparatorChar));
                string exeDir = Path.GetDirectoryName(exe.Replace('/', Path.DirectorySeparatorChar));
                // A cmd with no folder part, such as a bare file name, fails here and counts as
                // ours only when it equals exe exactly.
                if (string.IsNullOrEmpty(dir) ||
                    !string.Equals(dir.TrimEnd('\\', '/'), (exeDir ?? "").TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
                    return false;
                string nome = Path.GetFileName(cmd.Replace('/', Path.DirectorySeparatorChar));
                // The extensionless name galsatra-mcp is matched case-sensitively, the .exe names
                // ignoring case.
                return string.Equals(nome, "galsatra-mcp.exe", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(nome, "galsatra-mcp", StringComparison.Ordinal)
                    || Regex.IsMatch(nome, @"^galsatra-mcp-[0-9][0-9.]*(~[0-9]+)?\.exe$", RegexOptions.IgnoreCase);
            }
            catch { return false; }
        }
        private static bool SameBytes(byte[] a, byte[] b)
        {
            // null or a different length counts as different, so a truncated read-back fails the
            // check.
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }
        private static bool MentionsOtherExe(byte[] orig, string exe)
        {
            try
            {
                // Encoding.UTF8 replaces invalid bytes instead of throwing, so this also works on
                // files refused as non-UTF-8.
                string t = Encoding.UTF8.GetString(orig ?? new byte[0]);
                var re = new Regex(@"galsatra-mcp-[0-9.]+\.exe", RegexOptions.IgnoreCase);
                string nostro = Path.GetFileName(exe ?? "");
                // Any galsatra-mcp-<digits and dots>.exe whose name differs from exe's file name
                // gives true. Example: exe ...\galsatra-mcp-2.0.exe and text naming
                // galsatra-mcp-1.9.exe gives true; text naming only galsatra-mcp-2.0.exe gives
                // false.
                foreach (Match m in re.Matches(t))
                    if (!string.Equals(m.Value, nostro, StringComparison.OrdinalIgnoreCase)) return true;
            }
            catch { }
            return false;
        }

        // --- TOML writing ---

        // A value in TOML that cannot contain what goes in.  Literal ('...') is
        // preferred because it copies the path through unchanged.  TOML forbids
        // a control character in a literal outright, so that case (and a path
        // with a ') falls back to a basic string (\ and " escaped).
        internal static string TomlString(string s)
        {
            // Example: C:\x\a.exe becomes 'C:\x\a.exe' unchanged, while D:\it's\a.exe becomes
            // "D:\\it's\\a.exe" with each backslash doubled and the ' left as is.
            bool literal = s.IndexOf('\'') < 0;
            foreach (char c in s) if (c < 0x20 || c == 0x7F) literal = false;
            if (literal) return "'" + s + "'";
            var b = new StringBuilder("\"");
            foreach (char c in s)
            {
                if (c == '\\') b.Append("\\\\");
                else if (c == '"') b.Append("\\\"");
                else if (c < 0x20 || c == 0x7F) b.Append("\\u").Append(((int)c).ToString("X4"));
                else b.Append(c);
            }
            return b.Append('"').ToString();
        }

        // The whole table, in the file's own line ending.
        internal static string Block(string exe, string eol)
        {
            // Each line ends in eol, so the appended block follows the file's CRLF or LF; the
            // output is a header, one comment line, then command, args and startup_timeout_sec.
            return "[mcp_servers.galsatra]" + eol
                 + "# Added by GalsaTra. The path is stable across GalsaTra updates. GalsaTra only keeps " +
                   "command and args of this table pointing at it: your other keys stay as you set them, a " +
                   "command that is not GalsaTra's is never changed, and if you remove this table GalsaTra " +
                   "does not add it back." + eol
                 + "command = " + TomlString(exe) + eol
                 + "args = [\"--mcp\"]" + eol
                 + "startup_timeout_sec = " + StartupTimeoutSec + eol;
        }
        private static bool IsGalsatraPath(List<string> p)
        {
            // Matches the main table and any sub-table under it, such as
            // [mcp_servers.galsatra.env]; callers test Count == 2 to single out the main table.
            return p != null && p.Count >= 2 && p[0] == "mcp_servers" && p[1] == "galsatra";
        }

        // The checked write.  Returns the new document, or null with a reason.
        // When [mcp_servers.galsatra].command already is exe, the text comes
        // back unchanged.
        internal static string Upsert(string text, string exe, out string reason)
        {
            // No ownership callback is passed, so OursByFolder decides, and the foreign and
            // tableAbsent flags are dropped.
            return Upsert(text, exe, null, out reason, out _, out _);
        }

        internal static string Upsert(string text, string exe, Func<string, bool> isOurs,
                                      out string reason, out bool foreign, out bool tableAbsent)
        {
            // Returns null with a reason on refusal, the input itself when command already is exe,
            // a spliced text when our table needs repair, or the input plus an appended block when
            // no galsatra table exists. foreign is set only for a main table whose command is not
            // ours; tableAbsent only when the block is appended.
            reason = "";
            foreign = false;
            tableAbsent = false;
            text = text ?? "";

            var hdrs = new List<Hdr>();
            var keys = new List<KeyDef>();
            // Anything Scan cannot read refuses the whole document, so no partial edit is ever
            // attempted.
            if (!Scan(text, hdrs, keys, out string e)) { reason = "not valid TOML (" + e + ")"; return null; }

            // An array of tables for mcp_servers or for galsatra is ambiguous.
            foreach (Hdr h in hdrs)
                if (h.IsArray && h.Path.Count >= 1 && h.Path[0] == "mcp_servers" &&
                    (h.Path.Count == 1 || h.Path[1] == "galsatra"))
                { reason = "ambiguous: [[" + string.Join(".", h.Path.ToArray()) + "]] array of tables"; return null; }
            // So are an inline table for mcp_servers, and galsatra defined
            // through dotted keys or an inline table.
            foreach (KeyDef k in keys)
            {
                // A one-part key path can only be a top-level key, so this is mcp_servers = { ...
                // }; a new [mcp_servers.galsatra] header next to it would be ambiguous.
                if (k.FullPath.Count == 1 && k.FullPath[0] == "mcp_servers")
                { reason = "ambiguous: mcp_servers is an inline table"; return null; }
                // A key whose path starts mcp_servers.galsatra but that sits under no galsatra
                // header came from dotted keys or an inline table. Example: galsatra.command = 'x'
                // under [mcp_servers] is refused, and so is galsatra = { ... } there.
                if (IsGalsatraPath(k.FullPath) && (k.In == null || !IsGalsatraPath(k.In.Path)))
                { reason = "ambiguous: galsatra defined with dotted keys or an inline table (" + string.Join(".", k.FullPath.ToArray()) + ")"; return null; }
            }

            // What is there: the main table(s), and any sub-table of it
            // ([mcp_servers.galsatra.env]) whose keys belong to it but which
            // is neither ours to change nor ours to remove.
            var lista = new List<Hdr>();
            // main keeps the first main header; lista gathers it together with every sub-table
            // header.
            Hdr main = null;
            int mainCount = 0;
            foreach (Hdr h in hdrs)
            {
                if (!IsGalsatraPath(h.Path)) continue;
                lista.Add(h);
                if (h.Path.Count == 2) { mainCount++; if (main == null) main = h; }
            }
            if (mainCount > 1)
            {
                // The same table twice: not ours to repair; left alone.
                reason = "ambiguous: [mcp_servers.galsatra] appears " + mainCount + " times (Codex itself refuses such a file)";
                return null;
            }
            if (main != null)
            {
                // The slice runs from the header line to the end of the table's last own key line
                // (ContentEnd), so CommandOf sees only this table's lines and no sub-table's.
                string cmd = CommandOf(text.Substring(main.LineStart, main.ContentEnd - main.LineStart));
                // Compared ignoring case; an equal command means nothing to do, so the identical
                // text comes back and Ensure reports AlreadyCurrent.
                if (cmd != null && string.Equals(cmd, exe, StringComparison.OrdinalIgnoreCase)) return text;
                // Our copy from an earlier layout -> fix only command+args;
                // anything else -> leave it.
                bool ours = cmd != null && (isOurs != null ? isOurs(cmd) : OursByFolder(cmd, exe));
                // A missing or unreadable command counts as not ours: the table is left alone, and
                // foreign makes Ensure report Foreign rather than Refused.
                if (!ours)
                {
                    foreign = true;
                    reason = "[mcp_servers.galsatra] runs " + (cmd == null ? "something that is not a command GalsaTra can read" : "\"" + cmd + "\"") +
                             ", which is not this GalsaTra's copy";
                    return null;
                }
                // Only command and args change; every other key in the table stays as the user set
                // it.
                return OnlyCommandAndArgs(text, main, keys, exe);
            }

            // eol follows the file's first line, so the appended block matches the existing line
            // ending.
            string eol = Eol(text);
            string bloco = Block(exe, eol);
            if (lista.Count > 0)
            {
                // [mcp_servers.galsatra.env] without a [mcp_servers.galsatra]:
                // TOML defines an implicit empty table for the parent.  Adding
                // the main table turns THESE keys into GalsaTra's - too
                // ambiguous to act on.
                reason = "ambiguous: [mcp_servers.galsatra.*] sub-tables without [mcp_servers.galsatra]";
                return null;
            }
            if (lista.Count == 0)
            {
                // A blank line separates the block from earlier content. A missing final newline
                // is added first, then one more eol unless the text already ends in a blank line
                // or holds only whitespace. Example: "a = 1\n" gains "\n" and then the block; an
                // empty file gets the block alone.
                tableAbsent = true;
                var sb = new StringBuilder(text);
                if (text.Length > 0)
                {
                    if (!text.EndsWith("\n")) sb.Append(eol);
                    if (!sb.ToString().EndsWith(eol + eol) && sb.ToString().Trim().Length > 0) sb.Append(eol);
                }
                return sb.Append(bloco).ToString();
            }
            return text;
        }

        // Points command at exe, and sets args to GalsaTra's "--mcp" when they
        // do not already contain it; a table without an args line gets one.
        // Every other byte stays where it was.
        private static string OnlyCommandAndArgs(string text, Hdr main, List<KeyDef> keys, string exe)
        {
            // Edits are collected as (start, (end, replacement)) spans taken from Scan's offsets
            // and spliced into the original text. Only keys declared directly under main with a
            // three-part path count, and the first command and first args win.
            KeyDef cmd = null;
            KeyDef args = null;
            for (int i = 0; i < keys.Count; i++)
            {
                KeyDef k = keys[i];
                // ReferenceEquals ties a key to this exact header object, so a same-named key in a
                // sub-table such as [mcp_servers.galsatra.env] is never edited.
                if (!ReferenceEquals(k.In, main) || k.FullPath.Count != 3) continue;
                if (k.FullPath[2] == "command" && cmd == null) cmd = k;
                else if (k.FullPath[2] == "args" && args == null) args = k;
            }
            if (cmd == null) return text;
            string eol = Eol(text);
            var edits = new List<KeyValuePair<int, KeyValuePair<int, string>>>();
            edits.Add(new KeyValuePair<int, KeyValuePair<int, string>>(
                cmd.ValueStart, new KeyValuePair<int, string>(cmd.ValueEnd, TomlString(exe))));
            if (args != null)
            {
                string curr = text.Substring(args.ValueStart, args.ValueEnd - args.ValueStart);
                // args are kept whenever they already contain a quoted --mcp anywhere, in either
                // quote style; otherwise the whole value is replaced. Example: ["--mcp", "-v"]
                // stays, while ["-v"] becomes ["--mcp"].
                if (!Regex.IsMatch(curr, @"[""']--mcp[""']"))
                    edits.Add(new KeyValuePair<int, KeyValuePair<int, string>>(
                        args.ValueStart, new KeyValuePair<int, string>(args.ValueEnd, "[\"--mcp\"]")));
            }
            else
            {
                // With no args key, a new args line goes after the line where command's value
                // ends. At end of text with no final newline, an eol is put before it. Example: a
                // last line command = 'x' in an LF file gains "\nargs = ["--mcp"]\n".
                int nl = text.IndexOf('\n', cmd.ValueEnd);
                int ins = nl < 0 ? text.Length : nl + 1;
                edits.Add(new KeyValuePair<int, KeyValuePair<int, string>>(
                    ins, new KeyValuePair<int, string>(ins,
                        (nl < 0 ? eol : "") + "args = [\"--mcp\"]" + eol)));
            }
            // Applying the edits from the highest start down means no splice shifts the offsets of
            // one still to come; an insert point after command's line always lies past command's
            // span.
            edits.Sort((x, y) => y.Key.CompareTo(x.Key));       // splice from the end
            var sb = new StringBuilder(text);
            foreach (KeyValuePair<int, KeyValuePair<int, string>> ed in edits)
            {
                sb.Remove(ed.Key, ed.Value.Key - ed.Key);
                sb.Insert(ed.Key, ed.Value.Value);
            }
            return sb.ToString();
        }

        // The string value of a `command` line inside a table, or null if it is
        // not a plain parseable string.  Only the \\ and \" escapes are accepted.
        internal static string CommandOf(string table)
        {
            Match m = Regex.Match(table ?? "", @"^[ \t]*command[ \t]*=[ \t]*(?:'([^'\r\n]*)'|""((?:[^""\\\r\n]|\\.)*)"")", RegexOptions.Multiline);
            if (!m.Success) return null;
            if (m.Groups[1].Success) return m.Groups[1].Value;          // literal
            string raw = m.Groups[2].Value;                              // basic
            var sb = new StringBuilder();
            for (int i = 0; i < raw.Length; i++)
            {
                if (raw[i] != '\\') { sb.Append(raw[i]); continue; }
                if (i + 1 >= raw.Length) return null;
                char c = raw[++i];
                if (c == '\\') sb.Append('\\'); else if (c == '"') sb.Append('"');
                else return null;
            }
            return sb.ToString();
        }

        // The file's line ending, taken from its first line: CRLF or LF.
        private static string Eol(string t)
        {
            // Only the first LF is inspected: a CR before it means CRLF, and anything else,
            // including text with no LF at all, means LF.
            int nl = t.IndexOf('\n');
            if (nl < 0) return "\n";
            if (nl <= 0 || t[nl - 1] != '\r') return "\n";
            return "\r\n";
        }

        // Index past any lines that hold only spaces and tabs.
        private static int SkipBlankLines(string t, int i)
        {
            int n = t.Length;
            while (i < n)
            {
                int j = i;
                while (j < n && (t[j] == ' ' || t[j] == '\t')) j++;
                if (j < n && t[j] == '\n') i = j + 1;
                else if (j + 1 < n && t[j] == '\r' && t[j + 1] == '\n') i = j + 2;
                else break;
            }
            return i;
        }

        // --- minimal, strict TOML reader ---------------------------------

        // Table headers, dotted keys, and where each key's VALUE starts and
        // ends.  Strings with escapes, comments, inline tables and arrays are
        // parsed in full, so text that LOOKS like a header inside a value can
        // never move an edit.
        internal static bool Scan(string t, List<Hdr> hdrs, List<KeyDef> keys, out string err)
        {
            // The text is walked once at top level: blank lines and comments are skipped, [ starts
            // a header, and anything else must be key = value followed by a line end. actual and
            // actualPath hold the header in force, so each key's FullPath is that header's path
            // plus its own dotted key, and In is that header object, or null at top level. The
            // current header's ContentEnd is moved past each key line it owns.
            err = null;
            int i = 0; int n = t.Length;
            Hdr actual = null;
            var actualPath = new List<string>();
            while (i < n)
            {
                SkipWs(t, ref i);
                if (i >= n) break;
                char c = t[i];
                if (c == '\n') { i++; continue; }
                // A CR is accepted only as part of CRLF; a lone CR is refused, since TOML newlines
                // are LF or CRLF.
                if (c == '\r') { if (i + 1 < n && t[i + 1] == '\n') { i += 2; continue; } err = "bare CR at " + i; return false; }
                if (c == '#') { if (!SkipComment(t, ref i, out err)) return false; continue; }

                // lineStart is the offset just after the previous LF, or 0; it is stored in Hdr
                // and KeyDef and used in error messages.
                int lineStart = i == 0 ? 0 : t.LastIndexOf('\n', i - 1) + 1;
                if (c == '[')
                {
                    // [[ opens an array-of-tables header and must close with ]]; blanks may
                    // surround the key but not sit between the two brackets.
                    bool isArr = i + 1 < n && t[i + 1] == '[';
                    i += isArr ? 2 : 1;
                    SkipWs(t, ref i);
                    var path = new List<string>();
                    if (!ParseKey(t, ref i, path, out err)) return false;
                    SkipWs(t, ref i);
                    if (isArr)
                    {
                        if (i + 1 < n && t[i] == ']' && t[i + 1] == ']') i += 2;
                        else { err = "unclosed [[table]] at " + lineStart; return false; }
                    }
                    else if (i < n && t[i] == ']')
                        i++;
                    else { err = "unclosed [table] at " + lineStart; return false; }
                    var h = new Hdr { LineStart = lineStart, Path = path, IsArray = isArr };
                    // A header's ContentEnd starts past its own line end, so a table with no keys
                    // spans only its header line.
                    if (!EndOfLine(t, ref i, out err)) return false;
                    h.ContentEnd = i;
                    hdrs.Add(h);
                    actual = h; actualPath = path;
                    continue;
                }

                var kp = new List<string>();
                if (!ParseKey(t, ref i, kp, out err)) return false;
                SkipWs(t, ref i);
                if (i >= n || t[i] != '=') { err = "expected '=' after key at " + lineStart; return false; }
                i++;
                SkipWs(t, ref i);
                int vs = i;
                // vs and ve bracket the raw value text, quotes and brackets included, which is the
                // exact span OnlyCommandAndArgs replaces; a container value may run over several
                // lines.
                if (!ParseValue(t, ref i, 0, out err)) return false;
                int ve = i;
                if (!EndOfLine(t, ref i, out err)) return false;
                // Example: key a.b under [x] yields x.a.b; keys inside an inline table value are
                // not listed on their own.
                var full = new List<string>(actualPath); full.AddRange(kp);
                keys.Add(new KeyDef { FullPath = full, In = actual, LineStart = lineStart, ValueStart = vs, ValueEnd = ve });
                // The newline consumed by EndOfLine is included, so ContentEnd lands at the start
                // of the next line.
                if (actual != null) actual.ContentEnd = i;
            }
            return true;
        }

        /// <summary>
        /// Only space and tab count as whitespace here; newlines are left to the callers.
        /// </summary>
        private static void SkipWs(string t, ref int i) { while (i < t.Length && (t[i] == ' ' || t[i] == '\t')) i++; }

        // A comment may hold tab and any character from 0x20 except DEL, and
        // it never crosses a line.
        private static bool SkipComment(string t, ref int i, out string err)
        {
            // Stops at the LF, or at the CR of a CRLF, without consuming it, so the caller handles
            // the line end.
            err = null;
            while (i < t.Length && t[i] != '\n')
            {
                if (t[i] == '\r') { if (i + 1 < t.Length && t[i + 1] == '\n') return true; err = "bare CR in a comment"; return false; }
                if ((t[i] < 0x20 && t[i] != '\t') || t[i] == 0x7F) { err = "control character in a comment"; return false; }
                i++;
            }
            return true;
        }

        // After a value or a header: whitespace, an optional comment, then the
        // end of the line (LF or CRLF) or end of file - anything else is not
        // TOML.  Refusal beats guessing.
        private static bool EndOfLine(string t, ref int i, out string err)
        {
            err = null;
            SkipWs(t, ref i);
            // The comment may run to the line end; the newline is then consumed below, leaving i
            // at the start of the next line.
            if (i < t.Length && t[i] == '#' && !SkipComment(t, ref i, out err)) return false;
            if (i >= t.Length) return true;
            if (t[i] == '\n') { i++; return true; }
            if (t[i] == '\r' && i + 1 < t.Length && t[i + 1] == '\n') { i += 2; return true; }
            err = "unexpected text at " + i; return false;
        }

        // Whitespace, newlines and comments between two tokens of a container.
        private static bool SkipFiller(string t, ref int i, out string err)
        {
            // Used inside arrays and inline tables, where newlines and comments may sit between
            // items; it stops at the first other character or at the end of text.
            err = null;
            for (; ; )
            {
                if (i >= t.Length) return true;
                char c = t[i];
                if (c == ' ' || c == '\t' || c == '\n') { i++; continue; }
                if (c == '\r') { if (i + 1 < t.Length && t[i + 1] == '\n') { i += 2; continue; } err = "bare CR"; return false; }
                if (c != '#') return true;
                if (!SkipComment(t, ref i, out err)) return false;
            }
        }

        private static bool IsBare(char c)
        {
            // The bare-key alphabet is ASCII letters, digits, _ and -; anything else, including
            // non-ASCII letters, needs a quoted key.
            return (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_' || c == '-';
        }

        private static bool ParseKey(string t, ref int i, List<string> parts, out string err)
        {
            // One or more parts are read, separated by dots, each bare, basic-quoted or
            // literal-quoted, with blanks allowed around the dots. Example: a . "b.c" . 'd' gives
            // the parts a, b.c and d. An empty bare part is an error, so a trailing dot is
            // refused.
            err = null;
            for (; ; )
            {
                SkipWs(t, ref i);
                if (i >= t.Length) { err = "key expected at end of file"; return false; }
                string part;
                if (t[i] == '"') { if (!ParseBasic(t, ref i, out part, out err)) return false; }
                else if (t[i] == '\'') { if (!ParseLiteral(t, ref i, out part, out err)) return false; }
                else
                {
                    int s = i;
                    while (i < t.Length && IsBare(t[i])) i++;
                    if (i == s) { err = "key expected at " + s; return false; }
                    part = t.Substring(s, i - s);
                }
                parts.Add(part);
                SkipWs(t, ref i);
                if (i < t.Length && t[i] == '.') { i++; continue; }
                return true;
            }
        }

        private static bool ParseBasic(string t, ref int i, out string val, out string err)
        {
            val = null; err = null;
            var sb = new StringBuilder();
            int s = i;
            i++;
            while (i < t.Length)
            {
                char c = t[i];
                if (c == '"') { i++; val = sb.ToString(); return true; }
                if (c == '\n' || c == '\r') break;
                if (c == '\\')
                {
                    if (i + 1 >= t.Length) break;
                    char e = t[i + 1];
                    if (e == 'u' || e == 'U')
                    {
                        int w = e == 'u' ? 4 : 8;
                        // When fewer digits remain than the escape needs, the loop ends and the
                        // string is reported as unterminated.
                        if (i + 2 + w > t.Length) break;
                        int cp;
                        if (!int.TryParse(t.Substring(i + 2, w), System.Globalization.NumberStyles.HexNumber, null, out cp))
                        { err = "bad \\u escape at " + i; return false; }
                        try { sb.Append(char.ConvertFromUtf32(cp)); }     // rejects a lone surrogate
                        catch { err = "bad \\u escape at " + i; return false; }
                        i += 2 + w;
                        continue;
                    }
                    const string esc = "btnfr\"\\e";
                    int k = esc.IndexOf(e);
                    if (k < 0) { err = "bad escape at " + i; return false; }
                    sb.Append("\b\t\n\f\r\"\\\x1B"[k]);
                    i += 2;
                    continue;
                }
                sb.Append(c);
                i++;
            }
            err = "unterminated string at " + s; return false;
        }

        private static bool ParseLiteral(string t, ref int i, out string val, out string err)
        {
            // Everything up to the next ' is taken as is, with no escapes; a CR, an LF or the end
            // of text first means unterminated.
            val = null; err = null;
            int s = i;
            i++;
            int e = i;
            while (e < t.Length && t[e] != '\'' && t[e] != '\n' && t[e] != '\r') e++;
            if (e >= t.Length || t[e] != '\'') { err = "unterminated literal string at " + s; return false; }
            val = t.Substring(i, e - i);
            i = e + 1;
            return true;
        }

        // Multi-line strings run to a closing """ / ''' that may be followed by
        // one to two more quotes, so a run of four or five quotes is content
        // and then the delimiter.
        private static bool ParseMulti(string t, ref int i, char q, out string err)
        {
            // Nothing is returned; only i moves past the string. In the basic form a backslash
            // skips the next character, so \" cannot close it. Example: """x"""" is read as
            // content x" followed by the delimiter, and the scan ends after all four closing
            // quotes.
            err = null;
            int s = i;
            i += 3;
            while (i < t.Length)
            {
                if (q == '"' && t[i] == '\\') { i += 2; continue; }
                if (t[i] == q && i + 2 < t.Length && t[i + 1] == q && t[i + 2] == q)
                {
                    i += 3;
                    for (int k = 0; k < 2 && i < t.Length && t[i] == q; k++) i++;
                    return true;
                }
                i++;
            }
            err = "unterminated multi-line string at " + s; return false;
        }

        // A value: a scalar, a string, an array or an inline table - whatever
        // it is, it has to be TOML.  Containers may span lines.
        private static bool ParseValue(string t, ref int i, int depth, out string err)
        {
            // Only checks that the text is a well-formed value and moves i past it. Three opening
            // quotes choose the multi-line reader, [ and { recurse with depth + 1, and anything
            // else is a bare token that must match _scalare.
            err = null;
            // More than 64 nested arrays or inline tables is refused, which bounds the recursion
            // depth.
            if (depth > 64) { err = "nesting too deep"; return false; }
            if (i >= t.Length) { err = "value expected at end of file"; return false; }
            char c = t[i];

            if (c == '"')
            {
                if (i + 2 < t.Length && t[i + 1] == '"' && t[i + 2] == '"') return ParseMulti(t, ref i, '"', out err);
                string x; return ParseBasic(t, ref i, out x, out err);
            }
            if (c == '\'')
            {
                if (i + 2 < t.Length && t[i + 1] == '\'' && t[i + 2] == '\'') return ParseMulti(t, ref i, '\'', out err);
                string x; return ParseLiteral(t, ref i, out x, out err);
            }
            if (c == '[')
            {
                i++;
                for (; ; )
                {
                    if (!SkipFiller(t, ref i, out err)) return false;
                    if (i >= t.Length) { err = "unclosed array"; return false; }
                    // Because ] is checked before each item, an empty array and a trailing comma
                    // before ] both close here.
                    if (t[i] == ']') { i++; return true; }
                    if (!ParseValue(t, ref i, depth + 1, out err)) return false;
                    if (!SkipFiller(t, ref i, out err)) return false;
                    if (i < t.Length && t[i] == ',') { i++; continue; }
                    break;
                }
                if (i < t.Length && t[i] == ']') { i++; return true; }
                err = "expected ',' or ']' in array at " + i; return false;
            }
            if (c == '{')
            {
                i++;
                if (!SkipFiller(t, ref i, out err)) return false;     // newlines are allowed
                // An empty {} is accepted, and after a comma a } closes the table as well.
                if (i < t.Length && t[i] == '}') { i++; return true; }    // empty table
                for (; ; )
                {
                    var parte = new List<string>();
                    if (!ParseKey(t, ref i, parte, out err)) return false;
                    SkipWs(t, ref i);
                    if (i >= t.Length || t[i] != '=') { err = "expected '=' in inline table at " + i; return false; }
                    i++; SkipWs(t, ref i);
                    if (!ParseValue(t, ref i, depth + 1, out err)) return false;
                    if (!SkipFiller(t, ref i, out err)) return false;
                    if (i < t.Length && t[i] == ',')
                    {
                        i++;
                        if (!SkipFiller(t, ref i, out err)) return false;
                        if (i < t.Length && t[i] == '}') { i++; return true; }
                        continue;
                    }
                    break;
                }
                if (i < t.Length && t[i] == '}') { i++; return true; }
                err = "expected ',' or '}' in inline table at " + i; return false;
            }

            int s = i;
            while (i < t.Length && " \t,]}#\r\n".IndexOf(t[i]) < 0) i++;
            // TOML 1.0 separates a date from its time with a space as well as
            // with T: `2026-05-01 10:00:00` stops at that space, so the token
            // is continued across it.  A space between two scalars is never
            // swallowed - the next character is not a digit then.
            if (i - s == 10 && i + 1 < t.Length && t[i] == ' ' && char.IsDigit(t[i + 1]))
            {
                // Only a 10-character token, the length of yyyy-mm-dd, followed by one space and a
                // digit is continued, so a date and time joined by a space read as one token.
                i++;
                while (i < t.Length && " \t,]}#\r\n".IndexOf(t[i]) < 0) i++;
            }
            string tok = t.Substring(s, i - s);
            // This shape check is the only validation of bare values; the error quotes at most 40
            // characters of the token.
            if (tok.Length == 0 || !_scalare.IsMatch(tok)) { err = "not a TOML value: '" + (tok.Length > 40 ? tok.Substring(0, 40) : tok) + "' at " + s; return false; }
            return true;
        }
        /// <summary>
        /// Accepts true and false, inf and nan with an optional sign, decimal integers and floats
        /// with _ separators, hex, octal and binary with 0x, 0o and 0b, and local or offset dates,
        /// date-times and times, with T, t or a space between date and time.
        /// </summary>
        private static readonly Regex _scalare = new Regex(
            @"^(true|false|[+-]?(inf|nan)|[+-]?[0-9][0-9_]*(\.[0-9][0-9_]*)?([eE][+-]?[0-9][0-9_]*)?" +
            @"|0x[0-9A-Fa-f_]+|0o[0-7_]+|0b[01_]+" +
            @"|[0-9]{4}-[0-9]{2}-[0-9]{2}([Tt ][0-9]{2}:[0-9]{2}(:[0-9]{2}(\.[0-9]+)?)?([Zz]|[+-][0-9]{2}:[0-9]{2})?)?" +
            @"|[0-9]{2}:[0-9]{2}(:[0-9]{2}(\.[0-9]+)?)?)$");

        internal sealed class Hdr
        {
            /// <summary>
            /// One header found by Scan: LineStart is where its line begins, and ContentEnd is past
            /// its last own key line, or past the header line when it has none. Path holds the
            /// dotted parts, and IsArray is true for [[...]].
            /// </summary>
            public int LineStart, ContentEnd;
            public List<string> Path;
            public bool IsArray;
        }
        internal sealed class KeyDef
        {
            /// <summary>
            /// One key = value line: FullPath is the header path plus the dotted key, In is the
            /// header object it sits under (null at top level), and ValueStart to ValueEnd is the
            /// raw value span, ending before any trailing blanks or comment.
            /// </summary>
            public List<string> FullPath;
            public Hdr In;
            public int LineStart, ValueStart, ValueEnd;
        }
    }
}
