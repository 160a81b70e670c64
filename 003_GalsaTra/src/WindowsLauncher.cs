/*
 * Implements the Windows host actions: opening an allowed URL or an existing folder through the
 * shell, reporting the running executable's path, and starting a detached copy. It also runs the
 * backend as a hidden child that shares this process's standard handles. RelaunchWithStdio blocks
 * until the child ends or, when a caller PID was given and verified, until that caller ends. It
 * turns the outcome into an exit code plus a short reason string. HardExit ends the process
 * through ExitProcess, and the other public methods report failure as false or an empty string
 * instead of throwing.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
namespace GalsaTra;

// Windows host facilities: the shell opens URLs and folders.
[SupportedOSPlatform("windows")]
internal sealed class WindowsLauncher : ILauncher
{
    public bool OpenUrl(string url)
    {
        // The scheme check runs before the shell sees the string, so a rejected URL never reaches
        // Process.Start.
        if (!UrlPolicy.IsAllowed(url)) return false;
        try
        {
            ProcessStartInfo psi = new ProcessStartInfo(url) { UseShellExecute = true };
            // The Process object is disposed at once; only whether the start succeeded matters.
            using (Process.Start(psi)) { return true; }
        }
        catch { return false; }
    }

    public bool OpenFolder(string path)
    {
        // Empty, whitespace-only or non-existent paths are refused before explorer.exe is started.
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) return false;
        try
        {
            using (Process.Start("explorer.exe", path)) { return true; }
        }
        catch { return false; }
    }

    public string SelfLaunchPath
    {
        // An empty string stands for an unknown path, both when the runtime has none and when
        // reading it throws.
        get { try { return Environment.ProcessPath ?? ""; } catch { return ""; } }
    }

    public bool StartDetached(string exe, string args)
    {
        if (string.IsNullOrEmpty(exe)) return false;
        try
        {
            ProcessStartInfo psi = new ProcessStartInfo(exe, args ?? "") { UseShellExecute = true };
            // The child starts in the executable's own folder; a bare file name yields an empty
            // string here.
            psi.WorkingDirectory = Path.GetDirectoryName(exe) ?? "";
            using (Process.Start(psi)) { return true; }
        }
        catch { return false; }
    }

    // ---- Hidden relaunch that keeps the CLI's OWN input/output ----
    //
    // Set the inherit flag on THIS process's own standard handles and create the backend with
    // CREATE_NO_WINDOW plus inheritHandles on those handles. No window, and every line the
    // CLI writes lands on the caller's own file, pipe, or nowhere.
    private const int STARTF_USESTDHANDLES = 0x00000100;
    private const uint CREATE_NO_WINDOW = 0x08000000;
    private const uint HANDLE_FLAG_INHERIT = 0x00000001;
    private const uint INFINITE = 0xFFFFFFFF;
    /// <summary>
    /// SYNCHRONIZE lets the caller's handle be waited on, and PROCESS_QUERY_LIMITED_INFORMATION
    /// lets GetProcessTimes read its start time.
    /// </summary>
    private const uint SYNCHRONIZE = 0x00100000;
    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

    /// <summary>
    /// Mirrors the native STARTUPINFOW layout field for field. cb must carry the marshalled size,
    /// and the three standard handle fields are honoured only when dwFlags includes
    /// STARTF_USESTDHANDLES.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb;
        public string lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars;
        public int dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }
    private struct PROCESS_INFORMATION
    {
        public IntPtr hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateProcessW(string app, StringBuilder cmd,
        IntPtr pa, IntPtr ta, bool inherit, uint flags, IntPtr env, string cwd,
        ref STARTUPINFO si, out PROCESS_INFORMATION pi);
    [DllImport("kernel32.dll")] private static extern IntPtr GetStdHandle(int which);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetHandleInformation(IntPtr h, uint mask, uint flags);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WaitForMultipleObjects(uint n, IntPtr[] hs, bool all, uint ms);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetExitCodeProcess(IntPtr h, out uint code);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);
    [DllImport("kernel32.dll")] private static extern void ExitProcess(uint code);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessTimes(IntPtr h, out long creation, out long exit,
        out long kernel, out long user);
    [DllImport("kernel32.dll")] private static extern IntPtr GetCurrentProcess();

    public bool RelaunchWithStdio(string exe, string args, int clientPid,
                                  Action<int>? onStarted, out int exitCode, out string? why)
    {
        exitCode = 1;
        why = null;

        // -10, -11 and -12 are GetStdHandle's selectors for standard input, output and error. A
        // missing stderr is tolerated further down, but input and output are required.
        IntPtr stdin = GetStdHandle(-10), stdout = GetStdHandle(-11), stderr = GetStdHandle(-12);
        if (!Valid(stdin) || !Valid(stdout))
        {
            why = "no standard input/output handles";
            return false;
        }

        // Make THIS process's standard handles inheritable so the CLI gets the
        // caller's own input and output.
        if (!SetHandleInformation(stdin, HANDLE_FLAG_INHERIT, HANDLE_FLAG_INHERIT) ||
            !SetHandleInformation(stdout, HANDLE_FLAG_INHERIT, HANDLE_FLAG_INHERIT))
        {
            why = "the standard handles cannot be inherited (" + Marshal.GetLastWin32Error() + ")";
            return false;
        }
        if (Valid(stderr) && !SetHandleInformation(stderr, HANDLE_FLAG_INHERIT, HANDLE_FLAG_INHERIT))
            stderr = IntPtr.Zero;   // tolerable - stderr just goes wherever it already went

        // Optionally watch the calling process. It must have started no later than this
        // process (with a second of slack), so a reused PID is not mistaken for it.
        IntPtr parentWatch = IntPtr.Zero;
        if (clientPid > 0)
        {
            parentWatch = OpenProcess(SYNCHRONIZE | PROCESS_QUERY_LIMITED_INFORMATION,
                                      false, clientPid);
            long creation, exit, kernel, user;
            // The short-circuit order makes times be read only from a handle that opened. The
            // caller counts as identified only if it was created no later than one second after
            // this process. For example, a process created 2 s after this one is taken as an
            // unrelated process reusing the PID and is not watched.
            bool identified = parentWatch != IntPtr.Zero
                && GetProcessTimes(parentWatch, out creation, out exit, out kernel, out user)
                && GetProcessTimes(GetCurrentProcess(), out long mine, out exit, out kernel, out user)
                && creation <= mine + 10000000L;   // FILETIME is 100 ns - allow 1 s of skew
            // An unidentified caller is dropped instead of failing the relaunch, so the wait below
            // then covers only the child.
            if (!identified)
            {
                if (parentWatch != IntPtr.Zero) CloseHandle(parentWatch);
                parentWatch = IntPtr.Zero;
            }
        }

        // The executable is quoted as the first token of the child's command line; args are
        // appended verbatim, so any quoting inside them must already be in place.
        StringBuilder cmdline = new StringBuilder("\"" + exe + "\" " + args);
        STARTUPINFO si = new STARTUPINFO();
        si.cb = Marshal.SizeOf(typeof(STARTUPINFO));
        si.dwFlags = STARTF_USESTDHANDLES;
        si.hStdInput = stdin;
        si.hStdOutput = stdout;
        // A zero stderr leaves the child's error handle unset instead of passing an invalid value.
        si.hStdError = Valid(stderr) ? stderr : IntPtr.Zero;

        PROCESS_INFORMATION pi;
        // Inheritance is switched on so the flagged standard handles reach the child, and
        // CREATE_NO_WINDOW keeps a console window from appearing.
        bool ok = CreateProcessW(exe, cmdline, IntPtr.Zero, IntPtr.Zero,
                                 /*inheritHandles*/ true, CREATE_NO_WINDOW,
                                 IntPtr.Zero, null, ref si, out pi);
        if (!ok)
        {
            // The error code is read before CloseHandle so that call cannot overwrite it.
            int err = Marshal.GetLastWin32Error();
            if (parentWatch != IntPtr.Zero) CloseHandle(parentWatch);
            why = "CreateProcess of " + exe + " failed (" + err + ")";
            return false;
        }

        try
        {
            CloseHandle(pi.hThread);   // the thread handle is not needed

            if (onStarted != null)
            {
                try { onStarted(pi.dwProcessId); }
                catch { /* a diagnostics callback must never change the child status */ }
            }
            // From here on the method returns true: the child exists, and the reason string
            // records its PID even if the wait below fails.
            why = "started pid " + pi.dwProcessId;

            IntPtr[] handles = (parentWatch != IntPtr.Zero)
                ? new IntPtr[] { pi.hProcess, parentWatch } : new IntPtr[] { pi.hProcess };
            // The result is the index of the signalled handle: 0 for the child, 1 for the watched
            // caller, anything else a failed wait.
            uint woken = WaitForMultipleObjects((uint)handles.Length, handles, false, INFINITE);
            uint code;
            if (woken == 0)   // the child itself finished: report its real status
            {
                // exitCode keeps its initial 1 if the child's status cannot be read.
                if (GetExitCodeProcess(pi.hProcess, out code)) exitCode = (int)code;
            }
            else if (woken == 1)
            {
                // The PARENT ended while the child was still running; its output
                // pipes are gone. Exit 0 rather than reporting the cut.
                exitCode = 0;
            }
            else
            {
                // WAIT_FAILED - wait directly on the child rather than guess.
                WaitForMultipleObjects(1, new IntPtr[] { pi.hProcess }, false, INFINITE);
                if (GetExitCodeProcess(pi.hProcess, out code)) exitCode = (int)code;
            }
        }
        catch { /* a local wait error is not fatal */ }

        return true;
    }

    /// <summary>
    /// Both zero and -1 (INVALID_HANDLE_VALUE) count as no handle.
    /// </summary>
    private static bool Valid(IntPtr h) { return h != IntPtr.Zero && h != new IntPtr(-1); }

    /// <summary>
    /// The code is passed straight to ExitProcess as unsigned, so -1 becomes 0xFFFFFFFF.
    /// </summary>
    public void HardExit(int code) { ExitProcess((uint)code); }
}
