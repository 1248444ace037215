/*
 * Creates StandardActiveObjects that are already started, and stops them through
 * IControlledActiveObject. Make calls the public, replaceable MakeActiveObject delegate with the
 * scheduler, the background flag and the name. By default this delegate builds a
 * StandardActiveObject that uses n as its thread name, b as its background flag and the configured
 * logging threshold. The shouldRunOnTimeBasedQueue argument of Make is passed in as b. Release and
 * ForceStop pass through DoControl, which ignores objects that are not controllable.
 */
using System;
using FENVAVEL.Concurrency.ActiveObject.PriorityStrategy;
using FENVAVEL.Logging;

namespace FENVAVEL.Concurrency.ActiveObject
{
    public class StandardActiveObjectFactory : IActiveObjectFactory
    {
        private static readonly TraceQueue Log = new TraceQueue(typeof(StandardActiveObjectFactory));
        public Func<ActiveObjectScheduler, bool, string, IControlledActiveObject> MakeActiveObject;
        private readonly IPriorityStrategy _allHighThenMediumThenLowPriorityStrategy;

        public StandardActiveObjectFactory(int pendingActionLoggingThreshold = 1)
        {
            // The lambda reads _allHighThenMediumThenLowPriorityStrategy only when it is invoked,
            // after the constructor has assigned it. It therefore never sees a null strategy.
            MakeActiveObject = (s, b, n) => new StandardActiveObject(n, MakePriorityStrategy(s), b)
            {
                PendingActionLoggingThreshold = pendingActionLoggingThreshold
            };
            _allHighThenMediumThenLowPriorityStrategy = new AllHighFirstThenMediumThenLowPriorityStrategy();
        }

        public IActiveObject Make(ActiveObjectScheduler scheduler, bool shouldRunOnTimeBasedQueue = false, string name = null)
        {
            var ao = MakeActiveObject(scheduler, shouldRunOnTimeBasedQueue, name);

            // Make starts the object, so it accepts Enqueue immediately. A replacement delegate
            // that returns an already started object makes this Start throw.
            ao.Start();

            return ao;
        }

        public void Release(IActiveObject activeObject, bool shouldEnsureCompleteAll, Action finalAction = null)
        {
            DoControl(activeObject, ao => ao.Stop(shouldEnsureCompleteAll, finalAction), "Release");
        }

        public void ForceStop(IActiveObject activeObject)
        {
            DoControl(activeObject, ao => ao.Abort(), "ForceStop");
        }

        private void DoControl(IActiveObject activeObject, Action<IControlledActiveObject> control, string name)
        {
            // ExecuteInCallingThreadActiveObject and WorkWhenTriggeredActiveObject implement only
            // IActiveObject. For them, this logs a warning and does nothing.
            var ao = activeObject as IControlledActiveObject;
            if (ao == null)
            {
                Log.Warn("Given incorrect type of Active Object to {0}: {1}", name, activeObject);
                return;
            }

            control(ao);
        }

        private IPriorityStrategy MakePriorityStrategy(ActiveObjectScheduler scheduler)
        {
            switch (scheduler)
            {
                case ActiveObjectScheduler.AllHighThenMediumThenLow:
                case ActiveObjectScheduler.Default:
                case ActiveObjectScheduler.ThreadPoolScheduler:
                case ActiveObjectScheduler.Pool:
                    // All four scheduler values share one instance. The strategy has no fields, so
                    // the active objects can share it.
                    return _allHighThenMediumThenLowPriorityStrategy;
                default:
                    throw new ArgumentException("scheduler");
            }
        }
    }
}
