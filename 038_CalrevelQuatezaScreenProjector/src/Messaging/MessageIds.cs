namespace Calrevel.Quateza.ScreenProjector.Messaging
{
    /// <summary>
    /// The messages of the screen projector admission protocol. The name of each is the first
    /// field of the message on the wire.
    /// </summary>
    public enum MessageIds
    {
        ConnectionRequest,
        ConnectionResponse,
        ConnectionAliveRequest,
        ConnectionAlive,
        ConnectionTerminated,
        VolumeUpdate,
        VideoStreamRestarted
    }
}
