/*
 * Keeps the Activity window's per-project markers on this machine: when the user last looked at
 * the project's activity (GetLastSeen, MarkSeenCoordinated, Touch) and the newest entry time the
 * feed has shown (NoteLatest). Both live in one small text file under the data folder,
 * one "project<TAB>lastSeenUtc<TAB>latestUtc" line per project. MarkSeenCoordinated takes the
 * file exclusively so two app instances cannot overwrite each other's marker; Touch writes without
 * that lock and is the fallback when the coordinated write fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace GalsaTra.App.Areas.Timeline;

internal static class CoreTimelineLastSeen
{
    private static readonly object _lock = new object();

    internal static string StorePath
    {
        get { return Path.Combine(AppPaths.BaseDir, "timeline_last_seen.txt"); }
    }

    /// <summary>The last time the user looked at this project's activity, or
    /// DateTime.MinValue when never (or when the marker cannot be read).</summary>
    public static DateTime GetLastSeen(string project)
    {
        try { lock (_lock) { return Find(Read(null), project).Item1; } }
        catch { return DateTime.MinValue; }
    }

    /// <summary>Advances the marker to now while holding the file exclusively; throws when the
    /// file cannot be taken, so the caller can fall back to Touch.</summary>
    public static void MarkSeenCoordinated(string project)
    {
        lock (_lock) Update(project, DateTime.UtcNow, null, exclusive: true);
    }

    /// <summary>Advances the marker to now without taking the file exclusively.</summary>
    public static void Touch(string project)
    {
        lock (_lock) Update(project, DateTime.UtcNow, null, exclusive: false);
    }

    /// <summary>Keeps the newest entry time seen for the project; an older time leaves it as it was.</summary>
    public static void NoteLatest(string project, DateTime newestUtc)
    {
        lock (_lock) Update(project, null, newestUtc, exclusive: false);
    }

    private static Tuple<DateTime, DateTime> Find(Dictionary<string, Tuple<DateTime, DateTime>> all, string project)
    {
        Tuple<DateTime, DateTime> v;
        return all.TryGetValue(project ?? "", out v) ? v : Tuple.Create(DateTime.MinValue, DateTime.MinValue);
    }

    private static void Update(string project, DateTime? seen, DateTime? latest, bool exclusive)
    {
        var path = StorePath;
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        FileStream fs = null;
        // The coordinated write waits up to about a second for another instance to let go of the
        // file, then gives up with the IOException.
        for (int i = 0; ; i++)
        {
            try { fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, exclusive ? FileShare.None : FileShare.ReadWrite); break; }
            catch (IOException) when (exclusive && i < 10) { Thread.Sleep(100); }
        }
        using (fs)
        {
            var all = Read(fs);
            var cur = Find(all, project);
            var s = seen ?? cur.Item1;
            var l = latest.HasValue && latest.Value.ToUniversalTime() > cur.Item2 ? latest.Value.ToUniversalTime() : cur.Item2;
            all[project ?? ""] = Tuple.Create(s, l);
            var sb = new StringBuilder();
            foreach (var kv in all)
                sb.Append(kv.Key.Replace('\t', ' ').Replace('\n', ' ')).Append('\t')
                  .Append(Iso(kv.Value.Item1)).Append('\t').Append(Iso(kv.Value.Item2)).Append('\n');
            var bytes = Encoding.UTF8.GetBytes(sb.ToString());
            fs.SetLength(0);
            fs.Write(bytes, 0, bytes.Length);
        }
    }

    private static Dictionary<string, Tuple<DateTime, DateTime>> Read(FileStream fs)
    {
        var all = new Dictionary<string, Tuple<DateTime, DateTime>>(StringComparer.OrdinalIgnoreCase);
        string text;
        if (fs != null)
        {
            fs.Position = 0;
            text = new StreamReader(fs, Encoding.UTF8, false, 4096, leaveOpen: true).ReadToEnd();
        }
        else
        {
            var path = StorePath;
            if (!File.Exists(path)) return all;
            text = File.ReadAllText(path, Encoding.UTF8);
        }
        foreach (var line in text.Split('\n'))
        {
            var parts = line.Split('\t');
            if (parts.Length < 3 || parts[0].Length == 0) continue;
            all[parts[0]] = Tuple.Create(Parse(parts[1]), Parse(parts[2]));
        }
        return all;
    }

    private static string Iso(DateTime utc)
    {
        return utc == DateTime.MinValue ? "" : utc.ToString("o", CultureInfo.InvariantCulture);
    }

    private static DateTime Parse(string s)
    {
        DateTime d;
        return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out d)
            ? DateTime.SpecifyKind(d, DateTimeKind.Utc) : DateTime.MinValue;
    }
}
