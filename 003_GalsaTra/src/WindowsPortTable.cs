/*
 * Looks up which process owns an IPv4 TCP endpoint, either a given local address and port or a
 * port in the listening state, by reading the kernel's TCP table with owning pids. Both public
 * lookups build a predicate and pass it to Scan, which walks the rows and returns the first
 * match's pid. It returns -1 on bad input, on no match and on any failure.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace GalsaTra
{
    // GetExtendedTcpTable(TCP_TABLE_OWNER_PID_ALL) — the table the kernel keeps anyway: no process
    // spawned and no stdout pipe inherited.
    [SupportedOSPlatform("windows")]
    internal sealed class WindowsPortTable : IPortTable
    {
        const int MIB_TCP_STATE_LISTEN = 2;

        [DllImport("iphlpapi.dll", SetLastError = true)]
        static extern uint GetExtendedTcpTable(IntPtr pTcpTable, ref int dwOutBufLen,
            bool sort, int ipVersion, int tblClass, uint reserved);

        public int OwnerPidOfLocalEndpoint(IPEndPoint? peer)
        {
            if (peer == null || peer.AddressFamily != AddressFamily.InterNetwork) return -1;
            // GetAddressBytes gives network-order bytes, and the table's dwLocalAddr holds the
            // same bytes. Reading both as one uint lets them compare without swapping.
            uint wantAddr = BitConverter.ToUInt32(peer.Address.GetAddressBytes(), 0);
            return Scan((st, la, lp) => la == wantAddr && lp == peer.Port);
        }

        public int ListeningPid(int port)
        {
            if (port <= 0 || port > 65535) return -1;
            return Scan((st, la, lp) => st == MIB_TCP_STATE_LISTEN && lp == port);
        }

        static int Scan(Func<int, uint, int, bool> match)
        {
            int size = 0;
            // A call with no buffer only reports the size it needs, in bytes, through size.
            GetExtendedTcpTable(IntPtr.Zero, ref size, false, 2 /*AF_INET*/, 5 /*OWNER_PID_ALL*/, 0);
            if (size <= 0) return -1;
            var ptr = Marshal.AllocHGlobal(size);
            try
            {
                if (GetExtendedTcpTable(ptr, ref size, false, 2, 5, 0) != 0) return -1;
                // Buffer layout: a DWORD entry count, then 24-byte rows of six DWORDs: state,
                // local address, local port, remote address, remote port and pid.
                int n = Marshal.ReadInt32(ptr);
                for (int i = 0; i < n; i++)
                {
                    var row = new IntPtr(ptr.ToInt64() + 4 + i * 24);
                    int state = Marshal.ReadInt32(row, 0);
                    uint la = (uint)Marshal.ReadInt32(row, 4);
                    // Example: port 8080 (0x1F90) is stored as bytes 1F 90, which read as 0x901F
                    // here. Swapping the low two bytes gives 0x1F90 again.
                    int lp = (int)(((uint)Marshal.ReadInt32(row, 8) & 0xFF) << 8 |
                                   ((uint)Marshal.ReadInt32(row, 8) >> 8 & 0xFF));    // dwLocalPort is network order
                    if (!match(state, la, lp)) continue;
                    return Marshal.ReadInt32(row, 20);                                // dwOwningPid
                }
                return -1;
            }
            catch { return -1; }
            finally { Marshal.FreeHGlobal(ptr); }
        }
    }
}
