using System;

namespace Common.Numeric
{
    /// <summary>
    /// Running statistics of one variable: count, min, max, mean and standard deviation.
    /// </summary>
    public class OneVarStats
    {
        private int m_iCount;
        private double m_dSum;
        private double m_dSumSquares;
        private double m_dMin = double.PositiveInfinity;
        private double m_dMax = double.NegativeInfinity;

        public void AddItem(double d)
        {
            m_iCount++;
            m_dSum += d;
            m_dSumSquares += d * d;
            if (d < m_dMin)
                m_dMin = d;
            if (d > m_dMax)
                m_dMax = d;
        }

        public int Count
        {
            get { return m_iCount; }
        }

        public double Min
        {
            get { return m_dMin; }
        }

        public double Max
        {
            get { return m_dMax; }
        }

        public double Mean
        {
            get { return m_iCount == 0 ? 0 : m_dSum / m_iCount; }
        }

        public double Stdev
        {
            get
            {
                if (m_iCount == 0)
                    return 0;
                double mean = Mean;
                double variance = m_dSumSquares / m_iCount - mean * mean;
                return variance > 0 ? Math.Sqrt(variance) : 0;
            }
        }
    }
}
