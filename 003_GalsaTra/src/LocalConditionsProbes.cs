/*
 * The local-conditions probes Platform.LocalConditionsProbe picks per OS. ILocalConditionsProbe has
 * no member the application calls yet, so each is only the per-OS identity of the probe.
 */
using System.Runtime.Versioning;

namespace GalsaTra;

[SupportedOSPlatform("windows")]
internal sealed class WindowsLocalConditionsProbe : ILocalConditionsProbe
{
}

[SupportedOSPlatform("macos")]
internal sealed class MacLocalConditionsProbe : ILocalConditionsProbe
{
}

/// <summary>Hosts other than Windows and macOS.</summary>
internal sealed class UnsupportedLocalConditionsProbe : ILocalConditionsProbe
{
}
