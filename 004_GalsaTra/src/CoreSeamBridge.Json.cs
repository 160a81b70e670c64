/*
 * The rest of the seam's Json part: the readers that need the core's response envelope. Bool and
 * Utc read one key or one time through WsJson; Data collapses a standard {ok,data,error} answer to
 * its data object and gives null with the error sentence and code when the call failed.
 */
using System;
using System.Collections.Generic;
using GalsaTra;

namespace CoreSeamBridge
{
    internal static partial class Json
    {
        internal static bool Bool(Dictionary<string, object> d, string key) { return WsJson.Bool(d, key); }
        internal static DateTime Utc(string iso) { return WsJson.Utc(iso); }
        internal static Dictionary<string, object> Data(ApiResponse r, out string error, out string code) { return WsJson.Data(r, out error, out code); }
    }
}
