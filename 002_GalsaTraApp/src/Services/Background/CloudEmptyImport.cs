/*
 * Offers to import this PC's projects when the server reports none for the account, and then shows
 * the result read back from the server. CloudEmptyImport.Attach subscribes to the background
 * service's CloudEmptyDetected and ImportCompleted events and routes the question and the result
 * through an ICloudEmptyPrompt. StyledCloudEmptyPrompt shows both as dialogs owned by the main
 * window, and CloudEmptyTexts builds their wording. The generation captured before the question
 * decides whether a "no" counts as a decline.
 */
using System;
using GalsaTra.App.Controls;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;

namespace GalsaTra.App.Services.Background
{
    // The operator's words for the import: the offer before the answer, and the result read back
    // from the server after it.
    public static class CloudEmptyTexts
    {
        public const string Title = "Projects not on the server";
        public const string Import = "Import";
        public const string NotNow = "Not now";
        public const string ResultTitle = "Import into the control plane";

        /// <summary>
        /// Takes (registryVersion, local), the reverse of AskImport's (localCount,
        /// registryVersion); the call in AskImport swaps them to match.
        /// </summary>
        public static string Body(int registryVersion, int local)
        {
            return "The server has no projects for this account (registry version " + registryVersion + ").\n\n"
                + local + " project(s) known to this PC are not on the server. They are still in this PC's list: nothing was hidden or deleted.\n\n"
                + "Import them into the control plane now? Each one is added to this account on the server (name, host, protocol, remote root); passwords are not sent. The result is read back from the server.";
        }
        public static string ResultBody(ShellImportResult r)
        {
            if (r is null) { return ""; }
            // A negative ServerActive means the read-back failed; then only the unconfirmed
            // message is shown, with no counts.
            if (r.ServerActive < 0)
            {
                return "The server could not be read back after the import, so nothing is confirmed yet. The projects stay in this PC's list, not deleted.";
            }
            // For example, Requested 5, Listed 3, RefusedTombstoned 1 and Failed 0 give "3 of 5",
            // then the refused line, then the "others stay" line because 5 - 3 > 0.
            return "Read back from the server after the import: " + r.Listed.Count + " of " + r.Requested + " project(s) are now listed for this account (server active count: " + r.ServerActive + ")."
                + (r.RefusedTombstoned > 0 ? "\n\n" + r.RefusedTombstoned + " refused because they were deleted from this account in the past." : "")
                + (r.Failed > 0 ? "\n\n" + r.Failed + " failed to send." : "")
                + (r.Requested - r.Listed.Count > 0 ? "\n\nThe others stay in this PC's list, not on the server." : "");
        }
    }

    // The offer as a styled dialog owned by the main window; no owner means no import.
    public sealed class StyledCloudEmptyPrompt : ICloudEmptyPrompt
    {
        private readonly System.Func<Avalonia.Visual> _owner;
        public StyledCloudEmptyPrompt(System.Func<Avalonia.Visual>? owner = null)
        {
            _owner = owner ?? MainWindow;
        }
        private static Avalonia.Visual? MainWindow()
        {
            // Null outside a classic desktop lifetime or while no main window is set, and then no
            // dialog can be shown.
            return (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        }
        public System.Threading.Tasks.Task<bool> AskImport(int localCount, int registryVersion)
        {
            var owner = _owner();
            // Without an owner the answer is false and nothing is shown, so Attach records a
            // decline if the generation has not changed.
            if (owner is null) { return System.Threading.Tasks.Task.FromResult(false); }
            return StyledDialog.Confirm(owner, CloudEmptyTexts.Title,
                CloudEmptyTexts.Body(registryVersion, localCount), CloudEmptyTexts.Import, CloudEmptyTexts.NotNow, false);
        }
        public System.Threading.Tasks.Task ShowResult(string title, string body)
        {
            var owner = _owner();
            // Without an owner the result is not shown and the task completes at once.
            if (owner is null) { return System.Threading.Tasks.Task.CompletedTask; }
            return StyledDialog.Info(owner, title, body);
        }
    }

    // Wires the offer: an accepted offer starts the import for the generation it was asked in, and the
    // result read back from the server is shown in a dialog. The main window is brought to the front
    // before the question.
    public static class CloudEmptyImport
    {
        public static void Attach(ShellBackgroundService bg, ICloudEmptyPrompt prompt, System.Action? bringToFront)
        {
            // A null service or prompt wires nothing and raises no error.
            if (bg is null || prompt is null) { return; }
            // The handler is an async lambda on an event, so its own try/catch is the only place
            // its exceptions are caught; failures are logged by type name only.
            bg.CloudEmptyDetected += async (local, ver) =>
            {
                try
                {
                    // Captured before the question so the import is tied to the generation the
                    // offer was made in, and so a later change can be detected.
                    var gen = bg.Generation;
                    if (bringToFront != null) { try { bringToFront(); } catch { } }
                    if (await prompt.AskImport(local, ver))
                    {
                        // The captured generation is passed on rather than the current one.
                        bg.ImportLocalProjects(gen);
                    }
                    else if (bg.Generation == gen) { bg.NoteImportDeclined(local); }
                    else
                    {
                        // The session changed while the question was open: not a decline.
                        try { FO.Log("PROJECTS_IMPORT question closed by the end of the session (not a decline)"); } catch { }
                    }
                }
                catch (Exception ex) { try { FO.Log("PROJECTS_IMPORT dialog err " + ex.GetType().Name); } catch { } }
            };
            // Errors from showing the result are logged the same way and never reach the
            // background service.
            bg.ImportCompleted += async res =>
            {
                try { await prompt.ShowResult(CloudEmptyTexts.ResultTitle, CloudEmptyTexts.ResultBody(res)); }
                catch (Exception ex) { try { FO.Log("PROJECTS_IMPORT result dialog err " + ex.GetType().Name); } catch { } }
            };
        }
    }
}
