/*
 * Builds an Avalonia panel that drives a HarvestSharingService through three steps: confirming
 * presence with an emailed code, deciding on proposed notes, and giving or removing read access to
 * the owner's files. Every service call goes through Background, which runs the call on a pool
 * thread and posts the follow-up back to the UI thread, so only the follow-ups touch controls.
 * Load reads proposals and consents together, redraws both lists and the presence controls, and
 * then shows one note. Approve and give access refuse on the client when the service has no
 * presence; the other actions leave that decision to the service.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalsaTra.App.Services.Harvest;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Account;

/// <summary>
/// The sharing you gave to your agents, and one level lower. You say which
/// notes your agents may offer to the people who share a project with you;
/// nothing enters anyone's memory until you approve it here. You also decide
/// who reads your own Markdown files outside a project, and you give and
/// remove that access.
///
/// It shows, it never invents: this only displays what came back, and it says
/// that nothing enters a memory without the owner's confirmation.
/// </summary>
public sealed class HarvestSharingRow : StackPanel
{
    /// <summary>
    /// Every action method returns at once when this is null, so the panel then stays inert.
    /// </summary>
    private readonly HarvestSharingService _svc;
    private readonly Func<DateTime> _localNow;
    /// <summary>
    /// Set by the first Load that reaches the service, so attaching the panel to the visual tree
    /// again does not read the lists a second time.
    /// </summary>
    private bool _loaded;

    /// <summary>Runs the sharing work off the UI thread, then calls back on the UI thread.</summary>
    public Action<Action, Action>? Background { get; set; }

    /// <summary>
    /// The controls are built once in the constructor and kept here; the handlers below switch
    /// their visibility and enabled state instead of rebuilding them.
    /// </summary>
    public TextBlock PresenceBlock { get; private set; } = null!;
    public Button SendCodeButton { get; private set; } = null!;
    public TextBox CodeBox { get; private set; } = null!;
    public Button ConfirmButton { get; private set; } = null!;
    public Button EndButton { get; private set; } = null!;
    public StackPanel ProposalsList { get; private set; } = null!;
    public StackPanel ConsentsList { get; private set; } = null!;
    public TextBox ReaderBox { get; private set; } = null!;
    public Button GiveButton { get; private set; } = null!;
    public Button RefreshButton { get; private set; } = null!;
    public TextBlock NoteBlock { get; private set; } = null!;

    public HarvestSharingRow(HarvestSharingService svc, Func<DateTime>? localNow = null)
    {
        _svc = svc;
        _localNow = localNow ?? (() => DateTime.Now);
        // The real thread switch: the work runs off the UI thread, the result
        // comes back on it.
        Background = (work, done) =>
        {
            // The continuation runs whether the work finished or threw, so done is always posted;
            // Run and Load catch exceptions inside the work so that done still finds a result.
            Task.Run(work).ContinueWith(_ => Dispatcher.UIThread.Post(done));
        };
        Orientation = Avalonia.Layout.Orientation.Vertical;

        // Confirming it is you. The server makes a note enter a memory, or
        // gives access to your files, only with a code it sent to the email
        // of the account that is signed in; a present session is not enough.
        Children.Add(Heading("Confirm it's you", top: 0));
        // The same wording is set again by RefreshPresence when the panel is not confirmed and no
        // code is being typed.
        PresenceBlock = Meta(
            "Approving a note or giving access needs a code that GalsaTra sends to the email of your account. It lasts 15 minutes, on this window only.",
            new Thickness(0, 2, 0, 0));
        Children.Add(PresenceBlock);
        var presenceButtons = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 8, 0, 0) };
        SendCodeButton = Btn("Send code");
        // Hidden until a code has been sent; SendCode shows it and ConfirmCode hides it again
        // after a right code.
        CodeBox = new TextBox { Width = 140, MaxLength = 12, IsVisible = false, VerticalAlignment = VerticalAlignment.Center };
        CodeBox.TextInput += (_, e) =>
        {
            // Only digits are typed into the box.
            if (!string.IsNullOrEmpty(e.Text) && !char.IsDigit(e.Text![0])) { e.Handled = true; }
        };
        ConfirmButton = Btn("Confirm");
        ConfirmButton.IsVisible = false;
        EndButton = Btn("End now");
        EndButton.IsVisible = false;
        presenceButtons.Children.Add(SendCodeButton);
        presenceButtons.Children.Add(CodeBox);
        presenceButtons.Children.Add(ConfirmButton);
        presenceButtons.Children.Add(EndButton);
        Children.Add(presenceButtons);
        SendCodeButton.Click += (_, _) => SendCode();
        ConfirmButton.Click += (_, _) => ConfirmCode();
        EndButton.Click += (_, _) => EndPresence();

        Children.Add(Heading("Notes your agents propose", top: 16));
        Children.Add(Meta(
            "An agent can only propose. A note enters the project's memory, where every member and agent of that project reads it, only when you approve it.",
            new Thickness(0, 2, 0, 0)));
        ProposalsList = new StackPanel { Spacing = 10, Margin = new Thickness(0, 8, 0, 0) };
        Children.Add(ProposalsList);

        Children.Add(Heading("Who can read your Markdown files", top: 16));
        Children.Add(Meta(
            "Files that belong to one of your projects, also the ones collected earlier, are copied into that project's memory, where the members of the project and their agents can read them, without asking you. All the other files only you can read, and the people you give access to here. Removing access works at once; it does not change what is in a project. To give access, ask the person for the Support ID on their Account page; yours is above.",
            new Thickness(0, 2, 0, 0)));
        ConsentsList = new StackPanel { Spacing = 4, Margin = new Thickness(0, 8, 0, 0) };
        Children.Add(ConsentsList);
        var grant = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 8, 0, 0) };
        ReaderBox = new TextBox { Width = 260, MaxLength = 64, Watermark = "Their Support ID (usr_...)", VerticalAlignment = VerticalAlignment.Center };
        GiveButton = Btn("Give access to all my files");
        GiveButton.Click += (_, _) => GiveAccess();
        grant.Children.Add(ReaderBox);
        grant.Children.Add(GiveButton);
        Children.Add(grant);

        RefreshButton = Btn("Refresh");
        RefreshButton.Margin = new Thickness(0, 16, 0, 0);
        // No after text is passed, so the note ends empty unless one of the two reads fails.
        RefreshButton.Click += (_, _) => Load();
        Children.Add(RefreshButton);

        // Starts hidden; ShowNote shows it only while it has text.
        NoteBlock = Meta("", new Thickness(0, 8, 0, 0));
        NoteBlock.IsVisible = false;
        Children.Add(NoteBlock);

        // If the service is null, Load returns before setting _loaded, so each later attach tries
        // again.
        AttachedToVisualTree += (_, _) => { if (!_loaded) { Load(); } };
    }

    // ---------- widget helpers ----------

    private static TextBlock Heading(string t, double top) => new()
    {
        Text = t,
        FontSize = 14,
        FontWeight = Tokens.MediumWeight,
        Foreground = new SolidColorBrush(Tokens.Text),
        Margin = new Thickness(0, top, 0, 0),
    };

    private static TextBlock Meta(string t, Thickness m) => new()
    {
        Text = t,
        FontSize = 13,
        Foreground = new SolidColorBrush(Tokens.Muted),
        Margin = m,
        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
    };

    private static Button Btn(string t)
    {
        var b = new Button { Content = t, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
        b.Classes.Add("default");
        return b;
    }

    /// <summary>
    /// Null and the empty string both hide the block, which is how the handlers clear an earlier
    /// message.
    /// </summary>
    public void ShowNote(string? t)
    {
        NoteBlock.Text = t ?? "";
        NoteBlock.IsVisible = !string.IsNullOrEmpty(t);
    }

    /// <summary>
    /// The server's message wins when there is one; a result with Code ERR_CLIENT and an empty
    /// Message shows just "ERR_CLIENT".
    /// </summary>
    private static string Said(SharingResult r) => string.IsNullOrEmpty(r.Message) ? r.Code : r.Message!;

    /// <summary>Runs a sharing call off the UI thread; it never blocks the window.</summary>
    private void Run(Func<SharingResult> work, Action<SharingResult> done)
    {
        // Written by the work on a pool thread and read by done only after the continuation, and
        // both branches of the try assign it, so done never gets null.
        SharingResult? res = null;
        Background!(
            () =>
            {
                try { res = work(); }
                catch (Exception e) { res = new SharingResult { Code = "ERR_CLIENT", Message = e.Message }; }
            },
            () => done(res!));
    }

    // ---------- confirming it is you ----------

    /// <summary>
    /// The panel while it is confirmed, and what it says otherwise.
    /// </summary>
    internal void RefreshPresence()
    {
        // A non-null end time from the service is what counts as confirmed here; no clock is
        // compared, the value is shown as it is.
        var until = _svc?.PresenceUntilUtc;
        if (until is not null)
        {
            // The UTC end is converted to local time and cut to hours and minutes, so an end at
            // 14:05 local reads "Confirmed until 14:05".
            PresenceBlock.Text = $"Confirmed until {until.Value.ToLocalTime():HH:mm}. You can approve notes and give access.";
            SendCodeButton.IsVisible = false;
            CodeBox.IsVisible = false;
            ConfirmButton.IsVisible = false;
            EndButton.IsVisible = true;
        }
        else
        {
            // While the code box is open the "We sent a code" text stays, so a reload during
            // typing does not wipe the instruction.
            if (!CodeBox.IsVisible)
            {
                PresenceBlock.Text = "Approving a note or giving access needs a code that GalsaTra sends to the email of your account. It lasts 15 minutes, on this window only.";
            }
            SendCodeButton.IsVisible = true;
            EndButton.IsVisible = false;
        }
    }

    /// <summary>Asks for the code.</summary>
    internal void SendCode()
    {
        if (_svc is null) { return; }
        // Disabled until the reply comes back, to keep a second request from starting; it is
        // enabled again on success and failure alike.
        SendCodeButton.IsEnabled = false;
        Run(() => _svc.RequestCode(),
            r =>
            {
                SendCodeButton.IsEnabled = true;
                if (!r.Ok) { ShowNote(Said(r)); return; }
                // The address comes from the result's Data under "to"; when it is missing or empty
                // the text falls back to "your email".
                var to = r.Data?["to"]?.ToString() ?? "";
                PresenceBlock.Text = $"We sent a code to {(to == "" ? "your email" : to)}. Type it here.";
                CodeBox.Text = "";
                CodeBox.IsVisible = true;
                ConfirmButton.IsVisible = true;
                ShowNote("");
                CodeBox.Focus();
            });
    }

    /// <summary>Confirms the typed code; the server says whether it was right.</summary>
    internal void ConfirmCode()
    {
        if (_svc is null) { return; }
        var code = CodeBox.Text ?? "";
        // The code is read on the UI thread before the work starts, because the work runs off that
        // thread and must not touch the box.
        ConfirmButton.IsEnabled = false;
        Run(() => _svc.Verify(code),
            r =>
            {
                ConfirmButton.IsEnabled = true;
                if (!r.Ok) { ShowNote(Said(r)); return; }
                CodeBox.Text = "";
                CodeBox.IsVisible = false;
                ConfirmButton.IsVisible = false;
                ShowNote("");
                // The service decides whether presence now holds; RefreshPresence then hides the
                // code controls and shows End now only if it does.
                RefreshPresence();
            });
    }

    internal void EndPresence()
    {
        if (_svc is null) { return; }
        // The result is not inspected: the panel is redrawn from the service's presence state and
        // the note always reads "Confirmation ended.".
        Run(() => _svc.EndPresence(),
            r =>
            {
                RefreshPresence();
                ShowNote("Confirmation ended.");
            });
    }

    /// <summary>
    /// Explains a refusal that comes from the missing confirmation, and puts
    /// the confirmation back on screen.
    /// </summary>
    private void NeedPresence(SharingResult r)
    {
        // Redrawing first puts Send code back on screen when presence has lapsed, so the note and
        // the controls agree.
        RefreshPresence();
        ShowNote(r.PresenceRequired
            ? "First confirm it's you with the code from your email (above)."
            : Said(r));
    }

    // ---------- proposals ----------

    /// <summary>
    /// Reads the list.  <paramref name="after"/> is shown once both reads have
    /// settled, so an approve/reject can keep its own word on screen.
    /// </summary>
    public void Load(string? after = null)
    {
        if (_svc is null) { return; }
        // Marked before the reads start, so an attach that happens while they run does not start
        // another Load.
        _loaded = true;
        ShowNote("Reading...");
        List<SharingProposal>? props = null;
        List<SharingConsent>? cons = null;
        SharingResult? rp = null, rc = null;
        Background!(
            () =>
            {
                // Both reads run one after the other in the same job, each with its own catch, so
                // a failed proposals read still lets the consents read run.
                try { rp = _svc.Proposals(out props); }
                catch (Exception e) { rp = new SharingResult { Code = "ERR_CLIENT", Message = e.Message }; }
                try { rc = _svc.Consents(out cons); }
                catch (Exception e) { rc = new SharingResult { Code = "ERR_CLIENT", Message = e.Message }; }
            },
            () =>
            {
                // A failed read passes null, which its Show method draws as the empty-list text;
                // the error itself appears only in the note.
                ShowProposals(rp is not null && rp.Ok ? props : null);
                ShowConsents(rc is not null && rc.Ok ? cons : null);
                RefreshPresence();
                // One note is shown, in this order: the proposals error, then the consents error,
                // then after, else empty, which also clears "Reading...".
                ShowNote(rp is not null && !rp.Ok ? Said(rp) : rc is not null && !rc.Ok ? Said(rc) : (after ?? ""));
            });
    }

    /// <summary>Shows the notes that still wait for the owner's word. One row each.</summary>
    internal void ShowProposals(List<SharingProposal>? list)
    {
        ProposalsList.Children.Clear();
        // Only rows in state PROPOSED are drawn; notes already decided are dropped even if the
        // service returns them.
        var waiting = (list ?? new List<SharingProposal>()).FindAll(p => p.State == "PROPOSED");
        if (waiting.Count == 0)
        {
            ProposalsList.Children.Add(Meta("No note is waiting for you.", new Thickness(0)));
            return;
        }
        foreach (var p in waiting)
        {
            var row = new StackPanel { Spacing = 2 };
            row.Children.Add(new TextBlock
            {
                Text = p.ProjectLabel + " - " + p.Title,
                FontSize = 14,
                Foreground = new SolidColorBrush(Tokens.Text),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            });
            // The word as the agent wrote it, truncated only for the row.
            var words = p.Content.Length > 280 ? p.Content.Substring(0, 280) + "..." : p.Content;
            row.Children.Add(Meta(words, new Thickness(0)));
            var buttons = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 4, 0, 0) };
            var approve = Btn("Approve");
            var reject = Btn("Reject");
            // Each row's handlers capture that row's id and project label, so the buttons act on
            // the note they sit beside.
            var pid = p.Id;
            var label = p.ProjectLabel;
            approve.Click += (_, _) => Approve(pid, label);
            reject.Click += (_, _) => Reject(pid);
            buttons.Children.Add(approve);
            buttons.Children.Add(reject);
            row.Children.Add(buttons);
            ProposalsList.Children.Add(row);
        }
    }

    /// <summary>Asks the server to approve the note. The button does not write.</summary>
    internal void Approve(string id, string projectLabel)
    {
        if (_svc is null) { return; }
        // Without presence the service is not called; a refusal is built here and NeedPresence
        // redraws the confirm controls.
        if (!_svc.HasPresence) { NeedPresence(new SharingResult { Code = "ERR_PRESENCE_REQUIRED" }); return; }
        Run(() => _svc.Approve(id),
            r =>
            {
                if (!r.Ok) { NeedPresence(r); return; }
                // Load shows its after text last, once both lists are read again, so this wording
                // survives the reload.
                Load($"Approved: the note is now in the memory of {projectLabel}.");
            });
    }

    internal void Reject(string id)
    {
        if (_svc is null) { return; }
        // Reject is sent without a presence check here, and a refusal is shown as the server
        // worded it, not as a presence hint.
        Run(() => _svc.Reject(id),
            r =>
            {
                if (!r.Ok) { ShowNote(Said(r)); return; }
                Load("Rejected: the note was not shared.");
            });
    }

    // ---------- who reads the owner's files ----------

    /// <summary>Shows who still reads the owner's files. One row each.</summary>
    internal void ShowConsents(List<SharingConsent>? list)
    {
        ConsentsList.Children.Clear();
        // Only active grants are drawn; removed ones disappear from the list after the next Load.
        var active = (list ?? new List<SharingConsent>()).FindAll(c => c.Active);
        if (active.Count == 0)
        {
            ConsentsList.Children.Add(Meta("You have given access to nobody.", new Thickness(0)));
            return;
        }
        foreach (var c in active)
        {
            var row = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 12 };
            // The value ALL reads "all files"; any other value is shown as it is, followed by
            // "files".
            var scope = c.Documents == "ALL" ? "all files" : $"{c.Documents} files";
            row.Children.Add(new TextBlock
            {
                Text = c.ReaderLabel + " - " + scope,
                FontSize = 14,
                Foreground = new SolidColorBrush(Tokens.Text),
                VerticalAlignment = VerticalAlignment.Center,
            });
            var remove = Btn("Remove access");
            remove.Padding = new Thickness(8, 2);
            // The remove handler captures this row's grant id, not the loop variable's later
            // values.
            var gid = c.GrantId;
            remove.Click += (_, _) => RemoveAccess(gid);
            row.Children.Add(remove);
            ConsentsList.Children.Add(row);
        }
    }

    internal void GiveAccess()
    {
        if (_svc is null) { return; }
        // Giving access needs presence on the client side, like Approve; the typed ID is not
        // checked here, the service judges it.
        if (!_svc.HasPresence) { NeedPresence(new SharingResult { Code = "ERR_PRESENCE_REQUIRED" }); return; }
        var reader = ReaderBox.Text ?? "";
        Run(() => _svc.Grant(reader),
            r =>
            {
                if (!r.Ok) { NeedPresence(r); return; }
                // Cleared only on success, so an ID the service refuses stays in the box for
                // correction.
                ReaderBox.Text = "";
                Load("Access given. You can remove it at any time.");
            });
    }

    /// <summary>Removes a reader's access to the owner's files.</summary>
    internal void RemoveAccess(string grantId)
    {
        if (_svc is null) { return; }
        // Removal has no presence check here; a refusal goes straight to the note, and success
        // reloads both lists.
        Run(() => _svc.Revoke(grantId),
            r =>
            {
                if (!r.Ok) { ShowNote(Said(r)); return; }
                Load("Access removed.");
            });
    }
}
