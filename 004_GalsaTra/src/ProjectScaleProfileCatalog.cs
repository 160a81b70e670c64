/*
 * Sorts a project into one of four scale bands by its file count and its total bytes, and names
 * the band. Each measure is graded on its own and the larger band wins, so either many small files
 * or a few huge ones push a project up.
 */
using System;

namespace GalsaTra {
    /// <summary>
    /// Project-level scale classification by file count and total size.
    /// Pure data and helper maps; no I/O.
    /// </summary>
    public static class ProjectScaleProfileCatalog {
        /// <summary>
        /// Each bound is inclusive: 500 files is still Small and 501 is Medium; exactly 100 MiB is
        /// Small, one byte more is Medium.
        /// </summary>
        public const int SmallMaxFiles     = 500;
        public const long SmallMaxBytes    = 100L * 1024L * 1024L;        // 100 MiB
        public const int MediumMaxFiles    = 5000;
        public const long MediumMaxBytes   = 1L * 1024L * 1024L * 1024L;   // 1 GiB
        public const int HeavyMaxFiles     = 50000;
        public const long HeavyMaxBytes    = 10L * 1024L * 1024L * 1024L;  // 10 GiB

        public static ProjectScaleProfile Derive(int manifestCount, long totalBytes) {
            ProjectScaleProfile byCount = DeriveByCount(manifestCount);
            ProjectScaleProfile bySize = DeriveBySize(totalBytes);
            // Taking the maximum of the numeric values assumes they rise from Small to Extreme.
            // Example: 400 files but 2 GiB is Small by count and Heavy by size, so Heavy.
            return (ProjectScaleProfile)Math.Max((int)byCount, (int)bySize);
        }

        public static ProjectScaleProfile DeriveByCount(int count) {
            // Negative counts, like negative sizes below, fall to Small rather than failing.
            if (count < 0) return ProjectScaleProfile.Small;
            if (count <= SmallMaxFiles) return ProjectScaleProfile.Small;
            if (count <= MediumMaxFiles) return ProjectScaleProfile.Medium;
            if (count <= HeavyMaxFiles) return ProjectScaleProfile.Heavy;
            return ProjectScaleProfile.Extreme;
        }

        public static ProjectScaleProfile DeriveBySize(long bytes) {
            if (bytes < 0) return ProjectScaleProfile.Small;
            if (bytes <= SmallMaxBytes) return ProjectScaleProfile.Small;
            if (bytes <= MediumMaxBytes) return ProjectScaleProfile.Medium;
            if (bytes <= HeavyMaxBytes) return ProjectScaleProfile.Heavy;
            return ProjectScaleProfile.Extreme;
        }

        public static bool IsHeavyOrExtreme(ProjectScaleProfile p) {
            return p == ProjectScaleProfile.Heavy || p == ProjectScaleProfile.Extreme;
        }

        public static bool IsExtreme(ProjectScaleProfile p) {
            return p == ProjectScaleProfile.Extreme;
        }

        public static string Label(ProjectScaleProfile p) {
            switch (p) {
            case ProjectScaleProfile.Small: return "small";
            case ProjectScaleProfile.Medium: return "medium";
            case ProjectScaleProfile.Heavy: return "heavy";
            case ProjectScaleProfile.Extreme: return "extreme";
            // Any value outside the four named bands, such as one made by casting an int, reads
            // "unknown".
            default: return "unknown";
            }
        }
    }
}
