/*
 * Declares the navigation contract: open an area with an optional title and parameter, read what
 * is on screen, go back, and hear of navigations. ForgetProject has a default body that returns 0,
 * so implementers need not supply it.
 */
using System;

namespace GalsaTra.App.Shell;

/// <summary>
/// Navigation between the shell's pages.
/// </summary>
public interface INavigator
{
    void Open(string area, string? title = null, object? parameter = null);

    /// <summary>The area currently on screen, and how to reopen it: the title
    /// the page was opened with and the parameter -- the project it was
    /// opened for.</summary>
    string? CurrentArea { get; }
    string? CurrentTitle { get; }
    object? CurrentParameter { get; }

    bool Back();
    event Action<string?, string?>? Navigated;

    /// <summary>
    /// Let go of everything the navigator knows about one project.
    /// Returns the number of stack entries dropped.
    /// </summary>
    int ForgetProject(string project) => 0;
}
