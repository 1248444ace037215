/*
 * Adapts an IDevice to H264InputBase. The constructor subscribes to the device: media, volume,
 * control commands and mute go in through OnMediaEvent, rotation, resolution and name set base
 * properties, and photos are raised straight on VideoFrameAvailable. Calls the other way, such as
 * audio enabling, buffer state and play position, are forwarded to the device. A device disconnect
 * marks the input stopped and raises Disconnected with this input.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using FENVAVEL.Logging;

namespace FENVAVEL.Inputs.Airplay.AirplayInput
{
    public class DeviceAirplayInput : H264InputBase, IAirplayInput
    {
        private static readonly TraceQueue Log = new TraceQueue(typeof(DeviceAirplayInput));

        private readonly IDevice _device;
        private bool _isStaleDetectionEnabled;

        public event Action<IAirplayInput> Disconnected = a => { };
        public event VideoFrameReceivedHandler VideoFrameAvailable = (a, b, c) => { };

        [ExcludeFromCodeCoverage]
        protected override bool isStaleDetectionEnabled
        {
            get { return _isStaleDetectionEnabled; }
        }

        public DeviceAirplayInput(IDevice device)
        {
            _device = device;
            _isStaleDetectionEnabled = true;
            IsInputConnected = true;
            IsAudioSupported = true;
            IsAudioEnabled = true;
            IsRunning = true;
            // With stale detection on, up to 3000 ms may pass without a frame; device Alive events
            // also reset that timer, and the device can switch detection off.
            MaxTimeAllowedWithoutAFrameMs = 3000;
            Name = _device.ConnectionName;

            _device.MultimediaDataAvaliable +=
                data => OnMediaEvent(data.Data, data.ResetRequested);
            _device.PhotoDataAvaliable +=
                data => VideoFrameAvailable(this, false, data);
            _device.AudioStarting += DeviceOnAudioStarting;
            // The float volume is scaled by 1000 and truncated to a long, e.g. 0.25 becomes 250.
            _device.SetVolume += volume => OnMediaEvent(
                VideoControlCommand.SetAudioVolume, (long) (volume * 1000.0f));
            _device.SetStaleDetectionEnabled += value => _isStaleDetectionEnabled = value;
            _device.SetRotationAngle += angle => Rotation = angle;
            _device.SetResolution += resolution => InputResolution = resolution;
            _device.VideoControlCommand += c => OnMediaEvent(c, 0L);
            _device.SetName += n => Name = n;
            _device.Alive += ResetTimeSinceLastFrameReceived;
            _device.Disconnected += () =>
            {
                IsInputConnected = false;
                IsRunning = false;
                Disconnected(this);
            };
        }

        /// <summary>
        /// The mute state is re-sent for each new audio stream, muted while audio is disabled.
        /// </summary>
        private void DeviceOnAudioStarting()
        {
            SendMuteOrUnmuteCommand();
        }

        public bool ForceDisconnect()
        {
            // Returns true without waiting for the device to report the disconnect.
            _device.Disconnect();
            return true;
        }

        public bool IsUsingConnection(IConnection connection)
        {
            return _device.IsUsingConnection(connection);
        }

        public override void EnableAudio(bool audioEnabled)
        {
            IsAudioEnabled = audioEnabled;
            SendMuteOrUnmuteCommand();
        }

        protected override void OnUpdateVideoStatus(bool isInitialized, bool isPlaying, bool buffering,
            bool bufferNearlyFull, bool playComplete)
        {
            // Only the nearly-full flag matters: each status update tells the device full or not
            // full, whatever the other flags are.
            if (bufferNearlyFull)
            {
                _device.BufferFull();
            }
            else
            {
                _device.BufferNotFull();
            }
        }

        public override void setVideoPlayPosition(double playPosition_s, double cachedStartPosition_s,
            double cachedEndPosition_s)
        {
            // Only the play position reaches the device; the cached range is dropped.
            _device.SetCurrentPlayPositionInSeconds(playPosition_s);
        }

        private void SendMuteOrUnmuteCommand()
        {
            // Mute value is 1 while audio is disabled and 0 while it is enabled.
            OnMediaEvent(VideoControlCommand.SetAudioMute, IsAudioEnabled ? 0 : 1);
        }
    }
}
