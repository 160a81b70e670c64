/*
 * Shows a modal code prompt on the owner's overlay host and returns a task that completes once,
 * with the entered code or null. Every way out goes through one done callback that pops the layer
 * and sets the result: Show with a non-empty code, Cancel, Escape, or the veil's dismiss callback.
 * Enter is routed through the Show button, so it gets the same empty-code check.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using GalsaTra.App.Controls;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Auth;

/// <summary>
/// Asks for the code that lets the vault show a password: a styled dialog with a
/// message, a digits-only input and Show/Cancel. The task gives the code, or null
/// when the dialog was cancelled or there was nowhere to show it.
/// </summary>
public static class CodePromptDialog
{
   public const string Title = "Show the password";
   public const string Ok = "Show";
   public const string CancelText = "Cancel";
   public const int MaxLength = 10;

   internal static TextBox? LastField;
   internal static Button[]? LastButtons;

   public static Task<string?> Show(Visual owner, string body)
   {
      var tcs = new TaskCompletionSource<string?>();
      var host = OverlayHost.Find(owner);
      // With no overlay host the task is already complete with null, which the model treats like a
      // cancel.
      if (host == null) { tcs.SetResult(null); return tcs.Task; }

      Control? layer = null;
      TextBox field = null!;
      Action<string?> done = r =>   //  null = cancel
      {
         if (layer != null) host.Pop(layer);
         // TrySetResult means a second completion is ignored instead of throwing.
         tcs.TrySetResult(r);
      };
      var parts = StyledDialog.Build(Title, body, new[] { Ok, CancelText },
                                     new[] { DialogButtonKind.Primary, DialogButtonKind.Default }, i =>
      {
         if (i == 0)
         {
            string code = (field.Text ?? "").Trim();
            if (code == "") { field.Focus(); return; }   //  there is nothing to show with no code, and the box stays open
            done(code);
         }
         else done(null);
      });
      parts.Dialog.MaxWidth = 440;

      //  The message, then the input below it.
      field = Build();
      var stack = new StackPanel();
      // The body is detached from the scroll viewer before it goes into the stack, because an
      // Avalonia control can have only one parent.
      parts.Scroll.Content = null;
      stack.Children.Add(parts.Body);
      field.Margin = new Thickness(30, 0, 30, 30);
      stack.Children.Add(field);
      parts.Scroll.Content = stack;

      layer = StyledDialog.Veil(parts.Dialog, () => done(null));
      layer.KeyDown += (_, e) =>
      {
         if (e.Key == Key.Escape) { e.Handled = true; done(null); }
         else if (e.Key == Key.Enter) { e.Handled = true; parts.Buttons[0].RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); }
      };
      host.Push(layer);
      field.Focus();
      LastField = field;
      LastButtons = parts.Buttons;
      return tcs.Task;
   }

   private static TextBox Build()
   {
      var tb = new TextBox { MaxLength = MaxLength };
      tb.Classes.Add("sn");   //  same class as every other textbox in the app
      AuthUi.AutomationName(tb, "Code");
      //  Tunnelled, so a key that is not a digit never lands in the box.
      tb.AddHandler(InputElement.TextInputEvent, (s, e) =>
      {
         string t = e.Text ?? "";
         for (int i = 0; i < t.Length; i++)
         {
            if (!char.IsDigit(t[i])) { e.Handled = true; return; }   //  anything but a digit keeps the whole key out
         }
      }, RoutingStrategies.Tunnel);
      return tb;
   }
}
