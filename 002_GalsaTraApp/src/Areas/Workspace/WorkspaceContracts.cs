/*
 * Declares the workspace vocabulary: connection states, database change kinds and test results,
 * and three async services for coworking. One reads activity, one runs an assignment board, and
 * one stores a per-project preference.
 */
using System.Threading.Tasks;

namespace GalsaTra.App.Areas.Workspace;

internal enum ConnState
{
    Connected,
    Offline,
    AuthRequired,
    NotConfigured,
    Checking,
    AccessRevoked,
    Unknown,
}

/// <summary>
/// DbChangeKind, DbSaveTest and DbTone label a change to a database connection, the test run when
/// it is saved, and the tone used to show it.
/// </summary>
internal enum DbChangeKind { Add, Edit, Remove }

internal enum DbSaveTest { Ok, Rejected, NotVerifiable }

internal enum DbTone { Muted, Danger, Primary }

internal interface ICoworkingActivityService
{
    Task<CoworkingActivity> GetAsync(string project);
}

internal interface ICoworkingAssignmentsService
{
    Task<CwBoard> BoardAsync(string project);
    Task<CwResult> CreateAsync(string project, string title, string objective, string to, string taskClass, string priority);
    /// <summary>
    /// outcome and summary default to null, so a step can be acted on with only the step name and a
    /// note.
    /// </summary>
    Task<CwResult> ActAsync(string project, string id, string step, string note, string outcome = null, string summary = null);
}

internal interface ICoworkingPrefService
{
    Task<CoworkingPref> GetAsync(string project);
    Task<CoworkingPref> SetAsync(string project, bool on);
    Task<CoworkingPref> MarkExplainedAsync(string project);
    /// <summary>
    /// SetAsync, MarkExplainedAsync and SetStateAsync each return the whole updated preference
    /// instead of a bare flag.
    /// </summary>
    Task<CoworkingPref> SetStateAsync(string project, bool active);
}

internal enum SampleState { Normal, Loading, Error }

internal enum StateKind { Info, Loading, Error, Empty }
