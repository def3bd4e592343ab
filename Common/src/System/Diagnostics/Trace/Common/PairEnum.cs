/*
 * Zips two sequences into pairs, one element from each at matching positions. A length mismatch
 * throws.
 */
using System;
using System.Collections.Generic;

namespace Common.Utils
{
    public class PairEnum<T, U>
    {
        public static IEnumerable<Collections.Pair<T, U>> E(IEnumerable<T> et, IEnumerable<U> eu)
        {
            IEnumerator<T> itt = et.GetEnumerator();
            IEnumerator<U> itu = eu.GetEnumerator();
            while (itt.MoveNext())
            {
                if (!itu.MoveNext())
                {
                    // The exception is raised lazily, after all earlier pairs have already been
                    // yielded to the consumer.
                    throw new Exception("Mismatched number of elements!");
                }
                yield return new Collections.Pair<T, U>(itt.Current, itu.Current);
            }
            // Checks for leftover elements in the second sequence once the first has ended. For
            // example, [1] with [a,b] yields (1,a) and then throws.
            if (itu.MoveNext())
            {
                throw new Exception("Mismatched number of elements!");
            }
        }
    }
    /// <summary>
    /// Lets callers write PairEnum.E(a, b) and have T and U inferred from the arguments.
    /// </summary>
    public class PairEnum
    {
        public static IEnumerable<Collections.Pair<T, U>> E<T, U>(IEnumerable<T> et, IEnumerable<U> eu)
        {
            return PairEnum<T, U>.E(et, eu);
        }
    }
}
