/*
 * Immutable description of one sidebar tile: its id, label, icon key, target area, optional page
 * title and whether it belongs to the bottom group.
 */
namespace GalsaTra.App.Shell;

/// <summary>Una voce della NavBar: id, etichetta, icona, area, titolo della pagina e se sta in basso.</summary>
public sealed class NavItem
{
    public NavItem(string id, string label, string icon, string area, string? pageTitle, bool bottom)
    {
        Id = id;
        Label = label;
        Icon = icon;
        Area = area;
        PageTitle = pageTitle;
        Bottom = bottom;
    }

    public string Id { get; }
    public string Label { get; }
    public string Icon { get; }
    public string Area { get; }
    public string? PageTitle { get; }
    public bool Bottom { get; }
}
