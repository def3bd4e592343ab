using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.Collections
{
    public static class ArrayExtensions
    {
        /// <summary>
        /// Moves every element one place to the left; the first is dropped and
        /// the last keeps its value.
        /// </summary>
        public static void ShiftLeft<T>(this T[] rg)
        {
            // Arrays of zero or one element are left as they are.
            for (int i = 1; i < rg.Length; i++)
                rg[i - 1] = rg[i];
        }

        public static U[] Map<T, U>(this T[] rg, Func<T, U> f)
        {
            U[] result = new U[rg.Length];
            // f is called once per element, in index order.
            for (int i = 0; i < rg.Length; i++)
                result[i] = f(rg[i]);
            return result;
        }

        /// <summary>The rows of a two-column array as pairs (column 0, column 1).</summary>
        public static IEnumerable<Pair<T, T>> PairsFrom2DArray<T>(this T[,] rg)
        {
            // Lazy. Only columns 0 and 1 are read, so the array needs at least two columns.
            for (int i = 0; i < rg.GetLength(0); i++)
                yield return new Pair<T, T>(rg[i, 0], rg[i, 1]);
        }

        public static string Join<T>(this IEnumerable<T> e, string sSeparator)
        {
            // Null items become empty strings.
            return string.Join(sSeparator, e.Select(t => Convert.ToString(t)));
        }
    }
}
