/*
 * Reads auto-registration state and turns any failure into a neutral answer: a null opt-out reason
 * or an empty declined-path list. A null data directory falls back to the app's base directory.
 */
using System.Collections.Generic;

namespace GalsaTra;

/// <summary>
/// Queries for auto-registration state: the opt-out reason and the declined
/// project paths. Delegates to McpAutoRegister.
/// </summary>
public static class McpAutoRegistration
{
    public static string OffReason()
    {
        try { return McpAutoRegister.OptOutReasonNow(); } catch { return null; }
    }

    /// <summary>The variable that turns registration off, when it does.</summary>
    public static string EnvironmentOffReason() => McpAutoRegister.EnvironmentOffReason();

    /// <summary>The user's switch (Account page): true unless turned off.</summary>
    public static bool SwitchOn => McpAutoRegister.SwitchOn();

    /// <summary>Saves the user's switch; false when it cannot be written.</summary>
    public static bool SetSwitch(bool on) => McpAutoRegister.SetSwitch(on);

    public static List<string> Declined() => Declined(null);

    public static List<string> Declined(string dataDir)
    {
        try { return McpAutoRegister.RegState.Load(dataDir ?? AppPaths.BaseDir).DeclinedPaths(); }
        catch { return new List<string>(); }
    }
}
