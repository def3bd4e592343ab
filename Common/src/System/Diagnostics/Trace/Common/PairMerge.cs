/*
 * Walks both inputs in step. Elements that compare equal come out as a pair, and an element with
 * no match comes out beside default(T).
 */
using System;
using System.Collections.Generic;

namespace Common.Utils
{
    // merges ordered sequences with pairing and ordering based on comparison function.

    public class PairMerge<T>
    {
        public static IEnumerable<Collections.Pair<T,T>> Merge(IEnumerable<T> e1, IEnumerable<T> e2, Comparison<T> cmp)
        {
            IEnumerator<T> it1 = e1.GetEnumerator();
            IEnumerator<T> it2 = e2.GetEnumerator();
            bool fEndOfList1 = !it1.MoveNext(); // move to first elem; end signals empty
            bool fEndOfList2 = !it2.MoveNext(); 
            int r;
            while (! fEndOfList1 && ! fEndOfList2)
            {
                // cmp decides both order and matching. For e1=[1,3] and e2=[2,3] the output is
                // (1,default), (default,2), (3,3). With int elements, default is 0, so an
                // unmatched side cannot be told apart from a real 0.
                r = cmp(it1.Current, it2.Current);
                if (r == 0)
                {
                    yield return new Collections.Pair<T, T>(it1.Current, it2.Current);
                    fEndOfList1 = !it1.MoveNext();
                    fEndOfList2 = !it2.MoveNext();
                    continue;
                }
                if (r < 0)
                {
                    // A smaller left element has no partner in e2, because e2 is already past it.
                    yield return new Collections.Pair<T, T>(it1.Current, default(T));
                    fEndOfList1 = !it1.MoveNext();
                    continue;
                }
                yield return new Collections.Pair<T, T>(default(T), it2.Current);
                fEndOfList2 = !it2.MoveNext();
            }
            // Once one input ends, the remaining elements of the other come out unmatched, so all
            // elements of both inputs appear exactly once.
            while(!fEndOfList1)
            {
                yield return new Collections.Pair<T, T>(it1.Current, default(T));
                fEndOfList1 = !it1.MoveNext();
            }
            while (!fEndOfList2)
            {
                yield return new Collections.Pair<T, T>(default(T), it2.Current);
                fEndOfList2 = !it2.MoveNext();
            }
        }
    }
}
