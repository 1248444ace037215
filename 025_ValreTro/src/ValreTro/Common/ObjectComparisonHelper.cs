namespace ValreTro.Common
{
    public static class ObjectComparisonHelper
    {
        /// <summary>
        /// Null-safe value comparison: two nulls are equal, a null and an object are not, and two
        /// objects compare with the first one's Equals.
        /// </summary>
        public static bool AreComparibleObjectsEqual(object first, object second)
        {
            if (first == null || second == null)
            {
                return first == null && second == null;
            }
            return first.Equals(second);
        }
    }
}
