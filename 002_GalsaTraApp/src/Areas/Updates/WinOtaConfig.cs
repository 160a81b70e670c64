/*
 * Decides from plain inputs whether the checked Windows updater runs in this process, and records
 * the first reason it must not. Decide tests its conditions in a fixed order, and the first one
 * that matches becomes OffReason. The last condition walks up the folders above the exe looking
 * for a source-tree marker, and the walk stops at the user profile, the temp dir, the drive root
 * or 64 levels. ForThisProcess gathers live inputs from the Core and delegates to Decide. The path
 * helpers normalise paths with GetFullPath, strip trailing separators and compare
 * case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GalsaTra.App.Services;
using GalsaTra.Core.OTA;

namespace GalsaTra.App.Areas.Updates
{
    /// <summary>
    /// Whether this process should run the checked Windows updater at all.
    ///
    /// Every reason to be off means: track nothing, touch no
    /// archive, open no prompt - and say nothing in the UI.
    ///
    /// A source-tree build is a legacy dev output; the checked ZIP flow is
    /// only for the installed GalsaTra.App-*.exe build.
    ///
    /// Kept apart from WinOtaWiring so it can be unit tested without
    /// creating Avalonia controls.
    /// </summary>
    public sealed class WinOtaConfig
    {
        /// <summary>The name the dev build always carries (decision record).</summary>
        public const string DevBuildName = "GalsaTra.App.exe";

        /// <summary>Whether the checked updater runs in this process.</summary>
        public bool Enabled { get; private set; }
        /// <summary>Why it is off (empty when it is on).  Logged once.</summary>
        public string OffReason { get; private set; } = "";
        /// <summary>Source-tree marker, if that was the reason.</summary>
        public string DevMarker { get; private set; } = "";
        /// <summary>The exe this decision was made for, for the log line.</summary>
        public string ExePath { get; private set; } = "";
        /// <summary>The data dir this decision was made for.</summary>
        public string DataDir { get; private set; } = "";

        public static WinOtaConfig Decide(bool isWindows, bool sampleMode,
                                          bool coreLoaded, bool sandbox,
                                          string exePath, string dataDir)
        {
            return Decide(isWindows, sampleMode, coreLoaded, sandbox,
                          exePath, dataDir, DefaultStops());
        }

        /// <summary>
        /// Pure, so it can be verified from plain inputs without a live
        /// process: every reason to be off gets named on purpose.
        /// </summary>
        public static WinOtaConfig Decide(bool isWindows, bool sampleMode,
                                          bool coreLoaded, bool sandbox,
                                          string exePath, string dataDir,
                                          IEnumerable<string> stopAt)
        {
            // Null paths are stored as empty strings, so the log line can read them.
            var c = new WinOtaConfig { ExePath = exePath ?? "", DataDir = dataDir ?? "" };
            string file = SafeFileName(exePath);
            string marker = "";
            // Order matters. The folder walk runs only when every earlier test passes, because
            // marker is assigned inside the last branch. Example: an exe named GalsaTra.App.exe
            // stops at dev_build with no walk, and DevMarker stays empty. An installed
            // GalsaTra.App-*.exe whose grandparent folder holds a .sln gets dev_folder, with that
            // file's name as the marker.
            c.OffReason =
                !isWindows ? "windows_only" :
                sampleMode ? "sample_mode" :
                !coreLoaded ? "core_not_loaded" :
                sandbox ? "sandbox" :
                !IsGalsaTraName(file) ? "not_galsatra_exe" :
                string.Equals(file, DevBuildName, StringComparison.OrdinalIgnoreCase) ? "dev_build" :
                (marker = SourceTreeMarker(exePath, dataDir, stopAt)).Length > 0 ? "dev_folder" :
                "";
            c.DevMarker = marker;
            // Enabled depends only on OffReason being empty.
            c.Enabled = c.OffReason.Length == 0;
            return c;
        }

        /// <summary>The decision for THIS process.</summary>
        public static WinOtaConfig ForThisProcess(bool sampleMode)
        {
            bool core = CoreBoot.IsLoaded;
            string exe = "", data = "";
            // Defaults to true, so if SandboxNow throws the process counts as sandboxed and the
            // updater stays off.
            bool sandbox = true;
            if (core)
            {
                try { exe = CoreOtaWin.ExePath; } catch { exe = ""; }
                try { data = CoreBoot.DataDir; } catch { data = ""; }
                try { sandbox = CoreOtaWin.SandboxNow(); } catch { sandbox = true; }
            }
            return Decide(OperatingSystem.IsWindows(), sampleMode, core, sandbox,
                          exe, data);
        }

        /// <summary>
        /// "GalsaTra" + ".exe" (case-insensitive), whatever follows: the
        /// installed GalsaTra.App-{version}.exe build.
        /// </summary>
        public static bool IsGalsaTraName(string fileName)
        {
            // Example: galsatra-tool.EXE passes and MyGalsaTra.exe fails. GalsaTra.App.exe passes
            // here and is turned away separately as dev_build.
            return !string.IsNullOrEmpty(fileName) &&
                   fileName.StartsWith("GalsaTra", StringComparison.OrdinalIgnoreCase) &&
                   fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Where the upward marker search stops: the user's profile and
        /// the machine temp dir.  Anything above those is ambient - not
        /// this user's project.  Never the disk root, never a sweep.
        /// </summary>
        public static IEnumerable<string> DefaultStops()
        {
            var stops = new List<string>();
            // Each folder lookup is guarded on its own, so if one fails the list still holds the
            // other.
            try { stops.Add(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)); } catch { }
            try { stops.Add(Path.GetTempPath()); } catch { }
            return stops;
        }

        // Project-root file patterns.  One match is enough for a
        // folder to look like an unpacked source tree.
        private static readonly string[] ProjectPatterns = { "*.csproj", "*.sln", "*.slnx" };

        /// <summary>
        /// Walk from the exe's own folder up.  First directory holding a
        /// ".git" entry or a project/solution file wins - that file's
        /// name is the marker that gets logged.  The walk stops at the
        /// user profile and the temp dir, never above.  An exe inside
        /// the managed data dir never counts as a project.  Returns ""
        /// when nothing was found.
        /// </summary>
        internal static string SourceTreeMarker(string exePath, string dataDir,
                                                IEnumerable<string> stopAt)
        {
            // start is the exe's own folder. An empty or unresolvable path disables the walk
            // rather than the feature.
            string start = SafeDir(exePath);
            if (start.Length == 0) return "";

            // Anything under the managed data dir is not a project,
            // whatever sits in it (an ota\*.csproj debris file must never
            // disable the feature).
            if (IsSameOrUnder(start, dataDir)) return "";

            var stops = new List<string>();
            if (stopAt != null)
                foreach (string s in stopAt)
                {
                    string n = Norm(s);
                    if (n.Length > 0) stops.Add(n);
                }

            DirectoryInfo d;
            // The walk begins at the parent of the exe's folder, so a marker sitting beside the
            // exe itself is not looked at.
            try { d = new DirectoryInfo(start).Parent; } catch { return ""; }
            for (int depth = 0; d != null && depth < 64; depth++, d = d.Parent)
            {
                // Stop before the drive root (never sweep a disk).
                if (d.Parent == null) break;
                string here = Norm(d.FullName);
                if (here.Length == 0) break;

                // Reaching a stop directory (or one of its parents) ends the walk.
                bool ambient = false;
                foreach (string s in stops)
                    if (IsSameOrUnder(s, here)) { ambient = true; break; }
                if (ambient) break;

                string m = MarkerIn(d.FullName);
                if (m.Length > 0) return m;
            }
            return "";
        }

        /// <summary>".git" or a project/solution file directly in dir; "" if none.</summary>
        internal static string MarkerIn(string dir)
        {
            // A .git folder or a .git file both count. The patterns are tried in the order csproj,
            // sln, slnx, and the first file found is returned by name. Any IO error gives "".
            try
            {
                string git = Path.Combine(dir, ".git");
                if (Directory.Exists(git) || File.Exists(git)) return ".git";
                foreach (string pat in ProjectPatterns)
                    foreach (string f in Directory.EnumerateFiles(dir, pat, SearchOption.TopDirectoryOnly))
                        return Path.GetFileName(f);
            }
            catch { }
            return "";
        }

        private static string SafeFileName(string p)
        {
            try { return string.IsNullOrEmpty(p) ? "" : Path.GetFileName(p); } catch { return ""; }
        }

        private static string SafeDir(string p)
        {
            // GetFullPath resolves a relative exe path against the current directory before its
            // folder is taken.
            try { return string.IsNullOrEmpty(p) ? "" : (Path.GetDirectoryName(Path.GetFullPath(p)) ?? ""); }
            catch { return ""; }
        }

        private static string Norm(string p)
        {
            if (string.IsNullOrEmpty(p)) return "";
            // Trailing separators are stripped, so "a\" and "a" compare equal. A drive root such
            // as C:\ becomes "C:".
            try { return Path.GetFullPath(p).TrimEnd('\\', '/'); } catch { return ""; }
        }

        internal static bool IsSameOrUnder(string a, string b)
        {
            string na = Norm(a), nb = Norm(b);
            if (na.Length == 0 || nb.Length == 0) return false;
            // A separator is appended before the prefix test, so C:\Data2 does not count as under
            // C:\Data. Both separator styles are accepted.
            return string.Equals(na, nb, StringComparison.OrdinalIgnoreCase) ||
                   na.StartsWith(nb + "\\", StringComparison.OrdinalIgnoreCase) ||
                   na.StartsWith(nb + "/", StringComparison.OrdinalIgnoreCase);
        }

        internal static bool SameDir(string a, string b)
        {
            string na = Norm(a), nb = Norm(b);
            // Two paths that normalise to empty, including two nulls, are never the same dir.
            return na.Length > 0 && string.Equals(na, nb, StringComparison.OrdinalIgnoreCase);
        }
    }
}
