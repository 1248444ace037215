/*
 * A data-contract model of one remote site that raises PropertyChanged whenever a setter actually
 * changes a value. The copy constructor, CopyIn and Copy all carry over the same nine settable
 * properties, including ID, so a copy keeps the source's identity. IPAddress is not stored. It is
 * parsed from IPAddressString each time it is read. A new instance starts with status
 * NotConnected, a fresh Guid, empty strings except a null Name, and the secure message port from
 * Config.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Net;
using Calrevel.Messaging;

namespace Fix.RemoteSite
{
    [DataContract]
    public class RemoteSite : INotifyPropertyChanged
    {
        private MeetingRequestResponse status = MeetingRequestResponse.NotConnected;
        private bool isSelected;
        /// <summary>
        /// Each new instance gets a random Guid, which CopyIn and Copy then overwrite with the
        /// source's ID.
        /// </summary>
        private Guid id = Guid.NewGuid();
        /// <summary>
        /// Unlike the other string fields, this one starts null rather than empty.
        /// </summary>
        private string name;
        private string hostName = string.Empty;
        private string ipAddress = string.Empty;
        private string location = string.Empty;
        private bool isExternal;
        private int externalPort = Config.MessagePortSecure;

        public event PropertyChangedEventHandler PropertyChanged;

        public RemoteSite()
        {
        }

        public RemoteSite(RemoteSite remoteSite)
        {
            // No handler can be attached during construction, so copying through the setters here
            // raises no PropertyChanged events.
            this.CopyIn(remoteSite);
        }

        public override string ToString()
        {
            return string.Format("Host: '{0}' Location: '{1}' IP: '{2}' IsSelected: '{3}' ID: '{4}'", (object)this.HostName, (object)this.Location, (object)this.IPAddressString, (object)this.IsSelected, (object)this.ID);
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Raising is skipped when no handler is subscribed.
            if (this.PropertyChanged != null)
                this.PropertyChanged((object)this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Values are assigned through the properties, so on a live instance each value that
        /// differs raises its own PropertyChanged, in this order, and equal values raise nothing. A
        /// null argument throws at the first read.
        /// </summary>
        protected void CopyIn(RemoteSite remoteSite)
        {
            this.ExternalPort = remoteSite.ExternalPort;
            this.HostName = remoteSite.HostName;
            this.ID = remoteSite.ID;
            this.IPAddressString = remoteSite.IPAddressString;
            this.IsExternal = remoteSite.IsExternal;
            this.IsSelected = remoteSite.IsSelected;
            this.Location = remoteSite.Location;
            this.Name = remoteSite.Name;
            this.Status = remoteSite.Status;
        }

        public RemoteSite Copy()
        {
            // Returns a fresh instance with no subscribers that copies the same properties as
            // CopyIn.
            return new RemoteSite()
            {
                ExternalPort = this.ExternalPort,
                HostName = this.HostName,
                ID = this.ID,
                IPAddressString = this.IPAddressString,
                IsExternal = this.IsExternal,
                IsSelected = this.IsSelected,
                Location = this.Location,
                Name = this.Name,
                Status = this.Status
            };
        }

        [DataMember]
        public MeetingRequestResponse Status
        {
            get
            {
                return this.status;
            }
            set
            {
                // Returning early when the value is unchanged means PropertyChanged fires only on
                // a real change. Every setter below follows this pattern.
                if (this.status == value)
                    return;
                this.status = value;
                this.OnPropertyChanged("Status");
            }
        }

        [DataMember]
        public string StatusString
        {
            get
            {
                // This is the enum member name, not its Description text. For Accepted, which
                // shares its value with Success, the platform does not specify which of the two
                // names is returned.
                return this.status.ToString();
            }
        }

        [DataMember]
        public bool IsSelected
        {
            get
            {
                return this.isSelected;
            }
            set
            {
                if (this.isSelected == value)
                    return;
                this.isSelected = value;
                this.OnPropertyChanged("IsSelected");
            }
        }

        [DataMember]
        public Guid ID
        {
            get
            {
                return this.id;
            }
            set
            {
                // This test means the two values are equal. Strings are compared by content, so
                // assigning an equal string raises no event.
                if (!(this.id != value))
                    return;
                this.id = value;
                this.OnPropertyChanged("ID");
            }
        }

        [DataMember]
        public string Name
        {
            get
            {
                return this.name;
            }
            set
            {
                if (!(this.name != value))
                    return;
                this.name = value;
                this.OnPropertyChanged("Name");
            }
        }

        [DataMember]
        public string HostName
        {
            get
            {
                return this.hostName;
            }
            set
            {
                if (!(this.hostName != value))
                    return;
                this.hostName = value;
                this.OnPropertyChanged("HostName");
            }
        }

        [DataMember]
        public string IPAddressString
        {
            get
            {
                return this.ipAddress;
            }
            set
            {
                if (!(this.ipAddress != value))
                    return;
                this.ipAddress = value;
                this.OnPropertyChanged("IPAddressString");
            }
        }

        public IPAddress IPAddress
        {
            get
            {
                IPAddress address;
                if (!string.IsNullOrWhiteSpace(this.IPAddressString) && IPAddress.TryParse(this.IPAddressString, out address))
                    return address;
                return (IPAddress)null;
            }
        }

        [DataMember]
        public string Location
        {
            get
            {
                return this.location;
            }
            set
            {
                if (!(this.location != value))
                    return;
                this.location = value;
                this.OnPropertyChanged("Location");
            }
        }

        [DataMember]
        public bool IsExternal
        {
            get
            {
                return this.isExternal;
            }
            set
            {
                if (this.isExternal == value)
                    return;
                this.isExternal = value;
                this.OnPropertyChanged("IsExternal");
            }
        }

        [DataMember]
        public int ExternalPort
        {
            get
            {
                return this.externalPort;
            }
            // Any int is accepted here, and the value is not range-checked.
            set
            {
                if (this.externalPort == value)
                    return;
                this.externalPort = value;
                this.OnPropertyChanged("ExternalPort");
            }
        }
    }
}
