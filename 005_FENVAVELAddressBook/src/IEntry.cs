namespace FENVAVEL.AddressBook
{
    /// <summary>
    /// Represents an entry in the address book.
    /// </summary>
    /// <typeparam name="T">The type of the Id property.</typeparam>
    public interface IEntry<out T>
    {
        T Id { get; }
        /// <summary>
        /// Must return an entry of the same type; the address book casts it back to TEntry.
        /// </summary>
        IEntry<T> Copy();
    }
}
