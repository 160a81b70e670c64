/*
 * Decides whether a relative path is excluded by a list of rules, and FilterPaths and
 * CountExcluded run IsExcluded over each path in a list. Both the path and each rule go through
 * NormalizePath before Matches compares them with case-insensitive ordinal comparison.
 */
using System;
using System.Collections.Generic;

namespace GalsaTra
{
    /// <summary>
    /// Per GalsaTra_ExcludePaths_Spec_v13_2_46.md: per-site sync exclusions.
    /// - Normalize backslashes to forward slashes
    /// - Strip leading slashes (paths are always relative to source root)
    /// - Trailing slash = folder prefix rule
    /// - No trailing slash = exact path rule (also covers paths inside that folder)
    /// - Case-insensitive matching
    /// </summary>
    public static class ExcludePathsApplier
    {
        public static bool IsExcluded(string path, System.Collections.Generic.IList<string> excludePaths)
        {
            // Empty paths and empty or null rule lists exclude nothing. A null entry in paths
            // therefore reaches this check as empty and is kept by FilterPaths.
            if (string.IsNullOrEmpty(path)) return false;
            if (excludePaths == null || excludePaths.Count == 0) return false;
            string normalized = NormalizePath(path);
            for (int i = 0; i < excludePaths.Count; i++)
            {
                string rule = excludePaths[i];
                if (string.IsNullOrEmpty(rule)) continue;
                string normalizedRule = NormalizePath(rule);
                if (Matches(normalized, normalizedRule)) return true;
            }
            return false;
        }

        /// <summary>Returns the subset of paths that are NOT excluded.</summary>
        public static System.Collections.Generic.List<string> FilterPaths(System.Collections.Generic.IList<string> paths, System.Collections.Generic.IList<string> excludePaths)
        {
            System.Collections.Generic.List<string> included = new System.Collections.Generic.List<string>();
            if (paths == null) return included;
            for (int i = 0; i < paths.Count; i++)
            {
                if (!IsExcluded(paths[i], excludePaths)) included.Add(paths[i]);
            }
            return included;
        }

        /// <summary>Returns count of paths excluded by the rule list.</summary>
        public static int CountExcluded(System.Collections.Generic.IList<string> paths, System.Collections.Generic.IList<string> excludePaths)
        {
            if (paths == null) return 0;
            int count = 0;
            for (int i = 0; i < paths.Count; i++)
            {
                if (IsExcluded(paths[i], excludePaths)) count++;
            }
            return count;
        }

        private static string NormalizePath(string p)
        {
            if (string.IsNullOrEmpty(p)) return "";
            // Trim runs after the slash replacement and before leading slashes are stripped, so "
            // \docs\a.txt" becomes "docs/a.txt". A trailing slash survives and marks a folder
            // rule.
            string s = p.Replace('\\', '/').Trim();
            while (s.Length > 0 && s[0] == '/') s = s.Substring(1);
            return s;
        }

        /// <summary>
        /// A rule ending in a slash is tested as a plain prefix. Any other rule needs an exact
        /// match or a match followed by a slash, so rule "docs" matches "docs/a.txt" and "docs/"
        /// but not "docsx/a.txt".
        /// </summary>
        private static bool Matches(string path, string excludeRule)
        {
            // A rule that normalizes to nothing, such as "/" or only blanks, never matches.
            if (excludeRule.Length == 0) return false;
            // Folder rule: treat as prefix
            if (excludeRule[excludeRule.Length - 1] == '/')
            {
                string prefix = excludeRule;
                // The folder rule "temp/" matches "temp/x" and "TEMP/" but not "temp" itself.
                return path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
            }
            // Exact rule
            if (String.Equals(path, excludeRule, StringComparison.OrdinalIgnoreCase)) return true;
            // Path is inside the excluded folder (path = "temp/cache/big.bin", rule = "temp/cache")
            if (path.Length > excludeRule.Length && path[excludeRule.Length] == '/' &&
                path.StartsWith(excludeRule, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }
}
