/*
 * Stores transport health as a small JSON file in each sync directory and uses it to decide
 * whether a connection error should be hidden. Every Record, Begin and End call loads the file,
 * changes some fields and saves the whole object back. The file therefore holds a single state
 * whatever siteName is passed, and siteName is only stamped on the object. The JSON is written by
 * hand and read back by string scanning that expects Save's exact layout.
 * ShouldSuppressConnectionError also reads the last failure time from ConnectionStateStore.
 * ResetStaleTransferCount clears a transfer count that was never brought back down.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace GalsaTra
{
    public static class TransportHealthStore
    {
        public const string FILE_NAME = "transport_health.json";
        /// <summary>
        /// Both values are in minutes. A success within 5 minutes, with no error in that window,
        /// suppresses an error. A transfer count whose last activity is 5 or more minutes old is
        /// ignored or reset.
        /// </summary>
        public const double STALE_THRESHOLD_MIN = 5d;
        public const double TRANSFER_STALE_TTL_MIN = 5d;

        /// <summary>
        /// Held around the file read in Load and the file write in Save, so within this process a
        /// read waits for a write that is in progress.
        /// </summary>
        private static readonly object _lock = new object();

        private static string FilePath(string syncDir)
        {
            return Path.Combine(syncDir, FILE_NAME);
        }

        /// <summary>
        /// A missing directory, a missing file or any read failure gives a fresh object with all
        /// times at DateTime.MinValue and all counts at zero. Fields absent from the file fall back
        /// the same way. Site always comes from the argument, never from the file.
        /// </summary>
        public static TransportHealth Load(string syncDir, string siteName)
        {
            if (string.IsNullOrEmpty(syncDir))
            {
                return new TransportHealth { Site = siteName ?? "" };
            }
            string path = FilePath(syncDir);
            if (!File.Exists(path))
            {
                return new TransportHealth { Site = siteName ?? "" };
            }
            try
            {
                lock (_lock)
                {
                    string body = File.ReadAllText(path, Encoding.UTF8);
                    return new TransportHealth
                    {
                        Site = siteName ?? "",
                        LastSuccessUtc = ExtractDate(body, "last_success_utc"),
                        LastSuccessOperation = ExtractStr(body, "last_success_operation"),
                        LastBytesSent = ExtractLong(body, "last_bytes_sent"),
                        LastBytesReceived = ExtractLong(body, "last_bytes_received"),
                        LastErrorUtc = ExtractDate(body, "last_error_utc"),
                        LastErrorCode = ExtractStr(body, "last_error_code"),
                        LastErrorOperation = ExtractStr(body, "last_error_operation"),
                        ActiveTransferCount = (int)ExtractLong(body, "active_transfer_count")
                    };
                }
            }
            catch
            {
                return new TransportHealth { Site = siteName ?? "" };
            }
        }

        /// <summary>
        /// Writes the keys in a fixed order with no space after each colon, and ExtractStr and
        /// ExtractLong depend on that layout. A MinValue time is written as an empty string, so it
        /// loads back as MinValue. Errors are caught and passed to FO.Log.
        /// </summary>
        public static void Save(string syncDir, TransportHealth th)
        {
            if (string.IsNullOrEmpty(syncDir) || th == null)
            {
                return;
            }
            try
            {
                if (!Directory.Exists(syncDir))
                {
                    Directory.CreateDirectory(syncDir);
                }
                string path = FilePath(syncDir);
                var sb = new StringBuilder();
                sb.Append("{");
                sb.Append("\"site\":").Append(JsonStr(th.Site)).Append(",");
                sb.Append("\"last_success_utc\":").Append(JsonDate(th.LastSuccessUtc)).Append(",");
                sb.Append("\"last_success_operation\":").Append(JsonStr(th.LastSuccessOperation)).Append(",");
                sb.Append("\"last_bytes_sent\":").Append(th.LastBytesSent).Append(",");
                sb.Append("\"last_bytes_received\":").Append(th.LastBytesReceived).Append(",");
                sb.Append("\"last_error_utc\":").Append(JsonDate(th.LastErrorUtc)).Append(",");
                sb.Append("\"last_error_code\":").Append(JsonStr(th.LastErrorCode)).Append(",");
                sb.Append("\"last_error_operation\":").Append(JsonStr(th.LastErrorOperation)).Append(",");
                sb.Append("\"active_transfer_count\":").Append(th.ActiveTransferCount);
                sb.Append("}");
                lock (_lock)
                {
                    File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
                }
            }
            catch (Exception ex)
            {
                try
                {
                    FO.Log("TRANSPORT_HEALTH_STORE: Save error site=" + (th != null ? th.Site : "?") + " ex=" + ex.Message);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Stamps the current UTC time as the last success. Byte counts change only when bytes is
        /// positive: upload and rename set LastBytesSent, download sets LastBytesReceived, and any
        /// other operation leaves both as they were.
        /// </summary>
        public static void RecordSuccess(string syncDir, string siteName, string operation, long bytes = 0L)
        {
            try
            {
                TransportHealth health = Load(syncDir, siteName);
                health.Site = siteName ?? "";
                health.LastSuccessUtc = DateTime.UtcNow;
                health.LastSuccessOperation = operation ?? "";
                if (bytes > 0L)
                {
                    if (operation == "upload" || operation == "rename")
                    {
                        health.LastBytesSent = bytes;
                    }
                    else if (operation == "download")
                    {
                        health.LastBytesReceived = bytes;
                    }
                }
                Save(syncDir, health);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Overwrites the last error's time, code and operation but leaves the success fields
        /// untouched, so the suppression checks compare the two times.
        /// </summary>
        public static void RecordError(string syncDir, string siteName, string operation, string errorCode)
        {
            try
            {
                TransportHealth health = Load(syncDir, siteName);
                health.Site = siteName ?? "";
                health.LastErrorUtc = DateTime.UtcNow;
                health.LastErrorCode = errorCode ?? "";
                health.LastErrorOperation = operation ?? "";
                Save(syncDir, health);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Each call raises the count by one. A call with no matching EndTransfer keeps the count
        /// up until ShouldSuppressConnectionError's staleness check ignores it or
        /// ResetStaleTransferCount clears it.
        /// </summary>
        public static void BeginTransfer(string syncDir, string siteName)
        {
            try
            {
                TransportHealth health = Load(syncDir, siteName);
                health.Site = siteName ?? "";
                health.ActiveTransferCount++;
                Save(syncDir, health);
            }
            catch
            {
            }
        }

        public static void EndTransfer(string syncDir, string siteName)
        {
            try
            {
                TransportHealth health = Load(syncDir, siteName);
                health.Site = siteName ?? "";
                // The count never goes below zero, so an extra EndTransfer has no effect.
                if (health.ActiveTransferCount > 0)
                {
                    health.ActiveTransferCount--;
                }
                Save(syncDir, health);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Decides whether a connection error for this site should be hidden, and returns false on
        /// any exception. An active transfer with activity in the last 5 minutes, or with no
        /// recorded activity at all, suppresses at once. Otherwise the latest error is the later of
        /// the stored error and ConnectionStateStore's last failure. The error is hidden when a
        /// success came after it, or when a success happened within 5 minutes with no error in that
        /// window.
        /// </summary>
        public static bool ShouldSuppressConnectionError(string syncDir, string siteName, DateTime nowUtc)
        {
            try
            {
                TransportHealth health = Load(syncDir, siteName);
                if (health.ActiveTransferCount > 0)
                {
                    // Last activity is the later of the last success and the last error. With
                    // success 10:00, error 10:03 and now 10:07, it is 10:03, four minutes old, so
                    // the error is suppressed.
                    DateTime lastActivity = health.LastSuccessUtc > health.LastErrorUtc ? health.LastSuccessUtc : health.LastErrorUtc;
                    if (lastActivity == DateTime.MinValue || (nowUtc - lastActivity).TotalMinutes < TRANSFER_STALE_TTL_MIN)
                    {
                        return true;
                    }
                    // Past the limit the count is treated as left over: this step records that,
                    // and evaluation continues as if no transfer were active.
                    try
                    {
                        FO.Log("TRANSPORT_HEALTH: active_transfer_count=" + health.ActiveTransferCount.ToString() + " STALE site=" + siteName +
                            " last_activity=" + lastActivity.ToString() + " (TTL " + TRANSFER_STALE_TTL_MIN.ToString() + "min exceeded — ignoring for suppression)");
                    }
                    catch
                    {
                    }
                }

                DateTime lastError = health.LastErrorUtc;
                try
                {
                    ConnectionSnapshot snapshot = ConnectionStateStore.Load(syncDir);
                    DateTime failureUtc;
                    if (snapshot != null && !string.IsNullOrEmpty(snapshot.LastFailureUtc) &&
                        DateTime.TryParse(snapshot.LastFailureUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out failureUtc))
                    {
                        // Converts the failure time to UTC so it lines up with the UTC times this
                        // store saves.
                        failureUtc = failureUtc.ToUniversalTime();
                        if (failureUtc > lastError)
                        {
                            lastError = failureUtc;
                        }
                    }
                }
                catch
                {
                }

                // A site that has never succeeded never has its errors suppressed.
                if (health.LastSuccessUtc == DateTime.MinValue)
                {
                    return false;
                }
                // Two cases with now at 10:06. A success at 10:05 after an error at 10:02
                // suppresses here. A success at 10:03 before an error at 10:04 reaches the next
                // check, where the success is recent but so is the error, so the error is shown.
                if (lastError != DateTime.MinValue && health.LastSuccessUtc > lastError)
                {
                    return true;
                }
                if ((nowUtc - health.LastSuccessUtc).TotalMinutes < STALE_THRESHOLD_MIN)
                {
                    bool recentError = lastError != DateTime.MinValue && (nowUtc - lastError).TotalMinutes < STALE_THRESHOLD_MIN;
                    if (!recentError)
                    {
                        return true;
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Clears the transfer count when it is positive and the last activity is missing or at
        /// least 5 minutes old. That is the same point at which ShouldSuppressConnectionError stops
        /// trusting the count, and a fresh count is left alone.
        /// </summary>
        public static void ResetStaleTransferCount(string syncDir, string siteName, DateTime nowUtc)
        {
            try
            {
                TransportHealth health = Load(syncDir, siteName);
                if (health.ActiveTransferCount <= 0)
                {
                    return;
                }
                DateTime lastActivity = health.LastSuccessUtc > health.LastErrorUtc ? health.LastSuccessUtc : health.LastErrorUtc;
                if (lastActivity == DateTime.MinValue || (nowUtc - lastActivity).TotalMinutes >= TRANSFER_STALE_TTL_MIN)
                {
                    try
                    {
                        FO.Log("TRANSPORT_HEALTH: ResetStaleTransferCount site=" + siteName + " was=" + health.ActiveTransferCount.ToString() +
                            " (TTL " + TRANSFER_STALE_TTL_MIN.ToString() + "min exceeded)");
                    }
                    catch
                    {
                    }
                    health.ActiveTransferCount = 0;
                    Save(syncDir, health);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Escapes only backslashes and double quotes, then wraps the string in quotes. Null is
        /// written as a bare null.
        /// </summary>
        private static string JsonStr(string s)
        {
            if (s == null)
            {
                return "null";
            }
            return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// The round-trip "o" format keeps the DateTime kind, which ExtractDate restores with
        /// RoundtripKind.
        /// </summary>
        private static string JsonDate(DateTime d)
        {
            if (d == DateTime.MinValue)
            {
                return "\"\"";
            }
            return "\"" + d.ToString("o") + "\"";
        }

        /// <summary>
        /// Takes the text between the first two quotes after "key": and undoes the two escapes
        /// JsonStr applies. A missing key or quote gives an empty string.
        /// </summary>
        private static string ExtractStr(string body, string key)
        {
            string marker = "\"" + key + "\":";
            int keyAt = body.IndexOf(marker, StringComparison.Ordinal);
            if (keyAt < 0)
            {
                return "";
            }
            int open = body.IndexOf('"', keyAt + marker.Length);
            if (open < 0)
            {
                return "";
            }
            int close = body.IndexOf('"', open + 1);
            if (close < 0)
            {
                return "";
            }
            return body.Substring(open + 1, close - open - 1).Replace("\\\"", "\"").Replace("\\\\", "\\");
        }

        /// <summary>
        /// Reads the run of digits and minus signs directly after "key": with no spaces allowed, so
        /// "active_transfer_count":3} gives 3. A missing key or an empty run gives 0.
        /// </summary>
        private static long ExtractLong(string body, string key)
        {
            string marker = "\"" + key + "\":";
            int keyAt = body.IndexOf(marker, StringComparison.Ordinal);
            if (keyAt < 0)
            {
                return 0L;
            }
            int start = keyAt + marker.Length;
            int end = start;
            while (end < body.Length && (char.IsDigit(body[end]) || body[end] == '-'))
            {
                end++;
            }
            long value;
            if (!long.TryParse(body.Substring(start, end - start), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            {
                return 0L;
            }
            return value;
        }

        /// <summary>
        /// Empty or unparseable text gives DateTime.MinValue, the same value Save writes as an
        /// empty string.
        /// </summary>
        private static DateTime ExtractDate(string body, string key)
        {
            string text = ExtractStr(body, key);
            if (string.IsNullOrEmpty(text))
            {
                return DateTime.MinValue;
            }
            DateTime value;
            if (!DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out value))
            {
                return DateTime.MinValue;
            }
            return value;
        }
    }
}
