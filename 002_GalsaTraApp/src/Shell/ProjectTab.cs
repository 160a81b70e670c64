/*
 * Immutable label and area pair that Navigator matches against pages and back entries.
 */
namespace GalsaTra.App.Shell;

/// <summary>Scheda di progetto: etichetta e area della pagina.</summary>
public sealed class ProjectTab
{
    public ProjectTab(string label, string area) { Label = label; Area = area; }
    public string Label { get; }
    public string Area { get; }
}
