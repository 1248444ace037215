/*
 * Runs queued work and raises events, kept as two separate calls.
 */
using System;

namespace FENVAVEL.Meeting
{
    public interface IWorkScheduler
    {
        void Schedule(Action workToDo);
        void RaiseEvent(Action evnt);
    }
}
