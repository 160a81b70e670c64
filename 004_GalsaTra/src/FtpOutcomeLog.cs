/*
 * Keeps the final answer of each FTP exec request relayed through RemoteApi (and each pacer bounce
 * it absorbed): operation, HTTP status, server code and reason, the retry-after the server asked
 * for and the other login it named. Each one is appended as a tab-separated line to
 * .sync/ftp_outcomes.tsv under the data folder, which is started afresh once it passes
 * MaxFileBytes, so support can see how the server paced this machine's FTP work.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GalsaTra
{
    internal static class FtpOutcomeLog
    {
        internal const long MaxFileBytes = 512 * 1024;

        private static readonly object _lk = new object();

        internal static string FilePath
        {
            get { return Path.Combine(AppPaths.BaseDir, ".sync", "ftp_outcomes.tsv"); }
        }

        internal static void Record(string op, int httpStatus, string code, string reason, int retryAfterSeconds, string otherLogin)
        {
            lock (_lk)
            {
                try
                {
                    string file = FilePath;
                    AppPaths.EnsureDir(Path.GetDirectoryName(file));
                    var fi = new FileInfo(file);
                    if (fi.Exists && fi.Length > MaxFileBytes) fi.Delete();
                    string line = string.Join("\t", new[] {
                        DateTime.UtcNow.ToString("o"), Clean(op), httpStatus.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        Clean(code), Clean(reason), retryAfterSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        Clean(otherLogin) }) + "\n";
                    File.AppendAllText(file, line, new UTF8Encoding(false));
                }
                catch { }
            }
        }

        private static string Clean(string s)
        {
            return (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
        }
    }
}
