/*
 * Maps integer indices in [0, iMax) to values: m_rgiFwd sends an index to a dense slot, m_rgiBack
 * sends that slot back to the index, and m_rgt holds the slot's value. Only slots below m_iCount
 * are in use, so Clear empties the array in constant time without touching the arrays.
 */
namespace Common.Collections
{
    /// <summary>
    /// very time & space efficient representation of a sparse
    /// array of T, indexed by a positive integer
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class SparseArray<T>
    {
        public int[] m_rgiFwd;
        public int[] m_rgiBack;
        private int m_iCount;
        public T[] m_rgt;
        public T Default = default(T);

        public SparseArray(int iMax)
        {
            m_rgiFwd = new int[iMax];
            m_rgiBack = new int[iMax];
            m_rgt = new T[iMax];
            m_iCount = 0;
        }

        public void Clear()
        {
            m_iCount = 0;
        }

        public int Count
        {
            get { return m_iCount; }
        }

        public T this[int i]
        {
            get
            {
                int iFwd = m_rgiFwd[i];

                // A slot belongs to this index only if it is below the count and points back here;
                // otherwise a new slot is taken, so even a read adds an entry holding Default and
                // raises Count.
                if (iFwd >= m_iCount || m_rgiBack[iFwd] != i)
                {
                    m_rgiFwd[i] = iFwd = m_iCount++;
                    m_rgiBack[iFwd] = i;
                    m_rgt[iFwd] = Default;
                }

                return m_rgt[iFwd];
            }
            set
            {
                int iFwd = m_rgiFwd[i];

                if (iFwd >= m_iCount || m_rgiBack[iFwd] != i)
                {
                    m_rgiFwd[i] = iFwd = m_iCount++;
                    m_rgiBack[iFwd] = i;
                }

                m_rgt[iFwd] = value;
            }
        }
    }
}
