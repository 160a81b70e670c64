/*
 * Builds the context area of the manifest screen and keeps its selection and memory-selection bar
 * in step. RenderContext rebuilds the content panel from scratch on every call, producing one of
 * three layouts: the chronicle tab, an empty-state message, or a toolbar over a list/detail grid
 * whose rows are made lazily. The selected key in _ctxSel is shared by SelectEntry, MoveSelection
 * and SelectRuleFromOutside. SelectEntry only flags the existing rows and redraws the detail pane,
 * without a full render. The bulk bar and the row checkboxes both read the selection held by _mem,
 * and _syncingBoxes stops programmatic checkbox updates from feeding back into that selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalsaTra.App.Controls;
using GalsaTra.App.Theme;
using static GalsaTra.App.Theme.Tokens;

namespace GalsaTra.App.Areas.Manifest;

// "contexto": lo que el proyecto debe saber. Reglas escritas por la gente, memorias de los agentes y
// memorias de las otras máquinas (nube), con su lista filtrable y su detalle.
internal sealed partial class ManifestView : Grid
{
    // === Render ===

    // El detalle va en su propio marco a la derecha (o debajo, en angosto) y se redibuja aparte
    // cuando cambia la selección.
    private void RenderContext(double w)
    {
        // Every reference rebuilt below is cleared first, so nothing from the previous render
        // stays reachable. A link or pane that stays null tells outside code that it does not
        // exist in this layout.
        ContextRows.Clear();
        _rowBoxes.Clear();
        ContextLeft = ContextRight = null; ContextDetail = null;
        ClearFiltersLink = null; HiddenToggleLink = null; ContextTabs = null;

        // Con la crónica disponible, contexto y reglas se cambian con tabs.
        if (_chron != null)
        {
            // The project is pushed to the chronicle on every render, before its Available flag is
            // read.
            _chron.SetProject(_project);
            if (_chron.Parent is Panel cp) cp.Children.Remove(_chron);    // movida a _content al final; no puede tener dos padres
            if (_chron.Available)
            {
                // Nombre accesible del grupo: indica qué región lee.
                var ctabs = new Segmented { Margin = new Thickness(0, 0, 0, 20) };
                AutomationProperties.SetName(ctabs, "Context view");
                // _ctxTab picks which segment starts selected; PickContextTab handles later
                // changes.
                ctabs.SetItems([new Segmented.Item { Key = TabContext, Label = "Project Context" }, new Segmented.Item { Key = TabRules, Label = "Rules and memories" }], _ctxTab);
                ctabs.Changed += PickContextTab;
                ContextTabs = ctabs; _content.Children.Add(ctabs);
                if (_ctxTab == TabContext)
                {
                    StateName = "chronicle";
                    // The scroll viewer's height is used here, with 640 as a fallback before
                    // layout has given it one. For example, a height of 900 gives Place a value of
                    // max(SearchWidthNarrow, 900 - SearchWidth).
                    var chronW = _scroll.Bounds.Height > 0 ? _scroll.Bounds.Height : 640;
                    _chron.Place(PageWidth, Math.Max(SearchWidthNarrow, chronW - SearchWidth));
                    _chron.Width = w; _chron.HorizontalAlignment = HorizontalAlignment.Left;
                    _content.Children.Add(_chron);
                    // The chronicle replaces the whole list and detail layout, so neither the
                    // toolbar nor the bottom links are added in this case.
                    return;
                }
                // rules cae al tratamiento de siempre, debajo del mismo segmented
            }
        }

        if (_mem != null) _mem.SetProject(_project);
        // Cargando: la lista de memorias no llegó (o se relee) y todavía no hay entradas que mostrar.
        bool memLoading;
        // Loading only applies while there are no entries to show. If a list arrived with Ok
        // false, memLoading stays false, so the error and its retry link show instead of the
        // loading line.
        if (_mem != null && (_mem.List == null || _mem.Loading) && _mem.Entries.Count == 0)
            memLoading = _mem.List == null || _mem.List.Ok;
        else memLoading = false;

        if (_cloud != null)
        {
            _cloud.SetProject(_project);
            // Fetch al abrir con el filtro de la pantalla; si ya se pidió otra consulta, espera el debounce.
            if (_cloud.NeedsList(CloudQuery, CloudKind))
            {
                // The first request for this project fetches at once. Later query changes only
                // restart the timer, so several quick edits collapse into one fetch after the
                // delay. Whenever _cloud exists, _cloudTimer is expected to be non-null here.
                if (_cloud.AskedQuery == null) _cloud.Fetch(CloudQuery, CloudKind);
                else { _cloudTimer!.Stop(); _cloudTimer.Start(); }
            }
        }
        // Cloud entries join the list only while the cloud source is visible and the type filter
        // is empty or names a cloud type.
        var cloudShown = _cloud != null && _cloud.Visible && (_ctxType.Length == 0 || ContextModel.IsCloudType(_ctxType));
        // _ctxAll is the unfiltered union of rules, memories and, if shown, cloud entries; passing
        // null leaves the cloud out.
        _ctxAll = ContextModel.Build(_items, _mem?.List, cloudShown ? _cloud!.Entries : null);

        var q = _searchBox.Query;
        // Calling Stop before Start resets the delay, so a new memory search runs only once typing
        // pauses.
        if (_mem != null && _mem.NeedsSearch(q)) { _memTimer!.Stop(); _memTimer.Start(); }   // esperar a que termine de escribir
        // _ctxShown is the filtered list that the counter, the rows, the selection and keyboard
        // moves all index into.
        _ctxShown = ContextFilter(_ctxAgent);
        // The bare empty state needs all of these: no entries, no filters, no query, no memory
        // load in progress, and no failed memory list. A failed list falls through to the full
        // layout so its error and retry link are visible.
        if (_ctxAll.Count == 0 && !ContextFiltered && q.Trim().Length == 0 && !memLoading
            && (_mem == null || _mem.List == null || _mem.List.Ok))
        {
            StateName = "empty";
            var emptyText = MutedLine("Nothing in the context yet. Add a rule: agents follow it before every change, in every environment. What the agents learn appears here when they finish a session on this project.", w);
            AutomationProperties.SetName(emptyText, ManifestText.ContextHeading);
            _content.Children.Add(emptyText);
            BottomLinks(w, 16);
            return;
        }

        StateName = "content";
        ContextToolbar(w);
        _content.Children.Add(Spacer(20));

        // The current selection is kept if it is still among the shown entries. Otherwise it falls
        // back to the first shown entry, or to null when nothing is shown.
        if (_ctxSel == null || _ctxShown.Find(e => e.Key == _ctxSel) == null)
            _ctxSel = _ctxShown.Count > 0 ? _ctxShown[0].Key : null;

        // Angosto: el detalle sale de la grilla y queda abajo, con una línea encima.
        var narrow = PageWidth < ContextNarrowBelow; ContextNarrow = narrow;
        var topW = _scroll.Bounds.Height > 0 ? _scroll.Bounds.Height : 640;
        // In wide mode, both columns are capped at the viewport height minus 60, but never below
        // SearchWidthNarrow; for example, a height of 800 gives 740. In narrow mode, the cap is
        // SearchWidthNarrow.
        var colMax = narrow ? SearchWidthNarrow : Math.Max(SearchWidthNarrow, topW - 60);
        var left = new StackPanel { Tag = "context-list" };
        // El contador es del conjunto FILTRADO frente al total.
        var count = Mx.Text(ContextModel.EntriesCaption(_ctxShown.Count, _ctxAll.Count), 13, Muted, Tokens.MediumWeight);
        count.Margin = new Thickness(0, 0, 0, 8); left.Children.Add(count);
        // La barra de selección solo aparece si hay memorias entre las mostradas.
        var memories = _ctxShown.Where(e => e.IsMemory).ToList();
        // _ctxBarHost is reused across renders, and an Avalonia control can have only one parent,
        // so it is detached from the old list first.
        if (_ctxBarHost.Parent is Panel old) old.Children.Remove(_ctxBarHost);
        if (memories.Count > 0) { left.Children.Add(_ctxBarHost); DrawContextBar(); }
        else _ctxBarHost.Child = null;

        var cards = new StackPanel { Spacing = 2 };
        // This flag is captured now, so the Added handler redraws the bar only when memories were
        // shown at render time.
        var reserve = memories.Count > 0;
        CloudSection = null; CloudEmptyText = null;

        var now = ContextNow();
        bool cloudHeaderAdded = false;
        var makers = new List<Func<Control>>();
        // Rows are collected as factories so LazyRows can build them on demand. ce is a
        // per-iteration copy captured by each closure.
        foreach (var e in _ctxShown)
        {
            var ce = e;
            // A single cloud caption takes its own factory slot right before the first cloud
            // entry. Factory positions can therefore run one ahead of _ctxShown indexes.
            if (ce.IsCloud && !cloudHeaderAdded) { cloudHeaderAdded = true; makers.Add(() => CloudCaption()); }
            makers.Add(() => BuildContextRow(ce, now));
        }
        _ctxLazy = new LazyRows(makers, 58) { Spacing = 2 };
        _ctxLazy.Added += () => { if (reserve) DrawContextBar(); };
        { var si = _ctxShown.FindIndex(e => e.Key == _ctxSel); if (si >= 0) _ctxLazy.EnsureMade(si + 2); }
        cards.Children.Add(_ctxLazy);

        // Nube sin entradas visibles: cargando, error o vacía.
        if (cloudShown && !cloudHeaderAdded)
        {
            string? cloudMsg = null;
            if (_cloud!.Loading && _cloud.List == null) cloudMsg = "Reading the memories from the PCs...";
            else if (_cloud.List != null && !_cloud.List.Ok) cloudMsg = _cloud.List.Error;
            else if (_cloud.List != null && (_cloud.List.NotConfigured || _cloud.List.Entries.Count == 0) && CloudQuery.Length == 0 && _ctxAgent.Length == 0 && _ctxPeriod == 0)
                cloudMsg = "No memories from the computers yet";
            if (cloudMsg != null)
            {
                cards.Children.Add(CloudCaption());
                CloudEmptyText = Mx.Text(cloudMsg, 14, Muted, FontWeight.Normal, wrap: true);
                CloudEmptyText.Margin = new Thickness(10, 2, 0, 0); CloudEmptyText.Tag = "context-cloud-empty";
                // This relies on CloudCaption having assigned CloudSection, which was reset to
                // null above.
                CloudSection!.Children.Add(CloudEmptyText);
            }
        }

        // A memory search is still pending for this query, and the type filter allows memories. In
        // that case the "nothing matches" text is held back, because results may still arrive.
        var memEditing = _mem != null && _mem.SearchPending(q) && (_ctxType.Length == 0 || _ctxType == "memory");
        if (_ctxShown.Count == 0 && !memEditing && (_mem == null || _mem.SearchError.Length == 0))
        {
            var none = Mx.Text(q.Trim().Length > 0 || ContextFiltered ? "Nothing matches your search or filters." : "Nothing in the context yet. Add a rule: agents follow it before every change, in every environment. What the agents learn appears here when they finish a session on this project.", 14, Muted, FontWeight.Normal, wrap: true);
            none.Margin = new Thickness(0, 4, 0, 0); cards.Children.Add(none);
            if (q.Trim().Length > 0 || ContextFiltered)
            {
                ClearFiltersLink = new TextLink("Clear filters", () => ClearContextFilters()) { HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };
                cards.Children.Add(ClearFiltersLink);
            }
        }
        // The pending-search message and the search error with its retry link are mutually
        // exclusive; the error shows only while a query is typed.
        if (memEditing)
        {
            var searchingText = Mx.Text("Searching the agents' memory...", 14, Muted, FontWeight.Normal, wrap: true);
            searchingText.Margin = new Thickness(0, 10, 0, 0); searchingText.Tag = "context-memory-searching"; cards.Children.Add(searchingText);
        }
        else if (_mem != null && q.Trim().Length > 0 && _mem.SearchError.Length > 0)
        {
            var advisory = Mx.Text(_mem.SearchError, 14, Text, FontWeight.Normal, wrap: true);
            advisory.Margin = new Thickness(0, 10, 0, 0); advisory.Tag = "context-memory-search-error"; cards.Children.Add(advisory);
            cards.Children.Add(new TextLink("Try again", () => _mem.Search(q)) { HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) });
        }
        if (memLoading)
        {
            var loadingText = Mx.Text("Reading the agents' memory...", 14, Muted, FontWeight.Normal, wrap: true);
            loadingText.Margin = new Thickness(0, 10, 0, 0); loadingText.Tag = "context-memory-loading"; cards.Children.Add(loadingText);
        }
        else if (_mem != null && _mem.List != null)
        {
            // A stale-data error takes precedence over the list's own error. Either one gets a
            // retry link that reloads the memory list.
            if (!_mem.List.Ok || _mem.StaleError.Length > 0)
            {
                var memLoadError = Mx.Text(_mem.StaleError.Length > 0 ? _mem.StaleError : _mem.List.Error, 14, Text, FontWeight.Normal, wrap: true);
                memLoadError.Margin = new Thickness(0, 10, 0, 0); memLoadError.Tag = "context-memory-error"; cards.Children.Add(memLoadError);
                cards.Children.Add(new TextLink("Try again", () => _mem.Reload()) { HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) });
            }
        }

        var left2 = new ScrollViewer { Content = cards, MaxHeight = colMax, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        _leftScroll = left2;                                                       // guardarlo para restaurar el scroll al re-renderizar
        // The offset is recorded on every scroll so the next render can restore it.
        left2.ScrollChanged += (_, __) => _leftOffsetY = left2.Offset.Y;
        left.Children.Add(left2);
        // keepY is captured before the new viewer can report its own offset. The restore is posted
        // at Loaded priority because a freshly built viewer has no content extent to scroll yet.
        double keepY = _leftOffsetY; if (keepY > 0) Dispatcher.UIThread.Post(() => _leftScroll?.Offset = new Vector(0, keepY), DispatcherPriority.Loaded);

        _detailHost = new Border { Tag = "context-detail-host" };
        // In narrow mode the detail sits below the list, and the outer page scrolls instead, so it
        // gets no height cap.
        var deScroll = new ScrollViewer { Content = _detailHost, MaxHeight = narrow ? double.PositiveInfinity : colMax,
                                          HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        // This must run after _detailHost is assigned, because the detail is drawn into that host.
        RenderContextDetail();
        var grid = new Grid { Tag = "context-columns" };
        if (narrow)
        {
            // Filas: la lista arriba, el detalle debajo.
            grid.RowDefinitions = new RowDefinitions("Auto,Auto");
            ContextLeft = new Border { Child = left, Padding = new Thickness(0, 0, 0, 16), Tag = "context-left" };
            ContextRight = new Border { Child = deScroll, Padding = new Thickness(0, 16, 0, 0), BorderBrush = Mx.B(BorderLight), BorderThickness = new Thickness(0, 1, 0, 0), Tag = "context-right" };
            Grid.SetRow(ContextRight, 1); grid.Children.Add(ContextLeft); grid.Children.Add(ContextRight);
        }
        else
        {
            // In wide mode the list takes two fifths of the width and the detail three fifths.
            grid.ColumnDefinitions = new ColumnDefinitions("2*,3*");
            ContextLeft = new Border { Child = left, Padding = new Thickness(0, 0, 20, 0), Tag = "context-left" };
            ContextRight = new Border { Child = deScroll, Padding = new Thickness(24, 0, 0, 0), BorderBrush = Mx.B(BorderLight), BorderThickness = new Thickness(1, 0, 0, 0), Tag = "context-right" };
            Grid.SetColumn(ContextRight, 1); grid.Children.Add(ContextLeft); grid.Children.Add(ContextRight);
        }
        _content.Children.Add(grid);
        BottomLinks(w, 20);
    }

    /// <summary>
    /// The panel is added only when it has at least one link. The removed-rules link needs a
    /// positive count, and the hidden toggle needs a memory list that loaded with Ok.
    /// </summary>
    private void BottomLinks(double w, double top)
    {
        var bottom = new WrapPanel { Orientation = Orientation.Horizontal, ItemSpacing = 24, LineSpacing = 8, Margin = new Thickness(0, top, 0, 0), Tag = "context-bottom" };
        if (_retiredTotal > 0)
        {
            RetiredLink = new TextLink(ManifestText.RetiredLinkText(_retiredTotal), OpenRetired);
            AutomationProperties.SetName(RetiredLink, "Removed rules");
            bottom.Children.Add(RetiredLink);
        }
        if (_mem != null && _mem.List != null && _mem.List.Ok)
        {
            HiddenToggleLink = new TextLink(_mem.WithHidden ? "Hide the hidden entries" : "Show hidden entries", () => _mem!.ToggleHidden());
            bottom.Children.Add(HiddenToggleLink);
        }
        if (bottom.Children.Count > 0) _content.Children.Add(bottom);
    }

    /// <summary>
    /// Deja abierto el detalle de una entrada, por la clave de ContextModel. byUser: lo pidió el
    /// usuario; entonces vuelve a las reglas y marca la entrada como leída.
    /// </summary>
    public void SelectEntry(string key, bool byUser)
    {
        // An empty key is ignored, so the current selection and detail are left as they are.
        if (string.IsNullOrEmpty(key)) return;
        if (byUser) _ctxTab = TabRules;   // pedido puntual: vuelve a las Rules aunque estuviera en la crónica
        // Any in-progress edit is dropped only when the key actually changes, so selecting the
        // same entry again keeps it open.
        if (key != _ctxSel) { _ctxSel = key; _memEditing = null; }    // otra entrada: se cierra la edición
        // Only rows the lazy list has already made are flagged. Rows built later check the
        // selection themselves through _ctxSel.
        foreach (var it in ContextRows) it.Selected = it.Entry.Key == key;
        RenderContextDetail();

        // Abrir una entrada de la nube la marca como leída.
        var entry = SelectedEntry;
        // Only selections made by the user mark cloud entries as read; programmatic selection
        // leaves the read state alone.
        if (byUser && entry != null && entry.IsCloud && _cloud != null) _cloud.Read(entry.Cloud!.Id);
        // Regla local: el badge "unread" se apaga al abrirla. Best-effort: si falla, queda como está.
        if (byUser && entry != null && entry.IsRule && _unread != null)
        {
            // RefreshUnread runs only when MarkRead reports a change. Any exception is swallowed
            // so the detail stays open.
            try { if (_unread.MarkRead(_project, _kind, entry.Rule!.Id)) RefreshUnread(); }
            catch { /* best-effort: no bloquear la vista */ }
        }
    }

    /// <summary>Pasa a la entrada contigua con el teclado.</summary>
    /// <remarks>
    /// La fila de destino puede no existir todavía en la lista perezosa: se crea antes de seleccionarla
    /// y enfocarla.
    /// </remarks>
    private void MoveSelection(ContextRow from, int step)
    {
        var targetIdx = _ctxShown.FindIndex(x => x.Key == from.Entry.Key) + step;
        // Moving before the first or past the last shown entry does nothing.
        if (targetIdx < 0 || targetIdx >= _ctxShown.Count) return;
        var targetKey = _ctxShown[targetIdx].Key;

        // Asegurar la fila del paso y, si aún no está, la que sigue.
        var fromIdx = LazyRows.IndexOf(from) + step;
        _ctxLazy?.EnsureRow(fromIdx);
        if (!ContextRows.Any(r => r.Entry.Key == targetKey)) _ctxLazy?.EnsureRow(fromIdx + step);

        var target = ContextRows.FirstOrDefault(r => r.Entry.Key == targetKey);
        // If the row could not be produced, selection stays where it was.
        if (target == null) return;
        LazyRows.Attach(target);
        SelectEntry(target.Entry.Key, true);
        // Focus or scroll failures are ignored; the selection has already moved.
        try { target.Card.Focus(NavigationMethod.Directional); target.BringIntoView(); } catch { }
    }

    /// <summary>
    /// Abre una regla pedida desde fuera de la lista. Si la búsqueda o los filtros la esconden, se
    /// limpian para que aparezca.
    /// </summary>
    private void SelectRuleFromOutside(PlanItem it)
    {
        // The key has to match the form ContextModel gives to rules, or the lookups below never
        // find it.
        var key = "rule:" + it.Id;
        _ctxTab = TabRules;
        if (!_ctxShown.Any(e => e.Key == key))
        {
            // Filters are cleared only when the rule is hidden and some query or filter is active;
            // agent, type, period and query are all cleared together.
            if (_searchBox.Query.Length > 0 || ContextFiltered)
            {
                _ctxAgent = ""; _ctxType = ""; _ctxPeriod = 0;
                if (_searchBox.Query.Length > 0) _searchBox.Query = "";
            }
        }
        _ctxSel = key; _memEditing = null;
        // A full render rebuilds _ctxShown with the cleared filters before the row and index
        // lookups that follow.
        Render();
        SelectEntry(key, true);
        var idx = _ctxShown.FindIndex(e => e.Key == key);
        if (idx >= 0) _ctxLazy?.EnsureMade(idx + 2);
        var row = ContextRows.FirstOrDefault(r => r.Entry.Key == key);
        LazyRows.Attach(row);
        if (row != null)
            Dispatcher.UIThread.Post(() => { try { row.BringIntoView(); } catch { } }, DispatcherPriority.Loaded);
    }

    /// <summary>La barra de selección de memorias: seleccionar todas, ocultar, restaurar y limpiar.</summary>
    private void DrawContextBar()
    {
        // Links from the previous bar are dropped so outside code never reaches controls that are
        // no longer shown.
        SelectAllBox = null; HideSelectedLink = null; RestoreSelectedLink = null; ClearSelectionLink = null;
        if (_mem == null || !_mem.CanCorrect) { _ctxBarHost.Child = null; return; }

        // The names are fixed at draw time, so "select all" covers only the memories currently
        // shown.
        var names = _ctxShown.Where(e => e.IsMemory).Select(e => e.Memory!.Name).ToList();
        var bar = new WrapPanel { Orientation = Orientation.Horizontal, ItemSpacing = 20, LineSpacing = 8, Margin = new Thickness(0, 0, 0, 8) };
        var total = names.Count;
        var picked = names.Count(x => _mem.IsSelected(x));
        // All counts as selected only when at least one memory is shown; an empty list never shows
        // a checked box.
        var all = total > 0 && picked == total;
        SelectAllBox = new PickBox(all ? "All " + total + " selected" : "Select all (" + total + ")", all, null) { VerticalAlignment = VerticalAlignment.Center };
        var sa = SelectAllBox;
        sa.CheckedChanged += () =>
        {
            // SyncRowBoxes sets IsChecked programmatically, and that must not re-run the selection
            // logic.
            if (_syncingBoxes) return;
            if (sa.IsChecked) _mem!.SelectOnly(names); else _mem!.ClearSelection();
            SyncRowBoxes();
            DrawContextBar();
        };
        bar.Children.Add(sa);

        // While a bulk action runs, only the progress text is shown, with singular "entry" when
        // exactly one is picked.
        if (_mem.BulkBusy)
            bar.Children.Add(VCenter(Mx.Text("Working on " + picked + " entr" + (picked == 1 ? "y" : "ies") + "...", 14, Muted, FontWeight.Normal, wrap: true)));
        else if (_mem.Selected.Count > 0)
        {
            // When everything is selected the checkbox label already says so, so the separate
            // count is skipped.
            if (!all) bar.Children.Add(VCenter(Mx.Text(_mem.Selected.Count + " selected", 14, Text, FontWeight.Normal, wrap: true)));
            // Hide and restore counts are separate, because a selection can mix visible and hidden
            // memories; each link appears only for a positive count.
            var toHide = _mem.SelectedFor("hide").Count;
            var toRestore = _mem.SelectedFor("restore").Count;
            if (toHide > 0)
            {
                HideSelectedLink = new TextLink("Hide " + toHide + " selected", () => _mem!.HideSelected(), true);
                bar.Children.Add(HideSelectedLink);
            }
            if (toRestore > 0)
            {
                RestoreSelectedLink = new TextLink("Restore " + toRestore + " selected", () => _mem!.RestoreSelected());
                bar.Children.Add(RestoreSelectedLink);
            }
            ClearSelectionLink = new TextLink("Clear selection", () => { _mem!.ClearSelection(); SyncRowBoxes(); DrawContextBar(); });
            bar.Children.Add(ClearSelectionLink);
        }
        _ctxBarHost.Child = bar;
    }

    private static Control VCenter(TextBlock t)
    {
        t.VerticalAlignment = VerticalAlignment.Center;
        return t;
    }

    /// <summary>Pone las casillas de las filas al día con la selección, sin que disparen sus cambios.</summary>
    private void SyncRowBoxes()
    {
        // The flag is reset in finally, so a failure while updating cannot leave the checkbox
        // handlers disabled.
        _syncingBoxes = true;
        try
        {
            foreach (var box in _rowBoxes) box.Value.IsChecked = _mem!.IsSelected(box.Key);
        }
        finally { _syncingBoxes = false; }
    }
}
