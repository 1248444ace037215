/*
 * Receives SDK observer callbacks and routes each one to the matching connection in one shared
 * list, which the factory fills on connect and is handed back on disconnect. Device-level
 * callbacks find the connection by DeviceId. Stream callbacks find it by the int handle that
 * OnMirrorStart, OnAudioStart or OnVideoPushStart returned, which wraps that connection's
 * ObjectId. Every lookup goes through DoForConnection, which logs the call and falls back to a
 * default value when nothing matches. A connection's own disconnect request is passed upward as a
 * DisconnectRequested event carrying its DeviceId. Removal from the list happens only when the SDK
 * reports OnDeviceDisconnected.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using FENVAVEL.Logging;

namespace FENVAVEL.Inputs.Airplay.Server.Mirroring360.ConnectionManager
{
    public class ObserverConnectionManager : IM360Observer, IConnectionManager
    {
        private static readonly TraceQueue Log = new TraceQueue(typeof(ObserverConnectionManager));

        private readonly IExternallyControlledConnectionFactory _connectionFactory;
        /// <summary>
        /// Upper limit on simultaneous connections; OnDeviceConnected denies any connect once this
        /// many are held.
        /// </summary>
        private readonly int _connectionMax;
        private readonly IMirroringDataParser _mirroringDataParser;

        private readonly List<IExternallyControlledConnection> _connections;

        /// <summary>
        /// Each event starts with an empty handler, so raising it with no subscribers does not
        /// throw.
        /// </summary>
        public event System.Action<IConnection> ConnectionOpened = _ => { };
        public event System.Action<IConnection> ConnectionClosed = _ => { };
        public event System.Action<DeviceId> DisconnectRequested = _ => { };

        public ObserverConnectionManager(IExternallyControlledConnectionFactory connectionFactory, int connectionMax, IMirroringDataParser mirroringDataParser)
        {
            _connectionFactory = connectionFactory;
            _connectionMax = connectionMax;
            _mirroringDataParser = mirroringDataParser;
            _connections = new List<IExternallyControlledConnection>();
        }

        public IEnumerable<IConnection> GetConnections()
        {
            // Returns a copy, so callers can iterate it while connects and disconnects change the
            // live list.
            return _connections.ToList();
        }

        public void OnDevicePkGenerated(KeyPair keyPair)
        {
            Log.Debug("KeyPair Generated. Ignoring.");
        }

        public ConnectionResult OnDeviceConnected(DeviceId deviceId, DeviceName deviceName, string deviceModel,
                                                  string deviceOSBuildVersion)
        {
            Log.Debug("DeviceConnected: {0} '{1}' {2} {3}", deviceId, deviceName, deviceModel, deviceOSBuildVersion);
            // Example: with a limit of 2 and two connections held, the device is denied and the
            // factory is not called.
            if (_connections.Count >= _connectionMax)
            {
                return ConnectionResult.DCR_DENY;
            }

            var connection = _connectionFactory.Make(deviceId, deviceName, deviceModel, deviceOSBuildVersion);
            // The connection is listed before ConnectionOpened fires, so handlers calling
            // GetConnections already see it.
            _connections.Add(connection);

            // Lets a connection ask to be dropped; ConnectionOnDisconnectRequested turns that into
            // DisconnectRequested by DeviceId.
            connection.DisconnectRequested += ConnectionOnDisconnectRequested;

            ConnectionOpened(connection);

            return ConnectionResult.DCR_Allow;
        }

        public void OnDeviceDeviceNameUpdated(DeviceId deviceId, DeviceName deviceName)
        {
            DoForConnection(MatchingDeviceId(deviceId), c => c.DoNameUpdated(deviceName));
        }

        public void OnDeviceDisconnected(DeviceId deviceId)
        {
            // Order: leave the list, stop listening, tell the connection, notify subscribers, and
            // release it to the factory last, after ConnectionClosed handlers have seen it.
            DoForConnection(MatchingDeviceId(deviceId), connection =>
            {
                _connections.Remove(connection);
                connection.DisconnectRequested -= ConnectionOnDisconnectRequested;
                connection.DoDisconnected();
                ConnectionClosed(connection);
                _connectionFactory.Release(connection);
            });
        }

        public void OnDeviceKeepAliveHeartBeat(DeviceId id)
        {
            DoForConnection(MatchingDeviceId(id), c => c.DoAlive());
        }

        /// <summary>
        /// Finds the connection by Equals; one no longer in the list only produces a warning. The
        /// connection is not removed here.
        /// </summary>
        private void ConnectionOnDisconnectRequested(IConnection connection)
        {
            DoForConnection(MatchingConnection(connection), c => DisconnectRequested(c.DeviceId));
        }

        /// <summary>
        /// Returns the connection's ObjectId as the handle for later mirror callbacks, or 0 when
        /// the device is unknown.
        /// </summary>
        public MirroringObject OnMirrorStart(DeviceId deviceId)
        {
            return DoForConnection(MatchingDeviceId(deviceId), c =>
            {
                c.DoMirroringStarting();
                return new MirroringObject(c.ObjectId);
            }, () => new MirroringObject(0));
        }

        public void OnMirrorRawCodec(MirroringObject mirroringObject, RawCodecData rawCodecData)
        {
            DoForConnection(MatchingObjectId(mirroringObject), c =>
            {
                var codecData = _mirroringDataParser.ParseRawCodecData(rawCodecData);
                c.DoMirroringCodec(codecData);
            });
        }

        public void OnMirrorRawData(MirroringObject mirroringObject, RawMirrorData rawMirrorData)
        {
            DoForConnection(MatchingObjectId(mirroringObject), c =>
            {
                var mirrorData = _mirroringDataParser.ParseRawMirrorData(rawMirrorData);
                c.DoMirroringData(mirrorData);
            }, rawMirrorData, false);
        }

        public void OnMirrorBlackFrame(MirroringObject mirroringObject)
        {
            DoForConnection(MatchingObjectId(mirroringObject), c => c.DoMirroringBlackFrame());
        }

        public void OnMirrorStop(DeviceId deviceId)
        {
            DoForConnection(MatchingDeviceId(deviceId), c => c.DoMirroringStopped());
        }

        /// <summary>
        /// Works like OnMirrorStart: the returned handle is the ObjectId, or 0 when no connection
        /// matches, and the start data is logged.
        /// </summary>
        public AudioObject OnAudioStart(DeviceId deviceId, AudioStartData audioStartData)
        {
            return DoForConnection(MatchingDeviceId(deviceId), c =>
            {
                c.DoAudioStarting(audioStartData);
                return new AudioObject(c.ObjectId);
            }, () => new AudioObject(0), audioStartData);
        }

        public void OnAudioData(AudioObject audioObject, AudioData audioData)
        {
            // Per-packet audio also skips trace logging.
            DoForConnection(MatchingObjectId(audioObject), c => c.DoAudioData(audioData), audioData, false);
        }

        public void OnAudioVolumeChanged(AudioObject audioObject, Volume volume)
        {
            DoForConnection(MatchingObjectId(audioObject), c => c.DoVolumeUpdated(volume));
        }

        public void OnAudioStop(DeviceId deviceId)
        {
            DoForConnection(MatchingDeviceId(deviceId), c => c.DoAudioStopped());
        }

        public void OnPhotoStart(DeviceId deviceId)
        {
            DoForConnection(MatchingDeviceId(deviceId), c => c.DoPhotoStarting());
        }

        public void OnPhotoShow(DeviceId deviceId, PhotoData photoData)
        {
            DoForConnection(MatchingDeviceId(deviceId), c => c.DoPhotoShow(photoData));
        }

        public void OnPhotoStop(DeviceId deviceId)
        {
            DoForConnection(MatchingDeviceId(deviceId), c => c.DoPhotoStopped());
        }

        public void OnSlideshowStart(DeviceId deviceId)
        {
            DoForConnection(MatchingDeviceId(deviceId), c => c.DoSlideshowStarting());
        }

        public void OnSlideshowShow(DeviceId deviceId, PhotoData photoData)
        {
            DoForConnection(MatchingDeviceId(deviceId), c => c.DoSlideshowShow(photoData));
        }

        public void OnSlideshowStop(DeviceId deviceId)
        {
            DoForConnection(MatchingDeviceId(deviceId), c => c.DoSlideshowStopped());
        }

        public VideoObject OnVideoPushStart(DeviceId deviceId, VideoStartData videoStartData)
        {
            return DoForConnection(MatchingDeviceId(deviceId), c =>
            {
                c.DoVideoStart(videoStartData);
                return new VideoObject(c.ObjectId);
            }, () => new VideoObject(0), videoStartData);
        }

        public VideoScrubData OnVideoPushScrub(VideoObject videoObject)
        {
            // With no matching connection, the SDK gets VideoScrubData(0, 0).
            return DoForConnection(MatchingObjectId(videoObject), c => c.DoVideoScrub(), () => new VideoScrubData(0, 0));
        }

        public VideoQueryData OnVideoQueryPlayInfo(VideoObject videoObject)
        {
            return DoForConnection(MatchingObjectId(videoObject), c => c.DoVideoQuery(),
                () => new VideoQueryData(0, 0, false));
        }

        public void OnVideoSeek(VideoObject videoObject, VideoSeekData videoSeekData)
        {
            DoForConnection(MatchingObjectId(videoObject), c => c.DoVideoSeek(videoSeekData), videoSeekData);
        }

        public void OnVideoSetRate(VideoObject videoObject, VideoRateData videoRateData)
        {
            DoForConnection(MatchingObjectId(videoObject), c => c.DoVideoRate(videoRateData), videoRateData);
        }

        public void OnVideoPushStop(DeviceId deviceId)
        {
            DoForConnection(MatchingDeviceId(deviceId), c => c.DoVideoStop());
        }

        [ExcludeFromCodeCoverage]
        public void OnLog(LogLevel nLevel, string log)
        {
            // Levels map as ERR to Error, WARN to Warn, INFO to Debug, and any other level to
            // Trace.
            var msg = string.Format("[M360 {0}] {1}", nLevel, log);
            switch (nLevel)
            {
                case LogLevel.LOG_ERR:
                    Log.Error(msg);
                    break;
                case LogLevel.LOG_WARN:
                    Log.Warn(msg);
                    break;
                case LogLevel.LOG_INFO:
                    Log.Debug(msg);
                    break;
                default:
                    Log.Trace(msg);
                    break;
            }
        }

        /// <summary>
        /// Takes the first connection the matcher accepts. If there is one, it runs matching and
        /// returns its result, tracing before and after when enableTrace is set. Otherwise it logs
        /// a warning and returns notMatching(). callerName fills in with the public On... method
        /// that made the call.
        /// </summary>
        private T DoForConnection<T>(System.Func<IExternallyControlledConnection, bool> matcher, System.Func<IExternallyControlledConnection, T> matching, System.Func<T> notMatching, object dataForLogging = null, bool enableTrace = true, [CallerMemberName] string callerName = null)
        {
            var connection = _connections.FirstOrDefault(matcher);

            if (enableTrace)
            {
                Log.Trace("Handling {0} for {1} - {2}", callerName, connection, dataForLogging);
            }
            
            if (connection != null)
            {
                var ret = matching(connection);

                if (enableTrace)
                {
                    Log.Trace("Result from {0} : {1}", callerName, ret );
                }

                return ret;
            }
            Log.Warn("No matching connection found for '{0}'", callerName);
            return notMatching();
        }

        /// <summary>
        /// Action form: it wraps work to return a dummy 0 and passes callerName on explicitly, so
        /// logs name the original caller instead of this method.
        /// </summary>
        private void DoForConnection(System.Func<IExternallyControlledConnection, bool> matcher, System.Action<IExternallyControlledConnection> work, object data = null, bool enableTrace = true, [CallerMemberName] string callerName = null)
        {
            DoForConnection(matcher, c =>
            {
                work(c);
                return 0;
            }, () => 0, data, enableTrace, callerName);
        }

        private static System.Func<IExternallyControlledConnection, bool> MatchingConnection(IConnection connection)
        {
            return c => c.Equals(connection);
        }

        /// <summary>
        /// Matches a handle against ObjectId; handles built from 0 match only a connection whose
        /// ObjectId is 0.
        /// </summary>
        private static System.Func<IExternallyControlledConnection, bool> MatchingObjectId(int id)
        {
            return c => c.ObjectId == id;
        }

        private static System.Func<IExternallyControlledConnection, bool> MatchingDeviceId(DeviceId id)
        {
            return c => c.DeviceId == id;
        }
    }
}
