/*
 * Holds session data reported by the server and turns an HTTP status into a decision on whether
 * the local sign-in must be dropped. SessionDescriptor treats any RevokedAtUtc other than
 * DateTime.MinValue as revoked. AnalyzeServerResponse decides from the status code and an optional
 * reason string, and returns the reason together with Italian and English texts.
 */
using System;

namespace GalsaTra
{
    public sealed class SessionDescriptor
    {
        public string AccountId;
        public string AccountEmail;
        public string SessionId;
        public string InstallId;
        public string WorkstationId;
        public string WorkstationDisplayName;
        public string AppVersion;
        public DateTime CreatedAtUtc;
        public DateTime LastSeenUtc;
        public DateTime RevokedAtUtc;
        public string OnlineStatus;
        public bool IsCurrentFromServer;
        public bool HasServerIsCurrentField;
        public bool OnlineFromServer;
        public bool HasServerOnlineFlag;

        public bool IsRevoked()
        {
            // DateTime.MinValue is the not-revoked marker, so an unset field means the session is
            // active.
            return RevokedAtUtc != DateTime.MinValue;
        }
    }

    public static class SessionRevocationDetector
    {
        public sealed class RevocationResult
        {
            public bool ShouldRevokeLocal;
            public string Reason;
            public string CopyIt;
            public string CopyEn;
        }

        public const string REASON_ACCOUNT_DELETED = "ACCOUNT_DELETED";
        public const string REASON_SESSION_REVOKED = "SESSION_REVOKED";
        public const string REASON_TOKEN_EXPIRED = "TOKEN_EXPIRED";
        public const string REASON_NONE = "active";

        public static RevocationResult AnalyzeServerResponse(int statusCode, string bodyIndicator, DateTime nowUtc)
        {
            RevocationResult r = new RevocationResult();
            // Only 401 and 403 cause local revocation. Every other status, server errors included,
            // is reported as "active".
            if (statusCode == 401 || statusCode == 403)
            {
                r.ShouldRevokeLocal = true;
                // A non-empty indicator becomes the reason as given, and an empty one means
                // TOKEN_EXPIRED. For example, 403 with "SESSION_REVOKED" gives that reason and the
                // expired-session texts.
                r.Reason = string.IsNullOrEmpty(bodyIndicator) ? REASON_TOKEN_EXPIRED : bodyIndicator;
                if (string.Equals(r.Reason, REASON_ACCOUNT_DELETED, StringComparison.OrdinalIgnoreCase))
                {
                    // Only ACCOUNT_DELETED, compared without case, takes its texts from UiText.T;
                    // every other reason uses the fixed strings below.
                    r.CopyIt = UiText.T("account.session_revoked_msg", "it");
                    r.CopyEn = UiText.T("account.session_revoked_msg", "en");
                }
                else
                {
                    r.CopyIt = "Sessione scaduta. Effettua nuovamente l'accesso.";
                    r.CopyEn = "Session expired. Please sign in again.";
                }
                return r;
            }
            // CopyIt and CopyEn stay null when nothing is to be revoked.
            r.ShouldRevokeLocal = false;
            r.Reason = REASON_NONE;
            return r;
        }
    }
}
