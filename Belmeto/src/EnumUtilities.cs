/*
 * Enum helpers that list every value of an enum type as a typed sequence, and that step to the
 * next declared value, wrapping from the last back to the first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Belmeto
{
    public static class EnumUtilities
    {
        public static IEnumerable<T> GetValues<T>()
        {
            return Enum.GetValues(typeof(T)).Cast<T>();
        }

        public static T Next<T>(this T src) where T : struct, IConvertible
        {
            if (!typeof(T).IsEnum) throw new ArgumentException(String.Format("Argumnent {0} is not an Enum", typeof(T).FullName));

            var values = (T[])Enum.GetValues(src.GetType());
            var next = Array.IndexOf(values, src) + 1;
            // For an enum A, B, C, calling Next on C gives index 3, which equals Length, so it
            // wraps to A. A value not in the array gives IndexOf -1, which also yields the first
            // value.
            return (values.Length == next) ? values[0] : values[next];
        }
    }
}
