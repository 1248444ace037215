/*
 * Runs submitted functions one at a time on a single dedicated worker thread and hands each result
 * back through a Task. Callers add work under one lock to a normal or a priority queue. The worker
 * sleeps on that lock until either queue holds a command and always drains the priority queue
 * first. A null command, or clearing the running flag, stops the worker, and shutdown completes
 * any leftover commands with Success false.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using FENVAVEL.Logging;

namespace ValreTro.Threading
{

	public class ActiveObject
    {
        public class CommandResult
        {
            public bool Success { get; set; }
        }

        public class CommandObject
        {
            public TaskCompletionSource<CommandResult> tcs;
            public Func<CommandResult> func;
        }

        protected bool IsRunningActiveObject { get; set; }

        private readonly object sync = new object();
        private Queue<CommandObject> jobQueue;
        private Queue<CommandObject> priorityJobQueue;
        private Thread threadWorker;

        /// <summary>
        /// Shuts down any earlier worker first, so a restart fails that worker's pending commands
        /// before fresh queues and a new named thread take over.
        /// </summary>
        public bool StartupActiveObject(string workerName)
        {
            ShutdownActiveObject();

            IsRunningActiveObject = true;
            jobQueue = new Queue<CommandObject>();
            priorityJobQueue = new Queue<CommandObject>();

            threadWorker = new Thread(() => { Run(); });
            threadWorker.Name = workerName;
            threadWorker.Start();
            return true;
        }

        private void ClearQueue(Queue<CommandObject> q)
        {
            foreach (var cmd in q)
            {
                if (cmd != null && cmd.tcs != null)
                {
                    cmd.tcs.SetResult(new CommandResult { Success = false });
                }
            }
            q.Clear();
        }

        /// <summary>
        /// The null sentinel goes in while the running flag is still set, so it is accepted and
        /// wakes the worker; clearing the flag afterwards refuses new work. Before the first start,
        /// Enqueue sees the flag false and returns before touching the null queues. The join waits
        /// at most 10 seconds, and then any leftovers in both queues complete with Success false.
        /// </summary>
        public void ShutdownActiveObject()
        {
            Enqueue(null);
            IsRunningActiveObject = false;
            if (threadWorker != null)
            {
                threadWorker.Join(10000);
            }

            if (priorityJobQueue != null) ClearQueue(priorityJobQueue);
            if (jobQueue != null) ClearQueue(jobQueue);
        }

        /// <summary>
        /// If the object is not running, the task completes at once with failedResult. Otherwise it
        /// completes on the worker with func's result, or faults if func throws.
        /// </summary>
        public Task<CommandResult> RunTask(Func<CommandResult> func, CommandResult failedResult)
        {
            CommandObject cmdObj = new CommandObject();
            cmdObj.func = func;
            cmdObj.tcs = new TaskCompletionSource<CommandResult>();
            if (!Enqueue(cmdObj))
            {
                cmdObj.tcs.SetResult(failedResult);
            }
            return cmdObj.tcs.Task;
        }

        /// <summary>
        /// Same as RunTask, except that the command is taken before anything in the normal queue.
        /// </summary>
        public Task<CommandResult> RunPriorityTask(Func<CommandResult> func, CommandResult failedResult)
        {
            CommandObject cmdObj = new CommandObject();
            cmdObj.func = func;
            cmdObj.tcs = new TaskCompletionSource<CommandResult>();
            if (!PriorityEnqueue(cmdObj))
            {
                cmdObj.tcs.SetResult(failedResult);
            }
            return cmdObj.tcs.Task;
        }

        private void Run()
        {
            TaskCompletionSource<CommandResult> tcs = null;
            while (IsRunningActiveObject)
            {
                try
                {
                    CommandObject cmd = null;

                    lock (sync)
                    {
                        // Waiting in a loop rechecks both queues after every wake-up, because
                        // PulseAll wakes the worker on any enqueue.
                        while ((priorityJobQueue.Count == 0) && (jobQueue.Count == 0))
                        {
                            Monitor.Wait(sync);
                        }
                        if (priorityJobQueue.Count > 0)
                        {
                            cmd = priorityJobQueue.Dequeue();
                        }
                        else if (jobQueue.Count > 0)
                        {
                            cmd = jobQueue.Dequeue();
                        }
                    }
                    // A null command is the shutdown sentinel.
                    if (cmd == null)
                    {
                        break;                          // Leave while loop (End of thread)
                    }
                    tcs = cmd.tcs;
                    cmd.tcs.SetResult(cmd.func());
                }
                catch (Exception e)
                {
                    // A func that throws faults its own task, and the loop goes on to the next
                    // command.
                    tcs.SetException(e);
                }
            }
        }

        /// <summary>
        /// PulseAll under the same lock wakes a worker waiting in Run. The return value is the
        /// running flag as read under the lock.
        /// </summary>
        protected bool Enqueue(CommandObject cmd)
        {
            lock (sync)
            {
                if (!IsRunningActiveObject)
                {
                    return false;
                }
                jobQueue.Enqueue(cmd);
                Monitor.PulseAll(sync);
                return IsRunningActiveObject;
            }
        }

        protected bool PriorityEnqueue(CommandObject cmd)
        {
            lock (sync)
            {
                if (!IsRunningActiveObject)
                {
                    return false;
                }

                priorityJobQueue.Enqueue(cmd);
                Monitor.PulseAll(sync);
                return IsRunningActiveObject;
            }
        }
    }
}
