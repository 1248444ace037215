namespace Calrevel.Quateza.Meeting.WorkScheduler
{
    #region Using Directives

    using System;
    using System.Threading;

    using FENVAVEL.Concurrency;
    using FENVAVEL.Meeting;

    #endregion

    public class ActiveObjectAndThreadPoolWorkScheduler : IWorkScheduler
    {
        private readonly IActiveObject _activeObject;

        public ActiveObjectAndThreadPoolWorkScheduler(IActiveObjectFactory activeObjectFactory)
        {
            _activeObject = activeObjectFactory.Make(ActiveObjectScheduler.Pool, true, "Meeting Work Scheduler");
        }

        public void Schedule(Action workToDo)
        {
            // Work goes through one active object, so scheduled items run one after another rather
            // than in parallel.
            _activeObject.Enqueue(workToDo, true, WorkPriority.Medium);
        }

        /// <summary>
        /// Raised an event on the threadpool, used for sending messages in a non-blocking way.  It should be used only for 'send' type events...
        /// </summary>
        /// <param name="evnt"></param>
        public void RaiseEvent(Action evnt)
        {
            // Unlike Schedule, nothing orders these calls, so two raised events may run
            // concurrently or out of order.
            ThreadPool.QueueUserWorkItem(o => evnt());
        }
    }
}
