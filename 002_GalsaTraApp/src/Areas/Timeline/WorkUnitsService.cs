/*
 * Defines the answer for one session's work units and the interface that produces it. Failed keeps
 * the error text, code and HTTP status of a failed query. NothingAsked marks a session that was
 * never queried. Footprint is held apart from the Units list, so the two are counted separately.
 */
using System.Collections.Generic;

namespace GalsaTra.App.Areas.Timeline;

/// <summary>The parsed answer for one session's units.  Every counter stays
/// nullable — zero is a measurement, null is "not measured" — and an
/// unknown value keeps its closed reason beside the value rather than
/// inside it.</summary>
internal sealed class WorkUnitsAnswer
{
    /// <summary>True when the server answered with a readable body (even an
    /// empty one), or when no request was needed.</summary>
    public bool Ok;
    /// <summary>
    /// Stays 0 when no HTTP answer arrived, such as a request that threw before any response.
    /// </summary>
    public int HttpStatus;
    /// <summary>The session id is not one the server can query, so the
    /// request was never sent: neither a failure nor proof that no unit
    /// exists.</summary>
    public bool NotQueried;
    /// <summary>The session footprint unit (the agent app and its helper
    /// processes for the whole session), never counted as work.  Null when
    /// there is no footprint.</summary>
    public WorkUnit Footprint;
    public readonly List<WorkUnit> Units = new List<WorkUnit>();

    /// <summary>A query that did not come back usable, with its code
    /// preserved for the Details line.  Never a fabricated empty “no work”
    /// answer.</summary>
    internal static WorkUnitsAnswer Failed(string error, string code, int http)
    {
        // Ok stays false, and a null error or code becomes "", so a failure cannot read as a
        // successful answer with no units.
        return new WorkUnitsAnswer { Ok = false, Error = error ?? "", Code = code ?? "",
                                      HttpStatus = http };
    }

    /// <summary>An explicit, known answer: no request was made for this
    /// session because the server cannot query it.</summary>
    internal static WorkUnitsAnswer NothingAsked(string sessionId)
    {
        // Ok is true with an empty Units list and a null Footprint. NotQueried is what tells this
        // apart from a real reply that has no units.
        return new WorkUnitsAnswer { Ok = true, NotQueried = true,
                                      SessionId = sessionId ?? "" };
    }

    public string Error = "";
    public string Code = "";
    public string SessionId = "";
}

/// <summary>One authenticated exact-session query for the Activity window's
/// cost disclosure.</summary>
internal interface IWorkUnitsService
{
    System.Threading.Tasks.Task<WorkUnitsAnswer> GetSessionUnitsAsync(string project, string sessionId);
}
