/*
 * Declares the prompts, clock and timers used by background work in the shell.
 */
using System;
using System.Threading.Tasks;

namespace GalsaTra.App.Services.Background;

public interface ICloudEmptyPrompt
{
    Task<bool> AskImport(int localCount, int registryVersion);
    Task ShowResult(string title, string body);
}

public interface IShellClock
{
    DateTime UtcNow { get; }
    /// <summary>
    /// Start returns a timer that can be rescheduled through Change and stopped by disposing it.
    /// </summary>
    IShellTimer Start(TimeSpan due, TimeSpan period, Action tick);
}

public interface IShellTimer : IDisposable
{
    void Change(TimeSpan due, TimeSpan period);
}
