/*
 * The rules a project no longer applies, as program.php lists them with "retired":true: one row
 * per removed rule or environment fact with who removed it, when and why, and the listing with its
 * totals. ManifestProtocol.ParseRetired fills them; every string starts empty.
 */
using System.Collections.Generic;

namespace GalsaTra.App.Areas.Manifest;

internal sealed class RetiredRule
{
    public string Id = "";
    public string ShortCode = "";
    public string Title = "";
    public string Text = "";
    /// <summary>The server shortened Text.</summary>
    public bool TextCut;
    /// <summary>What it was: "rule" or "fact".</summary>
    public string Was = "";
    public string RemovedUtc = "";
    /// <summary>removed_by.type, upper case: PERSON or GALSATRA.</summary>
    public string RemovedByType = "";
    public string RemovedByLabel = "";
    public bool RemovedByAgent;
    public string Why = "";
    /// <summary>Removed by the rules reset rather than by a person.</summary>
    public bool RulesReset;
    public string JournalId = "";
}

internal sealed class RetiredRulesList
{
    public bool Ok;
    /// <summary>The server answered but cannot list removed rules.</summary>
    public bool OldServer;
    public string Error = "";
    public int Total;
    public int RulesInForce;
    /// <summary>The server sent only the most recent ones.</summary>
    public bool More;
    public int ResetRemoved;
    public string ResetUtc = "";
    public List<RetiredRule> Items = new List<RetiredRule>();
}
