/*
 * Declares the closed correction scope set and an update priority scale whose values rise from
 * Optional to Security.
 */
namespace GalsaTra;

/// <summary>
/// The CLOSED typed correction scope.
/// </summary>
public enum CorrectionScope
{
    Site,
    File,
    Cycle,
    Global,
}

/// <summary>
/// Update priority, lowest first.
/// </summary>
public enum UpdatePriority
{
    Optional,
    Recommended,
    Important,
    Security,
}
