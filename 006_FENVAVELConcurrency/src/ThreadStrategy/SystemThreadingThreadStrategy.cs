/*
 * Run starts a new named thread on each call, and RunInPool queues work to the .NET thread pool.
 * Both return without waiting, and any exception surfaces on that other thread.
 */
using System;

namespace FENVAVEL.Concurrency.ThreadStrategy
{
    public class SystemThreadingThreadStrategy : IThreadStrategy
    {
        public void Run(string name, Action action, bool isBackground = true)
        {
            var thread = new System.Threading.Thread(() => action());
            thread.Name = name;
            // Background threads do not keep the process alive, and the default here is true.
            thread.IsBackground = isBackground;
            thread.Start();
        }

        public void RunInPool(Action action)
        {
            System.Threading.ThreadPool.QueueUserWorkItem(o => action());
        }
    }
}
