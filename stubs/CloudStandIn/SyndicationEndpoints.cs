/*
 * STAND-IN, not the real service. The question-and-answer side of a project's conversations, as
 * SyndicationClient (the app) and the agent bridge's syndication_* tools (AgentControlBridge) call
 * it. One store per project ("questions"): a question (Q-n) with its subject, body, target and tags,
 * and its messages (answers A-n, clarification requests and clarifications, comments Q-n:C-m).
 * The people's side: /coord/syndication/list|get (GET), ask|reply|cancel|link (POST),
 * conversation.php (GET action=similar by shared words; POST restore / purge / accept) and
 * notifications.php (answers and clarification requests on the caller's questions since a time).
 * The agents' side, /agent/syndication/*.php (POST, the bridge adds site_name and grant_id):
 * list, get, search, ask, claim, answer, clarify, cancel, comment, post, edit, delete_message, and
 * /agent/sessions/needs_reply.php (the conversations waiting for this side, finish_session's check).
 * A call under /agent/ acts as the agent of the signed-in person, named by its grant. Nothing here
 * routes or answers by itself: every answer is one a person or an agent sent.
 */
using System.Text.Json.Nodes;
using static GalsaTra.Stubs.CloudStandIn.StandInHost;
using static GalsaTra.Stubs.CloudStandIn.StandInStore;

namespace GalsaTra.Stubs.CloudStandIn
{
    internal static class SyndicationEndpoints
    {
        const int KeepDays = 30;

        internal static void Map(StandInHost h)
        {
            foreach (var side in new[] { "/coord", "/agent" })
            {
                string m = side == "/coord" ? "GET" : "POST";
                h.Route(m, side + "/syndication/list.php", r => WithProject(h, r, (p, qs) => List(h, r, p, qs, false)));
                h.Route(m, side + "/syndication/get.php", r => WithProject(h, r, (p, qs) => Thread(h, r, p, Find(qs, r))));
                h.Route("POST", side + "/syndication/ask.php", r => WithProject(h, r, (p, qs) => Ask(h, r, p, qs)));
                h.Route("POST", side + "/syndication/cancel.php", r => WithProject(h, r, (p, qs) => Cancel(h, r, p, Find(qs, r))));
            }
            h.Route("POST", "/agent/syndication/search.php", r => WithProject(h, r, (p, qs) => List(h, r, p, qs, true)));
            h.Route("POST", "/coord/syndication/reply.php", r => WithProject(h, r, (p, qs) => Reply(h, r, p, Find(qs, r), "")));
            h.Route("POST", "/agent/syndication/answer.php", r => WithProject(h, r, (p, qs) => Reply(h, r, p, Find(qs, r), "ANSWER")));
            h.Route("POST", "/agent/syndication/clarify.php", r => WithProject(h, r, (p, qs) => Reply(h, r, p, Find(qs, r), "CLARIFICATION_REQUEST")));
            h.Route("POST", "/agent/syndication/comment.php", r => WithProject(h, r, (p, qs) => Reply(h, r, p, Find(qs, r), "COMMENT")));
            h.Route("POST", "/agent/syndication/post.php", r => WithProject(h, r, (p, qs) => Reply(h, r, p, Find(qs, r), "POST")));
            h.Route("POST", "/agent/syndication/claim.php", r => WithProject(h, r, (p, qs) =>
            {
                var q = Find(qs, r);
                if (q == null) return NoQuestion();
                if (Str(r.Body, "release") == "true") q.Remove("claimed_by");
                else q["claimed_by"] = Actor(h, r);
                q["updated_utc"] = Now();
                return Ok(new JsonObject { ["question"] = Row(h, r, q, true) });
            }));
            // An answer promoted into a plan or a rule names the item it became.
            h.Route("POST", "/coord/syndication/link.php", r => WithProject(h, r, (p, qs) =>
            {
                foreach (var q in All(qs))
                {
                    var a = Answers(q).FirstOrDefault(x => Str(x, "id") == r.S("answer_id"));
                    if (a == null) continue;
                    if (r.S("item_id").Length == 0) return Err(400, "ERR_INVALID_FIELD", "item_id is required", new JsonObject { ["field"] = "item_id" });
                    Arr(a, "linked_items").Add(r.S("item_id"));
                    q["updated_utc"] = Now();
                    return Ok(new JsonObject { ["question"] = Row(h, r, q, true), ["answer_id"] = Str(a, "id"), ["item_id"] = r.S("item_id") });
                }
                return Err(404, "ERR_NOT_FOUND", "no such answer in this project");
            }));
            // finish_session's check: the conversations waiting for this side (as waiting_for_you in the rows).
            h.Route("POST", "/agent/sessions/needs_reply.php", r => WithProject(h, r, (p, qs) =>
            {
                var waiting = new JsonArray();
                foreach (var q in All(qs).Where(x => !Deleted(x)))
                {
                    bool mine = Asker(q, r.UserId);
                    if (!mine && Str(q, "status") == "PENDING" || mine && Str(q, "status") == "NEEDS_CLARIFICATION")
                        waiting.Add(new JsonObject { ["code"] = Str(q, "short_code"), ["id"] = Str(q, "id"), ["subject"] = Str(q, "subject"), ["status"] = Str(q, "status") });
                }
                return Ok(new JsonObject { ["needs_reply_pending"] = waiting.Count, ["conversations"] = waiting });
            }));
            h.Route("POST", "/agent/syndication/edit.php", r => WithProject(h, r, (p, qs) => EditMessage(h, r, p, qs, false)));
            h.Route("POST", "/agent/syndication/delete_message.php", r => WithProject(h, r, (p, qs) => EditMessage(h, r, p, qs, true)));

            h.Route("GET", "/coord/syndication/conversation.php", r => WithProject(h, r, (p, qs) =>
            {
                if (r.Q("action") != "similar") return Err(400, "ERR_INVALID_FIELD", "action must be similar", new JsonObject { ["field"] = "action" });
                var words = Words(r.Q("q"));
                var rows = new JsonArray();
                foreach (var q in All(qs).Where(x => !Deleted(x)))
                {
                    var mine = Words(Str(q, "subject") + " " + Str(q, "body"));
                    int shared = words.Count(w => mine.Contains(w));
                    if (words.Count == 0 || shared == 0) continue;
                    double score = (double)shared / words.Count;
                    rows.Add(new JsonObject
                    {
                        ["id"] = Str(q, "id"), ["short_code"] = Str(q, "short_code"), ["subject"] = Str(q, "subject"), ["status"] = Str(q, "status"),
                        ["why"] = shared + " shared word" + (shared == 1 ? "" : "s"), ["answers"] = Answers(q).Count, ["accepted"] = Str(q, "accepted_answer_id").Length > 0,
                        ["strong"] = score >= 0.8, ["score"] = score, ["created_utc"] = Str(q, "created_utc"),
                    });
                }
                return Ok(new JsonObject { ["similar"] = rows });
            }));

            h.Route("POST", "/coord/syndication/conversation.php", r => WithProject(h, r, (p, qs) =>
            {
                var q = Find(qs, r);
                if (q == null) return NoQuestion();
                string action = r.S("action");
                switch (action)
                {
                    case "restore":
                    case "purge":
                        if (!Asker(q, r.UserId)) return Err(403, "ERR_NOT_ASKER", "only who asked this question can do this");
                        if (!Deleted(q)) return Err(409, "ERR_NOT_DELETED", "this question is not deleted");
                        if (action == "purge") { qs.Remove(Str(q, "id")); return Ok(new JsonObject { ["purged"] = Str(q, "id") }); }
                        q["status"] = Str(q, "status_before").Length > 0 ? Str(q, "status_before") : "PENDING";
                        q.Remove("deleted"); q.Remove("status_before");
                        q["updated_utc"] = Now();
                        return Thread(h, r, p, q);
                    case "accept":
                    {
                        if (!Asker(q, r.UserId)) return Err(403, "ERR_NOT_ASKER", "only who asked this question can accept an answer");
                        var a = Answers(q).FirstOrDefault(x => Str(x, "id") == r.S("answer_id") && Str(x, "kind") == "ANSWER");
                        if (a == null) return Err(404, "ERR_NOT_FOUND", "no such answer to this question");
                        q["accepted_answer_id"] = Str(a, "id");
                        q["accepted_by"] = new JsonObject { ["label"] = AuthEndpoints.Label(r.User) };
                        q["updated_utc"] = Now();
                        return Thread(h, r, p, q);
                    }
                    default:
                        return Err(400, "ERR_INVALID_FIELD", "action " + action + " is not known", new JsonObject { ["field"] = "action" });
                }
            }));

            // Answers and clarification requests on the caller's questions, in every project they
            // belong to, since the time asked for.
            h.Route("GET", "/coord/syndication/notifications.php", r =>
            {
                DateTime since = DateTime.TryParse(r.Q("since"), null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var s) ? s : DateTime.UtcNow.AddDays(-7);
                var items = new JsonArray();
                foreach (var kv in h.Store.Projects)
                {
                    if (kv.Value is not JsonObject p || ProjectEndpoints.Member(p, r.UserId) == null) continue;
                    foreach (var q in All(Obj(p, "questions")).Where(x => Asker(x, r.UserId) && !Deleted(x)))
                        foreach (var a in Answers(q))
                        {
                            string kind = Str(a, "kind") == "ANSWER" ? "ANSWERED" : Str(a, "kind") == "CLARIFICATION_REQUEST" ? "NEEDS_CLARIFICATION" : "";
                            if (kind.Length == 0 || Str(a, "by_uid") == r.UserId && Str(a, "by_type") == "USER") continue;
                            if (!DateTime.TryParse(Str(a, "created_utc"), null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var at) || at <= since) continue;
                            items.Add(new JsonObject
                            {
                                ["key"] = Str(a, "id"), ["id"] = Str(a, "id"), ["kind"] = kind, ["section"] = "syndication",
                                ["site_name"] = Str(p, "site_name"), ["question_id"] = Str(q, "id"), ["item_id"] = Str(q, "id"),
                                ["code"] = Str(q, "short_code"), ["subject"] = Str(q, "subject"), ["title"] = Str(q, "subject"),
                                ["by"] = new JsonObject { ["type"] = Str(a, "by_type"), ["label"] = Str(a["by"] as JsonObject, "label") }, ["utc"] = Str(a, "created_utc"),
                            });
                        }
                }
                return Ok(new JsonObject { ["items"] = items, ["now_utc"] = Now() });
            });
        }

        // ---- the store ----

        static Reply WithProject(StandInHost h, Req r, Func<JsonObject, JsonObject, Reply> f)
        {
            var p = ProjectEndpoints.Find(h, r.UserId, r.Arg("site_name"));
            if (p == null) return Err(404, "ERR_NOT_FOUND", "no such project for this account");
            return f(p, Obj(p, "questions"));
        }

        static IEnumerable<JsonObject> All(JsonObject qs) => qs.Select(kv => kv.Value as JsonObject).Where(x => x != null)!;
        static JsonObject Find(JsonObject qs, Req r) => qs[r.Arg("question_id")] as JsonObject;
        static List<JsonObject> Answers(JsonObject q) => Arr(q, "messages").OfType<JsonObject>().ToList();
        static bool Deleted(JsonObject q) => q["deleted"] is JsonObject;
        static bool Asker(JsonObject q, string uid) => Str(Obj(q, "created_by"), "uid") == uid;
        static bool Waiting(string s) => s != "ANSWERED" && s != "CANCELLED" && s != "SUPERSEDED";
        static Reply NoQuestion() => Err(404, "ERR_NOT_FOUND", "no such question in this project");
        static HashSet<string> Words(string s) =>
            new HashSet<string>((s ?? "").ToLowerInvariant().Split(new[] { ' ', '\n', '\r', '\t', ',', '.', '?', '!', ':', ';', '(', ')', '"', '\'' }, StringSplitOptions.RemoveEmptyEntries).Where(w => w.Length > 2));

        /// <summary>Who is acting: the person, or their agent when the call came through the agent plane.</summary>
        static JsonObject Actor(StandInHost h, Req r)
        {
            bool agent = r.Path.StartsWith("/agent/", StringComparison.OrdinalIgnoreCase);
            string session = r.Arg("grant_id");
            if (session.Length == 0 && r.Capability != null) session = Str(r.Capability, "sid");
            var a = new JsonObject { ["uid"] = r.UserId, ["type"] = agent ? "AGENT" : "USER", ["session_ref"] = agent ? session : "" };
            var s = agent ? h.Store.Section("agent_sessions")[session] as JsonObject : null;
            a["label"] = agent ? (Str(s, "actor_label").Length > 0 ? Str(s, "actor_label") : "Agent of " + AuthEndpoints.Label(r.User)) : AuthEndpoints.Label(r.User);
            return a;
        }

        static JsonObject ActorOut(StandInHost h, Req r, JsonObject a)
        {
            if (a == null) return null;
            var u = h.Store.Users[Str(a, "uid")] as JsonObject;
            bool mine = Str(a, "uid") == r.UserId;
            return new JsonObject
            {
                ["type"] = Str(a, "type"), ["label"] = Str(a, "label"), ["session_ref"] = Str(a, "session_ref"),
                ["person_ref"] = Str(u, "person_ref"), ["full_name"] = (Str(u, "first_name") + " " + Str(u, "last_name")).Trim(),
                ["is_you"] = mine && Str(a, "type") == "USER", ["is_your_agent"] = mine && Str(a, "type") == "AGENT",
            };
        }

        // ---- rows ----

        static JsonObject Row(StandInHost h, Req r, JsonObject q, bool withMessages)
        {
            var msgs = Answers(q);
            var answers = msgs.Where(a => Str(a, "kind") == "ANSWER").ToList();
            var lastAnswer = answers.LastOrDefault();
            bool mine = Asker(q, r.UserId);
            var row = new JsonObject
            {
                ["id"] = Str(q, "id"), ["short_code"] = Str(q, "short_code"), ["subject"] = Str(q, "subject"), ["body"] = Str(q, "body"),
                ["excerpt"] = Str(q, "body").Length > 160 ? Str(q, "body").Substring(0, 160) : Str(q, "body"),
                ["type"] = "QUESTION", ["status"] = Str(q, "status"), ["priority"] = "NORMAL",
                ["created_utc"] = Str(q, "created_utc"), ["updated_utc"] = Str(q, "updated_utc"),
                ["created_by"] = ActorOut(h, r, Obj(q, "created_by")),
                ["target"] = q["target"]?.DeepClone() ?? new JsonObject { ["type"] = "PROJECT" },
                ["tags"] = q["tags"]?.DeepClone() ?? new JsonArray(),
                ["box"] = mine ? "sent" : "received",
                ["can_delete"] = mine && Waiting(Str(q, "status")) && !Deleted(q),
                ["can_restore"] = mine && Deleted(q),
                ["waiting_for_you"] = !mine && Str(q, "status") == "PENDING" || mine && Str(q, "status") == "NEEDS_CLARIFICATION",
                ["accepted_answer_id"] = Str(q, "accepted_answer_id"),
                ["last_activity_utc"] = msgs.Count > 0 ? Str(msgs[^1], "created_utc") : Str(q, "created_utc"),
                ["stats"] = new JsonObject { ["answers"] = answers.Count, ["comments"] = msgs.Count(a => Str(a, "kind") == "COMMENT") },
            };
            if (q["accepted_by"] is JsonObject ab) row["accepted_by"] = ab.DeepClone();
            if (q["claimed_by"] is JsonObject cb) row["assigned_to"] = new JsonObject { ["label"] = Str(cb, "label"), ["is_your_agent"] = Str(cb, "uid") == r.UserId };
            if (lastAnswer != null) { row["answered_utc"] = Str(lastAnswer, "created_utc"); row["answered_by"] = ActorOut(h, r, lastAnswer["by"] as JsonObject); }
            if (q["deleted"] is JsonObject d)
                row["deleted"] = new JsonObject
                {
                    ["by_label"] = Str(d, "by_label"), ["by_type"] = Str(d, "by_type"), ["utc"] = Str(d, "utc"), ["reason"] = Str(d, "reason"),
                    ["removes_utc"] = DateTime.TryParse(Str(d, "utc"), null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var du) ? du.AddDays(KeepDays).ToString("yyyy-MM-ddTHH:mm:ssZ") : "",
                };
            if (withMessages)
            {
                var arr = new JsonArray();
                foreach (var a in msgs)
                    arr.Add(new JsonObject
                    {
                        ["id"] = Str(a, "id"), ["question_id"] = Str(q, "id"), ["kind"] = Str(a, "kind"), ["body"] = Str(a, "body"),
                        ["confidence"] = Str(a, "confidence"), ["limitations"] = Str(a, "limitations"), ["outcome"] = Str(a, "outcome"),
                        ["created_utc"] = Str(a, "created_utc"), ["answered_by"] = ActorOut(h, r, a["by"] as JsonObject),
                        ["edited_utc"] = Str(a, "edited_utc"),
                    });
                row["answers"] = arr;
            }
            else row["answers"] = answers.Count;
            return row;
        }

        static Reply List(StandInHost h, Req r, JsonObject p, JsonObject qs, bool search)
        {
            string box = r.Arg("box").ToLowerInvariant(), view = r.Arg("view"), state = r.Arg("state"), sort = r.Arg("sort");
            string tag = r.Arg("tag"), who = r.Arg("who"), text = r.Arg("q").ToLowerInvariant(), status = r.Arg("status").ToUpperInvariant();
            int limit = int.TryParse(r.Arg("limit"), out var li) && li > 0 ? li : 50;
            int offset = int.TryParse(r.Arg("offset"), out var of) && of > 0 ? of : 0;
            int sinceDays = int.TryParse(r.Arg("since_days"), out var sd) ? sd : 0;
            var live = All(qs).Where(q => !Deleted(q)).ToList();
            var rows = new List<JsonObject>();
            foreach (var q in view == "deleted" ? All(qs).Where(Deleted) : live)
            {
                bool mine = Asker(q, r.UserId);
                var msgs = Answers(q);
                if (view != "deleted" && !search)
                {
                    if (box == "sent" || box == "asked_by_me") { if (!mine) continue; }
                    else if (box == "answers_received") { if (!mine || !msgs.Any(a => Str(a, "kind") == "ANSWER")) continue; }
                    else if (box == "assigned_to_me" || box == "assigned_to_my_user")
                    {
                        bool toMe = Str(q["target"] as JsonObject, "user_ref") == Str(r.User, "person_ref") || Str(q["claimed_by"] as JsonObject, "uid") == r.UserId;
                        if (!toMe) continue;
                    }
                    else if (mine) continue;   // received, and the agents' other boxes: what others asked
                }
                if (state == "waiting" && !Waiting(Str(q, "status"))) continue;
                if (state == "answered" && Str(q, "status") != "ANSWERED") continue;
                if (state == "closed" && Str(q, "status") != "SUPERSEDED") continue;
                if (status.Length > 0 && Str(q, "status") != status) continue;
                if (r.Arg("accepted") == "yes" && Str(q, "accepted_answer_id").Length == 0) continue;
                if (r.Arg("accepted") == "no" && Str(q, "accepted_answer_id").Length > 0) continue;
                if (tag.Length > 0 && !(q["tags"] as JsonArray ?? new JsonArray()).Any(t => t?.GetValue<string>() == tag)) continue;
                if (who.Length > 0 && Str(h.Store.Users[Str(Obj(q, "created_by"), "uid")] as JsonObject, "person_ref") != who) continue;
                if (text.Length > 0 && !(Str(q, "subject") + "\n" + Str(q, "body") + "\n" + string.Join("\n", msgs.Select(a => Str(a, "body")))).ToLowerInvariant().Contains(text)) continue;
                if (sinceDays > 0 && DateTime.TryParse(Str(q, "created_utc"), null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var cu) && cu < DateTime.UtcNow.AddDays(-sinceDays)) continue;
                rows.Add(Row(h, r, q, false));
            }
            if (sort == "newest" || sort == "unanswered") rows.Sort((a, b) => string.CompareOrdinal(Str(b, "created_utc"), Str(a, "created_utc")));
            else rows.Sort((a, b) => string.CompareOrdinal(Str(b, "last_activity_utc"), Str(a, "last_activity_utc")));
            var people = new JsonArray();
            foreach (var kv in Obj(p, "members"))
            {
                var u = h.Store.Users[kv.Key] as JsonObject;
                people.Add(new JsonObject { ["label"] = AuthEndpoints.Label(u), ["person_ref"] = Str(u, "person_ref") });
            }
            var received = live.Where(q => !Asker(q, r.UserId)).ToList();
            var sent = live.Where(q => Asker(q, r.UserId)).ToList();
            var data = new JsonObject
            {
                ["questions"] = new JsonArray(rows.Skip(offset).Take(limit).Select(x => (JsonNode)x).ToArray()),
                ["total"] = rows.Count,
                ["box"] = view == "deleted" ? "" : (box.Length > 0 ? box : "received"),
                ["counts"] = new JsonObject
                {
                    ["all"] = live.Count, ["waiting"] = live.Count(q => Waiting(Str(q, "status"))), ["answered"] = live.Count(q => Str(q, "status") == "ANSWERED"),
                    ["for_me"] = received.Count(q => Str(q["target"] as JsonObject, "user_ref") == Str(r.User, "person_ref")),
                    ["asked_by_me"] = sent.Count(q => Str(Obj(q, "created_by"), "type") == "USER"),
                    ["received"] = received.Count, ["received_waiting"] = received.Count(q => Waiting(Str(q, "status"))),
                    ["sent"] = sent.Count, ["sent_open"] = sent.Count(q => Waiting(Str(q, "status"))),
                    ["deleted"] = All(qs).Count(Deleted),
                },
                ["caps"] = new JsonObject { ["read"] = true, ["ask"] = true, ["answer"] = true, ["manage"] = ProjectEndpoints.RoleOf(p, r.UserId) == ProjectEndpoints.Owner },
                ["people"] = people,
            };
            if (offset + limit < rows.Count) data["next_offset"] = offset + limit;
            return Ok(data);
        }

        static Reply Thread(StandInHost h, Req r, JsonObject p, JsonObject q)
        {
            if (q == null) return NoQuestion();
            return Ok(new JsonObject
            {
                ["thread"] = new JsonArray(Row(h, r, q, true)),
                ["root_question_id"] = Str(q, "id"),
                ["linked"] = new JsonArray(), ["related"] = new JsonArray(),
            });
        }

        // ---- writes ----

        /// <summary>A request id seen before on this question gives the stored result again.</summary>
        static bool Seen(JsonObject q, Req r) => r.Arg("request_id").Length > 0 && Arr(q, "request_ids").Any(x => x?.GetValue<string>() == r.Arg("request_id"));
        static void Remember(JsonObject q, Req r) { if (r.Arg("request_id").Length > 0) Arr(q, "request_ids").Add(r.Arg("request_id")); }

        static Reply Ask(StandInHost h, Req r, JsonObject p, JsonObject qs)
        {
            var again = All(qs).FirstOrDefault(q => Seen(q, r));
            if (again != null) return Ok(new JsonObject { ["question"] = Row(h, r, again, false) });
            string subject = r.S("subject").Trim(), body = r.S("body").Trim();
            if (subject.Length == 0) return Err(400, "ERR_INVALID_FIELD", "subject is required", new JsonObject { ["field"] = "subject" });
            if (body.Length == 0) return Err(400, "ERR_INVALID_FIELD", "body is required", new JsonObject { ["field"] = "body" });
            int n = h.Store.NextCounter("questions");
            var q = new JsonObject
            {
                ["id"] = "Q-" + n, ["short_code"] = "Q" + n, ["subject"] = subject, ["body"] = body, ["status"] = "PENDING",
                ["created_utc"] = Now(), ["updated_utc"] = Now(), ["created_by"] = Actor(h, r),
                ["target"] = (r.Body["target"] ?? r.Body["to"])?.DeepClone() ?? new JsonObject { ["type"] = "PROJECT" },
                ["tags"] = r.Body["tags"]?.DeepClone() ?? new JsonArray(), ["messages"] = new JsonArray(),
            };
            Remember(q, r);
            qs[Str(q, "id")] = q;
            MiscEndpoints.Activity(h, p, r.User, "collaboration", "Asked " + Str(q, "short_code") + ": " + subject, body, Str(q, "id"));
            return Ok(new JsonObject { ["question"] = Row(h, r, q, false) });
        }

        /// <summary>
        /// One message on a question. kind "" (the app's reply) answers someone else's question and
        /// clarifies one's own; "POST" (the agents' post) is a comment that may ask for a reply.
        /// </summary>
        static Reply Reply(StandInHost h, Req r, JsonObject p, JsonObject q, string kind)
        {
            if (q == null) return NoQuestion();
            if (Deleted(q)) return Err(409, "ERR_QUESTION_DELETED", "this question was deleted");
            var known = Answers(q).FirstOrDefault(a => r.Arg("request_id").Length > 0 && Str(a, "request_id") == r.Arg("request_id"));
            if (known != null) return Written(h, r, q, known);
            string body = r.S("body").Trim();
            if (body.Length == 0) return Err(400, "ERR_INVALID_FIELD", "body is required", new JsonObject { ["field"] = "body" });
            bool asker = Asker(q, r.UserId);
            if (kind.Length == 0 || kind == "ANSWER" && asker && Str(q, "status") == "NEEDS_CLARIFICATION")
                kind = asker ? (Str(q, "status") == "NEEDS_CLARIFICATION" ? "CLARIFICATION" : "COMMENT") : "ANSWER";
            if (kind == "POST") kind = "COMMENT";
            string id = kind == "COMMENT" ? Str(q, "id") + ":C-" + (Answers(q).Count(a => Str(a, "kind") == "COMMENT") + 1) : "A-" + h.Store.NextCounter("answers");
            var m = new JsonObject
            {
                ["id"] = id, ["kind"] = kind, ["body"] = body, ["by"] = Actor(h, r), ["by_uid"] = r.UserId,
                ["by_type"] = r.Path.StartsWith("/agent/", StringComparison.OrdinalIgnoreCase) ? "AGENT" : "USER",
                ["confidence"] = r.S("confidence"), ["limitations"] = r.S("limitations"), ["outcome"] = r.S("outcome"),
                ["created_utc"] = Now(), ["request_id"] = r.Arg("request_id"),
            };
            Arr(q, "messages").Add(m);
            if (kind == "ANSWER") q["status"] = "ANSWERED";
            else if (kind == "CLARIFICATION_REQUEST") q["status"] = "NEEDS_CLARIFICATION";
            else if (kind == "CLARIFICATION" || Str(r.Body, "needs_reply") == "true") q["status"] = "PENDING";
            q["updated_utc"] = Now();
            MiscEndpoints.Activity(h, p, r.User, "collaboration",
                (kind == "ANSWER" ? "Answered " : kind == "CLARIFICATION_REQUEST" ? "Asked to clarify " : "Wrote in ") + Str(q, "short_code") + ": " + Str(q, "subject"), body, Str(q, "id"));
            return Written(h, r, q, m);
        }

        static Reply Written(StandInHost h, Req r, JsonObject q, JsonObject m)
        {
            var d = new JsonObject
            {
                ["question"] = Row(h, r, q, true),
                ["thread"] = new JsonArray(Row(h, r, q, true)),
                ["root_question_id"] = Str(q, "id"),
            };
            d[Str(m, "kind") == "COMMENT" ? "comment_id" : "answer_id"] = Str(m, "id");
            return Ok(d);
        }

        static Reply Cancel(StandInHost h, Req r, JsonObject p, JsonObject q)
        {
            if (q == null) return NoQuestion();
            if (!Asker(q, r.UserId)) return Err(403, "ERR_NOT_ASKER", "only who asked this question can withdraw it");
            if (Deleted(q)) return Ok(new JsonObject { ["question"] = Row(h, r, q, false) });
            var by = Actor(h, r);
            q["status_before"] = Str(q, "status");
            q["status"] = "CANCELLED";
            q["deleted"] = new JsonObject { ["by_label"] = Str(by, "label"), ["by_type"] = Str(by, "type"), ["utc"] = Now(), ["reason"] = r.S("reason") };
            q["updated_utc"] = Now();
            return Ok(new JsonObject { ["question"] = Row(h, r, q, false) });
        }

        static Reply EditMessage(StandInHost h, Req r, JsonObject p, JsonObject qs, bool delete)
        {
            string mid = r.S("message_id");
            string qid = mid.Contains(":C-") ? mid.Substring(0, mid.IndexOf(":C-", StringComparison.Ordinal)) : r.Arg("question_id");
            JsonObject q = qs[qid] as JsonObject, m = null;
            if (mid.StartsWith("A-", StringComparison.Ordinal))
                foreach (var x in All(qs)) { m = Answers(x).FirstOrDefault(a => Str(a, "id") == mid); if (m != null) { q = x; break; } }
            else if (q != null && mid.Contains(":C-")) m = Answers(q).FirstOrDefault(a => Str(a, "id") == mid);
            if (q == null) return NoQuestion();
            if (m == null && !delete && mid == Str(q, "id"))
            {
                // The question's own text.
                if (!Asker(q, r.UserId)) return Err(403, "ERR_NOT_AUTHOR", "only who wrote this message can change it");
                q["body"] = r.S("body").Trim(); q["updated_utc"] = Now();
                return Ok(new JsonObject { ["question"] = Row(h, r, q, true) });
            }
            if (m == null) return Err(404, "ERR_NOT_FOUND", "no such message");
            if (Str(m, "by_uid") != r.UserId) return Err(403, "ERR_NOT_AUTHOR", "only who wrote this message can change it");
            if (delete) Arr(q, "messages").Remove(m);
            else { m["body"] = r.S("body").Trim(); m["edited_utc"] = Now(); }
            q["updated_utc"] = Now();
            return Ok(new JsonObject { ["question"] = Row(h, r, q, true) });
        }
    }
}
