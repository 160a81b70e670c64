/*
 * Holds the fixed English texts of the technical-manual and AI-synthesis section. They come in
 * matching pairs: turn on and off, select and deselect all, show and hide entries, included and
 * excluded. None of them has a format slot, so each can be shown as it stands.
 */
namespace GalsaTra.App.Areas.Manifest;

internal static class ChronicleTexts
{
    public const string TurnOn = "Turn on the AI synthesis";
    public const string TurnOff = "Turn off the AI synthesis";
    /// <summary>
    /// This is the long explanation shown next to the switch. Its wording describes what the server
    /// does with the memories.
    /// </summary>
    public const string TurnOnHelp = "The AI synthesis sends to OpenAI, through the API, the memories of this project whose authors accepted it with the GalsaTra privacy notice; the memories of people who withdrew it are never sent. Contact details and other known personal forms are masked first. OpenAI does not train on them. You can turn it off at any time; reading the sources here never needs it.";
    public const string NotAvailable = "The AI synthesis is not available on this server yet.";
    public const string OwnerSwitches = "Only the project owner turns the AI synthesis on or off.";
    public const string ManualTitle = "Technical manual";
    public const string SelectAll = "Select all";
    public const string DeselectAll = "Deselect all";
    /// <summary>
    /// Both lines describe the file selection. This one is for people who can change it, and
    /// SelectReadOnly is for everyone else.
    /// </summary>
    public const string SelectHelp = "Tick the files the technical manual is written from. The choice is the same for everyone in the project.";
    public const string SelectReadOnly = "Reviewers, managers and the owner choose the files the manual is written from.";
    public const string NotInManual = "Not used in the manual";
    /// <summary>
    /// The pair Included and Excluded applies to whole files. EntriesIncluded and EntriesExcluded
    /// below apply to single entries within a file.
    /// </summary>
    public const string Included = "Included in the manual. It is used from the next update.";
    public const string Excluded = "Left out of the manual. Its sentences are no longer shown and it is not sent to the AI; you can still open it here.";
    public const string CitedPassage = "Cited passage";
    public const string WholeFile = "The whole file";
    public const string ShowEntries = "Entries";
    public const string HideEntries = "Hide entries";
    public const string NoEntries = "No entries in this file.";
    public const string EntriesIncluded = "Entry included in the manual. It is used from the next update.";
    public const string EntriesExcluded = "Entry left out of the manual. Its sentences are no longer shown and it is not sent to the AI.";
    /// <summary>
    /// These confirm the switch after it changes, whereas TurnOn and TurnOff label the control
    /// itself.
    /// </summary>
    public const string TurnedOn = "AI synthesis turned on. The first version is written at the next run on the server.";
    public const string TurnedOff = "AI synthesis turned off. Nothing more is sent; the sources stay here.";
}
