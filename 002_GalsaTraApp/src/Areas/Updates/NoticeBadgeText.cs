/*
 * Turns an unread count into badge text, a label suffix and a tray tooltip, and a DPI scale or
 * icon size into a badge size. TrayTooltip builds on Description, and every number is written with
 * the invariant culture, so the text does not change with the user's locale.
 */
using Avalonia.Media;

namespace GalsaTra.App.Areas.Updates;

/// <summary>
/// Pure badge math for the notices (no Avalonia): the count text, the label suffix, the per-DPI badge
/// size and the tray tooltip, so the screenshot tests can exercise it without a window.
/// </summary>
public static class NoticeBadgeText
{
    /// <summary>
    /// Counts above Max are drawn as "9+", so a count of 10 and a count of 500 look the same.
    /// </summary>
    public const int Max = 9;
    /// <summary>
    /// Separator between the app name and the description in the tray tooltip.
    /// </summary>
    public const string Dot = " · ";

    /// <summary>The text drawn on the badge: absent at zero, the number up to nine, then plus.</summary>
    public static string Text(int n) => n <= 0 ? "" : n > Max ? Math.Max(9, Max).ToString(System.Globalization.CultureInfo.InvariantCulture) + "+" : n.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>English suffix for the entry's label and tooltip.</summary>
    public static string Description(int n, bool capped) =>
        n <= 0 ? "" : n.ToString(System.Globalization.CultureInfo.InvariantCulture) + (capped ? "+" : "") + (n == 1 && !capped ? " unread update" : " unread updates") + " in your projects";

    /// <summary>The badge diameter for a DPI scale: 16 at 100 percent, scaling with DPI, never below 16.</summary>
    public static int SizeForDpi(int dpi)
    {
        // A DPI of zero or less is treated as 96, the 100 percent scale.
        if (dpi <= 0) dpi = 96;
        // Works out to 16 * dpi / 96, rounded away from zero: 120 gives 20, 144 gives 24, and 72
        // gives 12, which the next line raises to 16.
        var size = (int)Math.Round(96.0 * 16 / 96 * dpi / 96, MidpointRounding.AwayFromZero);
        return Math.Max(16, size);
    }

    /// <summary>The badge on the tray icon: three quarters of the icon size, never below 8.</summary>
    public static int TrayBadgeSize(int size) => Math.Max(8, (int)Math.Round(size * 0.75));

    /// <summary>The tray icon's tooltip, cut to the 63 characters the tray accepts.</summary>
    public static string TrayTooltip(int n, bool capped)
    {
        var description = Description(n, capped);
        // At zero the tooltip is just the app name, with no separator.
        var text = description.Length == 0 ? "GalsaTra" : "GalsaTra" + Dot + description;
        // Cuts by characters, not words, so a long description can end mid-word.
        return text.Length > 63 ? text.Substring(0, 63) : text;
    }
}
