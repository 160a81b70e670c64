/*
 * Keeps string settings in one JSON file as a map from key path to name-value pairs, with both
 * matched case-insensitively. Every read parses the whole file through ReadAll. Every change goes
 * through Mutate, which holds the in-process lock and then an exclusive lock file, re-reads the
 * file, lets the change report whether anything differs, and only then rewrites the file through
 * WriteAtomic. Key paths are normalized so slashes and backslashes are interchangeable and outer
 * separators are dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace GalsaTra
{
    /// <summary>
    /// <see cref="ISettingsStore"/> backed by a JSON file. Values are grouped per key path under
    /// a "keys" object; writes go through a lock file and an atomic temp-then-rename replace.
    /// An unreadable file is copied aside and treated as empty settings.
    /// </summary>
    public sealed class JsonSettingsStore : ISettingsStore
    {
        private readonly string _path;
        private readonly string _lockPath;
        /// <summary>
        /// How long AcquireFileLock keeps retrying before it throws TimeoutException.
        /// </summary>
        public const int LockTimeoutMs = 5000;
        /// <summary>
        /// Serializes callers within this process; the lock file serializes callers across
        /// processes.
        /// </summary>
        private readonly object _lk = new object();
        public JsonSettingsStore(string filePath)
        {
            if (String.IsNullOrEmpty(filePath)) throw new ArgumentNullException("filePath");
            _path = filePath; _lockPath = filePath + ".lock";
        }

        public string FilePath { get { return _path; } }

        public string BackendName { get { return "json-file"; } }

        /// <summary>
        /// For example "/a/b/" and "a\b" both normalize to "a\b".
        /// </summary>
        private static string NormKey(string keyPath) { return (keyPath ?? "").Replace('/', '\\').Trim('\\'); }

        public string GetString(string keyPath, string name)
        {
            // Reads take only the in-process lock, not the lock file; ReadAll retries a busy or
            // locked file for a while.
            lock (_lk)
            {
                Dictionary<string, string> vals;
                if (ReadAll().TryGetValue(NormKey(keyPath), out vals)
                    && vals.TryGetValue(name ?? "", out string v)) return v;
                return null;
            }
        }

        public bool SetString(string keyPath, string name, string value)
        {
            return Mutate(all => {
                string kp = NormKey(keyPath);
                if (!all.TryGetValue(kp, out var vals)) { vals = NewValues(); all[kp] = vals; }
                // An existing equal value returns false, so Mutate skips the write and leaves the
                // file untouched; a null value is stored and compared as empty.
                if (vals.TryGetValue(name ?? "", out string cur) && string.Equals(cur, value ?? "", StringComparison.Ordinal)) return false; // write-if-diff
                vals[name ?? ""] = value ?? "";
                return true;
            });
        }

        public void DeleteValue(string keyPath, string name)
        {
            // Returns true only when the key path exists and the name was actually removed, so
            // deleting a missing value never rewrites the file.
            Mutate(all => all.TryGetValue(NormKey(keyPath), out var vals) && vals.Remove(name ?? ""));
        }

        public void DeleteTree(string keyPath)
        {
            Mutate(all => {
                string p = NormKey(keyPath);
                var ks = new List<string>();
                // Matches the key itself and every path beneath it, but not siblings that share a
                // prefix: deleting "a\b" removes "a\b" and "a\b\c" but keeps "a\bc".
                foreach (var k in all.Keys)
                    if (string.Equals(k, p, StringComparison.OrdinalIgnoreCase) ||
                        k.StartsWith(p + "\\", StringComparison.OrdinalIgnoreCase)) ks.Add(k);
                // Keys are collected first because removing entries while enumerating the
                // dictionary's keys throws.
                foreach (var k in ks) all.Remove(k);
                return ks.Count > 0;
            });
        }

        private static Dictionary<string, Dictionary<string,string>> NewAll()
        {
            return new Dictionary<string, Dictionary<string,string>>(StringComparer.OrdinalIgnoreCase);
        }
        private static Dictionary<string, string> NewValues()
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Read, apply the change and write back under the file lock; writes only when the change reports a difference.</summary>
        private bool Mutate(Func<Dictionary<string, Dictionary<string, string>>, bool> change)
        {
            lock (_lk)
            {
                // The lock file is held across read, change and write, so two processes cannot
                // both read the old content and overwrite each other's change.
                using (AcquireFileLock())
                {
                    var all = ReadAll();
                    if (!change(all)) return false;
                    WriteAtomic(all);
                    return true;
                }
            }
        }

        private System.IDisposable AcquireFileLock()
        {
            // The directory is created first so that opening the lock file fails only because
            // another holder has it open.
            var dir = Path.GetDirectoryName(Path.GetFullPath(_lockPath));
            if (!String.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(LockTimeoutMs);
            for (;;)
            {
                // FileShare.None makes the open fail with IOException while another holder has the
                // stream open; the returned stream is the lock, and disposing it releases it.
                try { return new FileStream(_lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException)
                {
                    // Retries every 5 ms and throws once the 5-second deadline has passed.
                    if (DateTime.UtcNow > deadline) throw new TimeoutException("settings lock busy: " + _lockPath);
                    Thread.Sleep(5);
                }
            }
        }

        /// <summary>Missing file reads as empty; an unparsable file is copied aside and reads as empty.</summary>
        private Dictionary<string, Dictionary<string, string>> ReadAll()
        {
            string text = null;
            int attempts = 0;
            for (;;)
            {
                try
                {
                    // A missing file reads as empty settings, so the first write creates it.
                    if (!File.Exists(_path)) return NewAll();
                    text = File.ReadAllText(_path, Encoding.UTF8);
                    break;
                }
                catch (IOException) { if (attempts >= 50) throw; Thread.Sleep(5); }
                catch (UnauthorizedAccessException) { if (attempts >= 50) throw; Thread.Sleep(5); }
                attempts++;
            }
            var all = NewAll();
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(text))
                {
                    JsonElement keys;
                    // A root that is not an object, or one without an object "keys" member, reads
                    // as empty without being treated as corrupt; non-object entries and non-string
                    // values are skipped.
                    if (doc.RootElement.ValueKind == JsonValueKind.Object
                        && doc.RootElement.TryGetProperty("keys", out keys) && keys.ValueKind == JsonValueKind.Object)
                    {
                        foreach (JsonProperty entry in keys.EnumerateObject())
                        {
                            if (entry.Value.ValueKind != JsonValueKind.Object) continue;
                            var vals = NewValues();
                            foreach (JsonProperty v in entry.Value.EnumerateObject())
                                if (v.Value.ValueKind == JsonValueKind.String) vals[v.Name] = v.Value.GetString();
                            // Entry names are normalized on read, so names that differ only by
                            // slashes or case merge and the later one wins.
                            all[NormKey(entry.Name)] = vals;
                        }
                    }
                }
            }
            catch (JsonException)
            {
                // The copy name carries a UTC timestamp to the second, and the overwrite flag lets
                // a copy made in the same second replace the earlier one.
                string aside = _path + ".corrupt-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss");
                string note;
                try { File.Copy(_path, aside, true); note = "saved as " + aside; }
                catch (Exception ex) { note = "copy FAILED (" + ex.GetType().Name + ": " + ex.Message + ")"; }
                PlatformLog.Write("settings", "settings file unreadable (" + _path + "), starting from empty settings; " + note);
                // The damaged file stays in place until the next write replaces it, so each read
                // before then copies it aside again.
                return NewAll();
            }
            return all;
        }

        /// <summary>
        /// Serializes with sorted keys and names, writes a user-only temp file and renames it over the target.
        /// </summary>
        private void WriteAtomic(Dictionary<string, Dictionary<string, string>> all)
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(_path));
            if (!String.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var buffer = new MemoryStream();
            using (var w = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = true }))
            {
                w.WriteStartObject();
                // The file carries format 1 alongside the keys object.
                w.WriteNumber("format", 1);
                w.WriteStartObject("keys");
                var s_keys = new List<string>(all.Keys);
                // Sorting keys and names produces the same bytes for the same settings regardless
                // of insertion order.
                s_keys.Sort(StringComparer.OrdinalIgnoreCase);
                foreach (string key in s_keys)
                {
                    w.WriteStartObject(key);
                    var s_vals = new List<string>(all[key].Keys);
                    s_vals.Sort(StringComparer.OrdinalIgnoreCase);
                    foreach (string name in s_vals)
                        w.WriteString(name, all[key][name]);
                    w.WriteEndObject();
                }
                w.WriteEndObject();
                w.WriteEndObject();
            }
            // An 8-hex-character random suffix keeps concurrent temp names distinct, and CreateNew
            // refuses to reuse an existing file.
            string tmp = _path + ".tmp." + Guid.NewGuid().ToString("N").Substring(0, 8);
            try
            {
                var opts = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None };
                // On non-Windows systems the temp file is created readable and writable by the
                // owner only, and the rename carries that mode to the target.
                if (!OperatingSystem.IsWindows()) opts.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
                using (var fs = new FileStream(tmp, opts))
                {
                    buffer.Position = 0;
                    buffer.CopyTo(fs);
                    // Flush(true) pushes the data to disk before the rename, so the target is not
                    // replaced by a partly written file.
                    fs.Flush(true);
                }
                int retries = 0;
                for (;;)
                {
                    // Setting tmp to null marks success so the finally block keeps the renamed
                    // file; a failed move is retried every 5 ms and the 51st failure is rethrown.
                    try { File.Move(tmp, _path, true); tmp = null; return; }
                    catch (IOException) { if (retries >= 50) throw; Thread.Sleep(5); }
                    catch (UnauthorizedAccessException) { if (retries >= 50) throw; Thread.Sleep(5); }
                    retries++;
                }
            }
            finally
            {
                // After any failure the leftover temp file is removed, and errors from that
                // removal are ignored.
                if (tmp != null) { try { File.Delete(tmp); } catch { } }
            }
        }
    }
}
