/*
 * Queues requests from other parts of the app for the Manifest screen and holds at most one
 * pending record for Planning and one for Rules. ShowFilter, OpenItem and Prefill merge fields
 * into the current record for their kind and project. The screen later calls Take, which removes
 * that record and returns it. All reads and writes of the two records happen under one lock.
 */
using System;

namespace GalsaTra.App.Areas.Manifest;

/// <summary>
/// One-shot hand-off from anywhere in the app (tray menu, another tab) to the
/// Manifest screen. The shell navigates here, then the screen consumes the
/// request the next time it refreshes — so "Planning" in the tray pre-filters
/// Planning and never touches Rules.
/// </summary>
internal sealed class ManifestRequests : IManifestRequests
{
    /// <summary>One-shot link target: open an item's editor by id/code, or prefilled-but-unsaved.</summary>
    internal sealed class Pending
    {
        public string? Project;
        public string? Filter;      // PLAN sub-tab name, e.g. "Requests"
        public string? OpenId;      // click-through: edit this request/rule on view
        public string? Title;       // prefilled, unsaved new item
        public string? Description;
        public Action<string>? OnSaved;   // click-from-UI link write-back
        public PlanKind Kind;
        public bool Prefill;
    }

    private readonly object _lock = new();
    // One pending request PER KIND: sending Planning to its filter must never
    // redirect Rules, and vice versa.
    private Pending? _plan;
    private Pending? _rules;

    /// <summary>
    /// Returns the record for this kind. It creates a new one when none exists or the stored one
    /// belongs to another project, compared case-insensitively. Calls naming the same project add
    /// to one record, so a filter and an open id can both be pending. A call for project "B" drops
    /// everything queued for "A". Callers must already hold _lock.
    /// </summary>
    private Pending For(PlanKind k, string project)
    {
        var p = k == PlanKind.Planning ? _plan : _rules;
        if (p is null || !string.Equals(p.Project, project, StringComparison.OrdinalIgnoreCase))
        {
            p = new Pending { Project = project, Kind = k };
            if (k == PlanKind.Planning) _plan = p; else _rules = p;
        }
        return p;
    }

    public void ShowFilter(string project, string filter)
    {
        // A filter is always queued on the Planning record, so a Rules request that is waiting is
        // left as it is.
        lock (_lock) { For(PlanKind.Planning, project).Filter = filter; }
    }

    public void OpenItem(string project, PlanKind kind, string idOrCode)
    {
        lock (_lock) { For(kind, project).OpenId = idOrCode; }
    }

    public void Prefill(string project, PlanKind kind, string title, string description,
                        Action<string>? onSavedId)
    {
        lock (_lock)
        {
            var p = For(kind, project);
            // A null title or description is stored as an empty string, so the screen gets
            // non-null text whenever Prefill is true.
            p.Prefill = true; p.Title = title ?? ""; p.Description = description ?? "";
            p.OnSaved = onSavedId;
        }
    }

    internal Pending? Take(PlanKind k, string project)
    {
        lock (_lock)
        {
            var p = k == PlanKind.Planning ? _plan : _rules;
            bool match = p is not null &&
                         string.Equals(p.Project, project, StringComparison.OrdinalIgnoreCase);
            // A record for another project stays queued instead of being thrown away, so it can
            // still be taken for its own project.
            if (!match) return null;
            // The record is cleared before it is returned, so each request is delivered only once.
            if (k == PlanKind.Planning) _plan = null; else _rules = null;
            return p;
        }
    }
}
