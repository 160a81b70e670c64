namespace GalsaTra;

/// <summary>
/// Phase identifier for the cycle timing breakdown (Fase B.4 of
/// PERFORMANCE_TELEMETRY_PLAN.md).
///
/// The phase taxonomy is fixed and small because we want every project
/// to see the same phases — comparing "manifest_local" across projects
/// is then meaningful.  The phases below are the macro stages of one
/// GalsaTra cycle; sub-timers can be added without changing this enum.
/// </summary>
public enum CyclePhase
{
    /// <summary>Walking the local file system to build a snapshot.</summary>
    ManifestLocal,

    /// <summary>Walking the remote / archive side to build a snapshot.</summary>
    ManifestRemote,

    /// <summary>Hashing files (cold + warm) and persisting the cache.</summary>
    Hashing,

    /// <summary>Computing add/edit/delete deltas (and lightweight clusters).</summary>
    Delta,

    /// <summary>Uploading new/modified files.</summary>
    Upload,

    /// <summary>Moving deleted files to the archive.</summary>
    Archive,

    /// <summary>Persisting metadata + flushing logs at end of cycle.</summary>
    Persist,

    /// <summary>HTTP calls to the GalsaTra control plane (lock claim, cycle-end POST, ...).</summary>
    ControlPlane,
}
