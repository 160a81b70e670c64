/*
 * Appends one tab-separated row per incident to incidents.tsv in a sync directory and reads the
 * rows back. Record writes a '#' header the first time, then escapes text fields so tabs, line
 * breaks and backslashes cannot split a row; ReadAll skips the header and reverses the escaping.
 * Both swallow I/O errors: a failed Record writes nothing, and ReadAll returns what it read up to
 * the error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GalsaTra;

/// <summary>
/// Rollback Protection Shield vNext v3 / P7 — one incident record.
///
/// Each shield/integrity trigger is stored in a per-site <c>incidents.tsv</c>
/// file in a header+append TSV format.
/// </summary>
public class IncidentRecord
{
    public string? TsUtc;
    public string? CycleId;
    public string? Type;       // relaunch_shield_block | integrity_warning | rollback_query_denied | ...
    public string? RelPath;
    public string? Signal;     // P1_hash_deja_vu | P4_rapid_oscillation
    public string? OldHash;
    public string? NewHash;
    /// <summary>
    /// Sizes are written as plain numbers and read back as 0 when they cannot be parsed.
    /// </summary>
    public long OldSize;
    public long NewSize;
    public string? Action;     // block | allow_with_warning | denied | repair
    public string? Detail;
}

public static class IncidentLedger
{
    /// <summary>Appends a single incident record to <c>&lt;syncDir&gt;\incidents.tsv</c>, creating the header if needed.</summary>
    public static void Record(string? syncDir, IncidentRecord rec)
    {
        if (string.IsNullOrEmpty(syncDir) || rec == null) return;
        try
        {
            if (!Directory.Exists(syncDir)) Directory.CreateDirectory(syncDir!);
            string path = Path.Combine(syncDir!, "incidents.tsv");
            // Checked before opening, so the header is written only when this call creates the
            // file.
            bool newFile = !File.Exists(path);
            // UTF-8 without a byte-order mark, so the header's '#' is the file's first byte.
            using (var sw = new StreamWriter(path, append: true, encoding: new UTF8Encoding(false)))
            {
                if (newFile)
                    sw.WriteLine("#IncidentLedger v1\tts_utc\tcycle_id\ttype\trel_path\tsignal\told_hash\tnew_hash\told_size\tnew_size\taction\tdetail");
                // Eleven fields in the header's order; the two sizes sit at indexes 7 and 8.
                sw.WriteLine(string.Join("\t",
                    Esc(rec.TsUtc), Esc(rec.CycleId), Esc(rec.Type), Esc(rec.RelPath),
                    Esc(rec.Signal), Esc(rec.OldHash), Esc(rec.NewHash),
                    rec.OldSize.ToString(), rec.NewSize.ToString(),
                    Esc(rec.Action), Esc(rec.Detail)));
            }
        }
        catch { }
    }

    /// <summary>Reads all incidents from <c>&lt;syncDir&gt;\incidents.tsv</c>. Empty list if missing.</summary>
    public static List<IncidentRecord> ReadAll(string? syncDir)
    {
        var list = new List<IncidentRecord>();
        if (string.IsNullOrEmpty(syncDir)) return list;
        string path = Path.Combine(syncDir!, "incidents.tsv");
        if (!File.Exists(path)) return list;
        try
        {
            using (var sr = new StreamReader(path, Encoding.UTF8))
            {
                string? line;
                while ((line = sr.ReadLine()) != null)
                {
                    if (string.IsNullOrEmpty(line) || line[0] == '#') continue;
                    var f = line.Split('\t');
                    // Rows with fewer than 11 fields are skipped; extra fields are ignored.
                    if (f.Length < 11) continue;
                    long oldSize; long.TryParse(f[7], out oldSize);
                    long newSize; long.TryParse(f[8], out newSize);
                    list.Add(new IncidentRecord {
                        TsUtc = Unesc(f[0]), CycleId = Unesc(f[1]), Type = Unesc(f[2]),
                        RelPath = Unesc(f[3]), Signal = Unesc(f[4]),
                        OldHash = Unesc(f[5]), NewHash = Unesc(f[6]),
                        OldSize = oldSize, NewSize = newSize,
                        Action = Unesc(f[9]), Detail = Unesc(f[10])
                    });
                }
            }
        }
        catch { }
        // After a read error, the rows parsed before it are still returned.
        return list;
    }

    /// <summary>Counts the recorded incidents.</summary>
    public static int Count(string? syncDir)
    {
        // Reads and parses the whole file on every call.
        return ReadAll(syncDir).Count;
    }

    private static string Esc(string? s)
    {
        if (s == null) return "";
        // Backslash is doubled first so the later escapes stay unambiguous; carriage returns are
        // dropped, not escaped. Example: "a", a tab, then "b\c" is stored as "a\tb\\c".
        return s.Replace("\\", "\\\\")
                .Replace("\t", "\\t")
                .Replace("\n", "\\n")
                .Replace("\r", "");
    }

    private static string Unesc(string? s)
    {
        if (s == null) return "";
        var sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            char ch = s[i];
            // A backslash followed by t, n or a backslash decodes to a tab, newline or backslash;
            // any other pair, and a trailing lone backslash, pass through unchanged.
            if (ch == '\\' && i + 1 < s.Length)
            {
                char next = s[++i];
                if (next == 't') sb.Append('\t');
                else if (next == 'n') sb.Append('\n');
                else if (next == '\\') sb.Append('\\');
                else sb.Append('\\').Append(next);
                continue;
            }
            sb.Append(ch);
        }
        return sb.ToString();
    }
}
