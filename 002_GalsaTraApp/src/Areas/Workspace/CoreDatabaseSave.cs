/*
  Area/Workspace — the MySQL connections editor Save, on the portable core.
*/

using System;
using System.Collections.Generic;
using System.Text;

namespace GalsaTra.App.Areas.Workspace
{
    /// <summary>
    /// Static helpers that turn one editor change into ordered upsert and remove calls against the
    /// server's connection list, pinned to a revision, plus a pass-through for the device's own
    /// database jobs.
    /// </summary>
    internal static class CoreDatabaseSave
    {
        /// <summary>
        /// UpsertMySql posts its JSON body to this path.
        /// </summary>
        internal const string Endpoint = "/projects/connections.php";
        /// <summary>
        /// A Result whose Code equals this value reports Conflict, which stops ApplyConnOps at that
        /// operation.
        /// </summary>
        internal const string ErrChanged = "ERR_CONNECTIONS_CHANGED";
        internal const string CannotEdit =
            "Only the project owner can see and change the connections of this project.";

        /// <summary>
        /// One connection as sent in an upsert; MysqlOpsFor fills it from a MyConn, trimming Host
        /// and User and splitting the comma list into DbNames.
        /// </summary>
        internal sealed class MySqlRow
        {
            public string ConnectionId = "";
            public string Label = "";
            public string Host = "";
            public int Port = 3306;
            public string User = "";
            public List<string> DbNames = new List<string>();
            public string DbDefault = "";
        }

        /// <summary>
        /// One step of the save: with Remove true only Row.ConnectionId is sent; otherwise Row is
        /// upserted, and Password, when not null, is sent base64-encoded.
        /// </summary>
        internal sealed class ConnOp
        {
            public bool Remove;
            public MySqlRow Row = new MySqlRow();
            public string Password;
        }

        /// <summary>
        /// Summary of a run of operations: Done counts accepted operations, and Ok holds only when
        /// all of them were accepted. StateStale means an answer reported state that could not be
        /// adopted, so State may lag the server.
        /// </summary>
        internal sealed class ConnOpsOutcome
        {
            public bool Ok;
            public bool Conflict;
            public bool Offline;
            public int Done;
            public CoreSeamBridge.Workspace.Connections State;
            public bool StateStale;
            public string Error = "";
            public List<string> NotVerified = new List<string>();
            public List<string> ViaGateway = new List<string>();
            public List<string> Saved = new List<string>();
        }

        /// <summary>
        /// One server answer, parsed by Parse or built by FromCore. HasState with Revision means
        /// the server reported its current revision, even on an error; Core is set only by
        /// FromCore.
        /// </summary>
        internal sealed class Result
        {
            public bool Ok;
            public string Code = "";
            public string Message = "";
            public string ResultMessage = "";
            public bool Transport;
            public int HttpStatus;
            public bool HasState;
            public int Revision;
            /// <summary>
            /// Null when the answer had no boolean "verified"; false puts the connection into
            /// NotVerified.
            /// </summary>
            public bool? Verified;
            public bool ViaGateway;
            public bool Created;
            public bool PasswordChanged;
            public CoreSeamBridge.Workspace.Connections Core;

            public bool Conflict { get { return Code == ErrChanged; } }

            /// <summary>
            /// Prefers the text of the bridge answer when one is held, so removals are described by
            /// the bridge and upserts by Described.
            /// </summary>
            public string Describe()
            {
                if (Core != null) return Core.Describe();
                return Described();
            }

            private string Described()
            {
                // Checks run in order: offline, conflict, known codes, the server's own message,
                // then the HTTP status as a last resort; e.g. status 400 with empty Code and
                // Message gives "(HTTP 400).".
                if (Transport)
                    return "Offline: the connections of this project are kept on the GalsaTra server, and changing them "
                        + "needs the server. Nothing was changed: try again when GalsaTra is online.";
                if (Conflict)
                    return "Someone else changed the connections of this project in the meantime. GalsaTra reloaded them "
                        + "from the server: check the list and make your change again.";
                if (Code == "ERR_CAPABILITY" || Code == "ERR_CONNECTIONS_OWNER_ONLY") return CannotEdit;
                if (Code == "ERR_UNAUTHORIZED" || Code == "ERR_SESSION_EXPIRED")
                    return "Your GalsaTra session has expired: sign in again.";
                if (Code == "ERR_NOT_FOUND")
                    return "The GalsaTra server does not list this project for your account.";
                if (Code == "ERR_PASSWORD_REQUIRED") return "The password is required for a new connection.";
                if (!string.IsNullOrEmpty(Message)) return Message;
                return "The GalsaTra server refused the change (HTTP " + HttpStatus
                    + (Code.Length > 0 ? ", " + Code : "") + ").";
            }
        }

        internal sealed class BatchResult
        {
            public bool Ok;
            public int HttpStatus;
            public string Error = "";
            public string RawData = "";
            public string TransportKind = "";
        }

        /// <summary>
        /// Runs one editor change end to end: snapshot, block check, diff, sequential send,
        /// adoption of the returned state, and the outcome the UI shows. An exception from
        /// ApplyConnOps becomes an outcome carrying only its message.
        /// </summary>
        internal static DbSaveOutcome Save(string project, DatabaseChange change, string bearer,
            Action<string> status)
        {
            // Status reporting is best effort: a null callback or text is skipped, and an
            // exception from the callback is swallowed so it cannot break the save.
            Action<string> say = delegate(string s)
            {
                if (status != null && s != null)
                    try { status(s); } catch { }
            };
            DbSaveOutcome o = new DbSaveOutcome();
            string proj = project ?? "";
            SC site = SiteOf(proj);
            if (site == null || change == null)
            {
                o.Error = "This project is not on this PC.";
                return o;
            }

            // The edit is computed against one snapshot of the site's MySQL connections, taken under the lock.
            List<MyConn> prior;
            List<MyConn> working;
            // Two separate lists are built because Apply mutates working, while prior must stay as
            // read so MysqlOpsFor can see what changed.
            lock (CoreBoot.ConfigLock)
            {
                prior = MysqlAllConns(site);
                working = MysqlAllConns(site);
            }

            // The block check comes before any diffing, and a blocked save still returns the
            // current databases so the editor can redraw.
            string block = CoreSeamBridge.Workspace.ConnectionsEditBlockedReason(proj);
            if (block != null)
            {
                o.Blocked = block;
                o.Databases = DatabasesOf(proj);
                return o;
            }

            Apply(working, change);
            List<ConnOp> ops = MysqlOpsFor(prior, working);
            // An edit that leaves every field as stored produces no operations and no server call.
            if (ops.Count == 0)
            {
                o.NothingToDo = true;
                o.Databases = DatabasesOf(proj);
                return o;
            }

            // The edit is made against one revision of the connections; every operation pins it, and each
            // answer adopts the new revision (and the state that comes back with it).
            int revision = CoreSeamBridge.Workspace.StoredConnectionsRevision(proj);
            // Logging failures are swallowed so they can never stop a save.
            try { AppLog.Config("SAVE_MYSQL_NOW project=" + proj + " ops=" + ops.Count + " revision="
                + revision + " (avalonia)"); } catch { }
            say("Saving the database change on the GalsaTra server...");

            ConnOpsOutcome r;
            try
            {
                r = ApplyConnOps(bearer, proj, ops, revision);
            }
            catch (Exception ex)
            {
                r = new ConnOpsOutcome { Error = ex.Message };
            }
            // Only a fresh state is written back; when StateStale survives the refetch in
            // ApplyConnOps, the local copy is left alone.
            if (r.State != null && !r.StateStale)
            {
                ApplyConnectionsState(proj, r.State);
                SC s2 = SiteOf(proj);
                if (s2 != null)
                {
                    try { o.Hosting = CoreWorkspaceService.HostingOf(proj, s2, r.State); }
                    catch { o.Hosting = null; }
                }
            }
            else if (r.Offline)
            {
                // Offline without state marks the stored connections with a transport error
                // instead of changing them.
                CoreSeamBridge.Workspace.ConnectionsMarkError(proj, "transport");
            }
            o.Ok = r.Ok;
            o.Conflict = r.Conflict;
            o.Offline = r.Offline;
            o.Error = r.Error ?? "";
            o.Saved = r.Saved;
            o.NotVerified = r.NotVerified;
            o.ViaGateway = r.ViaGateway;
            // Null here tells the caller the shown list may not match the server.
            o.Databases = r.StateStale ? null : DatabasesOf(proj);
            try { AppLog.Config("SAVE_MYSQL_NOW_DONE project=" + proj + " ok=" + r.Ok + " done=" + r.Done
                + " conflict=" + r.Conflict + " offline=" + r.Offline + " (avalonia)"); } catch { }
            return o;
        }

        // ------------------------------------------------------------- project + list

        private static SC SiteOf(string project)
        {
            // Returns null when there is no config, no site table or no project name; the lookup
            // itself runs under ConfigLock.
            AC cfg = CoreBoot.Config;
            if (cfg == null || cfg.Sites == null || string.IsNullOrEmpty(project)) return null;
            lock (CoreBoot.ConfigLock)
            {
                SC s;
                return cfg.Sites.TryGetValue(project, out s) ? s : null;
            }
        }

        private static List<DatabaseInfo> DatabasesOf(string project)
        {
            // The site may be null when the project is gone; it is passed on as is.
            SC s = SiteOf(project);
            lock (CoreBoot.ConfigLock)
            {
                return CoreWorkspaceExtracts.Databases(s);
            }
        }

        // Adopt the account state that came back with an answer, also on the site the UI shows.
        private static void ApplyConnectionsState(string site, CoreSeamBridge.Workspace.Connections c)
        {
            // Answers without state are ignored; the bridge copy is stored first, and the site is
            // changed only when it still exists.
            if (string.IsNullOrEmpty(site) || c == null || !c.HasState) return;
            CoreSeamBridge.Workspace.ConnectionsPut(site, c);
            SC s = SiteOf(site);
            if (s == null) return;
            lock (CoreBoot.ConfigLock)
            {
                CoreSeamBridge.Workspace.ConnectionsApplyToSite(s, c);
            }
        }

        // ------------------------------------------------------------- the operations

        internal static void Apply(List<MyConn> working, DatabaseChange ch)
        {
            // A row is matched by OrigLabel, or by Name when OrigLabel is empty, against each
            // connection's OrigLabel or Label, ignoring case; the first match wins.
            DatabaseInfo row = ch.Row ?? new DatabaseInfo();
            string id = string.IsNullOrEmpty(row.OrigLabel) ? (row.Name ?? "") : row.OrigLabel;
            MyConn found = null;
            foreach (MyConn c in working)
                if (c != null && string.Equals(!string.IsNullOrEmpty(c.OrigLabel) ? c.OrigLabel : c.Label,
                    id, StringComparison.OrdinalIgnoreCase)) { found = c; break; }
            switch (ch.Kind)
            {
                case DbChangeKind.Add:
                    // An added row gets an empty OrigLabel, which MysqlOpsFor treats as a fresh
                    // connection, and a port of zero or below falls back to 3306.
                    working.Add(new MyConn { Label = row.Name ?? "", OrigLabel = "", CredId = "",
                        Ho = row.Host ?? "", Po = row.Port > 0 ? row.Port : 3306, Us = row.User ?? "",
                        Pa = ch.Password ?? "", Db = row.Db ?? "", DbDef = row.DbDef ?? "" });
                    break;
                case DbChangeKind.Edit:
                    // An edit of a row not in the list adds it with row.OrigLabel; when that is
                    // non-empty the diff finds no prior match and still sends an upsert.
                    if (found == null)
                    {
                        found = new MyConn {
                            Label = row.Name ?? "", OrigLabel = row.OrigLabel ?? "", Db = row.Db ?? "",
                            DbDef = row.DbDef ?? "" };
                        working.Add(found);
                    }
                    found.Ho = row.Host ?? "";
                    // A port of zero or below falls back to 3306.
                    found.Po = row.Port > 0 ? row.Port : 3306;
                    found.Us = row.User ?? "";
                    found.Db = row.Db ?? "";
                    found.DbDef = row.DbDef ?? "";
                    // An empty password keeps whatever Pa held, so editing other fields neither
                    // resends nor clears it.
                    if (!string.IsNullOrEmpty(ch.Password)) found.Pa = ch.Password;
                    // ForceRestore only turns on here; once set, MysqlOpsFor sends the row even
                    // when nothing else differs.
                    found.ForceRestore = found.ForceRestore || ch.ForceRestore;
                    break;
                case DbChangeKind.Remove:
                    // Removing a row that was not found does nothing.
                    if (found != null) working.Remove(found);
                    break;
            }
        }

        /// <summary>
        /// Flattens the site into one list: a "primary" entry from the site's own My* fields, then
        /// each extra connection. The entries are new objects, so changing them leaves the site
        /// untouched; Pa is never filled in, so only a password set by Apply reaches the diff.
        /// </summary>
        internal static List<MyConn> MysqlAllConns(SC s)
        {
            List<MyConn> list = new List<MyConn>();
            if (s == null) return list;
            // The primary entry exists only when at least one of MyHo, MyUs or MyPaEnc is
            // non-empty.
            if (!string.IsNullOrEmpty(s.MyHo) || !string.IsNullOrEmpty(s.MyUs)
                || !string.IsNullOrEmpty(s.MyPaEnc))
                list.Add(new MyConn { Label = "primary", OrigLabel = "primary", Ho = s.MyHo ?? "",
                    Po = s.MyPo > 0 ? s.MyPo : 3306, Us = s.MyUs ?? "", PaEnc = s.MyPaEnc ?? "",
                    Db = s.MyDb ?? "", DbDef = s.MyDbDef ?? "", CredId = s.MyCredId ?? "",
                    SavedBy = s.MySavedBy ?? "", SavedAtUtc = s.MySavedAtUtc ?? "" });
            if (s.MyConns != null)
                foreach (MyConn c in s.MyConns)
                {
                    // Extras with no label, or labelled "primary" in any case, are skipped, so the
                    // primary entry can only come from the site fields.
                    if (c == null || string.IsNullOrEmpty(c.Label)
                        || string.Equals(c.Label, "primary", StringComparison.OrdinalIgnoreCase)) continue;
                    bool dup = false;
                    foreach (MyConn e in list)
                        if (string.Equals(e.Label, c.Label, StringComparison.OrdinalIgnoreCase))
                        { dup = true; break; }
                    // Labels are compared ignoring case and the first one wins; e.g. "Shop" then
                    // "shop" keeps only "Shop".
                    if (!dup)
                        list.Add(new MyConn { Label = c.Label, OrigLabel = c.Label, Ho = c.Ho ?? "",
                            Po = c.Po > 0 ? c.Po : 3306, Us = c.Us ?? "", PaEnc = c.PaEnc ?? "",
                            Db = c.Db ?? "", DbDef = c.DbDef ?? "", CredId = c.CredId ?? "",
                            SavedBy = c.SavedBy ?? "", SavedAtUtc = c.SavedAtUtc ?? "" });
                }
            return list;
        }

        private static bool SameDbList(string a, string b)
        {
            // Spaces are dropped and case ignored, so "shop, logs" and "SHOP,logs" count as the
            // same list; order still matters.
            return string.Equals((a ?? "").Replace(" ", ""), (b ?? "").Replace(" ", ""),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Diffs working against prior into operations: upserts for new or changed rows in working
        /// order, then removals for prior ids no longer present. Rows are keyed by OrigLabel, or
        /// for fresh rows by SanitizeId of Label, falling back to Us.
        /// </summary>
        internal static List<ConnOp> MysqlOpsFor(List<MyConn> prior, List<MyConn> working)
        {
            List<ConnOp> ops = new List<ConnOp>();
            prior = prior ?? new List<MyConn>();
            working = working ?? new List<MyConn>();
            // Every id seen in working, changed or not; a prior id missing here is removed.
            List<string> horaded = new List<string>();
            foreach (MyConn cur in working)
            {
                if (cur == null) continue;
                // A row with neither Ho nor Us set gets no id here, so clearing both on an
                // existing row turns it into a removal.
                if (string.IsNullOrEmpty(cur.Ho) && string.IsNullOrEmpty(cur.Us)) continue; // empty row
                bool fresh = string.IsNullOrEmpty(cur.OrigLabel);
                string id = fresh ? DatabaseRules.SanitizeId(!string.IsNullOrEmpty(cur.Label) ? cur.Label : cur.Us)
                    : cur.OrigLabel;
                // A fresh row whose SanitizeId result is empty is dropped without an operation.
                if (string.IsNullOrEmpty(id)) continue;
                horaded.Add(id);
                MyConn oldC = null;
                if (!fresh)
                    foreach (MyConn c0 in prior)
                        if (c0 != null && string.Equals(!string.IsNullOrEmpty(c0.OrigLabel) ? c0.OrigLabel : c0.Label,
                            id, StringComparison.OrdinalIgnoreCase)) { oldC = c0; break; }
                string pw = string.IsNullOrEmpty(cur.Pa) ? null : cur.Pa;
                // A non-empty password, ForceRestore or no prior match always sends; otherwise Ho
                // is compared ignoring case, Us and DbDef exactly, Po with 0 read as 3306, and Db
                // through SameDbList. E.g. Po 0 before and 3306 now is no change.
                bool changed = fresh || oldC == null || pw != null || cur.ForceRestore
                    || !string.Equals(oldC.Ho ?? "", cur.Ho ?? "", StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(oldC.Us ?? "", cur.Us ?? "", StringComparison.Ordinal)
                    || (oldC.Po > 0 ? oldC.Po : 3306) != (cur.Po > 0 ? cur.Po : 3306)
                    || !SameDbList(oldC.Db, cur.Db)
                    || !string.Equals(oldC.DbDef ?? "", cur.DbDef ?? "", StringComparison.Ordinal);
                if (!changed) continue;
                ConnOp op = new ConnOp { Password = pw };
                op.Row.ConnectionId = id;
                // The id doubles as the label; MySqlFields would fall back to it anyway.
                op.Row.Label = id;
                op.Row.Host = (cur.Ho ?? "").Trim();
                op.Row.User = (cur.Us ?? "").Trim();
                op.Row.Port = cur.Po > 0 ? cur.Po : 3306;
                op.Row.DbDefault = cur.DbDef ?? "";
                // Db is a comma list; blank entries are dropped, so "shop, ,logs" sends
                // ["shop","logs"].
                foreach (string dbx in (cur.Db ?? "").Split(','))
                    if (dbx.Trim().Length > 0) op.Row.DbNames.Add(dbx.Trim());
                ops.Add(op);
            }
            List<ConnOp> removes = new List<ConnOp>();
            foreach (MyConn old in prior)
            {
                if (old == null) continue;
                string id = !string.IsNullOrEmpty(old.OrigLabel) ? old.OrigLabel : old.Label;
                if (string.IsNullOrEmpty(id)) continue;
                bool kept = false;
                foreach (string h in horaded)
                    if (string.Equals(h, id, StringComparison.OrdinalIgnoreCase)) { kept = true; break; }
                if (kept) continue;
                // A removal carries only the id; the other Row fields keep their defaults.
                ConnOp op = new ConnOp { Remove = true };
                op.Row.ConnectionId = id;
                // The removals go out behind the upserts, the primary one last.
                if (string.Equals(id, "primary", StringComparison.OrdinalIgnoreCase)) removes.Add(op);
                else removes.Insert(0, op);
            }
            // E.g. prior [primary, a, b] with all three gone yields removes [b, a, primary], since
            // each non-primary one is inserted at the front.
            ops.AddRange(removes);
            return ops;
        }

        /// <summary>
        /// Sends the operations one at a time, each pinned to the latest known revision; any
        /// failure stops the run, so later operations are never sent. An empty list gives Ok with
        /// no calls.
        /// </summary>
        internal static ConnOpsOutcome ApplyConnOps(string bearer, string project,
            List<ConnOp> ops, int revision)
        {
            ConnOpsOutcome o = new ConnOpsOutcome();
            // rev moves forward with each accepted answer that reports state, so the next
            // operation pins the revision the server just produced.
            int rev = revision;
            foreach (ConnOp op in ops)
            {
                Result r;
                try
                {
                    r = op.Remove ? FromCore(CoreSeamBridge.Workspace.RemoveConnection(bearer, project,
                            "mysql", op.Row.ConnectionId, rev))
                        : UpsertMySql(bearer, project, op.Row, op.Password, rev);
                }
                catch (Exception ex)
                {
                    // A thrown call becomes ERR_CLIENT, which falls through to the general error
                    // path below.
                    r = new Result { Code = "ERR_CLIENT", Message = ex.Message };
                }
                if (r.Ok)
                {
                    o.Done++;
                    if (r.HasState)
                    {
                        Adopt(o, r);
                        rev = r.Revision;
                    }
                    if (!op.Remove)
                    {
                        // Saved and NotVerified use the text from SavedWhat, while ViaGateway
                        // lists the bare connection id.
                        string what = DatabaseRules.SavedWhat(op.Row.ConnectionId, op.Row.User, op.Row.Host);
                        o.Saved.Add(what);
                        if (r.Verified.HasValue && !r.Verified.Value)
                            o.NotVerified.Add(what + (string.IsNullOrEmpty(r.ResultMessage) ? ""
                                : ": " + r.ResultMessage));
                        if (r.ViaGateway) o.ViaGateway.Add(op.Row.ConnectionId);
                    }
                    continue;
                }
                if (r.Conflict)
                {
                    o.Conflict = true;
                    // A conflict that carries state adopts it; either way the run stops.
                    if (!r.HasState) break;
                    Adopt(o, r);
                    break; // the rest would pin the now stale revision
                }
                // Offline stops without touching Error or State.
                if (r.Transport) { o.Offline = true; break; }
                o.Error = r.Describe();
                if (!r.HasState) break;
                Adopt(o, r);
                break;
            }
            // E.g. three operations with the second refused give Done 1 and Ok false.
            o.Ok = o.Done == ops.Count;
            bool have = o.State != null || o.StateStale;
            // The single refetch runs on a refusal or client error, on a conflict when nothing set
            // State or StateStale, or whenever state is stale, even after full success; it is
            // skipped when offline and not stale. A failed refetch leaves the outcome as it was.
            if ((!o.Ok && !o.Offline && (!have || !o.Conflict)) || o.StateStale)
            {
                // the server rejected something or an answer came back without its state: fetch the account
                // state once
                try
                {
                    CoreSeamBridge.Workspace.Connections c = CoreSeamBridge.Workspace.GetConnections(bearer, project);
                    if (c != null && c.Ok && c.HasState)
                    {
                        o.State = c;
                        o.StateStale = false;
                    }
                }
                catch { }
            }
            return o;
        }

        /// <summary>
        /// Parse never sets Core, so an upsert answer with state always marks StateStale here and
        /// the refetch in ApplyConnOps supplies the state; bridge answers from removals are adopted
        /// directly.
        /// </summary>
        private static void Adopt(ConnOpsOutcome o, Result r)
        {
            if (r.Core != null)
            {
                o.State = r.Core;
                o.StateStale = false;
            }
            else o.StateStale = true;
        }

        private static Result FromCore(CoreSeamBridge.Workspace.Connections c)
        {
            // A missing bridge answer is treated as a client error, not as offline.
            if (c == null) return new Result { Code = "ERR_CLIENT", Message = "no answer" };
            return new Result { Ok = c.Ok, Transport = c.Transport, Code = c.Code ?? "", HasState = c.HasState,
                Revision = c.Revision, Core = c };
        }

        private static ApiResponse Send(string method, string path, string body, string bearer)
        {
            // Every call goes through PostJson with a 60000 ms timeout.
            return RemoteApi.PostJson(path, body, bearer, 60000);
        }

        // ---------------------------------------------------------------- wire

        internal static Result UpsertMySql(string bearer, string project, MySqlRow row, string password,
            int expectedRevision)
        {
            // Builds the body by hand, quoting each string with Json.Q: action, project, kind,
            // connection_id, fields, the optional password_b64, then expected_revision.
            StringBuilder b = new StringBuilder();
            b.Append("{\"action\":\"upsert\",\"project\":").Append(CoreSeamBridge.Json.Q(project))
             .Append(",\"kind\":\"mysql\",\"connection_id\":").Append(CoreSeamBridge.Json.Q(row.ConnectionId));
            b.Append(",\"fields\":{").Append(MySqlFields(row)).Append('}');
            // A null password leaves the key out entirely; a non-null one is sent encoded.
            if (password != null) b.Append(",\"password_b64\":").Append(CoreSeamBridge.Json.Q(B64(password)));
            b.Append(",\"expected_revision\":").Append(expectedRevision).Append('}');
            return Parse(Send("POST", Endpoint, b.ToString(), bearer));
        }

        internal static string MySqlFields(MySqlRow r)
        {
            StringBuilder b = new StringBuilder();
            // An empty Label falls back to ConnectionId.
            b.Append("\"label\":").Append(CoreSeamBridge.Json.Q(
                string.IsNullOrEmpty(r.Label) ? r.ConnectionId : r.Label));
            // A port outside 1 to 65535 is sent as 3306.
            b.Append(",\"host\":").Append(CoreSeamBridge.Json.Q(r.Host))
             .Append(",\"port\":").Append(r.Port > 0 && r.Port < 65536 ? r.Port : 3306)
             .Append(",\"user\":").Append(CoreSeamBridge.Json.Q(r.User));
            b.Append(",\"db_names\":[");
            bool first = true;
            // Empty or null names are skipped and commas go only between kept ones, e.g.
            // ["shop","","logs"] is written as ["shop","logs"].
            if (r.DbNames != null)
                foreach (string d in r.DbNames)
                    if (!string.IsNullOrEmpty(d))
                    { if (!first) b.Append(','); first = false; b.Append(CoreSeamBridge.Json.Q(d)); }
            b.Append("],\"db_default\":").Append(CoreSeamBridge.Json.Q(r.DbDefault ?? ""));
            return b.ToString();
        }

        internal static string B64(string s)
        {
            // Null is encoded as empty text; the UTF-8 bytes are encoded, so non-ASCII passwords
            // survive the JSON body.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(s ?? ""));
        }

        /// <summary>
        /// Maps a raw answer onto Result. Ok needs both "ok" true in the body and a 2xx status,
        /// with status 0 also accepted.
        /// </summary>
        internal static Result Parse(ApiResponse r)
        {
            Result o = new Result();
            // A missing answer or a transport error counts as offline, with Code "transport".
            if (r == null || r.TransportError) { o.Transport = true; o.Code = "transport"; return o; } // offline
            o.HttpStatus = r.HttpStatus;
            Dictionary<string, object> env = CoreSeamBridge.Json.ParseObject(r.RawBody ?? "");
            // A body that is not a JSON object counts as offline only when no HTTP status came
            // back; with a status it is ERR_BAD_RESPONSE.
            if (env == null) { o.Transport = r.HttpStatus == 0; o.Code = o.Transport ? "transport" : "ERR_BAD_RESPONSE"; return o; }
            o.Code = CoreSeamBridge.Json.Str(env, "code");
            o.Message = CoreSeamBridge.Json.Str(env, "message");
            Dictionary<string, object> data = CoreSeamBridge.Json.Obj(env, "data");
            bool ok = CoreSeamBridge.Json.Bool(env, "ok");
            bool httpOk = r.HttpStatus == 0 || (r.HttpStatus >= 200 && r.HttpStatus < 300);
            if (!ok || !httpOk)
            {
                // an error may carry the account state: its revision is kept
                Dictionary<string, object> errSt = CoreSeamBridge.Json.Obj(data, "state");
                if (errSt != null)
                {
                    o.HasState = true;
                    // Revision defaults to 0 when missing, and HasState lets ApplyConnOps adopt it
                    // even though Ok stays false.
                    o.Revision = (int)CoreSeamBridge.Json.Num(errSt, "revision", 0);
                }
                return o;
            }
            o.Ok = true;
            // On success any data object counts as state, with revision 0 when absent.
            if (data != null)
            {
                o.HasState = true;
                o.Revision = (int)CoreSeamBridge.Json.Num(data, "revision", 0);
                Dictionary<string, object> res = CoreSeamBridge.Json.Obj(data, "result");
                if (res != null)
                {
                    object v;
                    // Verified stays null unless the value is a real boolean.
                    if (res.TryGetValue("verified", out v) && v is bool) o.Verified = (bool)v;
                    o.ViaGateway = CoreSeamBridge.Json.Bool(res, "via_gateway");
                    o.Created = CoreSeamBridge.Json.Bool(res, "created");
                    o.PasswordChanged = CoreSeamBridge.Json.Bool(res, "password_changed");
                    o.ResultMessage = CoreSeamBridge.Json.Str(res, "message");
                }
            }
            return o;
        }

        // ------------------------------------------- db-exec (the device's own MySQL work)

        internal static BatchResult DbExec(string bearer, string bodyJson)
        {
            BatchResult o = new BatchResult();
            // A missing token or body fails with "missing_inputs" without a call.
            if (string.IsNullOrEmpty(bearer) || string.IsNullOrEmpty(bodyJson))
            {
                o.Error = "missing_inputs";
                return o;
            }
            // Exceptions are caught below and reported as "ex:" plus the message, so callers
            // always get a BatchResult.
            try
            {
                ApiResponse r = RemoteApi.PostJson("/agent/db-exec.php", bodyJson, bearer, 60000);
                if (r == null || r.TransportError)
                {
                    o.HttpStatus = r != null ? r.HttpStatus : 0;
                    o.RawData = r != null && r.RawBody != null ? r.RawBody : "";
                    // On a transport failure the error is a code found in any body, else
                    // "transport"; TransportKind falls back to "unknown".
                    o.TransportKind = r != null && !string.IsNullOrEmpty(r.TransportKind) ? r.TransportKind : "unknown";
                    string code = ExtractStr(o.RawData, "code");
                    o.Error = !string.IsNullOrEmpty(code) ? code : "transport";
                    return o;
                }
                o.HttpStatus = r.HttpStatus;
                string raw = r.RawBody ?? "";
                o.RawData = raw;
                // Success needs a 2xx status and the exact text "ok":true, with no space, anywhere
                // in the body; otherwise the error is the body's code or "http_" plus the status,
                // e.g. "http_502".
                if (r.HttpStatus < 200 || r.HttpStatus >= 300
                    || raw.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0)
                {
                    string code = ExtractStr(raw, "code");
                    o.Error = string.IsNullOrEmpty(code) ? "http_" + r.HttpStatus : code;
                    return o;
                }
                o.Ok = true;
            }
            catch (Exception ex) { o.Error = "ex:" + ex.Message; }
            return o;
        }

        /// <summary>
        /// Reads the first string value for key by plain text search, without parsing JSON; it
        /// matches only "key":" with no space after the colon and returns an empty string when
        /// absent.
        /// </summary>
        private static string ExtractStr(string json, string key)
        {
            string needle = "\"" + key + "\":\"";
            int i = json.IndexOf(needle, StringComparison.Ordinal);
            if (i < 0) return "";
            int start = i + needle.Length;
            StringBuilder sb = new StringBuilder();
            for (int k = start; k < json.Length; k++)
            {
                char c = json[k];
                // A backslash copies the next character as is, so \" becomes " but \n becomes n;
                // an unclosed string returns everything to the end.
                if (c == '\\' && k + 1 < json.Length) { sb.Append(json[k + 1]); k++; continue; }
                if (c == '"') break;
                sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
