/*
 * Builds the new-project form in code and keeps it live as the user types. Every edit re-runs the
 * site check, the hosting field rules and the missing-field summary, and these together decide
 * whether the hosting panel and the Add button are enabled. The layout switches between one and
 * two columns from the view's width, rebuilding both sections around the same long-lived controls.
 * Submitting validates the page, confirms an unusual remote folder, tests the connection, asks
 * before overwriting an existing project, then runs a chain of creation steps. Each step's outcome
 * can navigate, warn, or ask a question that leads to the next step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalsaTra.App.Controls;
using GalsaTra.App.Services;
using GalsaTra.App.Shell;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Projects
{
    /// <summary>
    /// Create project: validated website, FTP connection with live remote-folder
    /// verification, then background project creation with follow-up questions.
    /// </summary>
    public sealed class NewProjectView : UserControl
    {
        private readonly IProjectsService _svc;
        private readonly INavigator? _nav;
        private readonly IStatusBar? _status;
        private readonly Panel _root;
        private readonly Panel _modalLayer;
        private readonly StackPanel _col;
        private readonly TextBlock _title;
        private readonly TextBlock _siteHead, _siteNote;
        private readonly TextBlock _siteMsg, _addrCap;
        private readonly Border _addrCode;
        private readonly StackPanel _siteMsgRow;
        private readonly Border _siteAlertSlot;
        internal TextBox SiteBox { get; private set; } = null!;

        // Hosting panel
        private readonly TextBlock _hostHead, _hostNote;
        private readonly ComboBox _proto, _enc;
        private readonly TextBox _host, _port, _user, _pass, _rootBox;
        private readonly Control _encWarn;
        private readonly Button _browse, _eye;
        private readonly Border _rootWarnSlot;
        private readonly Button _cancel, _add;
        private readonly TextBlock _missing;
        private readonly Grid _siteSection, _hostSection;
        private readonly Border _sepLine, _actSep;

        /// <summary>
        /// Becomes true on blur, Enter, a typing pause or submit, and is never reset, so site
        /// errors stay shown from then on.
        /// </summary>
        private bool _siteShowErrors;
        /// <summary>
        /// Reused by every Submit; OverwriteConfirmed is cleared at each attempt, so the
        /// existing-project question is asked again.
        /// </summary>
        private readonly HostingDraft _result = new();
        /// <summary>
        /// Debounce for site errors: each keystroke restarts the 900 ms wait, and errors appear
        /// only after the user pauses that long.
        /// </summary>
        private readonly DispatcherTimer _siteTimer = new() { Interval = TimeSpan.FromMilliseconds(900) };
        /// <summary>
        /// Last folder derived from the server name; the root box is compared with it to detect a
        /// manually chosen folder.
        /// </summary>
        private string _suggestedRoot = "";
        /// <summary>
        /// Busy flags: while either is set, Add stays disabled and Submit returns at once.
        /// </summary>
        private bool _testing, _creating;
        /// <summary>
        /// Generation counter for the connection test: Cancel and detaching bump it, so a test that
        /// finishes afterwards sees a newer value and is ignored.
        /// </summary>
        private int _gen;
        private bool _twoCol;

        /// <summary>
        /// Read-only views of the current form state; MissingText yields empty whenever the hint is
        /// hidden.
        /// </summary>
        public string MissingText => _missing.IsVisible ? _missing.Text! : "";
        public bool AddEnabled => _add.IsEnabled;
        public string? AddText => _add.Content as string;
        public bool HostingActive { get; private set; }
        public bool IsTwoColumns => _twoCol;
        public string? SiteMessage => _siteMsg.Text;
        public string? SiteAlert => ProjectsLook.AlertText(_siteAlertSlot.Child as Border);
        public bool UnencryptedShown => _encWarn.IsVisible;
        public bool RootWarningShown => _rootWarnSlot.IsVisible;
        public string? RootText => _rootBox.Text;
        public string? PortText => _port.Text;
        internal TextBox HostBox => _host;
        internal TextBox UserBox => _user;
        internal TextBox PasswordBox => _pass;
        internal ComboBox ProtocolBox => _proto;
        internal ComboBox EncryptionBox => _enc;
        public FolderBrowserView? OpenBrowser { get; private set; }

        public NewProjectView(IServiceHub hub)
        {
            _svc = hub.Get<IProjectsService>();
            _nav = hub.TryGet<INavigator>();
            _status = hub.TryGet<IStatusBar>();
            Tag = "projects:new";

            _title = new TextBlock { Text = "New project" };
            _title.Classes.Add("h2");
            _title.TextWrapping = TextWrapping.Wrap;
            _title.Margin = new Thickness(0, 0, 0, 36);

            _siteHead = new TextBlock { Text = "Project website" };
            _siteHead.Classes.Add("h4");
            _siteHead.TextWrapping = TextWrapping.Wrap;

            SiteBox = Field("www.example.com", "Project website");

            _addrCap = new TextBlock { Text = "Project address", FontSize = 14, Foreground = new SolidColorBrush(Tokens.Muted), VerticalAlignment = VerticalAlignment.Center };
            _addrCode = ProjectsLook.Code("");
            _siteMsg = new TextBlock { FontSize = 14, Foreground = new SolidColorBrush(Tokens.Muted), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
            _siteMsgRow = new StackPanel { Margin = new Thickness(0, 8, 0, 0), MinHeight = 20 };
            _siteAlertSlot = new Border { Margin = new Thickness(0, 8, 0, 0), IsVisible = false };
            _siteNote = new TextBlock
            {
                Text = "GalsaTra will connect to this site and discover its environment.",
                FontSize = 14, Foreground = new SolidColorBrush(Tokens.Muted),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0),
            };
            // Every edit re-checks the site at once but keeps errors hidden until the timer fires
            // or focus leaves.
            SiteBox.TextChanged += (_, _) => { _siteTimer.Stop(); _siteTimer.Start(); UpdateSite(); };
            SiteBox.LostFocus += (_, _) => { _siteShowErrors = true; UpdateSite(); };
            _siteTimer.Tick += (_, _) => { _siteTimer.Stop(); _siteShowErrors = true; UpdateSite(); };

            _hostHead = new TextBlock { Text = "Hosting connection" };
            _hostHead.Classes.Add("h4");
            _hostHead.TextWrapping = TextWrapping.Wrap;
            _sepLine = new Border { Height = 1, Background = new SolidColorBrush(Tokens.Border), Margin = new Thickness(0, 8, 0, 16) };
            _hostNote = new TextBlock
            {
                Text = "The FTP access of the hosting where this site lives, as shown in your hosting control panel.",
                FontSize = 14, Foreground = new SolidColorBrush(Tokens.Muted), TextWrapping = TextWrapping.Wrap,
            };
            _proto = Select(ProjectsText.Protocols, "FTP", "Protocol");
            _enc = Select(ProjectsText.Encryptions, "None", "Encryption");
            _encWarn = ProjectsLook.Status("This connection is not encrypted.", BadgeTone.Warning);
            _encWarn.Margin = new Thickness(0, -8, 0, 16);
            _host = Field("ftp.example.com", "Server");
            // Port starts at 21 and is adjusted by protocol and encryption changes through
            // ProjectsRules.
            _port = Field(null, "Port"); _port.Text = "21";
            _user = Field(null, "User");
            _pass = Field(null, "Password"); _pass.PasswordChar = '•';

            // The eye button toggles RevealPassword and swaps its icon to match the new state.
            _eye = ProjectsLook.IconButton("eye", 32, 18, Tokens.Muted, Tokens.Primary);
            _eye.Margin = new Thickness(0, 0, 4, 0);
            _eye.Click += (_, _) => { _pass.RevealPassword = !_pass.RevealPassword; _eye.Content = Eye(_pass.RevealPassword ? "slasheye" : "eye"); };
            _pass.InnerRightContent = _eye;

            _rootBox = Field(null, "Remote FTP folder");
            // The remote folder is read-only and unfocusable, so it changes only through
            // server-derived suggestions, Browse or validation.
            _rootBox.IsReadOnly = true; _rootBox.Focusable = false;
            _rootBox.Background = new SolidColorBrush(Tokens.MutedBg);
            _browse = ProjectsLook.TextLink("Browse", Browse);
            ToolTip.SetTip(_browse, "Browse remote folder");
            ProjectsLook.AutomationNameOf(_browse, "Browse remote folder");
            _browse.VerticalAlignment = VerticalAlignment.Center;
            _browse.Margin = new Thickness(16, 0, 0, 0);

            _rootWarnSlot = new Border { Margin = new Thickness(0, 5, 0, 0), IsVisible = false };
            _rootWarnSlot.Child = ProjectsLook.Alert("This is not the auto-suggested folder. Make sure it is your site's root folder on the server — the wrong folder means GalsaTra will track the wrong location.", null);

            // Protocol and encryption changes may rewrite the port before the unencrypted warning
            // and readiness are refreshed.
            _proto.SelectionChanged += (_, _) => { _port.Text = ProjectsRules.PortAfterProtocol(Sel(_proto), _port.Text); UpdateEnc(); UpdateReady(); };
            _enc.SelectionChanged += (_, _) => { _port.Text = ProjectsRules.PortAfterEncryption(Sel(_enc), _port.Text); UpdateEnc(); UpdateReady(); };
            _host.TextChanged += (_, _) =>
            {
                // Any server edit replaces the root box with a fresh suggestion, discarding a
                // folder picked earlier; an empty suggestion clears it.
                _suggestedRoot = FtpRemoteRootDeriver.DeriveFromHost(_host.Text);
                _rootBox.Text = _suggestedRoot;
                UpdateRootWarn();
                UpdateReady();
            };
            // These fields affect only readiness, not layout or warnings.
            foreach (var inp in new[] { _port, _user, _pass })
                inp.TextChanged += (_, _) => UpdateReady();
            _rootBox.TextChanged += (_, _) => { UpdateRootWarn(); UpdateReady(); };

            // Action bar
            _cancel = new Button { Content = "Cancel" }; _cancel.Classes.Add("default");
            _add = new Button { Content = "Add project" }; _add.Classes.Add("primary");
            // Buttons are sized from their text after it is set, and again whenever the Add label
            // changes.
            FitButton(_cancel); FitButton(_add);
            // Bumping _gen makes a running connection test abandon its result; clearing _testing
            // lets Submit run again.
            _cancel.Click += (_, _) => { _gen++; _testing = false; _nav?.Open("Projects", null, null); };
            _add.Click += (_, _) => Submit();
            _missing = new TextBlock { FontSize = 14, Foreground = new SolidColorBrush(Tokens.Muted), Margin = new Thickness(0, 0, 20, 0), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };

            _actSep = new Border { Height = 1, Background = new SolidColorBrush(Tokens.Border), Margin = new Thickness(0, 32, 0, 0), IsVisible = false };
            var actions = new Grid { Margin = new Thickness(0, 32, 0, 24), ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
            actions.Children.Add(_missing);
            Grid.SetColumn(_cancel, 1); actions.Children.Add(_cancel);
            _add.Margin = new Thickness(10, 0, 0, 0); Grid.SetColumn(_add, 2); actions.Children.Add(_add);

            // Enter submits from any editable field, but only when Add is enabled; on the site box
            // it first forces site errors visible.
            foreach (Control c in new Control[] { SiteBox, _proto, _enc, _host, _port, _user, _pass })
                c.KeyDown += (_, e) =>
                {
                    if (e.Key == Key.Enter)
                    {
                        e.Handled = true;
                        if (c == SiteBox) { _siteShowErrors = true; UpdateSite(); }
                        if (_add.IsEnabled) Submit();
                    }
                };

            _siteSection = new Grid();
            _hostSection = new Grid { Margin = new Thickness(0, 28, 0, 0) };

            _col = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            _col.Children.Add(_title); _col.Children.Add(_siteSection); _col.Children.Add(_hostSection);
            _col.Children.Add(_actSep); _col.Children.Add(actions);
            var scroll = new ScrollViewer { Content = _col, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
            // Overlay above the scrolling form that hosts the folder browser and its dimmed
            // backdrop while browsing.
            _modalLayer = new Panel { IsVisible = false };
            _root = new Panel();
            _root.Children.Add(scroll);
            _root.Children.Add(_modalLayer);
            Content = _root;

            // Each resize recomputes widths, but the sections are rebuilt only when the column
            // mode flips.
            SizeChanged += (_, e) => Relayout(e.NewSize.Width);
            // Initial layout from a fixed width so the sections exist before the first real size
            // arrives.
            Relayout(904);
            // Initial pass so messages, warning and button state match the empty form.
            UpdateSite(); UpdateEnc(); UpdateReady();
            // On removal the pending site timer is stopped and any running connection test is
            // abandoned.
            DetachedFromVisualTree += (_, _) => { _siteTimer.Stop(); _gen++; };
        }

        private static TextBox Field(string? cue, string name)
        {
            // Adds the "sn" style class and the accessible name to a TextBox with an optional
            // placeholder.
            var t = new TextBox { PlaceholderText = cue }; t.Classes.Add("sn"); ProjectsLook.AutomationNameOf(t, name); return t;
        }

        private static Image Eye(string icon) => new()
        {
            Width = 18, Height = 18, Source = ProjectsLook.Tinted(icon, Tokens.Muted),
            IsHitTestVisible = false,
        };

        /// <summary>
        /// ComboBox whose state resources are overridden so hover, press and focus keep the form
        /// background, while focus and press show the primary border.
        /// </summary>
        private static ComboBox Select(string[] items, string selected, string name)
        {
            var cb = new ComboBox
            {
                Height = 40,
                HorizontalAlignment = HorizontalAlignment.Stretch, FontSize = 16,
                CornerRadius = new CornerRadius(5), BorderBrush = new SolidColorBrush(Tokens.Border),
                Background = new SolidColorBrush(Tokens.Bg), Foreground = new SolidColorBrush(Tokens.Text),
                Padding = new Thickness(10, 0),
            };
            var bg = new SolidColorBrush(Tokens.Bg);
            var mutedBg = new SolidColorBrush(Tokens.MutedBg);
            var border = new SolidColorBrush(Tokens.Border);
            cb.Resources["ComboBoxBackground"] = bg;
            cb.Resources["ComboBoxBackgroundPointerOver"] = bg;
            cb.Resources["ComboBoxBackgroundPressed"] = bg;
            cb.Resources["ComboBoxBackgroundFocused"] = bg;
            cb.Resources["ComboBoxBackgroundDisabled"] = mutedBg;
            cb.Resources["ComboBoxBorderBrush"] = border;
            cb.Resources["ComboBoxBorderBrushPointerOver"] = border;
            cb.Resources["ComboBoxBorderBrushDisabled"] = border;
            cb.Resources["ComboBoxBorderBrushPressed"] = new SolidColorBrush(Tokens.Primary);
            cb.Resources["ComboBoxBorderBrushFocused"] = new SolidColorBrush(Tokens.Primary);
            cb.Resources["ComboBoxForegroundDisabled"] = new SolidColorBrush(Tokens.Muted);
            cb.Resources["ComboBoxDropDownGlyphForegroundDisabled"] = new SolidColorBrush(Tokens.Muted);
            foreach (var it in items) cb.Items.Add(it);
            cb.SelectedItem = selected;
            ProjectsLook.AutomationNameOf(cb, name);
            return cb;
        }

        /// <summary>
        /// Selected item as text, or empty when nothing is selected.
        /// </summary>
        private static string Sel(ComboBox cb) => cb.SelectedItem as string ?? "";

        /// <summary>
        /// Labels created by the current layout, kept so ApplyHostingState can dim or light them;
        /// cleared on each rebuild.
        /// </summary>
        private readonly List<TextBlock> _fieldLabels = new();

        private TextBlock Label(string text)
        {
            var l = new TextBlock
            {
                Text = text, FontSize = 14, Foreground = new SolidColorBrush(Tokens.Heading),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 5),
            };
            _fieldLabels.Add(l);
            return l;
        }

        /// <summary>
        /// Width is the measured text rounded up plus 52, never below 96; a text of 80.3 gives 81 +
        /// 52 = 133.
        /// </summary>
        private static void FitButton(Button b) =>
            b.Width = Math.Max(96, Math.Ceiling(ProjectsLook.TextWidth(b.Content as string, ProjectsLook.Medium, 14)) + 52);

        /// <summary>
        /// Column width is capped at 1200 in two-column mode and at 800 otherwise, with at least
        /// 240 usable after the gutters.
        /// </summary>
        private void Relayout(double width)
        {
            // A zero or negative width, as reported before measurement, leaves the layout
            // unchanged.
            if (width <= 0) return;
            double gutter = ProjectsView.GutterFor(width);
            double usable = Math.Max(240, width - 2 * gutter);
            // Two columns need at least 960 usable width; for example 1000 usable gives two
            // columns at width 1000.
            bool two = usable >= 960;
            double columnWidth = two ? Math.Min(usable, 1200) : Math.Min(usable, 800);
            _col.Margin = new Thickness(gutter, 0, gutter, 0);
            _col.Width = columnWidth;
            // Titles narrower than 640 switch from the h2 to the h3 style.
            _title.Classes.Set("h2", usable >= 640);
            _title.Classes.Set("h3", usable < 640);
            // Skips the rebuild when the mode is unchanged, except on the first call when the site
            // section is still empty.
            if (two == _twoCol && _siteSection.Children.Count > 0) return;
            _twoCol = two;
            _actSep.IsVisible = two;
            BuildSections(columnWidth);
        }

        private void BuildSections(double w)
        {
            // Controls are reused across rebuilds, so each is first removed from its old parent;
            // Avalonia will not add a control that already has one.
            _fieldLabels.Clear();
            foreach (Control c in new Control[] { _siteHead, _siteNote, SiteBox, _siteMsgRow, _siteAlertSlot, _hostHead, _sepLine, _hostNote, _encWarn, _rootWarnSlot, _browse })
                Detach(c);
            foreach (Control c in new Control[] { _proto, _enc, _host, _port, _user, _pass, _rootBox })
                Detach(c);
            _siteSection.Children.Clear(); _hostSection.Children.Clear();
            _siteSection.ColumnDefinitions.Clear(); _hostSection.ColumnDefinitions.Clear();

            // Left column is 30% of the width after the 48 gutter, held between 120 and 300; width
            // 1000 gives (1000 − 48) × 0.3 = 285.6.
            double left = Math.Max(120, Math.Min(300, (w - 48) * 3.0 / 10));
            // Invariant culture keeps the decimal point a dot, so "285.6,48,*" parses as a column
            // definition in any locale.
            string leftText = left.ToString(CultureInfo.InvariantCulture);
            var siteCol = new StackPanel();
            siteCol.Children.Add(SiteBox);
            siteCol.Children.Add(_siteMsgRow);
            siteCol.Children.Add(_siteAlertSlot);
            // Rebuilt each time, so its labels are new and registered in _fieldLabels again.
            Control host = HostFields();

            if (_twoCol)
            {
                foreach (Grid g in new[] { _siteSection, _hostSection })
                    g.ColumnDefinitions = new ColumnDefinitions(leftText + ",48,*");
                var siteLeft = new StackPanel();
                siteLeft.Children.Add(_siteHead); siteLeft.Children.Add(_siteNote);
                _siteSection.Children.Add(siteLeft);
                Grid.SetColumn(siteCol, 2); _siteSection.Children.Add(siteCol);

                var hostLeft = new StackPanel();
                _sepLine.Margin = new Thickness(0, 0, 0, 0);
                _hostHead.Margin = new Thickness(0, 0, 0, 8);
                hostLeft.Children.Add(_hostHead); hostLeft.Children.Add(_hostNote);
                var hostRow = new Grid { ColumnDefinitions = new ColumnDefinitions(leftText + ",48,*"), Margin = new Thickness(0, 32, 0, 0) };
                hostRow.Children.Add(hostLeft);
                Grid.SetColumn(host, 2); hostRow.Children.Add(host);
                var band = new StackPanel();
                band.Children.Add(_sepLine);
                band.Children.Add(hostRow);
                _hostSection.Margin = new Thickness(0, 40, 0, 0);
                Grid.SetColumnSpan(band, 3); _hostSection.Children.Add(band);
            }
            else
            {
                var sitePanel = new StackPanel();
                _siteHead.Margin = new Thickness(0, 0, 0, 10);
                sitePanel.Children.Add(_siteHead);
                sitePanel.Children.Add(siteCol);
                sitePanel.Children.Add(_siteNote);
                _siteSection.Children.Add(sitePanel);
                var hostPanel = new StackPanel();
                _hostHead.Margin = new Thickness(0);
                _sepLine.Margin = new Thickness(0, 8, 0, 16);
                _hostNote.Margin = new Thickness(0, 0, 0, 20);
                hostPanel.Children.Add(_hostHead); hostPanel.Children.Add(_sepLine); hostPanel.Children.Add(_hostNote);
                hostPanel.Children.Add(host);
                _hostSection.Margin = new Thickness(0, 28, 0, 0);
                _hostSection.Children.Add(hostPanel);
            }
            // Reapplies the enabled and dimmed look to the controls and newly made labels.
            ApplyHostingState();
        }

        /// <summary>
        /// Removes a control from a Panel, Border or ContentControl parent; a parent of any other
        /// kind is left as it is.
        /// </summary>
        private static void Detach(Control c)
        {
            if (c.Parent is Panel p) p.Children.Remove(c);
            else if (c.Parent is Border b) b.Child = null;
            else if (c.Parent is ContentControl cc) cc.Content = null;
        }

        private Control HostFields()
        {
            var fields = new StackPanel();
            fields.Children.Add(Pair(Label("Protocol"), _proto, Label("Encryption"), _enc, -1));
            fields.Children.Add(_encWarn);
            fields.Children.Add(Pair(Label("Server"), _host, Label("Port"), _port, 140));
            fields.Children.Add(Pair(Label("User"), _user, Label("Password"), _pass, -1));
            fields.Children.Add(Label("Remote FTP folder (project root on server)"));
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            row.Children.Add(_rootBox);
            Grid.SetColumn(_browse, 1); row.Children.Add(_browse);
            fields.Children.Add(row);
            fields.Children.Add(_rootWarnSlot);
            return fields;
        }

        /// <summary>
        /// Two labelled fields in a 2×2 grid; a negative rightW gives two equal columns, otherwise
        /// the right column is fixed, as with 140 for the port.
        /// </summary>
        private static Control Pair(TextBlock la, Control fa, TextBlock lb, Control fb, double rightW)
        {
            var g = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions(rightW < 0 ? "*,24,*" : $"*,24,{rightW}"),
                Margin = new Thickness(0, 0, 0, 20),
                RowDefinitions = new RowDefinitions("Auto,Auto"),
            };
            g.Children.Add(la);
            Grid.SetColumn(lb, 2); g.Children.Add(lb);
            Grid.SetRow(fa, 1); g.Children.Add(fa);
            Grid.SetRow(fb, 1); Grid.SetColumn(fb, 2); g.Children.Add(fb);
            return g;
        }

        // Site
        internal void ShowSiteValidationNow()
        {
            _siteShowErrors = true; UpdateSite();
        }

        /// <summary>
        /// A failure while looking up an existing project counts as "does not exist", so the check
        /// itself never throws from the lookup.
        /// </summary>
        private SiteCheck CheckSite() => ProjectSiteInput.Check(SiteBox.Text, name =>
        {
            try { return _svc.ProjectExists(name); } catch { return false; }
        });

        private void UpdateSite()
        {
            var check = CheckSite();
            bool invalid = check.State == SiteCheck.Kind.Invalid;
            bool alert = check.State == SiteCheck.Kind.Duplicate || check.State == SiteCheck.Kind.SimilarExists;
            // An address pill is shown only for a check that can continue and yields a non-empty
            // address.
            bool hasAddress = !invalid && check.CanContinue && check.Address.Length > 0;

            _siteMsgRow.Children.Clear();
            // Invalid input shows its message only once errors are enabled; a valid address shows
            // the sentence built from the detail; otherwise the row is empty.
            _siteMsg.Text = invalid ? (_siteShowErrors ? check.Message : "")
                : hasAddress ? ProjectSiteInput.Sentence(check.Detail) : "";
            _siteMsg.Foreground = new SolidColorBrush(invalid ? Tokens.Danger : Tokens.Muted);

            if (hasAddress)
            {
                // Caption, address and optional sentence flow in one wrapping row.
                var pill = new WrapPanel { Orientation = Orientation.Horizontal };
                _addrCap.Margin = new Thickness(0, 0, 8, 0);
                ((TextBlock)_addrCode.Child!).Text = check.Address;
                _addrCode.Margin = new Thickness(0, 0, 12, 0);
                // The caption, pill and message are reused each call, so they leave any previous
                // row before being added.
                Detach(_addrCap); Detach(_addrCode); Detach(_siteMsg);
                pill.Children.Add(_addrCap);
                pill.Children.Add(_addrCode);
                if (_siteMsg.Text!.Length > 0) pill.Children.Add(_siteMsg);
                _siteMsgRow.Children.Add(pill);
            }
            else
            {
                Detach(_siteMsg);
                _siteMsgRow.Children.Add(_siteMsg);
            }

            SiteBox.Classes.Set("error", invalid && _siteShowErrors);
            // Duplicate and similar-name results get a separate alert box instead of the inline
            // message.
            _siteAlertSlot.Child = alert ? ProjectsLook.Alert(check.Message, null) : null;
            _siteAlertSlot.IsVisible = alert;
            ApplyHostingState();
            UpdateReady();
        }

        private void ApplyHostingState()
        {
            // Hosting fields, Browse and labels are active only while the site check can continue;
            // the root box stays read-only either way.
            bool canEdit = CheckSite().CanContinue;
            HostingActive = canEdit;
            foreach (Control c in new Control[] { _proto, _enc, _host, _port, _user, _pass, _browse })
                c.IsEnabled = canEdit;
            foreach (var box in new[] { _host, _port, _user, _pass })
                box.Background = new SolidColorBrush(canEdit ? Tokens.Bg : Tokens.MutedBg);
            var lit = new SolidColorBrush(canEdit ? Tokens.Heading : Tokens.Muted);
            _hostHead.Foreground = lit;
            foreach (var l in _fieldLabels) l.Foreground = lit;
        }

        private void UpdateEnc() => _encWarn.IsVisible = ProjectsRules.ShowsUnencrypted(Sel(_proto), Sel(_enc));

        /// <summary>
        /// Warns only for a non-empty folder that ProjectsRules treats as a manual override of the
        /// suggestion.
        /// </summary>
        private void UpdateRootWarn() =>
            _rootWarnSlot.IsVisible = (_rootBox.Text ?? "").Length > 0 && ProjectsRules.IsManualOverride(_rootBox.Text!, _suggestedRoot);

        /// <summary>
        /// All touched flags are fixed, so the summary always lists the missing site and hosting
        /// values but not the root.
        /// </summary>
        private List<string> MissingNow() => ProjectsRules.MissingFor(
            CheckSite(), siteApplies: true, SiteBox.Text, hosting: true,
            editMode: false, _host.Text, _user.Text, _pass.Text, _rootBox.Text);

        private void UpdateReady()
        {
            // Guards calls made during construction before the action buttons exist.
            if (_add is null) return;
            var miss = MissingNow();
            // Add is enabled only when nothing is missing and no test or creation is running; the
            // missing hint is hidden while busy.
            _add.IsEnabled = !_testing && !_creating && miss.Count == 0;
            string text = _testing || _creating ? "" : ProjectsRules.MissingText(miss);
            _missing.Text = text;
            _missing.IsVisible = text.Length > 0;
        }

        private HostingDraft Draft() => Fill(new HostingDraft());

        private HostingDraft Fill(HostingDraft d)
        {
            // A blank or non-numeric port falls back to 21 rather than failing.
            if (!int.TryParse((_port.Text ?? "").Trim(), out int port)) port = 21;
            var check = CheckSite();
            // Uses the normalised site value when the check passes, otherwise the trimmed raw
            // text.
            string name = check.CanContinue ? check.Value : (SiteBox.Text ?? "").Trim();
            d.Name = name;
            d.LocalFolder = ProjectsRules.LocalFolderFor(_svc.BaseDir, name);
            d.Protocol = Sel(_proto);
            d.Encryption = Sel(_enc);
            d.Host = (_host.Text ?? "").Trim();
            d.Port = port;
            d.User = (_user.Text ?? "").Trim();
            d.Password = _pass.Text ?? "";
            // An empty or blank folder is sent as "/".
            d.RemoteRoot = string.IsNullOrEmpty((_rootBox.Text ?? "").Trim()) ? "/" : _rootBox.Text!.Trim();
            return d;
        }

        /// <summary>
        /// Opens the remote folder browser as an overlay on this view; it needs host, user and
        /// password first.
        /// </summary>
        private async void Browse()
        {
            var draft = Draft();
            if (draft.Host.Length == 0 || draft.User.Length == 0 || draft.Password.Length == 0)
            {
                await StyledDialog.Warn(this, "Missing credentials", "Please fill host, user and password before browsing remote folders.");
                return;
            }
            // The browser starts at the current folder, or at "/" when none is set.
            var view = new FolderBrowserView(_svc, draft, string.IsNullOrEmpty(_rootBox.Text) ? "/" : _rootBox.Text!);
            OpenBrowser = view;
            var dim = new Border { Background = new SolidColorBrush(Colors.Black, 0.6) };
            // Pressing the dimmed backdrop closes the browser without changing the folder.
            dim.PointerPressed += (_, e) => { e.Handled = true; CloseBrowser(null); };
            view.PointerPressed += (_, e) => e.Handled = true;
            _modalLayer.Children.Clear();
            _modalLayer.Children.Add(dim);
            _modalLayer.Children.Add(view);
            _modalLayer.IsVisible = true;
            // The browser reports its result through Done, which closes the overlay and applies
            // any chosen path.
            view.Done += CloseBrowser;
        }

        private void CloseBrowser(string? path)
        {
            _modalLayer.Children.Clear();
            _modalLayer.IsVisible = false;
            OpenBrowser = null;
            // A null or empty path keeps the current folder; a new path fires TextChanged, which
            // refreshes the override warning.
            if (!string.IsNullOrEmpty(path)) _rootBox.Text = path;
        }

        // Submit

        private bool ValidatePage(out string error)
        {
            error = "";
            if ((SiteBox.Text ?? "").Trim().Length == 0) { error = "Please enter the project website, e.g. www.example.com."; return false; }
            var check = CheckSite();
            if (!check.CanContinue)
            {
                // Forces the site errors visible so the field shows the same problem the dialog
                // reports.
                _siteShowErrors = true; UpdateSite();
                error = check.Message.Length > 0 ? check.Message : "Enter the project website, e.g. www.example.com.";
                return false;
            }
            if ((_host.Text ?? "").Trim().Length == 0) { error = "Please specify the FTP server."; return false; }
            if ((_user.Text ?? "").Trim().Length == 0) { error = "Please specify the FTP user."; return false; }
            if (string.IsNullOrEmpty(_pass.Text)) { error = "Please specify the FTP password."; return false; }
            // An empty suggestion is taken to mean the server name is not recognised.
            string suggestLocal = FtpRemoteRootDeriver.DeriveFromHost(_host.Text!);
            if (string.IsNullOrEmpty(suggestLocal))
            {
                error = "FTP server not recognized. Please enter a valid FTP domain (e.g. ftp.mysite.com).";
                return false;
            }
            if (string.IsNullOrEmpty((_rootBox.Text ?? "").Trim()))
            {
                // Filling both the box and the suggestion makes the folder count as the default,
                // so no override question follows.
                _rootBox.Text = suggestLocal; _suggestedRoot = suggestLocal;
            }
            string? syntaxError = FtpRemoteRootDeriver.ValidateRootSyntax(_rootBox.Text!);
            if (syntaxError != null) { error = FtpRemoteRootDeriver.Explain(syntaxError); return false; }
            return true;
        }

        /// <summary>
        /// Runs the full submission; only one submission can run at a time.
        /// </summary>
        public async void Submit()
        {
            if (_testing || _creating) return;
            if (!ValidatePage(out var error)) { await StyledDialog.Warn(this, "Warning", error); return; }

            // A folder that differs from the suggestion must be confirmed before any connection is
            // made.
            if (ProjectsRules.IsManualOverride(_rootBox.Text!, _suggestedRoot))
            {
                bool proceed = await StyledDialog.Confirm(this, "Confirm remote folder",
                    ProjectsText.ConfirmRootBody(_suggestedRoot, _rootBox.Text!.Trim()), "Yes, use this folder", "Cancel", false);
                if (!proceed) return;
            }

            var draft = Fill(_result);
            draft.OverwriteConfirmed = false;
            // Captures a new generation so Cancel or detaching during the test can be detected
            // afterwards.
            int gen = ++_gen;
            _testing = true;
            _add.Content = "Testing connection...";
            FitButton(_add);
            UpdateReady();
            string? testResult;
            // An exception is turned into the same "ERR|message" form the service returns on
            // failure.
            try { testResult = await _svc.TestHostingAsync(draft); }
            catch (Exception ex) { testResult = "ERR|" + ex.Message; }
            if (gen != _gen) return; // dialog left while testing: abandon, modify nothing
            _testing = false;
            _add.Content = "Add project";
            FitButton(_add);
            UpdateReady();
            // Splits only at the first '|', so "ERR|530 Login|failed" gives the message "530
            // Login|failed"; a null result gives "" and reports "unknown error".
            var parts = (testResult ?? "").Split('|', 2);
            if (parts[0] != "OK")
            {
                string msg = parts.Length > 1 ? parts[1] : "unknown error";
                await StyledDialog.Warn(this, "Hosting connection failed", ProjectsText.HostingFailedText(msg));
                return;
            }
            if (!draft.OverwriteConfirmed)
            {
                // The existing-project question is asked only after a successful test and only
                // when the service finds a project by that name.
                var existing = _svc.FindExisting(draft.Name);
                if (existing is not null)
                {
                    var q = ProjectsRules.ExistsQuestionFor(draft.Name, existing.NotRegistered,
                        existing.Folder, existing.SyncFiles, existing.GalsatraFiles);
                    bool overwrite = await StyledDialog.Confirm(this, q.Title, q.Body, q.Ok, q.Cancel, q.Danger);
                    if (!overwrite) return;
                    draft.OverwriteConfirmed = true;
                }
            }
            await Create(draft);
        }

        /// <summary>
        /// Runs creation as a chain of steps: each outcome may navigate, warn, run a callback or
        /// ask a question whose Next becomes the following step.
        /// </summary>
        private async Task Create(HostingDraft draft)
        {
            // Later dialogs may appear after navigation has left this page, so they are anchored
            // to the top-level window when one exists.
            Visual owner = TopLevel.GetTopLevel(this) ?? (Visual)this;
            Func<Task<CreateOutcome>>? step = () => _svc.CreateProjectAsync(draft, draft.OverwriteConfirmed);
            bool opened = false;
            while (step != null)
            {
                var run = step;
                step = null;
                SetCreating(true);
                CreateOutcome? o;
                // A thrown exception becomes an outcome carrying only a warning, which ends the
                // chain after that warning is shown.
                try { o = await run(); }
                catch (Exception ex) { o = new CreateOutcome { ErrorTitle = "Warning", ErrorText = ex.Message }; }
                SetCreating(false);
                // A null outcome ends the chain with no further feedback.
                if (o is null) return;

                // Navigation happens once, on the first successful outcome, either to the
                // project's rules page or back to the project list.
                if (o.Ok && !opened)
                {
                    opened = true;
                    string opened_name = string.IsNullOrEmpty(o.ProjectName) ? draft.Name : o.ProjectName;
                    if (_nav is not null)
                    {
                        if (o.OpenRules) ProjectPages.Open(_nav, ProjectPages.Rules, opened_name);
                        else _nav.Open("Projects", null, null);
                    }
                }
                // Server-side saving of connections is watched in the background without blocking
                // the remaining steps.
                if (o.ConnectionsNotSaved is { } saving)
                    _ = WatchConnections(owner, saving);
                if (!string.IsNullOrEmpty(o.ErrorText))
                    await StyledDialog.Warn(owner, string.IsNullOrEmpty(o.ErrorTitle) ? "Warning" : o.ErrorTitle!, o.ErrorText!);
                // AfterMessage runs after any warning dialog has closed; its exceptions are
                // ignored.
                if (o.AfterMessage is not null)
                    try { o.AfterMessage(); } catch { }
                if (o.Ask is { } q)
                {
                    // Accepting continues with Next; declining runs Declined, shows CancelStatus
                    // if any, and ends the loop.
                    if (await StyledDialog.Confirm(owner, q.Title, q.Text, q.Ok, q.Cancel, q.Danger))
                        step = q.Next;
                    else
                    {
                        if (q.Declined is not null)
                            try { q.Declined(); } catch { }
                        if (!string.IsNullOrEmpty(q.CancelStatus) && _status is not null)
                            _status.Text = q.CancelStatus;
                    }
                }
            }
        }

        /// <summary>
        /// Waits for the background save; a failure or empty result shows nothing, and a message is
        /// shown as a warning.
        /// </summary>
        private static async Task WatchConnections(Visual owner, Task<string?> saving)
        {
            string? msg = null;
            try { msg = await saving; } catch { msg = null; }
            if (!string.IsNullOrEmpty(msg))
                await StyledDialog.Warn(owner, "Connections not saved on the server", msg!);
        }

        /// <summary>
        /// While creating, the Add label changes and Cancel is disabled; UpdateReady then disables
        /// Add through _creating.
        /// </summary>
        private void SetCreating(bool on)
        {
            _creating = on;
            _add.Content = on ? "Creating project..." : "Add project";
            FitButton(_add);
            _cancel.IsEnabled = !on;
            UpdateReady();
        }
    }
}
