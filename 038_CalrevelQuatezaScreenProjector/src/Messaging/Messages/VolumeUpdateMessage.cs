namespace Calrevel.Quateza.ScreenProjector.Messaging.Messages
{
    /// <summary>
    /// A client sets its volume, 0 to 65535.
    /// </summary>
    public class VolumeUpdateMessage : Message
    {
        public VolumeUpdateMessage() : base(MessageIds.VolumeUpdate)
        {
        }

        public ushort Volume { get; set; }
    }
}
