/*
 * Finds the pid that owns an IPv4 TCP endpoint, or that listens on a port, by running lsof at a
 * fixed path and parsing its field output. Each lookup builds the lsof arguments. Run collects
 * stdout under a five-second limit, and ParseOwner scans that text. Failure, timeout and no match
 * all give -1.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Versioning;

namespace GalsaTra
{
    // /usr/sbin/lsof -nP -i4TCP@HOST:PORT -Fpn / -i4TCP:PORT -sTCP:LISTEN -Fpn. Finding pids only
    // (no paths/usernames), abs path so a hijacked PATH can't intercept, read timeout.
    [SupportedOSPlatform("macos")]
    internal sealed class MacPortTable : IPortTable
    {
        internal const string Lsof = "/usr/sbin/lsof";
        internal const int TimeoutMs = 5000;

        public int OwnerPidOfLocalEndpoint(IPEndPoint? ep)
        {
            if (ep == null || ep.AddressFamily != AddressFamily.InterNetwork) return -1;
            string? path = Run($"-nP -i4TCP@{ep.Address}:{ep.Port} -Fpn");
            return path == null ? -1 : ParseOwner(path, $"{ep.Address}:{ep.Port}", false);
        }

        public int ListeningPid(int port)
        {
            if (port <= 0 || port > 65535) return -1;
            string? path = Run($"-nP -i4TCP:{port} -sTCP:LISTEN -Fpn");
            return path == null ? -1 : ParseOwner(path, $":{port}", true);
        }

        // -F output: 'p<pid>' opens a process, 'n<name>' lines name its endpoints (local part before "->").
        internal static int ParseOwner(string lsofF, string want, bool suffixOnly)
        {
            int pid = -1;
            foreach (var raw in lsofF.Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                if (line.Length < 2) continue;
                // A pid that can't be parsed sets -1, so the 'n' lines after it are ignored until
                // the next 'p' line.
                if (line[0] == 'p') pid = int.TryParse(line.Substring(1), out var v) ? v : -1;
                else if (line[0] == 'n' && pid > 0)
                {
                    string name = line.Substring(1);
                    int arrow = name.IndexOf("->", StringComparison.Ordinal);
                    if (arrow >= 0) name = name.Substring(0, arrow);
                    // Bracketed names are never matched.
                    if (name.StartsWith("[", StringComparison.Ordinal)) continue;
                    if (suffixOnly ? name.EndsWith(want, StringComparison.Ordinal)
                                   : string.Equals(name, want, StringComparison.Ordinal))
                        return pid;
                }
            }
            return -1;
        }

        static string? Run(string args)
        {
            try
            {
                var psi = new ProcessStartInfo(Lsof, args)
                {
                    UseShellExecute = false, RedirectStandardOutput = true,
                    RedirectStandardError = false, CreateNoWindow = true,
                };
                using var p = Process.Start(psi);
                if (p == null) return null;
                // Reading starts before the wait, so output that fills the pipe can't stall lsof
                // until the timeout. The exit code isn't checked, and empty output simply ends as
                // -1 in ParseOwner.
                var o = p.StandardOutput.ReadToEndAsync();
                if (!p.WaitForExit(TimeoutMs)) { try { p.Kill(); } catch { } return null; }
                return o.Result;
            }
            catch { return null; }
        }
    }
}
