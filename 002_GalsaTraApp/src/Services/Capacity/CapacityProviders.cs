/*
 * Works out which of two coding-assistant command-line tools are installed, and their versions,
 * without ever running them, then marks each with a readiness state. Detect builds a de-duplicated
 * search list from PATH plus per-user and package-manager directories, and Find looks for each
 * tool's executable there, falling back on Windows to registered Store packages. VersionOf takes a
 * version from the executable's stamp, a link target's path or an npm package.json, all through
 * ProviderFs, so every file or registry access can be replaced. WithStates adds launch, sign-in
 * and compatibility results, and ForThisComputerWithStates wires in the real environment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json;
using Microsoft.Win32;
using GalsaTra.App.Services.AgentHost;

namespace GalsaTra.App.Services.Capacity;

/// <summary>
/// The filesystem behind provider detection, kept behind delegates so that
/// each part of it can be replaced.
/// </summary>
public sealed class ProviderFs
{
    /// <summary>
    /// Each delegate turns an exception into false or null, so a filesystem error never escapes
    /// detection.
    /// </summary>
    public Func<string, bool> FileExists = p => { try { return File.Exists(p); } catch { return false; } };
    public Func<string, bool> DirExists = p => { try { return Directory.Exists(p); } catch { return false; } };
    /// <summary>
    /// 262144 bytes is 256 KiB; a missing or larger file gives null without being read.
    /// </summary>
    public Func<string, string?> ReadPackageJson = p =>
    {
        // A package.json is small. Someone else's 80MB log under the right name
        // is not worth reading to find that out.
        try { var fi = new FileInfo(p); if (!fi.Exists || fi.Length > 262144) return null; return File.ReadAllText(p); }
        catch { return null; }
    };
    /// <summary>
    /// ProductVersion is preferred, with FileVersion as the fallback when it is empty.
    /// </summary>
    public Func<string, string?> FileVersion = p =>
    {
        // Only asked on Windows.
        try { if (!OperatingSystem.IsWindows()) return null; var v = System.Diagnostics.FileVersionInfo.GetVersionInfo(p); return !string.IsNullOrEmpty(v.ProductVersion) ? v.ProductVersion : v.FileVersion; }
        catch { return null; }
    };
    /// <summary>Package full name (key) and its install root (value).</summary>
    public Func<string, List<KeyValuePair<string, string>>> StorePackages = StorePackagesOf;
    /// <summary>
    /// Null when the path is not a link; otherwise the chain is followed to its final target.
    /// </summary>
    public Func<string, string?> LinkTarget = p =>
    {
        try { var fi = new FileInfo(p); if (fi.LinkTarget == null) return null; return fi.ResolveLinkTarget(true)?.FullName; }
        catch { return null; }
    };

    /// <summary>
    /// Per-user registry key under which installed packages are listed.
    /// </summary>
    private static readonly string PackagesKey = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages";

    /// <summary>
    /// Matching is a case-insensitive prefix on name plus "_", so "A.B" matches "A.B_1.0_x64__id"
    /// but not "A.BC_1.0"; packages with no root folder are skipped, and a registry error returns
    /// what was collected so far.
    /// </summary>
    private static List<KeyValuePair<string, string>> StorePackagesOf(string name)
    {
        var list = new List<KeyValuePair<string, string>>();
        if (!OperatingSystem.IsWindows()) return list;
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(PackagesKey);
            if (k == null) return list;
            foreach (var n in k.GetSubKeyNames())
            {
                if (!n.StartsWith(name + "_", StringComparison.OrdinalIgnoreCase)) continue;
                using var s = k.OpenSubKey(n);
                var root = s?.GetValue("PackageRootFolder") as string;
                if (!string.IsNullOrEmpty(root)) list.Add(new KeyValuePair<string, string>(n, root));
            }
        }
        catch { }
        return list;
    }
}

/// <summary>
/// Finds Claude Code and Codex on the PATH, with the per-user directories
/// manual installs and npm's global prefix have used. Store apps are never
/// launched to read this: a package on disk is not a running session.
/// </summary>
public static class CapacityProviders
{
    /// <summary>
    /// Store null means no Store fallback; StoreExe is relative to the package root.
    /// </summary>
    private sealed class Spec { public string Id = ""; public string Npm = ""; public string? Store; public string StoreExe = ""; }
    private static readonly Spec[] Specs =
    {
        new() { Id = "claude", Npm = "@anthropic-ai/claude-code" },
        new() { Id = "codex", Npm = "@openai/codex", Store = "OpenAI.Codex", StoreExe = @"app\resources\codex.exe" },
    };

    /// <summary>
    /// Pure over its inputs. PATH entries that point into
    /// Microsoft\WindowsApps are dropped: those shims re-launch the app that
    /// owns them, and resolving them would start it.
    /// </summary>
    public static List<ProviderInfo> Detect(string? path, string? home, string? appData, bool windows, ProviderFs? fs = null)
    {
        fs ??= new ProviderFs();
        var dirs = new List<string>();
        // Windows paths compare case-insensitively, so "C:\Bin" and "c:\bin" count once.
        var seen = new HashSet<string>(windows ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        foreach (var raw in (path ?? "").Split(windows ? ';' : ':'))
        {
            var d = (raw ?? "").Trim().Trim('"');
            if (d.Length == 0) continue;
            // A case-insensitive substring match, applied on every OS.
            if (d.IndexOf("WindowsApps", StringComparison.OrdinalIgnoreCase) >= 0) continue;
            if (seen.Add(d)) dirs.Add(d);
        }
        var more = new List<string>();
        if (!string.IsNullOrEmpty(home)) more.Add(Path.Combine(home!, ".local", "bin"));
        if (windows) { if (!string.IsNullOrEmpty(appData)) more.Add(Path.Combine(appData!, "npm")); }
        else { more.Add("/opt/homebrew/bin"); more.Add("/usr/local/bin"); if (!string.IsNullOrEmpty(home)) more.Add(Path.Combine(home!, ".npm-global", "bin")); }
        // Extra directories go after PATH, so a PATH hit wins, and any already listed are skipped.
        foreach (var d in more) if (seen.Add(d)) dirs.Add(d);

        var list = new List<ProviderInfo>();
        // One entry per Spec, in Spec order, found or not.
        foreach (var s in Specs) list.Add(Find(s, dirs, windows, fs));
        return list;
    }

    private static ProviderInfo Find(Spec s, List<string> dirs, bool windows, ProviderFs fs)
    {
        // The first directory in order with a match wins; on Windows .exe is tried before .cmd.
        foreach (var dir in dirs)
        {
            if (!fs.DirExists(dir)) continue;
            var names = windows ? new[] { s.Id + ".exe", s.Id + ".cmd" } : new[] { s.Id };
            foreach (var name in names)
            {
                var file = Path.Combine(dir, name);
                if (!fs.FileExists(file)) continue;
                var v = VersionOf(s, dir, file, windows, fs);
                return new ProviderInfo { Id = s.Id, Available = true, Version = v, VersionReason = v == null ? "NOT_OBSERVABLE" : null };
            }
        }
        if (windows && s.Store != null)
        {
            ProviderInfo? best = null; Version? bestV = null;
            foreach (var p in fs.StorePackages(s.Store!))
            {
                // The binary must really be there; a stub app ships without it.
                if (!fs.FileExists(Path.Combine(p.Value, s.StoreExe))) continue;
                // "OpenAI.Codex_26.519.1927.0_x64__2p2nqsd0c76g0" names its
                // version.
                var name = p.Key.Split('_');
                // The version is the second '_'-separated part of the full name; a name without
                // one gives null.
                Version? v; if (name.Length < 2 || !Version.TryParse(name[1], out v)) v = null;
                // Once a package is held, one with no version never replaces it, and a versioned
                // one must be strictly higher; an unversioned first pick is replaced by any
                // versioned package.
                if (best != null && (v == null || (bestV != null && v <= bestV))) continue;
                var clean = v != null ? CapacityBeat.CleanVersion(name[1]) : null;
                best = new ProviderInfo { Id = s.Id, Available = true, StoreApp = true, Version = clean, VersionReason = clean == null ? "NOT_OBSERVABLE" : null };
                bestV = v;
            }
            if (best != null) return best;
        }
        // Neither a directory nor a Store package had it.
        return new ProviderInfo { Id = s.Id, Available = false, Version = null, VersionReason = "NOT_APPLICABLE" };
    }

    /// <summary>
    /// Executables are never launched for a version. For an npm shim the
    /// package it runs is read instead; a real executable carries its own
    /// version stamp.
    /// </summary>
    private static string? VersionOf(Spec s, string dir, string file, bool windows, ProviderFs fs)
    {
        string? v = null;
        // Only a Windows .exe carries a stamp; a .cmd shim, and every file elsewhere, go on to the
        // link and package checks.
        if (windows && file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            v = CapacityBeat.CleanVersion(fs.FileVersion(file));
        if (v != null) return v;

        var shim = fs.LinkTarget(file);
        if (!string.IsNullOrEmpty(shim))
        {
            // "versions\2.0.0\claude.exe": the directory name is the release,
            // for tools laid out that way.
            if (string.Equals(Path.GetFileName(Path.GetDirectoryName(shim!) ?? ""), "versions", StringComparison.OrdinalIgnoreCase))
                v = CapacityBeat.CleanVersion(Path.GetFileName(shim!));
            if (v != null) return v;
            // ...or package.json of the package the shim resolves into.
            var i = shim!.Replace('\\', '/').IndexOf("/node_modules/" + s.Npm + "/", StringComparison.Ordinal);
            if (i >= 0) v = PackageVersion(fs, NpmPackageJson(shim!.Substring(0, i), s.Npm));
            if (v != null) return v;
        }
        // npm's own layout: prefix\node_modules\<pkg>\package.json, whether the
        // executable sits in the prefix (Windows) or in prefix\bin
        // (macOS/Linux; global \lib added for the same relation under a lib
        // prefix).
        v = PackageVersion(fs, NpmPackageJson(dir, s.Npm));
        if (v != null) return v;
        // For "/usr/local/bin" this looks in "/usr/local/lib/node_modules/<pkg>/package.json".
        var parent = Path.GetDirectoryName(dir);
        if (!string.IsNullOrEmpty(parent)) v = PackageVersion(fs, NpmPackageJson(Path.Combine(parent!, "lib"), s.Npm));
        return v;
    }

    internal static string NpmPackageJson(string root, string npm)
    {
        var parts = new List<string>();
        parts.Add(root); parts.Add("node_modules");
        parts.AddRange(npm.Split('/'));
        parts.Add("package.json");
        return Path.Combine(parts.ToArray());
    }

    internal static string? PackageVersion(ProviderFs fs, string file)
    {
        var raw = fs.ReadPackageJson(file);
        if (string.IsNullOrEmpty(raw)) return null;
        // Malformed JSON, a non-object root or a "version" that is not a string all give null.
        try { using var doc = JsonDocument.Parse(raw!); if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.String) return CapacityBeat.CleanVersion(v.GetString()); } catch { }
        return null;
    }

    /// <summary>
    /// Sets each provider's readiness state from whether it can be launched,
    /// is signed in and is compatible. `launchable` is the launch presence.
    /// </summary>
    internal static List<ProviderInfo> WithStates(List<ProviderInfo> l, Func<string, bool> launchable,
        Func<string, bool?>? signedIn = null, Func<string, bool?>? compatible = null)
    {
        foreach (var p in l)
        {
            // Only "codex" maps to CODEX; every other id maps to CLAUDE_CODE.
            var id = p.Id == "codex" ? "CODEX" : "CLAUDE_CODE";
            bool launch;
            // A null or throwing launch check counts as not launchable; a failed sign-in or
            // compatibility check stays unknown (null).
            try { launch = launchable != null && launchable(id); } catch { launch = false; }
            bool? si = null, cm = null;
            try { si = signedIn?.Invoke(id); } catch { si = null; }
            try { cm = compatible?.Invoke(id); } catch { cm = null; }
            p.State = ProviderStates.Of(p.Available, p.StoreApp, launch, si, cm, out var reason);
            p.StateReason = reason;
            // A store stub that launches is not merely "installed".
            if (launch && !p.Available) { p.Available = true; p.VersionReason = "NOT_OBSERVABLE"; }
        }
        // The same list comes back, changed in place.
        return l;
    }

    /// <summary>ForThisComputer with states: the single place the services
    /// that already resolve launch availability and sign-in are wired in.</summary>
    internal static List<ProviderInfo> ForThisComputerWithStates()
    {
        // A tool counts as launchable when the locator returns a path for its id.
        var loc = new PathProviderLocator(new SystemEnvironment());
        var list = ForThisComputer();
        // The compatibility check gets the detected version of the entry with the same mapped id,
        // or null if there is none.
        return WithStates(list, id => loc.Locate(id, out _) != null,
            id => ProviderReadiness.SignedIn(id, ProviderReadiness.Credential),
            id => ProviderReadiness.Compatible(id,
                list.Where(p => (p.Id == "codex" ? "CODEX" : "CLAUDE_CODE") == id).Select(p => p.Version).FirstOrDefault(),
                ProviderReadiness.Tested));
    }

    /// <summary>
    /// Reads the live PATH, profile and application-data folders; a folder that cannot be read
    /// stays null, and the extra directories built from it are skipped.
    /// </summary>
    public static List<ProviderInfo> ForThisComputer()
    {
        string? home = null, appData = null;
        try { home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile); } catch { }
        try { appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData); } catch { }
        return Detect(Environment.GetEnvironmentVariable("PATH"), home, appData, OperatingSystem.IsWindows());
    }
}
