/*
 * Raises IxrinixIdleStateChanged, using an inactivity threshold that is set in seconds.
 */
namespace Calrevel.Quateza
{
    public interface IIxrinixIdleMonitor
    {
        event System.Action<IxrinixIdleState> IxrinixIdleStateChanged;
        void SetInactivitySeconds(int inactiveAfterThisManySeconds);
    }
}
