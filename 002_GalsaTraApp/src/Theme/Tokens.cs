/*
 * Holds the app's shared look as named values: colors, shadows, font settings, and pixel sizes for
 * the sidebar, window, status bar, dialogs, site rows and folder-tree rows. Colors, thicknesses,
 * the weight and the shadows are static readonly fields, built once when the class is first used,
 * while the plain numbers and the font list are const. Static initializers run in textual order,
 * so an alias such as AppBg = Bg or StatusTopLine = BorderXLight has to stay below its source;
 * moved above, it would pick up a default, zeroed Color. Every FromRgb color here is fully opaque.
 */
using Avalonia;
using Avalonia.Media;

namespace GalsaTra.App.Theme;

/// <summary>
/// Design tokens: the app's colors, sizes, radii, spacing and typography in one place.
/// </summary>
public static class Tokens
{
    // ---- Colors ----------------------------------------------------------

    /// <summary>Global text.</summary>
    public static readonly Color Text = Color.FromRgb(0x32, 0x32, 0x47);
    /// <summary>Headings; selected-row text.</summary>
    public static readonly Color Heading = Color.FromRgb(0x33, 0x33, 0x33);
    /// <summary>Timestamps, hints, deselected tab text, inactive nav glyphs.</summary>
    public static readonly Color Muted = Color.FromRgb(0x8F, 0x91, 0x9E);
    /// <summary>Welcome page paragraphs (#686C7B) — distinct from Muted (#8F919E).</summary>
    public static readonly Color Lead = Color.FromRgb(0x68, 0x6C, 0x7B);

    // ---- Primary teal ----------------------------------------------------

    /// <summary>The primary teal; links, focus rings, toggle-ON, progress fill.</summary>
    public static readonly Color Primary = Color.FromRgb(0x05, 0xC8, 0x96);
    /// <summary>Primary hover fill.</summary>
    public static readonly Color PrimaryHover = Color.FromRgb(0x04, 0xAF, 0x83);
    /// <summary>Primary pressed fill.</summary>
    public static readonly Color PrimaryActive = Color.FromRgb(0x04, 0x96, 0x71);

    // ---- Dark button family ----------------------------------------------

    /// <summary>#222, the dark button family.</summary>
    public static readonly Color Secondary = Color.FromRgb(0x22, 0x22, 0x22);
    /// <summary>#151515, the dark-button hover fill.</summary>
    public static readonly Color SecondaryHover = Color.FromRgb(0x15, 0x15, 0x15);
    /// <summary>#090909, the dark-button pressed fill.</summary>
    public static readonly Color SecondaryActive = Color.FromRgb(0x09, 0x09, 0x09);

    // ---- Status colors ---------------------------------------------------

    /// <summary>Success is deliberately #403E56: healthy state reads as neutral ink.</summary>
    public static readonly Color Success = Color.FromRgb(0x40, 0x3E, 0x56);
    /// <summary>Warning yellow.</summary>
    public static readonly Color Warning = Color.FromRgb(0xFB, 0xC4, 0x18);
    /// <summary>Danger red.</summary>
    public static readonly Color Danger = Color.FromRgb(0xF0, 0x50, 0x6E);

    /// <summary>Window/page ground (#FFFFFF).</summary>
    public static readonly Color Bg = Color.FromRgb(0xFF, 0xFF, 0xFF);
    /// <summary>Muted ground (#F8F8F8).</summary>
    public static readonly Color MutedBg = Color.FromRgb(0xF8, 0xF8, 0xF8);

    /// <summary>Separator/hairline (#E5E5E5).</summary>
    public static readonly Color Border = Color.FromRgb(0xE5, 0xE5, 0xE5);
    /// <summary>Recessed field/avatar edge (#EBECEE).</summary>
    public static readonly Color BorderLight = Color.FromRgb(0xEB, 0xEC, 0xEE);
    /// <summary>Card border/fold (#F5F5F5).</summary>
    public static readonly Color BorderXLight = Color.FromRgb(0xF5, 0xF5, 0xF5);
    /// <summary>Faint mint wash (#F1FFFB).</summary>
    public static readonly Color PalePrimary = Color.FromRgb(0xF1, 0xFF, 0xFB);

    /// <summary>Check box border (#CCCCCC).</summary>
    public static readonly Color CheckBorder = Color.FromRgb(0xCC, 0xCC, 0xCC);
    /// <summary>Code-text color.</summary>
    public static readonly Color CodeText = Color.FromRgb(0x05, 0xB9, 0x8B);
    /// <summary>Tooltip fill.</summary>
    public static readonly Color TooltipBg = Color.FromRgb(0x66, 0x66, 0x66);

    // Alert backgrounds.
    public static readonly Color AlertPrimaryBg = Color.FromRgb(0xBD, 0xF0, 0xE3);
    /// <summary>
    /// Like the other FromRgb colors, these washes are opaque; a translucent wash would need
    /// FromArgb.
    /// </summary>
    public static readonly Color AlertSuccessBg = Color.FromRgb(0xD0, 0xCF, 0xD5);
    public static readonly Color AlertWarningBg = Color.FromRgb(0xFE, 0xF2, 0xCB);
    public static readonly Color AlertDangerBg = Color.FromRgb(0xFE, 0xF4, 0xF6);

    // ---- Lanes & geometry ------------------------------------------------

    /// <summary>Window/content ground — pure white.</summary>
    public static readonly Color AppBg = Bg;
    /// <summary>The nav column's wash (#F5F5F6).</summary>
    public static readonly Color SidebarBg = Color.FromRgb(0xF5, 0xF5, 0xF6);
    // Nav tile swatches.
    public static readonly Color NavTileSelFill = Color.FromRgb(0xFF, 0xFF, 0xFF);
    /// <summary>
    /// Selected and hovered nav tiles each get their own fill and border; the selected fill is the
    /// same white as Bg.
    /// </summary>
    public static readonly Color NavTileSelBorder = Color.FromRgb(0xE1, 0xE4, 0xE9);
    public static readonly Color NavTileHovFill = Color.FromRgb(0xF0, 0xF2, 0xF5);
    public static readonly Color NavTileHovBorder = Color.FromRgb(0xE4, 0xE7, 0xEC);
    public static readonly Color NavEdgeLine = Color.FromRgb(0xE5, 0xE7, 0xEB);
    /// <summary>
    /// Thickness takes left, top, right and bottom, so content gets 22 above, 16 below and no side
    /// inset.
    /// </summary>
    public static readonly Thickness ContentPadding = new Thickness(0, 22, 0, 16);
    /// <summary>Status-bar top hairline (#F5F5F5).</summary>
    public static readonly Color StatusTopLine = BorderXLight;

    // Sidebar / nav tiles.
    public const double SidebarWidth = 56;
    /// <summary>
    /// NavTileX, then NavTileSize, then NavTileX again add up to SidebarWidth (8 + 40 + 8 = 56),
    /// leaving equal room on each side; change these values together to keep that sum.
    /// </summary>
    public const double NavTileX = 8;
    public const double NavTileSize = 40;
    public const double NavTileGap = 6;
    public const double NavListTop = 14;
    public const double NavBottomOffset = 56;
    public const double NavIconSize = 22;
    public const double NavHoverGrow = 4;
    public const double NavTileRadius = 8;
    public const double NavDotSize = 8;
    public const double NavDotInset = 4;
    public const double NavDotRing = 1.5;

    // Window.
    public const double WindowClientWidth = 960;
    /// <summary>
    /// The minimums sit below the opening size (800 &lt; 960, 520 &lt; 640), so the first window
    /// already exceeds its minimum.
    /// </summary>
    public const double WindowClientHeight = 640;
    public const double WindowMinWidth = 800;
    public const double WindowMinHeight = 520;

    // Status bar.
    public const double StatusBarHeight = 28;
    /// <summary>
    /// The status dot and the gap after it are both 6, and NetDotWidth is a fixed 130 rather than
    /// derived from the text.
    /// </summary>
    public const double StatusDotSize = 6;
    public const double StatusTextX = 18;
    public const double StatusIconSize = 16;
    public const double StatusDotGap = 6;
    public const double StatusRightMargin = 16;
    public const double NetDotWidth = 130;

    /// <summary>Medium emphasis weight (w600).</summary>
    public static readonly FontWeight MediumWeight = (FontWeight)600;

    // Drop shadows.
    public static readonly BoxShadows ShadowSmall = BoxShadows.Parse("0 2 8 0 #14000000");
    /// <summary>
    /// Avalonia's shadow syntax here is x offset, y offset, blur, spread, then an #AARRGGBB color.
    /// The small and medium shadows use black at alpha 0x14 (about 8 percent) and the large one
    /// 0x1F (about 12 percent). The strings are parsed on first use of Tokens, so a malformed one
    /// throws TypeInitializationException and every later access to Tokens fails.
    /// </summary>
    public static readonly BoxShadows ShadowMedium = BoxShadows.Parse("0 5 15 0 #14000000");
    public static readonly BoxShadows ShadowLarge = BoxShadows.Parse("0 10 35 0 #1F000000");

    // ---- Typography ------------------------------------------------------

    public const double WindowFontSize = 13;

    /// <summary>The body font family list.</summary>
    public const string FontFamilyName = "Segoe UI, Helvetica Neue, $Default";

    // Type scale: 36/27/22/18/16/14.
    public const double H1 = 36, H2 = 27, H3 = 22, H4 = 18, H5 = 16, H6 = 14;
    /// <summary>
    /// The font list above is tried left to right, ending in Avalonia's $Default, the platform's
    /// default family. Base equals H5 (16), Small equals H6 (14), and Meta matches WindowFontSize
    /// and LabelPx at 13.
    /// </summary>
    public const double Base = 16, Small = 14, Meta = 13;
    public const double LeadPx = 18;       // welcome/browse lead paragraphs
    public const double TooltipPx = 12;    // tooltips
    public const double NavPx = 15;        // left-nav labels/menu buttons
    public const double ButtonPx = 14;     // buttons
    public const double LabelPx = 13;      // labels inside inputs/modals
    public const double TabPx = 14;        // tabs

    // ---- Radii -----------------------------------------------------------
    public const double RInput = 5;
    public const double RSmall = 8;
    public const double RCard = 0;     // cards are square
    public const double RPanel = 0;
    public const double RLabel = 20;   // round labels
    /// <summary>
    /// RButton at 30 is larger than both RLabel and RInput, and cards and panels stay at zero.
    /// </summary>
    public const double RButton = 30;

    // ---- Spacing scale ---------------------------------------------------
    public const double S5 = 5, S10 = 10, S15 = 15, S20 = 20, S30 = 30, S40 = 40;

    /// <summary>The input height, including comboboxes/selects.</summary>
    public const double InputH = 40;
    /// <summary>
    /// The large input and button heights match at 55, and the normal ones match at 40.
    /// </summary>
    public const double InputLargeH = 55;
    public const double ButtonH = 40;
    public const double ButtonLargeH = 55;
    public const double IconSmall = 18;     // nav icon
    public const double IconNormal = 20;

    // ---- Dialog/overlay geometry ----------------------------------------
    public const double ModalWidth = 600;
    public const double ModalNarrowWidth = 440;
    public const double ModalPadX = 30;
    public const double ModalMargin = 16;
    /// <summary>
    /// A fraction on the 0 to 1 opacity scale.
    /// </summary>
    public const double ModalVeilOpacity = 0.6;
    public const double ModalButtonMinW = 120;
    public const double ModalButtonMaxW = 240;
    /// <summary>
    /// Worked example: an 80-wide label plus 60 gives a 140-wide button.
    /// </summary>
    public const double ModalButtonTextPad = 60;    // horizontal padding added to the label width
    public const double OverlayWidth = 440;
    public const double OverlayHeight = 170;
    public const double SpinnerSize = 30;
    /// <summary>
    /// 1400 ms per full turn is about 257 degrees per second.
    /// </summary>
    public const double SpinnerPeriodMs = 1400; // one spinner rotation
    public const double ProgressHeight = 15;

    // ---- Site rows -------------------------------------------------------
    public const double SiteRowBoxPad = 8;
    /// <summary>
    /// SiteRowBox plus SiteRowBoxPad on both sides adds up to SiteRowHeight (44 + 8 + 8 = 60); keep
    /// them in step if the row pitch changes.
    /// </summary>
    public const double SiteRowBoxX = 12;
    public const double SiteRowBox = 44;
    public const double SiteRowTitleGap = 14;  // title left margin
    /// <summary>Row pitch: consecutive sites sit 60px apart.</summary>
    public const double SiteRowHeight = 60;
    /// <summary>
    /// The avatar and the icon box share 28, the same as FileRowHeight.
    /// </summary>
    public const double SiteRowAvatar = 28;
    public const double SiteRowIconBox = 28;
    public const double SiteRowCardPad = 4;

    // ---- Folder-tree rows ------------------------------------------------
    public const double FileRowHeight = 28;
    /// <summary>
    /// The chevron is 14 and the folder glyph 16, equal to FileGlyphBox.
    /// </summary>
    public const double FileChevron = 14;        // toggle glyph
    public const double FileFolder = 16;         // folder glyph
    public const double FileIconGap = 6;
    public const double FileLeftPadding = 4;     // left padding at depth 0
    public const double FileIndent = 21;
    public const double FileBoxInset = 5;
    public const double FileTextRight = 4;
    public const double FileGlyphBox = 16;
    /// <summary>
    /// A 13 ink inside the 16 glyph box leaves 3 pixels of room.
    /// </summary>
    public const double FileGlyphInk = 13;
}
