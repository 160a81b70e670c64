/*
 * Two IWorkloadQueueStore implementations keep the queue's serialized bytes under
 * dataDir/workload: one seals them through ISecretStore, the other writes them as they are. Both
 * write a temporary file named with the process id and then move it over the target, so the target
 * is never written in place. A load that fails, or finds a file it will not use, deletes that file
 * and returns null, which WorkloadQueue treats as an empty queue. Delete ignores errors.
 */
using System;
using System.IO;

namespace GalsaTra.App.Services.Workload
{
    /// <summary>Queue file sealed by the secret store. A file that cannot be opened again is
    /// deleted; writes go through a temporary file and replace the old one.</summary>
    internal sealed class DpapiQueueStore : IWorkloadQueueStore
    {
        private readonly string _path;
        private readonly ISecretStore _secrets;

        public DpapiQueueStore(string dataDir, ISecretStore secrets)
        { _path = Path.Combine(dataDir, "workload", "queue.dat"); _secrets = secrets; }

        public string FilePath => _path;

        public byte[] Load()
        {
            try
            {
                if (!File.Exists(_path)) return null;
                // If Unprotect throws, the catch deletes the file, so the next start finds none.
                return _secrets.Unprotect(File.ReadAllBytes(_path));
            }
            catch { Delete(); return null; }
        }

        public bool Save(byte[] plain)
        {
            byte[] sealedData;
            // A failed or empty seal also deletes the existing file, so an older queue is not
            // reloaded later.
            try { sealedData = _secrets.Protect(plain); }
            catch { Delete(); return false; }
            if (sealedData == null || sealedData.Length == 0) { Delete(); return false; }
            // Including the process id keeps two processes from writing the same temporary file.
            string tmp = _path + "." + Environment.ProcessId.ToString() + ".tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                File.WriteAllBytes(tmp, sealedData);
                // Overwrite is true, so the new file replaces the old one.
                File.Move(tmp, _path, true);
                return true;
            }
            catch
            {
                try { File.Delete(tmp); } catch { }
                return false;
            }
        }

        public void Delete()
        {
            try { if (File.Exists(_path)) File.Delete(_path); } catch { }
        }
    }

    /// <summary>Plain queue file, readable by the owner only on Unix. An oversized or unreadable
    /// file is deleted.</summary>
    internal sealed class PlainFileQueueStore : IWorkloadQueueStore
    {
        /// <summary>
        /// Files larger than 10 MiB are deleted without being read.
        /// </summary>
        private const long MaxFileBytes = 10 * 1024 * 1024;

        private readonly string _path;

        public PlainFileQueueStore(string dataDir)
        { _path = Path.Combine(dataDir, "workload", "queue.json"); }

        public string FilePath => _path;

        public byte[] Load()
        {
            try
            {
                if (!File.Exists(_path)) return null;
                var info = new FileInfo(_path);
                if (info.Length > MaxFileBytes) { Delete(); return null; }
                return File.ReadAllBytes(_path);
            }
            catch { Delete(); return null; }
        }

        public bool Save(byte[] plain)
        {
            // Null bytes delete the stored file.
            if (plain == null) { Delete(); return false; }
            string tmp = _path + "." + Environment.ProcessId.ToString() + ".tmp";
            try
            {
                string dir = Path.GetDirectoryName(_path);
                // On Unix the directory gets user-only read, write and execute when it is created;
                // an existing directory keeps its mode.
                if (OperatingSystem.IsWindows())
                    Directory.CreateDirectory(dir);
                else
                    Directory.CreateDirectory(dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write, Share = FileShare.None };
                if (!OperatingSystem.IsWindows())
                    options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
                using (var fs = new FileStream(tmp, options))
                    fs.Write(plain, 0, plain.Length);
                File.Move(tmp, _path, true);
                return true;
            }
            catch
            {
                try { File.Delete(tmp); } catch { }
                return false;
            }
        }

        public void Delete()
        {
            try { if (File.Exists(_path)) File.Delete(_path); } catch { }
        }
    }
}
