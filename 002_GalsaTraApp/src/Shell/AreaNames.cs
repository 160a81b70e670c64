/*
 * Fixed product-area name constants, each value equal to its field name, plus All listing every
 * one of them in declaration order.
 */
namespace GalsaTra.App.Shell;

/// <summary>
/// Stable names for product-area markers. Keep this list tiny and coarse:
/// markers are for narrowing bring-up behavior, not for a telemetry taxonomy.
/// </summary>
public static class AreaNames
{
    public const string Auth = "Auth";
    public const string Projects = "Projects";
    public const string Workspace = "Workspace";
    public const string Manifest = "Manifest";
    public const string Account = "Account";
    public const string Syndication = "Syndication";
    public const string Timeline = "Timeline";
    public const string Updates = "Updates";

    /// <summary>
    /// Must be kept in step with the constants above, since callers enumerate areas through this
    /// array.
    /// </summary>
    public static readonly string[] All =
    {
        Auth, Projects, Workspace, Manifest,
        Account, Syndication, Timeline, Updates
    };
}
