//  When cutover is enabled, GalsaTra stops delivering legacy context to agents:
//  - The root CLAUDE.md is overwritten with a slim ONLINE-MODE-ONLY rule, and the local
//    `.galsatra/` context directory is deleted, so an agent only ever sees the online rule
//    (see WorkContextBundle.WipeLocalContextOnce).
// Cutover.Enabled is an internal switch; it is not exposed in any UI.

namespace GalsaTra
{
    internal static class Cutover
    {
        /// <summary>
        /// While this is true, WorkContextBundle.Refresh and EnsureAgentGuidance go to
        /// WipeLocalContextOnce instead of writing onboarding files; being readonly, it is fixed
        /// for the process.
        /// </summary>
        internal static readonly bool Enabled = true;
    }
}
