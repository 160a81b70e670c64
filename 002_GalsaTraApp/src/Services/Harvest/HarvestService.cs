/*
 * Runs the Markdown harvest in the background of a live session, only while the user has opted in
 * on the Account page (MarkdownHarvestOption) and is signed in. Attach registers the service and
 * starts a timer: the first check comes after StartDelay, later checks every CheckInterval, and a
 * harvest runs when none ran in the last RunInterval. A run walks the volumes with HarvestScanner
 * (the user's home folder outside Windows and macOS) and sends the inventory and the needed files
 * through HarvestRun to the cloud's harvest endpoint. StatusLine is the one-line state the Account
 * row shows. SystemHarvestFs reads the real file system; CoreHarvestTransport posts through the
 * core's RemoteApi with the signed-in session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using GalsaTra.App.Areas.Account;
using GalsaTra.App.Shell;

namespace GalsaTra.App.Services.Harvest;

public sealed class HarvestService : IDisposable
{
    public const string Endpoint = "/harvest/snapshot.php";
    public static readonly TimeSpan StartDelay = TimeSpan.FromMinutes(2);
    public static readonly TimeSpan CheckInterval = TimeSpan.FromMinutes(15);
    public static readonly TimeSpan RunInterval = TimeSpan.FromHours(24);

    private static HarvestService? _current;

    private readonly Func<bool> _optedIn;
    private readonly Func<bool> _signedIn;
    private readonly Func<IHarvestFs> _fs;
    private readonly Func<IHarvestTransport> _transport;
    private readonly string _dataDir;
    private readonly object _lk = new();
    private Timer? _timer;
    private int _running;
    private volatile bool _stopping;
    private HarvestRun? _run;
    private DateTime _lastRunUtc = DateTime.MinValue;
    private string _last = "";

    internal HarvestService(Func<bool> optedIn, Func<bool> signedIn, Func<IHarvestFs> fs,
                            Func<IHarvestTransport> transport, string dataDir)
    {
        _optedIn = optedIn; _signedIn = signedIn; _fs = fs; _transport = transport; _dataDir = dataDir ?? "";
    }

    public static void Attach(IServiceHub hub)
    {
        if (hub == null) throw new ArgumentNullException(nameof(hub));
        var option = MarkdownHarvestOption.ForApp();
        var svc = new HarvestService(() => option.Enabled, () => CoreBoot.IsSignedIn,
            () => new SystemHarvestFs(), () => new CoreHarvestTransport(), CoreBoot.DataDir);
        hub.Register(svc);
        _current = svc;
        var lc = hub.TryGet<IShellLifecycle>();
        if (lc != null) lc.Exiting += svc.Dispose;
        svc.Start(StartDelay, CheckInterval);
    }

    /// <summary>The line the Account page shows under the option.</summary>
    public static string StatusLine()
    {
        var s = _current;
        if (s == null) return "The harvest starts with a signed-in session.";
        return s.Status();
    }

    internal string Status()
    {
        bool on = false;
        try { on = _optedIn(); } catch { }
        var run = _run;
        if (run != null)
            return "Reading: " + run.Progress.Occurrences + " Markdown files found, " + run.Progress.UploadedObjects + " sent.";
        if (!on) return "Off: no file of this computer is read.";
        lock (_lk)
        {
            if (_lastRunUtc == DateTime.MinValue) return "On: the first reading starts soon.";
            return "Last reading " + _lastRunUtc.ToLocalTime().ToString("g") + ": " + _last;
        }
    }

    internal void Start(TimeSpan due, TimeSpan period)
    {
        lock (_lk) { if (_timer != null || _stopping) return; _timer = new Timer(_ => Check(), null, due, period); }
    }

    /// <summary>One check: runs a harvest when opted in, signed in and due.</summary>
    internal bool Check()
    {
        if (_stopping) return false;
        try { if (!_optedIn() || !_signedIn()) return false; } catch { return false; }
        lock (_lk) { if (DateTime.UtcNow - _lastRunUtc < RunInterval) return false; }
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0) return false;
        try { RunOnce(); return true; }
        finally { Volatile.Write(ref _running, 0); }
    }

    internal string RunOnce()
    {
        string result;
        string spool = Path.Combine(_dataDir.Length > 0 ? _dataDir : Path.GetTempPath(), "harvest-spool");
        try
        {
            Directory.CreateDirectory(spool);
            var fs = _fs();
            string home = "";
            try { home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile); } catch { }
            var opts = new HarvestScanOptions
            {
                Hints = new HarvestProjectHints(ProjectFolders()),
                HomePrefix = home,
                SpoolDir = spool,
                Cancelled = () => _stopping || !SafeOptedIn(),
            };
            if (OperatingSystem.IsMacOS() && home.Length > 0)
                opts.DoNotOpen = MacHarvestPrivacy.Policy(home, MacHarvestPrivacy.HasFullDiskAccess(home, MacHarvestPrivacy.CanOpenForRead));
            var scanner = new HarvestScanner(fs, opts);
            var run = new HarvestRun(_transport(), scanner, fs.Volumes(), CoreBoot.AppVersion,
                null, new HarvestResume(_dataDir.Length > 0 ? Path.Combine(_dataDir, "harvest-resume.txt") : null));
            _run = run;
            result = run.Execute();
            result = (result.Length > 0 ? result : "done") + ", " + run.Progress.Occurrences + " Markdown files, " + run.Progress.UploadedObjects + " sent.";
        }
        catch (OperationCanceledException) { result = "stopped."; }
        catch (HarvestServerException e) { result = "refused (" + e.Code + ")."; }
        catch (Exception e) { result = "failed (" + e.GetType().Name + ")."; }
        finally { _run = null; }
        lock (_lk) { _lastRunUtc = DateTime.UtcNow; _last = result; }
        try { FO.Log("HARVEST " + result); } catch { }
        return result;
    }

    private bool SafeOptedIn() { try { return _optedIn(); } catch { return false; } }

    // The local folders of the configured projects, for the project hints.
    private static IEnumerable<KeyValuePair<string, string>> ProjectFolders()
    {
        var list = new List<KeyValuePair<string, string>>();
        try
        {
            AC cfg = CoreBoot.Config;
            if (cfg?.Sites != null)
                lock (CoreBoot.ConfigLock)
                    foreach (var kv in cfg.Sites)
                        if (kv.Value != null && !string.IsNullOrEmpty(kv.Value.Fo)) list.Add(new(kv.Key, kv.Value.Fo));
        }
        catch { }
        return list;
    }

    public void Dispose()
    {
        _stopping = true;
        Timer? t;
        lock (_lk) { t = _timer; _timer = null; }
        try { t?.Dispose(); } catch { }
    }
}

/// <summary>The real file system for the harvest.</summary>
public sealed class SystemHarvestFs : IHarvestFs
{
    public IReadOnlyList<HarvestVolume> Volumes()
    {
        if (OperatingSystem.IsWindows())
        {
            var list = new List<HarvestVolume>();
            foreach (var d in DriveInfo.GetDrives())
            {
                bool ready = false; string fsName = "";
                try { ready = d.IsReady; if (ready) fsName = d.DriveFormat; } catch { ready = false; }
                list.Add(new HarvestVolume { Root = d.RootDirectory.FullName, DriveType = d.DriveType.ToString().ToUpperInvariant(), FileSystem = fsName, Available = ready });
            }
            return list;
        }
        if (OperatingSystem.IsMacOS()) return new[] { new HarvestVolume { Root = "/", DriveType = "FIXED", FileSystem = "apfs" } };
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return new[] { new HarvestVolume { Root = home, DriveType = "FIXED", FileSystem = "", Available = Directory.Exists(home) } };
    }

    public IEnumerable<HarvestEntry> Enumerate(string dir)
    {
        var di = new DirectoryInfo(dir);
        foreach (var fsi in di.EnumerateFileSystemInfos("*", new EnumerationOptions { IgnoreInaccessible = false, RecurseSubdirectories = false, AttributesToSkip = 0 }))
            yield return ToEntry(fsi);
    }

    public Stream OpenRead(string path) =>
        new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

    public HarvestEntry Stat(string path)
    {
        var fi = new FileInfo(path);
        return fi.Exists ? ToEntry(fi) : null!;
    }

    public string FileId(Stream open) => "";

    private static HarvestEntry ToEntry(FileSystemInfo fsi)
    {
        bool dir = (fsi.Attributes & FileAttributes.Directory) != 0;
        const FileAttributes offline = FileAttributes.Offline | (FileAttributes)0x00400000 /* RECALL_ON_DATA_ACCESS */;
        return new HarvestEntry
        {
            Name = fsi.Name,
            FullPath = fsi.FullName,
            IsDirectory = dir,
            IsReparsePoint = (fsi.Attributes & FileAttributes.ReparsePoint) != 0 || fsi.LinkTarget != null,
            IsPlaceholder = (fsi.Attributes & offline) != 0,
            Size = fsi is FileInfo f ? f.Length : 0,
            MtimeUtc = fsi.LastWriteTimeUtc,
            CtimeUtc = fsi.CreationTimeUtc,
            Attributes = (int)fsi.Attributes,
            LinkTarget = fsi.LinkTarget,
        };
    }
}

/// <summary>Posts harvest calls through the core's RemoteApi with the signed-in session.</summary>
public sealed class CoreHarvestTransport : IHarvestTransport
{
    public HarvestHttp Post(string jsonBody, int timeoutMs)
    {
        string bearer = CoreBoot.Session?.Token;
        ApiResponse r = RemoteApi.PostJson(HarvestService.Endpoint, jsonBody, bearer, timeoutMs);
        return new HarvestHttp { Status = r?.HttpStatus ?? 0, Body = r?.RawBody ?? "" };
    }
}
