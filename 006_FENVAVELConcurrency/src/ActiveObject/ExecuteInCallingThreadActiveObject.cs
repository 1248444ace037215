/*
 * Runs queued actions synchronously on whichever thread calls Enqueue, and drains every priority
 * queue before Enqueue returns. Each action is wrapped so that its exception is swallowed unless
 * catchUnhandledException is false. RunWork asks the priority strategy on each pass which queue to
 * take from. _currentlyWorking stops a nested Enqueue from starting a second drain loop. Start and
 * Stop only set their flags, and Enqueue does not check them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FENVAVEL.Concurrency.ActiveObject
{
    public class ExecuteInCallingThreadActiveObject : IActiveObject
    {
        private readonly IPriorityStrategy _priorityStrategy;
        /// <summary>
        /// Holds one queue per WorkPriority value, all created in the constructor, so indexing by
        /// any priority finds a queue.
        /// </summary>
        private readonly Dictionary<WorkPriority, Queue<Action>> _work;
        /// <summary>
        /// Set while RunWork's loop is draining the queues. It turns re-entrant calls into plain
        /// queueing.
        /// </summary>
        private bool _currentlyWorking;

        public bool Started { get; private set; }
        public bool Stopped { get; private set; }

        public ExecuteInCallingThreadActiveObject(IPriorityStrategy priorityStrategy)
        {
            _priorityStrategy = priorityStrategy;
            _work = new Dictionary<WorkPriority, Queue<Action>>();
            foreach (var workPriority in Enum.GetValues(typeof(WorkPriority)))
            {
                _work.Add((WorkPriority)workPriority, new Queue<Action>());
            }
        }

        public void Start()
        {
            Started = true;
        }

        public void Stop(bool blockUntilStopped, Action lastActionBeforeStopping = null)
        {
            Stopped = true;
        }

        public void Enqueue(Action message, bool catchUnhandledException = true, WorkPriority workPriority = WorkPriority.Medium)
        {
            // The wrapper keeps the caller's flag with the action. A rethrown exception leaves
            // RunWork and then Enqueue, on the caller's thread.
            _work[workPriority].Enqueue(() => 
            {
                try
                {
                    message();
                }
                catch (Exception)
                {
                    if (!catchUnhandledException)
                    {
                        throw;
                    }
                }
            });
            RunWork();
        }

        public void ForceEnqueue(Action message, bool catchUnhandledException = true, WorkPriority workPriority = WorkPriority.Medium)
        {
            Enqueue(message, catchUnhandledException, workPriority);
        }

        public void Abort()
        {
            // Drops only pending items. An action that is already running finishes, and the drain
            // loop then finds the queues empty.
            foreach (var kvp in _work)
            {
                kvp.Value.Clear();
            }
        }

        private void RunWork()
        {
            // An Enqueue made from inside a running action returns here and leaves its item for
            // the outer loop. For example, a Medium action that enqueues High work sees that work
            // run right after it returns, not inside it.
            if (_currentlyWorking)
            {
                return;
            }
            _currentlyWorking = true;

            // If a wrapped action rethrows, the loop exits and _currentlyWorking is reset, so
            // later Enqueue calls still run work.
            try
            {
                while (_work.Sum(l => l.Value.Count) > 0)
                {
                    var lowQueueCount = _work[WorkPriority.Low].Count;
                    var mediumQueueCount = _work[WorkPriority.Medium].Count;
                    var highQueueCount = _work[WorkPriority.High].Count;
                    // The counts are re-read on each pass, so work added by the previous action
                    // takes part in the choice.
                    var workPriority = _priorityStrategy.GetQueueToWorkNext(lowQueueCount, mediumQueueCount, highQueueCount);
                    var work = _work[workPriority].Dequeue();
                    work();
                }
            }
            finally
            {
                _currentlyWorking = false;
            }
        }
    }
}
