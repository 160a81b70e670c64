/*
 * Turns an agent's loopback calls into answers. It resolves the grant_id or project that each call
 * runs under. A live grant is refreshed through SegnaTraffico. An unknown id is rehydrated from
 * the persisted store or adopted from the cloud, and a refusal gets one fixed answer. A database
 * call that got no clean reply becomes one JSON verdict on whether resending is safe.
 * Discussion-board routes map to cloud paths and their replies are normalised. Attachments are
 * checked locally and then sent through a caller-supplied post function as begin, chunks and end,
 * each step checked before the next. SegnaTraffico stores the grant in the shared _reqGrant, and
 * adoption reads hints from the shared _reqBody.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace GalsaTra
{
    // The loopback bridge every local agent talks to: session and project
    // resolution for its routes, the /db failure answer, and the Syndication
    // and attachment helpers.
    internal static partial class AgentControlBridge
    {
        // ONE definitive answer for a /db call that did not come back as a
        // clean JSON result - whatever the cause. op = QUERY | EXEC | DB;
        // kind = not_sent | unknown | answer; httpStatus = 0 when nothing was
        // answered at all; rawBody = what came back if anything.
        //
        // HOW the outcome splits:
        //  - not_sent: no request ever left this PC (name resolution, connection,
        //    TLS). A connectivity problem on this machine, NOT a statement
        //    problem - nothing ran, so the SAME call may be sent again, a write
        //    included.
        //  - unknown: the call was sent and no usable answer came back; a dropped
        //    connection and a statement still running cannot be told apart, so a
        //    write is verified before it is sent again.
        //  - answer: a reply did arrive but held nothing usable - the worker
        //    running the call on the server did not survive.
        private static string DbNoAnswerJson(string op, string kind, int httpStatus, string rawBody, string relayError)
        {
            // op chooses the advice text. EXEC gets the verify-before-resend advice, QUERY gets
            // the shrink-the-work advice, and any other op (DB) gets the plain resend advice.
            bool isExec = op == "EXEC";
            bool isQuery = op == "QUERY";
            bool notSent = kind == "not_sent";
            bool unknown = kind == "unknown";
            // Only not_sent has its own error code. The unknown and answer kinds both report
            // ERR_DB_NO_ANSWER and are told apart only by the reason text.
            string errCode = notSent ? "ERR_DB_NOT_SENT" : "ERR_DB_NO_ANSWER";

            // A null or empty relayError still fills the parentheses in the reason, which then
            // reads "(no further detail)".
            string relayDetail = string.IsNullOrEmpty(relayError) ? "no further detail" : relayError;
            var sb = new StringBuilder();
            // The JSON is built by hand. The caller-supplied strings (op, the reason texts and the
            // raw body) go through JEsc. errCode is one of two literals, and the status is a plain
            // number.
            sb.Append("{\"ok\":false,\"error\":\"" + errCode + "\"");
            sb.Append(",\"op\":\"" + JEsc(op) + "\"");
            // delivery has only two values. The answer kind is reported as unknown too, because a
            // reply arrived but nobody can tell what the statement did.
            sb.Append(",\"delivery\":\"" + (notSent ? "not_sent" : "unknown") + "\"");
            // A statement that never reached MySQL cannot have been applied twice,
            // so even a write is resend-safe there; everywhere else the question
            // is whether it is already done.
            sb.Append(",\"resend_safe\":" + (notSent || !isExec ? "true" : "false"));
            // http_status is written as a bare number, 0 when nothing answered. The resend_safe
            // line above works out this way: EXEC with not_sent gives true, EXEC with unknown or
            // answer gives false, and QUERY or DB gives true for every kind.
            sb.Append(",\"http_status\":" + httpStatus);

            sb.Append(",\"reason\":\"");
            // The reason splits three ways on kind. Any kind other than not_sent and unknown falls
            // to the last branch, whose text is written for a reply that arrived but held nothing
            // usable.
            if (notSent)
            {
                sb.Append(JEsc(
                    "This call never left this PC: it failed before any request was sent (" + relayDetail + "). " +
                    "Nothing reached GalsaTra's cloud, nothing reached MySQL, and no statement ran."));
            }
            else if (unknown)
            {
                sb.Append(JEsc(
                    "GalsaTra sent this database call and no usable answer came back (" + relayDetail + "). " +
                    "From here a dropped connection and a statement still running on the server cannot be told " +
                    "apart, so the outcome is genuinely unknown - which is not the same as failed."));
            }
            else
            {
                // Here the reply's length is reported, not its content. For example, HTTP 500 with
                // an empty body reads "HTTP 500, 0 characters", and a null rawBody also counts as
                // 0.
                sb.Append(JEsc(
                    "GalsaTra sent this database call and the answer came back with nothing usable in it (HTTP " +
                    httpStatus + ", " + (rawBody == null ? 0 : rawBody.Length) + " characters). A reply did arrive, " +
                    "so the link held: what did not survive is the worker that was running it on the server - the " +
                    "hosting's wall-clock cap on the request, PHP running out of memory while building the result, " +
                    "or the process being killed. Sending the same statement again unchanged ends the same way."));
            }
            sb.Append("\"");

            sb.Append(",\"next\":\"");
            // The advice is chosen by delivery first and op second. A not_sent call gets the
            // connectivity advice whatever its op, so an EXEC that never left is told resending is
            // safe, which agrees with resend_safe.
            if (notSent)
            {
                sb.Append(JEsc(
                    "This is a connectivity problem on this machine (name resolution, the connection itself, or the TLS handshake), not something wrong with your SQL. Wait a few seconds and send the same call once: re-sending is safe here, a write included, because nothing was sent the first time. If it keeps failing, a person has to look at this PC - GalsaTra may not be signed in."));
            }
            else if (isExec)
            {
                // The unknown and answer kinds of an EXEC both land here. The agent is told to
                // check the rows with a read before any second write.
                sb.Append(JEsc(
                    "Do NOT re-send this write. Its outcome is UNKNOWN, not failed: MySQL commits on its own account and GalsaTra commits inside the same worker that then has to answer you, so the statement may have completed on the server and only the answer was lost. VERIFY first with db_query - the same WHERE as a SELECT, or SELECT COUNT(*) - and look at the rows this statement would have touched. If the change is already there it succeeded: carry on. If nothing changed, send it again once. If it is half done, finish it with a statement that is safe to run twice (UPDATE ... WHERE on what is still missing, or INSERT ... ON DUPLICATE KEY UPDATE) rather than repeating the original. For a big INSERT, send the rows with rows (db_exec, since 13.2.49.95): GalsaTra writes them in chunks, each committed, and answers within about 18 s with rows_done and next_row."));
            }
            else if (isQuery)
            {
                // A QUERY that was sent is steered toward a smaller result or a timeout, not
                // toward a plain retry. Repeating it unchanged would meet the same limit.
                sb.Append(JEsc(
                    "Nothing was changed - a read changes nothing - so the only thing to fix is the SIZE of the work. Ask for less and send it again: add a WHERE, add a LIMIT of a few hundred rows and page with OFFSET, name only the columns you need in 'columns', drop the big TEXT/JSON ones with 'exclude_columns', or lower 'max_cell_bytes'. If you do not know how big the result is, ask SELECT COUNT(*) first - that one comes back. Passing 'query_timeout_s' (up to 50) makes MySQL stop a runaway query cleanly with ERR_QUERY_TIMEOUT, which tells you far more than this does. If the statement genuinely has to be long, an index on the columns in the WHERE is the fix, not a retry."));
            }
            else
            {
                // DB calls are neither reads nor writes of the agent's own. One resend is allowed,
                // and a second failure is pointed at probing the connections.
                sb.Append(JEsc(
                    "This call changed nothing, so sending it once more is safe. If it fails the same way twice, the project's MySQL is not answering rather than your call being wrong: db_connections with probe:true says which connection responds and which does not."));
            }
            sb.Append("\"");

            // What the agent can usefully quote at a human: the raw reply,
            // trimmed. Absent when there was simply nothing.
            if (!string.IsNullOrEmpty(rawBody))
            {
                // At most the first 300 characters are quoted. For example, a 1,000-character
                // error page is cut to 300 before escaping, and escaping can make the quoted text
                // longer again.
                sb.Append(",\"server_said\":\"" + JEsc(rawBody.Length > 300 ? rawBody.Substring(0, 300) : rawBody) + "\"");
            }
            sb.Append("}");
            // The answer is always a complete object with ok:false. server_said appears only when
            // a body came back.
            return sb.ToString();
        }

        // True when GalsaTra holds an ambient grant (its own last session).
        private static bool ReadIsSessionBaseline()
        {
            // Any exception while reading the ambient grant counts as "no baseline" instead of
            // failing the caller.
            try { return !string.IsNullOrEmpty(RemoteApi.AmbientGrantId); }
            catch { return false; }
        }

        // Any request the agent made under a session is an agent pairing on
        // that session: refresh its touch clock, beat server-side when due,
        // and make its cloud grant the ambient one. Auth failures (which
        // never call this) stay exempt, so a stranger with a guessed id
        // cannot use one to hold a grant open.
        private static AgentGrant SegnaTraffico(AgentGrant g)
        {
            // Each step has its own try, so a failed beat does not stop the ambient promotion. The
            // grant is still recorded and returned.
            if (g == null) return null;
            try { g.LastAgentTouchUtc = DateTime.UtcNow; } catch { }
            try { PromptBeatIfNear(g); } catch { }
            // db_open_url/open_editor need a current cloud grant even when
            // the agent read through a local alias: promote whatever cloud
            // session this request is running under.
            try { if (!string.IsNullOrEmpty(g.CloudGrantId)) RemoteApi.AmbientGrantId = g.CloudGrantId; } catch { }
            // The assignment sits outside the try blocks, so the grant is recorded for the rest of
            // the request even when the steps above threw.
            _reqGrant = g;
            return g;
        }

        // Why a held session is not usable, spelled out once so every route
        // answers the same words.
        internal static string EndedBecause(string status, string revokeReason, string endSummary)
        {
            // A null revokeReason is treated as empty, so the generic revoked text then carries no
            // parentheses.
            string rr = revokeReason ?? "";
            // Any status other than completed or revoked, null included, falls through to the
            // expiry text at the end. ResolveLiveGrant counts exactly those statuses as expired.
            if (status == "completed")
            {
                if (endSummary == "cloud_session_closed")
                    return "GalsaTra's cloud reported this session closed (it was not ended from here)";
                return "you ended this session with finish_session";
            }
            if (status == "revoked")
            {
                // Only the ban: and violation: prefixes add the warning that repeating the trigger
                // ends the new session too. For example, "violation:x" gives that text with
                // "violation:x" in parentheses.
                if (rr.StartsWith("ban:") || rr.StartsWith("violation:"))
                    return "GalsaTra ended this session (" + rr + ") - you may open it again, but "
                        + "repeating what triggered it will end the new one too";
                if (rr == "proxy_start_failed")
                    return "this session could not be started (a local GalsaTra failure, not something "
                        + "you did) - opening it again normally works";
                if (rr == "account_signed_out")
                    // Not ban:/violation: - do not wrap with "end the new one too".
                    return "the person signed out of GalsaTra on this PC (or another account signed in), which ends every " +
                        "agent session on this PC - nothing you did; once they are signed in again, call open_project for a new session";
                // Any other revoke reason is quoted as it stands. An empty one leaves the sentence
                // bare.
                return "GalsaTra ended this session" + (rr == "" ? "" : " (" + rr + ")");
            }
            return "this session's turn expired";
        }

        // Resolves a live grant or answers exactly once.
        private static AgentGrant ResolveLiveGrant(HttpListenerContext ctx, string gid,
                                                   AgentGrant g, string toolNote = null)
        {
            // There are three paths, tried in order: a live grant already in hand, a grant known
            // here but ended, and an id this process never held. The last one goes to the
            // persisted store and then to the cloud.
            if (g != null && g.IsLive)
            {
                // A session being used is one being extended.
                return SegnaTraffico(g);
            }

            if (g != null)
            {
                // Known here but no longer live: say why, and which project to reopen.
                string why = EndedBecause(g.Status, g.RevokeReason, g.EndSummary);
                // expired means neither completed nor revoked, which matches the fallthrough in
                // EndedBecause. Only an expired grant gets SESSION_EXPIRED and the text saying a
                // new session will be opened.
                bool expired = g.Status != "completed" && g.Status != "revoked";
                // A toolNote from the caller replaces the default hint that reads need no session.
                // Passing null keeps that hint.
                Respond(ctx, 404, WithGrantState("ended", GrantGoneError(expired ? "SESSION_EXPIRED" : "NO_LIVE_GRANT",
                    why
                        + (expired
                            ? " (sessions are extended only while the agent makes calls; after about 45 minutes without any call they stop being extended and end)"
                            : "") + ". Project: " + JEsc(g.ProjectId)
                        + ". Call open_project with project_name \"" + JEsc(g.ProjectId) + "\""
                        + (expired ? " for a NEW session (an expired session cannot be resumed: continue_session:true continues only a session that is still alive, so here it opens a new one)" : "") + " and use the NEW grant_id it returns. "
                        + (toolNote ?? "Reads never needed a session: list_dir / read_many / grep_files / stat keep working on this project with project_name alone."))));
                return null;
            }

            // Never known to this process: ask the on-launch store.
            AgentGrant rg; int retryAfter;
            // The gid passed in is looked up in the store under the current bearer and user. A
            // grant the store recreates but that is not live falls through, past every branch, to
            // the final unknown-grant answer.
            var outcome = AgentGrantPersistence.TryRehydrate(gid, GetBearer(), GetUserId(), out rg, out retryAfter);
            if (outcome == AgentGrantPersistence.Outcome.Recreated && rg != null && rg.IsLive)
                return SegnaTraffico(rg);
            // Only NotFound tries the holder check and cloud adoption. Any other outcome that is
            // not Transient, and a non-live Recreated, skip both.
            if (outcome == AgentGrantPersistence.Outcome.NotFound)
            {
                // The id is held by a live session of another agent on this
                // PC: not this caller's to act on.
                if (LiveLocalHolderOf(gid) != null)
                {
                    // A 409 tells this caller the id belongs to another live agent. Nothing is
                    // adopted or touched.
                    Respond(ctx, 409, SessionHeldJson);
                    return null;
                }
                // No live local holder: maybe only the cloud knows the id
                // (a timed-out open_project whose grant the cloud minted
                // anyway). Re-adopt it.
                AgentGrant adopted = null;
                // Adoption errors are swallowed, so a cloud failure ends in the same unknown-grant
                // 404 below. The hints come from the shared request body.
                try { adopted = TryAdoptServerSession(gid, HintFromBody(_reqBody)); }
                catch { }
                if (adopted != null && adopted.IsLive) return SegnaTraffico(adopted);
            }
            if (outcome == AgentGrantPersistence.Outcome.Transient)
            {
                // Transient is answered with SleptStatus and retry_after_seconds, which falls back
                // to 5 when the store gave 0 or less. The agent is told to resend the same call,
                // not to open a new session.
                Respond(ctx, SleptStatus,
                    "{\"ok\":false,\"error\":\"GRANT_REHYDRATE_TRANSIENT\",\"reason\":\"re-validating your session with the cloud after a GalsaTra update — the cloud is momentarily unreachable; retry the SAME call\",\"retry_after_seconds\":" + (retryAfter > 0 ? retryAfter : 5) + ",\"transient\":true}");
                return null;
            }

            // An adopted grant that is not live also ends here, the same as an id nobody knows.
            Respond(ctx, 404, WithGrantState("unknown", GrantGoneError("NO_LIVE_GRANT",
                "this grant_id matches no session on this PC, so GalsaTra cannot tell you which project it belonged to. Call open_project again with the project_name you were working on and use the new grant_id. "
                + (toolNote ?? "Reads never needed this grant: list_dir / read_many / grep_files / stat work with project_name alone."))));
            return null;
        }

        // Whether `name` names the granted session's canonical project:
        // directly, or through the cached membership listing.
        private static bool SameCanonicalProject(string name, AgentGrant g)
        {
            // Returns false whenever no canonical id can be found, either on the grant or through
            // the cached membership of its ProjectId. It never guesses.
            if (g == null || string.IsNullOrEmpty(name)) return false;
            string canonical = g.CanonicalProjectId;
            if (string.IsNullOrEmpty(canonical))
            {
                MembershipEntry own = ProjectMembership.FindCached(g.ProjectId);
                if (own != null) canonical = own.ProjectId;
            }
            if (string.IsNullOrEmpty(canonical)) return false;
            // The comparison is ordinal, so case matters here. The case-insensitive check against
            // ProjectId is made by the caller before this.
            if (string.Equals(name, canonical, StringComparison.Ordinal)) return true;
            // A name that has its own cached membership entry matches when that entry's ProjectId
            // equals the canonical one. This lets a site name and a catalog name of one project
            // agree.
            MembershipEntry named = ProjectMembership.FindCached(name);
            return named != null && string.Equals(named.ProjectId, canonical, StringComparison.Ordinal);
        }

        // The project a read works on. A live grant in the body is the scope
        // (and must agree with any project named beside it); otherwise the
        // read names its project. Answers and returns null on refusal.
        private static string ResolveReadProject(HttpListenerContext ctx, string body, string verb, string path)
        {
            // grantState records why a grant_id in the body produced no live grant: transient,
            // dead or not_found. The name path below uses it to word its refusal. It stays empty
            // when there is no grant_id, and it stays empty on an exception.
            string grantState = "";
            int retryAfter = 0;
            try
            {
                // ResolveSessionGrant already tries the local store, the live cloud grants and
                // adoption. The persisted store is asked only when all of those find nothing.
                AgentGrant g = ResolveSessionGrant(JStr(body, "grant_id"));
                string gid = JStr(body, "grant_id");
                if (g == null && gid != "")
                {
                    AgentGrant rg = null;
                    int rgRetry = 0;
                    var outcome = AgentGrantPersistence.Outcome.NotFound;
                    try { outcome = AgentGrantPersistence.TryRehydrate(gid, GetBearer(), GetUserId(), out rg, out rgRetry); }
                    catch { }
                    if (outcome == AgentGrantPersistence.Outcome.Recreated && rg != null && rg.IsLive)
                        g = rg;
                    else if (outcome == AgentGrantPersistence.Outcome.Transient)
                    {
                        grantState = "transient";
                        retryAfter = rgRetry;
                    }
                    else if (outcome == AgentGrantPersistence.Outcome.Dead)
                        grantState = "dead";
                    else
                        grantState = "not_found";
                }
                else if (g != null && !g.IsLive)
                {
                    grantState = "dead";
                }
                // With a live grant, the grant is the scope. A project named beside it must match
                // ProjectId (ignoring case) or the canonical project. The path must stay inside
                // the project, and BridgeAuthorize must agree before the traffic is counted.
                if (g != null && g.IsLive)
                {
                    string named = JStr(body, "project_id");
                    if (named == "") named = JStr(body, "site_name");
                    if (named != "" && !string.Equals(named, g.ProjectId, StringComparison.OrdinalIgnoreCase)
                        && !SameCanonicalProject(named, g))
                    {
                        Respond(ctx, 409, "{\"ok\":false,\"error\":\"PROJECT_MISMATCH\",\"reason\":\"grant_id belongs to a different project than the project_id/site_name in the body — pass only the grant_id, or matching values\"}");
                        return null;
                    }
                    // ReadPathAllowedRel returns null for a path it denies. The same check is
                    // repeated on the name path below.
                    if (AgentAuthorizationCore.ReadPathAllowedRel(path) == null)
                    {
                        Respond(ctx, 403, "{\"ok\":false,\"error\":\"PATH_DENIED\",\"reason\":\"path escapes the project root, or is a .sync / .galsatra control file\"}");
                        return null;
                    }
                    // A false from BridgeAuthorize ends the read here. This method writes no
                    // answer of its own in that case.
                    if (!BridgeAuthorize(ctx, g, verb, "")) return null;
                    SegnaTraffico(g);
                    // The grant's ProjectId is returned, not a membership Ref. The name path below
                    // returns member.Ref instead.
                    return g.ProjectId;
                }
            }
            catch { }

            // Any exception in the grant path is swallowed. The read then falls back to the
            // project named in the body, so a failing grant lookup never blocks a read that names
            // its project.
            try
            {
                // project_id wins over site_name, which wins over project_name. For example, a
                // body with only project_name "shop" resolves "shop" through ResolveMember.
                string project = JStr(body, "project_id");
                if (project == "") project = JStr(body, "site_name");
                if (project == "") project = JStr(body, "project_name");
                if (project == "")
                {
                    bool hadGrant = JStr(body, "grant_id") != "";
                    // With no project named, the refusal follows grantState. transient asks for a
                    // retry, and dead reports the ended session. Anything else gets NO_PROJECT,
                    // marked grant_state unknown when a grant_id was sent.
                    if (hadGrant && grantState == "transient")
                    {
                        Respond(ctx, SleptStatus, "{\"ok\":false,\"error\":\"GRANT_REHYDRATE_TRANSIENT\",\"reason\":\"" + JEsc(StaleGrantReadReason("transient")) + "\",\"retry_after_seconds\":" + (retryAfter > 0 ? retryAfter : 5) + ",\"transient\":true}");
                        return null;
                    }
                    if (hadGrant && grantState == "dead")
                    {
                        Respond(ctx, 404, ReadGrantEndedJson());
                        return null;
                    }
                    string reason = hadGrant
                        ? StaleGrantReadReason(grantState)
                        : "reads need no session — pass the site name (either project_name or site_name) plus path.";
                    Respond(ctx, 400, "{\"ok\":false,\"error\":\"NO_PROJECT\"" + (hadGrant ? ",\"grant_state\":\"unknown\"" : "") + ",\"reason\":\"" + JEsc(reason) + "\"}");
                    return null;
                }
                if (AgentAuthorizationCore.ReadPathAllowedRel(path) == null)
                {
                    Respond(ctx, 403, "{\"ok\":false,\"error\":\"PATH_DENIED\",\"reason\":\"path escapes the project root, or is a .sync / secret file\"}");
                    return null;
                }
                // A null member ends the read. The value returned is the entry's Ref, not the name
                // the agent passed.
                MembershipEntry member = ResolveMember(ctx, project);
                if (member == null) return null;
                return member.Ref;
            }
            catch (Exception ex)
            {
                // Only exceptions from the name path reach this handler, because the grant path
                // above has its own catch-all.
                Respond(ctx, 500, "{\"ok\":false,\"error\":\"RESOLVE_FAILED\",\"reason\":\"" + JEsc(ex.Message) + "\"}");
                return null;
            }
        }

        // A grant by its local id, by the cloud grant id of a live session, or
        // adopted from the cloud; null when none of them knows it.
        private static AgentGrant ResolveSessionGrant(string id)
        {
            // The local store's grant is returned even when it is no longer live, and callers
            // check IsLive themselves. Only the cloud-id scan is limited to live grants.
            if (string.IsNullOrEmpty(id)) return null;
            AgentGrant local = AgentGrantStore.Get(id);
            if (local != null) return local;
            try
            {
                foreach (AgentGrant live in AgentGrantStore.SnapshotLiveCloudGrants())
                {
                    // The cloud grant id is matched ordinally, and only among live cloud grants.
                    // An ended session's cloud id therefore falls through to adoption.
                    if (string.Equals(live.CloudGrantId, id, StringComparison.Ordinal)) return live;
                }
            }
            catch { }
            // Adoption reads its hints from the shared request body. Any failure counts as unknown
            // and gives null.
            try { return TryAdoptServerSession(id, HintFromBody(_reqBody)); }
            catch { return null; }
        }

        // Refuses (409) a request whose body names a project other than the
        // one its grant is bound to. True when the request may go on.
        internal static bool ProjectContextOk(HttpListenerContext ctx, string body)
        {
            // Only project_id, project and site_name count as a declared project here.
            // project_name is not checked by this method.
            string declared = JStr(body, "project_id");
            if (declared == "") declared = JStr(body, "project");
            if (declared == "") declared = JStr(body, "site_name");
            if (declared == "") return true; // the session's own project: no argument at all
            string reqGrant = JStr(body, "grant_id");
            // No grant_id in the body: nothing live to compare against.
            if (reqGrant == "") return true;
            AgentGrant g = null;
            try { g = ResolveSessionGrant(reqGrant); } catch { g = null; }
            // An unresolvable grant returns true so that the route's own grant check gives its
            // usual answer, not a mismatch.
            if (g == null || string.IsNullOrEmpty(g.ProjectId)) return true; // nothing live to compare against: the usual not-a-session answer comes later
            if (ProjectContextMatches(declared, g)) return true;

            // The refusal names the session's site when GetSite returns one and falls back to its
            // ProjectId. For example, a request naming "b" on a session bound to site "a" reports
            // declared "b" and session "a".
            string sessionSite = "";
            try { sessionSite = GetSite(g.ProjectId); } catch { }
            if (string.IsNullOrEmpty(sessionSite)) sessionSite = g.ProjectId ?? "";
            Respond(ctx, 409,
                "{\"ok\":false,\"error\":\"ERR_PROJECT_CONTEXT_MISMATCH\",\"declared_project\":\"" + JEsc(declared) +
                "\",\"session_project\":\"" + JEsc(sessionSite) +
                "\",\"reason\":\"This session is bound to '" + JEsc(sessionSite) + "' but the request names '" + JEsc(declared) +
                "'. NOTHING was read, written, deleted or sent to the cloud. GalsaTra never silently retargets a call to a different project: a write that lands somewhere else and reports success is worse than a refusal. Open a session on '" + JEsc(declared) + "', or omit project_id and this session's own project is used.\"}");
            return false;
        }

        // Whether a declared project (site name OR catalog name) names the
        // SAME project as the granted session's. Canonicalise through
        // ProjectRef; name comparison (ignoring case, a trailing slash and a
        // leading "www.") is the fallback only when either side cannot be
        // resolved to an id.
        internal static bool ProjectContextMatches(string declared, AgentGrant g)
        {
            // An empty declared name or a missing grant counts as a match. This check refuses only
            // when both sides exist and differ.
            if (g == null || string.IsNullOrEmpty(declared)) return true;
            string dId = "", sId = "";
            try { dId = ProjectRef.Canonical(declared, g); } catch { }
            try { sId = ProjectRef.Canonical(g.ProjectId, g); } catch { }
            // When both sides canonicalise, the ids decide on their own, even if the names would
            // match loosely.
            if (dId != "" && sId != "") return string.Equals(dId, sId, StringComparison.Ordinal);
            if (SameProjectName(declared, g.ProjectId)) return true;
            string sessionSite = null;
            try { sessionSite = GetSite(g.ProjectId); } catch { }
            return SameProjectName(declared, sessionSite);
        }

        private static bool SameProjectName(string a, string b)
        {
            // Either side empty never matches, so two sites that cannot be looked up are never
            // taken as the same project.
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            return string.Equals(NormProjectName(a), NormProjectName(b), StringComparison.OrdinalIgnoreCase);
        }

        private static string NormProjectName(string s)
        {
            string n = (s ?? "").Trim().TrimEnd('/');
            if (n.StartsWith("www.", StringComparison.OrdinalIgnoreCase)) n = n.Substring(4);
            return n;
        }

        // Weaves a session request's payload and a route's server_session_id
        // into ONE JSON body. The payload's top-level keys stay among the
        // body's; a payload that is not a braced object is left out.
        internal static string MergeSessionBody(string payloadObj, string siteName, string serverSessionId)
        {
            // Strips the outer braces from an object payload and places its members in front of
            // site_name and grant_id. For example, {"x":1} with site s and id g gives
            // {"x":1,"site_name":"s","grant_id":"g"}.
            string inner = "";
            if (!string.IsNullOrEmpty(payloadObj))
            {
                string p = payloadObj.Trim();
                // A payload not braced at both ends, such as an array or a bare string, adds
                // nothing. An empty {} gives an empty inner, so no stray comma is written.
                if (p.Length >= 2 && p[0] == '{' && p[p.Length - 1] == '}')
                    inner = p.Substring(1, p.Length - 2).Trim();
            }
            var sb = new StringBuilder("{");
            if (inner.Length > 0) sb.Append(inner).Append(",");
            sb.Append("\"site_name\":\"").Append(JEsc(siteName ?? "")).Append("\",")
              .Append("\"grant_id\":\"").Append(JEsc(serverSessionId ?? "")).Append("\"}");
            return sb.ToString();
        }

        // The cloud path a /syndication_<action> call forwards to: bridge
        // action = noun on both sides except `request_clarification`, which
        // the cloud serves under `clarify`, and the message edits.
        internal static string SyndicationCloudPath(string bridgePath)
        {
            // Only the text after the last "/syndication_" counts, and trailing slashes are
            // ignored. The 13 skips that prefix's length. For example,
            // "/x/syndication_request_clarification/" maps to clarify.php.
            string a = (bridgePath ?? "").TrimEnd('/');
            int i = a.LastIndexOf("/syndication_", StringComparison.Ordinal);
            if (i < 0) return null;
            // The match is exact and case-sensitive. Any other action gives null, so the caller
            // has no cloud path and SyndicationRouteChanges is false.
            switch (a.Substring(i + 13))
            {
                case "list": return "/agent/syndication/list.php";
                case "get": return "/agent/syndication/get.php";
                case "search": return "/agent/syndication/search.php";
                case "ask": return "/agent/syndication/ask.php";
                case "claim": return "/agent/syndication/claim.php";
                case "answer": return "/agent/syndication/answer.php";
                case "request_clarification": return "/agent/syndication/clarify.php";
                case "cancel": return "/agent/syndication/cancel.php";
                case "comment": return "/agent/syndication/comment.php";
                case "post": return "/agent/syndication/post.php";
                case "edit_message": return "/agent/syndication/edit.php";
                case "delete_message": return "/agent/syndication/delete_message.php";
                default: return null;
            }
        }

        // Every Syndication action that changes something: all of them
        // except the three read-only ones.
        internal static bool SyndicationRouteChanges(string bridgePath)
        {
            // Decided from the cloud path, so an action unknown to SyndicationCloudPath counts as
            // not changing.
            string p = SyndicationCloudPath(bridgePath);
            return p != null && !p.EndsWith("/list.php", StringComparison.Ordinal)
                && !p.EndsWith("/get.php", StringComparison.Ordinal)
                && !p.EndsWith("/search.php", StringComparison.Ordinal);
        }

        // The bridge's answer for a forwarded Syndication call. When the cloud
        // said nothing, a changing action carries the same request_id to
        // re-send: the change endpoints refuse double application on it.
        // 404 from a Syndication route is fixed text (old cloud), never the generic
        // step-name text.
        internal static string SyndicationCloudAnswer(int httpStatus, string raw, string err,
            string bridgePath, string requestId, out int httpOut)
        {
            // This short form is for callers without transport detail. It passes an empty kind,
            // host status 0 and an empty host server.
            return SyndicationCloudAnswer(httpStatus, raw, err, bridgePath, requestId, "", 0, "", out httpOut);
        }

        internal static string SyndicationCloudAnswer(int httpStatus, string raw, string err,
            string bridgePath, string requestId, string transportKind, int hostHttpStatus,
            string hostServer, out int httpOut)
        {
            // The checks run in order: an old server on a transport failure, then no answer at
            // all, then a 404 without the envelope. Anything else passes through with the cloud's
            // own status and body.
            string body = raw ?? "";
            // probe carries the transport facts in the shape SyndicationNotices.IsOldServer reads.
            // A status of 0 or less counts as a transport error.
            var probe = new ApiResponse {
                TransportError = httpStatus <= 0,
                TransportKind = transportKind ?? "",
                HostHttpStatus = hostHttpStatus,
                HostServer = hostServer ?? "",
                HttpStatus = httpStatus,
            };
            if (probe.TransportError && SyndicationNotices.IsOldServer(probe))
            {
                httpOut = 404; // always 404 - not a copy of account-phrase status
                return SyndicationUnavailableJson;
            }
            // An empty or whitespace body counts as no answer even when a status came back. For
            // example, HTTP 200 with an empty body becomes 502 CLOUD_UNREACHABLE.
            if (httpStatus <= 0 || body.Trim() == "")
            {
                httpOut = 502;
                // Changing actions are told to resend, quoting the request_id when one was given.
                // Read actions are told nothing changed.
                string next = SyndicationRouteChanges(bridgePath)
                    ? "It is NOT known whether it took effect: send the SAME call again" +
                      (string.IsNullOrEmpty(requestId) ? "" : " with request_id " + requestId) +
                      " - the server returns the first result instead of doing it twice."
                    : "Nothing changed: repeat the call later.";
                return "{\"ok\":false,\"error\":\"CLOUD_UNREACHABLE\",\"retryable\":true," +
                    "\"reason\":\"" + JEsc("The GalsaTra cloud did not answer (" +
                    (string.IsNullOrEmpty(err) ? "no answer" : err) + "). " + next) + "\"}";
            }
            if (httpStatus == 404)
            {
                // A 404 without the result envelope is an old server; one WITH
                // it is the server's own answer and passes through.
                if (AgentMcpServer.TopLevelOk(body) == null)
                {
                    httpOut = 404;
                    return SyndicationUnavailableJson;
                }
            }
            // This includes a 404 whose body has a top-level ok, and any other status with a
            // non-empty body, errors included.
            httpOut = httpStatus;
            return body;
        }

        // A refused type the file name carries: every dotted part after the
        // first counts, scanned from the last. A leading dot (".htaccess")
        // and a trailing dot are not types.
        internal static string AttachmentRefusedType(string name)
        {
            // Keeps only the last path segment, split on either slash. Trailing dots and spaces
            // are dropped before lowercasing, so "dir\\Run.EXE. " is checked as "run.exe".
            string n = (name ?? "").Trim();
            int s = Math.Max(n.LastIndexOf('/'), n.LastIndexOf('\\'));
            if (s >= 0) n = n.Substring(s + 1);
            n = n.TrimEnd('.', ' ').ToLowerInvariant();
            // parts[0] is never checked, which is why ".htaccess" has no type. Every later part is
            // checked from the end, so a refused part in the middle of a name such as "a.X.txt" is
            // found as well as one at the end.
            var parts = n.Split('.');
            for (int i = parts.Length - 1; i >= 1; i--)
            {
                string e = parts[i].Trim();
                if (Array.IndexOf(AttachmentRefusedExt, e) >= 0) return e;
            }
            return null;
        }

        // The refused type a file carries that stays refused also as text:
        // a refused extension that is not one of the source-text formats.
        internal static string AttachmentRefusedAsText(string name)
        {
            // Name handling is the same as in AttachmentRefusedType. A part counts only when it is
            // in AttachmentRefusedExt and absent from AttachmentSourceTextExt.
            string n = (name ?? "").Trim();
            int s = Math.Max(n.LastIndexOf('/'), n.LastIndexOf('\\'));
            if (s >= 0) n = n.Substring(s + 1);
            n = n.TrimEnd('.', ' ').ToLowerInvariant();
            var parts = n.Split('.');
            for (int i = parts.Length - 1; i >= 1; i--)
            {
                string e = parts[i].Trim();
                if (Array.IndexOf(AttachmentRefusedExt, e) >= 0
                    && Array.IndexOf(AttachmentSourceTextExt, e) < 0) return e;
            }
            return null;
        }

        // Strict UTF-8 with no NUL byte: the bytes a source_as_text upload
        // promises the cloud can carry as text.
        internal static bool AttachmentIsText(byte[] data)
        {
            // Null is not text. An empty array is text, because it has no NUL and decodes cleanly.
            if (data == null) return false;
            if (Array.IndexOf(data, (byte)0) >= 0) return false;
            // The encoding is built with throwOnInvalidBytes set, so any invalid sequence throws,
            // and the catch reads that as not text.
            try { new UTF8Encoding(false, true).GetString(data); return true; }
            catch { return false; }
        }

        private static string AttachmentErr(string code, string reason)
        {
            return "{\"ok\":false,\"error\":\"" + code + "\",\"reason\":\"" + JEsc(reason) + "\"}";
        }

        internal static string Sha256HexOf(byte[] b)
        {
            // Null hashes as empty input. The result is always 64 lowercase hex characters, and
            // the upload compares it with the server's values ignoring case.
            using (var sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(b ?? new byte[0]);
                var sb64 = new StringBuilder(64);
                foreach (byte v in h) sb64.Append(v.ToString("x2"));
                return sb64.ToString();
            }
        }

        // The conversation part lifted out of a send_attachment payload:
        // question_id wins, then topic; with neither, new_topic:true (any
        // whitespace around the colon) starts a new topic.
        internal static string AttachmentTarget(string payload)
        {
            // new_topic is looked at only when neither question_id nor topic has text. It is
            // matched as a pattern anywhere in the payload, not only at the top level.
            if (TopLevelStr(payload, "question_id").Trim() == ""
                && TopLevelStr(payload, "topic").Trim() == "")
            {
                if (Regex.IsMatch(payload ?? "", "\"new_topic\"\\s*:\\s*true")) return "\"new_topic\":true";
            }
            // Returns a JSON fragment without braces, which is spliced into every upload step.
            // Null means the payload names no conversation.
            string needle1 = TopLevelStr(payload, "question_id").Trim();
            if (needle1 != "") return "\"question_id\":\"" + JEsc(needle1) + "\"";
            string needle2 = TopLevelStr(payload, "topic").Trim();
            if (needle2 != "") return "\"topic\":\"" + JEsc(needle2) + "\"";
            return null;
        }

        // One result envelope's `data` object, or the whole envelope when it
        // has none.
        private static Dictionary<string, object> AttachmentData(string raw)
        {
            // A null raw is parsed as an empty string. An envelope without a data object is
            // returned whole.
            Dictionary<string, object> root = MiniJson.ParseObject(raw ?? "");
            return MiniJson.Obj(root, "data") ?? root;
        }

        // One step of the upload chain: transport failure, missing envelope,
        // then ok:false / non-2xx as the server's own answer - `what` names
        // the step in the reason. Null when the step succeeded.
        internal static string AttachmentStepError(AgentExecutorClient.BatchResult r,
            string what, out int httpOut)
        {
            // A null result reads as status 0 with an empty body, so it goes down the
            // transport-failure path.
            int status = r != null ? r.HttpStatus : 0;
            string body = r != null ? (r.RawData ?? "") : "";
            var probe = new ApiResponse {
                TransportError = status <= 0 || body.Trim() == "",
                TransportKind = r != null ? (r.TransportKind ?? "") : "",
                HostHttpStatus = r != null ? r.HostHttpStatus : 0,
                HostServer = r != null ? (r.HostServer ?? "") : "",
                HttpStatus = status,
            };
            // && binds tighter than ||. The old-server answer therefore comes either from a
            // transport failure that the notices recognise or from any 404 without an envelope.
            if (probe.TransportError && SyndicationNotices.IsOldServer(probe) || (status == 404 && AgentMcpServer.TopLevelOk(body) == null))
            {
                httpOut = 404;
                return AttachmentsUnavailableJson;
            }
            if (status <= 0 || body.Trim() == "")
            {
                httpOut = 502;
                return "{\"ok\":false,\"error\":\"CLOUD_UNREACHABLE\",\"retryable\":true," +
                    "\"reason\":\"" + JEsc("The GalsaTra cloud did not answer while " + what + " (" +
                    (r == null || string.IsNullOrEmpty(r.Error) ? "no answer" : r.Error) +
                    "). Nothing was posted: repeat the call later.") + "\"}";
            }
            // TopLevelOk is read as three states: true is success, null means no envelope, and
            // false is the server's refusal.
            bool? ok = AgentMcpServer.TopLevelOk(body);
            // Success needs both a 2xx status and ok:true. A 2xx with ok:false is still a refusal.
            if (status >= 200 && status < 300 && ok == true)
            {
                httpOut = status;
                return null;
            }
            if (ok == null)
            {
                httpOut = 502;
                return AttachmentErr("ERR_ATTACHMENT_BAD_ANSWER",
                    "The GalsaTra server answered " + what + " without its result envelope (HTTP " +
                    status + "). Nothing was posted: repeat the call later.");
            }
            // A refusal keeps the server's own status when it is 400 or above. An ok:false under a
            // lower status is reported as 400, so 200 with ok:false becomes 400.
            httpOut = status >= 400 ? status : 400;
            return body; // the server's own refusal (ERR_ATTACHMENT_TOO_LARGE/...) as the answer
        }

        // The whole upload chain - begin, chunks, end - driven by the `post`
        // the dispatcher hands in. Chunks follow the server's own
        // chunk_bytes (at most 1.5 MB); a received_bytes or sha256 mismatch
        // refuses rather than completes. The answer is the end step's.
        internal static string SyndicationAttachmentUpload(Func<string, AgentExecutorClient.BatchResult> post,
            string payload, byte[] data, out int httpOut)
        {
            // Null data uploads as an empty file. Every check that needs no network comes first,
            // so a refused request never calls post.
            data = data ?? new byte[0];
            string target = AttachmentTarget(payload);
            string name = TopLevelStr(payload, "name").Trim();
            // Both a conversation fragment and a non-blank name are needed before anything else is
            // looked at.
            if (target == null || name == "")
            {
                httpOut = 400;
                return AttachmentErr("ERR_BAD_REQUEST", "An attachment upload needs the conversation (question_id or topic) and the file name. Nothing was uploaded.");
            }

            // The size is checked against AttachmentMaxBytes before any type check, on both paths.
            if (data.Length > AttachmentMaxBytes)
            {
                httpOut = 413;
                return AttachmentErr("ERR_ATTACHMENT_TOO_LARGE", name + " is " + data.Length + " bytes: an attachment takes at most 20 MB. Nothing was uploaded.");
            }
            // as_text is found by the same anywhere-in-payload pattern as new_topic.
            bool asText = Regex.IsMatch(payload ?? "", "\"as_text\"\\s*:\\s*true");
            if (asText)
            {
                // The text path's own refusals BEFORE "begin": the type,
                // then the 2 MB text ceiling, then the text check.
                string refusedT = AttachmentRefusedAsText(name);
                if (refusedT != null)
                {
                    httpOut = 400;
                    return AttachmentErr("ERR_ATTACHMENT_TYPE", name + ": ." + refusedT + " is a program, not source text: it is refused, also as text. Nothing was uploaded.");
                }
                // The text ceiling is AttachmentTextMaxBytes. It is checked after the type and
                // before the UTF-8 scan, so an oversized file is never decoded.
                if (data.Length > AttachmentTextMaxBytes)
                {
                    httpOut = 413;
                    return AttachmentErr("ERR_ATTACHMENT_TOO_LARGE", name + " is " + data.Length + " bytes: as text an attachment takes at most 2 MB (the size GalsaTra checks for secrets). Nothing was uploaded.");
                }
                if (!AttachmentIsText(data))
                {
                    httpOut = 400;
                    return AttachmentErr("ERR_ATTACHMENT_NOT_TEXT", name + " is not text (UTF-8 without NUL bytes), so it cannot go as text. Nothing was uploaded.");
                }
            }
            else
            {
                // Without as_text, any refused type in the name stops the upload, source-text
                // types included.
                string refused = AttachmentRefusedType(name);
                if (refused != null)
                {
                    httpOut = 400;
                    return AttachmentErr("ERR_ATTACHMENT_TYPE", name + ": ." + refused + " files are refused as attachments (executables and scripts). Nothing was uploaded.");
                }
            }

            // The hash of the whole file goes out with begin, and the finished attachment is later
            // compared against it.
            string sha = Sha256HexOf(data);
            string asTextFrag = asText ? ",\"as_text\":true" : "";
            // begin carries the conversation, name, size and hash. as_text is added only when it
            // was asked for.
            AgentExecutorClient.BatchResult rb = post("{" + target + ",\"action\":\"begin\",\"name\":\"" +
                JEsc(name) + "\",\"size\":" + data.Length + ",\"sha256\":\"" + sha + "\"" + asTextFrag + "}");
            int httpOutStep;
            string stepErr = AttachmentStepError(rb, "starting the upload of " + name, out httpOutStep);
            if (stepErr != null) { httpOut = httpOutStep; return stepErr; }
            // The begin answer's data object holds the upload_id, chunk_bytes and, for text, the
            // confirmation of as_text.
            Dictionary<string, object> begin = AttachmentData(rb.RawData);
            // A cloud that does not confirm as_text would store the bytes raw
            // while the agent believes it sent them as text: stop here.
            if (asText)
            {
                object asTextAnswer;
                if (begin == null || !begin.TryGetValue("as_text", out asTextAnswer)
                    || !(asTextAnswer is bool) || !(bool)asTextAnswer)
                {
                    httpOut = 409;
                    return AttachmentAsTextUnsupportedJson;
                }
            }
            // With an empty upload_id, later steps could not be tied to this upload, so nothing
            // more is sent.
            string uploadId = MiniJson.Str(begin, "upload_id");
            if (uploadId == "")
            {
                httpOut = 502;
                return AttachmentErr("ERR_ATTACHMENT_BAD_ANSWER", "The server started the upload of " + name + " without an upload_id. Nothing was posted: repeat the call later.");
            }
            // A missing chunk_bytes defaults to 1500000, zero or a negative value is replaced by
            // it, and anything larger is capped there. For example, 4000000 gives 1500000, and
            // 500000 gives 500000.
            long chunkBytesRaw = MiniJson.Num(begin, "chunk_bytes", 1500000);
            int chunk = (int)Math.Min(1500000L, chunkBytesRaw > 0 ? chunkBytesRaw : 1500000L);

            long off = 0;
            int index = 0;
            // Zero-length data sends no chunks and goes straight to end.
            while (off < data.Length)
            {
                // For example, 3200000 bytes with a 1500000 chunk go out as 1500000, 1500000 and
                // 200000 bytes at indexes 0, 1 and 2.
                int take = (int)Math.Min(chunk, data.Length - off);
                rb = post("{" + target + ",\"action\":\"chunk\",\"upload_id\":\"" +
                    JEsc(uploadId) + "\",\"index\":" + index + ",\"data_b64\":\"" +
                    Convert.ToBase64String(data, (int)off, take) + "\"}");
                stepErr = AttachmentStepError(rb, "uploading part " + (index + 1) + " of " + name, out httpOutStep);
                if (stepErr != null) { httpOut = httpOutStep; return stepErr; }
                off += take;
                index++;
                // received_bytes is optional, and a missing value reads as -1, which skips the
                // check. Otherwise it must equal the running total, for example 3000000 after the
                // second part above.
                long got = MiniJson.Num(AttachmentData(rb.RawData), "received_bytes", -1);
                if (got >= 0 && got != off)
                {
                    httpOut = 502;
                    // index has already been incremented, so it names the part just sent counting
                    // from 1.
                    return AttachmentErr("ERR_ATTACHMENT_UPLOAD_MISMATCH", "After part " + index + " of " + name + " the server holds " + got + " bytes, but " + off + " were sent. Nothing was posted: repeat the call.");
                }
            }

            // end is sent only after every chunk has been accepted and, where the server reported
            // it, counted.
            rb = post("{" + target + ",\"action\":\"end\",\"upload_id\":\"" + JEsc(uploadId) + "\"}");
            stepErr = AttachmentStepError(rb, "finishing the upload of " + name, out httpOutStep);
            if (stepErr != null) { httpOut = httpOutStep; return stepErr; }
            // The attachment object is read from the data of the end answer. Without an id the
            // answer is treated as unusable.
            Dictionary<string, object> attachment = MiniJson.Obj(AttachmentData(rb.RawData), "attachment");
            string fileId = MiniJson.Str(attachment, "id");
            string serverSha = MiniJson.Str(attachment, "sha256");
            if (fileId == "")
            {
                httpOut = 502;
                return AttachmentErr("ERR_ATTACHMENT_BAD_ANSWER", "The server finished the upload of " + name + " without an attachment id. Nothing was posted: repeat the call later.");
            }
            if (asText)
            {
                // The attachment's sha256 describes the STORED part, the
                // converted text - never comparable to the file sent. The
                // check is the server's sent_sha256, the sha256 of the bytes
                // SENT.
                string sentSha = MiniJson.Str(attachment, "sent_sha256");
                // The text path requires sent_sha256. A missing value reads as empty, never equals
                // the 64-character hash, and so refuses.
                if (!string.Equals(sentSha, sha, StringComparison.OrdinalIgnoreCase))
                {
                    httpOut = 502;
                    return AttachmentErr("ERR_ATTACHMENT_SHA_MISMATCH", "The server received " + name + " with sha256 " + (sentSha != "" ? sentSha : "(not said)") + ", but the file sent has " + sha + ". Nothing was posted: repeat the call.");
                }
            }
            else if (serverSha != "" && !string.Equals(serverSha, sha, StringComparison.OrdinalIgnoreCase))
            {
                // An attachment the cloud did not keep identical must not be
                // posted.
                httpOut = 502;
                // Reached only when the server gave a sha256 and it differs. An empty serverSha
                // skips the comparison and the upload is accepted.
                return AttachmentErr("ERR_ATTACHMENT_SHA_MISMATCH", "The server stored " + name + " with sha256 " + serverSha + ", but the file sent has " + sha + ". Nothing was posted: repeat the call.");
            }

            // Success hands back the end step's raw answer unchanged, with status 200 whatever
            // status that step returned.
            httpOut = 200;
            return rb.RawData;
        }
    }
}
