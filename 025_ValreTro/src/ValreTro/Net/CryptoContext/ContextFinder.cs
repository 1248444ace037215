/*
 * Turns the crypto attribute of an SDP media description into a crypto context and a CryptoPolicy.
 * If the description, its attributes or the crypto attribute is missing, it returns a NullContext
 * with all policy flags off. Otherwise the attribute value is split on spaces, and each protection
 * is switched on unless some token contains its UNENCRYPTED or UNAUTHENTICATED tag. The second
 * token chooses the factory by Name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValreTro.Encode;
using ValreTro.Net.Sdp;

namespace ValreTro.Net.CryptoContext
{
    public class ContextFinder
    {
        private readonly IEnumerable<IContextFactory> _factories;
        const string crypto = "crypto";

        // TAGS defined in the SDP.
        const string UNENCRYPTED_SRTP = "UNENCRYPTED_SRTP";
        const string UNENCRYPTED_SRTCP = "UNENCRYPTED_SRTCP";
        const string UNAUTHENTICATED_SRTP = "UNAUTHENTICATED_SRTP";

        /// <summary>
        /// Factories are searched in the order given, and the first one with a matching Name is
        /// used.
        /// </summary>
        public ContextFinder(params IContextFactory[] factories)
        {
            _factories = factories;
        }

        public KeyValuePair<IContext, CryptoPolicy> Create(
            MediaDescription mediaDescription, 
            byte[] masterKey,
            byte[] masterSalt,
            ushort rocTransmissionRate)
        {
            IContext context = new NullContext();
            CryptoPolicy policy = new CryptoPolicy();

            if (mediaDescription == null) return new KeyValuePair<IContext, CryptoPolicy>(context, policy);
            if (mediaDescription.Attributes == null) return new KeyValuePair<IContext, CryptoPolicy>(context, policy);

            if (mediaDescription.Attributes.ContainsKey(crypto))
            {
                var sdpCrypto = mediaDescription.Attributes[crypto];
                // The value must hold at least two tokens because parms[1] is read below; two
                // spaces in a row produce an empty token.
                string[] parms = sdpCrypto.Split(' ');
                bool authenticate = ParseHasAuthenticate(parms);
                bool srtpCrypt = ParseHasSRTPCrypt(parms);
                bool srtcpCrypt = ParseHasSRTCPCrypt(parms);

                // For the value "1 SUITE_A UNENCRYPTED_SRTCP", authentication and SRTP encryption
                // are set and SRTCP encryption is not.
                if (authenticate) policy.SetAuthenticate();
                if (srtpCrypt) policy.SetSRTPCrypt();
                if (srtcpCrypt) policy.SetSRTCPCrypt();
                
                var factory = _factories.FirstOrDefault(f => f.Name == parms[1]);

                // When no factory matches, the policy flags still apply but the context stays a
                // NullContext; a matching factory receives every token.
                if (factory != null) context = factory.Make(masterKey, masterSalt, rocTransmissionRate, parms);
            }

            return new KeyValuePair<IContext, CryptoPolicy>(context, policy);
        }

        /// <summary>
        /// Uses a substring match, so a token such as "x=UNENCRYPTED_SRTP" also switches encryption
        /// off.
        /// </summary>
        private bool ParseHasSRTPCrypt(string[] parms)
        {
            foreach (string p in parms)
            {
                if (p.Contains(UNENCRYPTED_SRTP))
                {
                    return false;
                }
            }

            return true;
        }

        private bool ParseHasSRTCPCrypt(string[] parms)
        {
            foreach (string p in parms)
            {
                if (p.Contains(UNENCRYPTED_SRTCP))
                {
                    return false;
                }
            }

            return true;
        }

        private bool ParseHasAuthenticate(string[] parms)
        {
            foreach (string p in parms)
            {
                if (p.Contains(UNAUTHENTICATED_SRTP))
                {
                    return false;
                }
            }

            return true;
        }


    }
}
