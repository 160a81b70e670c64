/*
 * Builds the account row that lists the member's own files per shared project and removes them.
 * Load fetches the list through the sharing service, and Draw rebuilds every project card from the
 * stored list and the per-project expansion counts. Read and the three removals each go through
 * Run, which allows one service call at a time and hands its result back on the UI thread. Every
 * removal ends in a fresh Load whose summary becomes the status note, so the cards always show the
 * server's answer rather than local edits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalsaTra.App.Controls;
using GalsaTra.App.Services.Harvest;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Account
{
    // "My notes in projects", under Account > Sharing your notes. It lists, per project, the
    // member's files in that project's memory, reads one, and removes one file, the files of one
    // project or all of them.
    public sealed class MyMemoriesRow : StackPanel
    {
        /// <summary>
        /// This is how many files a project opens with and how many each "Show more" click adds.
        /// With 120 files the card shows 50, then 100, then all 120, and at that point the button
        /// is gone.
        /// </summary>
        public const int PageSize = 50;
        public TextBlock HelpBlock { get; private set; }
        public Button ShowButton { get; private set; }
        public Button RemoveAllButton { get; private set; }
        public StackPanel ProjectsList { get; private set; }
        public TextBlock ReturnsBlock { get; private set; }
        public TextBlock NoteBlock { get; private set; }
        public TextBlock UnreadableBlock { get; private set; }

        // How many files of each project are shown: "Show more" raises it, Hide collapses it.
        private readonly Dictionary<string, int> _open = new Dictionary<string, int>(StringComparer.Ordinal);

        private readonly HarvestSharingService _svc;
        /// <summary>
        /// This is the last list that was read successfully. A failed Load keeps the previous one,
        /// and Draw treats null as an empty list.
        /// </summary>
        private List<MineProject> _list;
        /// <summary>
        /// This counts the projects whose files could not be read. Any value above zero hides the
        /// remove-everything button and makes RemoveAll do nothing.
        /// </summary>
        private int _unreadable;
        /// <summary>
        /// Set from the start of a service call until its result has been handled on the UI thread.
        /// While it is set, Run and Ask both drop new requests.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Runs its first action off the UI thread and then its second. The default posts the
        /// second action to the UI dispatcher once the first finishes, which is what lets done
        /// touch controls.
        /// </summary>
        public Action<Action, Action> Background { get; set; }
        /// <summary>
        /// Takes a title, a body and the label of the confirming button, and resolves true only
        /// when the member confirms.
        /// </summary>
        public Func<string, string, string, Task<bool>> Confirm { get; set; }
        public Action<string, string> ShowContent { get; set; }  // name and full text, in a dialog: Read's target

        public MyMemoriesRow(HarvestSharingService svc)
        {
            _svc = svc;
            Background = (work, done) => Task.Run(work).ContinueWith(_ => Dispatcher.UIThread.Post(done));
            Confirm = (t, b, ok) => StyledDialog.Confirm(this, t, b, ok, "Cancel", true);
            ShowContent = (n, c) => StyledDialog.Info(this, n, c);
            Orientation = Orientation.Vertical;
            HelpBlock = Meta("Removing a file takes it out of that project's memory at once: its members and their agents no longer find it, nor what GalsaTra had written from it in the project's context. The next runs do not put it back, even if you change it, or if you rename or copy it without changing it, with two exceptions: a file that is both renamed and changed counts as a new one; and if GalsaTra ever has to restore a backup made before you removed a file, that file can come back: remove it again. There is no way to put a removed file back. What removing does not touch: the file on your computer; your own encrypted collection on GalsaTra, which only you can read and which cannot be deleted from here yet; the copies of their memories that your agents share with a project when their sessions end (for now they can only be hidden, not deleted, by every member of the project who can edit it (Reviewer and up), in the Context tab); GalsaTra's backups, until they expire (seven daily, four weekly and one monthly). New files of the project are still added while Markdown files is on: turn it off, or add the folder to Folders not to read.", 0);
            ShowButton = Btn("Show my files");
            ShowButton.Click += (s, e) => Load();
            RemoveAllButton = Btn("Remove all from every project");
            // Stays hidden until Draw finds a list that is complete and not empty.
            RemoveAllButton.IsVisible = false;
            RemoveAllButton.Click += async (s, e) => await RemoveAll();

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Avalonia.Thickness(0, 8, 0, 0) };
            buttons.Children.Add(ShowButton);
            buttons.Children.Add(RemoveAllButton);
            NoteBlock = Meta("", 8); NoteBlock.IsVisible = false;
            UnreadableBlock = Meta("", 8); UnreadableBlock.IsVisible = false;
            ProjectsList = new StackPanel { Spacing = 12, Margin = new Avalonia.Thickness(0, 12, 0, 0) };
            ReturnsBlock = Meta("A removed file does not come back with the next runs, but one that you rename and also change counts as new and can come back; so can one removed after a backup that GalsaTra has to restore.", 8);
            Children.Add(HelpBlock);
            Children.Add(buttons);
            Children.Add(ReturnsBlock);
            Children.Add(NoteBlock);
            Children.Add(UnreadableBlock);
            Children.Add(ProjectsList);
        }

        private static TextBlock Meta(string t, double top = 0)
        {
            return new TextBlock { Text = t, FontSize = 13, Foreground = new SolidColorBrush(Tokens.Muted), TextWrapping = TextWrapping.Wrap, Margin = new Avalonia.Thickness(0, top, 0, 0) };
        }

        private static Button Btn(string t)
        {
            var b = new Button { Content = t, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
            b.Classes.Add("default");
            return b;
        }

        /// <summary>
        /// Null or empty text hides the note line, so no blank gap is left behind.
        /// </summary>
        private void Note(string t)
        {
            NoteBlock.Text = t ?? "";
            NoteBlock.IsVisible = !string.IsNullOrEmpty(t);
        }

        /// <summary>
        /// Prefers the service's message and falls back to its code, so an error with no message
        /// still shows something such as ERR_CLIENT.
        /// </summary>
        private static string Said(SharingResult r)
        {
            return !string.IsNullOrEmpty(r.Message) ? r.Message : r.Code;
        }

        // One service call in the background, and only one at a time; the result comes back on the
        // screen's own thread.
        private void Run(Func<SharingResult> work, Action<SharingResult> done)
        {
            // A second call made while one is running is ignored, not queued, so a double click
            // sends only one request.
            if (_svc == null || _busy) return;
            _busy = true;
            SharingResult r = null;
            // An exception from the service call becomes an ERR_CLIENT result carrying its
            // message. This way done always receives a result and _busy is always cleared.
            Background(
                () => { try { r = work(); } catch (Exception ex) { r = new SharingResult { Code = "ERR_CLIENT", Message = ex.Message }; } },
                () => { _busy = false; done(r); });
        }

        /// <summary>
        /// The after argument carries the outcome of a removal. On success it replaces the usual
        /// note; on failure it is put in front of the error text.
        /// </summary>
        public void Load(string after = null)
        {
            List<MineProject> list = null;
            int unreadable = 0;
            // The "Reading..." note is skipped while busy, because Run will drop this call and the
            // note would never be replaced.
            if (!_busy) Note("Reading...");
            Run(() => _svc.Mine(out list, out unreadable), r =>
            {
                ShowButton.Content = "Refresh";
                // On failure the previous list and cards stay on screen; only the note changes.
                if (!r.Ok) { Note((after != null ? after + " " : "") + Said(r)); return; }
                _list = list; _unreadable = unreadable;
                // The empty-list message appears only when nothing was found and no project was
                // unreadable, because an unreadable project may still hold files.
                Note(after ?? (list.Count == 0 && unreadable == 0 ? "No file of yours is in a project's memory." : ""));
                Draw();
            });
        }

        /// <summary>
        /// Rebuilds every card from scratch. Each button's handler captures its own project and
        /// file, so redrawing is the only way the cards change.
        /// </summary>
        private void Draw()
        {
            ProjectsList.Children.Clear();
            UnreadableBlock.Text = _unreadable > 0
                ? string.Format("{0} could not be read now, so this list may not be complete. Removing everything at once is not possible until they can be read; one file or one project at a time is.", MyMemoriesTexts.Projects(_unreadable)) : "";
            UnreadableBlock.IsVisible = _unreadable > 0;
            RemoveAllButton.IsVisible = _unreadable == 0 && _list != null && _list.Count > 0;

            foreach (var p in _list ?? new List<MineProject>())
            {
                // A project is expanded exactly when it has an entry in _open, and that entry is
                // how many of its files to show.
                int shown; var expanded = _open.TryGetValue(p.ProjectId, out shown);
                var card = new StackPanel { Spacing = 4 };
                card.Children.Add(new TextBlock { Text = p.Label + " - " + MyMemoriesTexts.Files(p.Entries.Count) + (p.Member ? "" : " - you are no longer in this project"),
                    FontSize = 14, FontWeight = Tokens.MediumWeight, Foreground = new SolidColorBrush(Tokens.Text), TextWrapping = TextWrapping.Wrap });
                var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                var toggle = Btn(expanded ? "Hide files" : "Show files");
                toggle.Click += (s, e) => Toggle(p.ProjectId);
                var removeAll = Btn("Remove all from this project");
                removeAll.Click += async (s, e) => await RemoveProject(p);
                buttons.Children.Add(toggle); buttons.Children.Add(removeAll);
                card.Children.Add(buttons);
                if (expanded)
                {
                    foreach (var f in p.Entries.Take(shown))
                    {
                        var row = new StackPanel { Spacing = 2, Margin = new Avalonia.Thickness(0, 6, 0, 0) };
                        row.Children.Add(new TextBlock { Text = f.Name, FontSize = 14, Foreground = new SolidColorBrush(Tokens.Text), TextWrapping = TextWrapping.Wrap });
                        row.Children.Add(Meta(f.Details));
                        var fb = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                        var read = Btn("Read"); read.Padding = new Avalonia.Thickness(8, 2);
                        read.Click += (s, e) => Read(p, f);
                        var rm = Btn("Remove"); rm.Padding = new Avalonia.Thickness(8, 2);
                        rm.Click += async (s, e) => await RemoveOne(p, f);
                        fb.Children.Add(read); fb.Children.Add(rm);
                        row.Children.Add(fb);
                        card.Children.Add(row);
                    }
                    if (p.Entries.Count > shown)
                    {
                        var more = Btn("Show more");
                        // Uses the count captured in this draw, so each click adds PageSize to
                        // what was shown: 50 becomes 100.
                        more.Click += (s, e) => { _open[p.ProjectId] = shown + PageSize; Draw(); };
                        card.Children.Add(more);
                    }
                }
                ProjectsList.Children.Add(card);
            }
        }

        /// <summary>
        /// Remove returns true when the project was open, which collapses it and forgets how far it
        /// had been paged. Otherwise the project opens at PageSize.
        /// </summary>
        internal void Toggle(string projectId)
        {
            // Not expanded until the user opens it; "Show more" raises the number shown.
            if (!_open.Remove(projectId)) _open[projectId] = PageSize;
            Draw();
        }

        internal void Read(MineProject p, MineFile f)
        {
            if (_svc == null) return;
            // Checked before the call so the member gets the instruction without a round trip. The
            // result's PresenceRequired flag covers the case where the service still refuses.
            if (!_svc.HasPresence)
            {
                Note("Reading a file needs the code from your email: use Confirm it's you, under Sharing your notes, then choose Read again.");
                return;
            }
            string content = "";
            Run(() => _svc.MineRead(p.ProjectId, f.Id, out content), r =>
            {
                if (!r.Ok) { Note(r.PresenceRequired ? "Reading a file needs the code from your email: use Confirm it's you, under Sharing your notes, then choose Read again." : Said(r)); return; }
                Note("");
                ShowContent(f.Name, content);
            });
        }

        /// <summary>
        /// The last argument is the number of files the member saw in this scope: 1 here, the
        /// project's count for one project, and the sum over all projects for everything.
        /// </summary>
        internal Task RemoveOne(MineProject p, MineFile f)
        {
            return Ask(string.Format("{0} will be removed from the memory of {1}. It cannot be put back.", f.Name, p.Label), "Remove",
                () => _svc.MineRemove("entry", p.ProjectId, f.Id, 1));
        }

        internal Task RemoveProject(MineProject p)
        {
            return Ask(string.Format("Your {0} in the memory of {1} will be removed. They cannot be put back.", MyMemoriesTexts.Files(p.Entries.Count), p.Label), "Remove all from this project",
                () => _svc.MineRemove("project", p.ProjectId, "", p.Entries.Count));
        }

        // Every file of every project, only while every project could be read.
        internal Task RemoveAll()
        {
            // Also refuses while any project is unreadable, matching the hidden button, because
            // the total would miss that project's files.
            if (_list == null || _unreadable > 0) return Task.CompletedTask;
            // For example, projects with 3 and 4 files give a total of 7.
            int total = _list.Sum(x => x.Entries.Count);
            return Ask(string.Format("Your {0} in the memory of {1} will be removed. They cannot be put back.", MyMemoriesTexts.Files(total), MyMemoriesTexts.Projects(_list.Count)), "Remove all from every project",
                () => _svc.MineRemove("all", "", "", total));
        }

        // One confirmation for the three removals, and only one request at a time.
        private async Task Ask(string body, string ok, Func<SharingResult> work)
        {
            if (_svc == null || _busy) return;
            if (!await Confirm("Remove from the project's memory?",
                body + "\n\nA removed file does not come back with the next runs, but one that you rename and also change counts as new and can come back; so can one removed after a backup that GalsaTra has to restore.", ok)) return;
            // Checked again after the dialog closes, because another call may have started while
            // the member was deciding.
            if (_busy) return;
            Note("Removing...");
            Run(work, r =>
            {
                // Even a failed removal reloads the list, so the cards show what the server still
                // holds, with the error as the note.
                if (!r.Ok) { Load(Said(r)); return; }
                // Missing fields count as zero. With removed 3, files_left 1 and context_pending
                // 0, the note is "Removed:" with the three-file text, followed by the sentence
                // about one file whose encrypted copy is still to be deleted.
                int removed = HarvestSharingService.Int(r.Data, "removed", 0);
                int left = HarvestSharingService.Int(r.Data, "files_left", 0);
                int pending = HarvestSharingService.Int(r.Data, "context_pending", 0);
                Load(string.Format("Removed: {0}.", MyMemoriesTexts.Files(removed))
                    + (pending > 0 ? " What was written from them in the project's context is hidden already; its cleaning finishes the next time you open this list." : "")
                    + (left > 0 ? string.Format(" {0} can no longer be read, but the encrypted copy on the server is still to be deleted: it is tried again when you open this list.", MyMemoriesTexts.Files(left)) : ""));
            });
        }
    }
}
