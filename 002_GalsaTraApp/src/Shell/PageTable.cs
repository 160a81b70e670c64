/*
 * Holds registered pages grouped by area in registration order, and answers lookups by area and
 * title. Add validates each page and records problems as text in Errors instead of throwing;
 * rejected pages are never stored. Titles are unique across all areas, compared trimmed and
 * ignoring case, and each page type may be registered only once.
 */
using Avalonia.Controls;

namespace GalsaTra.App.Shell;

/// <summary>Tabella delle pagine: chiave area/titolo, ricerca per area nell'ordine di
/// registrazione, un solo titolo per tutta la tabella e un solo registro per tipo.</summary>
public sealed class PageTable
{
    private readonly Dictionary<string, List<IPage>> _byArea = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps each trimmed title to its area, ignoring case, so "Report" in Account blocks " report "
    /// in any area.
    /// </summary>
    private readonly Dictionary<string, string> _titles = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps each page type to its area/title key, which is reused in the duplicate-type message.
    /// </summary>
    private readonly Dictionary<Type, string> _types = new();
    private readonly List<string> _errors = new();

    /// <summary>Errori di registrazione. Il codice chiamatore decide cosa farne, la tabella non tocca la UI.</summary>
    public IReadOnlyList<string> Errors => _errors;

    internal void AddError(string e) => _errors.Add(e);

    // ---- Registrazione ----

    /// <summary>Registra una pagina per l'area. Pagina null, area diversa da quella dichiarata,
    /// titolo vuoto, titolo o tipo duplicato finiscono negli errori e la pagina resta fuori.</summary>
    internal void Add(string registeringArea, IPage page)
    {
        if (page is null) { _errors.Add($"Area {registeringArea}: null page"); return; }
        // For example, Add("Projects", page) where the page declares Area "Account" is rejected.
        if (!string.Equals(page.Area, registeringArea, StringComparison.Ordinal))
        {
            _errors.Add($"Area {registeringArea} registered {page.GetType().FullName} that declares Area '{page.Area}'"); return;
        }
        if (string.IsNullOrWhiteSpace(page.Title))
        {
            _errors.Add($"Area {registeringArea}: {page.GetType().FullName} has an empty Title"); return;
        }
        string key = Key(page.Area, page.Title);
        string bareTitle = page.Title.Trim();
        if (_titles.TryGetValue(bareTitle, out var oldArea))
        {
            _errors.Add(oldArea == page.Area
                ? $"Duplicate page '{bareTitle}' in area {page.Area} ({page.GetType().FullName})"
                : $"Duplicate page '{bareTitle}' in areas {oldArea} and {page.Area} ({page.GetType().FullName})");
            return;
        }
        // Checked after the title, so a page that fails both checks reports only the duplicate
        // title.
        if (_types.TryGetValue(page.GetType(), out var types)) { _errors.Add($"Page type {page.GetType().FullName} registered twice ({types} and {key})"); return; }
        _titles[bareTitle] = page.Area;
        _types[page.GetType()] = key;
        if (!_byArea.TryGetValue(page.Area, out var list)) _byArea[page.Area] = list = new();
        list.Add(page);
    }

    /// <summary>
    /// Area "Account" with title " Report " gives key "Account/Report".
    /// </summary>
    private static string Key(string area, string title) => $"{area}/{title.Trim()}";

    // ---- Ricerca ----

    /// <summary>Pagine dell'area nell'ordine di registrazione.</summary>
    public IReadOnlyList<IPage> PagesOf(string? area)
        => area is not null && _byArea.TryGetValue(area, out var list) ? list : Array.Empty<IPage>();

    /// <summary>Area senza pagine = non portata.</summary>
    public bool IsPorted(string area) => PagesOf(area).Count > 0;

    /// <summary>Title null = prima pagina dell'area.</summary>
    public IPage? Find(string area, string? title)
    {
        var pages = PagesOf(area);
        if (pages.Count == 0) return null;
        // A null title returns the first registered page; an empty title matches nothing, because
        // stored titles are never blank.
        if (title is null) return pages[0];
        // Both sides are trimmed and compared ignoring case.
        foreach (var p in pages)
            if (string.Equals(p.Title.Trim(), title.Trim(), StringComparison.OrdinalIgnoreCase)) return p;
        return null;
    }

    /// <summary>Tutte le pagine iscritte, in ordine di area poi di registrazione.</summary>
    public IEnumerable<IPage> All
    {
        // Only areas listed in AreaNames.All are walked, so pages of any other area never appear
        // here.
        get { foreach (var area in AreaNames.All) foreach (var p in PagesOf(area)) yield return p; }
    }
}
