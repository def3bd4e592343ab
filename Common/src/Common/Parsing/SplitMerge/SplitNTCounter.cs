/*
 * Sums split counts for each symbol label into a stored array per label. Add adds a count array
 * element by element into the stored array, copying it the first time a label is seen. GetSplits
 * hands back the stored array itself, so callers can change it in place. SplitNTs enumerates every
 * label with its array. All arrays under one label must keep one length; any mismatch throws.
 */
using System;
using System.Collections.Generic;
using Common.Collections;

namespace Common.Parsing.SplitMerge
{
    //
    // Used by Expected counts to collect the split-symbol frequencies from many hypergraphs
    //

    public class SplitNTCounter
    {
        /// <summary>
        /// Maps each label to the running totals owned by this counter.
        /// </summary>
        Dictionary<string, double[]> m_Symbols = new Dictionary<string, double[]>();

        public void Add(string p, double[] rdCounts)
        {
            double[] d;
            if (m_Symbols.TryGetValue(p, out d))
            {
                if (d.Length != rdCounts.Length)
                {
                    throw new Exception("Error in AddFreq, lens don't match");
                }

                for (int i = 0; i < d.Length; i++)
                {
                    d[i] += rdCounts[i];
                }
                return;
            }
            // The first array for a label is copied, so later sums never write into the caller's
            // array.
            d = new double[rdCounts.Length];
            for (int i = 0; i < rdCounts.Length; i++)
            {
                d[i] = rdCounts[i];
            }
            m_Symbols.Add(p, d);
        }

        /// <summary>
        /// Returns the live stored array rather than a copy. When the label is absent, bCreateNew
        /// adds a zero-filled array of length iLen; otherwise it throws. A stored array whose
        /// length differs from iLen also throws.
        /// </summary>
        public double[] GetSplits(string sLabel, int iLen, bool bCreateNew)
        {
            double[] rdCounts;
            if (!m_Symbols.TryGetValue(sLabel, out rdCounts))
            {
                if (bCreateNew)
                {
                    rdCounts = new double[iLen];
                    m_Symbols.Add(sLabel, rdCounts);
                }
                else
                {
                    throw new Exception("Could not find desired entry");
                }
            }
            else if (rdCounts.Length != iLen)
            {
                throw new Exception("Got unexpected len in GetSplits");
            }
            return rdCounts;
        }

        public IEnumerable<Pair<string, double[]>> SplitNTs
        {
            get
            {
                foreach (var kvp in m_Symbols)
                {
                    yield return new Pair<string, double[]>(kvp.Key, kvp.Value);
                }
            }
        }
    }
}
