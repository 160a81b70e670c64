/*
 * Chooses None, Remove or Leave. Without read access nothing is offered, an unregistered project
 * can only be removed by its owner, and otherwise a known role is required: OWNER lets owners
 * remove, and any other role lets non-owners leave.
 */
using System;

namespace GalsaTra.App.Areas.Projects
{
    // Which way out of a project the current user is offered.
    public static class ProjectExitRules
    {
        public static ProjectExit ExitFor(bool read, bool isOwner, bool roleKnown, string iamRole, bool registered)
        {
            if (!read) return ProjectExit.None;
            if (!registered) return isOwner ? ProjectExit.Remove : ProjectExit.None;
            if (!roleKnown) return ProjectExit.None;
            if (string.Equals((iamRole ?? "").Trim(), "OWNER", StringComparison.OrdinalIgnoreCase))
                return isOwner ? ProjectExit.Remove : ProjectExit.None;
            return isOwner ? ProjectExit.None : ProjectExit.Leave;
        }
    }
}
