/*
 * The persistent queue of project deletions the server has not confirmed yet. A delete writes its
 * entry ahead of the request (write-ahead) and again with the error when the request fails; a
 * confirmed delete removes it. Drain, run at start and on each background round, sends every entry
 * of the signed-in owner whose site is still pending deletion: a success removes the entry, a
 * failure counts one more attempt and keeps the error. Entries live in
 * .sync/pending_tombstones.json under the data folder, one per site (the latest write for a site
 * replaces the earlier one and keeps its attempt count).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace GalsaTra
{
    internal static class PendingTombstoneQueue
    {
        internal sealed class Entry
        {
            public string SiteName = "";
            public string ProjectId = "";
            public string DeletedAtUtc = "";
            public string DeletedByWorkstation = "";
            public int RetryAttempts;
            public string LastError = "";
            public string OwnerUserId = "";
        }

        /// <summary>Sends one entry; true when the server confirmed the delete, else err says why.</summary>
        internal delegate bool Sender(Entry entry, out string err);

        private static readonly object _lk = new object();

        internal static string FilePath
        {
            get { return Path.Combine(AppPaths.BaseDir, ".sync", "pending_tombstones.json"); }
        }

        /// <summary>Adds the entry, or replaces the site's entry (sites compare without case) keeping the higher attempt count.</summary>
        internal static void Enqueue(Entry e)
        {
            if (e == null || string.IsNullOrEmpty(e.SiteName)) return;
            lock (_lk)
            {
                var all = Load();
                int i = IndexOf(all, e.SiteName);
                var copy = Copy(e);
                if (i >= 0) { copy.RetryAttempts = Math.Max(copy.RetryAttempts, all[i].RetryAttempts); all[i] = copy; }
                else all.Add(copy);
                Save(all);
            }
        }

        internal static void Remove(string siteName)
        {
            if (string.IsNullOrEmpty(siteName)) return;
            lock (_lk)
            {
                var all = Load();
                int i = IndexOf(all, siteName);
                if (i < 0) return;
                all.RemoveAt(i);
                Save(all);
            }
        }

        /// <summary>Copies of every queued entry, oldest first.</summary>
        internal static List<Entry> ListAll()
        {
            lock (_lk) { return Load(); }
        }

        /// <summary>
        /// Sends the entries of ownerUserId (and those without an owner) for which stillPending
        /// says yes (null: all). Returns how many the server confirmed. The sender runs outside the
        /// queue's lock.
        /// </summary>
        internal static int Drain(Sender send, string ownerUserId, Func<Entry, bool> stillPending)
        {
            if (send == null) return 0;
            int drained = 0;
            foreach (Entry e in ListAll())
            {
                if (!string.IsNullOrEmpty(e.OwnerUserId) && !string.Equals(e.OwnerUserId, ownerUserId ?? "", StringComparison.Ordinal)) continue;
                bool pending;
                try { pending = stillPending == null || stillPending(e); } catch { pending = false; }
                if (!pending) continue;
                string err;
                bool ok;
                try { ok = send(e, out err); } catch (Exception ex) { ok = false; err = ex.GetType().Name + ":" + ex.Message; }
                lock (_lk)
                {
                    var all = Load();
                    int i = IndexOf(all, e.SiteName);
                    if (ok)
                    {
                        drained++;
                        if (i >= 0) { all.RemoveAt(i); Save(all); }
                    }
                    else if (i >= 0)
                    {
                        // The sender may have lowered RetryAttempts (a session that ended is not
                        // the entry's fault); the attempt is counted from the sender's value.
                        all[i].RetryAttempts = e.RetryAttempts + 1;
                        all[i].LastError = err ?? "";
                        Save(all);
                    }
                }
            }
            return drained;
        }

        private static int IndexOf(List<Entry> all, string site)
        {
            for (int i = 0; i < all.Count; i++)
                if (string.Equals(all[i].SiteName, site, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        private static Entry Copy(Entry e)
        {
            return new Entry
            {
                SiteName = e.SiteName ?? "", ProjectId = e.ProjectId ?? "", DeletedAtUtc = e.DeletedAtUtc ?? "",
                DeletedByWorkstation = e.DeletedByWorkstation ?? "", RetryAttempts = e.RetryAttempts,
                LastError = e.LastError ?? "", OwnerUserId = e.OwnerUserId ?? ""
            };
        }

        // Callers hold _lk. A missing or unreadable file is an empty queue.
        private static List<Entry> Load()
        {
            var list = new List<Entry>();
            string text = AppPaths.ReadOrNull(FilePath);
            var arr = MiniJson.Parse(text) as List<object>;
            if (arr == null) return list;
            foreach (object o in arr)
            {
                var d = o as Dictionary<string, object>;
                if (d == null) continue;
                var e = new Entry
                {
                    SiteName = MiniJson.Str(d, "site_name"), ProjectId = MiniJson.Str(d, "project_id"),
                    DeletedAtUtc = MiniJson.Str(d, "deleted_at_utc"), DeletedByWorkstation = MiniJson.Str(d, "deleted_by_workstation"),
                    RetryAttempts = (int)MiniJson.Num(d, "retry_attempts"), LastError = MiniJson.Str(d, "last_error"),
                    OwnerUserId = MiniJson.Str(d, "owner_user_id")
                };
                if (e.SiteName.Length > 0) list.Add(e);
            }
            return list;
        }

        private static void Save(List<Entry> all)
        {
            var sb = new StringBuilder("[");
            for (int i = 0; i < all.Count; i++)
            {
                var e = all[i];
                if (i > 0) sb.Append(',');
                sb.Append("{\"site_name\":").Append(MiniJson.Q(e.SiteName))
                  .Append(",\"project_id\":").Append(MiniJson.Q(e.ProjectId))
                  .Append(",\"deleted_at_utc\":").Append(MiniJson.Q(e.DeletedAtUtc))
                  .Append(",\"deleted_by_workstation\":").Append(MiniJson.Q(e.DeletedByWorkstation))
                  .Append(",\"retry_attempts\":").Append(e.RetryAttempts.ToString(CultureInfo.InvariantCulture))
                  .Append(",\"last_error\":").Append(MiniJson.Q(e.LastError))
                  .Append(",\"owner_user_id\":").Append(MiniJson.Q(e.OwnerUserId)).Append('}');
            }
            sb.Append(']');
            string file = FilePath;
            AppPaths.EnsureDir(Path.GetDirectoryName(file));
            if (!AppPaths.WriteAtomic(file, sb.ToString()))
                throw new IOException("pending_tombstones.json could not be written");
        }
    }
}
