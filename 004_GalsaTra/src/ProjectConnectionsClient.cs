/*
 * Talks to the server endpoint that holds a project's hosting and MySQL connections, and keeps the
 * answer per local site. Get, the two upserts, Remove and Offer each build a request and hand it
 * to Send, which uses the Transport hook when it is set and RemoteApi otherwise. Parse then turns
 * the reply into a Result, and ParseState turns it into a State. Writes carry the revision the
 * caller last read, and Result.Conflict recognises the ErrChanged code. ProjectConnectionsStore
 * caches one State and one error code per site name under a single lock, decides whether editing
 * is allowed, and ApplyToSite copies a State into a site's settings object.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace GalsaTra;

/// <summary>
/// Stateless apart from the Transport hook, and every public call returns a Result rather than
/// throwing for server or network failures.
/// </summary>
internal static class ProjectConnectionsClient
{
    /// <summary>
    /// Both reads and writes use this one path: Get appends the project as a query string, while
    /// POSTs name the operation in the body's "action" field.
    /// </summary>
    internal const string Endpoint = "/projects/connections.php";

    /// <summary>
    /// Result.Conflict compares Code against this exact, case-sensitive string.
    /// </summary>
    internal const string ErrChanged = "ERR_CONNECTIONS_CHANGED";

    /// <summary>
    /// When set, Send calls this with (method, path, body, bearer) instead of RemoteApi, and any
    /// exception it throws becomes a transport error. Because it is a static field, it affects
    /// every caller in the process.
    /// </summary>
    internal static Func<string, string, string, string, ApiResponse> Transport;

    /// <summary>
    /// Who last changed something, as reported by the server; ParseWho always returns an instance,
    /// so UpdatedBy fields are never null after parsing.
    /// </summary>
    internal sealed class Who
    {
        public string UserId = "";
        public string Label = "";
    }

    /// <summary>
    /// Defaults mirror the fallbacks used by HostingFields and ParseState: protocol FTP, port 21,
    /// root "/".
    /// </summary>
    internal sealed class Hosting
    {
        public string Protocol = "FTP";
        public string Encryption = "";
        public string Host = "";
        public int Port = 21;
        public string User = "";
        public string RemoteRoot = "/";
        /// <summary>
        /// The password itself is never held here; this flag only reports whether the server has
        /// one stored.
        /// </summary>
        public bool PasswordStored;
        /// <summary>
        /// Per-connection revision, separate from the project-wide State.Revision.
        /// </summary>
        public int Revision;
        public string UpdatedAtUtc = "";
        public Who UpdatedBy = new Who();
    }

    internal sealed class MySql
    {
        /// <summary>
        /// ConnectionId is the key for FindMySql, for Remove and for the "primary" test in
        /// ApplyToSite, where it also becomes the label.
        /// </summary>
        public string ConnectionId = "";
        public string Label = "";
        public string Host = "";
        public int Port = 3306;
        public string User = "";
        public List<string> DbNames = new List<string>();
        public string DbDefault = "";
        public bool PasswordStored;
        public bool ViaGateway;
        public int Revision;
        public string UpdatedAtUtc = "";
        public Who UpdatedBy = new Who();
    }

    /// <summary>
    /// An entry from the server's list of removed connections; IsRemoved queries it.
    /// </summary>
    internal sealed class Removed
    {
        public string Kind = "";
        public string ConnectionId = "";
        public string RemovedAtUtc = "";
    }

    /// <summary>
    /// A project's connections as parsed by ParseState; the store caches it per site and
    /// ApplyToSite applies it.
    /// </summary>
    internal sealed class State
    {
        public string ProjectId = "";
        public string SiteName = "";
        /// <summary>
        /// Project-wide revision that callers pass back as expectedRevision on writes.
        /// </summary>
        public int Revision;
        public bool Migrated;
        public string UpdatedAtUtc = "";
        public Who UpdatedBy = new Who();
        public bool CanEdit;
        public string DisplayName = "";
        /// <summary>
        /// Null when the server sent no boolean; ApplyToSite treats null as false.
        /// </summary>
        public bool? GatewayConsent;
        /// <summary>
        /// Null when the server sent no hosting object.
        /// </summary>
        public Hosting Hosting;
        public List<MySql> MySql = new List<MySql>();
        public List<Removed> Removed = new List<Removed>();
        public string MigrationDoneUtc = "";
        /// <summary>
        /// Stays MinValue until ParseState stamps it with the parse time, which happens even when
        /// the parsed object is null.
        /// </summary>
        public DateTime FetchedUtc = DateTime.MinValue;

        /// <summary>
        /// Kind is matched ignoring case. For a kind of exactly lowercase "hosting", any hosting
        /// entry matches whatever the id; otherwise the connection id must also match ignoring
        /// case, with a null id compared as empty.
        /// </summary>
        internal bool IsRemoved(string kind, string id)
        {
            foreach (Removed r in Removed)
            {
                // Null entries are skipped, so a partly filled list cannot throw here.
                if (r == null || !string.Equals(r.Kind, kind, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (kind == "hosting"
                    || string.Equals(r.ConnectionId, id ?? "",
                        StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the first row whose id matches ignoring case, or null. A null id is compared as
        /// empty, and ParseState drops rows with an empty id, so a null id finds nothing in parsed
        /// states.
        /// </summary>
        internal MySql FindMySql(string id)
        {
            foreach (MySql r in MySql)
            {
                if (r != null
                    && string.Equals(r.ConnectionId, id ?? "",
                        StringComparison.OrdinalIgnoreCase))
                {
                    return r;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Outcome of one call. Ok is true only for an "ok" reply with an accepted HTTP status; on
    /// failure, Code, Message and possibly State explain why.
    /// </summary>
    internal sealed class Result
    {
        public bool Ok;
        /// <summary>
        /// Set when nothing usable came back from the network, as opposed to a server refusal.
        /// </summary>
        public bool Transport;
        public int HttpStatus;
        public string Code = "";
        public string Message = "";
        public State State;
        /// <summary>
        /// Stays null unless the server's result object holds a real boolean "verified".
        /// </summary>
        public bool? Verified;
        public bool ViaGateway;
        public bool Created;
        public bool PasswordChanged;
        public string ResultMessage = "";
        /// <summary>
        /// These four lists are filled only from an "offer_result" object in a successful reply.
        /// </summary>
        public List<string> Adopted = new List<string>();
        public List<string> Ignored = new List<string>();
        public List<string> Orphaned = new List<string>();
        public List<string> Filled = new List<string>();
        public bool MigratedNow;

        public bool Conflict
        {
            get { return Code == ErrChanged; }
        }

        /// <summary>
        /// Checks run in a fixed order: transport first, then conflict, then the known codes, then
        /// the server's own message, then a generic text. For example, HttpStatus 500 with an empty
        /// Code and Message yields "The GalsaTra server refused the change (HTTP 500)."
        /// </summary>
        public string Describe()
        {
            if (Transport)
            {
                return "Offline: the connections of this project are kept on the" +
                    " GalsaTra server, and changing them needs the server. Nothing" +
                    " was changed: try again when GalsaTra is online.";
            }
            if (Conflict)
            {
                return "Someone else changed the connections of this project" +
                    " in the meantime. GalsaTra reloaded them from the server:" +
                    " check the list and make your change again.";
            }
            if (Code == "ERR_CAPABILITY" || Code == "ERR_CONNECTIONS_OWNER_ONLY")
            {
                return "Only the project owner can see and change the connections" +
                    " of this project.";
            }
            if (Code == "ERR_UNAUTHORIZED" || Code == "ERR_SESSION_EXPIRED")
            {
                return "Your GalsaTra session has expired: sign in again.";
            }
            if (Code == "ERR_NOT_FOUND")
            {
                return "The GalsaTra server does not list this project for your account.";
            }
            if (Code == "ERR_PASSWORD_REQUIRED")
            {
                return "The password is required for a new connection.";
            }
            if (!string.IsNullOrEmpty(Message))
            {
                return Message;
            }
            return "The GalsaTra server refused the change (HTTP " + HttpStatus
                + (Code.Length > 0 ? ", " + Code : "") + ").";
        }
    }

    /// <summary>
    /// Exceptions from the hook are caught here, but exceptions from RemoteApi are not caught in
    /// this method. GET uses GetJson with a smaller last argument than PostJson, and every other
    /// method goes through PostJson.
    /// </summary>
    private static ApiResponse Send(string method, string path, string body, string bearer)
    {
        var t = Transport;
        if (t != null)
        {
            try { return t(method, path, body, bearer); }
            catch { return new ApiResponse { TransportError = true, TransportKind = "not_sent" }; }
        }
        if (method == "GET") return RemoteApi.GetJson(path, bearer, 20000);
        return RemoteApi.PostJson(path, body, bearer, 60000);
    }

    internal static Result Get(string bearer, string project)
    {
        // A null project is sent as an empty value, escaped so that characters such as & or spaces
        // cannot break the query string.
        return Parse(Send("GET",
            Endpoint + "?project=" + Uri.EscapeDataString(project ?? ""), null, bearer));
    }

    /// <summary>
    /// Builds the JSON by hand with MiniJson.Q quoting each string. A null password omits
    /// password_b64 entirely, and any other value, even an empty one, is sent Base64-encoded.
    /// </summary>
    internal static Result UpsertMySql(string bearer, string project, MySql row, string password, int expectedRevision)
    {
        var b = new StringBuilder();
        b.Append("{\"action\":\"upsert\",\"project\":").Append(MiniJson.Q(project));
        b.Append(",\"kind\":\"mysql\",\"connection_id\":").Append(MiniJson.Q(row.ConnectionId));
        b.Append(",\"fields\":{").Append(MySqlFields(row)).Append('}');
        if (password != null)
        {
            b.Append(",\"password_b64\":").Append(MiniJson.Q(B64(password)));
        }
        // Callers pass the Revision of the State they edited, so the server can compare it with
        // its own.
        b.Append(",\"expected_revision\":").Append(expectedRevision);
        b.Append('}');
        return Parse(Send("POST", Endpoint, b.ToString(), bearer));
    }

    /// <summary>
    /// Same shape as UpsertMySql but without a connection_id, because a project has at most one
    /// hosting connection.
    /// </summary>
    internal static Result UpsertHosting(string bearer, string project, Hosting h, string password, int expectedRevision)
    {
        var b = new StringBuilder();
        b.Append("{\"action\":\"upsert\",\"project\":").Append(MiniJson.Q(project));
        b.Append(",\"kind\":\"hosting\"");
        b.Append(",\"fields\":{").Append(HostingFields(h)).Append('}');
        if (password != null)
        {
            b.Append(",\"password_b64\":").Append(MiniJson.Q(B64(password)));
        }
        b.Append(",\"expected_revision\":").Append(expectedRevision);
        b.Append('}');
        return Parse(Send("POST", Endpoint, b.ToString(), bearer));
    }

    internal static Result Remove(string bearer, string project, string kind, string connectionId, int expectedRevision)
    {
        var b = new StringBuilder();
        b.Append("{\"action\":\"remove\",\"project\":").Append(MiniJson.Q(project));
        b.Append(",\"kind\":").Append(MiniJson.Q(kind));
        // This check is case-sensitive, so only lowercase "hosting" leaves out connection_id.
        if (kind != "hosting")
        {
            b.Append(",\"connection_id\":").Append(MiniJson.Q(connectionId));
        }
        b.Append(",\"expected_revision\":").Append(expectedRevision);
        b.Append('}');
        return Parse(Send("POST", Endpoint, b.ToString(), bearer));
    }

    /// <summary>
    /// The body is sent unchanged, so the caller must supply the whole JSON object, including its
    /// action; the adopted, ignored, orphaned and filled lists are read by Parse.
    /// </summary>
    internal static Result Offer(string bearer, string offerJson)
    {
        return Parse(Send("POST", Endpoint, offerJson, bearer));
    }

    /// <summary>
    /// Returns the members of the "fields" object without braces, and the upsert methods add them.
    /// An empty label falls back to the connection id, and a port outside 1..65535 becomes 3306.
    /// </summary>
    internal static string MySqlFields(MySql r)
    {
        var b = new StringBuilder();
        b.Append("\"label\":").Append(MiniJson.Q(string.IsNullOrEmpty(r.Label) ? r.ConnectionId : r.Label));
        b.Append(",\"host\":").Append(MiniJson.Q(r.Host));
        b.Append(",\"port\":").Append(r.Port > 0 && r.Port < 65536 ? r.Port : 3306);
        b.Append(",\"user\":").Append(MiniJson.Q(r.User));
        b.Append(",\"db_names\":[");
        bool first = true;
        if (r.DbNames != null)
        {
            foreach (string d in r.DbNames)
            {
                // Empty names are dropped before the comma logic, so ["a","","b"] becomes
                // ["a","b"] with no stray comma; a null list gives [].
                if (string.IsNullOrEmpty(d))
                {
                    continue;
                }
                if (!first) b.Append(',');
                first = false;
                b.Append(MiniJson.Q(d));
            }
        }
        b.Append("]");
        b.Append(",\"db_default\":").Append(MiniJson.Q(r.DbDefault ?? ""));
        return b.ToString();
    }

    /// <summary>
    /// Same normalisation as ParseState applies on the way in: empty protocol → "FTP", port outside
    /// 1..65535 → 21, empty root → "/".
    /// </summary>
    internal static string HostingFields(Hosting h)
    {
        var b = new StringBuilder();
        b.Append("\"protocol\":").Append(MiniJson.Q(string.IsNullOrEmpty(h.Protocol) ? "FTP" : h.Protocol));
        b.Append(",\"encryption\":").Append(MiniJson.Q(h.Encryption ?? ""));
        b.Append(",\"host\":").Append(MiniJson.Q(h.Host));
        b.Append(",\"port\":").Append(h.Port > 0 && h.Port < 65536 ? h.Port : 21);
        b.Append(",\"user\":").Append(MiniJson.Q(h.User));
        b.Append(",\"remote_root\":").Append(MiniJson.Q(string.IsNullOrEmpty(h.RemoteRoot) ? "/" : h.RemoteRoot));
        return b.ToString();
    }

    /// <summary>
    /// A null input is encoded as the empty string.
    /// </summary>
    internal static string B64(string s)
    {
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(s ?? ""));
    }

    /// <summary>
    /// A null response or a transport error gives Transport=true and Code "transport". A body that
    /// is not a JSON object counts as transport only when HttpStatus is 0; otherwise the code is
    /// ERR_BAD_RESPONSE.
    /// </summary>
    internal static Result Parse(ApiResponse r)
    {
        var res = new Result();
        if (r == null || r.TransportError)
        {
            res.Transport = true;
            res.Code = "transport";
            return res;
        }
        res.HttpStatus = r.HttpStatus;
        var root = MiniJson.ParseObject(r.RawBody ?? "");
        if (root == null)
        {
            res.Transport = r.HttpStatus == 0;
            res.Code = res.Transport ? "transport" : "ERR_BAD_RESPONSE";
            return res;
        }
        res.Code = MiniJson.Str(root, "code");
        res.Message = MiniJson.Str(root, "message");
        var data = MiniJson.Obj(root, "data");
        // Both conditions must hold: "ok" true and either no HTTP status (0) or a 2xx status. For
        // example, ok:true with status 409 is still a failure.
        bool ok = WsJson.Bool(root, "ok")
            && (r.HttpStatus == 0 || (r.HttpStatus >= 200 && r.HttpStatus < 300));
        if (!ok)
        {
            // On failure the state, when present, sits under data.state, so a caller can still
            // cache it after a refusal.
            var st = MiniJson.Obj(data, "state");
            if (st != null)
            {
                res.State = ParseState(st);
            }
            return res;
        }
        res.Ok = true;
        if (data != null)
        {
            // On success the state fields sit directly in data rather than under a "state" key.
            res.State = ParseState(data);
            var rs = MiniJson.Obj(data, "result");
            if (rs != null)
            {
                object v;
                // Checked by type so that a missing or non-boolean value leaves Verified null
                // instead of false.
                if (rs.TryGetValue("verified", out v) && v is bool)
                {
                    res.Verified = (bool)v;
                }
                res.ViaGateway = WsJson.Bool(rs, "via_gateway");
                res.Created = WsJson.Bool(rs, "created");
                res.PasswordChanged = WsJson.Bool(rs, "password_changed");
                res.ResultMessage = MiniJson.Str(rs, "message");
            }
            var off2 = MiniJson.Obj(data, "offer_result");
            if (off2 != null)
            {
                res.Adopted = WsJson.Strs(off2, "adopted");
                res.Ignored = WsJson.Strs(off2, "ignored");
                res.Orphaned = WsJson.Strs(off2, "orphaned");
                res.Filled = WsJson.Strs(off2, "filled");
                res.MigratedNow = WsJson.Bool(off2, "migrated_now");
            }
        }
        return res;
    }

    private static Who ParseWho(Dictionary<string, object> o)
    {
        var w = new Who();
        if (o != null)
        {
            w.UserId = MiniJson.Str(o, "user_id");
            w.Label = MiniJson.Str(o, "label");
        }
        return w;
    }

    /// <summary>
    /// Always returns a State, even for null input. Missing sections leave Hosting null and the
    /// lists empty, and ports and defaults are normalised like the outgoing field builders.
    /// </summary>
    internal static State ParseState(Dictionary<string, object> d)
    {
        var s = new State { FetchedUtc = DateTime.UtcNow };
        if (d == null)
        {
            return s;
        }
        s.ProjectId = MiniJson.Str(d, "project_id");
        s.SiteName = MiniJson.Str(d, "site_name");
        // The number is cast to int, so a fractional revision is truncated.
        s.Revision = (int)MiniJson.Num(d, "revision", 0);
        s.Migrated = WsJson.Bool(d, "migrated");
        s.CanEdit = WsJson.Bool(d, "can_edit");
        s.UpdatedAtUtc = MiniJson.Str(d, "updated_at_utc");
        s.UpdatedBy = ParseWho(MiniJson.Obj(d, "updated_by"));

        var prj = MiniJson.Obj(d, "project");
        if (prj != null)
        {
            s.DisplayName = MiniJson.Str(prj, "display_name");
            object v;
            if (prj.TryGetValue("gateway_consent", out v) && v is bool)
            {
                s.GatewayConsent = (bool)v;
            }
        }

        var hs = MiniJson.Obj(d, "hosting");
        if (hs != null)
        {
            s.Hosting = new Hosting
            {
                Protocol = MiniJson.Str(hs, "protocol"),
                Encryption = MiniJson.Str(hs, "encryption"),
                Host = MiniJson.Str(hs, "host"),
                Port = (int)MiniJson.Num(hs, "port", 21),
                User = MiniJson.Str(hs, "user"),
                RemoteRoot = MiniJson.Str(hs, "remote_root"),
                PasswordStored = WsJson.Bool(hs, "password_stored"),
                Revision = (int)MiniJson.Num(hs, "revision", 0),
                UpdatedAtUtc = MiniJson.Str(hs, "updated_at_utc"),
                UpdatedBy = ParseWho(MiniJson.Obj(hs, "updated_by"))
            };
            // Repairs empty or out-of-range values so that consumers such as ApplyToSite see a
            // usable protocol, root and port.
            if (s.Hosting.Protocol.Length == 0) s.Hosting.Protocol = "FTP";
            if (s.Hosting.RemoteRoot.Length == 0) s.Hosting.RemoteRoot = "/";
            if (s.Hosting.Port <= 0 || s.Hosting.Port > 65535) s.Hosting.Port = 21;
        }

        var my = MiniJson.Arr(d, "mysql");
        if (my != null)
        {
            foreach (object o in my)
            {
                var r = o as Dictionary<string, object>;
                // Non-object array items are skipped silently.
                if (r == null) continue;
                var c = new MySql
                {
                    ConnectionId = MiniJson.Str(r, "connection_id"),
                    Label = MiniJson.Str(r, "label"),
                    Host = MiniJson.Str(r, "host"),
                    Port = (int)MiniJson.Num(r, "port", 3306),
                    User = MiniJson.Str(r, "user"),
                    DbNames = WsJson.Strs(r, "db_names"),
                    DbDefault = MiniJson.Str(r, "db_default"),
                    PasswordStored = WsJson.Bool(r, "password_stored"),
                    ViaGateway = WsJson.Bool(r, "via_gateway"),
                    Revision = (int)MiniJson.Num(r, "revision", 0),
                    UpdatedAtUtc = MiniJson.Str(r, "updated_at_utc"),
                    UpdatedBy = ParseWho(MiniJson.Obj(r, "updated_by"))
                };
                // Rows without an id are dropped, so every kept row can be found by FindMySql and
                // removed by id.
                if (c.ConnectionId.Length == 0) continue;
                if (c.Port <= 0 || c.Port > 65535) c.Port = 3306;
                s.MySql.Add(c);
            }
        }

        var rem = MiniJson.Arr(d, "removed");
        if (rem != null)
        {
            foreach (object o in rem)
            {
                var r = o as Dictionary<string, object>;
                if (r == null) continue;
                // Removed entries are kept without any check on their fields.
                s.Removed.Add(new Removed
                {
                    Kind = MiniJson.Str(r, "kind"),
                    ConnectionId = MiniJson.Str(r, "connection_id"),
                    RemovedAtUtc = MiniJson.Str(r, "removed_at_utc")
                });
            }
        }

        var mig = MiniJson.Obj(d, "migration");
        if (mig != null)
        {
            s.MigrationDoneUtc = MiniJson.Str(mig, "done_at_utc");
        }
        return s;
    }
}

/// <summary>
/// What the GalsaTra server says about the connections of each project,
/// keyed by the local site name.
/// </summary>
internal static class ProjectConnectionsStore
{
    /// <summary>
    /// One lock guards both dictionaries, so Put can replace a state and clear its error in one
    /// step.
    /// </summary>
    private static readonly object _l = new object();
    /// <summary>
    /// Site names are compared ignoring case, so "Blog" and "blog" share one entry.
    /// </summary>
    private static readonly Dictionary<string, ProjectConnectionsClient.State> _s =
        new Dictionary<string, ProjectConnectionsClient.State>(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, string> _err =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    internal static void Put(string site, ProjectConnectionsClient.State st)
    {
        if (string.IsNullOrEmpty(site) || st == null)
        {
            return;
        }
        lock (_l)
        {
            _s[site] = st;
            // A fresh state wipes the last error for that site, so LastError only reports failures
            // since the last good read.
            _err.Remove(site);
        }
    }

    internal static ProjectConnectionsClient.State Get(string site)
    {
        if (string.IsNullOrEmpty(site))
        {
            return null;
        }
        lock (_l)
        {
            ProjectConnectionsClient.State st;
            return _s.TryGetValue(site, out st) ? st : null;
        }
    }

    internal static void MarkError(string site, string code)
    {
        if (string.IsNullOrEmpty(site))
        {
            return;
        }
        lock (_l)
        {
            // The cached state is kept, so a site can hold both a state and an error.
            // EditBlockedReason gives "transport" priority over the cached state.
            _err[site] = code ?? "";
        }
    }

    internal static string LastError(string site)
    {
        if (string.IsNullOrEmpty(site))
        {
            return "";
        }
        lock (_l)
        {
            string e;
            return _err.TryGetValue(site, out e) ? e : "";
        }
    }

    internal static void Clear()
    {
        lock (_l)
        {
            _s.Clear();
            _err.Clear();
        }
    }

    internal static int Count
    {
        get { lock (_l) { return _s.Count; } }
    }

    /// <summary>
    /// Null when the connections of the project may be edited here; a
    /// reason explaining it otherwise.
    /// </summary>
    internal static string EditBlockedReason(string site)
    {
        // Get and LastError each take the lock separately. Example: err "transport" blocks editing
        // even with a cached state; no state plus any other non-empty error gives the offline
        // text; no state and no error gives the "not read yet" text.
        var st = Get(site);
        string err = LastError(site);
        if (err == "transport")
        {
            return "Offline: the connections of this project are kept on the" +
                " GalsaTra server, and changing them needs the server. Nothing" +
                " was changed: try again when GalsaTra is online.";
        }
        if (st == null)
        {
            if (err != "")
            {
                return "Offline: the connections of this project are kept on the" +
                    " GalsaTra server, and changing them needs the server. Nothing" +
                    " was changed: try again when GalsaTra is online.";
            }
            return "GalsaTra has not read the connections of this project from" +
                " the server yet. Nothing was changed: try again in a moment.";
        }
        // CanEdit comes straight from the server's can_edit flag in the cached state.
        if (!st.CanEdit)
        {
            return "Only the project owner can see and change the connections" +
                " of this project.";
        }
        return null;
    }

    /// <summary>
    /// Marks a MySQL connection whose password is stored on the server.
    /// </summary>
    internal const string StoredMarker = "project-vault";

    /// <summary>
    /// Overlays the server state onto the site: hosting and MySQL
    /// connections come from the server.
    /// </summary>
    internal static void ApplyToSite(SC sc, ProjectConnectionsClient.State st)
    {
        // Hosting values are overwritten only when the server sent a hosting object. Encryption is
        // copied only when non-empty, so an empty value keeps the site's current one.
        if (sc == null || st == null)
        {
            return;
        }
        if (st.Hosting != null)
        {
            var h = st.Hosting;
            sc.Pr = string.IsNullOrEmpty(h.Protocol) ? "FTP" : h.Protocol;
            if (!string.IsNullOrEmpty(h.Encryption))
            {
                sc.En = h.Encryption;
            }
            sc.Ho = h.Host ?? "";
            sc.Po = h.Port;
            sc.Us = h.User ?? "";
            sc.Ro = string.IsNullOrEmpty(h.RemoteRoot) ? "/" : h.RemoteRoot;
            // The server decides where the password comes from.
            if (h.PasswordStored)
            {
                // A "revoked" status is left alone even when the server holds a password.
                if (sc.CredentialStatus != "revoked")
                {
                    sc.CredentialStatus = "ServerManaged";
                }
            }
            else if (string.IsNullOrEmpty(sc.PaEnc) && string.IsNullOrEmpty(sc.Pa))
            {
                sc.CredentialStatus = "";
                sc.CredentialId = "";
            }
        }
        else if (st.Migrated)
        {
            // A migrated project without hosting on the server keeps none locally.
            sc.Ho = "";
            sc.Us = "";
        }

        // Only the first row whose id is "primary" (ignoring case) fills the single set of My*
        // fields, and every other row, including any later "primary", goes into the list.
        var list = new List<MyConn>();
        MyConn primary = null;
        foreach (var row in st.MySql)
        {
            var c = new MyConn { Label = row.ConnectionId, OrigLabel = row.ConnectionId };
            c.Ho = row.Host ?? "";
            c.Po = row.Port;
            c.Us = row.User ?? "";
            // Database names are flattened with commas, so ["a","b"] becomes "a,b"; a null list
            // becomes "".
            c.Db = string.Join(",", row.DbNames ?? new List<string>());
            c.DbDef = row.DbDefault ?? "";
            // StoredMarker stands in for the credential id when the server holds the password, and
            // otherwise the id is empty.
            c.CredId = row.PasswordStored ? StoredMarker : "";
            c.SavedBy = row.UpdatedBy == null ? "" : (row.UpdatedBy.Label ?? "");
            c.SavedAtUtc = row.UpdatedAtUtc ?? "";
            if (string.Equals(row.ConnectionId, "primary", StringComparison.OrdinalIgnoreCase)
                && primary == null)
            {
                primary = c;
            }
            else
            {
                list.Add(c);
            }
        }
        // The local MySQL password fields are always emptied, so after this call the primary
        // connection's password cannot come from the site.
        sc.MyPa = "";
        sc.MyPaEnc = "";
        if (primary != null)
        {
            sc.MyHo = primary.Ho;
            sc.MyPo = primary.Po;
            sc.MyUs = primary.Us;
            sc.MyDb = primary.Db;
            sc.MyDbDef = primary.DbDef;
            sc.MyCredId = primary.CredId;
            sc.MySavedBy = primary.SavedBy;
            sc.MySavedAtUtc = primary.SavedAtUtc ?? "";
        }
        else
        {
            // Without a primary row the single fields are reset to empty values and port 3306, so
            // a primary removed on the server also disappears here.
            sc.MyHo = "";
            sc.MyPo = 3306;
            sc.MyUs = "";
            sc.MyDb = "";
            sc.MyDbDef = "";
            sc.MyCredId = "";
            sc.MySavedBy = "";
            sc.MySavedAtUtc = "";
        }
        sc.MyConns = list;
        // On when the server listed at least one MySQL connection, primary or not.
        sc.MyOn = primary != null || list.Count > 0;
        sc.MyGwConsent = st.GatewayConsent.HasValue && st.GatewayConsent.Value;
        // Set on every applied state, including one with no hosting and no MySQL rows.
        sc.ConnectionsFromServer = true;
    }
}
