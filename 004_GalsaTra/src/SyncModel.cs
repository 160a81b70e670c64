/*
 * Defines the per-file manifest entry, the manifest that maps relative paths to entries and writes
 * them as versioned TSV, and a lease record with an owner and an expiry. ME.FromTsv recognises
 * older row layouts by their field count, so older manifests load into the current shape.
 * Serialize always writes the 13-field layout.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace GalsaTra
{
    /// <summary>
    /// One manifest entry. The path is not stored in it; it is the dictionary key and the first TSV
    /// column.
    /// </summary>
    public class ME { public string FileId = "";           // 32-hex, vienreiz uz visu laiku
                      public string Hash=""; public long Size; public string MtimeUtc="";
                      public int Rev = 0;                   // monotons, sākot ar 1
                      public string Struct = "active";      // active | renamed | moved | deleted | conflict_copy
                      public string PreviousPath = "";      // ar rename/move
                      public string LastSyncUtc="", LastOp="", LastActor="", BackupRef="", Status="ok";
                      /// <summary>
                      /// Renamed and moved files still count as active, while conflict_copy is
                      /// neither active nor deleted.
                      /// </summary>
                      public bool IsActive => Struct == "active" || Struct == "renamed" || Struct == "moved";
                      public bool IsDeleted => Struct == "deleted";

                      /// <summary>
                      /// The field order must match FromTsv's 13-field branch and the header
                      /// written by Serialize. Fields are joined raw, so no field may contain a tab
                      /// or newline.
                      /// </summary>
                      public string ToTsv(string path) =>
                          path + "\t" + FileId + "\t" + Rev + "\t" + Struct + "\t" + PreviousPath + "\t" + Hash + "\t" + Size + "\t" + MtimeUtc + "\t" + LastSyncUtc + "\t" + LastOp + "\t" + LastActor + "\t" + BackupRef + "\t" + Status;

                      // v5 = 13 lauki; ieraksti no v4 (12) pārveidojas migrācijā
                      public static ME FromTsv(string line)
                      {
                          // The layout is chosen by field count, longest first, and extra trailing
                          // fields are ignored. p[0] (the path) is never read here, so the caller
                          // must key the entry.
                          var p = line.Split('\t');
                          if (p.Length >= 13)
                          {
                              var m = new ME { FileId = p[1] };
                              // An unparsable rev or size leaves 0, because TryParse sets its
                              // output to 0 on failure.
                              int.TryParse(p[2], out int rv); m.Rev = rv;
                              m.Struct = p[3]; m.PreviousPath = p[4]; m.Hash = p[5];
                              long.TryParse(p[6], out long sz); m.Size = sz;
                              m.MtimeUtc = p[7]; m.LastSyncUtc = p[8]; m.LastOp = p[9];
                              m.LastActor = p[10]; m.BackupRef = p[11]; m.Status = p[12];
                              return m;
                          }
                          if (p.Length >= 12)    // v4: bez prev_path
                          {
                              var m = new ME { FileId = p[1] };
                              int.TryParse(p[2], out int rv); m.Rev = rv;
                              // The v4 layout has no prev_path, so from hash onward every index is
                              // one lower than in v5, and PreviousPath stays "".
                              m.Struct = p[3]; m.Hash = p[4];
                              long.TryParse(p[5], out long sz); m.Size = sz;
                              m.MtimeUtc = p[6]; m.LastSyncUtc = p[7]; m.LastOp = p[8];
                              m.LastActor = p[9]; m.BackupRef = p[10]; m.Status = p[11];
                              return m;
                          }
                          if (p.Length >= 9)     // v2 vai v3: bez struct/file_id
                          {
                              // Old rows carry no id or rev, so a fresh random 32-hex id is minted
                              // with rev 1 and state active. Loading the same old line twice
                              // therefore gives two different ids. Rows with fewer than 9 fields
                              // yield null.
                              var m = new ME { FileId = Guid.NewGuid().ToString("N"), Rev = 1, Struct = "active", Hash = p[1] };
                              long.TryParse(p[2], out long sz); m.Size = sz;
                              m.MtimeUtc = p[3]; m.LastSyncUtc = p[4]; m.LastOp = p[5]; m.LastActor = p[6];
                              m.BackupRef = p[7]; m.Status = p[8];
                              return m;
                          }
                          return null;
                      }
                  }

    public class Manifest { public int Version;

                      /// <summary>
                      /// Path keys compare case-insensitively, so "A.txt" and "a.txt" are one
                      /// entry.
                      /// </summary>
                      public Dictionary<string, ME> Files = new Dictionary<string, ME>(StringComparer.OrdinalIgnoreCase);

                      public string Serialize()
                      {
                          var sb = new StringBuilder();
                          sb.AppendLine("#manifest_v5");
                          // The version sits on its own "#_version" line after the format tag. All
                          // header lines start with '#'.
                          sb.AppendLine("#_version\t" + Version);
                          sb.AppendLine("#path\tfile_id\trev\tstruct\tprev_path\thash\tsize\tmtime\tsync\top\tactor\tbackup\tstatus");
                          // Entries are sorted case-insensitively by path, so the same contents
                          // always serialize to the same text.
                          foreach (var kv in Files.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
                              sb.AppendLine(kv.Value.ToTsv(kv.Key));
                          return sb.ToString();
                      }
                  }

    public class LeaseInfo { public bool Active;
                      public System.DateTime Acquired, Expiry;
                      public string Owner = "";
                      // v11: lease piesaistīts konkrētai datnei + manifesta rev, uz kura tas balstās
                      public string RelPath = "", LeaseId = "", FileId = ""; public int BaseRev = 0;
                      /// <summary>
                      /// Compares exactly and case-sensitively against "machine/user" of the
                      /// current process.
                      /// </summary>
                      public bool IsMe => Owner == Environment.MachineName + "/" + Environment.UserName;
                      /// <summary>
                      /// Expiry is compared with UtcNow, so it must be stored in UTC. A default
                      /// Expiry (DateTime.MinValue) counts as expired.
                      /// </summary>
                      public bool IsExpired => DateTime.UtcNow >= Expiry;
                      /// <summary>
                      /// Truncates toward zero and never goes below 0; an expiry 90 seconds away
                      /// gives 1, and an expiry already passed gives 0.
                      /// </summary>
                      public int MinutesLeft => Math.Max(0, (int)(Expiry - DateTime.UtcNow).TotalMinutes);
                  }
}
