/*
 * Two implementations of the MCP registration switch for the Account page. One is in memory,
 * starts on and always reports a successful save. The other delegates to McpAutoRegistration,
 * reads the declined list defensively and starts registration as soon as turning the switch on has
 * been written.
 */
using System.Text.Json;
using GalsaTra.App.Services;

namespace GalsaTra.App.Areas.Account;

/// <summary>An in-memory switch, on by default, for tests and previews.</summary>
public sealed class SampleMcpRegistrationSwitch : IMcpRegistrationSwitch
{
    private bool _on = true;
    public bool On => _on;
    public string? EnvironmentOff => null;
    public int DeclinedCount => 0;
    public bool Set(bool on) { _on = on; return true; }
}

/// <summary>The switch on disk and the declined list, for the Account page.</summary>
public sealed class CoreMcpRegistrationSwitch : IMcpRegistrationSwitch
{
    public bool On => McpAutoRegistration.SwitchOn;

    public string? EnvironmentOff => McpAutoRegistration.EnvironmentOffReason();

    public int DeclinedCount
    {
        get
        {
            try { return McpAutoRegistration.Declined().Count; }
            catch { return 0; } // display must survive an unreadable store
        }
    }

    public bool Set(bool on)
    {
        var wrote = McpAutoRegistration.SetSwitch(on);
        // Registration starts only when the write succeeded and the switch was turned on. Turning
        // it off starts nothing.
        if (wrote && on)
        {
            try { AppMcpWiring.StartRegistration(); }
            catch { /* a failed start does not undo the saved switch */ }
        }
        // The result reflects the write alone, not whether registration started.
        return wrote;
    }
}
