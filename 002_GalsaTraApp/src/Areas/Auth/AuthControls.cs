/*
 * Builds two sign-in controls from plain Avalonia parts. SnCheckBox draws its own 16px box and
 * checkmark, and one Paint method repaints it whenever hover, keyboard focus, the checked state or
 * IsEnabled changes. VaultPasswordBox lays a non-focusable eye button over a TextBox and leaves
 * every decision to a VaultPasswordModel. The model writes Text and Hidden through the box and
 * asks for codes and messages through callbacks the box supplies. It also calls Changed, which
 * runs Refresh to update the cue, the eye icon and a one-second DispatcherTimer that drives the
 * model's TickSecond.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalsaTra.App.Controls;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Auth;

/// <summary>
///  A check box as it shows up in the app: a 16px square with a checkmark and a
///  wrapping label beside it, toggled by a left click or the space bar.
///
///  The property is `IsChecked`, the same contract as Avalonia.Controls.CheckBox.
/// </summary>
public sealed class SnCheckBox : Border
{
   public const double BoxSize = 16;

   private readonly Border _box;
   private readonly Polyline _mark;
   private readonly TextBlock _label;
   private bool _checked;
   private bool _hover;
   private bool _keyFocus;

   public event Action? CheckedChanged;

   public SnCheckBox(string text)
   {
      Focusable = true;
      IsTabStop = true;
      Cursor = new Cursor(StandardCursorType.Hand);
      Background = Brushes.Transparent;

      //  The checkmark, drawn inside the 16px box.
      _mark = new Polyline { Points = { new Point(3.84, 8.32), new Point(6.88, 11.20), new Point(12.32, 5.12) } };
      _mark.Stroke = Brushes.White;
      // With BoxSize 16 this is Math.Max(1.5, 32/18 ≈ 1.78), so the stroke is about 1.78px; the
      // 1.5 floor only applies to boxes smaller than 13.5px.
      _mark.StrokeThickness = Math.Max(1.5, 2d * BoxSize / 18d);
      _mark.StrokeLineCap = PenLineCap.Round;
      _mark.StrokeJoin = PenLineJoin.Round;
      _mark.IsVisible = false;

      _box = new Border { Width = BoxSize, Height = BoxSize, BorderThickness = new Thickness(1) };
      _box.VerticalAlignment = VerticalAlignment.Center;
      _box.Margin = new Thickness(1, 0, 0, 0);
      // A Canvas keeps the polyline's points absolute inside the 16px box instead of letting
      // layout move them.
      _box.Child = new Canvas { Children = { _mark } };

      _label = new TextBlock { Text = text, FontSize = 14, Foreground = AuthUi.Text };
      _label.VerticalAlignment = VerticalAlignment.Center;
      _label.Margin = new Thickness(9, 0, 0, 0);
      _label.TextWrapping = TextWrapping.Wrap;

      var row = new StackPanel { Orientation = Orientation.Horizontal };
      row.Children.Add(_box);
      row.Children.Add(_label);
      Child = row;

      AuthUi.AutomationName(this, text);

      PointerEntered += (_, _) => { _hover = true; Paint(); };
      PointerExited += (_, _) => { _hover = false; Paint(); };
      PointerPressed += (_, e) =>
      {
         if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
         {
            //  A click takes focus too, but as pointer focus, which paints no ring.
            Focus(NavigationMethod.Pointer);
            Toggle();
            e.Handled = true;
         }
      };

      GotFocus += (_, e) =>
      {
         // Only Tab or arrow-key focus counts as keyboard focus. Paint uses it for the highlighted
         // border on an unchecked box and the darker fill on a checked one.
         _keyFocus = e.NavigationMethod is NavigationMethod.Tab or NavigationMethod.Directional;
         Paint();
      };
      LostFocus += (_, __) => { _keyFocus = false; Paint(); };

      KeyDown += (_, e) =>
      {
         if (e.Key == Key.Space)
         {
            Toggle();
            e.Handled = true;
         }
      };

      // IsEnabled changes arrive through this general handler, so the cursor and colours follow
      // the enabled state.
      PropertyChanged += OnPropertyChanged;
      Paint();
   }

   public bool IsChecked
   {
      get => _checked;
      // Setting IsChecked in code repaints but never raises CheckedChanged; only Toggle raises it.
      set { if (_checked == value) return; _checked = value; Paint(); }
   }

   public string Text => _label.Text!;

   public void Toggle()
   {
      // Clicks and the space bar both come through here, so a disabled box ignores both.
      if (!IsEnabled) return;
      _checked = !_checked;
      Paint();
      CheckedChanged?.Invoke();
   }

   /// <summary>
   /// Disabled wins over checked, so a disabled checked box gets the muted fill and a muted
   /// checkmark. A checked box uses one brush for fill and border. An unchecked box stays
   /// transparent, with a Primary border while hovered or keyboard-focused.
   /// </summary>
   private void Paint()
   {
      bool en = IsEnabled;
      bool hot = (_keyFocus || _hover) && en && !_checked;

      IBrush fill, stroke;
      if (!en)
      {
         fill = AuthUi.MutedBg;
         stroke = AuthUi.Border;
      }
      else if (_checked)
      {
         fill = _keyFocus ? AuthUi.PrimaryActive : AuthUi.Primary;
         stroke = fill;
      }
      else
      {
         fill = Brushes.Transparent;
         stroke = hot ? AuthUi.Primary : AuthUi.CheckBorder;
      }

      _box.Background = fill;
      _box.BorderBrush = stroke;
      _mark.IsVisible = _checked;
      _mark.Stroke = en ? Brushes.White : AuthUi.Muted;
      _label.Foreground = en ? AuthUi.Text : AuthUi.Muted;
   }

   private void OnPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
   {
      if (e.Property == IsEnabledProperty)
      {
         Cursor = IsEnabled ? new Cursor(StandardCursorType.Hand) : Cursor.Default;
         Paint();
      }
   }
}

/// <summary>
/// A password box with an eye button at its right edge. What the eye does, and when
/// a shown password is hidden again, is decided by its <see cref="VaultPasswordModel"/>.
/// </summary>
public sealed class VaultPasswordBox : Grid, IPasswordTextHost
{
   public const char Dot = '\u25CF';
   public const double EyeWidth = 36;

   private readonly TextBox _tb;
   private readonly Button _eye;
   private readonly global::Avalonia.Controls.Image _eyeImg;

   public VaultPasswordModel Model { get; }
   public event Action? TextChangedByUser;

   public VaultPasswordBox(string what = "FTP")
   {
      Height = 40;

      _tb = new TextBox
      {
         PasswordChar = '\u25CF',
         RevealPassword = false,
         Padding = new Thickness(10, 0, 46, 0),
      };
      _tb.Classes.Add("sn");
      AuthUi.AutomationName(_tb, what + " password");

      _eyeImg = new global::Avalonia.Controls.Image
      {
         // EyeWidth 36 × 0.605 is 21.78, which is floored to a 21px square icon.
         Width = Math.Floor(EyeWidth * 0.605 * 96 / 96),
         Height = Math.Floor(EyeWidth * 0.605 * 96 / 96),
         Stretch = Stretch.Uniform,
         IsHitTestVisible = false,
      };
      RenderOptions.SetBitmapInterpolationMode(_eyeImg, global::Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality);

      _eye = new Button
      {
         Width = EyeWidth,
         Height = 34,
         Margin = new Thickness(0, 3, 3, 3),
         Padding = new Thickness(0),
         HorizontalAlignment = HorizontalAlignment.Right,
         VerticalAlignment = VerticalAlignment.Center,
         Background = Brushes.Transparent,
         BorderThickness = new Thickness(0),
         IsTabStop = false,
         Focusable = false,
         Cursor = new Cursor(StandardCursorType.Hand),
         Content = _eyeImg,
      };
      _eye.Classes.Add("text");
      _eye.Height = 34;
      _eye.Padding = new Thickness(0);
      AuthUi.AutomationName(_eye, "Show password");

      Children.Add(_tb);
      Children.Add(_eye);

      // The Text setter records _codeText before writing, so only an edit that leaves the box
      // different from that value reaches the model as a user change.
      _tb.TextChanged += (_, __) => { if ((_tb.Text ?? "") != _codeText) TextChangedByUser?.Invoke(); };
      _tb.LostFocus += (_, __) =>
      {
         //  Posted, so focus has settled before the model asks where it went.
         Dispatcher.UIThread.Post(() => Model.OnFocusLost());
      };
      _eye.Click += (_, __) => OnEyeClick();

      // FocusStaysHere counts the pointer resting on the non-focusable eye as still here, so
      // clicking the eye does not hide a revealed password through OnFocusLost.
      Model = new VaultPasswordModel(this)
      {
         What = what,
         RunOnUi = a => Dispatcher.UIThread.Post(a),
         FocusStaysHere = () => _tb.IsFocused || _eye.IsPointerOver,
         AskCode = prompt => CodePromptDialog.Show(this, prompt),
         Tell = (t, x) => StyledDialog.Info(this, t, x),
         Changed = Refresh,
      };

      // Leaving the visual tree stops the timer, so ticks stop reaching the model for a box that
      // is no longer shown.
      DetachedFromVisualTree += (_, __) => StopTimer();
      Refresh();
   }

   public TextBox TextBox => _tb;
   public Button EyeButton => _eye;

   public string Cue { get => _tb.PlaceholderText ?? ""; }
   /// <summary>What the box holds.</summary>
   public string Text
   {
      get => _tb.Text ?? "";
      set { _codeText = value ?? ""; _tb.Text = _codeText; _tb.CaretIndex = _codeText.Length; }
   }
   public bool Hidden { get => !_tb.RevealPassword; set { _tb.RevealPassword = !value; Refresh(); } }

   private string _codeText = "";

   private void OnEyeClick()
   {
      // When the model takes the click (starting a reveal or explaining an empty field), the box
      // does not toggle. Otherwise the eye just flips Hidden, and showing again restarts the
      // minute if the vault password is in the box.
      if (Model.OnEye()) { _tb.Focus(); return; }
      Hidden = !Hidden;
      if (!Hidden) Model.OnShownAgain();
      _tb.Focus();
   }

   private void Refresh()
   {
      // Guards against a call before Model has been assigned.
      _tb.PlaceholderText = Model != null ? Model.Cue : "";
      _eyeImg.Source = Icons.Get(Hidden ? "eye" : "slasheye");
      // Refresh runs after every model change, so the timer follows ClockRunning: it is created
      // once while the clock runs and dropped when it stops.
      if (Model != null && Model.ClockRunning) { StartTimer(); return; }
      StopTimer();
   }

   private DispatcherTimer? _clock;

   private void StartTimer()
   {
      // Already running: a second Refresh must not add another timer, which would count seconds
      // twice.
      if (_clock != null) return;
      _clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
      // The model counts the seconds itself. After ShowSeconds ticks it hides the password and
      // clears ClockRunning, and the timer is dropped on that same tick.
      _clock.Tick += (_, __) => { Model.TickSecond(); if (!Model.ClockRunning) StopTimer(); };
      _clock.Start();
   }

   private void StopTimer()
   {
      if (_clock != null) { _clock.Stop(); _clock = null; }
   }
}
