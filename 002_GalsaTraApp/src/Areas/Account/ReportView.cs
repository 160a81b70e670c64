/*
 * Builds a report form in code and re-arranges one fixed set of controls into one or two columns
 * whenever the scroll viewer changes size. AccountPages creates the controls once. Build detaches
 * them and places them in freshly created panels, so their text, selection and check state carry
 * over between layouts. Attachments are kept as paths with decoded preview bitmaps, and
 * RenderAttachments and RenderDetails redraw from that state after every change. BuildPayload
 * feeds both the details panel and DoSend. DoSend checks the description, sends through the
 * service, then clears the form and shows the receipt box.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Account
{
    // Report a problem / Send feedback page. Left column: Type and Description. Right column:
    // Screenshots, the included-details toggle and panel. Send and its status line sit below both.
    //
    // The page is composed in C# rather than XAML because the column sizes depend on the measured
    // width of the content area; narrow widths stack the two columns.
    public sealed class ReportView : UserControl
    {
        /// <summary>
        /// When null, the constructor skips the prefills and the Send wiring, DoSend returns after
        /// validation, and BuildPayload uses no detail rows.
        /// </summary>
        private readonly IReportService _svc;
        /// <summary>
        /// Optional; supplies the page label, prefilled type, description, attachment and checkbox,
        /// and stores the last sent report.
        /// </summary>
        private readonly ReportContext _ctx;
        // Clock for report timestamps (UTC).
        private readonly Func<DateTime> _now = () => DateTime.UtcNow;

        /// <summary>
        /// These controls come from AccountPages and are only re-parented by Build, never
        /// recreated, so their user-entered state persists across relayouts.
        /// </summary>
        public TextBlock TitleBlock { get; }
        public TextBlock SubtitleBlock { get; }
        public SegmentedChoice Types { get; }
        public TextBox Description { get; }
        public SnCheckBox Details { get; }
        public TextLink ViewDetailsLink { get; }
        public Button SendButton { get; }
        public TextBlock Status { get; }
        public Border SentBox { get; }
        public TextBlock SentTitle { get; }
        public TextBlock SentBody { get; }
        /// <summary>
        /// Changes only when Relayout actually rebuilds.
        /// </summary>
        public bool TwoColumns { get; private set; }
        /// <summary>
        /// Updated on every Relayout, even when the rebuild is skipped; PlaceStatus and
        /// RenderDetails read it.
        /// </summary>
        public double ColumnW { get; private set; }

        private readonly ScrollViewer _scroll;
        private readonly Border _root;
        /// <summary>
        /// Attached paths in the order added. AddAttachment caps the list at five but does not
        /// check for duplicates, so a path added twice appears twice and shares one preview entry.
        /// </summary>
        private readonly List<string> _attachments = new List<string>();
        /// <summary>
        /// Keyed by path. AddAttachment fills it before adding the path, and RenderAttachments
        /// reads it.
        /// </summary>
        private readonly Dictionary<string, Bitmap> _previews = new Dictionary<string, Bitmap>();
        /// <summary>
        /// Whether the details panel is shown; when true, every change that affects the payload
        /// re-renders it.
        /// </summary>
        private bool _detOpen;
        private bool _dragHover;
        /// <summary>
        /// Set while a send is in flight so a second DoSend returns immediately.
        /// </summary>
        private bool _sending;
        /// <summary>
        /// Null at first, so the first Relayout always builds.
        /// </summary>
        private string _layoutKey;
        private readonly string _pageLabel;

        private readonly Border _detBox;
        private readonly Grid _drop;
        private readonly Rectangle _dropFrame;
        private readonly StackPanel _dropEmpty;
        private readonly StackPanel _dropFull;
        private readonly WrapPanel _thumbs;
        private readonly TextLink _more;
        private readonly TextLink _browse;
        /// <summary>
        /// Null until the first Build, so PlaceStatus does nothing before then.
        /// </summary>
        private Grid _actionRow; // holds Send + Status (two rows when they do not fit beside each other)

        public int AttachmentCount { get { return _attachments.Count; } }
        public bool DetailsOpen { get { return _detOpen; } }
        public Border DetailsBox { get { return _detBox; } }
        public string PageLabel { get { return _pageLabel; } }

        /// <summary>
        /// Fills and shows the receipt box; also handed to the context as a callback to show a
        /// remembered report. Today's sends show only the time, such as 09:05; older ones use the
        /// day, month and time form. An empty type label falls back to the first label.
        /// </summary>
        private void ShowSent(string id, string typeLabel, DateTime utc, bool remembered)
        {
            DateTime local = utc.ToLocalTime();
            string when = local.Date == _now().ToLocalTime().Date
                ? local.ToString("HH:mm", CultureInfo.InvariantCulture)
                : local.ToString("d MMM HH:mm", CultureInfo.InvariantCulture);
            string kind = string.IsNullOrEmpty(typeLabel) ? ReportPayload.TypeLabels[0] : typeLabel;
            SentTitle.Text = remembered ? "Last report sent" : "Report sent";
            SentBody.Text = remembered
                ? ReportTexts.LastSentBody(kind, when, id)
                : ReportTexts.SentBody(kind, when, id);
            SentBox.IsVisible = true;
        }

        /// <summary>
        /// Each call makes new brushes. While a drag hovers, the stroke is primary and the fill
        /// pale primary; otherwise the stroke is the border colour and the fill transparent.
        /// </summary>
        private void PaintDrop()
        {
            _dropFrame.Stroke = new SolidColorBrush(_dragHover ? Tokens.Primary : Tokens.Border, 1);
            _dropFrame.Fill = _dragHover ? new SolidColorBrush(Tokens.PalePrimary, 1) : Brushes.Transparent;
        }

        // Re-measures on every content-area resize (maximize/restore, the system scrollbar appearing or
        // disappearing, sidebar collapse) and rebuilds only when the layout changes.
        private void Relayout()
        {
            // Before the viewer has been measured its width is 0, so a fixed fallback width is
            // used instead.
            double available = _scroll.Bounds.Width > 0 ? _scroll.Bounds.Width : 904;
            double colW = AccountLayout.ReportColumnWidth(available);
            _root.Width = colW;
            _root.Margin = new Thickness(AccountLayout.Gutter(available), 0, 0, 40);

            bool two = AccountLayout.ReportTwoColumns(available);
            // The key packs three choices: column count, whether details rows stack, and whether
            // the column is under 640 px. With two columns, unstacked details and colW 700 the key
            // is "2sw"; shrinking colW to 620 gives "2sn" and triggers a rebuild.
            string key = (two ? "2" : "1") + (AccountLayout.ReportDetailsStacked(colW) ? "S" : "s") + (colW < 640 ? "n" : "w");
            ColumnW = colW;
            // Same key: only the root width, margin and ColumnW change. Sizes that Build derived
            // from colW, such as the title size and left column width, keep their last values, and
            // PlaceStatus is not re-run.
            if (key == _layoutKey)
            {
                return;
            }
            _layoutKey = key;
            TwoColumns = two;
            Build(colW, two);
        }

        /// <summary>
        /// A control can have only one parent, so it must leave its old panel before Build adds it
        /// elsewhere. Parents of other kinds are left untouched.
        /// </summary>
        private static void Detach(Control c)
        {
            if (c.Parent is Panel p) p.Children.Remove(c);
            else if (c.Parent is Decorator d) d.Child = null;
            else if (c.Parent is ContentControl cc) cc.Content = null;
        }

        /// <summary>
        /// Each call returns a new caption with a bottom margin of 8; callers override the margin
        /// where they need top spacing.
        /// </summary>
        private static TextBlock Cap(string t)
        {
            var tb = new TextBlock
            {
                Text = t,
                FontSize = 14,
                Foreground = new SolidColorBrush(Tokens.Heading, 1),
                Margin = new Thickness(0, 0, 0, 8)
            };
            return tb;
        }

        private void Build(double colW, bool two)
        {
            // Pull the content controls out of whichever column layout they currently live in, then
            // rebuild for the new width. Their state survives untouched.
            foreach (Control c in new Control[] { TitleBlock, SubtitleBlock, SentBox, Types, Description, _drop,
                                                  Details, ViewDetailsLink, _detBox, SendButton, Status })
            {
                Detach(c);
            }

            TitleBlock.FontSize = AccountLayout.ReportTitleSize(colW);
            // The header is the single child of _root: title, subtitle and receipt box, then the
            // panel holding everything else.
            var header = new StackPanel();
            header.Children.Add(TitleBlock);
            header.Children.Add(SubtitleBlock);
            header.Children.Add(SentBox);

            var left = new StackPanel();
            var right = new StackPanel();

            left.Children.Add(Cap("Type"));
            // In two columns, Types is limited to the left column's width; in one column, to the
            // full width.
            Types.MaxWidth = two ? AccountLayout.ReportLeftWidth(colW) : colW;
            left.Children.Add(Types);

            var descCap = Cap("Description");
            descCap.Margin = new Thickness(0, 24, 0, 8);
            left.Children.Add(descCap);
            left.Children.Add(Description);

            var shotsCap = Cap("Screenshots (optional)");
            // In two columns the screenshots caption keeps no top margin, so it lines up with the
            // Type caption at the top of the left column.
            if (!two) shotsCap.Margin = new Thickness(0, 24, 0, 8);
            right.Children.Add(shotsCap);

            // Reset on every build; in two columns the SizeChanged handler below then adjusts it.
            _drop.MinHeight = 180;
            right.Children.Add(_drop);

            var extrasRow = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 20, 0, 0) };
            Details.Margin = new Thickness(0, 0, 16, 4);
            extrasRow.Children.Add(Details);
            extrasRow.Children.Add(ViewDetailsLink);
            right.Children.Add(extrasRow);

            _detBox.Margin = new Thickness(0, 12, 0, 0);
            right.Children.Add(_detBox);

            // Despite its name, this panel holds the columns, the separator and the Send row.
            var status = new StackPanel { Margin = new Thickness(0, 36, 0, 0) };
            if (two)
            {
                // The column spec is the left width, a 40 px gap, then the rest; for a left width
                // of 400 it reads "400,40,*". Invariant culture keeps a fractional width like
                // 412.5 written with a dot rather than a comma, which the spec would read as a
                // column separator.
                var grid = new Grid { ColumnDefinitions = new ColumnDefinitions(
                    AccountLayout.ReportLeftWidth(colW).ToString(CultureInfo.InvariantCulture)
                    + ",40,*") };
                // Left stays in column 0 by default.
                Grid.SetColumn(right, 2);
                grid.Children.Add(left);
                grid.Children.Add(right);
                status.Children.Add(grid);
                // Attached to the new left panel on each build; the old panel and its handler are
                // discarded with the old tree.
                left.SizeChanged += (s, e) =>
                {
                    // Keep the drop zone reaching down to the bottom of the description.
                    double avail = Description.Bounds.Bottom - shotsCap.Bounds.Height - shotsCap.Margin.Bottom;
                    if (avail > 0)
                    {
                        _drop.MinHeight = Math.Max(140, avail);
                    }
                };
            }
            else
            {
                // One column: the right column's controls stack below the left.
                status.Children.Add(left);
                status.Children.Add(right);
            }

            status.Children.Add(new Border { Height = 1, Background = new SolidColorBrush(Tokens.Border, 1), Margin = new Thickness(0, 32, 0, 24) });
            // Send and the status message: beside each other when the message fits next to the button,
            // otherwise the message goes on its own line under them (PlaceStatus decides).
            _actionRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), RowDefinitions = new RowDefinitions("Auto,Auto") };
            Grid.SetColumn(SendButton, 1);
            _actionRow.Children.Add(SendButton);
            _actionRow.Children.Add(Status);
            status.Children.Add(_actionRow);

            header.Children.Add(status);

            // Replaces the previous tree, which is now empty of reused controls.
            _root.Child = header;
            // Re-places the current message against the new ColumnW.
            PlaceStatus();
            // Details are rebuilt because row stacking depends on ColumnW.
            if (_detOpen)
            {
                RenderDetails();
            }
        }

        // The message beside Send only when it fits into the space left of the button, measured
        // against its text at 14px; otherwise left-aligned on its own line.
        private void PlaceStatus()
        {
            if (_actionRow == null)
            {
                return;
            }
            string txt = Status.Text ?? "";
            // Measures the message at 14 px in the listed font family, rounded up, plus 6 px
            // slack. An empty message measures 0 and always counts as fitting.
            double msgW = txt.Length == 0 ? 0
                : Math.Ceiling(new FormattedText(txt, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    new Typeface("Segoe UI, Helvetica Neue, $Default"), 14, Brushes.Black).Width) + 6;
            // With ColumnW 600 and a 120 px button, cellW is 464, so a 300 px message sits beside
            // Send. If the button's Width is NaN, cellW is NaN, the comparison is false, and the
            // message always goes below.
            double cellW = ColumnW - SendButton.Width - 16;
            bool beside = msgW <= cellW;
            if (beside)
            {
                // Same row as Send, right-aligned with a 16 px gap before the button.
                Grid.SetRow(Status, 0);
                Grid.SetColumn(Status, 0);
                Grid.SetColumnSpan(Status, 1);
                Status.TextAlignment = TextAlignment.Right;
                Status.VerticalAlignment = VerticalAlignment.Center;
                Status.Margin = new Thickness(0, 0, 16, 0);
            }
            else
            {
                // Second row spanning both columns, left-aligned with 8 px above.
                Grid.SetRow(Status, 1);
                Grid.SetColumn(Status, 0);
                Grid.SetColumnSpan(Status, 2);
                Status.TextAlignment = TextAlignment.Left;
                Status.VerticalAlignment = VerticalAlignment.Top;
                Status.Margin = new Thickness(0, 8, 0, 0);
            }
            StatusBeside = beside;
        }

        // Exposed for the tests: whether the last status message ended up on Send's row.
        public bool StatusBeside { get; private set; }

        /// <summary>
        /// Placement is recomputed on every message, because the text width decides which row it
        /// uses.
        /// </summary>
        private void SetStatus(string t, Color c)
        {
            Status.Text = t ?? "";
            Status.Foreground = new SolidColorBrush(c, 1);
            PlaceStatus();
        }

        /// <summary>
        /// Errors use the danger colour, everything else muted; an empty string clears the line.
        /// </summary>
        private void StatusMsg(string t, bool err)
        {
            SetStatus(t, err ? Tokens.Danger : Tokens.Muted);
        }

        public void ToggleDetails()
        {
            _detOpen = !_detOpen;
            RenderDetails();
        }

        // The payload as it would be sent with the current form state.
        public ReportPayload BuildPayload()
        {
            List<string[]> rows = null;
            try { rows = _svc != null ? _svc.DetailRows(_pageLabel) : null; }
            catch { /* optional context */ }
            if (rows == null)
            {
                rows = new List<string[]>();
            }
            bool include = Details.IsChecked;
            int idx = Types.SelectedIndex;
            // Unlike DoSend, which falls back to the first label, an out-of-range index here
            // yields "".
            string typeLabel = (idx >= 0 && idx < ReportPayload.TypeLabels.Length) ? ReportPayload.TypeLabels[idx] : "";
            return ReportPayload.Build(
                (Description.Text ?? "").Trim(),
                ReportPayload.TypeKey(idx),
                typeLabel,
                rows,
                ReportPayload.SentRows(rows, include),
                _attachments,
                include,
                () => _svc != null ? _svc.InstallId() : null,
                _now());
        }

        // The rows shown in the details panel on its last render. Set on every render for the tests.
        public List<string[]> ShownDetailRows { get; private set; }

        /// <summary>
        /// The link text and panel visibility are always updated, but the contents are rebuilt only
        /// while open. The contents come from BuildPayload, so the panel lists what a send would
        /// include at this moment.
        /// </summary>
        private void RenderDetails()
        {
            ViewDetailsLink.Text = _detOpen ? "Hide included details" : "View included details";
            _detBox.IsVisible = _detOpen;
            if (!_detOpen)
            {
                return;
            }
            // Narrow columns put each value under its key; wider ones use a 150 px key column.
            bool stacked = AccountLayout.ReportDetailsStacked(ColumnW);
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock { Text = "INCLUDED WITH THE REPORT", FontSize = 13, FontWeight = Tokens.MediumWeight,
                Foreground = new SolidColorBrush(Tokens.Muted, 1), Margin = new Thickness(0, 0, 0, 8) });
            ShownDetailRows = ReportPayload.IncludedRows(BuildPayload());
            foreach (string[] kv in ShownDetailRows)
            {
                var k = new TextBlock { Text = kv[0], FontSize = 13, Foreground = new SolidColorBrush(Tokens.Muted, 1), TextWrapping = TextWrapping.Wrap };
                var v = new TextBlock { Text = kv[1], FontSize = 13, Foreground = new SolidColorBrush(Tokens.Text, 1), TextWrapping = TextWrapping.Wrap };
                if (stacked)
                {
                    var pair = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
                    pair.Children.Add(k);
                    pair.Children.Add(v);
                    stack.Children.Add(pair);
                }
                else
                {
                    var g = new Grid { ColumnDefinitions = new ColumnDefinitions("150,*"), Margin = new Thickness(0, 0, 0, 2), MinHeight = 20 };
                    k.Margin = new Thickness(0, 0, 10, 0);
                    Grid.SetColumn(v, 1);
                    g.Children.Add(k);
                    g.Children.Add(v);
                    stack.Children.Add(g);
                }
            }
            // The off notice appears only when the checkbox is clear; the final line is always
            // shown.
            if (!Details.IsChecked)
            {
                stack.Children.Add(new TextBlock { Text = "Technical details are off: no account details, install ID, version, Windows or page are sent.",
                    FontSize = 13, Foreground = new SolidColorBrush(Tokens.Muted, 1), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
            }
            stack.Children.Add(new TextBlock { Text = "No passwords or project file contents.", FontSize = 13, FontWeight = Tokens.MediumWeight,
                Foreground = new SolidColorBrush(Tokens.Text, 1), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
            _detBox.Child = stack;
        }

        /// <summary>
        /// Switches between the empty and filled drop-zone states. The "more" link is disabled at
        /// five attachments. The thumbnails are rebuilt from a copy of the list.
        /// </summary>
        private void RenderAttachments()
        {
            bool hasFiles = _attachments.Count > 0;
            _dropEmpty.IsVisible = !hasFiles;
            _dropFull.IsVisible = hasFiles;
            _more.Text = ReportPayload.MoreText(_attachments.Count);
            _more.IsEnabled = _attachments.Count < 5;
            _thumbs.Children.Clear();
            foreach (string p in new List<string>(_attachments))
            {
                // The remove handler captures this path.
                string attached = p;
                var cell = new Grid { Width = 100, Height = 100, Margin = new Thickness(0, 0, 10, 10), Background = new SolidColorBrush(Tokens.MutedBg, 1) };
                // A path without a preview gets an image with no source, leaving an empty grey
                // cell.
                _previews.TryGetValue(p, out Bitmap bmp);
                cell.Children.Add(new Image { Source = bmp, Width = 98, Height = 98, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
                // Frame over the image: does not intercept taps meant for the remove button above it.
                cell.Children.Add(new Border { BorderBrush = new SolidColorBrush(Tokens.Border, 1), BorderThickness = new Thickness(1), IsHitTestVisible = false });
                var rm = new Border { Width = 22, Height = 22, Background = new SolidColorBrush(Tokens.Bg, 1), HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 2, 0), Cursor = new Cursor(StandardCursorType.Hand) };
                var xIcon = AccountIcons.Image("remove", Tokens.Text, 14);
                xIcon.HorizontalAlignment = HorizontalAlignment.Center;
                xIcon.VerticalAlignment = VerticalAlignment.Center;
                rm.Child = xIcon;
                // The remove icon turns primary while hovered and back to the text colour when the
                // pointer leaves.
                rm.PointerEntered += (s, e) => xIcon.Source = AccountIcons.Tinted("remove", Tokens.Primary);
                rm.PointerExited += (s, e) => xIcon.Source = AccountIcons.Tinted("remove", Tokens.Text);
                ToolTip.SetTip(rm, "Remove this screenshot");
                Avalonia.Automation.AutomationProperties.SetName(rm, "Remove screenshot");
                // Marking the press handled keeps it from bubbling to the drop zone, whose handler
                // would otherwise open the picker.
                rm.PointerPressed += (s, e) => { e.Handled = true; RemoveAttachment(attached); };
                cell.Children.Add(rm);
                _thumbs.Children.Add(cell);
            }
        }

        /// <summary>
        /// Removes the first matching path, clears the status line and redraws the thumbnails and,
        /// if open, the details.
        /// </summary>
        public void RemoveAttachment(string path)
        {
            _attachments.Remove(path);
            StatusMsg("", false);
            RenderAttachments();
            if (_detOpen)
            {
                RenderDetails();
            }
        }

        /// <summary>
        /// Checks run in order: empty or missing paths are ignored silently, then the extension,
        /// then the size, then the count, then a preview decode. The extension is lowercased first,
        /// so ".PNG" matches as ".png".
        /// </summary>
        public void AddAttachment(string path)
        {
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
            {
                return;
            }
            string ext = (System.IO.Path.GetExtension(path) ?? "").ToLowerInvariant();
            if (Array.IndexOf(ReportTexts.ImageExtensions, ext) < 0)
            {
                // Not merely reported after the upload attempt: the picker and drop zone already
                // promise images only.
                StatusMsg(ReportTexts.ImagesOnly(System.IO.Path.GetFileName(path)), true);
                return;
            }
            long size = 0;
            // If the length cannot be read, size stays 0, the size check passes, and the decode
            // below reports the failure.
            try { size = new System.IO.FileInfo(path).Length; } catch { /* unreadable: the send reports it */ }
            // The limit is in bytes; a file of exactly 10485760 bytes is accepted.
            if (size > 10485760)
            {
                StatusMsg(ReportTexts.TooLarge(System.IO.Path.GetFileName(path)), true);
                return;
            }
            // Checked after type and size, so an oversized sixth file reports its size rather than
            // the count.
            if (_attachments.Count >= 5)
            {
                StatusMsg("Maximum 5 images per report.", true);
                return;
            }
            try
            {
                // Decodes a 98 px wide preview, matching the thumbnail image width. If opening or
                // decoding throws, the path is not added and the error is shown.
                using (var fs = System.IO.File.OpenRead(path))
                {
                    _previews[path] = Bitmap.DecodeToWidth(fs, 98, BitmapInterpolationMode.HighQuality);
                }
                _attachments.Add(path);
                StatusMsg("", false);
                RenderAttachments();
                if (_detOpen)
                {
                    RenderDetails();
                }
            }
            catch (Exception e)
            {
                StatusMsg(ReportTexts.CannotRead(e.Message), true);
            }
        }

        /// <summary>
        /// Does nothing at five attachments. Each picked file goes through AddAttachment, which
        /// rejects files beyond the fifth with a message. Any picker exception is swallowed.
        /// </summary>
        private async System.Threading.Tasks.Task Browse()
        {
            if (_attachments.Count >= 5)
            {
                return;
            }
            try
            {
                var top = TopLevel.GetTopLevel(this);
                var sp = top == null ? null : top.StorageProvider;
                // No window or a storage provider that cannot open files leaves the form
                // unchanged.
                if (sp == null || !sp.CanOpen)
                {
                    return;
                }
                var files = await sp.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = "Attach images",
                    AllowMultiple = true,
                    FileTypeFilter = new[] { new FilePickerFileType("Images (*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp)")
                    {
                        Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.gif", "*.bmp", "*.webp" }
                    } }
                });
                if (files != null)
                {
                    foreach (var f in files)
                    {
                        // Only files with a local path can be attached.
                        string local = f.TryGetLocalPath();
                        if (local != null)
                        {
                            AddAttachment(local);
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The hover colouring is reset before processing so the zone repaints even if reading the
        /// files throws. Each file with a local path goes through AddAttachment.
        /// </summary>
        private void OnDrop(DragEventArgs e)
        {
            _dragHover = false;
            PaintDrop();
            try
            {
                var items = e.DataTransfer.TryGetFiles();
                if (items != null)
                {
                    foreach (var it in items)
                    {
                        string p = it.TryGetLocalPath();
                        if (p != null)
                        {
                            AddAttachment(p);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                StatusMsg(ReportTexts.DragDropError(ex.Message), true);
            }
        }

        /// <summary>
        /// Validation trims first: "  hi there " becomes "hi there", 8 characters, and is rejected
        /// as too short. A missing service returns after validation without a message.
        /// </summary>
        public async System.Threading.Tasks.Task DoSend()
        {
            if (_sending)
            {
                return;
            }
            string text = (Description.Text ?? "").Trim();
            if (string.IsNullOrEmpty(text))
            {
                StatusMsg("Write a description", true);
                return;
            }
            if (text.Length < 10)
            {
                StatusMsg("Description too short (minimum 10 characters)", true);
                return;
            }
            if (_svc == null)
            {
                return;
            }
            // The attachment list is copied so that clearing it after success leaves the request
            // intact.
            var req = new ReportRequest
            {
                Text = text,
                TypeKey = ReportPayload.TypeKey(Types.SelectedIndex),
                PageLabel = _pageLabel,
                IncludeDetails = Details.IsChecked,
                Attachments = new List<string>(_attachments)
            };
            req.Payload = BuildPayload();
            int idx = Types.SelectedIndex;
            // With no valid selection, the receipt and remembered entry use the first type label.
            string typeLabel = (idx >= 0 && idx < ReportPayload.TypeLabels.Length) ? ReportPayload.TypeLabels[idx] : ReportPayload.TypeLabels[0];

            SentBox.IsVisible = false; // A new send supersedes the "Report sent" box from the last one.
            _sending = true;
            SendButton.IsEnabled = false;
            StatusMsg("Sending...", false);
            ReportSendResult result;
            // A thrown exception becomes a failed result, so _sending and the button are always
            // restored.
            try { result = await _svc.SendAsync(req); }
            catch (Exception e) { result = ReportSendResult.Failed(e.Message); }
            _sending = false;
            SendButton.IsEnabled = true;

            // Success requires a non-empty ReportId; a null result or an empty ID takes the
            // failure branch.
            if (result != null && !string.IsNullOrEmpty(result.ReportId))
            {
                // The receipt time is taken after the send completes.
                DateTime when = _now();
                SetStatus(ReportTexts.Sent(result.ReportId), Tokens.Primary);
                // Only the description and attachments are cleared; type and checkbox keep their
                // values.
                Description.Text = "";
                _attachments.Clear();
                RenderAttachments();
                // Refresh if open so the details reflect the cleared attachments.
                if (_detOpen)
                {
                    RenderDetails();
                }
                // Remembered until the next report replaces it.
                if (_ctx != null)
                {
                    _ctx.RememberSent(result.ReportId, typeLabel, when);
                }
                ShowSent(result.ReportId, typeLabel, when, false);
                // Scrolls to the top, where the receipt box sits in the header.
                _scroll.Offset = new Vector(_scroll.Offset.X, 0); // so the result box is visible
            }
            else
            {
                // A null result passes a null error to the failure text.
                StatusMsg(ReportTexts.Failed(result != null ? result.Error : null), true);
                // The status line may sit below the visible area; otherwise the failure would go unnoticed.
                Status.BringIntoView();
            }
        }

        public ReportView(IReportService svc, string from = null, Func<DateTime> now = null, ReportContext ctx = null)
        {
            _svc = svc;
            _ctx = ctx;
            if (now != null) _now = now;
            // The page the report is about wins; otherwise the context's last page; otherwise "".
            _pageLabel = !string.IsNullOrEmpty(from) ? from : (ctx?.LastPageLabel ?? "");
            // AccountPages builds the controls; this view only arranges and wires them.
            var out_ = new Account.AccountPages(svc).ReportView();
            TitleBlock = out_.TitleBlock;
            SubtitleBlock = out_.SubtitleBlock;
            Types = out_.Types;
            Description = out_.Description;
            Details = out_.Details;
            ViewDetailsLink = out_.ViewDetailsLink;
            SendButton = out_.SendButton;
            Status = out_.Status;
            SentBox = out_.SentBox;
            SentTitle = out_.SentTitle;
            SentBody = out_.SentBody;
            _detBox = out_.DetailsBox;
            _drop = out_.DropZone;
            _dropFrame = out_.DropFrame;
            _dropEmpty = out_.EmptyState;
            _dropFull = out_.FilledState;
            _thumbs = out_.Thumbnails;
            _more = out_.SeeMoreLink;
            _browse = out_.BrowseLink;

            Background = new SolidColorBrush(Tokens.Bg, 1);

            _root = new Border();
            // Horizontal scrolling is off, so the content width follows the viewer width that
            // Relayout measures.
            _scroll = new ScrollViewer
            {
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            _scroll.Content = _root;
            Content = _scroll;

            // Prefills apply only when there is a service to send with.
            if (_svc != null)
            {
                var prefilled = ctx != null ? ctx.PreType : null;
                if (prefilled != null)
                {
                    // An unknown preset key leaves the default selection.
                    for (int i = 0; i < ReportPayload.TypeKeys.Length; i++)
                    {
                        if (ReportPayload.TypeKeys[i] == prefilled)
                        {
                            Types.Select(i, false);
                            break;
                        }
                    }
                }
                if (ctx != null && ctx.PreDescription != null)
                {
                    Description.Text = ctx.PreDescription;
                    // Places the caret after the prefilled text.
                    Description.CaretIndex = Description.Text.Length;
                }
                if (ctx != null && ctx.PreAttach != null)
                {
                    string prePath = ctx.PreAttach;
                    // Subject to all of AddAttachment's checks. A rejection message is set now but
                    // placed only once Build creates _actionRow.
                    AddAttachment(prePath);
                }
                if (ctx != null && ctx.PreFeedback)
                {
                    // Consumed here, so only the first view built with this context checks the
                    // box. With the panel closed, RenderDetails only resets the link text and
                    // hides the box.
                    ctx.PreFeedback = false;
                    Details.IsChecked = true;
                    RenderDetails();
                }
                // What the last report covered stays visible until the next one is sent.
                if (ctx != null)
                {
                    // ShowSent is passed so the context can show its stored receipt for this page
                    // label.
                    ctx.ApplyRemembered(_pageLabel, ShowSent);
                }
                RenderAttachments();
                // Send is wired only when a service exists.
                SendButton.Click += async (s, e) => await DoSend();
            }

            // Attach: the links, or a click on the dashed box outside the thumbnails.
            _browse.Clicked += async () => await Browse();
            _more.Clicked += async () => await Browse();
            // The empty state's first child counts as part of the drop zone only if it is a
            // TextBlock.
            var hint = _dropEmpty.Children.Count > 0 && _dropEmpty.Children[0] is TextBlock tb ? tb : null;
            _drop.PointerPressed += async (s, e) =>
            {
                // Only presses on the zone background, frame, hint or thumbnail panel open the
                // picker; presses on a thumbnail cell or the links do not.
                if (e.Source == _drop || e.Source == _dropFrame || e.Source == hint || e.Source == _thumbs)
                {
                    await Browse();
                }
            };
            // Drag and drop
            _drop.AddHandler(DragDrop.DragOverEvent, (s, e) => { _dragHover = true; PaintDrop(); });
            _drop.AddHandler(DragDrop.DragLeaveEvent, (s, e) => { _dragHover = false; PaintDrop(); });
            _drop.AddHandler(DragDrop.DropEvent, (s, e) => OnDrop(e));

            // The checkbox and the type both change the payload, so an open panel is redrawn.
            Details.CheckedChanged += () =>
            {
                if (_detOpen)
                {
                    RenderDetails();
                }
            };
            Types.Changed += i =>
            {
                if (_detOpen)
                {
                    RenderDetails();
                }
            };
            // Nothing is built until the viewer first reports a size; that first SizeChanged finds
            // a null key and always runs Build.
            ViewDetailsLink.Clicked += () => ToggleDetails();
            // Two columns or one, depending on the measured width.
            _scroll.SizeChanged += (s, e) => Relayout();
        }
    }
}
