/*
 * Binds one area name and the service hub to a page table, so every page passed to Add is checked
 * against that area.
 */
using GalsaTra.App.Services;

namespace GalsaTra.App.Shell;

/// <summary>Registrazione delle pagine di un'area: area + hub + tabella.</summary>
public sealed class AreaRegistration
{
    private readonly PageTable _table;
    internal AreaRegistration(string area, IServiceHub hub, PageTable table) { Area = area; Hub = hub; _table = table; }
    public string Area { get; }
    public IServiceHub Hub { get; }
    /// <summary>Registra una pagina in quest'area.</summary>
    public void Add(IPage page) => _table.Add(Area, page);
}
