/*
 * Holds the agent-memory state the Context screen shows for one project at a time: the last
 * listing, entry text read on demand, server search hits, a selection for bulk corrections and the
 * status of corrections. Each network call goes through IAgentMemoryService, and its task is kept
 * in a property (Loaded, LastText, LastSearch, LastCorrection, LastBulk) that callers can await.
 * The counters _gen and _searchGen let a newer reload or search throw away an older answer, and a
 * project check throws away answers that arrive after the project changed. State changes are
 * announced through Changed, status messages through Reported and finished text reads through
 * TextArrived.
 */
using System;
using System.Linq;

namespace GalsaTra.App.Areas.Manifest;

// The project's agent memory. CoreSeam decodes the list and the correction
// result and owns the platform reads and the API paths; this class holds
// what the screen shows: the last list and the correction in progress.
internal sealed class ContextMemory
{
    private readonly IAgentMemoryService _svc;
    /// <summary>
    /// This is compared with the project each call captured before it awaited, so an answer for a
    /// project no longer shown is dropped.
    /// </summary>
    private string _project;
    /// <summary>
    /// Reload and Reset raise this counter, and a listing is applied only if the counter has not
    /// moved while it was awaited.
    /// </summary>
    private int _gen;
    /// <summary>
    /// SearchCore and ForgetSearch raise this counter, which cancels the effect of any search still
    /// in flight.
    /// </summary>
    private int _searchGen;
    /// <summary>
    /// These are the names the last answered server search matched. It is null while no search has
    /// been answered or after the last one failed.
    /// </summary>
    private System.Collections.Generic.HashSet<string> _hits;
    /// <summary>
    /// This is the WithHidden value that produced the current List. Reload restores it when a
    /// passing failure keeps the old list.
    /// </summary>
    private bool _listHidden;

    public AgentMemoryList List { get; private set; }
    public string StatusText { get; private set; } = "";
    public bool StatusIsError { get; private set; }
    public bool Loading { get; private set; }
    public bool WithHidden { get; private set; }
    // A listing that could not be read for a passing reason leaves the
    // previous list in place: the screen keeps what it was showing instead of
    // replacing it with nothing, and this says why it is stale.
    public string StaleError { get; private set; } = "";
    /// <summary>
    /// This is true while nothing is loaded; after a listing arrives, the server's CanCorrect flag
    /// decides.
    /// </summary>
    public bool CanCorrect => List == null || List.CanCorrect;

    // The selection runs across searches and filters, keyed by the entry's
    // name (the key the server uses for corrections). Bulk corrections act
    // on it (plan-83).
    private readonly System.Collections.Generic.HashSet<string> _selected =
        new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
    public System.Collections.Generic.IReadOnlyCollection<string> Selected => _selected;
    public bool BulkBusy { get; private set; }

    // The entry whose text is being read right now.
    private readonly System.Collections.Generic.HashSet<string> _reading =
        new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
    /// <summary>
    /// A null name is looked up as an empty string and is never found.
    /// </summary>
    public bool IsReading(string name) => _reading.Contains(name ?? "");

    /// <summary>
    /// This is raised after a text read stores either the content or an error in the entry. It is
    /// not raised when the answer is dropped.
    /// </summary>
    public event Action<AgentMemoryEntry> TextArrived;

    // plan-84: what the open entry returned. Page axes awaits the task
    // instead of racing a fixed delay against the network.
    public System.Threading.Tasks.Task LastText { get; private set; } = System.Threading.Tasks.Task.CompletedTask;

    /// <summary>
    /// LastBulk, LastCorrection and Loaded each hold the task of the latest call of their kind, and
    /// a new call replaces the task.
    /// </summary>
    public System.Threading.Tasks.Task LastBulk { get; private set; } = System.Threading.Tasks.Task.CompletedTask;
    public System.Threading.Tasks.Task LastCorrection { get; private set; } = System.Threading.Tasks.Task.CompletedTask;

    /// <summary>
    /// Start, SetProject, Reset and ToggleHidden set this. A reload that follows a correction does
    /// not, and is awaited through LastCorrection or LastBulk instead.
    /// </summary>
    public System.Threading.Tasks.Task Loaded { get; private set; } = System.Threading.Tasks.Task.CompletedTask;

    public ContextMemory(IAgentMemoryService svc, string project)
    {
        _svc = svc;
        _project = project ?? "";
    }

    /// <summary>
    /// When there is no usable listing this returns a new empty list, so the Entries.Contains
    /// checks fail for entries from a list that was replaced.
    /// </summary>
    public System.Collections.Generic.List<AgentMemoryEntry> Entries =>
        List != null && List.Ok ? List.Entries : new System.Collections.Generic.List<AgentMemoryEntry>();

    /// <summary>
    /// Setting the same project again does nothing. A new project clears the selection, the
    /// listing, the messages and the search before it reloads.
    /// </summary>
    public void SetProject(string project)
    {
        var p = project ?? "";
        if (p == _project) return;
        _project = p;
        _selected.Clear();
        List = null;
        StaleError = "";
        StatusText = "";
        ForgetSearch();
        // Loaded means the new project's data loaded; awaiting it waits for
        // this reload, not only the first one.
        Loaded = Reload();
    }

    public void Start()
    {
        // This is a no-op when a list is already loaded or a load is running, so calling it more
        // than once is harmless.
        if (List == null && !Loading) Loaded = Reload();
    }

    public void Reset()
    {
        // Raising the counter here drops the answer of a reload already in flight before the fresh
        // one starts.
        _gen++;
        ForgetSearch();
        _selected.Clear();
        List = null;
        StaleError = "";
        StatusText = "";
        Loading = false;
        BulkBusy = false;
        Loaded = Reload();
    }

    public async System.Threading.Tasks.Task Reload()
    {
        // The generation and project are captured before the await so the answer can be checked
        // against them afterwards.
        var gen = ++_gen;
        var project = _project;
        Loading = true;
        // Fire runs before the request so the screen can show the Loading state.
        Fire();
        AgentMemoryList result;
        try { result = await _svc.ListAsync(project, WithHidden); }
        catch (Exception ex) { result = new AgentMemoryList { Error = ex.Message }; }
        // A superseded answer is dropped without touching Loading, because the newer reload now
        // owns it.
        if (gen != _gen || project != _project) return;
        // A null result is treated as a passing connection failure.
        result = result ?? new AgentMemoryList
        {
            Error = "GalsaTra could not reach the server. Check the connection and try again.",
            Transient = true,
        };
        Loading = false;
        // A passing failure while a good list is shown keeps that list and only sets StaleError.
        // WithHidden goes back to _listHidden, so a hidden-entries toggle that failed to load
        // snaps back to what is shown.
        if (!result.Ok && result.Transient && List != null && List.Ok)
        {
            StaleError = result.Error;
            WithHidden = _listHidden;
            Fire();
            return;
        }
        // Any other result replaces the list, including a lasting error, after which Entries is
        // empty.
        List = result;
        StaleError = "";
        _listHidden = WithHidden;
        // Selected names that the new listing no longer contains are dropped from the selection.
        _selected.IntersectWith(Entries.Select(x => x.Name));
        // Search hits belonged to the old listing, so they are cleared and a new search can be
        // asked.
        ForgetSearch();
        Fire();
    }

    // Reads the entry's full text: a light list leaves it behind. `again` is
    // the person asking once more after a failed read; the screen resets its
    // own error before asking, so a slow answer can never cover its reply.
    public void ReadText(AgentMemoryEntry e, bool again = false)
    {
        // The read is skipped when the text is already there, a read for that name is running, an
        // earlier read failed and this is not a retry, or the entry is not in the current list.
        if (e == null || !e.TextMissing || _reading.Contains(e.Name)
            || (e.TextError.Length > 0 && !again) || !Entries.Contains(e)) return;
        LastText = ReadTextCore(e);
    }

    private async System.Threading.Tasks.Task ReadTextCore(AgentMemoryEntry e)
    {
        var project = _project;
        // The old error is cleared and the name is marked as reading before the await, so the
        // screen shows the read in progress.
        e.TextError = "";
        _reading.Add(e.Name);
        AgentMemoryText result;
        try { result = await _svc.TextAsync(project, e.Name, WithHidden); }
        catch (Exception ex) { result = new AgentMemoryText { Error = ex.Message }; }
        // The reading mark is removed before the drop check, so IsReading turns false even when
        // the answer is thrown away.
        _reading.Remove(e.Name);
        // If the project changed, nothing is written or announced. If only the entry left the
        // list, Fire lets the screen clear its reading state.
        if (project != _project || !Entries.Contains(e))
        {
            if (project == _project) Fire();
            return;
        }
        if (result != null && result.Ok)
        {
            e.Content = result.Content ?? "";
            e.TextMissing = false;
        }
        else
        {
            // A failed read with no message falls back to the connection-failure text.
            e.TextError = result != null && result.Error.Length > 0
                ? result.Error
                : "GalsaTra could not reach the server. Check the connection and try again.";
        }
        TextArrived?.Invoke(e);
    }

    // plan-102: the list is fetched without the text (light=1), so a search is
    // a server question.
    public string SearchAsked { get; private set; } = "";
    public bool SearchBusy { get; private set; }
    public string SearchError { get; private set; } = "";
    public System.Threading.Tasks.Task LastSearch { get; private set; } = System.Threading.Tasks.Task.CompletedTask;

    /// <summary>
    /// A server search is needed only for a light listing and a non-blank query that differs from
    /// the last one asked. For example, after asking "tabs", typing "tabs " trims to the same query
    /// and asks nothing.
    /// </summary>
    public bool NeedsSearch(string q) =>
        List != null && List.Ok && List.Light && (q ?? "").Trim().Length > 0
        && (q ?? "").Trim() != SearchAsked;

    /// <summary>
    /// This stays true while the query still needs asking or its answer is still awaited.
    /// </summary>
    public bool SearchPending(string q) =>
        NeedsSearch(q) || (SearchBusy && (q ?? "").Trim() == SearchAsked);

    // Non-null only while the visible text is the one the server matched, so
    // a typed but unanswered query never dims the list as if it had results.
    public System.Collections.Generic.HashSet<string> HitsFor(string q) =>
        SearchAsked.Length > 0 && (q ?? "").Trim() == SearchAsked ? _hits : null;

    private void ForgetSearch()
    {
        // Raising the counter makes a running SearchCore discard its answer when the answer
        // arrives.
        _searchGen++;
        SearchAsked = "";
        _hits = null;
        SearchBusy = false;
        SearchError = "";
    }

    public System.Threading.Tasks.Task Search(string q) =>
        LastSearch = SearchCore((q ?? "").Trim());

    private async System.Threading.Tasks.Task SearchCore(string q)
    {
        // A blank query clears the hits and the error and returns without sending a request.
        var gen = ++_searchGen;
        SearchAsked = q;
        _hits = null;
        SearchError = "";
        SearchBusy = q.Length > 0;
        if (q.Length == 0) return;   // no network required for a blank query
        AgentMemoryList result;
        try { result = await _svc.SearchAsync(_project, q, WithHidden); }
        catch (Exception ex) { result = new AgentMemoryList { Error = ex.Message }; }
        // An answer from a search that was superseded is dropped.
        if (gen != _searchGen) return;
        SearchBusy = false;
        // Hits are stored by Name with ordinal comparison, the same key Filter checks through
        // Entry.Memory.Name.
        if (result != null && result.Ok)
            _hits = new System.Collections.Generic.HashSet<string>(
                result.Entries.Select(x => x.Name), System.StringComparer.Ordinal);
        else
            SearchError = result != null ? result.Error
                : "GalsaTra could not reach the server. Check the connection and try again.";
        Fire();
    }

    /// <summary>
    /// If the reload fails for a passing reason while a list is shown, Reload sets WithHidden back.
    /// </summary>
    public System.Threading.Tasks.Task ToggleHidden()
    {
        WithHidden = !WithHidden;
        return Loaded = Reload();
    }

    private void Fire() { Changed?.Invoke(); }
    public event Action Changed;
    public event Action<string, bool> Reported;

    /// <summary>
    /// The text is stored before Reported is raised, so handlers can also read StatusText and
    /// StatusIsError.
    /// </summary>
    private void Report(string text, bool error)
    {
        StatusText = text ?? "";
        StatusIsError = error;
        Reported?.Invoke(StatusText, error);
    }

    // Correcting an agent's entry rewrites the same key on every platform: the
    // client never writes the files itself, and the next write back keeps the
    // correction as the account's one note.
    public System.Threading.Tasks.Task Correct(AgentMemoryEntry e, string action, string content = null) =>
        LastCorrection = CorrectCore(e, action, content);

    /// <summary>
    /// A null error from the service means success. An exception counts as a failure with its
    /// message. The success text depends on the action: "hide", "restore", and any other action
    /// read as a rewrite of the text.
    /// </summary>
    private async System.Threading.Tasks.Task CorrectCore(AgentMemoryEntry e, string action, string content)
    {
        if (e == null) return;
        string error;
        try { error = await _svc.CorrectAsync(_project, e.Name, action, content); }
        catch (Exception ex) { error = ex.Message; }

        Report(error ?? (action == "hide"
            ? "Hidden: the agents no longer receive it. Show hidden entries to restore it."
            : action == "restore"
                ? "Restored as the agent wrote it."
                : "Saved: your text replaces the agent's for every agent of this project."),
            error != null);
        // Only a success reloads, so the list shows the correction; a failure just announces the
        // error.
        if (error == null) await Reload();
        else Fire();
    }

    public bool IsSelected(string name) => _selected.Contains(name ?? "");

    /// <summary>
    /// A null or empty name is ignored.
    /// </summary>
    public void SetSelected(string name, bool on)
    {
        if (string.IsNullOrEmpty(name)) return;
        if (on) _selected.Add(name);
        else _selected.Remove(name);
    }

    /// <summary>
    /// This replaces the whole selection with the given names.
    /// </summary>
    public void SelectOnly(System.Collections.Generic.IEnumerable<string> names)
    {
        _selected.Clear();
        foreach (var n in names) _selected.Add(n);
    }

    public void ClearSelection() => _selected.Clear();

    /// <summary>
    /// Hiding takes the selected entries that are visible, and any other action takes the selected
    /// hidden ones. An entry already in the wanted state is never sent.
    /// </summary>
    public System.Collections.Generic.List<AgentMemoryEntry> SelectedFor(string action)
    {
        return Entries.Where(x => _selected.Contains(x.Name)
            && (action == "hide" ? !x.Hidden : x.Hidden)).ToList();
    }

    public System.Threading.Tasks.Task HideSelected() => LastBulk = CorrectMany("hide");
    public System.Threading.Tasks.Task RestoreSelected() => LastBulk = CorrectMany("restore");

    /// <summary>
    /// Only one bulk correction runs at a time, and one with nothing applicable sends no request
    /// and reports nothing. A failure keeps the selection so it can be tried again; a success
    /// clears it and reloads.
    /// </summary>
    private async System.Threading.Tasks.Task CorrectMany(string action)
    {
        if (BulkBusy) return;
        var names = SelectedFor(action).Select(x => x.Name).ToList();
        if (names.Count == 0) return;
        BulkBusy = true;
        Fire();
        AgentMemoryBulkResult result;
        try { result = await _svc.CorrectManyAsync(_project, names, action); }
        catch (Exception ex) { result = new AgentMemoryBulkResult { Error = ex.Message }; }
        BulkBusy = false;
        if (!result.Ok) { Report(result.Error, true); Fire(); return; }
        Report(BulkStatus(action, result), false);
        _selected.Clear();
        await Reload();
    }

    // What a finished bulk correction reports, hidden agents included:
    // hiding an agent's memory stops every agent of the account from
    // receiving it, so restoring is always one check away.
    internal static string BulkStatus(string action, AgentMemoryBulkResult r)
    {
        // For example, Changed 1 with "hide" gives "1 entry hidden: the agents no longer receive
        // it. Show hidden entries to restore it.", and Changed 3 with "restore" gives "3 entries
        // restored as the agents wrote them."
        var n = r.Changed == 1
            ? "1 entry"
            : r.Changed.ToString(System.Globalization.CultureInfo.InvariantCulture) + " entries";
        var text = action == "hide"
            ? n + " hidden: the agents no longer receive " + (r.Changed == 1 ? "it" : "them")
              + ". Show hidden entries to restore " + (r.Changed == 1 ? "it." : "them.")
            : n + " restored as the agents wrote " + (r.Changed == 1 ? "it." : "them.");
        // For example, NotFound 2 appends " 2 entries were no longer there."
        if (r.NotFound > 0)
            text += " " + (r.NotFound == 1
                ? "1 entry was"
                : r.NotFound.ToString(System.Globalization.CultureInfo.InvariantCulture) + " entries were")
                  + " no longer there.";
        return text;
    }
}
