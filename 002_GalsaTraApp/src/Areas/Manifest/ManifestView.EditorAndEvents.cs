/*
 * Hosts the rule editor and the page's reactions to attach, detach, resize, filter typing and
 * Escape. OpenRuleEditor fills a ManifestEditor with title and rule fields and wires its validate,
 * unchanged, check and body-building callbacks; ShowEditor then runs it. ShowEditor refuses when
 * signed out, sets _editing while the dialog is open, and on save hands the body to Run. A live
 * refresh that arrives during editing waits in _livePending and is replayed only if the editor is
 * cancelled. Filter typing on long lists is debounced through _typing, whose tick renders once.
 */
using GalsaTra.App.Controls;
using GalsaTra.App.Services.Live;
using GalsaTra.App.Theme;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace GalsaTra.App.Areas.Manifest;

internal sealed partial class ManifestView : Grid
{
    /// <summary>
    /// A replaceable static clock delegate, returning UTC time unless reassigned.
    /// </summary>
    internal static Func<DateTime> ContextNow = () => DateTime.UtcNow;

    /// <summary>
    /// Shared by every instance and compared case-insensitively.
    /// </summary>
    private static readonly HashSet<string> _sugRefreshed = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The editor for an environment rule: title and rule text. The
    /// same editor adds a new rule and corrects an existing one.</summary>
    public async Task OpenRuleEditor(PlanItem it, string preTitle, string preText,
        Action<string> savedId)
    {
        // A non-null item means an existing rule is being corrected, which picks the editor's
        // title.
        var ed = new ManifestEditor(ManifestText.RuleEditorTitle(it is not null), "Save");
        var tt = ed.AddText("Title", it is not null ? it.Title : preTitle ?? "",
            "A short sentence, e.g. Never change the payment module by hand");
        var tx = ed.AddMultiline("Rule",
            it is not null ? ManifestProtocol.Txt(it.Description) : preText ?? "",
            "What agents must always do, or never do, here. Rules need no approval: they apply from the moment you save them.",
            112, 1600);

        // Reads the current field text on every call, so each callback sees the latest edits.
        RuleInput Shaped() => new() { Title = tt.Text, Text = tx.Text };
        // Project and revision are captured when the editor opens, so the check and the save refer
        // to that state even if the page moves on meanwhile.
        var project = _project;
        var rev = _revision;
        ed.Validate = () => ManifestProtocol.ValidateRule(Shaped());
        // Only an existing rule can count as unchanged, when its edit set comes back as "{}"; a
        // new rule never does.
        ed.Unchanged = () => it is not null
                             && ManifestProtocol.RuleEditFields(it, Shaped()) == "{}";
        ed.Check = () => _svc.CheckAsync(project, PlanKind.Environment,
            ManifestProtocol.CheckText(Shaped()), it?.Id, null);
        // A new rule's id mixes the current time with the tick count plus an incremented _seq, so
        // two adds within the same tick still get different values.
        ed.BuildBody = () => it is null
            ? ManifestProtocol.RuleAddBody(project,
                ManifestProtocol.NewId(PlanKind.Environment, DateTime.UtcNow, Environment.TickCount + ++_seq),
                Shaped(), rev)
            : ManifestProtocol.RuleUpdateBody(project, it, Shaped(), rev);
        // savedId is called only for new rules, with the id read back from the body that was sent.
        await ShowEditor(ed,
            it is not null
                ? "Rule saved. Agents follow it from now on."
                : "Rule added. It applies from now on: agents follow it before every change, in every environment.",
            body => { if (it is null) savedId?.Invoke(ManifestProtocol.ExtractItemId(body)); });
    }

    private async Task ShowEditor(ManifestEditor ed, string okMessage, Action<string> onSaved)
    {
        if (!_svc.SignedIn)
        {
            SetStatus("Sign in to GalsaTra to change this page.", Tone.Danger);
            Render();
            return;
        }
        // _editing stays set for exactly the time the dialog is open; the finally clears it even
        // if ShowAsync throws, so refreshes are not held back afterwards.
        LastEditor = ed;
        _editing = true;
        string body;
        try { body = await ed.ShowAsync(this); }
        finally { _editing = false; }
        if (string.IsNullOrEmpty(body))
        {
            // Cancelled: a refresh held back while the editor was open reruns.
            if (_livePending) { _livePending = false; LiveRefresh(); }
            return;
        }
        // After a save the held refresh is dropped rather than replayed.
        _livePending = false;
        await Run(body, okMessage, () => onSaved?.Invoke(body));
    }

    private void OnAttach(object s, VisualTreeAttachmentEventArgs e)
    {
        // Unhook runs before the three subscriptions, so a repeat attach does not stack handlers,
        // provided Unhook removes these same ones.
        Unhook();
        LiveSignals.SectionChanged += OnLiveSection;
        LiveSignals.UnreadChanged += OnUnreadSignal;
        CoreBoot.SessionChanged += OnSessionAnyThread;
    }

    private void OnDetach(object s, VisualTreeAttachmentEventArgs e)
    {
        Unhook();
        // Stops a pending debounced render once the view leaves the tree.
        _typing.Stop();
    }

    private void OnProjectChanged()
    {
        // A different project closes the folded sections and forgets the opened item.
        _sugOpen = _dismissedOpen = _retiredOpen = false;
        _openItemId = null;
    }

    private void OnTypingDue(object s, EventArgs e)
    {
        _typing.Stop();
        Render();
    }

    private void OnFilterChanged(string q)
    {
        _typing.Stop();
        // Debounce only when rendering is costly: more than TypingFrom items, or at least 60
        // context rows outside plans; with 59 rows and few items each keystroke renders at once.
        if (_items.Count > TypingFrom || (!IsPlan && ContextRows.Count >= 60))
            _typing.Start();  // debounce; a pending tick restarts, so it fires once
        else
            Render();
    }

    private void RefreshIfPlan()
    {
        // _inRender keeps a render from re-entering itself.
        if (!_inRender && IsPlan) Render();
    }

    private bool OnDrawerOpenQuery() => _drawer.IsOpen;

    private void OnGridSizeChanged(object s, SizeChangedEventArgs e)
    {
        // A new width re-lays the page; outside plans, once loaded, so does
        // a new height.
        if (Math.Abs(e.NewSize.Width - _laidW) < 1
            && (IsPlan || !_loaded || Math.Abs(e.NewSize.Height - _laidH) < 1)) return;
        // Example: on a loaded non-plan page, the same width with the height changed by 40
        // re-renders; on a plan page that change is ignored.
        Render();
        PlaceDrawer();
    }

    private void ManifestView_KeyDown(object s, KeyEventArgs e)
    {
        // Escape is consumed only while the drawer is open.
        if (e.Key == Key.Escape && _drawer.IsOpen) { e.Handled = true; _drawer.Close(); }
    }

}
