/*
 * Abstract source reached over the network, adding a serializable IP address and port to the base
 * Source; CopyFrom and Equals extend the base versions with these two values.
 */
using System;
using System.Net;
using System.Xml.Serialization;
using System.Runtime.Serialization;

namespace ValreTro.Common
{
    [DataContract]
    public abstract class NetworkVideoSource : Source
    {
        private IPAddress address;
        private int port;

        [DataMember]
        public IPAddress Address
        {
            get { return address; }
            set
            {
                if (address != value)
                {
                    address = value;
                    OnPropertyChanged("Address");
                }
            }
        }

        [DataMember]
        public int Port
        {
            get { return port; }
            set
            {
                if (port != value)
                {
                    port = value;
                    OnPropertyChanged("Port");
                }
            }
        }

        public override void CopyFrom(Source copyFrom)
        {
            base.CopyFrom(copyFrom);

            // Address and Port are copied only when the source is also a network source; otherwise
            // only the base values are taken.
            NetworkVideoSource networkVideoSource = copyFrom as NetworkVideoSource;
            if (networkVideoSource != null)
            {
                Address = networkVideoSource.Address;
                Port = networkVideoSource.Port;
            }            
        }

        /// <summary>
        /// Checks address, port and, when compareDynamicWallProperties is true, SourceStatus,
        /// before handing the rest to the base comparison; null or a source of another kind is
        /// unequal.
        /// </summary>
        public override bool Equals(object obj, bool compareDynamicWallProperties)
        {
            NetworkVideoSource source = obj as NetworkVideoSource;
            if (source == null)
                return false;

            if (!ObjectComparisonHelper.AreComparibleObjectsEqual(source.Address, Address)) return false;
            if (source.Port != Port) return false;

            if (compareDynamicWallProperties && (source.SourceStatus != SourceStatus))
                return false;

            return base.Equals(obj, compareDynamicWallProperties);
        }

        public override int GetHashCode()
        {
            // Returns the base hash, so Address and Port play no part in it here.
            return base.GetHashCode();
        }

    }
}
