/*
 * Supplies the wall clock and System.Threading timers behind IShellClock. Each timer wraps its
 * tick so that an exception thrown by it is swallowed on the pool thread.
 */
using System;
using System.Threading;

namespace GalsaTra.App.Services.Background
{
    /// <summary>Production clock: the wall clock and pool timers.</summary>
    public sealed class SystemShellClock : IShellClock
    {
        public static readonly SystemShellClock Instance = new SystemShellClock();

        public DateTime UtcNow { get { return DateTime.UtcNow; } }

        public IShellTimer Start(TimeSpan due, TimeSpan period, Action tick)
        {
            return new ThreadTimer(due, period, tick);
        }

        private sealed class ThreadTimer : IShellTimer, IDisposable
        {
            private readonly Timer _t;

            internal ThreadTimer(TimeSpan due, TimeSpan period, Action tick)
            {
                // A period of zero or less is passed as -1, which turns off repeating, so the
                // timer fires only once after due.
                _t = new Timer(_ => { try { tick(); } catch { } }, null, Ms(due), period > TimeSpan.Zero ? Ms(period) : -1L);
            }

            // Negative spans fire immediately.
            private static long Ms(TimeSpan t)
            {
                return t < TimeSpan.Zero ? 0L : (long)t.TotalMilliseconds;
            }

            public void Change(TimeSpan due, TimeSpan period)
            {
                // Exceptions are swallowed, so calling Change after Dispose does nothing instead
                // of throwing ObjectDisposedException.
                try { _t.Change(Ms(due), period > TimeSpan.Zero ? Ms(period) : -1L); } catch { }
            }

            public void Dispose()
            {
                try { _t.Dispose(); } catch { }
            }
        }
    }
}
