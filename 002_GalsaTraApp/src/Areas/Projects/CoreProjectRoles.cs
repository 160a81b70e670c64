/*
 * Answers role questions about one project for the project rows by reading the shared role store,
 * with each lookup wrapped so a thrown error yields false, empty or ProjectExit.None.
 * RoleKnownFor, RoleKnownFrom and IamRoleFrom decide from plain strings. The methods ending in On
 * feed them store values, and they short-circuit when the project is not registered. ExitOn
 * combines these answers into the remove/leave choice.
 */
using System;
using CoreSeamBridge;

namespace GalsaTra.App.Areas.Projects
{
    // Project role answers for the app's project rows, read from the shared role store.
    // Any failure reads as the weakest answer.
    internal static class CoreProjectRoles
    {
        static bool IsDenied(string site)
        {
            // A failed store read counts as not denied.
            try { return Roles.MembersDenied(site ?? ""); } catch { return false; }
        }

        // True when members are denied on this project, or its project role is "collaborator".
        internal static bool IsCollaboratorOn(string site)
        {
            try
            {
                // Denial alone makes the user count as a collaborator, before the stored project
                // role is read.
                if (IsDenied(site)) return true;
                return string.Equals(Roles.ProjectRoleOf(site ?? ""),
                                     "collaborator", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        // The hydrated IAM role for one project, or empty.
        internal static string IamRoleOf(string site)
        {
            try { return Roles.ProjectIamRoleOf(site ?? "") ?? ""; } catch { return ""; }
        }

        // A role is known when it is non-empty and not NONE.
        internal static bool RoleKnownFor(string iamRole)
        {
            // Example: " none " trims and upper-cases to NONE, so it is unknown, while "admin"
            // becomes ADMIN and is known.
            string r = (iamRole ?? "").Trim().ToUpperInvariant();
            return r.Length > 0 && r != "NONE";
        }

        // Known from the hydrated IAM role, else from the membership role, else from a "member"
        // list access.
        internal static bool RoleKnownFrom(string hydratedIamRole, string membershipRole, string listAccess)
        {
            if (RoleKnownFor(hydratedIamRole)) return true;
            if (RoleKnownFor(membershipRole)) return true;
            // listAccess is trimmed and compared case-insensitively, so " Member " also counts as
            // known.
            return string.Equals((listAccess ?? "").Trim(), "member",
                                 StringComparison.OrdinalIgnoreCase);
        }

        internal static bool RoleKnownOn(string site, bool notRegistered)
        {
            try
            {
                // A project that is not registered reports no known role without reading the
                // store.
                if (notRegistered) return false;
                return RoleKnownFrom(Roles.ProjectIamRoleOf(site ?? ""),
                                     Roles.MembershipRoleOf(site ?? ""),
                                     Roles.ListAccessOf(site ?? ""));
            }
            catch { return false; }
        }

        // The hydrated IAM role when known, else the membership role, upper-cased; empty when
        // neither is known.
        internal static string IamRoleFrom(string hydratedIamRole, string membershipRole)
        {
            // Example: hydrated "none" with membership " editor " returns EDITOR.
            if (RoleKnownFor(hydratedIamRole)) return hydratedIamRole.Trim().ToUpperInvariant();
            if (RoleKnownFor(membershipRole)) return membershipRole.Trim().ToUpperInvariant();
            return "";
        }

        internal static string IamRoleOn(string site, bool notRegistered)
        {
            try
            {
                if (notRegistered) return "";
                return IamRoleFrom(Roles.ProjectIamRoleOf(site ?? ""),
                                   Roles.MembershipRoleOf(site ?? ""));
            }
            catch { return ""; }
        }

        internal static bool NotRegisteredOn(string site, string localPid)
        {
            // A failed check counts as registered.
            try { return CoreSeamBridge.Workspace.NotRegisteredNow(site ?? "", localPid ?? ""); } catch { return false; }
        }

        // What the project's remove/leave button means for the current user.
        internal static ProjectExit ExitOn(string site, bool notRegistered)
        {
            try
            {
                // The first argument is always true. The second is true when the user is not a
                // collaborator, and the last is true when the project is registered.
                return ProjectExitRules.ExitFor(true, !IsCollaboratorOn(site),
                    RoleKnownOn(site, notRegistered), IamRoleOn(site, notRegistered),
                    !notRegistered);
            }
            catch { return ProjectExit.None; }
        }
    }
}
