/*
 * Keeps an address book as an immutable value. The constructor stores copies of the given entries.
 * Add, Remove and Copy build a new book through MakeAddressBook instead of changing this one.
 * Entries are matched by Id, and book equality and hashing ignore entry order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace FENVAVEL.AddressBook
{
    public class AddressBook<TEntry, TId> : IAddressBook<TEntry, TId>
        where TEntry : IEntry<TId>
    {
        private readonly IEnumerable<TEntry> _entries;

        public IEnumerable<TEntry> Entries
        {
            get
            {
                // Each read returns freshly copied entries, so callers cannot change the stored
                // ones through this property.
                return CopyEntries(_entries);
            }
        }

        public AddressBook(IEnumerable<TEntry> entries)
        {
            _entries = CopyEntries(entries);
        }

        public IEnumerator<TEntry> GetEnumerator()
        {
            // Unlike Entries, enumeration yields the stored instances, not copies.
            return _entries.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _entries.GetEnumerator();
        }

        private static IEnumerable<TEntry> CopyEntries(IEnumerable<TEntry> entries)
        {
            return entries.Select(e => (TEntry)e.Copy()).ToList();
        }

        public IAddressBook<TEntry, TId> Add(TEntry newEntry)
        {
            // Any entry with the same Id is dropped first, so adding an entry with id 5 to a book
            // that already holds id 5 replaces the old entry instead of duplicating it.
            var entries = GetEntriesWithoutElementId(newEntry.Id).ToList();
            entries.Add(newEntry);
            return MakeAddressBook(entries);
        }

        public IAddressBook<TEntry, TId> Remove(TId id)
        {
            return MakeAddressBook(GetEntriesWithoutElementId(id));
        }

        private IEnumerable<TEntry> GetEntriesWithoutElementId(TId id)
        {
            return _entries.Where(e => !e.Id.Equals(id));
        }

        public IAddressBook<TEntry, TId> Copy()
        {
            return MakeAddressBook(_entries);
        }

        /// <summary>
        /// Derived books override this so that Add, Remove and Copy return their own type, which
        /// AddressBookManager casts its result to.
        /// </summary>
        protected virtual IAddressBook<TEntry, TId> MakeAddressBook(IEnumerable<TEntry> entries)
        {
            return new AddressBook<TEntry, TId>(entries);
        }

        public override bool Equals(object obj)
        {
            var otherAddressBook = obj as IAddressBook<TEntry, TId>;
            if (otherAddressBook == null)
            {
                return false;
            }

            var otherEntries = otherAddressBook.Entries.ToList();
            if (_entries.Count() != otherEntries.Count())
            {
                return false;
            }
            return _entries.All(e => otherEntries.Any(entry => e.Equals(entry)));
        }

        public override int GetHashCode()
        {
            // Summing from 983 makes the hash independent of entry order, in line with Equals.
            return _entries.Aggregate(983, (current, e) => current + e.GetHashCode());
        }
    }
}
