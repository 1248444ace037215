/*
 * Records which SRTP protections apply as three bits in a BitArray indexed by the Policies enum.
 * All flags start false, and each setter only turns its flag on and returns the same instance so
 * that calls can be chained; no method turns a flag off again.
 */
using System.Collections;

namespace ValreTro.Net.CryptoContext
{
    public class CryptoPolicy
    {
        private readonly BitArray policy;

        public enum Policies
        {
            Authenticate = 0,
            SRTPCrypt,
            SRTCPCrypt
        }

        /// <summary>
        /// These give indices 0, 1 and 2 into the three-bit array.
        /// </summary>
        private const int Authenticate = (int)Policies.Authenticate;
        private const int SRTPCrypt = (int)Policies.SRTPCrypt;
        private const int SRTCPCrypt = (int)Policies.SRTCPCrypt;

        public CryptoPolicy()
        {
            policy = new BitArray(3);
            policy[Authenticate] = false;
            policy[SRTPCrypt] = false;
            policy[SRTCPCrypt] = false;
        }

        public CryptoPolicy SetAuthenticate()
        {
            policy[Authenticate] = true;
            return this;
        }
        public CryptoPolicy SetSRTPCrypt()
        {
            policy[SRTPCrypt] = true;
            return this;
        }
        public CryptoPolicy SetSRTCPCrypt()
        {
            policy[SRTCPCrypt] = true;
            return this;
        }

        public bool HasAuthenticate()
        {
            return policy[Authenticate];
        }
        public bool HasSRTPCrypt()
        {
            return policy[SRTPCrypt];
        }

        public bool HasSRTCPCrypt()
        {
            return policy[SRTCPCrypt];
        }

    }
}
