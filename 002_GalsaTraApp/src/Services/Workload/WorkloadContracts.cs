/*
 * Declares the workload clock, an encrypted-free queue store and the transport delegate.
 */
using System;

namespace GalsaTra.App.Services.Workload;

internal interface IWorkloadClock
{
    /// <summary>
    /// MonoMs is provided next to UtcNow, so elapsed time does not have to come from the wall
    /// clock.
    /// </summary>
    long MonoMs { get; }
    DateTime UtcNow { get; }
}

internal interface IWorkloadQueueStore
{
    byte[] Load();
    /// <summary>
    /// Save reports success through its bool and takes the queue as raw bytes.
    /// </summary>
    bool Save(byte[] plain);
    void Delete();
}

public enum WorkloadState
{
    NotSupported,
    Off,
    Idle,
    Measuring,
    Stopped,
}

internal delegate WorkloadHttpResult WorkloadTransport(string path, string body, string bearer, int timeoutMs);
