/*
 * The words of the agent-task audit screen that depend on a server code: short fingerprints, the
 * origin of a task and of each attempt, the state of a permission request, a duration in minutes,
 * and the sections the evidence views open. Unknown codes are shown raw, so a new server value
 * stays visible instead of being guessed.
 */
namespace GalsaTra.App.Areas.Dispatch;

public static class AgentAuditTexts
{
    /// <summary>
    /// A fingerprint cut to its first 12 characters followed by an ellipsis; a shorter value is
    /// shown whole, and null or empty reads "-".
    /// </summary>
    public static string Short(string sha)
        => string.IsNullOrEmpty(sha) ? "-" : sha.Length <= 12 ? sha : sha.Substring(0, 12) + "…";

    /// <summary>How the task reached GalsaTra ("direct", "scheduler", "dispatch").</summary>
    public static string OriginName(string originType) => originType switch
    {
        "direct" => "asked directly",
        "scheduler" => "scheduled",
        "dispatch" => "dispatched by an agent",
        _ => originType ?? "",
    };

    /// <summary>Why an attempt was made: the first one, a retry or a new assignment.</summary>
    public static string AttemptOrigin(string origin) => origin switch
    {
        "INITIAL" or "initial" => "first attempt",
        "RETRY" or "retry" => "retried by hand",
        "AUTOMATIC_RETRY" or "automatic_retry" => "retried automatically",
        "REASSIGN" or "reassign" or "REASSIGNED" => "assigned again",
        null or "" => "origin not recorded",
        _ => origin,
    };

    /// <summary>The state of a permission request.</summary>
    public static string PermissionState(string state) => state switch
    {
        "PENDING" or "REQUESTED" => "Waiting for a decision",
        "GRANTED" or "APPROVED" => "Approved",
        "DENIED" or "REJECTED" => "Denied",
        "EXPIRED" => "Expired",
        "REVOKED" => "Revoked",
        "CANCELLED" => "Cancelled",
        _ => state ?? "",
    };

    /// <summary>
    /// 0 or less means no duration was recorded. Whole hours print as hours, anything else as
    /// hours and minutes: 90 gives "1 h 30 min", 120 gives "2 h", 45 gives "45 min".
    /// </summary>
    public static string Minutes(int minutes)
    {
        if (minutes <= 0) return "-";
        if (minutes < 60) return minutes + " min";
        return minutes % 60 == 0 ? (minutes / 60) + " h" : (minutes / 60) + " h " + (minutes % 60) + " min";
    }

    /// <summary>The evidence views, in button order; AgentAuditViewText.Format prints each one.</summary>
    public static readonly string[] ViewSections = { "permissions", "context", "instructions", "executions" };

    public static string ViewTitle(string section) => section switch
    {
        "permissions" => "View permissions",
        "context" => "View context",
        "instructions" => "View instructions",
        "executions" => "View executions",
        _ => section ?? "",
    };

    /// <summary>The key of the record's "views" map that gives the access to a section.</summary>
    public static string ViewKey(string section) => section ?? "";
}
