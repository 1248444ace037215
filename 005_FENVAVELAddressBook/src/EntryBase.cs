/*
 * Base for entries that are equal when their runtime types fit, their Ids match and the subclass's
 * added properties compare equal. The hash mixes the Id with those properties.
 */
using System;

namespace FENVAVEL.AddressBook
{
    public abstract class EntryBase<T> : IEntry<T>
    {
        public T Id { get; private set; }

        public abstract IEntry<T> Copy();
        protected abstract bool AreAddedPropertiesEqual(EntryBase<T> otherEntryBase);
        protected abstract int GetAddedPropertiesHashCode();

        protected EntryBase(T id)
        {
            Id = id;
        }

        public override string ToString()
        {
            return Id.ToString();
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            // obj must be an instance of this entry's runtime type or of a type derived from it.
            if (!GetType().IsInstanceOfType(obj))
            {
                return false;
            }
            var otherEntry = (EntryBase<T>)obj;
            if (!Id.Equals(otherEntry.Id))
            {
                return false;
            }
            return AreAddedPropertiesEqual(otherEntry);
        }

        public override int GetHashCode()
        {
            // The Id hash is multiplied by 58943 before the XOR with the added-properties hash.
            return Id.GetHashCode()*58943 ^ GetAddedPropertiesHashCode();
        }
    }
}
