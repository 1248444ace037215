/*
 * Extends the RTP settings with SRTP and SRTCP protection switches, key material, key lifetimes
 * and key derivation rates, using the same compare-then-notify setters through the inherited
 * OnPropertyChanged.
 */
using ValreTro.Common;

namespace ValreTro.Encode
{
    public class SrtpEncodingSettings : RtpEncodingSettings
    {
        /// <summary>
        /// Authentication and encryption of both SRTP and SRTCP start on.
        /// </summary>
        private bool authenticate = true;
        private bool srtpCrypt = true;
        private bool srtcpCrypt = true;
        /// <summary>
        /// The key and salt start as 16- and 14-byte arrays; their setters accept an array of any
        /// length, or null, without checking.
        /// </summary>
        private byte[] masterKey = new byte[16];
        private byte[] masterSalt = new byte[14];
        private ushort rocTransmissionRate = 100;

        /// <summary>
        /// Both derivation rates start at 0, the ulong default, while the lifetimes and the ROC
        /// rate start at the values written here.
        /// </summary>
        private ulong srtpSessionKeyDerivationRate;
        private ushort srtpMasterKeyLifetime = 48;
        private ulong srtcpSessionKeyDerivationRate;
        private ushort srtcpMasterKeyLifetime = 31;

        public bool Authenticate
        {
            get
            {
                return authenticate;
            }
            set
            {
                if (authenticate != value)
                {
                    authenticate = value;
                    OnPropertyChanged("Authenticate");
                }
            }
        }
        public bool SrtpCrypt
        {
            get
            {
                return srtpCrypt;
            }
            set
            {
                if (srtpCrypt != value)
                {
                    srtpCrypt = value;
                    OnPropertyChanged("SrtpCrypt");
                }
            }
        }

        public bool SrtcpCrypt
        {
            get
            {
                return srtcpCrypt;
            }
            set
            {
                if (srtcpCrypt != value)
                {
                    srtcpCrypt = value;
                    OnPropertyChanged("SrtcpCrypt");
                }
            }
        }
        /// <summary>
        /// The getter hands out the stored array itself, so writing into it changes this object's
        /// key without a notification. The setter compares references, so only assigning a
        /// different array notifies.
        /// </summary>
        public byte[] MasterKey
        {
            get
            {
                return masterKey;
            }
            set
            {
                if (masterKey != value)
                {
                    masterKey = value;
                    OnPropertyChanged("MasterKey");
                }
            }
        }
        /// <summary>
        /// Uses the same reference semantics as MasterKey.
        /// </summary>
        public byte[] MasterSalt
        {
            get
            {
                return masterSalt;
            }
            set
            {
                if (masterSalt != value)
                {
                    masterSalt = value;
                    OnPropertyChanged("MasterSalt");
                }
            }
        }
        public ushort RocTransmissionRate
        {
            get
            {
                return rocTransmissionRate;
            }
            set
            {
                if (rocTransmissionRate != value)
                {
                    rocTransmissionRate = value;
                    OnPropertyChanged("RocTransmissionRate");
                }
            }
        }

        public ulong SrtpSessionKeyDerivationRate
        {
            get
            {
                return srtpSessionKeyDerivationRate;
            }
            set
            {
                if (srtpSessionKeyDerivationRate != value)
                {
                    srtpSessionKeyDerivationRate = value;
                    OnPropertyChanged("SrtpSessionKeyDerivationRate");
                }
            }
        }
        public ushort SrtpMasterKeyLifetime
        {
            get
            {
                return srtpMasterKeyLifetime;
            }
            set
            {
                // Compared by value, with no minimum or maximum enforced.
                if (srtpMasterKeyLifetime != value)
                {
                    srtpMasterKeyLifetime = value;
                    OnPropertyChanged("SrtpMasterKeyLifetime");
                }
            }
        }
        public ulong SrtcpSessionKeyDerivationRate
        {
            get
            {
                return srtcpSessionKeyDerivationRate;
            }
            set
            {
                if (srtcpSessionKeyDerivationRate != value)
                {
                    srtcpSessionKeyDerivationRate = value;
                    OnPropertyChanged("SrtcpSessionKeyDerivationRate");
                }
            }
        }
        public ushort SrtcpMasterKeyLifetime
        {
            get
            {
                return srtcpMasterKeyLifetime;
            }
            set
            {
                // Compared by value, like the SRTP lifetime.
                if (srtcpMasterKeyLifetime != value)
                {
                    srtcpMasterKeyLifetime = value;
                    OnPropertyChanged("SrtcpMasterKeyLifetime");
                }
            }
        }
    }
}
