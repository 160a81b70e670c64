/*
 * Arms an exit watcher on the process that launched this one and passes a callback to fire when
 * that process is gone, leaving the actual watching to CoreMcpPlatform.WatchPid.
 */
using System;
using System.Diagnostics;

namespace GalsaTra
{
    /// <summary>
    /// Lega la vita del processo MCP a quella del client stdio che lo ha
    /// avviato: osserva il PID del processo padre e segnala quando esce.
    /// </summary>
    internal static class McpLifetime
    {
        /// <summary>Osserva il processo padre del processo corrente tramite
        /// <see cref="WatchPid"/>. Ritorna false se l'osservatore non può
        /// essere armato.</summary>
        internal static bool WatchParent(Action<string> onGone)
        {
            try
            {
                Process self = Process.GetCurrentProcess();
                // The notAfterUtc bound passed on is this process's own start time, converted to
                // UTC.
                int parentPid = McpConversation.ParentPid(self.Id);
                DateTime parentStart = self.StartTime;
                return WatchPid(parentPid, parentStart.ToUniversalTime(), onGone);
            }
            catch (Exception ex)
            {
                // Any failure, whether finding the parent or arming the watch, goes to McpDiag.Ex
                // and returns false, and no watch is armed.
                McpDiag.Ex("parent-watch", ex);
                return false;
            }
        }

        /// <summary>Osservatore di exit di un PID qualunque.</summary>
        internal static bool WatchPid(int pid, DateTime notAfterUtc, Action<string> onGone)
        {
            return CoreMcpPlatform.WatchPid(pid, notAfterUtc, onGone);
        }
    }
}
