/*
 * Typed int handle; OnVideoPushStart wraps a connection's ObjectId in it.
 */
namespace FENVAVEL.Inputs.Airplay.Server.Mirroring360
{
    public class VideoObject : Kleinware.LikeType.LikeType<VideoObject, int>
    {
        public VideoObject(int value) : base(value)
        {
        }
    }
}
