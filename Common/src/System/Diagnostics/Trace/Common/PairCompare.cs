/*
 * Orders pairs by First, then by Second, with each comparison reduced to -1, 0 or 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.Utils
{
    public class PairCompare<T, U> : IComparer<Collections.Pair<T, U>>
        where T : IComparable<T>
        where U : IComparable<U>
    {
        public int Compare(Collections.Pair<T, U> x, Collections.Pair<T, U> y)
        {
            // Math.Sign normalizes any magnitude from CompareTo, so callers see only -1, 0 or 1.
            // Second is consulted only when First ties.
            int tRes = Math.Sign(x.First.CompareTo(y.First));
            if (tRes != 0)
            {
                return tRes;
            }
            return Math.Sign(x.Second.CompareTo(y.Second));
        }
    }
}
