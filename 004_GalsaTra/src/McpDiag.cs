/*
 * Writes timestamped diagnostic lines for the MCP server to one file per UTC day and echoes them
 * to stderr, with hooks that redirect output for tests. Log builds each line and hands it to a
 * per-thread capture delegate when one is set. Otherwise it appends the line, under _lock, to the
 * path PathForToday caches for the current day; PruneOld reuses that path to find the folder to
 * prune. SetDirForTest swaps the target folder, clears the cached path and switches the stderr
 * echo off. LogsDirFor separately maps the GALSATRA_* environment variables to a log folder.
 */
using System;
using System.IO;
using System.Text;

namespace GalsaTra
{
    /// <summary>
    /// File log di diagnostica del server MCP, separato dal log principale.
    /// Un file al giorno (mcp-yyyyMMdd.log), UTF-8 senza BOM, in append,
    /// con copia su stderr. I file più vecchi di 7 giorni vengono rimossi
    /// da <see cref="PruneOld"/>.
    /// </summary>
    internal static class McpDiag
    {
        private static readonly object _lock = new object();
        private static string _path;            // ...\logs\mcp-yyyyMMdd.log
        /// <summary>
        /// The UTC day for which _path was resolved; a mismatch makes PathForToday recompute.
        /// </summary>
        private static string _day;
        /// <summary>
        /// SetDirForTest sets this to true only when the test folder is null.
        /// </summary>
        private static bool _echoStderr = true;
        // Solo test: redirezione deterministica del sink.
        private static string _dirForTest;
        /// <summary>
        /// Per thread: a capture set on one thread does not affect lines logged from other threads.
        /// </summary>
        [ThreadStatic] internal static Action<string> CaptureForTest;
        internal static void SetDirForTest(string dir)
        {
            // Clearing _path and _day makes the next write resolve the new folder. Passing null
            // restores the platform folder and the stderr echo.
            lock (_lock) { _dirForTest = dir; _path = null; _day = null; _echoStderr = (dir == null); }
        }
        internal static string DirForTest
        {
            get { return _dirForTest; }
        }
        internal static string[] DirsWrittenForTest()
        {
            lock (_lock) { string[] r = new string[_wroteIn.Count]; _wroteIn.CopyTo(r); return r; }
        }
        /// <summary>
        /// Folders that received at least one line, updated under _lock and read by
        /// DirsWrittenForTest.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> _wroteIn = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private static string PathForToday()
        {
            // The path is reused while the UTC day is unchanged; the first call after midnight UTC
            // switches to a new file.
            string day = DateTime.UtcNow.ToString("yyyyMMdd");
            if (_path != null && _day == day) return _path;
            try
            {
                string logDir = _dirForTest ?? CoreMcpPlatform.LogsDir();
                // A null folder is cached for the whole day, so file logging stays off until the
                // date changes or SetDirForTest resets it. The same holds after any exception.
                if (logDir == null) { _path = null; _day = day; return null; }
                if (!Directory.Exists(logDir)) Directory.CreateDirectory(logDir);
                _path = Path.Combine(logDir, "mcp-" + day + ".log");
                _day = day;
            }
            catch { _path = null; _day = day; }
            return _path;
        }

        /// <summary>Cartella dei log: &lt;GALSATRA_USER_DATA_DIR&gt;\logs se tutte e quattro
        /// le variabili GALSATRA_* sono impostate; null (diagnostica disattivata) se solo
        /// alcune lo sono; altrimenti LocalAppData\GalsaTra\logs.</summary>
        internal static string LogsDirFor(string localAppData, Func<string, string> env)
        {
            int mem = 0;
            string ud = null;
            foreach (string k in new string[] { "GALSATRA_WORKSPACE_DIR", "GALSATRA_BUILD_DIR", "GALSATRA_RUNTIME_DIR", "GALSATRA_USER_DATA_DIR" })
            {
                string v = null;
                try { v = env(k); } catch { }
                if (string.IsNullOrEmpty(v)) continue;   // assente o vuota
                mem++;
                if (k == "GALSATRA_USER_DATA_DIR") ud = v;
            }
            // Tutte e quattro presenti:
            if (mem == 4) return Path.Combine(ud, "logs");
            // Presenti solo in parte: disattivato.
            if (mem > 0) return null;
            // With no variables set and no localAppData, there is no folder either.
            if (string.IsNullOrEmpty(localAppData)) return null;
            return Path.Combine(Path.Combine(localAppData, "GalsaTra"), "logs");
        }

        // Mai lancia; mai blocca l'MCP se il file è inaccessibile.
        internal static void Log(string msg)
        {
            string line = "[" + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff") + "Z] " + msg;
            Action<string> cap = CaptureForTest;
            // A capture delegate takes the line instead of both the file and the stderr echo;
            // exceptions it throws are swallowed.
            if (cap != null) { try { cap(line); } catch { } return; }   // test: NIENTE file su disco
            try
            {
                // The lock serializes the day check, the append and the _wroteIn update across
                // threads.
                lock (_lock)
                {
                    string p = PathForToday();
                    if (p != null)
                    {
                        // Each call opens, appends to and closes the file, using CRLF line endings
                        // and no BOM.
                        File.AppendAllText(p, line + "\r\n", new UTF8Encoding(false));
                        _wroteIn.Add(Path.GetDirectoryName(p) ?? "");
                    }
                }
            }
            catch { }
            // stderr = canale parallelo (gratis se non catturato, es. CLI diretta).
            if (_echoStderr) { try { Console.Error.WriteLine(line); } catch { } }
        }

        internal static void Ex(string where, Exception ex)
        {
            // A null exception still logs a line, with "(null)" in place of the details.
            try { Log("EXCEPTION @" + where + ": " + (ex == null ? "(null)" : ex.ToString())); }
            catch { }
        }

        // === Banner START: pid, versione, exe, argomenti e CLR ===
        internal static void Banner(string mode)
        {
            try
            {
                int pid = 0;
                // Each field is read in its own try, so one failure leaves that field at its
                // default (0, empty or "0") instead of losing the whole banner.
                try { pid = System.Diagnostics.Process.GetCurrentProcess().Id; } catch { }
                string exe = ""; try { exe = AppRuntime.ExePath; } catch { }
                string args = ""; try { args = string.Join(" ", Environment.GetCommandLineArgs()); } catch { }
                string ver = "0"; try { ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(); } catch { }
                Log("==== MCP " + mode + " START pid=" + pid + " ver=" + ver + " exe=\"" + exe + "\" args=[" + args + "] clr=" + Environment.Version + " ====");
            }
            catch { }
        }

        // === Pulizia 7gg dei log di diagnostica ===
        internal static void PruneOld()
        {
            try
            {
                // Pruning uses the current log folder and does nothing while logging has no
                // folder.
                string p = PathForToday(); if (p == null) return;
                string dir = Path.GetDirectoryName(p);
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
                DateTime now = DateTime.UtcNow;
                foreach (string f in Directory.GetFiles(dir, "mcp-*.log"))
                {
                    // Age comes from each file's last-write time, not the date in its name: a file
                    // written 8 days ago is deleted, one written 6 days ago is kept. Files that
                    // cannot be read or deleted are skipped.
                    try { if ((now - File.GetLastWriteTimeUtc(f)).TotalDays > 7.0) File.Delete(f); } catch { }
                }
            }
            catch { }
        }
    }
}
