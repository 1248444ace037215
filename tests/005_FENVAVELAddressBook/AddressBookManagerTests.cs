using System.Collections.Generic;
using System.Linq;
using FENVAVEL.AddressBook;
using Xunit;

namespace Tests.AddressBook
{
    public class AddressBookManagerTests
    {
        private class Entry : EntryBase<int>
        {
            public readonly string Name;
            public Entry(int id, string name) : base(id) { Name = name; }
            public override IEntry<int> Copy() => new Entry(Id, Name);
            protected override bool AreAddedPropertiesEqual(EntryBase<int> other) => Name == ((Entry)other).Name;
            protected override int GetAddedPropertiesHashCode() => Name.GetHashCode();
        }

        [Fact]
        public void Manager_raises_BookUpdated_on_add_update_and_remove()
        {
            var manager = new AddressBookManager<AddressBook<Entry, int>, Entry, int>(new AddressBook<Entry, int>(new Entry[0]));
            var books = new List<AddressBook<Entry, int>>();
            manager.BookUpdated += books.Add;

            manager.Add(new Entry(1, "a"));
            manager.Add(new Entry(1, "b")); // same Id: replaces the entry
            manager.Remove(1);

            Assert.Equal(3, books.Count);
            Assert.Equal("a", books[0].Single().Name);
            Assert.Equal("b", books[1].Single().Name);
            Assert.Empty(books[2]);
            Assert.Same(books[2], manager.Book);
        }
    }
}
