/*
 * Decides how macOS notifications are shown and keeps the callbacks for notifications that may
 * still be clicked. MacNotifierChoice maps the executable path and an environment value to a route
 * name. DisabledNotifier stands in when the route is "off". NotificationClicks hands out a fresh
 * id for each notification and keeps a bounded, oldest-first list of callbacks; Route later
 * resolves a click back to its callback or passes the launch argument on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;

namespace GalsaTra;

/// <summary>
/// Picks the macOS notification route: UserNotifications when the client
/// runs from inside an app bundle, osascript otherwise.  The environment
/// variable can force osascript or turn notifications off.
/// </summary>
public static class MacNotifierChoice
{
    public const string EnvVar = "GALSATRA_MAC_NOTIFIER";
    public const string UserNotifications = "usernotifications";
    public const string Osascript = "osascript";
    public const string Off = "off";

    /// <summary>
    /// Only "off" and "osascript" override detection, after trimming and lowercasing. For example,
    /// " OFF " gives off, while "usernotifications" or an empty value falls back to checking the
    /// bundle path.
    /// </summary>
    public static string Choose(string exePath, string env)
    {
        var choice = (env ?? "").Trim().ToLowerInvariant();
        if (choice == Off)
            return Off;
        if (choice == Osascript)
            return Osascript;
        return IsInsideAppBundle(exePath) ? UserNotifications : Osascript;
    }

    /// <summary>True for a path like <c>/Applications/X.app/Contents/MacOS/X</c>.</summary>
    public static bool IsInsideAppBundle(string exePath)
    {
        // Backslashes are rejected, so Windows-style paths never count as a bundle.
        if (string.IsNullOrEmpty(exePath) || exePath.IndexOf('\\') >= 0)
            return false;
        const string marker = ".app/Contents/MacOS/";
        int at = exePath.IndexOf(marker, StringComparison.Ordinal);
        // The marker must have text before it and a file name after it. For example,
        // "/X.app/Contents/MacOS/" alone is false.
        return at > 0 && at + marker.Length < exePath.Length;
    }
}

/// <summary>Notifier used when notifications are off; shows nothing.</summary>
public sealed class DisabledNotifier : INotifier
{
    public DisabledNotifier(string why)
    {
        LastError = why ?? "notifications disabled";
    }

    public string Kind => "off";

    public int Setting => -1;

    public string LastError { get; private set; }

    public bool TryInit(string iconPath) => false;

    public bool Show(string title, string text, string launch, Action clicked) => false;

    public void Clear()
    {
    }
}

/// <summary>
/// Maps notification ids to their click callbacks, keeping only the most
/// recent ones.
/// </summary>
public sealed class NotificationClicks
{
    public const string IdPrefix = "galsatra.";

    private readonly int _keep;
    private long _n;
    private readonly object _lk = new();
    private readonly Dictionary<string, Action> _map = new(StringComparer.Ordinal);
    private readonly Queue<string> _order = new();

    public NotificationClicks(int keep)
    {
        // Any keep below 1, including zero or a negative number, is raised to 1.
        _keep = keep < 1 ? 1 : keep;
    }

    public int Count
    {
        get
        {
            lock (_lk)
                return _map.Count;
        }
    }

    /// <summary>
    /// Ids look like "galsatra.1." followed by eight lowercase hex digits. The counter keeps ids
    /// unique within the process, and the random part keeps them different across runs.
    /// </summary>
    public string Add(Action clicked)
    {
        lock (_lk)
        {
            _n++;
            var id = IdPrefix + _n.ToString(CultureInfo.InvariantCulture) + "."
                + Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant();
            _map[id] = clicked;
            _order.Enqueue(id);
            // Evicts the oldest ids first. A queued id that Take has already removed is dequeued
            // too, and removing it from the map does nothing.
            while (_order.Count > _keep)
                _map.Remove(_order.Dequeue());
            return id;
        }
    }

    /// <summary>Returns and forgets the callback for an id, or null.</summary>
    public Action Take(string id)
    {
        // Removing the entry makes a callback run at most once, even if the same click is reported
        // twice.
        if (string.IsNullOrEmpty(id))
            return null;
        lock (_lk)
        {
            if (!_map.TryGetValue(id, out var clicked))
                return null;
            _map.Remove(id);
            return clicked;
        }
    }

    public void Clear()
    {
        lock (_lk)
        {
            _map.Clear();
            _order.Clear();
        }
    }

    /// <summary>Runs the click callback for the id if there is one, else hands
    /// the launch argument on.  Returns "clicked", "launch" or "none".</summary>
    public static string Route(NotificationClicks clicks, string id, string launch, Action<string> deliverLaunch)
    {
        // A stored callback beats the launch argument. A null clicks table is allowed and skips
        // straight to the launch path. Exceptions from either delegate are swallowed, so the
        // result string is always returned.
        var clicked = clicks?.Take(id);
        if (clicked != null)
        {
            try { clicked(); } catch { }
            return "clicked";
        }
        if (!string.IsNullOrEmpty(launch) && deliverLaunch != null)
        {
            try { deliverLaunch(launch); } catch { }
            return "launch";
        }
        return "none";
    }
}
