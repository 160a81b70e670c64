/*
 * Recognizes editor lock files, temporary files, partial downloads and OS metadata by file name
 * alone, so writes to them can be ignored. Classify normalizes separators, takes the last path
 * segment and tests it against a fixed chain of name rules. It returns the first match with a
 * pattern code and a readable form of the pattern. A name that matches nothing keeps the default
 * action and empty codes. IsNoise combines this with ExtendedNoisePatterns.IsEditorNoise, which is
 * asked first.
 */
using System;

namespace GalsaTra
{
    /// <summary>
    /// PatternCode and PatternMatched start empty, and Classify sets them only together with Action
    /// = Ignore. IsNoise looks at Action alone.
    /// </summary>
    public class NoiseClassification
    {
        public NoiseAction Action;
        public string       PatternCode = "";
        public string       PatternMatched = "";
        public bool IsNoise() { return Action == NoiseAction.Ignore; }
    }

    public static class ExternalWriteNoise
    {
        public static NoiseClassification Classify(string relPath)
        {
            NoiseClassification r = new NoiseClassification();
            // A null or empty path, or a path ending in a separator (which leaves an empty
            // basename), returns the default result.
            if (string.IsNullOrEmpty(relPath)) return r;
            // Backslashes become forward slashes so that Windows and POSIX relative paths split
            // the same way; "a\b\~$x.docx" gives the basename "~$x.docx".
            string norm = relPath.Replace('\\', '/');
            int slash = norm.LastIndexOf('/');
            string basename = slash >= 0 ? norm.Substring(slash + 1) : norm;
            if (string.IsNullOrEmpty(basename)) return r;

            // Suffix checks use the lowercased name, while prefix checks with Ordinal use the
            // original name and are case-sensitive.
            string lower = basename.ToLowerInvariant();

            // Order matters because earlier rules win: "~$a.tmp" is reported under this rule, not
            // under the generic temp suffix.
            if (basename.StartsWith("~$", StringComparison.Ordinal))
            {
                r.Action = NoiseAction.Ignore;
                r.PatternCode = "office_lock_tilde_dollar";
                r.PatternMatched = "~$";
                return r;
            }
            // Both parts are needed: "~wrl1.tmp" matches, but "~WRL1.docx" does not.
            if (basename.StartsWith("~WRL", StringComparison.OrdinalIgnoreCase) && lower.EndsWith(".tmp"))
            {
                r.Action = NoiseAction.Ignore;
                r.PatternCode = "office_temp_wrl_prefix";
                r.PatternMatched = "~WRL...tmp";
                return r;
            }
            if (basename.StartsWith(".~lock.", StringComparison.OrdinalIgnoreCase) && basename.EndsWith("#"))
            {
                r.Action = NoiseAction.Ignore;
                r.PatternCode = "libreoffice_lock";
                r.PatternMatched = ".~lock.#";
                return r;
            }
            // This is an exact match on the whole name, so "4913.txt" is not treated as noise.
            if (basename == "4913")
            {
                r.Action = NoiseAction.Ignore;
                r.PatternCode = "vim_swap";
                r.PatternMatched = "4913";
                return r;
            }
            // A leading dot is required, so "notes.swp" is not ignored while ".notes.swp" is.
            if (basename.StartsWith(".", StringComparison.Ordinal)
                && (lower.EndsWith(".swp") || lower.EndsWith(".swo") || lower.EndsWith(".swn") || lower.EndsWith(".swm")))
            {
                r.Action = NoiseAction.Ignore;
                r.PatternCode = "vim_swap";
                r.PatternMatched = ".*.sw[pnom]";
                return r;
            }
            if (basename.StartsWith(".#", StringComparison.Ordinal))
            {
                r.Action = NoiseAction.Ignore;
                r.PatternCode = "emacs_lock";
                r.PatternMatched = ".#";
                return r;
            }
            // The minimum length of 3 keeps "#" and "##" out, while "#draft#" matches.
            if (basename.StartsWith("#", StringComparison.Ordinal) && basename.EndsWith("#") && basename.Length >= 3)
            {
                r.Action = NoiseAction.Ignore;
                r.PatternCode = "emacs_auto_save";
                r.PatternMatched = "#...#";
                return r;
            }
            if (basename.StartsWith(".goutputstream-", StringComparison.Ordinal))
            {
                r.Action = NoiseAction.Ignore;
                r.PatternCode = "gedit_temp";
                r.PatternMatched = ".goutputstream-";
                return r;
            }
            // A substring test anywhere in the name, not only at the start or end.
            if (lower.Contains("___jb_old___") || lower.Contains("___jb_tmp___"))
            {
                r.Action = NoiseAction.Ignore;
                r.PatternCode = "jetbrains_temp";
                r.PatternMatched = "___jb_...___";
                return r;
            }
            // Tested on the lowercased name, so "file.PART" also matches.
            if (lower.EndsWith(".crdownload") || lower.EndsWith(".part") || lower.EndsWith(".download"))
            {
                r.Action = NoiseAction.Ignore;
                r.PatternCode = "incomplete_download";
                r.PatternMatched = "*.crdownload|part|download";
                return r;
            }
            // Catches any remaining temporary name; "report.TMP" matches because the lowercased
            // name is tested.
            if (lower.EndsWith(".tmp") || lower.EndsWith(".temp"))
            {
                r.Action = NoiseAction.Ignore;
                r.PatternCode = "temp_suffix";
                r.PatternMatched = "*.tmp|temp";
                return r;
            }
            // OS metadata files are always ignored.
            if (basename == ".DS_Store" || basename == "Thumbs.db" || basename == "desktop.ini")
            {
                // PatternMatched records which of the three names was found.
                r.Action = NoiseAction.Ignore;
                r.PatternCode = "os_metadata";
                r.PatternMatched = basename;
                return r;
            }
            // Editor backup copies with a trailing tilde (`name~`). Names that
            // start with a tilde (`~$lock.docx`, `~WRL0001.tmp`) are not matched here.
            if (basename.EndsWith("~") && basename.Length > 1 && !basename.StartsWith("~"))
            {
                // "notes.txt~" matches; a bare "~" is excluded.
                r.Action = NoiseAction.Ignore;
                r.PatternCode = "editor_backup_tilde";
                r.PatternMatched = "*~";
                return r;
            }
            return r;
        }

        public static bool IsNoise(string relPath)
        {
            // Two noise classifiers OR'd:
            //   1. ExtendedNoisePatterns.IsEditorNoise (editor sentinels)
            //   2. ExternalWriteNoise.Classify         (external-write patterns)
            if (ExtendedNoisePatterns.IsEditorNoise(relPath)) return true;
            // Reached only when the editor check says no; the classification details are discarded
            // and only the action is checked.
            NoiseClassification c = Classify(relPath);
            return c.Action == NoiseAction.Ignore;
        }
    }
}
