/*
 * A timer abstraction started with a due time and a period, which raises a parameterless Tick
 * event.
 */
using System;

namespace GaldaBex.Boundaries
{
    internal delegate void TimerTickHandler();

    internal interface ITimer
    {
        event TimerTickHandler Tick;

        void Start(TimeSpan dueTime, TimeSpan period);

        void Stop();
    }
}
