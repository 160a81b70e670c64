/*
 * The dismissed suggestions of a project section, as /coord/suggest-dismissed.php keeps them. The
 * rows, the listing and the answer to a restore or a permanent delete are the Chats page's
 * ChatModel types (the same route, another section), under the names ManifestTypes.cs gives them.
 * ManifestDismissed builds the three request bodies ("list", "restore", "delete") and reads the
 * envelope answers through ManifestProtocol.WsData, so the error texts match the suggestion calls.
 * A restore or delete of a suggestion the server no longer holds (ERR_NO_SUGGESTION) is not a
 * failure: the row is gone either way, and the answer keeps the code so the page can tell.
 */
using System.Collections.Generic;

namespace GalsaTra.App.Areas.Manifest;

internal static class ManifestDismissed
{
    public const string Path = "/coord/suggest-dismissed.php";

    static string Body(string project, string section, string action, string id)
        => "{\"project\":" + ManifestJson.Q(project) + ",\"section\":" + ManifestJson.Q(section)
           + ",\"action\":" + ManifestJson.Q(action) + (id == null ? "" : ",\"id\":" + ManifestJson.Q(id)) + "}";

    public static string ListRequestBody(string project, string section) => Body(project, section, "list", null);

    public static string RestoreBody(string project, string section, string id) => Body(project, section, "restore", id ?? "");

    public static string DeleteBody(string project, string section, string id) => Body(project, section, "delete", id ?? "");

    /// <summary>data{items[{id, section, title, kind_label, reason, dismissed_utc, by_label,
    /// removes_utc}], deleted_count}.</summary>
    public static DismissedList Parse(ManifestHttpResponse resp)
    {
        var r = new DismissedList { HttpStatus = resp?.HttpStatus ?? 0 };
        var data = ManifestProtocol.WsData(resp, out string err, out string code);
        if (data == null)
        {
            r.Code = code;
            r.OldServer = r.HttpStatus == 404 && code.Length == 0;
            r.Error = err;
            return r;
        }
        var items = ManifestJson.Arr(data, "items");
        if (items != null)
            foreach (var o in items)
            {
                // Rows that are not objects, or carry no id, are skipped.
                if (o is not Dictionary<string, object> x) continue;
                var it = new DismissedSuggestion
                {
                    Id = ManifestJson.Str(x, "id"),
                    Section = ManifestJson.Str(x, "section"),
                    Title = ManifestText.OneLine(ManifestJson.Str(x, "title")),
                    KindLabel = ManifestJson.Str(x, "kind_label").Trim(),
                    Reason = ManifestJson.Str(x, "reason").Trim(),
                    DismissedUtc = ManifestJson.Str(x, "dismissed_utc"),
                    ByLabel = ManifestText.OneLine(ManifestJson.Str(x, "by_label")),
                    RemovesUtc = ManifestJson.Str(x, "removes_utc"),
                };
                if (it.Id.Length == 0) continue;
                if (it.Title.Length == 0) it.Title = it.Id;
                r.Items.Add(it);
            }
        r.DeletedCount = (int)ManifestJson.Num(data, "deleted_count", 0);
        r.Ok = true;
        return r;
    }

    /// <summary>data{visible, dismissed_count}.</summary>
    public static DismissedWrite ParseWrite(ManifestHttpResponse resp)
    {
        var r = new DismissedWrite { HttpStatus = resp?.HttpStatus ?? 0 };
        var data = ManifestProtocol.WsData(resp, out string err, out string code);
        r.Code = code;
        if (data == null)
        {
            // Already restored or deleted elsewhere: nothing left to do.
            if (code == "ERR_NO_SUGGESTION") { r.Ok = true; return r; }
            r.Error = err;
            return r;
        }
        r.Visible = ManifestJson.Bool(data, "visible");
        r.DismissedCount = (int)ManifestJson.Num(data, "dismissed_count", -1);
        r.Ok = true;
        return r;
    }
}
