using System;
using System.Collections.Generic;

namespace Common.Collections
{
    /// <summary>
    /// collects a incrementally added data collection, with the property that
    /// the resulting collection is a random sample containing exactly C.
    /// N elements, with each one distinct.  (If we receive less than C elements
    /// in all, of course we return less than C results.)
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class SamplingCollection<T>
    {
        /// <summary>
        /// Reservoir sampling: the first m_iCount items fill the list, and each later item replaces
        /// a random slot with probability m_iCount divided by items seen so far.
        /// </summary>
        protected int m_iCount;        // desired # elements at the end
        protected int m_iSeen;         // # elements collected thus far
        protected List<T> m_lt;        // list of collected elements
        protected Random m_random;     // random number generator

        public SamplingCollection(int iCount)
        {
            m_iCount = iCount;
            m_iSeen = 0;
            m_lt = new List<T>();
            // Fixed seed, so the same input sequence always yields the same sample.
            m_random = new Random(1);
        }

        public SamplingCollection(int iCount, int iSeed)
        {
            m_iCount = iCount;
            m_iSeen = 0;
            m_lt = new List<T>();
            m_random = new Random(iSeed);
        }

        public T AddToSample(T t)
        {
            if (m_iSeen < m_iCount)
            {
                m_lt.Add(t);
                m_iSeen++;
                // While the list is still filling nothing is evicted, so default(T) comes back.
                return default(T);
            }

            // i is uniform over 0..m_iSeen-1 after the increment; with m_iCount 10 and the 20th
            // item, 10 of 20 values keep it.
            int i = m_random.Next(++m_iSeen);

            if (i < m_iCount)
            {
                T tRet = m_lt[i];
                m_lt[i] = t;
                return tRet;
            }

            // The new item lost the draw and is handed back unsampled.
            return t;
        }

        public ICollection<T> SampledSet { get { return m_lt; } }
    }
}
