/*
 * Builds the machine's capability record as a JSON string from host facts read through the probe
 * and from a scan of the PATH directories. Build reads the facts once and then branches. The macOS
 * branch fills only the operating system, processor, memory and workspace disk fields and marks
 * the rest as not applicable or not in v1. The Windows branch also fills disk type, developer
 * toolchain versions, virtualisation flags and graphics card details. Small normalising helpers
 * turn raw strings into the fixed enum values or into null. Toolchains reads file version
 * resources only and starts no process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;

namespace GalsaTra.App.Services.Workload
{
internal static class WorkloadInventory
{
    public static string Build(IWorkloadProbe os, string workspaceDir, string? path = null)
    {
        // An unsupported or missing probe yields null, so the caller gets no record at all rather
        // than an empty one.
        if (os == null || !os.Supported) return null;
        WorkloadHostFacts f;
        // A probe that throws or returns null is replaced by an empty facts object, so every field
        // below still gets written, just without a value.
        try { f = os.ReadHostFacts(workspaceDir) ?? new WorkloadHostFacts(); } catch { f = new WorkloadHostFacts(); }
        if (f.OsFamily == "MACOS") return BuildMac(os, f);

        // The path argument takes the place of the process PATH when given, so a caller can pick
        // which directories are scanned.
        var tc = Toolchains(path ?? System.Environment.GetEnvironmentVariable("PATH"));
        var r = WoRecord.Capability();
        r.Enum("os_family", "WINDOWS", Wo.OsFamilies);
        r.Text("os_version", Ver(f.OsVersion), Wo.VersionRe, WoReason.NOT_OBSERVABLE);
        r.Text("os_build", Ver(f.OsBuild), Wo.VersionRe, WoReason.NOT_OBSERVABLE);
        r.Enum("os_edition", Edition(f.EditionId), Wo.OsEditions);
        r.Enum("architecture", Arch(f.Architecture), Wo.Architectures, WoReason.NOT_OBSERVABLE);
        r.Integer("physical_cores", f.PhysicalCores, WoReason.NOT_OBSERVABLE);
        // Logical cores always gets a value, because the probe's own count is used when the facts
        // lack one.
        r.Integer("logical_cores", f.LogicalCores ?? os.LogicalProcessorCount);
        r.Number("total_ram_mb", f.TotalRamBytes != null ? Wo.Mb(f.TotalRamBytes.Value) : null, 0, WoReason.NOT_OBSERVABLE);
        // A seek penalty marks the system disk as HDD and its absence as SSD; an unknown penalty
        // leaves the type unset.
        r.Enum("system_disk_type", f.SystemDiskSeekPenalty == null ? null : (f.SystemDiskSeekPenalty.Value ? "HDD" : "SSD"), Wo.DiskTypes, WoReason.NOT_OBSERVABLE);
        r.Number("workspace_free_disk_mb", f.WorkspaceFreeBytes != null ? Wo.Mb(f.WorkspaceFreeBytes.Value) : null, 0, WoReason.NOT_OBSERVABLE);
        r.List("dotnet_versions", tc["dotnet"], Wo.VersionRe, 16, null);
        r.List("php_versions", tc["php"], Wo.VersionRe, 16, null);
        r.List("python_versions", tc["python"], Wo.VersionRe, 16, null);
        r.List("node_versions", tc["node"], Wo.VersionRe, 16, null);
        // Only the first git version found is reported, which is the one from the earliest PATH
        // directory that had a readable git.exe.
        r.Text("git_version", tc["git"].Count > 0 ? tc["git"][0] : null, Wo.VersionRe, WoReason.NOT_APPLICABLE);
        r.List("compiler_fingerprints", null, Wo.HashRe, 16, WoReason.NOT_IN_V1);
        r.Bool("wsl_available", f.WslAvailable, WoReason.NOT_OBSERVABLE);
        r.Bool("hyper_v_available", f.HyperVAvailable, WoReason.NOT_OBSERVABLE);
        r.Bool("windows_sandbox_available", f.WindowsSandboxAvailable, WoReason.NOT_OBSERVABLE);
        r.Bool("gpu_present", f.GpuPresent, WoReason.NOT_OBSERVABLE);
        // When a GPU is known to be absent the vendor is the explicit "NONE"; only an unknown
        // presence leaves it unset.
        r.Enum("gpu_vendor", f.GpuPresent == null ? null : (f.GpuPresent.Value ? Vendor(f.GpuName, f.GpuProvider) : "NONE"), Wo.GpuVendors, WoReason.NOT_OBSERVABLE);
        // With no GPU the model and VRAM carry NOT_APPLICABLE instead of NOT_OBSERVABLE, which
        // separates "no card" from "card not read".
        r.Text("gpu_model", f.GpuPresent == true ? Model(f.GpuName) : null, Wo.GpuModelRe, f.GpuPresent == true ? WoReason.NOT_OBSERVABLE : WoReason.NOT_APPLICABLE);
        r.Number("gpu_vram_mb", f.GpuPresent == true && f.GpuVramBytes != null ? Wo.Mb(f.GpuVramBytes.Value) : null, 0, f.GpuPresent == true ? WoReason.NOT_OBSERVABLE : WoReason.NOT_APPLICABLE);
        return r.ToJson();
    }

    /// <summary>
    /// The PATH argument plays no part here, because the macOS record does not scan toolchains.
    /// </summary>
    private static string BuildMac(IWorkloadProbe os, WorkloadHostFacts f)
    {
        var r = WoRecord.Capability();
        r.Enum("os_family", "MACOS", Wo.OsFamilies);
        r.Text("os_version", Ver(f.OsVersion), Wo.VersionRe, WoReason.NOT_OBSERVABLE);
        r.Text("os_build", Ver(f.OsBuild), Wo.VersionRe, WoReason.NOT_OBSERVABLE);
        r.Enum("os_edition", null, Wo.OsEditions, WoReason.NOT_APPLICABLE);
        r.Enum("architecture", Arch(f.Architecture), Wo.Architectures, WoReason.NOT_OBSERVABLE);
        r.Integer("physical_cores", f.PhysicalCores, WoReason.NOT_OBSERVABLE);
        r.Integer("logical_cores", f.LogicalCores ?? os.LogicalProcessorCount);
        r.Number("total_ram_mb", f.TotalRamBytes != null ? Wo.Mb(f.TotalRamBytes.Value) : null, 0, WoReason.NOT_OBSERVABLE);
        r.Enum("system_disk_type", null, Wo.DiskTypes, WoReason.NOT_IN_V1);
        r.Number("workspace_free_disk_mb", f.WorkspaceFreeBytes != null ? Wo.Mb(f.WorkspaceFreeBytes.Value) : null, 0, WoReason.NOT_OBSERVABLE);
        foreach (var k in new[] { "dotnet_versions", "php_versions", "python_versions", "node_versions" })
            r.List(k, null, Wo.VersionRe, 16, WoReason.NOT_IN_V1);
        r.Text("git_version", null, Wo.VersionRe, WoReason.NOT_IN_V1);
        r.List("compiler_fingerprints", null, Wo.HashRe, 16, WoReason.NOT_IN_V1);
        r.Bool("wsl_available", null, WoReason.NOT_APPLICABLE);
        r.Bool("hyper_v_available", null, WoReason.NOT_APPLICABLE);
        r.Bool("windows_sandbox_available", null, WoReason.NOT_APPLICABLE);
        r.Bool("gpu_present", null, WoReason.NOT_IN_V1);
        r.Enum("gpu_vendor", null, Wo.GpuVendors, WoReason.NOT_IN_V1);
        r.Text("gpu_model", null, Wo.GpuModelRe, WoReason.NOT_IN_V1);
        r.Number("gpu_vram_mb", null, 0, WoReason.NOT_IN_V1);
        return r.ToJson();
    }

    /// <summary>
    /// Any version string that fails VersionRe is dropped to null instead of being passed through
    /// as it is.
    /// </summary>
    private static string Ver(string v) => v != null && Wo.VersionRe.IsMatch(v) ? v : null;

    internal static string Edition(string id)
    {
        // Order matters: Education is tested before Professional, so "ProfessionalEducation" maps
        // to EDUCATION, while "ProfessionalWorkstation" falls through to PRO.
        if (string.IsNullOrEmpty(id)) return "UNKNOWN";
        if (id.StartsWith("Core", StringComparison.OrdinalIgnoreCase)) return "HOME";
        if (id.IndexOf("Education", StringComparison.OrdinalIgnoreCase) >= 0) return "EDUCATION";
        if (id.StartsWith("Professional", StringComparison.OrdinalIgnoreCase)) return "PRO";
        if (id.IndexOf("Enterprise", StringComparison.OrdinalIgnoreCase) >= 0) return "ENTERPRISE";
        if (id.StartsWith("Server", StringComparison.OrdinalIgnoreCase)) return "SERVER";
        return "OTHER";
    }

    private static string Arch(string a)
    {
        // An empty value gives null, which counts as not observable, while any unrecognised
        // non-empty value gives "OTHER".
        if (string.IsNullOrEmpty(a)) return null;
        switch (a.ToUpperInvariant())
        {
            case "X64": return "X64";
            case "ARM64": return "ARM64";
            case "X86": return "X86";
            default: return "OTHER";
        }
    }

    internal static string Vendor(string name, string provider)
    {
        // The name and provider are joined by a space, so a match can come from either one. "INTEL
        // CORPORATION" contains "ATI" followed by "O", and the trailing space in "ATI " keeps it
        // from matching AMD.
        var hay = ((name ?? "") + " " + (provider ?? "")).ToUpperInvariant();
        if (hay.Contains("NVIDIA")) return "NVIDIA";
        if (hay.Contains("AMD") || hay.Contains("ADVANCED MICRO") || hay.Contains("RADEON") || hay.Contains("ATI ")) return "AMD";
        if (hay.Contains("INTEL")) return "INTEL";
        if (hay.Contains("MICROSOFT")) return "MICROSOFT";
        return "OTHER";
    }

    /// <summary>The adapter Name with chars outside [A-Za-z0-9 .()_+-] dropped
    /// and runs of spaces collapsed; trimmed to 64 chars; returned null when
    /// what remains fails GPU_MODEL_RE.</summary>
    internal static string Model(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        const string keep = " ()._+-";
        var sb = new StringBuilder();
        foreach (var ch in name.Trim())
        {
            bool alnum = (ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9');
            if (alnum || keep.IndexOf(ch) >= 0) sb.Append(ch);
        }
        // Example: "GeForce  RTX™ 3060" loses the ™ and becomes "GeForce  RTX 3060", and then the
        // doubled space is collapsed to one.
        var cleaned = Regex.Replace(sb.ToString(), " {2,}", " ").Trim();
        // The text is trimmed again after the cut, so a space that lands at position 64 does not
        // stay at the end.
        if (cleaned.Length > 64) cleaned = cleaned.Substring(0, 64).Trim();
        return cleaned.Length > 0 && Wo.GpuModelRe.IsMatch(cleaned) ? cleaned : null;
    }

    // ---- toolchains: exact per-directory scan of PATH (never recursive) ----

    static readonly Regex RuntimeDirRe = new Regex(@"^[0-9]+\.[0-9]+\.[0-9]+(-[A-Za-z0-9.]+)?$", RegexOptions.CultureInvariant);

    /// <summary>Per PATH directory: the version of dotnet.exe / php.exe /
    /// python.exe / node.exe / git.exe, plus every shared/Microsoft.NETCore.App
    /// runtime directory name. Reads file version information only — runs no
    /// tool. WindowsApps stub directories are excluded.</summary>
    internal static Dictionary<string, List<string>> Toolchains(string path)
    {
        var versions = new Dictionary<string, List<string>>(StringComparer.Ordinal)
            { { "dotnet", new List<string>() }, { "php", new List<string>() }, { "python", new List<string>() },
              { "node", new List<string>() }, { "git", new List<string>() } };
        // All five keys exist even for an empty PATH, so callers can index them without checking
        // first.
        if (string.IsNullOrEmpty(path)) return versions;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in path.Split(System.IO.Path.PathSeparator))
        {
            // Each entry is trimmed and has its surrounding quotes removed. Duplicate entries are
            // skipped without regard to case, so a directory listed twice is read only once.
            var dir = (raw ?? "").Trim().Trim('"');
            if (dir.Length == 0 || !seen.Add(dir)) continue;
            if (dir.IndexOf(@"\WindowsApps", StringComparison.OrdinalIgnoreCase) >= 0) continue;
            // A directory that is missing or cannot be checked is skipped, so one bad entry does
            // not stop the scan.
            try { if (!Directory.Exists(dir)) continue; } catch { continue; }
            Add(versions["dotnet"], FileVer(System.IO.Path.Combine(dir, "dotnet.exe")));
            // The shared runtime folders are looked for only beside a dotnet.exe. Any failure
            // while listing them is swallowed, and the host's file version already added stays in
            // place.
            if (File.Exists(System.IO.Path.Combine(dir, "dotnet.exe")))
            {
                try
                {
                    var sharedDir = System.IO.Path.Combine(dir, "shared", "Microsoft.NETCore.App");
                    if (Directory.Exists(sharedDir))
                        foreach (var rt in Directory.GetDirectories(sharedDir))
                        {
                            var name = System.IO.Path.GetFileName(rt);
                            if (RuntimeDirRe.IsMatch(name)) Add(versions["dotnet"], name);
                        }
                }
                catch { }
            }
            Add(versions["php"], FileVer(System.IO.Path.Combine(dir, "php.exe")));
            Add(versions["python"], FileVer(System.IO.Path.Combine(dir, "python.exe")));
            // python.exe and python3.exe both feed the one python list; the same version from both
            // is kept once.
            Add(versions["python"], FileVer(System.IO.Path.Combine(dir, "python3.exe")));
            Add(versions["node"], FileVer(System.IO.Path.Combine(dir, "node.exe")));
            Add(versions["git"], FileVer(System.IO.Path.Combine(dir, "git.exe")));
        }
        return versions;
    }

    private static void Add(List<string> l, string v)
    {
        // Each list is capped at 16 entries and holds no duplicates, with exact ordinal matching.
        if (v != null && Wo.VersionRe.IsMatch(v) && !l.Contains(v) && l.Count < 16) l.Add(v);
    }

    private static string FileVer(string exe)
    {
        try
        {
            if (!File.Exists(exe)) return null;
            var fi = new FileInfo(exe);
            // Reparse points such as links and app execution aliases, and zero-length files, are
            // not read, so stub executables give no version.
            if ((fi.Attributes & FileAttributes.ReparsePoint) != 0) return null;
            if (fi.Length == 0) return null;
            var fv = System.Diagnostics.FileVersionInfo.GetVersionInfo(exe);
            // The product version comes first, and the file version is read only when the product
            // version gives nothing numeric.
            return Wo.NumericVersion(fv.ProductVersion) ?? Wo.NumericVersion(fv.FileVersion);
        }
        catch { return null; }
    }
}
}
