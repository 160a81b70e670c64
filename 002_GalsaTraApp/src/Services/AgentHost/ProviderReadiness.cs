/*
 * Turns a detected provider into a readiness state and reason without launching it or reading its
 * files. StateOf is the single reporter: it handles excluded providers itself and otherwise passes
 * the found, signed-in and compatible answers to ProviderStates.Of. SignedIn and Compatible answer
 * true, false or null, where null means unknown, and SignedIn looks only at whether a Coworking
 * credential source is configured. WithStates stamps a whole list in place and falls back to the
 * process-wide Credential and Tested when the caller passes neither.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using GalsaTra.App.Services.Capacity;
using GalsaTra.App.Services.AgentHost.Isolation;

namespace GalsaTra.App.Services.AgentHost
{
    /// <summary>
    /// QA_C64_10 rules S, C and the PROVIDER_EXCLUDED one: reports the readiness State of a detected provider and
    /// its reason.
    ///
    /// Deliberately read-only and side-effect-free: StateOf/Compatible/SignedIn never launch a provider and never read
    /// its credential files. Login is inferred only from a Coworking credential being configured, never from provider
    /// files.
    /// </summary>
    public static class ProviderReadiness
    {
        /// <summary>R49: the reason given for an excluded provider.</summary>
        public const string ExcludedReason = "PROVIDER_EXCLUDED";

        /// <summary>R47: tested version ranges, empty by default.</summary>
        public static readonly IReadOnlyList<TestedVersionRange> Tested = new TestedVersionRange[0];

        /// <summary>The current Coworking credential source. Setting null restores the no-credential source, so a
        /// legacy call is never silently signed in.</summary>
        public static ICoworkingCredentialSource Credential
        {
            get { return _credential; }
            set { _credential = value ?? new NoCoworkingCredential(); }
        }
        /// <summary>
        /// Shared by every call that supplies no source of its own.
        /// </summary>
        private static ICoworkingCredentialSource _credential = new NoCoworkingCredential();

        /// <summary>Codex is excluded in full. Compared exactly against the provider id.</summary>
        public static readonly string[] Excluded = new[] { "CODEX" };

        /// <summary>Codex is excluded, never a supported provider.</summary>
        public static bool IsExcluded(string provider)
        {
            // Array.IndexOf uses ordinary string equality, so "codex" or "Codex" is not excluded
            // and a null provider returns false.
            return Array.IndexOf(Excluded, provider) >= 0;
        }

        /// <summary>
        /// Answers only true or null, never false: a configured credential counts as signed in,
        /// while no source, an unconfigured one or a Configured getter that throws all stay
        /// unknown. An excluded provider is always null.
        /// </summary>
        public static bool? SignedIn(string provider, ICoworkingCredentialSource cred)
        {
            if (IsExcluded(provider)) return null;
            bool completed;
            try { completed = cred != null && cred.Configured; } catch { completed = false; }
            return completed ? true : null;
        }

        /// <summary>Provider compatibility. Null for an excluded provider, an unparsable version or no tested range.</summary>
        public static bool? Compatible(string provider, string version, IEnumerable<TestedVersionRange> tested)
        {
            if (IsExcluded(provider)) return null;
            // An unparsable version cannot be placed in any range, so the answer stays unknown
            // rather than false.
            Version v = ParseVersion(version);
            if (v == null || tested == null) return null;
            var ranges = new List<TestedVersionRange>();
            foreach (TestedVersionRange r in tested)
                if (r != null && r.Provider == provider) ranges.Add(r);
            // With the default empty Tested list no provider has a range, so this returns null
            // unless the caller passes ranges of its own.
            if (ranges.Count == 0) return null;
            // Bounds are inclusive and ranges are tried in order, so the result is false only when
            // the provider has ranges and the version lies outside all of them; with ranges 1.0.0
            // to 1.2.0 and 2.0.0 to 2.1.0, version 1.9.3 returns false.
            foreach (TestedVersionRange r in ranges) if (v >= r.Min && v <= r.Max) return true;
            return false;
        }

        /// <summary>Very small semver-ish parser tolerant of prefixes ("codex 0.71.2"). Null when unparsable (R47).</summary>
        public static Version ParseVersion(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            // Takes the first major.minor, with an optional patch, found anywhere in the text:
            // "codex 0.71.2" gives 0.71.2 and "v2.5 beta" gives 2.5.0, because a missing third
            // component becomes 0.
            Match m = Regex.Match(s, @"(\d{1,5})\.(\d{1,5})(?:\.(\d{1,7}))?");
            if (!m.Success) return null;
            try
            {
                int a = int.Parse(m.Groups[1].Value), b = int.Parse(m.Groups[2].Value);
                int c = m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : 0;
                return new Version(a, b, c);
            }
            catch { return null; }
        }

        /// <summary>The one reporter: a DetectedProvider plus the current Coworking credential source becomes a
        /// State and its reason. Never launches the provider.</summary>
        public static string StateOf(DetectedProvider d, ICoworkingCredentialSource cred,
                                     IEnumerable<TestedVersionRange> tested, out string reason)
        {
            reason = null;
            if (d == null) return "NOT_INSTALLED";
            // An installed excluded provider skips ProviderStates.Of and is reported as LAUNCHABLE
            // with the PROVIDER_EXCLUDED reason; an excluded provider that was not found goes
            // through the normal path.
            if (d.Found && IsExcluded(d.Provider)) { reason = ExcludedReason; return "LAUNCHABLE"; }
            return ProviderStates.Of(d.Found, false, d.Found,
                SignedIn(d.Provider, cred), Compatible(d.Provider, d.Version, tested), out reason);
        }

        /// <summary>Stamps every list entry with its State/Reason. When computing a state throws, a found provider
        /// falls back to LAUNCHABLE with LOGIN_NOT_VERIFIED (R53).</summary>
        public static List<DetectedProvider> WithStates(List<DetectedProvider> l,
            ICoworkingCredentialSource cred = null, IEnumerable<TestedVersionRange> tested = null)
        {
            if (l == null) return new List<DetectedProvider>();
            foreach (DetectedProvider d in l)
            {
                try
                {
                    // Null arguments fall back to the shared Credential and Tested; each entry is
                    // changed in place and the same list is returned.
                    string r; d.State = StateOf(d, cred ?? Credential, tested ?? Tested, out r); d.StateReason = r;
                }
                catch { d.State = d.Found ? "LAUNCHABLE" : "NOT_INSTALLED"; d.StateReason = d.Found ? "LOGIN_NOT_VERIFIED" : null; }
            }
            return l;
        }
    }
}
