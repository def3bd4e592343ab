using System;
using System.Collections.Generic;

namespace Common.Collections
{
    /// <summary>
    /// Orders pairs by their first value, ascending (or descending when fAscending is false).
    /// </summary>
    public class FirstPairComparer<T, U> : IComparer<Pair<T, U>> where T : IComparable<T>
    {
        private readonly int m_iSign;

        public FirstPairComparer(bool fAscending = true)
        {
            // The sign flips every comparison, so false gives descending order. The second value
            // plays no part.
            m_iSign = fAscending ? 1 : -1;
        }

        public int Compare(Pair<T, U> x, Pair<T, U> y)
        {
            return m_iSign * x.First.CompareTo(y.First);
        }
    }
}
