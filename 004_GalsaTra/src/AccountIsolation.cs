/*
 * Keeps one account's projects out of another account's sight on a shared computer. On each
 * sign-in ApplyOnLogin compares the user with the config's LastUserId: the same user changes
 * nothing; the first sign-in on this install adopts the config as it is; a different user has
 * the previous account's sites hidden (HiddenProjects) and their own earlier hidden sites put back.
 * The config is changed only after the hidden copy is written, so a failed write leaves every site
 * where it was.
 */
using System;
using System.Collections.Generic;

namespace GalsaTra
{
    internal static class AccountIsolation
    {
        internal sealed class Outcome
        {
            /// <summary>"none", "first_login" or "account_switch".</summary>
            public string Kind = "none";
            public bool CfgChanged;
            public bool HideFailed;
            public string Error = "";
            public int Hidden;
            public List<string> Restored = new List<string>();
            public bool ResetRegistryCache;
        }

        internal static Outcome ApplyOnLogin(AC cfg, string baseDir, string userId, string source)
        {
            var o = new Outcome();
            if (cfg == null || string.IsNullOrEmpty(userId)) return o;
            if (cfg.Sites == null) cfg.Sites = new Dictionary<string, SC>();
            string last = cfg.LastUserId ?? "";
            if (string.Equals(last, userId, StringComparison.Ordinal)) return o;
            if (last.Length == 0)
            {
                o.Kind = "first_login";
                cfg.LastUserId = userId;
                o.CfgChanged = true;
                return o;
            }
            o.Kind = "account_switch";
            var previous = new Dictionary<string, SC>(cfg.Sites, StringComparer.OrdinalIgnoreCase);
            try
            {
                HiddenProjects.Hide(baseDir, last, previous);
            }
            catch (Exception e)
            {
                o.HideFailed = true;
                o.Error = e.GetType().Name + ": " + e.Message;
                return o;
            }
            cfg.Sites.Clear();
            o.Hidden = previous.Count;
            Dictionary<string, SC> mine;
            try { mine = HiddenProjects.Of(baseDir, userId); }
            catch { mine = new Dictionary<string, SC>(); }
            foreach (var kv in mine)
            {
                cfg.Sites[kv.Key] = kv.Value;
                o.Restored.Add(kv.Key);
            }
            cfg.LastUserId = userId;
            o.CfgChanged = true;
            o.ResetRegistryCache = true;
            try { FO.Log("ACCOUNT_ISOLATION switch src=" + (source ?? "") + " hidden=" + o.Hidden + " restored=" + o.Restored.Count); } catch { }
            return o;
        }
    }
}
