/*
 * STAND-IN, not the real service. Applies the edits of one /agent/ftp/exec.php PATCH or
 * PATCH_BATCH file to its text, in the forms the edit_file tool names: {old, new} (unique unless
 * replace_all), {after_anchor, before_anchor | to_end | to_eol, replacement} (the text between the
 * anchors; include_before_anchor removes that anchor too), and {insert_after | insert_before |
 * insert_at: start|end, text}. Each value may come as *_b64 instead. Edits apply in order; the
 * first that does not fit stops the file with its reason, and nothing of it is written.
 */
using System.Text;
using System.Text.Json.Nodes;
using static GalsaTra.Stubs.CloudStandIn.StandInStore;

namespace GalsaTra.Stubs.CloudStandIn
{
    internal static class FtpEdits
    {
        /// <summary>The edited text, or null with the code and reason of the edit that did not fit.</summary>
        internal static string Apply(string text, JsonArray edits, out string code, out string reason)
        {
            code = reason = "";
            int n = 0;
            foreach (var e in (edits ?? new JsonArray()).OfType<JsonObject>())
            {
                n++;
                string old = Text(e, "old"), after = Text(e, "after_anchor"), insAfter = Text(e, "insert_after"), insBefore = Text(e, "insert_before");
                if (old != null)
                {
                    if (old.Length == 0) { code = "ERR_EDIT_NO_MATCH"; reason = "edit " + n + ": old is empty"; return null; }
                    int count = Count(text, old);
                    if (count == 0) { code = "ERR_EDIT_NO_MATCH"; reason = "edit " + n + ": old was not found"; return null; }
                    if (count > 1 && !Bool(e, "replace_all")) { code = "ERR_EDIT_NOT_UNIQUE"; reason = "edit " + n + ": old occurs " + count + " times (replace_all:true replaces every one)"; return null; }
                    string repl = Text(e, "new") ?? "";
                    if (Bool(e, "replace_all")) text = text.Replace(old, repl, StringComparison.Ordinal);
                    else { int i = text.IndexOf(old, StringComparison.Ordinal); text = text.Substring(0, i) + repl + text.Substring(i + old.Length); }
                }
                else if (after != null)
                {
                    int a = text.IndexOf(after, StringComparison.Ordinal);
                    if (a < 0) { code = "ERR_EDIT_NO_MATCH"; reason = "edit " + n + ": after_anchor was not found"; return null; }
                    a += after.Length;
                    string before = Text(e, "before_anchor");
                    int b;
                    if (before != null)
                    {
                        b = text.IndexOf(before, a, StringComparison.Ordinal);
                        if (b < 0) { code = "ERR_EDIT_NO_MATCH"; reason = "edit " + n + ": before_anchor was not found after after_anchor"; return null; }
                        if (Bool(e, "include_before_anchor")) b += before.Length;
                    }
                    else if (Bool(e, "to_end")) b = text.Length;
                    else if (Bool(e, "to_eol")) { b = text.IndexOf('\n', a); if (b < 0) b = text.Length; }
                    else { code = "ERR_EDIT_FORM"; reason = "edit " + n + ": after_anchor needs before_anchor, to_end or to_eol"; return null; }
                    text = text.Substring(0, a) + (Text(e, "replacement") ?? "") + text.Substring(b);
                }
                else if (insAfter != null || insBefore != null)
                {
                    string anchor = insAfter ?? insBefore;
                    int i = text.IndexOf(anchor, StringComparison.Ordinal);
                    if (i < 0) { code = "ERR_EDIT_NO_MATCH"; reason = "edit " + n + ": the anchor was not found"; return null; }
                    if (insAfter != null) i += anchor.Length;
                    text = text.Substring(0, i) + (Text(e, "text") ?? "") + text.Substring(i);
                }
                else if (Str(e, "insert_at") == "start") text = (Text(e, "text") ?? "") + text;
                else if (Str(e, "insert_at") == "end") text += Text(e, "text") ?? "";
                else { code = "ERR_EDIT_FORM"; reason = "edit " + n + ": no edit form (old/new, after_anchor, insert_after, insert_before, insert_at)"; return null; }
            }
            if (n == 0) { code = "ERR_EDIT_FORM"; reason = "edits[] is empty"; return null; }
            return text;
        }

        /// <summary>True when every edit only inserts at the start or end: such edits may create the file.</summary>
        internal static bool OnlyInsertAt(JsonArray edits) =>
            edits != null && edits.Count > 0 && edits.OfType<JsonObject>().All(e => Str(e, "insert_at").Length > 0 && Text(e, "old") == null && Text(e, "after_anchor") == null);

        static string Text(JsonObject e, string key)
        {
            if (e[key + "_b64"] != null) return Encoding.UTF8.GetString(Convert.FromBase64String(Str(e, key + "_b64")));
            return e[key] != null ? Str(e, key) : null;
        }

        static int Count(string text, string part)
        {
            int count = 0;
            for (int i = text.IndexOf(part, StringComparison.Ordinal); i >= 0; i = text.IndexOf(part, i + part.Length, StringComparison.Ordinal)) count++;
            return count;
        }
    }
}
