/*
 * Interprets the server's answers to project create, restore and register requests and builds the
 * texts the user sees for each outcome. Decide reads one create answer: a canonical
 * server_project_id means Created, while refusals, ended sessions and answers of unknown delivery
 * become the other outcomes. DecideReconciling and RestoreReconciling ask again once, through
 * caller-supplied delegates, only when delivery is unknown, and the create path can also fall back
 * to a project id from a list lookup. DeliveryOf is the shared test of whether the server received
 * a request, and RefusalHoldsForEarlierCall decides when a second answer may settle the first. The
 * NotRegistered overloads judge registration from the authority index and membership, and the
 * remaining methods compose dialog texts, with Clean stripping trailing periods before a reason is
 * embedded.
 */
using System;
using System.Collections.Generic;

namespace GalsaTra
{
    internal static class ServerProjectOutcomes
    {
        /// <summary>
        /// NotCreated is the default for every outcome that is none of the other three, uncertain
        /// ones included; uncertainty is a separate flag on AddOutcome, not a kind.
        /// </summary>
        internal enum AddKind { Created, Tombstoned, SessionEnded, NotCreated }

        /// <summary>
        /// FromList marks a pid taken from the listPid delegate instead of the create answer,
        /// FieldMissing an answer without the server_project_id key, and Reconciled an outcome
        /// reached where the server could be asked again.
        /// </summary>
        internal sealed class AddOutcome
        {
            public AddKind Kind = AddKind.NotCreated;
            public string Pid = "";
            public string Why = "";
            public bool FromList;
            public bool FieldMissing;
            public bool Uncertain;
            public bool Reconciled;
        }

        /// <summary>
        /// Used as the reason whenever there is no response or an empty description; Clean also
        /// substitutes it for an empty reason.
        /// </summary>
        internal const string NoAnswer = "no answer from GalsaTra";
        internal const string OthersOrReview = "the GalsaTra server did not create the project. The website may already be a project of another GalsaTra account (ask its owner to invite you), or the server needs to check it first";
        internal const string OldServerNoPid = "the GalsaTra server registered the website but did not create the project (the server is older than this app)";
        internal const string CreatingText = "Creating project...";
        internal const string NotCreatedTitle = "Project not created";
        internal const string RetryAction = "Retry";
        internal const string CancelAction = "Cancel";

        // 'the value is not there' (field missing) and 'the value is malformed' must
        // not share a label: present tells them apart.
        internal static string PidOfAdd(string rawBody, out bool present)
        {
            // Expects a JSON object whose data object holds server_project_id. present becomes
            // true once that key exists with a non-null value of any kind; the id is returned only
            // when the value has Kind 's' and passes ProjectRef.IsCanonical after trimming,
            // otherwise empty. Example: a present value that fails the canonical check gives
            // present true and an empty id, while no data object or no key gives present false.
            present = false;
            if (string.IsNullOrEmpty(rawBody)) { return ""; }
            Dictionary<string, OtaJson.Val> obj = OtaJson.ParseObject(rawBody.Trim());
            if (obj == null) { return ""; }
            Dictionary<string, OtaJson.Val> data = OtaJson.ParseObject(OtaJson.Obj(obj, "data"));
            if (data == null) { return ""; }
            OtaJson.Val raw;
            if (!data.TryGetValue("server_project_id", out raw) || raw == null) { return ""; }
            present = true;
            string v = raw.Kind == 's' ? (raw.Text ?? "").Trim() : "";
            return ProjectRef.IsCanonical(v) ? v : "";
        }

        /// <summary>
        /// Order matters: a non-OK answer is tested for 410, then for an ended session, then for
        /// unknown delivery, and only then taken as a plain refusal, so a 410 counts as Tombstoned
        /// even if it would also pass the session test. A null response is uncertain with the
        /// NoAnswer reason.
        /// </summary>
        internal static AddOutcome Decide(ApiResponse r, Func<string> listPid)
        {
            AddOutcome o = new AddOutcome();
            if (r == null) { o.Why = NoAnswer; o.Uncertain = true; return o; }
            if (!r.Ok)
            {
                // A 410 counts only when the HTTP exchange completed, never from a transport
                // failure.
                if (!r.TransportError && r.HttpStatus == 410) { o.Kind = AddKind.Tombstoned; o.Why = r.Describe(); return o; }
                if (AuthClient.IsSessionEndingResponse(r)) { o.Kind = AddKind.SessionEnded; o.Why = r.Describe(); return o; }
                // 30000 is passed to UncertainWhy as the wait, so a timeout reads as 30 seconds.
                if (DeliveryOf(r) == Delivery.Unknown) { o.Uncertain = true; o.Why = UncertainWhy(r, 30000); return o; }
                // Any other non-OK answer stays NotCreated with Uncertain false, using the
                // response's own description or NoAnswer.
                o.Why = r.Describe();
                if (string.IsNullOrEmpty(o.Why)) { o.Why = NoAnswer; }
                return o;
            }
            bool present;
            string pid = PidOfAdd(r.RawBody, out present);
            // FieldMissing reflects only whether the key was there, not whether its value passed
            // the canonical check.
            o.FieldMissing = !present;
            if (pid != "") { o.Kind = AddKind.Created; o.Pid = pid; return o; }
            // The list is consulted only when the field is absent: a present but non-canonical
            // value goes straight to OthersOrReview, while an absent field with an exception,
            // blank or non-canonical list id gives OldServerNoPid.
            if (!present && listPid != null)
            {
                string fromList = "";
                try { fromList = ((listPid() ?? "").Trim()); }
                catch { fromList = ""; }
                if (ProjectRef.IsCanonical(fromList))
                {
                    o.Kind = AddKind.Created; o.Pid = fromList; o.FromList = true;
                    return o;
                }
                o.Why = OldServerNoPid;
                return o;
            }
            o.Why = OthersOrReview;
            return o;
        }

        // Says whether the request reached the server at all. A request that was
        // not sent, or a 4xx that did not come from the server, was not delivered;
        // any other transport failure leaves it unknown, because the server may
        // already have acted on it.
        internal enum Delivery { Answered, NotDelivered, Unknown }

        /// <summary>
        /// Example: a transport error of kind not_control_plane with host status 404 is
        /// NotDelivered, but with 502 it is Unknown; a completed 409 is Answered if its body is a
        /// control-plane answer and NotDelivered otherwise; a completed 500 or 302 is Unknown, and
        /// null is Unknown.
        /// </summary>
        internal static Delivery DeliveryOf(ApiResponse r)
        {
            if (r == null) { return Delivery.Unknown; }
            if (r.TransportError)
            {
                if (r.TransportKind == "not_sent") { return Delivery.NotDelivered; }
                if (r.TransportKind == "not_control_plane" && r.HostHttpStatus >= 400 && r.HostHttpStatus < 500)
                {
                    return Delivery.NotDelivered;
                }
                return Delivery.Unknown;
            }
            if (r.Ok) { return Delivery.Answered; }
            if (r.HttpStatus >= 400 && r.HttpStatus < 500)
            {
                return RemoteApi.IsControlPlaneAnswer(r.RawBody)
                    ? Delivery.Answered
                    : Delivery.NotDelivered;
            }
            return Delivery.Unknown;
        }

        // The dialog must say what actually happened: a timeout, a cut-off answer,
        // an answer from the hosting in place of the server, or a server error.
        internal static string UncertainWhy(ApiResponse r, int waitedMs)
        {
            // Takes the first matching explanation: no response, transport timeout, empty body,
            // hosting answer, any other broken connection, an HTTP answer that is not a
            // control-plane answer, and finally a server error with its code.
            if (r == null) { return NoAnswer; }
            if (r.TransportError)
            {
                if (r.TransportStatus == "Timeout")
                {
                    // The wait is rounded down to whole seconds with a floor of 1: 30000 gives "30
                    // seconds" and 800 gives "1 second".
                    int s = Math.Max(1, waitedMs / 1000);
                    return "no answer from the GalsaTra server within " + s.ToString() + (s == 1 ? " second" : " seconds");
                }
                if (r.TransportKind == "empty_body")
                {
                    return "the GalsaTra server stopped before finishing its answer (HTTP " + r.HttpStatus.ToString() + ", empty body)";
                }
                if (r.TransportKind == "not_control_plane")
                {
                    return "the hosting answered HTTP " + r.HostHttpStatus.ToString() + " in place of the GalsaTra server";
                }
                // The transport message is added in parentheses only when it is not blank after
                // trimming.
                string d = (r.TransportErrorMessage ?? "").Trim();
                return "the connection to the GalsaTra server broke before its answer arrived" + (d == "" ? "" : " (" + d + ")");
            }
            if (!RemoteApi.IsControlPlaneAnswer(r.RawBody))
            {
                return "the answer did not come from the GalsaTra server (HTTP " + r.HttpStatus.ToString() + ")";
            }
            // Example: code busy with HTTP 503 gives "(busy, HTTP 503)" at the end; an empty code
            // leaves only "(HTTP 503)".
            string c = (r.Code ?? "").Trim();
            return "the GalsaTra server stopped with an error before finishing ("
                + (c == "" ? "" : c + ", ")
                + "HTTP " + r.HttpStatus.ToString() + ")";
        }

        /// <summary>
        /// answered names the response the result rests on: first, the fresh one, or null when the
        /// pid came only from the list. A fresh answer wins when it created, was tombstoned or was
        /// OK; a fresh ended session is kept but marked uncertain; otherwise the list is asked, and
        /// only after that can a fresh final refusal replace the first outcome.
        /// </summary>
        internal static AddOutcome DecideReconciling(ApiResponse first, Func<ApiResponse> again, Func<string> listPid, out ApiResponse answered)
        {
            answered = first;
            AddOutcome o = Decide(first, listPid);
            // Any certain first outcome, a refusal included, is returned without asking again.
            if (!o.Uncertain) { return o; }

            ApiResponse fresh = null;
            // A throwing request must not discard the result already in hand: a
            // second doubt is never better information than the first.
            if (again != null) { try { fresh = again(); } catch { fresh = null; } }
            AddOutcome b = null;
            if (fresh != null)
            {
                b = Decide(fresh, listPid);
                b.Reconciled = true;
                // fresh.Ok also covers an OK answer without a usable pid, where b is NotCreated
                // with OthersOrReview or OldServerNoPid.
                if (b.Kind == AddKind.Created || b.Kind == AddKind.Tombstoned || fresh.Ok)
                {
                    answered = fresh;
                    return b;
                }
                if (b.Kind == AddKind.SessionEnded)
                {
                    // An ended session is a 401 the hosting can mint too, so the
                    // asking proves nothing about which party answered: the only
                    // honest reading is that the second conversation did not
                    // finish, and a refusal must not go on to route the user.
                    b.Uncertain = true;
                    answered = fresh;
                    return b;
                }
            }

            string late = "";
            if (listPid != null)
            {
                try { late = ((listPid() ?? "").Trim()); }
                catch { late = ""; }
            }
            // A canonical id from the list outranks any refusal in fresh, and since no answer
            // named it, answered is null.
            if (ProjectRef.IsCanonical(late))
            {
                answered = null;
                return new AddOutcome { Kind = AddKind.Created, Pid = late, FromList = true, Reconciled = true };
            }
            // b is used only when fresh is a refusal the server itself gave with a final 4xx code;
            // every other fresh answer falls through to the first outcome.
            if (b != null && RefusalHoldsForEarlierCall(fresh))
            {
                answered = fresh;
                return b;
            }
            // The doubt stands. It counts as reconciled only where the server
            // could have been asked again.
            o.Reconciled = (again != null) || (listPid != null);
            return o;
        }

        // True only for a refusal the server itself answered with one of the
        // 4xx codes taken as its last word on the request.
        internal static bool RefusalHoldsForEarlierCall(ApiResponse r)
        {
            if (r == null || r.Ok || DeliveryOf(r) != Delivery.Answered) { return false; }
            // Example: a control-plane 409 holds; a 401, 403 or 429 does not, and neither does a
            // 409 whose body is not a control-plane answer, since DeliveryOf calls that
            // NotDelivered.
            int s = r.HttpStatus;
            return s == 400 || s == 404 || s == 405 || s == 409 || s == 413;
        }

        /// <summary>
        /// Returns first unchanged, with uncertain false, when it is OK or its delivery is known.
        /// Only an unknown delivery, a null first included, leads to one more request, whose answer
        /// is used if it is OK or a final refusal; otherwise uncertain is set and first, possibly
        /// null, is returned. Unlike the create path there is no list fallback.
        /// </summary>
        internal static ApiResponse RestoreReconciling(ApiResponse first, Func<ApiResponse> again, out bool uncertain)
        {
            uncertain = false;
            if (first != null && first.Ok) { return first; }
            if (DeliveryOf(first) != Delivery.Unknown) { return first; }
            ApiResponse fresh = null;
            // A throwing request must not discard the result already in hand: a
            // second doubt is never better information than the first.
            if (again != null) { try { fresh = again(); } catch { fresh = null; } }
            if (fresh != null)
            {
                if (fresh.Ok || RefusalHoldsForEarlierCall(fresh)) { return fresh; }
            }
            uncertain = true;
            return first;
        }

        /// <summary>
        /// Callers only ever get a canonical id or empty: no membership entry or a non-canonical id
        /// both give empty.
        /// </summary>
        internal static string PidInMembership(List<MembershipEntry> list, string site)
        {
            MembershipEntry hit = ProjectMembership.Find(list, site);
            if (hit == null || !ProjectRef.IsCanonical(hit.ProjectId)) { return ""; }
            return hit.ProjectId;
        }

        internal static string CreatingStatus(string site) { return "Creating " + site + " on the GalsaTra server..."; }

        internal static string NotCreatedText(string site, string why)
        {
            return "GalsaTra could not create " + site + " on the GalsaTra server: " + Clean(why) + ".\n\nNothing was added: a project exists only once the GalsaTra server has created it. Your details are still in the form: Retry now, or Cancel and try again later.";
        }

        /// <summary>
        /// The reason is embedded as given, without Clean, and an empty one becomes NoAnswer.
        /// </summary>
        internal static string SessionEndedText(string why)
        {
            return "Your GalsaTra session has ended (" + (string.IsNullOrEmpty(why) ? NoAnswer : why) + "). Sign in again and add the project again: nothing was added.";
        }

        internal static string CheckingStatus(string site) { return "Checking whether the GalsaTra server created " + site + "..."; }

        /// <summary>
        /// askedAgain only adds one sentence; the rest of the text is the same either way.
        /// </summary>
        internal static string UncertainText(string site, string why, bool askedAgain)
        {
            return "GalsaTra could not confirm whether the GalsaTra server created " + site + ": " + Clean(why) + "."
                + (askedAgain ? " It asked the server again and still cannot confirm it." : "")
                + "\n\nThe request may have reached the server, so the project may already exist there. Retry is safe: it completes the project without creating a duplicate. Your details are still in the form: Retry now, or Cancel and try again later.";
        }

        /// <summary>
        /// With uncertain false this is exactly the one-argument overload; the uncertain text says
        /// adding again completes an existing project instead of saying nothing was added.
        /// </summary>
        internal static string SessionEndedText(string why, bool uncertain)
        {
            if (!uncertain) { return SessionEndedText(why); }
            return "Your GalsaTra session has ended (" + (string.IsNullOrEmpty(why) ? NoAnswer : why) + "). Sign in again and add the project again: if the GalsaTra server had already created it, adding it again completes it without a duplicate.";
        }

        internal static string RestoreUncertainText(string site, string why, bool askedAgain)
        {
            return "GalsaTra could not confirm whether the GalsaTra server restored " + site + ": " + Clean(why) + "."
                + (askedAgain ? " It asked the server again and still cannot confirm it." : "")
                + "\n\nThe project may already be restored. Retry is safe: restoring a project that is already active changes nothing, and then GalsaTra creates it on the server. Your details are still in the form: Retry now, or Cancel and try again later.";
        }

        internal static string CreatedStatus(string site) { return "Project '" + site + "' created on the GalsaTra server."; }

        // Registration is judged apart from the local project list: a listed
        // project is unregistered when its access is unresolved or without
        // membership; an unlisted one only when it has no canonical local id.
        internal static bool NotRegistered(bool listLoaded, bool listed, string access, string localPid)
        {
            // An unloaded list never marks a project unregistered. access is trimmed and
            // lowercased before the test, so " Unresolved " counts as unresolved, and any other
            // value, empty included, means registered.
            if (!listLoaded) { return false; }
            string acc = (access ?? "").Trim().ToLowerInvariant();
            if (listed) { return acc == "unresolved" || acc == "no_membership"; }
            // Unlisted with a canonical local id is not treated as unregistered.
            return !ProjectRef.IsCanonical(localPid);
        }

        // A membership naming a canonical project id means registered. An empty
        // list is not evidence, so it never marks a project as unregistered.
        internal static bool NotRegistered(bool listLoaded, int listCount, bool listed, string access, string localPid, string membershipPid)
        {
            // Checks run in order: list not loaded, a canonical membership id, an empty list, each
            // returning false before the access rules are reached. Example: a loaded list of 12
            // with the site listed as no_membership and no membership id gives true; the same with
            // a canonical membership id gives false.
            if (!listLoaded) { return false; }
            if (ProjectRef.IsCanonical(membershipPid)) { return false; }
            // An empty list cannot condemn a project already in the local list.
            if (listCount <= 0) { return false; }
            return NotRegistered(listLoaded, listed, access, localPid);
        }

        /// <summary>
        /// Reads the cached membership and ProjectAuthorityIndex at call time. A failure reading
        /// the membership only leaves its id empty, while a failure anywhere else returns false, so
        /// an error never reports a project as unregistered; the canonical check on the membership
        /// id happens inside NotRegistered.
        /// </summary>
        internal static bool NotRegisteredNow(string site, string localPid)
        {
            if (string.IsNullOrEmpty(site)) { return false; }
            try
            {
                string membershipPid = "";
                try
                {
                    MembershipEntry mEntry = ProjectMembership.FindCached(site);
                    if (mEntry != null) { membershipPid = mEntry.ProjectId ?? ""; }
                }
                catch { }
                return NotRegistered(
                    ProjectAuthorityIndex.Loaded,
                    ProjectAuthorityIndex.Count,
                    ProjectAuthorityIndex.Knows(site),
                    ProjectAuthorityIndex.Access(site),
                    localPid,
                    membershipPid);
            }
            catch { return false; }
        }

        /// <summary>
        /// Prefers the membership id; the list id is used only when the membership id is not
        /// canonical, and the result is empty unless one of the two is canonical.
        /// </summary>
        internal static string PidForInvite(string membershipPid, string listPid)
        {
            if (ProjectRef.IsCanonical(membershipPid)) { return membershipPid; }
            if (!ProjectRef.IsCanonical(listPid)) { return ""; }
            return listPid;
        }

        internal static string NotRegisteredText(string site)
        {
            return site + " is in your project list on this PC, but the GalsaTra server has no project for it with your account as a member. Until it is registered, its Conversations, Activity, Insights, Planning and Rules cannot open, its connections are not saved on the server and its agents cannot work on it. Register it now: GalsaTra creates it on the server with you as its owner.";
        }

        // One question whatever the account made of the website's project, and
        // the danger flag wherever what the GalsaTra server knows would be
        // replaced. Every text names what is removed and that the hosting copy
        // and the server stay as they are.
        internal sealed class ExistsQuestionText
        {
            public bool Danger;
            public string Title = "";
            public string Body = "";
            public string Ok = "";
            public string Cancel = "Cancel";
        }

        /// <summary>
        /// notRegistered picks the text: a project the server does not know gets a question without
        /// the danger flag that creates it on the server first, while a known one sets Danger
        /// because the server's saved hosting connection is replaced. Both bodies embed the same
        /// removal sentence from RemovedText.
        /// </summary>
        internal static ExistsQuestionText ExistsQuestion(string site, bool notRegistered, string folder, int syncFiles, int galsatraFiles)
        {
            // A null site is shown as an empty quoted name.
            string s = site ?? "";
            ExistsQuestionText r = new ExistsQuestionText();
            string removed = RemovedText(folder, syncFiles, galsatraFiles);
            if (notRegistered)
            {
                r.Title = "Project already on this PC";
                r.Body = "\"" + s + "\" is already in the project list on this PC, but the GalsaTra server does not know it: it was added here and never registered.\n\nIf you continue, GalsaTra first creates the project on the GalsaTra server with the details you just entered, and only then replaces the entry on this PC. " + removed + "\n\nIf the server cannot create it, nothing changes.";
                r.Ok = "Create on the server";
                r.Danger = false;
                return r;
            }
            r.Title = "Project already exists";
            r.Body = "\"" + s + "\" is already in the project list on this PC and on the GalsaTra server.\n\nIf you continue, the entry on this PC is replaced with the details you just entered, and the hosting connection you entered replaces the one saved on the GalsaTra server for this project. " + removed + "\n\nThe project is not deleted from the server.";
            r.Ok = "Replace and continue";
            r.Danger = true;
            return r;
        }

        // First argument: the resolved project folder. Counts are of the
        // matching top-level entries; a negative count means 'may exist'.
        private static string RemovedText(string folder, int syncFiles, int galsatraFiles)
        {
            // A zero count leaves that folder out and a negative one names it without a count.
            // Example: syncFiles 3 and galsatraFiles -1 give "its own working folders .sync (3
            // files) and .galsatra"; both zero give the "Nothing in ... is removed" sentence.
            string f = string.IsNullOrEmpty(folder) ? "the project folder" : folder;
            List<string> parts = new List<string>();
            if (syncFiles != 0) { parts.Add(".sync" + Conteggio(syncFiles)); }
            if (galsatraFiles != 0) { parts.Add(".galsatra" + Conteggio(galsatraFiles)); }
            if (parts.Count == 0)
            {
                return "Nothing in " + f + " is removed, and the files on the hosting are not touched.";
            }
            return "In " + f + " GalsaTra removes only its own working folder" + (parts.Count > 1 ? "s " : " ") + string.Join(" and ", parts.ToArray()) + ", which it recreates by itself. Every other file in that folder and every file on the hosting stays as it is.";
        }

        private static string Conteggio(int n)
        {
            // Singular only for exactly 1: 1 gives " (1 file)", 2 gives " (2 files)", and a
            // negative count gives an empty string.
            return n < 0 ? "" : " (" + n.ToString() + (n == 1 ? " file)" : " files)");
        }

        internal static string RegisterFailedText(string why)
        {
            return "Not registered: " + Clean(why) + ".";
        }

        internal static string RegisterUncertainText(string why)
        {
            return "Not confirmed: " + Clean(why) + ". The project may already be registered: registering it again is safe, it does not create a duplicate.";
        }

        internal const string UncertainTitle = "Project not confirmed";
        internal const string NotRegisteredTitle = "This project is not registered on the GalsaTra server";
        internal const string RegisterAction = "Register on the server";
        internal const string RegisteringText = "Registering on the GalsaTra server...";

        private static string Clean(string why)
        {
            // Every trailing period is removed, so "timeout.." becomes "timeout" and the caller's
            // own period or colon is not doubled; null or empty becomes NoAnswer.
            return string.IsNullOrEmpty(why) ? NoAnswer : why.TrimEnd(new char[] { '.' });
        }
    }
}
