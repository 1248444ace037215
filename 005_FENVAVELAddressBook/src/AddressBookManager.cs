/*
 * Holds the current book behind a lock and swaps it for the result of each change. Subscribers are
 * notified with the new book after the lock is released.
 */
using System;

namespace FENVAVEL.AddressBook
{
    public class AddressBookManager<TAddressBook, TEntry, TId>
        where TAddressBook : IAddressBook<TEntry, TId>
        where TEntry : IEntry<TId>
    {
        private TAddressBook _book;
        private readonly object _lock;

        public TAddressBook Book
        {
            get
            {
                lock (_lock)
                {
                    return _book;
                }
            }
        }

        /// <summary>
        /// The event starts with an empty handler, so raising it needs no null check.
        /// </summary>
        public event Action<TAddressBook> BookUpdated = e => { };

        public AddressBookManager(TAddressBook book)
        {
            _book = book;
            _lock = new object();
        }

        public void Add(TEntry newEntry)
        {
            ModifyBook(() => _book.Add(newEntry));
        }

        public void ReplaceAddressBook(TAddressBook newAddressBook)
        {
            ModifyBook(() => newAddressBook);
        }

        public void Remove(TId id)
        {
            ModifyBook(() => _book.Remove(id));
        }

        private void ModifyBook(Func<IAddressBook<TEntry, TId>> modify)
        {
            TAddressBook updatedBook;
            lock (_lock)
            {
                // The change runs inside the lock, so concurrent Add and Remove calls each build
                // on the latest book. If the result is not a TAddressBook, the cast throws and the
                // old book stays.
                _book = (TAddressBook)modify();
                updatedBook = _book;
            }
            BookUpdated(updatedBook);
        }
    }
}
