using System;

namespace Common.Collections
{
    /// <summary>
    /// The cells of a chart over n positions, indexed by start and span length
    /// (0 &lt;= start, 1 &lt;= length, start + length &lt;= n). Cells start out as default(T).
    /// </summary>
    public class TriangularArray<T>
    {
        private readonly int m_n;
        private readonly T[] m_cells;

        public TriangularArray(int n)
        {
            m_n = n;
            // There are n cells of length 1, n - 1 of length 2, and so on down to 1 of length n.
            m_cells = new T[n * (n + 1) / 2];
        }

        public int MaxLen
        {
            get { return m_n; }
        }

        public T this[int start, int length]
        {
            get { return m_cells[Index(start, length)]; }
            set { m_cells[Index(start, length)] = value; }
        }

        private int Index(int start, int length)
        {
            if (start < 0 || length < 1 || start + length > m_n)
                throw new IndexOutOfRangeException(String.Format("No cell ({0}, {1}) in a chart of {2}", start, length, m_n));
            // cells of length l come after those of all shorter lengths
            int l = length - 1;
            // l * n - l(l - 1) / 2 cells come before length l + 1. With n = 4, lengths 1, 2, 3 and
            // 4 start at 0, 4, 7 and 9.
            return l * m_n - l * (l - 1) / 2 + start;
        }
    }
}
