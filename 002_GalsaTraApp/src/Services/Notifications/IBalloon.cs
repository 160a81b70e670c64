/*
 * Declares a notification balloon that reports click and error.
 */
using System;

namespace GalsaTra.App.Services.Notifications;

public interface IBalloon
{
    bool Show(string title, string text, Action clicked);
    void Hide();
    string LastError { get; }
}
