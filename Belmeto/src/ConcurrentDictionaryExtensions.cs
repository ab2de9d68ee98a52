using System;
using System.Collections.Concurrent;
using System.Threading;
using JetBrains.Annotations;

// ReSharper disable InvokeAsExtensionMethod

namespace Belmeto
{
    /// <summary>
    ///     Extension methods for ConcurrentDictionary class to create or get a lazily-, thread-safe created object
    /// </summary>
    public static class ConcurrentDictionaryExtensions
    {
        /// <summary>
        ///     Update an existing or add a new lazy value which is then created in a thread-safe way using the provided
        ///     delegate function
        /// </summary>
        /// 
        /// <typeparam name="TKey"> Key type </typeparam>
        /// <typeparam name="TValue"> Value type </typeparam>
        /// 
        /// <param name="this"> The concurrent dictionary to create the value in (this). </param>
        /// <param name="key"> Key to locate </param>
        /// <param name="addValueFactory"> The function which is used to initialize a new value if there's no existing one </param>
        /// <param name="updateValueFactory"> The function that is taking the key and as well as the existing value which returns the updated new value </param>
        /// 
        /// <returns> The new value for the key.  This will be either be the result of addValueFactory (if the key was 
        ///     absent) or the result of updateValueFactory (if the key was present). </returns>
        /// 
        /// <exception cref="ArgumentNullException"> If <paramref name="key"/> or <paramref name="addValueFactory"/> or 
        ///                                          <paramref name="updateValueFactory"/> is null reference </exception>
        public static TValue AddOrUpdate<TKey, TValue>(
            [NotNull] this ConcurrentDictionary<TKey, Lazy<TValue>> @this,
            [NotNull] TKey key,
            [NotNull] Func<TKey, TValue> addValueFactory,
            [NotNull] Func<TKey, TValue, TValue> updateValueFactory)
        {
            // Under contention ConcurrentDictionary may call these lambdas more than once, but
            // they only build Lazy wrappers. Only the stored wrapper is read, so a losing wrapper
            // never runs its factory. updateValueFactory reads currentValue.Value, which forces
            // the previous value if it has not been created yet. A factory exception is cached by
            // the Lazy and rethrown on every later read of that entry until it is replaced or
            // removed.
            return @this.AddOrUpdate(
                key,
                k => new Lazy<TValue>(() => addValueFactory(k), LazyThreadSafetyMode.ExecutionAndPublication),
                (k, currentValue) => new Lazy<TValue>(() => updateValueFactory(k, currentValue.Value),
                    LazyThreadSafetyMode.ExecutionAndPublication)).Value;
        }

        /// <summary>
        ///     Create a lazily-created, thread-safe value using the provided delegate function
        /// </summary>
        /// 
        /// <typeparam name="TKey"> Key type </typeparam>
        /// <typeparam name="TValue"> Value type </typeparam>
        /// 
        /// <param name="this"> The concurrent dictionary to create the value in (this). </param>
        /// <param name="key"> Key to locate </param>
        /// <param name="valueFactory"> The function which is used to get a new value if there's no existing one </param>
        /// 
        /// <returns> The value for the key.  This will be either the existing value for the key if the
        ///     key is already in the dictionary, or the new value if the key was not in the dictionary. </returns>
        /// 
        /// <exception cref="ArgumentNullException"> If <paramref name="key"/> or <paramref name="valueFactory"/> is 
        ///                                          null reference </exception>
        public static TValue GetOrAdd<TKey, TValue>(
            [NotNull] this ConcurrentDictionary<TKey, Lazy<TValue>> @this,
            [NotNull] TKey key,
            [NotNull] Func<TKey, TValue> valueFactory)
        {
            // Concurrent callers for the same key all receive the one stored Lazy. valueFactory
            // therefore runs at most once per stored entry, on whichever thread reads it first.
            return @this.GetOrAdd(
                key,
                k => new Lazy<TValue>(() => valueFactory(k), LazyThreadSafetyMode.ExecutionAndPublication)).Value;
        }

        /// <summary>
        ///     Adds a key/value pair to the <see cref="T:System.Collections.Concurrent.ConcurrentDictionary{Key,Value}">ConcurrentDictionary&lt;Key,Value&gt;</see>
        ///     if the key does not already exist.
        /// </summary>
        /// 
        /// <typeparam name="TKey"> Key type </typeparam>
        /// <typeparam name="TValue"> Value type </typeparam>
        /// 
        /// <param name="this"> The concurrent dictionary to create the value in (this). </param>
        /// <param name="key">The key of the element to add.</param>
        /// <param name="value"> The value to add, if the key does not already exist. </param>
        /// 
        /// <returns>
        ///     true if the key/value pair was added to the
        ///     <see cref="ConcurrentDictionary{Key,Value}">ConcurrentDictionary&lt;Key,Value&gt;</see>.
        ///     successfully; false if the key already exists.
        /// </returns>
        /// 
        /// <exception cref="ArgumentNullException">
        ///     if <paramref name="key"/> or <paramref name="value"/> is null reference (Nothing
        ///     in Visual Basic).
        /// </exception>
        /// <exception cref="T:System.OverflowException">The dictionary already contains the maximum number of elements
        ///     (<see cref="F:System.Int32.MaxValue">Int32.MaxValue</see>).
        /// </exception>
        ///
        public static bool TryAdd<TKey, TValue>(
            [NotNull] this ConcurrentDictionary<TKey, Lazy<TValue>> @this,
            [NotNull] TKey key,
            [NotNull] TValue value)
        {
            // The value already exists, so the wrapper only hands it back. It is stored whether or
            // not a factory would have been needed.
            return @this.TryAdd(key, new Lazy<TValue>(() => value));
        }

        /// <summary>
        ///     Adds a key/value pair to the <see cref="T:System.Collections.Concurrent.ConcurrentDictionary{Key,Value}">ConcurrentDictionary&lt;Key,Value&gt;</see>
        ///     if the key does not already exist.
        /// </summary>
        /// 
        /// <typeparam name="TKey"> Key type </typeparam>
        /// <typeparam name="TValue"> Value type </typeparam>
        /// 
        /// <param name="this"> The concurrent dictionary to create the value in (this). </param>
        /// <param name="key">The key of the element to add.</param>
        /// <param name="valueFactory"> The function which is used to get the value if it does not already exist </param>
        /// 
        /// <returns>
        ///     true if the key/value pair was added to the
        ///     <see cref="ConcurrentDictionary{Key,Value}">ConcurrentDictionary&lt;Key,Value&gt;</see> successfully;
        ///     false if the key already exists.
        /// </returns>
        /// 
        /// <exception cref="ArgumentNullException">
        ///     if <paramref name="key"/> or <paramref name="valueFactory"/> is null reference
        /// </exception>
        /// 
        /// <exception cref="T:System.OverflowException">The dictionary already contains the maximum number of elements
        ///     (<see cref="F:System.Int32.MaxValue">Int32.MaxValue</see>).
        /// </exception>
        public static bool TryAdd<TKey, TValue>(
            [NotNull] this ConcurrentDictionary<TKey, Lazy<TValue>> @this,
            [NotNull] TKey key,
            [NotNull] Func<TKey, TValue> valueFactory)
        {
            // valueFactory is not called here. It runs on the first read of the entry, which may
            // happen on another thread. If the key already exists, the factory is never called.
            return @this.TryAdd(key, new Lazy<TValue>(() => valueFactory(key), LazyThreadSafetyMode.ExecutionAndPublication));
        }

        /// <summary>
        ///     Tries to get the value associated with the specified key.
        /// </summary>
        /// 
        /// <typeparam name="TKey"> Key type </typeparam>
        /// <typeparam name="TValue"> Value type </typeparam>
        /// 
        /// <param name="this"> The concurrent dictionary to create the value in (this). </param>
        /// <param name="key"> The key of the value to get. </param>
        /// 
        /// <param name="value">
        ///     When this method returns, contains the object from
        ///     the <see cref="ConcurrentDictionary{Key,Value}">the
        ///     ConcurrentDictionary</see> with the speicifed key or the default value of
        ///     the type if the operation failed.
        /// </param>
        /// 
        /// <returns> True if key was found in the <see cref="ConcurrentDictionary{Key,Value}">ConcurrentDictionary</see></returns>
        /// 
        /// <exception cref="ArgumentNullException">
        ///     if <paramref name="key"/> is null reference
        /// </exception>
        public static bool TryGetValue<TKey, TValue>(
            [NotNull] this ConcurrentDictionary<TKey, Lazy<TValue>> @this,
            [NotNull] TKey key,
            [CanBeNull] out TValue value)
        {
            // The out parameter must be assigned on every path. On a miss it stays at the default.
            value = default(TValue);
            Lazy<TValue> result;
            var returnValue = @this.TryGetValue(key, out result);
            // Reading Value forces creation, so a lookup can run the factory on the calling thread
            // and propagate its exception.
            if (returnValue) value = result.Value;
            return returnValue;
        }

        /// <summary>
        ///     Attempts to remove the specified key from this dictionary and return its value
        /// </summary>
        /// 
        /// <typeparam name="TKey"> Key type </typeparam>
        /// <typeparam name="TValue"> Value type </typeparam>
        /// 
        /// <param name="this"> The concurrent dictionary to create the value in (this). </param>
        /// <param name="key"> Key to remove </param>
        /// <param name="value"> If the key is found this will get the removed value </param>
        /// 
        /// <return> True if key was found and removed from this dictionary </return>
        public static bool TryRemove<TKey, TValue>(
            [NotNull] this ConcurrentDictionary<TKey, Lazy<TValue>> @this,
            [NotNull] TKey key,
            [CanBeNull] out TValue value)
        {
            // A value that was never created is built now, even though it has just been removed.
            // Its exception then surfaces here after the removal has already happened.
            value = default(TValue);
            Lazy<TValue> removedValue;
            if (@this.TryRemove(key, out removedValue))
            {
                value = removedValue.Value;
                return true;
            }

            return false;
        }

        /// <summary>
        ///     Compares two values for equality for an existing entry and if equal replaces the old value by
        ///     the updated value where the new value is computed by the provided update function
        /// </summary>
        /// 
        /// <typeparam name="TKey"> Key type </typeparam>
        /// <typeparam name="TValue"> Value type </typeparam>
        /// 
        /// <param name="this"> The concurrent dictionary to create the value in (this) </param>
        /// <param name="key"> Key to find </param>
        /// <param name="updateValueFactory"> The function that is responsible to compute the updated value </param>
        /// 
        /// <return> True if the key is present and has been updated </return>
        /// 
        /// <exception cref="ArgumentNullException">
        ///     if <paramref name="key"/> or <paramref name="updateValueFactory"/> is null reference
        /// </exception>
        public static bool TryUpdate<TKey, TValue>(
            [NotNull] this ConcurrentDictionary<TKey, Lazy<TValue>> @this,
            [NotNull] TKey key,
            [NotNull] Func<TKey, TValue, TValue> updateValueFactory)
        {
            // This is an optimistic update. The replace succeeds only if the entry is still the
            // same Lazy instance that was fetched. If another thread changed it in between, the
            // result is false.
            Lazy<TValue> existingValue;
            if (!@this.TryGetValue(key, out existingValue)) return false;
            // true only means the wrapper was swapped in. updateValueFactory runs later, on the
            // first read of the new entry.
            return @this.TryUpdate(
                key,
                new Lazy<TValue>(() => updateValueFactory(key, existingValue.Value), LazyThreadSafetyMode.ExecutionAndPublication),
                existingValue);
        }
    }
}
