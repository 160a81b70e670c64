/*
 * Declares the async services behind the manifest page. One reads and curates the chronicle
 * sources from which the manual is written; the other lists, opens and deletes the project's
 * memory items. The write calls return only a string.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GalsaTra.App.Areas.Manifest;

internal interface IChronicleService
{
    Task<ChronicleDoc> ViewAsync(string project);
    Task<ChronicleSources> SourcesAsync(string project);
    Task<ChronicleText> SourceAsync(string project, string documentId, string versionId);
    Task<string> RefreshAsync(string project);
    Task<string> SwitchAiAsync(string project, bool on);
    /// <summary>
    /// A single call includes or excludes a whole list of documents, as chosen by the include flag.
    /// SelectEntriesAsync does the same for the entries of one document.
    /// </summary>
    Task<string> SelectAsync(string project, IList<string> documentIds, bool include);
    Task<ChronicleEntries> EntriesAsync(string project, string documentId);
    Task<string> SelectEntriesAsync(string project, string documentId, IList<string> entryIds, bool include);
}

internal interface IMemoryCloudService
{
    /// <summary>
    /// The user id is exposed next to the list calls, so items written by the current user can be
    /// told apart.
    /// </summary>
    string CurrentUserId { get; }
    Task<MemoryCloudList> ListAsync(string project, string kind, string query, string author);
    Task<MemoryCloudItem> GetAsync(string project, string id);
    Task<string> DeleteAsync(string project, string id);
}

/// <summary>
/// Planning is value 0, so a default PlanKind is Planning.
/// </summary>
internal enum PlanKind
{
    Planning,
    Environment,
    // The names the pages were first written with.
    Plan = Planning,
    Rules = Environment,
}

internal enum QrMatrixEcc { M, L, H, Q }

internal enum SampleManifestMode
{
    Full,
    Empty,
    Error,
    Loading,
    SignedOut,
}
