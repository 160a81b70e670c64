/*
 * Builds and redraws the Connections screen of one project: a hosting section that is either a
 * read-only fact list or an editor form, and a database list with add, edit and remove actions.
 * Every change of state rebuilds all children through Render. The hosting editor works on a cloned
 * draft plus a merge anchor (_baseRaw, _baseShown, _baseRev) taken when it opens. Later server
 * states are folded into the open form by Merge, so untouched fields follow the server and typed
 * fields stay. Database work runs one at a time behind _dbBusy. Each save is followed by a refresh
 * and a report in the status bar and, unless the Auth area is current, a dialog.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using GalsaTra.App.Areas.Auth;
using GalsaTra.App.Controls;
using GalsaTra.App.Shell;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Workspace;

/// <summary>
/// The Connections area. It shows the project's hosting connection (status, "Last checked
/// ... ago", server, protocol, encryption, port, user, whether a password is stored, the
/// remote folder) and the list of the project's databases (name, host, user, when it was
/// last saved, a missing password).
///
/// The hosting editor keeps its typed fields in a draft while it is open; Cancel and a
/// successful save drop the draft. When a newer hosting state arrives while the editor is
/// open, fields the user has not touched take the server value and changed fields keep
/// what was typed (Merge). Database actions (Add database, Edit, Remove database on the
/// "⋮" menu) are off while the hosting editor is open; their outcome is reported in the
/// status bar and, where needed, in a dialog.
/// </summary>
internal sealed class ConnectionsView : StackPanel
{
    /// <summary>
    /// The service every load, test and save goes through; _project names the project in each call.
    /// </summary>
    private readonly IWorkspaceService _svc;
    private readonly string _project;
    private readonly IStatusBar _status;
    private readonly INavigator _nav;
    /// <summary>
    /// The last loaded connections; null means a load is in progress, and Render then shows the
    /// loading state.
    /// </summary>
    private ConnectionsData _c;
    /// <summary>
    /// True while the hosting editor is open; Render then builds the form instead of the facts and
    /// disables database actions.
    /// </summary>
    private bool _editing;
    /// <summary>
    /// Re-entry guards: _testing disables the Test button on redraw, _saving makes a second Save a
    /// no-op, _dbBusy lets only one database action run at a time.
    /// </summary>
    private bool _testing, _saving, _dbBusy;
    /// <summary>
    /// The hosting values the form is built from; each redraw rebuilds the form from this object,
    /// so ReadForm must copy typed fields into it before any redraw.
    /// </summary>
    private HostingInfo _draft;

    /// <summary>
    /// Maximum widths passed to Capped for notices, empty-state text and the hosting form.
    /// </summary>
    internal const double AlertMax = 770;
    internal const double EmptyMax = 560;
    internal const double FormMax = 620;

    /// <summary>
    /// The form controls are replaced on every redraw while editing and keep pointing at the last
    /// built form after the editor closes, so code that uses them also checks _editing or _draft.
    /// </summary>
    internal ComboBox ProtocolBox { get; private set; }
    internal ComboBox EncryptionBox { get; private set; }
    internal TextBox HostBox { get; private set; }
    internal TextBox PortBox { get; private set; }
    internal TextBox UserBox { get; private set; }
    internal TextBox PasswordBox { get; private set; }
    /// <summary>
    /// The hosting password box with its eye: PasswordBox is its text box, and what the user typed
    /// (never the vault's placeholder characters) is read through its model.
    /// </summary>
    internal VaultPasswordBox PasswordVault { get; private set; }
    internal TextBox FolderBox { get; private set; }
    /// <summary>
    /// The reveal of a stored password (hosting and databases); without it the eye only shows what
    /// was typed.
    /// </summary>
    internal IVaultSourceFactory Vaults { get; init; }
    /// <summary>
    /// Survives redraws because it is stored here rather than in the control; HostingForm paints it
    /// with _testColor.
    /// </summary>
    private string _testLine = "";
    private Color _testColor = Tokens.Muted;

    // The merge anchor: the hosting as saved and as shown when the editor opened, and its
    // revision (-1 when there is none).
    private int _baseRev = -1;
    /// <summary>
    /// Both arrays hold six values in HostFieldNames order: _baseRaw as saved on the server,
    /// _baseShown as the form displayed them; null while no editor is open.
    /// </summary>
    private string[] _baseRaw, _baseShown;

    // The state the screen shows now: "loading", "error", "empty", "full" or "edit".
    internal string Shown { get; private set; } = "";

    /// <summary>
    /// The current text of the test line, which also carries merge notes and save errors.
    /// </summary>
    internal string TestLine => _testLine;

    // The first load, awaitable.
    internal Task Ready { get; private set; }

    // The project's databases from the last load (empty before it), the editor opened last
    // and the outcome of the last database save.
    internal System.Collections.Generic.IReadOnlyList<DatabaseInfo> Databases =>
        _c == null ? Array.Empty<DatabaseInfo>() : _c.Databases;
    /// <summary>
    /// Set on each Add or Edit before the editor is shown, so it holds the editor even when the
    /// user cancels.
    /// </summary>
    internal DatabaseEditor LastEditor { get; private set; }
    internal DbSaveOutcome LastOutcome { get; private set; }
    // The "Add database" button or link the screen shows now, tagged "add-database".
    internal Control AddDatabaseControl { get; private set; }

    // The database work the last click started.
    internal Task DatabaseWork { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Without a status bar, SetStatus does nothing; without a navigator, ModalsShown always allows
    /// dialogs.
    /// </summary>
    public ConnectionsView(IWorkspaceService svc, string project) : this(svc, project, null) { }
    public ConnectionsView(IWorkspaceService svc, string project, IStatusBar status)
        : this(svc, project, status, null) { }
    public ConnectionsView(IWorkspaceService svc, string project, IStatusBar status, INavigator nav)
    {
        _svc = svc;
        // A null project becomes the empty string, so service calls never receive null.
        _project = project ?? "";
        _status = status;
        _nav = nav;
        Tag = "connections";
        // Starting the load here draws the loading state at once, because Load renders before its
        // first await.
        Ready = Load();
    }

    /// <summary>
    /// Progress and outcome lines go through here; a null bar or null text is ignored, and any
    /// exception from setting the text is swallowed.
    /// </summary>
    private void SetStatus(string text)
    {
        var bar = _status;
        if (bar == null || text == null) return;
        try { bar.Text = text; } catch { /* running from a thread */ }
    }

    /// <summary>
    /// Clears the data and redraws so the loading state shows, then fetches. A thrown exception
    /// becomes a failed result with its message, which Render shows as the error state with Retry.
    /// </summary>
    internal async Task Load()
    {
        _c = null;
        Render();
        ConnectionsData d;
        try { d = await _svc.GetConnectionsAsync(_project); }
        catch (Exception e) { d = new ConnectionsData { Ok = false, Error = e.Message }; }
        _c = d;
        Render();
    }

    /// <summary>
    /// Before the first layout Bounds.Width is 0, so 800 is used and the wide layouts are chosen.
    /// </summary>
    private double W => Bounds.Width > 0 ? Bounds.Width : 800;

    // Below 640 the label and value of each hosting fact go onto two lines.
    private static bool FactsStack(double w) => w > 0 && w < 640;

    // The hosting form stacks its fields when a column would get narrower than 200.
    private static bool FormStacks(double w) => w > 0 && (Math.Min(680, w) - 60 - 32) / 2 < 200;

    /// <summary>
    /// Only a crossing matters: for example, FormStacks flips between width 500, where (500-92)/2 =
    /// 204, and width 480, where (480-92)/2 = 194 &lt; 200; the exact break lies at 492.
    /// </summary>
    protected override void OnSizeChanged(SizeChangedEventArgs e)
    {
        // The panel is redrawn when the width crosses a breakpoint; RenderKeepingForm
        // restores the typed fields afterwards.
        base.OnSizeChanged(e);
        // Nothing is redrawn while loading or showing an error, since neither layout depends on
        // width.
        if (_c == null || !_c.Ok) return;
        var wb = e.PreviousSize.Width;
        var wa = e.NewSize.Width;
        if (FactsStack(wb) != FactsStack(wa) || FormStacks(wb) != FormStacks(wa))
            RenderKeepingForm();
    }

    /// <summary>
    /// ReadForm writes the typed fields into the draft, which the rebuilt form reads back. The
    /// password is never stored in the draft, so it is held aside and written into the new box.
    /// </summary>
    private void RenderKeepingForm()
    {
        if (_editing && _draft != null && HostBox != null)
        {
            ReadForm();
            var pass = PasswordVault == null ? null : PasswordVault.Model.Typed;
            Render();
            if (PasswordBox != null && pass != null) PasswordBox.Text = pass;
        }
        else Render();
    }

    /// <summary>
    /// Rebuilds everything from scratch: intro, then either a loading or error state, or the
    /// hosting and database sections; nothing from the old children is kept.
    /// </summary>
    private void Render()
    {
        Children.Clear();
        var w = W;
        var intro = WsUi.Para("Connect and manage the external services used by this project.",
            14, Tokens.Muted, FontWeight.Normal, 0);
        intro.Margin = new Thickness(0, 0, 0, 36);
        Children.Add(intro);
        // PageState is also built with an empty message and no action, so the loading state has no
        // button.
        if (_c == null) { Shown = "loading"; Children.Add(WsUi.PageState(StateKind.Loading, null, "", null, null, null)); return; }
        if (!_c.Ok)
        {
            Shown = "error";
            // Retry starts a fresh Load and does not await it; the returned task is discarded.
            Children.Add(WsUi.PageState(StateKind.Error, null, _c.Error, "Retry", () => { _ = Load(); }, null));
            return;
        }
        // "edit" wins over the configured check, so an unconfigured hosting being set up still
        // reports "edit".
        Shown = _editing ? "edit" : _c.Hosting.Configured ? "full" : "empty";
        HostingSection(w);
        DatabasesSection();
    }

    // A section header: the title, the border closing it, and for hosting the header link
    // (Edit).
    private void Header(string title, string action, Action onAction, double top)
    {
        // Top margin is the caller's; bottom is always 16.
        var h = WsUi.SectionHeader(title, false, action, onAction);
        h.Margin = new Thickness(0, top, 0, 16);
        Children.Add(h);
    }

    private void HostingSection(double w)
    {
        var h = _c.Hosting;
        // The Edit link appears only for a configured hosting with the editor closed; the
        // unconfigured state uses the Set up button instead.
        Header("Hosting", h.Configured && !_editing ? "Edit" : null, OpenEdit, 0);

        // The form replaces the facts, notices and set-up button entirely while editing.
        if (_editing) { HostingForm(w); return; }

        var conn = WsText.HostingConn(h);
        var labels = WsText.HostFieldLabels;
        // The Status row is always present; the "Last checked" line is added only for a configured
        // hosting, since it gets an empty string otherwise.
        var rows = new List<KeyValuePair<string, Control>>
        {
            Pair("Status", StatusValue(conn, h.Configured ? WsText.CheckedAgo(h.LastCheckedUtc, _svc.UtcNow) : "")),
        };
        if (h.Configured)
        {
            // The saved values, read-only; the password is shown only as stored or not.
            rows.Add(Pair(labels[2], Value(h.Host, true)));
            // Labels come from HostFieldLabels by index: 0 protocol, 1 encryption, 2 server, 3
            // port, 4 user, 5 password, 6 folder. An empty protocol is shown as FTP.
            rows.Add(Pair(labels[0], Value(string.IsNullOrEmpty(h.Protocol) ? "FTP" : h.Protocol, false)));
            rows.Add(Pair(labels[1], Value(WsText.EncryptionShown(h.Protocol, h.Encryption), false)));
            // Invariant culture keeps the port free of group separators whatever the user's
            // locale.
            rows.Add(Pair(labels[3], Value(h.Port.ToString(CultureInfo.InvariantCulture), false)));
            // An empty user shows an em dash so the row never collapses to nothing.
            rows.Add(Pair(labels[4], Value(string.IsNullOrEmpty(h.User) ? "—" : h.User, true)));
            rows.Add(Pair(labels[5], Value(h.PasswordStored ? "Stored securely" : "Not saved", false)));
            rows.Add(Pair(labels[6], Value(WsText.FolderShown(h.Folder), true)));
        }
        // The width decides whether labels sit beside or above their values.
        var factsBlock = Facts(rows, w);
        factsBlock.Tag = "hosting-facts";

        Children.Add(factsBlock);

        // An unconfigured hosting gets only the Status row, then this explanation and a primary
        // button that opens the editor.
        if (!h.Configured)
        {
            var none = WsUi.Para(
                "No hosting connection yet: add the FTP server, user and password.",
                14, Tokens.Muted, FontWeight.Normal, 0);
            none.Margin = new Thickness(0, 10, 0, 0);
            Children.Add(new Capped(EmptyMax, none));
            var setUp = WsUi.PrimaryButton("Set up hosting", OpenEdit, false);
            setUp.HorizontalAlignment = HorizontalAlignment.Left;
            setUp.Margin = new Thickness(0, 16, 0, 0);
            Children.Add(setUp);
        }

        // The problem notice and the unencrypted warning stack below the facts.
        bool problemShown = !string.IsNullOrEmpty(h.Problem);
        // A problem is shown even when the hosting is unconfigured, but its Edit hosting link is
        // then omitted, since the Set up button already opens the editor.
        if (problemShown)
        {
            // A credentials problem is a warning; anything else is shown as a danger notice.
            bool credential = WsText.IsCredentialProblem(h.Problem);
            // The danger flag is the inverse of credential, so credential problems get the warning
            // style with its left bar.
            AddAlert(Alert(WsText.ProblemSentence(h.Problem), WsText.ProblemWhat(credential),
                !credential, h.Configured ? "Edit hosting" : null, OpenEdit, "hosting-problem"), true);
        }
        // The unencrypted warning drops its own link when a problem notice above already offers
        // Edit hosting, and it is spaced as the first notice only if no problem is shown.
        if (h.Configured && WsText.IsUnencrypted(h.Protocol, h.Encryption))
        {
            AddAlert(Alert("This connection is not encrypted.",
                "The password and the files travel in clear text. If your hosting supports it, set Encryption to TLS/SSL Explicit, or use SFTP.",
                false, problemShown ? null : "Edit hosting", OpenEdit, "not-encrypted"), !problemShown);
        }
    }

    // The first notice sits 20 below the facts, the next 10 below it.
    private void AddAlert(Control a, bool first)
    {
        // Spacing is set here, not in Alert, because only the caller knows the notice's position.
        a.Margin = new Thickness(0, first ? 20 : 10, 0, 0);
        Children.Add(a);
    }

    private static KeyValuePair<string, Control> Pair(string label, Control value)
        => new KeyValuePair<string, Control>(label, value);

    // A connection value: wraps for long text, optionally with the full value as a tooltip.
    private static TextBlock Value(string text, bool tip)
    {
        // Every value uses the same heading colour and weight; the tooltip repeats the full text
        // for the values that may be long.
        var t = WsUi.Para(text, 14, Tokens.Heading, Tokens.MediumWeight, 2);
        t.MinHeight = 22;
        if (tip) WsUi.Tip(t, text);
        return t;
    }

    // The connection state: a coloured dot and its label, with the "Last checked" line below.
    private static Control StatusValue(ConnState c, string checkedLine)
    {
        // The tag and automation name let the status be found and read as a single item.
        var box = new StackPanel { Tag = "hosting-status" };
        var dotRow = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, MinHeight = 22 };
        dotRow.Children.Add(new Avalonia.Controls.Shapes.Ellipse
        {
            Width = 8, Height = 8, Fill = WsUi.B(WsUi.ConnColor(c)),
            VerticalAlignment = VerticalAlignment.Center,
        });
        dotRow.Children.Add(new TextBlock
        {
            Text = WsText.ConnLabel(c), FontSize = 14, FontWeight = Tokens.MediumWeight,
            Foreground = WsUi.B(Tokens.Heading), VerticalAlignment = VerticalAlignment.Center,
        });
        box.Children.Add(dotRow);
        if (!string.IsNullOrEmpty(checkedLine))
            box.Children.Add(WsUi.Para(checkedLine, 13, Tokens.Muted, FontWeight.Normal, 0));
        // Screen readers get, for example, the state label followed by ", " and the checked line,
        // or the label alone when there is none.
        WsUi.AutomationName(box, WsText.ConnLabel(c) + (string.IsNullOrEmpty(checkedLine) ? "" : ", " + checkedLine));
        return box;
    }

    // The fact rows: a label column and a value column, or, when stacked, the label on its
    // own line above the value.
    private static StackPanel Facts(List<KeyValuePair<string, Control>> rows, double w)
    {
        // Rows get 8 below them side by side or 12 when stacked; the last row gets none so the
        // section's own spacing stays exact.
        bool stacked = FactsStack(w);
        var box = new StackPanel();
        for (int i = 0; i < rows.Count; i++)
        {
            // Each row is tagged with its label, for example "fact:Status", so a row can be found
            // by its label.
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions(stacked ? "*" : "180,*"),
                Tag = "fact:" + rows[i].Key,
                Margin = new Thickness(0, 0, 0, i == rows.Count - 1 ? 0 : (stacked ? 12 : 8)),
            };
            var lab = WsUi.Line(rows[i].Key, 14, Tokens.Muted, FontWeight.Normal);
            lab.MinHeight = 22;
            lab.Margin = new Thickness(0, 0, stacked ? 0 : 10, 0);
            row.Children.Add(lab);
            var value = rows[i].Value;
            // Stacked rows put the value on a second grid row; otherwise it goes into the second
            // column next to the 180-wide label column.
            if (stacked) { row.RowDefinitions = new RowDefinitions("Auto,Auto"); Grid.SetRow(value, 1); }
            else Grid.SetColumn(value, 1);
            row.Children.Add(value);
            box.Children.Add(row);
        }
        return box;
    }

    // A hosting notice panel: title, body and an optional link on the alert background;
    // a warning gets a 3px bar in the warning colour on its left.
    private Control Alert(string title, string body, bool danger, string link, Action onLink, string tag)
    {
        // Only danger notices colour their text; warnings keep normal text and show the bar
        // instead.
        var tc = danger ? Tokens.Danger : Tokens.Text;
        var col = new StackPanel { Margin = new Thickness(15, 15, 29, 15) };
        col.Children.Add(WsUi.Para(title, 14, tc, Tokens.MediumWeight, 0));
        if (!string.IsNullOrEmpty(body))
        {
            var b = WsUi.Para(body, 14, tc, FontWeight.Normal, 0);
            b.Margin = new Thickness(0, 2, 0, 0);
            col.Children.Add(b);
        }
        // A link is shown only when both the text and the action are given.
        if (!string.IsNullOrEmpty(link) && onLink != null)
            col.Children.Add(new WsLink(link, onLink, false, 14)
            {
                Margin = new Thickness(0, 4, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
            });
        var paint = new Grid();
        // The bar is drawn behind the text column in the same grid and ignores input, so it never
        // takes clicks.
        if (!danger) paint.Children.Add(new Border
        {
            Width = 3, Background = WsUi.B(Tokens.Warning), HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 5, 0, 5),
            IsHitTestVisible = false,
        });
        paint.Children.Add(col);
        var a = new Border
        {
            Background = WsUi.B(danger ? Tokens.AlertDangerBg : Tokens.AlertWarningBg),
            CornerRadius = new CornerRadius(0), Child = paint,
        };
        WsUi.AutomationName(a, title + (string.IsNullOrEmpty(body) ? "" : " " + body));
        // The tag goes on the Capped wrapper, the element added to the page.
        return new Capped(AlertMax, a) { Tag = tag };
    }

    // The project's databases: "Add database" in the header, one row per database with
    // Edit and ⋮, or the empty panel.
    private void DatabasesSection()
    {
        // The button with a configured hosting and the editor closed, the text link otherwise;
        // both open the database editor fresh.
        Control add;
        // While the editor is open the link form is used, and DatabasesEditable disables it, so
        // adding is blocked but still visible.
        if (_c.Hosting.Configured && !_editing)
            add = WsUi.PrimaryButton("Add database", () => DatabaseWorkFor(null), false);
        else
            add = new WsLink("Add database", () => DatabaseWorkFor(null), false, 14);
        add.Tag = "add-database";
        // Kept in AddDatabaseControl so the control currently on screen can be reached after each
        // redraw replaces it.
        add.IsEnabled = DatabasesEditable;
        AddDatabaseControl = add;

        // A non-empty list sits 4 below the header, the empty panel 16.
        bool any = _c.Databases.Count > 0;
        var header = HeaderWith("Databases", add);
        header.Margin = new Thickness(0, 48, 0, any ? 4 : 16);
        Children.Add(header);

        var list = new StackPanel { Tag = "databases" };
        if (!any) list.Children.Add(EmptyDatabases());
        else
            for (int i = 0; i < _c.Databases.Count; i++)
            {
                // Separators go only between rows, never before the first or after the last.
                if (i > 0)
                    list.Children.Add(new Border
                    {
                        Height = 1, Background = WsUi.B(Tokens.BorderLight), IsHitTestVisible = false,
                    });
                list.Children.Add(DatabaseRow(_c.Databases[i]));
            }
        Children.Add(list);
    }

    // The section header with a right-aligned control and the closing border.
    private static Control HeaderWith(string title, Control right)
    {
        // The right control sits in an Auto column, so a long title wraps or shrinks first.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), MinHeight = 40 };
        var t = WsUi.Line(title, 16, Tokens.Heading, FontWeight.Bold);
        t.VerticalAlignment = VerticalAlignment.Center;
        t.Margin = new Thickness(0, 0, 0, 10);
        grid.Children.Add(t);
        right.VerticalAlignment = VerticalAlignment.Center;
        right.Margin = new Thickness(12, 0, 0, 10);
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);
        var border = new Border
        {
            Child = grid, BorderBrush = WsUi.B(Tokens.Border), BorderThickness = new Thickness(0, 0, 0, 1),
            Tag = "section:" + title,
        };
        WsUi.AutomationName(border, title);
        return border;
    }

    // The databases panel with no connected database: the title and the explanation.
    private static Control EmptyDatabases()
    {
        // Shown in place of the rows when the list is empty, capped at EmptyMax.
        var box = new StackPanel();
        var total = WsUi.Para("No databases connected yet.", 14, Tokens.Heading, Tokens.MediumWeight, 0);
        total.MinHeight = 22;
        box.Children.Add(total);
        var hint = WsUi.Para(
            "Add a MySQL database so the project's agents can work on it through GalsaTra. The password is kept in the GalsaTra vault and is never shown to the agents.",
            14, Tokens.Muted, FontWeight.Normal, 0);
        hint.Margin = new Thickness(0, 2, 0, 0);
        box.Children.Add(hint);
        return new Capped(EmptyMax, box) { Tag = "databases-empty" };
    }

    // Database actions are off while the hosting editor is open.
    internal bool DatabasesEditable => !_editing;

    /// <summary>
    /// A row shows the display name, a Host and User line, an optional saved time, an optional
    /// missing-password warning, then Edit and ⋮ in their own columns.
    /// </summary>
    private Control DatabaseRow(DatabaseInfo d)
    {
        // The display name is used for what the user sees, while the row tag uses the raw Name.
        var name = DatabaseRules.DisplayName(d);
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            Margin = new Thickness(0, 12),
            Tag = "database:" + d.Name,
        };
        var text = new StackPanel { Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
        var label = WsUi.Line(name, 14, Tokens.Heading, Tokens.MediumWeight);
        label.MinHeight = 20;
        text.Children.Add(label);
        var details = DetailsLine(d);
        details.Margin = new Thickness(0, 2, 0, 0);
        text.Children.Add(details);
        // An empty saved line is left out rather than shown blank.
        var last = WsText.DbSavedLine(d, _svc.UtcNow, _svc.Zone);
        if (last.Length > 0)
        {
            var savedAt = WsUi.Para(last, 13, Tokens.Muted, FontWeight.Normal, 1);
            savedAt.Margin = new Thickness(0, 2, 0, 0);
            savedAt.Tag = "db-saved";
            text.Children.Add(savedAt);
        }
        // The warning appears for every database without a stored password, whatever else the row
        // shows.
        if (!d.PasswordStored)
        {
            var warn = WsUi.Status("No password saved", Tokens.Warning, 13, false);
            warn.HorizontalAlignment = HorizontalAlignment.Left;
            warn.Margin = new Thickness(0, 2, 0, 0);
            warn.Tag = "db-no-password";
            text.Children.Add(warn);
        }
        row.Children.Add(text);
        // One name and summary for the whole row.
        WsUi.AutomationName(row, name + ", " + WsText.DbDetails(d) + (last.Length > 0 ? ", " + last : ""));

        // Edit passes this row's database, so the editor opens on its values; Add passes null.
        var edit = new WsLink("Edit", () => DatabaseWorkFor(d), false, 14)
        { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        WsUi.AutomationName(edit, "Edit " + name);
        edit.IsEnabled = DatabasesEditable;
        Grid.SetColumn(edit, 1);
        row.Children.Add(edit);

        var more = MoreButton(d);
        Grid.SetColumn(more, 2);
        row.Children.Add(more);
        return row;
    }

    /// <summary>
    /// Null host or user is shown as an empty run, so the labels still appear; the full text is
    /// also the tooltip and the automation name.
    /// </summary>
    private static TextBlock DetailsLine(DatabaseInfo d)
    {
        var t = new TextBlock
        {
            FontSize = 13, TextWrapping = TextWrapping.Wrap, MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis, Tag = "db-details",
        };
        t.Inlines = new Avalonia.Controls.Documents.InlineCollection
        {
            new Avalonia.Controls.Documents.Run("Host ") { Foreground = WsUi.B(Tokens.Muted) },
            new Avalonia.Controls.Documents.Run(d.Host ?? "") { Foreground = WsUi.B(Tokens.Text) },
            new Avalonia.Controls.Documents.Run("  ·  ") { Foreground = WsUi.B(Tokens.Muted) },
            new Avalonia.Controls.Documents.Run("User ") { Foreground = WsUi.B(Tokens.Muted) },
            new Avalonia.Controls.Documents.Run(d.User ?? "") { Foreground = WsUi.B(Tokens.Text) },
        };
        var tip = WsText.DbDetails(d);
        WsUi.AutomationName(t, tip);
        WsUi.Tip(t, tip);
        return t;
    }

    // The row's "⋮": a 32x28 button with a 20px icon that turns primary on hover; clicking
    // it, or Enter or Space, opens the menu with the database's actions.
    private Control MoreButton(DatabaseInfo d)
    {
        // A disabled button also shows the default cursor, so nothing suggests a click while
        // editing.
        bool ok = DatabasesEditable;
        var b = new Border
        {
            Width = 32, Height = 28, Background = Brushes.Transparent,
            Cursor = ok ? new Cursor(StandardCursorType.Hand) : Cursor.Default,
            Focusable = true, IsEnabled = ok, VerticalAlignment = VerticalAlignment.Center,
            Tag = "db-more",
        };
        var ic = WsUi.AreaIcon("menu", Tokens.Muted, 20);
        ic.HorizontalAlignment = HorizontalAlignment.Center;
        ic.VerticalAlignment = VerticalAlignment.Center;
        b.Child = ic;
        WsUi.AutomationName(b, DatabaseRules.MoreDbName(d));
        WsUi.Tip(b, "More actions");
        // The icon turns primary on hover and back to muted on leave.
        b.PointerEntered += (_, _) => WsUi.Recolor(ic, Tokens.Primary);
        b.PointerExited += (_, _) => WsUi.Recolor(ic, Tokens.Muted);
        // A new menu is built on each open, so its items always act on this row's database.
        Action open = () =>
        {
            var menu = new ContextMenu { ItemsSource = DatabaseMenu(d), Placement = PlacementMode.BottomEdgeAlignedLeft };
            menu.Open(b);
        };
        // Any pointer release on the button opens the menu.
        b.PointerReleased += (_, _) => open();
        b.KeyDown += (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Enter || e.Key == Avalonia.Input.Key.Space) { e.Handled = true; open(); }
        };
        return b;
    }

    // The ⋮ menu: Remove database. Clicking it stores the started work in DatabaseWork.
    internal List<MenuItem> DatabaseMenu(DatabaseInfo d)
    {
        // The menu holds only Remove database.
        var remove = new MenuItem { Header = "Remove database" };
        // The task is stored so the started removal can be awaited from outside the handler.
        remove.Click += (_, _) => DatabaseWork = RemoveDatabase(d);
        return new List<MenuItem> { remove };
    }

    // The guard before opening or changing a database: when the service names a reason,
    // it is shown and nothing is saved.
    private async Task<bool> Blocked(Avalonia.Visual owner)
    {
        // A service exception counts as no reason, so the action goes on.
        string why = null;
        try { why = _svc.ConnectionsEditBlockedReason(_project); } catch { why = null; }
        if (string.IsNullOrEmpty(why)) return false;
        await StyledDialog.Warn(owner, "Connections not changed", why);
        return true;
    }

    // The window the modals centre on; falls back to the screen itself when there is no
    // window.
    private Avalonia.Visual WindowOf() => TopLevel.GetTopLevel(this) ?? (Avalonia.Visual)this;

    // Add database / Edit: open the editor; DatabaseWork holds the started task.
    internal void DatabaseWorkFor(DatabaseInfo d) => DatabaseWork = OpenDatabaseEditor(d);

    /// <summary>
    /// Returns at once while another database action runs, while the hosting editor is open, or
    /// when there is no loaded list. The finally clears _dbBusy on every path, including the early
    /// returns inside the try.
    /// </summary>
    internal async Task OpenDatabaseEditor(DatabaseInfo existing)
    {
        if (_dbBusy || !DatabasesEditable || _c == null || !_c.Ok) return;
        _dbBusy = true;
        var owner = WindowOf();
        try
        {
            if (await Blocked(owner)) return;
            // A new editor is created for each open, so nothing typed earlier carries over.
            var ed = new DatabaseEditor(_svc, _project, existing) { Vaults = Vaults };
            LastEditor = ed;
            var ch = await ed.ShowOver(owner);
            // A null change means the editor was closed without a change, and nothing is saved.
            if (ch == null) return;
            if (ch.Kind == DbChangeKind.Add)  // a name that already exists is refused
            {
                // The typed name is compared, ignoring case, with every listed database's Name and
                // display name; for example "shop" matches a saved "Shop" and stops the save with
                // a warning.
                var typed = ch.Row.Name ?? "";
                foreach (var other in _c.Databases)
                    if (other != null && (string.Equals(other.Name, typed, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(DatabaseRules.DisplayName(other), typed, StringComparison.OrdinalIgnoreCase)))
                    {
                        await StyledDialog.Warn(owner, "Duplicate name", DatabaseRules.DuplicateText(typed));
                        return;
                    }
            }
            await SaveDatabase(ch, owner);
        }
        finally { _dbBusy = false; }
    }

    // ⋮ > Remove database: confirm first, then save the change.
    internal async Task RemoveDatabase(DatabaseInfo d)
    {
        // Unlike the editor path, this does not check that the list loaded; it needs a database
        // from a row, which exists only after a successful load.
        if (d == null || _dbBusy || !DatabasesEditable) return;
        _dbBusy = true;
        var owner = WindowOf();
        try
        {
            if (await Blocked(owner)) return;
            if (!await StyledDialog.Confirm(owner, "Remove database",
                    DatabaseRules.RemoveDbBody(d, true), "Remove database", "Cancel", true))
                return;
            // The change is sent with a clone of the row.
            await SaveDatabase(new DatabaseChange { Kind = DbChangeKind.Remove, Row = d.Clone() }, owner);
        }
        finally { _dbBusy = false; }
    }

    // Save the database change, refresh the list and report the outcome.
    private async Task SaveDatabase(DatabaseChange ch, Avalonia.Visual owner)
    {
        // The service gets SetStatus so it can report progress lines while it works; a thrown
        // exception becomes a failed outcome with its message.
        DbSaveOutcome o;
        try { o = await _svc.SaveDatabaseAsync(_project, ch, SetStatus); }
        catch (Exception ex) { o = new DbSaveOutcome { Ok = false, Error = ex.Message }; }
        // A null answer is treated as a failure, so Report always has an outcome to read.
        if (o == null) o = new DbSaveOutcome { Ok = false, Error = "no answer from GalsaTra." };
        LastOutcome = o;
        // When the answer carries the new list, it replaces the local one and its hosting goes
        // through ServerState; otherwise the list is fetched again.
        if (o.Databases != null && _c != null)
        {
            _c.Databases = o.Databases;
            // The answer carries the current hosting too.
            ServerState(o.Hosting);
        }
        else await Reload();
        await Report(o, owner);
    }

    // The server's current hosting after a save: the open hosting editor keeps its drafted
    // fields and merges the change (Merge), a closed editor shows the server (Render).
    private void ServerState(HostingInfo live)
    {
        // Same redraw as RenderKeepingForm, then the server state is merged into the rebuilt form;
        // Merge itself ignores states not newer than the anchor.
        if (_editing && _draft != null && HostBox != null)
        {
            ReadForm();
            var pass = PasswordVault == null ? null : PasswordVault.Model.Typed;
            Render();
            if (PasswordBox != null && pass != null) PasswordBox.Text = pass;
            if (live != null) Merge(live);
            return;
        }
        // With the editor closed, the server hosting simply replaces the shown one; a null state
        // just redraws the current data.
        if (live != null && _c != null) _c.Hosting = live.Clone();
        Render();
    }

    // Reload the connections; with the hosting editor open only the databases are replaced
    // and the editor keeps its drafted fields.
    private async Task Reload()
    {
        // With the editor closed a full Load is safe, because there is no form to lose.
        if (!_editing) { await Load(); return; }
        ConnectionsData d;
        try { d = await _svc.GetConnectionsAsync(_project); }
        catch (Exception e) { d = new ConnectionsData { Ok = false, Error = e.Message }; }
        if (d != null && d.Ok && _c != null)
        {
            _c.Databases = d.Databases;
            ServerState(d.Hosting);
        }
        else ServerState(null);
    }

    // The outcome of a database save: a status sentence and, where needed, a dialog.
    private async Task Report(DbSaveOutcome o, Avalonia.Visual owner)
    {
        // Checks go in order: blocked, nothing to do, conflict, offline, other failure, then
        // success; the first match reports and stops.
        var p = _project;
        // Dialogs are replaced by a completed task while the Auth area is current, so the status
        // line is then the only report.
        Func<string, string, Task> modal = (t, b) => ModalsShown()
            ? StyledDialog.Warn(owner, t, b) : Task.CompletedTask;
        if (o.Blocked != null)
        {
            SetStatus(DatabaseRules.NotChangedStatus(p));
            await modal("Databases not changed", o.Blocked);
            return;
        }
        // Nothing to do ends silently, with no status line and no dialog.
        if (o.NothingToDo) return;
        if (o.Conflict)
        {
            SetStatus(DatabaseRules.ReloadedStatus(p));
            await modal("Connections changed by someone else",
                "Someone else changed the connections of this project in the meantime. GalsaTra reloaded them from the server: check the list and make your change again.");
            return;
        }
        if (o.Offline)
        {
            SetStatus(DatabaseRules.OfflineStatus(p));
            await modal("Databases not changed",
                "Offline: the connections of this project are kept on the GalsaTra server, and changing them needs the server. Nothing was changed: try again when GalsaTra is online.");
            return;
        }
        if (!o.Ok)
        {
            SetStatus(DatabaseRules.NotChangedStatus(p));
            await modal("Database not saved", DatabaseRules.NotSavedBody(p, o.Error));
            return;
        }
        SetStatus(DatabaseRules.SavedStatus(o, p));
        // Unverified databases take precedence; the gateway notice appears only when none is
        // unverified and names only the first gateway entry.
        if (o.NotVerified.Count > 0)
        {
            await modal("Database not verified", DatabaseRules.NotVerifiedListBody(o.NotVerified));
        }
        else if (o.ViaGateway.Count > 0 && ModalsShown())
        {
            await StyledDialog.Info(owner, "Database ready (managed via your site)",
                DatabaseRules.GatewayBody(o.ViaGateway[0]));
        }
    }

    // No modals while the Auth area is current; the status line still reports.
    private bool ModalsShown()
    {
        // A navigator that throws counts as showing modals.
        var nav = _nav;
        try { return nav == null || !string.Equals(nav.CurrentArea, "Auth", StringComparison.Ordinal); }
        catch { return true; }
    }

    /// <summary>
    /// The draft must exist before Render builds the form from it, and HostBase must run after
    /// Render because it reads the freshly built controls.
    /// </summary>
    internal void OpenEdit()
    {
        _editing = true;
        _draft = _c.Hosting.Clone();
        _testLine = "";
        Render();
        HostBase(_c.Hosting);
    }

    /// <summary>
    /// Closing also resets the anchor to revision -1, so any later server state is shown directly
    /// rather than merged.
    /// </summary>
    internal void CancelEdit()
    {
        _editing = false;
        // The drafted form, the test line and the merge anchor leave with the editor.
        _draft = null;
        _testLine = "";
        ClearBase();
        Render();
    }

    // A field with its label above.
    private static Control Labeled(string label, Control field)
    {
        // The label gets 5 below it; field width follows the container.
        var box = new StackPanel();
        box.Children.Add(new TextBlock { Text = label, FontSize = 14, Foreground = WsUi.B(Tokens.Heading), Margin = new Thickness(0, 0, 0, 5) });
        box.Children.Add(field);
        return box;
    }

    private static ComboBox Combo(string[] items, string sel)
    {
        // A selection not in the list falls back to the first item, so the combo never opens
        // empty.
        var c = new ComboBox
        {
            ItemsSource = items, SelectedItem = Array.IndexOf(items, sel) >= 0 ? sel : items[0],
            Height = 40, HorizontalAlignment = HorizontalAlignment.Stretch, FontSize = 16,
            CornerRadius = new CornerRadius(5), BorderBrush = WsUi.B(Tokens.Border),
            Background = WsUi.B(Tokens.Bg), Foreground = WsUi.B(Tokens.Text),
        };
        return c;
    }

    private void HostingForm(double width)
    {
        // Rebuilt on each redraw from the draft, so the typed values survive only if ReadForm ran
        // first.
        var d = _draft; // the form opens on the drafted values
        // Two columns with Server and Port side by side, or one field per row when the
        // width is too small.
        bool stack = FormStacks(width);
        ProtocolBox = Combo(WsText.Protocols, d.Protocol);
        EncryptionBox = Combo(WsText.Encryptions, d.Encryption);
        HostBox = new TextBox { Classes = { "sn" }, Text = d.Host, MaxLength = 256 };
        // MaxLength 5 allows any five-digit text; whether it is a valid number is settled only in
        // ReadForm.
        PortBox = new TextBox { Classes = { "sn" }, Text = d.Port.ToString(), MaxLength = 5 };
        UserBox = new TextBox { Classes = { "sn" }, Text = d.User, MaxLength = 256 };
        // The password box always starts empty; a stored password shows as the placeholder, or as
        // the vault's placeholder characters its eye reveals with an e-mailed code.
        PasswordVault = new VaultPasswordBox("FTP");
        PasswordBox = PasswordVault.TextBox;
        PasswordBox.MaxLength = 256;
        PasswordBox.PlaceholderText = d.PasswordStored ? "Stored securely" : "";
        if (d.PasswordStored && Vaults != null) PasswordVault.Model.BeginCheck(Vaults.For(_project, "ftp", ""));
        FolderBox = new TextBox { Classes = { "sn" }, Text = d.Folder };
        // SFTP suggests port 22; leaving SFTP puts 22 back to 21.
        ProtocolBox.SelectionChanged += (_, __) =>
        {
            // Choosing SFTP always sets 22 and overwrites any custom port; leaving SFTP changes
            // only an exact 22, so 2222 would stay. These handlers also fire when Merge sets a
            // combo.
            if ((string)ProtocolBox.SelectedItem == "SFTP") PortBox.Text = "22";
            else if (PortBox.Text == "22") PortBox.Text = "21";
        };
        // Implicit TLS suggests port 990; leaving it puts 990 back to 21.
        EncryptionBox.SelectionChanged += (_, __) =>
        {
            var enc = (string)EncryptionBox.SelectedItem;
            // For example, FTP on 21 switched to implicit TLS becomes 990, and back to None
            // becomes 21; a custom port such as 2121 is left alone both ways.
            if (enc == "TLS/SSL Implicit" && PortBox.Text == "21") PortBox.Text = "990";
            else if (enc != "TLS/SSL Implicit" && PortBox.Text == "990") PortBox.Text = "21";
        };

        var grid = new Grid { Tag = "hosting-form" };
        var L = WsText.HostFieldLabels;
        // Wide layout: row 0 protocol and encryption, row 2 server with port, row 4 user and
        // password, row 6 folder; rows 1, 3 and 5 are 20px gaps and column 1 a 32px gutter.
        if (!stack)
        {
            grid.ColumnDefinitions = new ColumnDefinitions("*,32,*");
            grid.RowDefinitions = new RowDefinitions("Auto,20,Auto,20,Auto,20,Auto");
            Put(grid, Labeled(L[0], ProtocolBox), 0, 0);
            Put(grid, Labeled(L[1], EncryptionBox), 0, 2);
            // The port takes a fixed 140 beside the server box, and the pair spans all three
            // columns.
            var server = new Grid { ColumnDefinitions = new ColumnDefinitions("*,20,140") };
            server.Children.Add(Labeled(L[2], HostBox));
            var p = Labeled(L[3], PortBox);
            Grid.SetColumn(p, 2); server.Children.Add(p);
            Put(grid, server, 2, 0, span: 3);
            Put(grid, Labeled(L[4], UserBox), 4, 0);
            Put(grid, Labeled(L[5], PasswordVault), 4, 2);
            Put(grid, Labeled(L[6], FolderBox), 6, 0, span: 3);
        }
        else
        {
            grid.RowDefinitions = new RowDefinitions("Auto,20,Auto,20,Auto,20,Auto,20,Auto,20,Auto,20,Auto");
            var fields = new Control[] { Labeled(L[0], ProtocolBox), Labeled(L[1], EncryptionBox),
                Labeled(L[2], HostBox), Labeled(L[3], PortBox), Labeled(L[4], UserBox),
                Labeled(L[5], PasswordVault), Labeled(L[6], FolderBox) };
            // Stacked layout: the seven fields sit on even rows 0 to 12, each separated by a 20px
            // row.
            for (int i = 0; i < fields.Length; i++) Put(grid, fields[i], i * 2, 0);
        }
        Children.Add(new Capped(FormMax, grid));
        // The test result line keeps a minimum height so the buttons do not jump when a
        // result lands.
        var test = WsUi.Para(_testLine, 14, _testColor, FontWeight.Normal, 0);
        test.MinHeight = 34;
        test.Margin = new Thickness(0, 10, 0, 0);
        test.Tag = "test-line";
        Children.Add(new Capped(FormMax, test));
        var buttons = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal,
            Margin = new Thickness(0, 10, 0, 0), Tag = "hosting-form-buttons" };
        // The enabled state is fixed at build time; Test redraws through SetTest when it starts
        // and ends, so the button is disabled during the run.
        var test0 = WsUi.DefaultButton("Test connection", async () => await Test());
        test0.IsEnabled = !_testing;
        var cancel = WsUi.DefaultButton("Cancel", CancelEdit);
        // The save button stays enabled; a repeated click is stopped by the _saving check in Save.
        var save = WsUi.PrimaryButton("Save hosting connection", async () => await Save(), false);
        foreach (var b in new Control[] { test0, cancel, save })
        {
            b.Margin = new Thickness(0, 0, 10, 10);
            buttons.Children.Add(b);
        }

        Children.Add(buttons);
    }

    /// <summary>
    /// Span defaults to 1; the full-width rows pass 3 to cross the gutter.
    /// </summary>
    private static void Put(Grid g, Control c, int row, int col, int span = 1)
    {
        Grid.SetRow(c, row); Grid.SetColumn(c, col); Grid.SetColumnSpan(c, span);
        g.Children.Add(c);
    }

    // The form fields into the draft: trimmed text, the typed port (21 when not a number).
    private void ReadForm()
    {
        // A no-op unless an editor is open with its form built.
        if (_draft == null || HostBox == null) return;
        // A missing selection falls back to FTP and None.
        _draft.Protocol = (string)ProtocolBox.SelectedItem ?? "FTP";
        _draft.Encryption = (string)EncryptionBox.SelectedItem ?? "None";
        _draft.Host = (HostBox.Text ?? "").Trim();
        _draft.User = (UserBox.Text ?? "").Trim();
        _draft.Folder = (FolderBox.Text ?? "").Trim();
        // For example, "abc" or an empty box saves as 21. The password is deliberately not read
        // into the draft.
        _draft.Port = int.TryParse(PortBox.Text, out var p) ? p : 21;
    }

    // Test connection: checks the typed fields first, then asks the service and shows the
    // result on the test line.
    internal async Task Test()
    {
        // Validation works on the trimmed draft plus the raw password text.
        ReadForm();
        var pass = PasswordVault == null ? "" : PasswordVault.Model.Typed;
        // Server and user are required before any service call; the message goes on the test line
        // in danger colour.
        if (_draft.Host.Length == 0 || _draft.User.Length == 0)
        { SetTest("Enter the server and the user first.", Tokens.Danger); return; }
        // An empty password is accepted only when one is already stored.
        if (pass.Length == 0 && !_draft.PasswordStored)
        { SetTest("Enter the password to test the connection.", Tokens.Danger); return; }
        _testing = true;
        SetTest("Testing the connection...", Tokens.Muted);
        HostingTest t;
        // A thrown exception becomes a failed test carrying its message.
        try { t = await _svc.TestHostingAsync(_project, _draft, pass); }
        catch (Exception e) { t = new HostingTest { Ok = false, Detail = e.Message }; }
        _testing = false;
        // The detail is shown only for failures; a success shows the result and its timing in the
        // primary colour.
        SetTest(WsText.ConnTestLine(t.Ok, t.Ms, t.Ok ? "" : t.Detail), t.Ok ? Tokens.Primary : Tokens.Danger);
    }

    /// <summary>
    /// Every test-line change redraws the whole page.
    /// </summary>
    private void SetTest(string t, Color c)
    {
        var pass = PasswordVault == null ? null : PasswordVault.Model.Typed; // the redraw keeps the typed password
        _testLine = t ?? "";
        _testColor = c;
        Render();
        if (PasswordBox != null && pass != null) PasswordBox.Text = pass;
    }

    /// <summary>
    /// Nothing happens while a save runs or when no editor is open.
    /// </summary>
    internal async Task Save()
    {
        if (_saving || _draft == null) return;
        ReadForm();
        // Sending the anchor revision lets the service detect a hosting changed since the editor
        // opened or last merged.
        _draft.Revision = _baseRev; // the revision the editor started from
        _saving = true;
        OpResult r;
        // The finally clears _saving before the outcome is handled, so a retry is possible right
        // after a failure.
        try { r = await _svc.SaveHostingAsync(_project, _draft, PasswordVault == null ? "" : PasswordVault.Model.Typed); }
        catch (Exception e) { r = OpResult.Fail(e.Message); }
        finally { _saving = false; }
        // Success closes the editor and reloads everything, so the facts show the saved state.
        if (r != null && r.Ok)
        {
            _editing = false;
            // The drafted form leaves with the save, along with the test line and the merge
            // anchor.
            _draft = null;
            _testLine = "";
            ClearBase();
            await Load();
        }
        else
        {
            // On failure a newer live state is merged first, then a titled error goes to a dialog
            // and an untitled one to the test line; a null result shows an empty line.
            if (r != null && r.Live != null) Merge(r.Live);
            if (r != null && !string.IsNullOrEmpty(r.Title))
                await StyledDialog.Warn(this, r.Title, r.Message);
            else
                SetTest(r != null ? r.Message : "", Tokens.Danger);
        }
    }

    // The revision of the hosting the editor started from (-1 when none).
    internal int BaseRevision => _baseRev;

    /// <summary>
    /// Needs the form already built, because _baseShown is read from the controls; without a
    /// hosting or a form the anchor is cleared.
    /// </summary>
    private void HostBase(HostingInfo h)
    {
        if (h == null || HostBox == null) { ClearBase(); return; }
        _baseRaw = HostRaw(h);
        _baseShown = HostShown();
        _baseRev = h.Revision;
    }

    /// <summary>
    /// Revision -1 and null arrays make Merge return at once.
    /// </summary>
    private void ClearBase()
    {
        _baseRaw = null;
        _baseShown = null;
        _baseRev = -1;
    }

    // The six hosting field names, in the order HostRaw and HostShown use.
    internal static readonly string[] HostFieldNames = { "Protocol", "Encryption", "Server", "Port", "User", "Remote FTP folder" };

    // The six saved values in HostFieldNames order, trimmed, "/" for an empty folder.
    private static string[] HostRaw(HostingInfo c) => new[]
    {
        c.Protocol ?? "", c.Encryption ?? "", (c.Host ?? "").Trim(),
        c.Port.ToString(), (c.User ?? "").Trim(),
        string.IsNullOrWhiteSpace(c.Folder) ? "/" : c.Folder.Trim(),
    };

    // The six form values as the editor shows them now, trimmed.
    private string[] HostShown() => new[]
    {
        ProtocolBox == null ? "" : ProtocolBox.SelectedItem as string ?? "",
        EncryptionBox == null ? "" : EncryptionBox.SelectedItem as string ?? "",
        HostBox != null ? (HostBox.Text ?? "").Trim() : "",
        PortBox != null ? (PortBox.Text ?? "").Trim() : "",
        UserBox != null ? (UserBox.Text ?? "").Trim() : "",
        FolderBox != null ? (FolderBox.Text ?? "").Trim() : "",
    };

    // How the editor would show saved value v of field i: a protocol or encryption not
    // offered keeps what is shown, a numeric port is normalised, an empty folder is "/".
    private static string ShownFor(int i, string v, string[] shown)
    {
        // Mirrors what SetHostField and the port handlers produce, for example port " 0021"
        // becomes "21" and an empty folder becomes "/".
        v = (v ?? "").Trim();
        if (i == 0 || i == 1)
            return Array.IndexOf(i == 0 ? WsText.Protocols : WsText.Encryptions, v) < 0 ? shown[i] : v;
        if (i == 3)
            return int.TryParse(v, out int n) ? n.ToString() : v;
        if (i == 5 && v.Length == 0) return "/";
        return v;
    }

    // Equality of two values of field i, trimmed; ports that parse are compared as numbers.
    private static bool SameHostValue(int i, string a, string b)
    {
        // For example, ports "021" and "21" are equal, while servers "Host" and "host" differ
        // because text is compared ordinally.
        a = (a ?? "").Trim();
        b = (b ?? "").Trim();
        return i == 3 && int.TryParse(a, out var x) && int.TryParse(b, out var y)
            ? x == y : string.Equals(a, b, StringComparison.Ordinal);
    }

    // Writes a saved value into the form field i.
    private void SetHostField(int i, string v)
    {
        // Combo values not offered are ignored. Setting a combo fires its SelectionChanged
        // handler, which may rewrite the port box.
        switch (i)
        {
            case 0: if (ProtocolBox != null && Array.IndexOf(WsText.Protocols, v) >= 0) ProtocolBox.SelectedItem = v; break;
            case 1: if (EncryptionBox != null && Array.IndexOf(WsText.Encryptions, v) >= 0) EncryptionBox.SelectedItem = v; break;
            case 2: if (HostBox != null) HostBox.Text = v; break;
            case 3: if (PortBox != null) PortBox.Text = v; break;
            case 4: if (UserBox != null) UserBox.Text = v; break;
            case 5: if (FolderBox != null) FolderBox.Text = string.IsNullOrWhiteSpace(v) ? "/" : v; break;
        }
    }

    // The field-by-field merge when a newer hosting state arrives while the editor is open:
    // a field the user has not touched takes the server value; a changed field keeps the
    // user's value and is named in the note when the server moved too.
    private void Merge(HostingInfo st)
    {
        // Runs only with an open editor, a built form, a state and an anchor.
        if (!_editing || _draft == null || HostBox == null || st == null || _baseRaw == null || _baseShown == null)
            return;
        // States at or below the anchor revision are ignored, so a repeated or stale answer cannot
        // undo typed values.
        if (st.Revision <= _baseRev) return;
        // The password is kept aside because the final Render rebuilds the box empty.
        var pass = PasswordVault == null ? null : PasswordVault.Model.Typed;
        var raw = HostRaw(st);
        var shown = HostShown();
        var typed = new bool[6];
        // A field counts as typed when its current form value differs from how it looked at the
        // anchor, not from the server.
        for (int i = 0; i < 6; i++) typed[i] = !SameHostValue(i, shown[i], _baseShown[i]);
        var updated = new List<string>();
        var clash = new List<string>();
        // The port is left out here and handled after this loop.
        foreach (int i in new[] { 0, 1, 2, 4, 5 })
        {
            // A field the server did not change is skipped, whatever the user typed.
            if (SameHostValue(i, raw[i], _baseRaw[i])) continue;
            // For example, anchor server "a.com", server now "b.com": an untouched field becomes
            // "b.com"; a field typed to "c.com" is a clash; one typed to "b.com" raises nothing.
            if (!typed[i]) { SetHostField(i, raw[i]); updated.Add(HostFieldNames[i]); }
            else if (!SameHostValue(i, shown[i], ShownFor(i, raw[i], shown)))
                clash.Add(HostFieldNames[i] + " (" + raw[i] + " on the server)");
        }
        // The port goes last: changing the protocol or encryption above may have rewritten
        // the port box, so it is set back here to the server value or to what was typed.
        bool portChanged = !SameHostValue(3, raw[3], _baseRaw[3]);
        // An untouched port is forced to the server value even when the server kept it, undoing
        // any rewrite by the combo handlers above.
        if (!typed[3])
        {
            if (portChanged) updated.Add(HostFieldNames[3]);
            if (!SameHostValue(3, PortBox.Text, raw[3])) PortBox.Text = raw[3];
        }
        else
        {
            // A typed port is restored to what was shown before merging, again undoing handler
            // rewrites.
            if ((PortBox.Text ?? "").Trim() != shown[3]) PortBox.Text = shown[3];
            // For example, typed 2222 with the server moving from 21 to 2121 keeps 2222 and names
            // the port in the note.
            if (portChanged && !SameHostValue(3, shown[3], raw[3]))
                clash.Add(HostFieldNames[3] + " (" + raw[3] + " on the server)");
        }
        // The new anchor is the server state as the form would show it, using the old anchor's
        // combo values for options not offered.
        var newShown = new string[6];
        for (int i = 0; i < 6; i++) newShown[i] = ShownFor(i, raw[i], _baseShown);
        _baseRaw = raw;
        _baseShown = newShown;
        _baseRev = st.Revision;
        // The screen's hosting follows the merged server state, so the facts are current once the
        // editor closes.
        if (_c != null) _c.Hosting = st.Clone();
        string note = HostMergeNote(updated, clash);
        // ReadForm copies the merged fields into the draft before Render rebuilds the form from
        // it. A note replaces the test line, in danger colour when any field kept a typed value.
        ReadForm();
        if (note.Length > 0) { _testLine = note; _testColor = clash.Count > 0 ? Tokens.Danger : Tokens.Muted; }
        Render();
        if (PasswordBox != null && pass != null) PasswordBox.Text = pass;
        // Logging failures are swallowed so the merge always completes.
        try { AppLog.Config("HOSTING_DIALOG_MERGED project=" + _project + " revision=" + st.Revision +
            " updated=" + updated.Count + " kept=" + clash.Count + " (avalonia)"); }
        catch { }
    }

    // The merge note: which fields took the saved value, and which kept what was typed.
    internal static string HostMergeNote(List<string> updated, List<string> clash)
    {
        // For example, updated ["Server"] gives "... Server now shows the saved value."; two names
        // use "show". Clashes are appended after a space.
        string note = "";
        if (updated != null && updated.Count > 0)
            note = "Changed on the GalsaTra server while this window was open: "
                + string.Join(", ", updated.ToArray())
                + " now " + (updated.Count == 1 ? "shows" : "show") + " the saved value.";
        if (clash != null && clash.Count > 0)
            note += (note.Length > 0 ? " " : "") + "Also changed on the server: "
                + string.Join(", ", clash.ToArray()) + ". The fields keep what you typed: Save writes your values.";
        return note;
    }

    // A wrapper that caps its child's width at a maximum without stretching it.
    internal sealed class Capped : Decorator
    {
        /// <summary>
        /// The cap applied to both measure and arrange.
        /// </summary>
        private readonly double _max;
        public Capped(double max, Control child) { _max = max; Child = child; }
        protected override Size MeasureOverride(Size a)
        {
            if (Child == null) return new Size(0, 0);
            // For example, with a cap of 620 and 800 available, the child is measured at 620;
            // under infinite width it reports the child's own desired width.
            var wc = Math.Min(_max, a.Width);
            Child.Measure(new Size(wc, a.Height));
            return new Size(double.IsInfinity(wc) ? Child.DesiredSize.Width : wc, Child.DesiredSize.Height);
        }
        protected override Size ArrangeOverride(Size f)
        {
            // The child is placed at x 0 with at most the cap's width, while the decorator keeps
            // the full slot, so the content stays left-aligned.
            if (Child != null) Child.Arrange(new Rect(0, 0, Math.Min(_max, f.Width), f.Height));
            return f;
        }
    }
}
