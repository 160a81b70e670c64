/*
 * Implements the macOS host actions on top of /usr/bin/open and libSystem. URLs that pass the
 * scheme check and existing folders are handed to open, and the launch path is reduced to the
 * enclosing .app bundle when there is one. Detached starts go through Launch Services for bundles
 * or a direct process start otherwise, with Windows-quoted argument lines split into separate
 * tokens. RelaunchWithStdio runs the backend on the inherited standard streams and polls the child
 * and, when given, the caller's PID.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
namespace GalsaTra;

// macOS host facilities. `/usr/bin/open` bridges URLs and folders to the
// user session the app is running in.
[SupportedOSPlatform("macos")]
internal sealed class MacLauncher : ILauncher
{
    // Name the one fixed macOS path rather than searching PATH.
    internal const string Open = "/usr/bin/open";

    /// <summary>
    /// kill with signal 0 serves only as an existence probe in Alive; SetLastError lets errno be
    /// read through GetLastWin32Error.
    /// </summary>
    [DllImport("/usr/lib/libSystem.dylib", SetLastError = true)]
    private static extern int kill(int pid, int sig);

    [DllImport("/usr/lib/libSystem.dylib", EntryPoint = "_exit")]
    private static extern void SysExit(int status);

    /// <summary>
    /// The errno value for no such process, the only result Alive treats as gone.
    /// </summary>
    private const int ESRCH = 3;

    private static bool RunOpen(params string[] args)
    {
        try
        {
            // Without the shell, each ArgumentList entry becomes its own argv item, so a path
            // containing spaces is never re-split.
            ProcessStartInfo psi = new ProcessStartInfo(Open) { UseShellExecute = false, CreateNoWindow = true };
            foreach (string a in args) psi.ArgumentList.Add(a);
            using (Process p = Process.Start(psi)!)
            {
                if (p == null) return false;
                // Bound it: a hung LaunchServices query must not wedge the UI.
                if (!p.WaitForExit(15000)) return true;
                // After a run that ends in time, only exit status 0 counts as success; a run still
                // going after 15 s has already returned true above.
                return p.ExitCode == 0;
            }
        }
        catch { return false; }
    }

    /// <summary>
    /// The scheme check short-circuits, so a rejected URL never starts a process.
    /// </summary>
    public bool OpenUrl(string url) { return UrlPolicy.IsAllowed(url) && RunOpen(url); }
    public bool OpenFolder(string path)
    {
        return !string.IsNullOrWhiteSpace(path) && Directory.Exists(path) && RunOpen(path);
    }

    // The bundle holding an executable, named STRUCTURALLY: an absolute
    // <root>/<Name>.app/Contents/MacOS/<bin> yields <root>/<Name>.app. Anything
    // else (a dev or portable layout) yields null.
    internal static string? AppBundleOf(string? exe)
    {
        // Only absolute paths qualify. E.g. "/Apps/Sync.app/Contents/MacOS/sync" splits into six
        // parts ("", "Apps", "Sync.app", "Contents", "MacOS", "sync"), and joining the first three
        // gives "/Apps/Sync.app".
        if (string.IsNullOrEmpty(exe) || exe[0] != '/') return null;
        string[] parts = exe.Split('/');
        int i = parts.Length;
        // At least five parts are needed: the empty root segment, the bundle name, Contents, MacOS
        // and a non-empty binary name.
        if (i < 5 || parts[i - 1].Length == 0 || parts[i - 2] != "MacOS"
            || parts[i - 3] != "Contents") return null;
        string name = parts[i - 4];
        // A name that is just ".app" fails the length test, and the suffix check ignores case.
        if (name.Length <= 4 || !name.EndsWith(".app", StringComparison.OrdinalIgnoreCase)) return null;
        return string.Join("/", parts, 0, i - 3);
    }

    public string SelfLaunchPath
    {
        get {
            // If reading the path throws, raw stays empty, AppBundleOf returns null and the getter
            // yields an empty string.
            string raw = ""; try { raw = Environment.ProcessPath ?? ""; } catch { }
            // Relaunch THE BUNDLE the user launched, not the nested executable.
            // Outside a bundle the executable path itself is returned.
            string? bundle = AppBundleOf(raw);
            return bundle ?? raw;
        }
    }

    public bool StartDetached(string exe, string args)
    {
        if (string.IsNullOrEmpty(exe)) return false;
        // A bundle is started through Launch Services (`open -n`), which gives the child a
        // true bundle image in the user's session. Any other executable is started directly.
        if (exe.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
        {
            // Arguments only reach the relaunched copy after --args.
            if (string.IsNullOrEmpty(args))
                return RunOpen("-n", exe);
            // E.g. args `--a "b c"` give open the tokens -n, the bundle path, --args, --a and b c.
            List<string> a = new List<string> { "-n", exe, "--args" };
            a.AddRange(SplitArgs(args));
            return RunOpen(a.ToArray());
        }
        try
        {

            // Any other executable starts without the shell, from its own folder, with the
            // argument line passed as one string.
            ProcessStartInfo psi = new ProcessStartInfo(exe, args ?? "") { UseShellExecute = false };
            psi.WorkingDirectory = Path.GetDirectoryName(exe) ?? "";
            using (Process p = Process.Start(psi)!) { return p != null; }
        }
        catch { return false; }
    }

    // Split an argument line the way the parent wrote it: Windows-style quoting, where an
    // embedded `"` is escaped as backslash-quote. A plain space split would shred a quoted
    // path, and `open` does NOT re-quote what it was handed, so hand it INDIVIDUAL tokens.
    internal static string[] SplitArgs(string a)
    {
        // An empty line yields no tokens at all, not one empty token.
        List<string> o = new List<string>();
        if (string.IsNullOrEmpty(a)) return o.ToArray();
        StringBuilder cur = new StringBuilder();
        // any marks that a token has begun, so a bare `""` still produces one empty token.
        bool inQ = false, any = false;
        for (int i = 0; i < a.Length; i++)
        {
            char c = a[i];
            if (c == '\\')
            {
                // Counts the whole run of backslashes, leaving i on the first character after it.
                int n = 0; while (i < a.Length && a[i] == '\\') { n++; i++; }
                if (i < a.Length && a[i] == '"')
                {
                    // Backslashes before a quote: halve the run, and only an ODD
                    // count means the quote that follows is escaped.
                    cur.Append('\\', n / 2);
                    // E.g. three backslashes then a quote give one backslash plus a literal quote.
                    // Two backslashes then a quote give one backslash and leave the quote to open
                    // or close a quoted part.
                    if ((n % 2) == 1) { cur.Append('"'); i++; }
                }
                else cur.Append('\\', n);
                // Step back: the loop itself advances to the next unread character.
                i--;
                // Backslashes always count as token content, even when the run collapses to
                // nothing.
                any = true; continue;
            }
            if (c == '"')
            {
                // Inside quotes a doubled quote is a literal quote and keeps the quoted part open,
                // so `"a""b"` reads as a"b.
                if (inQ && i + 1 < a.Length && a[i + 1] == '"') { cur.Append('"'); i++; any = true; continue; }
                inQ = !inQ; any = true; continue;
            }
            if ((c == ' ' || c == '\t') && !inQ)
            {
                // Spaces or tabs outside quotes end at most one token, so repeated separators
                // never add empty tokens.
                if (any) { o.Add(cur.ToString()); cur.Clear(); any = false; }
                continue;
            }
            cur.Append(c); any = true;
        }
        if (any) o.Add(cur.ToString());
        return o.ToArray();
    }

    // Is the calling client still alive? kill(pid, 0) probes existence without
    // signalling. ESRCH is the only definite "gone"; EPERM means the process
    // EXISTS but is owned by someone else - so it must read as alive, never as
    // dead.
    private static bool Alive(int pid)
    {
        if (kill(pid, 0) == 0) return true;
        return Marshal.GetLastWin32Error() != ESRCH;
    }

    public bool RelaunchWithStdio(string exe, string args, int clientPid,
                                  Action<int>? onStarted, out int exitCode, out string? why)
    {
        exitCode = 1;
        why = null;

        Process child;
        try
        {
            // With nothing redirected, the child writes straight to this process's own standard
            // streams.
            ProcessStartInfo psi = new ProcessStartInfo(exe, args ?? "")
            {
                UseShellExecute = false,
                RedirectStandardInput = false, RedirectStandardOutput = false, RedirectStandardError = false,
            };
            child = Process.Start(psi)!;
            if (child == null) { why = "the child did not start"; return false; }
        }
        catch (Exception e)
        {
            why = "start of " + exe + " failed (" + e.GetType().Name + ")";
            return false;
        }

        // Disposing releases only the managed Process object; returning early for a vanished
        // caller leaves the child running.
        using (child)
        {
            if (onStarted != null)
            {
                try { onStarted(child.Id); }
                catch { /* a diagnostics callback must never change what the child does */ }
            }
            why = "started pid " + child.Id;
            // Poll rather than block so a vanished client is noticed while
            // the child still runs.
            while (!child.WaitForExit(250))
            {
                // Every 250 ms the caller is probed; a clientPid of zero or less disables the
                // probe, so the loop waits on the child alone.
                if (clientPid > 0 && !Alive(clientPid))
                {
                    exitCode = 0;   // the client is gone, so the child's own
                    return true;    // stdout/stderr pipes are already broken -
                }                   // do not report the cut as a failure
            }
            // If the exit code cannot be read, exitCode keeps its initial 1.
            try { exitCode = child.ExitCode; } catch { }
        }
        return true;
    }

    public void HardExit(int code)
    {
        // _exit does not return when it succeeds; Environment.Exit only runs if the native call
        // throws.
        try { SysExit(code); } catch { }
        Environment.Exit(code);
    }
}
