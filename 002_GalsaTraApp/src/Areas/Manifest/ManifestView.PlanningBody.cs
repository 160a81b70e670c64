/*
 * Renders the manifest page's body into _content: an error or loading card, the plan list with its
 * filter toolbar, and the side drawer for one item or the suggestion views. RenderPlanning narrows
 * the non-target items by search, then by category and applies-to, then by status filter and the
 * blocked flag. It builds the toolbar from those pools and hands row creation to LazyRows as maker
 * closures. MakeRow appends every built row to Rows, which EnsureRow searches while forcing more
 * chunks to be made. The drawer mode lives in _openItemId, _sugOpen, _dismissedOpen and
 * _retiredOpen; OpenItem and ToggleSuggestions set them, then RenderDrawer picks the content in a
 * fixed priority order.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GalsaTra.App.Controls;
using GalsaTra.App.Theme;
using Tok = GalsaTra.App.Theme.Tokens;

namespace GalsaTra.App.Areas.Manifest;

internal sealed partial class ManifestView : Grid
{
    /// <summary>
    /// The error card (title, body, and the Try again link when signed in), or the
    /// loading note sized to the viewport.
    /// </summary>
    private void RenderState(double w)
    {
        // Any non-empty error message takes precedence over the loading box, so the loading branch
        // below is reached only while _loadError is empty.
        if (_loadError.Length > 0)
        {
            StateName = "error";
            _content.Children.Add(Mx.Text(ManifestText.LoadErrorTitle(_kind), 16, Tok.Heading,
                FontWeight.Bold));
            var body = MutedLine(_loadError, w);
            body.Margin = new Thickness(0, 8, 0, 0);
            _content.Children.Add(body);
            // The retry link is only offered when signed in; signed out, the card carries no
            // action.
            if (_svc.SignedIn)
            {
                var retry = new TextLink("Try again", () =>
                {
                    // The message is cleared before Reload so that the next call here takes the
                    // loading branch instead of showing the old error again.
                    _loadError = "";
                    Reload(null, Tone.Primary);
                }) { Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
                _content.Children.Add(retry);
            }
            return;
        }

        StateName = "loading";
        var box = SectionLoading.Create(ManifestText.LoadingText(_kind), "state:loading");
        // Before the first layout the scroll viewer reports a height of 0, so 640 stands in as the
        // viewport. With a 900 viewport the box gets 900 minus LoadingBoxReserve, and it never
        // drops below 320.
        var viewport = _scroll.Bounds.Height > 0 ? _scroll.Bounds.Height : 640;
        box.MinHeight = Math.Max(320, viewport - LoadingBoxReserve);
        LoadingBox = box;
        _content.Children.Add(box);
    }

    /// <summary>Toolbar and the plan's rows; called from <see cref="Render"/>.</summary>
    private void RenderPlanning(double w)
    {
        // Target items never appear in the planning list; every later pool and count starts from
        // this list.
        var all = _items.FindAll(x => !x.IsTarget);
        var q = _searchBox.Query;
        // The searched pool is kept apart from shown because the category and applies menus need
        // counts before those two filters narrow it.
        var searched = all.FindAll(x => ManifestProtocol.Matches(PlanKind.Planning, x, q));
        var shown = searched
            .FindAll(x => ManifestProtocol.InCategory(x, _category)
                && ManifestProtocol.InApplies(x, _applies));
        // An old approval filter falls back to NOW.
        if (ManifestProtocol.IsOldApprovalFilter(_filter)) _filter = "NOW";

        // The empty state tests all rather than shown, so a search or filter that hides everything
        // falls through to a no-match message instead of this one.
        if (all.Count == 0)
        {
            StateName = "empty";
            _content.Children.Add(Mx.Text("Nothing planned yet", 16, Tok.Heading,
                FontWeight.Bold));
            var onlyLine = MutedLine("Add future work with Add plan, so agents know where the project is going: a module to build, a migration, something to retire.", w);
            onlyLine.Margin = new Thickness(0, 8, 0, 0);
            _content.Children.Add(onlyLine);
            return;
        }

        StateName = "content";
        PlanToolbar(w, all, searched, shown, q);
        _content.Children.Add(Spacer(24));

        // The status filter is applied after category and applies-to, and the blocked toggle
        // narrows the result further.
        var rows = ManifestProtocol.ItemsFor(shown, _filter);
        if (_onlyBlocked) rows = rows.FindAll(z => z.Status == "BLOCKED");
        if (rows.Count == 0)
        {
            var filterIdx = Array.IndexOf(ManifestProtocol.Filters, _filter);
            // Message priority: search text first, then the blocked toggle, then category or
            // applies-to, then the per-filter hint. A filter missing from Filters gives index -1,
            // which yields "Nothing here." or an empty label.
            var emptyText = q.Trim().Length > 0 ? "Nothing matches your search."
                : _onlyBlocked ? "Nothing is blocked."
                : _category.Length > 0 || _applies.Length > 0
                    ? ManifestText.EmptyFiltered(_category, _applies,
                        filterIdx >= 0 ? ManifestText.PlanFilterLabels[filterIdx] : "")
                    : filterIdx >= 0 ? ManifestText.EmptyHints[filterIdx] : "Nothing here.";
            _content.Children.Add(MutedLine(emptyText, w));
            return;
        }
        // Rows are held as closures so that LazyRows builds each control only when its chunk is
        // made.
        var makers = new List<Func<Control>>();
        if (_filter != "ARCHIVE")
        {
            foreach (var it in rows) { var x = it; makers.Add(() => MakeRow(x, w)); }
        }
        else
        {
            // Archive groups start in ArchiveStates order, then any other status is appended in
            // first-seen order. For example, rows with a status outside that list get a group
            // after the listed ones.
            var seen = new List<string>(ManifestProtocol.ArchiveStates);
            foreach (var it in rows) if (!seen.Contains(it.Status)) seen.Add(it.Status);
            var first = true;
            foreach (var st in seen)
            {
                var group = rows.FindAll(z => z.Status == st);
                // A listed archive state with no rows produces no header.
                if (group.Count == 0) continue;
                var cap = Mx.Text(ManifestText.GroupHeaderText(ManifestText.GroupLabel(st), group.Count), 16, Tok.Heading, FontWeight.Bold);
                // Only the first header has no top margin; each later one gets 28 to separate the
                // groups. The header maker returns the same control every time it is called.
                cap.Margin = new Thickness(0, first ? 0 : 28, 0, 4);
                first = false;
                makers.Add(() => cap);
                foreach (var it in group) { var x = it; makers.Add(() => MakeRow(x, w)); }
            }
        }
        AddLazy(makers);
    }

    private void AddLazy(List<Func<Control>> makers)
    {
        _planLazy = new LazyRows(makers, 84);
        // Each time LazyRows reports added rows, Rows is passed to LazyRows.Sort, since MakeRow
        // appends rows in whatever order their makers run.
        _planLazy.Added += () => LazyRows.Sort(Rows);
        _content.Children.Add(_planLazy);
    }

    /// <summary>Builds one row: the click opens it here (plan) or in the rules drawer.</summary>
    private ManifestRow MakeRow(PlanItem it, double w)
    {
        // The copy text uses the plan or the rule format depending on the page, and the third
        // argument is !IsPlan.
        var row = new ManifestRow(it, w, !IsPlan,
            x => IsPlan ? ManifestProtocol.PlanCopyText(x) : ManifestProtocol.RuleCopyText(x),
            IsUnreadItem(it.Id)) { HorizontalAlignment = HorizontalAlignment.Left };
        // A click opens the drawer on the plan page and toggles the rule on the rules page.
        row.Open += r =>
        {
            if (IsPlan) OpenItem(r.Item);
            else ToggleRule(r.Item.Id);
        };
        // Busy is taken from _voting, so a row rebuilt while its vote is still pending keeps
        // showing that state.
        if (row.Thumb is not null)
        {
            row.Thumb.Busy = _voting.Contains(it.Id);
            row.Thumb.Activated += () => ToggleVote(it);
        }
        // Every made row is registered in Rows; EnsureRow finds rows only through this list.
        Rows.Add(row);
        return row;
    }

    /// <summary>The made row for an item, materialising a virtualised chunk if needed.</summary>
    private ManifestRow EnsureRow(string id)
    {
        // Searches the made rows, then makes 40 more past Prefix and searches again. It returns
        // null when there is no lazy list or Prefix has reached Total.
        while (true)
        {
            // The found row is passed to LazyRows.Attach before it is returned.
            foreach (var r in Rows) if (r.Item.Id == id) { LazyRows.Attach(r); return r; }
            if (_planLazy == null || _planLazy.Prefix >= _planLazy.Total) return null;
            _planLazy.EnsureMade(_planLazy.Prefix + 40);
        }
    }

    private void PlanToolbar(double w, List<PlanItem> all, List<PlanItem> searched,
                             List<PlanItem> shown, string q)
    {
        const double gap = 16, searchGap = 24, lineGap = 12;
        var items = new List<Segmented.Item>();
        // Each segment's count comes from shown, so it reflects search, category and applies-to
        // but not the blocked toggle.
        for (var i = 0; i < ManifestProtocol.Filters.Length; i++)
            items.Add(new Segmented.Item
            {
                Key = ManifestProtocol.Filters[i],
                Label = ManifestText.PlanFilterLabels[i],
                Count = ManifestProtocol.ItemsFor(shown, ManifestProtocol.Filters[i])
                    .Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
            });
        var seg = new Segmented { VerticalAlignment = VerticalAlignment.Center };
        seg.SetItems(items, _filter);
        // FitWidth lets the strip lay itself out within w; if it needs more than one row, a
        // dropdown replaces it.
        seg.FitWidth = w;

        Control statusControl;
        double statusW;
        // Exactly one of StateStrip and StateMenu is set, depending on which control is used.
        if (seg.Rows == 1)
        {
            // Focus is captured into _segFocus before PickFilter runs.
            seg.Changed += k => { _segFocus = seg.IsFocused; PickFilter(k); };
            statusControl = seg;
            StateStrip = seg;
            StateMenu = null;
            statusW = seg.StripWidth;
        }
        else
        {
            // The dropdown is marked active whenever the filter differs from the first entry in
            // Filters.
            var btn = new FilterDropdown(ManifestText.StatusMenuText(_filter,
                    ManifestProtocol.Filters, ManifestText.PlanFilterLabels),
                _filter != ManifestProtocol.Filters[0], "Status")
            { MaxWidth = w, VerticalAlignment = VerticalAlignment.Center };
            btn.Menu = () =>
            {
                var opts = new List<FilterDropdown.Option>();
                foreach (var it in items) { var key = it.Key;
                    // The menu options reuse the strip's labels and counts, so both presentations
                    // show the same numbers.
                    opts.Add(new() { Label = it.Label + "  (" + it.Count + ")",
                        Checked = key == _filter, Pick = () => PickFilter(key) }); }
                return opts;
            };
            statusControl = btn;
            StateStrip = null;
            StateMenu = btn;
            // The dropdown's width is its natural text width, capped at w.
            statusW = Math.Min(w, FilterDropdown.NaturalWidthFor(btn.Text));
        }

        // The category pool ignores the category filter but keeps applies-to, so each count shows
        // what picking that category would give. The applies pool mirrors this.
        var catPool = searched.FindAll(x => ManifestProtocol.InApplies(x, _applies));
        CategoryChip = new FilterDropdown(ManifestText.CategoryFilterText(_category), _category.Length > 0,
            "Category filter")
        { Menu = () => CategoryMenu(catPool), MaxWidth = Math.Min(SearchWidth, w) };
        var appPool = searched.FindAll(x => ManifestProtocol.InCategory(x, _category));
        AppliesChip = new FilterDropdown(ManifestText.AppliesFilterText(_applies), _applies.Length > 0, "Applies to filter")
        { Menu = () => AppliesMenu(appPool), MaxWidth = Math.Min(SearchWidth, w) };
        // Each chip reserves the smallest of SearchWidth, w and its natural text width.
        var catW = Math.Min(Math.Min(SearchWidth, w), FilterDropdown.NaturalWidthFor(CategoryChip.Text));
        var appliesW = Math.Min(Math.Min(SearchWidth, w), FilterDropdown.NaturalWidthFor(AppliesChip.Text));

        // The blocked filter shows as a label beside the chips, with its Clear link.
        Control blockedLabel = null;
        double blockedW = 0;
        if (_onlyBlocked)
        {
            var blockedCount = ManifestProtocol.ItemsFor(shown, _filter)
                .FindAll(z => z.Status == "BLOCKED").Count;
            var blockedText = ManifestText.BlockedFilterText(blockedCount);
            var div = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                VerticalAlignment = VerticalAlignment.Center,
            };
            div.Children.Add(MetaLabel.Create(blockedText, "Filter: " + blockedText));
            div.Children.Add(new TextLink("Clear", ClearBlocked));
            blockedLabel = div;
            // Width estimate: label text at size 13 plus 18, the 10 spacing, then the Clear link
            // at size 14 medium weight plus 2.
            blockedW = Mx.TextWidth(blockedText, 13) + 18 + 10
                + Mx.TextWidth("Clear", 14, Tok.MediumWeight) + 2;
        }

        var boxWanted = PlanSearchOffered(all.Count, q);
        if (boxWanted)
        {
            _searchBox.Room = Math.Max(1, w);
            _searchBox.Collapsible = true;
        }
        _searchBox.Margin = new Thickness(0);
        _searchBox.HorizontalAlignment = HorizontalAlignment.Right;
        // Space for the search box is 200 expanded, 40 collapsed, or 0 when the box is not
        // offered.
        var boxW = boxWanted ? (_searchBox.Expanded ? 200 : 40) : 0;

        double ChipsW() => statusW + gap + catW + gap + appliesW
            + (blockedLabel is not null ? gap + blockedW : 0);
        StackPanel MakeChips() => new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = gap,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
        };

        // Three layouts are tried: everything on one line, status alone above the chips, then
        // wrapping chips with the search below. Example: w 1000, status 400, chips 150 each, no
        // blocked label gives 732, plus 24 and 200 is 956, so one line.
        if (ChipsW() + (boxW > 0 ? searchGap + boxW : 0) <= w)
        {
            var one = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            var left = MakeChips();
            left.Children.Add(statusControl);
            left.Children.Add(CategoryChip);
            left.Children.Add(AppliesChip);
            if (blockedLabel is not null) left.Children.Add(blockedLabel);
            one.Children.Add(left);
            if (boxWanted)
            {
                // The search box gets the width left after the chips and gap, passed through
                // SearchFit.
                _searchBox.ExpandedWidth = SearchFit(w - ChipsW() - searchGap);
                Grid.SetColumn(_searchBox, 1);
                one.Children.Add(_searchBox);
            }
            _content.Children.Add(one);
            return;
        }

        // From here on, the status control sits on its own line.
        statusControl.HorizontalAlignment = HorizontalAlignment.Left;
        _content.Children.Add(statusControl);

        var chipRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, lineGap, 0, 0),
        };
        var chips = MakeChips();
        chips.Children.Add(CategoryChip);
        chips.Children.Add(AppliesChip);
        if (blockedLabel is not null) chips.Children.Add(blockedLabel);

        // The second attempt measures the chips without the status control.
        var chipsW2 = catW + gap + appliesW + (blockedLabel is not null ? gap + blockedW : 0);
        if (chipsW2 + (boxW > 0 ? searchGap + boxW : 0) <= w)
        {
            chipRow.Children.Add(chips);
            if (boxWanted)
            {
                _searchBox.ExpandedWidth = SearchFit(w - chipsW2 - searchGap);
                Grid.SetColumn(_searchBox, 1);
                chipRow.Children.Add(_searchBox);
            }
            _content.Children.Add(chipRow);
            return;
        }

        // The chips go to the wrapping line instead: a control has one parent.
        chips.Children.Clear();
        var wrap = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            ItemSpacing = gap,
            LineSpacing = lineGap,
            Margin = new Thickness(0, lineGap, 0, 0),
        };
        wrap.Children.Add(CategoryChip);
        wrap.Children.Add(AppliesChip);
        if (blockedLabel is not null) wrap.Children.Add(blockedLabel);
        _content.Children.Add(wrap);
        if (!boxWanted) return;
        // Below 640 the box takes at least 200, otherwise the full width; wider pages size it with
        // SearchFit(w).
        _searchBox.ExpandedWidth = w < 640 ? Math.Max(200, w) : SearchFit(w);
        _searchBox.Margin = new Thickness(0, lineGap, 0, 0);
        _content.Children.Add(_searchBox);
    }

    /// <summary>Categories present in the items; the live filter's value always stays openable.</summary>
    private List<FilterDropdown.Option> CategoryMenu(List<PlanItem> searched)
    {
        // The current status filter is applied so that the counts match the rows the user would
        // see.
        var slice = ManifestProtocol.ItemsFor(searched, _filter);
        var opts = new List<FilterDropdown.Option>
        {
            new()
            {
                Label = "All categories  (" + slice.Count + ")",
                Checked = _category.Length == 0,
                Pick = () => PickCategory(""),
            },
            new() { Separator = true },
        };
        // A filter value left over from another segment stays openable so the user
        // can see what is being narrowed; counting zero of this slice removes it.
        foreach (var kk in ManifestProtocol.CategoryMenuKeys(searched))
        {
            var k = kk;
            var count = slice.FindAll(x => ManifestProtocol.InCategory(x, k)).Count;
            // Categories with zero rows are dropped, except the one currently selected.
            if (count == 0 && _category != k) continue;
            opts.Add(new()
            {
                Label = ManifestText.CategoryFilterText(k) + "  (" + count + ")",
                Checked = _category == k,
                Pick = () => PickCategory(k),
            });
        }
        // When only the separator follows the All entry, it is removed so the menu does not end
        // with a divider.
        if (opts[^1].Separator) opts.RemoveAt(opts.Count - 1);
        return opts;
    }

    /// <summary>Applies-to values in the plan.</summary>
    private List<FilterDropdown.Option> AppliesMenu(List<PlanItem> searched)
    {
        var slice = ManifestProtocol.ItemsFor(searched, _filter);
        var opts = new List<FilterDropdown.Option>
        {
            new()
            {
                Label = "All environments  (" + slice.Count + ")",
                Checked = _applies.Length == 0,
                Pick = () => PickApplies(""),
            },
            new() { Separator = true },
        };
        // Values come from the fixed PlanAppliesTo list rather than from the items, so the menu
        // order never changes.
        foreach (var kk in ManifestText.PlanAppliesTo)
        {
            var k = kk;
            var count = slice.FindAll(x => ManifestProtocol.InApplies(x, k)).Count;
            if (count == 0 && _applies != k) continue;
            opts.Add(new()
            {
                Label = ManifestText.AppliesFilterText(k) + "  (" + count + ")",
                Checked = _applies == k,
                Pick = () => PickApplies(k),
            });
        }
        if (opts[^1].Separator) opts.RemoveAt(opts.Count - 1);
        return opts;
    }

    /// <summary>Copy-all: every rule as one paste-ready block.</summary>
    private async Task CopyAllRules()
    {
        var text = ManifestProtocol.RulesCopyText(_items, _project);
        // LastCopied is set before the copy attempt, so it holds the text even when the clipboard
        // write fails.
        Mx.LastCopied = text;
        // When the copy fails and a clipboard exists, the busy message is shown and the page
        // re-renders without showing Copied.
        if (!await Mx.CopyAsync(this, text))
        {
            var top = TopLevel.GetTopLevel(this);
            if (top?.Clipboard != null)
            {
                SetStatus("The rules could not be copied: the clipboard is busy. Try again.", Tone.Danger);
                Render();
                return;
            }
        }
        if (CopyRulesLink != null)
        {
            // A local reference is kept so the timer restores this same link even if CopyRulesLink
            // is later replaced.
            var l = CopyRulesLink;
            l.Text = "Copied";
            // After 1.5 seconds the link text returns to "Copy rules".
            Avalonia.Threading.DispatcherTimer.RunOnce(
                () => l.Text = "Copy rules",
                TimeSpan.FromMilliseconds(1500),
                default);
        }
    }

    // -------------------------------- item drawer (plan only) --------------------------------

    private void PlaceDrawer() =>
        _drawer.Width = ManifestDrawer.WidthFor(_pageLayer.Bounds.Width > 0 ? _pageLayer.Bounds.Width : PageWidth);

    /// <summary>
    /// Opens an item's detail drawer (on the rules page, selects the rule instead)
    /// and marks the item read. Public so tests can drive the drawer directly.
    /// </summary>
    public void OpenItem(PlanItem it)
    {
        // A null item is ignored.
        if (it is null) return;
        if (!IsPlan) { SelectRuleFromOutside(it); return; }
        // The other drawer modes are cleared so that closing the item later does not reveal a
        // suggestions view.
        _sugOpen = false;
        _dismissedOpen = false;
        _retiredOpen = false;
        _openItemId = it.Id;
        RenderDrawer();
        if (_unread != null)
        {
            try
            {
                // MarkRead returns true when something changed, and only then are the unread
                // markers refreshed. Any exception is swallowed after the drawer has already
                // opened.
                if (_unread.MarkRead(_project, _kind, it.Id)) RefreshUnread();
            }
            catch
            {
            }
        }
    }

    /// <summary>Opens or closes a rule's detail (the rule card's toggle).</summary>
    public void ToggleRule(string id)
    {
        if (string.IsNullOrEmpty(id)) return;
        var it = _items.Find(x => x.Id == id);
        if (it is not null) OpenItem(it);
    }

    /// <summary>Opens or closes the suggestions drawer.</summary>
    public void ToggleSuggestions()
    {
        _openItemId = null;
        _dismissedOpen = false;
        _retiredOpen = false;
        // Stays open or reopens unless the flag was set and the drawer is actually open. A drawer
        // closed some other way therefore reopens on the next toggle instead of staying shut.
        _sugOpen = !_sugOpen || !_drawer.IsOpen;
        if (!_sugOpen) { _drawer.Close(); return; }
        RenderDrawer();
    }

    /// <summary>Test seam: whether the suggestions drawer is open.</summary>
    public bool SuggestionsOpen => _sugOpen && _drawer.IsOpen;

    private void RenderDrawer()
    {
        PlanItem it = null;
        if (_openItemId != null)
        {
            it = _items.Find(x => x.Id == _openItemId);
            // The id is dropped only once loading has finished; before that the item may still
            // arrive, so the id is kept while the drawer closes.
            if (it == null && _loaded) _openItemId = null;   // it vanished from the plan
        }

        // With no mode active and no item found, the drawer closes.
        if (!_sugOpen && !_retiredOpen && it == null)
        {
            _drawer.Close();
            return;
        }
        // The width is recomputed on each render from the page layer's width, or from PageWidth
        // before the first layout.
        PlaceDrawer();

        // Priority order: the plan item, then removed rules, then dismissed suggestions, with
        // suggestions as the fallback.
        if (it != null && IsPlan)
        {
            _drawer.SetMenu(null);
            _drawer.Open("Plan", cw => PlanDetail(it, cw),
                () => ManifestProtocol.PlanCopyText(it), "Copy plan", "plan:" + it.Id);
            return;
        }
        if (_retiredOpen)
        {
            _drawer.SetMenu(null);
            _drawer.Open("Removed rules", cw => RetiredList(cw), null, null, "retired");
            return;
        }
        if (_dismissedOpen)
        {
            _drawer.SetMenu(DismissedMenu());
            _drawer.Open("Dismissed suggestions", cw => DismissedList(cw), null, null, "dismissed");
            return;
        }
        // This branch is reached only when _sugOpen is set and no other mode applies.
        _drawer.SetMenu(SuggestionsMenu());
        _drawer.Open("Suggestions", cw => SuggestionsList(cw), null, null, "suggestions");
    }

    /// <summary>
    /// The drawer's ⋯ for the suggestions level: refresh the suggestions, or open
    /// the dismissed ones.
    /// </summary>
    private MenuButton SuggestionsMenu() => new("Suggestions menu")
    {
        Menu = () => new List<FilterDropdown.Option>
        {
            new() { Label = "Refresh suggestions",
                Pick = () => LoadSuggestions(true) },
            new() { Label = ManifestText.DismissedMenuText(DismissedMenuCount),
                Pick = OpenDismissed },
        },
    };

    /// <summary>
    /// Same surface as the suggestions level, other content: back to
    /// suggestions, refresh the dismissed slice.
    /// </summary>
    private MenuButton DismissedMenu() => new("Dismissed suggestions menu")
    {
        Menu = () => new List<FilterDropdown.Option>
        {
            new() { Label = "Back to suggestions",
                Pick = BackToSuggestions },
            new() { Label = "Refresh",
                Pick = () => FetchDismissed() },
        },
    };

    /// <summary>The drawer menu's dismissed count; zero when the suggestions are not loaded.</summary>
    public int DismissedMenuCount =>
        _sugs is { Ok: true } ? _sugs.DismissedCount : 0;

    private static Control Section(string caption, string text)
    {
        var t = (text ?? "").Trim();
        // Null or blank text yields null, so callers can skip the section.
        if (t.Length == 0) return null;
        var col = new StackPanel { Margin = new Thickness(0, 0, 0, 16) };
        col.Children.Add(Mx.Caption(caption));
        var body = Mx.Selectable(t, 14, Tok.Text);
        body.Margin = new Thickness(0, 4, 0, 0);
        // The caption doubles as the body's automation name.
        AutomationProperties.SetName(body, caption);
        col.Children.Add(body);
        return col;
    }

    private Control EditRemove(PlanItem it, string what)
    {
        var row = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            ItemSpacing = 24,
            LineSpacing = 10,
        };
        var edit = new TextLink("Edit", () => Edit(it));
        // Automation names combine the action with the what argument, so both links can be told
        // apart.
        AutomationProperties.SetName(edit, "Edit " + what);
        var remove = new TextLink("Remove", () => Remove(it), true);
        AutomationProperties.SetName(remove, "Remove " + what);
        row.Children.Add(edit);
        row.Children.Add(remove);
        return row;
    }

    /// <summary>
    /// BLOCKED maps to the warning tone, in-progress statuses to primary, and everything else to
    /// muted.
    /// </summary>
    private static Color StatusTone(string s) =>
        s == "BLOCKED" ? Tok.Warning : ManifestText.PlanInProgress(s) ? Tok.Primary : Tok.Muted;
}
