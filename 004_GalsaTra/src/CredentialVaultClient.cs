/*
 * Sends credential uploads, connection tests, revocations, status probes and a code-gated password
 * reveal to a remote vault API, building each JSON body by hand and reading each reply with small
 * string scanners instead of a JSON parser. Every public call checks its inputs, posts through
 * RemoteApi and turns a missing response, transport failure, bad status, missing "ok":true or
 * exception into fields on a result object rather than throwing. The three reveal calls (Info,
 * RequestRevealCode, Reveal) first clear RemoteApi's ambient ids and then share one endpoint, told
 * apart by an "action" field. A successful reveal may return a ticket that RevealWindow keeps,
 * tied to a hash of the bearer and capped at ten minutes, and later reveal-endpoint calls send it
 * back.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace GalsaTra;

/// <summary>
/// All members are static; the only mutable state is the ticket held in the nested RevealWindow,
/// which every caller in the process shares.
/// </summary>
public static class CredentialVaultClient
{
    public const string MODULE_VERSION = "credential_vault_client_v1";

    /// <summary>
    /// One endpoint serves the "info", "request" and "reveal" actions; RevealBody puts the action
    /// name into the body.
    /// </summary>
    private const string REVEAL_PATH = "/projects/credentials/reveal.php";

    /// <summary>
    /// Allows any whitespace around the colon, and the trailing word boundary means "true," or
    /// "true}" match but a longer word starting with true does not.
    /// </summary>
    private static readonly Regex _serverManagedTrue = new Regex("\"server_managed\"\\s*:\\s*true\\b");

    /// <summary>
    /// Uploads an FTP credential. Ok is true only when the reply has status 2xx, contains "ok":true
    /// and carries a non-empty credential_id; every other outcome leaves Ok false with a reason in
    /// Error.
    /// </summary>
    public static StoreResult Store(string bearer, string projectId, string ftpHost, string ftpUser, int ftpPort, string ftpRoot, string passwordPlain)
    {
        StoreResult result = new StoreResult();
        // Host, user and root may be null and get defaults below; only bearer, project id and
        // password are required.
        if (string.IsNullOrEmpty(bearer) || string.IsNullOrEmpty(projectId) || string.IsNullOrEmpty(passwordPlain))
        {
            result.Error = "missing_inputs";
            return result;
        }
        try
        {
            // The password goes as Base64 of its UTF-8 bytes, for example "abc" becomes "YWJj".
            // Base64 output holds only letters, digits, '+', '/' and '=', so it is appended below
            // without JsonEsc.
            string passwordB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(passwordPlain));
            StringBuilder json = new StringBuilder();
            json.Append('{');
            json.Append("\"project_id\":\"").Append(JsonEsc(projectId)).Append("\",");
            json.Append("\"ftp_host\":\"").Append(JsonEsc(ftpHost ?? "")).Append("\",");
            json.Append("\"ftp_user\":\"").Append(JsonEsc(ftpUser ?? "")).Append("\",");
            json.Append("\"ftp_port\":").Append(ftpPort).Append(',');
            // A null root becomes "/", while a null host or user becomes an empty string.
            json.Append("\"ftp_root\":\"").Append(JsonEsc(ftpRoot ?? "/")).Append("\",");
            json.Append("\"password_b64\":\"").Append(passwordB64).Append("\"");
            json.Append('}');
            ApiResponse resp = RemoteApi.PostJson("/projects/credentials/store.php", json.ToString(), bearer, 15000);
            // With no usable response Error becomes "transport:" plus the transport message, or
            // "transport:null" when the response itself is null; HttpStatus stays 0, so callers
            // can tell that no status came back.
            if (resp == null || resp.TransportError)
            {
                result.Error = "transport:" + (resp != null ? resp.TransportErrorMessage : "null");
                try { FO.Log("VAULT_STORE_TRANSPORT_ERR project=" + projectId + " err=" + result.Error); } catch { }
                return result;
            }
            result.HttpStatus = resp.HttpStatus;
            // Any status outside 200 to 299, say 403, gives Error "http_403". The server's code
            // and message are copied from the body when present and are empty otherwise.
            if (resp.HttpStatus < 200 || resp.HttpStatus >= 300)
            {
                result.Error = "http_" + resp.HttpStatus;
                result.ServerCode = ExtractStr(resp.RawBody ?? "", "code");
                result.Message = ExtractStr(resp.RawBody ?? "", "message");
                try { FO.Log("VAULT_STORE_HTTP_ERR project=" + projectId + " status=" + resp.HttpStatus + " code=" + result.ServerCode); } catch { }
                return result;
            }
            string body = resp.RawBody ?? "";
            // A plain substring test: the reply must contain "ok":true exactly, so a body written
            // as "ok": true with a space counts as not ok.
            if (body.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0)
            {
                result.Error = "server_not_ok";
                return result;
            }
            result.CredentialId = ExtractStr(body, "credential_id");
            result.CredentialVersion = ExtractInt(body, "credential_version");
            result.EncryptionVersion = ExtractInt(body, "encryption_version");
            // A 2xx ok reply without a credential_id still leaves Ok false, and Error stays empty
            // in that case.
            result.Ok = !string.IsNullOrEmpty(result.CredentialId);
            try
            {
                // The event call has its own try, so a failure there cannot turn a completed store
                // into an error. Only the first 12 characters of the id are put into the event; a
                // 20-character id contributes its first 12, and a shorter one goes in whole.
                SnLog.Emit("vault", "credential_stored", EventClass.Executed, EventLevel.Info, null, null, "credential_uploaded_to_vault", null, 0L,
                    new Dictionary<string, object>
                    {
                        { "project_id", projectId ?? "" },
                        { "credential_id_short", result.CredentialId.Length > 12 ? result.CredentialId.Substring(0, 12) : result.CredentialId },
                        { "credential_version", result.CredentialVersion }
                    });
            }
            catch { }
        }
        catch (Exception ex)
        {
            // Catches anything thrown while building the body or reading the reply; Ok keeps its
            // default false.
            result.Error = "ex:" + ex.Message;
            try { FO.Log("VAULT_STORE_EX project=" + projectId + " ex=" + ex.Message); } catch { }
        }
        return result;
    }

    /// <summary>
    /// Stores a database credential the same way Store does, with three additions: optional
    /// connection, label and default-database fields, a db_names array, and Verified, ViaGateway
    /// and Message read from a successful reply.
    /// </summary>
    public static StoreResult StoreDb(string bearer, string projectId, string dbHost, string dbUser, int dbPort, List<string> dbNames, string dbDefault, string passwordPlain, string connection = "", string connectionLabel = "")
    {
        StoreResult result = new StoreResult();
        if (string.IsNullOrEmpty(bearer) || string.IsNullOrEmpty(projectId) || string.IsNullOrEmpty(passwordPlain))
        {
            result.Error = "missing_inputs";
            return result;
        }
        try
        {
            string passwordB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(passwordPlain));
            StringBuilder json = new StringBuilder();
            json.Append('{');
            json.Append("\"project_id\":\"").Append(JsonEsc(projectId)).Append("\",");
            // Optional fields are left out entirely when empty, so the server sees them absent
            // rather than as empty strings.
            if (!string.IsNullOrEmpty(connection))
                json.Append("\"connection\":\"").Append(JsonEsc(connection)).Append("\",");
            if (!string.IsNullOrEmpty(connectionLabel))
                json.Append("\"connection_label\":\"").Append(JsonEsc(connectionLabel)).Append("\",");
            json.Append("\"db_host\":\"").Append(JsonEsc(dbHost ?? "")).Append("\",");
            json.Append("\"db_user\":\"").Append(JsonEsc(dbUser ?? "")).Append("\",");
            json.Append("\"db_port\":").Append(dbPort).Append(',');
            if (!string.IsNullOrEmpty(dbDefault))
                json.Append("\"db_default\":\"").Append(JsonEsc(dbDefault)).Append("\",");
            // The array is always sent. A null list gives [], and null entries become empty
            // strings, so ["a", null] is written as ["a",""].
            json.Append("\"db_names\":[");
            if (dbNames != null)
            {
                for (int i = 0; i < dbNames.Count; i++)
                {
                    if (i > 0) json.Append(',');
                    json.Append('"').Append(JsonEsc(dbNames[i] ?? "")).Append('"');
                }
            }
            json.Append("],");
            json.Append("\"password_b64\":\"").Append(passwordB64).Append("\"");
            json.Append('}');
            ApiResponse resp = RemoteApi.PostJson("/projects/credentials/store-db.php", json.ToString(), bearer, 45000);
            if (resp == null || resp.TransportError)
            {
                result.Error = "transport:" + (resp != null ? resp.TransportErrorMessage : "null");
                try { FO.Log("VAULT_DB_STORE_TRANSPORT_ERR project=" + projectId + " err=" + result.Error); } catch { }
                return result;
            }
            result.HttpStatus = resp.HttpStatus;
            if (resp.HttpStatus < 200 || resp.HttpStatus >= 300)
            {
                result.Error = "http_" + resp.HttpStatus;
                result.ServerCode = ExtractStr(resp.RawBody ?? "", "code");
                result.Message = ExtractStr(resp.RawBody ?? "", "message");
                try { FO.Log("VAULT_DB_STORE_HTTP_ERR project=" + projectId + " status=" + resp.HttpStatus + " code=" + result.ServerCode); } catch { }
                return result;
            }
            string body = resp.RawBody ?? "";
            if (body.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0)
            {
                result.Error = "server_not_ok";
                return result;
            }
            result.CredentialId = ExtractStr(body, "credential_id");
            result.CredentialVersion = ExtractInt(body, "credential_version");
            // Both flags are true only when the reply has the exact no-space form; a missing key
            // leaves them false.
            result.Verified = body.IndexOf("\"verified\":true", StringComparison.Ordinal) >= 0;
            result.ViaGateway = body.IndexOf("\"via_gateway\":true", StringComparison.Ordinal) >= 0;
            // Unlike Store, the server's message is kept on success too.
            result.Message = ExtractStr(body, "message");
            result.Ok = !string.IsNullOrEmpty(result.CredentialId);
        }
        catch (Exception ex)
        {
            result.Error = "ex:" + ex.Message;
            try { FO.Log("VAULT_DB_STORE_EX project=" + projectId + " ex=" + ex.Message); } catch { }
        }
        return result;
    }

    /// <summary>
    /// Asks the store-db endpoint to revoke a database credential by sending "revoke":true and no
    /// password. For project p1 and connection c the body is
    /// {"project_id":"p1","connection":"c","revoke":true}. Returns true only for a 2xx reply
    /// containing "ok":true; every failure, including an exception, returns false.
    /// </summary>
    public static bool RevokeDb(string bearer, string projectId, string connection = "")
    {
        if (string.IsNullOrEmpty(bearer) || string.IsNullOrEmpty(projectId))
            return false;
        try
        {
            string json = "{\"project_id\":\"" + JsonEsc(projectId) + "\""
                + (string.IsNullOrEmpty(connection) ? "" : ",\"connection\":\"" + JsonEsc(connection) + "\"")
                + ",\"revoke\":true}";
            ApiResponse resp = RemoteApi.PostJson("/projects/credentials/store-db.php", json, bearer, 15000);
            if (resp == null || resp.TransportError)
            {
                try { FO.Log("VAULT_DB_REVOKE_TRANSPORT_ERR project=" + projectId); } catch { }
                return false;
            }
            bool ok = resp.HttpStatus >= 200 && resp.HttpStatus < 300
                && (resp.RawBody ?? "").IndexOf("\"ok\":true", StringComparison.Ordinal) >= 0;
            // Records the outcome whether or not it succeeded.
            try { FO.Log("VAULT_DB_REVOKE project=" + projectId + " ok=" + ok + " status=" + resp.HttpStatus); } catch { }
            return ok;
        }
        catch (Exception ex)
        {
            try { FO.Log("VAULT_DB_REVOKE_EX project=" + projectId + " ex=" + ex.Message); } catch { }
            return false;
        }
    }

    /// <summary>
    /// Asks the server to test a database login with the given details; nothing is stored by this
    /// call. dbName and siteName are optional. A non-empty siteName is sent as project_id and also
    /// selects the larger of the two values passed to PostJson.
    /// </summary>
    public static DbTestResult TestDb(string bearer, string dbHost, string dbUser, int dbPort, string dbName, string passwordPlain, string siteName = null)
    {
        DbTestResult result = new DbTestResult();
        // Port and database name are not checked here; an empty dbName is simply left out of the
        // body.
        if (string.IsNullOrEmpty(bearer) || string.IsNullOrEmpty(dbHost) || string.IsNullOrEmpty(dbUser) || string.IsNullOrEmpty(passwordPlain))
        {
            result.Error = "missing host/user/password";
            return result;
        }
        try
        {
            string passwordB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(passwordPlain));
            StringBuilder json = new StringBuilder();
            json.Append('{');
            json.Append("\"db_host\":\"").Append(JsonEsc(dbHost)).Append("\",");
            json.Append("\"db_user\":\"").Append(JsonEsc(dbUser)).Append("\",");
            json.Append("\"db_port\":").Append(dbPort).Append(',');
            if (!string.IsNullOrEmpty(dbName))
                json.Append("\"db_name\":\"").Append(JsonEsc(dbName)).Append("\",");
            if (!string.IsNullOrEmpty(siteName))
                json.Append("\"project_id\":\"").Append(JsonEsc(siteName)).Append("\",");
            json.Append("\"password_b64\":\"").Append(passwordB64).Append("\"");
            json.Append('}');
            ApiResponse resp = RemoteApi.PostJson("/projects/credentials/db-test.php", json.ToString(), bearer, string.IsNullOrEmpty(siteName) ? 20000 : 75000);
            if (resp == null || resp.TransportError)
            {
                // Transport is set only on this path, so callers can tell an unreachable cloud
                // from a test that ran and failed; Error is fixed text and the transport message
                // is dropped.
                result.Error = "cloud unreachable";
                result.Transport = true;
                return result;
            }
            result.HttpStatus = resp.HttpStatus;
            string body = resp.RawBody ?? "";
            // "via" is read whatever the outcome, so callers can see it on failures as well.
            result.Via = ExtractStr(body, "via");
            // Unlike the store calls, the HTTP status is not checked: any status whose body
            // contains "ok":true counts as success, and a 2xx body without it counts as failure.
            if (body.IndexOf("\"ok\":true", StringComparison.Ordinal) >= 0)
            {
                result.Ok = true;
                result.ServerVersion = ExtractStr(body, "server_version");
            }
            else
            {
                result.Code = ExtractStr(body, "code");
                string message = ExtractStr(body, "message");
                // Error falls back from message to error to the status. For example, status 502
                // with {"error":"denied"} gives "denied", and status 502 with neither key gives
                // "http_502".
                if (message == "")
                    message = ExtractStr(body, "error");
                result.Error = string.IsNullOrEmpty(message) ? "http_" + resp.HttpStatus : message;
            }
        }
        catch (Exception ex)
        {
            // The raw exception message is used here without the "ex:" prefix the other calls add.
            result.Error = ex.Message;
        }
        return result;
    }

    /// <summary>
    /// Splits a 404 reply into two cases: {"server_managed": true} gives "server_managed", while a
    /// false value, a missing key, or a null or empty body gives "not_found".
    /// </summary>
    internal static string ClassifyNotFound(string body)
    {
        if (!string.IsNullOrEmpty(body) && _serverManagedTrue.IsMatch(body))
            return "server_managed";
        return "not_found";
    }

    /// <summary>
    /// Reports in Status whether a credential can be fetched for a project. Status is one of:
    /// "missing_inputs", "transport:…", "server_managed", "not_found", "http_&lt;status&gt;"
    /// (including "http_200") or "ex:…". The body is read only for a 404.
    /// </summary>
    public static ProbeResult ProbeStatus(string bearer, string projectId)
    {
        ProbeResult result = new ProbeResult();
        if (string.IsNullOrEmpty(bearer) || string.IsNullOrEmpty(projectId))
        {
            result.Status = "missing_inputs";
            return result;
        }
        try
        {
            // The project id is escaped for the query string, so "a b&c" is sent as "a%20b%26c"
            // and cannot add extra parameters.
            ApiResponse resp = RemoteApi.GetJson("/projects/credentials/fetch.php?project_id=" + UrlEsc(projectId), bearer, 15000);
            if (resp == null || resp.TransportError)
            {
                result.Status = "transport:" + (resp != null ? resp.TransportErrorMessage : "null");
                return result;
            }
            result.HttpStatus = resp.HttpStatus;
            if (resp.HttpStatus == 404)
            {
                result.Status = ClassifyNotFound(resp.RawBody);
                return result;
            }
            result.Status = "http_" + resp.HttpStatus;
        }
        catch (Exception ex)
        {
            result.Status = "ex:" + ex.Message;
        }
        return result;
    }

    /// <summary>
    /// Revokes a credential by id. Success needs a 2xx status, "ok":true and the credential_id
    /// echoed back; a transport failure is reported as bare "transport" without its message.
    /// </summary>
    public static RevokeResult Revoke(string bearer, string credentialId)
    {
        RevokeResult result = new RevokeResult();
        if (string.IsNullOrEmpty(bearer) || string.IsNullOrEmpty(credentialId))
        {
            result.Error = "missing_inputs";
            return result;
        }
        try
        {
            string json = "{\"credential_id\":\"" + JsonEsc(credentialId) + "\"}";
            ApiResponse resp = RemoteApi.PostJson("/projects/credentials/revoke.php", json, bearer, 15000);
            if (resp == null || resp.TransportError)
            {
                result.Error = "transport";
                return result;
            }
            if (resp.HttpStatus < 200 || resp.HttpStatus >= 300)
            {
                result.Error = "http_" + resp.HttpStatus;
                return result;
            }
            string body = resp.RawBody ?? "";
            if (body.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0)
            {
                result.Error = "server_not_ok";
                return result;
            }
            result.CredentialId = ExtractStr(body, "credential_id");
            result.CredentialVersion = ExtractInt(body, "credential_version");
            result.Ok = !string.IsNullOrEmpty(result.CredentialId);
        }
        catch (Exception ex)
        {
            result.Error = "ex:" + ex.Message;
        }
        return result;
    }

    /// <summary>
    /// Runs before each reveal-endpoint request and sets the three ambient ids to null; any
    /// exception from the setters is swallowed, so the request still goes ahead.
    /// </summary>
    private static void SenzaContestoAgente()
    {
        try
        {
            RemoteApi.AmbientGrantId = null;
            RemoteApi.AmbientCorrelationId = null;
            RemoteApi.AmbientBatchId = null;
        }
        catch { }
    }

    /// <summary>
    /// Builds the reveal-endpoint body. The action and project are always present (a null project
    /// becomes ""), and kind, connection, code and ticket are added only when non-empty. For
    /// example, ("info","p1","","","","") gives {"action":"info","project":"p1"}. The action is
    /// written without escaping; every caller here passes one of the fixed words.
    /// </summary>
    private static string RevealBody(string action, string project, string kind, string connection, string code, string ticket)
    {
        StringBuilder json = new StringBuilder();
        json.Append("{\"action\":\"").Append(action).Append("\",\"project\":\"").Append(JsonEsc(project ?? "")).Append('"');
        if (!string.IsNullOrEmpty(kind))
            json.Append(",\"kind\":\"").Append(JsonEsc(kind)).Append('"');
        if (!string.IsNullOrEmpty(connection))
            json.Append(",\"connection\":\"").Append(JsonEsc(connection)).Append('"');
        if (!string.IsNullOrEmpty(code))
            json.Append(",\"code\":\"").Append(JsonEsc(code)).Append('"');
        if (!string.IsNullOrEmpty(ticket))
            json.Append(",\"ticket\":\"").Append(JsonEsc(ticket)).Append('"');
        return json.Append('}').ToString();
    }

    /// <summary>
    /// Asks the vault what it holds for a project. It sends the held ticket when one is valid for
    /// this bearer, and ParseInfo reads the reply. Missing inputs return Error "not signed in"
    /// without any request being made.
    /// </summary>
    public static VaultInfo Info(string bearer, string project)
    {
        if (string.IsNullOrEmpty(bearer) || string.IsNullOrEmpty(project))
            return new VaultInfo { Error = "not signed in" };
        try
        {
            SenzaContestoAgente();
            return ParseInfo(RemoteApi.PostJson(REVEAL_PATH, RevealBody("info", project, "", "", "", RevealWindow.TicketFor(bearer)), bearer, 15000));
        }
        catch (Exception ex)
        {
            return new VaultInfo { Error = "ex:" + ex.Message };
        }
    }

    /// <summary>
    /// Turns an info reply into a VaultInfo. Reached is true only for status 200 with "ok":true; in
    /// every other case Error says why and the remaining fields keep their defaults.
    /// </summary>
    internal static VaultInfo ParseInfo(ApiResponse resp)
    {
        VaultInfo info = new VaultInfo();
        if (resp == null || resp.TransportError)
        {
            // When the transport reports a status, that status is used in place of the error
            // message.
            info.Error = "transport:" + (resp != null ? (resp.TransportStatus != "" ? resp.TransportStatus : resp.TransportErrorMessage) : "null");
            return info;
        }
        info.HttpStatus = resp.HttpStatus;
        string body = resp.RawBody ?? "";
        // Only status 200 counts here, not any 2xx.
        if (resp.HttpStatus != 200 || body.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0)
        {
            string code = ExtractStr(body, "code");
            // The server's code wins unless it is empty or "OK". Status 403 with code "ERR_X"
            // gives "ERR_X", and status 500 with no code gives "http_500".
            info.Error = code != "" && code != "OK" ? code : "http_" + resp.HttpStatus;
            return info;
        }
        info.Reached = true;
        // Missing flags default to false and a missing ftp_length to -1, so absent values read as
        // "not stored" and "length unknown".
        info.FtpStored = JsonBool(body, "ftp_stored").GetValueOrDefault();
        info.FtpServerManaged = JsonBool(body, "ftp_server_managed").GetValueOrDefault();
        info.CanReveal = JsonBool(body, "can_reveal").GetValueOrDefault();
        info.FtpLength = JsonIntOr(body, "ftp_length", -1);
        info.FtpUpdatedUtc = ExtractStr(body, "ftp_updated_utc");
        info.FtpUnreadable = JsonBool(body, "ftp_unreadable").GetValueOrDefault();
        // Walks the "mysql" array one object at a time. The needle must match "mysql":[ exactly
        // with no spaces; without a match, Db stays empty.
        int arrayStart = body.IndexOf("\"mysql\":[", StringComparison.Ordinal);
        if (arrayStart >= 0)
        {
            // 9 is the length of "mysql":[ including its quotes, so pos starts at the first
            // character inside the array.
            int pos = arrayStart + 9;
            while (pos < body.Length)
            {
                // Only commas and spaces are skipped between entries. Any other character, such as
                // ']' or a newline, ends the walk.
                while (pos < body.Length && (body[pos] == ',' || body[pos] == ' '))
                    pos++;
                if (pos >= body.Length || body[pos] != '{')
                    break;
                // An unterminated object stops the walk, and entries already added are kept.
                int close = MatchBrace(body, pos);
                if (close < 0)
                    break;
                // Each entry's keys are read from that entry's own substring, so one object cannot
                // pick up another object's values. For example,
                // [{"connection":"a","stored":true},{"connection":"b"}] gives "a" stored and "b"
                // not stored, both with length -1.
                string entry = body.Substring(pos, close - pos + 1);
                info.Db.Add(new VaultDbInfo
                {
                    Connection = ExtractStr(entry, "connection"),
                    Stored = JsonBool(entry, "stored").GetValueOrDefault(),
                    Unreadable = JsonBool(entry, "unreadable").GetValueOrDefault(),
                    Length = JsonIntOr(entry, "length", -1)
                });
                pos = close + 1;
            }
        }
        return info;
    }

    /// <summary>
    /// Asks the server to e-mail a reveal code for one credential, named by kind and connection.
    /// The held ticket is sent when it is valid for this bearer, and ParseRequest reads the reply.
    /// Missing inputs return a message without any request being made.
    /// </summary>
    public static RevealCodeResult RequestRevealCode(string bearer, string project, string kind, string connection)
    {
        if (string.IsNullOrEmpty(bearer) || string.IsNullOrEmpty(project))
            return new RevealCodeResult { Message = "Not signed in to GalsaTra." };
        try
        {
            SenzaContestoAgente();
            return ParseRequest(RemoteApi.PostJson(REVEAL_PATH, RevealBody("request", project, kind, connection, "", RevealWindow.TicketFor(bearer)), bearer, 30000));
        }
        catch (Exception ex)
        {
            return new RevealCodeResult { Message = ex.Message };
        }
    }

    /// <summary>
    /// Ok requires status 200 and "ok":true. On success it copies Sent, WindowOpen, CodeActive and
    /// the recipient To; otherwise it fills ServerCode, Message and Unreadable.
    /// </summary>
    internal static RevealCodeResult ParseRequest(ApiResponse resp)
    {
        RevealCodeResult result = new RevealCodeResult();
        if (resp == null || resp.TransportError)
        {
            // The transport status, when present, is shown in parentheses before the final period.
            result.Message = "GalsaTra could not reach the vault" + (resp != null && resp.TransportStatus != "" ? " (" + resp.TransportStatus + ")" : "") + ".";
            return result;
        }
        result.HttpStatus = resp.HttpStatus;
        string body = resp.RawBody ?? "";
        if (resp.HttpStatus == 200 && body.IndexOf("\"ok\":true", StringComparison.Ordinal) >= 0)
        {
            result.Ok = true;
            result.Sent = JsonBool(body, "sent").GetValueOrDefault();
            result.WindowOpen = JsonBool(body, "window_open").GetValueOrDefault();
            result.CodeActive = JsonBool(body, "code_active").GetValueOrDefault();
            result.To = ExtractStr(body, "to");
            return result;
        }
        result.ServerCode = ExtractStr(body, "code");
        result.Message = ExtractStr(body, "message");
        // Unreadable is set either by the flag or by the code ERR_VAULT_UNREADABLE, so the server
        // can signal it either way.
        result.Unreadable = JsonBool(body, "unreadable").GetValueOrDefault() || result.ServerCode == "ERR_VAULT_UNREADABLE";
        // An empty server message is replaced, for example with "The vault answered HTTP 500.", so
        // Message is never empty on failure.
        if (result.Message == "")
            result.Message = "The vault answered HTTP " + resp.HttpStatus + ".";
        return result;
    }

    /// <summary>
    /// Fetches a stored password. ParseReveal reads the reply and, on success, may keep a new
    /// ticket for this bearer.
    /// </summary>
    public static RevealResult Reveal(string bearer, string project, string kind, string connection, string code)
    {
        RevealResult result = new RevealResult();
        if (string.IsNullOrEmpty(bearer) || string.IsNullOrEmpty(project))
        {
            result.Message = "Not signed in to GalsaTra.";
            return result;
        }
        try
        {
            SenzaContestoAgente();
            // Exactly one of code and ticket is sent. A supplied code suppresses the ticket; an
            // empty code sends the held ticket instead, which is itself empty when none is valid.
            string ticket = string.IsNullOrEmpty(code) ? RevealWindow.TicketFor(bearer) : "";
            return ParseReveal(RemoteApi.PostJson(REVEAL_PATH, RevealBody("reveal", project, kind, connection, code, ticket), bearer, 15000), bearer);
        }
        catch (Exception ex)
        {
            result.Message = ex.Message;
            return result;
        }
    }

    /// <summary>
    /// Turns a reveal reply into a RevealResult. On success it decodes the password and stores any
    /// returned ticket; on failure it fills the code-required, attempts-left and unreadable fields.
    /// </summary>
    internal static RevealResult ParseReveal(ApiResponse resp, string bearer)
    {
        RevealResult result = new RevealResult();
        if (resp == null || resp.TransportError)
        {
            result.Message = "GalsaTra could not reach the vault" + (resp != null && resp.TransportStatus != "" ? " (" + resp.TransportStatus + ")" : "") + ".";
            return result;
        }
        result.HttpStatus = resp.HttpStatus;
        string body = resp.RawBody ?? "";
        if (resp.HttpStatus == 200 && body.IndexOf("\"ok\":true", StringComparison.Ordinal) >= 0)
        {
            string passwordB64 = ExtractStr(body, "password_b64");
            try
            {
                // A missing password_b64 decodes to an empty string, and malformed Base64 throws
                // and is caught below; both give Ok false with a fixed message.
                result.Password = Encoding.UTF8.GetString(Convert.FromBase64String(passwordB64));
            }
            catch
            {
                result.Password = "";
            }
            result.Ok = result.Password != "";
            if (!result.Ok)
            {
                result.Message = "The vault answered without a readable password.";
                return result;
            }
            string ticket = ExtractStr(body, "ticket");
            // The ticket is stored only after a readable password. A missing window_expires_in
            // gives 0 seconds, so the stored ticket is already expired and TicketFor returns ""
            // for it.
            if (ticket != "")
                RevealWindow.Set(bearer, ticket, JsonIntOr(body, "window_expires_in", 0));
            return result;
        }
        result.ServerCode = ExtractStr(body, "code");
        result.Message = ExtractStr(body, "message");
        // CodeRequired is true from either the flag or the code ERR_REVEAL_CODE_REQUIRED.
        // AttemptsLeft stays -1 when the reply does not report it.
        result.CodeRequired = JsonBool(body, "code_required").GetValueOrDefault() || result.ServerCode == "ERR_REVEAL_CODE_REQUIRED";
        result.AttemptsLeft = JsonIntOr(body, "attempts_left", -1);
        result.Unreadable = JsonBool(body, "unreadable").GetValueOrDefault() || result.ServerCode == "ERR_VAULT_UNREADABLE";
        if (result.Message == "")
            result.Message = "The vault answered HTTP " + resp.HttpStatus + ".";
        return result;
    }

    /// <summary>
    /// Returns true, false, or null when the key is missing or its value is not a bare true or
    /// false. It matches the first "key": anywhere in the text, nested objects included, and skips
    /// only spaces after the colon: "a": true gives true, while "a":"true" gives null.
    /// </summary>
    private static bool? JsonBool(string json, string key)
    {
        if (string.IsNullOrEmpty(json))
            return null;
        string needle = "\"" + key + "\":";
        int idx = json.IndexOf(needle, StringComparison.Ordinal);
        if (idx < 0)
            return null;
        int pos = idx + needle.Length;
        while (pos < json.Length && json[pos] == ' ')
            pos++;
        if (string.CompareOrdinal(json, pos, "true", 0, 4) == 0)
            return true;
        if (string.CompareOrdinal(json, pos, "false", 0, 5) == 0)
            return false;
        return null;
    }

    /// <summary>
    /// Reads the first "key": followed by an optional leading minus and digits. "length": 42 gives
    /// 42. A quoted number, a lone "-" or a value too large for int, such as 99999999999, all give
    /// def.
    /// </summary>
    private static int JsonIntOr(string json, string key, int def)
    {
        if (string.IsNullOrEmpty(json))
            return def;
        string needle = "\"" + key + "\":";
        int idx = json.IndexOf(needle, StringComparison.Ordinal);
        if (idx < 0)
            return def;
        int start = idx + needle.Length;
        while (start < json.Length && json[start] == ' ')
            start++;
        int end = start;
        while (end < json.Length && (char.IsDigit(json[end]) || (end == start && json[end] == '-')))
            end++;
        if (end <= start || !int.TryParse(json.Substring(start, end - start), out int value))
            return def;
        return value;
    }

    /// <summary>
    /// Given the index of an opening brace, returns the index of its matching closing brace, or -1
    /// if the text ends first. Braces inside strings are ignored, and a backslash inside a string
    /// skips the next character. For example, {"a":"}"} returns its last index.
    /// </summary>
    private static int MatchBrace(string s, int open)
    {
        int depth = 0;
        bool inString = false;
        for (int i = open; i < s.Length; i++)
        {
            char ch = s[i];
            if (inString)
            {
                if (ch == '\\')
                    i++;
                else if (ch == '"')
                    inString = false;
            }
            else if (ch == '"')
            {
                inString = true;
            }
            else if (ch == '{')
            {
                depth++;
            }
            else if (ch == '}')
            {
                depth--;
                if (depth == 0)
                    return i;
            }
        }
        return -1;
    }

    private static string JsonEsc(string s)
    {
        if (string.IsNullOrEmpty(s))
            return "";
        StringBuilder sb = new StringBuilder(s.Length + 8);
        foreach (char ch in s)
        {
            switch (ch)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (ch < ' ')
                        sb.Append("\\u" + ((int)ch).ToString("X4"));
                    else
                        sb.Append(ch);
                    break;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Null or empty input gives ""; otherwise reserved characters are percent-encoded.
    /// </summary>
    private static string UrlEsc(string s)
    {
        if (string.IsNullOrEmpty(s))
            return "";
        return Uri.EscapeDataString(s);
    }

    /// <summary>
    /// Returns the string value of the first "key":" match, with no space allowed after the colon.
    /// It reads up to the next unescaped quote, decoding \n, \r, \t, \", \\, \/ and \uXXXX, and keeps
    /// the character after any other backslash. A missing key or a non-string value gives "". For
    /// example, "message":"a\"b" gives a"b.
    /// </summary>
    private static string ExtractStr(string json, string key)
    {
        if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key))
            return "";
        string needle = "\"" + key + "\":\"";
        int idx = json.IndexOf(needle, StringComparison.Ordinal);
        if (idx < 0)
            return "";
        StringBuilder sb = new StringBuilder();
        int pos = idx + needle.Length;
        while (pos < json.Length)
        {
            char ch = json[pos];
            if (ch == '\\' && pos + 1 < json.Length)
            {
                char next = json[pos + 1];
                if (next == 'u' && MiniJson.Hex4(json, pos + 2, out char hex)) { sb.Append(hex); pos += 4; }
                else if (next == 'n') sb.Append('\n');
                else if (next == 'r') sb.Append('\r');
                else if (next == 't') sb.Append('\t');
                else if (next == '"') sb.Append('"');
                else if (next == '\\') sb.Append('\\');
                else if (next == '/') sb.Append('/');
                else sb.Append(next);
                pos += 2;
            }
            else
            {
                if (ch == '"')
                    break;
                sb.Append(ch);
                pos++;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Like JsonIntOr but with 0 as the fallback, and it also skips tabs. "credential_version": 3
    /// gives 3, while "credential_version":"3" gives 0.
    /// </summary>
    private static int ExtractInt(string json, string key)
    {
        if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key))
            return 0;
        string needle = "\"" + key + "\":";
        int idx = json.IndexOf(needle, StringComparison.Ordinal);
        if (idx < 0)
            return 0;
        int start = idx + needle.Length;
        while (start < json.Length && (json[start] == ' ' || json[start] == '\t'))
            start++;
        int end = start;
        while (end < json.Length && (char.IsDigit(json[end]) || json[end] == '-'))
            end++;
        if (end == start)
            return 0;
        if (int.TryParse(json.Substring(start, end - start), out int value))
            return value;
        return 0;
    }

    /// <summary>
    /// Shared by Store and StoreDb: EncryptionVersion is filled only by Store, and Verified and
    /// ViaGateway only by StoreDb. HttpStatus stays 0 when no response arrived.
    /// </summary>
    public sealed class StoreResult
    {
        public bool Ok;
        public int CredentialVersion;
        public int EncryptionVersion;
        public bool Verified;
        public bool ViaGateway;
        public int HttpStatus;
        public string CredentialId = "";
        public string Error = "";
        public string Message = "";
        public string ServerCode = "";
    }

    /// <summary>
    /// Status carries the whole outcome; HttpStatus is 0 unless a response arrived.
    /// </summary>
    public sealed class ProbeResult
    {
        public int HttpStatus;
        public string Status = "";
    }

    public sealed class RevokeResult
    {
        public bool Ok;
        public int CredentialVersion;
        public string CredentialId = "";
        public string Error = "";
    }

    /// <summary>
    /// Transport is true only when the cloud could not be reached; Code and Error describe failures
    /// the server reported.
    /// </summary>
    public sealed class DbTestResult
    {
        public bool Ok;
        public int HttpStatus;
        public bool Transport;
        public string ServerVersion = "";
        public string Error = "";
        public string Code = "";
        public string Via = "";
    }

    /// <summary>
    /// FtpLength is -1 when the reply did not report a length. Db holds one entry per object in the
    /// reply's mysql array and is never null.
    /// </summary>
    public sealed class VaultInfo
    {
        public bool Reached;
        public int HttpStatus;
        public bool FtpStored;
        public bool FtpServerManaged;
        public bool FtpUnreadable;
        public bool CanReveal;
        public string Error = "";
        public int FtpLength = -1;
        public string FtpUpdatedUtc = "";
        public List<VaultDbInfo> Db = new List<VaultDbInfo>();
    }

    /// <summary>
    /// Length is -1 when the entry did not report one.
    /// </summary>
    public sealed class VaultDbInfo
    {
        public bool Stored;
        public bool Unreadable;
        public string Connection = "";
        public int Length = -1;
    }

    public sealed class RevealCodeResult
    {
        public bool Ok;
        public bool Sent;
        public bool WindowOpen;
        public bool CodeActive;
        public bool Unreadable;
        public int HttpStatus;
        public string To = "";
        public string ServerCode = "";
        public string Message = "";
    }

    /// <summary>
    /// Password is non-empty only when Ok is true. AttemptsLeft is -1 when the server did not
    /// report a count.
    /// </summary>
    public sealed class RevealResult
    {
        public bool Ok;
        public bool CodeRequired;
        public bool Unreadable;
        public int HttpStatus;
        public string Password = "";
        public int AttemptsLeft = -1;
        public string ServerCode = "";
        public string Message = "";
    }

    /// <summary>
    /// Holds one reveal ticket for the whole process, tied to the bearer it was issued under and to
    /// an expiry time. Every read and write happens under _lk, so the three fields always change
    /// together.
    /// </summary>
    internal static class RevealWindow
    {
        private static readonly object _lk = new object();
        private static string _ticket = "";
        /// <summary>
        /// Base64 SHA-256 of the bearer that was current when the ticket was set; the raw bearer is
        /// not kept here.
        /// </summary>
        private static string _bearerHash = "";
        private static DateTime _expiresUtc = DateTime.MinValue;

        /// <summary>
        /// A null bearer is hashed as an empty string, and any exception yields "".
        /// </summary>
        private static string HashBearer(string bearer)
        {
            try
            {
                using (SHA256 sha = SHA256.Create())
                {
                    return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(bearer ?? "")));
                }
            }
            catch
            {
                return "";
            }
        }

        internal static string TicketFor(string bearer)
        {
            lock (_lk)
            {
                // Three conditions each make it return "": no ticket, an expired ticket, or a
                // different bearer. For example, a ticket set at time T for 300 seconds is
                // returned for the same bearer until T+300 and is "" afterwards.
                if (_ticket == "" || DateTime.UtcNow >= _expiresUtc || _bearerHash != HashBearer(bearer))
                    return "";
                return _ticket;
            }
        }

        internal static void Set(string bearer, string ticket, int seconds)
        {
            // An empty ticket leaves any existing ticket in place.
            if (string.IsNullOrEmpty(ticket))
                return;
            lock (_lk)
            {
                _ticket = ticket;
                _bearerHash = HashBearer(bearer);
                // The lifetime is clamped to between 0 and 600 seconds: 900 becomes 600, 120 stays
                // 120, and -5 becomes 0, which makes the ticket already expired.
                _expiresUtc = DateTime.UtcNow.AddSeconds(Math.Max(0, Math.Min(600, seconds)));
            }
        }

        /// <summary>
        /// Returns to the startup state, so TicketFor gives "" until the next Set.
        /// </summary>
        internal static void Clear()
        {
            lock (_lk)
            {
                _ticket = "";
                _bearerHash = "";
                _expiresUtc = DateTime.MinValue;
            }
        }
    }
}
