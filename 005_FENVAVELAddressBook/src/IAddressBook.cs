/*
 * Contract for a book whose Add, Remove and Copy return a book instead of changing the one they
 * are called on.
 */
using System.Collections.Generic;

namespace FENVAVEL.AddressBook
{
    public interface IAddressBook<TEntry, in TId> : IEnumerable<TEntry>
        where TEntry : IEntry<TId>
    {
        IEnumerable<TEntry> Entries { get; }
        new IEnumerator<TEntry> GetEnumerator();
        IAddressBook<TEntry, TId> Add(TEntry newEntry);
        IAddressBook<TEntry, TId> Remove(TId id);
        IAddressBook<TEntry, TId> Copy();
    }
}
