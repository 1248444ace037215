/*
 * Keeps the remote-site address book and the stored configuration in step. The book is built from
 * the configured remote sites when the manager is constructed. Each BookUpdated the manager raises
 * writes the book's current sites back through the config manager. The explicit interface members
 * pass straight to the inherited members, so callers holding either type reach the same book and
 * event. The overloads that take RemoteSite values wrap them in an entry or a book before handing
 * them to the base.
 */
using Fix.Jalvera.Quateza.Common;
using Fix.RemoteSite;
using Calrevel.Quateza;
using FENVAVEL.AddressBook;
using System.Linq;
using System;
using System.Collections.Generic;

namespace Calrevel.Quateza.AddressBook
{
    public class IxrinixAddressBookManager : AddressBookManager<IIxrinixAddressBook, IIxrinixAddressBookEntry, Guid>, IIxrinixAddressBookManager
    {
        private readonly IConfigManager _configManager;
        public IxrinixAddressBookManager(IConfigManager configManager) : base(new IxrinixAddressBook(configManager.Config.RemoteSites))
        {
            _configManager = configManager;
            // Subscribed in the constructor so that every later BookUpdated reaches OnBookUpdated
            // and is persisted.
            BookUpdated += OnBookUpdated;
        }

        event Action<IIxrinixAddressBook> IIxrinixAddressBookManager.BookUpdated
        {
            add { BookUpdated += value; }
            remove { BookUpdated -= value; }
        }

        IIxrinixAddressBook IIxrinixAddressBookManager.Book
        {
            get { return Book; }
        }

        void IIxrinixAddressBookManager.Add(IIxrinixAddressBookEntry newEntry)
        {
            Add(newEntry);
        }

        void IIxrinixAddressBookManager.ReplaceAddressBook(IIxrinixAddressBook newAddressBook)
        {
            ReplaceAddressBook(newAddressBook);
        }

        void IIxrinixAddressBookManager.Remove(Guid id)
        {
            Remove(id);
        }

        private void OnBookUpdated(IIxrinixAddressBook ixrinixAddressBook)
        {
            // Builds a new RemoteSite list from the updated book and puts it in place of the whole
            // RemoteSites setting, rather than merging it with what was there.
            _configManager.EditConfig(editableConfig =>
            {
                editableConfig.RemoteSites =
                    ixrinixAddressBook.GetRemoteSites().Select(s => new RemoteSite(s)).ToList();
                return true;
            });
        }

        /// <summary>
        /// The new modifier hides the base Add, so a RemoteSite passed here is wrapped in an entry
        /// first.
        /// </summary>
        public new void Add(RemoteSite newEntry)
        {
            base.Add(new RemoteSiteAddressBookEntry(newEntry));
        }

        public void ReplaceAddressBook(IEnumerable<RemoteSite> remoteSites)
        {
            base.ReplaceAddressBook(new IxrinixAddressBook(remoteSites));
        }
    }
}
