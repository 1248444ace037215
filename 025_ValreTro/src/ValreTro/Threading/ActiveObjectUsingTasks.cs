using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using FENVAVEL.Logging;

namespace ValreTro.Threading
{
    /// <summary>
    /// Same queue contract as ActiveObject but without a dedicated thread: each command runs on the
    /// thread pool and schedules the next one as its continuation.
    /// </summary>
    public class ActiveObjectUsingTasks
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
        private Queue<CommandObject> jobQueue;
        private Queue<CommandObject> priorityJobQueue;
        private readonly object sync = new object();
        private bool chainRunning;

        private string workerName;
        /// <summary>
        /// No thread is started here; work begins when the first command is queued.
        /// </summary>
        public bool StartupActiveObject(string workerName)
        {
            ShutdownActiveObject();
            IsRunningActiveObject = true;
            jobQueue = new Queue<CommandObject>();
            priorityJobQueue = new Queue<CommandObject>();
            this.workerName = workerName;
            return true;
        }

        private void ClearQueue(Queue<CommandObject> q)
        {
            lock (sync)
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
        }

        public void ShutdownActiveObject()
        {
            // The first check prevents trace in cases where we just failed in the constructor
            if (jobQueue != null)
                Enqueue(null);

            IsRunningActiveObject = false;

            if (priorityJobQueue != null) ClearQueue(priorityJobQueue);
            if (jobQueue != null) ClearQueue(jobQueue);
        }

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
        /// Takes one command, priority first. The next RunAsync is always chained to this
        /// task's completion, so commands stay serialized.
        /// </summary>
        private void RunAsync()
        {
            TaskCompletionSource<CommandResult> tcs = null;
            try
            {
                CommandObject cmd = null;
                int queueCount = 0;

                lock (sync)
                {
                    if (priorityJobQueue.Count > 0)
                    {
                        cmd = priorityJobQueue.Dequeue();
                    }
                    else if (jobQueue.Count > 0)
                    {
                        cmd = jobQueue.Dequeue();
                    }
                    queueCount = jobQueue.Count + priorityJobQueue.Count;
                    if (cmd == null) chainRunning = false;
                }


                // A null command, or empty queues, ends the chain; the next enqueue after that
                // starts a new one.
                if (cmd == null)
                {
                    TraceQueue.TraceOld(this, TracingLevel.MORE, "Worker {0} not calling RunAsync, quitting", workerName);
                    return;
                }
                tcs = cmd.tcs;
                // The continuation is attached before the result is set, so it can never be
                // missed; the next RunAsync ends the chain if the queues are empty by then.
                tcs.Task.ContinueWith(t =>  // Note, not waiting here because we could be in the priority queue waiting for a previously aborted task to complete.  We will clear our queue after receiving this abort though.
                {
                    RunAsync();
                });
                cmd.tcs.SetResult(cmd.func());

            }
            catch (Exception e)
            {
                tcs.SetException(e);
            }
        }

        protected bool Enqueue(CommandObject cmd)
        {
            int qCount = 0;
            bool ret = false;
            lock (sync)
            {
                if (!IsRunningActiveObject)
                {
                    return false;
                }
                qCount = jobQueue.Count + priorityJobQueue.Count + (chainRunning ? 1 : 0); // Grab the queue count
                chainRunning = true;
                jobQueue.Enqueue(cmd);
                Monitor.PulseAll(sync);
                ret = IsRunningActiveObject;
            }
            // Starts a chain only when no chain is running; otherwise the running chain will
            // reach this command.
            if (qCount == 0)    // Only make a call to RunAsync IF there are no tasks queued or running.  Otherwise rely on continue from the last task of the queue
            { 
                Task.Run(() => RunAsync());
            }
            return ret;
        }

        protected bool PriorityEnqueue(CommandObject cmd)
        {
            int qCount = 0;
            bool ret = false;
            lock (sync)
            {
                if (!IsRunningActiveObject)
                {
                    return false;
                }
                qCount = jobQueue.Count + priorityJobQueue.Count + (chainRunning ? 1 : 0); // Grab the queue count
                chainRunning = true;
                priorityJobQueue.Enqueue(cmd);
                Monitor.PulseAll(sync);
                ret = IsRunningActiveObject;
            }
            if (qCount == 0)    // Only make a call to RunAsync IF there are no tasks queued or running.  Otherwise rely on continue from the last task of the queue
            {
                Task.Run(() =>
                {
                    TraceQueue.TraceOld(this, TracingLevel.MORE, "Worker {0} calling RunAsync from PriorityEnqueue", workerName);
                    RunAsync();
                });
            }
            return ret;
        }
    }
}
