/*
 * STAND-IN, not the real service. Accounts and sign-in as AuthClient calls them: register and
 * verify-registration-otp, request-login-otp and login-otp (a random 6-digit code, printed on the
 * stand-in's console and kept until used; a random bearer token on success), logout, me, the
 * privacy notice, profile actions, device sessions, the auth heartbeat, the account's stats (member
 * since), account deletion and the per-account config blob (config-save / config-load). Answers
 * carry the keys AuthClient reads: data.bearer_token, data.user_id, data.expires_utc,
 * data.telemetry_consent and a "profile" object.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using static GalsaTra.Stubs.CloudStandIn.StandInHost;
using static GalsaTra.Stubs.CloudStandIn.StandInStore;

namespace GalsaTra.Stubs.CloudStandIn
{
    internal static class AuthEndpoints
    {
        // What the privacy notice says; its hash is computed, so Version/Sha256/Text always agree.
        const string NoticeVersion = "standin-1";
        const string NoticeTitle = "Privacy notice (local stand-in)";
        const string NoticeText = "This is a local stand-in of the GalsaTra cloud running on this computer. "
            + "It keeps what you send it in memory (or in the data file it was started with) and sends nothing anywhere.";

        internal static void Map(StandInHost h)
        {
            foreach (var p in new[] { "/register.php", "/verify-registration-otp.php", "/request-login-otp.php", "/login-otp.php", "/privacy-notice.php" })
                h.Open(p);

            h.Route("GET", "/privacy-notice.php", r => Ok(new JsonObject
            {
                ["version"] = NoticeVersion,
                ["sha256"] = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(NoticeText))).ToLowerInvariant(),
                ["title"] = NoticeTitle,
                ["text"] = NoticeText,
            }));

            h.Route("POST", "/register.php", r =>
            {
                string email = r.S("email").Trim().ToLowerInvariant();
                if (email.Length == 0 || email.IndexOf('@') < 1) return Err(400, "ERR_INVALID_FIELD", "a valid email is required", new JsonObject { ["field"] = "email" });
                if (h.Store.UserByEmail(email) is JsonObject existing && Bool(existing, "verified"))
                    return Err(409, "ERR_EMAIL_TAKEN", "an account with this email already exists: sign in instead");
                var u = h.Store.UserByEmail(email);
                if (u == null)
                {
                    string id = NewId("u");
                    u = new JsonObject { ["user_id"] = id, ["email"] = email, ["created_utc"] = Now(), ["verified"] = false, ["person_ref"] = "usr_" + RandomHex(8) };
                    h.Store.Users[id] = u;
                }
                foreach (var k in new[] { "first_name", "last_name", "phone", "gender" }) u[k] = r.S(k).Trim();
                if (r.Body["privacy_notice"] is JsonObject pn) u["privacy_notice"] = pn.DeepClone();
                return SendCode(h, email, "register");
            });

            h.Route("POST", "/request-login-otp.php", r =>
            {
                string email = r.S("email").Trim().ToLowerInvariant();
                var u = h.Store.UserByEmail(email);
                if (u == null || !Bool(u, "verified")) return Err(404, "ERR_USER_NOT_FOUND", "no account with this email: register first");
                return SendCode(h, email, "login");
            });

            h.Route("POST", "/verify-registration-otp.php", r => CheckCode(h, r, "register"));
            h.Route("POST", "/login-otp.php", r => CheckCode(h, r, "login"));

            h.Route("POST", "/logout.php", r =>
            {
                if (h.Store.Sessions[r.Token] is JsonObject s) s["revoked_utc"] = Now();
                return Ok(new JsonObject { ["logged_out"] = true });
            });

            h.Route("GET", "/me.php", r => Ok(new JsonObject
            {
                ["user_id"] = r.UserId,
                ["email"] = Str(r.User, "email"),
                ["telemetry_consent"] = Bool(r.User, "telemetry_consent"),
                ["profile"] = Profile(r.User),
            }));

            h.Route("POST", "/account/profile.php", r =>
            {
                string action = r.S("action");
                var u = r.User;
                switch (action)
                {
                    case "get": break;
                    case "update_name":
                        if (r.S("first_name").Length > 0) u["first_name"] = r.S("first_name");
                        if (r.S("last_name").Length > 0) u["last_name"] = r.S("last_name");
                        break;
                    case "email_change_request":
                    {
                        string ne = r.S("new_email").Trim().ToLowerInvariant();
                        if (ne.IndexOf('@') < 1) return Err(400, "ERR_INVALID_FIELD", "a valid email is required");
                        if (h.Store.UserByEmail(ne) != null) return Err(409, "ERR_EMAIL_TAKEN", "this email belongs to another account");
                        string code = SixDigits();
                        u["pending_email"] = ne;
                        u["pending_email_code"] = code;
                        h.IssueCode(ne, code);
                        break;
                    }
                    case "email_change_confirm":
                        if (Str(u, "pending_email").Length == 0) return Err(409, "ERR_NO_PENDING_EMAIL", "no email change in progress");
                        if (r.S("code") != Str(u, "pending_email_code")) return Err(400, "ERR_OTP_INVALID", "the code is not right");
                        u["email"] = Str(u, "pending_email");
                        u.Remove("pending_email"); u.Remove("pending_email_code");
                        break;
                    case "email_change_cancel":
                        u.Remove("pending_email"); u.Remove("pending_email_code");
                        break;
                    default:
                        return Err(400, "ERR_INVALID_FIELD", "action " + action + " is not known", new JsonObject { ["field"] = "action" });
                }
                return Ok(new JsonObject { ["profile"] = Profile(u) });
            });

            h.Route("GET", "/auth/sessions.php", r =>
            {
                var list = new JsonArray();
                foreach (var kv in h.Store.Sessions)
                {
                    var s = kv.Value as JsonObject;
                    if (s == null || Str(s, "user_id") != r.UserId || Str(s, "revoked_utc").Length > 0) continue;
                    list.Add(new JsonObject
                    {
                        ["session_id"] = Str(s, "session_id"),
                        ["install_id"] = Str(s, "install_id"),
                        ["workstation_label"] = Str(s, "machine_label"),
                        ["workstation_id"] = Str(s, "workstation_id"),
                        ["app_version"] = Str(s, "app_version"),
                        ["created_utc"] = Str(s, "created_utc"),
                        ["last_seen_utc"] = Str(s, "last_seen_utc"),
                        ["is_current"] = kv.Key == r.Token,
                    });
                }
                var mine = h.Store.Sessions[r.Token] as JsonObject;
                return Ok(new JsonObject { ["current_session_id"] = Str(mine, "session_id"), ["current_install_id"] = Str(mine, "install_id"), ["sessions"] = list });
            });

            h.Route("POST", "/auth/sessions.php", r =>
            {
                if (r.S("action") != "revoke") return Err(400, "ERR_INVALID_FIELD", "action must be revoke", new JsonObject { ["field"] = "action" });
                foreach (var kv in h.Store.Sessions)
                {
                    var s = kv.Value as JsonObject;
                    if (s == null || Str(s, "user_id") != r.UserId || Str(s, "session_id") != r.S("session_id")) continue;
                    s["revoked_utc"] = Now();
                    return kv.Key == r.Token ? Err(200, "SESSION_REVOKED_CURRENT", "this device's session was revoked") : Ok(new JsonObject { ["revoked"] = r.S("session_id") });
                }
                return Err(404, "ERR_NOT_FOUND", "no such session");
            });

            h.Route("POST", "/auth/heartbeat.php", r =>
            {
                var hb = Obj(h.Store.Section("heartbeats"), r.UserId);
                foreach (var kv in r.Body) hb[kv.Key] = kv.Value?.DeepClone();
                hb["received_utc"] = Now();
                // The sessions list shows each computer's version as its last heartbeat gave it.
                if (h.Store.Sessions[r.Token] is JsonObject session) session["app_version"] = r.S("app_version");
                return Ok(new JsonObject { ["received_utc"] = Str(hb, "received_utc") });
            });

            h.Route("GET", "/account/stats.php", r => Ok(new JsonObject { ["member_since"] = Str(r.User, "created_utc") }));

            h.Route("POST", "/delete-me-code.php", r =>
            {
                string code = SixDigits();
                r.User["delete_code"] = code;
                h.IssueCode(Str(r.User, "email"), code);
                return Ok(new JsonObject { ["sent"] = true });
            });

            h.Route("POST", "/delete-me.php", r =>
            {
                if (Str(r.User, "delete_code").Length == 0) return Err(400, "ERR_CODE_REQUIRED", "ask for a deletion code first");
                if (r.S("code") != Str(r.User, "delete_code") || !string.Equals(r.S("confirm_email"), Str(r.User, "email"), StringComparison.OrdinalIgnoreCase))
                    return Err(400, "ERR_OTP_INVALID", "the code or the email is not right");
                string uid = r.UserId;
                h.Store.Users.Remove(uid);
                foreach (var kv in h.Store.Sessions) if (kv.Value is JsonObject s && Str(s, "user_id") == uid) s["revoked_utc"] = Now();
                return Ok(new JsonObject { ["deleted"] = true });
            });

            h.Route("POST", "/config-save.php", r =>
            {
                var cfg = Obj(h.Store.Section("configs"), r.UserId);
                string action = r.S("action");
                if (action.Length == 0) cfg["sites"] = r.Body["sites"]?.DeepClone() ?? new JsonObject();
                else Arr(cfg, "actions").Add(r.Body.DeepClone());
                cfg["saved_utc"] = Now();
                return Ok(new JsonObject { ["registry_version"] = h.Store.Counter("registry_version") });
            });

            h.Route("GET", "/config-load.php", r =>
            {
                var cfg = h.Store.Section("configs")[r.UserId] as JsonObject;
                return Ok(new JsonObject { ["sites"] = cfg?["sites"]?.DeepClone() ?? new JsonObject(), ["registry_version"] = h.Store.Counter("registry_version") });
            });
        }

        static Reply SendCode(StandInHost h, string email, string purpose)
        {
            string code = SixDigits();
            h.Store.Codes[email] = new JsonObject { ["code"] = code, ["purpose"] = purpose, ["expires_utc"] = DateTime.UtcNow.AddMinutes(15).ToString("yyyy-MM-ddTHH:mm:ssZ"), ["tries"] = 0 };
            h.IssueCode(email, code);
            return Ok(new JsonObject { ["sent"] = true, ["email"] = email }, "OTP_SENT");
        }

        static Reply CheckCode(StandInHost h, Req r, string purpose)
        {
            string email = r.S("email").Trim().ToLowerInvariant();
            var c = h.Store.Codes[email] as JsonObject;
            if (c == null || Str(c, "purpose") != purpose) return Err(400, "ERR_OTP_INVALID", "no code was requested for this email");
            if (DateTime.TryParse(Str(c, "expires_utc"), null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var exp) && exp < DateTime.UtcNow)
            {
                h.Store.Codes.Remove(email);
                return Err(400, "ERR_OTP_EXPIRED", "the code has expired: ask for a new one");
            }
            if (r.S("otp").Trim() != Str(c, "code"))
            {
                int tries = (int)Num(c, "tries") + 1;
                c["tries"] = tries;
                if (tries >= 5) h.Store.Codes.Remove(email);
                return Err(400, "ERR_OTP_INVALID", "the code is not right");
            }
            h.Store.Codes.Remove(email);
            var u = h.Store.UserByEmail(email);
            if (u == null) return Err(404, "ERR_USER_NOT_FOUND", "no account with this email");
            u["verified"] = true;
            string token = RandomHex(32);
            bool remember = Bool(r.Body, "remember_me");
            string expires = DateTime.UtcNow.AddDays(remember ? 30 : 1).ToString("yyyy-MM-ddTHH:mm:ssZ");
            h.Store.Sessions[token] = new JsonObject
            {
                ["session_id"] = NewId("s"),
                ["user_id"] = Str(u, "user_id"),
                ["install_id"] = r.S("install_id"),
                ["workstation_id"] = r.S("workstation_id"),
                ["machine_label"] = r.S("machine_label"),
                ["created_utc"] = Now(),
                ["last_seen_utc"] = Now(),
                ["expires_utc"] = expires,
            };
            h.Say("signed in " + email + " (" + purpose + ")");
            return Ok(new JsonObject
            {
                ["bearer_token"] = token,
                ["user_id"] = Str(u, "user_id"),
                ["expires_utc"] = expires,
                ["telemetry_consent"] = Bool(u, "telemetry_consent"),
                ["profile"] = Profile(u),
            }, "LOGIN_OK");
        }

        internal static JsonObject Profile(JsonObject u)
        {
            var p = new JsonObject
            {
                ["user_id"] = Str(u, "user_id"),
                ["first_name"] = Str(u, "first_name"),
                ["last_name"] = Str(u, "last_name"),
                ["phone"] = Str(u, "phone"),
                ["email"] = Str(u, "email"),
                ["gender"] = Str(u, "gender"),
            };
            if (Str(u, "pending_email").Length > 0) p["pending_email"] = Str(u, "pending_email");
            return p;
        }

        internal static string Label(JsonObject u)
        {
            string n = (Str(u, "first_name") + " " + Str(u, "last_name")).Trim();
            return n.Length > 0 ? n : Str(u, "email");
        }
    }
}
