/*
 * Holds one site's last transfer success, last error, byte counts and active transfer count, and
 * decides whether the last error has been superseded by a success.
 */
using System;

namespace GalsaTra
{
    public sealed class TransportHealth
    {
        public string Site = "";
        public DateTime LastSuccessUtc;
        public string LastSuccessOperation = "";
        public long LastBytesSent;
        public long LastBytesReceived;
        public DateTime LastErrorUtc;
        public string LastErrorCode = "";
        public string LastErrorOperation = "";
        public int ActiveTransferCount;

        /// <summary>
        /// The error is stale when a success came after it, or when any success happened within the
        /// last 5 minutes. With success 10:00 and error 10:02, the error is stale at 10:04 but not
        /// at 10:06.
        /// </summary>
        public bool IsErrorStale(DateTime nowUtc)
        {
            if (LastErrorUtc == DateTime.MinValue)
            {
                return false;
            }
            if (LastSuccessUtc == DateTime.MinValue)
            {
                return false;
            }
            if (LastSuccessUtc > LastErrorUtc)
            {
                return true;
            }
            if ((nowUtc - LastSuccessUtc).TotalMinutes < 5d)
            {
                return true;
            }
            return false;
        }
    }
}
