/*
 * Typed int handle; OnMirrorStart wraps a connection's ObjectId in it.
 */
namespace FENVAVEL.Inputs.Airplay.Server.Mirroring360
{
    public class MirroringObject : Kleinware.LikeType.LikeType<MirroringObject, int>
    {
        public MirroringObject(int obj) : base(obj)
        {
        }
    }
}
