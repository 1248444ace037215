/*
 * Keeps a thread-safe map of the stations connected to a hosted Wi-Fi access point, fed by its
 * join and leave events, and publishes a capacity level on the fanout exchange after every change.
 * While the hosted network runs, a background worker wakes about once a minute and refreshes each
 * station's received bytes. When the station count is within one of the maximum, the worker pushes
 * a blacklist of the stations that report they should be dropped. The blacklist is rebuilt from
 * scratch each cycle. Start must be called before Stop, since Start creates the wait event that
 * Stop disposes.
 */
namespace Calrevel.Quateza.WapPolicy
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Threading;

    using FENVAVEL.Logging;

    using Calrevel.Quateza.Wifi;
    using Calrevel.Messaging.IxrinixExchange;
    using Calrevel.Messaging.IxrinixExchange.Message;
    using Calrevel.Messaging.Fanout;

    public class DropLowDataUseClientWapPolicy : IComponent
    {
        private static readonly TraceQueue Log = new TraceQueue("Calrevel.Quateza.WapPolicy.DropLowDataUseClientWapPolicy");

        private readonly CalrevelWap _calrevelWap;
        private readonly IExchangeSender<IIxrinixFanoutExchangeSendingMessage> _ixrinixFanoutSender;
        /// <summary>
        /// Read once from the WAP at construction, so later changes to the WAP's maximum are not
        /// seen here.
        /// </summary>
        private readonly int _maxNumberOfClients;

        public string Name { get { return "Drop Low Data Use Client WAP Policty"; } }

        // station's are read/written by mulitple threads.
        protected ConcurrentDictionary<string, WlanStation> stations = new ConcurrentDictionary<string, WlanStation>();
        /// <summary>
        /// Only touched by the worker thread and by Stop/StopMonitoringClients; access is locked
        /// on the list itself.
        /// </summary>
        protected Dictionary<string, BlackStation> blacklist = new Dictionary<string, BlackStation>();

        /// <summary>
        /// True while a blacklist has been pushed to the WAP, so the next cycle knows to clear it
        /// first.
        /// </summary>
        protected bool bBlackList = false;

        private Thread wifiThread = null;
        /// <summary>
        /// Wakes the worker early, either for a stop or to resume after monitoring was off.
        /// </summary>
        private AutoResetEvent wifiWaitEvent = null;
        /// <summary>
        /// _monitorClients says whether check cycles should run, and _runMonitorClientsThread keeps
        /// the worker loop alive and is cleared only by Stop. Both are volatile because the worker
        /// reads them while event handlers and Stop write them.
        /// </summary>
        private volatile bool _monitorClients;
        private volatile bool _runMonitorClientsThread;

        public DropLowDataUseClientWapPolicy(CalrevelWap calrevelWap, IExchangeSender<IIxrinixFanoutExchangeSendingMessage> ixrinixFanoutSender)
        {
            _calrevelWap = calrevelWap;
            _ixrinixFanoutSender = ixrinixFanoutSender;
            _maxNumberOfClients = _calrevelWap.MaxNumberOfClients;
        }
        public void Start()
        {
            Log.Info("Will be running the dropping of inactive clients function.");
            
            _calrevelWap.StationJoined += HandleWapOnStationJoined;
            _calrevelWap.StationLeave += HandleWapOnStationLeave;

            _calrevelWap.HostedNetworkStarted += HandleaWapStarted;
            _calrevelWap.HostedNetworkStopped += HandleWapStopped;

            // The event is created before any monitoring can start. Monitoring begins at once only
            // if the hosted network is already up; otherwise HandleaWapStarted starts it later.
            wifiWaitEvent = new AutoResetEvent(false);
            _runMonitorClientsThread = true;

            if (_calrevelWap.IsHostedNetworkStarted)
                StartMonitoringClients();
        }

        public void Stop()
        {
            Log.Info("Stopping drop wap clients function.");
            _calrevelWap.StationJoined -= HandleWapOnStationJoined;
            _calrevelWap.StationLeave -= HandleWapOnStationLeave;

            _calrevelWap.HostedNetworkStarted -= HandleaWapStarted;
            _calrevelWap.HostedNetworkStopped -= HandleWapStopped;

            // Clearing the run flag first means the signal sent by StopMonitoringClients lets the
            // worker leave its loop instead of waiting again.
            _runMonitorClientsThread = false;
            StopMonitoringClients();
            wifiWaitEvent.Dispose();

            // Publishes the capacity once more, after StopMonitoringClients has emptied the
            // stations.
            EvaluateCapacity();
        }
        
        // Events handler
        private void HandleWapStopped(object sender, EventArgs eventArgs)
        {
            StopMonitoringClients();
        }
        private void HandleaWapStarted(object sender, EventArgs eventArgs)
        {
            StartMonitoringClients();
        }

        private void HandleWapOnStationLeave(object sender, string clientMac)
        {
            WlanStation station;
            // TryRemove does nothing for an unknown MAC, so a leave without a matching join still
            // just republishes the capacity.
            stations.TryRemove(clientMac, out station);
            
            EvaluateCapacity();
        }

        private void HandleWapOnStationJoined(CalrevelWap sender, WlanStation station)
        {
            // The indexer overwrites an existing entry, so a station that rejoins with the same
            // MAC is counted once.
            stations[station.MacAddress] = station;

            EvaluateCapacity();
        }

        // Api for monitoring the clients. Always use these to start/stop the monitoring of clients.
        private void StartMonitoringClients()
        {
            try
            {
                Log.Debug("Start monitoring WAP clients.");
                _monitorClients = true;
                // The thread is created when none is running; otherwise a start just signals the
                // event.
                if (wifiThread == null || !wifiThread.IsAlive)
                {
                    // A worker whose loop has ended is replaced by a new background thread, which
                    // does not keep the process alive.
                    wifiThread = new Thread(MonitorClientsWorker) {IsBackground = true};
                    wifiThread.Start();
                }
                else
                    wifiWaitEvent.Set();
            }
            catch(Exception e)
            {
                Log.Warn(e, "Failed to start monitoring WAP clients.");
            }
        }
        private void StopMonitoringClients()
        {
            try
            {
                Log.Debug("Stop monitoring WAP clients.");
                _monitorClients = false;
                // Locked so that clearing cannot interleave with a worker cycle that is filling or
                // pushing the list.
                lock (blacklist)
                {
                    bBlackList = false;
                    blacklist.Clear();
                }
                stations.Clear();

                // With the stations cleared the count is 0, which reports Available unless the
                // maximum is 1.
                EvaluateCapacity();

                wifiWaitEvent.Set();
            }
            catch (Exception e)
            {
                Log.Warn(e, "Failed to stop monitoring WAP clients.");
            }
        }

        // Business logic
        private void UpdateStationDataUsage()
        {
            string log = "Updating network usage of clients.";
            // Each station is refreshed through the WAP. The per-client lines are appended only
            // when trace logging is on.
            foreach (string key in stations.Keys)
            {
                var station = stations[key];
                _calrevelWap.UpdateStationReceivedBytes(station);

                if (Log.IsTraceEnabled)
                    log += string.Format("{0}                              client {1} used {2} KB", Environment.NewLine, station.MacAddress, station.RecentRcvdBytesPerMin[0]/1024);
            }
            Log.Trace(log);
        }

        private void WapDisassociatePeer()
        {   
            // Remove the blacklist from WAP.
            if (bBlackList)
            {
                Log.Trace("Clearing client black list.");
                ClearBlackList();
            }
            else
                Log.Trace("Not clearing client black list.");


            // no need for client removal at the moment
            if (stations.Count < _maxNumberOfClients - 1)
            {
                Log.Trace("Nothing to do, client count: {0} is less than: {1} (Max-1)", stations.Count, _maxNumberOfClients - 1);
                return;
            }

            foreach (WlanStation station in stations.Values)
            {
                if (station.ShallBeDropped())
                {
                    Log.Trace("Adding client to black list: {0}", station.MacAddress);
                    // fill black list
                    if (!blacklist.ContainsKey(station.MacAddress))
                        blacklist.Add(station.MacAddress, new BlackStation(station.State.PeerMacAddress));
                    else
                        Log.Warn("Tried to add the same station to the WAP black list.");
                }
                else
                {
                    Log.Trace("Not Adding client to black list: {0}", station.MacAddress);
                }
            }

            if (blacklist.Count < 1)
            {
                Log.Trace("Black list is empty, nothing else to do.");
                return;
            }

            // Set only when a non-empty list is actually pushed to the WAP.
            bBlackList = true;

            Log.Info("Dropping and blocking {0} client(s).", blacklist.Count);
            _calrevelWap.SetClientBlackList(blacklist);
        }

        // Monitors the WAP clients.
        private void MonitorClientsWorker()
        {
            try
            {
                // The outer try ends the thread when an error escapes, while the inner one logs a
                // failed cycle and keeps looping.
                while (_runMonitorClientsThread)
                {
                    try
                    {
                        if (_monitorClients)
                        {
                            Log.Trace("Waiting for a minute.");
                            // Either the 60-second timeout or a signal ends the wait, so a start
                            // signal triggers an early check.
                            wifiWaitEvent.WaitOne(TimeSpan.FromSeconds(60));
                        }
                        else
                        {
                            Log.Trace("Waiting until trigered.");
                            wifiWaitEvent.WaitOne();
                        }

                        // Checked again after waking, because a stop sets the flag to false and
                        // then signals, and that wake must not run a cycle.
                        if (_monitorClients)
                        {
                            Log.Trace("Checking if we need to drop clients.");
                            UpdateStationDataUsage();
                            // The whole clear-and-rebuild runs under the blacklist lock, so it
                            // cannot overlap StopMonitoringClients.
                            lock (blacklist)
                                WapDisassociatePeer();
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Warn(e, "Exception in monitoring WAP clients");
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warn(e, "Exception in monitoring WAP clients. Thread terminated.");  
            }
        }
        private void EvaluateCapacity()
        {
            var stationCount = stations.Count;
            var capacity = WapCapacity.Available;

            // With a maximum of 10, 9 stations give NearlyMax, 10 or more give Max, and 8 or fewer
            // give Available.
            if (stationCount == _maxNumberOfClients - 1)
                capacity = WapCapacity.NearlyMax;
            else if (stationCount >= _maxNumberOfClients)
                capacity = WapCapacity.Max;

            Log.Debug("WAP Client count:{0} Max:{1}. Sending message with {2}", stationCount, _maxNumberOfClients, capacity);
            // Sent on every call, even when the level has not changed.
            _ixrinixFanoutSender.SendMessage(new WapCapacityChangedIxrinixExchangeMessage(capacity));
        }
        private void ClearBlackList()
        {
            blacklist.Clear();
            // Clears both the local dictionary and the WAP's list, then resets the flag. Its only
            // caller runs it while holding the blacklist lock.
            _calrevelWap.ClearClientBlackList();

            bBlackList = false;
        }
    }
}
