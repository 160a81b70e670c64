/*
 * Holds the shared layout constants, font families, and the text, brush and clipboard helpers the
 * Manifest area builds with. Text helpers turn null into "" and pin the family, so callers pass
 * only size, colour and weight. Measurement goes through the same `FormattedText` path the text
 * builders mirror. `Gutter` maps an available width to one of three left gutters. `CopyAsync`
 * finds the clipboard through whichever visual it is given.
 */
using System;
using Avalonia;
using Avalonia.Media;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.Platform;
using Avalonia.Automation;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Tokens = GalsaTra.App.Theme.Tokens;
using GalsaTra.App.Theme;
using GalsaTra.App.Controls;

namespace GalsaTra.App.Areas.Manifest
{
    // These values describe one baseline: the Windows client's own window (§1.1 — resizable above
    // 800×600, minimum 640×400; no maximum), which is the small end and where the left gutter is at
    // its narrowest 30px (regle §5). The window is resizable up to the monitor, so a wide screen
    // keeps a real column of ~1000px and a fourth card column rather than only a wider fourth gutter.
    internal static class Mx
    {
        public const double ReadW = 800;    // reading width: README body, changelog entries (§3)
        public const double TopGap = 28;    // under the mint bar (body padding 28–40, §1.1)
        public const double TitleToSub = 8;  // .title margin-bottom (§2.1)
        public const double HeaderToContent = 36;  // .page-header margin-bottom
        public const double HeaderGap = 24;  // .page-header gap between text and actions (§2.1)
        public const double ToolGap = 16;    // .standard-toolbar gap (§2.2)
        public const double MediumW = 880;     // example sidebar at or beyond this stops drawing its full-height divider
        public const double BpS = 640;      // gutter steps at 30px; below this, 15px (§5 regle 3)

        public static string LastCopied;

        /// <summary>
        /// Each family list ends in `$Default`, so the platform's default font is used when none of
        /// the named ones exist.
        /// </summary>
        public static readonly FontFamily Family = new("Segoe UI, Helvetica Neue, $Default");
        public static readonly FontFamily Mono = new("Consolas, Menlo, Courier New, $Default");

        /// <summary>
        /// Each call builds a new brush, and callers assign it straight to one control.
        /// </summary>
        public static IBrush B(Color c) => new SolidColorBrush(c);

        /// <summary>The family proper at the given weight, normal style and stretch.</summary>
        public static Typeface Face(FontWeight w) => new(Family, weight: w);

        /// <summary>
        /// Null text becomes "". Invariant culture and left-to-right flow keep measurement
        /// independent of the user's locale.
        /// </summary>
        public static FormattedText Ft(string text, double size, FontWeight w, Color c, FontFamily fam = null) =>
            new(text ?? "", System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface(fam ?? Family, weight: w), size, B(c));

        /// <summary>
        /// Widths round up to whole pixels, so a measured slot never clips the last glyph. The
        /// colour plays no part in the width.
        /// </summary>
        public static double TextWidth(string text, double size, FontWeight w = FontWeight.Normal) =>
            Math.Ceiling(Ft(text, size, w, Colors.Black).Width);

        public static TextBlock Text(string text, double size, Color c, FontWeight w = FontWeight.Normal, int maxLines = 0, bool wrap = true, bool trim = false, bool clip = false)
        {
            var t = new TextBlock
            {
                Text = (text ?? "").Replace("\r", ""),  // FormattedText is single-line; a stray CR is a blank row
                FontSize = size,
                Foreground = B(c),
                FontWeight = w,
                FontFamily = Family,
                TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            };
            // A positive `maxLines` caps the block and ends overflow with an ellipsis. Zero leaves
            // the line count unbounded.
            if (maxLines > 0 || trim || clip) { if (maxLines > 0) t.MaxLines = maxLines; t.TextTrimming = TextTrimming.CharacterEllipsis; }
            return t;
        }

        /// <summary>.card-list-head caption: uppercase 13px muted Medium (style.css:1208-1213).</summary>
        public static TextBlock Caption(string text) =>
            Text((text ?? "").ToUpperInvariant(), 13, Tokens.Muted, Tokens.MediumWeight, wrap: false);

        /// <summary>
        /// Leading and trailing whitespace is trimmed so a selection never starts or ends on blank
        /// space.
        /// </summary>
        public static SelectableTextBlock Selectable(string text, double size, Color c, FontWeight w = FontWeight.Normal) =>
            new()
            {
                Text = (text ?? "").Trim(),
                FontSize = size,
                Foreground = B(c),
                FontWeight = w,
                FontFamily = Family,
                TextWrapping = TextWrapping.Wrap,
                SelectionBrush = B(Tokens.AlertPrimaryBg),
            };

        /// <summary>Left gutter for the mint bar and the page body. State governs the call (regle 3); the same value serves every page that stacks a header over a body.</summary>
        public static double Gutter(double available) => available < BpS ? 15 : available < 960 ? 30 : 40;

        /// <summary>
        /// Copy without a window reference at the call site: the clipboard belongs to the top level,
        /// which only the surface that was clicked can name.
        /// </summary>
        public static async System.Threading.Tasks.Task<bool> CopyAsync(Visual v, string text)
        {
            try
            {
                // A visual not yet attached to a window has no top level, so the copy reports
                // false instead of failing.
                var cb = TopLevel.GetTopLevel(v)?.Clipboard;
                if (cb is null) return false;
                // Null text is copied as "". Any exception, including one thrown by the clipboard,
                // also yields false.
                await cb.SetTextAsync(text ?? "");
                return true;
            }
            catch { return false; }
        }
    }
}
