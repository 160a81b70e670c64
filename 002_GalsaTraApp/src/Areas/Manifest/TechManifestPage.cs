/*
 * Declares how the manifest page asks its host to show a filter, open a planning or environment
 * item, or pre-fill a new item, and how it tracks unread items.
 */
using System;

namespace GalsaTra.App.Areas.Manifest;

internal interface IManifestRequests
{
    void ShowFilter(string project, string filter);
    void OpenItem(string project, PlanKind kind, string idOrCode);
    /// <summary>
    /// When the item is saved, the new id is handed back through onSavedId.
    /// </summary>
    void Prefill(string project, PlanKind kind, string title, string description, Action<string> onSavedId);
}

internal interface IManifestUnread
{
    bool IsUnread(string project, PlanKind kind, string id);
    bool MarkRead(string project, PlanKind kind, string id);
}
