/*
 * Wraps a System.Threading.Timer that starts disabled. Start sets its due time and period, Stop
 * disables it again, and each tick raises Tick on a thread-pool thread.
 */
using System;
using System.Linq;
using System.Threading;

namespace GaldaBex.Boundaries
{
    /// <summary>
    /// Provides a wrapper around System.Threading.Timer which provides more protection from issues like https://blogs.msdn.microsoft.com/ericgu/2004/10/28/system-timers-timer-performance-gotcha/ 
    /// </summary>
    internal class Timer : ITimer
    {
        private System.Threading.Timer _timerImpl;
        private bool disposedValue = false;

        public event TimerTickHandler Tick;

        public Timer()
        {
           // An infinite due time and period mean the timer never fires until Start is called.
           // Tick is read at each firing, so handlers added later still run.
           _timerImpl = new System.Threading.Timer((o) => Tick?.Invoke(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls do nothing.
            if (!disposedValue)
            {
                _timerImpl.Dispose();
                disposedValue = true;
            }
        }

        ~Timer()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void Start(TimeSpan dueTime, TimeSpan period)
        {
            _timerImpl.Change(dueTime, period);
        }

        public void Stop()
        {
            _timerImpl.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }
    }

}
