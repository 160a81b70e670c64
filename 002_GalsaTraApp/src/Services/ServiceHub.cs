/*
 * Maps a service type to one shared instance, either registered directly or built by a registered
 * factory on first request. TryGet checks instances, then factories, builds outside the lock and
 * stores the result, then drops the factory so it is not consulted again. Get is TryGet that
 * throws when nothing is registered, and Has counts both built and pending types.
 */
using System;
using System.Collections.Generic;

namespace GalsaTra.App.Services;

/// <summary>Production <see cref="IServiceHub" />. Idempotent <see cref="Get{T}" /> / <see cref="TryGet{T}" />/
/// <see cref="Register{T}(T)" /> — the map is lock-guarded (a service may be resolved from a worker).</summary>
public sealed class ServiceHub : IServiceHub
{
    private readonly object _lock = new object();
    private readonly Dictionary<Type, object> _instances = new Dictionary<Type, object>();
    private readonly Dictionary<Type, Func<IServiceHub, object>> _factories
        = new Dictionary<Type, Func<IServiceHub, object>>();

    public ServiceHub(bool sampleMode) { SampleMode = sampleMode; }

    public bool SampleMode { get; }

    public T Get<T>() where T : class
    {
        T? s = TryGet<T>();
        if (s == null)
            throw new InvalidOperationException(
                "No service registered for " + typeof(T).FullName + " (SampleMode=" + SampleMode + ")");
        return s;
    }

    public T? TryGet<T>() where T : class
    {
        Func<IServiceHub, object>? factory;
        lock (_lock)
        {
            // The key is the exact T requested, so a service registered under a concrete class is
            // not found when asked for by an interface it implements.
            if (_instances.TryGetValue(typeof(T), out object? h))
                return (T)h;
            if (!_factories.TryGetValue(typeof(T), out factory))
                return null;
        }

        // FACTORY INVOKED OUTSIDE THE LOCK: constructors may resolve other services,
        // possibly while another thread is resolving concurrently; constructing under
        // the held lock could deadlock. A concurrent resolver may therefore build a
        // second instance, and the first one stored wins.
        T instance = (T)factory(this);
        lock (_lock)
        {
            // The losing thread's newly built instance is dropped here, neither stored nor
            // disposed.
            if (_instances.TryGetValue(typeof(T), out object? h))
                return (T)h;   // a concurrent resolver won the race — one instance wins
            _instances[typeof(T)] = instance;
            _factories.Remove(typeof(T));
            return instance;
        }
    }

    public bool Has<T>() where T : class
    {
        lock (_lock) return _instances.ContainsKey(typeof(T)) || _factories.ContainsKey(typeof(T));
    }

    public void Register<T>(T instance) where T : class
    {
        if (instance == null) throw new ArgumentNullException("instance");
        // A direct instance replaces any pending factory for the type.
        lock (_lock) { _factories.Remove(typeof(T)); _instances[typeof(T)] = instance; }
    }

    public void Register<T>(Func<IServiceHub, T> factory) where T : class
    {
        if (factory == null) throw new ArgumentNullException("factory");
        // A factory replaces any built instance, so the next TryGet builds again; the wrapper
        // turns the typed factory into the object-returning form the map stores.
        lock (_lock) { _instances.Remove(typeof(T)); _factories[typeof(T)] = h => factory(h); }
    }
}
