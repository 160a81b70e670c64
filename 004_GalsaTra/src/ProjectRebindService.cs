/*
 * Moves or copies a project's local folder when it is rebound to a new path, and supplies the
 * IsUnder containment check that ProjectManagementService also uses. The public MigrateLocalFolder
 * resolves the projects root from AppPaths.BaseDir and defers to the internal overload. That
 * overload normalizes both paths, refuses nesting, renames the folder when the target is absent,
 * and otherwise copies file by file, deleting the source only after a complete copy and only when
 * it lies under the projects root.
 */
using System;
using System.IO;
using GalsaTra;

namespace GalsaTra
{
    /// <summary>Il nome progetto resta l'unico vero identificativo; cambiare
    /// la root locale NON cambia identità. Questo servizio sposta (o copia)
    /// la cartella locale nel nuovo percorso senza perdita del lavoro
    /// locale. Dopo una copia la vecchia cartella viene cancellata solo se
    /// è sotto projects\, altrimenti resta dov'è.</summary>
    public static class ProjectRebindService
    {
        public static bool MigrateLocalFolder(string siteName, string oldFolder, string newFolder)
        {
            string projectsRoot = null;
            // A failure leaves projectsRoot null; after a copy, IsUnder then returns false and the
            // old folder is kept.
            try { projectsRoot = System.IO.Path.Combine(AppPaths.BaseDir, "projects"); }
            catch { }
            return MigrateLocalFolder(siteName, oldFolder, newFolder, projectsRoot);
        }

        private static string NormDir(string p)
        {
            // Trailing separators are stripped so "C:\p\a\" and "C:\p\a" normalize alike for the
            // equality and prefix checks.
            return System.IO.Path.GetFullPath(p).TrimEnd('\\', '/');
        }

        internal static bool IsUnder(string child, string root)
        {
            if (string.IsNullOrEmpty(child) || string.IsNullOrEmpty(root)) return false;
            string c = NormDir(child), r = NormDir(root);
            // The added backslash stops partial-name matches: C:\x\projects2\a is not under
            // C:\x\projects, and a path is never under itself. Null or empty inputs return false.
            return c.StartsWith(r + "\\", System.StringComparison.OrdinalIgnoreCase);
        }

        internal static bool MigrateLocalFolder(string siteName, string oldFolder, string newFolder, string projectsRoot)
        {
            try
            {
                // A missing path, identical paths or a missing old folder all count as success,
                // with nothing moved.
                if (string.IsNullOrEmpty(oldFolder) || string.IsNullOrEmpty(newFolder)) return true;
                string oldAbs = NormDir(oldFolder);
                string newAbs = NormDir(newFolder);
                if (string.Equals(oldAbs, newAbs, System.StringComparison.OrdinalIgnoreCase)) return true;
                if (!System.IO.Directory.Exists(oldAbs)) return true;
                // Difesa in profondità: nessuna delle due può contenere l'altra.
                if (IsUnder(newAbs, oldAbs) || IsUnder(oldAbs, newAbs))
                {
                    FO.Log("MIGRAZIONE RIFIUTATA: una cartella e' dentro l'altra (" + oldAbs + " / " + newAbs + ")");
                    return false;
                }
                try
                {
                    if (!System.IO.Directory.Exists(newAbs))
                    {
                        // When nothing exists at the target, a single rename moves everything. If
                        // the rename fails, such as a move across volumes, the file-by-file copy
                        // below is used instead.
                        try
                        {
                            System.IO.Directory.Move(oldAbs, newAbs);
                            FO.Log("MIGRAZIONE: " + oldAbs + " → " + newAbs);
                            return true;
                        }
                        catch (System.IO.IOException)
                        {
                            System.IO.Directory.CreateDirectory(newAbs);
                        }
                    }
                    int cnt = 0;
                    foreach (string f in System.IO.Directory.GetFiles(oldAbs, "*", System.IO.SearchOption.AllDirectories))
                    {
                        try
                        {
                            // The relative path comes from stripping the old root:
                            // C:\p\a\sub\x.txt under C:\p\a gives sub\x.txt, which is copied to
                            // newAbs\sub\x.txt, overwriting any existing file.
                            string rel = f.Substring(oldAbs.Length).TrimStart('\\', '/');
                            string dest = System.IO.Path.Combine(newAbs, rel);
                            string destDir = System.IO.Path.GetDirectoryName(dest);
                            if (!System.IO.Directory.Exists(destDir)) System.IO.Directory.CreateDirectory(destDir);
                            System.IO.File.Copy(f, dest, true);
                        }
                        catch (System.Exception ex)
                        {
                            cnt++;
                            FO.Log("MIGRAZIONE copia fallita: " + f + " (" + ex.GetType().Name + ")");
                        }
                    }
                    // Files already copied stay at the target even though the result is false.
                    if (cnt > 0)
                    {
                        // Copia parziale: NON cancello la vecchia cartella.
                        FO.Log("MIGRAZIONE (copia) INCOMPLETA: " + cnt + " file non copiati, " + oldAbs + " NON cancellata");
                        return false;
                    }
                    // Copia completata: rimuovi la vecchia SOLO se è sotto projects\.
                    if (IsUnder(oldAbs, projectsRoot))
                    {
                        // A delete failure is swallowed, so the result is still true even if some
                        // or all of the old folder remains.
                        try { System.IO.Directory.Delete(oldAbs, true); }
                        catch { }
                    }
                    else
                    {
                        FO.Log("MIGRAZIONE (copia): " + oldAbs + " non e' sotto projects\\, lasciata dov'e'");
                    }
                    FO.Log("MIGRAZIONE (copia): " + oldAbs + " → " + newAbs);
                    return true;
                }
                catch (System.Exception ex)
                {
                    FO.Log("MIGRAZIONE FALLITA: " + ex.Message);
                    return false;
                }
            }
            catch (System.Exception ex) { FO.Log("ProjectRebindService.MigrateLocalFolder err: " + ex.Message); return false; }
        }
    }
}
