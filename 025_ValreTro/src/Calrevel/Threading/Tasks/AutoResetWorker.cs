using System;
using System.Threading;
using System.Threading.Tasks;
using FENVAVEL.Logging;

namespace Calrevel.Threading.Tasks
{
    /// <summary>
    /// Runs one piece of work each time it is signalled, on one worker, one pass at a time. Set
    /// works like an AutoResetEvent: several signals that arrive while a pass is running lead to a
    /// single further pass. With PeriodicSignallingTime set, the worker is also signalled on that
    /// period. A pass whose run condition is false is skipped.
    /// </summary>
    public class AutoResetWorker
    {
        private readonly object _sync = new object();
        // Set while the worker runs; a loop whose signal is no longer this one ends.
        private volatile AutoResetEvent _signal;
        private System.Threading.Timer _periodicTimer;
        private Thread _thread;
        private Task _task;

        public AutoResetWorker()
        {
            UseThreadPoolThread = true;
            WorkerThreadPriority = ThreadPriority.Normal;
        }

        /// <summary>
        /// The period of the automatic signal; zero (the default) means the worker runs only on Set.
        /// </summary>
        public TimeSpan PeriodicSignallingTime { get; set; }

        /// <summary>
        /// True (the default) runs the loop as a task; false gives it a dedicated background thread
        /// with WorkerThreadPriority.
        /// </summary>
        public bool UseThreadPoolThread { get; set; }

        public ThreadPriority WorkerThreadPriority { get; set; }

        /// <summary>
        /// Starts the worker; an earlier worker is stopped first. dueTime is the delay in
        /// milliseconds before the first periodic signal.
        /// </summary>
        public void Startup(Func<object, Task> work, object state, Func<bool> runCondition, int dueTime = 0)
        {
            Shutdown();

            lock (_sync)
            {
                var signal = new AutoResetEvent(false);
                _signal = signal;

                if (UseThreadPoolThread)
                {
                    _task = Task.Run(() => Run(signal, work, state, runCondition));
                }
                else
                {
                    _thread = new Thread(() => Run(signal, work, state, runCondition));
                    _thread.IsBackground = true;
                    _thread.Priority = WorkerThreadPriority;
                    _thread.Name = "AutoResetWorker";
                    _thread.Start();
                }

                if (PeriodicSignallingTime > TimeSpan.Zero)
                {
                    _periodicTimer = new System.Threading.Timer(_ => signal.Set(), null, dueTime, (int)PeriodicSignallingTime.TotalMilliseconds);
                }
            }
        }

        /// <summary>
        /// Signals the worker to make one pass.
        /// </summary>
        public void Set()
        {
            var signal = _signal;
            if (signal != null)
            {
                signal.Set();
            }
        }

        /// <summary>
        /// Stops the periodic signal and the worker, and waits up to 10 seconds for a running pass
        /// to end (not when called from the work itself).
        /// </summary>
        public void Shutdown()
        {
            Thread thread;
            Task task;
            AutoResetEvent signal;

            lock (_sync)
            {
                signal = _signal;
                thread = _thread;
                task = _task;
                _signal = null;
                _thread = null;
                _task = null;

                if (_periodicTimer != null)
                {
                    _periodicTimer.Dispose();
                    _periodicTimer = null;
                }
            }

            if (signal == null)
            {
                return;
            }

            signal.Set();

            if (thread != null && thread != Thread.CurrentThread)
            {
                thread.Join(10000);
            }
            else if (task != null && Task.CurrentId != task.Id)
            {
                task.Wait(10000);
            }
        }

        private void Run(AutoResetEvent signal, Func<object, Task> work, object state, Func<bool> runCondition)
        {
            while (true)
            {
                signal.WaitOne();

                if (_signal != signal)
                {
                    break;
                }

                try
                {
                    if (runCondition == null || runCondition())
                    {
                        var pass = work(state);
                        if (pass != null)
                        {
                            pass.Wait();
                        }
                    }
                }
                catch (Exception e)
                {
                    TraceQueue.TraceOld(e, TracingLevel.Warning, "AutoResetWorker pass failed");
                }
            }
        }
    }
}
