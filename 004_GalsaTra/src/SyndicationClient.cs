/*
 * Builds every request the desktop client sends to the syndication endpoints and turns every reply
 * into plain result objects that never throw. URL and body builders are pure string code; `List`,
 * `Get`, `Post`, `Similar` and `Act` call `RemoteApi`, swallow any exception and hand the possibly
 * null reply to a `Parse*` method. Each parser first goes through `Envelope`, which tells an old
 * server, a transport failure and an error envelope apart and yields the `data` object only on
 * success. `NormalizeOld` then derives received/sent boxes, filters and sort from one page for
 * servers that return no box. `Signature` hashes a parsed result so the UI can skip redrawing when
 * nothing it shows has changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace GalsaTra
{
	/// <summary>
	/// Desktop app client for the syndication endpoints. It runs its own
	/// HTTP/JSON handling so that:
	///   - one throwing GET never reaches the caller;
	///   - capability denials (ERR_CAPABILITY) get their own, friendlier
	///     wording than a transport failure; and
	///   - every reply is parsed into plain result objects that the UI can
	///     compare by signature before redrawing.
	/// </summary>
	internal static class SyndicationClient
	{
		// ----------------------------------------------------------------
		// Server protocol paths. Every URL the app calls is named here.
		// ----------------------------------------------------------------
		internal const string ListPath = "/coord/syndication/list.php";
		internal const string GetPath = "/coord/syndication/get.php";
		internal const string AskPath = "/coord/syndication/ask.php";
		internal const string ReplyPath = "/coord/syndication/reply.php";
		internal const string CancelPath = "/coord/syndication/cancel.php";
		internal const string LinkPath = "/coord/syndication/link.php";
		internal const string ConversationPath = "/coord/syndication/conversation.php";

		/// <summary>The page size the app asks the list endpoint for.</summary>
		internal const int Limit = 50;

		/// <summary>Wording constants.</summary>
		internal const string OldServerText =
			"Conversations need the latest GalsaTra server.";
		/// <summary>
		/// Shown by `Envelope` whenever the reply is null or flagged as a transport error, and that
		/// includes every exception the fetch methods swallow, because they leave the reply null.
		/// </summary>
		internal const string TransportText =
			"GalsaTra could not reach the server. Check the connection and try again.";

		/// <summary>
		/// The trash view's keyword -- also the wire value and the key of the
		/// deleted count and of a row's deletion receipt. It is not one of
		/// Views: the list URL for it is built separately.
		/// </summary>
		internal const string DeletedView = "deleted";

		// ---------------- pure logic (no network, no UI) ----------------

		/// <summary>
		/// True when s is a person reference: "usr_" then 16 lowercase
		/// base36 `0-9a-z` chars.
		/// </summary>
		internal static bool IsPersonRef(string s)
		{
			// A null input becomes the empty string, which fails the length test, so null is
			// simply "not a person reference".
			s = s ?? "";
			// The length is 4 for the prefix plus 16 for the body. For example,
			// "usr_0123456789abcdef" passes, while "USR_..." or any uppercase body character
			// fails, because the comparison is ordinal.
			if (s.Length != 20 || !s.StartsWith("usr_", StringComparison.Ordinal)) return false;
			for (int i = 4; i < 20; i++)
			{
				char c = s[i];
				if (!(c >= '0' && c <= '9') && !(c >= 'a' && c <= 'z')) return false;
			}
			return true;
		}

		/// <summary>
		/// Whether a question was asked BY personRef: its created_by is a user
		/// or an agent, and its person reference is exactly personRef.
		/// </summary>
		internal static bool AskedByPerson(Question q, string personRef)
		{
			// The reference is validated before it is compared, so two equal but malformed
			// references never match. SYSTEM creators never match either.
			if (q == null || !IsPersonRef(personRef)) return false;
			return (q.CreatedBy.Type == "USER" || q.CreatedBy.Type == "AGENT")
				&& q.CreatedBy.PersonRef == personRef;
		}

		/// <summary>
		/// Pure list-URL builder. The trash view has its own fixed query;
		/// every other view is sent as a box with its filters.
		/// </summary>
		internal static string ListUrl(string site, Query q)
		{
			q = q ?? new Query();
			// The trash view ignores every filter and sort in the query and always asks for the
			// first 100 rows, not `Limit`.
			if (q.View == DeletedView)
			{
				return ListPath
					+ "?site_name=" + Uri.EscapeDataString(site ?? "")
					+ "&view=deleted&limit=100&offset=0";
			}
			var sb = new StringBuilder(ListPath
				+ "?site_name=" + Uri.EscapeDataString(site ?? ""));
			// A view outside `Views`, including null, is sent as "received". For example, View =
			// "waiting" produces "&box=received".
			sb.Append("&box=").Append(Array.IndexOf(Views, q.View ?? "") >= 0 ? q.View : "received");
			sb.Append("&sort=").Append(Array.IndexOf(Sorts, q.Sort ?? "") >= 0 ? q.Sort : "active");
			// Index 0 is "any", and an unknown value gives -1, so neither is ever sent. The same
			// rule applies to `AcceptedValues` on the next line.
			if (Array.IndexOf(States, q.State ?? "") > 0) sb.Append("&state=").Append(q.State);
			if (Array.IndexOf(AcceptedValues, q.Accepted ?? "") > 0) sb.Append("&accepted=").Append(q.Accepted);
			// The tag is trimmed before the emptiness test and again before escaping, so "  ui "
			// is sent as "tag=ui".
			if ((q.Tag ?? "").Trim().Length > 0) sb.Append("&tag=").Append(Uri.EscapeDataString(q.Tag.Trim()));
			string text = (q.Q ?? "").Trim();
			if (text.Length > 0) sb.Append("&q=").Append(Uri.EscapeDataString(text));
			// Only a well-formed person reference is sent as `who`. The "people" and "agents"
			// choices of the `AskedBy` array never pass `IsPersonRef`, so they add nothing to the
			// URL.
			if (IsPersonRef(q.AskedBy)) sb.Append("&who=").Append(Uri.EscapeDataString(q.AskedBy));
			if (q.SinceDays > 0) sb.Append("&since_days=").Append(q.SinceDays.ToString(CultureInfo.InvariantCulture));
			// The list is always fetched from offset 0. For example, View "sent", Sort "bogus",
			// State "waiting" and Q " foo bar " give
			// "...&box=sent&sort=active&state=waiting&q=foo%20bar&limit=50&offset=0".
			sb.Append("&limit=").Append(Limit.ToString(CultureInfo.InvariantCulture)).Append("&offset=0");
			return sb.ToString();
		}

		/// <summary>Pure thread-URL builder.</summary>
		internal static string GetUrl(string site, string questionId)
		{
			return GetPath
				+ "?site_name=" + Uri.EscapeDataString(site ?? "")
				+ "&question_id=" + Uri.EscapeDataString(questionId ?? "");
		}

		// ---------------- network + parsing ----------------

		/// <summary>Fetches one list page. Never throws into the caller.</summary>
		internal static ListResult List(string bearer, string site, Query q)
		{
			ApiResponse resp = null;
			// Any exception leaves `resp` null. `Envelope` then reports `TransportText` with code
			// "transport", so callers only ever see a result object.
			try { resp = RemoteApi.GetJson(ListUrl(site, q), bearer, 20000); } catch { /* transport */ }
			return ParseList(resp);
		}

		/// <summary>Fetches one ordered thread. Never throws into the caller.</summary>
		internal static ThreadResult Get(string bearer, string site, string questionId)
		{
			ApiResponse resp = null;
			try { resp = RemoteApi.GetJson(GetUrl(site, questionId), bearer, 20000); } catch { }
			return ParseThread(resp);
		}

		/// <summary>Posts a command endpoint. Never throws into the caller.</summary>
		internal static WriteResult Post(string bearer, string path, string body)
		{
			ApiResponse resp = null;
			try { resp = RemoteApi.PostJson(path, body, bearer, 20000); } catch { }
			return ParseWrite(resp);
		}

		/// <summary>A fresh idempotency token for one human action.</summary>
		internal static string NewRequestId()
		{
			// "N" formats the GUID as 32 hex digits with no hyphens. Each call is new, so a retry
			// of the same human action must reuse the id it already has rather than call this
			// again.
			return "app-" + Guid.NewGuid().ToString("N");
		}

		/// <summary>Target request object from the chosen delivery option.</summary>
		internal static string TargetJson(Target t)
		{
			// A null target, an explicit PROJECT or an empty type all become the bare project
			// object.
			if (t == null || t.Type == "PROJECT" || t.Type.Length == 0)
				return "{\"type\":\"PROJECT\"}";
			// Each string value passes through `MiniJson.Q` before it is spliced in. USER_AGENT
			// adds only its non-empty fields, and `is_you` is written only when true. ALL_AGENTS
			// and any unrecognised type carry the type key alone.
			var sb = new StringBuilder("{\"type\":" + MiniJson.Q(t.Type));
			if (t.Type == "USER_AGENT")
			{
				if (t.IsYou) sb.Append(",\"is_you\":true");
				if (t.UserRef.Length > 0) sb.Append(",\"user_ref\":").Append(MiniJson.Q(t.UserRef));
				if (t.UserLabel.Length > 0) sb.Append(",\"user_label\":").Append(MiniJson.Q(t.UserLabel));
			}
			else if (t.Type == "ALL_AGENTS") { /* the type alone says it all */ }
			else if (t.Type == "WORKSTREAM")
				sb.Append(",\"workstream_id\":").Append(MiniJson.Q(t.WorkstreamId));
			else if (t.Type == "AGENT_SESSION")
				sb.Append(",\"session_ref\":").Append(MiniJson.Q(t.SessionRef));
			return sb.Append('}').ToString();
		}

		/// <summary>Request body for ask.php.</summary>
		internal static string AskBody(string site, string subject, string body,
			Target target, string requestId)
		{
			// Delegates with null tags, so the body has no tags key at all.
			return AskBody(site, subject, body, target, requestId, null);
		}

		/// <summary>
		/// As above, with optional free-form `tags`. A null or empty list sends
		/// no tags key at all.
		/// </summary>
		internal static string AskBody(string site, string subject, string body,
			Target target, string requestId, List<string> tags)
		{
			var extra = new StringBuilder();
			// Tags are written in list order and are neither trimmed nor de-duplicated here.
			if (tags != null && tags.Count > 0)
			{
				extra.Append(",\"tags\":[");
				for (int i = 0; i < tags.Count; i++)
				{
					if (i > 0) extra.Append(',');
					extra.Append(MiniJson.Q(tags[i]));
				}
				extra.Append(']');
			}
			// Subject and body are trimmed, but site and request id are not. The optional tags
			// array sits between target and `request_id`.
			return "{\"site_name\":" + MiniJson.Q(site ?? "")
				+ ",\"subject\":" + MiniJson.Q((subject ?? "").Trim())
				+ ",\"body\":" + MiniJson.Q((body ?? "").Trim())
				+ ",\"target\":" + TargetJson(target)
				+ extra.ToString()
				+ ",\"request_id\":" + MiniJson.Q(requestId ?? "") + "}";
		}

		/// <summary>Shared shape for conversation action bodies.</summary>
		internal static string ActionBody(string site, string action,
			string questionId, string extraJson, string requestId)
		{
			// `extraJson` is spliced in verbatim after the question id, so it must be empty or
			// start with a comma. Unlike the other bodies, `request_id` is left out entirely when
			// null or empty.
			return "{\"site_name\":" + MiniJson.Q(site ?? "")
				+ ",\"action\":" + MiniJson.Q(action ?? "")
				+ ",\"question_id\":" + MiniJson.Q(questionId ?? "")
				+ extraJson
				+ (string.IsNullOrEmpty(requestId) ? "" : ",\"request_id\":" + MiniJson.Q(requestId))
				+ "}";
		}

		/// <summary>Pure URL builder for the similar endpoint.</summary>
		internal static string SimilarUrl(string site, string text)
		{
			// The text is trimmed and escaped, so blank input still sends an empty `q`.
			return ConversationPath
				+ "?site_name=" + Uri.EscapeDataString(site ?? "")
				+ "&action=similar&q=" + Uri.EscapeDataString((text ?? "").Trim());
		}

		/// <summary>Runs the similar endpoint. Never throws into the caller.</summary>
		internal static SimilarResult Similar(string bearer, string site, string text)
		{
			ApiResponse resp = null;
			// Same never-throw pattern as `List`, with 15000 rather than 20000 as the timeout
			// argument.
			try { resp = RemoteApi.GetJson(SimilarUrl(site, text), bearer, 15000); } catch { }
			return ParseSimilar(resp);
		}

		/// <summary>Runs one conversation.php action. Never throws into the caller.</summary>
		internal static ThreadResult Act(string bearer, string body)
		{
			ApiResponse resp = null;
			// The action reply is parsed as a thread. `ParseThread` passes write = false to
			// `Envelope`, so an `ERR_CAPABILITY` here gets the read wording.
			try { resp = RemoteApi.PostJson(ConversationPath, body, bearer, 20000); } catch { }
			return ParseThread(resp);
		}

		/// <summary>App-only reply (body-only).</summary>
		internal static string ReplyBody(string site, string questionId, string body, string requestId)
		{
			return "{\"site_name\":" + MiniJson.Q(site ?? "")
				+ ",\"question_id\":" + MiniJson.Q(questionId ?? "")
				+ ",\"body\":" + MiniJson.Q((body ?? "").Trim())
				+ ",\"request_id\":" + MiniJson.Q(requestId ?? "") + "}";
		}

		/// <summary>Cancel/delete; reason optional (omitted when blank).</summary>
		internal static string CancelBody(string site, string questionId, string reason, string requestId)
		{
			// A blank or whitespace-only reason drops the key. A non-blank one is sent trimmed.
			return "{\"site_name\":" + MiniJson.Q(site ?? "")
				+ ",\"question_id\":" + MiniJson.Q(questionId ?? "")
				+ ((reason ?? "").Trim().Length > 0 ? ",\"reason\":" + MiniJson.Q(reason.Trim()) : "")
				+ ",\"request_id\":" + MiniJson.Q(requestId ?? "") + "}";
		}

		/// <summary>Restores a deleted question.</summary>
		internal static string RestoreBody(string site, string questionId, string requestId)
		{
			// With four arguments this resolves to the private four-parameter `ActionBody` below,
			// whose order is site, question, action, request id, not to the public five-parameter
			// overload.
			return ActionBody(site, questionId, "restore", requestId);
		}

		/// <summary>Permanently removes a deleted question right away.</summary>
		internal static string PurgeBody(string site, string questionId, string requestId)
		{
			return ActionBody(site, questionId, "purge", requestId);
		}

		/// <summary>Body shared by the restore and purge actions.</summary>
		private static string ActionBody(string site, string questionId, string action, string requestId)
		{
			// Here `request_id` is always present, and an empty string is sent when it is null.
			return "{\"site_name\":" + MiniJson.Q(site ?? "")
				+ ",\"question_id\":" + MiniJson.Q(questionId ?? "")
				+ ",\"action\":" + MiniJson.Q(action)
				+ ",\"request_id\":" + MiniJson.Q(requestId ?? "") + "}";
		}

		/// <summary>True when the signed-in person asked this question, directly or through their agent.</summary>
		internal static bool IsMine(Question q)
		{
			// A USER creator counts only when it is you. An AGENT creator counts when it is your
			// agent or flagged as you. SYSTEM creators never count. Unlike `IsSent`, this ignores
			// the row's server box.
			if (q == null || q.CreatedBy == null) return false;
			return q.CreatedBy.Type == "USER" && q.CreatedBy.IsYou
				|| q.CreatedBy.Type == "AGENT" && (q.CreatedBy.IsYourAgent
					|| q.CreatedBy.IsYou);
		}

		/// <summary>True while the signed-in person can still withdraw the question.</summary>
		internal static bool CanDelete(Question q)
		{
			// Deletable means mine and still waiting. An ANSWERED, CANCELLED or SUPERSEDED
			// question returns false.
			return IsMine(q) && IsWaiting(q.Status);
		}

		/// <summary>Link an answer to an item spawned by its promotion.</summary>
		internal static string LinkBody(string site, string answerId, string itemId)
		{
			// Unlike the other write bodies, the link body carries no `request_id`.
			return "{\"site_name\":" + MiniJson.Q(site ?? "")
				+ ",\"answer_id\":" + MiniJson.Q(answerId ?? "")
				+ ",\"item_id\":" + MiniJson.Q(itemId ?? "") + "}";
		}

		/// <summary>
		/// True when a reply means the server predates the syndication endpoints.
		/// SyndicationNotices.IsOldServer classifies the reply first; a reply
		/// that is an answered envelope with its own error code keeps that code
		/// and wording instead of reading as an old server.
		/// </summary>
		internal static bool IsOldServer(ApiResponse r)
		{
			// A transport error that `SyndicationNotices` already classed as an old server stays
			// one. Otherwise the body must be unparseable or lack a "code" for the reply to count
			// as an old server.
			if (r == null || !SyndicationNotices.IsOldServer(r)) return false;
			if (r.TransportError) return true;
			var body = MiniJson.ParseObject(r.RawBody ?? "");
			return body == null || MiniJson.Str(body, "code").Length == 0;
		}

		/// <summary>
		/// Common error/version unwrap. Returns the "data" object on success;
		/// otherwise an explanation plus the stable error code.
		/// </summary>
		private static Dictionary<string, object> Envelope(ApiResponse r, bool write,
			out string error, out string code, out bool oldServer)
		{
			// The order matters: the old-server test runs before the null and transport test, so a
			// reply classed as old never shows the generic connection text.
			error = ""; code = ""; oldServer = false;
			if (IsOldServer(r))
			{
				oldServer = true; error = OldServerText; code = "old_server";
				return null;
			}
			if (r == null || r.TransportError)
			{
				error = TransportText; code = "transport";
				return null;
			}
			var o = MiniJson.ParseObject(r.RawBody ?? "");
			// Success needs a parsed object, a 2xx status and a true `ok` all at once. A body
			// without a `data` object is itself treated as the data.
			if (o != null && r.HttpStatus >= 200 && r.HttpStatus < 300 && WsJson.Bool(o, "ok"))
				return MiniJson.Obj(o, "data") ?? o;
			// Error/pending envelope.
			code = o != null ? MiniJson.Str(o, "code") : "";
			string message = o != null ? MiniJson.Str(o, "message") : "";
			// The first matching rule wins. A 401 counts as expired only when no code came with
			// it. A rate limit uses the canned text only when the server sent no message.
			// Otherwise the server's own message is preferred, and the last resort reads, for
			// example, "The server refused the request (HTTP 500, ERR_X)."
			if (code == "ERR_UNAUTHORIZED" || (r.HttpStatus == 401 && code.Length == 0))
				error = "Your GalsaTra session has expired: sign in again.";
			else if (code == "ERR_NOT_FOUND")
				error = "GalsaTra could not find this on the server, or you no longer have access to it.";
			else if (code == "ERR_CAPABILITY")
				error = write
					? "Your role on this project does not allow this."
					: "Your role on this project does not let you read its questions.";
			else if (code == "ERR_RATE_LIMIT" && message.Length == 0)
				error = "Too many questions from you on this project in the last hour. Try again later.";
			else if (message.Length > 0)
				error = message;
			else
				error = "The server refused the request (HTTP "
					+ r.HttpStatus.ToString(CultureInfo.InvariantCulture)
					+ (code.Length > 0 ? ", " + code : "") + ").";
			return null;
		}

		internal static ListResult ParseList(ApiResponse r)
		{
			// `HttpStatus` is filled in before the envelope check, so failed results still report
			// the status, or 0 for a null reply.
			var out_ = new ListResult();
			out_.HttpStatus = r != null ? r.HttpStatus : 0;
			string error; string code; bool old;
			var data = Envelope(r, false, out error, out code, out old);
			if (data == null)
			{
				out_.Error = error; out_.Code = code; out_.OldServer = old;
				return out_;
			}

			// Questions are de-duplicated by id, and rows without any id are dropped (see
			// `Questions`).
			out_.Questions = Questions(MiniJson.Arr(data, "questions"));
			var counts = MiniJson.Obj(data, "counts");
			// With counts present, the server's totals replace any page-based tally. A missing
			// individual key reads as 0 through `Int`, except for the deleted count, which is
			// tracked separately.
			if (counts != null)
			{
				out_.HasCounts = true;
				out_.All = Int(counts, "all");
				out_.Waiting = Int(counts, "waiting");
				out_.Answered = Int(counts, "answered");
				out_.ForMe = Int(counts, "for_me");
				out_.AskedByMe = Int(counts, "asked_by_me");
				// An absent key is NOT a count of zero: folding it into 0 would
				// make a trash that really holds deletions look empty.
				out_.HasDeletedCount = counts.ContainsKey(DeletedView);
				out_.DeletedCount = Int(counts, DeletedView);
			}
			else
			{
				// A server without counts: the page tallies are all there is.
				out_.All = out_.Questions.Count;
				// Without server counts these tallies cover only this page, so they are at most 50
				// here. `ForMe` stays 0 because `InView` never matches "for_me".
				out_.Waiting = out_.Questions.FindAll(q => IsWaiting(q.Status)).Count;
				out_.Answered = out_.Questions.FindAll(q => q.Status == "ANSWERED").Count;
				// Through `InView`, "asked_by_me" counts only questions created by you as a USER,
				// not by your agent.
				out_.AskedByMe = out_.Questions.FindAll(q => InView(q, "asked_by_me")).Count;
			}
			// With no "total" key the total is the page size. For example, 12 parsed rows give
			// `Total` = 12.
			out_.Total = data.ContainsKey("total") ? Int(data, "total") : out_.Questions.Count;

			// agents_now is a live snapshot of the project's agent sessions.
			var agents = MiniJson.Obj(data, "agents_now");
			if (agents != null)
			{
				out_.HasAgents = true;
				// Entries that are not objects are skipped silently.
				foreach (var o in MiniJson.Arr(agents, "sessions") ?? new List<object>())
				{
					var s = o as Dictionary<string, object>;
					if (s == null) continue;
					out_.Sessions.Add(new Session {
						Label = Clean(MiniJson.Str(s, "label")),
						UserLabel = Clean(MiniJson.Str(s, "user_label")),
						UserRef = Clean(MiniJson.Str(s, "user_ref")),
						// Absent or non-boolean can_answer defaults to true, and
						// CanAnswerKnown records whether the server said anything.
						CanAnswer = !s.ContainsKey("can_answer") || !(s["can_answer"] is bool) || (bool)s["can_answer"],
						CanAnswerKnown = s.ContainsKey("can_answer") && s["can_answer"] is bool,
						SessionRef = Clean(MiniJson.Str(s, "session_ref")),
						Workstation = Clean(MiniJson.Str(s, "workstation")),
						Objective = Clean(MiniJson.Str(s, "objective")),
						WorkstreamId = Clean(MiniJson.Str(s, "workstream_id")),
						SinceUtc = WsJson.Utc(MiniJson.Str(s, "since_utc"))
					});
				}
				// `AgentsActive` falls back to the number of parsed sessions when the server sends
				// no "active" count.
				out_.AgentsActive = agents.ContainsKey("active")
					? Int(agents, "active") : out_.Sessions.Count;
			}

			// The ask modal's pickers; older servers send none.
			foreach (var o in MiniJson.Arr(data, "workstreams") ?? new List<object>())
			{
				var w = o as Dictionary<string, object>;
				if (w == null) continue;
				var ws = new Workstream {
					Id = Clean(MiniJson.Str(w, "id")),
					Title = Clean(MiniJson.Str(w, "title"))
				};
				// A workstream without an id is dropped, because the picker sends the id as
				// `workstream_id`.
				if (ws.Id.Length == 0) continue;
				// A bare id renders as itself, never as a blank picker entry.
				if (ws.Title.Length == 0) ws.Title = ws.Id;
				out_.Workstreams.Add(ws);
			}
			var caps = MiniJson.Obj(data, "caps");
			var answerers = MiniJson.Arr(data, "answerers");
			// `Answerers` stays null when the key is absent and becomes an empty list when the
			// array holds nothing usable. The UI can tell the two apart.
			if (answerers != null)
			{
				out_.Answerers = new List<Answerer>();
				foreach (var o in answerers)
				{
					var d = o as Dictionary<string, object>;
					// Either an object or a bare string label.
					string label = d != null ? Clean(MiniJson.Str(d, "user_label"))
						: (o as string ?? "").Trim();
					// "label" stands in for user_label only when that is absent.
					if (d != null && label.Length == 0) label = Clean(MiniJson.Str(d, "label"));
					string userRef = d != null ? Clean(MiniJson.Str(d, "user_ref")) : "";
					// An entry is kept if it has a label or a user reference. A bare string entry
					// can only ever supply the label.
					if (label.Length <= 0 && userRef.Length <= 0) continue;
					out_.Answerers.Add(new Answerer {
						Label = label,
						UserRef = userRef,
						IsYou = d != null && WsJson.Bool(d, "is_you"),
						FullName = d != null ? Clean(MiniJson.Str(d, "full_name")) : ""
					});
				}
			}
			// Once a caps object exists, a missing "read" defaults to true and the other three to
			// false. Without caps, the `ListResult` defaults apply, and those leave `CanAsk` true.
			if (caps != null)
			{
				out_.CanRead = Flag(caps, "read", true);
				out_.CanAsk = Flag(caps, "ask", false);
				out_.CanAnswer = Flag(caps, "answer", false);
				out_.CanManage = Flag(caps, "manage", false);
			}
			out_.Box = Clean(MiniJson.Str(data, "box")).ToLowerInvariant();
			// Only "received" or "sent", after lowercasing, marks the reply as boxed. Anything
			// else sends the result through `NormalizeOld`.
			out_.HasBoxes = Array.IndexOf(Views, out_.Box) >= 0;
			// Per-box totals when the server delivered them; NormalizeOld
			// derives them from the page otherwise.
			if (counts != null)
			{
				out_.Received = Int(counts, "received");
				out_.ReceivedWaiting = Int(counts, "received_waiting");
				out_.Sent = Int(counts, "sent");
				out_.SentOpen = Int(counts, "sent_open");
			}
			foreach (var o in MiniJson.Arr(data, "people") ?? new List<object>())
			{
				var p = o as Dictionary<string, object>;
				if (p == null) continue;
				string name = Clean(MiniJson.Str(p, "label"));
				string pref = Clean(MiniJson.Str(p, "person_ref"));
				// A person is kept only with a non-empty label and a valid person reference. The
				// pair is stored as label first, reference second.
				if (name.Length > 0 && IsPersonRef(pref))
					out_.People.Add(new KeyValuePair<string, string>(name, pref));
			}
			foreach (var o in MiniJson.Arr(data, "tag_suggestions") ?? new List<object>())
			{
				var t = o as Dictionary<string, object>;
				if (t == null) continue;
				var s = new TagSuggestion {
					Tag = Clean(MiniJson.Str(t, "tag")),
					Label = Clean(MiniJson.Str(t, "label")),
					Kind = Norm(MiniJson.Str(t, "kind"), "")
				};
				// Suggestions without a tag are dropped. The kind is uppercased by `Norm`.
				if (s.Tag.Length > 0) out_.TagSuggestions.Add(s);
			}
			out_.Ok = true;
			return out_;
		}

		/// <summary>
		/// For a server that returned no `box`, partitions the page it did
		/// return client-side: box counts, the requested view and the filters
		/// and sort are all applied to that one page.
		/// </summary>
		internal static ListResult NormalizeOld(ListResult r, Query q)
		{
			// Failed results and results the server already boxed pass through untouched, as the
			// same instance.
			if (r == null || !r.Ok || r.HasBoxes) return r;
			q = q ?? new Query();
			// The copy has fresh lists, but the `Question` objects are shared. Nothing below
			// mutates a question, only list membership and order.
			ListResult o = Copy(r);
			var page = r.Questions;
			// For example, a 10-row page with 3 sent rows, 2 of them waiting, gives `Sent` = 3,
			// `SentOpen` = 2 and `Received` = 7.
			o.Sent = page.FindAll(x => IsSent(x)).Count;
			o.SentOpen = page.FindAll(x => IsSent(x) && IsWaiting(x.Status)).Count;
			o.Received = page.Count - o.Sent;
			// Received-waiting leaves out NEEDS_CLARIFICATION, although `IsWaiting` counts it as
			// waiting.
			o.ReceivedWaiting = page.FindAll(x => !IsSent(x) && IsWaiting(x.Status)
				&& x.Status != "NEEDS_CLARIFICATION").Count;
			// A null view acts as "received" inside `InView`. An unrecognised view keeps every
			// row.
			var shown = page.FindAll(x => InView(x, q.View));
			if (q.State == "waiting") shown = shown.FindAll(x => IsWaiting(x.Status));
			else if (q.State == "answered") shown = shown.FindAll(x => x.Status == "ANSWERED");
			else if (q.State == "closed") shown = shown.FindAll(x => x.Status == "SUPERSEDED");
			if (q.Accepted == "yes") shown = shown.FindAll(x => x.Accepted);
			else if (q.Accepted == "no") shown = shown.FindAll(x => !x.Accepted);
			if ((q.Tag ?? "").Length > 0)
				shown = shown.FindAll(x => x.Tags.Exists(t => string.Equals(t, q.Tag,
					StringComparison.OrdinalIgnoreCase)));
			// In the sent view the person filter matches the target's user reference, meaning whom
			// you asked. In every other view it matches the asker.
			if (IsPersonRef(q.AskedBy)) shown = shown.FindAll(x => q.View == "sent"
				? x.Target.UserRef == q.AskedBy : AskedByPerson(x, q.AskedBy));
			// "unanswered" both filters, to waiting rows whose `RealAnswers` is 0, and sorts.
			// "active" keeps the server's page order.
			if (q.Sort == "unanswered")
				shown = shown.FindAll(x => IsWaiting(x.Status) && x.RealAnswers == 0);
			// Newest first, by creation time. Rows with no parsed date hold `DateTime.MinValue`
			// and sink to the end.
			if (q.Sort == "newest" || q.Sort == "unanswered")
				shown.Sort((a, b) => b.CreatedUtc.CompareTo(a.CreatedUtc));
			o.Questions = shown;
			// The total becomes the filtered page count, not the server total, and the result is
			// marked boxed so it is never normalised twice.
			o.Total = shown.Count;
			o.HasBoxes = true;
			o.Box = q.View;
			return o;
		}

		internal static ThreadResult ParseThread(ApiResponse r)
		{
			var out_ = new ThreadResult();
			out_.HttpStatus = r != null ? r.HttpStatus : 0;
			string error; string code; bool old;
			var data = Envelope(r, false, out error, out code, out old);
			if (data == null)
			{
				out_.Error = error; out_.Code = code; out_.OldServer = old;
				return out_;
			}
			// Thread rows come back in server order, de-duplicated by id.
			out_.Questions = Questions(MiniJson.Arr(data, "thread"));
			// Top-level answers, routed to their own question.
			foreach (var o in MiniJson.Arr(data, "answers") ?? new List<object>())
			{
				var a = ParseAnswer(o as Dictionary<string, object>);
				if (a == null) continue;
				// Each top-level answer is attached to the thread question with the same id,
				// unless that question already embeds an answer with this id. Answers whose
				// question is not in the thread are dropped.
				var q = out_.Questions.Find(y => y.Id == a.QuestionId);
				if (q != null && !q.Answers.Exists(y => y.Id == a.Id)) q.Answers.Add(a);
			}
			out_.RootId = Clean(MiniJson.Str(data, "root_question_id"));
			// With no explicit root, the first question's own root is used, or failing that its
			// id.
			if (out_.RootId.Length == 0 && out_.Questions.Count > 0)
				out_.RootId = out_.Questions[0].RootId.Length > 0
					? out_.Questions[0].RootId : out_.Questions[0].Id;
			// Absent lists read as empty.
			out_.Linked = LinkRows(MiniJson.Arr(data, "linked"));
			out_.Related = LinkRows(MiniJson.Arr(data, "related"));
			// These ids are filled from the action reply when an action created an answer or
			// comment. Otherwise they stay empty.
			out_.AnswerId = Clean(MiniJson.Str(data, "answer_id"));
			out_.CommentId = Clean(MiniJson.Str(data, "comment_id"));
			out_.Ok = true;
			return out_;
		}

		internal static SimilarResult ParseSimilar(ApiResponse r)
		{
			var out_ = new SimilarResult();
			string error; string code; bool old;
			// `SimilarResult` has no `OldServer` or status fields, so an old server only surfaces
			// as `OldServerText` with code "old_server".
			var data = Envelope(r, false, out error, out code, out old);
			if (data == null)
			{
				out_.Error = error; out_.Code = code;
				return out_;
			}
			out_.Similar = LinkRows(MiniJson.Arr(data, "similar"));
			out_.Ok = true;
			return out_;
		}

		/// <summary>Similar/linked rows, de-duplicated by id.</summary>
		private static List<LinkRow> LinkRows(List<object> raw)
		{
			// A null input gives an empty list, never null.
			var list = new List<LinkRow>();
			if (raw == null) return list;
			foreach (var o in raw)
			{
				var d = o as Dictionary<string, object>;
				if (d == null) continue;
				var row = new LinkRow {
					Id = Clean(MiniJson.Str(d, "id")),
					ShortCode = Clean(MiniJson.Str(d, "short_code")),
					Subject = Clean(MiniJson.Str(d, "subject")),
					Status = Norm(MiniJson.Str(d, "status"), ""),
					Why = Clean(MiniJson.Str(d, "why")),
					Answers = Int(d, "answers"),
					Accepted = WsJson.Bool(d, "accepted"),
					Strong = WsJson.Bool(d, "strong"),
					CreatedUtc = WsJson.Utc(MiniJson.Str(d, "created_utc"))
				};
				object sc;
				// A score that is missing or not a double leaves 0.
				if (d.TryGetValue("score", out sc) && sc is double) row.Score = (double)sc;
				// Rows without an id are dropped, and the first row wins for a repeated id.
				if (row.Id.Length > 0 && !list.Exists(y => y.Id == row.Id)) list.Add(row);
			}
			return list;
		}

		/// <summary>Shared endpoint-result parse for submit/reply/cancel/link.</summary>
		internal static WriteResult ParseWrite(ApiResponse r)
		{
			var out_ = new WriteResult();
			out_.HttpStatus = r != null ? r.HttpStatus : 0;
			string error; string code; bool old;
			// write = true selects the command wording for `ERR_CAPABILITY`.
			var data = Envelope(r, true, out error, out code, out old);
			if (data == null)
			{
				out_.Error = error; out_.Code = code; out_.OldServer = old;
				return out_;
			}
			// The changed row arrives as "question", "follow_up" or the data itself.
			out_.Question = ParseQuestion(MiniJson.Obj(data, "question")
				?? MiniJson.Obj(data, "follow_up") ?? (data.ContainsKey("subject") ? data : null));
			// ask.php may carry possible duplicates.
			out_.Similar = Questions(MiniJson.Arr(data, "similar"))
				.FindAll(q => q.Kind.Length == 0 || q.Kind == "SYNDICATION");
			// `Question` may still be null when the data has no "question", no "follow_up" and no
			// "subject". `Ok` is true regardless.
			out_.Ok = true;
			return out_;
		}

		private static List<Question> Questions(List<object> raw)
		{
			var list = new List<Question>();
			// Ordinal id comparison: ids differing only in case are kept as distinct questions.
			var seen = new HashSet<string>(StringComparer.Ordinal);
			if (raw == null) return list;
			foreach (var o in raw)
			{
				var q = ParseQuestion(o as Dictionary<string, object>);
				// `seen.Add` returns false for a repeated id, so the first occurrence keeps its
				// place and later copies are ignored.
				if (q != null && seen.Add(q.Id)) list.Add(q);
			}
			return list;
		}

		internal static Question ParseQuestion(Dictionary<string, object> o)
		{
			if (o == null) return null;
			// "question_id" is the fallback id. A row with neither id yields null and disappears
			// from every list.
			var q = new Question { Id = Clean(MiniJson.Str(o, "id")) };
			if (q.Id.Length == 0) q.Id = Clean(MiniJson.Str(o, "question_id"));
			if (q.Id.Length == 0) return null;
			q.ShortCode = Clean(MiniJson.Str(o, "short_code"));
			q.Subject = Clean(MiniJson.Str(o, "subject"));
			// Some rows carry their subject as "title".
			if (q.Subject.Length == 0) q.Subject = Clean(MiniJson.Str(o, "title"));
			// The wire key "type" becomes `Kind`, uppercased. `ParseWrite` keeps only empty or
			// SYNDICATION kinds among similar rows.
			q.Kind = Norm(MiniJson.Str(o, "type"), "");
			q.AnsweredUtc = WsJson.Utc(MiniJson.Str(o, "answered_utc"));
			q.Excerpt = Text(MiniJson.Str(o, "excerpt"));
			q.Body = Text(MiniJson.Str(o, "body"));
			// A missing status reads as PENDING, which `IsWaiting` counts as waiting.
			q.Status = Norm(MiniJson.Str(o, "status"), "PENDING");
			q.Priority = Norm(MiniJson.Str(o, "priority"), "NORMAL");
			q.RelatedArea = Clean(MiniJson.Str(o, "related_area"));
			q.Freshness = Norm(MiniJson.Str(o, "freshness"), "");
			q.CreatedUtc = WsJson.Utc(MiniJson.Str(o, "created_utc"));
			q.UpdatedUtc = WsJson.Utc(MiniJson.Str(o, "updated_utc"));
			// An update time that parses to `DateTime.MinValue` borrows the creation time.
			if (q.UpdatedUtc == DateTime.MinValue) q.UpdatedUtc = q.CreatedUtc;
			// `CreatedBy` is never null after parsing, which `IsSent`, `InView` and
			// `AskedByPerson` rely on when they read its fields.
			q.CreatedBy = ParseActor(MiniJson.Obj(o, "created_by")) ?? new Actor();
			// `ParseTarget` always returns an object, with a PROJECT default, so `Target` is never
			// null either.
			q.Target = ParseTarget(MiniJson.Obj(o, "target"));
			q.AnsweredBy = ParseActor(MiniJson.Obj(o, "answered_by"));
			// When "answers" is an array rather than a number, `Int` returns 0 here. The embedded
			// answers parsed below then supply the count.
			q.AnswerCount = Int(o, "answers");
			q.ThreadSize = Int(o, "thread_size");
			q.RootId = Clean(MiniJson.Str(o, "root_question_id"));
			q.AnswerId = Clean(MiniJson.Str(o, "answer_id"));
			q.SupersededBy = Clean(MiniJson.Str(o, "superseded_by"));
			q.NeedsDecision = WsJson.Bool(o, "needs_decision");
			// The nested thread object beats the bare keys when present.
			var thread = MiniJson.Obj(o, "thread");
			// A non-empty root inside the nested thread object overrides the flat key. The parent
			// is read from the nested object first and from the flat key only when that left it
			// empty.
			if (thread != null)
			{
				string root = Clean(MiniJson.Str(thread, "root_question_id"));
				if (root.Length > 0) q.RootId = root;
				q.ParentId = Clean(MiniJson.Str(thread, "parent_question_id"));
			}
			if (q.ParentId.Length == 0)
				q.ParentId = Clean(MiniJson.Str(o, "parent_question_id"));
			var assigned = MiniJson.Obj(o, "assigned_to");
			if (assigned != null)
			{
				q.AssignedLabel = Clean(MiniJson.Str(assigned, "user_label"));
				if (q.AssignedLabel.Length == 0)
					q.AssignedLabel = Clean(MiniJson.Str(assigned, "label"));
				// Assigned to you, or to your agent.
				q.AssignedIsYou = WsJson.Bool(assigned, "is_you")
					|| WsJson.Bool(assigned, "is_your_agent");
			}
			var routing = MiniJson.Obj(o, "routing");
			if (routing != null)
			{
				q.RoutedTo = Clean(MiniJson.Str(routing, "routed_to"));
				q.RoutingReason = Clean(MiniJson.Str(routing, "reason"));
				q.RoutingMethod = Norm(MiniJson.Str(routing, "method"), "");
				object rc;
				// A confidence that is present as a number is clamped into 0..1, so 1.4 becomes
				// 1.0 and -0.2 becomes 0.0. Otherwise it keeps -1.
				if (routing.TryGetValue("confidence", out rc) && rc is double)
					q.RoutingConfidence = Math.Max(0.0, Math.Min(1.0, (double)rc));
			}
			// The cancellation receipt.
			var receipt = MiniJson.Obj(o, "cancelled");
			if (receipt != null)
			{
				q.CancelledBy = Clean(MiniJson.Str(receipt, "by_label"));
				q.CancelReason = Clean(MiniJson.Str(receipt, "reason"));
				// Both timestamps stay raw strings, cleaned but not parsed.
				q.DeletedUtc = Clean(MiniJson.Str(receipt, "utc"));
				q.RemovesUtc = Clean(MiniJson.Str(receipt, "removes_utc"));
			}
			// A trashed row's receipt. Read AFTER `cancelled`, on purpose:
			// its values win whenever they are present.
			var deleted = MiniJson.Obj(o, DeletedView);
			// Label and reason override the cancellation receipt only when non-empty, but the
			// deleted and removal times are replaced unconditionally, even with empty strings.
			if (deleted != null)
			{
				string label = Clean(MiniJson.Str(deleted, "by_label"));
				if (label.Length > 0) q.CancelledBy = label;
				string reason = Clean(MiniJson.Str(deleted, "reason"));
				if (reason.Length > 0) q.CancelReason = reason;
				q.DeletedByType = Norm(MiniJson.Str(deleted, "by_type"), "");
				q.DeletedUtc = Clean(MiniJson.Str(deleted, "utc"));
				q.RemovesUtc = Clean(MiniJson.Str(deleted, "removes_utc"));
				q.RestoreTo = Norm(MiniJson.Str(deleted, "restore_to"), "");
			}
			q.CanRestore = WsJson.Bool(o, "can_restore");
			// Embedded answers.
			foreach (var o2 in MiniJson.Arr(o, "answers") ?? new List<object>())
			{
				var a = ParseAnswer(o2 as Dictionary<string, object>);
				if (a != null && !q.Answers.Exists(y => y.Id == a.Id))
				{
					if (a.QuestionId.Length == 0) a.QuestionId = q.Id;
					q.Answers.Add(a);
				}
			}
			// For example, "answers" given as an array of three valid answers leaves the `Int`
			// result at 0 and sets `AnswerCount` to 3. A numeric "answers" of 5 is kept as 5.
			if (q.AnswerCount == 0) q.AnswerCount = q.Answers.Count;
			q.Edits = ParseEdits(o);
			q.Box = Clean(MiniJson.Str(o, "box")).ToLowerInvariant();
			q.Role = Clean(MiniJson.Str(o, "role")).ToLowerInvariant();
			var tags = MiniJson.Arr(o, "tags");
			// Tags are de-duplicated case-insensitively, keeping the first spelling. Non-string
			// and blank entries are skipped.
			if (tags != null) foreach (var tag in tags)
			{
				string t = Clean(tag as string);
				if (t.Length > 0 && !q.Tags.Exists(y =>
					string.Equals(y, t, StringComparison.OrdinalIgnoreCase)))
					q.Tags.Add(t);
			}
			q.AcceptedAnswerId = Clean(MiniJson.Str(o, "accepted_answer_id"));
			// Either the bare flag or an accepted answer id means accepted.
			q.Accepted = WsJson.Bool(o, "accepted") || q.AcceptedAnswerId.Length > 0;
			var acceptedBy = MiniJson.Obj(o, "accepted_by");
			if (acceptedBy != null) q.AcceptedByLabel = Clean(MiniJson.Str(acceptedBy, "label"));
			q.DuplicateOf = Clean(MiniJson.Str(o, "duplicate_of"));
			q.DuplicateOfCode = Clean(MiniJson.Str(o, "duplicate_of_code"));
			// `Following` starts true, so only an explicit boolean false turns it off.
			if (o.ContainsKey("following") && o["following"] is bool)
				q.Following = (bool)o["following"];
			q.WaitingForYou = WsJson.Bool(o, "waiting_for_you");
			q.CanDeleteRow = WsJson.Bool(o, "can_delete");
			q.Followers = Int(o, "followers");
			// Without a stats object `StatAnswers` stays -1, which tells `RealAnswers` to count
			// answers itself.
			var stats = MiniJson.Obj(o, "stats");
			if (stats != null)
			{
				q.StatAnswers = Int(stats, "answers");
				q.StatComments = Int(stats, "comments");
				q.StatHelpful = Int(stats, "helpful");
			}
			q.LastActivityUtc = WsJson.Utc(MiniJson.Str(o, "last_activity_utc"));
			var last = MiniJson.Obj(o, "last_activity");
			if (last != null)
			{
				q.LastActivityKind = Clean(MiniJson.Str(last, "kind")).ToLowerInvariant();
				q.LastActivityBy = ParseActor(MiniJson.Obj(last, "by"));
			}
			q.Comments = ParseComments(MiniJson.Arr(o, "comments"));
			var can = MiniJson.Obj(o, "can");
			// A "can" object marks the row as conversation-capable. Each permission then defaults
			// to false unless sent as a boolean true.
			if (can != null)
			{
				q.HasConv = true;
				q.CanAnswer = Flag(can, "answer", false);
				q.CanComment = Flag(can, "comment", false);
				q.CanAccept = Flag(can, "accept", false);
				q.CanFollow = Flag(can, "follow", false);
				q.CanDuplicate = Flag(can, "duplicate", false);
				q.CanDelete = Flag(can, "delete", false);
				q.CanReply = Flag(can, "reply", false);
				q.CanTags = Flag(can, "tags", false);
			}
			return q;
		}

		internal static List<Comment> ParseComments(List<object> raw)
		{
			var list = new List<Comment>();
			if (raw == null) return list;
			foreach (var o in raw)
			{
				var d = o as Dictionary<string, object>;
				if (d == null) continue;
				var c = new Comment {
					Id = Clean(MiniJson.Str(d, "id")),
					Body = Text(MiniJson.Str(d, "body")),
					On = Clean(MiniJson.Str(d, "on")),
					Kind = Norm(MiniJson.Str(d, "kind"), "COMMENT"),
					MappedFrom = Clean(MiniJson.Str(d, "mapped_from")),
					CreatedUtc = WsJson.Utc(MiniJson.Str(d, "created_utc"))
				};
				// Comments without an anchor attach to the question.
				if (c.On.Length == 0) c.On = "question";
				c.By = ParseActor(MiniJson.Obj(d, "by")) ?? new Actor();
				// Empty-body comments are dropped. De-duplication applies only to comments with an
				// id, so id-less comments are all kept.
				if (c.Body.Length > 0 && !list.Exists(y => y.Id == c.Id && c.Id.Length > 0))
					list.Add(c);
			}
			return list;
		}

		internal static List<Edit> ParseEdits(Dictionary<string, object> o)
		{
			var list = new List<Edit>();
			var raw = MiniJson.Arr(o, "edits");
			if (raw == null) return list;
			foreach (var e in raw)
			{
				var d = e as Dictionary<string, object>;
				if (d == null) continue;
				var edit = new Edit {
					Field = Clean(MiniJson.Str(d, "field")),
					Original = Text(MiniJson.Str(d, "original")),
					Utc = Clean(MiniJson.Str(d, "utc")),
					Provenance = Clean(MiniJson.Str(d, "provenance"))
				};
				// Only edits that recorded non-empty original text are kept.
				if (edit.Original.Length > 0) list.Add(edit);
			}
			return list;
		}

		internal static Answer ParseAnswer(Dictionary<string, object> o)
		{
			if (o == null) return null;
			var a = new Answer {
				Id = Clean(MiniJson.Str(o, "id")),
				QuestionId = Clean(MiniJson.Str(o, "question_id")),
				Kind = Norm(MiniJson.Str(o, "kind"), "ANSWER"),
				Body = Text(MiniJson.Str(o, "body")),
				Confidence = Norm(MiniJson.Str(o, "confidence"), ""),
				Limitations = Text(MiniJson.Str(o, "limitations")),
				SupersededBy = Clean(MiniJson.Str(o, "superseded_by")),
				Freshness = Norm(MiniJson.Str(o, "freshness"), "CURRENT"),
				FreshnessReason = Text(MiniJson.Str(o, "freshness_reason")),
				CreatedUtc = WsJson.Utc(MiniJson.Str(o, "created_utc"))
			};
			// An answer with an empty body is discarded entirely, whatever else it carries.
			if (a.Body.Length == 0) return null;
			// A missing author is shown as an AGENT, not as the `Actor` default USER.
			a.By = ParseActor(MiniJson.Obj(o, "answered_by")) ?? new Actor { Type = "AGENT" };
			a.Edits = ParseEdits(o);
			foreach (var e in MiniJson.Arr(o, "evidence") ?? new List<object>())
			{
				var d = e as Dictionary<string, object>;
				if (d == null) continue;
				var ev = new Evidence {
					Type = Norm(MiniJson.Str(d, "type"), ""),
					Ref = Clean(MiniJson.Str(d, "ref")),
					Note = Clean(MiniJson.Str(d, "note"))
				};
				if (ev.Ref.Length > 0 || ev.Note.Length > 0) a.Evidence.Add(ev);
				// Evidence is capped at 12 kept entries. Entries with neither ref nor note do not
				// count towards the cap.
				if (a.Evidence.Count >= 12) break;
			}
			var promo = MiniJson.Obj(o, "promotion");
			if (promo != null)
			{
				a.PromotionProposed = Norm(MiniJson.Str(promo, "proposed"), "");
				a.PromotionLinked = Clean(MiniJson.Str(promo, "linked_item"));
			}
			// Without an is_answer flag, anything but a clarification is an answer.
			a.IsAnswer = o.ContainsKey("is_answer") && o["is_answer"] is bool
				? (bool)o["is_answer"]
				: a.Kind != "CLARIFICATION_REQUEST" && a.Kind != "CLARIFICATION";
			a.Accepted = WsJson.Bool(o, "accepted");
			a.HelpfulByYou = WsJson.Bool(o, "helpful_by_you");
			a.CanHelpful = WsJson.Bool(o, "can_helpful");
			a.CanAccept = WsJson.Bool(o, "can_accept");
			a.Helpful = Int(o, "helpful");
			a.Comments = ParseComments(MiniJson.Arr(o, "comments"));
			return a;
		}

		private static Actor ParseActor(Dictionary<string, object> o)
		{
			if (o == null) return null;
			var a = new Actor {
				Type = Norm(MiniJson.Str(o, "type"), "USER"),
				Label = Clean(MiniJson.Str(o, "label")),
				SessionRef = Clean(MiniJson.Str(o, "session_ref")),
				PersonRef = Clean(MiniJson.Str(o, "person_ref")),
				FullName = Clean(MiniJson.Str(o, "full_name"))
			};
			// Any type other than AGENT or SYSTEM, including unknown values, is folded into USER.
			if (a.Type != "AGENT" && a.Type != "SYSTEM") a.Type = "USER";
			// `IsYouKnown` records only that the key exists, whatever its value type.
			// `ParseTarget` also requires a boolean.
			a.IsYouKnown = o.ContainsKey("is_you");
			a.IsYou = WsJson.Bool(o, "is_you");
			// Only agents can be "your agent".
			a.IsYourAgent = a.Type == "AGENT" && WsJson.Bool(o, "is_your_agent");
			return a;
		}

		private static Target ParseTarget(Dictionary<string, object> o)
		{
			var t = new Target();
			if (o == null) return t;
			// An empty or missing type falls back to PROJECT.
			t.Type = Norm(MiniJson.Str(o, "type"), "PROJECT");
			t.Label = Clean(MiniJson.Str(o, "label"));
			t.UserLabel = Clean(MiniJson.Str(o, "user_label"));
			t.WorkstreamId = Clean(MiniJson.Str(o, "workstream_id"));
			t.SessionRef = Clean(MiniJson.Str(o, "session_ref"));
			t.UserRef = Clean(MiniJson.Str(o, "user_ref"));
			t.IsYou = WsJson.Bool(o, "is_you");
			t.IsYouKnown = o.ContainsKey("is_you") && o["is_you"] is bool;
			return t;
		}

		// ---------------- values ----------------

		private static string Norm(string s, string def)
		{
			// Trims and uppercases, so " pending " becomes "PENDING". Blank input returns the
			// given default.
			string v = (s ?? "").Trim().ToUpperInvariant();
			return v.Length > 0 ? v : def;
		}

		private static bool Flag(Dictionary<string, object> d, string k, bool def)
		{
			object o;
			// Only a real boolean value counts. A string "true" or a number falls back to the
			// default.
			return d != null && d.TryGetValue(k, out o) && o is bool ? (bool)o : def;
		}

		private static int Int(Dictionary<string, object> d, string k)
		{
			object o;
			if (d == null || !d.TryGetValue(k, out o) || o == null) return 0;
			// Numbers are truncated and clamped to 0..int.MaxValue. For example, 3.7 gives 3, -2
			// gives 0, and 1e12 gives int.MaxValue.
			if (o is double) return Math.Max(0, (int)Math.Min(int.MaxValue, (double)o));
			int v;
			// Numeric strings are parsed with the invariant culture, and negatives become 0.
			// Lists, objects, booleans and unparseable text all give 0.
			return o is string && int.TryParse((string)o, NumberStyles.Integer,
				CultureInfo.InvariantCulture, out v) ? Math.Max(0, v) : 0;
		}

		/// <summary>
		/// Turns line breaks into spaces and trims, for single-line fields such as labels, ids and
		/// subjects.
		/// </summary>
		private static string Clean(string s) { return (s ?? "").Replace("\r", " ").Replace("\n", " ").Trim(); }

		/// <summary>
		/// Keeps line breaks but normalises CRLF to LF, for multi-line fields such as bodies and
		/// excerpts.
		/// </summary>
		private static string Text(string s) { return (s ?? "").Replace("\r\n", "\n").Trim(); }

		internal static bool IsWaiting(string status)
		{
			// Anything not in a final state counts as waiting, including PENDING,
			// NEEDS_CLARIFICATION and unknown statuses.
			return status != "ANSWERED" && status != "CANCELLED"
				&& status != "SUPERSEDED";
		}

		/// <summary>
		/// Follows the server's own sent/received split when the row carries
		/// it; otherwise a question the signed-in person (or their agent)
		/// asked counts as sent.
		/// </summary>
		internal static bool IsSent(Question q)
		{
			if (q == null) return false;
			// A server box of "sent" or "received" decides outright. Any other value falls back to
			// the same creator test as `IsMine`.
			if (q.Box == "sent" || q.Box == "received") return q.Box == "sent";
			return q.CreatedBy.Type == "USER" && q.CreatedBy.IsYou
				|| q.CreatedBy.Type == "AGENT" && (q.CreatedBy.IsYourAgent || q.CreatedBy.IsYou);
		}

		/// <summary>No view is derived locally.</summary>
		internal static bool Derivable(string view) { return false; }

		/// <summary>Whether a question belongs to a view; unknown views show everything.</summary>
		internal static bool InView(Question q, string view)
		{
			if (q == null) return false;
			// A null view is treated as "received".
			switch (view ?? "received")
			{
				case "sent": return IsSent(q);
				case "received": return !IsSent(q);
				case "waiting": return IsWaiting(q.Status);
				case "answered": return q.Status == "ANSWERED";
				// Only a USER creator flagged as you counts here. An agent acting for you does
				// not, unlike in `IsMine`.
				case "asked_by_me": return q.CreatedBy.IsYou && q.CreatedBy.Type == "USER";
				// Never matched locally.
				case "for_me": return false;
			}
			return true;
		}

		internal static int CountFor(ListResult r, string view)
		{
			if (r == null) return 0;
			// The sent tab shows all sent rows, while every other view shows received rows still
			// waiting.
			return (view ?? "received") == "sent" ? r.Sent : r.ReceivedWaiting;
		}

		/// <summary>Shallow copy with fresh lists.</summary>
		internal static ListResult Copy(ListResult r)
		{
			// Lists are new instances but their elements are shared. A null `Answerers` stays null
			// so the absent and empty distinction survives.
			return new ListResult {
				Ok = r.Ok, OldServer = r.OldServer, Error = r.Error, Code = r.Code,
				HttpStatus = r.HttpStatus, Questions = new List<Question>(r.Questions),
				Total = r.Total, All = r.All, Waiting = r.Waiting, Answered = r.Answered,
				ForMe = r.ForMe, AskedByMe = r.AskedByMe, HasCounts = r.HasCounts,
				HasAgents = r.HasAgents, AgentsActive = r.AgentsActive,
				Sessions = new List<Session>(r.Sessions), Workstreams = new List<Workstream>(r.Workstreams),
				CanRead = r.CanRead, CanAsk = r.CanAsk, CanAnswer = r.CanAnswer,
				CanManage = r.CanManage, DeletedCount = r.DeletedCount,
				HasDeletedCount = r.HasDeletedCount,
				Answerers = r.Answerers != null ? new List<Answerer>(r.Answerers) : null,
				HasBoxes = r.HasBoxes, Box = r.Box,
				Received = r.Received, ReceivedWaiting = r.ReceivedWaiting, Sent = r.Sent, SentOpen = r.SentOpen,
				People = new List<KeyValuePair<string, string>>(r.People),
				TagSuggestions = new List<TagSuggestion>(r.TagSuggestions)
			};
		}

		/// <summary>
		/// Fields are joined with control-character separators, so adjacent values cannot run
		/// together, and then hashed. Only the fields written here can change the signature: for
		/// example, `Answerers`, session user labels or `Followers` do not.
		/// </summary>
		internal static string Signature(ListResult r)
		{
			if (r == null) return "none";
			var sb = new StringBuilder();
			// An absent deleted count is written as -1, so "no count" and a real count of 0 give
			// different signatures.
			sb.Append(r.Ok ? 'Y' : 'N').Append(r.Error).Append('\x01')
				.Append(r.OldServer ? 1 : 0).Append(r.CanRead ? 1 : 0)
				.Append(r.CanAsk ? 1 : 0).Append(r.CanAnswer ? 1 : 0)
				.Append(r.CanManage ? 1 : 0).Append('\x01')
				.Append(r.Total).Append(',').Append(r.All).Append(',').Append(r.Waiting)
				.Append(',').Append(r.Answered).Append(',').Append(r.ForMe).Append(',')
				.Append(r.AskedByMe).Append('\x01')
				.Append(r.HasAgents ? 1 : 0).Append(',').Append(r.AgentsActive)
				.Append(',').Append(r.HasDeletedCount ? r.DeletedCount : -1).Append('\x01')
				.Append(r.Received).Append(',').Append(r.ReceivedWaiting).Append(',')
				.Append(r.Sent).Append(',').Append(r.SentOpen)
				.Append(r.HasBoxes ? 'B' : 'b');
			// List order is part of the signature, so the same rows in a new order count as a
			// change.
			foreach (var p in r.People) sb.Append('\x02').Append(p.Key).Append(p.Value);
			foreach (var t in r.TagSuggestions) sb.Append('\x02').Append(t.Tag).Append(t.Kind);
			foreach (var s in r.Sessions) sb.Append('\x02').Append(s.Label)
				.Append('\x03').Append(s.Workstation)
				.Append('\x03').Append(s.Objective).Append('\x03').Append(s.WorkstreamId)
				.Append('\x03').Append(s.SinceUtc.Ticks);
			foreach (var ws in r.Workstreams) sb.Append('\x02')
				.Append(ws.Id).Append('\x03').Append(ws.Title);
			// Questions are appended in their current order, after any filtering and sorting.
			foreach (var q in r.Questions) QSig(sb, q);
			return Hash(sb);
		}

		/// <summary>
		/// A null thread signs as the literal "none", the same value as a null list.
		/// </summary>
		internal static string Signature(ThreadResult t)
		{
			if (t == null) return "none";
			var sb = new StringBuilder();
			sb.Append(t.Ok ? 'Y' : 'N').Append(t.Error).Append('\x01')
				.Append(t.OldServer ? 1 : 0).Append(t.RootId);
			foreach (var q in t.Questions) QSig(sb, q);
			// Linked rows include their reason text while related rows do not. The different
			// leading separators keep the two lists apart.
			foreach (var l in t.Linked) sb.Append('\t').Append(l.Id).Append(l.Subject)
				.Append(l.Status).Append(l.Answers).Append(l.Accepted ? 1 : 0).Append(l.Why);
			foreach (var l in t.Related) sb.Append('\x0B').Append(l.Id).Append(l.Subject)
				.Append(l.Status).Append(l.Answers).Append(l.Accepted ? 1 : 0);
			return Hash(sb);
		}

		private static void QSig(StringBuilder sb, Question q)
		{
			// Every field is preceded by a separator. The answer count, thread size and timestamps
			// are written as plain numbers, and times as ticks.
			sb.Append('\x04').Append(q.Id).Append('\x03').Append(q.Subject)
				.Append('\x03').Append(q.Excerpt).Append('\x03').Append(q.Body)
				.Append('\x03').Append(q.Status).Append('\x03').Append(q.Priority)
				.Append('\x03').Append(q.RelatedArea).Append('\x03').Append(q.Freshness)
				.Append('\x03').Append(q.CreatedUtc.Ticks).Append('\x03').Append(q.UpdatedUtc.Ticks)
				.Append('\x03').Append(q.AnswerCount).Append('\x03').Append(q.ThreadSize)
				.Append('\x03').Append(q.AssignedLabel).Append(q.AssignedIsYou ? 1 : 0)
				.Append('\x03').Append(q.RoutingReason)
				// The round-trip spelling ("R"), so distinct doubles never hash equal.
				.Append('\x03').Append(q.RoutingConfidence.ToString("R", CultureInfo.InvariantCulture))
				.Append('\x03').Append(q.CancelledBy)
				.Append('\x03').Append(q.CancelReason)
				.Append('\x03').Append(q.ParentId)
				.Append('\x03').Append(q.DeletedUtc)
				.Append('\x03').Append(q.RemovesUtc)
				.Append(q.CanRestore ? 1 : 0);
			// A null `AnsweredBy` writes a distinct marker, so "no answerer" differs from an empty
			// actor.
			ActorSig(sb, q.CreatedBy);
			ActorSig(sb, q.AnsweredBy);
			sb.Append('\x0C').Append(q.Box).Append(q.Role).Append(q.AcceptedAnswerId)
				.Append(q.DuplicateOf).Append(q.DuplicateOfCode)
				.Append(string.Join(",", q.Tags.ToArray()))
				.Append(q.Following ? 1 : 0).Append(q.WaitingForYou ? 1 : 0)
				.Append(q.CanDeleteRow ? 1 : 0)
				.Append(',').Append(q.StatAnswers).Append(',').Append(q.StatComments)
				.Append(',').Append(q.StatHelpful).Append(',').Append(q.LastActivityUtc.Ticks)
				.Append(q.LastActivityKind)
				.Append(q.HasConv ? 1 : 0).Append(q.CanAnswer ? 1 : 0).Append(q.CanComment ? 1 : 0)
				.Append(q.CanAccept ? 1 : 0).Append(q.CanFollow ? 1 : 0).Append(q.CanDuplicate ? 1 : 0)
				.Append(q.CanDelete ? 1 : 0).Append(q.CanReply ? 1 : 0).Append(q.CanTags ? 1 : 0);
			ActorSig(sb, q.LastActivityBy);
			foreach (var c in q.Comments) CSig(sb, c);
			foreach (var e in q.Edits) sb.Append('\x08').Append(e.Field)
				.Append('\x03').Append(e.Original).Append('\x03').Append(e.Utc);
			// The target's session reference and user reference are not included.
			sb.Append('\x06').Append(q.Target.Type).Append(q.Target.Label)
				.Append(q.Target.UserLabel).Append(q.Target.WorkstreamId)
				.Append(q.Target.IsYou ? 1 : 0);
			// Each answer is written with its author, evidence, flags, comments and edits, so a
			// new comment on an answer changes the question's signature.
			foreach (var a in q.Answers)
			{
				sb.Append('\x05').Append(a.Id).Append('\x03').Append(a.Kind)
					.Append('\x03').Append(a.Body).Append('\x03').Append(a.Confidence)
					.Append('\x03').Append(a.Limitations).Append('\x03').Append(a.Freshness)
					.Append('\x03').Append(a.FreshnessReason).Append('\x03').Append(a.SupersededBy)
					.Append('\x03').Append(a.PromotionProposed).Append('\x03').Append(a.PromotionLinked)
					.Append('\x03').Append(a.CreatedUtc.Ticks);
				ActorSig(sb, a.By);
				foreach (var e in a.Evidence) sb.Append('\x07').Append(e.Type)
					.Append(e.Ref).Append('\x03').Append(e.Note);
				sb.Append('\x0C').Append(a.IsAnswer ? 1 : 0).Append(a.Accepted ? 1 : 0)
					.Append(a.HelpfulByYou ? 1 : 0).Append(a.CanHelpful ? 1 : 0)
					.Append(a.CanAccept ? 1 : 0).Append(',').Append(a.Helpful);
				foreach (var c in a.Comments) CSig(sb, c);
				foreach (var e in a.Edits) sb.Append('\x08').Append(e.Field)
					.Append('\x03').Append(e.Original).Append('\x03').Append(e.Utc);
			}
		}

		private static void CSig(StringBuilder sb, Comment c)
		{
			// The comment's `MappedFrom` is not part of the signature.
			sb.Append('\x0E').Append(c.Id).Append('\x03').Append(c.Body)
				.Append('\x03').Append(c.On).Append(c.Kind).Append(c.CreatedUtc.Ticks);
			ActorSig(sb, c.By);
		}

		private static void ActorSig(StringBuilder sb, Actor a)
		{
			// "\x06-" marks a null actor, and the type is never empty for a parsed actor, so the
			// two cannot collide.
			if (a == null) { sb.Append("\x06-"); return; }
			sb.Append('\x06').Append(a.Type).Append(a.Label).Append(a.IsYou ? 1 : 0);
		}

		private static string Hash(StringBuilder sb)
		{
			// SHA-256 over the UTF-8 text, encoded in Base64, always gives a 44-character string.
			using (var h = SHA256.Create())
				return Convert.ToBase64String(h.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString())));
		}

		// ----------------------------------------------------------------
		// Pure model
		// ----------------------------------------------------------------
		internal sealed class Actor
		{
			/// <summary>
			/// Defaults match an actor with no fields: a USER who is not you.
			/// </summary>
			public string Type = "USER", Label = "", SessionRef = "";
			// The person behind the actor; empty when the server sends none.
			public string PersonRef = "", FullName = "";
			public bool IsYou;
			public bool IsYouKnown;
			public bool IsYourAgent;
		}
		/// <summary>
		/// A PROJECT target by default. `IsYouKnown` is set only when the server sent a boolean
		/// `is_you`.
		/// </summary>
		internal sealed class Target { public string Type = "PROJECT", Label = "", UserLabel = "", UserRef = "", WorkstreamId = "", SessionRef = "", FullName = ""; public bool IsYou, IsYouKnown; }
		internal sealed class Evidence { public string Type = "", Ref = "", Note = ""; }
		/// <summary>
		/// `Utc` is kept as the raw server string.
		/// </summary>
		internal sealed class Edit { public string Field = "", Original = "", Utc = "", Provenance = ""; }

		internal sealed class Answer
		{
			/// <summary>
			/// Defaults match what `ParseAnswer` assumes for missing fields, apart from the author,
			/// which the parser sets to AGENT.
			/// </summary>
			public string Id = "", QuestionId = "", Kind = "ANSWER", Body = "";
			public string Confidence = "", Limitations = "", SupersededBy = "";
			public string Freshness = "CURRENT", FreshnessReason = "";
			public string PromotionProposed = "", PromotionLinked = "";
			public DateTime CreatedUtc = DateTime.MinValue;
			public Actor By = new Actor();
			public List<Evidence> Evidence = new List<Evidence>();
			public List<Edit> Edits = new List<Edit>();
			/// <summary>
			/// Defaults to true. The parser sets it from `is_answer` or from the kind.
			/// </summary>
			public bool IsAnswer = true;
			public bool Accepted, HelpfulByYou, CanHelpful, CanAccept;
			public int Helpful;
			public List<Comment> Comments = new List<Comment>();
		}

		internal sealed class Comment
		{
			/// <summary>
			/// "question" is the default anchor, the same as the parser's fallback for a blank
			/// `on`.
			/// </summary>
			public string Id = "", Body = "", On = "question", Kind = "COMMENT", MappedFrom = "";
			public DateTime CreatedUtc = DateTime.MinValue;
			public Actor By = new Actor();
		}

		internal sealed class LinkRow
		{
			public string Id = "", ShortCode = "", Subject = "", Status = "", Why = "";
			public int Answers;
			public bool Accepted, Strong;
			/// <summary>
			/// 0 when the server sent no numeric score.
			/// </summary>
			public double Score;
			public DateTime CreatedUtc = DateTime.MinValue;
		}

		/// <summary>A tag suggestion with its display label.</summary>
		internal sealed class TagSuggestion
		{
			public string Tag = "", Label = "", Kind = "";
		}

		internal sealed class Question
		{
			/// <summary>
			/// Strings default to empty, never null, so the parsers and signature code can read
			/// them without checks.
			/// </summary>
			public string Id = "", Subject = "", Excerpt = "", Body = "";
			public string Status = "PENDING", Priority = "NORMAL";
			public string RelatedArea = "", Freshness = "";
			public string ShortCode = "", RootId = "", ParentId = "", AnswerId = "";
			public string Kind = "";
			public DateTime CreatedUtc = DateTime.MinValue, UpdatedUtc = DateTime.MinValue;
			public DateTime AnsweredUtc = DateTime.MinValue;
			public Actor CreatedBy = new Actor();
			public Target Target = new Target();
			public string AssignedLabel = "", RoutedTo = "", RoutingReason = "";
			public string RoutingMethod = "";
			// Matcher 0..1; -1 when the server omitted the field.
			public double RoutingConfidence = -1.0;
			public string CancelledBy = "", CancelReason = "", SupersededBy = "";
			public string DeletedUtc = "", DeletedByType = "", RemovesUtc = "", RestoreTo = "";
			public Actor AnsweredBy;
			public int AnswerCount, ThreadSize;
			public bool AssignedIsYou;
			public bool CanRestore;
			public bool NeedsDecision;
			public List<Answer> Answers = new List<Answer>();
			public List<Edit> Edits = new List<Edit>();
			public string Box = "", Role = "", AcceptedAnswerId = "", AcceptedByLabel = "";
			public string DuplicateOf = "", DuplicateOfCode = "", LastActivityKind = "";
			public List<string> Tags = new List<string>();
			/// <summary>
			/// `Following` starts true. `ParseQuestion` overrides it only with an explicit boolean.
			/// </summary>
			public bool Accepted, Following = true, WaitingForYou, CanDeleteRow, HasConv;
			/// <summary>
			/// Only `StatAnswers` starts at -1, meaning "no stats sent". The other three start at
			/// 0.
			/// </summary>
			public int StatAnswers = -1, StatComments, StatHelpful, Followers;
			public DateTime LastActivityUtc = DateTime.MinValue;
			public Actor LastActivityBy;
			public List<Comment> Comments = new List<Comment>();
			public bool CanAnswer, CanComment, CanAccept, CanFollow;
			public bool CanDuplicate, CanDelete, CanReply, CanTags;
			/// <summary>
			/// Prefers the full body and falls back to the excerpt when the body is empty.
			/// </summary>
			internal string Text { get { return Body.Length > 0 ? Body : Excerpt; } }
			internal int RealAnswers
			{
				get
				{
					// Server stats win. Otherwise embedded answers are counted, skipping
					// clarifications. For example, 3 embedded answers with 1 clarification give 2,
					// and no embedded answers give `AnswerCount`.
					if (StatAnswers >= 0) return StatAnswers;
					int n = 0;
					foreach (var a in Answers) if (a.IsAnswer) n++;
					return Answers.Count > 0 ? n : AnswerCount;
				}
			}
		}

		/// <summary>
		/// One live agent session: its display handle, who runs it, where,
		/// since when, and its objective and workstream.
		/// </summary>
		internal sealed class Session
		{
			/// <summary>
			/// Values are cleaned single-line strings from the `agents_now` sessions.
			/// </summary>
			public string Label = "", UserLabel = "", UserRef = "", SessionRef = "";
			public string Workstation = "", Objective = "", WorkstreamId = "";
			public DateTime SinceUtc = DateTime.MinValue;
			// True unless the server said otherwise.
			public bool CanAnswer = true;
			// False = the server sent no can_answer at all and CanAnswer merely
			// took its default.
			public bool CanAnswerKnown;
		}

		/// <summary>One person with some route to answer the project's questions.</summary>
		internal sealed class Answerer
		{
			/// <summary>
			/// `UserRef` is empty when the server listed the answerer as a bare string.
			/// </summary>
			public string Label = "", UserRef = "", FullName = "";
			public bool IsYou;
		}

		/// <summary>One workstream on the project, for the ask modal's picker.</summary>
		internal sealed class Workstream
		{
			/// <summary>
			/// `Title` is never empty after parsing, because it falls back to the id.
			/// </summary>
			public string Id = "", Title = "";
		}

		// ----------------------------------------------------------------
		// Boxes
		// ----------------------------------------------------------------

		/// <summary>
		/// The two boxes the server knows. Order is the wire order and the
		/// UI order.
		/// </summary>
		internal static readonly string[] Views = { "received", "sent" };

		/// <summary>
		/// Parallel to `Views` by index: `ViewLabels[i]` is the caption for `Views[i]`. The sort,
		/// state and accepted arrays below pair with their label arrays the same way.
		/// </summary>
		internal static readonly string[] ViewLabels = { "Received", "Sent" };
		internal static readonly string[] ViewShort = { "Received", "Sent" };

		/// <summary>Sorts; active is the default.</summary>
		internal static readonly string[] Sorts = { "active", "newest", "unanswered" };
		internal static readonly string[] SortLabels = { "Active", "Newest", "Unanswered" };

		/// <summary>"any" is the default, so it goes unsent.</summary>
		internal static readonly string[] States = { "any", "waiting", "answered", "closed" };
		/// <summary>
		/// Index 0 of each array is the unsent default, matching the `&gt; 0` test in `ListUrl`.
		/// </summary>
		internal static readonly string[] StateLabels = { "Any state", "Waiting for answer", "Answered", "Closed" };
		internal static readonly string[] AcceptedValues = { "any", "yes", "no" };
		internal static readonly string[] AcceptedLabels = { "Any", "Has an accepted answer", "No accepted answer" };

		/// <summary>The asked-by categories offered by the filter menu.</summary>
		internal static readonly string[] AskedBy = { "any", "people", "agents" };
		/// <summary>
		/// 0 means no time filter, because `ListUrl` only sends values greater than 0.
		/// </summary>
		internal static readonly int[] SinceDays = { 0, 7, 30 };

		/// <summary>One complete, explicit query state.</summary>
		internal sealed class Query
		{
			/// <summary>
			/// Defaults equal the unfiltered received box. `Workstream` is not sent by `ListUrl`.
			/// </summary>
			public string View = "received";
			public string Q = "";
			public string AskedBy = "any";
			public string Workstream = "";
			public int SinceDays = 0;
			public string Sort = "active";
			public string State = "any";
			public string Accepted = "any";
			/// <summary>One tag; "" is unfiltered.</summary>
			public string Tag = "";

			/// <summary>Stable key for "changing this drops the rows" checks.</summary>
			internal string Key
			{
				get
				{
					// Free text and tag are lowercased, and the text is trimmed, so "Foo " and
					// "foo" give the same key. The other fields are used as they are.
					return View + "|" + (Q ?? "").Trim().ToLowerInvariant() + "|" + AskedBy
						+ "|" + Workstream + "|" + SinceDays.ToString(CultureInfo.InvariantCulture)
						+ "|" + Sort + "|" + State + "|" + Accepted + "|"
						+ (Tag ?? "").ToLowerInvariant();
				}
			}

			/// <summary>True when anything is narrowed beyond the box itself.</summary>
			internal bool Narrowed
			{
				get
				{
					// Counts free text and workstream as narrowing, which `FilterCount` leaves
					// out. Sort is never part of either.
					return (Q ?? "").Trim().Length > 0 || AskedBy != "any"
						|| Workstream.Length > 0 || SinceDays > 0 || State != "any"
						|| Accepted != "any" || (Tag ?? "").Length > 0;
				}
			}

			/// <summary>How many non-default filter dimensions are active.</summary>
			internal int FilterCount
			{
				get
				{
					// For example, State "waiting" plus a tag gives 2. Search text alone gives 0.
					return (AskedBy != "any" ? 1 : 0) + (SinceDays > 0 ? 1 : 0)
						+ (State != "any" ? 1 : 0) + (Accepted != "any" ? 1 : 0)
						+ ((Tag ?? "").Length > 0 ? 1 : 0);
				}
			}

			/// <summary>The same query with only the box changed.</summary>
			internal Query With(string view)
			{
				// Copies every field into a new object, so changing the copy never touches the
				// original.
				return new Query { View = view, Q = Q, AskedBy = AskedBy, Workstream = Workstream,
					SinceDays = SinceDays, Sort = Sort, State = State, Accepted = Accepted,
					Tag = Tag };
			}
		}

		internal sealed class ListResult
		{
			/// <summary>
			/// `Ok` is true only after a full successful parse. On failure `Error` and `Code` are
			/// set and the lists stay empty.
			/// </summary>
			public bool Ok, OldServer;
			public string Error = "", Code = "";
			public int HttpStatus;
			public List<Question> Questions = new List<Question>();
			public int Total, All, Waiting, Answered, ForMe, AskedByMe;
			public bool HasCounts, HasAgents;
			public List<Session> Sessions = new List<Session>();
			public int AgentsActive;
			public List<Workstream> Workstreams = new List<Workstream>();
			/// <summary>
			/// These defaults stand when the reply had no caps object: read and ask allowed, answer
			/// and manage not.
			/// </summary>
			public bool CanRead = true, CanAsk = true, CanAnswer, CanManage;
			public int DeletedCount;
			// Absent must never be stored as a count of zero.
			public bool HasDeletedCount;
			// null when the reply carried no answerers section at all; an empty
			// list means "none resolved".
			public List<Answerer> Answerers;
			// The resolved box and its counts.
			public bool HasBoxes;
			public string Box = "";
			/// <summary>
			/// Box totals come from the server's counts or from `NormalizeOld`, and otherwise stay
			/// 0.
			/// </summary>
			public int Received, ReceivedWaiting, Sent, SentOpen;
			public List<KeyValuePair<string, string>> People = new List<KeyValuePair<string, string>>();
			public List<TagSuggestion> TagSuggestions = new List<TagSuggestion>();
		}

		internal sealed class ThreadResult
		{
			/// <summary>
			/// Same success and failure convention as `ListResult`. `RootId` is filled even when
			/// the server omits it.
			/// </summary>
			public bool Ok, OldServer;
			public string Error = "", Code = "";
			public int HttpStatus;
			public List<Question> Questions = new List<Question>();
			public string RootId = "";
			public List<LinkRow> Linked = new List<LinkRow>();
			public List<LinkRow> Related = new List<LinkRow>();
			public string AnswerId = "", CommentId = "";
		}

		internal sealed class SimilarResult
		{
			/// <summary>
			/// Carries no `OldServer` flag. An old server shows only through `Code` "old_server".
			/// </summary>
			public bool Ok;
			public string Error = "", Code = "";
			public List<LinkRow> Similar = new List<LinkRow>();
		}

		internal sealed class WriteResult
		{
			/// <summary>
			/// `Question` is null when the write reply carried no recognisable row. `Similar` holds
			/// only SYNDICATION-kind or untyped matches.
			/// </summary>
			public bool Ok, OldServer;
			public string Error = "", Code = "";
			public int HttpStatus;
			public Question Question;
			public List<Question> Similar = new List<Question>();
		}
	}
}
