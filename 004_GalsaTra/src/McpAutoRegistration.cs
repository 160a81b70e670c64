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

    public static List<string> Declined() => Declined(null);

    public static List<string> Declined(string dataDir)
    {
        try { return McpAutoRegister.RegState.Load(dataDir ?? AppPaths.BaseDir).DeclinedPaths(); }
        catch { return new List<string>(); }
    }
}
