/*
 * Decides which directories, files and relative paths the sync skips, from built-in lists of
 * directory names, exact file names and the temporary prefix. SkipDir and SkipFile each test one
 * name. SkipRelPath splits a path into components, applying SkipDir to directory components and
 * SkipFile to a file leaf. All matching ignores case, and null or empty input is never skipped.
 */
using System;
using System.Collections.Generic;

namespace GalsaTra
{
    // Single source of truth for what the sync walker should never descend
    // into, never publish, and never treat as orphan-deletable. Compile-time
    // constants — no settings file.
    public static class SyncExclusion
    {
        // Directory names that are wholly excluded at any depth. Match is case-
        // insensitive.
        static readonly HashSet<string> _excludedDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".sync", "backup", ".git", ".svn", ".hg",
            ".claude", ".claude-memories", ".idea", ".vscode",
            "node_modules", "__pycache__", ".venv", ".pytest_cache", ".mypy_cache",
            "bin", "obj", "target", ".gradle", ".mvn",
            ".next", ".nuxt", ".cache"
        };

        // File-name prefixes that mark a file as temporary. Reaching one of
        // these names means the file belongs to a sync in progress (or to a
        // crashed previous sync) — the walker must skip it and ignore its
        // presence as orphan evidence. A user file with such a name is
        // accepted as a false positive, by design.
        static readonly List<string> _excludedFilePrefixes = new List<string>
        {
            ".galsatra_"
        };

        // Files whose name matches exactly (case-insensitive). OS noise that
        // should never sync in either direction.
        static readonly HashSet<string> _excludedFileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".DS_Store", "Thumbs.db", "desktop.ini"
        };

        // True when the directory name should not be entered or scanned.
        public static bool SkipDir(string dirName)
        {
            if (string.IsNullOrEmpty(dirName)) return false;
            if (_excludedDirs.Contains(dirName)) return true;
            // Directories carrying the temporary prefix are skipped as well.
            if (dirName.StartsWith(".galsatra_", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // True when the file should not appear in the local file dictionary,
        // not be published, and not anchor GC orphan retention.
        public static bool SkipFile(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return false;
            // Exact names are checked before prefixes; either match is enough.
            if (_excludedFileNames.Contains(fileName)) return true;
            for (int i = 0; i < _excludedFilePrefixes.Count; i++)
            {
                if (fileName.StartsWith(_excludedFilePrefixes[i], StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        // True when a relative path (either the walker's logical “dir/file”
        // form or a journal-style “dir/file/” directory form) contains any
        // excluded path component.
        public static bool SkipRelPath(string relPath)
        {
            if (string.IsNullOrEmpty(relPath)) return false;
            // Backslashes become slashes, so Windows-style paths follow the same rules.
            string norm = relPath.Replace('\\', '/');
            bool isDirForm = norm.EndsWith("/");
            // A trailing slash marks the leaf as a directory and is removed before splitting; a
            // bare "/" is left empty and is not skipped.
            if (isDirForm) norm = norm.Substring(0, norm.Length - 1);
            if (string.IsNullOrEmpty(norm)) return false;
            // Leading or doubled slashes give empty components, which match nothing.
            var parts = norm.Split('/');
            int last = parts.Length - 1;
            // Example: "src/node_modules/a.js" is skipped at node_modules. "src/bin" tests bin as
            // a file name and is kept, while "src/bin/" tests it as a directory and is skipped.
            for (int i = 0; i < parts.Length; i++)
            {
                bool isLeaf = (i == last);
                if (isLeaf && !isDirForm)
                {
                    // A file leaf: check name and prefix rules only.
                    if (SkipFile(parts[i])) return true;
                }
                else
                {
                    // Intermediate parts or a dir-form leaf path both behave
                    // as directories.
                    if (SkipDir(parts[i])) return true;
                }
            }
            return false;
        }
    }
}
