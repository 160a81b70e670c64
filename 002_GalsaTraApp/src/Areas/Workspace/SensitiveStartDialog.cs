/*
 * Builds and shows the confirmation overlay that comes before a sensitive-data task starts, and
 * records every text it displays in Shown, in display order. ShowOver finds the owner's
 * OverlayHost, builds the frame with StyledDialog.Build, and fills its scroll with the title, one
 * row per model fact and a closing paragraph. It then pushes a veiled layer and focuses Cancel.
 * The returned task ends through Done. It gives true only for the first button when the model can
 * confirm, false for any other button or Escape, and null for the veil, the host's dismissal or a
 * missing host.
 */
namespace GalsaTra.App.Areas.Workspace;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GalsaTra.App.Controls;
using GalsaTra.App.Shell;

/// <summary>
/// The confirmation dialog shown before a task with sensitive personal data starts. It keeps the
/// texts it shows, so it can be tested without showing it.
/// </summary>
internal sealed class SensitiveStartDialog
{
    private readonly SensitiveStartModel _m;

    public SensitiveStartDialog(SensitiveStartModel m) => _m = m;

    /// <summary>The dialog, with the model's facts and its actions.</summary>
    public Avalonia.Controls.Border Dialog { get; private set; } = null!;

    /// <summary>The confirm action, when there is a confirmable state to confirm.</summary>
    public Avalonia.Controls.Button? ConfirmButton { get; private set; }

    /// <summary>The cancel action and the initial focus: a mis-clicked Enter does not confirm a task.</summary>
    public Avalonia.Controls.Button CancelButton { get; private set; } = null!;

    /// <summary>The texts the dialog shows, in order.</summary>
    public readonly System.Collections.Generic.List<string> Shown = [];

    /// <summary>Shows the dialog over the shell and answers with its action.</summary>
    public System.Threading.Tasks.Task<bool?> ShowOver(Avalonia.Visual owner)
    {
        var tcs = new System.Threading.Tasks.TaskCompletionSource<bool?>();
        var host = OverlayHost.Find(owner);
        // With no overlay host, nothing is built: the task completes at once with null, and Dialog
        // and CancelButton keep their null! defaults.
        if (host == null) { tcs.SetResult(null); return tcs.Task; }

        Avalonia.Controls.Control? layer = null;
        // Done pops the layer only once it has been assigned. TrySetResult keeps the first answer
        // if Done runs again.
        void Done(bool? r) { if (layer != null) host.Pop(layer); tcs.TrySetResult(r); }

        // without a confirmable state the only action is the cancel; it does not grant "true"
        var labels = _m.CanConfirm ? new[] { "Confirm and start", "Cancel" } : new[] { "Cancel" };
        // Kinds line up with labels by index, so the confirm button is Primary and Cancel is
        // Default.
        var kinds = _m.CanConfirm ? new[] { DialogButtonKind.Primary, DialogButtonKind.Default } : new[] { DialogButtonKind.Default };
        // The callback gets the button index. Index 0 is the confirm button only when CanConfirm
        // is true; otherwise index 0 is Cancel, which the && turns into false.
        var part = StyledDialog.Build(
            "This task contains sensitive personal data.",
            null, labels, kinds,
            i => Done(_m.CanConfirm && i == 0));
        part.Dialog.Tag = "sensitive-start-dialog";
        Shown.Add("This task contains sensitive personal data.");

        // The body: a vertical StackPanel with spacing.
        var body = new StackPanel { Orientation = Orientation.Vertical, Margin = new Avalonia.Thickness(30), Spacing = 10 };

        body.Children.Add(new TextBlock
        {
            Text = (_m.TaskTitle ?? _m.TaskId) + "  (" + _m.Site + ")",
            FontSize = 16, FontWeight = FontWeight.SemiBold,
            Foreground = new SolidColorBrush(Theme.Tokens.Text),
            TextWrapping = TextWrapping.Wrap,
        });
        // Reads back the block just added, the last child, so Shown holds the same text the title
        // shows.
        Shown.Add(((TextBlock)body.Children[body.Children.Count - 1]).Text);

        // a two-column Grid per row: the label, then its value
        foreach (var row in _m.Rows())
        {
            // A fixed 170-pixel label column, with the value taking the rest of the width.
            var line = new Grid { ColumnDefinitions = new Avalonia.Controls.ColumnDefinitions("170,*"), Tag = "sensitive-row" };
            var fact = new TextBlock
            {
                Text = row.Key,
                FontSize = 14,
                Foreground = new SolidColorBrush(Theme.Tokens.Muted),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Avalonia.Thickness(0, 0, 12, 0),
            };
            var value = new TextBlock
            {
                Text = row.Value,
                FontSize = 14,
                Foreground = new SolidColorBrush(Theme.Tokens.Text),
                TextWrapping = TextWrapping.Wrap,
            };
            Avalonia.Controls.Grid.SetColumn(value, 1);
            line.Children.Add(fact); line.Children.Add(value);
            body.Children.Add(line);
            // Key then value for each row, so Shown follows reading order.
            Shown.Add(row.Key); Shown.Add(row.Value);
        }

        // The paragraph matches the button set: the binding terms when confirmable, otherwise why
        // the task cannot start.
        var binding = new TextBlock
        {
            Text = _m.CanConfirm
                ? "Your confirmation is recorded with your identity and this order, and is valid only for this task and this exact prompt. It is not an exception to the access controls: without the authorisations the task does not run."
                : "GalsaTra did not give the fingerprint of the prompt of this task: it cannot be confirmed, so it does not start.",
            FontSize = 13, Foreground = new SolidColorBrush(Theme.Tokens.Muted), TextWrapping = TextWrapping.Wrap,
        };
        body.Children.Add(binding);
        Shown.Add(binding.Text);

        // the body goes in the dialog's scroll
        part.Scroll.Content = body;
        Dialog = part.Dialog;
        // Without a confirmable state everything apart from the cancel is removed.
        ConfirmButton = _m.CanConfirm ? part.Buttons[0] : null;
        // Cancel is the last label in both button sets, so the last button is always the cancel.
        CancelButton = part.Buttons[part.Buttons.Length - 1];

        // Named before the focus.
        if (ConfirmButton != null) WsUi.AutomationName(ConfirmButton, "Confirm and start " + _m.TaskTitle);
        // Concatenating a null TaskTitle leaves the name as just "Cancel " with a trailing space.
        WsUi.AutomationName(CancelButton, "Cancel " + _m.TaskTitle);

        // The veil's dismissal answers null, not false.
        layer = StyledDialog.Veil(part.Dialog, () => Done(null));
        // Escape on this layer is the cancel.
        layer.KeyDown += (s, e) =>
        {
            // Escape answers false and marks the key handled, so it does not reach layers beneath.
            if (e.Key == Avalonia.Input.Key.Escape) { e.Handled = true; Done(false); }
        };

        // The host's own dismissal also answers null. Focus comes after the push, once the button
        // is in the visual tree.
        host.Push(layer, () => Done(null));
        CancelButton.Focus();
        return tcs.Task;
    }
}
