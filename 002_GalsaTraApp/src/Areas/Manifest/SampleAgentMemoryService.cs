/*
 * Keeps agent memory entries in a list owned by the instance and answers list, single correction
 * and bulk correction calls from it, with no server involved. Each call changes entries in place
 * and returns an already completed task. A later ListAsync therefore shows the Hidden, Edited and
 * Content values that earlier corrections set. The project argument is never read.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GalsaTra.App.Areas.Manifest;

/// <summary>
/// In-memory agent memory with a few seeded entries, so the section can be exercised
/// without the server.
/// </summary>
internal sealed class SampleAgentMemoryService : IAgentMemoryService
{
    /// <summary>
    /// Seeded entries: the first sets AlsoFrom, and the last two name each other in ConflictsWith,
    /// so each mark has a sample.
    /// </summary>
    private readonly List<AgentMemoryEntry> _all = new()
    {
        new AgentMemoryEntry {
            Name = "agent.0a1b2c3d4e.feedback_ftp.md", Author = "Sam Lee", Source = "claude-code",
            UpdatedUtc = "2026-11-18T10:00:00Z", FirstLine = "Never use FTP directly: always the GalsaTra tools",
            Content = "Never use FTP directly: always the GalsaTra tools, also to read.", AlsoFrom = 1},
        new AgentMemoryEntry {
            Name = "agent.5f6a7b8c9d.deploy.md", Author = "Alex Kim", Source = "claude-code",
            UpdatedUtc = "2026-11-17T16:30:00Z", FirstLine = "Deploy on Fridays after the tests",
            Content = "Deploy on Fridays, after the full test suite.",
            ConflictsWith = new List<string> { "agent.1e2d3c4b5a.deploy.md" }},
        new AgentMemoryEntry {
            Name = "agent.1e2d3c4b5a.deploy.md", Author = "Sam Lee", Source = "codex",
            UpdatedUtc = "2026-11-16T09:00:00Z", FirstLine = "Deploy any day once staging is green",
            Content = "Deploy any day once staging is green.",
            ConflictsWith = new List<string> { "agent.5f6a7b8c9d.deploy.md" }},
    };

    /// <summary>
    /// Copied into every list that ListAsync builds, so changing it affects only later answers.
    /// </summary>
    public bool CanCorrect = true;

    public Task<AgentMemoryList> ListAsync(string project, bool withHidden)
    {
        var list = new AgentMemoryList { CanCorrect = CanCorrect };
        // Hidden entries are skipped unless withHidden is true, and the seeded order is kept.
        foreach (var entry in _all)
            if (withHidden || !entry.Hidden) list.Entries.Add(entry);
        return Task.FromResult(list);
    }

    public Task<string?> CorrectAsync(string project, string name, string action, string? content)
    {
        var entry = _all.Find(x => x.Name == name);
        // An unknown name is the only case that returns an error text; null means success.
        if (entry == null) return Task.FromResult<string?>("No agent memory entry with that name.");
        if (action == "hide")
        {
            entry.Hidden = true;
        }
        else if (action == "restore")
        {
            // Restore clears the hidden flag and both edit marks together, but leaves Content as
            // the last edit wrote it.
            entry.Hidden = false;
            entry.Edited = false;
            entry.EditedBy = "";
        }
        else if (action == "edit")
        {
            // A null content is stored as an empty string, and the edit is credited to "you".
            entry.Content = content ?? "";
            entry.Edited = true;
            entry.EditedBy = "you";
        }
        return Task.FromResult<string?>(null);
    }

    public Task<AgentMemoryBulkResult> CorrectManyAsync(string project, IList<string> names, string action)
    {
        var result = new AgentMemoryBulkResult();
        if (action != "hide" && action != "restore")
        {
            result.Error = "With several entries the action is hide or restore.";
            return Task.FromResult(result);
        }
        // The set drops repeated names so each counts once, and a null list counts as empty.
        // Example: names x, x and y, where x is visible and y is unknown, with action hide give
        // Changed 1, NotFound 1 and Unchanged 0.
        foreach (var n in new HashSet<string>(names ?? new List<string>()))
        {
            var entry = _all.Find(x => x.Name == n);
            if (entry == null) result.NotFound++;
            else if (action == "hide")
            {
                if (entry.Hidden) result.Unchanged++;
                else { entry.Hidden = true; result.Changed++; }
            }
            else if (!entry.Hidden) result.Unchanged++;
            else { entry.Hidden = false; result.Changed++; }
        }
        return Task.FromResult(result);
    }
}
