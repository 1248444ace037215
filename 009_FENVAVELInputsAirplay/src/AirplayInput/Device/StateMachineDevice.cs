using System;
using System.Drawing;
using FENVAVEL.Logging;
using FENVAVEL.Inputs;
using FENVAVEL.Inputs.Airplay.AirplayInput.Device.State;

namespace FENVAVEL.Inputs.Airplay.AirplayInput.Device
{
    /// <summary>
    /// The device of one connection: every command from the sender goes to the current state, and
    /// the states move the device between them and report through it (as IContext), which raises
    /// the matching IDevice events. The last command is kept so that a state can hand it on to the
    /// state it moves to. Connection events and the input's calls come on different threads, so
    /// the state is only used under a lock.
    /// </summary>
    public class StateMachineDevice : IDevice, IContext
    {
        private static readonly TraceQueue Log = new TraceQueue(typeof(StateMachineDevice));

        private readonly IConnection _connection;
        private readonly IStateFactory _stateFactory;
        private readonly object _stateLock = new object();

        private IState _currentState;
        private Action<IState> _lastCommand = s => { };

        public event Action<MultimediaData> MultimediaDataAvaliable = d => { };
        public event Action<UncompressedVideoFrame> PhotoDataAvaliable = f => { };
        public event Action AudioStarting = () => { };
        public event Action<Volume> SetVolume = v => { };
        public event Action<bool> SetStaleDetectionEnabled = e => { };
        public event Action<RotationAngle> SetRotationAngle = a => { };
        public event Action<Size> SetResolution = r => { };
        public event Action<VideoControlCommand> VideoControlCommand = c => { };
        public event Action<DeviceName> SetName = n => { };
        public event Action Alive = () => { };
        public event Action Disconnected = () => { };

        public StateMachineDevice(IConnection connection, IState initialState, IStateFactory stateFactory)
        {
            _connection = connection;
            _stateFactory = stateFactory;

            _currentState = initialState;
            _currentState.OnEnter(this);

            _connection.MirroringStarting += c => Do(s => s.OnMirroringStarting());
            _connection.MirroringCodec += (c, data) => Do(s => s.OnMirroringCodec(data));
            _connection.MirroringData += (c, data) => Do(s => s.OnMirroringData(data));
            _connection.MirroringBlackFrame += c => Do(s => s.OnBlackFrame());
            _connection.MirroringStopped += c => LeaveState<MirroringState>();

            _connection.AudioStart += (c, data) => Do(s => s.OnAudioStart(data));
            _connection.AudioData += (c, data) => Do(s => s.OnAudioData(data));
            _connection.VolumeUpdated += (c, volume) => Do(s => s.OnVolumeUpdated(volume));
            _connection.AudioStopped += c => Log.Debug("Audio stopped");

            // A slideshow shows its photos the way single shared photos are shown.
            _connection.PhotoStarting += c => Do(s => s.OnPhotoStarting());
            _connection.PhotoShow += (c, data) => Do(s => s.OnShowPhoto(data));
            _connection.PhotoStopped += c => LeaveState<PhotoSharingState>();
            _connection.SlideshowStarting += c => Do(s => s.OnPhotoStarting());
            _connection.SlideshowShow += (c, data) => Do(s => s.OnShowPhoto(data));
            _connection.SlideshowStopped += c => LeaveState<PhotoSharingState>();

            _connection.VideoStart += (c, data) => Do(s => s.OnVideoStart(data));
            _connection.VideoScrub += c => Do(s => s.OnVideoScrub());
            _connection.VideoQuery += c => Do(s => s.OnVideoQuery());
            _connection.VideoSeek += (c, data) => Do(s => s.OnVideoSeek(data));
            _connection.VideoRate += (c, data) => Do(s => s.OnVideoRate(data));
            _connection.VideoStop += c => LeaveState<VideoStreamingState>();

            _connection.NameUpdated += (c, name) => Do(s => s.OnSetName(name));
            _connection.Alive += c => Do(s => s.OnAlive());
            _connection.Disconnected += c => Do(s => s.OnDisconnected());
        }

        #region IDevice

        public string ConnectionName
        {
            get { return _connection.Name; }
        }

        public void SetCurrentPlayPositionInSeconds(double currentPlayPositionInSeconds)
        {
            lock (_stateLock)
            {
                _currentState.OnPlayPositionUpdated(currentPlayPositionInSeconds);
            }
        }

        public void Disconnect()
        {
            _connection.Disconnect();
        }

        public bool IsUsingConnection(IConnection connection)
        {
            return ReferenceEquals(_connection, connection);
        }

        public void BufferFull()
        {
            lock (_stateLock)
            {
                _currentState.OnBufferFull();
            }
        }

        public void BufferNotFull()
        {
            lock (_stateLock)
            {
                _currentState.OnBufferNotFull();
            }
        }

        #endregion

        #region IContext

        /// <summary>
        /// Moving to the state the device is already in (states are equal by type) does nothing.
        /// </summary>
        public void MoveToState<T>() where T : IState
        {
            IState nextState = _stateFactory.Make<T>();
            if (nextState.Equals(_currentState))
            {
                return;
            }

            Log.Debug("{0}: {1} -> {2}", ConnectionName, _currentState.GetType().Name, typeof(T).Name);
            _currentState.OnExit();
            _currentState = nextState;
            _currentState.OnEnter(this);
        }

        public void MoveToStateAndReissueLastCommand<T>() where T : IState
        {
            IState previousState = _currentState;
            MoveToState<T>();
            if (!ReferenceEquals(previousState, _currentState))
            {
                _lastCommand(_currentState);
            }
        }

        public void OnSetStaleDetectionEnabled(bool isEnabled)
        {
            SetStaleDetectionEnabled(isEnabled);
        }

        public void OnMultimediaDataAvaliable(MultimediaData multimediaData)
        {
            MultimediaDataAvaliable(multimediaData);
        }

        public void OnPhotoDataAvaliable(UncompressedVideoFrame frame)
        {
            PhotoDataAvaliable(frame);
        }

        public void OnAudioStarting()
        {
            AudioStarting();
        }

        public void OnSetVolume(Volume volume)
        {
            SetVolume(volume);
        }

        public void OnSetRotationAngle(RotationAngle rotationAngle)
        {
            SetRotationAngle(rotationAngle);
        }

        public void OnSetResolution(Size resolution)
        {
            SetResolution(resolution);
        }

        public void OnVideoControlCommand(VideoControlCommand videoControlCommand)
        {
            VideoControlCommand(videoControlCommand);
        }

        public void OnSetName(DeviceName deviceName)
        {
            SetName(deviceName);
        }

        public void OnAlive()
        {
            Alive();
        }

        public void OnDisconnected()
        {
            Disconnected();
        }

        #endregion

        private void Do(Action<IState> command)
        {
            lock (_stateLock)
            {
                _lastCommand = command;
                command(_currentState);
            }
        }

        private T Do<T>(Func<IState, T> query)
        {
            lock (_stateLock)
            {
                _lastCommand = s => query(s);
                return query(_currentState);
            }
        }

        /// <summary>
        /// A stop from the sender ends the activity it names: the device goes back to inactive if it
        /// is in that activity's state, and stays where it is otherwise.
        /// </summary>
        private void LeaveState<T>() where T : IState
        {
            lock (_stateLock)
            {
                if (_currentState is T)
                {
                    MoveToState<InactiveState>();
                }
            }
        }
    }
}
