/*
 * Starts the engine's install on a thread-pool task and turns its InstallResult into status text,
 * a shutdown or a warning. Start refuses when an install is already running, posts an updating
 * status and runs Run. Run forwards download progress, and on success posts the restart status and
 * Quit and arms a one-shot hard-exit timer. Busy and deferred results end quietly, and every other
 * failure becomes a fixed title and body for Warn. All UI calls go through Post, which runs inline
 * when no dispatcher is given and swallows exceptions.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using GalsaTra.Core.OTA;

namespace GalsaTra.App.Areas.Updates
{
    /// <summary>
    /// Runs the engine's install off the UI thread and reports the result
    /// where the user can see it.  Holds no update logic: the launcher
    /// batch and the STAGING/PENDING_APPLY handoff live in
    /// <see cref="WinOtaEngine"/>.
    ///
    /// After Install succeeds we close the app ourselves and let the
    /// batch carry the rest.  A hard exit after a few seconds
    /// covers an app that will not close on its own.
    /// </summary>
    public sealed class WinOtaInstaller
    {
        private readonly Options _o;
        /// <summary>
        /// Kept in a field so the hard-exit timer stays referenced until it fires.
        /// </summary>
        private Timer _fallback;

        /// <summary>Result of the last Start, for logs and tests.</summary>
        public CoreOtaWin.InstallResult LastResult { get; private set; }
        /// <summary>The task the last Start fired (already running).</summary>
        public Task Current { get; private set; } = Task.CompletedTask;

        public sealed class Options
        {
            public WinOtaEngine Engine;
            /// <summary>Dispatch to the UI thread; null runs the action inline.</summary>
            public Action<Action> Post;
            /// <summary>Live status text for the status bar.</summary>
            public Action<string> Status;
            /// <summary>A modal warning on failure; optional.</summary>
            public Func<string, string, Task> Warn;
            /// <summary>Normal close path (banner + shell Exiting).</summary>
            public Action Quit;
            /// <summary>Last-resort exit when Quit did not finish.</summary>
            public Action<int> HardExit;
            /// <summary>Milliseconds between Quit and the hard exit.</summary>
            public int HardExitAfterMs = 3000;
        }

        public WinOtaInstaller(Options o)
        {
            _o = o ?? new Options();
            // Null options become defaults and a missing engine is created, so Start and Run can
            // call the engine directly.
            if (_o.Engine == null) _o.Engine = new WinOtaEngine();
        }

        private void Post(Action a)
        {
            Action<Action> p = _o.Post;
            if (p != null)
            {
                try { p(a); }
                catch { }
            }
            else
            {
                try { a(); }
                catch { }
            }
        }

        /// <summary>Kick off the install for a decided update.  Returns false when no task was started.</summary>
        public bool Start(StartupOTAInfo info)
        {
            // A null info starts nothing and posts no status.
            if (info == null) return false;
            // Decide whether to start out here, on the calling thread.
            bool inProgress;
            // If InstallInProgress throws, the install counts as not running, and a new one
            // starts.
            try { inProgress = _o.Engine.InstallInProgress(); } catch { inProgress = false; }
            if (inProgress)
            {
                try { FO.Log("STARTUP OTA: aggiornamento gia' in corso -> richiesta ignorata v" + (info.CurrentVersion ?? "?")); } catch { }
                return false;
            }
            // CurrentVersion is the version shown in every status line. Null shows as empty.
            string ver = info.CurrentVersion ?? "";
            Post(() => { if (_o.Status != null) _o.Status(UpdatesText.UpdatingStatus(ver)); });
            // Each Start replaces Current. The task is not awaited here.
            Current = Task.Run(() => Run(info));
            return true;
        }

        private void Run(StartupOTAInfo info)
        {
            string ver = info.CurrentVersion ?? "";
            // Starts at -1, so the first progress value, even 0, is posted.
            int last = -1;
            CoreOtaWin.InstallResult r;
            try
            {
                r = _o.Engine.Install(info, pct =>
                {
                    // Only repaint when the integer percent actually changes.
                    if (pct == last) return;
                    // Example: progress 3, 3, 4 posts 3 and then 4.
                    last = pct;
                    Post(() => { if (_o.Status != null) _o.Status(UpdatesText.DownloadingStatus(ver, pct)); });
                });
            }
            catch (Exception ex)
            {
                // An exception from Install becomes a download-stage result whose reason is
                // "exception:" plus the type name. It keeps the download URL and whether the
                // update was required.
                r = new CoreOtaWin.InstallResult
                {
                    Stage = "download",
                    Reason = "exception:" + ex.GetType().Name,
                    Version = ver,
                    DownloadUrl = info.DownloadUrl ?? "",
                    Required = info.Result == OTAResult.UpdateRequired
                };
            }
            // A null result is treated as a download failure. Required stays false, so the user
            // gets the generic download text.
            if (r == null) r = new CoreOtaWin.InstallResult { Stage = "download", Reason = "no_result", Version = ver };
            LastResult = r;

            if (r.Ok)
            {
                // Close politely: the banner, then the shell's Exiting
                // tasks.
                Post(() =>
                {
                    if (_o.Status != null) _o.Status(UpdatesText.RestartingStatus(ver));
                    if (_o.Quit != null) _o.Quit();
                });
                // If Quit is delayed, the process is forced to exit after
                // the grace period.  An exit that came first is the normal
                // case: this timer never gets the chance.
                Action<int> hard = _o.HardExit;
                // Without a HardExit no timer is armed, and the close depends on Quit alone.
                if (hard != null)
                {
                    // One-shot. With the default 3000 ms, the timer forces exit code 0 three
                    // seconds after the Quit was posted, unless the process has already ended.
                    _fallback = new Timer(_ =>
                    {
                        try { FO.Log("STARTUP OTA: uscita forzata (exit 0) dopo " + _o.HardExitAfterMs + " ms: l'app non era ancora uscita"); } catch { }
                        hard(0);
                    }, null, Math.Max(0, _o.HardExitAfterMs), Timeout.Infinite);
                }
                return;
            }
            // Another install owns the PENDING_APPLY handoff
            // (LANE9_2 S8): this process must not present its own
            // failure - the other one reports its own outcome.
            if (r.Stage == "busy") return;
            // LANE9_2 R5: a deferred restart is NOT a failure - there is
            // nothing to report.
            if (r.Stage == "deferred")
            {
                // Only the status line is cleared. No warning is shown.
                Post(() => { if (_o.Status != null) _o.Status(""); });
                return;
            }

            // No raw reason ever reaches the user.
            string title, body;
            // Example: a required update that fails at apply gets "Update error" and a body built
            // from the download URL. An optional update that fails at download gets "Download
            // failed" and a fixed retry text. Only a required download failure passes Reason to
            // the body builder.
            if (r.Stage == "apply")
            {
                title = r.Required ? "Update error" : "Update failed";
                body = r.Required ? UpdatesText.ApplyErrorBody(r.DownloadUrl) :
                                    "Update failed. Please try again later.";
            }
            else
            {
                title = r.Required ? "Update download failed" : "Download failed";
                body = r.Required ? UpdatesText.DownloadErrorBody(r.Reason, r.DownloadUrl) :
                                    "Download failed. Please try again later.";
            }
            Post(() =>
            {
                if (_o.Status != null) _o.Status("");
                if (_o.Warn != null)
                {
                    // Warn's task is not awaited, so only exceptions thrown before it returns are
                    // caught.
                    try { _o.Warn(title, body); }
                    catch { }
                }
            });
        }
    }
}
