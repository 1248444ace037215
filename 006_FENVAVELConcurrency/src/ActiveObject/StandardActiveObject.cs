/*
 * Runs queued actions one at a time on a dedicated thread created by Start. ForceEnqueue adds a
 * command under the lock on the queue dictionary and pulses it. Run waits on the same monitor,
 * asks the priority strategy which queue to dequeue from, and executes the command outside the
 * lock. A null command is the stop marker: Stop queues the final action and then null, and Run
 * exits when it dequeues the marker, setting _exitResetEvent so that a blocking Stop can return.
 * Enqueue, ForceEnqueue and Stop throw InvalidOperationException before Start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using FENVAVEL.Logging;

namespace FENVAVEL.Concurrency.ActiveObject
{
    public class StandardActiveObject : IControlledActiveObject
    {
        /// <summary>
        /// Besides holding one queue per priority, this dictionary is the lock and the Monitor
        /// object shared by callers and the worker thread.
        /// </summary>
        private readonly Dictionary<WorkPriority, Queue<ActiveObjectCommand>> _activeObjectCommands;
        private System.Threading.Thread _workerThread;
        /// <summary>
        /// Set once in Run's finally. As a manual-reset event it stays set, so every later WaitOne
        /// returns at once.
        /// </summary>
        private readonly ManualResetEvent _exitResetEvent;

        private readonly string _threadName;
        private readonly IPriorityStrategy _priorityStrategy;
        private readonly bool _isBackgroundThread;

        private static readonly TraceQueue Log = new TraceQueue(typeof(StandardActiveObject));

        /// <summary>
        /// Null until Start assigns the worker thread. Start calls this while already holding the
        /// same lock, which the monitor allows because it is re-entrant.
        /// </summary>
        private bool HasStarted
        {
            get
            {
                lock (_activeObjectCommands)
                {
                    return _workerThread != null;
                }
            }
        }

        /// <summary>
        /// ForceEnqueue logs a debug line when the total pending after the add exceeds this value.
        /// With the default of 1, the line appears once two or more items are waiting.
        /// </summary>
        public int PendingActionLoggingThreshold { get; set; }

        public StandardActiveObject(string threadName, IPriorityStrategy priorityStrategy, bool isBackgroundThread = false)
        {
            _threadName = threadName;
            _priorityStrategy = priorityStrategy;
            _isBackgroundThread = isBackgroundThread;
            PendingActionLoggingThreshold = 1;
            _activeObjectCommands = new Dictionary<WorkPriority, Queue<ActiveObjectCommand>>();
            foreach (var workPriority in Enum.GetValues(typeof(WorkPriority)))
            {
                _activeObjectCommands.Add((WorkPriority)workPriority, new Queue<ActiveObjectCommand>());
            }
            _exitResetEvent = new ManualResetEvent(false);

            Log.Info("Thread: {0}", threadName);
        }

        public void Start()
        {
            lock (_activeObjectCommands)
            {
                // A second Start throws, even after the first worker has exited, because
                // _workerThread is never cleared.
                if (HasStarted)
                {
                    Log.Error("Start called twice, throwing exception");
                    throw new InvalidOperationException(string.Format("Open has already been called: {0}. {1}", _threadName, Environment.StackTrace));
                }

                Log.Debug("Starting Active Object: {0}", _threadName);

                _workerThread = new System.Threading.Thread(Run);
                _workerThread.Name = _threadName;
                _workerThread.IsBackground = _isBackgroundThread;
                _workerThread.Start();
            }
        }

        public void Stop(bool blockUntilStopped = false, Action lastActionBeforeStopping = null)
        {
            lock (_activeObjectCommands)
            {
                EnsureHasStarted();

                Log.Trace("Stopping Active Object: {0}", _threadName);
                // Both calls use Medium while the lock is held, so the final action sits directly
                // before the marker in the Medium queue. With the all-high-first strategy, pending
                // Low items are never run, because the Medium marker is dequeued before them. If
                // lastActionBeforeStopping is null, this call already queues the marker.
                Enqueue(lastActionBeforeStopping, true, WorkPriority.Medium);
                Enqueue(null);
            }

            // The wait happens outside the lock, so the worker can still take it to dequeue the
            // remaining commands.
            if (blockUntilStopped)
            {
                Log.Trace("Waiting for exit lock: {0}", _threadName);
                _exitResetEvent.WaitOne();
                Log.Trace("Exiting: {0}", _threadName);
            }
        }

        public void Enqueue(Action message, bool catchUnhandledException = true, WorkPriority workPriority = WorkPriority.Medium)
        {
            // Work enqueued from the worker thread runs inline and immediately. It skips priority
            // ordering and the catchUnhandledException handling. A null (the stop marker) is queued.
            if (IsRunningOnWorkerThread() && message != null)
            {
                message();
                return;
            }
            ForceEnqueue(message, catchUnhandledException, workPriority);
        }

        public void ForceEnqueue(Action message, bool catchUnhandledExceptions = true, WorkPriority workPriority = WorkPriority.Medium)
        {
            int lowCount, mediumCount, highCount;
            lock (_activeObjectCommands)
            {
                EnsureHasStarted();
                ActiveObjectCommand activeObjectCommand = null;

                //Null message will signify end of work
                if (message != null)
                {
                    // Wraps the action with its exception flag. A null message stays null and acts
                    // as the stop marker.
                    activeObjectCommand = new ActiveObjectCommand(message, catchUnhandledExceptions);
                }
                _activeObjectCommands[workPriority].Enqueue(activeObjectCommand);

                // Wakes a worker blocked in Monitor.Wait. The worker continues only after this
                // lock is released.
                Monitor.Pulse(_activeObjectCommands);

                // The counts are taken under the lock, and the log line is written after the lock
                // is released.
                GetQueueCount(out lowCount, out mediumCount, out highCount);
            }

            var numPending = lowCount + mediumCount + highCount; 
            if (numPending > PendingActionLoggingThreshold)
            {
                Log.Debug("{0} has {1} total pending actions. {2} High, {3} Medium, {4} Low", _threadName, numPending, highCount, mediumCount, lowCount);
            }
        }

        public void Abort()
        {
            lock (_activeObjectCommands)
            {
                Log.Debug("Aborting worker thread.");
                // Raises ThreadAbortException in Run. The outer handler logs it and resets the
                // abort, so the finally still signals _exitResetEvent.
                _workerThread.Abort();
            }
        }

        private void EnsureHasStarted()
        {
            if (!HasStarted)
            {
                Log.Error("This active object is being used but hasn't been started yet. Throwing exception");
                throw new InvalidOperationException(string.Format("'{0}' has not been started!", _threadName));
            }
        }

        private bool IsRunningOnWorkerThread()
        {
            // Before Start, _workerThread is null and this returns false.
            return System.Threading.Thread.CurrentThread.Equals(_workerThread);
        }

        private void Run()
        {
            try
            {
                Log.Trace("Active Object Thread Starting: {0}", _threadName);

                while (true)
                {
                    ActiveObjectCommand activeObjectCommand;
                    int lowCount;
                    int mediumCount;
                    int highCount;
                    WorkPriority workPriority;

                    lock (_activeObjectCommands)
                    {
                        // The condition is rechecked after each wake, so the worker sleeps again
                        // if it wakes to empty queues.
                        while (_activeObjectCommands.Sum(l => l.Value.Count) == 0)
                        {
                            Monitor.Wait(_activeObjectCommands);
                        }

                        GetQueueCount(out lowCount, out mediumCount, out highCount);

                        workPriority = _priorityStrategy.GetQueueToWorkNext(lowCount, mediumCount, highCount);

                        // The command is dequeued under the lock but executed after the lock is
                        // released. Enqueuers are not blocked while work runs.
                        activeObjectCommand = _activeObjectCommands[workPriority].Dequeue();
                    }

                    if (activeObjectCommand == null)
                    {
                        //Got our last message
                        break;
                    }

                    try
                    {
                        activeObjectCommand.Work();
                    }
                    catch (ThreadAbortException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        Log.Warn(ex, "Error trying to process Active Object message (throwing = {0}). {1}", activeObjectCommand.CatchUnhandledException, _threadName);
                        // When the caller asked not to catch, the exception propagates out of Run
                        // and ends the worker thread. Later queued commands never run, but the
                        // finally still sets _exitResetEvent.
                        if (!activeObjectCommand.CatchUnhandledException)
                        {
                            throw;
                        }
                    }
                }
            }
            catch (ThreadAbortException)
            {
                Log.Warn("Exiting {0} due to thread aborted.", _threadName);
                // Cancels the automatic re-raise of the abort, so the thread leaves through the
                // finally normally.
                System.Threading.Thread.ResetAbort();
            }
            finally
            {
                Log.Trace("Active Object Thread Exiting: {0}", _threadName);
                _exitResetEvent.Set();
            }
        }

        /// <summary>
        /// Callers hold the lock on _activeObjectCommands, so the three counts form one consistent
        /// snapshot.
        /// </summary>
        private void GetQueueCount(out int lowCount, out int mediumCount, out int highCount)
        {
            lowCount = _activeObjectCommands[WorkPriority.Low].Count;
            mediumCount = _activeObjectCommands[WorkPriority.Medium].Count;
            highCount = _activeObjectCommands[WorkPriority.High].Count;
        }
    }

    /// <summary>
    /// Pairs an action with its exception flag. Run reads both when it executes the command.
    /// </summary>
    internal class ActiveObjectCommand
    {
        public Action Work { get; private set; }
        public bool CatchUnhandledException { get; private set; }

        public ActiveObjectCommand(Action work, bool catchUnhandledException)
        {
            Work = work;
            CatchUnhandledException = catchUnhandledException;
        }
    }
}
