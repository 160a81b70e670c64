/*
 * Draws a chip holding a QR image of a text code, or a check mark once Copied is set, with the
 * code itself as a centred 11px line beneath. The QR matrix is encoded lazily by the Qr getter and
 * cached for the trimmed code, so measuring and rendering share one encoding. Code changes force
 * both a new layout and a redraw, while Copied and Hot only force a redraw. Render shrinks modules
 * from 2px to 1px when the QR image and its quiet zone do not fit the arranged size.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalsaTra.App.Areas.Syndication;

namespace GalsaTra.App.Areas.Auth;

/// <summary>
/// Small chip that draws the code as a QR image with the code in 11px text beneath it.
/// When copied, a check mark in the primary colour replaces the QR image.
/// </summary>
public sealed class QrChipView : Control
{
    internal const GalsaTra.App.Areas.Syndication.QrEcc Level = GalsaTra.App.Areas.Syndication.QrEcc.Q;
    public const int QuietModules = 4;
    public const int IdPx = 11;
    public const int ModulePx = 2;         // pixels per module
    public const double MinWidth70 = 70;

    public static readonly StyledProperty<string> CodeProperty =
        AvaloniaProperty.Register<QrChipView, string>(nameof(Code), "");
    public static readonly StyledProperty<bool> CopiedProperty =
        AvaloniaProperty.Register<QrChipView, bool>(nameof(Copied), false);
    public static readonly StyledProperty<bool> HotProperty =
        AvaloniaProperty.Register<QrChipView, bool>(nameof(Hot), false);

    private static readonly Typeface IdFace =
        new(new FontFamily("Consolas, Menlo, $Default"), FontStyle.Normal, FontWeight.Normal, FontStretch.Normal);

    private GalsaTra.App.Areas.Syndication.QrCode? _qr;
    private string? _qrFor;

    public QrChipView()
    {
        // size by measure, not stretch
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Top;
    }

    static QrChipView()
    {
        AffectsRender<QrChipView>(CodeProperty, CopiedProperty, HotProperty);
        AffectsMeasure<QrChipView>(CodeProperty);
    }

    public string Code { get => GetValue(CodeProperty); set => SetValue(CodeProperty, value); }
    public bool Copied { get => GetValue(CopiedProperty); set => SetValue(CopiedProperty, value); }
    public bool Hot { get => GetValue(HotProperty); set => SetValue(HotProperty, value); }

    internal GalsaTra.App.Areas.Syndication.QrCode? Qr
    {
        get
        {
            var asked = (Code ?? "").Trim();
            // Encodes again only when the trimmed code differs from the cached one; an empty code
            // or an encoding failure caches null.
            if (asked == _qrFor) { return _qr; }
            _qrFor = asked;
            try { _qr = asked.Length == 0 ? null : GalsaTra.App.Areas.Syndication.QrCode.Encode(asked, Level); }
            catch { _qr = null; }
            return _qr;
        }
    }

    /// <summary>11px line with the code, drawn beneath the QR image.</summary>
    private FormattedText IdText(IBrush b) => new((Code ?? "").Trim(), System.Globalization.CultureInfo.InvariantCulture,
        FlowDirection.LeftToRight, IdFace, IdPx, b);
    private double IdLineH => IdText(Brushes.Black).Height;

    private static double Quiet => ModulePx * QuietModules;

    protected override Size MeasureOverride(Size availableSize)
    {
        // With no code: 21 × 2 + 2 × 8 = 58px for the QR image, so the width is max(70, 60) = 70
        // and the height is 8 + 42 + 6 + the text line + 4.
        var n = Qr?.Size ?? 21;                // version 1 size when there is no code
        var qrW = n * ModulePx + 2 * Quiet;
        var width = Math.Max(MinWidth70, qrW + 2);
        var height = Quiet + n * ModulePx + (Quiet - 2) + IdLineH + 4;
        return new Size(width, height);
    }

    public override void Render(DrawingContext ctx)
    {
        var bounds = new Rect(Bounds.Size);
        // only the background fills the control
        ctx.FillRectangle(new SolidColorBrush(GalsaTra.App.Theme.Tokens.Bg), bounds);

        if ((Code ?? "").Trim().Length == 0) { return; }   // no code: background only
        var qr = Qr;
        var size = qr?.Size ?? 21;
        // Two pixels per module, down to one when the QR and quiet zone do not fit.
        var module = 2;
        var reserve = IdLineH;
        // With width 70, a 25-module QR keeps 2px modules since 33 × 2 = 66 ≤ 68, while a
        // 29-module QR needs 74 > 68 and drops to 1px.
        while (module > 1 && ((size + 2 * QuietModules) * module > bounds.Width - 2
                              || (size + QuietModules) * module > bounds.Height - reserve)) { module--; }
        var qrPx = size * module;
        var originX = Math.Floor((bounds.Width - qrPx) / 2);
        // Only the top quiet zone is reserved; the image is centred horizontally, rounded down to
        // a whole pixel.
        var originY = QuietModules * module;

        if (Copied)
        {
            // The check mark scales with the QR area it replaces, with its stroke never thinner
            // than 2px.
            var pen = new Pen(new SolidColorBrush(GalsaTra.App.Theme.Tokens.Primary), Math.Max(2, qrPx / 12.0)) { LineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
            ctx.DrawLine(pen, new Point(originX + qrPx * 0.22, originY + qrPx * 0.52), new Point(originX + qrPx * 0.42, originY + qrPx * 0.72));
            ctx.DrawLine(pen, new Point(originX + qrPx * 0.42, originY + qrPx * 0.72), new Point(originX + qrPx * 0.78, originY + qrPx * 0.30));
        }
        else if (qr is not null)
        {
            var dark = new SolidColorBrush(GalsaTra.App.Theme.Tokens.Heading);
            // Aliased edges keep neighbouring module squares sharp, without blended seams between
            // them.
            using var pixelated = ctx.PushRenderOptions(new RenderOptions { EdgeMode = EdgeMode.Aliased });
            for (var r = 0; r < size; r++)
            {
                for (var c = 0; c < size; c++)
                {
                    if (qr.Dark(r, c)) { ctx.FillRectangle(dark, new Rect(originX + c * module, originY + r * module, module, module)); }
                }
            }
        }

        // Centered 11px code line beneath the QR, primary colour when hot.
        var idText = IdText(new SolidColorBrush(Hot ? GalsaTra.App.Theme.Tokens.Primary : GalsaTra.App.Theme.Tokens.Text));
        // Placed one quiet zone below the QR image, raised by 2px, which matches the Quiet - 2
        // used in MeasureOverride.
        var idY = originY + qrPx + QuietModules * module - 2;
        ctx.DrawText(idText, new Point((bounds.Width - idText.Width) / 2, idY));
    }
}
