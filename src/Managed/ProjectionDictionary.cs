using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace DORRAVEL.Comms.Managed
{
    /// <summary>
    /// Wraps a dictionary of one type such that the values produced are of a different type.
    /// </summary>
    /// <typeparam name="TKey">The type of the key.</typeparam>
    /// <typeparam name="TSource">The true underlying type of the values in the dictionary.</typeparam>
    /// <typeparam name="TValue">The type which the values of the dictionary will appear to be.</typeparam>
    /// <remarks>
    /// Simplification over convoluted inheritance implementation.
    /// 
    /// Could be generalised to lazily convert the type at all, but in this narrow use-case it doesn't seem
    /// worth it.
    /// </remarks>
    internal class ProjectionDictionary<TKey, TSource, TValue>
        : IReadOnlyDictionary<TKey, TValue>
    {
        readonly Func<TSource, TValue> projection;
        readonly IReadOnlyDictionary<TKey, TSource> underlyingStore;

        public ProjectionDictionary(IReadOnlyDictionary<TKey, TSource> source, Func<TSource, TValue> projection)
        {
            underlyingStore = source;
            this.projection = projection;
        }

        public TValue this[TKey key] => projection(underlyingStore[key]);

        public int Count => underlyingStore.Count;

        public IEnumerable<TKey> Keys => underlyingStore.Keys;

        public IEnumerable<TValue> Values => underlyingStore.Values.Select(projection);

        public bool ContainsKey(TKey key) => underlyingStore.ContainsKey(key);

        IEnumerator<KeyValuePair<TKey, TValue>> IEnumerable<KeyValuePair<TKey, TValue>>.GetEnumerator() 
        {
            foreach (var source in underlyingStore)
            {
                yield return new KeyValuePair<TKey, TValue>(source.Key, projection(source.Value));
            }
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            if (underlyingStore.TryGetValue(key, out var sourceValue))
            {
                value = projection(sourceValue);
                return true;
            }

            value = default(TValue);
            return false;
        }

        IEnumerator IEnumerable.GetEnumerator() => ((IEnumerable<KeyValuePair<TKey,TValue>>) this).GetEnumerator();
    }
}
