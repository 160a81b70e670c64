/*
 * MainForm's file-browser, restore, project and inspector entry points only record themselves
 * through LegacyRetired.CountRemoteSyncWrite and ignore their arguments. Two static helpers do
 * real work: one turns diagnostic rows into a JSON object string, the other reads a timestamp
 * string as UTC.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace GalsaTra
{
    internal class MainForm
    {
        internal void BldFileBrowser(string siteName)
        {
            LegacyRetired.CountRemoteSyncWrite("MainForm.BldFileBrowser");
        }

        internal void DoRestore(string siteName)
        {
            LegacyRetired.CountRemoteSyncWrite("MainForm.DoRestore");
        }

        internal void HandleFileCTA(string siteName, SC sc, string root, Manifest mf, string path, FileStatus fst, ME entry, LeaseInfo lease)
        {
            LegacyRetired.CountRemoteSyncWrite("MainForm.HandleFileCTA");
        }

        internal void OpenProject(string siteName)
        {
            LegacyRetired.CountRemoteSyncWrite("MainForm.OpenProject");
        }

        internal void RefreshBrowserCard(string siteName, string relPath)
        {
            LegacyRetired.CountRemoteSyncWrite("MainForm.RefreshBrowserCard");
        }

        internal void ShowInspector(string siteName, SC sc, string root, Manifest mf, string path, ME entry, LeaseInfo lease, FileStatus fst, string localHash)
        {
            LegacyRetired.CountRemoteSyncWrite("MainForm.ShowInspector");
        }

        /// <summary>Serializza le righe diagnostiche come oggetto JSON: chiave = colonna 0, valore = colonna 2.</summary>
        internal static string ReportDiagnosticsJson(List<string[]> rows)
        {
            var sb = new StringBuilder("{");
            if (rows != null)
            {
                foreach (string[] row in rows)
                {
                    // Rows that are null or have fewer than three columns are skipped; column 1 is
                    // never written.
                    if (row == null || row.Length < 3) continue;
                    // The buffer holds only '{' until the first pair is added, so commas go
                    // between pairs and never before the first. Null rows give '{}'.
                    if (sb.Length > 1) sb.Append(",");
                    sb.Append(MiniJson.Q(row[0])).Append(":").Append(MiniJson.Q(row[2] ?? ""));
                }
            }
            return sb.Append("}").ToString();
        }

        internal static DateTime ParseActUtc(string tsUtc)
        {
            try
            {
                DateTime t;
                // AssumeUniversal reads a string without an offset as UTC, and AdjustToUniversal
                // converts one with an offset, so '10:00+02:00' comes back as 08:00 UTC.
                if (!string.IsNullOrEmpty(tsUtc) && DateTime.TryParse(tsUtc, null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out t))
                    return t.ToUniversalTime();
            }
            catch { }
            // Null, empty or unparseable input returns DateTime.MinValue instead of throwing.
            return DateTime.MinValue;
        }

        public sealed class FCD
        {
        }
    }
}
