/*
 * Walks the volumes for Markdown files and hands each finding to the run as a HarvestOccurrence.
 * A directory is entered unless the policy (DoNotOpen, the entry's own reason, a link) says no;
 * those become directory errors or links not followed. Each Markdown file is classified: excluded
 * by the owner, a cloud placeholder, too large, or read. A read copies the bytes to the spool
 * folder while hashing them, retried as the options say; a file that changes while being read is
 * unstable, one that disappears has vanished, a sharing refusal is locked. Every file counts once
 * in FilesDiscovered and once in one of the HarvestTerms. Also holds the digests the run sends:
 * the line digest of one inventory line and the manifest hash over all of them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace GalsaTra.App.Services.Harvest;

/// <summary>A project a file probably belongs to, and why.</summary>
public sealed class HarvestProjectHint
{
    public string Site = "";
    public string Reason = "";
}

/// <summary>
/// The local folders of the user's projects: a file under one of them is sent with that project
/// as a hint.
/// </summary>
public sealed class HarvestProjectHints
{
    public const string UnderProjectFolder = "UNDER_PROJECT_FOLDER";

    private readonly List<KeyValuePair<string, string>> _folders = new();

    public HarvestProjectHints(IEnumerable<KeyValuePair<string, string>> siteFolders)
    {
        foreach (var kv in siteFolders ?? Array.Empty<KeyValuePair<string, string>>())
            if (!string.IsNullOrEmpty(kv.Key) && !string.IsNullOrEmpty(kv.Value))
                _folders.Add(new KeyValuePair<string, string>(kv.Key, Path.TrimEndingDirectorySeparator(Path.GetFullPath(kv.Value))));
    }

    /// <summary>The hints for one file, or null when it lies under no project folder.</summary>
    public List<HarvestProjectHint>? For(string fullPath)
    {
        List<HarvestProjectHint>? hints = null;
        foreach (var kv in _folders)
        {
            string f = kv.Value;
            if (fullPath.Length > f.Length && fullPath.StartsWith(f, HarvestScanner.PathCase)
                && (fullPath[f.Length] == Path.DirectorySeparatorChar || fullPath[f.Length] == Path.AltDirectorySeparatorChar))
                (hints ??= new()).Add(new HarvestProjectHint { Site = kv.Key, Reason = UnderProjectFolder });
        }
        return hints;
    }
}

/// <summary>The walk of one harvest: finds the Markdown files and classifies each one.</summary>
public sealed class HarvestScanner
{
    /// <summary>The file name endings read as Markdown.</summary>
    public static readonly string[] MarkdownExtensions = { ".md", ".markdown", ".mdown", ".mkd" };

    internal static StringComparison PathCase =>
        OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

    private readonly IHarvestFs _fs;
    private readonly HarvestScanOptions _o;

    public int FilesDiscovered { get; private set; }
    /// <summary>Files seen but not turned into an occurrence; the walk keeps this at zero
    /// unless a classification fails outright.</summary>
    public int FilesSilentlySkipped { get; private set; }
    public Dictionary<string, int> Terms { get; } = HarvestTerms.All.ToDictionary(t => t, _ => 0);
    public List<HarvestVolume> VolumesUnavailable { get; } = new();

    public HarvestScanner(IHarvestFs fs, HarvestScanOptions? options = null)
    {
        _fs = fs ?? throw new ArgumentNullException(nameof(fs));
        _o = options ?? new HarvestScanOptions();
    }

    /// <summary>True once the owner has said stop.</summary>
    public bool Stop()
    {
        try { return _o.Cancelled(); } catch { return false; }
    }

    public static bool IsMarkdown(string name) =>
        MarkdownExtensions.Any(e => name.EndsWith(e, StringComparison.OrdinalIgnoreCase));

    /// <summary>Walks every volume, depth first, and hands each finding to <paramref name="found"/>.</summary>
    public void Scan(Action<HarvestOccurrence> found, IReadOnlyList<HarvestVolume> volumes)
    {
        foreach (var v in volumes)
        {
            if (Stop()) return;
            if (!v.Available || !Directory.Exists(v.Root)) { VolumesUnavailable.Add(v); continue; }
            DateTime until = _o.UtcNow() + _o.VolumeBudget;
            var seen = new HashSet<string>(OperatingSystem.IsLinux() ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase);
            var dirs = new Stack<string>();
            dirs.Push(v.Root);
            while (dirs.Count > 0)
            {
                if (Stop() || _o.UtcNow() > until) return;
                // While paused the walk waits in steps of half a second, seeing a stop at once.
                while (_o.Paused() && !Stop()) System.Threading.Thread.Sleep(500);
                string dir = dirs.Pop();
                if (!seen.Add(dir)) { found(DirError(dir, HarvestPolicy.ReparseLoop)); continue; }
                List<HarvestEntry> entries;
                try { entries = _fs.Enumerate(dir).ToList(); }
                catch (UnauthorizedAccessException) { found(DirError(dir, HarvestPolicy.AccessDenied)); continue; }
                catch (DirectoryNotFoundException) { continue; }
                catch (IOException e) { found(DirError(dir, HarvestPolicy.IoErrorPrefix + e.GetType().Name.ToUpperInvariant())); continue; }
                foreach (var e in entries)
                {
                    if (Stop()) return;
                    _o.Throttle();
                    if (e.IsDirectory)
                    {
                        if (e.IsReparsePoint) { found(new HarvestOccurrence { Kind = HarvestStates.KindLink, Path = Shown(e.FullPath), FullPath = e.FullPath, Error = HarvestPolicy.ReparsePoint }); continue; }
                        string? why = e.DoNotDescendReason;
                        if (why == null && _o.DoNotOpen != null) { try { why = _o.DoNotOpen(e.FullPath); } catch { why = null; } }
                        if (why != null) { found(DirError(e.FullPath, why)); continue; }
                        dirs.Push(e.FullPath);
                        continue;
                    }
                    if (!IsMarkdown(e.Name)) continue;
                    if (e.IsReparsePoint) { found(new HarvestOccurrence { Kind = HarvestStates.KindLink, Path = Shown(e.FullPath), FullPath = e.FullPath, Error = HarvestPolicy.ReparsePoint }); continue; }
                    FilesDiscovered++;
                    HarvestOccurrence occ;
                    try { occ = Classify(e); }
                    catch { FilesSilentlySkipped++; FilesDiscovered--; continue; }
                    Terms[HarvestTerms.Of(occ.State, occ.Error)]++;
                    found(occ);
                }
            }
        }
    }

    private HarvestOccurrence DirError(string dir, string reason) =>
        new() { Kind = HarvestStates.KindDirError, Path = Shown(dir), FullPath = dir, Error = reason };

    /// <summary>The state of one Markdown file, reading it into the spool when it may be read.</summary>
    private HarvestOccurrence Classify(HarvestEntry e)
    {
        var o = new HarvestOccurrence
        {
            Path = Shown(e.FullPath), FullPath = e.FullPath, Size = e.Size,
            MtimeUtc = e.MtimeUtc == default ? null : e.MtimeUtc,
            CtimeUtc = e.CtimeUtc == default ? null : e.CtimeUtc,
            Attributes = e.Attributes,
            ProjectHints = _o.Hints?.For(e.FullPath),
        };
        if (_o.ExcludedByOwner.Any(x => x.Length > 0 && e.FullPath.StartsWith(x, PathCase))) { o.State = HarvestStates.Excluded; return o; }
        if (e.IsPlaceholder) { o.State = HarvestStates.Placeholder; return o; }
        if (e.Size > _o.ObjectMax) { o.State = HarvestStates.TooLarge; return o; }
        for (int attempt = 0; ; attempt++)
        {
            try { Read(e, o); return o; }
            catch (FileNotFoundException) { o.State = HarvestStates.Vanished; return o; }
            catch (DirectoryNotFoundException) { o.State = HarvestStates.Vanished; return o; }
            catch (UnauthorizedAccessException) { o.State = HarvestStates.ReadError; o.Error = HarvestPolicy.AccessDenied; return o; }
            catch (HarvestTimeoutException) { o.State = HarvestStates.ReadError; o.Error = HarvestPolicy.IoErrorPrefix + "TIMEOUT"; return o; }
            catch (IOException ex) when (attempt < _o.ReadRetries)
            {
                _ = ex;
                _o.RetryWait(250 * (attempt + 1));
            }
            catch (IOException ex)
            {
                // HResult 32/33: another process holds the file (sharing or lock violation).
                int code = ex.HResult & 0xFFFF;
                if (code == 32 || code == 33) { o.State = HarvestStates.Locked; o.Error = HarvestPolicy.SharingViolation; }
                else { o.State = HarvestStates.ReadError; o.Error = HarvestPolicy.IoErrorPrefix + ex.GetType().Name.ToUpperInvariant(); }
                return o;
            }
        }
    }

    /// <summary>Copies the file to the spool while hashing it; a file whose size or time moved
    /// during the read is unstable and its spool is dropped.</summary>
    private void Read(HarvestEntry e, HarvestOccurrence o)
    {
        DateTime started = _o.UtcNow();
        string? spool = string.IsNullOrEmpty(_o.SpoolDir) ? null : Path.Combine(_o.SpoolDir, Guid.NewGuid().ToString("N") + ".part");
        long total = 0;
        using (var sha = SHA256.Create())
        using (var src = _fs.OpenRead(e.FullPath))
        using (var dst = spool != null ? new FileStream(spool, FileMode.CreateNew, FileAccess.Write) : null)
        {
            try { o.FileId = _fs.FileId(src) ?? ""; } catch { o.FileId = ""; }
            var buf = new byte[81920];
            int n;
            while ((n = src.Read(buf, 0, buf.Length)) > 0)
            {
                if (_o.UtcNow() - started > _o.ReadTimeout) { dst?.Dispose(); Drop(spool); throw new HarvestTimeoutException(); }
                sha.TransformBlock(buf, 0, n, null, 0);
                dst?.Write(buf, 0, n);
                total += n;
                if (total > _o.ObjectMax) { dst?.Dispose(); Drop(spool); o.State = HarvestStates.TooLarge; return; }
            }
            sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
            o.Sha256 = Hex(sha.Hash!);
        }
        HarvestEntry? after = null;
        try { after = _fs.Stat(e.FullPath); } catch { after = null; }
        if (after == null) { Drop(spool); o.Sha256 = ""; o.State = HarvestStates.Vanished; return; }
        if (after.Size != total || (e.MtimeUtc != default && after.MtimeUtc != e.MtimeUtc))
        {
            Drop(spool); o.Sha256 = ""; o.State = HarvestStates.Unstable; return;
        }
        o.Size = total;
        o.State = HarvestStates.Read;
        o.SpoolPath = spool;
    }

    private static void Drop(string? p) { try { if (p != null) File.Delete(p); } catch { } }

    /// <summary>The path as sent: the home prefix replaced by "~".</summary>
    private string Shown(string full)
    {
        string home = _o.HomePrefix ?? "";
        if (home.Length > 0 && full.StartsWith(home, PathCase)) return "~" + full.Substring(home.Length);
        return full;
    }

    /// <summary>A volume root as sent: the user's home folder replaced by "~".</summary>
    public static string Anonymize(string root)
    {
        string r = root ?? "";
        string home = "";
        try { home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile); } catch { }
        if (home.Length > 0 && r.StartsWith(home, PathCase)) return "~" + r.Substring(home.Length);
        return r;
    }

    public static string Hex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();

    private static string Sha(string s) => Hex(SHA256.HashData(Encoding.UTF8.GetBytes(s)));

    /// <summary>The digest of one inventory line: its fields joined by tabs, hashed.</summary>
    public static string LineDigest(string path, string sha256, long size, string state, string kind) =>
        Sha(string.Join("\t", kind ?? "", path ?? "", sha256 ?? "", size.ToString(System.Globalization.CultureInfo.InvariantCulture), state ?? ""));

    /// <summary>The hash over every line digest, in walk order, one per line.</summary>
    public static string ManifestHash(IEnumerable<string> lines) =>
        Sha(string.Join("\n", lines ?? Array.Empty<string>()));
}
