/*
 * Keeps running totals of the values added, so that count, min, max, mean and standard deviation
 * come out without storing the values. Before any item, Min is +infinity, Max is -infinity, and
 * Mean and Stdev are 0.
 */
using System;

namespace Common.Numeric
{
    /// <summary>
    /// Running statistics of one variable: count, min, max, mean and standard deviation.
    /// </summary>
    public class OneVarStats
    {
        private long m_lCount;
        private double m_dSum;
        private double m_dSumSquares;
        private double m_dMin = double.PositiveInfinity;
        private double m_dMax = double.NegativeInfinity;

        public void AddItem(double d)
        {
            m_lCount++;
            m_dSum += d;
            m_dSumSquares += d * d;
            if (d < m_dMin)
                m_dMin = d;
            if (d > m_dMax)
                m_dMax = d;
        }

        public int Count
        {
            // LongCount gives the count without the cast to int.
            get { return (int)m_lCount; }
        }

        public long LongCount
        {
            get { return m_lCount; }
        }

        public void Clear()
        {
            m_lCount = 0;
            m_dSum = m_dSumSquares = 0;
            m_dMin = double.PositiveInfinity;
            m_dMax = double.NegativeInfinity;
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
            get { return m_lCount == 0 ? 0 : m_dSum / m_lCount; }
        }

        public double Stdev
        {
            get
            {
                if (m_lCount == 0)
                    return 0;
                double mean = Mean;
                // This is the population variance, E[d²] − mean². For the items 1 and 3: sum 4,
                // squares 10, mean 2, variance 10/2 − 4 = 1.
                double variance = m_dSumSquares / m_lCount - mean * mean;
                // Rounding can leave the variance slightly below zero when all values are nearly
                // equal, so it is clamped to 0 before the square root.
                return variance > 0 ? Math.Sqrt(variance) : 0;
            }
        }
    }
}
