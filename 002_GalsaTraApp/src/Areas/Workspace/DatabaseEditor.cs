/*
 * Builds a modal card for adding or editing a MySQL connection, shows it over an OverlayHost, and
 * hands the outcome back through one TaskCompletionSource that both ShowOver and Result expose.
 * Test probes the server directly with the typed password and, on an Edit, also pings the worker's
 * row. Ok validates the fields, probes or pings, lets DatabaseRules classify the outcome, may ask
 * for one confirmation, and then calls Commit. Commit builds the DatabaseChange, and Finish
 * removes the overlay and completes the task. The vault answer from CheckVault and the _touched
 * flag together decide whether the password field counts as masked.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GalsaTra.App.Areas.Auth;
using GalsaTra.App.Controls;

namespace GalsaTra.App.Areas.Workspace;

// Add / Edit a database connection. Add asks the connection's name too - the
// name is how the user and the agents refer to it. Edit locks the name.
//
// The password field never shows the stored password: when it is in the
// GalsaTra vault the field only shows a cue, and Test and Save reach the
// stored password through the service and the worker.
//
// Modal: a full-window overlay with one centred card (titled header,
// scrolling body, footer with the buttons). Shows busy state (testing) on
// the buttons.
internal sealed class DatabaseEditor
{
    // ------------------------------------------------------------- state

    internal bool IsEdit { get { return _isEdit; } }
    /// <summary>
    /// Set and cleared only by SetBusy inside Test and Ok; while it is true, Cancel, Test and Ok
    /// return at once, so only one async step runs at a time.
    /// </summary>
    internal bool Busy { get; private set; }
    /// <summary>
    /// True from the moment ShowOver pushes the layer until Finish clears it; the async steps read
    /// it after an await so that a dialog closed meanwhile is neither updated nor committed.
    /// </summary>
    internal bool IsOpen { get { return _layer != null; } }
    // Completes once the vault check has finished.
    internal Task VaultChecked { get; private set; } = Task.CompletedTask;
    /// <summary>
    /// Holds the task of the most recent Test or Ok started by a button or by Enter, so the outcome
    /// can be awaited; each new start replaces it.
    /// </summary>
    internal Task Working { get; private set; } = Task.CompletedTask;
    // =========================  status line  ============================
    private DbTone _tone;
    /// <summary>
    /// Empty before Build has created the status line, otherwise the line's current text with null
    /// read as empty.
    /// </summary>
    internal string Status { get { return StatusLine == null ? "" : (StatusLine.Text ?? ""); } }
    internal DbTone StatusTone { get { return _tone; } }

    /// <summary>
    /// Completed only through TrySetResult, in Finish or in ShowOver when there is no host, so the
    /// first result wins and later attempts are ignored; null stands for cancel.
    /// </summary>
    private readonly TaskCompletionSource<DatabaseChange> _done =
        new TaskCompletionSource<DatabaseChange>();
    internal Border Dialog { get; private set; }
    internal TextBlock TitleText { get; private set; }
    internal TextBox NameBox { get; private set; }
    internal TextBox HostBox { get; private set; }
    internal TextBox UserBox { get; private set; }
    internal TextBox PasswordBox { get; private set; }
    /// <summary>
    /// The password box with its eye; PasswordBox is its text box. On an Edit with a stored
    /// password the eye reveals it with an e-mailed code.
    /// </summary>
    internal VaultPasswordBox PasswordVault { get; private set; }
    /// <summary>The reveal of a stored password; without it the eye only shows what was typed.</summary>
    internal IVaultSourceFactory Vaults { get; init; }
    internal TextBlock StatusLine { get; private set; }
    internal Button TestButton { get; private set; }
    internal Button CancelButton { get; private set; }
    internal Button OkButton { get; private set; }
    internal Task<DatabaseChange> Result { get { return _done.Task; } }

    private readonly IWorkspaceService _svc;
    private readonly string _project;
    /// <summary>
    /// Null on Add; on Edit, the row being changed, which Commit clones rather than edits in place.
    /// </summary>
    private readonly DatabaseInfo _existing;
    private readonly bool _isEdit;
    private OverlayHost _host;
    private Control _layer;
    /// <summary>
    /// The latest vault answer; it starts empty and only ApplyVault replaces it, so Masked stays
    /// false until an answer with Where "InVault" and a positive Length arrives.
    /// </summary>
    private DbVaultField _vault = new DbVaultField();
    /// <summary>
    /// Set once non-empty text appears in the password box and never cleared, so emptying the box
    /// again does not bring back the masked state.
    /// </summary>
    private bool _touched;
    /// <summary>
    /// True after Ok verified the values or the user chose to save anyway; any edit to host, user
    /// or password resets it, so the next Ok tests again.
    /// </summary>
    private bool _testedForSave;
    /// <summary>
    /// Changed only by Test, and only when its test line carries a value; on an Edit it is sent as
    /// ForceRestore.
    /// </summary>
    private bool _repairOnSave;
    // Set by the last Test: whether an Edit's save should also repair the
    // worker's row for this connection.
    internal bool RepairOnSave { get { return _repairOnSave; } }
    internal DbVaultField Vault { get { return _vault; } }

    /// <summary>
    /// Build runs here, so every control exists before ShowOver. A null project becomes empty,
    /// which keeps Test from pinging the agent.
    /// </summary>
    public DatabaseEditor(IWorkspaceService svc, string project, DatabaseInfo existing)
    {
        _svc = svc;
        _project = project ?? "";
        _existing = existing;
        _isEdit = existing != null;
        Build();
    }

    // ----------------------------------------------------------------- build

    private void Build()
    {
        // Lays out the card as a bordered header, a scrolling body with the fields and status
        // line, and a footer with the buttons; on an Edit it fills name, host and user, never the
        // password.
        IBrush border = WsUi.B(Theme.Tokens.Border);
        TitleText = new TextBlock
        {
            Text = _isEdit ? "Edit database connection" : "Add database connection",
            Margin = new Thickness(30, 15),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        };
        TitleText.Classes.Add("h3");

        var body = new StackPanel { Margin = new Thickness(30, 30, 30, 10) };
        // Four identical boxes from Field, each capped at 256 characters; only the password box
        // masks its characters.
        NameBox = Field(); HostBox = Field(); UserBox = Field();
        PasswordVault = new VaultPasswordBox("MySQL");
        PasswordBox = PasswordVault.TextBox;
        PasswordBox.MaxLength = 256;

        body.Children.Add(Labeled("Name (how you and the agents refer to this database)",
                                  NameBox, true));
        body.Children.Add(Labeled("MySQL host", HostBox, true));
        // Columns "*,15,*" give user and password equal halves with a 15-pixel gap between them;
        // the password block goes into column 2.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,15,*"),
                             Margin = new Thickness(0, 0, 0, 10) };
        row.Children.Add(Labeled("MySQL user", UserBox, false));
        var pc = Labeled("Password", PasswordVault, false);
        Grid.SetColumn(pc, 2);
        row.Children.Add(pc);
        body.Children.Add(row);

        StatusLine = new TextBlock
        {
            Text = "", FontSize = 13, Foreground = WsUi.B(Theme.Tokens.Muted),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap, MinHeight = 54,
            Tag = "db-status"
        };
        body.Children.Add(StatusLine);

        TestButton = OutlineButton("Test connection");
        TestButton.Width = 160;
        CancelButton = new Button { Content = "Cancel", Width = 100 };
        CancelButton.Classes.Add("default");
        OkButton = new Button { Content = _isEdit ? "Save" : "Add", Width = 100 };
        OkButton.Classes.Add("primary");
        // Name + description so the dialog is addressable (a11y rule).
        WsUi.AutomationName(TestButton, "Test connection");
        WsUi.AutomationName(CancelButton, "Cancel");
        // Takes the button's own content, so the accessible name reads "Save" on an Edit and "Add"
        // on an Add.
        WsUi.AutomationName(OkButton, (string)OkButton.Content);
        // Test and Ok store their running task in Working; Cancel is synchronous and needs no
        // task.
        TestButton.Click += delegate { Working = Test(); };
        CancelButton.Click += delegate { Cancel(); };
        OkButton.Click += delegate { Working = Ok(); };

        // Columns "Auto,*,Auto,10,Auto" keep Test at the left while the star column pushes Cancel
        // and Save/Add to the right, 10 pixels apart.
        var footer = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,10,Auto"),
                                Margin = new Thickness(30, 15) };
        footer.Children.Add(TestButton);
        Grid.SetColumn(CancelButton, 2); footer.Children.Add(CancelButton);
        Grid.SetColumn(OkButton, 4); footer.Children.Add(OkButton);

        var header = new Border
        {
            BorderBrush = border,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = TitleText
        };
        var footerBar = new Border
        {
            BorderBrush = border,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Child = footer
        };
        var scroll = new ScrollViewer
        {
            Content = body,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
        };

        // LastChildFill hands the remaining space to the last child added, which is why the scroll
        // viewer is added after both docked bars.
        var layout = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(footerBar, Dock.Bottom);
        layout.Children.Add(header);
        layout.Children.Add(footerBar);
        layout.Children.Add(scroll);   // fills: body scrolls under sticky bars

        // 600 is only the starting width; OnHostSize narrows it to fit the host.
        Dialog = new Border
        {
            Background = WsUi.B(Theme.Tokens.Bg),
            BorderBrush = border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(0),
            MaxWidth = 600,
            Width = 600,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Margin = new Thickness(16),
            Child = layout,
            Tag = "database-editor"
        };
        // Added to the dialog's own styles, so they reach only "snoutline" buttons inside this
        // card.
        foreach (Style s in OutlineStyles())
            Dialog.Styles.Add(s);
        WsUi.AutomationName(Dialog, TitleText.Text);

        // Any change to host or user invalidates an earlier verification.
        HostBox.TextChanged += delegate { _testedForSave = false; };
        UserBox.TextChanged += delegate { _testedForSave = false; };
        // Any change invalidates the verification, but only a typed or revealed password marks the
        // field as touched, so empty text or the vault's placeholder characters keep the masked
        // state.
        PasswordBox.TextChanged += delegate
        {
            _testedForSave = false;
            if (PasswordVault.Model.Typed != "") _touched = true;
        };

        // On an Edit the name is shown through DisplayName, read-only and muted; Commit never
        // reads NameBox on an Edit.
        if (_isEdit)
        {
            NameBox.Text = DatabaseRules.DisplayName(_existing);
            NameBox.IsReadOnly = true;
            NameBox.Foreground = WsUi.B(Theme.Tokens.Muted);
            HostBox.Text = _existing.Host ?? "";
            UserBox.Text = _existing.User ?? "";
        }
    }

    private static TextBox Field()
    {
        var t = new TextBox { MaxLength = 256 };
        t.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
        t.Classes.Add("sn");
        return t;
    }

    /// <summary>
    /// Stacks a label above the field. Gap adds a 15-pixel bottom margin; the two fields in the
    /// shared row pass false because the row supplies its own margin.
    /// </summary>
    private static Control Labeled(string label, Control field, bool gap)
    {
        var p = new StackPanel { Margin = new Thickness(0, 0, 0, gap ? 15 : 0) };
        p.Children.Add(new TextBlock
        {
            Text = label, FontSize = 14,
            Foreground = WsUi.B(Theme.Tokens.Heading),
            Margin = new Thickness(0, 0, 0, 5),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        });
        p.Children.Add(field);
        return p;
    }

    // Outline ghost used for Test connection (transparent button, primary
    // border/text, primary fill on hover).
    private static Button OutlineButton(string text)
    {
        // Height 40 with CornerRadius 20 gives the button fully rounded ends.
        var b = new Button
        {
            Content = text,
            Height = 40, MinWidth = 0, Padding = new Thickness(24, 0),
            CornerRadius = new CornerRadius(20),
            FontSize = 14, FontWeight = Theme.Tokens.MediumWeight,
            BorderThickness = new Thickness(1),
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand)
        };
        b.Classes.Add("snoutline");
        return b;
    }

    /// <summary>
    /// Builds four styles, the base and three pseudo-classes, each aimed at the template's
    /// ContentPresenter named PART_ContentPresenter, which paints the button's background, border
    /// and text.
    /// </summary>
    private static List<Style> OutlineStyles()
    {
        var list = new List<Style>();
        string[] states = { "" , ":pointerover", ":pressed", ":disabled" };
        foreach (string st in states)
        {
            string stateLocal = st;
            // An empty state selects only the "snoutline" class; otherwise the pseudo-class, such
            // as ":pressed", is appended to the selector.
            var style = new Style(x =>
                (stateLocal.Length == 0
                    ? x.OfType<Button>().Class("snoutline")
                    : x.OfType<Button>().Class("snoutline").Class(stateLocal))
                 .Template()
                 .OfType<ContentPresenter>()
                 .Name("PART_ContentPresenter"));
            // Resulting colours as fill, border, text: base is transparent, Primary, Primary;
            // pointerover is Primary, Primary, white; pressed is PrimaryActive, PrimaryActive,
            // white; disabled is transparent, Border, Muted.
            Avalonia.Media.Color bg = st == ":pointerover" ? Theme.Tokens.Primary :
                                      st == ":pressed"      ? Theme.Tokens.PrimaryActive :
                                                              Colors.Transparent;
            Avalonia.Media.Color bd = st == ":disabled" ? Theme.Tokens.Border :
                                      st == ":pressed"      ? Theme.Tokens.PrimaryActive :
                                                              Theme.Tokens.Primary;
            Avalonia.Media.Color fg = st == ":disabled" ? Theme.Tokens.Muted :
                                      st == ""           ? Theme.Tokens.Primary :
                                                          Colors.White;
            style.Setters.Add(new Setter(ContentPresenter.BackgroundProperty,
                              new SolidColorBrush(bg, 1)));
            style.Setters.Add(new Setter(ContentPresenter.BorderBrushProperty,
                              new SolidColorBrush(bd, 1)));
            style.Setters.Add(new Setter(ContentPresenter.ForegroundProperty,
                              new SolidColorBrush(fg, 1)));
            list.Add(style);
        }
        return list;
    }

    // ----------------------------------------------------------------- show

    internal Task<DatabaseChange> ShowOver(Visual owner)
    {
        // Without an OverlayHost above the owner, the result completes with null at once and
        // nothing is shown.
        _host = OverlayHost.Find(owner);
        if (_host == null) { _done.TrySetResult(null); return _done.Task; }
        _host.SizeChanged += OnHostSize;
        // Runs once by hand so the width already fits the host before the first resize event.
        OnHostSize(null, null);
        // The delegate given to Veil goes through Cancel, so it does nothing while a test is
        // running.
        _layer = StyledDialog.Veil(Dialog, delegate { Cancel(); });
        // Escape cancels. Enter starts Ok unless the key came from a button, so Enter on a focused
        // Cancel or Test keeps that button's own action instead of also saving.
        _layer.KeyDown += delegate(object s, Avalonia.Input.KeyEventArgs e)
        {
            if (e.Key == Avalonia.Input.Key.Escape) { e.Handled = true; Cancel(); }
            else if (e.Key == Avalonia.Input.Key.Enter &&
                     !(e.Source is Button)) { e.Handled = true; Working = Ok(); }
        };
        // The pop callback calls Finish(null) directly, without the Busy check that Cancel
        // applies.
        _host.Push(_layer, delegate { Finish(null); });
        (_isEdit ? (Control)HostBox : NameBox).Focus();

        // An edited connection with a stored password asks the vault where
        // that password is; otherwise the field starts empty.
        if (_isEdit && _existing.PasswordStored)
        {
            VaultChecked = CheckVault();
            if (Vaults != null)
                PasswordVault.Model.BeginCheck(Vaults.For(_project, "mysql",
                    string.IsNullOrEmpty(_existing.OrigLabel) ? (_existing.Name ?? "") : _existing.OrigLabel));
        }
        else
            ApplyVault(new DbVaultField());
        // The same task Result returns; it completes when Finish runs.
        return _done.Task;
    }

    /// <summary>
    /// Width is the host width minus 32, clamped to 200 through 600: a 500-pixel host gives 468,
    /// 1000 gives 600, 150 gives 200, and a zero width before layout keeps 600.
    /// </summary>
    private void OnHostSize(object s, SizeChangedEventArgs e)
    {
        if (Dialog == null || _host == null) return;
        double w = _host.Bounds.Width;
        Dialog.Width = w > 0 ? Math.Max(200, Math.Min(600, w - 32)) : 600;
    }

    /// <summary>
    /// Shows the "Checking" cue first. A thrown error becomes "VaultUnreachable" with its message
    /// prefixed "ex:", a null answer also becomes "VaultUnreachable", and nothing is applied if the
    /// dialog closed meanwhile.
    /// </summary>
    private async Task CheckVault()
    {
        ApplyVault(new DbVaultField { Where = "Checking" });
        DbVaultField v;
        try { v = await _svc.DatabasePasswordFieldAsync(_project, _existing); }
        catch (Exception ex) { v = new DbVaultField { Where = "VaultUnreachable", Error = "ex:" + ex.Message }; }
        if (IsOpen) ApplyVault(v ?? new DbVaultField { Where = "VaultUnreachable" });
    }

    // Keeps the vault answer and shows its cue in the password field.
    private void ApplyVault(DbVaultField f)
    {
        // Null becomes an empty answer, so _vault is never null when Masked and Commit read it.
        _vault = f ?? new DbVaultField();
        PasswordBox.PlaceholderText = DatabaseRules.PasswordFieldCue(_vault.Where);
    }

    internal void Cancel()
    {
        // Ignored while Test or Ok is running.
        if (Busy) return;
        Finish(null);
    }

    /// <summary>
    /// Pops the layer and unsubscribes from resizes only if it was shown. Clearing _layer makes
    /// IsOpen false, and TrySetResult keeps whichever result came first.
    /// </summary>
    private void Finish(DatabaseChange result)
    {
        if (_layer != null && _host != null)
        {
            _host.Pop(_layer);
            _host.SizeChanged -= OnHostSize;
        }
        _layer = null;
        _done.TrySetResult(result);
    }

    // ----------------------------------------------------------------- data

    // True while the password is in the GalsaTra vault and nothing was typed.
    private bool Masked { get { return !_touched && _vault.Where == "InVault" && _vault.Length > 0; } }
    /// <summary>
    /// While Masked the box has never held text, so this is empty either way; otherwise it is the
    /// raw, untrimmed text.
    /// </summary>
    private string Typed { get { return Masked ? "" : PasswordVault.Model.Typed; } }
    // The password to use when touching MySQL: what's typed, else "".
    private string EffectivePassword()
    {
        string t = Typed;
        if (!string.IsNullOrWhiteSpace(t)) return t;
        return "";
    }

    /// <summary>
    /// Danger and Primary get their own colours and any other tone is muted; the tone is kept for
    /// StatusTone.
    /// </summary>
    private void SetStatus(string msg, DbTone tone)
    {
        _tone = tone;
        StatusLine.Text = msg ?? "";
        StatusLine.Foreground = WsUi.B(tone == DbTone.Danger ? Theme.Tokens.Danger
                                    : tone == DbTone.Primary ? Theme.Tokens.Primary : Theme.Tokens.Muted);
    }

    /// <summary>
    /// Disables all three buttons together. A message is shown only when going busy, so
    /// SetBusy(false, "") leaves the busy text until the caller sets the next status.
    /// </summary>
    private void SetBusy(bool busy, string msg)
    {
        Busy = busy;
        TestButton.IsEnabled = !busy;
        OkButton.IsEnabled = !busy;
        CancelButton.IsEnabled = !busy;
        if (busy) SetStatus(msg, DbTone.Muted);
    }

    private static string Trim(TextBox b) { return (b.Text ?? "").Trim(); }

    // ----------------------------------------------------- Test connection

    internal async Task Test()
    {
        if (Busy) return;
        string h = Trim(HostBox), u = Trim(UserBox);
        string pass = EffectivePassword();
        // The stored password is in the vault and nothing was typed: the
        // probe needs it typed.
        if (h != "" && u != "" && pass == "" && Masked)
        { SetStatus("The password is in the GalsaTra vault: type it, then test.", DbTone.Danger); return; }
        if (h == "" || u == "" || pass == "")
        { SetStatus("Enter host, user and password to test.", DbTone.Danger); return; }
        SetBusy(true, "Testing connection...");
        // Only an Edit of a known connection also asks the agent to ping its
        // own row; an Add has no worker row yet.
        string connId = _isEdit && _existing != null && !string.IsNullOrEmpty(_existing.OrigLabel)
            ? _existing.OrigLabel : "";
        // A project is also required, so a dialog created with a null or empty project never pings
        // the agent.
        bool agentTried = _isEdit && _project != "" && connId != "";

        DbPing ar = null;
        DbProbe r;
        // The probe and then the ping run one after the other. Each error is turned into a result
        // object, so SetBusy(false) is always reached and the buttons are enabled again.
        try { r = await _svc.ProbeDatabaseAsync(_project, h, u, pass); }
        catch (Exception ex) { r = new DbProbe { Exception = ex.Message, Null = true }; }
        if (agentTried)
        {
            try { ar = await _svc.PingDatabaseAsync(_project, connId); }
            catch (Exception ex) { ar = new DbPing{ Exception = ex.Message }; }
        }
        SetBusy(false, "");
        // Text, tone and an optional repair flag come from the probe result and the ping result;
        // ar stays null when no ping was tried.
        DbTestLine line = DatabaseRules.TestLine(r, agentTried, ar);
        SetStatus(line.Text, line.Tone);
        if (line.RepairOnSave.HasValue)
            _repairOnSave = line.RepairOnSave.Value;
    }

    // ------------------------------------------------------------ OK / save

    internal async Task Ok()
    {
        if (Busy) return;
        string h = Trim(HostBox), u = Trim(UserBox);
        // Host and user are required even on the path where the password comes from the vault.
        if (h == "" || u == "") { SetStatus("Enter at least the host and user.", DbTone.Danger); return; }

        // Already verified (or confirmed) for these values: save directly.
        if (_testedForSave) { Commit(); return; }

        // Read the password once, so the check and the save use the same value.
        string pass0 = EffectivePassword();
        // Nothing typed on an Edit with unchanged host and user: keep the
        // stored password and let the worker prove it still works.
        bool keepVault = pass0 == "" && _isEdit && _existing != null
            && !string.IsNullOrEmpty(_existing.OrigLabel)
            && string.Equals(h, _existing.Host ?? "", StringComparison.OrdinalIgnoreCase)
            && string.Equals(u, _existing.User ?? "", StringComparison.Ordinal);
        // The keep path compares the host ignoring case but the user exactly, so "Host1" against a
        // stored "host1" keeps the vault, while "Root" against "root" does not. When nothing is
        // typed outside the keep path, an Add always stops, and a masked Edit asks for typing. Any
        // other Edit continues with neither probe nor ping, leaving r and ar null.
        if (pass0 == "" && !keepVault)
        {
            if (!_isEdit) { SetStatus("Enter the password.", DbTone.Danger); return; }
            if (Masked) { SetStatus("The password is in the GalsaTra vault: type it, so GalsaTra can test the new host or user before saving.", DbTone.Danger); return; }
        }
        SetBusy(true, "Testing the connection before saving...");
        DbProbe r = null; DbPing ar = null;
        // A typed password is probed directly; the keep path asks the worker to ping instead; at
        // most one of the two runs.
        if (pass0 != "")
        {
            try { r = await _svc.ProbeDatabaseAsync(_project, h, u, pass0); }
            catch (Exception ex) { r = new DbProbe { Exception = ex.Message, Null = true }; }
        }
        else if (keepVault)
        {
            // Nothing typed, the keep path: the worker pings the connection
            // with the password it holds.
            try { ar = await _svc.PingDatabaseAsync(_project, _existing.OrigLabel); }
            catch (Exception ex) { ar = new DbPing { Exception = ex.Message }; }
        }

        // One source for "proceed?"; every failure shows its own error.
        DatabaseRules.SaveTestFacts fx = DatabaseRules.SaveFacts(pass0 != "", r, keepVault, ar);
        SetBusy(false, "");
        // Saving and Rejected are handled below; every other classification leads to the
        // confirmation.
        DbSaveTest d = DatabaseRules.ClassifySaveTest(fx.Ok, fx.Code, fx.Via, fx.Transport);
        if (d == DbSaveTest.Ok)
        {
            SetStatus(DatabaseRules.SavingText(fx.Via), DbTone.Muted);
            // Set before Commit, so if Commit stops with an error, such as an invalid name, the
            // next Ok commits without testing again.
            _testedForSave = true;
            Commit();
            return;
        }
        if (d == DbSaveTest.Rejected)
        {
            // Real refusal: the server's own line says why.
            SetStatus("Not saved: " + fx.Why, DbTone.Danger);
            return;
        }

        // Not verified: one confirmation before saving anyway.
        bool save = await StyledDialog.Confirm(Dialog, "Connection not verified",
                DatabaseRules.NotVerifiedBody(fx.Why),
                "Save anyway", "Cancel", false);
        // The dialog may have been closed while the confirmation was open; then nothing more
        // happens.
        if (!IsOpen) return;
        if (save) { _testedForSave = true; Commit(); }
        else SetStatus("Not saved: the connection could not be verified.", DbTone.Danger);
    }

    /// <summary>
    /// Re-reads host and user, and takes the password from MySqlPasswordForSave using the typed
    /// text, the masked state and the vault's answer; null means there is no password to send.
    /// </summary>
    private void Commit()
    {
        string h = Trim(HostBox), u = Trim(UserBox);
        // The password to send with the change; null when there is none to send.
        string password = DatabaseRules.MySqlPasswordForSave(Typed, "", _isEdit, Masked, _vault.Answer);
        if (h == "" || u == "")
        { SetStatus("Enter at least the host and user.", DbTone.Danger); return; }
        // The message tells a "VaultUnreadable" vault apart from every other reason the password
        // is missing.
        if (_isEdit && password == null)
        {
            // No usable password: the vault cannot give it and nothing was typed.
            SetStatus(_vault.Where == "VaultUnreadable"
                ? "The password in the GalsaTra vault cannot be read: type it again."
                : "The GalsaTra vault does not have this password and this PC has no copy: type it.",
                DbTone.Danger);
            return;
        }

        if (_isEdit)
        {
            // The name is locked: the original row comes back with the new
            // host and user.
            DatabaseInfo row = _existing.Clone();
            // Only host, port and user change; the clone keeps the name and OrigLabel.
            row.Host = h;
            row.Port = 3306; // standard MySQL port
            row.User = u;
            // An empty string is sent as null, so an Edit's Password is either non-empty or null;
            // ForceRestore comes from the last Test.
            Finish(new DatabaseChange
            {
                Kind = DbChangeKind.Edit,
                Row = row,
                Password = string.IsNullOrEmpty(password) ? null : password,
                ForceRestore = _repairOnSave
            });
        }
        else
        {
            // Only null is refused here; an empty string passes.
            if (password == null) { SetStatus("Enter the password.", DbTone.Danger); return; }
            string name = Trim(NameBox);
            // The id is the sanitized name, or the sanitized user when the name is blank; for
            // example, a blank name with user "app" gives SanitizeId("app"). An empty result and
            // "primary" are refused after sanitizing.
            string id = DatabaseRules.SanitizeId(name != "" ? name : u);
            if (id == "")
            { SetStatus("The name must contain letters or digits.", DbTone.Danger); return; }
            if (id == "primary")
            { SetStatus("'primary' is reserved - choose another name.", DbTone.Danger); return; }
            // New rows get an empty OrigLabel, which is the same signal Test and Ok use to skip
            // the worker ping.
            Finish(new DatabaseChange
            {
                Kind = DbChangeKind.Add,
                Row = new DatabaseInfo { Name = id, OrigLabel = "", Host = h, Port = 3306, User = u },
                Password = password
            });
        }
    }
}
