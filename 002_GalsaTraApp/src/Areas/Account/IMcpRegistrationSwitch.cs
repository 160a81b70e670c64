namespace GalsaTra.App.Areas.Account;

/// <summary>The switch's product surface, so the control can be driven over any implementation.</summary>
public interface IMcpRegistrationSwitch
{
    /// The stored declaration.
    bool On { get; }

    /// Non-null when an environment variable turned the switch off, and that directive's description: the
    /// control locks and the note says where the setting comes from.
    string EnvironmentOff { get; }

    /// How many configurations the user removed GalsaTra from.
    int DeclinedCount { get; }

    /// Record <paramref name="on"/> and apply it now; false when it could not be saved.
    bool Set(bool on);
}
