/*
 * Implements IMacWorkloadNative with direct P/Invoke calls into libproc, libSystem (Mach and
 * sysctl), CoreGraphics, IOKit and CoreFoundation, passing raw buffers to MacWorkloadLayout for
 * decoding. Per-process queries return 0 on success or an errno-style code, so MacWorkloadProcess
 * can tell ESRCH apart from other failures. System-wide queries return a bool and leave their
 * outputs zero or default on failure. The shared fixed-size scratch buffers are guarded by one
 * lock that is held through the parse. The Mach host port is fetched once in the constructor and
 * reused by every host query.
 */
namespace GalsaTra
{
    using System;
    using System.Runtime.InteropServices;
    using System.Text;

    [System.Runtime.Versioning.SupportedOSPlatform("macos")]
    internal sealed class MacWorkloadNative : IMacWorkloadNative
    {
        const string LibProc = "/usr/lib/libproc.dylib";
        const string LibSystem = "/usr/lib/libSystem.dylib";
        const string CoreGraphics = "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";
        const string LibIOKit = "/System/Library/Frameworks/IOKit.framework/IOKit";
        const string LibCF = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

        /// <summary>
        /// Mach host port from mach_host_self, used for the page size and both host statistics
        /// calls.
        /// </summary>
        readonly uint _host;

        //  One scratch buffer per call, all behind one lock, so a concurrent caller never tears a result.
        readonly object _lk = new object();
        readonly byte[] _bsd = new byte[MacWorkloadLayout.BsdInfoSize];
        readonly byte[] _short = new byte[MacWorkloadLayout.ShortBsdInfoSize];
        readonly byte[] _task = new byte[MacWorkloadLayout.TaskInfoSize];
        readonly byte[] _ru = new byte[MacWorkloadLayout.RusageV4Size];
        readonly byte[] _vm = new byte[MacWorkloadLayout.VmStats64Size];

        public MacWorkloadNative()
        {
            _host = mach_host_self();
        }

        /// <summary>
        /// The buffer is passed by ref because it may be replaced with a larger one. The grown
        /// array goes back to the caller and is reused on the next call.
        /// </summary>
        public bool ListPids(ref int[] buffer, out int count)
        {
            count = 0;
            for (int attempt = 0; attempt < 4; attempt++)
            {
                // The first argument 1 is the same value as MacWorkloadLayout.PROC_ALL_PIDS. The
                // size is given in bytes, not slots.
                int bytes = proc_listpids(1, 0, buffer, buffer.Length * sizeof(int));
                // A zero or negative byte count is treated as failure and leaves count at 0.
                if (bytes <= 0) return false;
                int n = bytes / sizeof(int);
                // Example: a 1024-slot buffer holding 600 pids returns 2400 bytes, so n = 600 <
                // 1024 and the call is done. If all 1024 slots come back full, the buffer doubles
                // to 2048 and the call repeats, for at most four attempts before returning false.
                if (n < buffer.Length) { count = n; return true; }
                buffer = new int[buffer.Length * 2];   // exactly full: the list may have been truncated
            }
            return false;
        }

        /// <summary>
        /// Never returns 0, so a failure with no errno set still differs from success; -1 stands
        /// for that case.
        /// </summary>
        static int Errno()
        {
            int e = Marshal.GetLastPInvokeError();
            return e != 0 ? e : -1;
        }

        public int BsdInfo(int pid, bool findZombie, out MacBsdInfo info)
        {
            info = default(MacBsdInfo);
            lock (_lk)
            {
                int size = proc_pidinfo(pid, MacWorkloadLayout.PROC_PIDTBSDINFO, (ulong)(findZombie ? 1 : 0), _bsd, _bsd.Length);
                // A short or oversized answer returns -1 rather than parsing a partial struct.
                // Only a non-positive size consults errno, so ESRCH reaches MacWorkloadProcess
                // unchanged.
                if (size != _bsd.Length) return size <= 0 ? Errno() : -1;
                //  Parse on the lock: another thread may otherwise refill the scratch buffer mid-parse.
                info = MacWorkloadLayout.ParseBsdInfo(_bsd);
                return 0;
            }
        }

        public int ShortBsdInfo(int pid, bool findZombie, out MacBsdInfo info)
        {
            info = default(MacBsdInfo);
            lock (_lk)
            {
                int size = proc_pidinfo(pid, MacWorkloadLayout.PROC_PIDT_SHORTBSDINFO, (ulong)(findZombie ? 1 : 0), _short, _short.Length);
                // Same size rule as BsdInfo, for the 64-byte short form.
                if (size != _short.Length) return size <= 0 ? Errno() : -1;
                info = MacWorkloadLayout.ParseShortBsdInfo(_short);
                return 0;
            }
        }

        public int TaskFaults(int pid, out long faults)
        {
            faults = 0;
            lock (_lk)
            {
                // Same size rule as BsdInfo. The fault count is parsed under the lock because
                // _task is shared.
                int size = proc_pidinfo(pid, MacWorkloadLayout.PROC_PIDTASKINFO, 0, _task, _task.Length);
                if (size != _task.Length) return size <= 0 ? Errno() : -1;
                faults = MacWorkloadLayout.ParseTaskFaults(_task);
                return 0;
            }
        }

        public int Rusage(int pid, out MacRusage ru)
        {
            ru = default(MacRusage);
            lock (_lk)
            {
                // proc_pid_rusage reports success as 0. Any other result is turned into an errno
                // code so the caller can spot ESRCH.
                if (proc_pid_rusage(pid, MacWorkloadLayout.RUSAGE_INFO_V4, _ru) != 0) return Errno();
                ru = MacWorkloadLayout.ParseRusageV4(_ru);
                return 0;
            }
        }

        public void Timebase(out uint numer, out uint denom)
        {
            //  An unreadable timebase falls back to one tick per nanosecond.
            MachTimebaseInfo t;
            // Zero numer or denom values are rejected as well, so no caller ever receives a zero
            // in the ratio.
            if (mach_timebase_info(out t) != 0 || t.numer == 0 || t.denom == 0) { numer = 1; denom = 1; return; }
            numer = t.numer; denom = t.denom;
        }

        public ulong MachAbsoluteTime() { return mach_absolute_time(); }
        /// <summary>
        /// Gives 100 ns FILETIME ticks, the unit MacWorkloadProcess subtracts the exit gap from and
        /// compares with creation times.
        /// </summary>
        public long UtcNowFileTime() { return DateTime.UtcNow.ToFileTimeUtc(); }

        public bool MemSize(out ulong bytes)
        {
            bytes = 0;
            long? v = SysctlInt("hw.memsize");
            // A missing, odd-sized or non-positive value reports failure rather than 0 bytes.
            if (!v.HasValue || v.Value <= 0) return false;
            bytes = (ulong)v.Value;
            return true;
        }

        public bool VmStats(out MacVmStats vm, out ulong pageSize)
        {
            vm = default(MacVmStats);
            pageSize = 0;
            nuint ps;
            // Read outside the lock because it fills no shared buffer.
            if (host_page_size(_host, out ps) != 0) return false;
            pageSize = (ulong)ps;
            lock (_lk)
            {
                uint count = MacWorkloadLayout.HOST_VM_INFO64_COUNT;
                if (host_statistics64(_host, MacWorkloadLayout.HOST_VM_INFO64, _vm, ref count) != 0) return false;
                vm = MacWorkloadLayout.ParseVmStats64(_vm);
            }
            // Succeeds only with a nonzero page size, so page counts can always be turned into
            // bytes.
            return pageSize != 0;
        }

        public bool CpuLoad(out uint user, out uint system, out uint idle, out uint nice)
        {
            user = system = idle = nice = 0;
            // A fresh array on each call, so this path needs no lock.
            uint[] load = new uint[MacWorkloadLayout.HOST_CPU_LOAD_INFO_COUNT];
            uint count = (uint)load.Length;
            if (host_statistics(_host, MacWorkloadLayout.HOST_CPU_LOAD_INFO, load, ref count) != 0) return false;
            user = load[0]; system = load[1]; idle = load[2]; nice = load[3];
            return true;
        }

        public bool Swap(out ulong totalBytes, out ulong usedBytes)
        {
            totalBytes = usedBytes = 0;
            byte[] b = new byte[MacWorkloadLayout.SwapUsageSize];
            nuint len = (nuint)b.Length;
            // Fails when sysctl errors or writes fewer than 32 bytes. The buffer is per call, so
            // no lock is taken.
            if (sysctlbyname("vm.swapusage", b, ref len, IntPtr.Zero, UIntPtr.Zero) != 0 || len < MacWorkloadLayout.SwapUsageSize) return false;
            MacWorkloadLayout.ParseSwapUsage(b, out totalBytes, out usedBytes);
            return true;
        }

        /// <summary>
        /// Returns true whenever the power info blob exists, even with no battery. HasBattery and
        /// BatteryPercent stay at their defaults unless an internal battery is seen.
        /// </summary>
        public bool Power(out MacPower p)
        {
            p = default(MacPower);
            IntPtr blob = IntPtr.Zero, list = IntPtr.Zero, key = IntPtr.Zero, kc = IntPtr.Zero, km = IntPtr.Zero;
            try
            {
                blob = IOPSCopyPowerSourcesInfo();
                if (blob == IntPtr.Zero) return false;
                //  NULL on desktops that have no power source at all: OnAc stays unknown there.
                string provider = MacInterop.ToManagedString(IOPSGetProvidingPowerSourceType(blob));
                // Any provider other than the three names checked leaves OnAc at its default.
                if (provider == "AC Power") p.OnAc = true;
                else if (provider == "Battery Power" || provider == "UPS Power") p.OnAc = false;
                list = IOPSCopyPowerSourcesList(blob);
                if (list != IntPtr.Zero)
                {
                    // The three key strings, the list and the blob are released in finally. The
                    // dictionary and its values come from Get calls and are not released.
                    key = MacInterop.CFString("Type");
                    kc = MacInterop.CFString("Current Capacity");
                    km = MacInterop.CFString("Max Capacity");
                    nint n = CFArrayGetCount(list);
                    // At most 16 sources are examined, however many the list reports.
                    for (nint i = 0; i < n && i < 16; i++)
                    {
                        IntPtr dict = IOPSGetPowerSourceDescription(blob, CFArrayGetValueAtIndex(list, i));
                        if (dict == IntPtr.Zero) continue;
                        // Only the first source whose Type is InternalBattery counts; the loop
                        // breaks after it either way.
                        if (MacInterop.ToManagedString(CFDictionaryGetValue(dict, key)) != "InternalBattery") continue;
                        p.HasBattery = true;
                        int cur, max;
                        // If either capacity is missing or not a CFNumber, or max is zero or
                        // below, HasBattery stays true and no percent is set.
                        if (!Num(CFDictionaryGetValue(dict, kc), out cur) || !Num(CFDictionaryGetValue(dict, km), out max) || max <= 0) break;
                        // Example: cur 43 and max 60 give 71.67, which rounds to 72.
                        p.BatteryPercent = (int)Math.Round(cur * 100.0 / max);
                        break;
                    }
                }
                return true;
            }
            catch { return false; }
            finally
            {
                // Runs on every path, including early returns and exceptions, so created objects
                // are released exactly once here.
                MacInterop.Release(key); MacInterop.Release(kc); MacInterop.Release(km);
                MacInterop.Release(list); MacInterop.Release(blob);
            }
        }

        /// <summary>
        /// Accepts only a value whose type id is CFNumber, then reads it as a signed 32-bit
        /// integer. A null or other type returns false with x = 0.
        /// </summary>
        static bool Num(IntPtr v, out int x)
        {
            x = 0;
            if (v == IntPtr.Zero || MacInterop.CFGetTypeID(v) != CFNumberGetTypeID()) return false;
            return CFNumberGetValue(v, kCFNumberSInt32Type, out x);
        }

        //  CGEventSourceSecondsSinceLastEventType is a plain C call; any input event resets it.
        const int kCGEventSourceStateHIDSystemState = 1;
        const uint kCGAnyInputEventType = unchecked((uint)-1);
        const int kCFNumberSInt32Type = 3;

        public double? IdleSeconds()
        {
            double s = CGEventSourceSecondsSinceLastEventType(kCGEventSourceStateHIDSystemState, kCGAnyInputEventType);
            // NaN, infinite or negative readings return null, meaning unknown idle time, rather
            // than 0.
            if (double.IsNaN(s) || double.IsInfinity(s) || s < 0) return null;
            return s;
        }

        /// <summary>
        /// LogicalCpus falls back to Environment.ProcessorCount, while PhysicalCpus returns 0 when
        /// the count is unknown.
        /// </summary>
        public int LogicalCpus() { long? v = SysctlInt("hw.logicalcpu"); return v.HasValue && v.Value > 0 ? (int)v.Value : Environment.ProcessorCount; }
        public int PhysicalCpus() { long? v = SysctlInt("hw.physicalcpu"); return v.HasValue && v.Value > 0 ? (int)v.Value : 0; }

        public string SysctlString(string name)
        {
            byte[] b = new byte[256];
            nuint len = (nuint)b.Length;
            if (sysctlbyname(name, b, ref len, IntPtr.Zero, UIntPtr.Zero) != 0) return null;
            // The reported length is clamped to the buffer size before it is used as a byte count.
            int n = (int)Math.Min((ulong)len, (ulong)b.Length);
            while (n > 0 && b[n - 1] == 0) n--;           // char oids report their length INCLUDING the NUL
            // An empty or all-NUL value comes back as null, not as an empty string.
            return n <= 0 ? null : Encoding.UTF8.GetString(b, 0, n);
        }

        public long? SysctlInt(string name)
        {
            byte[] b = new byte[8];
            nuint len = (nuint)b.Length;
            if (sysctlbyname(name, b, ref len, IntPtr.Zero, UIntPtr.Zero) != 0) return null;
            // Accepts 4-byte and 8-byte integers, such as hw.logicalcpu (int) and hw.memsize
            // (64-bit). Any other size returns null.
            if (len == 4) return BitConverter.ToInt32(b, 0);
            if (len == 8) return BitConverter.ToInt64(b, 0);
            return null;
        }

        /// <summary>
        /// Delegates to the shared process tree and turns any exception into null.
        /// </summary>
        public string CommandLine(int pid) { try { return Platform.Processes.CommandLine(pid); } catch { return null; } }

        /// <summary>
        /// SetLastError on the libproc and sysctl imports lets Errno() read errno after them. The
        /// Mach calls below return their status directly instead.
        /// </summary>
        [DllImport(LibProc, SetLastError = true, EntryPoint = "proc_listpids")]
        static extern int proc_listpids(uint type, uint typeinfo, [Out] int[] buffer, int buffersize);
        [DllImport(LibProc, SetLastError = true, EntryPoint = "proc_pidinfo")]
        static extern int proc_pidinfo(int pid, int flavor, ulong arg, [Out] byte[] buffer, int buffersize);
        [DllImport(LibProc, SetLastError = true, EntryPoint = "proc_pid_rusage")]
        static extern int proc_pid_rusage(int pid, int flavor, [Out] byte[] buffer);
        [DllImport(LibSystem, EntryPoint = "mach_absolute_time")]
        static extern ulong mach_absolute_time();
        [DllImport(LibSystem, EntryPoint = "mach_timebase_info")]
        static extern int mach_timebase_info(out MachTimebaseInfo info);
        [DllImport(LibSystem, EntryPoint = "mach_host_self")]
        static extern uint mach_host_self();
        [DllImport(LibSystem, EntryPoint = "host_statistics64")]
        static extern int host_statistics64(uint host, int flavor, [Out] byte[] info, ref uint count);
        [DllImport(LibSystem, EntryPoint = "host_statistics")]
        static extern int host_statistics(uint host, int flavor, [Out] uint[] info, ref uint count);
        [DllImport(LibSystem, EntryPoint = "host_page_size")]
        static extern int host_page_size(uint host, out nuint size);
        [DllImport(LibSystem, SetLastError = true, EntryPoint = "sysctlbyname")]
        static extern int sysctlbyname(string name, [Out] byte[] oldp, ref nuint oldlenp, IntPtr newp, nuint newlen);
        [DllImport(CoreGraphics, EntryPoint = "CGEventSourceSecondsSinceLastEventType")]
        static extern double CGEventSourceSecondsSinceLastEventType(int stateId, uint eventType);

        [DllImport(LibIOKit, EntryPoint = "IOPSCopyPowerSourcesInfo")]
        static extern IntPtr IOPSCopyPowerSourcesInfo();
        [DllImport(LibIOKit, EntryPoint = "IOPSCopyPowerSourcesList")]
        static extern IntPtr IOPSCopyPowerSourcesList(IntPtr blob);
        [DllImport(LibIOKit, EntryPoint = "IOPSGetPowerSourceDescription")]
        static extern IntPtr IOPSGetPowerSourceDescription(IntPtr blob, IntPtr ps);
        [DllImport(LibIOKit, EntryPoint = "IOPSGetProvidingPowerSourceType")]
        static extern IntPtr IOPSGetProvidingPowerSourceType(IntPtr blob);

        [DllImport(LibCF, EntryPoint = "CFArrayGetCount")]
        static extern nint CFArrayGetCount(IntPtr array);
        [DllImport(LibCF, EntryPoint = "CFArrayGetValueAtIndex")]
        static extern IntPtr CFArrayGetValueAtIndex(IntPtr array, nint idx);
        [DllImport(LibCF, EntryPoint = "CFDictionaryGetValue")]
        static extern IntPtr CFDictionaryGetValue(IntPtr dict, IntPtr key);
        [DllImport(LibCF, EntryPoint = "CFNumberGetValue")]
        [return: MarshalAs(UnmanagedType.U1)]
        static extern bool CFNumberGetValue(IntPtr number, int type, out int value);
        [DllImport(LibCF, EntryPoint = "CFNumberGetTypeID")]
        static extern UIntPtr CFNumberGetTypeID();

        /// <summary>
        /// Same layout as mach_timebase_info_data_t: two 32-bit fields, numer then denom.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct MachTimebaseInfo { public uint numer, denom; }
    }
}
