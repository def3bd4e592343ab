/*
 * Models the distance between an old and a new position as a distribution over jump differences
 * clamped to the range −w to w. The two end buckets absorb all longer jumps. Counts are collected
 * through AddToFractionalCount or BatchAddToFractionalCounts, possibly in clones that AddCounts
 * merges back. RecomputeProbs then normalizes the counts into probabilities and zeroes them.
 * JumpNumerator divided by JumpDenominator gives a probability restricted to the positions that
 * actually exist, splitting each end bucket evenly over the positions it covers. SaveBinary and
 * the SerializationBuffer constructor write and read the same layout.
 */
using System;
using Common.Collections;
using Common.Text;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Common.IO;

namespace Common.MT.WordAlignment
{
    public class SimpleDistortionModel
    {
        /// <summary>
        /// Both lists are indexed directly by jump difference, from −w to w inclusive.
        /// </summary>
        private int m_iMaxWidth;
        private OffsetList<float> m_lfProbs, m_lfCounts;
        private List<double> m_ldLogs = new List<double>();

        /// <summary>
        /// Starts uniform over the 2w+1 buckets. For example, w = 2 gives 5 buckets of 0.2 each.
        /// </summary>
        public SimpleDistortionModel(int iMaxWidth)
        {
            m_iMaxWidth = iMaxWidth;
            m_lfCounts = new OffsetList<float>(-m_iMaxWidth, m_iMaxWidth);
            m_lfProbs = new OffsetList<float>(-m_iMaxWidth, m_iMaxWidth);
            int total = (2 * m_iMaxWidth) + 1;

            for (int pos = -m_iMaxWidth; pos <= m_iMaxWidth; ++pos)
            {
                m_lfCounts[pos] = 0;
                m_lfProbs[pos] = ((float)1) / ((float)total);
            }
        }

        /// <summary>
        /// Reads the width and then 2w+1 probabilities in the order SaveBinary writes them. Counts
        /// start at zero.
        /// </summary>
        public SimpleDistortionModel(SerializationBuffer sb)
        {
            m_iMaxWidth = sb.ReadInt();
            m_lfCounts = new OffsetList<float>(-m_iMaxWidth, m_iMaxWidth);
            m_lfProbs = new OffsetList<float>(-m_iMaxWidth, m_iMaxWidth);
            for (int i = -m_iMaxWidth; i <= m_iMaxWidth; ++i)
            {
                m_lfCounts[i] = 0;
                m_lfProbs[i] = (float)sb.ReadDouble();
            }
        }

        protected SimpleDistortionModel()
        {
        }

        /// <summary>
        /// The clone gets fresh zeroed counts but shares the same probability list object. Counting
        /// in clones therefore reads the current probabilities, and a later RecomputeProbs on the
        /// original changes the probabilities the clones see.
        /// </summary>
        public SimpleDistortionModel Clone()
        {
            return new SimpleDistortionModel { m_iMaxWidth = this.m_iMaxWidth, m_lfCounts = new OffsetList<float>(-this.m_iMaxWidth, this.m_iMaxWidth), m_lfProbs = this.m_lfProbs };
        }

        /// <summary>
        /// Adds the other model's counts bucket by bucket. Both models need the same width.
        /// </summary>
        public void AddCounts(SimpleDistortionModel m)
        {
            for (int i = -m_iMaxWidth; i <= m_iMaxWidth; ++i)
            {
                m_lfCounts[i] += m.m_lfCounts[i];
            }
        }

        /// <summary>
        /// Returns the "numerator" of the jump probability function
        /// </summary>
        /// <param name="iOldPosition"></param>
        /// <param name="iNewPosition"></param>
        /// <param name="iMaxPosition"></param>
        /// <returns></returns>
        public double JumpNumerator(int iOldPosition, int iNewPosition, int iMaxPosition)
        {
            // An end bucket covers several positions, so its probability is split evenly among
            // them. With w = 2 and old position 5, bucket −2 covers differences −5 through −2, and
            // iNum = −2 + 5 + 1 = 4. With iMaxPosition 10, bucket 2 covers differences 2 through
            // 4, and iNum = (10 − 1 − 5) − 2 + 1 = 3.
            int iBucket = JumpBucket(iOldPosition, iNewPosition);
            double fResult = m_lfProbs[iBucket];

            if (iBucket == -m_iMaxWidth)
            {
                // hack these numerators to handle the boundary cases correctly
                // before, we used the countsum for these denominators, which isn't robust
                int iNum = (-m_iMaxWidth) - (-iOldPosition) + 1;
                fResult /= iNum;
            }
            else if (iBucket == m_iMaxWidth)
            {
                int iNum = (iMaxPosition - 1 - iOldPosition) - m_iMaxWidth + 1;
                fResult /= iNum;
            }

            return fResult;
        }

        /// <summary>
        /// gives the "denominator" of probability function above
        /// </summary>
        /// <param name="iOldPosition"></param>
        /// <param name="iMaxPosition"></param>
        /// <returns></returns>
        public double JumpDenominator(int iOldPosition, int iMaxPosition)
        {
            // Sums the bucket probabilities for the differences reachable from the old position
            // within positions 0 through iMaxPosition − 1. Each end bucket is counted once, which
            // matches the split numerators summing to that bucket's probability. With w = 2, old
            // position 5 and iMaxPosition 10, all five buckets are summed.
            double fResult = 0;
            int max = Math.Min(m_iMaxWidth, (iMaxPosition - 1 - iOldPosition));
            int min = Math.Max(-m_iMaxWidth, -iOldPosition);
            for (int iDiff = min; iDiff <= max; ++iDiff)
            {
                fResult += m_lfProbs[iDiff];
            }
            return fResult;
        }

        /// <summary>
        /// Checks that the conditional probabilities over positions 0 through iMaxPosition − 1 sum
        /// to 1 within 0.01, and throws otherwise.
        /// </summary>
        public void CheckProbs(int iOldPosition, int iMaxPosition)
        {
            double dSum = 0;
            for (int i = 0; i < iMaxPosition; ++i)
            {
                dSum += JumpNumerator(iOldPosition, i, iMaxPosition) / JumpDenominator(iOldPosition, iMaxPosition);
            }
            if (Math.Abs(dSum - 1) > .01)
            {
                throw new Exception("probs don't add up... = " + dSum.ToString());
            }
        }

        public void AddToFractionalCount(int iOldPosition, int iNewPosition, float dFrac)
        {
            int iBucket = JumpBucket(iOldPosition, iNewPosition);
            m_lfCounts[iBucket] += dFrac;
        }

        /// <summary>
        /// rgf[k] is added to the bucket for difference iTgt − k, for k from 0 to iTgtC − 1,
        /// clamped to the end buckets. For example, with iTgt = 3, iTgtC = 5 and w = 2, rgf[4],
        /// rgf[3] and rgf[2] go to −1, 0 and 1, and rgf[1] + rgf[0] go to bucket 2.
        /// </summary>
        public void BatchAddToFractionalCounts(float[] rgf, int iTgt, int iTgtC)
        {
            int iStart = iTgt - (iTgtC - 1);
            int iEnd = iTgt;
            int iF = iTgtC - 1;

            int i_start = iStart;
            // The low end sum includes the difference exactly equal to −w, so the middle loop
            // starts one above it.
            if (iStart <= -m_iMaxWidth)
            {
                float dCount = 0;
                for (int f = iStart; f <= -m_iMaxWidth; ++f)
                {
                    dCount += rgf[iF--];
                }
                m_lfCounts[-m_iMaxWidth] += dCount;
                i_start = -m_iMaxWidth + 1;
            }

            for (int f = i_start; f <= Math.Min(m_iMaxWidth - 1, iEnd); ++f)
            {
                m_lfCounts[f] += rgf[iF--];
            }

            if (iEnd >= m_iMaxWidth)
            {
                float dCount = 0;
                for (int f = m_iMaxWidth; f <= iEnd; ++f)
                {
                    dCount += rgf[iF--];
                }
                m_lfCounts[m_iMaxWidth] += dCount;
            }
        }

        public void RecomputeProbs()
        {
            // If all counts are zero, an exception is thrown. Counts are reset after normalizing
            // so that the next round accumulates from zero.
            float denom = 0;
            for (int i = -m_iMaxWidth; i <= m_iMaxWidth; ++i)
                denom += m_lfCounts[i];

            if (denom == 0)
                throw new Exception("Bad sum!");

            for (int i = -m_iMaxWidth; i <= m_iMaxWidth; ++i)
            {
                m_lfProbs[i] = m_lfCounts[i] / denom;
                m_lfCounts[i] = 0;
            }
        }
        
        public void Write(string s)
        {
            using (StreamWriter sw = new StreamWriter(s))
            {
                Write(sw);
            }
        }

        public void Write(TextWriter tw)
        {
            // Writes one line per jump difference, from the lowest to the highest.
            for (int idx = m_lfProbs.Min; idx <= m_lfProbs.Max; ++idx)
            {
                tw.WriteLine("prob[delta={0}] = {1}", idx, m_lfProbs[idx]);
            }
        }

        /// <summary>
        /// Writes the width followed by 2w+1 values widened from float to double. This matches the
        /// SerializationBuffer constructor.
        /// </summary>
        public void SaveBinary(SerializationBuffer sb)
        {
            sb.WriteInt(m_iMaxWidth);
            for (int idx = m_lfProbs.Min; idx <= m_lfProbs.Max; ++idx)
            {
                sb.WriteDouble(m_lfProbs[idx]);
            }
        }

        /// <summary>
        /// Clamps the difference to the end buckets. For example, with w = 2, a move from position
        /// 1 to position 7 (difference 6) lands in bucket 2.
        /// </summary>
        private int JumpBucket(int iOldPosition, int iNewPosition)
        {
            int iDiff = iNewPosition - iOldPosition;
            if (iDiff > m_iMaxWidth)
            {
                return m_iMaxWidth;
            }
            else if (iDiff < -m_iMaxWidth)
            {
                return -m_iMaxWidth;
            }
            else
            {
                return iDiff;
            }
        }
    }

    /// <summary>
    /// A fixed-size array addressed by an inclusive index range. Each index is shifted by the
    /// minimum, so with Min −2, index −2 uses slot 0 and index 2 uses slot 4. An index outside the
    /// range throws from the underlying array.
    /// </summary>
    public class OffsetList<T>
    {
        private int m_iMin;
        private int m_iMax;
        private T[] m_rgt;

        public OffsetList(int iMin, int iMax)
        {
            int len = iMax - iMin + 1;
            m_rgt = new T[len];
            m_iMin = iMin;
            m_iMax = iMax;
        }

        public int Min { get { return m_iMin; } }
        public int Max { get { return m_iMax; } }

        public T this[int iIndex]
        {
            get
            {
                return m_rgt[iIndex - m_iMin];
            }
            set
            {
                m_rgt[iIndex - m_iMin] = value;
            }
        }

        /// <summary>
        /// Gives the same shifted slot as the indexer, without any range check.
        /// </summary>
        public int Offset(int index)
        {
            return index - m_iMin;
        }

        /// <summary>
        /// Exposes the backing array itself, so writes through it change the list.
        /// </summary>
        public T[] Array { get { return m_rgt; } }
    }
}
