/*
 * Fetches one session's work units. The preconditions are checked synchronously, then one
 * RemoteApi.GetJson call runs on the thread pool and WorkUnitsJson.Parse turns its response into a
 * WorkUnitsAnswer. Every outcome, exceptions included, becomes an answer rather than a faulted
 * task.
 */
using System;
using System.Threading.Tasks;

namespace GalsaTra.App.Areas.Timeline;

/// <summary>The production implementation of IWorkUnitsService: one GET of
/// the session's work units on the thread pool, through RemoteApi.GetJson.
/// The parser itself lives in WorkUnitsJson.</summary>
internal sealed class CoreWorkUnitsService : IWorkUnitsService
{
    /// <summary>Request timeout in milliseconds.</summary>
    public const int TimeoutMs = 20000;

    private static string Bearer()
    {
        try
        {
            if (!CoreBoot.IsLoaded) return null;
            var s = CoreBoot.Session;
            return s != null ? s.Token : null;
        }
        catch { return null; }
    }

    public Task<WorkUnitsAnswer> GetSessionUnitsAsync(string project, string sessionId)
    {
        var bearer = Bearer();
        // Any of these three cases returns an already completed NothingAsked answer without
        // sending a request: no bearer token, an empty project, or a session id that
        // WorkUnitsJson.IsQueryableSessionId rejects.
        if (string.IsNullOrEmpty(bearer) || string.IsNullOrEmpty(project) || !WorkUnitsJson.IsQueryableSessionId(sessionId))
            return Task.FromResult(WorkUnitsAnswer.NothingAsked(sessionId));
        return Task.Run(delegate
        {
            // The request and the parse have separate handlers, so a parse failure still reports
            // the HTTP status that came back, while a request failure reports 0.
            ApiResponse r = null;
            try
            {
                string gate = CoreBoot.InstallIdValue;
                r = RemoteApi.GetJson(WorkUnitsJson.Url(project, sessionId), bearer, gate, TimeoutMs);
            }
            catch (Exception ex)
            {
                return WorkUnitsAnswer.Failed("GalsaTra could not read the performance data: " + ex.Message, "exception", 0);
            }
            try { return WorkUnitsJson.Parse(r, sessionId); }
            catch (Exception ex)
            {
                return WorkUnitsAnswer.Failed("GalsaTra could not read the performance data: " + ex.Message, "exception",
                    r != null ? r.HttpStatus : 0);
            }
        });
    }
}
