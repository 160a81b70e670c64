/*
 * Caches one server-held account flag for the signed-in user behind a single lock. Tick reads it
 * at most once per RefreshEveryMs, and SetAutoUpdateChecks writes it optimistically. Every
 * accessor first calls Scope under the lock, so a change in the User delegate's result wipes the
 * cache before any value is returned or stored. Both paths go through Transport and Parse. Tick
 * also sends a one-time "migrate" write when LegacyAutoUpdateOff reports an old opt-out and the
 * server holds no stored value. Changed is raised through Fire and LegacyMigrated through Done,
 * both routed via Marshal when it is set.
 */
using System;

namespace GalsaTra
{
    // Account-level preferences held on the server.
    //   get  POST /account/preferences.php {"action":"get"}
    //   set  POST /account/preferences.php
    //        {"action":"set","preferences":{"<key>":true|false}} (one key/call)
    internal static class AccountPrefs
    {
        internal const string Endpoint = "/account/preferences.php";
        internal const string AutoUpdate = "auto_update_checks";

        // Minimum interval between two server reads made by Tick.
        internal const int RefreshEveryMs = 600000;

        // Last-known server state, scoped to the user that produced it.
        private static readonly object _lk = new object();
        private static string _user = "";
        private static bool? _auto;
        private static bool _fromServer;
        /// <summary>
        /// long.MinValue means "never read", so the next Tick always fetches regardless of the
        /// clock value.
        /// </summary>
        private static long _readMs = long.MinValue;

        internal static Func<string> Bearer;
        internal static Func<string> User;

        // A DIFFERENT account's state must never leak into the current one.
        private static void Scope()
        {
            string u;
            // A missing or throwing User delegate maps to "", the same key Clear sets, so all
            // signed-out states share one scope.
            try { var f = User; u = (f != null ? f() : null) ?? ""; }
            catch { u = ""; }
            // Callers must already hold _lk; Scope changes the cached fields without locking
            // itself.
            if (u == _user) return;
            _user = u;
            _auto = null;
            _fromServer = false;
            _readMs = long.MinValue;
        }

        // Sign-out / sign-in: drop the cached state AND invalidate the Scope key.
        internal static void Clear()
        {
            lock (_lk) { _user = ""; _auto = null; _fromServer = false; _readMs = long.MinValue; }
        }

        // Server-owned value when one is known; null otherwise.
        internal static bool? AutoUpdateChecks
        {
            get { lock (_lk) { Scope(); return _auto; } }
        }

        // Whether the current value came from the server.
        internal static bool FromServer
        {
            get { lock (_lk) { Scope(); return _fromServer; } }
        }

        private static string BearerNow()
        {
            try { var f = Bearer; return (f != null ? f() : null) ?? ""; }
            catch { return ""; }
        }

        internal static string GetBody()
        {
            return "{\"action\":\"get\"}";
        }

        internal static string SetBody(string action, string k, bool v)
        {
            // The action text is concatenated without escaping, and callers only pass "set" or
            // "migrate"; the flag is written as a bare JSON true or false.
            return "{\"action\":\"" + action + "\",\"preferences\":{" + MiniJson.Q(k) + ":" + (v ? "true" : "false") + "}}";
        }

        // Returns null on an unreadable reply; `set` reports whether the
        // server holds a stored value for the key.
        internal static bool? Parse(ApiResponse r, out bool set)
        {
            set = false;
            string me, fail;
            // The diagnostic outputs me and fail are discarded. Only a preferences object
            // containing an auto_update_checks entry is read.
            var data = MiniJson.Obj(WsJson.Data(r, out me, out fail), "preferences");
            var ent = MiniJson.Obj(data, AutoUpdate);
            if (ent == null) return null;
            object v;
            // A missing or non-boolean value is treated the same as an unreadable reply.
            if (!ent.TryGetValue("value", out v) || !(v is bool)) return null;
            set = WsJson.Bool(ent, "set");
            return (bool)v;
        }

        // DI seam: ("<path>", "<body>", "<bearer>") -> ApiResponse|null. Overridable so
        // the request shape is asserted without the network.
        internal static Func<string, string, string, ApiResponse> Transport = (path, body, bearer) =>
            RemoteApi.PostJson(path, body, bearer, 15000);

        // A non-null user keeps the echoed value only while that account is still signed in.
        private static bool ApplyResponse(ApiResponse r, string user)
        {
            bool set;
            var v = Parse(r, out set);
            if (v == null) return false;
            // Only the write path uses this, so the cached value becomes whatever the server
            // echoed back.
            lock (_lk) { Scope(); if (user == null || _user == user) { _auto = v; _fromServer = true; } }
            return true;
        }

        // Periodic refresh: reads the server value at most once per
        // RefreshEveryMs and performs the one-time legacy migration.
        internal static void Tick(string bearer)
        {
            if (string.IsNullOrEmpty(bearer)) return;
            long now = MonoClock.NowMs;
            string u;
            lock (_lk)
            {
                Scope();
                u = _user;
                // Example: after a read at 1,000,000 ms, a Tick at 1,500,000 returns because
                // 500,000 < 600,000, while one at 1,600,000 fetches. Stamping before the network
                // call keeps overlapping Ticks from fetching twice.
                if (_readMs != long.MinValue && now - _readMs < RefreshEveryMs) return;
                _readMs = now;
            }
            // Counts attempted calls, whether or not they succeed.
            Requests++;
            bool set;
            bool? v = Parse(Transport(Endpoint, GetBody(), bearer), out set);
            if (v == null)
            {
                // Clearing the stamp makes the next Tick retry at once instead of waiting a full
                // interval.
                lock (_lk) { _readMs = long.MinValue; }
                return;
            }
            bool legacyOff = false;
            // A throwing legacy probe counts as having no opt-out.
            try { var f = LegacyAutoUpdateOff; legacyOff = f != null && f(); } catch { }
            if (legacyOff)
            {
                // The migrate write is sent only when the server has no stored value. Otherwise
                // the server's value wins and the migration is simply marked done.
                if (!set)
                {
                    Requests++;
                    ApiResponse r = Transport(Endpoint, SetBody("migrate", AutoUpdate, false), bearer);
                    if (r != null && r.Ok)
                    {
                        bool ms;
                        bool? mv = Parse(r, out ms);
                        // A parseable migrate reply replaces the value read earlier. Done runs
                        // only on an Ok reply, so a failed migrate is attempted again on the next
                        // refresh.
                        if (mv != null) v = mv;
                        Done();
                    }
                }
                else Done();
            }
            // Changed is raised after every successful read, even when the value did not change.
            lock (_lk) { Scope(); if (_user != u) return; _auto = v; _fromServer = true; }
            Fire();
        }

        // Background=true queues each HTTP call to the thread-pool; tests set
        // Background=false and read the observable state directly.
        internal static bool Background = true;

        // Fired (marshalled when Marshal is set) whenever AutoUpdateChecks
        // changes, so any UI consumer can refresh.
        internal static event Action Changed;

        internal static Action<Action> Marshal;

        // TRUE when this install has a prior-install OFF value to migrate.
        internal static Func<bool> LegacyAutoUpdateOff;
        // Fires, marshalled, once the migration has been confirmed by the server.
        internal static Action LegacyMigrated;

        // Request counter.
        internal static int Requests;

        private static void Done()
        {
            var h = LegacyMigrated; if (h == null) return;
            // Subscriber exceptions are swallowed so a failing handler cannot break a refresh.
            Action once = () => { try { h(); } catch { } };
            var marshal = Marshal;
            if (marshal != null) { try { marshal(once); } catch { } } else { once(); }
            try { FO.Log("ACCOUNT_PREFS_MIGRATED auto_update_checks"); } catch { }
        }

        // The toggle writer. Optimistic: the local value moves immediately;
        // if the write doesn't land, the prior value comes back and it is logged.
        internal static void SetAutoUpdateChecks(bool v)
        {
            bool? prev;
            string u;
            string bearer = BearerNow();
            // The prior value is captured so that a failed write can restore it. The local value
            // moves even when no one is signed in.
            lock (_lk) { Scope(); prev = _auto; _auto = v; u = _user; }
            // A signed-out change stays local and raises no Changed event.
            if (bearer.Length == 0) return;            // not signed in: nothing to write
            Requests++;
            Send(() =>
            {
                ApiResponse r = Transport(Endpoint, SetBody("set", AutoUpdate, v), bearer);
                // Success needs both an Ok status and a parseable reply. Anything else, including
                // an Ok reply with an unreadable body, rolls back.
                if (r != null && r.Ok && ApplyResponse(r, u)) return;
                lock (_lk) { Scope(); if (_user == u && _auto == v) _auto = prev; }
                // The log carries the HTTP status, or 0 when Transport returned no reply.
                try { FO.Log("ACCOUNT_PREFS_NOT_SAVED auto_update_checks http=" + (r != null ? r.HttpStatus : 0)); } catch { }
                Fire();
            });
        }

        // Marshal + fire with exception swallow: a throwing subscriber
        // must not kill the background thread.
        private static void Fire()
        {
            var h = Changed; if (h == null) return;
            Action once = () => { try { h(); } catch { } };
            var marshal = Marshal;
            if (marshal != null) { try { marshal(once); } catch { } } else { once(); }
        }

        private static void Send(Action work)
        {
            // Exceptions from work are swallowed in both modes. With Background false the work
            // runs synchronously, so state is final on return.
            if (Background) System.Threading.ThreadPool.QueueUserWorkItem(_ => { try { work(); } catch { } });
            else { try { work(); } catch { } }
        }
    }
}
