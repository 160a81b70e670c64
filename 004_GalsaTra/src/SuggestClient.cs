/*
 * Wraps one suggestions endpoint. List, Refresh, Dismiss and Accept each build a JSON body with
 * project, section and an action name, sometimes with extra fields, and post it through Call. Call
 * swallows transport exceptions and passes whatever response it got, possibly null, to Parse, so
 * every action returns a ListResult instead of throwing. Parse produces either an error, with
 * fixed text for known codes, or a list of Suggestion objects plus AI metadata. The remaining
 * helpers rank suggestions and format provenance lines, hover text and proposal fields for
 * display.
 */
using System;
using System.Collections.Generic;

namespace GalsaTra
{
    internal static class SuggestClient
    {
        /// <summary>
        /// List and Refresh differ only in the action name, and both return the same ListResult
        /// shape.
        /// </summary>
        internal static ListResult List(string bearer, string project, string section)
        { return Call(bearer, Body(project, section, "list", null)); }

        internal static ListResult Refresh(string bearer, string project, string section)
        { return Call(bearer, Body(project, section, "refresh", null)); }

        internal static ListResult Dismiss(string bearer, string project, string section,
            string id, string reason)
        {
            // extra starts with a comma because Body splices it directly after the action field.
            // An empty or null reason is left out entirely rather than sent as an empty string.
            string extra = ",\"id\":" + MiniJson.Q(id)
                + (string.IsNullOrEmpty(reason) ? "" : ",\"reason\":" + MiniJson.Q(reason));
            return Call(bearer, Body(project, section, "dismiss", extra));
        }

        internal static ListResult Accept(string bearer, string project, string section,
            string id, string createdItemId)
        {
            // Unlike reason in Dismiss, created_item_id is always present, and a null id is sent
            // as an empty string.
            string extra = ",\"id\":" + MiniJson.Q(id)
                + ",\"created_item_id\":" + MiniJson.Q(createdItemId ?? "");
            return Call(bearer, Body(project, section, "accept", extra));
        }

        private static string Body(string project, string section, string action, string extra)
        {
            // Builds the JSON by concatenation, so extra must be null or a comma-led fragment of
            // properties. A null extra concatenates as nothing in C#.
            return "{\"project\":" + MiniJson.Q(project) + ",\"section\":" + MiniJson.Q(section)
                + ",\"action\":" + MiniJson.Q(action) + extra + "}";
        }

        private static ListResult Call(string bearer, string body)
        {
            ApiResponse r = null;
            // The body goes through ContentLanguage.WithLang before it is posted with a 60000 ms
            // timeout. Any exception leaves r null.
            try { r = RemoteApi.PostJson("/coord/suggest.php", ContentLanguage.WithLang(body), bearer, 60000); }
            catch { /* callers surface the failure */ }
            // Parse also runs when r is null, so a transport failure reaches the caller as a
            // ListResult and never as an exception.
            return Parse(r);
        }

        internal static ListResult Parse(ApiResponse r)
        {
            ListResult res = new ListResult();
            string err, code;
            // When d is null there is no usable payload, and err and code describe the failure.
            Dictionary<string, object> d = WsJson.Data(r, out err, out code);
            if (d == null)
            {
                res.Code = code;
                // Three server codes get fixed user-facing text. Any other code falls back to the
                // server's err message, and Code keeps the raw code in every case.
                res.Error = code == "ERR_AI_NOT_CONFIGURED"
                    ? "AI suggestions are not configured on the GalsaTra server."
                    : (code == "ERR_RATE_LIMIT" ? "Suggestions were refreshed a moment ago. Try again later."
                    : (code == "ERR_CAPABILITY" ? "Your role on this project lets you read suggestions, not act on them."
                    : err));
                return res;
            }
            // A missing suggestions array leaves Items empty, but the read still counts as a
            // success.
            List<object> arr = MiniJson.Arr(d, "suggestions");
            if (arr != null)
            {
                foreach (object o in arr)
                {
                    // Entries that are not objects, or that ParseOne rejects, are skipped without
                    // error.
                    Suggestion s = ParseOne(o as Dictionary<string, object>);
                    if (s != null) res.Items.Add(s);
                }
            }
            res.DismissedCount = (int)MiniJson.Num(d, "dismissed_count", 0);
            Dictionary<string, object> ai = MiniJson.Obj(d, "ai");
            res.AiGeneratedUtc = MiniJson.Str(ai, "generated_utc");
            res.AiStale = WsJson.Bool(ai, "stale");
            res.AiConfigured = WsJson.Bool(ai, "configured");
            res.Model = MiniJson.Str(ai, "model");
            // Ok is set only after the whole payload is read, so the early error return leaves it
            // false.
            res.Ok = true;
            return res;
        }

        /// <summary>
        /// Maps one suggestion object onto a Suggestion. It returns null for null input or when id
        /// or title is empty, and relevance defaults to medium.
        /// </summary>
        internal static Suggestion ParseOne(Dictionary<string, object> o)
        {
            if (o == null) return null;
            Suggestion s = new Suggestion
            {
                Id = MiniJson.Str(o, "id"),
                Section = MiniJson.Str(o, "section"),
                Label = MiniJson.Str(o, "label"),
                Title = MiniJson.Str(o, "title"),
                Reason = MiniJson.Str(o, "reason"),
                Benefit = MiniJson.Str(o, "benefit"),
                Relevance = MiniJson.Str(o, "relevance"),
                PreviouslyDismissed = WsJson.Bool(o, "previously_dismissed"),
                Areas = WsJson.Strs(o, "areas"),
                Proposal = MiniJson.Obj(o, "proposal")
            };
            // A proposal that adjusts an earlier field links it here.
            if (s.Proposal != null) s.UpdateOf = MiniJson.Str(s.Proposal, "update_of");
            // Server provenance: kind, kind_label, suggested_by, proposer, suggested_utc and refinements.
            s.Kind = MiniJson.Str(o, "kind").Trim();
            s.KindLabel = MiniJson.Str(o, "kind_label").Trim();
            s.SuggestedBy = MiniJson.Str(MiniJson.Obj(o, "suggested_by"), "text").Trim();
            Dictionary<string, object> pr = MiniJson.Obj(o, "proposer");
            // Proposer fields keep their empty defaults when there is no proposer object. The
            // label is collapsed onto one line by OneLine.
            if (pr != null) { s.ProposerLabel = OneLine(MiniJson.Str(pr, "label")); s.ProposerType = MiniJson.Str(pr, "type").Trim(); s.ProposerRef = MiniJson.Str(pr, "person_ref").Trim(); }
            s.SuggestedUtc = MiniJson.Str(o, "suggested_utc").Trim();
            List<object> rf = MiniJson.Arr(o, "refinements");
            if (rf != null)
            {
                foreach (object ro in rf)
                {
                    Dictionary<string, object> r2 = ro as Dictionary<string, object>;
                    if (r2 == null) continue;
                    string why = MiniJson.Str(r2, "why").Trim(), by = MiniJson.Str(r2, "by_text").Trim();
                    List<string> ev = WsJson.Strs(r2, "evidence");
                    // Builds one display line per refinement. For example, by "Reviewer", why
                    // "Tighter scope" and evidence ["e1","e2"] give "Reviewer: Tighter scope (e1;
                    // e2)". With an empty why the result is "Reviewer: (e1; e2)", because the
                    // space before the parenthesis is only added after a non-empty why.
                    string line = (by.Length > 0 ? by + ": " : "") + why + (ev.Count > 0 ? (why.Length > 0 ? " " : "") + "(" + string.Join("; ", ev.ToArray()) + ")" : "");
                    // A refinement with no author, reason or evidence produces a blank line and is
                    // dropped.
                    if (line.Trim().Length > 0) s.Refinements.Add(line.Trim());
                }
            }
            // An update_of inside the proposal wins. The top-level field is only a fallback when
            // the proposal gave none.
            if (s.UpdateOf.Length == 0) s.UpdateOf = MiniJson.Str(o, "update_of");
            List<object> ev2 = MiniJson.Arr(o, "evidence");
            if (ev2 != null)
            {
                foreach (object eo in ev2)
                {
                    Dictionary<string, object> e = eo as Dictionary<string, object>;
                    if (e != null) s.Evidence.Add(new Evidence { Ref = MiniJson.Str(e, "ref"), Text = MiniJson.Str(e, "text") });
                }
            }
            // Relevance is defaulted after parsing, so an absent value is stored as medium.
            if (s.Relevance.Length == 0) s.Relevance = "medium";
            // Only id and title are required. Every other field may be empty.
            if (s.Id.Length == 0 || s.Title.Length == 0) return null;
            return s;
        }

        // Sorting within a section: high relevance first.
        internal static int Rank(Suggestion s)
        {
            // Maps relevance to a sort key of 0, 1 or 2. Any value other than high or low,
            // including unexpected ones, ranks as medium.
            return s.Relevance == "high" ? 0 : (s.Relevance == "low" ? 2 : 1);
        }

        // Collapses the whitespace in a proposer label to single spaces.
        private static string OneLine(string s) { return string.Join(" ", (s ?? "").Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)); }

        // Provenance line — "Name · 15 Jul 2026"; Name alone without a parseable timestamp.
        internal static string ByLine(string label, string utc)
        {
            // A blank label returns empty, so callers can treat an empty result as meaning no
            // provenance.
            string name = OneLine(label);
            if (name.Length == 0) return "";
            DateTime t;
            // AssumeUniversal with AdjustToUniversal reads a timestamp without a zone as UTC.
            // ToLocalTime then converts it to the viewer's zone, so the day shown can differ from
            // the UTC day.
            if (!string.IsNullOrEmpty(utc) && DateTime.TryParse(utc, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out t))
                return name + " · " + t.ToLocalTime().ToString("d MMM yyyy", Sem.En);
            return name;
        }
        /// <summary>
        /// A null suggestion gives an empty line.
        /// </summary>
        internal static string ByLine(Suggestion s) { return s == null ? "" : ByLine(s.ProposerLabel, s.SuggestedUtc); }

        // Hover text naming who suggested it, with the time when it parses.
        internal static string ByLineTip(string label, string type, string utc)
        {
            string name = OneLine(label);
            if (name.Length == 0) return "";
            DateTime t;
            string when = !string.IsNullOrEmpty(utc) && DateTime.TryParse(utc, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out t)
                ? " on " + t.ToLocalTime().ToString("d MMM yyyy 'at' HH:mm", Sem.En) : "";
            // For the GALSATRA proposer type, the name is replaced by a fixed phrase. The time
            // suffix is added in both cases and is empty when utc is missing or does not parse.
            return (type == "GALSATRA" ? "Suggested by GalsaTra from the project data" : "Suggested by " + name) + when;
        }

        // --- Proposal display fields ----------------------------------------
        // Empty when there is no suggestion or proposal.
        internal static string PStr(Suggestion s, string k)
        { return s != null && s.Proposal != null ? MiniJson.Str(s.Proposal, k) : ""; }
        /// <summary>
        /// Returns a fresh empty list rather than null when there is no suggestion or proposal.
        /// </summary>
        internal static List<string> PList(Suggestion s, string k)
        { return s != null && s.Proposal != null ? WsJson.Strs(s.Proposal, k) : new List<string>(); }

        // --- one parsed suggestion -------------------------------------------
        internal sealed class Evidence { public string Ref = ""; public string Text = ""; }
        /// <summary>
        /// Fields start as empty strings or empty lists, so display code can read them without null
        /// checks. Only Proposal may be null.
        /// </summary>
        internal sealed class Suggestion
        {
            public string Id = "", Section = "", Label = "", Title = "";
            public string Reason = "", Benefit = "", Relevance = "medium";
            public bool PreviouslyDismissed;
            public string UpdateOf = "";
            // Kind (stable machine code), provenance and "refined by".
            public string Kind = "", KindLabel = "", SuggestedBy = "";
            public string ProposerLabel = "", ProposerType = "", ProposerRef = "";
            public string SuggestedUtc = "";
            public List<string> Refinements = new List<string>();
            public List<Evidence> Evidence = new List<Evidence>();
            public List<string> Areas = new List<string>();
            public Dictionary<string, object> Proposal;
            internal string LabelText
            {
                // Any label other than DETECTED or INFERRED, including an empty one, reads as
                // Suggested.
                get { return Label == "DETECTED" ? "Detected" : (Label == "INFERRED" ? "Inferred" : "Suggested"); }
            }
        }

        // --- parsed list result ----------------------------------------------
        internal sealed class ListResult
        {
            /// <summary>
            /// Ok is true only for a parsed payload. Error and Code are filled only on the failure
            /// path.
            /// </summary>
            public bool Ok, AiStale, AiConfigured;
            public int DismissedCount;
            public string Error = "", Code = "";
            public List<Suggestion> Items = new List<Suggestion>();
            public string AiGeneratedUtc = "", Model = "";
        }
    }
}
