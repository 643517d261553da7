/*
 * Sequence helpers. EquiZip pairs two sequences lazily and requires them to end together; ForEach
 * runs an action on each item at once; ToDictionary builds a new dictionary from key/value pairs;
 * GetOrDefault reads a read-only dictionary without throwing on a missing key.
 */
using System;
using System.Collections.Generic;

namespace Nano.Utils.Common.Collections
{
    public static class EnumerableExtensions
    {
        public static IEnumerable<TResult> EquiZip<TFirst, TSecond, TResult>(this IEnumerable<TFirst> first, IEnumerable<TSecond> second, Func<TFirst, TSecond, TResult> resultSelector)
        {
            using (var e1 = first.GetEnumerator())
            using (var e2 = second.GetEnumerator())
            {
                while (true)
                {
                    var has1 = e1.MoveNext();
                    // Both enumerators advance on every step; for lengths 3 and 2, two results are
                    // yielded and the third step throws.
                    if (has1 != e2.MoveNext())
                    {
                        throw new InvalidOperationException("The sequences have different lengths");
                    }
                    if (!has1)
                    {
                        yield break;
                    }
                    yield return resultSelector(e1.Current, e2.Current);
                }
            }
        }

        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
            {
                action(item);
            }
        }

        public static Dictionary<TKey, TValue> ToDictionary<TKey, TValue>(this IEnumerable<KeyValuePair<TKey, TValue>> source)
        {
            var dictionary = new Dictionary<TKey, TValue>();
            foreach (var pair in source)
            {
                // Add throws on a duplicate key instead of overwriting the earlier value.
                dictionary.Add(pair.Key, pair.Value);
            }
            return dictionary;
        }
    }

    public static class DictionaryExtensions
    {
        public static TValue GetOrDefault<TKey, TValue>(this IReadOnlyDictionary<TKey, TValue> dictionary, TKey key)
        {
            // A missing key gives default(TValue), such as null or 0, which cannot be told apart
            // from a stored default.
            return dictionary.TryGetValue(key, out var value) ? value : default(TValue);
        }
    }
}
