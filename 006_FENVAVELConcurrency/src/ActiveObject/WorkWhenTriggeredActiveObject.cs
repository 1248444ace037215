/*
 * Holds queued work until the caller runs it explicitly, and nothing executes on Enqueue. RunNext
 * runs one item from the highest non-empty queue, and RunAll repeats RunNext until every queue is
 * empty. Each item is wrapped so that its exception is swallowed unless catchUnhandledException is
 * false. Start, Stop and Abort do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FENVAVEL.Concurrency.ActiveObject
{
    public class WorkWhenTriggeredActiveObject : IActiveObject
    {
        private readonly Dictionary<WorkPriority, Queue<Action>> _work;
        /// <summary>
        /// Counts items whose wrapper returned without throwing.
        /// </summary>
        private int _workDoneCount;

        public WorkWhenTriggeredActiveObject()
        {
            _work = new Dictionary<WorkPriority, Queue<Action>>();
            foreach (var workPriority in Enum.GetValues(typeof(WorkPriority)))
            {
                _work.Add((WorkPriority)workPriority, new Queue<Action>());
            }
            _workDoneCount = 0;
        }

        public int GetWorkCount(WorkPriority workPriority)
        {
            return _work[workPriority].Count;
        }

        public int GetWorkDoneCount()
        {
            return _workDoneCount;
        }

        /// <summary>
        /// Does nothing when all three queues are empty.
        /// </summary>
        public void RunNext()
        {
            if (RunQueue(WorkPriority.High))
            {
                return;
            }

            if (RunQueue(WorkPriority.Medium))
            {
                return;
            }

            RunQueue(WorkPriority.Low);
        }

        private bool RunQueue(WorkPriority workPriority)
        {
            if (_work[workPriority].Count == 0)
            {
                return false;
            }

            // The item is dequeued before it runs. A rethrown exception leaves it removed and
            // uncounted, because the increment comes after the call.
            _work[workPriority].Dequeue()();
            _workDoneCount++;

            return true;
        }

        public void RunAll()
        {
            // The sum is rechecked on each pass, so work enqueued by running items is also drained
            // before RunAll returns.
            while (_work.Sum(q => q.Value.Count) > 0)
            {
                RunNext();
            }
        }

        public void Enqueue(Action message, bool catchUnhandledException = true, WorkPriority workPriority = WorkPriority.Medium)
        {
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
        }

        public void ForceEnqueue(Action message, bool catchUnhandledException = true, WorkPriority workPriority = WorkPriority.Medium)
        {
            Enqueue(message, catchUnhandledException, workPriority);
        }

        public void Start()
        {
        }

        public void Stop(bool blockUntilStopped, Action lastActionBeforeStopping = null)
        {
        }

        public void Abort()
        {
        }
    }
}
