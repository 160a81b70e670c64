/*
 * Remembers, next to probation.txt, what the updater's trust chain has accepted: the serial of the
 * last manifest whose build passed probation (no manifest at or below it is accepted again), the
 * serial and version of a build just applied and still on trial, and the versions that were rolled
 * back after crashing here (BAD_LOCAL, never offered again unless by a signed rollback). The file
 * ota_trust.txt holds one "key value" pair a line and is rewritten whole on every change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace GalsaTra
{
    public static class OtaTrustState
    {
        private static readonly object _lk = new object();

        /// <summary>Test seam, as OtaProbation.DirOverride.</summary>
        public static string DirOverride;

        public static string FilePath
        {
            get { return Path.Combine(DirOverride ?? OTAState.Dir ?? OTAState.DefaultDir(), "ota_trust.txt"); }
        }

        public sealed class Snapshot
        {
            public long LastAcceptedSerial;
            public long PendingSerial;
            public string PendingVersion = "";
            public List<string> BadLocal = new List<string>();
        }

        /// <summary>The state on disk; an empty snapshot when the file is missing or unreadable.</summary>
        public static Snapshot Load()
        {
            lock (_lk) { return Read(); }
        }

        public static long LastAcceptedSerial { get { return Load().LastAcceptedSerial; } }

        public static bool IsBadLocal(string version)
        {
            if (string.IsNullOrEmpty(version)) return false;
            foreach (string v in Load().BadLocal)
                if (OTAUtil.CompareVersions(v, version) == 0) return true;
            return false;
        }

        /// <summary>A build with this signed serial has been applied and enters probation.</summary>
        public static void SetPending(long serial, string version)
        {
            lock (_lk)
            {
                Snapshot s = Read();
                s.PendingSerial = serial;
                s.PendingVersion = version ?? "";
                Write(s);
            }
        }

        /// <summary>
        /// The build on trial passed probation: its pending serial becomes the last accepted one
        /// (never lowering it). A pending entry for another version is left alone.
        /// </summary>
        public static void CommitPending(string version)
        {
            lock (_lk)
            {
                Snapshot s = Read();
                if (s.PendingSerial <= 0 || string.IsNullOrEmpty(version)
                    || OTAUtil.CompareVersions(s.PendingVersion, version) != 0) return;
                if (s.PendingSerial > s.LastAcceptedSerial) s.LastAcceptedSerial = s.PendingSerial;
                s.PendingSerial = 0;
                s.PendingVersion = "";
                Write(s);
            }
        }

        /// <summary>The version crashed in probation and was rolled back: never offer it again.</summary>
        public static void MarkBadLocal(string version)
        {
            if (string.IsNullOrEmpty(version)) return;
            lock (_lk)
            {
                Snapshot s = Read();
                bool known = false;
                foreach (string v in s.BadLocal) if (OTAUtil.CompareVersions(v, version) == 0) known = true;
                if (!known) s.BadLocal.Add(version);
                if (OTAUtil.CompareVersions(s.PendingVersion, version) == 0) { s.PendingSerial = 0; s.PendingVersion = ""; }
                Write(s);
            }
        }

        private static Snapshot Read()
        {
            var s = new Snapshot();
            try
            {
                string fp = FilePath;
                if (!File.Exists(fp)) return s;
                foreach (string raw in File.ReadAllLines(fp, Encoding.ASCII))
                {
                    string line = raw.Trim();
                    int sp = line.IndexOf(' ');
                    if (sp <= 0) continue;
                    string k = line.Substring(0, sp), v = line.Substring(sp + 1).Trim();
                    long n;
                    switch (k)
                    {
                        case "last_accepted_serial":
                            if (long.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out n)) s.LastAcceptedSerial = n;
                            break;
                        case "pending_serial":
                            if (long.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out n)) s.PendingSerial = n;
                            break;
                        case "pending_version": s.PendingVersion = v; break;
                        case "bad_local": if (v.Length > 0) s.BadLocal.Add(v); break;
                    }
                }
            }
            catch { }
            return s;
        }

        private static void Write(Snapshot s)
        {
            try
            {
                string fp = FilePath;
                string d = Path.GetDirectoryName(fp);
                if (!Directory.Exists(d)) Directory.CreateDirectory(d);
                var sb = new StringBuilder();
                sb.Append("last_accepted_serial ").Append(s.LastAcceptedSerial.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
                if (s.PendingSerial > 0)
                {
                    sb.Append("pending_serial ").Append(s.PendingSerial.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
                    sb.Append("pending_version ").Append(s.PendingVersion).Append("\r\n");
                }
                foreach (string v in s.BadLocal) sb.Append("bad_local ").Append(v).Append("\r\n");
                string tmp = fp + ".tmp";
                File.WriteAllText(tmp, sb.ToString(), Encoding.ASCII);
                File.Move(tmp, fp, true);
            }
            catch { }
        }
    }
}
