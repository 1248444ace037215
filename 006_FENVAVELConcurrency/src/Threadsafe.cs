/*
 * Runs work under one monitor lock and defers callbacks until the lock is fully released. The work
 * receives an add-pending-event delegate. Nested Runs on the same thread re-enter the monitor and
 * raise _lockCount. Only when the outermost Run leaves, bringing the count back to zero, are the
 * collected actions raised, outside the lock. Every overload funnels into
 * Run<T>(Func<Action<Action>, T>).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using FENVAVEL.Logging;

namespace FENVAVEL.Concurrency
{
    public class Threadsafe
    {
        private static readonly TraceQueue Log = new TraceQueue(typeof(Threadsafe));
        private readonly object _locker;
        private readonly List<Action> _pendingEvents;
        /// <summary>
        /// Nesting depth of the thread that currently holds _locker. It only changes while the lock
        /// is held.
        /// </summary>
        private int _lockCount;

        public Threadsafe()
        {
            _locker = new object();
            _pendingEvents = new List<Action>();
            _lockCount = 0;
        }

        public void Run(Action work)
        {
            Run(pe => work());
        }

        public void Run(Action<Action<Action>> work)
        {
            Run<bool>(pe =>
            {
                work(pe);
                return true;
            });
        }

        public T Run<T>(Func<T> work)
        {
            // Resolves to the overload that takes a Func<Action<Action>, T> and discards the
            // pending-event delegate.
            return Run(addPendingEvent => work());
        }

        public T Run<T>(Func<Action<Action>, T> work)
        {
            var locked = false;
            try
            {
                Log.Trace("Taking lock");
                Monitor.Enter(_locker);
                // Set only after Enter succeeds, so the finally calls Cleanup just when there is a
                // lock to release.
                locked = true;
                _lockCount++;
                Log.Trace("Lock taken, count: {0}", _lockCount);
                // Cleanup runs in the finally before the value reaches the caller. Pending events
                // have already fired when an outermost Run returns, even if the work throws.
                return work(AddPendingEvent);
            }
            finally
            {
                if (locked) 
                { 
                    Cleanup();
                }
                else
                { 
                    Log.Warn("Lock not taken, not cleaning up");
                }
            }
        }

        private void AddPendingEvent(Action item)
        {
            _pendingEvents.Add(item);
        }

        private void Cleanup()
        {
            _lockCount--;
            // Read before Exit, because once the lock is released another thread may change
            // _lockCount.
            var shouldRaiseEvents = _lockCount == 0;
            Log.Trace("Releasing lock, current lock count: {0}", _lockCount);
            Monitor.Exit(_locker);

            if (shouldRaiseEvents)
            { 
                RaiseAndClearPendingEvents();
            }
        }

        private void RaiseAndClearPendingEvents()
        {
            // Events are copied and cleared before running. The list is copied and cleared under
            // the lock, so concurrent Runs do not race on it.
            List<Action> events;
            lock (_locker)
            {
                events = _pendingEvents.ToList();
                _pendingEvents.Clear();
            }
            try
            {
                // An exception from one event stops the remaining ones. These were already cleared
                // from the list, and the exception is rethrown to the Run caller.
                foreach (var action in events)
                {
                    action();
                }
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Error Raising Event");
                throw;
            }
        }
    }
}
