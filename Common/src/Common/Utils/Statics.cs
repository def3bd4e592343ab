using System.Collections.Generic;
using Common.Collections;

namespace Common.Utils
{
    /// <summary>
    /// Small helpers used all over.
    /// </summary>
    public static class Statics
    {
        /// <summary>
        /// Delegate form of Func&lt;T, U&gt;.
        /// </summary>
        public delegate U MapFunc<T, U>(T t);

        public static void Swap<T>(ref T t1, ref T t2)
        {
            T t = t1;
            t1 = t2;
            t2 = t;
        }

        /// <summary>
        /// Lazy: f runs for each element only as the result is enumerated, and again on every
        /// enumeration.
        /// </summary>
        public static IEnumerable<U> Map<T, U>(IEnumerable<T> e, MapFunc<T, U> f)
        {
            foreach (T t in e)
                yield return f(t);
        }

        /// <summary>Adds f to location atomically.</summary>
        public static void ThreadSafeAdd(ref float location, float f)
        {
            float fOld, fNew;
            // Retries when another thread changed location between the read and the exchange, so
            // no addition is lost.
            do
            {
                fOld = location;
                fNew = fOld + f;
            }
            while (!System.Threading.Interlocked.CompareExchange(ref location, fNew, fOld).Equals(fOld));
        }

        /// <summary>i with all but its cBits highest bits (from its highest set bit down) cleared.</summary>
        public static int TopBits(int i, int cBits)
        {
            int cSignificant = 0;
            // Counts bit positions up to the highest set bit; a negative i counts all 32.
            for (uint u = (uint)i; u != 0; u >>= 1)
                cSignificant++;
            // e.g. i = 45 (101101) and cBits 3: 6 significant bits, shift 3, result 40 (101000).
            // When cBits is at least the bit count, i comes back unchanged.
            int iShift = System.Math.Max(0, cSignificant - cBits);
            return (int)(((uint)i >> iShift) << iShift);
        }

        /// <summary>Moves every element one place to the left (the last keeps its value).</summary>
        public static void ShiftLeft<T>(T[] rg)
        {
            ArrayExtensions.ShiftLeft(rg);
        }

        public static string Join(this IEnumerable<string> e, string sSeparator)
        {
            return ArrayExtensions.Join(e, sSeparator);
        }
    }
}
