using GalsaTra.App.Services;

namespace GalsaTra.App.Shell;

/// <summary>
/// Lo que el shell le cede a los cajones: pedir una actividad para un
/// proyecto.
/// </summary>
public interface IActivityRequests
{
    /// <summary>
    /// Pide la actividad de este <paramref name="request"/> para este
    /// <paramref name="project"/>.
    /// </summary>
    void Request(string project, ActivityRequest request);
}
