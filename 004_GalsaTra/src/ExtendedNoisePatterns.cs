/*
 * Decides whether a relative path is a temporary, backup or workspace file written by a text
 * editor. Matching uses a lowercased copy, accepts both '/' and '\' separators for the
 * folder-based rules, and any single rule returning true is enough.
 */
using System;

namespace GalsaTra
{
    // Editor-noise file patterns:
    //   - ~ suffix (vim/emacs backup)
    //   - .idea/workspace.xml (JetBrains)
    //   - sublime text workspace/session files
    //   - emacs autosave, vim swap files
    //   - .tmp files of JetBrains/PhpStorm and VS Code
    public static class ExtendedNoisePatterns
    {
        public static bool IsEditorNoise(string relPath)
        {
            // Null or empty paths are never treated as noise.
            if (string.IsNullOrEmpty(relPath)) return false;
            string lower = relPath.ToLowerInvariant();
            if (lower.EndsWith("~")) return true;                         // vim/Emacs backup suffix
            if (lower.Contains("/.idea/workspace.xml")) return true;      // JetBrains workspace leafs
            if (lower.Contains("\\.idea\\workspace.xml")) return true;    // Windows variant
            if (lower.EndsWith(".sublime-workspace.tmp")) return true;    // sublime text transient
            if (lower.EndsWith(".sublime_session")) return true;          // sublime text session
            // Both conditions must hold: "src/.#index.php#" matches, while ".#notes" without the
            // trailing '#' does not.
            if (lower.Contains(".#") && lower.EndsWith("#")) return true; // emacs autosave file
            if (lower.EndsWith(".swp") || lower.EndsWith(".swo") || lower.EndsWith(".swn")) return true; // vim swap
            // A .tmp file counts only when "jetbrains" or "phpstorm" appears somewhere in its
            // path.
            if (lower.EndsWith(".tmp") && (lower.Contains("jetbrains") || lower.Contains("phpstorm")))
                return true; // JetBrains transient
            if (lower.Contains(".vscode/") && lower.EndsWith(".tmp")) return true;       // VS Code transient
            if (lower.Contains(".vscode\\") && lower.EndsWith(".tmp")) return true;      // Windows
            return false;
        }
    }
}
