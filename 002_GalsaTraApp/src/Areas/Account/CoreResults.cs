/*
 * Converts a core ApiResponse into an AccountResult. Status fields are copied, and a fixed set of
 * numeric, text and flag values is lifted into the result's Data as strings. From records each
 * result against its source response in a weak table, so Of can look it up later.
 */
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace GalsaTra.App.Areas.Account
{
    /// <summary>
    /// Turns a core ApiResponse into the page's AccountResult. The handful of fields the
    /// account menu reads on success travel into Data as text, and the original response is
    /// kept alongside the result (ConditionalWeakTable) so Of can hand it back.
    /// </summary>
    public static class CoreResults
    {
        public static readonly string[] NumberKeys = new string[]
            { "expires_in", "resend_after", "retry_after_seconds", "seconds_remaining", "attempts_left" };
        public static readonly string[] StringKeys = new string[]
            { "to", "first_name", "last_name", "email", "member_since", "session_id" };
        public static readonly string[] BoolKeys = new string[]
            { "code_active", "sent", "revoked", "changed" };

        private static readonly ConditionalWeakTable<AccountResult, ApiResponse> _orig =
            new ConditionalWeakTable<AccountResult, ApiResponse>();

        public static AccountResult From(ApiResponse r)
        {
            // A null response yields an error result that is never stored in the table, so Of
            // returns null for it.
            if (r == null) return AccountResult.Error("", "no answer from GalsaTra");
            var res = new AccountResult
            {
                Ok = r.Ok,
                Code = r.Code ?? "",
                Message = r.Message,
                HttpStatus = r.HttpStatus,
                HostHttpStatus = r.HostHttpStatus,
                TransportKind = r.TransportKind ?? "",
                Description = r.Describe()
            };

            string body = r.RawBody ?? "";
            foreach (string k in NumberKeys)
            {
                // Number keys are matched by regex on the raw body, not the parsed data, and take
                // the first integer for that key anywhere in it. For example,
                // "retry_after_seconds": 30 stores "30", 1.5 would store "1", and quoted numbers
                // do not match.
                Match m = Regex.Match(body, "\"" + k + "\"\\s*:\\s*(-?[0-9]+)");
                if (m.Success) res.Data[k] = m.Groups[1].Value;
            }
            foreach (string k in StringKeys)
            {
                string v = r.DataString(k);
                if (!string.IsNullOrEmpty(v)) res.Data[k] = v;
            }
            foreach (string k in BoolKeys)
                if (r.DataBool(k)) res.Data[k] = "true";

            // The table keeps the response only while the result is alive, and AddOrUpdate
            // replaces any earlier entry for the same result.
            _orig.AddOrUpdate(res, r);
            return res;
        }

        /// <summary>The core response behind a result, or null when it was not built by From.</summary>
        public static ApiResponse Of(AccountResult a)
        {
            ApiResponse r;
            return a != null && _orig.TryGetValue(a, out r) ? r : null;
        }
    }
}
