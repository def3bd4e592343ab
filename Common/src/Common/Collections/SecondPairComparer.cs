using System;
using System.Collections.Generic;

namespace Common.Collections
{
    /// <summary>
    /// Orders pairs by their second value, ascending.
    /// </summary>
    public class SecondPairComparer<T, U> : IComparer<Pair<T, U>> where U : IComparable<U>
    {
        public int Compare(Pair<T, U> x, Pair<T, U> y)
        {
            // Ascending by Second only; pairs differing only in First compare equal.
            return x.Second.CompareTo(y.Second);
        }
    }
}
