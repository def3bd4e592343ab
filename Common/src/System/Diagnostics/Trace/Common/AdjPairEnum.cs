/*
 * Pairs each element of a sequence with the one before it, treating the sequence as a closed loop
 * that starts and ends at a given seed element.
 */
using System.Collections.Generic;

namespace Common.Utils
{
    public class AdjPairEnum<T>
    {
        public static IEnumerable<Collections.Pair<T, T>> E(IEnumerable<T> e, T tFirst)
        {
            T tStart = tFirst; 
            T tEnd;
            using (IEnumerator<T> it = e.GetEnumerator())
            {
                while (it.MoveNext())
                {
                    tEnd = it.Current;
                    yield return new Collections.Pair<T, T>(tStart, tEnd);
                    tStart = tEnd;
                }
            }
            // last one
            yield return new Collections.Pair<T, T>(tStart, tFirst);
        }
    }
}
