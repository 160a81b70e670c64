/*
 * Guards against a second running instance with a named mutex requested as initially owned. The
 * call that creates the mutex becomes primary, and Dispose releases the handle.
 */
using System;
using System.Threading;

using System.Runtime.Versioning;

namespace GalsaTra
{
    /// <summary>
    /// Single-instance guard on Windows using a named mutex.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public sealed class WindowsMutexSingleInstance : ISingleInstance, IDisposable
    {
        public const string DefaultMutexName = "GalsaTra_SingleInstance_267dbe11";

        private readonly string _name;
        private Mutex _mutex;
        private bool _primary;

        public WindowsMutexSingleInstance() : this(DefaultMutexName) { }
        public WindowsMutexSingleInstance(string mutexName) { _name = String.IsNullOrEmpty(mutexName) ? DefaultMutexName : mutexName; }

        public string Mechanism { get { return "win32-mutex:" + _name; } }
        public bool IsPrimary { get { return _primary; } }

        public SingleInstanceFailure Failure
        {
            // Before TryAcquire runs, or after Dispose, no failure is reported; HeldByOther is
            // reported only when the mutex already existed.
            get { if (_mutex == null || _primary) return SingleInstanceFailure.None; return SingleInstanceFailure.HeldByOther; }
        }
        public string FailureDetail { get { return null; } }

        public bool TryAcquire()
        {
            // Repeated calls return the first result without creating another mutex.
            if (_mutex != null) return _primary;
            bool created;
            // created is true only when this call made a new mutex, which is the primary test;
            // when the mutex already existed, the handle is still kept until Dispose.
            _mutex = new Mutex(true, _name, out created);
            _primary = created;
            return created;
        }

        /// <summary>
        /// Messaging to the primary instance is not supported by this mechanism.
        /// </summary>
        public bool SignalPrimary(string message, int timeoutMs) { return false; }
        public bool StartListening(Action<string> onMessage) { return false; }

        public void Dispose()
        {
            if (_mutex != null) { _mutex.Dispose(); _mutex = null; }
            // After Dispose, TryAcquire can create the mutex again.
            _primary = false;
        }
    }
}
