/*
 * Declares the scheduler choices, the contract for queueing work by priority, the strategy that
 * picks the next queue, lifecycle control, and the factory that makes and releases active objects.
 */
using System;

namespace FENVAVEL.Concurrency
{
    public enum ActiveObjectScheduler
    {
        /// <summary>
        /// Runs all high priority work first, then medium, then low.
        /// </summary>
        AllHighThenMediumThenLow,
        /// <summary>
        /// Default, ThreadPoolScheduler and Pool have no separate behaviour.
        /// StandardActiveObjectFactory maps them to the same all-high-first strategy.
        /// </summary>
        Default,
        ThreadPoolScheduler,
        Pool
    }

    public interface IActiveObject
    {
        void Enqueue(Action message, bool catchUnhandledException = true, WorkPriority workPriority = WorkPriority.Medium);
        void ForceEnqueue(Action message, bool catchUnhandledException = true, WorkPriority workPriority = WorkPriority.Medium);
    }

    namespace ActiveObject
    {
        public interface IPriorityStrategy
        {
            /// <summary>
            /// The shown active objects call this only when at least one count is non-zero. The
            /// returned queue must be non-empty, because they Dequeue from it directly and an empty
            /// Queue throws.
            /// </summary>
            WorkPriority GetQueueToWorkNext(int lowQueueCount, int mediumQueueCount, int highQueueCount);
        }

        public interface IControlledActiveObject : IActiveObject
        {
            void Start();
            void Stop(bool blockUntilStopped, Action lastActionBeforeStopping = null);
            void Abort();
        }
    }

    public interface IActiveObjectFactory
    {
        IActiveObject Make(ActiveObjectScheduler scheduler, bool shouldRunOnTimeBasedQueue = false, string name = null);
        void Release(IActiveObject activeObject, bool shouldEnsureCompleteAll, Action finalAction = null);
        void ForceStop(IActiveObject activeObject);
    }
}
