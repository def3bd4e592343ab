using System;
using System.Collections.Generic;

namespace Common.Collections
{
    /// <summary>
    /// Keeps the best (greatest, by the comparer or by IComparable) items enqueued, at most the given
    /// number: when it is full, the worst item is dropped.
    /// </summary>
    public class FixedSizePrioQueue<T> : IEnumerable<T>
    {
        private readonly int m_iSize;
        private readonly IComparer<T> m_comparer;
        // sorted ascending: the worst item first, the best last
        private readonly List<T> m_items = new List<T>();

        public FixedSizePrioQueue(int iSize)
            : this(iSize, Comparer<T>.Default)
        {
        }

        public FixedSizePrioQueue(int iSize, IComparer<T> comparer)
        {
            m_iSize = iSize;
            // A null comparer falls back to the default order of T.
            m_comparer = comparer ?? Comparer<T>.Default;
        }

        public int Count
        {
            get { return m_items.Count; }
        }

        public bool IsEmpty
        {
            get { return m_items.Count == 0; }
        }

        public void Enqueue(T item)
        {
            // A size of 0 or less keeps nothing.
            if (m_iSize <= 0)
                return;
            if (m_items.Count == m_iSize)
            {
                // An item no better than the worst is dropped, so a tie with the worst keeps the
                // item already held.
                if (m_comparer.Compare(item, m_items[0]) <= 0)
                    return;
                // Removing at the front and Insert both shift the list, so each Enqueue costs time
                // linear in the size.
                m_items.RemoveAt(0);
            }
            // before the equal items, so that equal items leave in the order they came
            int lo = 0, hi = m_items.Count;
            // Lower bound: the first item not less than item.
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (m_comparer.Compare(m_items[mid], item) < 0)
                    lo = mid + 1;
                else
                    hi = mid;
            }
            m_items.Insert(lo, item);
        }

        public T PopBest()
        {
            if (m_items.Count == 0)
                throw new InvalidOperationException("The queue is empty");
            // The best item is at the end of the list.
            T best = m_items[m_items.Count - 1];
            m_items.RemoveAt(m_items.Count - 1);
            return best;
        }

        public T PeekAtBest()
        {
            if (m_items.Count == 0)
                throw new InvalidOperationException("The queue is empty");
            return m_items[m_items.Count - 1];
        }

        public T PeekAtWorst()
        {
            if (m_items.Count == 0)
                throw new InvalidOperationException("The queue is empty");
            return m_items[0];
        }

        public void Clear()
        {
            m_items.Clear();
        }

        /// <summary>The items, the best first.</summary>
        public IEnumerator<T> GetEnumerator()
        {
            // The list is walked backwards, so the best comes first and equal items come in
            // arrival order.
            for (int i = m_items.Count - 1; i >= 0; i--)
                yield return m_items[i];
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
