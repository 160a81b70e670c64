/*
 * Retries folder deletions listed in pending_deletes.tsv, in the app's folder under
 * LocalApplicationData, and rewrites the list so only entries that still fail remain. The public
 * entry point resolves the list path and the projects root. The internal overload then reads each
 * row, drops rows whose folder is gone or lies outside the projects root, and passes the rest to
 * DeleteTreeBestEffort. That method clears read-only flags across the tree, deletes files, then
 * deletes folders deepest first, and reports success by whether the root still exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using GalsaTra;

namespace GalsaTra
{
    public static class ProjectManagementService
    {
        private static string PendingDeletesFile()
        {
            // The folder is created on first use. Any failure returns null, which the overload
            // treats as having no list.
            try
            {
                string dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalsaTra");
                if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir);
                return System.IO.Path.Combine(dir, "pending_deletes.tsv");
            }
            catch { return null; }
        }

        /// <summary>Riprova le cancellazioni di cartelle in sospeso elencate in pending_deletes.tsv.</summary>
        public static void ProcessPendingDeletes()
        {
            string projectsRoot = null;
            // If AppPaths.BaseDir fails, projectsRoot stays null; IsUnder then returns false, so
            // every row is refused and dropped.
            try { projectsRoot = System.IO.Path.Combine(AppPaths.BaseDir, "projects"); } catch { }
            ProcessPendingDeletes(PendingDeletesFile(), projectsRoot);
        }

        internal static void ProcessPendingDeletes(string path, string projectsRoot)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return;
                string[] rows = System.IO.File.ReadAllLines(path, System.Text.Encoding.UTF8);
                List<string> keep = new List<string>();
                foreach (string r in rows)
                {
                    if (string.IsNullOrEmpty(r)) continue;
                    // Il percorso è ciò che segue il primo tab (o l'intera riga).
                    int tab = r.IndexOf('\t');
                    // The folder is the text after the first tab, or the whole row when there is
                    // no tab: "x<TAB>C:\p\a" gives "C:\p\a".
                    string dir = tab >= 0 ? r.Substring(tab + 1) : r;
                    // A row whose folder is already gone is not kept, so it leaves the list.
                    if (string.IsNullOrEmpty(dir) || !System.IO.Directory.Exists(dir))
                    {
                        // Gia' eliminata: pulisci il record.
                        FO.Log("PENDING_DELETE_OK (gia' eliminato): " + dir);
                        continue;
                    }
                    bool under = false;
                    try { under = ProjectRebindService.IsUnder(dir, projectsRoot); }
                    catch { under = false; }
                    // A folder outside the projects root is never deleted, and its row is dropped
                    // rather than retried.
                    if (!under)
                    {
                        FO.Log("PENDING_DELETE_REFUSED (fuori da projects\\): " + dir);
                        // Non mantenerla: percorso non sicuro.
                        continue;
                    }
                    try
                    {
                        int filesLeft;
                        int dirsLeft;
                        string lastErr;
                        // Only a folder still present after the attempt keeps its row, unchanged,
                        // for the next run; an exception keeps the row too.
                        if (DeleteTreeBestEffort(dir, out filesLeft, out dirsLeft, out lastErr))
                        {
                            FO.Log("PENDING_DELETE_OK (retry startup): " + dir);
                            continue;
                        }
                        FO.Log("PENDING_DELETE_RETRY_FAIL: " + dir + " files_left=" + filesLeft
                            + " dirs_left=" + dirsLeft + " last_err=" + lastErr);
                        keep.Add(r);
                    }
                    catch (Exception ex)
                    {
                        FO.Log("PENDING_DELETE_RETRY_EX: " + dir + " ex=" + ex.Message);
                        keep.Add(r);
                    }
                }
                // Riscrivi l'elenco con i record rimasti (o cancella il file se vuoto).
                if (keep.Count == 0)
                {
                    // With nothing left, the list file itself is deleted, so the next call returns
                    // at the existence check.
                    try { System.IO.File.Delete(path); } catch { }
                }
                else
                {
                    try { System.IO.File.WriteAllLines(path, keep, System.Text.Encoding.UTF8); } catch { }
                }
            }
            catch (Exception ex) { FO.Log("PENDING_DELETE_PROCESS_ERR: " + ex.Message); }
        }

        /// <summary>Best-effort rimozione di una cartella di progetto: toglie il flag
        /// read-only sui file/cartelle, cancella i file, poi le cartelle
        /// dal piu' profondo. Ritorna true se la cartella non esiste piu'
        /// alla fine; in uscita il numero di file/cartelle non rimossi
        /// e l'ultimo errore.</summary>
        private static bool DeleteTreeBestEffort(string rootDir, out int filesLeft, out int dirsLeft, out string lastErr)
        {
            // The out values start at zero and null, so an already-missing root reports true with
            // no counts.
            filesLeft = 0;
            dirsLeft = 0;
            lastErr = null;
            if (string.IsNullOrEmpty(rootDir) || !System.IO.Directory.Exists(rootDir)) return true;
            // Togli il read-only su tutto l'albero.
            try
            {
                // Read-only flags are cleared first because File.Delete fails on read-only files.
                // Errors here are ignored per entry, and deletion is still attempted.
                string[] files = System.IO.Directory.GetFiles(rootDir, "*", System.IO.SearchOption.AllDirectories);
                foreach (string f in files)
                {
                    try
                    {
                        System.IO.FileAttributes a = System.IO.File.GetAttributes(f);
                        if ((a & System.IO.FileAttributes.ReadOnly) != 0)
                            System.IO.File.SetAttributes(f, a & ~System.IO.FileAttributes.ReadOnly);
                    }
                    catch { }
                }
                string[] dirs2 = System.IO.Directory.GetDirectories(rootDir, "*", System.IO.SearchOption.AllDirectories);
                foreach (string d in dirs2)
                {
                    try
                    {
                        System.IO.FileAttributes a = System.IO.File.GetAttributes(d);
                        if ((a & System.IO.FileAttributes.ReadOnly) != 0)
                            System.IO.File.SetAttributes(d, a & ~System.IO.FileAttributes.ReadOnly);
                    }
                    catch { }
                }
                // Anche la radice.
                try
                {
                    System.IO.FileAttributes a = System.IO.File.GetAttributes(rootDir);
                    if ((a & System.IO.FileAttributes.ReadOnly) != 0)
                        System.IO.File.SetAttributes(rootDir, a & ~System.IO.FileAttributes.ReadOnly);
                }
                catch { }
            }
            catch (Exception ex) { lastErr = ex.Message; }

            // Cancella i file, poi le cartelle dal piu' profondo.
            try
            {
                // The tree is listed again after the attribute pass; each file that fails to
                // delete adds one to filesLeft.
                string[] files = System.IO.Directory.GetFiles(rootDir, "*", System.IO.SearchOption.AllDirectories);
                foreach (string f in files)
                {
                    try { System.IO.File.Delete(f); }
                    catch (Exception ex) { filesLeft++; lastErr = ex.Message; }
                }
            }
            catch (Exception ex) { lastErr = ex.Message; }
            try
            {
                string[] dirs2 = System.IO.Directory.GetDirectories(rootDir, "*", System.IO.SearchOption.AllDirectories);
                // Sorting by descending path length puts every child before its parent, since a
                // subfolder's path extends its parent's. For example, C:\p\a\b (8 chars) is
                // removed before C:\p\a (6 chars).
                Array.Sort(dirs2, delegate(string a, string b) { return b.Length.CompareTo(a.Length); });
                foreach (string d in dirs2)
                {
                    // This delete is not recursive, so a folder still holding a file that could
                    // not be deleted fails and adds to dirsLeft.
                    try { System.IO.Directory.Delete(d, false); }
                    catch (Exception ex) { dirsLeft++; lastErr = ex.Message; }
                }
            }
            catch (Exception ex) { lastErr = ex.Message; }
            // Infine la radice.
            try { System.IO.Directory.Delete(rootDir, false); }
            catch (Exception ex) { lastErr = ex.Message; }
            // The result rests only on whether the root is gone; the counts and lastErr only feed
            // the caller's log line.
            return !System.IO.Directory.Exists(rootDir);
        }
    }
}
