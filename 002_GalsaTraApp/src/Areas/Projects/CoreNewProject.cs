/*
 * Turns a finished project draft into a configured local project and, when signed in, into a
 * project registered on the GalsaTra server. OnWizardComplete is the entry point: it resolves a
 * local name clash (asking first, then clearing old metadata and tombstones) and sends drafts
 * without a canonical server pid through StartServerCreate. A successful server create comes back
 * into OnWizardComplete, which writes the site into the shared config under CoreBoot.ConfigLock,
 * starts the background connections save, updates the local registry and calls Propagate. Every
 * step returns a CreateOutcome holding an error, a question whose Next continuation re-enters one
 * of these methods on a worker thread, or success. A single flag keeps two server creates from
 * running at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using GalsaTra.App.Services;
using GalsaTra.App.Services.Background;
using Tasks = System.Threading.Tasks;

namespace GalsaTra.App.Areas.Projects
{
    /// <summary>
    /// Each public step returns a CreateOutcome rather than showing UI itself: an error pair, a
    /// question whose Next runs the follow-up on the thread pool, or a success that may also carry
    /// a question or error set by Propagate.
    /// </summary>
    internal sealed class CoreNewProject
    {
        private readonly CoreProjectsService _svc;
        /// <summary>
        /// Holds 0 or 1 and is changed only through Interlocked in StartServerCreate, so at most
        /// one server create runs per instance.
        /// </summary>
        private int _serverCreating;
        /// <summary>
        /// Holds the background ProjectsRestore started when an existing project is overwritten; a
        /// later overwrite replaces it and nothing in this class awaits it.
        /// </summary>
        internal Tasks.Task LastOverwriteRestore;
        /// <summary>
        /// Assigned to SL of every site the wizard creates, next to SS = 60.
        /// </summary>
        internal const string WizardFrequency = "Ogni minuto";
        /// <summary>
        /// Name of the site whose server create holds the flag, shown in the busy message when a
        /// second create is refused.
        /// </summary>
        private string _serverCreatingSite =
            "";

        /// <summary>
        /// Pauses in milliseconds before each connections-save attempt, one attempt per entry: with
        /// these values the first try is immediate and the next ones follow after 5 s, 20 s and 60
        /// s, so four failed tries spend 85 s sleeping.
        /// </summary>
        internal int[] ConnectionsWaitsMs =
            new[] { 0, 5000, 20000, 60000 };

        internal CoreNewProject(CoreProjectsService svc) { _svc = svc; }

        /// <summary>
        /// Yields "" when there is no session or no token, and callers treat "" as not signed in.
        /// </summary>
        private static string Token
        {
            get
            {
                AuthState s = CoreBoot.Session;
                return s == null ? "" : (s.Token ?? "");
            }
        }

        /// <summary>
        /// Same rule as Token: "" stands for no signed-in user, and registry writes are skipped on
        /// "".
        /// </summary>
        private static string UserId
        {
            get
            {
                AuthState s = CoreBoot.Session;
                return s == null ? "" : (s.UserId ?? "");
            }
        }

        private void SetStatus(string status) { _svc.SetStatus(status); }

        /// <summary>
        /// Null title or text become "" so the outcome never carries null error strings.
        /// </summary>
        private static CreateOutcome Error(
            string title,
            string text)
        {
            return new CreateOutcome
            {
                ErrorTitle = title ?? "",
                ErrorText = text ?? ""
            };
        }

        private static CreateOutcome Ask(
            CreateQuestion q)
        {
            return new CreateOutcome { Ask = q };
        }

        /// <summary>
        /// Wraps a synchronous continuation so that nothing runs until the UI invokes the returned
        /// function, and the work then runs on the thread pool instead of the caller's thread.
        /// </summary>
        private static Func<Tasks.Task<CreateOutcome>> Later(Func<CreateOutcome> f)
        {
            return () =>
            {
                return Tasks.Task.Run<CreateOutcome>(f);
            };
        }

        /// <summary>
        /// A draft without a canonical server pid must first get a project on the server; a null
        /// draft never does.
        /// </summary>
        private static bool NeedsServerProject(HostingDraft r)
        {
            return r != null
                && !CoreSeamBridge.NewProject.IsCanonical(r.ServerPid);
        }

        /// <summary>
        /// True when the site showed up in the config while the server create was running: the
        /// draft already holds a canonical pid, the user never confirmed an overwrite, and yet a
        /// site with this name now exists.
        /// </summary>
        private static bool ArrivedDuringServerCreate(
            HostingDraft r,
            bool existsNow)
        {
            return r != null
                && existsNow
                && CoreSeamBridge.NewProject.IsCanonical(r.ServerPid)
                && !r.OverwriteConfirmed;
        }

        /// <summary>
        /// r must not be null, because r.Name is read before any null check and the resulting
        /// exception ends in the generic error outcome. serverAddResponse is the server's answer to
        /// the add when the caller already has it, and Propagate reuses it.
        /// </summary>
        internal CreateOutcome OnWizardComplete(HostingDraft r, ApiResponse serverAddResponse)
        {
            try
            {
                AC cfg = CoreBoot.Config;
                if (!CoreBoot.IsLoaded || cfg == null)
                    throw new InvalidOperationException("the GalsaTra core is not loaded (CoreBoot.EnsureLoaded)");
                // Both values are read once here, so every later step of this call uses the same
                // signed-in identity.
                string uid = UserId;
                string token = Token;
                // Every read and write of cfg.Sites in this class happens under
                // CoreBoot.ConfigLock.
                lock (CoreBoot.ConfigLock)
                {
                    // An entry that arrived during the server create belongs to this same project,
                    // so it is dropped and rebuilt from the draft without the overwrite question.
                    if (ArrivedDuringServerCreate(
                            r,
                            cfg.Sites.ContainsKey(r.Name)))
                    {
                        try
                        {
                            FO.Log("NEW_PROJECT_ARRIVED_DURING_CREATE site=" + r.Name + " pid=" + r.ServerPid + " -> the entry from the server list is replaced, no OVERWRITE question");
                        }
                        catch
                        {
                        }
                        try
                        {
                            cfg.Sites.Remove(r.Name);
                        }
                        catch
                        {
                        }
                    }
                }
                // Checked again after the possible removal above, so an entry replaced that way
                // does not trigger the overwrite path.
                bool existsLocally;
                lock (CoreBoot.ConfigLock)
                    existsLocally = cfg.Sites.ContainsKey(r.Name);
                if (existsLocally)
                {
                    // The first pass only asks; nothing is deleted until the user confirms and
                    // Next re-enters with OverwriteConfirmed set.
                    if (!r.OverwriteConfirmed)
                    {
                        var existing = _svc.FindExisting(r.Name);
                        // Counts as not registered only when an existing entry is found and
                        // flagged NotRegistered.
                        bool notRegistered = existing != null && existing.NotRegistered;
                        string folder = r.LocalFolder ?? "";
                        // The question text depends on the results of ContaFileMeta for the .sync
                        // and .galsatra folders inside the local folder.
                        ExistsQuestion question = ProjectsRules.ExistsQuestionFor(r.Name, notRegistered,
                            folder, CoreProjectsService.ContaFileMeta(folder, ".sync"), CoreProjectsService.ContaFileMeta(folder, ".galsatra"));
                        try
                        {
                            FO.Log("PROJECT_EXISTS_QUESTION site=" + r.Name + " not_registered=" + (notRegistered ? "1" : "0"));
                        }
                        catch
                        {
                        }
                        return Ask(new CreateQuestion
                        {
                            Title = question.Title,
                            Text = question.Body,
                            Ok = question.Ok,
                            Cancel = question.Cancel,
                            Danger = question.Danger,
                            // Confirming runs this method again with the same draft, overwrite confirmed.
                            Next = Later(() =>
                            {
                                r.OverwriteConfirmed = true;
                                return OnWizardComplete(r, serverAddResponse);
                            })
                        });
                    }
                    r.OverwriteConfirmed = true;
                    // The server project is made before any local state is removed. A successful
                    // create re-enters this method with a canonical pid and OverwriteConfirmed
                    // still true, so the cleanup below runs on that second pass without asking
                    // again.
                    if (NeedsServerProject(r))
                        return StartServerCreate(r);
                    lock (CoreBoot.ConfigLock)
                    {
                        try
                        {
                            cfg.Sites.Remove(r.Name);
                        }
                        catch
                        {
                        }
                    }
                    // The registry tombstone is cleared and a server restore is started only when
                    // signed in; the local tombstone file under BaseDir/.sync/tombstones is
                    // deleted in either case.
                    try
                    {
                        if (uid != "")
                        {
                            ProjectRegistryStore.ClearTombstone(uid, r.Name);
                            // The background task uses these copies taken now, not the draft or
                            // the session, so later changes to either do not alter what it sends.
                            string tk = token,
                                sn = r.Name,
                                ws = Environment.MachineName;
                            LastOverwriteRestore = Tasks.Task.Run(() =>
                            {
                                try
                                {
                                    AuthClient.ProjectsRestore(tk, sn,
                                        CoreSeamBridge.Workspace.ForAccount(sn),
                                        ws);
                                }
                                catch
                                {
                                }
                            });
                        }
                        string tomb = Path.Combine(_svc.BaseDir, ".sync",
                            "tombstones", r.Name + ".tombstone");
                        if (File.Exists(tomb))
                        {
                            try
                            {
                                File.Delete(tomb);
                            }
                            catch
                            {
                            }
                        }
                    }
                    catch (Exception te)
                    {
                        try
                        {
                            FO.Log("OVERWRITE-CREATE untombstone err " + r.Name + ": " + te.Message);
                        }
                        catch
                        {
                        }
                    }
                    // Drop the stale metadata folders, keeping the project files untouched.
                    try
                    {
                        // Only the .galsatra and .sync folders inside the local folder are
                        // deleted, recursively; each failure is logged and the other folder is
                        // still tried.
                        string delFolder = r.LocalFolder;
                        if (!string.IsNullOrEmpty(delFolder) && Directory.Exists(delFolder))
                        {
                            foreach (string meta in new[] {
                                ".galsatra", ".sync" })
                            {
                                string mp = Path.Combine(delFolder, meta);
                                if (Directory.Exists(mp))
                                {
                                    try
                                    {
                                        Directory.Delete(mp, true);
                                    }
                                    catch (Exception me)
                                    {
                                        try
                                        {
                                            FO.Log("OVERWRITE-CREATE meta del fail " + mp + ": " + me.Message);
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                    try
                    {
                        FO.Log("OVERWRITE-CREATE project=" + r.Name + " (user-confirmed; GalsaTra metadata overwritten, server files untouched)");
                    }
                    catch
                    {
                    }
                }
                // Reached when no local clash exists, or after overwrite cleanup for a draft that
                // already has a canonical pid.
                if (NeedsServerProject(r))
                {
                    return StartServerCreate(r);
                }
                try
                {
                    // If the folder cannot be created the method stops with an error before
                    // writing the new site, although an overwritten entry has already been removed
                    // by then.
                    if (!Directory.Exists(r.LocalFolder))
                        Directory.CreateDirectory(r.LocalFolder);
                }
                catch (Exception ex)
                {
                    return Error("Error", ProjectsText.CannotCreateFolder(ex.Message));
                }
                // New sites start with empty stored passwords; the draft's password goes only to
                // the connections save below.
                var newSite = new SC
                {
                    Pr = r.Protocol,
                    En = r.Encryption,
                    Ho = r.Host,
                    Po = r.Port,
                    Us = r.User,
                    PaEnc = "",
                    Pa = "",
                    Ro = r.RemoteRoot,
                    Fo = r.LocalFolder,
                    SL = WizardFrequency,
                    SS = 60,
                    LS = "",
                    LT = "",
                    FS = true,
                    IM = ""
                };
                // The pid is copied only when canonical; otherwise the property keeps its default.
                if (CoreSeamBridge.NewProject.IsCanonical(r.ServerPid))
                    newSite.Pid = r.ServerPid;
                newSite.MyOn = false;
                newSite.MyPaEnc = "";
                newSite.MyPa = "";
                lock (CoreBoot.ConfigLock)
                {
                    cfg.Sites[r.Name] = newSite;
                }
                // The save is signalled after the lock is released, once the new entry is in
                // place.
                ShellBackgroundSignals.SaveConfig("new_project");
                // Started before the registry and Propagate steps so its retries run in the
                // background while the rest of this method continues; the task yields null on
                // success or a message.
                var connectionsTask = ConnectionsSaveNewProject(
                    r.Name, r.Protocol, r.Encryption, r.Host, r.Port,
                    r.User, r.RemoteRoot, r.Password);
                try
                {
                    FO.Log("WIZARD: nuovo progetto creato — " + r.Name
                        + " flow=Existing host=" + r.Host + " root=" + r.RemoteRoot + " folder=" + r.LocalFolder);
                }
                catch
                {
                }
                try
                {
                    if (uid != "")
                    {
                        // The id computed from the site name is used for both the pending-add
                        // registry entry and the project json.
                        var pidNewP = ProjectMetadataStore.DeriveProjectId(r.Name);
                        ProjectRegistryStore.MarkPendingAdd(uid, r.Name, pidNewP, r.Name,
                            CoreProjectsService.WorkstationLabel, "projects/" + r.Name);
                        FO.Log("LANE8 REGISTRY: MarkPendingAdd site=" + r.Name + " status=pending_add");
                        // project json is written only for a signed-in user, and a failure here is
                        // ignored.
                        try { ProjectMetadataStore.WriteProjectJson(_svc.BaseDir, r.Name, pidNewP, r.Name, "", System.DateTime.UtcNow); } catch { }
                    }
                }
                catch (Exception regEx) { try { FO.Log("LANE8 REGISTRY MarkPendingAdd err site=" + r.Name + " ex=" + regEx.Message); } catch { } }
                try { ProjectRegistryStore.ClearTombstone(uid, r.Name); } catch { }
                // If the registry still does not list the site after MarkPendingAdd (names
                // compared case-insensitively), it is upserted as active with version 0 so the
                // project is visible.
                try
                {
                    if (uid != "" && !ProjectRegistryStore.GetVisibleProjects(uid)
                        .Exists(p => p != null && string.Equals(p.SiteName, r.Name, StringComparison.OrdinalIgnoreCase)))
                    {
                        ProjectRegistryStore.UpsertActive(uid, r.Name, ProjectMetadataStore.DeriveProjectId(r.Name), r.Name,
                            Environment.MachineName, 0);
                        FO.Log("LANE8 REGISTRY: forced-visible after pending_add refusal site=" + r.Name);
                    }
                }
                catch
                {
                }
                _svc.RaiseChanged();
                // OpenRules stays false unless Propagate registers the project;
                // ConnectionsNotSaved hands the background task to the caller.
                var outcome = new CreateOutcome { Ok = true, ProjectName = r.Name, ConnectionsNotSaved = connectionsTask, OpenRules = false };
                if (token != "")
                {
                    // A response passed in wins over the one kept on the draft; after a server
                    // create both hold the same answer, so Propagate does not add the project a
                    // second time.
                    Propagate(r.Name, newSite, serverAddResponse ?? r.ServerAddResponse, outcome);
                }
                SetStatus(ProjectsText.CreatedStatus(r.Name));
                return outcome;
            }
            catch (Exception ex)
            {
                try
                {
                    FO.Log("WIZARD: errore creazione progetto — " + ex.Message);
                }
                catch
                {
                }
                return Error("Error", ProjectsText.CouldNotCreate(ex.Message));
            }
        }

        /// <summary>
        /// Asks the server to create the project for the draft and hands the result to
        /// FinishServerCreate. When signed out it returns an error without contacting the server.
        /// </summary>
        internal CreateOutcome StartServerCreate(HostingDraft r)
        {
            string token = Token;
            if (token == "") return Error("Project not created",
                CoreSeamBridge.NewProject.NotCreatedText(r.Name, "not signed in to GalsaTra"));
            // A second create for the same wizard while the server still answers the first is refused.
            if (Interlocked.CompareExchange(ref _serverCreating, 1, 0) != 0)
            {
                try
                {
                    FO.Log("NEW_PROJECT_SERVER_CREATE_BUSY creating=" + _serverCreatingSite + " asked=" + r.Name);
                }
                catch
                {
                }
                string busy = ProjectsText.StillCreating(_serverCreatingSite, r.Name);
                SetStatus(busy);
                return Error("Creating project...", busy);
            }
            try
            {
                _serverCreatingSite = r.Name ?? "";
                SetStatus(CoreSeamBridge.NewProject.CreatingStatus(r.Name));
                var site = r.Name;
                var ws = CoreProjectsService.WorkstationLabel;
                ApiResponse resp = null;
                // Reused for the first attempt and for the retry: an empty protocol is sent as FTP
                // and an empty remote root as "/".
                Func<ApiResponse> add = () => AuthClient.ProjectsAdd(
                    token, site,
                    CoreSeamBridge.Workspace.ForAccount(site),
                    site,
                    r.Host ?? "",
                    string.IsNullOrEmpty(r.Protocol) ? "FTP" : r.Protocol,
                    string.IsNullOrEmpty(r.RemoteRoot) ? "/" : r.RemoteRoot,
                    ws);
                CoreSeamBridge.Workspace.AddOutcome o;
                try
                {
                    // Gets the first add result, a retry that updates the status before adding
                    // again, and a membership pid lookup; resp is passed by ref so the response
                    // the decision rests on comes back for FinishServerCreate.
                    o = CoreSeamBridge.Workspace.DecideReconciling(
                        add(),
                        () =>
                        {
                            SetStatus(CoreSeamBridge.NewProject.CheckingStatus(site));
                            return add();
                        },
                        () => MembershipPidOf(site),
                        ref resp);
                    // After a create the project list is refreshed and membership invalidated; the
                    // results are not used here and failures are ignored.
                    if (o.Kind == "Created")
                    {
                        try
                        {
                            AuthClient.ProjectsList(token);
                        }
                        catch
                        {
                        }
                        try
                        {
                            CoreSeamBridge.Workspace.MembershipInvalidate();
                        }
                        catch
                        {
                        }
                    }
                }
                catch (Exception addEx)
                {
                    // An exception during the add becomes an uncertain outcome carrying the
                    // exception message, so the user is told the project was not confirmed and can
                    // retry.
                    o = new CoreSeamBridge.Workspace.AddOutcome
                    {
                        Why = addEx.Message,
                        Uncertain = true
                    };
                }
                try
                {
                    FO.Log("NEW_PROJECT_SERVER_CREATE site=" + site
                        + " kind=" + o.Kind + " pid=" + o.Pid
                        + (o.FromList ? " from_list" : "")
                        + (o.FieldMissing ? " field_missing" : "")
                        + (o.Uncertain ? " uncertain" : "")
                        + (o.Reconciled ? " reconciled" : "")
                        + (o.Kind == "Created" ? "" : " why=" + o.Why));
                }
                catch
                {
                }
                // The flag is still held while FinishServerCreate runs, including a re-entered
                // OnWizardComplete, and the finally releases it only after that chain returns.
                return FinishServerCreate(r, resp, o);
            }
            finally
            {
                Interlocked.Exchange(ref _serverCreating, 0);
            }
        }

        /// <summary>
        /// Maps the add outcome to the next step: store the pid and complete locally, end the
        /// session, offer a restore, or offer a retry.
        /// </summary>
        private CreateOutcome FinishServerCreate(HostingDraft r, ApiResponse resp,
            CoreSeamBridge.Workspace.AddOutcome o)
        {
            try
            {
                switch (o.Kind)
                {
                    case "Created":
                        // With a canonical pid on the draft, the re-entered OnWizardComplete skips
                        // server creation and writes the local site.
                        r.ServerPid = o.Pid;
                        r.ServerAddResponse = resp;
                        return OnWizardComplete(r, resp);
                    case "SessionEnded":
                        SetStatus(ProjectsText.SessionEndedStatus(o.Uncertain));
                        var ended = Error(o.Uncertain ? "Project not confirmed" : "Project not created",
                            CoreSeamBridge.Workspace.SessionEndedText(o.Why, o.Uncertain));
                        // The session is cleared only after the message has been shown.
                        ended.AfterMessage = () => CoreBoot.ClearSession("project_add_session_ended");
                        return ended;
                    case "Tombstoned":
                        // RestoreTried is set only after a restore succeeds, so a project that
                        // still reports as deleted after one restore gets an error instead of a
                        // second restore offer.
                        if (!r.RestoreTried)
                        {
                            return Ask(new CreateQuestion
                            {
                                Title = "Restore project",
                                Text = ProjectsText.RestoreBody(r.Name),
                                Ok = "Restore",
                                Cancel = "Cancel",
                                CancelStatus = ProjectsText.StaysDeletedStatus(r.Name),
                                Next = Later(() => StartServerRestoreThenCreate(r))
                            });
                        }
                        try
                        {
                            FO.Log("NEW_PROJECT_RESTORED_STILL_DELETED site=" + r.Name + " why=" + o.Why);
                        }
                        catch
                        {
                        }
                        SetStatus(ProjectsText.StillDeletedStatus(r.Name));
                        return Error("Project not created",
                            ProjectsText.RestoredStillDeleted(r.Name, o.Why));
                    default:
                        // An uncertain answer means the project may exist anyway; both branches
                        // offer Retry, which runs StartServerCreate again with the same draft.
                        if (o.Uncertain)
                        {
                            SetStatus(ProjectsText.NotConfirmedStatus(r.Name));
                            return Ask(new CreateQuestion
                            {
                                Title = "Project not confirmed",
                                Text = CoreSeamBridge.NewProject.UncertainText(r.Name, o.Why, o.Reconciled),
                                Ok = "Retry",
                                Cancel = "Cancel",
                                Next = Later(() => StartServerCreate(r))
                            });
                        }
                        SetStatus(ProjectsText.NotCreatedStatus(r.Name));
                        return Ask(new CreateQuestion
                        {
                            Title = "Project not created",
                            Text = CoreSeamBridge.NewProject.NotCreatedText(r.Name, o.Why),
                            Ok = "Retry",
                            Cancel = "Cancel",
                            Next = Later(() => StartServerCreate(r))
                        });
                }
            }
            catch (Exception ex)
            {
                try
                {
                    FO.Log("NEW_PROJECT_SERVER_CREATE_FINISH_ERR site=" + r.Name + " ex=" + ex.Message);
                }
                catch
                {
                }
                return Error("Error", ProjectsText.CouldNotCreate(ex.Message));
            }
        }

        /// <summary>
        /// Restores a project the server reports as deleted, then retries the create. When signed
        /// out it returns an empty outcome, so no error or question is shown.
        /// </summary>
        internal CreateOutcome StartServerRestoreThenCreate(HostingDraft r)
        {
            string token = Token;
            if (token == "") return new CreateOutcome();
            var site = r.Name;
            var ws = CoreProjectsService.WorkstationLabel;
            ApiResponse resp = null;
            bool restoreUncertain = false, readError = false;
            Func<ApiResponse> restore = () =>
                AuthClient.ProjectsRestore(token, site,
                    CoreSeamBridge.Workspace.ForAccount(site), ws);
            try
            {
                // RestoreReconciling gets the first restore answer and a way to ask again, and
                // reports through restoreUncertain when it cannot tell whether the restore took
                // effect.
                resp = CoreSeamBridge.NewProject.RestoreReconciling(restore(), restore, ref restoreUncertain);
            }
            catch (Exception rex)
            {
                // A thrown exception counts as uncertain and as a read error, and the negated flag
                // is passed to the question text.
                restoreUncertain = true;
                readError = true;
                try { FO.Log("NEW_PROJECT_RESTORE exception site=" + site + " ex=" + rex.Message); } catch { }
            }
            try
            {
                FO.Log("NEW_PROJECT_RESTORE site=" + site + " result=" + (resp != null ? resp.Code : "(null)") + " http=" + (resp != null ? resp.HttpStatus.ToString() : "n/a") + (restoreUncertain ? " uncertain" : ""));
            }
            catch { }
            // After a confirmed restore the local registry tombstone is cleared and RestoreTried
            // is set before the create is retried.
            if (resp != null && resp.Ok)
            {
                try
                {
                    string uid2 = UserId;
                    if (uid2 != "") ProjectRegistryStore.ClearTombstone(uid2, site);
                }
                catch { }
                r.RestoreTried = true;
                return StartServerCreate(r);
            }
            if (restoreUncertain)
            {
                return Ask(new CreateQuestion
                {
                    Title = "Project not confirmed",
                    Text = CoreSeamBridge.NewProject.RestoreUncertainText(site,
                        CoreSeamBridge.NewProject.UncertainWhy(resp, 30000), !readError),
                    Ok = "Retry",
                    Cancel = "Cancel",
                    Next = Later(() => StartServerRestoreThenCreate(r))
                });
            }
            // Any other definitive refusal: say so and let the user retry.
            string detail = resp != null ? resp.Describe() : "no answer from GalsaTra";
            return Ask(new CreateQuestion
            {
                Title = "Project not created",
                Text = CoreSeamBridge.NewProject.NotCreatedText(site, "the project was not restored (" + detail + ")"),
                Ok = "Retry",
                Cancel = "Cancel",
                Next = Later(() => StartServerRestoreThenCreate(r))
            });
        }

        /// <summary>
        /// Invalidates membership first so the pid is looked up afresh; "" stands for not found or
        /// failed.
        /// </summary>
        private static string MembershipPidOf(string site)
        {
            try
            {
                CoreSeamBridge.Workspace.MembershipInvalidate();
                string pid;
                return CoreSeamBridge.Workspace.PidFromMembership(site, out pid) ? (pid ?? "") : "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Registers a locally created project with the server and writes the result into o: on
        /// success OpenRules is set, a 410 sets a restore question, a session-ending answer sets an
        /// error that clears the session, and other failures set a retry question. It runs
        /// synchronously and may block on network calls. A null response or an exception leaves o
        /// as it was.
        /// </summary>
        private void Propagate(string site, SC sc, ApiResponse answered, CreateOutcome o)
        {
            string token = Token;
            string uid = UserId;
            string ws = CoreProjectsService.WorkstationLabel;
            int seenVersion = 0;
            // The last registry version seen by the shell is preferred; otherwise the version from
            // the locally stored snapshot is used, and 0 if neither can be read.
            if (!ShellBackgroundSignals.TryLastSeenRegistryVersion(out seenVersion))
            {
                seenVersion = 0;
                try
                {
                    ProjectRegistryStore.RegistrySnapshot snap = ProjectRegistryStore.Load(uid);
                    if (snap != null)
                        seenVersion = snap.RegistryVersion;
                }
                catch
                {
                }
            }
            try
            {
                string projectId = CoreSeamBridge.Workspace.ForAccount(site);
                // A UTC timestamp with a trailing Z, used only by the fallback call.
                string createdAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                string host = sc.Ho ?? "";
                string protocol = sc.Pr ?? "FTP";
                string root = sc.Ro ?? "/";
                ApiResponse resp = answered ?? AuthClient.ProjectsAdd(token, site, projectId, site, host, protocol, root, ws);
                bool ok = resp != null && resp.Ok;
                try
                {
                    FO.Log("LANE9_1 PROJECT_ADD_PRIMARY site=" + site + " endpoint=/api/projects/add.php result=" + (resp != null ? resp.Code : "(null)") + " http=" + (resp != null ? resp.HttpStatus.ToString() : "n/a"));
                }
                catch
                {
                }
                // The fallback call is tried only when the server answered with something other
                // than 410. A null response skips it, and a 410 is kept for the restore prompt.
                if (!ok && resp != null && resp.HttpStatus != 410)
                {
                    try
                    {
                        FO.Log("LANE9_1 PROJECT_ADD_FALLBACK_LEGACY site=" + site + " reason=primary_endpoint_failed code=" + (resp.Code ?? "(null)"));
                    }
                    catch
                    {
                    }
                    try
                    {
                        resp = AuthClient.AddProjectConfig(token, sc, site, projectId, site, createdAt, ws, seenVersion);
                        ok = resp != null && resp.Ok;
                    }
                    catch (Exception fex)
                    {
                        try
                        {
                            FO.Log("LANE9_1 ADD_FALLBACK_LEGACY exception site=" + site + " ex=" + fex.Message);
                        }
                        catch
                        {
                        }
                    }
                }
                // Example: the add answers HTTP 410, so no fallback runs, tombstoned is true, and
                // o.Ask becomes the restore question while o.Ok stays true.
                bool tombstoned = !ok && resp != null && resp.HttpStatus == 410;
                if (tombstoned)
                {
                    try
                    {
                        FO.Log("LANE9_5 PROJECT_ADD_TOMBSTONED_DETECTED site=" + site + " → wizard restore prompt required (no silent success)");
                    }
                    catch
                    {
                    }
                    // Declining only writes a log entry; accepting runs LaneRestore on the
                    // thread pool.
                    o.Ask = new CreateQuestion
                    {
                        Title = "Restore project",
                        Text = ProjectsText.RestoreBodyLane(site),
                        Ok = "Restore",
                        Cancel = "Cancel",
                        Declined = () =>
                        {
                            try
                            {
                                FO.Log("LANE9_5 PROJECT_RESTORE_USER_DECLINED site=" + site);
                            }
                            catch
                            {
                            }
                        },
                        Next = Later(() => LaneRestore(site, projectId, ws))
                    };
                }
                // Covers success from either the first call or the fallback. The version returned
                // by the server is recorded as seen and marked active in the local registry.
                if (resp != null && resp.Ok)
                {
                    int version = resp.DataInt("registry_version");
                    ShellBackgroundSignals.NoteRegistryVersion(uid, version);
                    try
                    {
                        if (uid != "")
                        {
                            ProjectRegistryStore.MarkActive(uid, site, version);
                            FO.Log("LANE8 REGISTRY: MarkActive site=" + site + " registry_version=" + version.ToString());
                        }
                    }
                    catch (Exception mex)
                    {
                        try
                        {
                            FO.Log("LANE8 REGISTRY MarkActive err site=" + site + " ex=" + mex.Message);
                        }
                        catch
                        {
                        }
                    }
                    // The role of the added or accepted project (remove/leave, Settings) is read
                    // from the cloud list into the role maps, as the sign-in hydration reads every
                    // other project's role.
                    try
                    {
                        var roles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        var iamRoles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        CloudProjectRegistryHydrator.ExtractRoles(AuthClient.ProjectsList(token).RawBody, roles, iamRoles);
                        lock (CloudProjectRegistryHydrator.ProjectRoles)
                        {
                            if (roles.TryGetValue(site, out string role)) CloudProjectRegistryHydrator.ProjectRoles[site] = role;
                            if (iamRoles.TryGetValue(site, out string iamRole)) CloudProjectRegistryHydrator.ProjectIamRoles[site] = iamRole;
                        }
                    }
                    catch
                    {
                    }
                    try
                    {
                        ProjectRegistryPoller.TriggerBurst("project_add:" + site);
                    }
                    catch
                    {
                    }
                    o.OpenRules = true;
                }
                else if (!tombstoned && resp != null)
                {
                    bool sessionEnding = CoreSeamBridge.NewProject.IsSessionEndingResponse(resp);
                    string failure = ProjectAddFailureText(resp);
                    if (sessionEnding)
                    {
                        o.ErrorTitle = "Cloud sync incomplete";
                        o.ErrorText = failure;
                        o.AfterMessage = () => CoreBoot.ClearSession("project_add_session_ended");
                    }
                    else
                    {
                        o.Ask = OfferProjectAddRetry(site, sc, ws, failure);
                    }
                }
            }
            catch (Exception ex)
            {
                try
                {
                    FO.Log("LANE9_1 PROJECT_ADD exception site=" + site + " ex=" + ex.Message);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Registers a project that already exists locally. It returns Ok without contacting the
        /// server when the site is empty, sc is null or the user is signed out, and OpenRules is
        /// forced back to false even after a successful add.
        /// </summary>
        internal CreateOutcome PropagateInvite(string site, SC sc)
        {
            var outcome = new CreateOutcome { Ok = true, ProjectName = site ?? "", OpenRules = false };
            if (string.IsNullOrEmpty(site) || sc == null || Token == "")
                return outcome;
            Propagate(site, sc, null, outcome);
            outcome.OpenRules = false;
            return outcome;
        }

        /// <summary>
        /// Restores a deleted project by its account-scoped id. On success it records the registry
        /// version and upserts the project as active; on a failed answer it sets an error. An
        /// exception is only logged and the Ok outcome comes back unchanged.
        /// </summary>
        private CreateOutcome LaneRestore(string site, string projectId, string ws)
        {
            var outcome = new CreateOutcome { Ok = true, ProjectName = site, OpenRules = false };
            string token = Token;
            string uid = UserId;
            try
            {
                ApiResponse resp = AuthClient.ProjectsRestore(token, site, projectId, ws);
                bool ok = resp != null && resp.Ok;
                try
                {
                    FO.Log("LANE9_5 PROJECT_RESTORE site=" + site + " result=" + (resp != null ? resp.Code : "(null)") + " http=" + (resp != null ? resp.HttpStatus.ToString() : "n/a"));
                }
                catch
                {
                }
                if (ok)
                {
                    int version = resp.DataInt("registry_version");
                    ShellBackgroundSignals.NoteRegistryVersion(uid, version);
                    try
                    {
                        if (uid != "")
                        {
                            ProjectRegistryStore.UpsertActive(uid, site, projectId, site, ws, version);
                            FO.Log("LANE9_5 REGISTRY: UpsertActive(restored) site=" + site + " registry_version=" + version.ToString());
                        }
                    }
                    catch (Exception uex)
                    {
                        try
                        {
                            FO.Log("LANE9_5 REGISTRY UpsertActive(restored) err site=" + site + " ex=" + uex.Message);
                        }
                        catch
                        {
                        }
                    }
                    try
                    {
                        ProjectRegistryPoller.TriggerBurst("project_restore:" + site);
                    }
                    catch
                    {
                    }
                    _svc.RaiseChanged();
                    SetStatus(ProjectsText.Restored(site));
                }
                else
                {
                    try
                    {
                        FO.Log("LANE9_5 PROJECT_RESTORE_FAIL site=" + site + " code=" + (resp == null ? "(null)" : (resp.Code ?? "")));
                    }
                    catch
                    {
                    }
                    outcome.ErrorTitle = "Restore failed";
                    outcome.ErrorText = "Restore did not succeed. Check your connection and try again.";
                }
            }
            catch (Exception ex)
            {
                try
                {
                    FO.Log("LANE9_5 PROJECT_RESTORE exception site=" + site + " ex=" + ex.Message);
                }
                catch
                {
                }
            }
            return outcome;
        }

        /// <summary>
        /// A null response is described as no answer. A session-ending response gets the sign-in
        /// text, and anything else gets the text saying the project exists only on this PC.
        /// </summary>
        internal static string ProjectAddFailureText(ApiResponse r)
        {
            string detail = r == null ? "no answer from GalsaTra" : r.Describe();
            if (CoreSeamBridge.NewProject.IsSessionEndingResponse(r))
                return "Your GalsaTra session has ended (" + detail + "). Sign in again and add the project again: for now it exists only on this PC.";
            return "The project was created on this PC, but the control plane did not register it: " + detail + ".\n\nNothing retries this automatically. Until it is registered the project exists only on this PC: your other PCs and the project's managers do not see it.";
        }

        /// <summary>
        /// Declining only logs. Each failed retry returns a fresh copy of this question, so
        /// retrying continues until the add succeeds, the server answers 410, the session ends, or
        /// the user declines.
        /// </summary>
        private CreateQuestion OfferProjectAddRetry(string site, SC sc, string ws, string msg)
        {
            return new CreateQuestion
            {
                Title = "Cloud sync incomplete",
                Text = ProjectsText.RetryNowQuestion(msg),
                Ok = "Retry now",
                Cancel = "Not now",
                Declined = () =>
                {
                    try
                    {
                        FO.Log("PROJECT_ADD_RETRY_DECLINED site=" + site);
                    }
                    catch
                    {
                    }
                },
                Next = Later(() => RetryProjectAdd(site, sc, ws))
            };
        }

        /// <summary>
        /// Sends the add again with values from the stored site, using the same defaults as the
        /// first attempt (FTP and "/") when sc or its fields are null; when signed out it returns
        /// Ok without contacting the server.
        /// </summary>
        private CreateOutcome RetryProjectAdd(string site, SC sc, string ws)
        {
            var outcome = new CreateOutcome { Ok = true, ProjectName = site, OpenRules = false };
            string token = Token;
            string uid = UserId;
            if (token == "")
                return outcome;
            ApiResponse resp = null;
            try
            {
                resp = AuthClient.ProjectsAdd(token, site,
                    CoreSeamBridge.Workspace.ForAccount(site),
                    site,
                    sc == null ? "" : (sc.Ho ?? ""),
                    sc == null ? "FTP" : (sc.Pr ?? "FTP"),
                    sc == null ? "/" : (sc.Ro ?? "/"),
                    ws ?? "");
            }
            catch (Exception ex)
            {
                try
                {
                    FO.Log("PROJECT_ADD_RETRY exception site=" + site + " ex=" + ex.Message);
                }
                catch
                {
                }
            }
            try
            {
                FO.Log("PROJECT_ADD_RETRY site=" + site + " result=" + (resp != null ? resp.Code : "(null)") + " http=" + (resp != null ? resp.HttpStatus.ToString() : "n/a"));
            }
            catch
            {
            }
            if (resp != null && resp.Ok)
            {
                // If the version cannot be read it stays 0, and that 0 is what gets recorded.
                int version = 0;
                try
                {
                    version = resp.DataInt("registry_version");
                }
                catch
                {
                }
                ShellBackgroundSignals.NoteRegistryVersion(uid, version);
                try
                {
                    if (uid != "")
                        ProjectRegistryStore.MarkActive(uid, site, version);
                }
                catch
                {
                }
                try
                {
                    ProjectRegistryPoller.TriggerBurst("project_add_retry:" + site);
                }
                catch
                {
                }
                SetStatus(ProjectsText.RegisteredOnControlPlane(site));
                _svc.RaiseChanged();
            }
            else if (resp != null && !resp.TransportError && resp.HttpStatus == 410)
            {
                outcome.ErrorTitle = "Cloud sync incomplete";
                outcome.ErrorText = ProjectsText.DeletedInThePast(resp.Describe());
            }
            else if (CoreSeamBridge.NewProject.IsSessionEndingResponse(resp))
            {
                outcome.ErrorTitle = "Cloud sync incomplete";
                outcome.ErrorText = ProjectAddFailureText(resp);
                outcome.AfterMessage = () => CoreBoot.ClearSession("project_add_retry_session_ended");
            }
            else
            {
                outcome.Ask = OfferProjectAddRetry(site, sc, ws, ProjectAddFailureText(resp));
            }
            return outcome;
        }

        /// <summary>
        /// Pushes the new project's hosting details to the server-side connections store in the
        /// background. The task yields null on success or a user message on failure, and without a
        /// token or site it returns a completed task with that message and no network call.
        /// </summary>
        private Tasks.Task<string> ConnectionsSaveNewProject(
            string site,
            string protocol,
            string encryption,
            string host,
            int port,
            string user,
            string remoteRoot,
            string ftpPassword)
        {
            string bearer = Token;
            if (string.IsNullOrEmpty(bearer) || string.IsNullOrEmpty(site))
                return Tasks.Task.FromResult<string>(
                    ProjectsText.ConnectionsNotSaved(site,
                        "not signed in to GalsaTra"));
            // A null wait list becomes one zero wait: a single immediate attempt.
            int[] waits = ConnectionsWaitsMs ?? new int[1];
            string root = string.IsNullOrEmpty(remoteRoot) ? "/" : remoteRoot;
            return Tasks.Task.Run<string>(() =>
            {
                try
                {
                    string err = "";
                    CoreSeamBridge.Workspace.Connections target = null;
                    // With no host there is nothing to upsert, so reading the server's current
                    // connections state is enough to finish.
                    var hostingWin = string.IsNullOrEmpty(host);
                    bool done = false;
                    foreach (int wait in waits)
                    {
                        // The sleep blocks a thread-pool thread; with the default waits a fully
                        // failing run sleeps 5 s, 20 s and 60 s between its four attempts.
                        if (wait > 0)
                        {
                            System.Threading.Thread.Sleep(wait);
                        }
                        try
                        {
                            CoreSeamBridge.Workspace.Connections rn =
                                CoreSeamBridge.Workspace.GetConnections(bearer, site);
                            // A read that fails or carries no state counts as a failed attempt;
                            // its description is kept as the last error and the loop moves to the
                            // next wait.
                            if (rn == null || !rn.Ok || !rn.HasState)
                            {
                                err = rn != null
                                    ? rn.Describe()
                                    : "Offline: the connections of this project are kept on the GalsaTra server, and changing them needs the server. Nothing was changed: try again when GalsaTra is online.";
                                continue;
                            }
                            target = rn;
                            var rev = rn.Revision;
                            if (!hostingWin)
                            {
                                // The revision just read is sent with the upsert, and an empty
                                // password is sent as null.
                                var reply = CoreSeamBridge.Workspace.UpsertHosting(bearer, site,
                                    protocol, encryption, host, port, user, root,
                                    string.IsNullOrEmpty(ftpPassword) ? null : ftpPassword, rev);
                                if (reply == null || !reply.Ok)
                                {
                                    err = reply != null
                                        ? reply.Describe()
                                        : "Offline: the connections of this project are kept on the GalsaTra server, and changing them needs the server. Nothing was changed: try again when GalsaTra is online.";
                                    // A rejected upsert that still returns state replaces target,
                                    // so the newest server state is applied after the loop even if
                                    // every attempt fails.
                                    if (reply != null && reply.HasState)
                                        target = reply;
                                    continue;
                                }
                                hostingWin = true;
                                if (reply.HasState)
                                    target = reply;
                            }
                            done = true;
                            break;
                        }
                        catch (Exception exAttempt)
                        {
                            err = exAttempt.Message;
                        }
                    }
                    // The last state read is applied even after failure, while the saved-status
                    // message is shown only when an attempt finished.
                    if (target != null)
                    {
                        ApplyConnectionsState(site, target);
                    }
                    _svc.RaiseChanged();
                    if (done)
                        SetStatus(ProjectsText.ConnectionsSaved(site));
                    try
                    {
                        FO.Log("CONNECTIONS_NEW_PROJECT site=" + site + " done=" + done.ToString() + (done ? "" : " err=" + err));
                    }
                    catch
                    {
                    }
                    return done ? null : ProjectsText.ConnectionsNotSaved(site, err);
                }
                catch (Exception bex)
                {
                    try
                    {
                        FO.Log("CONNECTIONS_NEW_PROJECT_ERR site=" + site + " ex=" + bex.GetType().Name + " " + bex.Message);
                    }
                    catch
                    {
                    }
                    return null;
                }
            });
        }

        /// <summary>
        /// Stores the connections state and copies it onto the site's config entry, if the entry
        /// still exists, under the config lock; empty site, null or stateless input changes
        /// nothing.
        /// </summary>
        private static void ApplyConnectionsState(string site, CoreSeamBridge.Workspace.Connections c)
        {
            if (string.IsNullOrEmpty(site) || c == null || !c.HasState)
            {
                return;
            }
            CoreSeamBridge.Workspace.ConnectionsPut(site, c);
            AC cfg = CoreBoot.Config;
            lock (CoreBoot.ConfigLock)
            {
                SC sc;
                if (cfg != null && cfg.Sites != null && cfg.Sites.TryGetValue(site, out sc) && sc != null)
                {
                    CoreSeamBridge.Workspace.ConnectionsApplyToSite(sc, c);
                }
            }
        }
    }
}
