/*
 * STAND-IN, not the real service. Everything the stand-in is sent lives in one JSON tree kept in
 * memory (users, sign-in codes, sessions, projects and members, invitations, registry events,
 * chats, plans, settings, activity, uploads), optionally written to a JSON file after each change
 * and read back at start. Handlers answer only from what is stored here.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalsaTra.Stubs.CloudStandIn
{
    public sealed class StandInStore
    {
        public JsonObject Root { get; private set; } = new JsonObject();
        readonly string _file;

        public StandInStore(string file)
        {
            _file = file;
            if (!string.IsNullOrEmpty(file) && File.Exists(file))
            {
                try { Root = JsonNode.Parse(File.ReadAllText(file)) as JsonObject ?? new JsonObject(); } catch { Root = new JsonObject(); }
            }
        }

        public void Save()
        {
            if (string.IsNullOrEmpty(_file)) return;
            try
            {
                string tmp = _file + ".tmp";
                File.WriteAllText(tmp, Root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                File.Move(tmp, _file, true);
            }
            catch { }
        }

        // ---- sections ----
        public JsonObject Section(string name) => Obj(Root, name);
        public JsonObject Users => Section("users");
        public JsonObject Sessions => Section("sessions");
        public JsonObject Codes => Section("codes");
        public JsonObject Projects => Section("projects");

        public int NextCounter(string name)
        {
            var c = Section("counters");
            int n = (int)Num(c, name) + 1;
            c[name] = n;
            return n;
        }
        public int Counter(string name) => (int)Num(Section("counters"), name);

        public JsonObject UserForToken(string token)
        {
            if (string.IsNullOrEmpty(token)) return null;
            var s = Sessions[token] as JsonObject;
            if (s == null || Str(s, "revoked_utc").Length > 0) return null;
            s["last_seen_utc"] = Now();
            return Users[Str(s, "user_id")] as JsonObject;
        }

        public JsonObject UserByEmail(string email)
        {
            string e = (email ?? "").Trim().ToLowerInvariant();
            foreach (var kv in Users)
                if (kv.Value is JsonObject u && Str(u, "email") == e) return u;
            return null;
        }

        // ---- helpers ----
        public static string Now() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
        public static string RandomHex(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
        public static string NewId(string prefix) => prefix + "-" + RandomHex(6);
        public static string SixDigits() => RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6");

        public static JsonObject Obj(JsonObject parent, string key)
        {
            if (parent[key] is JsonObject o) return o;
            o = new JsonObject();
            parent[key] = o;
            return o;
        }

        public static JsonArray Arr(JsonObject parent, string key)
        {
            if (parent[key] is JsonArray a) return a;
            a = new JsonArray();
            parent[key] = a;
            return a;
        }

        public static string Str(JsonObject o, string key)
        {
            if (o == null) return "";
            var n = o[key];
            if (n == null) return "";
            if (n is JsonValue v)
            {
                if (v.TryGetValue<string>(out var s)) return s ?? "";
                return v.ToJsonString();
            }
            return n.ToJsonString();
        }

        public static bool Bool(JsonObject o, string key)
        {
            return o != null && o[key] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
        }

        public static long Num(JsonObject o, string key, long dflt = 0)
        {
            if (o == null || o[key] is not JsonValue v) return dflt;
            // Values made here hold an int or a long, values read from the file a JsonElement:
            // the JSON text of the number reads the same for all of them.
            if (v.TryGetValue<string>(out var s)) return long.TryParse(s, out var ls) ? ls : dflt;
            if (v.GetValueKind() != System.Text.Json.JsonValueKind.Number) return dflt;
            string t = v.ToJsonString();
            if (long.TryParse(t, out var l)) return l;
            return double.TryParse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? (long)d : dflt;
        }

        public static JsonNode Copy(JsonNode n) => n?.DeepClone();
    }
}
