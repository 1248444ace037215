/*
 * Typed byte-array wrapper passed to OnDevicePkGenerated, which ignores it.
 */
namespace FENVAVEL.Inputs.Airplay.Server.Mirroring360
{
    public class KeyPair : Kleinware.LikeType.LikeType<KeyPair, byte[]>
    {
        public KeyPair(byte[] keyPair) : base(keyPair)
        {
        }
    }
}
