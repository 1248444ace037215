using System;
using System.Collections.Generic;
using System.Linq;

namespace Calrevel.Messaging
{
    public static class Extensions
    {
        /// <summary>
        /// Two lists are equal if they have the same items.  Notes that null and empty is equal.
        /// </summary>
        /// <typeparam name="T">Describes the items of the list</typeparam>
        /// <param name="thisList">This list</param>
        /// <param name="otherList">Other list</param>
        /// <returns>true if both list have the same items</returns>
        public static bool HasSameElementsAs<T>(this IEnumerable<T> thisList, IEnumerable<T> otherList)
        {
            // both or either lists are null, check if the other list is empty
            if (thisList == null && otherList == null)
            {
                return true;
            }
            else if (thisList == null || otherList == null)
            {
                // A null list counts as equal to an empty one, so null and {} return true, while
                // null and {1} return false.
                if (thisList == null)
                    return otherList.Count() == 0;

                return thisList.Count() == 0;
            }

            // Counts must match first, so a list can't pass by being a superset. Duplicates are
            // not counted, though: {1,1,2} and {1,2,2} compare equal.
            if (thisList.Count() != otherList.Count())
            {
                return false;
            }

            foreach (var item in thisList)
            {
                // Contains is a linear scan, which makes the whole comparison O(n*m). Each list is
                // also enumerated more than once.
                if (!otherList.Contains(item))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Compares this object to that object.
        /// Returns true if both are null, false if only one is null, otherwise null.
        /// Can be boxed value types (so must use Equals or == operator)
        /// 
        /// Note: boxed Int is "on-obvious" how to compare.  Does it compare memory addresses or the int value?
        /// </summary>
        /// <param name="thisObj">This object</param>
        /// <param name="thatObj">That object</param>
        /// <returns>
        /// true if objects are the same (both null or they are equal).
        /// false of objects are different (one is null and the other is not)
        /// This can also return null which suggests that they may be different.
		/// An example is to boxed int whose equvelency is unknown (it can be to value different boxed ints).</returns>
		public static bool? AreEqual(this object thisObj, object thatObj)
        {
            if (thisObj == null && thatObj == null)
            {
                return true;
            }
            else if (thisObj == null || thatObj == null)
            {
                return false;
            }

            // A null result means neither side is null, and the caller has to decide equality
            // itself.
            return null;
        }

        /// <summary>
        /// Compares this object to boxed object and returns true if they are equal.
        /// Can be boxed value types (so must use Equals).  It checks for "Nulls"
        /// </summary>
        /// <param name="thisObj">This object</param>
        /// <param name="thatObj">Other object</param>
        /// <returns>true if both objs are null or value are the same; otherwise false</returns>
        public static bool SafeEqual(this object thisObj, object thatObj)
        {
            // AreEqual settles the null cases. Equals is reached only when both objects are
            // non-null, so it can't be called on null.
            var result = thisObj.AreEqual(thatObj);

            if (result.HasValue)
                return result.Value;

            // Equals compares boxed value types by value, so boxed 5 equals boxed 5 even though
            // they are separate objects.
            return thisObj.Equals(thatObj);
        }
    }
}
