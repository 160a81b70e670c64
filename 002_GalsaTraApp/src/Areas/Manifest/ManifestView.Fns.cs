/*
 * Builds the Avalonia panels for two lists, removed rules and dismissed suggestions, and carries
 * the page's plan actions: voting, removing and editing. The list builders read state held in
 * private fields such as _retired, _disItems, _disError and _disConfirmId. They rebuild their
 * panels from scratch on every call and refill public row lists that other code can inspect. The
 * vote and write actions capture _gen and _project before awaiting the service, then drop the
 * result through Stale if either changed in the meantime. The plan editor hands closures over its
 * live fields to ShowEditor, and those closures build, check and validate the request body.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using GalsaTra.App.Controls;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Manifest;

internal sealed partial class ManifestView
{
    /// <summary>
    /// Picks exactly one of four states in a fixed order: loading, error, empty, then the row list.
    /// The width is clamped to at least 120, so a w of 80 lays out at 120.
    /// </summary>
    Control RetiredList(double w)
    {
        w = Math.Max(120, w);
        var panel = new StackPanel { Width = w };
        var intro = Mx.Text(
            "These rules no longer apply: agents do not follow them. They are listed so that nobody thinks they vanished, with who removed each one, when and why. The agents can read this list too. To bring a rule back, add it again.",
            14, Tokens.Muted, FontWeight.Normal, 8);
        intro.Margin = new Thickness(0, 0, 0, 8);
        panel.Children.Add(intro);

        // _retired is read once here, so every check and row below uses the same result object.
        var list = _retired;
        // A null result counts as loading, so below this point list is always non-null.
        if (_retLoading || list == null)
        {
            var loading = SectionLoading.Create("Loading removed rules...", "state:loading");
            loading.Margin = new Thickness(0, 10, 0, 0);
            panel.Children.Add(loading);
            return panel;
        }
        // An empty Error falls back to a generic connection message. OldServer results use the
        // warning tone and get no retry link.
        if (!list.Ok)
        {
            var err = AlertBox.Create(list.Error.Length > 0 ? list.Error : "GalsaTra could not reach the server. Check the connection and try again.",
                list.OldServer ? Tone.Warning : Tone.Danger);
            err.Margin = new Thickness(0, 4, 0, 4);
            AutomationProperties.SetName(err, "Error");
            panel.Children.Add(err);
            if (!list.OldServer)
                panel.Children.Add(new TextLink("Try again", () => FetchRetired())
                { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) });
            return panel;
        }
        if (list.Items.Count == 0)
        {
            var empty = Mx.Text("No rule of this project was ever removed.", 14, Tokens.Text, FontWeight.Normal, 2);
            empty.Margin = new Thickness(0, 8, 0, 0);
            panel.Children.Add(empty);
            return panel;
        }

        // The list is cleared only here, after the loading, error and empty exits, so those exits
        // leave it holding whatever an earlier build put in it.
        RetiredRows.Clear();
        for (int i = 0; i < list.Items.Count; i++)
        {
            // Separators go only between rows, so n rows get n-1 borders.
            if (i > 0)
                panel.Children.Add(new Border { Height = 1, Background = Mx.B(Tokens.Border) });
            var row = RetiredRow(list.Items[i], w);
            RetiredRows.Add(row);
            panel.Children.Add(row);
        }
        // More means the server sent only a subset. With 50 items and a Total of 120, the note
        // reads "Only the 50 most recently removed rules of 120".
        if (list.More)
        {
            var more = Mx.Text(
                "Only the " + list.Items.Count + " most recently removed rules of " + list.Total +
                " are shown here; the agents read them all (get_environment with retired:true).",
                13, Tokens.Muted, FontWeight.Normal, 3);
            more.Margin = new Thickness(0, 12, 0, 0);
            panel.Children.Add(more);
        }
        return panel;
    }

    public List<StackPanel> RetiredRows { get; } = new();

    /// <summary>
    /// The row's Tag holds the rule Id, so a row in RetiredRows can be matched back to its rule.
    /// </summary>
    StackPanel RetiredRow(RetiredRule it, double w)
    {
        var row = new StackPanel { Margin = new Thickness(0, 14, 0, 14), Tag = it.Id, Spacing = 2 };
        AutomationProperties.SetName(row, "Removed rule: " + it.Title);

        var title = Mx.Text(it.Title, 14, Tokens.Heading, Tokens.MediumWeight, 3);
        AutomationProperties.SetName(title, "Title");
        row.Children.Add(title);
        var by = Mx.Text(ManifestText.RetiredByLine(it), 13, Tokens.Muted, FontWeight.Normal, 2);
        AutomationProperties.SetName(by, "Removed");
        row.Children.Add(by);
        var why = ManifestText.RetiredWhyLine(it);
        // The why line is left out entirely when ManifestText returns an empty string.
        if (why.Length > 0)
        {
            var w2 = Mx.Text(why, 13, Tokens.Text, FontWeight.Normal, 4);
            w2.Margin = new Thickness(0, 4, 0, 0);
            AutomationProperties.SetName(w2, "Why");
            row.Children.Add(w2);
        }
        if (it.Text.Length > 0)
        {
            // TextCut adds an ellipsis to show the text was cut short. MaxWidth keeps the
            // selectable text within the panel width.
            var text = Mx.Selectable(it.Text + (it.TextCut ? " …" : ""), 14, Tokens.Text);
            text.Margin = new Thickness(0, 6, 0, 0);
            text.MaxWidth = w;
            AutomationProperties.SetName(text, "Rule text");
            row.Children.Add(text);
        }
        return row;
    }

    /// <summary>
    /// Unlike the removed-rules list, an error or note is shown above the rows and the rows are
    /// still drawn. When both are set, the error wins.
    /// </summary>
    Control DismissedList(double w)
    {
        w = Math.Max(120, w);
        var panel = new StackPanel { Width = w };

        var back = new TextLink("← Back to suggestions", BackToSuggestions)
        { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 12) };
        AutomationProperties.SetName(back, "Back to suggestions");
        panel.Children.Add(back);

        var intro = Mx.Text(
            "Suggestions dismissed on this project. They never come back by themselves, neither from GalsaTra nor from the agents. Restore puts one back among the suggestions. Each one is removed for good 30 days after it was dismissed: only its fingerprint is kept.",
            14, Tokens.Muted, FontWeight.Normal, 8);
        intro.Margin = new Thickness(0, 0, 0, 8);
        panel.Children.Add(intro);

        if (_disError.Length > 0)
        {
            var err = AlertBox.Create(_disError, Tone.Danger);
            err.Margin = new Thickness(0, 4, 0, 4);
            AutomationProperties.SetName(err, "Error");
            panel.Children.Add(err);
        }
        else if (_disNote.Length > 0)
        {
            var note = AlertBox.Create(_disNote, Tone.Neutral);
            note.Margin = new Thickness(0, 4, 0, 4);
            AutomationProperties.SetName(note, "Note");
            panel.Children.Add(note);
        }

        // Loading blocks the list only before the first load finishes. A reload after that keeps
        // the existing items on screen.
        if (_disLoading && !_disLoaded)
        {
            var loading = SectionLoading.Create("Loading dismissed suggestions...", "state:loading");
            loading.Margin = new Thickness(0, 10, 0, 0);
            panel.Children.Add(loading);
            return panel;
        }

        // The empty message needs a finished load, so an empty list that was never loaded shows
        // neither rows nor the message.
        if (_disItems.Count == 0 && _disLoaded)
        {
            var empty = Mx.Text("No dismissed suggestions.", 14, Tokens.Text, FontWeight.Normal, 2);
            empty.Margin = new Thickness(0, 8, 0, 0);
            AutomationProperties.SetName(empty, "No dismissed suggestions");
            panel.Children.Add(empty);
        }

        // Rebuilt on every call, so it only holds rows from the latest build.
        DismissedRows.Clear();
        for (var i = 0; i < _disItems.Count; i++)
        {
            if (i > 0)
                panel.Children.Add(new Border { Height = 1, Background = Mx.B(Tokens.Border) });
            var row = DismissedRow(_disItems[i], w);
            DismissedRows.Add(row);
            panel.Children.Add(row);
        }

        // _disDeleted is a count passed to ManifestText for the wording, and the line appears only
        // when the count is positive.
        if (_disDeleted > 0)
        {
            var removed = Mx.Text(ManifestText.DismissedDeletedText(_disDeleted), 13, Tokens.Muted, FontWeight.Normal, 3);
            removed.Margin = new Thickness(0, 12, 0, 0);
            AutomationProperties.SetName(removed, "Deleted");
            panel.Children.Add(removed);
        }

        return panel;
    }

    public List<StackPanel> DismissedRows { get; } = new();

    /// <summary>
    /// A row has two forms. The row whose Id equals _disConfirmId shows the delete confirmation,
    /// and every other row shows Restore and Delete links. Because _disConfirmId is a single field,
    /// at most one row is in confirm form at a time.
    /// </summary>
    StackPanel DismissedRow(DismissedSuggestion it, double w)
    {
        var row = new StackPanel { Margin = new Thickness(0, 14, 0, 14), Tag = it.Id };
        AutomationProperties.SetName(row, "Dismissed suggestion: " + it.Title);

        // The kind line is shown only when KindLabel is non-empty, even though its text comes from
        // ManifestText.DismissedKindLabel.
        if (it.KindLabel.Length > 0)
        {
            var kind = Mx.Text(ManifestText.DismissedKindLabel(it), 13, Tokens.Muted, FontWeight.Normal, 1);
            kind.Margin = new Thickness(0, 0, 0, 2);
            AutomationProperties.SetName(kind, "Kind");
            row.Children.Add(kind);
        }

        var title = Mx.Text(it.Title, 14, Tokens.Heading, Tokens.MediumWeight, 2);
        title.Margin = new Thickness(0, 0, 0, 2);
        AutomationProperties.SetName(title, "Title");
        row.Children.Add(title);

        var meta = Mx.Text(ManifestText.DismissedMetaLine(it), 13, Tokens.Muted, FontWeight.Normal, 2);
        AutomationProperties.SetName(meta, "Dismissed");
        row.Children.Add(meta);

        // The purge note is dropped when ManifestText returns an empty string.
        var note = ManifestText.DismissedRemovesLine(it);
        if (note.Length > 0)
        {
            var purge = Mx.Text(note, 13, Tokens.Muted, FontWeight.Normal, 1);
            AutomationProperties.SetName(purge, "Removed for good");
            row.Children.Add(purge);
        }

        // The click handlers below capture this local.
        var sug = it;
        if (_disConfirmId == it.Id)
        {
            var warn = AlertBox.Create("Delete this suggestion permanently? Its text is removed for good. GalsaTra keeps only its fingerprint, so neither GalsaTra nor the agents will suggest it again.", Tone.Warning);
            warn.Margin = new Thickness(0, 10, 0, 0);
            AutomationProperties.SetName(warn, "Confirm delete");
            row.Children.Add(warn);

            var confirm = new Button { Content = "Delete permanently" };
            confirm.Classes.Add("danger");
            AutomationProperties.SetName(confirm, "Delete permanently: " + it.Title);
            confirm.Click += (_, _) => ConfirmDeleteDismissed(sug);
            var cancel = new TextLink("Cancel", CancelDeleteDismissed);
            AutomationProperties.SetName(cancel, "Cancel delete");
            var wrap = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, ItemSpacing = 20, LineSpacing = 8, Margin = new Thickness(0, 10, 0, 0) };
            wrap.Children.Add(confirm);
            wrap.Children.Add(cancel);
            row.Children.Add(wrap);
        }
        else
        {
            var restore = new TextLink("Restore", () => RestoreDismissed(sug));
            AutomationProperties.SetName(restore, "Restore: " + it.Title);
            ToolTip.SetTip(restore, "Put it back among the suggestions.");
            var del = new TextLink("Delete permanently", () => AskDeleteDismissed(sug), true);
            AutomationProperties.SetName(del, "Delete permanently: " + it.Title);
            ToolTip.SetTip(del, "Remove its text for good; only its fingerprint is kept.");
            var wrap = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, ItemSpacing = 20, LineSpacing = 6, Margin = new Thickness(0, 8, 0, 0) };
            wrap.Children.Add(restore);
            wrap.Children.Add(del);
            row.Children.Add(wrap);
        }
        return row;
    }

    /// <summary>
    /// Returns early when there is no item, no vote data or no voting right, or when a vote on this
    /// Id is already in flight in _voting, so a double click sends a single request. A null Id is
    /// looked up as an empty string.
    /// </summary>
    public async Task ToggleVote(PlanItem it, bool fromDrawer = false)
    {
        if (it == null || it.Votes == null || !it.Votes.CanVote || _voting.Contains(it.Id ?? ""))
            return;
        if (!_svc.SignedIn)
        {
            SetStatus("Sign in to GalsaTra to vote on plans.", Tone.Danger);
            Render();
            return;
        }
        // Project, Id and generation are captured before the await so the reply can be checked
        // against the current state.
        var project = _project;
        var id = it.Id;
        var gen = _gen;
        // Asks for the opposite of the current vote: if YouVoted is true, the body removes the
        // vote.
        var body = ManifestProtocol.VoteBody(project, id, !it.Votes.YouVoted);
        _voting.Add(id);
        // Marks the thumb on every matching row as busy while the request runs.
        foreach (var row in Rows)
            if (row.Item.Id == id && row.Thumb != null)
                row.Thumb.Busy = true;
        PlanVoteResult res;
        // A thrown exception becomes an error result, so the branches below handle it like any
        // server failure.
        try { res = await _svc.VoteAsync(body); } catch (Exception e) { res = new PlanVoteResult { Error = e.Message }; }
        // The Id leaves _voting before the stale check, so a vote on a stale project does not keep
        // the item blocked.
        _voting.Remove(id);
        if (Stale(gen, project)) return;
        // The item is looked up again by Id because _items may have been replaced while the
        // request was running.
        var item = _items.Find(x => x.Id == id);
        // Rendering rebuilds the list, so the scroll offset is saved here and restored at the end.
        var off = _scroll.Offset;
        // With Ok, Votes and a found item, the counts are patched in place without a reload. Ok
        // without those triggers a full reload, a conflict reloads with the server's message as a
        // warning, and any other failure shows the error.
        if (res.Ok && res.Votes != null && item != null)
        {
            item.Votes = res.Votes;
            Render();
            RenderDrawer();
        }
        else if (res.Ok)
            await Reload(null, Tone.Primary);
        else if (res.Conflict)
            await Reload(res.Error, Tone.Warning);
        else
        {
            // A forbidden reply clears CanVote, so the guard at the top rejects further clicks on
            // this item.
            if (res.Forbidden && item != null && item.Votes != null)
                item.Votes.CanVote = false;
            SetStatus(res.Error, Tone.Danger);
            Render();
            RenderDrawer();
        }
        _scroll.Offset = off;
    }

    /// <summary>
    /// The shared write path: it requires sign-in, sets busy around the service call, and on
    /// success reloads with okMessage before running onOk.
    /// </summary>
    async Task Run(string body, string okMessage, Action onOk)
    {
        if (!_svc.SignedIn)
        {
            SetStatus("Sign in to GalsaTra to change this page.", Tone.Danger);
            Render();
            return;
        }
        var project = _project;
        var gen = _gen;
        SetBusy(true);
        PlanWriteResult res;
        try { res = await _svc.WriteAsync(body); }
        catch (Exception e) { res = new PlanWriteResult { Error = e.Message }; }
        if (Stale(gen, project)) return;
        SetBusy(false);
        if (res.Ok)
        {
            await Reload(okMessage, Tone.Primary);
            // Exceptions from onOk are swallowed, so the completed write and its success message
            // stand.
            try { onOk?.Invoke(); } catch { }
        }
        else
        {
            // A Moved failure reloads first and sets the error afterwards, so the error is the
            // status left showing.
            if (res.Moved)
                await Reload(null, Tone.Primary);
            SetStatus(res.Error, Tone.Danger);
            Render();
        }
    }

    public async Task Remove(PlanItem r)
    {
        // Ignored while another write is busy. The user must confirm in a dialog before anything
        // is sent.
        if (_busy || r == null) return;
        if (!await StyledDialog.Confirm(this, ManifestText.RemoveTitle(_kind), ManifestText.RemoveBody(_kind, r),
                "Remove", "Cancel", true))
            return;
        _drawer.Close();
        // The body carries _revision, which ties the removal to the revision the page last loaded.
        await Run(ManifestProtocol.RetireBody(_project, _kind, r, _revision), "Removed.", null);
    }

    public void Edit(PlanItem r)
    {
        if (r == null) return;
        // Plan items marked IsTarget open no editor here. The plan editor is started without being
        // awaited.
        if (IsPlan) { if (!r.IsTarget) _ = OpenPlanEditor(r, null, null, null, null); }
        else OpenRuleEditor(r, null, null, null);
    }

    /// <summary>
    /// Serves three cases: editing the item it, a new plan prefilled from the suggestion sug, or a
    /// blank new plan prefilled from preTitle and preDesc. The title comes from the item first,
    /// then preTitle, then the suggestion.
    /// </summary>
    public async Task OpenPlanEditor(PlanItem it, PlanSuggestion sug, string preTitle, string preDesc, Action<string> savedId)
    {
        // Named fields are read from the suggestion first, and its Title and Reason are used only
        // when those fields are empty.
        var title0 = ManifestText.PStr(sug, "title");
        var objective0 = ManifestText.PStr(sug, "objective");
        var reason0 = ManifestText.PStr(sug, "reason");
        if (sug != null && title0.Length == 0) title0 = sug.Title;
        if (sug != null && reason0.Length == 0) reason0 = sug.Reason;
        reason0 = ManifestText.SuggestionWhyForPlan(sug, reason0);
        var ed = new ManifestEditor(it != null ? "Edit plan" : sug != null ? "New plan from a suggestion" : "New plan",
            "Save");
        var title = ed.AddText("Title", it != null ? it.Title : (preTitle ?? title0), "A short sentence, e.g. Move sessions to the database");

        var sugCat = ManifestText.PStr(sug, "category").Trim().ToUpperInvariant();
        var cats = ManifestProtocol.PlanCategoryChoices(it != null ? it.Category : null, it == null);
        // Existing items match their trimmed category. New plans use the suggestion's upper-cased
        // category only if it is among the choices, and FEATURE otherwise. A -1 index is turned
        // into the first choice by Math.Max.
        var catIdx = it != null ? Array.IndexOf(cats, (it.Category ?? "").Trim()) : Array.IndexOf(cats, Array.IndexOf(cats, sugCat) >= 0 ? sugCat : "FEATURE");
        var category = ed.AddCombo("Category", ManifestProtocol.PlanCategoryChoiceLabels(cats), Math.Max(0, catIdx), true);

        var sugApp = ManifestText.PStr(sug, "applies_to").Trim().ToUpperInvariant();
        var apps = ManifestProtocol.PlanAppliesChoices(it != null ? it.AppliesTo : null, it == null);
        // Unlike category, the item's value here is upper-cased before matching, and new plans
        // fall back to BOTH.
        var appIdx = it != null
            ? Array.IndexOf(apps, (it.AppliesTo ?? "").Trim().ToUpperInvariant())
            : Array.IndexOf(apps, Array.IndexOf(apps, sugApp) >= 0 ? sugApp : "BOTH");
        var appliesTo = ed.AddCombo("Applies to", ManifestProtocol.PlanAppliesChoiceLabels(apps), Math.Max(0, appIdx), false);

        var composed = it != null
            ? ManifestProtocol.ComposeDescription(it.Objective, it.Reason, it.Description)
            : (preDesc ?? ManifestProtocol.ComposeDescription(objective0, reason0, ""));
        // The starting text is kept so input() can tell whether the description was edited.
        var shown = composed;
        var notes = ed.AddMultiline("Description", shown, ManifestProtocol.PlanHint(shown), 112, 1600);

        // The suggestion's affected_areas field is used when it is non-empty, and its Areas list
        // otherwise.
        var sugAreas = sug != null
            ? (ManifestText.PList(sug, "affected_areas").Count > 0
                ? ManifestText.PList(sug, "affected_areas")
                : sug.Areas)
            : new List<string>();

        // Reads the editor fields each time it is called, so validation, the unchanged test, the
        // check and the body all see the current text.
        Func<PlanInput> input = () =>
        {
            string objective, why, notesText;
            // When an existing item's description is unchanged as compared through Txt, its
            // original objective, reason and description are kept instead of being re-split from
            // the composed text.
            if (it != null && ManifestProtocol.Txt(notes.Text) == ManifestProtocol.Txt(shown))
            {
                objective = it.Objective;
                why = it.Reason;
                notesText = it.Description;
            }
            else
            {
                ManifestProtocol.SplitDescription(notes.Text, out objective, out why, out notesText);
            }
            var inp = new PlanInput
            {
                Title = title.Text,
                Objective = objective,
                Why = why,
                Notes = notesText,
                Category = cats[Math.Max(0, category.SelectedIndex)],
                AppliesTo = apps[Math.Max(0, appliesTo.SelectedIndex)]
            };
            // Edits keep the item's status.
            if (it != null) inp.Status = it.Status;
            // A new plan made from a suggestion records its origin, the suggestion Id and a copy
            // of its areas.
            if (it == null && sug != null)
            {
                inp.Origin = "AI_SUGGESTION";
                inp.OriginRef = sug.Id;
                inp.Areas = new List<string>(sugAreas);
            }
            return inp;
        };
        // Captured when the editor opens, so the save goes to the project and revision the editor
        // started with.
        var project = _project;
        var rev = _revision;
        ed.Validate = () => ManifestProtocol.ValidatePlan(input(), it == null);
        // An empty edit-fields object, "{}", means nothing differs from the item.
        ed.Unchanged = () => it != null && ManifestProtocol.PlanEditFields(it, input()) == "{}";
        ed.Check = () => _svc.CheckAsync(project, PlanKind.Planning, ManifestProtocol.CheckText(input()), it != null ? it.Id : null, null);
        ed.BuildBody = () =>
        {
            if (it == null)
            {
                // The new Id mixes the time with TickCount plus an incremented _seq, so two adds
                // in quick succession get different Ids.
                var id = ManifestProtocol.NewId(PlanKind.Planning, DateTime.UtcNow, Environment.TickCount + ++_seq);
                return ManifestProtocol.PlanAddBody(project, id, input(), ManifestProtocol.NextOrder(_items), rev);
            }
            return ManifestProtocol.PlanUpdateBody(project, it, input(), rev);
        };
        var okMsg = it != null ? "Plan saved."
            : sug != null ? "Suggestion added as a plan. Agents receive it before every change on this project."
            : "Plan added. Agents receive it before every change on this project.";
        await ShowEditor(ed, okMsg, body =>
        {
            // The created Id is read from the body that was sent, then used to accept the
            // suggestion or passed to savedId for plain new plans.
            var id = ManifestProtocol.ExtractItemId(body);
            if (it == null && sug != null) AcceptSuggestion(project, sug, id);
            else if (it == null && savedId != null) savedId(id);
        });
    }

    /// <summary>
    /// Drops the suggestion from the local list only when project still matches the current one,
    /// compared case-insensitively. The server call is not awaited, so its outcome never reaches
    /// this page.
    /// </summary>
    void AcceptSuggestion(string project, PlanSuggestion sg, string createdId)
    {
        if (sg == null) return;
        if (_sugs != null && string.Equals(project, _project, StringComparison.OrdinalIgnoreCase))
            _sugs.Items.RemoveAll(x => x.Id == sg.Id);
        _ = _svc.AcceptSuggestionAsync(project, "planning", sg.Id, createdId);
        Render();
        RenderDrawer();
    }
}
