/*
 * Holds the outcome of the sync bootstrap check and saves it as a small tab-separated file in the
 * sync folder, overwriting any earlier result, or deletes that file. Every file error is
 * swallowed, so Persist and Clear are best-effort and never throw to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GalsaTra
{
    /// <summary>
    /// Sync bootstrap pārbaudes rezultāts.
    /// </summary>
    public class BootstrapProbeResult
    {
        /// <summary>Vai pārbaude tika palaista.</summary>
        public bool ProbeInvoked;

        /// <summary>Konstatējums; noklusējumā "skipped".</summary>
        public string ProbeOutcome = "skipped";

        /// <summary>Cilvēciski lasāms kopsavilkums.</summary>
        public string ProbeSummary = "";

        /// <summary>Brīdinājumi.</summary>
        public List<string> ProbeWarnings = new List<string>();

        /// <summary>Pārbaudes laiks.</summary>
        public string ProbeTimestamp = "";

        /// <summary>Iemesla kods.</summary>
        public string ProbeReasonCode = "";

        /// <summary>Pierādījumi: atslēga → vērtība.</summary>
        public Dictionary<string, string> ProbeEvidence =
            new Dictionary<string, string>();
    }

    /// <summary>
    /// Bootstrap pārbaudes rezultāta saglabāšana SyncRoot mapē.
    /// </summary>
    public static class BootstrapProbeEngine
    {
        public const int DeepPathDepthThreshold = 15;
        public const int LargeFileCountSanityMax = 200000;

        #region Datu formāts — diskā

        // Vienkārši TSV — cilvēciski lasāms operatoram.

        private static string FilePath(string syncDir)
        {
            // The file name is fixed, so each sync folder holds at most one saved result.
            return Path.Combine(syncDir, "bootstrap_probe.tsv");
        }

        /// <summary>Uzraksta pēdējo izmēģinājuma rezultātu SyncRoot mapē.</summary>
        public static void Persist(string syncDir, BootstrapProbeResult result)
        {
            // With an empty folder or a null result, nothing is written and no folder is created.
            if (string.IsNullOrEmpty(syncDir) || result == null) return;
            try
            {
                if (!Directory.Exists(syncDir))
                    Directory.CreateDirectory(syncDir);

                string path = FilePath(syncDir);
                var sb = new StringBuilder();
                // The header carries a version tag followed by the column names of the single data
                // row that comes next.
                sb.AppendLine("#BootstrapProbe v1" + "\tinvoked\toutcome\treason\tsummary\ttimestamp\twarnings");
                // Invoked is written as "1" or "0". The other fields go through Esc so that a tab
                // or newline inside a value cannot shift columns or start a new row.
                sb.Append(result.ProbeInvoked ? "1" : "0").Append('\t');
                sb.Append(Esc(result.ProbeOutcome)).Append('\t');
                sb.Append(Esc(result.ProbeReasonCode)).Append('\t');
                sb.Append(Esc(result.ProbeSummary)).Append('\t');
                sb.Append(Esc(result.ProbeTimestamp)).Append('\t');
                // Warnings are joined with commas into one field, so ["a", "b"] is written as
                // "a,b".
                sb.Append(Esc(string.Join(",", result.ProbeWarnings.ToArray()))).AppendLine();

                // Katrs pierādījums atsevišķā "E" rindā.
                if (result.ProbeEvidence != null)
                {
                    // Each evidence pair becomes its own line "E<tab>key<tab>value" after the data
                    // row, in the dictionary's enumeration order.
                    foreach (var kv in result.ProbeEvidence)
                        sb.Append("E").Append('\t').Append(Esc(kv.Key)).Append('\t').Append(Esc(kv.Value)).AppendLine();
                }

                // WriteAllText replaces the whole file. With Encoding.UTF8, it writes a byte order
                // mark at the start.
                File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>Izdzēš iepriekšējo izmēģinājuma rezultātu.</summary>
        public static void Clear(string syncDir)
        {
            try
            {
                // A missing file is not an error, and any failure while deleting is ignored.
                string path = FilePath(syncDir);
                if (File.Exists(path)) File.Delete(path);
            }
            catch { }
        }

        private static string Esc(string s)
        {
            if (s == null) return "";
            // Null becomes an empty string, and tabs, CRs and LFs become single spaces, so "a\tb"
            // is written as "a b".
            return s.Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');
        }
        private static string Unesc(string s) => s ?? "";

        #endregion
    }
}
