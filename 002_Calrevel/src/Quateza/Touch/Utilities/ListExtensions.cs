/*
 * Sorts a non-generic IList in place into ascending order by swapping neighbours that compare out
 * of order through IComparable.
 */
using System;
using System.Collections;

namespace Calrevel.Quateza.Touch.Utilities
{
    public static class ListExtensions
    {
        /// <summary>
        /// Really basic extension for sorting an IList.
        /// Not for general usage.
        /// </summary>
        public static void BubbleSort (this IList o)
        {
            for (int i = o.Count - 1; i >= 0; i--)
            {
                for (int j = 1; j <= i; j++)
                {
                    object prev = o[j - 1];
                    object cur = o[j];
                    // Items must implement IComparable or this cast throws; for [3,1], 3 is
                    // removed, leaving [1], then inserted at index 1.
                    if (((IComparable)prev).CompareTo(cur) > 0)
                    {
                        o.Remove(prev);
                        o.Insert(j, prev);
                    }
                }
            }
        }


    }
}
