/*
 * Uses strict priority: returns High while any high work waits, else Medium if any waits, else
 * Low. Lower queues can wait as long as higher ones keep refilling.
 */
namespace FENVAVEL.Concurrency.ActiveObject.PriorityStrategy
{
    public class AllHighFirstThenMediumThenLowPriorityStrategy : IPriorityStrategy
    {
        public WorkPriority GetQueueToWorkNext(int lowQueueCount, int mediumQueueCount, int highQueueCount)
        {
            if (highQueueCount > 0)
            {
                return WorkPriority.High;
            }

            if (mediumQueueCount > 0)
            {
                return WorkPriority.Medium;
            }

            return WorkPriority.Low;
        }
    }
}
