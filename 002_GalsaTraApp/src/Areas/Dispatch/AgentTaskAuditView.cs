/*
 * Builds the audit panel for one task from the model's sections, then adds buttons that read
 * archived texts and views on the thread pool and post each reply back to the UI thread for
 * display. Three reply shapes are used: the prompt reader returns the exact text, the requirements
 * JSON and an error; the section reader returns a text and an error; the decision recorder returns
 * a result and an error. A non-empty error slot always wins over the text. A permission answer
 * goes through three steps: AskDecision opens the question, Confirm checks the typed reason and
 * records the answer, and ShowDecision either closes the question or re-enables the buttons so the
 * person can try again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalsaTra.App.Areas.Workspace;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Dispatch;

/// <summary>
/// The details of one task as a person reads it: the sections of the model
/// with their captions and values, the buttons that read the exact text, the
/// requirement list and the other views from the register, and any waiting
/// permission request with its two answers and their confirmation. The two
/// answers record a permission decision with a reason through the command
/// that the app hands in; the click alone changes nothing.
/// </summary>
public sealed class AgentTaskAuditView : StackPanel
{
    public AgentTaskAuditModel Model { get; }

    public Button? InstructionButton { get; private set; }
    public Button? RequirementsButton { get; private set; }

    /// <summary>The reading area that the two buttons fill.</summary>
    public TextBlock? Shown { get; private set; }

    /// <summary>The answers to a waiting permission request.</summary>
    public Button? ApproveButton { get; private set; }
    public Button? DenyButton { get; private set; }
    public Button? ConfirmButton { get; private set; }
    public Button? CancelDecisionButton { get; private set; }

    /// <summary>The reason that the person writes before confirming an answer.</summary>
    public TextBox? DecisionReasonBox { get; private set; }

    /// <summary>The confirmation text that replaces the two answers.</summary>
    public TextBlock? DecisionQuestion { get; private set; }

    /// <summary>What the last recording said: done, or the reason that it was not done.</summary>
    public TextBlock? DecisionResult { get; private set; }

    /// <summary>The reason that the person gave, under the two answers.</summary>
    public TextBlock? PermissionReasonText { get; private set; }

    /// <summary>The word of the answer being confirmed now, or null.</summary>
    public string? PendingDecision { get; private set; }

    /// <summary>The reason that the people looking at this read a view with: it is recorded with each reading.</summary>
    public TextBox? ReasonBox { get; private set; }

    /// <summary>The view in the reading area now.</summary>
    public string? ShownSection { get; private set; }

    /// <summary>
    /// Returns the exact text at index 0, the requirements JSON at index 1 and an error at index 2,
    /// as Show reads them.
    /// </summary>
    private readonly Func<string, string[]> _prompt;
    /// <summary>
    /// Called with the request instruction id, the decision word and the reason. It returns a
    /// result at index 0 and an error at index 1. When this is null, AddPermission builds no answer
    /// controls at all.
    /// </summary>
    private readonly Func<string, string, string, string[]>? _decide;
    /// <summary>
    /// Called with the view name, the prompt record id and the reason. It returns the text at index
    /// 0 and an error at index 1.
    /// </summary>
    private readonly Func<string, string, string, string[]>? _section;

    /// <summary>The app points this at SectionText.Read, so that the view reads the register and nothing else does. Null in the tests, which hand their own reading in.</summary>
    public static System.Func<string, string, string, string, string, string[]>? SectionReader;

    /// <summary>The app points this at PermissionDecision.Decide, so that the view records an answer and nothing else does. Null in the tests, which hand their own recording in.</summary>
    public static System.Func<string, string, string, string, string, string[]>? PermissionDecider;

    /// <summary>
    /// Falls through to the three-argument constructor with a reader built from the static
    /// SectionReader, which in turn adds DefaultDecide. Calling the three-argument constructor
    /// directly with a null section keeps it null.
    /// </summary>
    public AgentTaskAuditView(AgentTaskAuditModel m, Func<string, string[]> prompt) : this(m, prompt, DefaultSection(m))
    {
    }

    /// <summary>The owner's archive views, through the app's command, for this task. Null in the tests and wherever the views are not wired.</summary>
    private static Func<string, string, string, string[]>? DefaultSection(AgentTaskAuditModel m)
    {
        // Reads the static field once, so later changes to SectionReader do not reach a view that
        // is already built.
        var r = SectionReader;
        // Without a site name and a task id there is nothing to address, so the view gets no
        // reader and AddViews is never reached.
        if (r == null || m == null || string.IsNullOrEmpty(m.SiteName) || string.IsNullOrEmpty(m.TaskId)) return null;
        string site = m.SiteName, tid = m.TaskId;
        // Binds the site and task id now, so callers pass only the view name, the prompt record id
        // and the reason.
        return (sec, prm, why) => r(site, tid, sec, prm, why);
    }

    /// <summary>
    /// Chains to the full constructor, filling the decision recorder from PermissionDecider unless
    /// the caller goes further and passes it directly.
    /// </summary>
    public AgentTaskAuditView(AgentTaskAuditModel m, Func<string, string[]> prompt,
                               Func<string, string, string, string[]>? section)
        : this(m, prompt, section, DefaultDecide(m))
    {
    }

    /// <summary>The owner's answer, through the app's command, for this task. Null in the tests and wherever the answers are not wired.</summary>
    private static Func<string, string, string, string[]>? DefaultDecide(AgentTaskAuditModel m)
    {
        // Snapshotted at construction, like SectionReader in DefaultSection.
        var r = PermissionDecider;
        if (r == null || m == null || string.IsNullOrEmpty(m.SiteName) || string.IsNullOrEmpty(m.TaskId)) return null;
        string site = m.SiteName, tid = m.TaskId;
        return (iid, dec, why) => r(site, tid, iid, dec, why);
    }

    /// <summary>
    /// All other constructors end here. Controls are built once, in the order of the model's
    /// sections, and are never rebuilt.
    /// </summary>
    public AgentTaskAuditView(AgentTaskAuditModel m, Func<string, string[]> prompt,
                               Func<string, string, string, string[]>? section,
                               Func<string, string, string, string[]>? decide)
    {
        // The readers are stored before any section is laid out, because AddPermission and
        // AddViews test them while the layout is still being built.
        Model = m; _prompt = prompt; _section = section; _decide = decide;
        Orientation = Orientation.Vertical;
        Margin = new(0, 22, 0, 0);
        Children.Add(new TextBlock { Text = "Who ordered this?", FontSize = 16, FontWeight = FontWeight.Bold,
            Foreground = new SolidColorBrush(Tokens.Heading), Margin = new(0, 0, 0, 4) });
        // Each entry maps a section heading to its caption/value pairs, one grid row per pair.
        foreach (var sec in m.Sections())
        {
            var h = new TextBlock { Text = sec.Key, FontSize = 13, FontWeight = FontWeight.SemiBold,
                Foreground = new SolidColorBrush(Tokens.Muted), Margin = new(0, 12, 0, 2) };
            // Headers, Captions and Values keep every built block in layout order, so the nth
            // caption always sits beside the nth value.
            Headers.Add(h); Children.Add(h);
            foreach (var kv in sec.Value)
            {
                // The caption column is fixed at 170 pixels, and the value takes the rest of the
                // width and wraps.
                var row = new Grid { ColumnDefinitions = new("170,*"), Margin = new(0, 4, 0, 4) };
                var cap = new TextBlock { Text = kv.Key, FontSize = 14, Foreground = new SolidColorBrush(Tokens.Muted) };
                var val = new TextBlock { Text = kv.Value, FontSize = 14, FontWeight = FontWeight.Medium,
                    TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Tokens.Text) };
                Grid.SetColumn(val, 1); row.Children.Add(cap); row.Children.Add(val);
                Captions.Add(cap); Values.Add(val);
                Children.Add(row);
            }
            // The reading buttons appear only under this one heading, and only for an audited task
            // with a prompt reader and a prompt record id. Otherwise InstructionButton,
            // RequirementsButton and Shown stay null, and Show and ShowSection return early.
            if (sec.Key == "WHAT WAS ORDERED" && m.Audited && prompt != null && !string.IsNullOrEmpty(m.PromptRecordId))
            {
                // The exact text, the requirement list and the other views are
                // read from the register when their button is pressed.
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new(0, 6, 0, 0) };
                InstructionButton = WsUi.DefaultButton("View exact prompt", () => Load(true));
                InstructionButton.Tag = "audit-view-instruction";
                RequirementsButton = WsUi.DefaultButton("View structured requirements", () => Load(false));
                RequirementsButton.Tag = "audit-view-requirements";
                row.Children.Add(InstructionButton); row.Children.Add(RequirementsButton);
                Children.Add(row);
                // AddViews runs after the two buttons exist, because it may disable them when the
                // exact text is purged. It also runs before Shown is added, so the view buttons
                // sit between the two buttons and the reading area.
                if (section != null && m.HasDetail)
                    AddViews(m);
                // The reading area is shared by both buttons and every view, so whichever reply
                // arrives last is what stays on screen.
                Shown = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap,
                    Foreground = new SolidColorBrush(Tokens.Text), Margin = new(0, 6, 0, 0), IsVisible = false,
                    FontFamily = new("Cascadia Mono,Consolas,Menlo,monospace") };
                Children.Add(Shown);
            }
            // A permission heading with no waiting, decidable request adds nothing beyond its
            // rows, because AddPermission returns early.
            if (sec.Key == "PERMISSION REQUEST")
                AddPermission(m);
        }
    }

    /// <summary>The two answers to a waiting permission request, with their confirmation. They appear only where the request is waiting and may be decided, and both confirmations hand the reason that the person wrote to the same recording.</summary>
    private void AddPermission(AgentTaskAuditModel m)
    {
        // All five checks must pass, because Confirm later dereferences _decide and
        // RequestInstructionId without testing them again.
        var p = m.Permission;
        if (p == null || p.State != "WAITING" || !p.CanDecide
            || m.ViewAccess("permission_decide") == "NONE"
            || _decide == null || string.IsNullOrEmpty(p.RequestInstructionId)) return;
        // The reason that the person gave with the request, under the fields.
        PermissionReasonText = new TextBlock { FontSize = 14, TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Tokens.Text), Margin = new(0, 4, 0, 4) };
        Children.Add(PermissionReasonText);
        // The reason is read through the "permission" view. Without a section reader, the block is
        // hidden rather than left saying it is loading.
        if (_section != null)
        {
            PermissionReasonText.Text = "Reason: Loading the reason...";
            var read = _section;
            var prm = m.PromptRecordId!;
            // Runs off the UI thread. Any exception becomes a null reply, which
            // ShowPermissionReason reports as unreadable.
            ReasonLoaded = System.Threading.Tasks.Task.Run(() =>
            {
                try { return read("permission", prm, ""); }
                catch (System.Exception) { return null!; }
            }).ContinueWith(t =>
            {
                // The work lambda returns null instead of throwing, so null here means the read
                // failed. The Post is needed because this continuation runs on a pool thread and
                // may not touch controls.
                var r = t.Status == System.Threading.Tasks.TaskStatus.RanToCompletion ? t.Result : null;
                Dispatcher.UIThread.Post(() => ShowPermissionReason(r));
            });
        }
        else
        {
            PermissionReasonText.IsVisible = false;
        }
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new(0, 6, 0, 0) };
        ApproveButton = WsUi.DefaultButton("Approve", () => AskDecision("GRANT"));
        DenyButton = WsUi.DefaultButton("Deny", () => AskDecision("DENY"));
        ApproveButton.Tag = "audit-permission-approve";
        DenyButton.Tag = "audit-permission-deny";
        WsUi.AutomationName(ApproveButton, "Approve permission");
        WsUi.AutomationName(DenyButton, "Deny permission");
        row.Children.Add(ApproveButton); row.Children.Add(DenyButton);
        Children.Add(row);
        DecisionQuestion = new TextBlock { FontSize = 14, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Tokens.Text), Margin = new(0, 8, 0, 2), IsVisible = false };
        // MaxLength caps the reason at 300 characters. The 3-character minimum is checked only in
        // Confirm.
        DecisionReasonBox = new TextBox { MaxLength = 300,
            Watermark = "Why (recorded with the decision, 3 to 300 characters)", IsVisible = false };
        WsUi.AutomationName(DecisionReasonBox, "Why (recorded with the decision, 3 to 300 characters)");
        var confirmRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new(0, 6, 0, 0) };
        // The caption is a placeholder. AskDecision sets it to match the answer that was chosen.
        ConfirmButton = WsUi.DefaultButton("Confirm Approve", Confirm);
        ConfirmButton.Tag = "audit-permission-confirm";
        ConfirmButton.IsVisible = false;
        CancelDecisionButton = WsUi.DefaultButton("Cancel", CancelDecision);
        CancelDecisionButton.Tag = "audit-permission-cancel";
        CancelDecisionButton.IsVisible = false;
        confirmRow.Children.Add(ConfirmButton); confirmRow.Children.Add(CancelDecisionButton);
        DecisionResult = new TextBlock { FontSize = 14, TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Tokens.Text), Margin = new(0, 6, 0, 0), IsVisible = false };
        Children.Add(DecisionQuestion);
        Children.Add(DecisionReasonBox);
        Children.Add(confirmRow);
        Children.Add(DecisionResult);
    }

    /// <summary>Shows the reason that the person wrote with the request, read from the register's archive, or says that it could not be read.</summary>
    public void ShowPermissionReason(string[]? r)
    {
        // Nothing to fill when AddPermission returned early.
        if (PermissionReasonText == null) return;
        // A null or one-element reply means the read failed or threw.
        if (r == null || r.Length < 2)
        {
            PermissionReasonText.Text = "Reason: Who ordered this could not be read now.";
            return;
        }
        // A non-empty error slot is shown in place of the reason, behind the same "Reason: "
        // prefix.
        if (!string.IsNullOrEmpty(r[1]))
        {
            PermissionReasonText.Text = "Reason: " + r[1];
            return;
        }
        string? why = null;
        try
        {
            // A null text parses as an empty object. A missing or non-string "reason_text"
            // property, or text that is not JSON, leaves why null, and a dash is shown.
            using var doc = JsonDocument.Parse(r[0] ?? "{}");
            if (doc.RootElement.TryGetProperty("reason_text", out var el) && el.ValueKind == JsonValueKind.String)
                why = el.GetString();
        }
        catch (JsonException) { }
        PermissionReasonText.Text = "Reason: " + (string.IsNullOrEmpty(why) ? "-" : why);
    }

    /// <summary>Shows the confirmation text, the reason field and the confirm and cancel buttons for the chosen answer.</summary>
    public void AskDecision(string decision)
    {
        // This word is what Confirm later records. Choosing the other answer before confirming
        // simply replaces it.
        PendingDecision = decision;
        DecisionQuestion!.Text = decision == "GRANT"
            ? "Approve this permission? GalsaTra makes a new revision of the order and a new lease."
            : "Deny this permission? The task goes on without it, or stops if it cannot.";
        DecisionQuestion.IsVisible = true;
        DecisionReasonBox!.IsVisible = true;
        ConfirmButton!.Content = decision == "GRANT" ? "Confirm Approve" : "Confirm Deny";
        ConfirmButton.IsVisible = true;
        CancelDecisionButton!.IsVisible = true;
        // Hides the result of an earlier attempt so it cannot be mistaken for the answer now being
        // asked.
        DecisionResult!.IsVisible = false;
    }

    /// <summary>Puts the answer that was asked away again, so that the person can choose again.</summary>
    public void CancelDecision()
    {
        // The outcome line is left as it was. Only AskDecision hides it.
        PendingDecision = null;
        DecisionQuestion!.IsVisible = false;
        DecisionReasonBox!.IsVisible = false;
        ConfirmButton!.IsVisible = false;
        CancelDecisionButton!.IsVisible = false;
    }

    /// <summary>Takes the confirmed answer into the recording in the background and shows what came of it: done, or the reason that it was not done. The window does not wait.</summary>
    public void Confirm()
    {
        // Without a pending answer there is nothing to confirm.
        var dec = PendingDecision;
        if (dec == null) return;
        // The length is counted after trimming, so "  ok " is 2 characters and is refused.
        var why = (DecisionReasonBox!.Text ?? "").Trim();
        if (why.Length < 3)
        {
            // Reuses the failure path of ShowDecision: the message sits in the error slot, the
            // question stays open, and the buttons stay enabled.
            ShowDecision(dec, new[] { null!, "Write why first (3 to 300 characters): it is recorded with the decision." });
            return;
        }
        // All three buttons stay off until ShowDecision runs, so one answer cannot be sent twice
        // while the first is in flight.
        ApproveButton!.IsEnabled = false; DenyButton!.IsEnabled = false; ConfirmButton!.IsEnabled = false;
        var d = _decide!;
        // The id is read on the UI thread before the work starts, and the lambda captures only
        // locals.
        var iid = Model.Permission!.RequestInstructionId!;
        DecisionDone = System.Threading.Tasks.Task.Run(() =>
        {
            try { return d(iid, dec, why); }
            catch (System.Exception) { return null!; }
        }).ContinueWith(t =>
        {
            // A null reply here means the recording threw, and ShowDecision reports it as
            // unreadable.
            var r = t.Status == System.Threading.Tasks.TaskStatus.RanToCompletion ? t.Result : null;
            Dispatcher.UIThread.Post(() => ShowDecision(dec, r));
        });
    }

    /// <summary>Shows the answer of the recording from the register, or the reason that it was not recorded, and closes the open question.</summary>
    public void ShowDecision(string dec, string[]? r)
    {
        DecisionResult!.IsVisible = true;
        // Any failure keeps PendingDecision and the open question, so the person can correct the
        // reason and confirm again.
        if (r == null || r.Length < 2 || !string.IsNullOrEmpty(r[1]))
        {
            DecisionResult.Text = r == null || r.Length < 2 ? "Who ordered this could not be read now." : r[1];
            DecisionResult.Foreground = new SolidColorBrush(Tokens.Danger);
            // Re-enables the buttons that Confirm turned off.
            ApproveButton!.IsEnabled = true; DenyButton!.IsEnabled = true; ConfirmButton!.IsEnabled = true;
            return;
        }
        DecisionResult.Foreground = new SolidColorBrush(Tokens.Text);
        DecisionResult.Text = dec == "GRANT"
            ? "Approved. A new lease was issued: the owner of the computer must press Start again before the task goes on."
            : "Denied. The task goes on without the permission, or stops if it cannot.";
        // On success the question is closed for good: both answers are hidden, and only the
        // outcome line remains.
        PendingDecision = null;
        ApproveButton!.IsVisible = false; DenyButton!.IsVisible = false; ConfirmButton!.IsVisible = false;
        CancelDecisionButton!.IsVisible = false; DecisionQuestion!.IsVisible = false; DecisionReasonBox!.IsVisible = false;
    }

    /// <summary>
    /// Filled by the constructor in layout order and read from outside.
    /// </summary>
    public List<TextBlock> Headers { get; } = new();
    public List<TextBlock> Captions { get; } = new();
    public List<TextBlock> Values { get; } = new();

    /// <summary>The reading of the exact text or the requirement list, finished; the test can wait for it (a UI thread that the test stops could not do that itself).</summary>
    public Task Pending { get; private set; } = Task.CompletedTask;

    /// <summary>The recording of the confirmed permission answer, finished; the test can wait for it.</summary>
    public Task DecisionDone { get; private set; } = Task.CompletedTask;

    /// <summary>The reading of the reason under a permission request, finished; the test can wait for it.</summary>
    public Task ReasonLoaded { get; private set; } = Task.CompletedTask;

    /// <summary>The view buttons, by the name of the view that each of them opens.</summary>
    public Dictionary<string, Button> ViewButtons { get; } = new(StringComparer.Ordinal);

    /// <summary>The views beyond the two: one button each. A view that is hidden, or a context that is purged, shows its button turned off; a reason field follows where any view needs a reason.</summary>
    private void AddViews(AgentTaskAuditModel m)
    {
        // Built only when there is a section reader and the model has detail, so ViewButtons stays
        // empty otherwise.
        var grid = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new(0, 6, 0, 0) };
        foreach (var sec in AgentAuditTexts.ViewSections)
        {
            var name = sec;
            var b = WsUi.DefaultButton(AgentAuditTexts.ViewTitle(sec), () => LoadSection(name));
            b.Tag = "audit-view-" + sec;
            b.Margin = new(0, 0, 8, 6);
            WsUi.AutomationName(b, AgentAuditTexts.ViewTitle(sec));
            // For example, a "context" view with access PURGED is turned off, while any other view
            // with PURGED stays on, and any view with NONE is off.
            var access = m.ViewAccess(AgentAuditTexts.ViewKey(sec));
            b.IsEnabled = access != "NONE"
                && (sec != "context" || access != "PURGED");
            ViewButtons[sec] = b;
            grid.Children.Add(b);
        }
        // A purged exact text turns off the two buttons that open it.
        if (m.ViewAccess("exact_prompt") == "PURGED" && InstructionButton != null)
        {
            // The exact text and the requirements both come from the prompt record, so a purge
            // turns off both buttons.
            InstructionButton.IsEnabled = false;
            RequirementsButton!.IsEnabled = false;
        }
        Children.Add(grid);
        // One reason field serves every view. It appears only if at least one view's access is
        // WITH_REASON.
        if (m.Views.Values.Any(v => v == "WITH_REASON"))
        {
            Children.Add(new TextBlock { Text = "Reason (recorded with the reading)", FontSize = 13,
                Foreground = new SolidColorBrush(Tokens.Muted), Margin = new(0, 6, 0, 2) });
            ReasonBox = new TextBox { MaxLength = 300, Watermark = "Why you need the text (recorded)" };
            WsUi.AutomationName(ReasonBox, "Reason (recorded with the reading)");
            Children.Add(ReasonBox);
        }
    }

    /// <summary>What the people typed for the reason: it goes with the request and is recorded with the reading.</summary>
    private string Reason() => (ReasonBox?.Text ?? "").Trim();

    /// <summary>Asks the register for one of the views, on a thread of its own, with the reason that was typed. A context that needs a reason is not asked without one.</summary>
    public void LoadSection(string sec)
    {
        // Set before the checks, so a refused request still reports which view it was.
        ShownSection = sec;
        var level = Model.ViewAccess(AgentAuditTexts.ViewKey(sec));
        var why = Reason();
        // The context in the protected archive needs a reason first.
        if (sec == "context" && level == "WITH_REASON"
            && why.Length < 10)
        {
            // Only "context" is held back here: for example, a typed reason "audit" is 5
            // characters and is refused before any read. Other views send whatever reason was
            // typed, even an empty one.
            ShowSection(sec, new[] { null!, "This text is in the protected archive: write a reason first (10 to 300 characters). It is recorded." });
            return;
        }
        // Only the pressed view's button is turned off, so other views can be read at the same
        // time. Pending holds only the latest request.
        if (ViewButtons.TryGetValue(sec, out var b)) b.IsEnabled = false;
        var section = _section!;
        var prm = Model.PromptRecordId!;
        // The view name, the record id and the trimmed reason are captured on the UI thread before
        // the read starts.
        Pending = Task.Run(() =>
        {
            try { return section(sec, prm, why); }
            catch (System.Exception) { return null!; }
        }).ContinueWith(t =>
        {
            var r = t.Status == System.Threading.Tasks.TaskStatus.RanToCompletion ? t.Result : null;
            Dispatcher.UIThread.Post(() => ShowSection(sec, r));
        });
    }

    /// <summary>Shows one of the views, or says what could stand in its way.</summary>
    public void ShowSection(string sec, string[]? r)
    {
        // Runs for replies and for refusals alike, undoing the disable in LoadSection.
        if (ViewButtons.TryGetValue(sec, out var b)) b.IsEnabled = true;
        ShownSection = sec;
        // Without a reading area, only the button state and ShownSection change.
        if (Shown == null) return;
        Shown.IsVisible = true;
        // Null or short replies come from a failed or throwing read.
        if (r == null || r.Length < 2)
        {
            Shown.Text = "Who ordered this could not be read now.";
            Shown.Foreground = new SolidColorBrush(Tokens.Danger);
        }
        else if (!string.IsNullOrEmpty(r[1]))
        {
            Shown.Text = r[1];
            Shown.Foreground = new SolidColorBrush(Tokens.Danger);
        }
        else
        {
            Shown.Foreground = new SolidColorBrush(Tokens.Text);
            // If the text is not valid JSON for the formatter, the raw text is shown under no
            // title.
            try { Shown.Text = AgentAuditTexts.ViewTitle(sec) + "\n" + AgentAuditViewText.Format(sec, r[0]); }
            catch (JsonException) { Shown.Text = r[0] ?? ""; }
        }
    }

    /// <summary>Turns the reading away at once, asks in the background, and shows the text when it has come back.</summary>
    private void Load(bool instruction)
    {
        // A protected exact text goes through the section reader as the "prompt" view with a
        // reason. Everything else goes through _prompt.
        if (instruction && _section != null && Model.ViewAccess("exact_prompt") == "WITH_REASON")
        {
            var why = Reason();
            // Same 10-character minimum as for the protected context view.
            if (why.Length < 10)
            {
                // Uses the three-slot shape of Show, so the message sits in the error slot at
                // index 2.
                Show(true, new[] { null!, null!, "This text is in the protected archive: write a reason first (10 to 300 characters). It is recorded." });
                return;
            }
            // Only the instruction button is turned off here. Show re-enables both.
            InstructionButton!.IsEnabled = false;
            var section = _section;
            var prm0 = Model.PromptRecordId!;
            Pending = Task.Run(() =>
            {
                try { return section("prompt", prm0, why); }
                catch (System.Exception) { return null!; }
            }).ContinueWith(t =>
            {
                var r = t.Status == System.Threading.Tasks.TaskStatus.RanToCompletion ? t.Result : null;
                // Reshapes the two-slot section reply for Show: for example, ["text", ""] becomes
                // ["text", null, ""], so the text lands at index 0 and the error at index 2.
                Dispatcher.UIThread.Post(() => Show(true, r == null ? null
                    : new[] { r[0], null!, r.Length > 1 ? r[1] : null! }));
            });
            return;
        }
        // Both buttons read the same record, and Show picks which part to display.
        var b = instruction ? InstructionButton : RequirementsButton;
        if (b != null) b.IsEnabled = false;
        var prm = Model.PromptRecordId!;
        // The requirements button always takes this path, even when the exact text is protected.
        Pending = Task.Run(() =>
        {
            try { return _prompt(prm); }
            catch (System.Exception) { return null!; }
        }).ContinueWith(t =>
        {
            var r = t.Status == System.Threading.Tasks.TaskStatus.RanToCompletion ? t.Result : null;
            Dispatcher.UIThread.Post(() => Show(instruction, r));
        });
    }

    /// <summary>Shows one of the two texts, or says what is in the way of it; the words are as the register kept them.</summary>
    public void Show(bool instruction, string[]? r)
    {
        // Re-enables both buttons whichever was pressed, because either reply comes from the same
        // record.
        if (InstructionButton != null) InstructionButton.IsEnabled = true;
        if (RequirementsButton != null) RequirementsButton.IsEnabled = true;
        if (Shown == null) return;
        Shown.IsVisible = true;
        // Fewer than three slots means the read failed.
        if (r == null || r.Length < 3)
        {
            Shown.Text = "Who ordered this could not be read now.";
            Shown.Foreground = new SolidColorBrush(Tokens.Danger);
            return;
        }
        // The error slot is shown in danger colour in place of the text.
        if (!string.IsNullOrEmpty(r[2]))
        {
            Shown.Text = r[2];
            Shown.Foreground = new SolidColorBrush(Tokens.Danger);
            return;
        }
        Shown.Foreground = new SolidColorBrush(Tokens.Text);
        // The exact text is shown as the register kept it, and the requirements are
        // pretty-printed.
        Shown.Text = instruction ? (r[0] ?? "") : Pretty(r[1]);
    }

    /// <summary>A pretty print of one JSON text, or the text itself when it is not JSON.</summary>
    public static string Pretty(string json)
    {
        // Null and empty text give an empty display rather than a parse error.
        if (string.IsNullOrEmpty(json)) return "";
        try
        {
            using var doc = JsonDocument.Parse(json);
            return JsonSerializer.Serialize(doc.RootElement,
                new JsonSerializerOptions { WriteIndented = true,
                    Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        }
        catch (JsonException)
        {
            // Text that is not JSON is returned unchanged, so nothing read from the register is
            // lost.
            return json;
        }
    }
}
