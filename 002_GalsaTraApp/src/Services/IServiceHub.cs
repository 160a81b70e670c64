/*
 * Declares a type-keyed service registry that also reports whether the app runs in sample mode.
 */
using System;

namespace GalsaTra.App.Services;

public interface IServiceHub
{
    bool SampleMode { get; }
    T Get<T>() where T : class;
    /// <summary>
    /// Get, TryGet and Has look up by the same type key. Only the name TryGet suggests that it
    /// tolerates a missing service.
    /// </summary>
    T TryGet<T>() where T : class;
    bool Has<T>() where T : class;
    void Register<T>(T instance) where T : class;
    /// <summary>
    /// Registering through a factory passes the hub itself, so the factory can resolve other
    /// services as it builds.
    /// </summary>
    void Register<T>(Func<IServiceHub, T> factory) where T : class;
}
