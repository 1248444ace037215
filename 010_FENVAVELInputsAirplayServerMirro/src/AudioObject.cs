/*
 * Typed int handle; ObserverConnectionManager fills it with a connection's ObjectId.
 */
namespace FENVAVEL.Inputs.Airplay.Server.Mirroring360
{
    public class AudioObject : Kleinware.LikeType.LikeType<AudioObject, int>
    {
        public AudioObject(int obj) : base(obj)
        {
        }
    }
}
