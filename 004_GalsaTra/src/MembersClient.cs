/*
 * Reads a project's member list and pending invitations and turns them into a Result, never
 * throwing. Get fetches the list, Parse converts and sorts it, and Remember records whether the
 * server refused access. Remember also passes the result on to ConversationsGate, which keeps its
 * solo-project verdict current from it. SentInvite and AddPending let a caller show a just-sent
 * invitation in an existing Result without reading the list again.
 */
using System;
using System.Collections.Generic;

namespace GalsaTra
{
    internal static class MembersClient
    {
        // Presence tri-state: unknown, offline, online.
        internal const int PresUnknown = -1, PresOffline = 0, PresOnline = 1;

        internal sealed class Member
        {
            public string UserId = "", Role = "", Status = "", Name = "", Email = "", JoinedUtc = "";
            public DateTime LastActivityUtc = DateTime.MinValue;
            // Server-formatted label, person reference and presence snapshot.
            public string Label = "", PersonRef = "";
            /// <summary>
            /// Presence stays PresUnknown unless the server sent a boolean online field.
            /// </summary>
            public int Presence = PresUnknown;
            public DateTime LastSeenUtc = DateTime.MinValue;
        }
        internal sealed class Invite
        {
            public string Id = "", Email = "", Role = "", SentUtc = "", ExpiresUtc = "", InvitedBy = "";
        }
        internal sealed class Result
        {
            public bool Ok, Forbidden;
            // The server's activity_complete flag.
            public bool ActivityComplete;
            public string Error = "";
            public List<Member> Members = new List<Member>();
            public List<Invite> PendingInvites = new List<Invite>();
        }

        /// <summary>
        /// MAINTAINER is the role SentInvite assumes when the response names none.
        /// </summary>
        internal const string OwnerRole = "OWNER", ManagerRole = "MAINTAINER";
        // Any role other than owner is shown as Manager.
        internal static string RoleLabel(string r) { return r == OwnerRole ? "Owner" : "Manager"; }

        // --- Read ------------------------------------------------------------

        // Projects whose member list the server refused to this user.
        private static readonly HashSet<string> _denied = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The lookup trims the site and ignores case, matching how Remember stores it.
        /// </summary>
        internal static bool IsDenied(string site) { lock (_denied) return _denied.Contains((site ?? "").Trim()); }
        internal static void Remember(string site, Result r)
        {
            string s = (site ?? "").Trim();
            if (r == null || s.Length == 0) return;
            // A forbidden read adds the site and a successful read removes it. Any other failure
            // leaves the entry as it was. A blank site or a null result records nothing.
            lock (_denied) { if (r.Forbidden) _denied.Add(s); else if (r.Ok) _denied.Remove(s); }
            // ConversationsGate hears of every non-null result for a non-blank site, including
            // failed reads, and applies its own rules to it.
            ConversationsGate.NoteMembers(s, r);
        }

        /// <summary>Project members. Never throws.</summary>
        internal static Result Get(string bearer, string site)
        {
            ApiResponse r;
            // A null site is sent as an empty project value. An exception becomes a null response,
            // which Parse turns into a failed Result.
            try { r = RemoteApi.GetJson("/iam/members.php?project=" + Uri.EscapeDataString(site ?? ""), bearer, 20000); }
            catch { r = null; }
            Result res = Parse(r);
            // Remember runs before returning, so IsDenied and the solo verdict already reflect
            // this read when the caller gets the result.
            Remember(site, res);
            return res;
        }

        internal static Result Parse(ApiResponse r)
        {
            Result res = new Result();
            string err, code;
            Dictionary<string, object> d = WsJson.Data(r, out err, out code);
            // Forbidden is set for ERR_CAPABILITY or an HTTP status of 403 or 404, and only on
            // this failure path. A response with a payload is never marked forbidden.
            if (d == null) { res.Error = err; res.Forbidden = code == "ERR_CAPABILITY" || (r != null && (r.HttpStatus == 403 || r.HttpStatus == 404)); return res; }
            List<object> ms = MiniJson.Arr(d, "members");
            if (ms != null)
            {
                foreach (object o in ms)
                {
                    Dictionary<string, object> m = o as Dictionary<string, object>;
                    if (m == null) continue;
                    res.Members.Add(new Member
                    {
                        UserId = MiniJson.Str(m, "user_id"), Role = MiniJson.Str(m, "role"),
                        Status = MiniJson.Str(m, "status"), Name = MiniJson.Str(m, "display_name"),
                        Email = MiniJson.Str(m, "email"), JoinedUtc = MiniJson.Str(m, "joined_utc"),
                        LastActivityUtc = WsJson.Utc(MiniJson.Str(m, "last_activity_utc")),
                        Label = MiniJson.Str(m, "label"), PersonRef = MiniJson.Str(m, "person_ref"),
                        Presence = m.ContainsKey("online") && m["online"] is bool
                            ? ((bool)m["online"] ? PresOnline : PresOffline) : PresUnknown,
                        LastSeenUtc = WsJson.Utc(MiniJson.Str(m, "last_seen_utc"))
                    });
                }
            }
            List<object> inv = MiniJson.Arr(d, "pending_invites");
            if (inv != null)
            {
                foreach (object o in inv)
                {
                    Dictionary<string, object> i = o as Dictionary<string, object>;
                    if (i == null) continue;
                    Invite iv = new Invite
                    {
                        Id = MiniJson.Str(i, "invite_id"), Email = MiniJson.Str(i, "email"),
                        Role = MiniJson.Str(i, "role"), SentUtc = MiniJson.Str(i, "sent_utc"),
                        ExpiresUtc = MiniJson.Str(i, "expires_utc"), InvitedBy = MiniJson.Str(i, "invited_by")
                    };
                    // Invites without an email are dropped, because AddPending matches invites by
                    // address.
                    if (iv.Email.Length > 0) res.PendingInvites.Add(iv);
                }
            }
            res.ActivityComplete = WsJson.Bool(d, "activity_complete");
            // Owner first, then A→Z by display name (email when the name is empty).
            Func<Member, string> key = x => x.Name.Trim().Length > 0 ? Sem.DisplayName(x.Name) : x.Email;
            // Puts owners first. The rest sort by Sem.DisplayName of the name, or by email when
            // the name is blank, ignoring case, and email breaks ties. For example, an owner named
            // "Z" sorts ahead of a manager named "A".
            res.Members.Sort(delegate(Member x, Member y) {
                int ox = x.Role == OwnerRole ? 0 : 1, oy = y.Role == OwnerRole ? 0 : 1;
                if (ox != oy) return ox - oy;
                int c = string.Compare(key(x), key(y), StringComparison.OrdinalIgnoreCase);
                return c != 0 ? c : string.Compare(x.Email, y.Email, StringComparison.OrdinalIgnoreCase);
            });
            // Ok is set only here, after both lists are read and sorted.
            res.Ok = true; return res;
        }

        // The sent invite from invite.php's response. Without an invite_id the id stays empty;
        // a missing expiry defaults to seven days after sending.
        internal static Invite SentInvite(ApiResponse r, string email, DateTime nowUtc)
        {
            string err, code;
            Dictionary<string, object> d = WsJson.Data(r, out err, out code);
            // Starts from the caller's address, the MAINTAINER role and nowUtc as the send time.
            // Server values replace role and email only when they are non-empty.
            Invite iv = new Invite { Email = (email ?? "").Trim(), Role = ManagerRole, SentUtc = nowUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture) };
            if (d != null)
            {
                iv.Id = MiniJson.Str(d, "invite_id");
                iv.ExpiresUtc = MiniJson.Str(d, "expires_utc");
                if (MiniJson.Str(d, "role").Length > 0) iv.Role = MiniJson.Str(d, "role");
                if (MiniJson.Str(d, "invited_email").Length > 0) iv.Email = MiniJson.Str(d, "invited_email");
            }
            // For example, nowUtc at 09:00 UTC with no expiry from the server gives an expiry
            // seven days later, also at 09:00 UTC.
            if (iv.ExpiresUtc.Length == 0) iv.ExpiresUtc = nowUtc.AddDays(7).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
            return iv;
        }
        // Replaces any stale row for the same address so one invitation renders once.
        internal static void AddPending(Result res, Invite inv)
        {
            // Nothing happens when either argument is null or the invite has no email.
            if (res == null || inv == null || inv.Email.Length == 0) return;
            res.PendingInvites.RemoveAll(delegate(Invite x) { return string.Equals(x.Email, inv.Email, StringComparison.OrdinalIgnoreCase); });
            // The invite goes to the front, so the newest one appears first. The list is not
            // otherwise re-sorted.
            res.PendingInvites.Insert(0, inv);
        }
    }
}
