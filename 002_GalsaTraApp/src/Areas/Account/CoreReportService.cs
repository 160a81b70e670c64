/*
 * Builds the diagnostics rows for a bug report and sends a signed-in user's report. DetailRows
 * reads app, OS, runtime, update-serial, account and DPI-scale values, each in its own try, so a
 * failing source leaves only that cell empty, and hands them to ReportPayload.DetailRows.
 * SendAsync reads the live session and converts the payload with ToCore. When details are left
 * out, SendState cuts the account down to its token. The blocking BugReportUpload.PostMultipart
 * call then runs on the thread pool.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;

namespace GalsaTra.App.Areas.Account
{
    /// <summary>
    /// The account area's bug-report sender. It collects the diagnostics rows and hands the
    /// authenticated upload to the Core's BugReportUpload.
    /// </summary>
    public sealed class CoreReportService : IReportService
    {
        /// <summary>DPI scale of the host window, for the diagnostics row.</summary>
        internal Func<double> Scale = DefaultScale;

        /// <summary>
        /// Reads the main window's RenderScaling through the classic desktop lifetime. No
        /// application, a non-desktop lifetime, no main window, a non-positive scale or any
        /// exception all give 1.0.
        /// </summary>
        private static double DefaultScale()
        {
            try
            {
                var life = Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
                var w = life?.MainWindow;
                if (w != null && w.RenderScaling > 0) return w.RenderScaling;
            }
            catch { }
            return 1.0;
        }

        /// <summary>The session the Core is carrying right now, read live, or null when there is
        /// none or it cannot be read.</summary>
        private static AuthState State
        {
            get
            {
                // Any exception while reading CoreBoot.Session counts as signed out, so callers
                // only need a null check.
                try { return CoreBoot.Session; }
                catch { return null; }
            }
        }

        public List<string[]> DetailRows(string pageLabel)
        {
            string app = "", os = "", dotnet = "";
            long pin = 0;
            try { app = typeof(AuthClient).Assembly.GetName().Version.ToString(); } catch { }
            try { os = Environment.OSVersion.VersionString + (Environment.Is64BitOperatingSystem ? " 64-bit" : " 32-bit"); } catch { }
            try { dotnet = Environment.Version.ToString(); } catch { }
            try { pin = OtaTrustState.LastAcceptedSerial; } catch { }

            string email = "", name = "", id = "";
            try
            {
                AuthState s = State;
                if (s != null)
                {
                    email = s.Email ?? "";
                    // Each part is trimmed, then the joined result, so a missing part leaves no
                    // stray space: FirstName "Ann " with a null LastName gives "Ann".
                    name = ((s.FirstName ?? "").Trim() + " " + (s.LastName ?? "").Trim()).Trim();
                    id = s.UserId ?? "";
                }
            }
            catch { }

            // The host window's DPI scale, as a percentage.
            string scale = "";
            // A Scale() of 1.25 gives 125.0, which rounds to 125 and shows as "125%"; if Scale
            // throws, the cell stays empty.
            try { scale = (int)Math.Round(100.0 * Scale()) + "%"; } catch { }

            return ReportPayload.DetailRows(email, name, id, app, os, dotnet, scale, pageLabel, pin);
        }

        public string InstallId()
        {
            try { return GalsaTra.InstallId.GetOrCreate(); }
            catch { return ""; }
        }

        /// <summary>The account the authenticated ticket goes on: the live session, or only its
        /// token when the account details are left out.</summary>
        internal static AuthState SendState(AuthState a, bool includeDetails)
        {
            // With details included, the live session object itself is passed on. Otherwise a
            // fresh AuthState carries only the token, so no email, name or id goes with the
            // upload.
            if (a == null || includeDetails) return a;
            return new AuthState { Token = a.Token ?? "" };
        }

        /// <summary>The flat field list as the core lowers it, picture path carried along.</summary>
        internal static BugReportPayload ToCore(ReportPayload p)
        {
            // Every field, FilePath included, is copied into a new core payload, so the upload
            // works from its own lists and not the page's.
            var core = new BugReportPayload { UserAgent = p.UserAgent, IncludeDetails = p.IncludeDetails };
            foreach (var f in p.Fields)
                core.Fields.Add(new BugReportField
                {
                    Name = f.Name, Label = f.Label, Value = f.Value, Shown = f.Shown, FilePath = f.FilePath
                });
            foreach (var r in p.DiagnosticsRows) core.DiagnosticsRows.Add(r);
            return core;
        }

        public Task<ReportSendResult> SendAsync(ReportRequest rq)
        {
            AuthState s = State;
            // Both checks answer at once with a completed failed result, so the caller never sees
            // a faulted task for these cases.
            if (s == null || string.IsNullOrEmpty(s.Token))
                return Task.FromResult(ReportSendResult.Failed("You must be signed in"));
            if (rq == null || rq.Payload == null)
                return Task.FromResult(ReportSendResult.Failed("Nothing to send"));

            string txt = rq.Text, tp = rq.TypeKey;
            BugReportPayload diag = ToCore(rq.Payload);
            // The attachment list is copied before the background task starts, so later edits to
            // the request's list do not reach the upload; a null list becomes empty.
            var attachmentsCopy = new List<string>(rq.Attachments ?? new List<string>());
            AuthState state = SendState(s, rq.IncludeDetails);
            return Task.Run(() =>
            {
                string id = null, err = null;
                try
                {
                    id = BugReportUpload.PostMultipart(state, txt, tp, attachmentsCopy, diag, out err);
                }
                catch (Exception ex) { err = ex.Message; }
                // A null id means failure, reported with the error text PostMultipart set or the
                // exception message; any non-null id counts as sent.
                return id == null ? ReportSendResult.Failed(err) : ReportSendResult.Sent(id);
            });
        }
    }
}
