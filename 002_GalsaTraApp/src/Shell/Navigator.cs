/*
 * Keeps the current area, title and parameter, plus a back stack, and hands each built page to
 * Host. Open and Back first ask Allows, which consults SignInGate; a refusal bumps Refused, raises
 * OpenRefused and changes nothing else. Show resolves the page in the attached PageTable, and
 * BuildCurrent builds it through the project-tab gate, then the page itself, then a placeholder,
 * turning any exception into an error page. While Parked, state and Navigated still update but
 * nothing is built until Reshow. Without Attach every page resolves to a placeholder.
 */
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using GalsaTra.App.Services;

namespace GalsaTra.App.Shell;

/// <summary>Navigazione: area corrente + pila indietro + un evento. Host riceve la pagina da
/// mostrare; le pagine si costruiscono solo al mostrare e, se mancano o falliscono, diventano
/// un segnaposto. Le schede di progetto passano prima dal gate dei progetti.</summary>
internal sealed class Navigator : INavigator
{
    private readonly IServiceHub _hub;
    private PageTable? _pages;

    internal Navigator(IServiceHub hub) { _hub = hub; }
    /// <summary>Collega la tabella delle pagine.</summary>
    internal void Attach(PageTable pages) { _pages = pages; }
    /// <summary>
    /// Receives every built control; if it is null, pages are still built and counted but not
    /// shown.
    /// </summary>
    internal Action<Control>? Host;
    /// <summary>
    /// Counts every BuildCurrent call, including placeholders and error pages.
    /// </summary>
    internal int Builds { get; private set; }
    /// <summary>Finché è parcheggiato non costruisce nulla: Reshow() riprende la pagina corrente.</summary>
    internal bool Parked;

    public string? CurrentArea { get; private set; }
    public string? CurrentTitle { get; private set; }
    /// <summary>Argomento della voce aperta (null se non ce n'è).</summary>
    public object? CurrentParameter { get; private set; }
    public event Action<string, string?>? Navigated;

    /// <summary>Gate della sessione impostato dalla shell.</summary>
    internal Func<bool>? SignInGate;

    /// <summary>Bloccato quando il gate risponde false o lancia; senza gate mai.</summary>
    internal bool Locked
    {
        get
        {
            var gate = SignInGate;
            if (gate is null) return false;
            // A gate that throws counts as locked.
            try { return !gate(); }
            catch { return true; }
        }
    }

    /// <summary>Quante aperture sono state negate.</summary>
    internal int Refused { get; private set; }
    /// <summary>Una voce negata.</summary>
    internal event Action? OpenRefused;

    private static bool IsAuth(string? area) => string.Equals(area, "Auth", StringComparison.Ordinal);

    /// <summary>Auth è sempre ammessa, le altre aree solo se la sessione non è bloccata.</summary>
    private bool Allows(string area) => IsAuth(area) || !Locked;
    private void Refuse()
    {
        Refused++;
        OpenRefused?.Invoke();
    }

    /// <summary>Si entra o si esce dalla sessione attraverso la navigazione: la pila indietro
    /// non deve riportare dall'altra parte.</summary>
    private bool CrossesSignIn(string area)
    {
        if (SignInGate is null) return false;
        // History is cleared when going into Auth while locked, or when leaving Auth for any area.
        // For example, Projects → Auth while locked empties the stack, and Auth → Projects after
        // sign-in empties it again.
        return IsAuth(area) ? Locked : IsAuth(CurrentArea);
    }

    /// <summary>Apre area + titolo della voce; la pagina corrente finisce nella pila indietro.</summary>
    public void Open(string area, string? title = null, object? parameter = null)
    {
        if (!Allows(area)) { Refuse(); return; }
        // Otherwise the current entry is pushed, except on the first Open, when there is none.
        if (CrossesSignIn(area)) _history.Clear();
        else if (CurrentArea is not null) _history.Push(new Entry { Area = CurrentArea, Title = CurrentTitle, Parameter = CurrentParameter });
        Show(area, title, parameter);
    }

    /// <summary>Toglie dalla pila le voci delle schede di un progetto e restituisce quante.</summary>
    public int ForgetProject(string project)
    {
        if (string.IsNullOrEmpty(project) || _history.Count == 0) return 0;
        // Stack.ToArray returns the top first, so walking it from the end and pushing the kept
        // entries back restores their original order.
        var all = _history.ToArray(); var keep = new List<Entry>(all.Length); int dropped = 0;
        for (int i = all.Length - 1; i >= 0; i--)
        {
            if (IsPageOf(all[i], project)) dropped++; else keep.Add(all[i]);
        }
        if (dropped == 0) return 0;
        _history.Clear();
        foreach (var e in keep) _history.Push(e);
        return dropped;
    }

    private static bool IsPageOf(Entry e, string project)
    {
        // The project name matches ignoring case, while area and title must equal a tab's exactly.
        if (e.Parameter is not string p || !string.Equals(p, project, StringComparison.OrdinalIgnoreCase)) return false;
        foreach (ProjectTab t in ProjectPages.Tabs)
            if (t.Area == e.Area && t.Label == e.Title) return true;
        return false;
    }

    public bool Back()
    {
        if (_history.Count == 0) return false;
        // Peeks first so a refused entry stays on the stack for a later attempt.
        if (!Allows(_history.Peek().Area)) { Refuse(); return false; }
        var e = _history.Pop();
        Show(e.Area, e.Title, e.Parameter);
        return true;
    }

    private struct Entry { public string Area; public string? Title; public object? Parameter; }
    private readonly Stack<Entry> _history = new();

    private void Show(string area, string? title, object? parameter)
    {
        var page = _pages is null ? null : _pages.Find(area, title);
        CurrentArea = area;
        // The title falls back to the requested title, then to the area; for example,
        // Open("Account") with no registered pages yields title "Account".
        CurrentTitle = page is null ? title ?? area : page.Title;
        CurrentParameter = parameter;
        // Kept so a placeholder receives the requested title, null included, rather than the
        // fallback stored in CurrentTitle.
        _askedTitle = title;
        if (!Parked) Host?.Invoke(BuildCurrent(page));
        Navigated?.Invoke(CurrentArea!, CurrentTitle);
    }
    private string? _askedTitle;
    /// <summary>Costruzione lazy: solo al mostrare. Pagina assente → segnaposto, errore → pagina d'errore.</summary>
    private Control BuildCurrent(IPage? page)
    {
        Builds++;
        if (page is null) return PlaceholderPage.Create(CurrentArea!, _askedTitle);
        // Tries the gate-built tab first, then page.Build, then a placeholder if both return null;
        // an exception from any step becomes an error page.
        try { return ThroughGate(page, CurrentParameter) ?? page.Build(_hub) ?? PlaceholderPage.Create(CurrentArea!, page.Title); }
        catch (Exception ex) { return PlaceholderPage.Error(CurrentArea!, page.Title, ex); }
    }

    /// <summary>Esce dal parcheggio e ricostruisce la pagina corrente; se ora non è ammessa apre Auth.</summary>
    internal bool Reshow()
    {
        Parked = false;
        if (CurrentArea is null) return false;
        // Goes through Open, so a locked session also clears history on the way to Auth.
        if (!Allows(CurrentArea)) { Open("Auth", null, null); return true; }
        // Looks up the page by the resolved CurrentTitle, not the originally requested one.
        var page = _pages is null ? null : _pages.Find(CurrentArea, CurrentTitle);
        Host?.Invoke(BuildCurrent(page));
        Navigated?.Invoke(CurrentArea, CurrentTitle);
        return true;
    }

    /// <summary>Le pagine passano dal gate dei progetti, se c'è: una scheda di progetto con il
    /// nome del progetto come parametro viene costruita da lui, le altre pagine gli vengono solo annunciate.</summary>
    private Control? ThroughGate(IPage page, object? parameter)
    {
        IProjectTabGate? gate;
        // A failure to obtain the gate is treated as no gate at all.
        try { gate = _hub is null ? null : _hub.TryGet<IProjectTabGate>(); }
        catch { gate = null; }
        if (gate is null) return null;
        var tab = TabOf(page);
        if (tab is null)
        {
            // Exceptions from the notice are swallowed so the page still builds normally.
            try { gate.EnterPage(_hub, page.Area, page.Title); } catch { }
            return null;
        }
        var project = parameter as string;
        // A tab without a non-empty string parameter falls through to page.Build.
        if (string.IsNullOrEmpty(project)) return null;
        return gate.EnterTab(_hub, tab, project);
    }

    internal static ProjectTab? TabOf(IPage? page)
    {
        if (page is null) return null;
        // The area is compared ordinally and the label ignoring case against the trimmed title; a
        // null title compares as empty.
        foreach (ProjectTab t in ProjectPages.Tabs)
            if (string.Equals(t.Area, page.Area, StringComparison.Ordinal) && string.Equals(t.Label, (page.Title ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                return t;
        return null;
    }
}
