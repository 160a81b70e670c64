/*
 * Holds the outcome of one control-service call: status, body, timing, and flags that separate
 * transport failures from answers that were not the control API.
 */
namespace GalsaTra.App.Services.Workload;

/// <summary>Outcome of a control-plane call. Status 0 means the request never produced an answer.</summary>
internal struct WorkloadHttpResult
{
    /// <summary>
    /// ControlPlaneMissing is true for a direct 404, or for a NotControlPlane answer whose
    /// HostStatus is 404.
    /// </summary>
    public int    Status;
    public string? Body;
    public bool   TransportError;
    /// <summary>Response did not look like our API (HTML host page, error page, ...), even with HTTP 200.</summary>
    public bool   NotControlPlane;
    /// <summary>HTTP status carried by a NotControlPlane marker (502 = proxy, 404 = not deployed).</summary>
    public int    HostStatus;
    public double ElapsedMs;

    /// <summary>404 proves the host answers but the receiver is not deployed there.</summary>
    public bool ControlPlaneMissing => Status == 404 || (NotControlPlane && HostStatus == 404);
}
