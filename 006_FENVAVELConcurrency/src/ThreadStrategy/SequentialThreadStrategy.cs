/*
 * Runs every action synchronously on the caller's thread and ignores the name and background flag.
 * The work has finished when Run or RunInPool returns.
 */
using System;

namespace FENVAVEL.Concurrency.ThreadStrategy
{
    public class SequentialThreadStrategy : IThreadStrategy
    {
        public void Run(string name, Action action, bool isBackground = true)
        {
            action();
        }

        public void RunInPool(Action action)
        {
            action();
        }
    }
}
