/*
 * A direct peer that keeps its client pinged: Start asks the timer factory for a timer on the
 * configured interval whose callback pings the client through the base class's SafeSend, and Stop
 * stops that timer.
 */
namespace Calrevel.Quateza.Meeting.Peer
{
    #region Using Directives

    using FENVAVEL.Concurrency;

    using ConejoCore;

    using Calrevel.Messaging;

    #endregion

    public class PingingDirectClientDirectPeer : DirectClientDirectPeer
    {
        private readonly ITimerFactory _timerFactory;

        private readonly int _secondsBetweenPings;

        private ITimer _timer;

        public PingingDirectClientDirectPeer(
            IDirectClient client,
            string connectionId,
            IDirectServer directServer,
            ITimerFactory timerFactory,
            int secondsBetweenPings)
            : base(client, connectionId, directServer)
        {
            _timerFactory = timerFactory;
            _secondsBetweenPings = secondsBetweenPings;
            _timer = null;
        }

        public void Start()
        {
            _timer = _timerFactory.StartNewTimer(
                _secondsBetweenPings,
                true,
                t => SafeSend("Ping", false, () => Client.Ping()));
        }

        public void Stop()
        {
            // Stop before Start does nothing, since _timer stays null until Start assigns it.
            if (_timer != null)
            {
                _timer.Stop();
            }
        }
    }
}
