/*
 * Models one row of the mixed context list. Type holds one of the four type constants, and Rule,
 * Memory or Cloud refers to the item the row came from, with the display fields held alongside it.
 */
using System;

namespace GalsaTra.App.Areas.Manifest;

/// <summary>
/// One row of the mixed context list: a control rule, agent memory, or a cloud
/// memory/project file.
/// </summary>
internal sealed class ContextEntry
{
    public const string RuleType = "rule";
    public const string MemoryType = "memory";
    public const string CloudAgentMemoryType = "agent_memory";
    public const string CloudProjectFileType = "project_file";

    /// <summary>Stable identity of the row across reloads.</summary>
    public string Key = "";
    public string Type = "";
    public bool Hidden;
    public string Title = "";
    public string Text = "";
    public string Author = "";
    public string Program = "";
    public string Code = "";
    /// <summary>
    /// Stays MinValue until a time is assigned.
    /// </summary>
    public DateTime WhenUtc = DateTime.MinValue;

    // The source of the row.
    public PlanItem? Rule;
    public AgentMemoryEntry? Memory;
    public MemoryCloudEntry? Cloud;

    public bool IsRule => Type == RuleType;
    public bool IsMemory => Type == MemoryType;
    /// <summary>
    /// Decided by Cloud being set rather than by Type, so it covers both cloud types.
    /// </summary>
    public bool IsCloud => Cloud != null;
}
