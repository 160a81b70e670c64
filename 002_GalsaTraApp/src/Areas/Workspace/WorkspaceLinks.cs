/*
 * Maps loose tab names to project pages and opens the page that a brief target points at.
 * OpenBriefTarget resolves the tab through TabLabelOf and then handles each page in its own way.
 * Conversations, Planning and Environment first try to apply the target to an already mounted
 * page, which is only tried when the hub's navigator is the one passed in, and otherwise open the
 * page through Open. The returned string reports the outcome. WsCheckbox keeps the checked state,
 * and its inner Box paints from the owner's checked, focus and enabled state.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using GalsaTra.App.Areas.Syndication;
using GalsaTra.App.Areas.Manifest;
using GalsaTra.App.Shell;
using GalsaTra.App.Services;
using GalsaTra.App.Theme;
using System;

namespace GalsaTra.App.Areas.Workspace;

/// <summary>
/// Resolves brief targets to the project page they name, and opens that page.
/// </summary>
internal static class WorkspaceLinks
{
    /// <summary>
    /// The label of the project page a tab name denotes; the Overview label when the name is unknown.
    /// </summary>
    internal static string TabLabelOf(string tab)
    {
        // Matching ignores case and surrounding spaces, and null acts as empty: " Team " gives the
        // Coworking label, while empty or unrecognised names give Overview.
        switch ((tab ?? "").Trim().ToLowerInvariant())
        {
            case "conversations": case "syndication": return ProjectPages.Conversations.Label;
            case "planning": return ProjectPages.Planning.Label;
            case "environment": return ProjectPages.Rules.Label;
            case "connections": return ProjectPages.Connections.Label;
            case "collaborators": case "managers": case "coworking": case "team": return ProjectPages.Coworking.Label;
            case "activity": return ProjectPages.Activity.Label;
            case "insights": case "statistics": return ProjectPages.Insights.Label;
            default: return ProjectPages.Overview.Label;
        }
    }

    /// <summary>
    /// Opens the destination of a brief target. Returns the page label plus its filter or id,
    /// "stay:" plus the label when the page is not opened, or "" when the target is unresolvable.
    /// </summary>
    internal static string OpenBriefTarget(IServiceHub hub, INavigator nav, IWorkspaceService svc,
        string project, BriefTarget t, bool solo)
    {
        if (t == null || string.IsNullOrEmpty(project)) return "";
        var filter = t.Filter ?? "";
        var id = t.Id ?? "";
        var tabLabel = TabLabelOf(t.Tab);
        // The Overview label doubles as the unknown fallback, so a target naming Overview or an
        // unrecognised tab opens nothing.
        if (tabLabel == ProjectPages.Overview.Label) return "";
        if (tabLabel == ProjectPages.Conversations.Label)
        {
            // In solo mode the Conversations page is never opened.
            if (solo) return "stay:" + tabLabel;
            // An id takes precedence over a filter, and only the suffix lowercases the filter; the
            // destination still gets the raw filter. For example, id "7" with filter "Open" gives
            // "|id=7".
            var why = id.Length > 0 ? "|id=" + id
                : filter.Length > 0 ? "|filter=" + filter.ToLowerInvariant() : "";
            // A mounted Conversations page applies the target in place; otherwise the page opens.
            if (SameNavigator(hub, nav) && ConversationsDestinations.Open(hub, project, filter, id))
                return tabLabel + why;
            return Open(nav, ProjectPages.Conversations, project, why);
        }
        if (tabLabel == ProjectPages.Planning.Label)
        {
            // Planning keeps both parts, filter first and case unchanged, for example
            // "|filter=x|id=7".
            var why = (filter.Length > 0 ? "|filter=" + filter : "")
                + (id.Length > 0 ? "|id=" + id : "");
            // A mounted Planning page applies the target in place; otherwise the page opens.
            if (SameNavigator(hub, nav) && ManifestDestinations.OpenPlanning(hub, project, filter, id))
                return tabLabel + why;
            return Open(nav, ProjectPages.Planning, project, why);
        }
        if (tabLabel == ProjectPages.Rules.Label)
        {
            var why = id.Length > 0 ? "|id=" + id : "";
            // A mounted Environment page applies the target in place; otherwise the page opens.
            if (SameNavigator(hub, nav) && ManifestDestinations.OpenRules(hub, project, id))
                return tabLabel + why;
            return Open(nav, ProjectPages.Rules, project, why);
        }
        if (tabLabel == ProjectPages.Activity.Label)
        {
            var why = id.Length > 0 ? "|id=" + id : "";
            // With no navigator nothing opens, yet the label and suffix are still returned.
            if (nav != null)
                ProjectPages.OpenActivity(hub, nav, project,
                    id.Length > 0 ? new ActivityRequest { EntryId = id } : null);
            return tabLabel + why;
        }
        // An unmanaged project keeps Connections from opening; with no service, the check is
        // skipped and the page opens.
        if (tabLabel == ProjectPages.Connections.Label && svc != null && !svc.ManagesProject(project)) return "stay:" + tabLabel;
        // Any remaining label is looked up among the tabs; if none matches, the result is "".
        foreach (var f in ProjectPages.Tabs) if (f.Label == tabLabel) return Open(nav, f, project, "");
        return "";
    }

    /// <summary>True when the hub's navigator is the given navigator.</summary>
    private static bool SameNavigator(IServiceHub? hub, INavigator? nav)
    {
        // Any exception from the lookup counts as a different navigator, so the caller opens the
        // page instead.
        try { return hub != null && nav != null && ReferenceEquals(hub.TryGet<INavigator>(), nav); }
        catch { return false; }
    }

    private static string Open(INavigator? nav, ProjectTab tab, string project, string what)
    {
        // With no navigator, the label and suffix are returned without opening anything.
        if (nav != null) ProjectPages.Open(nav, tab, project);
        return tab.Label + what;
    }
}

/// <summary>
/// A two-state checkbox with a label. It toggles on a left click or Space and paints its own box.
/// </summary>
internal sealed class WsCheckbox : StackPanel
{
    private readonly Box _box;
    private readonly TextBlock _t;
    /// <summary>
    /// Read directly by Box when it paints, so every change must be followed by a repaint.
    /// </summary>
    private bool _checked;
    internal event Action<bool>? Changed;

    public WsCheckbox(string text, bool isChecked)
    {
        Orientation = Orientation.Horizontal;
        Spacing = 12;
        Focusable = true;
        Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand);
        Background = Avalonia.Media.Brushes.Transparent;
        _checked = isChecked;
        _box = new Box(this) { Width = 16, Height = 16, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        _t = new TextBlock { Text = text ?? "", FontSize = 14, Foreground = WsUi.B(Tokens.Text),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        Children.Add(_box);
        Children.Add(_t);
        WsUi.AutomationName(this, text);
        Tag = "check:" + text;
        // Only a release whose press used the left button toggles; a disabled checkbox ignores
        // clicks and Space.
        PointerReleased += (_, e) => { if (IsEnabled && e.InitialPressMouseButton == Avalonia.Input.MouseButton.Left) Toggle(); };
        // Marking Space handled stops the key from reaching parent controls.
        KeyDown += (_, e) => { if (IsEnabled && e.Key == Avalonia.Input.Key.Space) { e.Handled = true; Toggle(); } };
        // Box paints from the owner's focus and enabled state, so changes to either must repaint
        // it.
        GotFocus += (_, _) => _box.InvalidateVisual();
        LostFocus += (_, _) => _box.InvalidateVisual();
        PropertyChanged += (_, e) => { if (e.Property == Avalonia.Input.InputElement.IsEnabledProperty) _box.InvalidateVisual(); };
    }

    /// <summary>
    /// Setting the value does not raise Changed; only Toggle does. Setting the same value skips the
    /// repaint.
    /// </summary>
    internal bool IsChecked { get => _checked; set { if (_checked == value) return; _checked = value; _box.InvalidateVisual(); } }
    internal void Toggle() { IsChecked = !_checked; Changed?.Invoke(_checked); }

    private sealed class Box : Avalonia.Controls.Control
    {
        private readonly WsCheckbox _o;
        public Box(WsCheckbox o) { _o = o; }
        public override void Render(Avalonia.Media.DrawingContext ctx)
        {
            var enabled = _o.IsEnabled;
            var focused = _o.IsFocused;
            var fill = Avalonia.Media.Colors.Transparent;
            var border = Tokens.CheckBorder;
            // Precedence: disabled colours first, then checked (darker when focused), then the
            // focus border on an unchecked box.
            if (!enabled) { fill = Tokens.MutedBg; border = Tokens.Border; }
            else if (_o._checked) { fill = focused ? Tokens.PrimaryActive : Tokens.Primary; border = fill; }
            else if (focused) border = Tokens.Primary;
            // The rectangle is inset by half the 1-pixel stroke so the outline stays inside the
            // bounds.
            var r = new Avalonia.Rect(0.5, 0.5, Bounds.Width - 1, Bounds.Height - 1);
            ctx.DrawRectangle(new Avalonia.Media.SolidColorBrush(fill, 1),
                new Avalonia.Media.Pen(new Avalonia.Media.SolidColorBrush(border, 1), 1), r);
            if (_o._checked)
            {
                // A two-segment check mark in white; disabled uses the muted ink.
                double w = Bounds.Width;
                // The stroke is a ninth of the width, but at least 1.5: a 16-wide box gets about
                // 1.78.
                var pen = new Avalonia.Media.Pen(new Avalonia.Media.SolidColorBrush(
                    enabled ? Avalonia.Media.Colors.White : Tokens.Muted, 1),
                    Math.Max(1.5, w / 9), lineCap: Avalonia.Media.PenLineCap.Round, lineJoin: Avalonia.Media.PenLineJoin.Round);
                var g = new Avalonia.Media.StreamGeometry();
                using (var gc = g.Open())
                {
                    // Points scale with the width only, so the box is assumed square; at 16 the
                    // mark runs (3.84, 8.32), (6.88, 11.2), (12.32, 5.12).
                    gc.BeginFigure(new Avalonia.Point(w * 0.24, w * 0.52), false);
                    gc.LineTo(new Avalonia.Point(w * 0.43, w * 0.70));
                    gc.LineTo(new Avalonia.Point(w * 0.77, w * 0.32));
                    gc.EndFigure(false);
                }
                // No fill brush, so only the stroke of the open two-segment path is drawn.
                ctx.DrawGeometry(null, pen, g);
            }
        }
    }
}
