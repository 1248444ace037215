namespace Calrevel.Quateza.Meeting.RemoteGuest
{
    #region Using Directives

    using System;
    using System.Collections.Generic;

    using FENVAVEL.Concurrency;
    using FENVAVEL.Logging;
    using FENVAVEL.Meeting;
    using FENVAVEL.Meeting.MembershipState;

    using Calrevel.Quateza.Common.Meetings.ConejoMeetings;
    using Calrevel.Quateza.Meeting.Acceptors.Connections;

    #endregion

    /// <summary>
    ///     Creates RabbitRemoteGuests using the underlying IPeerFactory.
    /// </summary>
    public class RabbitRemoteGuestFactory : IRemoteGuestFactory
    {
        /// <summary>
        /// Shared by every instance, so log lines from all factories go to one trace source named
        /// after this type.
        /// </summary>
        private static readonly TraceQueue Log = new TraceQueue(typeof(RabbitRemoteGuestFactory));

        private readonly IPeerFactory _peerFactory;

        private readonly ITimerFactory _timerFactory;

        private readonly int _minimumSecondsBetweenReconnectAttempts;

        private readonly int _maxSecondsToTryReconnecting;

        /// <summary>
        /// Keyed by the member's Id; an entry lives from the first attempt until a successful make
        /// or giving up, so its StartTime bounds the whole retry window.
        /// </summary>
        private readonly Dictionary<object, ScheduleInfo> _makeAttempts;

        /// <summary>
        ///     Allows us to fake the current time for the attempts
        /// </summary>
        private Func<DateTime> DateTimeNow = () => DateTime.Now;

        /// <summary>
        ///     Ctor
        /// </summary>
        /// <param name="peerFactory">The factory to create IPeers that we can use peers (i.e. remote guests) with</param>
        /// <param name="timerFactory">For scheduling attempts to create a peer</param>
        /// <param name="minimumSecondsBetweenReconnectAttempts">
        /// The minimum amount of time to wait to try and reconnect to a remote server
        /// </param>
        /// <param name="maxSecondsToTryReconnecting">
        /// How long should we wait before giving up trying to reconnect to a particular remote server?
        /// </param>
        public RabbitRemoteGuestFactory(
            IPeerFactory peerFactory,
            ITimerFactory timerFactory,
            int minimumSecondsBetweenReconnectAttempts,
            int maxSecondsToTryReconnecting)
        {
            _peerFactory = peerFactory;
            _timerFactory = timerFactory;
            _minimumSecondsBetweenReconnectAttempts = minimumSecondsBetweenReconnectAttempts;
            _maxSecondsToTryReconnecting = maxSecondsToTryReconnecting;
            _makeAttempts = new Dictionary<object, ScheduleInfo>();
        }

        #region IRemoteGuestFactory Members

        public void Make(IMeetingMember input, Action<RemoteGuestFactoryResult, IRemoteGuest> callback)
        {
            // New guests use an invitation connection, while Remake uses a rejoin connection; both
            // share the same retry bookkeeping per member Id.
            ScheduleWork(input, callback, new InvitedToMeetingConnection());
        }

        public void Remake(IMeetingMember input, Action<RemoteGuestFactoryResult, IRemoteGuest> result)
        {
            ScheduleWork(input, result, new RejoinMeetingConnection());
        }

        /// <summary>
        ///     Releases the given IRemoteGuest
        /// </summary>
        /// <param name="item"></param>
        public void Release(IRemoteGuest item)
        {
            if (item == null)
            {
                return;
            }

            var remoteSiteClientPeer = item as RabbitRemoteGuest;

            if (remoteSiteClientPeer == null)
            {
                Log.Warn("Incorrect IRemoteGuest given to Release: {0}", item);
                return;
            }

            // Disconnect first so the remote side is told before the underlying peer is handed
            // back to the peer factory.
            remoteSiteClientPeer.Disconnect();
            _peerFactory.Release(remoteSiteClientPeer.Peer);
        }

        #endregion

        /// <summary>
        /// Either runs the attempt now, defers it on a timer until the minimum spacing has passed,
        /// or gives up with MakeError once the maximum window is exceeded. A member that is not a
        /// RabbitMeetingMember gets no callback at all.
        /// </summary>
        private void ScheduleWork(IMeetingMember meetingMember, Action<RemoteGuestFactoryResult, IRemoteGuest> callback, Connection connection)
        {
            var remoteSiteMeetingMember = meetingMember as RabbitMeetingMember;
            if (remoteSiteMeetingMember == null)
            {
                Log.Error("Wrong kind of IMeetingMember info passed in: {0}", meetingMember);
                return;
            }

            object id = remoteSiteMeetingMember.Id;
            var runNow = false;
            // runNow is true only for the caller that created the entry, so the first attempt for
            // an Id bypasses all spacing checks.
            ScheduleInfo entry = MakeScheduleInfo(id, out runNow);

            Action peerFactoryAttempt = () => PeerFactoryMake(
                remoteSiteMeetingMember,
                connection,
                (makeResult, peer) =>
                {
                    // Only a successful make clears the entry; failures keep it, so the next Make
                    // or Remake for the same Id is measured against the original StartTime and
                    // LastAttemptTime.
                    if (makeResult == RemoteGuestFactoryResult.Made)
                    {
                        Log.Debug("Connection '{0}' successful for '{1}'.", connection, remoteSiteMeetingMember);
                        lock (_makeAttempts)
                        {
                            _makeAttempts.Remove(id);
                        }
                    }

                    callback(makeResult, peer);
                });

            // Make sure two threads aren't going to try to schedule at the same time
            if (runNow)
            {
                peerFactoryAttempt();
                return;
            }

            // Locking the entry serialises callers for one Id, so at most one timer is pending per
            // member at a time.
            lock (entry)
            {
                // Someone is already trying to make one for this device.
                if (entry.IsScheduled)
                {
                    Log.Warn("Not scheduling '{0}' because they are already scheduled.", remoteSiteMeetingMember);
                    return;
                }

                DateTime now = DateTimeNow();

                // Its been too long, give up
                if (now.Subtract(entry.StartTime).TotalSeconds > _maxSecondsToTryReconnecting)
                {
                    Log.Debug("Giving up making peer for '{0}' because reached max time.", remoteSiteMeetingMember);
                    lock (_makeAttempts)
                    {
                        _makeAttempts.Remove(id);
                    }

                    callback(RemoteGuestFactoryResult.MakeError, null);
                    return;
                }

                // Is it time to try and do it again?
                var secondsToWait =
                    entry.LastAttemptTime.AddSeconds(_minimumSecondsBetweenReconnectAttempts).Subtract(now).TotalSeconds;
                if (secondsToWait > 0)
                {
                    // No, so schedule it for the future
                    Log.Debug(
                        "Scheduling '{0}' for '{1}' to occur in {2} seconds",
                        connection,
                        remoteSiteMeetingMember,
                        secondsToWait);
                    ScheduleWorkForFutureProcessing(entry, secondsToWait, peerFactoryAttempt);
                }
                else
                {
                    // Yes it is, so do it now
                    RunWorkNow(entry, now, peerFactoryAttempt);
                }
            }
        }

        /// <summary>
        /// Maps peer factory results onto remote guest results; anything other than the three known
        /// outcomes is reported as MakeError.
        /// </summary>
        private void PeerFactoryMake(RabbitMeetingMember remoteSiteMeetingMember,
                                     Connection connection,
                                     Action<RemoteGuestFactoryResult, IRemoteGuest> callback)
        {
            Log.Debug("Making peer for '{0}' with '{1}'", remoteSiteMeetingMember, connection);
            _peerFactory.Make(
                remoteSiteMeetingMember.ConnectionInfo,
                remoteSiteMeetingMember.IsExternal,
                connection,
                (peerFactoryResult, peer) =>
                {
                    Log.Trace(
                        "Response for making peer '{0}' with '{1}': {2}",
                        remoteSiteMeetingMember,
                        connection,
                        peerFactoryResult);
                    switch (peerFactoryResult)
                    {
                        case PeerFactoryResult.Connected:
                            callback(
                                RemoteGuestFactoryResult.Made,
                                new RabbitRemoteGuest(peer, remoteSiteMeetingMember.IsExternal));
                            break;
                        case PeerFactoryResult.NotConnected:
                            callback(RemoteGuestFactoryResult.MakeFailed, null);
                            break;
                        case PeerFactoryResult.IncompatibleVersion:
                            callback(RemoteGuestFactoryResult.IncompatibleVersion, null);
                            break;
                        case PeerFactoryResult.Error:
                        default:
                            callback(RemoteGuestFactoryResult.MakeError, null);
                            break;
                    }
                });
        }

        /// <summary>
        ///     Returns a schedule info for the given id, making one if necessary.
        /// </summary>
        private ScheduleInfo MakeScheduleInfo(object id, out bool runNow)
        {
            runNow = false;
            ScheduleInfo entry;
            lock (_makeAttempts)
            {
                if (!_makeAttempts.ContainsKey(id))
                {
                    entry = new ScheduleInfo(DateTimeNow());
                    _makeAttempts[id] = entry;
                    runNow = true;
                }
                else
                {
                    entry = _makeAttempts[id];
                }
            }

            return entry;
        }

        /// <summary>
        ///     Adds this to the timer work queue.
        /// </summary>
        private void ScheduleWorkForFutureProcessing(ScheduleInfo entry, double secondsToWait, Action work)
        {
            // Set before the timer starts, so a caller arriving before it fires sees IsScheduled
            // and backs off.
            entry.IsScheduled = true;
            _timerFactory.StartNewTimer(
                secondsToWait,
                false,
                (t) =>
                    {
                        // Runs under the entry lock, so no new attempt for this Id can be
                        // scheduled while this one runs; IsScheduled is cleared only after the
                        // work returns.
                        lock (entry)
                        {
                            Log.Debug("Running scheduled '{0}' for '{1}'");
                            // Stamped before the work runs, so the next spacing is measured from
                            // when this attempt began.
                            entry.LastAttemptTime = DateTimeNow();
                            work();
                            entry.IsScheduled = false;
                        }
                    });
        }

        private static void RunWorkNow(ScheduleInfo entry, DateTime now, Action work)
        {
            entry.LastAttemptTime = now;
            work();
        }

        /// <summary>
        /// Holds information about schedule attempts for making a peer (i.e. trying to connect to a remote guest)
        /// </summary>
        private class ScheduleInfo
        {
            /// <summary>
            ///     Gets the time we first started trying to connect to a peer.
            /// </summary>
            public DateTime StartTime { get; private set; }

            /// <summary>
            ///     Last time we tried to connect
            /// </summary>
            public DateTime LastAttemptTime { get; set; }

            /// <summary>
            ///     Have we already scheduled this to try to connect again?
            /// </summary>
            public bool IsScheduled { get; set; }

            public ScheduleInfo(DateTime startTime)
            {
                StartTime = startTime;
                // Starting LastAttemptTime at StartTime makes the first retry wait the full
                // minimum spacing.
                LastAttemptTime = startTime;
            }
        }
    }
}
