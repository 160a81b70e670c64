/*
 * Decides from a directory path alone whether a scan without Full Disk Access should skip it, and
 * separately probes for that access and reads some macOS thread and memory state. ReasonFor
 * normalises the path, skips anything strictly under /Volumes/, then maps the path to a
 * home-relative form through RelativeToHome and matches it against InHome. Policy wraps that
 * decision into the callback the scanners take. HasFullDiskAccess tries each TCC database location
 * with a probe such as CanOpenForRead. MacHarvestNative calls libSystem directly and answers null
 * or a fallback label when not on macOS or when a call fails.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace GalsaTra.App.Services.Harvest;

/// <summary>Pure macOS protected-directory policy: no platform probes, so the decision can be
/// verified on every OS.
///
/// <para>Walking a protected directory without Full Disk Access fires a system prompt and ends
/// in an access refusal, so such directories are skipped instead of walked. Only opening
/// <c>TCC.db</c> for reading proves Full Disk Access.</para>
/// <para>Paths strictly under <c>/Volumes/</c> are skipped as well.</para></summary>
public static class MacHarvestPrivacy
{
    /// <summary>
    /// The only non-null value ReasonFor returns.
    /// </summary>
    public const string Reason = "MACOS_PRIVACY_PROTECTED";

    /// <summary>Directories GalsaTra does not read without Full Disk Access, relative to the
    /// user's HOME.</summary>
    public static readonly IReadOnlyList<string> InHome = new[]
    {
        "Desktop",
        "Documents",
        "Downloads",
        // iCloud Drive and cloud storage providers.
        "Library/Mobile Documents",
        "Library/CloudStorage",
        // App containers, App Group ones included.
        "Library/Containers",
        "Library/Group Containers",
        "Library/Application Support/AddressBook",
        "Library/Calendars",
        "Library/Reminders",
        "Pictures/Photos Library.photoslibrary",
    };

    /// <summary>Volume mount points: a path strictly under this prefix belongs to another
    /// disk.</summary>
    public const string VolumesPrefix = "/Volumes/";

    /// <summary>The skip decision, kept free of platform dependencies so it can be verified
    /// anywhere.</summary>
    /// <returns>The reason, or null when the directory is not a documented skip.</returns>
    public static string ReasonFor(string dir, string home, bool fullDiskAccess)
    {
        // Full Disk Access turns off every skip, and a null or empty dir is never skipped.
        if (fullDiskAccess || string.IsNullOrEmpty(dir)) return null;
        // Backslashes become slashes and trailing slashes are trimmed while a lone "/" is kept, so
        // "/Volumes/" reduces to "/Volumes" and keeps scanning, while "/Volumes/Data/" becomes
        // "/Volumes/Data" and is skipped.
        string d = dir.Replace('\\', '/');
        while (d.Length > 1 && d.EndsWith("/", StringComparison.Ordinal)) d = d.Substring(0, d.Length - 1);

        // /Volumes/<vol>[/...]. /Volumes alone must keep scanning, so the test is
        // "strictly under the prefix".
        if (d.Length > VolumesPrefix.Length && d.StartsWith(VolumesPrefix, StringComparison.Ordinal))
            return Reason;

        // A null result means the path is not under any recognised home, so it is not skipped.
        string rel = RelativeToHome(d, home);
        if (rel == null) return null;
        // A match is the whole entry or the entry followed by a slash, ignoring case:
        // "documents/x" matches Documents, while "DocumentsOld" does not because the next
        // character is not a slash.
        foreach (string sub in InHome)
            if (rel.Equals(sub, StringComparison.OrdinalIgnoreCase)
                || (rel.Length > sub.Length && rel.StartsWith(sub, StringComparison.OrdinalIgnoreCase) && rel[sub.Length] == '/'))
                return Reason;
        return null;
    }

    /// <summary>Strips the home prefix. Falls back to the literal <c>/Users/name</c> prefix
    /// when the home is unset or does not match, so the protected directories stay
    /// gated.</summary>
    internal static string RelativeToHome(string d, string home)
    {
        if (!string.IsNullOrEmpty(home))
        {
            // The home prefix must be followed by a slash and at least one more character, so the
            // home itself gives nothing here. With home "/Users/u", "/Users/u/Desktop" gives
            // "Desktop", while "/Users/ux/Desktop" fails the slash test and falls through to the
            // /Users rule.
            string h = home.Replace('\\', '/').TrimEnd('/');
            if (h.Length > 0 && d.Length > h.Length + 1
                && d.StartsWith(h, StringComparison.OrdinalIgnoreCase) && d[h.Length] == '/')
                return d.Substring(h.Length + 1);
        }
        // `/Users/<name>[/rest]` → `rest`.
        if (d.StartsWith("/Users/", StringComparison.OrdinalIgnoreCase))
        {
            // slash ends the user-name segment; the name must be non-empty and something must
            // follow, so "/Users/u" and "/Users/u/" give null while "/Users/u/Desktop" gives
            // "Desktop".
            int slash = d.IndexOf('/', "/Users/".Length);
            if (slash > "/Users/".Length && slash + 1 < d.Length) return d.Substring(slash + 1);
        }
        return null;
    }

    /// <summary>The scanners' policy. Null (no gate) when Full Disk Access is present.</summary>
    public static Func<string, string> Policy(string home, bool fullDiskAccess)
    {
        // A null policy means the scanners apply no gate at all.
        if (fullDiskAccess) return null;
        // The closure captures home and fixes fullDiskAccess to false, since this branch runs only
        // without access.
        return dir => ReasonFor(dir, home, false);
    }

    /// <summary>Where the TCC database lives: system-wide and per user; <c>&lt;home&gt;</c>
    /// stands for the user's home.</summary>
    public static readonly IReadOnlyList<string> FullDiskAccessProbes = new[]
    {
        "/Library/Application Support/com.apple.TCC/TCC.db",
        "<home>/Library/Application Support/com.apple.TCC/TCC.db",
    };

    /// <summary>GalsaTra has Full Disk Access iff one of the TCC databases can be opened for
    /// reading. A probe that throws counts as a refusal.</summary>
    /// <param name="canOpen">The platform probe, e.g. <see cref="CanOpenForRead"/>.</param>
    public static bool HasFullDiskAccess(string home, Func<string, bool> canOpen)
    {
        // Without a probe, access is reported as absent.
        if (canOpen is null) return false;
        foreach (string spec in FullDiskAccessProbes)
        {
            // Entries starting with <home> are skipped when home is empty; otherwise the marker is
            // replaced by the normalised home, so "/Users/u/" gives "/Users/u/Library/Application
            // Support/com.apple.TCC/TCC.db".
            bool eh = spec.StartsWith("<home>", StringComparison.Ordinal);
            if (eh && string.IsNullOrEmpty(home)) continue;
            string p = eh ? home.Replace('\\', '/').TrimEnd('/') + spec.Substring("<home>".Length) : spec;
            // The first location that opens wins, and an exception counts as a refusal and moves
            // on to the next.
            try { if (canOpen(p)) return true; } catch { }
        }
        return false;
    }

    /// <summary>Opens the file read-only; every exception means it cannot be opened.</summary>
    public static bool CanOpenForRead(string path)
    {
        try
        {
            // The permissive share mode lets the open succeed while other handles hold the file
            // for writing or deletion; nothing is read, so a one-byte buffer is enough.
            using (new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read,
                System.IO.FileShare.Read | System.IO.FileShare.Write | System.IO.FileShare.Delete, 1))
                return true;
        }
        catch { return false; }
    }
}

/// <summary>Background QoS for the walking thread, dataless-file flags and memory-pressure
/// reading for the walk budgets.</summary>
internal static class MacHarvestNative
{
    // Path-based attribute reads go through libSystem's getattrlist.
    private const string LibSystem = "/usr/lib/libSystem.dylib";
    private const ushort ATTR_BIT_MAP_COUNT = 5;
    private const uint ATTR_CMN_FLAGS = 0x00040000;
    private const uint FSOPT_NOFOLLOW = 0x00000001;
    /// <summary>The file's bytes live off-device (<c>sys/stat.h</c>).</summary>
    internal const uint SF_DATALESS = 0x40000000;

    private const uint QOS_CLASS_BACKGROUND = 0x09;
    private const int PRIO_DARWIN_THREAD = 3, PRIO_DARWIN_BG = 0x1000;

    /// <summary>Set once libSystem or its entry point is missing; <see cref="Flags"/> then
    /// answers null without trying again.</summary>
    private static volatile bool _flagsBroken;

    /// <summary>Mirrors <c>struct attrlist</c> passed to getattrlist.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct AttrList
    {
        /// <summary>
        /// Field order and widths must match the native struct exactly; Sequential layout keeps
        /// this order when marshalled.
        /// </summary>
        public ushort bitmapcount;
        public ushort reserved;
        public uint commonattr, volattr, dirattr, fileattr, forkattr;
    }

    /// <summary>The flags mark a file whose bytes are not on disk (SF_DATALESS).</summary>
    internal static bool IsDataless(uint flags) => (flags & SF_DATALESS) != 0;

    /// <summary>`getattrlist` with `FSOPT_NOFOLLOW`: a symlink's own attributes, never its
    /// target's.</summary>
    [DllImport(LibSystem, SetLastError = true)]
    private static extern int getattrlist(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path,
        ref AttrList attrList, byte[] attrBuf, nuint attrBufSize, nuint options);

    [DllImport(LibSystem)]
    private static extern int pthread_set_qos_class_self_np(uint qos, int relpri);

    [DllImport(LibSystem)]
    private static extern int setpriority(int which, uint who, int prio);

    /// <summary>Reads a 32-bit integer sysctl by name.</summary>
    [DllImport(LibSystem, SetLastError = true)]
    private static extern int sysctlbyname(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
        ref int oldp, ref nuint oldlenp, nint newp, nuint newlen);

    /// <summary>The path's own flags (a symlink is not followed). Null when not on macOS, when
    /// libSystem is not found or when the reply is shorter than expected.</summary>
    internal static uint? Flags(string path)
    {
        // Once _flagsBroken is set, every later call returns null without touching the native
        // library.
        if (!OperatingSystem.IsMacOS() || string.IsNullOrEmpty(path) || _flagsBroken)
            return null;
        try
        {
            // Only ATTR_CMN_FLAGS is requested, so the reply is a length word followed by the
            // flags word.
            AttrList list = new AttrList { bitmapcount = ATTR_BIT_MAP_COUNT, commonattr = ATTR_CMN_FLAGS };
            byte[] buf = new byte[8]; // u_int32_t length + flags
            // A non-zero return means the call failed, for example on a missing path, and yields
            // null for this call only.
            if (getattrlist(path, ref list, buf, (uint)buf.Length, FSOPT_NOFOLLOW) != 0) return null;
            // A reply shorter than length + flags carries no value.
            if (BitConverter.ToUInt32(buf, 0) < 8) return null;
            // The flags sit right after the 4-byte length.
            return BitConverter.ToUInt32(buf, 4);
        }
        catch (DllNotFoundException) { _flagsBroken = true; return null; }
        catch (EntryPointNotFoundException) { _flagsBroken = true; return null; }
        catch { return null; }
    }

    /// <summary>Publishes `BACKGROUND` for the calling thread, falling back to
    /// `PRIO_DARWIN_BG`. Returns which route landed.</summary>
    internal static string EnterBackground()
    {
        if (!OperatingSystem.IsMacOS()) return "not-macos";
        try
        {
            // The QoS route is tried first; setpriority runs only when it returns non-zero or
            // throws.
            if (pthread_set_qos_class_self_np(QOS_CLASS_BACKGROUND, 0) == 0) return "qos-background";
        }
        catch { }
        try
        {
            // With PRIO_DARWIN_THREAD, a who of 0 applies the setting to the calling thread.
            if (setpriority(PRIO_DARWIN_THREAD, 0, PRIO_DARWIN_BG) == 0) return "darwin-bg";
        }
        catch { }
        // Both routes failed, so the thread keeps its priority.
        return "unchanged";
    }

    /// <summary>`kern.memorystatus_vm_pressure_level`; `null` when not on macOS or when the
    /// sysctl cannot be read, so the caller must never treat absence as pressure.</summary>
    internal static int? MemoryPressureLevel()
    {
        if (!OperatingSystem.IsMacOS()) return null;
        try
        {
            int value = 0;
            // size is 4 to match the int that receives the value.
            nuint size = 4;
            // A non-zero return gives null, so a failed read is never confused with a level of 0.
            if (sysctlbyname("kern.memorystatus_vm_pressure_level", ref value, ref size,
                IntPtr.Zero, UIntPtr.Zero) != 0) return null;
            return value;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Level 2 (warning) or worse. An unknown level yields false.</summary>
    internal static bool PressureHigh(int? level) => level is int l && l >= 2;
}
