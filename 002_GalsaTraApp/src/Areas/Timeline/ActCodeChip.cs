/*
 * Draws a fixed-width chip with a code's QR square above the code text, or only a centred glyph
 * when the code is blank, in which case the chip ignores the pointer. A left click, Enter or Space
 * runs Copy, which raises Copied with the code and swaps the QR for a tick for 1500 ms. One timer
 * per chip ends that confirmation. The tick's inked area is measured once and cached in a static
 * that every chip shares.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Timeline;

internal sealed class ActCodeChip : Control
{
    public const double ModulePx = 2;
    public const double Quiet = 8;
    public const double IdPx = 11;
    public const double CodeW = 70;
    public const double ChipH = 73;
    public const double GlyphH = 24;
    public const double GlyphPx = 14;
    public const int CopiedMs = 1500;

    private readonly string _code;
    private readonly string _glyph;
    private bool _hov;
    private bool _copied;
    private readonly ActQrCode? _qr;
    private DispatcherTimer? _t;
    private static Rect _tickInk;

    public event System.Action<string>? Copied;

    public ActCodeChip(string code, string glyph = "")
    {
        _code = (code ?? "").Trim();
        _glyph = glyph ?? "";
        Width = CodeW;
        Height = _code.Length > 0 ? ChipH : GlyphH;
        // If encoding throws, _qr stays null and Render leaves a 21-module square empty, so the
        // text sits where it would with a QR.
        try { _qr = _code.Length > 0 ? ActQrCode.Encode(_code, ActQrEcc.Q) : null; } catch { _qr = null; }

        if (_code.Length > 0)
        {
            Cursor = new Cursor(StandardCursorType.Hand);
            Focusable = true;
            AutomationProperties.SetName(this, "Code " + _code); // never the word "copied" (§16)
            PointerEntered += (_, _) => { _hov = true; InvalidateVisual(); };
            PointerExited += (_, _) => { _hov = false; InvalidateVisual(); };
            PointerReleased += (_, e) =>
            {
                if (e.InitialPressMouseButton == MouseButton.Left && Copy()) e.Handled = true;
            };
            KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter || e.Key == Key.Space) { if (Copy()) e.Handled = true; }
            };
        }
        else IsHitTestVisible = false;
    }

    public string Code => _code;
    public string Glyph => _glyph;
    /// <summary>Whether the confirmation is showing right now.</summary>
    public bool ShowsCopied => _copied;
    /// <summary>How many times this code has been copied.</summary>
    public int Copies { get; private set; }

    /// <summary>Copy the code and confirm. Also what the context menu's «Copy X» runs, so the confirmation is the same either way.</summary>
    public bool Copy()
    {
        if (_code.Length == 0) return false;
        Copies++;
        _copied = true;
        InvalidateVisual();
        try { Copied?.Invoke(_code); } catch { }                       // the clipboard write; a failure must not break the confirmation
        // The timer is built once. Stop then Start restarts the full 1500 ms, so a second copy
        // during the confirmation extends it.
        if (_t == null)
        {
            _t = new DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(CopiedMs) };
            _t.Tick += (_, _) => { _t.Stop(); _copied = false; InvalidateVisual(); };
        }
        _t.Stop();
        _t.Start();
        return true;
    }

    public override void Render(DrawingContext ctx)
    {
        // The transparent fill makes the whole chip hit-testable, not just the painted modules and
        // text.
        ctx.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));

        if (_code.Length == 0)
        {
            if (_glyph.Length > 0) ActUi.DrawIcon(ctx, _glyph, new Rect((Bounds.Width - GlyphPx) / 2, (Bounds.Height - GlyphPx) / 2, GlyphPx, GlyphPx), Tokens.Muted);
            return;
        }

        int side = _qr != null ? _qr.Size : 21;
        double size = side * ModulePx;
        // Each module is ModulePx square. For 21 modules the square is 42 px, and ox is floor((70
        // - 42) / 2) = 14, with the square starting Quiet px from the top.
        double ox = System.Math.Floor((Bounds.Width - size) / 2);
        double oy = Quiet;
        if (_copied)
        {
            DrawTick(ctx, new Rect(ox, oy, size, size));
        }
        else if (_qr != null)
        {
            ctx.FillRectangle(ActUi.B(Tokens.Bg), new Rect(ox, oy, size, size));
            var ink = ActUi.B(Tokens.Heading);
            for (int r = 0; r < side; r++)
            for (int c = 0; c < side; c++)
                if (_qr.Dark(r, c)) ctx.FillRectangle(ink, new Rect(ox + c * ModulePx, oy + r * ModulePx, ModulePx, ModulePx));
        }
        // Hover turns the text primary only while no confirmation shows. A 2 px inset on each side
        // and a single line keep long codes inside the chip.
        var ft = new FormattedText(_code, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(ActUi.CodeFont, FontStyle.Normal, FontWeight.Normal, FontStretch.Normal), IdPx,
            ActUi.B(_hov && !_copied ? Tokens.Primary : Tokens.Text))
        { TextAlignment = TextAlignment.Center, MaxTextWidth = Bounds.Width - 4, MaxLineCount = 1 };
        // The text starts 6 px below the square: for a 42 px square at y 8, it is drawn at y 56.
        ctx.DrawText(ft, new Point(2, oy + size + 8 - 2));
    }

    /// <summary>The confirmation mark, centred in the square the QR sat in, so nothing round it moves.</summary>
    private static void DrawTick(DrawingContext ctx, Rect r)
    {
        var raw = ActUi.Tinted("tick", Tokens.Primary);
        if (raw == null) return;
        // A zero width means no ink has been found yet, so the bitmap is measured again on the
        // next draw and the whole bitmap is used meanwhile.
        if (_tickInk.Width <= 0) _tickInk = InkOf(raw as WriteableBitmap);
        var src2 = _tickInk.Width > 0 ? _tickInk : new Rect(raw.Size);

        // The tick is at most 16 px wide and keeps 4 px clear on each side. With a 42 px square
        // and ink 12 by 9, w is 16 and h is round(16 × 9 / 12) = 12.
        double w = System.Math.Min(16, r.Width - 8);
        double h = System.Math.Max(1, System.Math.Round(w * src2.Height / src2.Width));
        if (h > r.Height - 8) { h = r.Height - 8; w = System.Math.Max(1, System.Math.Round(h * src2.Width / src2.Height)); }
        var at = new Rect(r.X + System.Math.Floor((r.Width - w) / 2), r.Y + System.Math.Floor((r.Height - h) / 2), w, h);

        using var _ = ctx.PushRenderOptions(new RenderOptions { BitmapInterpolationMode = BitmapInterpolationMode.HighQuality });
        ctx.DrawImage(raw, src2, at);
    }

    /// <summary>The rows and columns a template's mark actually covers.</summary>
    private static Rect InkOf(WriteableBitmap? src)
    {
        if (src == null) return default;
        try
        {
            var ps = src.PixelSize;
            using var fb = src.Lock();
            // Each row is RowBytes long, which may exceed four bytes times the width, so both the
            // copy and the index use that stride.
            var buf = new byte[fb.RowBytes * ps.Height];
            Marshal.Copy(fb.Address, buf, 0, buf.Length);
            int x0 = ps.Width, y0 = ps.Height, x1 = -1, y1 = -1;
            for (int y = 0; y < ps.Height; y++)
            for (int x = 0; x < ps.Width; x++)
                if (buf[y * fb.RowBytes + x * 4 + 3] > 0)
                {
                    if (x < x0) x0 = x;
                    if (y < y0) y0 = y;
                    if (x > x1) x1 = x;
                    if (y > y1) y1 = y;
                }
            // With no inked pixel, the whole bitmap is returned. Ink in columns 3 to 14 and rows 5
            // to 12 gives Rect(3, 5, 12, 8).
            return x1 < 0 ? new Rect(0, 0, ps.Width, ps.Height) : new Rect(x0, y0, x1 - x0 + 1, y1 - y0 + 1);
        }
        catch { return default; }
    }
}
