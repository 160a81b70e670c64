/*
 * Builds the right-hand pane that shows one selected context entry, and exposes the view's state
 * through read-only properties. RenderContextDetail throws away the previous pane, builds a fresh
 * StackPanel, stores it in ContextDetail and puts it in _detailHost. It then branches three ways:
 * nothing selected, a cloud entry passed to CloudDetail, or a local rule or memory. Memory text is
 * loaded lazily through _mem, and cloud files through _cloud, keyed by id. Each action either
 * changes the entry through those services, Edit or Remove, or sets _memEditing and renders again.
 * One edit TextBox is created once and moved into each new pane.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalsaTra.App.Services;
using global::GalsaTra.App.Controls;
using global::GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Manifest;

internal sealed partial class ManifestView : Grid
{
    /// <summary>
    /// Rebuilds the whole pane on every call rather than patching controls, so any state that must
    /// survive a render lives in fields such as _memEditing and _memEditBox.
    /// </summary>
    private void RenderContextDetail()
    {
        var e = SelectedEntry;
        var sp = new StackPanel() { Tag = "context-detail", MaxWidth = 800, HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Left };
        // ContextDetail is assigned before any work so a nested render started further down can be
        // detected by comparing it with this panel.
        ContextDetail = sp;
        _detailHost.Child = sp;
        if (e is null)
        {
            // The hint only appears when the list has shown entries; with an empty list the pane
            // stays blank.
            if (_ctxShown.Count > 0)
            {
                sp.Children.Add(Mx.Text("Choose an entry on the left to read it in full.", 14, Tokens.Muted, FontWeight.Regular, 0, true));
            }
            return;
        }

        if (e.IsCloud)
        {
            CloudDetail(e, sp);
            return;
        }

        // "reading" means a memory whose text is not loaded yet; with no _mem or for a rule it is
        // always false.
        var reading = e.IsMemory && _mem is not null && e.Memory.TextMissing;
        // A read starts automatically only when no earlier error is recorded and none is in
        // flight, so a failed read is not retried by itself; the "Try again" link below forces it.
        if (reading && e.Memory.TextError.Length == 0 && !_mem!.IsReading(e.Memory.Name))
        {
            _mem.ReadText(e.Memory, false);
            // If the read led to another render, ContextDetail now points at a newer panel and
            // this stale one must stop adding children.
            if (!ReferenceEquals(ContextDetail, sp))
            {
                return;
            }

            // Checked again because the read may have filled the text during the call.
            reading = e.Memory.TextMissing;
        }

        // The first column takes the spare width for the title block; the second sizes to the code
        // box when there is one.
        var root = new Grid() { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var left = new StackPanel() { Spacing = 8 };
        var badge = MetaLabel.Create(ContextModel.TypeLabel(e.Type), "Type: " + ContextModel.TypeLabel(e.Type));
        badge.HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Left;
        left.Children.Add(badge);
        var title = Mx.Selectable(e.Title, 18, Tokens.Heading, FontWeight.Bold);
        AutomationProperties.SetName(title, "Title");
        title.Tag = "context-title";
        left.Children.Add(title);
        var by = ContextModel.DetailByLine(e);
        if (by.Length > 0)
        {
            var authored = Mx.Text(by, 13, Tokens.Muted, FontWeight.Regular, 0, true);
            authored.Tag = "context-byline";
            if (e.IsRule)
            {
                // The byline gets a tooltip only for rules, and only when RuleByLineTip returns
                // text.
                var noise = ManifestText.RuleByLineTip(e.Rule);
                if (noise.Length > 0)
                {
                    ToolTip.SetTip(authored, noise);
                }
            }

            AutomationProperties.SetName(authored, "Proposed by");
            left.Children.Add(authored);
        }

        root.Children.Add(left);
        if (e.Code.Length > 0)
        {
            var code = new CodeBox(e.Code)
            {
                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Top,
                Margin = new Thickness(16, 0, 0, 0),
            };
            Grid.SetColumn(code, 1);
            root.Children.Add(code);
        }

        sp.Children.Add(root);

        // Rules and memories get different explanations of how agents use them.
        var note = Mx.Text(
            e.IsRule ? "Always applies · no approval needed" : "Experience, not a rule: agents receive it when they open the project. Correct or hide what is wrong.",
            13,
            Tokens.Muted,
            FontWeight.Regular,
            0,
            true);
        note.Margin = new Thickness(0, 12, 0, 0);
        sp.Children.Add(note);

        if (e.IsMemory)
        {
            // The strip of marks is added only when MemoryMarks returns at least one.
            var marks = ContextModel.MemoryMarks(e.Memory);
            if (marks.Count > 0)
            {
                var strip = new WrapPanel() { Orientation = global::Avalonia.Layout.Orientation.Horizontal, ItemSpacing = 6, LineSpacing = 6, Margin = new Thickness(0, 10, 0, 0) };
                foreach (var m in marks)
                {
                    strip.Children.Add(MetaLabel.Create(m, null));
                }

                sp.Children.Add(strip);
            }
        }

        // Edit mode is keyed by memory name, so it lasts across renders while that entry stays
        // selected; it replaces the text and the usual action row and returns early.
        if (e.IsMemory && _memEditing == e.Memory.Name)
        {
            var box = EnsureEditBox();
            // The reused box may still sit in the discarded previous pane, and an Avalonia control
            // can have only one parent, so it is detached first.
            if (box.Parent is Panel oldParent)
            {
                oldParent.Children.Remove(box);
            }

            box.Margin = new Thickness(0, 16, 0, 0);
            sp.Children.Add(box);
            var acts = new StackPanel() { Orientation = global::Avalonia.Layout.Orientation.Horizontal, Spacing = 16, Margin = new Thickness(0, 12, 0, 0) };
            var save = new Button() { Content = "Save" };
            save.Classes.Add("primary");
            // The memory is captured so that Save corrects this entry even if the selection
            // changes before the click.
            var mem = e.Memory;
            // A null box text is sent as an empty string.
            save.Click += (_, _) => _mem!.Correct(mem, "edit", _memEditBox.Text ?? "");
            acts.Children.Add(save);
            acts.Children.Add(new TextLink("Cancel", () =>
            {
                // Clearing _memEditing and rendering again returns to the normal view; any typed
                // text stays in the shared box until the next Edit overwrites it.
                _memEditing = null;
                RenderContextDetail();
            }));
            sp.Children.Add(acts);
            return;
        }

        // While the text is missing, the pane shows either the recorded error with a retry link or
        // a loading placeholder, never the text.
        if (reading)
        {
            if (e.Memory.TextError.Length > 0)
            {
                var failed = AlertBox.Create(e.Memory.TextError, Tone.Danger);
                failed.Margin = new Thickness(0, 16, 0, 0);
                failed.Tag = "context-text-error";
                sp.Children.Add(failed);
                var link = new TextLink("Try again", () =>
                {
                    // Passing true forces a new read even after an error, and the immediate render
                    // shows the loading state.
                    _mem!.ReadText(e.Memory, true);
                    RenderContextDetail();
                })
                {
                    HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Left,
                    Margin = new Thickness(0, 12, 0, 0),
                };
                sp.Children.Add(link);
            }
            else
            {
                var loading = SectionLoading.Create("Reading the entry...", "state:loading");
                loading.MinHeight = 200;
                loading.Margin = new Thickness(0, 16, 0, 0);
                loading.Tag = "context-text-loading";
                sp.Children.Add(loading);
            }
        }
        else if (e.Text.Trim().Length > 0)
        {
            // Reached only when the text is loaded and not just whitespace; an empty entry shows
            // no text block at all.
            Control text;
            if (e.IsRule)
            {
                // Rules are shown as plain selectable text; memories below get a monospace block
                // on a shaded background.
                text = Mx.Selectable(e.Text, 14, Tokens.Text, FontWeight.Regular);
                text.Margin = new Thickness(0, 16, 0, 0);
            }
            else
            {
                text = new Border()
                {
                    Background = Mx.B(Tokens.MutedBg),
                    Padding = new Thickness(12),
                    Margin = new Thickness(0, 16, 0, 0),
                    HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch,
                    Child = new SelectableTextBlock() { Text = e.Text, FontFamily = Mx.Mono, FontSize = 13, Foreground = Mx.B(Tokens.Text), TextWrapping = TextWrapping.Wrap },
                };
            }

            text.Tag = "context-text";
            AutomationProperties.SetName(text, e.IsRule ? "Rule" : "Text");
            sp.Children.Add(text);
        }

        var actions = new WrapPanel() { Orientation = global::Avalonia.Layout.Orientation.Horizontal, ItemSpacing = 24, LineSpacing = 10, Margin = new Thickness(0, 20, 0, 0) };
        actions.Tag = "context-actions";
        // The copy text is fixed at render time: rules use ManifestProtocol's format, memories the
        // displayed text.
        var copyText = e.IsRule ? ManifestProtocol.RuleCopyText(e.Rule!) : e.Text;
        var copyLabel = e.IsRule ? "Copy rule" : "Copy entry";
        TextLink? copy = null;
        // copy is declared first so the lambda can refer to the link itself and change its label
        // after copying.
        copy = new TextLink(copyLabel, () => CopyEntry(copy!, copyLabel, copyText));
        // Copy is left out while the text is still missing.
        if (!reading)
        {
            actions.Children.Add(copy);
        }

        if (e.IsRule)
        {
            var rule = e.Rule!;
            var edit = new TextLink("Edit", () => Edit(rule));
            AutomationProperties.SetName(edit, "Edit rule");
            actions.Children.Add(edit);
            var rem = new TextLink("Remove", () => Remove(rule), true);
            AutomationProperties.SetName(rem, "Remove rule");
            actions.Children.Add(rem);
        }
        else if (_mem is not null && _mem.CanCorrect)
        {
            // Memory actions appear only when a memory service exists and reports CanCorrect.
            var mem = e.Memory;
            if (mem.Hidden)
            {
                // A hidden memory offers only Restore.
                actions.Children.Add(new TextLink("Restore", () => _mem.Correct(mem, "restore")));
            }
            else
            {
                if (!reading)
                {
                    actions.Children.Add(new TextLink("Edit", () =>
                    {
                        _memEditing = mem.Name;
                        // The box is seeded from mem.Content, then the render switches to edit
                        // mode.
                        EnsureEditBox().Text = mem.Content;
                        RenderContextDetail();
                    }));
                }

                if (mem.Edited)
                {
                    // The same "restore" correction is used here to drop the user's edit in favour
                    // of the agent's text.
                    actions.Children.Add(new TextLink("Use the agent's text", () => _mem.Correct(mem, "restore")));
                }

                actions.Children.Add(new TextLink("Hide", () => _mem.Correct(mem, "hide"), true));
            }
        }

        sp.Children.Add(actions);
    }

    /// <summary>
    /// Creates the heading block for the cloud memories section and keeps it in CloudSection so
    /// entries can be added under it.
    /// </summary>
    private Control CloudCaption()
    {
        var box = new StackPanel();
        box.Tag = "context-cloud";
        CloudSection = box;
        var heading = Mx.Text("Memories from the PCs", 13, Tokens.Muted, global::GalsaTra.App.Theme.Tokens.MediumWeight, 1, true);
        heading.Margin = new Thickness(0, 16, 0, 6);
        heading.Tag = "context-cloud-title";
        box.Children.Add(heading);
        return box;
    }

    /// <summary>
    /// Mirrors the local layout, but the text comes from _cloud by id: a read in progress, a loaded
    /// item, or a failed or never-read item.
    /// </summary>
    private void CloudDetail(ContextEntry e, StackPanel sp)
    {
        var c = e.Cloud!;
        var badge = MetaLabel.Create(ContextModel.TypeLabel(e.Type), "Type: " + ContextModel.TypeLabel(e.Type));
        badge.HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Left;
        sp.Children.Add(badge);
        var title = Mx.Selectable(e.Title, 18, Tokens.Heading, FontWeight.Bold);
        title.Margin = new Thickness(0, 8, 0, 0);
        title.Tag = "context-title";
        AutomationProperties.SetName(title, "Title");
        sp.Children.Add(title);
        var by = Mx.Text(ContextModel.DetailByLine(e), 13, Tokens.Muted, FontWeight.Regular, 0, true);
        by.Margin = new Thickness(0, 8, 0, 0);
        by.Tag = "context-byline";
        sp.Children.Add(by);

        // A null item means no read has been recorded; Ok tells success from failure.
        var item = _cloud is null ? null : _cloud.ItemOf(c.Id);
        // A read in progress is shown as loading even when an older result is cached.
        if (_cloud is not null && _cloud.IsReading(c.Id))
        {
            var loading = SectionLoading.Create("Reading the file...", "state:loading");
            loading.MinHeight = 200;
            loading.Margin = new Thickness(0, 16, 0, 0);
            sp.Children.Add(loading);
        }
        else if (item is not null && item.Ok)
        {
            var text = new Border()
            {
                Background = Mx.B(Tokens.MutedBg),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 16, 0, 0),
                HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch,
                Tag = "context-text",
                Child = new SelectableTextBlock() { Text = item.Entry!.Content ?? "", FontFamily = Mx.Mono, FontSize = 13, Foreground = Mx.B(Tokens.Text), TextWrapping = TextWrapping.Wrap },
            };
            AutomationProperties.SetName(text, "Text");
            sp.Children.Add(text);
        }
        else
        {
            if (item is not null && !item.Ok)
            {
                var a = AlertBox.Create(item.Error, Tone.Danger);
                a.Margin = new Thickness(0, 16, 0, 0);
                sp.Children.Add(a);
            }

            // The label reads "Read the file" when nothing was tried yet and "Try again" after a
            // failure; the failure is forgotten before the new read.
            var read = new TextLink(item is null ? "Read the file" : "Try again", () =>
            {
                if (_cloud is not null)
                {
                    _cloud.ForgetFailed(c.Id);
                    _cloud.Read(c.Id);
                }
            })
            {
                HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Left,
                Margin = new Thickness(0, 16, 0, 0),
            };
            sp.Children.Add(read);
        }

        // Only this computer's own files can be taken down.
        if (_cloud is not null && _cloud.IsMine(c))
        {
            var acts = new WrapPanel() { Orientation = global::Avalonia.Layout.Orientation.Horizontal, ItemSpacing = 24, Margin = new Thickness(0, 20, 0, 0) };
            acts.Tag = "context-actions";
            // The pane always asks for confirmation before removing.
            var remove = new TextLink("Remove", () => RemoveCloud(e, true), true);
            AutomationProperties.SetName(remove, "Remove file");
            acts.Children.Add(remove);
            sp.Children.Add(acts);
        }
    }

    /// <summary>
    /// Takes a file down from the memories from the PCs. The confirmation
    /// names the file.
    /// </summary>
    internal async Task RemoveCloud(ContextEntry? e, bool confirm)
    {
        // Does nothing for a missing or non-cloud entry or when there is no cloud service.
        if (e is null || !e.IsCloud || _cloud is null)
        {
            return;
        }

        // With confirm set, a declined dialog ends the call; with confirm false the delete runs
        // without asking.
        if (confirm && !await StyledDialog.Confirm(
            this,
            "Remove file",
            "\"" + e.Title + "\"\n\nIt is removed from the memories from the PCs of this project.",
            "Remove",
            "Cancel",
            true))
        {
            return;
        }

        await _cloud.Delete(e.Cloud!);
    }

    /// <summary>
    /// Creates the single edit box on first use; every later call returns the same instance.
    /// </summary>
    private TextBox EnsureEditBox()
    {
        if (_memEditBox is null)
        {
            _memEditBox = new TextBox() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = global::GalsaTra.App.Areas.Manifest.ManifestView.LoadingBoxReserve, FontFamily = Mx.Mono, FontSize = 14, HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch };
            AutomationProperties.SetName(_memEditBox, "Your text for this entry");
        }

        return _memEditBox;
    }

    /// <summary>
    /// The open edit box, or null while no entry is being edited.
    /// </summary>
    internal TextBox? MemoryEditBox
    {
        get
        {
            // Returns null when no entry is in edit mode, even though the box may already exist.
            return _memEditing is null ? null : _memEditBox;
        }
    }

    private async Task CopyEntry(TextLink l, string label, string text)
    {
        // LastCopied is set before the copy is tried, so it holds the text even if copying fails.
        Mx.LastCopied = text;
        var copied = await Mx.CopyAsync(this, text);

        // The error is shown only when a clipboard exists and the copy failed; if no clipboard is
        // reachable, the code goes on to the label change.
        if (!copied && TopLevel.GetTopLevel(this)?.Clipboard is not null)
        {
            SetStatus("The rules could not be copied: the clipboard is busy. Try again.", Tone.Danger);
            Render();
            return;
        }

        if (l is not null)
        {
            l.Text = "Copied";
            // The link reads "Copied" for 1.5 seconds and then gets its original label back.
            DispatcherTimer.RunOnce(() => l.Text = label, System.TimeSpan.FromMilliseconds(1500));
        }
    }

    /// <summary>
    /// These counters have private setters, so only this class changes them.
    /// </summary>
    public int LiveFetches
    {
        get; private set;
    }

    public int LiveRenders
    {
        get; private set;
    }

    public int UnreadRenders
    {
        get; private set;
    }

    public int SessionChanges
    {
        get; private set;
    }

    public int Renders
    {
        get; private set;
    }

    public Button PrimaryButton
    {
        get; private set;
    }

    public TextLink SuggestionsLink
    {
        get; private set;
    }

    public TextLink CopyRulesLink
    {
        get; private set;
    }

    public TextLink RetiredLink
    {
        get; private set;
    }

    /// <summary>
    /// True only when the retired flag is set and the drawer is actually open.
    /// </summary>
    public bool RetiredOpen
    {
        get
        {
            return _retiredOpen && _drawer.IsOpen;
        }
    }

    public RetiredRulesList? RetiredRules
    {
        get
        {
            return _retired;
        }
    }

    public int RetiredTotal
    {
        get
        {
            return _retiredTotal;
        }
    }

    public int RetiredFetches
    {
        get; private set;
    }

    public Segmented StateStrip
    {
        get; private set;
    }

    public FilterDropdown CategoryChip
    {
        get; private set;
    }

    public FilterDropdown AppliesChip
    {
        get; private set;
    }

    public TextBlock HeadingBlock
    {
        get; private set;
    }

    public TextBlock SubtitleBlock
    {
        get; private set;
    }

    public Border StatusAlert
    {
        get; private set;
    }

    public ManifestDrawer Drawer
    {
        get
        {
            return _drawer;
        }
    }

    public TextBox SearchBox
    {
        get
        {
            return _searchBox.Box;
        }
    }

    public ManifestSearchBox SearchControl
    {
        get
        {
            return _searchBox;
        }
    }

    public FilterDropdown StateMenu
    {
        get; private set;
    }

    public MenuButton? DrawerMenu
    {
        get
        {
            return _drawer.Menu as MenuButton;
        }
    }

    /// <summary>
    /// Requires the suggestions view, the dismissed list and the open drawer together.
    /// </summary>
    public bool DismissedOpen
    {
        get
        {
            return _sugOpen && _dismissedOpen && _drawer.IsOpen;
        }
    }

    public IReadOnlyList<DismissedSuggestion> DismissedItems
    {
        get
        {
            return _disItems;
        }
    }

    public bool DismissedLoaded
    {
        get
        {
            return _disLoaded;
        }
    }

    public string? DismissedError
    {
        get
        {
            return _disError;
        }
    }

    public string? DismissedNote
    {
        get
        {
            return _disNote;
        }
    }

    public string? DismissedConfirmingId
    {
        get
        {
            return _disConfirmId;
        }
    }

    public int DismissedDeletedCount
    {
        get
        {
            return _disDeleted;
        }
    }

    public int DismissedFetches
    {
        get; private set;
    }

    public int SuggestionFetches
    {
        get; private set;
    }

    public int SuggestionRefreshes
    {
        get; private set;
    }

    /// <summary>
    /// Clears the static record of refreshes under a lock on the collection itself.
    /// </summary>
    internal static void ForgetAiRefreshesForTests()
    {
        lock (_sugRefreshed)
        {
            _sugRefreshed.Clear();
        }
    }

    public double ColumnWidth
    {
        get
        {
            return _content.Width;
        }
    }

    /// <summary>
    /// Returns the content column's left edge in this view's coordinates, or 0 when TranslatePoint
    /// finds no common visual tree.
    /// </summary>
    public double ColumnLeft
    {
        get
        {
            var at = _content.TranslatePoint(new Point(0, 0), this);
            if (!at.HasValue)
            {
                return 0;
            }

            return at.Value.X;
        }
    }

    public double ColumnRight
    {
        get
        {
            // For a left edge of 40 and a width of 700 this gives 740.
            return ColumnLeft + ColumnWidth;
        }
    }

    public ManifestEditor? LastEditor
    {
        get; private set;
    }

    public string StateName
    {
        // Starts empty until a state name is set.
        get; private set;
    } = "";

    public PlanKind Kind
    {
        get
        {
            return _kind;
        }
    }

    public string Project
    {
        get
        {
            return _project;
        }
    }

    public string Filter
    {
        get
        {
            return _filter;
        }
    }

    public bool IsDataLoaded
    {
        get
        {
            return _loaded;
        }
    }

    public List<PlanItem> Items
    {
        get
        {
            return _items;
        }
    }

    public string StatusText
    {
        get
        {
            return _status;
        }
    }

    public Task FirstLoad
    {
        get; private set;
    }

    /// <summary>
    /// Chains to the full constructor with null for its last three arguments.
    /// </summary>
    public ManifestView(PlanKind kind, IServiceHub hub, IManifestService svc, string project, ManifestRequests requests) : this(kind, hub, svc, project, requests, null, null, null)
    {
    }
}
