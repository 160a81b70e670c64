/*
 * Catches unhandled exceptions from three sources (AppDomain threads, unobserved tasks and the
 * Avalonia UI dispatcher) and routes each through Write, which builds the full text with Describe,
 * passes a one-line summary to FO.Log, and then decides whether to save the full report to a file.
 * Install must run first with the data directory, because Write skips the file while _dir is
 * unset. HookUiThread does not depend on Install. The UI handler bumps the shared UiCaught counter
 * before calling Write, and Write reads that counter to decide whether the report is saved.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace GalsaTra.App.Shell;

/// <summary>
/// Product crash net — unhandled .NET exceptions in the main process are
/// turned into a forensic line mirrored to <c>fo.log</c>; terminating ones
/// and the first UI-thread one are also written to <c>crash-last.txt</c> in
/// the data dir.
///
/// Design points:
/// - Handlers never re-throw and never exit: a swallowed exception with a
///   written report is the whole fix.
/// - The actual report writing is exception-proof: we are inside a crash
///   path; secondary failures must not mask the original one.
/// </summary>
internal static class CrashNet
{
    #region State

    /// <summary>
    /// Set before any subscription, so a second Install call returns early and adds no duplicate
    /// handlers.
    /// </summary>
    private static bool _installed;
    /// <summary>
    /// Null until Install runs. While it is null or empty, Write still passes the summary line but
    /// never creates the report file.
    /// </summary>
    private static string? _dir;

    /// <summary>Report file name inside the data directory.</summary>
    internal const string FileName = "crash-last.txt";

    /// <summary>Count of UI-thread exceptions caught this session (diagnostics / tests).</summary>
    internal static int UiCaught;

    #endregion

    #region Install

    /// <summary>
    /// Install the AppDomain and Task handlers. Idempotent; subscribes
    /// nothing when already installed.
    /// </summary>
    internal static void Install(string dataDir)
    {
        if (_installed) return;
        _installed = true;
        _dir = dataDir;

        try
        {
            // When ExceptionObject is not an Exception, the as-cast yields null and the report
            // body reads "(no exception object)".
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
                Write("thread", e.ExceptionObject as Exception, e.IsTerminating);

            TaskScheduler.UnobservedTaskException += (_, e) =>
            {
                // Record it, do not crash the product for it.
                Write("task", e.Exception, false);
                // Runs after Write, so the report already exists even if marking the task
                // exception as observed fails.
                try { e.SetObserved(); } catch { }
            };
        }
        catch
        {
            // Never let crash plumbing break startup.
        }
    }

    /// <summary>
    /// Hook Avalonia's Dispatcher-level exception event. Each exception is
    /// recorded and marked handled so the UI loop keeps running.
    /// </summary>
    internal static void HookUiThread()
    {
        try
        {
            // HookUiThread keeps no installed flag, so every call adds one more subscription.
            Dispatcher.UIThread.UnhandledException += (_, e) =>
            {
                // Incremented before Write so the first UI exception sees UiCaught == 1 and is
                // saved to the file, while later ones only reach the summary line.
                UiCaught++;
                Write("ui", e.Exception, false);
                e.Handled = true;
            };
        }
        catch
        {
            // No dispatcher wiring is possible in headless/test contexts.
        }
    }

    #endregion

    #region Report

    /// <summary>The full report text, for tests and the file writer.</summary>
    internal static string Describe(string where, Exception? ex, bool terminating)
    {
        var sb = new StringBuilder();
        // The T and Z are literals, so the timestamp is UTC to the second in a fixed layout.
        sb.Append("utc: ").Append(DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'")).Append('\n');
        sb.Append("where: ").Append(where).Append(terminating ? " (terminating)" : "").Append('\n');
        // Guarded so a failure while reading the version costs at most this line, not the rest of
        // the report.
        try { sb.Append("version: ").Append(typeof(RemoteApi).Assembly.GetName().Version).Append('\n'); }
        catch { /* ignore */ }
        sb.Append("os: ").Append(RuntimeInformation.OSDescription).Append(' ').Append(RuntimeInformation.ProcessArchitecture).Append('\n');
        sb.Append(ex?.ToString() ?? "(no exception object)").Append('\n');
        return sb.ToString();
    }

    /// <summary>
    /// Never throws: every step has its own catch, so one failing step cannot stop the next or
    /// escape into the crash path.
    /// </summary>
    private static void Write(string where, Exception? ex, bool terminating)
    {
        string report;
        // If building the text fails, nothing at all is passed on or written for this exception.
        try { report = Describe(where, ex, terminating); }
        catch { return; }

        // The summary carries only the exception type name and message, or "?" when there is no
        // exception object.
        try { FO.Log("CRASHNET " + where + " " + (ex != null ? ex.GetType().Name + ": " + ex.Message : "?")); }
        catch { /* ignore */ }

        // Only terminating exceptions and the first UI-thread one land in the
        // single-file report, so a repeating exception cannot overwrite it.
        if (!terminating && !(where == "ui" && UiCaught == 1)) return;

        try
        {
            // WriteAllText replaces the file each time, so it holds only the latest qualifying
            // report, written as UTF-8 without a byte-order mark.
            if (!string.IsNullOrEmpty(_dir))
                File.WriteAllText(Path.Combine(_dir!, FileName), report, new UTF8Encoding(false));
        }
        catch
        {
            // Crash path: reporting failure must not mask the crash.
        }
    }

    #endregion
}
