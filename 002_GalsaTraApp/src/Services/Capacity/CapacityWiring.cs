/*
 * Builds the capacity heartbeat service and supplies it with the operator's participation answer,
 * workload counts and main-window visibility. The participation answer comes from one lazily
 * created CoworkingPresence, which asks the coworking endpoint through AskServer and caches the
 * reply per person. The static CoworkingPresence.Changed event marks that cache stale and nudges
 * the heartbeat to send again, so a changed answer goes out without waiting. Attach needs a hub:
 * it registers the service, hooks the shell window and the exit event, and only then starts it.
 * ProviderStates turns a provider probe's findings into a ladder of states with a reason for
 * stopping short.
 */
using System;
using GalsaTra.App.Services.Workload;
using System.Text.Json.Nodes;
using GalsaTra.App.Controls;
using GalsaTra.App.Services;
using System.Collections.Generic;
using GalsaTra.App.Services.AgentHost;
using GalsaTra.App.Shell;

namespace GalsaTra.App.Services.Capacity
{
    public static class CapacityWiring
    {
        /// <summary>
        /// Returns null without any network call when there is no session or its token is empty, so
        /// CoworkingPresence treats the answer as unknown; otherwise it posts {"action": action}
        /// with the session token and 15000 as the last transport argument.
        /// </summary>
        private static bool? AskServer(string action)
        {
            var session = CoreBoot.Session;
            if (session == null || string.IsNullOrEmpty(session.Token)) { return null; }
            var body = new JsonObject { ["action"] = action }.ToJsonString();
            return ActiveAnywhere(WorkloadWiring.CoreTransport("/coord/coworking.php", body, session.Token, 15000));
        }

        // The server's active_anywhere answer; anything else is unknown (null).
        internal static bool? ActiveAnywhere(WorkloadHttpResult r)
        {
            // A non-200 status, a transport error or a reply from something other than the control
            // plane gives null rather than false, so a failing server is never read as a no.
            if (r.Status != 200 || r.TransportError || r.NotControlPlane) { return null; }
            try
            {
                // A null body is parsed as an empty string, which throws, and the catch below
                // turns that into null.
                var o = System.Text.Json.Nodes.JsonNode.Parse(r.Body ?? "") as JsonObject;
                // "ok" must be the boolean true and data.active_anywhere must be a boolean. For
                // example, {"ok":true,"data":{"active_anywhere":false}} gives false, while
                // "ok":"true" as a string or a missing data object falls through to null.
                if (o?["ok"] is JsonValue k && k.TryGetValue<bool>(out var okf) && okf &&
                    (o["data"] as JsonObject)?["active_anywhere"] is JsonValue v && v.TryGetValue<bool>(out var a))
                { return a; }
            }
            catch { return null; }
            return null;
        }

        // The operator's "participates" answer, shared by every reader and invalidated on each change.
        internal static readonly System.Lazy<CoworkingPresence> Presence =
            new(() =>
                {
                    // The person delegate gives null when signed out, which makes Participates
                    // answer false without asking; AskServer is the question, so answers come from
                    // the coworking endpoint.
                    var c = new CoworkingPresence(
                        CoreBoot.DataDir,
                        () => CoreBoot.Session is null ? null : CoworkingWiring.PersonRef(CoreBoot.UserId),
                        AskServer);
                    // Subscribed once inside the Lazy factory, so every Changed marks this single
                    // shared instance stale; this subscription is never removed.
                    CoworkingPresence.Changed += c.Invalidate;
                    return c;
                });

        /// <summary>
        /// Wires a heartbeat service to the hub and returns it already started; a null hub throws,
        /// while a null window or missing workload and lifecycle services are tolerated.
        /// </summary>
        internal static CapacityHeartbeatService Attach(IServiceHub hub, IShellWindow sw)
        {
            if (hub is null) { throw new ArgumentNullException(nameof(hub)); }
            // Reading Value here creates the shared presence and its Changed subscription before
            // the service can read Sharing.
            var presence = Presence.Value;
            // The workload service may be absent; then both counts report null and WorkReason
            // reports NOT_OBSERVABLE. Every option is a delegate, so each read sees current values
            // rather than a snapshot taken at attach time. WorkReason is OPT_OUT only when the
            // workload service is supported and its state is Off.
            var wl = hub.TryGet<WorkloadService>();
            var svc = new CapacityHeartbeatService(new CapacityHeartbeatOptions
            {
                Sharing = presence.Participates,
                Bearer = () => CoreBoot.Session is { } s ? s.Token : null,
                InstallationId = () => CoreBoot.InstallIdValue,
                WorkstationName = () =>
                {
                    // A failing machine-name lookup becomes null instead of throwing into the
                    // heartbeat.
                    try { return Platform.Current.Workstation.GetMachineName(); }
                    catch { return null; }
                },
                WindowVisible = () => _visible,
                AgentSessionsOpen = () => wl is null ? null : wl.AgentSessionsOpen,
                WorkUnitsRunning = () => wl is null ? null : wl.WorkUnitsRunning,
                WorkReason = () => wl is null || !wl.Supported
                    ? "NOT_OBSERVABLE"
                    : (wl.State == WorkloadState.Off ? "OPT_OUT" : "NOT_OBSERVABLE"),
                Transport = WorkloadWiring.CoreTransport,
                IsMac = OperatingSystem.IsMacOS()
            });
            hub.Register<CapacityHeartbeatService>(svc);
            // Each presence change also nudges the heartbeat; the handler is kept in a variable so
            // the exit handler can detach exactly this delegate.
            System.Action nudgeOnChange = () => svc.Nudge();
            CoworkingPresence.Changed += nudgeOnChange;
            // s is null when no window was given, and then _visible keeps its initial true.
            var s = sw;
            Action nudge = null;
            if (s != null)
            {
                nudge = () =>
                {
                    bool b;
                    // If reading IsShown throws, the window counts as shown.
                    try { b = s.IsShown; }
                    catch { b = true; }
                    // Only a real change of visibility updates the flag and nudges, so repeated
                    // window events with the same state send nothing extra.
                    if (b != _visible) { _visible = b; svc.Nudge(); }
                };
                // The first check is posted to the UI thread to bring _visible in line with the
                // window's actual state; if posting fails, the flag keeps its last value until the
                // window raises Changed.
                try { Avalonia.Threading.Dispatcher.UIThread.Post(nudge); } catch { }
                s.Changed += nudge;
            }

            var life = hub.TryGet<IShellLifecycle>();
            if (life != null)
            {
                // On exit the presence-change handler is detached and the service is stopped.
                life.Exiting += () => { CoworkingPresence.Changed -= nudgeOnChange; svc.Stop(); };
            }
            // Started last, after every hook is in place, so the first send already sees
            // visibility and presence changes.
            svc.Start();
            return svc;
        }

        /// <summary>
        /// One flag shared by every Attach call; volatile because it is written by the window
        /// callback and read through the WindowVisible delegate, which may run on another thread.
        /// It starts true so a host without a window reports visible.
        /// </summary>
        private static volatile bool _visible = true;
    }

    // The operator's "participates" answer, read from coworking.php and kept for a minute.
    //  - An unknown answer is never taken as a yes.
    //  - An opt-out found in the local settings is sent to the server once per person; after the
    //    server has answered, the person is noted in a marker file in the data folder.
    public sealed class CoworkingPresence
    {
        /// <summary>
        /// Null delegates get defaults: no person (Participates then answers false), an unknown
        /// answer for every question, and the system UTC clock.
        /// </summary>
        public CoworkingPresence(string dataDir, Func<string> person, Func<string, bool?> ask,
                                 Func<DateTime> utcNow = null)
        {
            _data = dataDir;
            _person = person ?? (() => null);
            _ask = ask ?? (_ => null);
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
        }

        /// <summary>
        /// Relative to the data folder, one person per line, appended to and never rewritten here.
        /// </summary>
        public const string MarkFile = "coworking_choice_504.txt";
        /// <summary>
        /// How long a known answer is reused without asking the server again.
        /// </summary>
        public TimeSpan Fresh = TimeSpan.FromSeconds(60);
        /// <summary>
        /// The minimum gap between two asks while no fresh answer is held, so an unreachable server
        /// is not asked on every read.
        /// </summary>
        public TimeSpan Retry = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Static, so one raise reaches every instance and the heartbeat nudge attached in
        /// CapacityWiring.
        /// </summary>
        public static event Action Changed;

        // Tells every listener that the answer may have changed; the next read asks again.
        public static void RaiseChanged()
        {
            // Exceptions from handlers are swallowed here; a multicast invocation stops at the
            // first handler that throws, so later handlers are then not called.
            try { Changed?.Invoke(); } catch { }
        }

        private readonly string _data;
        private readonly Func<string> _person;
        private readonly Func<string, bool?> _ask;
        private readonly Func<DateTime> _utcNow;
        private readonly object _lk = new();

        /// <summary>
        /// The person the cached answer belongs to; a different person resets the cache.
        /// </summary>
        private string _for;
        /// <summary>
        /// The last answer the server actually gave; null until one arrives.
        /// </summary>
        private bool? _active;
        private DateTime _readAt = DateTime.MinValue;
        private DateTime _triedAt = DateTime.MinValue;
        /// <summary>
        /// Set by Invalidate from any thread without taking _lk, hence volatile.
        /// </summary>
        private volatile bool _stale;
        // People whose opt-out the server has already heard about in this run.
        private readonly HashSet<string> _done = new(StringComparer.Ordinal);

        /// <summary>
        /// Leaves _active as it is; it only makes the next Participates skip both the fresh-cache
        /// and retry checks.
        /// </summary>
        public void Invalidate() { _stale = true; }

        // The cached answer while it is fresh; otherwise asks the server, falling back to the last
        // known answer (false if none) while the server cannot be read.
        public bool Participates()
        {
            // The whole read, including the server call, runs under the lock, so concurrent
            // callers wait instead of asking twice.
            lock (_lk)
            {
                var p = _person();
                if (string.IsNullOrEmpty(p)) { return false; }
                var now = _utcNow();
                if (_for != p)
                {
                    _for = p; _active = null; _readAt = _triedAt = DateTime.MinValue;
                }

                var pending = PendingFor(p);
                // A cache hit needs no pending opt-out, no stale mark, a known answer and an age
                // under Fresh: an answer read at 10:00:00 is returned without asking at 10:00:45,
                // but not at 10:01:05.
                if (!pending && !_stale && _active.HasValue && (now - _readAt) < Fresh)
                {
                    return _active.Value;
                }
                // Within Retry of the last ask no new ask is made: after a failed ask at 10:00:00,
                // a read at 10:00:20 returns the last known answer, or false if there is none or
                // an opt-out is pending.
                if (!_stale && (now - _triedAt) < Retry)
                {
                    return !pending && _active.GetValueOrDefault();
                }
                _stale = false;
                _triedAt = now;
                bool? r;
                // A pending opt-out is sent as "suspend_unset" in place of "summary", so one call
                // both tells the server and returns the answer.
                try { r = _ask(pending ? "suspend_unset" : "summary"); }
                catch { r = null; }
                // If the signed-in person changed during the call, the answer is dropped and false
                // returned, so it is never stored for the wrong person.
                if (_person() != p) { return false; }
                // An unknown answer keeps the last known one but never reads as yes while the
                // opt-out is still pending.
                if (!r.HasValue) { return !pending && _active.GetValueOrDefault(); }
                // Only an answered suspend_unset marks the person done, so a failed send is tried
                // again once Retry has passed.
                if (pending) { MarkDone(p); }
                _active = r; _readAt = now;
                return r.Value;
            }
        }

        // The local settings show an opt-out that the server has not been told about yet.
        public bool Pending
        {
            // Reads without _lk, so it may run alongside Participates; _done has its own lock for
            // that reason.
            get
            {
                var p = _person();
                return !string.IsNullOrEmpty(p) && PendingFor(p);
            }
        }

        /// <summary>
        /// Pending only when the person is not done in this run, the local settings are off, and
        /// the marker file does not list the person.
        /// </summary>
        private bool PendingFor(string p)
        {
            lock (_done) { if (_done.Contains(p)) { return false; } }
            if (LegacyOff(_data))
            {
                return !Marked(p);
            }
            return false;
        }
        private bool Marked(string p)
        {
            try
            {
                var f = System.IO.Path.Combine(_data, MarkFile);
                // A line matches only if it equals the person after trimming; a read failure
                // counts as not marked, so the opt-out is sent again.
                return System.IO.File.Exists(f) && System.Linq.Enumerable.Any(
                    System.IO.File.ReadAllLines(f), l => l.Trim() == p);
            }
            catch { return false; }
        }
        private void MarkDone(string p)
        {
            // Recorded in memory first, so even if the append fails this run does not resend; a
            // later run would, since the file lacks the person.
            lock (_done) { _done.Add(p); }
            try
            {
                System.IO.File.AppendAllText(
                    System.IO.Path.Combine(_data, MarkFile), p + System.Environment.NewLine,
                    new System.Text.UTF8Encoding(false));
            }
            catch { }
        }

        // True when the settings in the data folder switch capacity sharing off or pause it, or when
        // they cannot be read (no folder, an unreadable file, or only a corrupt copy left behind).
        public static bool LegacyOff(string dataDir)
        {
            // No data folder counts as off.
            if (string.IsNullOrEmpty(dataDir)) { return true; }
            // Any exception, including malformed JSON, returns true, so an unreadable file never
            // reads as sharing on.
            try
            {
                var f = System.IO.Path.Combine(dataDir, "settings.json");
                // Opened with share-delete so a concurrent save is not blocked.
                string share = null, paused = null;
                if (System.IO.File.Exists(f))
                {
                    using (var fs = new System.IO.FileStream(f, System.IO.FileMode.Open,
                               System.IO.FileAccess.Read,
                               System.IO.FileShare.Read | System.IO.FileShare.Write | System.IO.FileShare.Delete))
                    using (var doc = System.Text.Json.JsonDocument.Parse(fs))
                    {
                        var r = doc.RootElement;
                        // A root that is not an object, or a "keys" value that is not an object,
                        // counts as off.
                        if (r.ValueKind != System.Text.Json.JsonValueKind.Object) { return true; }
                        if (r.TryGetProperty("keys", out var k))
                        {
                            if (k.ValueKind != System.Text.Json.JsonValueKind.Object) { return true; }
                            foreach (var cat in k.EnumerateObject())
                            {
                                // Only the Capacity and AgentCapacity categories are read, matched
                                // ignoring case; other categories are skipped even if malformed,
                                // but a matching one that is not an object counts as off.
                                var isCap = string.Equals(cat.Name, "Capacity", System.StringComparison.OrdinalIgnoreCase);
                                var isAgt = string.Equals(cat.Name, "AgentCapacity", System.StringComparison.OrdinalIgnoreCase);
                                if (!isCap && !isAgt) { continue; }
                                if (cat.Value.ValueKind != System.Text.Json.JsonValueKind.Object) { return true; }
                                foreach (var fld in cat.Value.EnumerateObject())
                                {
                                    // Non-string values become "?", which is neither "1" nor "0",
                                    // so "share_capacity": 1 written as a number counts as off.
                                    var v = fld.Value.ValueKind == System.Text.Json.JsonValueKind.String
                                        ? fld.Value.GetString() : "?";
                                    // If a field appears more than once, the last value read wins.
                                    if (isCap && string.Equals(fld.Name, "share_capacity", System.StringComparison.OrdinalIgnoreCase)) { share = v; }
                                    else if (isAgt && string.Equals(fld.Name, "paused", System.StringComparison.OrdinalIgnoreCase)) { paused = v; }
                                }
                            }
                        }
                    }
                }
                // Anything but exactly "1" (shared) / "0" (not paused) counts as off.
                if (share != null && share != "1") { return true; }
                // For example, share "1" with paused "0" passes both checks, while paused "1"
                // returns true.
                if (paused != null && paused != "0") { return true; }
                // No switch found, but a corrupt copy of the settings is left behind.
                if (share == null && paused == null && System.IO.Directory.Exists(dataDir) &&
                    System.Linq.Enumerable.Any(System.IO.Directory.EnumerateFiles(dataDir, "settings.json.corrupt-*")))
                {
                    // Any file matching settings.json.corrupt-* counts, even when settings.json
                    // itself is missing.
                    return true;
                }
                // A missing settings.json, or one with neither switch, counts as on when no
                // corrupt copy exists.
                return false;
            }
            catch { return true; }
        }
    }

    // The provider states, from not installed to ready, and the reasons a provider stops short.
    public static class ProviderStates
    {
        public const string NotInstalled = "NOT_INSTALLED";
        public const string Installed = "INSTALLED";
        public const string Launchable = "LAUNCHABLE";
        public const string Authenticated = "AUTHENTICATED";
        public const string Compatible = "COMPATIBLE";
        public const string Ready = "READY";
        /// <summary>
        /// Listed in ladder order from least to most ready, the same values as the constants above.
        /// </summary>
        public static readonly string[] All = {
            "NOT_INSTALLED", "INSTALLED", "LAUNCHABLE", "AUTHENTICATED", "COMPATIBLE", "READY"
        };
        public const string StoreApp = "STORE_APP";
        public const string NoSupportedPath = "NO_SUPPORTED_PATH";
        public const string LoginNotVerified = "LOGIN_NOT_VERIFIED";
        public const string NotSignedIn = "NOT_SIGNED_IN";
        public const string CompatibilityNotVerified = "COMPATIBILITY_NOT_VERIFIED";
        public const string NotCompatible = "NOT_COMPATIBLE";
        public static readonly string[] Reasons = {
            "STORE_APP", "NO_SUPPORTED_PATH", "LOGIN_NOT_VERIFIED",
            "NOT_SIGNED_IN", "COMPATIBILITY_NOT_VERIFIED", "NOT_COMPATIBLE"
        };

        // The furthest state the probe's findings reach, with the reason it stops there
        // (null when not installed or ready).
        public static string Of(bool installed, bool storeApp, bool launchable,
                                bool? signedIn, bool? compatible, out string reason)
        {
            reason = null;
            // NOT_INSTALLED only when the provider is neither installed nor launchable; a
            // launchable one that reports not installed still climbs the ladder.
            if (!installed && !launchable) { return NotInstalled; }
            if (!launchable)
            {
                // Installed but not launchable: the store-app flag picks STORE_APP, and otherwise
                // the reason is NO_SUPPORTED_PATH.
                reason = storeApp ? StoreApp : NoSupportedPath;
                return Installed;
            }
            if (signedIn != true)
            {
                // A false signedIn means NOT_SIGNED_IN and null means LOGIN_NOT_VERIFIED; for
                // example Of(true, false, true, true, null, out r) returns AUTHENTICATED with r =
                // COMPATIBILITY_NOT_VERIFIED.
                reason = signedIn == false ? NotSignedIn : LoginNotVerified;
                return Launchable;
            }
            if (compatible != true)
            {
                reason = compatible == false ? NotCompatible : CompatibilityNotVerified;
                return Authenticated;
            }
            // Ready leaves reason null, as does NOT_INSTALLED.
            return Ready;
        }
    }
}
