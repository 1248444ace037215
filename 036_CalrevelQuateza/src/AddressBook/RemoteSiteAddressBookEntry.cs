/*
 * Adapts a RemoteSite into an address book entry keyed by Guid. The entry is itself a RemoteSite,
 * filled by CopyIn from the site it wraps. Each explicit IIxrinixAddressBookEntry property reads
 * or writes the matching inherited RemoteSite member.
 */
using Fix.Jalvera.Quateza.Common;
using Fix.RemoteSite;
using FENVAVEL.AddressBook;
using System;

namespace Calrevel.Quateza.AddressBook
{
    public class RemoteSiteAddressBookEntry : RemoteSite, IIxrinixAddressBookEntry, IEntry<Guid>
    {
        /// <summary>
        /// The entry key is the inherited ID. Setting ID through the interface therefore also
        /// changes the key the book uses.
        /// </summary>
        public Guid Id
        {
            get { return ID; }
        }

        public RemoteSiteAddressBookEntry(RemoteSite remoteSite)
        {
            CopyIn(remoteSite);
        }

        /// <summary>
        /// Copies through the constructor, so the copy is again a RemoteSiteAddressBookEntry that
        /// holds this entry's values.
        /// </summary>
        IEntry<Guid> IEntry<Guid>.Copy()
        {
            return new RemoteSiteAddressBookEntry(this);
        }

        MeetingRequestResponse IIxrinixAddressBookEntry.Status
        {
            get { return base.Status; }
            set { base.Status = value; }
        }

        Boolean IIxrinixAddressBookEntry.IsSelected
        {
            get { return base.IsSelected; }
            set { base.IsSelected = value; }
        }

        Guid IIxrinixAddressBookEntry.ID
        {
            get { return base.ID; }
            set { base.ID = value; }
        }

        String IIxrinixAddressBookEntry.Name
        {
            get { return base.Name; }
            set { base.Name = value; }
        }

        String IIxrinixAddressBookEntry.HostName
        {
            get { return base.HostName; }
            set { base.HostName = value; }
        }

        String IIxrinixAddressBookEntry.IPAddressString
        {
            get { return base.IPAddressString; }
            set { base.IPAddressString = value; }
        }

        /// <summary>
        /// The interface gives no setter here, so the parsed address can only be read through it.
        /// </summary>
        System.Net.IPAddress IIxrinixAddressBookEntry.IPAddress
        {
            get { return base.IPAddress; }
        }

        String IIxrinixAddressBookEntry.Location
        {
            get { return base.Location; }
            set { base.Location = value; }
        }

        Boolean IIxrinixAddressBookEntry.IsExternal
        {
            get { return base.IsExternal; }
            set { base.IsExternal = value; }
        }

        Int32 IIxrinixAddressBookEntry.ExternalPort
        {
            get { return base.ExternalPort;}
            set { base.ExternalPort = value; }
        }

        /// <summary>
        /// Unlike the IEntry copy, this returns whatever the base RemoteSite.Copy produces.
        /// </summary>
        RemoteSite IIxrinixAddressBookEntry.Copy()
        {
            return base.Copy();
        }
    }
}
