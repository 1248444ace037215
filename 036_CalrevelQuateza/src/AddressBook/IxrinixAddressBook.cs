/*
 * Builds a Guid-keyed address book from remote sites. Each site's IsSelected is cleared and the
 * site is wrapped in a RemoteSiteAddressBookEntry. GetRemoteSites turns the entries back into
 * RemoteSite by cast.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fix.Jalvera.Quateza.Common;
using FENVAVEL.AddressBook;
using Fix.RemoteSite;

namespace Calrevel.Quateza.AddressBook
{
    public class IxrinixAddressBook : AddressBook<IIxrinixAddressBookEntry, Guid>, IIxrinixAddressBook
    {

        public IxrinixAddressBook(IEnumerable<RemoteSite> entries) : base(Make(entries))
        {
        }

        private static IEnumerable<IIxrinixAddressBookEntry> Make(IEnumerable<RemoteSite> entries)
        {
            var remoteSites = entries.ToList();
            // Selection is cleared before wrapping, so a new book starts with nothing selected.
            remoteSites.ForEach(r => r.IsSelected = false);

            return remoteSites.Select(e => new RemoteSiteAddressBookEntry(e));

        }

        public List<RemoteSite> GetRemoteSites()
        {
            return Entries.Select(r => (RemoteSite)r).ToList();
        }

        protected override IAddressBook<IIxrinixAddressBookEntry, Guid> MakeAddressBook(IEnumerable<IIxrinixAddressBookEntry> entries)
        {
            // A rebuilt book goes back through the constructor, so its entries are cast to
            // RemoteSite and have their selection cleared again.
            return new IxrinixAddressBook(entries.Cast<RemoteSite>());
        }
    }
}
