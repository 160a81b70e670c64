/*
 * Finds which assistant CLIs are available and launches child processes for agent sessions, and
 * supplies the real clock, environment and filesystem those sessions use. Detect asks a locator
 * for each of the two providers and, when a binary is found, asks a probe for its version.
 * SystemProcessLauncher turns a ProcessSpec into a running process in a fixed order: it lowers
 * priority (on Windows by handing the whole launch to WinLowPriorityProcess), confines the child
 * to the spec's job if one is given, then feeds and closes stdin. The result is a SystemProcess,
 * which drains stderr in the background and kills the process tree only while the original process
 * is still the one it started.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using GalsaTra.App.Services.Governor;

namespace GalsaTra.App.Services.AgentHost;

/// Provider detection: whether a binary of the provider is available.
/// GalsaTra does not authenticate either CLI: it reports what is there and
/// the local CLI decides when it runs.
public sealed class DetectedProvider
{
    public string Provider;
    public string DisplayName;
    public bool Found;
    public string Version;
    public string Reason;
    public string State;
    public string StateReason;
}

public static class AgentProviders
{
    /// <summary>
    /// Any provider id other than CODEX, including an unknown one, is shown as Claude Code.
    /// </summary>
    public static string DisplayName(string provider) => provider == "CODEX" ? "Codex" : "Claude Code";

    public static List<DetectedProvider> Detect(IProviderLocator locator, IVersionProbe probe)
    {
        var list = new List<DetectedProvider>();
        // The provider list is fixed, so detection always yields two entries in this order,
        // whether or not each one was found.
        foreach (var p in new[] {"CLAUDE_CODE", "CODEX"})
        {
            ProviderBinary bin = locator.Locate(p, out var reason);
            // Found is true exactly when the locator returned a binary; the locator's reason is
            // kept either way.
            var d = new DetectedProvider {Provider = p, DisplayName = DisplayName(p), Found = bin != null, Reason = reason};
            if (bin != null && probe != null)
            {
                // A missing probe or a failing one only leaves Version null; detection of the
                // other provider goes on.
                try { d.Version = probe.Version(bin); } catch { d.Version = null; }
            }
            list.Add(d);
        }
        return list;
    }
}

/// What the host launches: a provider CLI or another child process.
public sealed class ProcessSpec
{
    public string FileName;
    public List<string> Args = new();
    public string WorkingDirectory;
    /// <summary>
    /// Keys compare case-insensitively, so two spellings of one variable cannot both be set.
    /// </summary>
    public Dictionary<string, string> Environment = new(StringComparer.OrdinalIgnoreCase);
    public string StdinText;
    public bool LowPriority;
    /// The run's resource container. When present the process is put in it,
    /// and a process that cannot be put in it is killed and the launch
    /// refused.
    public ITaskJob Job;
}

/// A provider binary with the arguments needed to reach it.
public sealed class ProviderBinary
{
    public string Provider;
    public string Path;
    /// Arguments placed before GalsaTra's.
    public List<string> PrefixArgs = new();
}

/// Production clock, environment, and the real filesystem the session creates
/// its ephemeral directories with.
public sealed class SystemClock : IAgentClock
{
    public DateTime UtcNow => DateTime.UtcNow;
}

public sealed class SystemEnvironment : IAgentEnvironment
{
    public string Get(string name)
    {
        try { return Environment.GetEnvironmentVariable(name); } catch { return null; }
    }
}

public sealed class SystemWorkspaceFs : IAgentWorkspaceFs
{
    public string CreateEphemeral(string root)
    {
        Directory.CreateDirectory(root);
        // Each call makes a fresh directory under root, named t- followed by the first 16 hex
        // digits of a new GUID.
        var dir = Path.Combine(root, "t-" + Guid.NewGuid().ToString("N").Substring(0, 16));
        Directory.CreateDirectory(dir);
        return dir;
    }
    public void CreateDirectory(string path) => Directory.CreateDirectory(path);
    public void WriteFile(string path, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // The parent directory is created first, and the file is written as UTF-8 without a
        // byte-order mark.
        File.WriteAllText(path, content, new UTF8Encoding(false));
    }
    public bool DeleteTree(string path)
    {
        // The spawned child may still hold the directory for a moment after
        // it exits; deletion is best-effort and never fails the session.
        for (var i = 0; i < 5 && Directory.Exists(path); i++)
        {
            try
            {
                foreach (var f in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
                    try { File.SetAttributes(f, FileAttributes.Normal); } catch { }
                Directory.Delete(path, true);
            }
            catch (IOException) { System.Threading.Thread.Sleep(100 * (i + 1)); }
            catch (UnauthorizedAccessException) { System.Threading.Thread.Sleep(100 * (i + 1)); }
        }
        return !Directory.Exists(path);
    }
    public bool Exists(string path) => Directory.Exists(path) || File.Exists(path);
    public IEnumerable<string> AllFiles(string path) => Directory.Exists(path)
        ? Directory.GetFiles(path, "*", SearchOption.AllDirectories) : Array.Empty<string>();
    public string ReadFile(string path) => File.ReadAllText(path);
}

public sealed class SystemProcessLauncher : IAgentProcessLauncher
{
    /// The nice binary that lowers a process's CPU priority on POSIX
    /// (checked with File.Exists before use).
    internal const string UnixNice = "/usr/bin/nice";
    /// <summary>
    /// This is the niceness passed to nice; a higher value means a lower CPU priority on POSIX.
    /// </summary>
    internal const int UnixNiceValue = 10;

    public IAgentProcess Start(ProcessSpec spec)
    {
        // On Windows, low priority and job confinement are both handled by WinLowPriorityProcess,
        // and the rest of this method does not run.
        if ((spec.LowPriority || spec.Job != null) && OperatingSystem.IsWindows())
            return WinLowPriorityProcess.Start(spec);
        var fileName = spec.FileName;
        var args = spec.Args;
        var reniced = false;
        // When nice exists, the command becomes nice -n 10 followed by the file and its arguments;
        // for example, git status turns into /usr/bin/nice -n 10 git status. Without nice,
        // priority is lowered after the start instead.
        if (spec.LowPriority && !OperatingSystem.IsWindows() && File.Exists(UnixNice))
        {
            args = new List<string> {"-n", UnixNiceValue.ToString(System.Globalization.CultureInfo.InvariantCulture), spec.FileName};
            args.AddRange(spec.Args);
            fileName = UnixNice;
            reniced = true;
        }
        var psi = new ProcessStartInfo
        {
            FileName = fileName,
            WorkingDirectory = spec.WorkingDirectory ?? "",
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = new UTF8Encoding(false),
            StandardErrorEncoding = new UTF8Encoding(false),
            StandardInputEncoding = new UTF8Encoding(false),
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        // The inherited environment is cleared first, so the child sees only the variables in the
        // spec.
        psi.Environment.Clear();
        foreach (var kv in spec.Environment) psi.Environment[kv.Key] = kv.Value;
        var proc = Process.Start(psi);
        if (proc == null) throw new InvalidOperationException("the process did not start");
        // This runs only when nice was not used, and a failure to set the priority class is
        // ignored.
        if (spec.LowPriority && !reniced)
        {
            try { proc.PriorityClass = ProcessPriorityClass.BelowNormal; }
            catch (Win32Exception) { /* best effort */ }
            catch (InvalidOperationException) { }
        }
        var rp = new SystemProcess(proc);
        // Job assignment happens before any input is written, so a child that cannot be confined
        // is killed before it receives its stdin.
        if (spec.Job != null && !spec.Job.Assign(rp.Handle, proc.Id))
        {
            // Started but not confined: it never runs outside a container.
            try { rp.KillTree(); } catch { }
            rp.Dispose();
            throw new TaskContainmentException("the task could not be put in its resource container");
        }
        try
        {
            // Closing stdin, whether or not text was written, gives the child end of input, so it
            // never waits on the host for more.
            if (spec.StdinText != null) proc.StandardInput.Write(spec.StdinText);
            proc.StandardInput.Close();
        }
        catch (IOException) { /* the child may already have exited */ }
        return rp;
    }
}

internal sealed class SystemProcess : IAgentProcess
{
    private readonly Process _p;
    private readonly long _created;
    private long _err;
    public SystemProcess(Process p)
    {
        _p = p;
        // The start time, as a UTC file time, is the identity that KillTree checks; it is 0 when
        // it cannot be read.
        try { _created = p.StartTime.ToUniversalTime().ToFileTimeUtc(); } catch { _created = 0; }
        // Stderr carries nothing the host reads, so it is drained and
        // counted, never buffered.
        _ = Task.Run(async () =>
        {
            // Each read adds the number of characters it returned, using Interlocked because
            // StderrBytes reads the counter from other threads. The loop ends at end of stream or
            // on any error.
            var buf = new char[4096];
            try
            {
                int n;
                while ((n = await _p.StandardError.ReadAsync(buf, 0, buf.Length).ConfigureAwait(false)) > 0)
                    System.Threading.Interlocked.Add(ref _err, n);
            }
            catch { }
        });
    }
    public int Id => _p.Id;
    public nint Handle
    {
        // This accessor and the ones below return a fallback instead of throwing once the process
        // can no longer be queried: a zero handle, false for BelowNormal, true for HasExited and
        // -1 for ExitCode.
        get { try { return _p.Handle; } catch { return IntPtr.Zero; } }
    }
    public long StderrBytes => System.Threading.Interlocked.Read(ref _err);
    public bool BelowNormal
    {
        get
        {
            try
            {
                var c = _p.PriorityClass;
                // The Idle class also counts as lowered priority.
                return c == ProcessPriorityClass.BelowNormal || c == ProcessPriorityClass.Idle;
            }
            catch { return false; }
        }
    }
    public Task<string> ReadLineAsync(CancellationToken ct) => _p.StandardOutput.ReadLineAsync(ct).AsTask();
    public bool HasExited { get { try { return _p.HasExited; } catch { return true; } } }
    public int ExitCode { get { try { return _p.ExitCode; } catch { return -1; } } }
    public Task WaitForExitAsync(CancellationToken ct) => _p.WaitForExitAsync(ct);
    public void KillTree()
    {
        int pid;
        // If the pid cannot be read there is nothing to kill, so the call returns without error.
        try { pid = _p.Id; } catch { return; }
        // The identity predicate protects a pid GalsaTra did not start: a pid
        // whose creation time has since changed is never killed.
        ProcessTree.KillTree(pid, _created, () => !HasExited, () =>
        {
            // The delegate kills the wrapped process itself and ignores the errors raised when it
            // has already exited.
            try { _p.Kill(); } catch (InvalidOperationException) { } catch (Win32Exception) { }
        }, null, null, 20);
    }
    public void Dispose()
    {
        // Disposal never throws.
        try { _p.Dispose(); } catch { }
    }
}
