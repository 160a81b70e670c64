/*
 * Decodes raw byte buffers from libproc, the Mach host statistics calls and sysctl into
 * MacBsdInfo, MacRusage, MacVmStats and swap totals by reading fixed byte offsets. Each parser
 * first checks that the buffer is at least its struct size and throws ArgumentException otherwise.
 * Integers are read with BitConverter, so they follow the host byte order.
 */
namespace GalsaTra
{
    using System;
    using System.Text;

    /// <summary>
    /// The size constants also set the lengths of MacWorkloadNative's scratch buffers. That class
    /// treats any other returned size as a failure and never parses it.
    /// </summary>
    public static class MacWorkloadLayout
    {
        //  /usr/include/sys/proc_info.h
        public const int BsdInfoSize = 136, ShortBsdInfoSize = 64, TaskInfoSize = 96, RusageV4Size = 296;

        public const int PROC_ALL_PIDS = 1;
        public const int PROC_PIDTBSDINFO = 3;
        public const int PROC_PIDTASKINFO = 4;
        public const int PROC_PIDT_SHORTBSDINFO = 13;
        public const int RUSAGE_INFO_V4 = 4;

        public const int VmStats64Size = 152;
        public const int SwapUsageSize = 32;
        public const int HOST_CPU_LOAD_INFO = 3;
        public const int HOST_VM_INFO64 = 4;
        public const int HOST_VM_INFO64_COUNT = 38;      // VmStats64Size / 4
        public const int HOST_CPU_LOAD_INFO_COUNT = 4;

        static uint U32(byte[] b, int o) { return BitConverter.ToUInt32(b, o); }
        static ulong U64(byte[] b, int o) { return BitConverter.ToUInt64(b, o); }
        /// <summary>
        /// Stops at the first NUL or after max bytes, whichever comes first. A field filled with no
        /// terminator is still bounded, and a field starting with NUL gives an empty string.
        /// </summary>
        static string CStr(byte[] b, int o, int max)
        {
            int n = 0;
            while (n < max && b[o + n] != 0) n++;
            return Encoding.UTF8.GetString(b, o, n);
        }

        /// <summary>The 32-byte pbi_name is preferred; the 16-byte pbi_comm is the fallback when the name is empty.</summary>
        public static MacBsdInfo ParseBsdInfo(byte[] b)
        {
            if (b == null || b.Length < BsdInfoSize) throw new ArgumentException("proc_bsdinfo is 136 bytes");
            string name = CStr(b, 64, 32);
            // The fallback applies only when the longer field decodes to nothing, that is, when
            // its first byte is NUL.
            if (name.Length == 0) name = CStr(b, 48, 16);
            return new MacBsdInfo
            {
                Status = U32(b, 4), XStatus = U32(b, 8),
                Pid = (int)U32(b, 12), Ppid = (int)U32(b, 16), Uid = U32(b, 20),
                Name = name, StartSec = (long)U64(b, 120), StartUsec = (long)U64(b, 128),
            };
        }

        /// <summary>proc_bsdshortinfo: 64 bytes with the status, the ppid and the 16-byte name.</summary>
        public static MacBsdInfo ParseShortBsdInfo(byte[] b)
        {
            if (b == null || b.Length < ShortBsdInfoSize) throw new ArgumentException("proc_bsdshortinfo is 64 bytes");
            return new MacBsdInfo
            {
                Pid = (int)U32(b, 0), Ppid = (int)U32(b, 4), Status = U32(b, 12),
                Name = CStr(b, 16, 16), Uid = U32(b, 36), Short = true,
            };
        }

        public static long ParseTaskFaults(byte[] b)
        {
            if (b == null || b.Length < TaskInfoSize) throw new ArgumentException("proc_taskinfo is 96 bytes");
            // The uint cast maps a read of -1 back to 4,294,967,295 rather than a negative count.
            return (uint)BitConverter.ToInt32(b, 52);    // the fault counter wraps and can exceed int32 range
        }

        /// <summary>rusage_info_v4. Every consumer re-checks that the process is still the one it opened against -
        /// a recycled pid must never read as the old workload.</summary>
        public static MacRusage ParseRusageV4(byte[] b)
        {
            if (b == null || b.Length < RusageV4Size) throw new ArgumentException("rusage_info_v4 is 296 bytes");
            // Fields named *Abs stay in raw Mach absolute units; converting them to time is left
            // to the caller.
            return new MacRusage
            {
                UserAbs = U64(b, 16), SystemAbs = U64(b, 24),
                Pageins = U64(b, 48), ResidentBytes = U64(b, 64), PhysFootprint = U64(b, 72),
                StartAbs = U64(b, 80), ExitAbs = U64(b, 88),
                DiskReadBytes = U64(b, 144), DiskWriteBytes = U64(b, 152), LifetimeMaxFootprint = U64(b, 240),
            };
        }

        /// <summary>vm_statistics64: 32-bit page counts with 64-bit event counters between them.</summary>
        public static MacVmStats ParseVmStats64(byte[] b)
        {
            if (b == null || b.Length < VmStats64Size) throw new ArgumentException("vm_statistics64 is 152 bytes");
            // Page counts are returned raw. Turning them into bytes needs the page size that
            // MacWorkloadNative.VmStats reports alongside.
            return new MacVmStats
            {
                Free = U32(b, 0), Active = U32(b, 4), Inactive = U32(b, 8), Wire = U32(b, 12),
                Pageins = U64(b, 32), Purgeable = U32(b, 88), Speculative = U32(b, 92), Compressor = U32(b, 128),
                External = U32(b, 136), Internal = U32(b, 140),
            };
        }

        public static void ParseSwapUsage(byte[] b, out ulong total, out ulong used)
        {
            if (b == null || b.Length < SwapUsageSize) throw new ArgumentException("xsw_usage is 32 bytes");
            // The eight bytes between total and used are not read.
            total = U64(b, 0);
            used = U64(b, 16);
        }
    }
}
