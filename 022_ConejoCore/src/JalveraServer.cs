/*
 * Supervises one replaceable JalveraWorkerThread. Start creates the first worker and a repeating
 * timer. The worker's Alive event zeroes _missedHeartbeats, each timer tick raises it, and the
 * worker's Stopped event triggers a replacement. The timer callback, both event handlers, Start
 * and Stop all take _lock, so _isRunning, the current worker and the counter change together.
 * Every helper with the _CallWhileLocked suffix relies on its caller already holding _lock.
 */
using System;
using FENVAVEL.Concurrency;
using FENVAVEL.Logging;
using Fix.Jalvera.Quateza;
using Fix.Jalvera.Quateza.Common;
using Calrevel.Messaging;
using Calrevel.Messaging.Rabbit;

namespace ConejoCore
{
    /// <summary>
    /// Owns a single JALVERA worker thread and keeps it alive: an unexpected stop starts a new worker,
    /// and a heartbeat that is not acknowledged for more than two ticks forces a restart or a
    /// reboot. All state is guarded by _lock.
    /// </summary>
    public class JalveraServer
    {
        private static readonly TraceQueue Log = new TraceQueue("ConejoCore.JALVERAServer");
        private readonly IQuatezaServer _server;
        private readonly IIxrinixMeeting _ixrinixMeeting;
        private readonly IWhiteboard _whiteboard;
        private readonly IIxrinixAddressBookManager _addressBookManager;
        private readonly ISecurity _security;
        private readonly ISoftwareUpdater _ftpSoftwareUpdater;
        private readonly ISoftwareUpdater _usbSoftwareUpdater;
        private readonly IDirectSoftwareUpdater _directSoftwareUpdater;

        private readonly ITimerFactory _timerFactory;
        private readonly ConnectionInfo _connectionInfo;
        private readonly IModelFactory _modelFactory;
        private readonly IEventingConsumerFactory _eventingConsumerFactory;
        private readonly IActiveObjectFactory _activeObjectFactory;
        /// <summary>
        /// Only handed on to each new worker; this class never reads it itself.
        /// </summary>
        private readonly int _maxNumberOfMessagesToQueue;
        private readonly IJalveraServiceProvider _jalveraServiceProvider;
        /// <summary>
        /// A private lock object, so code outside this class cannot contend on the same monitor.
        /// </summary>
        private readonly object _lock;
        /// <summary>
        /// Replaced on every restart; only the current instance has this server's handlers
        /// attached.
        /// </summary>
        private IJalveraWorkerThread _jalveraWorkerThread;
        /// <summary>
        /// Cleared by Stop before teardown, so later Stopped events and timer ticks do nothing.
        /// </summary>
        private bool _isRunning;
        private ITimer _heartbeatTimer;
        /// <summary>
        /// Timer ticks since the current worker last raised Alive; reset to zero whenever a worker
        /// is started.
        /// </summary>
        private int _missedHeartbeats;
        /// <summary>
        /// The id for the next worker. Stop does not reset it, so a server started again continues
        /// the sequence.
        /// </summary>
        private int _threadId;

        public JalveraServer(ITimerFactory timerFactory,
            ConnectionInfo connectionInfo,
            IModelFactory modelFactory,
            IEventingConsumerFactory eventingConsumerFactory,
            IActiveObjectFactory activeObjectFactory,
            int maxNumberOfMessagesToQueue,
            IJalveraServiceProvider jalveraServiceProvider,
            IQuatezaServer server,
            IIxrinixMeeting ixrinixMeeting,
            IWhiteboard whiteboard,
            IIxrinixAddressBookManager addressBookManager,
            ISecurity security,
            ISoftwareUpdater ftpSoftwareUpdater,
            ISoftwareUpdater usbSoftwareUpdater,
            IDirectSoftwareUpdater directSoftwareUpdater)
        {
            _timerFactory = timerFactory;
            _connectionInfo = connectionInfo;
            _maxNumberOfMessagesToQueue = maxNumberOfMessagesToQueue;
            _jalveraServiceProvider = jalveraServiceProvider;
            _server = server;
            _ixrinixMeeting = ixrinixMeeting;
            _whiteboard = whiteboard;
            _addressBookManager = addressBookManager;
            _security = security;
            _ftpSoftwareUpdater = ftpSoftwareUpdater;
            _usbSoftwareUpdater = usbSoftwareUpdater;
            _directSoftwareUpdater = directSoftwareUpdater;
            _modelFactory = modelFactory;
            _eventingConsumerFactory = eventingConsumerFactory;
            _activeObjectFactory = activeObjectFactory;
            _lock = new object();
        }

        public void Start()
        {
            lock (_lock)
            {
                // A second Start without a Stop in between throws, but calling Start again after
                // Stop is allowed.
                if (_isRunning)
                    throw new InvalidOperationException("Already started");

                Log.Info("Starting {0}", this);
                _isRunning = true;

                // The worker is created before the timer, so the first tick always finds a worker
                // to inspect.
                StartNewWorkerThread_CallWhileLocked();

                // Health check that will execute every 5 seconds on its own thread to avoid being starved
                // by the workload on the JALVERA server side
                _heartbeatTimer = _timerFactory.StartNewTimer(5d, true, HeartbeatTimerCallback);
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                Log.Info("Stopping {0}", this);
                // Cleared first, so a Stopped event or timer tick already waiting on _lock sees
                // the server as stopped once it gets the lock.
                _isRunning = false;

                // The timer goes first so no tick can replace the worker while it is being
                // stopped.
                StopHeartbeatTimer_CallWhileLocked();

                StopJalveraWorkerThread_CallWhileLocked();
            }
        }

        private void StartNewWorkerThread_CallWhileLocked()
        {
            // The post-increment passes the current value and then advances it: the first worker
            // gets 0, the next 1, and so on.
            _jalveraWorkerThread = new JalveraWorkerThread(_threadId++,
                _timerFactory,
                _modelFactory,
                _eventingConsumerFactory,
                _activeObjectFactory,
                _connectionInfo,
                _maxNumberOfMessagesToQueue,
                _jalveraServiceProvider,
                _server,
                _ixrinixMeeting,
                _whiteboard,
                _addressBookManager,
                _security,
                _ftpSoftwareUpdater,
                _usbSoftwareUpdater,
                _directSoftwareUpdater);

            // Handlers are attached before Start so events raised as soon as the worker runs are
            // not missed.
            _jalveraWorkerThread.Stopped += JalveraWorkerThreadOnStopped;
            _jalveraWorkerThread.Alive += JalveraWorkerThreadOnAlive;
            _jalveraWorkerThread.Start();
            // Resetting after the swap gives the new worker a full grace period, whether it
            // replaces a crashed worker or a hung one.
            _missedHeartbeats = 0;
        }

        private void JalveraWorkerThreadOnAlive()
        {
            lock (_lock)
            {
                _missedHeartbeats = 0;
            }
        }

        private void JalveraWorkerThreadOnStopped()
        {
            lock (_lock)
            {
                // Ignores stops that arrive after Stop has cleared _isRunning.
                if (!_isRunning)
                    return;

                // Should apply to all cases of unexpected exits.
                StopJalveraWorkerThread_CallWhileLocked();
                // The dead worker is detached and stopped, then a replacement with the next
                // _threadId takes its place, all under one lock.
                StartNewWorkerThread_CallWhileLocked();
            }
        }

        private void StopJalveraWorkerThread_CallWhileLocked()
        {
            // Handlers are detached before the worker is stopped so its Stopped event cannot
            // re-enter JalveraWorkerThreadOnStopped and start a replacement.
            CleanupJalveraWorkerThread_CallWhileLocked();
            _jalveraWorkerThread.Stop();
        }

        private void ForceStopJalveraWorkerThread_CallWhileLocked()
        {
            CleanupJalveraWorkerThread_CallWhileLocked();
            // Used only by the heartbeat path, where the worker has stopped answering, instead of
            // the regular Stop.
            _jalveraWorkerThread.ForceStop();
        }

        private void CleanupJalveraWorkerThread_CallWhileLocked()
        {
            _jalveraWorkerThread.Alive -= JalveraWorkerThreadOnAlive;
            _jalveraWorkerThread.Stopped -= JalveraWorkerThreadOnStopped;
        }

        private void HeartbeatTimerCallback(ITimer timer)
        {
            lock (_lock)
            {
                // Stopped
                if (!_isRunning)
                    return;

                // Refreshed by JalveraWorkerThreadOnAlive
                _missedHeartbeats++;

                // Some leeway for "burst" duration consumption before we start worrying
                if (_missedHeartbeats <= 2)
                {
                    // Tracing from a fresh Alive: tick 1 makes the count 1 and returns silently.
                    // Tick 2 makes it 2, logs a warning and returns. Tick 3 makes it 3 and falls
                    // through, so action comes after three ticks without an Alive.
                    if (_missedHeartbeats > 1)
                        Log.Warn("JALVERA Server missed heartbeat count at {0}", _missedHeartbeats);

                    return;
                }

                // Deadlock.
                if (!_jalveraWorkerThread.HasCompletedAnyWork)
                {
                    Log.Error("JALVERA Server has not processed any messages. Assuming current pending work item is being halted (probably due to deadlock). Rebooting system.");
                    // No worker is replaced and the counter is not reset here. While the worker
                    // stays silent and still reports no completed work, each later tick repeats
                    // the reboot request.
                    _server.RequestSystemRestart(RestartMode.Reboot);
                    return;
                }

                Log.Error("JALVERA Server missed heartbeat count at {0}, restarting JALVERA server thread", _missedHeartbeats);
                // Detaching inside the forced stop keeps it from also firing
                // JalveraWorkerThreadOnStopped and starting a second replacement.
                ForceStopJalveraWorkerThread_CallWhileLocked();
                StartNewWorkerThread_CallWhileLocked();
            }
        }

        private void StopHeartbeatTimer_CallWhileLocked()
        {
            // Returns early when there is no timer, as when Stop is called a second time.
            if (_heartbeatTimer == null)
                return;

            Log.Debug("Stopping JALVERA Server Heartbeat timer");
            _heartbeatTimer.Stop();
            // Nulling the field lets a later Stop skip the timer; Start then assigns a fresh one.
            _heartbeatTimer = null;
        }

        public override string ToString()
        {
            return $"JALVERAServer {_connectionInfo}";
        }
    }
}
