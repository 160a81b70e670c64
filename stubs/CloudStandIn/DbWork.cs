/*
 * STAND-IN, not the real service. Server-side database work on the MySQL/MariaDB connection a
 * project's settings name (the mysql rows of /projects/connections.php, or what
 * /projects/credentials/store-db.php stored), with MySqlConnector: /agent/db-exec.php ops PING,
 * CONNECTIONS, DATABASES, TABLES, DESCRIBE, SCHEMA (SHOW CREATE TABLE), QUERY (one read-only statement, rows as objects,
 * max_rows) and EXEC (one write; DROP / TRUNCATE / ALTER / RENAME and UPDATE / DELETE without
 * WHERE need confirm_destructive, dry_run runs nothing); values for "?" come from "params".
 * /projects/credentials/db-test.php tries a login with what it is given and reports the server
 * version.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using MySqlConnector;
using static GalsaTra.Stubs.CloudStandIn.StandInHost;
using static GalsaTra.Stubs.CloudStandIn.StandInStore;

namespace GalsaTra.Stubs.CloudStandIn
{
    internal static class DbWork
    {
        static readonly Regex ReadOnly = new Regex(@"^\s*(SELECT|SHOW|DESCRIBE|DESC|EXPLAIN|WITH)\b", RegexOptions.IgnoreCase);
        static readonly Regex Destructive = new Regex(@"^\s*(DROP|TRUNCATE|ALTER|RENAME)\b", RegexOptions.IgnoreCase);
        static readonly Regex NoWhere = new Regex(@"^\s*(UPDATE|DELETE)\b(?![\s\S]*\bWHERE\b)", RegexOptions.IgnoreCase);

        internal static string ConnString(string host, int port, string user, string password, string db) =>
            new MySqlConnectionStringBuilder
            {
                Server = host, Port = (uint)(port > 0 ? port : 3306), UserID = user, Password = password,
                Database = db ?? "", ConnectionTimeout = 10, DefaultCommandTimeout = 25, AllowUserVariables = true,
            }.ConnectionString;

        internal static Reply Test(JsonObject body)
        {
            string pw;
            try { pw = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(Str(body, "password_b64"))); }
            catch { return Err(400, "ERR_INVALID_FIELD", "password_b64 is not base64", new JsonObject { ["field"] = "password_b64" }); }
            try
            {
                using var c = new MySqlConnection(ConnString(Str(body, "db_host"), (int)Num(body, "db_port", 3306), Str(body, "db_user"), pw, Str(body, "db_name")));
                c.Open();
                return Ok(new JsonObject { ["server_version"] = c.ServerVersion, ["via"] = "direct" });
            }
            catch (MySqlException ex) { return Err(502, "ERR_DB_LOGIN", "MySQL error " + ex.Number + ": " + ex.Message, new JsonObject { ["via"] = "direct" }); }
            catch (Exception ex) { return Err(502, "ERR_DB_CONNECT", ex.Message, new JsonObject { ["via"] = "direct" }); }
        }

        /// <summary>Runs one db-exec op on the project's named (or only) MySQL connection.</summary>
        internal static Reply Exec(JsonObject p, JsonObject body, bool canWrite)
        {
            string op = Str(body, "op").ToUpperInvariant();
            var rows = Obj(Obj(p, "connections"), "mysql");
            if (op == "CONNECTIONS")
            {
                var list = new JsonArray();
                foreach (var kv in rows)
                    if (kv.Value is JsonObject r)
                        list.Add(new JsonObject { ["connection_id"] = kv.Key, ["label"] = Str(r, "label"), ["host"] = Str(r, "host"), ["db_default"] = Str(r, "db_default"), ["db_names"] = r["db_names"]?.DeepClone() ?? new JsonArray(), ["password_stored"] = Str(r, "password").Length > 0 });
                return Ok(new JsonObject { ["op"] = op, ["connections"] = list });
            }
            string want = Str(body, "connection");
            JsonObject conn = want.Length > 0 ? rows[want] as JsonObject : (rows.Count == 1 ? rows.First().Value as JsonObject : null);
            if (conn == null)
                return rows.Count == 0
                    ? Err(409, "ERR_NO_DB_CONNECTION", "the project has no MySQL connection in its settings")
                    : Err(400, "ERR_DB_AMBIGUOUS", "the project has several MySQL connections: name one in \"connection\"");
            if (Str(conn, "password").Length == 0) return Err(409, "ERR_DB_NO_PASSWORD", "the connection's password is not stored");
            string db = Str(body, "db").Length > 0 ? Str(body, "db") : Str(conn, "db_default");
            string sql = Str(body, "sql");
            bool isRead = ReadOnly.IsMatch(sql);
            if (op == "QUERY" && !isRead) return Err(400, "ERR_NOT_READ_ONLY", "db_query runs one read-only statement (SELECT/SHOW/DESCRIBE/EXPLAIN/WITH); writes go through EXEC");
            if (op == "EXEC")
            {
                if (!canWrite) return Err(403, "ERR_CAPABILITY", "your role does not allow writing to the database");
                bool destructive = Destructive.IsMatch(sql) || NoWhere.IsMatch(sql);
                if (destructive && !Bool(body, "confirm_destructive")) return Err(409, "ERR_DESTRUCTIVE", "this statement is destructive: send confirm_destructive:true to run it", new JsonObject { ["destructive"] = true });
                if (Bool(body, "dry_run")) return Ok(new JsonObject { ["op"] = op, ["dry_run"] = true, ["destructive"] = destructive, ["read_only"] = isRead });
            }
            try
            {
                using var c = new MySqlConnection(ConnString(Str(conn, "host"), (int)Num(conn, "port", 3306), Str(conn, "user"), Str(conn, "password"), db));
                c.Open();
                switch (op)
                {
                    case "PING": return Ok(new JsonObject { ["op"] = op, ["server_version"] = c.ServerVersion, ["database"] = c.Database });
                    case "DATABASES": return Ok(new JsonObject { ["op"] = op, ["databases"] = Column(c, "SHOW DATABASES") });
                    case "TABLES": return Ok(new JsonObject { ["op"] = op, ["database"] = c.Database, ["tables"] = Column(c, "SHOW TABLES") });
                    case "DESCRIBE":
                    case "SCHEMA":
                    {
                        string table = Str(body, "table");
                        if (!Regex.IsMatch(table, "^[A-Za-z0-9_$]+$")) return Err(400, "ERR_INVALID_FIELD", "table is not a plain table name", new JsonObject { ["field"] = "table" });
                        if (op == "DESCRIBE") return Ok(new JsonObject { ["op"] = op, ["table"] = table, ["rows"] = Rows(Command(c, "DESCRIBE `" + table + "`", null), 1000, out _) });
                        using var rd = Command(c, "SHOW CREATE TABLE `" + table + "`", null).ExecuteReader();
                        rd.Read();
                        return Ok(new JsonObject { ["op"] = op, ["table"] = table, ["create_table"] = rd.GetString(1) });
                    }
                    case "QUERY":
                    {
                        int max = (int)Math.Min(5000, Math.Max(1, Num(body, "max_rows", 1000)));
                        var rs = Rows(Command(c, sql, body["params"] as JsonArray), max, out bool more);
                        return Ok(new JsonObject { ["op"] = op, ["database"] = c.Database, ["rows"] = rs, ["row_count"] = rs.Count, ["truncated"] = more });
                    }
                    case "EXEC":
                    {
                        using var cmd = Command(c, sql, body["params"] as JsonArray);
                        int n = cmd.ExecuteNonQuery();
                        return Ok(new JsonObject { ["op"] = op, ["database"] = c.Database, ["affected_rows"] = n, ["last_insert_id"] = cmd.LastInsertedId });
                    }
                    default:
                        return Err(400, "ERR_OP_NOT_ALLOWED", "the stand-in does not carry out " + op, new JsonObject { ["field"] = "op" });
                }
            }
            catch (MySqlException ex) { return Err(422, "ERR_DB", "MySQL error " + ex.Number + ": " + ex.Message, new JsonObject { ["mysql_errno"] = ex.Number }); }
            catch (Exception ex) { return Err(502, "ERR_DB_CONNECT", ex.Message); }
        }

        static MySqlCommand Command(MySqlConnection c, string sql, JsonArray args)
        {
            var cmd = new MySqlCommand(sql, c);
            foreach (var a in args ?? new JsonArray())
                cmd.Parameters.Add(new MySqlParameter { Value = a is JsonValue v ? (v.TryGetValue<string>(out var s) ? s : (object)v.ToJsonString()) : (object)DBNull.Value });
            return cmd;
        }

        static JsonArray Column(MySqlConnection c, string sql)
        {
            var a = new JsonArray();
            using var cmd = new MySqlCommand(sql, c);
            using var rd = cmd.ExecuteReader();
            while (rd.Read()) a.Add(rd.GetValue(0)?.ToString());
            return a;
        }

        static JsonArray Rows(MySqlCommand cmd, int max, out bool more)
        {
            var a = new JsonArray();
            more = false;
            using (cmd)
            using (var rd = cmd.ExecuteReader())
            {
                while (rd.Read())
                {
                    if (a.Count >= max) { more = true; break; }
                    var o = new JsonObject();
                    for (int i = 0; i < rd.FieldCount; i++)
                    {
                        object v = rd.IsDBNull(i) ? null : rd.GetValue(i);
                        o[rd.GetName(i)] = v switch
                        {
                            null => null,
                            long l => l, int n => n, short sh => sh, sbyte sb => sb, byte b => b, ulong ul => ul, uint ui => ui,
                            decimal d => d, double d2 => d2, float f => f, bool bo => bo,
                            DateTime dt => dt.ToString("yyyy-MM-dd HH:mm:ss"),
                            byte[] bytes => Convert.ToBase64String(bytes),
                            _ => v.ToString(),
                        };
                    }
                    a.Add(o);
                }
            }
            return a;
        }
    }
}
