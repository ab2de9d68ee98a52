/*
 * Helpers for Dictionary and IList that combine a lookup with an insert, a replace or a fallback
 * in one call. Each dictionary helper first tests the key with ContainsKey and then reads, sets or
 * adds. A null key therefore throws at that test, because Dictionary rejects null keys. No helper
 * takes a lock, so the check and the write are two separate steps.
 */
using System;
using System.Collections.Generic;

namespace Belmeto
{
    public static class CollectionExtensions
    {
        public static void ForEach<TKey, TValue>(this Dictionary<TKey, TValue> dic,
            Action<TKey, TValue> action)
        {
            if (dic == null)
                throw new ArgumentNullException("dic");

            // Each value is read through the indexer while Keys is being enumerated. The action
            // must not add or remove entries, because changing the dictionary during enumeration
            // makes it throw.
            foreach (var key in dic.Keys)
            {
                action(key, dic[key]);
            }
        }

        #region GetOrAdd

        public static TValue GetOrAdd<TKey, TValue>(this Dictionary<TKey, TValue> dic,
            TKey key, Func<TKey, TValue> addFunc)
        {
            if (dic.ContainsKey(key))
                return dic[key];

            // The factory runs only for an absent key, so it is called at most once per key. An
            // existing value is returned without calling it.
            var val = addFunc(key);
            dic.Add(key, val);
            return val;
        }

        public static TValue GetOrAdd<TKey, TValue>(this Dictionary<TKey, TValue> dic,
            TKey key, TValue value)
        {
            if (dic.ContainsKey(key))
                return dic[key];

            dic.Add(key, value);
            return value;
        }

        public static TValue GetOrDefault<TKey, TValue>(this Dictionary<TKey, TValue> dic,
            TKey key, TValue @default)
        {
            // Unlike the indexer, a missing key returns the fallback instead of throwing
            // KeyNotFoundException.
            if (dic.ContainsKey(key)) return dic[key];
            return @default;
        }

        public static TValue GetOrDefault<TKey, TValue>(this Dictionary<TKey, TValue> dic,
            TKey key)
        {
            // The fallback here is default(TValue), which is null for reference types and 0 for
            // int.
            return GetOrDefault(dic, key, default(TValue));
        }

        #endregion

        /// <summary>
        /// An absent entry is appended at the end. A present one keeps its index, and the given
        /// entry replaces it in that slot.
        /// </summary>
        public static void ReAdd<T>(this IList<T> target, T entry)
        {
            var index = target.IndexOf(entry);
            if (index < 0)
            {
                target.Remove(entry);
                target.Add(entry);
            }
            else
            {
                // Writing through the index keeps the position: in [a, b, c], an entry equal to b
                // lands back at index 1.
                target[index] = entry;
            }
        }

        public static TValue UpdateOrAdd<TKey, TValue>(this Dictionary<TKey, TValue> dic,
            TKey key,
            Func<TKey, TValue> expression)
        {
            if (dic.ContainsKey(key))
            {
                // The expression is called exactly once on either branch and receives only the
                // key, never the old value.
                dic[key] = expression(key);
            }
            else
            {
                dic.Add(key, expression(key));
            }
            // Returns the stored value, read back through the indexer.
            return dic[key];
        }

        public static TValue UpdateOrAdd<TKey, TValue>(this Dictionary<TKey, TValue> dic,
            TKey key, TValue value)
        {
            if (dic.ContainsKey(key))
            {
                dic[key] = value;
            }
            else
            {
                dic.Add(key, value);
            }
            return dic[key];
        }
    }
}
