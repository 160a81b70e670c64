/*
 * Appends tab-separated rows describing each stage of an update apply to a trace file beside the
 * executable, and trims that file and ota_apply.log when they grow too large. TrimLogs applies
 * TrimTail to both files, keeping only a line-aligned tail once a file passes the cap; Append adds
 * rows without trimming. Both catch their own errors, so a tracing failure is not passed to the
 * caller.
 */
using System;
using System.IO;
using System.Text;

namespace GalsaTra
{
    // Structured trace of the OTA apply lifecycle: each stage appends a row with
    // timestamp, stage, decision, reason code and detail to ota_apply_trace.tsv in the
    // exe directory. The logs are trimmed to a bounded size.
    public static class OtaApplyTracer
    {
        public const int MaxLogBytes  = 256 * 1024;   // hard cap 256 KB on each log
        public const int KeepLogBytes = 64 * 1024;    // keep tail 64 KB

        // Trims ota_apply.log and ota_apply_trace.tsv: if a file is larger than
        // MaxLogBytes, only its tail (starting at a line boundary) is kept.
        public static int TrimLogs(string exeDir)
        {
            int trimmed = 0;
            if (string.IsNullOrEmpty(exeDir)) return 0;
            string[] logs = new string[] { "ota_apply.log", "ota_apply_trace.tsv" };
            foreach (var name in logs)
            {
                try
                {
                    // Each file is trimmed inside its own try, so a failure on one does not stop
                    // the other, and the return value counts only files actually rewritten.
                    bool ok = TrimTail(Path.Combine(exeDir, name), MaxLogBytes, KeepLogBytes);
                    if (ok) trimmed++;
                }
                catch { }
            }
            return trimmed;
        }

        // Keeps only the last keepBytes bytes, starting at a line boundary.
        // Written via a temp file and File.Replace.
        internal static bool TrimTail(string path, int maxBytes, int keepBytes)
        {
            if (!File.Exists(path)) return false;
            byte[] bytes = File.ReadAllBytes(path);
            // Files at or below the cap are left untouched, so a 200 KB log stays whole.
            if (bytes.Length <= maxBytes) return false;

            // Example: a 300 KB file (307200 bytes) starts the cut at 307200 - 65536 = 241664,
            // then moves forward past the next newline. This needs keepBytes smaller than the file
            // size, as TrimLogs ensures with 64 KB against a 256 KB cap, so dropFront is at least
            // 1 and bytes[dropFront - 1] is in range.
            int dropFront = bytes.Length - keepBytes;
            // Advance to just after the next '\n' to keep TSV rows whole.
            // If no newline is found, nothing is kept.
            while (dropFront < bytes.Length && bytes[dropFront - 1] != (byte)'\n') dropFront++;

            byte[] kept = new byte[bytes.Length - dropFront];
            Array.Copy(bytes, dropFront, kept, 0, kept.Length);
            string tmp = path + ".tmp";
            File.WriteAllBytes(tmp, kept);
            // File.Replace needs the original file to exist, which was checked at the start.
            File.Replace(tmp, path, null);
            return true;
        }

        // Appends one trace row to <exeDir>/ota_apply_trace.tsv, writing the header when
        // the file is new. Does nothing if the directory is missing; failures are ignored.
        public static void Append(string exeDir, OtaApplyStage stage, OtaApplyDecision decision, string reasonCode, string detail)
        {
            if (string.IsNullOrEmpty(exeDir)) return;
            try
            {
                if (!Directory.Exists(exeDir)) return;
                string fp = Path.Combine(exeDir, "ota_apply_trace.tsv");
                // The header line is written only when this call creates the file.
                bool isNew = !File.Exists(fp);
                using (var sw = new StreamWriter(fp, true, new UTF8Encoding(false)))
                {
                    if (isNew) sw.WriteLine("#OtaApplyTrace v1\tts_utc\tstage\tdecision\treason\tdetail");
                    // Each row holds a round-trip timestamp, the stage and decision names, the
                    // reason code and the detail. Tabs and newlines in the detail become spaces so
                    // the row keeps its columns.
                    sw.WriteLine(DateTime.UtcNow.ToString("o") + "\t" + stage.ToString() + "\t" + decision.ToString() + "\t" + reasonCode + "\t" + (detail ?? "").Replace('\t', ' ').Replace('\n', ' '));
                }
            }
            catch { }
        }
    }
}
