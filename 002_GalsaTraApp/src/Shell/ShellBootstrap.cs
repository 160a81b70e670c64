/*
 * Builds the shell's service hub at startup. It registers the status bar, lifecycle and foreground
 * services, then the navigator, and only after that builds the page table and attaches it to the
 * navigator. Sample mode presets the status bar, and in CreateForApp it also leaves the navigator
 * without a sign-in gate. ShellForeground and ShellLifecycle are the event sources registered
 * here, and both keep a handler's exception from reaching the caller.
 */
using System;
using Avalonia;
using Avalonia.VisualTree;
using GalsaTra.App.Services;

namespace GalsaTra.App.Shell;

/// <summary>Builds the shell's services, navigator and page table.</summary>
public sealed class ShellBootstrap
{
    public IServiceHub Hub { get; private set; }
    public PageTable Pages { get; private set; }
    internal Navigator Navigator { get; private set; }

    public static ShellBootstrap Create(bool sampleMode)
    {
        var hub = new ServiceHub(sampleMode);
        var status = new StatusBarModel();
        if (sampleMode)
        {
            // Sample mode sets reach to 1 and turns off confirmation stamping, so
            // StampsConfirmations reports false.
            status.CloudReach = 1;
            status.Stamp = false;
        }
        hub.Register<IStatusBar>(status);
        hub.Register<IShellLifecycle>(new ShellLifecycle());
        hub.Register<IShellForeground>(new ShellForeground());
        // The navigator is in the hub before PageRegistry.Build receives it, and Attach runs
        // afterwards because the page table exists only once Build returns.
        var navigator = new Navigator(hub);
        hub.Register<INavigator>(navigator);
        PageTable pages = PageRegistry.Build(hub);
        navigator.Attach(pages);
        return new ShellBootstrap { Hub = hub, Pages = pages, Navigator = navigator };
    }

    public static ShellBootstrap CreateForApp(bool sampleMode)
    {
        ShellBootstrap boot = Create(sampleMode);
        // The gate is set only for a non-sample run with CoreBoot loaded; the lambda reads
        // CoreBoot.IsSignedIn on each call, not once at startup.
        if (!sampleMode && CoreBoot.IsLoaded)
            boot.Navigator.SignInGate = () => CoreBoot.IsSignedIn;
        return boot;
    }

    internal bool HasSignInGate => Navigator.SignInGate != null;
}

/// <summary>Whether the shell is in the foreground; raises Changed only on a real change.</summary>
internal sealed class ShellForeground : IShellForeground
{
    /// <summary>
    /// Starts as foreground, so a first Report(true, ...) raises nothing.
    /// </summary>
    private bool _fg = true;

    public bool IsForeground => _fg;

    public event Action<bool, string>? Changed;

    public void Report(bool foreground, string? reason)
    {
        if (_fg == foreground)
            return;
        _fg = foreground;
        // The state changes before handlers run, a null reason reaches them as an empty string,
        // and a throwing handler is swallowed so the reporter carries on.
        try { Changed?.Invoke(foreground, reason ?? ""); }
        catch { }
    }
}

/// <summary>Shell exit notification; one failing handler never stops the others.</summary>
internal sealed class ShellLifecycle : IShellLifecycle
{
    public event Action? Exiting;

    /// <summary>
    /// Defaults to allowing the close when nobody replaces it.
    /// </summary>
    public Func<bool> AskOnClose { get; set; } = () => true;

    public void RaiseExiting()
    {
        // The delegate is copied, then each handler on its invocation list is called separately,
        // so an exception from one is passed to FO.Log and the rest still run.
        Action? handlers = Exiting;
        if (handlers == null)
            return;
        foreach (Action handler in handlers.GetInvocationList())
        {
            try
            {
                handler();
            }
            catch (Exception ex)
            {
                // The logging call is guarded too, so a failure there cannot break the loop.
                try
                {
                    FO.Log("SHELL Exiting handler " + (handler.Method.DeclaringType?.Name ?? "?") + " " +
                        ex.GetType().Name + ": " + ex.Message);
                }
                catch { }
            }
        }
    }

    /// <summary>Drops Exiting handlers owned by controls no longer in the visual tree.
    /// Returns the number dropped.</summary>
    internal int DropHandlersOfDetachedControls()
    {
        // The loop walks a snapshot of the invocation list, so removing handlers from Exiting
        // inside it does not disturb the iteration.
        Action? handlers = Exiting;
        if (handlers == null)
            return 0;
        int dropped = 0;
        foreach (Action handler in handlers.GetInvocationList())
        {
            // Only handlers whose target is an Avalonia Visual are candidates; static handlers and
            // handlers on non-visual objects always stay.
            if (handler.Target is not Visual visual)
                continue;
            bool detached;
            // If the attachment check throws, the handler is kept rather than dropped.
            try { detached = !Avalonia.VisualTree.VisualExtensions.IsAttachedToVisualTree(visual); }
            catch { detached = false; }
            if (detached)
            {
                Exiting -= handler;
                dropped++;
            }
        }
        return dropped;
    }
}
