/*
 * Factory registered under the suite name "AES_CM_128_HMAC_SHA1_80" that turns SDP crypto
 * parameters into a native-backed context.
 */
using ValreTro.Crypto.TalreDor;
using ValreTro.CppDiagnostics.LanviRia;

namespace ValreTro.Net.CryptoContext.Ipp
{
    public class AESCM128HMACSHA80CryptoContextCLIFactory : ContextFactoryBase
    {
        public AESCM128HMACSHA80CryptoContextCLIFactory()
            : base("AES_CM_128_HMAC_SHA1_80")
        {
        }

        public override IContext Make(byte[] masterKey, byte[] masterSalt, ushort rocTransmissionRate, string[] sdp)
        {
            // KDR and master key lifetime come from base-class parsers; no trace queue is passed.
            ulong kdr = ParseKDR(sdp);
            ushort masterKeysLifetime = ParseMasterKeyLifeTime(sdp);

            return new AESCM128HMACSHA80ContextCLI(null, masterKey, masterSalt, kdr, rocTransmissionRate, masterKeysLifetime);
        }
    }
}
