/*
 * A clickable id pill that draws the code's QR grid with the code text beneath it and copies the
 * code on left click. Setting Code trims it, re-encodes the QR at level Q, and refreshes the
 * cursor, the accessible name and the visuals; an empty or unencodable code leaves no QR. Copy
 * writes to the clipboard without awaiting, bumps a counter, raises Copied and starts a single
 * reused timer that clears the copied state after CopiedMs. Render reads the hover, copied and QR
 * fields to choose between checkmark and module grid and to pick the label colour.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Threading;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Syndication;

/// <summary>
/// An id pill that draws the id's own QR above its code: the module grid is the one <see cref="QrCode"/>
/// encodes from the same value the code shows. Click copies the code, the QR turns to a checkmark for
/// 1.5s, and <see cref="Copied"/> fires. The QR is drawn in Tokens.Heading, the code in Tokens.Text
/// (Tokens.Primary on hover).
/// </summary>
internal sealed class CodeChip : Control
{
    // The QR is encoded once per code.
    public const double ModulePx = 2, Quiet = 8;          // 21*2 + 16 = 58 at version 1
    public const double IdPx = 11;                // ID text size
    public const double CodeW = 70, ChipH = 73;           // QR cell plus an 11px label
    public const int CopiedMs = 1500;

    private string _code = "";
    /// <summary>
    /// _hov tints the label; _copied swaps the QR for a checkmark until the timer clears it.
    /// </summary>
    private bool _hov, _copied;
    private QrCode? _qr;
    /// <summary>
    /// Created on the first copy and reused for every later copy.
    /// </summary>
    private DispatcherTimer? _t;
    public event Action? Copied;

    public CodeChip(string code)
    {
        Width = CodeW; Height = ChipH;
        Code = code;
        PointerEntered += (_, _) => { _hov = true; InvalidateVisual(); };
        PointerExited += (_, _) => { _hov = false; InvalidateVisual(); };
        // Only a left-button release copies, and the event is marked handled only when a copy
        // happened, that is when the code is non-empty.
        PointerReleased += (_, e) => { if (e.InitialPressMouseButton == MouseButton.Left && Copy()) e.Handled = true; };
    }

    public string Code
    {
        get => _code;
        set
        {
            _code = (value ?? "").Trim();
            // A code too long for version 4 gets no QR.
            QrCode? q = null;
            // Any exception from Encode is swallowed here, leaving _qr null so Render draws the
            // label without a grid.
            try { q = _code.Length > 0 ? QrCode.Encode(_code, QrEcc.Q) : null; } catch { }
            _qr = q;
            Cursor = _code.Length > 0 ? new Cursor(StandardCursorType.Hand) : Cursor.Default;
            AutomationProperties.SetName(this, _code.Length > 0 ? "Code " + _code : "");
            InvalidateVisual();
        }
    }

    public bool ShowsCopied => _copied;

    /// <summary>How many times this chip's code was copied.</summary>
    public int Copies { get; private set; }

    /// <summary>Copy the code (the QR reads "Copied" for 1.5s, then reappears). False if <see cref="Code"/> is empty.</summary>
    public bool Copy()
    {
        if (_code.Length == 0) return false;
        try
        {
            var clip = TopLevel.GetTopLevel(this)?.Clipboard;
            // The clipboard task is not awaited, so Copy stays synchronous and returns true even
            // if the write later fails.
            if (clip is not null) _ = clip.SetTextAsync(_code);
        }
        catch { }
        Copies++;
        _copied = true;
        InvalidateVisual();
        Copied?.Invoke();
        if (_t == null)
        {
            _t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(CopiedMs) };
            _t.Tick += (_, _) => { _t.Stop(); _copied = false; InvalidateVisual(); };
        }
        // Stop then Start restarts the interval, so a second click within 1.5s extends the
        // checkmark instead of clearing it early.
        _t.Stop(); _t.Start();
        return true;
    }

    public override void Render(DrawingContext ctx)
    {
        if (_code.Length == 0) return;
        // With no QR the layout still assumes 21 modules, the version-1 size, so the checkmark and
        // label keep their usual positions.
        int n = _qr?.Size ?? 21;
        double side = n * ModulePx;
        // Px-snapped so the QR's modules fall on whole pixels.
        double left = Math.Floor((Bounds.Width - side) / 2);
        const double top = 8;   // the QR sits above its code
        // A transparent fill over the full bounds makes the whole chip hit-testable, not just the
        // drawn modules.
        ctx.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
        if (!_copied && _qr is not null)
            ctx.FillRectangle(SynUi.B(Tokens.Bg), new Rect(left, top, side, side));   // light quiet band
        if (_copied)
        {
            // The QR becomes its own confirmation: a checkmark in the primary color.
            double s = Math.Min(side, 24);
            SynUi.DrawIcon(ctx, "check", new Rect(left + (side - s) / 2, top + (side - s) / 2, s, s), Tokens.Primary);
        }
        else if (_qr is not null)
        {
            var dark = SynUi.B(Tokens.Heading);
            for (int r = 0; r < n; r++)
                for (int c = 0; c < n; c++)
                    if (_qr.Dark(r, c))
                        ctx.FillRectangle(dark, new Rect(left + c * ModulePx, top + r * ModulePx,
                            ModulePx, ModulePx));
        }
        // Example: for a version-1 QR the label is drawn at y = 8 + 42 + 6 = 56, inside the 73px
        // chip.
        var ft = new FormattedText(_code, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(SynUi.CodeFont), IdPx, SynUi.B(_hov && !_copied ? Tokens.Primary : Tokens.Text))
        { TextAlignment = TextAlignment.Center, MaxTextWidth = Bounds.Width - 4, MaxLineCount = 1 };
        // The label sits just below the QR, inside the chip's height.
        ctx.DrawText(ft, new Point(2, top + side + 8 - 2));
    }
}
