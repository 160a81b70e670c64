/*
 * A snapshot of the machine's processes with their parents, and the tree operations the agent host
 * needs: the descendants of a process, deepest first, and killing a process with its descendants.
 * Linux reads /proc, Windows takes a Toolhelp snapshot, and macOS lists processes through ps. A
 * kill checks the root's identity (its start time) first, so a pid reused by another program is
 * never touched.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace GalsaTra.App.Services.Governor;

public static class ProcessTree
{
    public sealed class Entry
    {
        public int Pid;
        public int ParentPid;
        /// <summary>Resident memory in KB, 0 when unknown.</summary>
        public long RssKb;
    }

    /// <summary>How deep DescendantsDeepestFirst goes; guards against a cyclic table.</summary>
    public const int MaxDepth = 64;

    public static List<Entry> Snapshot()
    {
        if (OperatingSystem.IsLinux()) return LinuxSnapshot();
        if (OperatingSystem.IsWindows()) return WindowsSnapshot();
        return PsSnapshot();
    }

    /// <summary>Every descendant of <paramref name="root"/>, children after their own children.</summary>
    public static List<int> DescendantsDeepestFirst(int root, int depth, List<Entry> tree)
    {
        var result = new List<int>();
        if (tree == null || depth >= MaxDepth) return result;
        foreach (var e in tree)
        {
            if (e.ParentPid != root || e.Pid == root || e.Pid <= 0) continue;
            result.AddRange(DescendantsDeepestFirst(e.Pid, depth + 1, tree));
            result.Add(e.Pid);
        }
        return result;
    }

    /// <summary>Kills the descendants of <paramref name="pid"/>, deepest first, then the root
    /// through <paramref name="killRoot"/>, and waits up to <paramref name="waitSteps"/> x 50 ms for
    /// the root to go. Nothing is killed when the root is gone or is no longer the process started
    /// at <paramref name="createdFileTimeUtc"/>.</summary>
    public static void KillTree(int pid, long createdFileTimeUtc, Func<bool> rootAlive, Action killRoot,
                                Func<List<Entry>>? snapshot, Action<int>? killPid, int waitSteps)
    {
        if (pid <= 0 || (rootAlive != null && !rootAlive())) return;
        if (createdFileTimeUtc != 0)
        {
            try
            {
                using var p = Process.GetProcessById(pid);
                if (p.StartTime.ToUniversalTime().ToFileTimeUtc() != createdFileTimeUtc) return;
            }
            catch (ArgumentException) { return; }
            catch { }
        }
        List<int> below;
        try { below = DescendantsDeepestFirst(pid, 0, (snapshot ?? Snapshot)()); }
        catch { below = new List<int>(); }
        foreach (int c in below)
        {
            try { (killPid ?? KillOne)(c); } catch { }
        }
        try { killRoot?.Invoke(); } catch { }
        for (int i = 0; i < waitSteps && rootAlive != null && rootAlive(); i++) System.Threading.Thread.Sleep(50);
    }

    private static void KillOne(int pid)
    {
        using var p = Process.GetProcessById(pid);
        p.Kill();
    }

    private static List<Entry> LinuxSnapshot()
    {
        var list = new List<Entry>();
        foreach (var d in Directory.EnumerateDirectories("/proc"))
        {
            if (!int.TryParse(Path.GetFileName(d), out int pid)) continue;
            try
            {
                // Field 4 of stat is the parent; the command name in field 2 may hold spaces, so
                // the fields are counted from its closing parenthesis.
                string stat = File.ReadAllText(Path.Combine(d, "stat"));
                int close = stat.LastIndexOf(')');
                var f = stat.Substring(close + 2).Split(' ');
                int ppid = int.Parse(f[1]);
                long rssPages = f.Length > 21 && long.TryParse(f[21], out long rp) ? rp : 0;
                list.Add(new Entry { Pid = pid, ParentPid = ppid, RssKb = rssPages * Environment.SystemPageSize / 1024 });
            }
            catch { /* the process left while being read */ }
        }
        return list;
    }

    private static List<Entry> PsSnapshot()
    {
        var list = new List<Entry>();
        var psi = new ProcessStartInfo("/bin/ps", "-A -o pid= -o ppid= -o rss=") { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
        using var p = Process.Start(psi);
        if (p == null) return list;
        string all = p.StandardOutput.ReadToEnd();
        p.WaitForExit(5000);
        foreach (var line in all.Split('\n'))
        {
            var f = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (f.Length >= 2 && int.TryParse(f[0], out int pid) && int.TryParse(f[1], out int ppid))
                list.Add(new Entry { Pid = pid, ParentPid = ppid, RssKb = f.Length > 2 && long.TryParse(f[2], out long kb) ? kb : 0 });
        }
        return list;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PROCESSENTRY32W
    {
        public uint dwSize, cntUsage, th32ProcessID;
        public IntPtr th32DefaultHeapID;
        public uint th32ModuleID, cntThreads, th32ParentProcessID;
        public int pcPriClassBase;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szExeFile;
    }

    [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint pid);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern bool Process32FirstW(IntPtr snap, ref PROCESSENTRY32W e);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern bool Process32NextW(IntPtr snap, ref PROCESSENTRY32W e);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);

    private static List<Entry> WindowsSnapshot()
    {
        const uint TH32CS_SNAPPROCESS = 0x2;
        var list = new List<Entry>();
        IntPtr snap = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);
        if (snap == IntPtr.Zero || snap == new IntPtr(-1)) throw new InvalidOperationException("no process snapshot");
        try
        {
            var e = new PROCESSENTRY32W { dwSize = (uint)Marshal.SizeOf<PROCESSENTRY32W>() };
            for (bool ok = Process32FirstW(snap, ref e); ok; ok = Process32NextW(snap, ref e))
                list.Add(new Entry { Pid = (int)e.th32ProcessID, ParentPid = (int)e.th32ParentProcessID });
        }
        finally { CloseHandle(snap); }
        return list;
    }
}
