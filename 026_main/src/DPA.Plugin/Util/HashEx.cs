/*
 * Small hash-combining helpers. AddHash folds a value into a running hash by multiplying it by 37
 * and XOR-ing in the next value. The array helpers fold each element into a seed of 17.
 */
using System;
using JetBrains.Annotations;

namespace DPA.Plugin.Util
{
    public static class HashEx
    {
        public static int AddHash(this int value, int value2)
        {
            // Overflow wraps in the default unchecked context. For example, 17.AddHash(5) is 629 ^
            // 5 = 624.
            return (value * 37) ^ value2;
        }

        public static long AddHash(this int value, long value2)
        {
            // The product is computed in int and may wrap before it is widened to long for the
            // XOR.
            return (value * 37) ^ value2;
        }

        public static long AddHash(this long value, long value2)
        {
            return (value * 37L) ^ value2;
        }

        public static int ComputeStringHash([CanBeNull] this string @string)
        {
            if (@string == null)
                return 0;
            // This is 32-bit FNV-1a over the UTF-16 chars, and null gives 0.
            uint num = 2166136261;
            foreach (char ch in @string)
                num = ((uint) ch ^ num) * 16777619U;
            return (int) num;
        }

        public static int GetArrayHash([CanBeNull] this byte[] array)
        {
            // Null gives 0 while an empty array gives 17, so the two hash differently.
            if (array == null)
                return 0;
            var result = 17;
            foreach (var elem in array)
                result = result.AddHash(elem);
            return result;
        }

        public static int GetArrayHash<T>([CanBeNull] this T[] array, Func<T, int> getElementHash)
        {
            if (array == null)
                return 0;
            var result = 17;
            foreach (var elem in array)
                result = result.AddHash(getElementHash(elem));
            return result;
        }

        public static int GetArrayHash<T>([CanBeNull] this T[] array)
        {
            if (array == null)
                return 0;
            var result = 17;
            // Each element's GetHashCode is called, so a null reference element throws.
            foreach (var elem in array)
                result = result.AddHash(elem.GetHashCode());
            return result;
        }
    }
}
