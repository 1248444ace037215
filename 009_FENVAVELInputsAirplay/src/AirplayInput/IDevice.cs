/*
 * Public face of the device state machine. Its events carry the same payloads as the IContext
 * notifications, and SetCurrentPlayPositionInSeconds, BufferFull and BufferNotFull match the
 * IState play-position and buffer commands. IsUsingConnection tells whether a given connection
 * belongs to this device.
 */
using System;
using System.Drawing;
using FENVAVEL.Inputs.Airplay.AirplayInput;
using FENVAVEL.Inputs.Airplay.AirplayInput.Device;

namespace FENVAVEL.Inputs.Airplay.AirplayInput
{

    /// <summary>
    /// Represents the AirView/AirMirror state machine.
    /// </summary>
    public interface IDevice
    {
        event Action<MultimediaData> MultimediaDataAvaliable;
        event Action<UncompressedVideoFrame> PhotoDataAvaliable;
        event Action AudioStarting;
        event Action<Volume> SetVolume;
        event Action<bool> SetStaleDetectionEnabled;
        event Action<RotationAngle> SetRotationAngle;
        event Action<Size> SetResolution;
        event Action<VideoControlCommand> VideoControlCommand;
        event Action<DeviceName> SetName;
        event Action Alive;
        event Action Disconnected;

        string ConnectionName { get; }

        void SetCurrentPlayPositionInSeconds(double currentPlayPositionInSeconds);
        void Disconnect();
        bool IsUsingConnection(IConnection connection);
        void BufferFull();
        void BufferNotFull();
    }
}
