/*
 * Builds one timeline entry as a vertical stack of selectable text: title, byline with a copy
 * icon, entry code chips, body sections, an optional performance block, and a technical details
 * toggle with the technical sections and footer. The constructor places everything once from the
 * model and item. Clicks on the link, file table sorting and all-files requests are only passed
 * back to the model. Every placed string is recorded in Texts and every section caption in
 * Captions. FocusedKey and FocusKey let a caller save which inner control had focus and move focus
 * to its counterpart in a newly built article.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using GalsaTra.App.Areas.Syndication;
using GalsaTra.App.Theme;
using Tk = GalsaTra.App.Theme.Tokens;


namespace GalsaTra.App.Areas.Timeline
{
    /// <summary>
    /// One timeline entry as a full width article: a title, a byline with a copy icon, the entry codes,
    /// the activity sections, and (behind Technical details) the technical sections and a footer.
    /// Every label and value is selectable; Ctrl+C when nothing is selected copies the entry as text.
    /// </summary>
    internal sealed class ActivityArticle : StackPanel
    {
        public const double LineH = 24;     //title line height
        public const double ByLineH = 22;   //byline and section line height
        public const double CodePx = 13;    //code and secondary text size
        /// <summary>
        /// Read for time zone, current time and detail state, and told about technical, sort and
        /// all-files changes; the article never changes its own children after construction.
        /// </summary>
        private readonly ActivityModel _m;
        private readonly ActivityFeed.Item _it;
        public ActLink TechLink { get; private set; }
        public ActFileTable FileTable { get; private set; }
        public ActCopyIcon CopyIcon { get; private set; }
        public ActCodeChip OwnCode { get; private set; }
        public ActCodeChip RefCode { get; private set; }
        public TextBlock Byline { get; private set; }
        public TextBlock TitleBlock { get; private set; }
        /// <summary>The placed performance diagnostic section, or null when none was given.</summary>
        public Control Performance { get; private set; }
        /// <summary>
        /// Raised with the copied text by the byline copy icon and by both code chips.
        /// </summary>
        public event Action<string> CopyRequested;
        /// <summary>The captions of the placed sections.</summary>
        public readonly List<string> Captions = new List<string>();
        /// <summary>Every visible text (captions, values, file table cells).</summary>
        public readonly List<string> Texts = new List<string>();
        /// <summary>All code links placed in this entry.</summary>
        public readonly List<CodeLinkView> CodeLinkViews = new List<CodeLinkView>();
        /// <summary>
        /// Both may be null; they are only handed on to CodeLinks.AddLinked for plain text runs.
        /// </summary>
        private readonly Func<string, CodeTarget> _codeLookup;
        private readonly System.Action<CodeTarget> _openCode;

        /// <summary>
        /// Children are added in a fixed order (title, byline bar, codes, body), so the visual
        /// order and the order of Texts match.
        /// </summary>
        public ActivityArticle(ActivityModel m, ActivityFeed.Item it, double width, bool showTitle,
            Control performance = null, Func<string, CodeTarget> codeLookup = null, System.Action<CodeTarget> openCode = null)
        {
            _m = m; _it = it;
            Orientation = Avalonia.Layout.Orientation.Vertical;
            Width = width;
            _codeLookup = codeLookup; _openCode = openCode;
            // Lets the article itself hold focus, so the Ctrl+C handler below still receives keys
            // when no inner control is focused.
            Focusable = true;
            Avalonia.Automation.AutomationProperties.SetName(this, "Activity entry");
            // Read once, so the byline, copy text, technical sections and footer all use the same
            // zone and time.
            var zone = m.Zone; var now = m.NowLocal;

            if (showTitle)
            {
                TitleBlock = new SelectableTextBlock
                {
                    Text = ActivityFeed.DisplayTitle(it),
                    FontSize = 16, FontWeight = ActUi.Medium, FontFamily = ActUi.UiFont,
                    Foreground = ActUi.B(Tk.Heading),
                    TextWrapping = TextWrapping.Wrap, MaxLines = 3,
                    TextTrimming = TextTrimming.CharacterEllipsis, LineHeight = LineH,
                    Margin = new Thickness(0, 0, 0, 6)
                };
                Children.Add(TitleBlock); Texts.Add(TitleBlock.Text);
            }

            // The byline with the copy icon at its trailing (right) edge.
            var bar = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            var byText = ActivityText.ArticleByline(it, now, zone);
            // A long byline wraps to at most three lines; the tooltip holds it whole.
            Byline = new SelectableTextBlock
            {
                Text = byText,
                FontSize = 14, FontFamily = ActUi.UiFont, Foreground = ActUi.B(Tk.Text),
                TextWrapping = TextWrapping.Wrap, MaxLines = 3,
                TextTrimming = TextTrimming.CharacterEllipsis, LineHeight = ByLineH,
                Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Top
            };
            ToolTip.SetTip(Byline, byText);
            bar.Children.Add(Byline);
            Texts.Add(byText);
            // The copy text is built when the copy happens, not when the article is built.
            CopyIcon = new ActCopyIcon(() => ActivityText.CopyText(it, zone), Tk.Bg,
                "Copy this activity")
            { VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, -3, 0, 0) };
            ToolTip.SetTip(CopyIcon, "Copy");
            // The tooltip switches to "Copied" and is not reset by this code.
            CopyIcon.Copied += t =>
            {
                ToolTip.SetTip(CopyIcon, "Copied");
                CopyRequested?.Invoke(t);
            };
            Grid.SetColumn(CopyIcon, 1); bar.Children.Add(CopyIcon);
            Children.Add(bar);

            // The entry's own code as a chip (no label), and a referenced entry's code on its own
            // row behind an "About" label; both chips copy their code.
            if (it.EntryCode)
            {
                string own = ActivityFeed.RowCodeOf(it);
                // When the row is itself a reference, the reference chip is suppressed and the own
                // chip's accessible name says "of this chat".
                bool parent = ActivityFeed.RowIsRef(it);
                bool showOwn = ActivityFeed.IsCode(own), showRef = ActivityFeed.IsCode(it.RefCode) && !parent;
                // The codes panel is added only when at least one chip will appear, so there is no
                // empty row with its margin.
                if (showOwn || showRef)
                {
                    var codes = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal,
                        Margin = new Thickness(0, 8, 0, 0) };
                    if (showOwn)
                    {
                        OwnCode = new ActCodeChip(own) { Margin = new Thickness(0, 0, 16, 8) };
                        Avalonia.Automation.AutomationProperties.SetName(OwnCode,
                            "Code " + own + (parent ? " of this chat" : " of this entry") + ", copies the code");
                        OwnCode.Copied += c => CopyRequested?.Invoke(c);
                        codes.Children.Add(OwnCode);
                    }
                    if (showRef)
                    {
                        var row = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 0, 0, 8) };
                        string aboutLabel = ActivityText.AboutLabel(it);
                        row.Children.Add(new TextBlock { Text = aboutLabel, FontSize = CodePx, FontFamily = ActUi.UiFont,
                            Foreground = ActUi.B(Tk.Muted), VerticalAlignment = VerticalAlignment.Center });
                        RefCode = new ActCodeChip(it.RefCode);
                        Avalonia.Automation.AutomationProperties.SetName(RefCode, aboutLabel + " " + it.RefCode + ", copies the code");
                        RefCode.Copied += c => CopyRequested?.Invoke(c);
                        row.Children.Add(RefCode);
                        codes.Children.Add(row);
                        Texts.Add(aboutLabel);
                    }
                    Children.Add(codes);
                }
            }

            // The activity sections in the article body.
            var body = new StackPanel { Orientation = Avalonia.Layout.Orientation.Vertical, Margin = new Thickness(0, 20, 0, 0) };
            AddSections(body, ActivityText.Sections(it), width);
            if (performance != null)
            {
                // A 16 pixel spacer separates the performance block from the sections, but only if
                // there are sections above it.
                if (body.Children.Count > 0) body.Children.Add(new Border { Height = 16 });
                body.Children.Add(performance);
                Performance = performance;
            }
            // The technical details link under everything, after an 18 pixel gap.
            if (body.Children.Count > 0) body.Children.Add(new Border { Height = 18 });
            string techLabel = m.DetailTechnical ? "Hide technical details" : "Technical details ›";
            // Only flips the model's flag; the label and the technical sections are chosen from
            // DetailTechnical at construction time.
            TechLink = new ActLink(techLabel, () => { _m.SetTechnical(!_m.DetailTechnical); }, 14);
            // The accessible name drops the trailing arrow and space, so screen readers hear
            // "Technical details".
            Avalonia.Automation.AutomationProperties.SetName(TechLink, m.DetailTechnical ? "Hide technical details" : "Technical details ›".TrimEnd('›', ' '));
            body.Children.Add(TechLink); Texts.Add(techLabel);
            if (m.DetailTechnical)
            {
                body.Children.Add(new Border { Height = 16 });
                AddSections(body, ActivityText.TechnicalSections(it, zone), width);
                body.Children.Add(new Border { Height = 14 });
                var foot = Rich(ActivityText.Footer(it, zone), CodePx, Tk.Muted, 0);
                body.Children.Add(foot);
            }
            Children.Add(body);
            // Tunnel routing lets the article see the key before its children; events already
            // handled are ignored.
            AddHandler(InputElement.KeyDownEvent, (_, e) =>
            {
                // Control or Meta both count, so Ctrl+C, Ctrl+Insert and the Meta combinations all
                // copy.
                bool copy = (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0;
                if (e.Handled || !copy || (e.Key != Key.C && e.Key != Key.Insert)) return;
                //a selection inside the article wins over copying the entry as text
                if (e.Source is SelectableTextBlock tb && !string.IsNullOrEmpty(tb.SelectedText)) return;
                // Marking the event handled stops the same keypress from being acted on further
                // down the route.
                e.Handled = true; CopyIcon.Fire();
            }, RoutingStrategies.Tunnel, handledEventsToo: false);
        }

        /// <summary>
        /// Appends each section's caption row and then either a file table or one text block per
        /// line. tw is the available width; all placed text is recorded in Texts.
        /// </summary>
        private void AddSections(StackPanel b, List<ActivityText.Section> secs, double tw)
        {
            foreach (var s in secs)
            {
                // a 16 pixel gap between sections, unless a spacer already ends the panel
                if (b.Children.Count > 0)
                {
                    // A gap is added unless the last child is a spacer Border, meaning it has no
                    // child and a positive height. The first section in an empty panel gets no
                    // gap.
                    if (!(b.Children[b.Children.Count - 1] is Border gap) || gap.Child != null || gap.Height <= 0)
                        b.Children.Add(new Border { Height = 16 });
                }
                // The first line of a files section is shown beside the caption only when the
                // entry has more than 12 files, for example 13. In every other case a non-empty
                // files section's lines are not shown at all.
                var lead = s.Kind == "files" && s.Files.Count > 0 && _it.FilesCount > 12 && s.Lines.Count > 0
                    ? s.Lines[0] : "";
                var head = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, Height = ByLineH };
                head.Children.Add(new SelectableTextBlock { Text = s.Caption,
                    FontSize = 14, FontWeight = FontWeight.Bold, FontFamily = ActUi.UiFont,
                    Foreground = ActUi.B(Tk.Heading), TextTrimming = TextTrimming.CharacterEllipsis });
                if (lead.Length > 0)
                {
                    head.Children.Add(new TextBlock { Text = lead, FontSize = CodePx, FontFamily = ActUi.UiFont, Foreground = ActUi.B(Tk.Muted),
                        Margin = new Thickness(0, 1, 0, 0) });
                    Texts.Add(lead);
                }
                b.Children.Add(head);
                Captions.Add(s.Caption);
                Texts.Add(s.Caption);
                if (s.Kind == "files" && s.Files.Count > 0)
                {
                    // The table width keeps 10 pixels of slack but never drops below 60: tw 400
                    // gives 390, and tw 50 gives 60.
                    var table = ActivityText.BuildFileTable(_it, Math.Max(60, tw - 10),
                        _m.DetailAllFiles, _m.Highlight, _m.DetailSort, _m.DetailSortDesc,
                        _m.NowLocal, _m.Zone);
                    var grid = new ActFileTable(table, tw, _m.DetailSort, _m.DetailSortDesc) { Margin = new Thickness(0, 0, 0, 4) };
                    // Sort and show-all requests only reach the model; this table is not changed
                    // in place.
                    grid.SortRequested += c => _m.SortBy(c);
                    grid.AllFilesRequested += all => _m.ShowAllFiles(all);
                    // With several files sections, FileTable keeps the last one built.
                    FileTable = grid; b.Children.Add(grid);
                    // Header titles and the cell strings of the table
                    foreach (var c in table.Columns) Texts.Add(c.Title);
                    // Empty cell values are skipped, so Texts holds only visible strings.
                    foreach (var r in table.Rows)
                        foreach (var v in new[] { r.Name, r.Folder, r.Change, r.Size, r.Time })
                            if (!string.IsNullOrEmpty(v)) Texts.Add(v);
                    if (table.ShowFewer) Texts.Add("Show fewer");
                }
                else
                {
                    foreach (var l in s.Lines)
                    {
                        // The match is ordinal and case-sensitive, so only test lines starting
                        // with "Failed" are drawn in the danger color.
                        var fg = s.Kind == "tests" && l.StartsWith("Failed", StringComparison.Ordinal)
                            ? Tk.Danger : Tk.Text;
                        // Summary lines are capped at four lines with an ellipsis, and Rich then
                        // gives them a full-text tooltip; other lines wrap freely.
                        var tbx = Rich(l, 14, fg, maxLines: s.Kind == "summary" ? 4 : 0);
                        b.Children.Add(tbx);
                    }
                }
            }
        }

        // ---- keyboard focus, restorable after a rebuild ----
        internal string FocusedKey()
        {
            // Checks are made in a fixed order and return the first focused control's key; sort
            // cells give "sort:" followed by their column key. Null means nothing tracked has
            // focus.
            if (TechLink != null && TechLink.IsFocused) return "tech";
            if (CopyIcon != null && CopyIcon.IsFocused) return "copy";
            if (OwnCode != null && OwnCode.IsFocused) return "own";
            if (RefCode != null && RefCode.IsFocused) return "ref";
            if (FileTable != null)
            {
                if (FileTable.MoreRow != null && FileTable.MoreRow.IsFocused) return "more";
                if (FileTable.FewerLink != null && FileTable.FewerLink.IsFocused) return "fewer";
                foreach (var kv in FileTable.SortCells) if (kv.Value.IsFocused) return "sort:" + kv.Key;
            }
            return null;
        }
        internal bool FocusKey(string key)
        {
            if (string.IsNullOrEmpty(key)) return false;
            Control target = null;
            switch (key)
            {
                case "tech": target = TechLink; break;
                case "copy": target = CopyIcon; break;
                case "own": target = OwnCode; break;
                case "ref": target = RefCode; break;
                // A saved "more" prefers FewerLink and falls back to MoreRow, and "fewer" does the
                // reverse, so focus lands on whichever of the two exists in the rebuilt table.
                case "more": target = FileTable?.FewerLink ?? FileTable?.MoreRow; break;
                case "fewer": target = FileTable?.MoreRow ?? FileTable?.FewerLink; break;
            }
            if (target == null && key.StartsWith("sort:", StringComparison.Ordinal) && FileTable != null)
                if (int.TryParse(key.Substring(5), out var c) && FileTable.SortCells.TryGetValue(c, out var cell)) target = cell;
            if (target == null) return false;
            // Any exception from Focus is reported as false, the same as a missing target.
            try { return target.Focus(NavigationMethod.Directional); } catch { return false; }
        }

        /// <summary>
        /// The text placed on the clipboard by the last handled selection copy.
        /// </summary>
        internal string LastCopiedSelection { get; private set; }

        //word joiner after slashes, backslashes and hyphens inside code runs; it is stripped again on copy
        internal const char WordJoiner = '\u2060';
        /// <summary>
        /// Adds U+2060 WORD JOINER after every '/', '\\' and '-', so "a/b-c" gains two joiners.
        /// Null becomes an empty string.
        /// </summary>
        internal static string Glued(string code)
        {
            var sb = new System.Text.StringBuilder();
            foreach (var c in code ?? "")
            {
                sb.Append(c);
                if (c == '/' || c == '\\' || c == '-') sb.Append(WordJoiner);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Builds a wrapping selectable block from tokenized text, with code tokens in the code
        /// font and plain tokens projected through CodeLinks. A positive maxLines adds trimming and
        /// a tooltip; zero leaves the text unbounded.
        /// </summary>
        internal SelectableTextBlock Rich(string text, double size, Color c, int maxLines)
        {
            var tb = new SelectableTextBlock { FontSize = size, FontFamily = ActUi.UiFont, Foreground = ActUi.B(c),
                TextWrapping = TextWrapping.Wrap, LineHeight = ByLineH, Margin = new Thickness(0, 0, 0, 4) };
            if (maxLines > 0) { tb.MaxLines = maxLines; tb.TextTrimming = TextTrimming.CharacterEllipsis; }
            //code runs in the code font; plain runs go through the code link projection
            var ins = new InlineCollection();
            // first suppresses a leading break or space. Empty tokens are skipped before first is
            // cleared, so they never cause one.
            bool first = true;
            foreach (var tok in ActivityText.Tokens(text))
            {
                if (tok.Text.Length == 0) continue;
                if (tok.Break && !first) ins.Add(new LineBreak());
                else if (tok.Space && !first) ins.Add(new Run(" "));
                if (tok.Code)
                    ins.Add(new Run(Glued(tok.Text))
                    {
                        FontFamily = ActUi.CodeFont, FontSize = CodePx,
                        Foreground = ActUi.B(Tk.CodeText), Background = ActUi.B(Tk.MutedBg)
                    });
                else CodeLinks.AddLinked(ins, tok.Text, _codeLookup, _openCode, tb, r => r, CodeLinkViews);
                first = false;
            }
            tb.Inlines = ins;
            tb.CopyingToClipboard += (_, e) =>
            {
                // Only selections holding joiners or embedded objects are handled here
                var selText = tb.SelectedText ?? "";
                // Selections without joiners or object replacement characters are left to the
                // default copy.
                if (selText.IndexOf(WordJoiner) < 0 && selText.IndexOf('\uFFFC') < 0) return;
                e.Handled = true;
                // The selected span restored, with the joiners removed
                var sel = CodeLinks.Restore(tb.Inlines, System.Math.Min(tb.SelectionStart, tb.SelectionEnd), selText)
                    .Replace(WordJoiner.ToString(), "");
                // Set before the clipboard is touched, so it holds the text even when no clipboard
                // is available or the write fails.
                LastCopiedSelection = sel;
                try
                {
                    var cb = TopLevel.GetTopLevel(tb)?.Clipboard;
                    // The write is not awaited, and any exception it throws synchronously is
                    // swallowed.
                    if (cb != null) Avalonia.Input.Platform.ClipboardExtensions.SetTextAsync(cb, sel);
                }
                catch { }
            };
            // Backticks are removed for the tooltip and Texts: "Run `x`" becomes "Run x".
            var plain = (text ?? "").Replace("`", "");
            if (maxLines > 0) ToolTip.SetTip(tb, plain);
            Texts.Add(plain);
            return tb;
        }
    }
}
