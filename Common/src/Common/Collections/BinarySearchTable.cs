using System;
using System.Collections.Generic;

namespace Common.Collections
{
    /// <summary>
    /// Values under a pair of int keys, kept sorted by the keys so that all the entries of a first key
    /// stand together and are found by binary search.
    /// </summary>
    public class BinarySearchTable<T>
    {
        private readonly int[] m_rgiFirst;
        private readonly Pair<int, T>[] m_rgItems;

        public BinarySearchTable(IEnumerable<Triple<int, int, T>> items)
        {
            List<Triple<int, int, T>> sorted = new List<Triple<int, int, T>>(items);
            // Sorting by both keys makes each first key's entries contiguous, with their second
            // keys ascending; both searches rely on this. With duplicate key pairs, which one
            // TryGetValue finds is not fixed, as List.Sort is not stable.
            sorted.Sort((x, y) => x.First != y.First ? x.First.CompareTo(y.First) : x.Second.CompareTo(y.Second));
            m_rgiFirst = new int[sorted.Count];
            m_rgItems = new Pair<int, T>[sorted.Count];
            for (int i = 0; i < sorted.Count; i++)
            {
                m_rgiFirst[i] = sorted[i].First;
                m_rgItems[i] = new Pair<int, T>(sorted[i].Second, sorted[i].Third);
            }
        }

        public int Count
        {
            get { return m_rgItems.Length; }
        }

        /// <summary>The second key and the value of entry i.</summary>
        public Pair<int, T> GetItem(int i)
        {
            return m_rgItems[i];
        }

        /// <summary>The entries whose first key is iFirst: from First up to, not including, Second.</summary>
        public Pair<int, int> MatchedRange(int iFirst)
        {
            // iFirst + 1 is taken as long so that int.MaxValue does not wrap to int.MinValue. A
            // first key with no entries gives an empty range.
            return new Pair<int, int>(LowerBound(iFirst), LowerBound(iFirst + 1L));
        }

        /// <summary>The value under (iFirst, iSecond), if there is one.</summary>
        public bool TryGetValue(int iFirst, int iSecond, out T value)
        {
            Pair<int, int> range = MatchedRange(iFirst);
            int lo = range.First, hi = range.Second;
            // Lower bound of iSecond, searched only within the entries of iFirst.
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (m_rgItems[mid].First < iSecond)
                    lo = mid + 1;
                else
                    hi = mid;
            }
            bool found = lo < range.Second && m_rgItems[lo].First == iSecond;
            value = found ? m_rgItems[lo].Second : default(T);
            return found;
        }

        /// <summary>
        /// The first index whose first key is not less than key, or Count when all are less.
        /// </summary>
        private int LowerBound(long key)
        {
            int lo = 0, hi = m_rgiFirst.Length;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (m_rgiFirst[mid] < key)
                    lo = mid + 1;
                else
                    hi = mid;
            }
            return lo;
        }
    }
}
