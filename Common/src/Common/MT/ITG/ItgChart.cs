using System;

namespace Common.MT.ITG
{
    /// <summary>
    /// A chart over the span pairs of a sentence pair: a source span [i, k) (0 &lt;= i &lt;= k &lt;= SourceLen),
    /// a target span [l, n) (0 &lt;= l &lt;= n &lt;= TargetLen), and a few values for each pair
    /// (e.g. emission, inside and outside scores).
    /// </summary>
    public class ItgChart<T>
    {
        private readonly int m_iSourceLen;
        private readonly int m_iTargetLen;
        private readonly int m_cValues;
        private readonly int m_cTargetSpans;
        private readonly T[] m_rgt;

        /// <param name="cValues">the number of values kept for each pair of spans</param>
        /// <param name="tInit">the value every cell starts with</param>
        public ItgChart(int iSourceLen, int iTargetLen, int cValues, T tInit)
        {
            m_iSourceLen = iSourceLen;
            m_iTargetLen = iTargetLen;
            m_cValues = cValues;
            // Count of spans [l, n) with 0 <= l <= n <= TargetLen, empty ones included; e.g.
            // TargetLen 2 gives 3*4/2 = 6 spans. Source spans are counted the same way.
            m_cTargetSpans = (iTargetLen + 1) * (iTargetLen + 2) / 2;
            m_rgt = new T[(iSourceLen + 1) * (iSourceLen + 2) / 2 * m_cTargetSpans * cValues];
            for (int i = 0; i < m_rgt.Length; i++)
                m_rgt[i] = tInit;
        }

        public int SourceLen
        {
            get { return m_iSourceLen; }
        }

        public int TargetLen
        {
            get { return m_iTargetLen; }
        }

        /// <summary>Value v of source span [i, k) and target span [l, n).</summary>
        public T this[int i, int k, int l, int n, int v]
        {
            get { return m_rgt[Index(i, k, l, n, v)]; }
            set { m_rgt[Index(i, k, l, n, v)] = value; }
        }

        private int Index(int i, int k, int l, int n, int v)
        {
            if (i < 0 || i > k || k > m_iSourceLen || l < 0 || l > n || n > m_iTargetLen || v < 0 || v >= m_cValues)
                throw new IndexOutOfRangeException(String.Format("No cell [{0},{1}) [{2},{3}) {4} in a chart of {5} x {6}",
                    i, k, l, n, v, m_iSourceLen, m_iTargetLen));
            // spans ending at k come after those ending before k
            int iSource = k * (k + 1) / 2 + i;
            // Target spans are packed like source spans; for TargetLen 2 the order is [0,0)=0,
            // [0,1)=1, [1,1)=2, [0,2)=3, [1,2)=4, [2,2)=5.
            int iTarget = n * (n + 1) / 2 + l;
            // v varies fastest, then the target span, then the source span.
            return (iSource * m_cTargetSpans + iTarget) * m_cValues + v;
        }
    }
}
