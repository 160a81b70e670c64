/*
 * STAND-IN, not the real service. Project chats as ChatClient reads them, on
 * /coord/syndication/chat.php: GET action=list (topics, counts, people, caps, revision, limits),
 * get (topic, messages, can, total_messages; marks the topic read for the caller), rev, deleted
 * and file (the stored bytes of an attachment); POST action=open (new topic with its first
 * message), post, edit, delete_message, delete / restore / purge of a topic, and the upload_begin /
 * upload_chunk / upload_end steps of an attachment. Chats live inside their project; only members
 * of the project can read or write them.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using static GalsaTra.Stubs.CloudStandIn.StandInHost;
using static GalsaTra.Stubs.CloudStandIn.StandInStore;

namespace GalsaTra.Stubs.CloudStandIn
{
    internal static class ChatEndpoints
    {
        const long FileBytes = 20L * 1024 * 1024;
        const int ChunkBytes = 1000000;

        internal static void Map(StandInHost h)
        {
            h.Route("GET", "/coord/syndication/chat.php", r =>
            {
                var p = ProjectEndpoints.Find(h, r.UserId, r.Q("site_name"));
                if (p == null) return Err(404, "ERR_NOT_FOUND", "no such project for this account");
                var chat = Obj(p, "chat");
                switch (r.Q("action"))
                {
                    case "list": return List(h, r, p, chat);
                    case "get":
                    {
                        var t = Obj(chat, "topics")[r.Q("topic")] as JsonObject;
                        if (t == null || Str(t, "deleted_utc").Length > 0) return Err(404, "ERR_NOT_FOUND", "no such conversation");
                        Obj(t, "read")[r.UserId] = Arr(t, "messages").Count;
                        return Detail(h, r, chat, t);
                    }
                    case "rev": return Ok(new JsonObject { ["revision"] = Rev(chat) });
                    case "deleted":
                    {
                        var items = new JsonArray();
                        foreach (var kv in Obj(chat, "topics"))
                        {
                            var t = kv.Value as JsonObject;
                            if (t == null || Str(t, "deleted_utc").Length == 0) continue;
                            var by = h.Store.Users[Str(t, "deleted_by")] as JsonObject;
                            items.Add(new JsonObject
                            {
                                ["id"] = kv.Key, ["code"] = Str(t, "code"), ["title"] = Str(t, "title"),
                                ["can_restore"] = Str(t, "started_by") == r.UserId,
                                ["started_by"] = Person(h, r, Str(t, "started_by")),
                                ["deleted"] = new JsonObject { ["by_label"] = AuthEndpoints.Label(by), ["by_type"] = "USER", ["utc"] = Str(t, "deleted_utc"), ["removes_utc"] = Removes(t) },
                            });
                        }
                        return Ok(new JsonObject { ["topics"] = items, ["keep_days"] = 30 });
                    }
                    case "file":
                    {
                        var f = Obj(chat, "files")[r.Q("file")] as JsonObject;
                        if (f == null || Str(f, "topic") != r.Q("topic") || !Bool(f, "complete")) return Err(404, "ERR_NOT_FOUND", "no such file");
                        var bytes = Convert.FromBase64String(Str(f, "data_b64"));
                        return new Reply { Bytes = bytes, ContentType = Str(f, "mime").Length > 0 ? Str(f, "mime") : "application/octet-stream" };
                    }
                    default:
                        return Err(400, "ERR_INVALID_FIELD", "action " + r.Q("action") + " is not known", new JsonObject { ["field"] = "action" });
                }
            });

            h.Route("POST", "/coord/syndication/chat.php", r =>
            {
                var p = ProjectEndpoints.Find(h, r.UserId, r.S("site_name"));
                if (p == null) return Err(404, "ERR_NOT_FOUND", "no such project for this account");
                var chat = Obj(p, "chat");
                var topics = Obj(chat, "topics");
                string action = r.S("action");
                JsonObject t;
                switch (action)
                {
                    case "open":
                    {
                        string body = r.S("body").Trim();
                        if (body.Length == 0) return Err(400, "ERR_INVALID_FIELD", "body is required", new JsonObject { ["field"] = "body" });
                        string id = "T-" + RandomHex(6);
                        string subject = r.S("subject").Trim();
                        t = new JsonObject
                        {
                            ["id"] = id,
                            ["code"] = NewCode(h),
                            ["title"] = subject.Length > 0 ? subject : Preview(body),
                            ["created_utc"] = Now(),
                            ["started_by"] = r.UserId,
                            ["to"] = r.Body["to"]?.DeepClone() ?? new JsonObject { ["type"] = "PROJECT" },
                            ["messages"] = new JsonArray(),
                        };
                        topics[id] = t;
                        var m = AddMessage(chat, t, r, body);
                        Bump(chat);
                        MiscEndpoints.Activity(h, p, r.User, "collaboration", "Started the chat " + Str(t, "code") + ": " + Str(t, "title"), Preview(body), id);
                        return Detail(h, r, chat, t, Str(m, "id"));
                    }
                    case "post":
                    {
                        t = topics[r.S("topic")] as JsonObject;
                        if (t == null || Str(t, "deleted_utc").Length > 0) return Err(404, "ERR_NOT_FOUND", "no such conversation");
                        string body = r.S("body").Trim();
                        if (body.Length == 0 && !(r.Body["attachments"] is JsonArray { Count: > 0 })) return Err(400, "ERR_INVALID_FIELD", "body is required", new JsonObject { ["field"] = "body" });
                        // The same request id twice stores the message once.
                        foreach (var x in Arr(t, "messages"))
                            if (x is JsonObject old && r.S("request_id").Length > 0 && Str(old, "request_id") == r.S("request_id"))
                                return Detail(h, r, chat, t, Str(old, "id"));
                        var m = AddMessage(chat, t, r, body);
                        Bump(chat);
                        MiscEndpoints.Activity(h, p, r.User, "collaboration", "Wrote in the chat " + Str(t, "code"), Preview(body), Str(t, "id"));
                        return Detail(h, r, chat, t, Str(m, "id"));
                    }
                    case "edit":
                    case "delete_message":
                    {
                        t = topics[r.S("topic")] as JsonObject;
                        if (t == null) return Err(404, "ERR_NOT_FOUND", "no such conversation");
                        var msgs = Arr(t, "messages");
                        var m = msgs.OfType<JsonObject>().FirstOrDefault(x => Str(x, "id") == r.S("message_id"));
                        if (m == null) return Err(404, "ERR_NOT_FOUND", "no such message");
                        if (Str(m, "by") != r.UserId) return Err(403, "ERR_NOT_AUTHOR", "only who wrote this message can change it");
                        if (ReadByOthers(t, m, r.UserId)) return Err(409, "ERR_ALREADY_READ", "someone has already read this message");
                        if (action == "edit")
                        {
                            Arr(m, "edits").Add(new JsonObject { ["field"] = "body", ["original"] = Str(m, "body"), ["utc"] = Now(), ["provenance"] = "author" });
                            m["body"] = r.S("body").Trim();
                            m["edited_utc"] = Now();
                        }
                        else msgs.Remove(m);
                        Bump(chat);
                        return Detail(h, r, chat, t);
                    }
                    case "delete":
                    case "restore":
                    case "purge":
                    {
                        t = topics[r.S("topic")] as JsonObject;
                        if (t == null) return Err(404, "ERR_NOT_FOUND", "no such conversation");
                        if (Str(t, "started_by") != r.UserId && ProjectEndpoints.RoleOf(p, r.UserId) != ProjectEndpoints.Owner)
                            return Err(403, "ERR_NOT_ASKER", "only who started this conversation can do this");
                        if (action == "delete") { t["deleted_utc"] = Now(); t["deleted_by"] = r.UserId; }
                        else if (action == "restore") { t.Remove("deleted_utc"); t.Remove("deleted_by"); }
                        else topics.Remove(Str(t, "id"));
                        Bump(chat);
                        return Ok(new JsonObject { ["revision"] = Rev(chat) });
                    }
                    case "upload_begin":
                    {
                        long size = Num(r.Body, "size");
                        if (size <= 0 || size > FileBytes) return Err(413, "ERR_ATTACHMENT_SIZE", "the file is empty or larger than " + FileBytes + " bytes");
                        string name = r.S("name");
                        string ext = Path.GetExtension(name).TrimStart('.').ToLowerInvariant();
                        if (new[] { "exe", "dll", "bat", "cmd", "sh", "php", "js", "ps1" }.Contains(ext)) return Err(415, "ERR_ATTACHMENT_TYPE", "this type of file is not accepted");
                        string id = "up-" + RandomHex(8);
                        Obj(chat, "files")[id] = new JsonObject
                        {
                            ["topic"] = r.S("topic"), ["name"] = name, ["size"] = size, ["sha256"] = r.S("sha256").ToLowerInvariant(),
                            ["by"] = r.UserId, ["data_b64"] = "", ["complete"] = false, ["next_index"] = 0,
                        };
                        return Ok(new JsonObject { ["upload_id"] = id, ["chunk_bytes"] = ChunkBytes, ["received_bytes"] = 0 });
                    }
                    case "upload_chunk":
                    {
                        var f = Obj(chat, "files")[r.S("upload_id")] as JsonObject;
                        if (f == null || Str(f, "by") != r.UserId || Bool(f, "complete")) return Err(404, "ERR_NOT_FOUND", "no such upload");
                        if (Num(r.Body, "index") != Num(f, "next_index")) return Err(409, "ERR_CHUNK_ORDER", "expected chunk " + Num(f, "next_index"));
                        byte[] have = Convert.FromBase64String(Str(f, "data_b64"));
                        byte[] add = Convert.FromBase64String(r.S("data_b64"));
                        byte[] all = have.Concat(add).ToArray();
                        if (all.Length > Num(f, "size")) return Err(413, "ERR_ATTACHMENT_SIZE", "more bytes than announced");
                        f["data_b64"] = Convert.ToBase64String(all);
                        f["next_index"] = Num(f, "next_index") + 1;
                        return Ok(new JsonObject { ["upload_id"] = r.S("upload_id"), ["received_bytes"] = all.Length });
                    }
                    case "upload_end":
                    {
                        string id = r.S("upload_id");
                        var f = Obj(chat, "files")[id] as JsonObject;
                        if (f == null || Str(f, "by") != r.UserId) return Err(404, "ERR_NOT_FOUND", "no such upload");
                        byte[] all = Convert.FromBase64String(Str(f, "data_b64"));
                        string sha = Convert.ToHexString(SHA256.HashData(all)).ToLowerInvariant();
                        if (all.Length != Num(f, "size") || (Str(f, "sha256").Length > 0 && sha != Str(f, "sha256")))
                            return Err(422, "ERR_ATTACHMENT_MISMATCH", "the received file does not match its size or hash");
                        f["complete"] = true;
                        f["sha256"] = sha;
                        return Ok(new JsonObject { ["attachment"] = Attachment(id, f) });
                    }
                    default:
                        return Err(400, "ERR_INVALID_FIELD", "action " + action + " is not known", new JsonObject { ["field"] = "action" });
                }
            });
        }

        static string Rev(JsonObject chat) => "r" + Num(chat, "revision");
        static void Bump(JsonObject chat) => chat["revision"] = Num(chat, "revision") + 1;
        static string Preview(string body) { string b = body.Replace("\n", " ").Trim(); return b.Length > 60 ? b.Substring(0, 60) : b; }
        static string Removes(JsonObject t) =>
            DateTime.TryParse(Str(t, "deleted_utc"), null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var d) ? d.AddDays(30).ToString("yyyy-MM-ddTHH:mm:ssZ") : "";

        static JsonObject AddMessage(JsonObject chat, JsonObject t, Req r, string body)
        {
            var m = new JsonObject
            {
                ["id"] = "M-" + RandomHex(6),
                ["body"] = body,
                ["by"] = r.UserId,
                ["created_utc"] = Now(),
                ["request_id"] = r.S("request_id"),
                ["attachments"] = new JsonArray(),
            };
            if (r.Body["attachments"] is JsonArray ids)
                foreach (var n in ids)
                {
                    string fid = n?.GetValue<string>() ?? "";
                    if (Obj(chat, "files")[fid] is JsonObject f && Bool(f, "complete") && Str(f, "by") == r.UserId)
                    {
                        f["topic"] = Str(t, "id");
                        Arr(m, "attachments").Add(fid);
                    }
                }
            Arr(t, "messages").Add(m);
            Obj(t, "read")[r.UserId] = Arr(t, "messages").Count;
            return m;
        }

        static bool ReadByOthers(JsonObject t, JsonObject m, string uid)
        {
            int idx = Arr(t, "messages").IndexOf(m);
            foreach (var kv in Obj(t, "read"))
                if (kv.Key != uid && Num(Obj(t, "read"), kv.Key) > idx) return true;
            return false;
        }

        static JsonObject Person(StandInHost h, Req r, string uid)
        {
            var u = h.Store.Users[uid] as JsonObject;
            return new JsonObject
            {
                ["type"] = "USER",
                ["label"] = AuthEndpoints.Label(u),
                ["person_ref"] = Str(u, "person_ref"),
                ["full_name"] = (Str(u, "first_name") + " " + Str(u, "last_name")).Trim(),
                ["is_you"] = uid == r.UserId,
            };
        }

        /// <summary>A chat's short code, unused by any other chat on this stand-in.</summary>
        static string NewCode(StandInHost h) => NewCode(Topics(h).Select(x => Str(x.Topic, "code")).ToHashSet());

        /// <summary>A short code of six characters of the alphabet the client links (no 0, 1, I, L,
        /// O, U), not among the used ones.</summary>
        internal static string NewCode(ISet<string> used)
        {
            const string Alphabet = "23456789ABCDEFGHJKMNPQRSTVWXYZ";
            string code;
            do code = new string(Enumerable.Range(0, 6).Select(_ => Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)]).ToArray());
            while (used.Contains(code));
            return code;
        }

        static IEnumerable<(JsonObject Project, JsonObject Topic)> Topics(StandInHost h) =>
            h.Store.Projects.Select(kv => kv.Value as JsonObject).Where(p => p != null)
                .SelectMany(p => Obj(Obj(p, "chat"), "topics").Select(kv => (p, kv.Value as JsonObject))).Where(x => x.Item2 != null);

        /// <summary>/coord/project-search.php action "codes": each asked code of a chat the caller
        /// can read, with its site, id and title (the chats of active projects the caller is a
        /// member of, deleted chats left out).</summary>
        internal static Reply Codes(StandInHost h, Req r)
        {
            var asked = (r.Body["codes"] as JsonArray ?? new JsonArray()).Select(n => n?.GetValue<string>() ?? "").ToHashSet();
            var codes = new JsonObject();
            foreach (var (p, t) in Topics(h))
                if (asked.Contains(Str(t, "code")) && Str(t, "deleted_utc").Length == 0 && Str(p, "status") == "active" && ProjectEndpoints.Member(p, r.UserId) != null)
                    codes[Str(t, "code")] = new JsonObject { ["site_name"] = Str(p, "site_name"), ["id"] = Str(t, "id"), ["code"] = Str(t, "code"), ["title"] = Str(t, "title") };
            return Ok(new JsonObject { ["codes"] = codes });
        }

        static JsonObject Attachment(string id, JsonObject f) => new JsonObject
        {
            ["id"] = id, ["name"] = Str(f, "name"), ["size"] = Num(f, "size"), ["mime"] = Str(f, "mime"), ["sha256"] = Str(f, "sha256"),
        };

        static JsonObject TopicRow(StandInHost h, Req r, JsonObject t)
        {
            var msgs = Arr(t, "messages").OfType<JsonObject>().ToList();
            var last = msgs.LastOrDefault();
            int read = (int)Num(Obj(t, "read"), r.UserId);
            var row = new JsonObject
            {
                ["id"] = Str(t, "id"),
                ["code"] = Str(t, "code"),
                ["title"] = Str(t, "title"),
                ["preview"] = last == null ? "" : Preview(Str(last, "body")),
                ["created_utc"] = Str(t, "created_utc"),
                ["started_by"] = Person(h, r, Str(t, "started_by")),
                ["started_by_you"] = Str(t, "started_by") == r.UserId,
                ["unread"] = read < msgs.Count,
                ["needs_reply"] = last != null && Str(last, "by") != r.UserId,
                ["closed"] = false,
                ["can_delete"] = Str(t, "started_by") == r.UserId,
                ["messages"] = msgs.Count,
            };
            if (last != null) row["last"] = new JsonObject { ["utc"] = Str(last, "created_utc"), ["by"] = Person(h, r, Str(last, "by")) };
            return row;
        }

        static Reply List(StandInHost h, Req r, JsonObject p, JsonObject chat)
        {
            string filter = r.Q("filter"), q = r.Q("q").ToLowerInvariant();
            int sinceDays = int.TryParse(r.Q("since_days"), out var sd) ? sd : 0;
            int limit = int.TryParse(r.Q("limit"), out var li) && li > 0 ? li : 100;
            var rows = new List<JsonObject>();
            int all = 0, unread = 0, needs = 0, deleted = 0;
            foreach (var kv in Obj(chat, "topics"))
            {
                var t = kv.Value as JsonObject;
                if (t == null) continue;
                if (Str(t, "deleted_utc").Length > 0) { deleted++; continue; }
                var row = TopicRow(h, r, t);
                all++;
                if (Bool(row, "unread")) unread++;
                if (Bool(row, "needs_reply")) needs++;
                if (filter == "unread" && !Bool(row, "unread")) continue;
                if (filter == "needs_reply" && !Bool(row, "needs_reply")) continue;
                if (q.Length > 0 && !Str(t, "title").ToLowerInvariant().Contains(q)
                    && !Arr(t, "messages").OfType<JsonObject>().Any(m => Str(m, "body").ToLowerInvariant().Contains(q))) continue;
                if (sinceDays > 0 && row["last"] is JsonObject l && DateTime.TryParse(Str(l, "utc"), null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var lu) && lu < DateTime.UtcNow.AddDays(-sinceDays)) continue;
                rows.Add(row);
            }
            rows.Sort((a, b) => string.CompareOrdinal(LastUtc(b), LastUtc(a)));
            var people = new JsonArray();
            foreach (var kv in Obj(p, "members")) people.Add(Person(h, r, kv.Key));
            // Who a new chat can ask: the project's members, as the ask list reads them.
            var answerers = new JsonArray();
            foreach (var x in people.OfType<JsonObject>())
                answerers.Add(new JsonObject { ["user_label"] = Str(x, "label"), ["user_ref"] = Str(x, "person_ref"), ["full_name"] = Str(x, "full_name"), ["is_you"] = Bool(x, "is_you") });
            return Ok(new JsonObject
            {
                ["topics"] = new JsonArray(rows.Take(limit).Select(x => (JsonNode)x).ToArray()),
                ["total"] = rows.Count,
                ["counts"] = new JsonObject { ["all"] = all, ["unread"] = unread, ["needs_reply"] = needs, ["deleted"] = deleted },
                ["people"] = people,
                ["answerers"] = answerers,
                ["caps"] = new JsonObject { ["read"] = true, ["ask"] = true, ["answer"] = true },
                ["revision"] = Rev(chat),
                ["limits"] = Limits(chat),
            });
        }

        static string LastUtc(JsonObject row) => row["last"] is JsonObject l ? Str(l, "utc") : Str(row, "created_utc");

        static JsonObject Limits(JsonObject chat)
        {
            long used = Obj(chat, "files").Select(kv => kv.Value as JsonObject).Where(f => f != null && Bool(f, "complete")).Sum(f => Num(f, "size"));
            return new JsonObject { ["file_bytes"] = FileBytes, ["files_per_message"] = 10, ["project_bytes"] = 500L * 1024 * 1024, ["project_used_bytes"] = used, ["chunk_bytes"] = ChunkBytes, ["new_topic"] = true };
        }

        static Reply Detail(StandInHost h, Req r, JsonObject chat, JsonObject t, string messageId = "")
        {
            var msgs = new JsonArray();
            foreach (var x in Arr(t, "messages"))
            {
                var m = x as JsonObject;
                if (m == null) continue;
                bool mine = Str(m, "by") == r.UserId;
                bool readByOthers = ReadByOthers(t, m, r.UserId);
                var atts = new JsonArray();
                foreach (var a in Arr(m, "attachments"))
                {
                    string fid = a?.GetValue<string>() ?? "";
                    if (Obj(chat, "files")[fid] is JsonObject f) atts.Add(Attachment(fid, f));
                }
                var row = new JsonObject
                {
                    ["id"] = Str(m, "id"),
                    ["conversation_id"] = Str(t, "id"),
                    ["body"] = Str(m, "body"),
                    ["created_utc"] = Str(m, "created_utc"),
                    ["by"] = Person(h, r, Str(m, "by")),
                    ["mine"] = mine,
                    ["can_edit"] = mine && !readByOthers,
                    ["can_delete"] = mine && !readByOthers,
                    ["read_by_others"] = readByOthers,
                    ["edits"] = m["edits"]?.DeepClone() ?? new JsonArray(),
                    ["attachments"] = atts,
                };
                if (Str(m, "edited_utc").Length > 0) row["edited_utc"] = Str(m, "edited_utc");
                msgs.Add(row);
            }
            var d = new JsonObject
            {
                ["topic"] = TopicRow(h, r, t),
                ["messages"] = msgs,
                ["total_messages"] = msgs.Count,
                ["can"] = new JsonObject { ["post"] = true, ["delete"] = Str(t, "started_by") == r.UserId },
                ["revision"] = Rev(chat),
                ["limits"] = Limits(chat),
            };
            if (messageId.Length > 0) d["message_id"] = messageId;
            return Ok(d);
        }
    }
}
