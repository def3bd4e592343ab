/*
 * Keeps items in a list laid out as a binary max-heap: the children of slot i sit at 2i+1 and
 * 2i+2, and no item compares below its children, so slot 0 holds the greatest. Enqueue appends and
 * sifts the new item up; Dequeue moves the last item to the root and sifts it down.
 */
using System;
using System.Collections.Generic;

namespace Common.Collections
{
    /// <summary>
    /// A binary heap that dequeues the greatest item first (by the comparer, or by IComparable).
    /// </summary>
    public class PriorityQueue<T>
    {
        private readonly List<T> m_heap = new List<T>();
        private readonly IComparer<T> m_comparer;

        public PriorityQueue()
            : this(Comparer<T>.Default)
        {
        }

        public PriorityQueue(IComparer<T> comparer)
        {
            m_comparer = comparer;
        }

        public int Count
        {
            get { return m_heap.Count; }
        }

        public void Enqueue(T item)
        {
            m_heap.Add(item);
            int i = m_heap.Count - 1;
            while (i > 0)
            {
                int parent = (i - 1) / 2;
                // Stops on equal as well as smaller, so ties never swap. Example: with 5 at the
                // root, enqueuing 9 puts it at slot 1; 9 beats 5, so they swap.
                if (m_comparer.Compare(m_heap[i], m_heap[parent]) <= 0)
                    break;
                Swap(i, parent);
                i = parent;
            }
        }

        /// <summary>The greatest item, left in the queue.</summary>
        public T Top
        {
            get { return Peek(); }
        }

        public void Add(T item)
        {
            Enqueue(item);
        }

        public void Clear()
        {
            m_heap.Clear();
        }

        public T Peek()
        {
            if (m_heap.Count == 0)
                throw new InvalidOperationException("The queue is empty");
            return m_heap[0];
        }

        public T Dequeue()
        {
            // Peek throws on an empty heap before anything is removed.
            T top = Peek();
            int last = m_heap.Count - 1;
            // With one item, last is 0: the root is copied onto itself, removed, and the loop
            // below finds no children.
            m_heap[0] = m_heap[last];
            m_heap.RemoveAt(last);
            int i = 0;
            while (true)
            {
                // Picks the greater of the item and its two children; swapping with the greater
                // child keeps that child above its sibling.
                int l = 2 * i + 1, r = l + 1, best = i;
                if (l < m_heap.Count && m_comparer.Compare(m_heap[l], m_heap[best]) > 0)
                    best = l;
                if (r < m_heap.Count && m_comparer.Compare(m_heap[r], m_heap[best]) > 0)
                    best = r;
                if (best == i)
                    break;
                Swap(i, best);
                i = best;
            }
            return top;
        }

        public bool TryDequeue(out T item)
        {
            if (m_heap.Count == 0)
            {
                item = default(T);
                return false;
            }
            item = Dequeue();
            return true;
        }

        private void Swap(int i, int j)
        {
            T t = m_heap[i];
            m_heap[i] = m_heap[j];
            m_heap[j] = t;
        }
    }
}
