/*
 * Declares the status-bar contract and its in-process model. The interface gives default bodies
 * for its later members, so an implementer without them reports an empty reason, MinValue times
 * and no stamping. StatusBarModel stores each value and raises Changed: Text and CloudReach raise
 * it on every set, while CloudWhy and CloudLastOkUtc raise it only when the value differs.
 */
using System;

namespace GalsaTra.App.Shell;

/// <summary>The status text: pages push their own status lines here.</summary>
public interface IStatusBar
{
    string Text { get; set; }

    // Cloud reach for the whole client.
    int CloudReach { get; set; }

    event Action Changed;

    /// <summary>Human-readable reason the cloud is unreachable. Empty while
    /// reachable.</summary>
    public string CloudWhy { get => ""; set { } }

    /// <summary>UTC of the last successful sync read. DateTime.MinValue
    /// until one lands.</summary>
    public DateTime CloudLastOkUtc { get => DateTime.MinValue; set { } }

    /// <summary>UTC stamp of the current Text (MinValue until one is set).</summary>
    public DateTime TextSetUtc => DateTime.MinValue;

    public bool StampsConfirmations => false;
}

/// <summary>The shell's status bar state; raises Changed when it changes.</summary>
internal sealed class StatusBarModel : IStatusBar
{
    /// <summary>
    /// Clock used for the Text timestamp; injected through the constructor and DateTime.UtcNow by
    /// default.
    /// </summary>
    private readonly Func<DateTime> _now;
    private int _reach;
    private string _text = "";
    private string _why = "";
    private DateTime _setUtc = DateTime.MinValue;
    private DateTime _lastOk = DateTime.MinValue;
    internal bool Stamp = true;

    internal StatusBarModel(Func<DateTime>? utcNow = null)
    {
        _now = utcNow ?? (() => DateTime.UtcNow);
    }

    public string Text
    {
        get => _text;
        set
        {
            // Null becomes empty, and the time is stamped and Changed raised even when the text is
            // the same, so TextSetUtc tracks the last write rather than the last change.
            _text = value ?? "";
            _setUtc = _now();
            Changed?.Invoke();
        }
    }

    public int CloudReach
    {
        get => _reach;
        set
        {
            _reach = value;
            Changed?.Invoke();
        }
    }

    public string CloudWhy
    {
        get => _why;
        set
        {
            // Null is normalized before the comparison, so setting null while the reason is
            // already empty raises nothing.
            string why = value ?? "";
            if (why == _why)
                return;
            _why = why;
            Changed?.Invoke();
        }
    }

    public DateTime CloudLastOkUtc
    {
        get => _lastOk;
        set
        {
            // Example: setting the same timestamp twice raises Changed once.
            if (value == _lastOk)
                return;
            _lastOk = value;
            Changed?.Invoke();
        }
    }

    public DateTime TextSetUtc => _setUtc;

    public bool StampsConfirmations => Stamp;

    public event Action? Changed;
}
