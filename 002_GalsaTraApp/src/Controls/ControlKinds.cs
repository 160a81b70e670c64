/*
 * Holds shared UI kinds for controls: dialog results and button kinds, tones, and a global switch
 * that freezes motion.
 */
namespace GalsaTra.App.Controls;

public enum Choice3Result
{
    Primary,
    Secondary,
    Cancel,
}

public enum DialogButtonKind
{
    Primary,
    Default,
    Danger,
    Secondary,
}

public static class Motion
{
    /// <summary>
    /// Because the field is volatile, a write made on one thread is seen by reads on other threads
    /// instead of a stale cached value.
    /// </summary>
    public static volatile bool Frozen;
}

public enum Tone
{
    Primary,
    Success,
    Warning,
    Danger,
    Neutral,
}
