/*
 * Defines the plain result and request types passed between the account and report services and
 * their pages. AccountResult carries the success flag, the failure details and a string dictionary
 * of echoed fields. Its typed readers turn a missing or malformed field into a fixed fallback
 * rather than an exception. With fills that dictionary in invariant culture and returns the same
 * instance, so results can be built in one chained expression. The other classes are data holders
 * whose defaults avoid nulls wherever the pages read them without checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace GalsaTra.App.Areas.Account
{
    // What the service answered: Ok plus the echoed fields, or the failure.
    // The wording shown to the user is derived once here (Describe).
    public sealed class AccountResult
    {
        public bool Ok;
        public string Message;
        public int HttpStatus;
        public int HostHttpStatus;
        public string Code = "";
        public string TransportKind = "";
        public string Description = "";
        public readonly Dictionary<string, string> Data =
            new Dictionary<string, string>(StringComparer.Ordinal);

        public string Describe()
        {
            return Description ?? "";
        }

        public string DataString(string key)
        {
            string v;
            // A null key is looked up as "" and a missing or null value reads as "", so callers
            // never see null.
            if (!Data.TryGetValue(key ?? "", out v)) return "";
            return v ?? "";
        }

        // 0 when the field is missing or not a number.
        public int DataInt(string key)
        {
            int n;
            if (!int.TryParse(DataString(key), NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture, out n)) return 0;
            return n;
        }

        // int.MinValue when the field is missing or not a number.
        public int DataNumber(string key)
        {
            // Unlike DataInt, this tells a missing or invalid field from a real 0: "0" gives 0,
            // while a missing or "abc" field gives int.MinValue.
            int n;
            if (!Data.ContainsKey(key ?? "") || !int.TryParse(DataString(key),
                NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out n))
                return int.MinValue;
            return n;
        }

        public bool DataBool(string key)
        {
            string v = DataString(key);
            // Exact and case-sensitive: "true" and "1" are true; "True", "yes" and missing are
            // false.
            return v == "true" || v == "1";
        }

        public static AccountResult Success()
        {
            return new AccountResult { Ok = true };
        }

        public static AccountResult Error(string code, string description)
        {
            return new AccountResult { Ok = false, Code = code ?? "", Description = description ?? "" };
        }

        public AccountResult With(string key, object value)
        {
            string text;
            // Booleans are written lower-case so that DataBool reads them back; Convert.ToString
            // would write "True".
            if (value is bool)
                text = (bool)value ? "true" : "false";
            else
                text = Convert.ToString(value, CultureInfo.InvariantCulture);
            // Overwrites an existing key, so the last With for a key wins.
            Data[key] = text;
            return this;
        }
    }

    public sealed class LanguageState
    {
        public bool Ok;
        public bool OldServer;
        public bool Chosen;
        public string Language = "en";
        public string Source = "";
        public string Error = "";
        public string Code = "";

        public static LanguageState Failed(string error)
        {
            // Ok stays false and Language keeps its default "en"; a null error gets a fixed
            // wording.
            return new LanguageState { Error = error ?? "no answer from GalsaTra" };
        }
    }

    public sealed class ReportRequest
    {
        public bool IncludeDetails;
        public ReportPayload Payload;
        public string Text = "";
        public string TypeKey = "bug";
        public string PageLabel = "";
        public List<string> Attachments = new List<string>();
    }

    public sealed class ReportSendResult
    {
        public string ReportId;
        public string Error;

        /// <summary>
        /// The factories set exactly one of ReportId or Error, so a non-null Error marks a failed
        /// send.
        /// </summary>
        public static ReportSendResult Sent(string id)
        {
            return new ReportSendResult { ReportId = id };
        }

        public static ReportSendResult Failed(string error)
        {
            return new ReportSendResult { Error = error };
        }
    }

    public sealed class SessionPeer
    {
        public string SessionId = "";
        public string Name = "";
        public string Version = "";
        public string LastSeen = "";
    }

    public sealed class SessionsResult
    {
        /// <summary>
        /// Null unless the fetch failed.
        /// </summary>
        public string FailureText;
        /// <summary>
        /// Null unless the account was deleted elsewhere.
        /// </summary>
        public string AccountDeletedText;
        public readonly List<SessionPeer> Peers = new List<SessionPeer>();
    }
}
