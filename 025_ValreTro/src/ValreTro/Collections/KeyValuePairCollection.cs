using System.Collections.Generic;

namespace ValreTro.Collections
{
    /// <summary>
    /// An ordered list of key/value pairs. Unlike a dictionary it keeps pairs whose keys are equal
    /// (OutputConfigUbi lists both outputs even when they share a pixel-space id).
    /// </summary>
    public class KeyValuePairCollection<TKey, TValue> : List<KeyValuePair<TKey, TValue>>
    {
        public void Add(TKey key, TValue value)
        {
            Add(new KeyValuePair<TKey, TValue>(key, value));
        }
    }
}
