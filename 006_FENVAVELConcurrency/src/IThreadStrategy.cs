/*
 * Abstracts running an action on a named new thread or on a pool thread.
 */
using System;

namespace FENVAVEL.Concurrency
{
    public interface IThreadStrategy
    {
        void Run(string name, Action action, bool isBackground = true);
        void RunInPool(Action action);
    }
}
