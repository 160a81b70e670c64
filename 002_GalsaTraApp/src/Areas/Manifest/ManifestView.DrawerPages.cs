/*
 * Builds the planning drawer's pages for the ManifestView grid: a plan item's detail page, the
 * list of suggested next steps with their cards, and the panels for dismissed suggestions and
 * removed rules. Actions change local state first (removing a card or row, bumping counters),
 * re-render, and then call the service. When the answer comes back, the project and generation
 * values captured beforehand (_gen, _disGen, _retGen) decide whether it still applies. Failures
 * put rows back at their old index or reload, and set error text that the next render shows. The
 * dismissed and retired panels redraw only through DismissedChanged and RetiredChanged, which
 * first check that the drawer is still showing that panel.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Automation;
using GalsaTra.App.Controls;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Manifest
{
    internal sealed partial class ManifestView : Grid
    {
        // The drawer pages, in place of the Plan/Examples/Feedback tabs: one
        // per document, each its typed header and the entry that starts a
        // change.
        private Control PlanDetail(PlanItem it, double w)
        {
            // The stack takes the drawer width w, which also bounds the votes text further down.
            var stk = new StackPanel { Width = w };
            var title = Mx.Selectable(it.Title, 18, Tokens.Heading, FontWeight.Bold);
            AutomationProperties.SetName(title, "Title");
            stk.Children.Add(title);
            var meta = new WrapPanel { Orientation = Orientation.Horizontal, ItemSpacing = 12, LineSpacing = 6, Margin = new Thickness(0, 10, 0, 20) };
            // The state word and its dot come from the item; a separate Blocked dot is added only
            // when ShowsBlockedBeside says so, so a blocked item can show two dots.
            var state = ManifestProtocol.PlanStateWord(it);
            meta.Children.Add(StatusDot.Create(state, StatusTone(it.Status), 14));
            if (ManifestProtocol.ShowsBlockedBeside(it))
            {
                meta.Children.Add(StatusDot.Create("Blocked", Tokens.Warning, 14));
            }
            var cat = ManifestText.PlanCategoryLabel(it.Category);
            // Empty labels are skipped, so an item with no category or target shows no chip for
            // it; each chip gets both the short label and a prefixed form.
            if (cat.Length > 0) meta.Children.Add(MetaLabel.Create(cat, "Category: " + cat));
            var tgt = ManifestText.PlanAppliesLabel(it.AppliesTo);
            if (tgt.Length > 0) meta.Children.Add(MetaLabel.Create(tgt, "Applies to: " + tgt));
            if (ManifestProtocol.IsCode(it.ShortCode))
            {
                meta.Children.Add(new CodeBox(it.ShortCode));
            }
            stk.Children.Add(meta);
            // The whole vote row is left out when VoteThumb.Shows is false, and the 20 bottom
            // margin goes with it.
            if (VoteThumb.Shows(it))
            {
                var vote = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Margin = new Thickness(0, 0, 0, 20) };
                // Busy is read from _voting when the page is built, so redrawing during a vote
                // that is still pending keeps the thumb busy.
                var thumb = new VoteThumb(it) { Busy = _voting.Contains(it.Id) };
                thumb.Activated += () => ToggleVote(it, true);
                vote.Children.Add(thumb);
                var votesText = Mx.Text(ManifestText.VotesText(it.Votes), 14, Tokens.Muted, FontWeight.Normal, 0, true);
                votesText.VerticalAlignment = VerticalAlignment.Center;
                // Worked numbers: w 400 and a thumb 40 wide give 400 - 40 - 12 = 348; w 150 gives
                // 98, which is raised to the floor of 120.
                votesText.MaxWidth = Math.Max(120, w - thumb.Width - 12);
                AutomationProperties.SetName(votesText, "Votes");
                vote.Children.Add(votesText);
                stk.Children.Add(vote);
            }
            // Section can return null, and then no Description block is added at all.
            var pDesc = Section("Description", ManifestProtocol.PlanDescriptionText(it));
            if (pDesc != null) stk.Children.Add(pDesc);
            var byLine = ManifestText.PlanDrawerByLine(it);
            if (byLine.Length > 0)
            {
                var by = Mx.Text(byLine, 13, Tokens.Muted, FontWeight.Normal, 0, true);
                by.Margin = new Thickness(0, 0, 0, 20);
                var tip = ManifestText.PlanByLineTip(it);
                if (tip.Length > 0) ToolTip.SetTip(by, tip);
                AutomationProperties.SetName(by, "Proposed by");
                stk.Children.Add(by);
            }
            // The edit and remove entry always closes the page, tagged with the "plan" kind.
            stk.Children.Add(EditRemove(it, "plan"));
            return stk;
        }

        private Control SuggestionsList(double w)
        {
            var stk = new StackPanel { Width = w };
            var intro = Mx.Text("Possible next steps for this project, with the reason and the evidence. "
                + "A suggestion becomes a plan only when you save it.", 14, Tokens.Muted, FontWeight.Normal, 0, true);
            intro.Margin = new Thickness(0, 0, 0, 20);
            stk.Children.Add(intro);
            if (_sugRefreshing)
            {
                // Entering the area starts a refresh; until it answers the list
                // reads as empty, which a blank drawer does not say it is.
                var loading = SectionLoading.Create("Looking for suggestions...", "state:loading");
                // When an earlier successful answer still has items, the loading block keeps at
                // least 120 of height while those items are listed below it.
                if (_sugs != null && _sugs.Ok && _sugs.Items.Count > 0) loading.MinHeight = 120;
                loading.Margin = new Thickness(0, 0, 0, 20);
                stk.Children.Add(loading);
            }
            var s = _sugs;
            // The error alert appears only for a failed answer that has text, and uses a neutral
            // tone.
            if (s != null && !s.Ok && s.Error.Length > 0)
            {
                var alert = AlertBox.Create(s.Error, Tone.Neutral);
                alert.Margin = new Thickness(0, 0, 0, 20);
                stk.Children.Add(alert);
            }
            // A copy is sorted so _sugs.Items keeps its order; a missing or failed answer yields
            // an empty list and so no cards.
            var sorted = s != null && s.Ok ? new List<PlanSuggestion>(s.Items) : new List<PlanSuggestion>();
            // Lower ranks come first; List.Sort is not stable, so suggestions with equal rank may
            // swap places.
            sorted.Sort((a, b) => ManifestText.SuggestionRank(a).CompareTo(ManifestText.SuggestionRank(b)));
            foreach (var sg in sorted) stk.Children.Add(SuggestionCard(sg, w));
            if (sorted.Count == 0 && !_sugRefreshing)
            {
                // A panel with suggestions already showing keeps them; reporting a
                // dismiss failure while blanking the list that names what failed
                // would strand the user.
                if (s == null || s.Ok)
                {
                    // A null _sugs means nothing has been fetched yet, while an Ok answer with no
                    // items means the server found nothing.
                    var none = Mx.Text(s == null ? "Suggestions are not loaded yet." : "No suggestions right now. GalsaTra looks again when the project changes.",
                        14, Tokens.Text, FontWeight.Normal, 0, true);
                    none.Margin = new Thickness(0, 0, 0, 15);
                    stk.Children.Add(none);
                }
            }
            // The dismissed-count footer shows whenever the count is positive, even while
            // refreshing or when no cards are listed.
            if (s != null && s.DismissedCount > 0)
            {
                var footer = Mx.Text(ManifestText.DismissedFooterText(s.DismissedCount), 13, Tokens.Muted, FontWeight.Normal, 0, true);
                footer.Margin = new Thickness(0, 5, 0, 0);
                stk.Children.Add(footer);
            }
            return stk;
        }

        private Control SuggestionCard(PlanSuggestion sg, double w)
        {
            // Expanded cards are remembered by id in _sugWhy, so the state survives the drawer
            // rebuilding every card.
            var expanded = _sugWhy.Contains(sg.Id);
            // The title and the reason toggle the same detail.
            Action toggle = () => { if (!_sugWhy.Remove(sg.Id)) _sugWhy.Add(sg.Id); RenderDrawer(); };
            var stk = new StackPanel();
            var kindLine = ManifestText.SuggestionKindLine(sg);
            if (kindLine.Length > 0)
            {
                var kind = Mx.Text(kindLine, 13, Tokens.Muted, FontWeight.Normal, 1, true);
                kind.Margin = new Thickness(0, 0, 0, 2);
                stk.Children.Add(kind);
            }
            var title = Mx.Text(sg.Title, 14, Tokens.Heading, Tokens.MediumWeight, expanded ? 0 : 2, true);
            title.Cursor = new Cursor(StandardCursorType.Hand);
            title.PointerReleased += (s, e) => toggle();
            stk.Children.Add(title);
            // What started the session that produced this, beneath the title
            // and above the reason, so the card reads the same way the plan
            // list's byline does.
            var sgBy = ManifestText.SuggestionByLine(sg);
            if (sgBy.Length > 0)
            {
                var by = Mx.Text(sgBy, 13, Tokens.Muted, FontWeight.Normal, 1, true);
                by.Margin = new Thickness(0, 5, 0, 0);
                var hint = ManifestText.SuggestionByLineTip(sg);
                // The same hint is used as both the tooltip and the automation help text.
                if (hint.Length > 0) { ToolTip.SetTip(by, hint); AutomationProperties.SetHelpText(by, hint); }
                AutomationProperties.SetName(by, "Suggested by");
                stk.Children.Add(by);
            }
            var reason = ManifestText.SuggestionReason(sg);
            if (reason.Length > 0)
            {
                var rea = Mx.Text(reason, 14, Tokens.Text, FontWeight.Normal, expanded ? 0 : 3, true);
                rea.Margin = new Thickness(0, 5, 0, 0);
                rea.PointerReleased += (s, e) => toggle();
                stk.Children.Add(rea);
            }
            if (expanded)
            {
                // The expanded part lists the full proposal lines, then the evidence, affected
                // areas, benefit and refinements, each only when present.
                foreach (var l in ManifestText.ProposalFullText(sg))
                    stk.Children.Add(Mx.Text(l, 13, Tokens.Text, FontWeight.Normal, 0, true));
                foreach (var ev in sg.Evidence)
                    stk.Children.Add(Mx.Text("Evidence: " + ev.Ref + (ev.Text.Length > 0 ? " - " + ev.Text : ""), 13, Tokens.Muted, FontWeight.Normal, 0, true));
                if (sg.Areas.Count > 0)
                    stk.Children.Add(Mx.Text("Affected areas: " + string.Join(", ", sg.Areas), 13, Tokens.Muted, FontWeight.Normal, 0, true));
                if (sg.Benefit.Length > 0)
                    stk.Children.Add(Mx.Text("Possible benefit: " + ManifestText.SuggestionBenefit(sg), 13, Tokens.Muted, FontWeight.Normal, 0, true));
                foreach (var q in sg.Refinements)
                    stk.Children.Add(Mx.Text(q, 13, Tokens.Muted, FontWeight.Normal, 0, true));
            }
            var actions = new WrapPanel { Orientation = Orientation.Horizontal, ItemSpacing = 20, LineSpacing = 8, Margin = new Thickness(0, 10, 0, 0) };
            // Accept appears only when the suggestion carries a proposal; it saves nothing itself
            // and instead passes the suggestion to OpenPlanEditor.
            if (sg.Proposal != null)
            {
                var acc = new Button { Content = "Accept" };
                acc.Classes.Add("primary");
                acc.Click += (s, e) => OpenPlanEditor(null, sg, null, null, null);
                actions.Children.Add(acc);
            }
            // dis is declared before it is assigned so the click lambda can use it as the anchor
            // the menu opens from.
            TextLink dis = null;
            dis = new TextLink("Dismiss", () =>
            {
                var menu = new ContextMenu();
                foreach (var r in ManifestText.DismissReasons)
                {
                    // Each menu item captures its own reason string, which is passed to
                    // DismissSuggestion unchanged.
                    var reason0 = r;
                    var mi = new MenuItem { Header = reason0 };
                    mi.Click += (s2, e2) => DismissSuggestion(sg, reason0);
                    menu.Items.Add(mi);
                }
                menu.Items.Add(new Separator());
                var plain = new MenuItem { Header = "Dismiss without a reason" };
                // The plain entry passes a null reason.
                plain.Click += (s2, e2) => DismissSuggestion(sg, null);
                menu.Items.Add(plain);
                menu.Open(dis);
            }, false);
            actions.Children.Add(dis);
            // Details and the clickable title and reason all share the one toggle.
            actions.Children.Add(new TextLink(expanded ? "Hide details" : "Details", toggle, false));
            stk.Children.Add(actions);
            var card = new Avalonia.Controls.Border { Background = Mx.B(Tokens.PalePrimary), Padding = new Thickness(20), Margin = new Thickness(0, 0, 0, 10), Child = stk };
            AutomationProperties.SetName(card, sg.Title);
            return card;
        }

        // Dismissal is a real disposition (galsatra-archivist.md) that survives a
        // crash and a reload; the local removal is optimistic and a failed write
        // restores the card and says what happened.
        public async Task DismissSuggestion(PlanSuggestion sg, string reason)
        {
            // The card is removed and the footer count raised before the write. When _sugs is
            // null, nothing is changed, but the page is still redrawn.
            if (_sugs != null)
            {
                _sugs.Items.RemoveAll(x => x.Id == sg.Id);
                _sugs.DismissedCount++;
            }
            Render();
            RenderDrawer();
            // If _gen moves on while the write is pending, the answer is ignored entirely,
            // including any failure.
            var gen = _gen;
            bool failed; string error;
            try
            {
                var res = await _svc.DismissSuggestionAsync(_project, "planning", sg.Id, reason);
                failed = !res.Ok; error = res.Error;
            }
            catch (Exception e) { failed = true; error = e.Message; }
            if (gen != _gen) return;
            if (failed)
            {
                SetStatus(ManifestText.SuggestionDismissFailed(error), Tone.Danger);
                // On failure the card is not reinserted locally; the list is reloaded, which
                // brings the card back and corrects the dismissed count.
                await LoadSuggestions(false);
            }
        }

        // Every dismissed suggestion, answered on opening rather than folded
        // into every list refresh: most openings never look at the set, but
        // each one stands for something a person set aside.
        public void OpenDismissed()
        {
            // Clearing the open item and setting both flags makes the next drawer render show the
            // dismissed panel.
            _openItemId = null;
            _sugOpen = true;
            _dismissedOpen = true;
            RenderDrawer();
            _disNote = "";
            _disConfirmId = "";
            // The fetch is not awaited; its loading state and its result reach the screen through
            // DismissedChanged.
            FetchDismissed();
        }

        // Back to the suggestions. Returning to them restores the live
        // suggestions and refresh, which is what that view means everywhere
        // else it is shown.
        public void BackToSuggestions()
        {
            // Does nothing unless the dismissed panel is open, so a stray call does not start a
            // reload.
            if (!_dismissedOpen) return;
            _dismissedOpen = false;
            RenderDrawer();
            // The reload is started without awaiting it.
            LoadSuggestions(false);
        }

        // Leaving the project resets the set with the rest of the drawer's
        // state: a late answer is ignored by the project check, and the next
        // open fetches again.
        private void ResetDismissed()
        {
            _dismissedOpen = false;
            _disLoaded = false;
            _disLoading = false;
            _disItems = new List<DismissedSuggestion>();
            _disError = "";
            _disNote = "";
            _disConfirmId = "";
            _disDeleted = 0;
            _disBusy.Clear();
            // Raising _disGen makes any pending FetchDismissed see a newer generation and drop its
            // answer.
            _disGen++;
        }

        // A late answer re-renders only while the open drawer still holds the
        // same project's dismissed set.
        private void DismissedChanged()
        {
            // The title check stops a late answer from rebuilding a drawer that now shows another
            // page.
            if (_drawer.IsOpen && _dismissedOpen && _drawer.Title == "Dismissed suggestions") _drawer.Rebuild();
        }

        public async Task FetchDismissed()
        {
            // The variable named gen holds the project name; without a project, or without
            // sign-in, nothing is fetched.
            var gen = _project; if (gen.Length == 0) return;
            if (!_svc.SignedIn) return;   // the drawer already names the sign-in cause
            // Each fetch claims a new generation, so only the latest one started may apply its
            // result.
            var fetchGen = ++_disGen;
            var serviceGen = _gen;
            DismissedFetches++;
            _disLoading = true;
            DismissedChanged();
            // An exception becomes a list carrying its message, so it follows the same error path
            // as a failed answer.
            DismissedList r; try { r = await _svc.DismissedAsync(gen, "planning"); } catch (Exception e) { r = new DismissedList { Error = e.Message }; }
            if (fetchGen != _disGen || Stale(serviceGen, gen)) return;
            _disLoading = false;
            if (r == null || !r.Ok)
            {
                // The fixed connection message is used when there is no answer or the error text
                // is empty.
                _disError = r != null && r.Error.Length > 0 ? r.Error : "GalsaTra could not reach the server. Check the connection and try again.";
                DismissedChanged(); return;
            }
            _disItems = r.Items;
            _disDeleted = r.DeletedCount;
            _disLoaded = true;
            _disError = "";
            DismissedChanged();
        }

        // Restore: the suggestion comes back undecided, where the next look at
        // it builds again. Done disappears with the row; Also not visible says
        // why a restored row is not among the live suggestions (its subject no
        // longer holds) rather than that the restore did nothing; a failure
        // returns the row to its place and says why.
        public async Task RestoreDismissed(DismissedSuggestion it)
        {
            // A row that already has a write pending, or a signed-out session, ignores the click.
            if (it == null || _disBusy.Contains(it.Id) || !_svc.SignedIn) return;
            var project = _project;
            var gen = _gen;
            // The row's index is kept so a failure can put it back in the same place; a row no
            // longer in the list is ignored.
            var at = _disItems.FindIndex(x => x.Id == it.Id);
            if (at < 0) return;
            _disItems.RemoveAt(at);
            _disConfirmId = "";
            _disError = "";
            _disNote = "";
            // The busy id blocks a second restore or delete of the same row until the answer
            // arrives.
            _disBusy.Add(it.Id);
            DismissedChanged();
            DismissedWrite res;
            try { res = await _svc.RestoreDismissedAsync(project, "planning", it.Id); }
            catch (Exception e) { res = new DismissedWrite { Error = e.Message }; }
            // The busy mark is cleared before the staleness check, so the id never stays blocked.
            _disBusy.Remove(it.Id);
            if (Stale(gen, project)) return;
            if (res != null && res.Ok)
            {
                // The note shows only for a successful restore that is not visible, has no error
                // text and is not coded ERR_NO_SUGGESTION.
                if (!res.Visible && res.Error.Length == 0 && res.Code != "ERR_NO_SUGGESTION")
                    _disNote = "Restored. It is not among the suggestions right now: what it was about no longer holds.";
                DismissedChanged();
                await LoadSuggestions(false);
                return;
            }
            // Math.Min clamps the index: a row taken from index 5 of a list that now has 3 rows
            // goes back at index 3, the end. The Exists check avoids a duplicate if a refetch
            // already returned it.
            if (!_disItems.Exists(x => x.Id == it.Id)) _disItems.Insert(Math.Min(at, _disItems.Count), it);
            _disError = "The suggestion was not restored: " + (res != null && res.Error.Length > 0 ? res.Error : "GalsaTra could not reach the server. Check the connection and try again.");
            DismissedChanged();
        }

        // Delete is the stronger action and asks first: an optimistic select
        // left armed would invite a second, accidental delete on a different
        // row. Confirming removes the row at once; a failure returns the row
        // and says why.
        public void AskDeleteDismissed(DismissedSuggestion it)
        {
            if (it == null || _disBusy.Contains(it.Id)) return;
            // Only one row can be armed at a time, since arming stores a single id.
            _disConfirmId = it.Id;
            _disError = "";
            _disNote = "";
            DismissedChanged();
        }

        public void CancelDeleteDismissed()
        {
            if (_disConfirmId.Length == 0) return;
            _disConfirmId = "";
            DismissedChanged();
        }

        public async Task ConfirmDeleteDismissed(DismissedSuggestion it)
        {
            // Deletion goes ahead only for the row that is currently armed and has no write
            // pending.
            if (it == null || _disConfirmId != it.Id || _disBusy.Contains(it.Id) || !_svc.SignedIn) return;
            var project = _project;
            var gen = _gen;
            var at = _disItems.FindIndex(x => x.Id == it.Id);
            if (at < 0) return;
            _disItems.RemoveAt(at);
            _disConfirmId = "";
            // The deleted count is raised in advance; a failure lowers it again, with 0 as the
            // floor.
            _disDeleted++;
            _disBusy.Add(it.Id);
            DismissedChanged();
            DismissedWrite res;
            try { res = await _svc.DeleteDismissedAsync(project, "planning", it.Id); }
            catch (Exception e) { res = new DismissedWrite { Error = e.Message }; }
            _disBusy.Remove(it.Id);
            if (Stale(gen, project)) return;
            // On success there is nothing left to do, because the row is already gone and the
            // count already raised.
            if (res != null && res.Ok) return;
            if (!_disItems.Exists(x => x.Id == it.Id))
            {
                _disItems.Insert(Math.Min(at, _disItems.Count), it);
                _disDeleted = Math.Max(0, _disDeleted - 1);
            }
            _disError = "The suggestion was not deleted: " + (res != null && res.Error.Length > 0 ? res.Error : "GalsaTra could not reach the server. Check the connection and try again.");
            DismissedChanged();
        }

        // The rules a negative vote retired, read each time the panel opens:
        // the panel only asks when somebody asks for it, and a rule that came
        // back since the last opening must not show as still removed.
        public void OpenRetired()
        {
            _openItemId = null;
            _sugOpen = false;
            _dismissedOpen = false;
            _retiredOpen = true;
            RenderDrawer();
            FetchRetired();
        }

        // A late answer re-renders only while the open drawer still holds the
        // same project's removed-rules panel.
        private void RetiredChanged()
        {
            if (_drawer.IsOpen && _retiredOpen && _drawer.Title == "Removed rules") _drawer.Rebuild();
        }

        public async Task FetchRetired()
        {
            var project = _project;
            var gen = _gen;
            // The generation is claimed before the project check, so even a call with no project
            // makes earlier pending fetches drop their answers.
            var rg = ++_retGen;
            if (project.Length == 0) return;
            RetiredFetches++;
            _retLoading = true;
            RetiredChanged();
            RetiredRulesList r;
            try { r = await _svc.RetiredRulesAsync(project); }
            catch (Exception e) { r = new RetiredRulesList { Error = e.Message }; }
            if (Stale(gen, project) || rg != _retGen) return;
            _retLoading = false;
            // A null answer is turned into a list carrying the connection message, so the panel
            // always has something to show.
            _retired = r ?? new RetiredRulesList { Error = "GalsaTra could not reach the server. Check the connection and try again." };
            RetiredChanged();
        }
    }
}
