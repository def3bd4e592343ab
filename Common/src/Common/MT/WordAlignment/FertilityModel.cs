/*
 * Keeps, for each word ID, a probability distribution over fertilities 0 to 8, smoothed toward a
 * Poisson prior with mean 1. Training calls AddToFractionalCount repeatedly and then
 * RecomputeProbs, which turns the counts into probabilities and zeroes them for the next round.
 * Before any recompute, or for an unseen word, FertilityProb answers from the prior. SaveBinary
 * writes fields in the same order the buffer constructor reads them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using Common.Collections;
using Common.IO;
using Common.Text;

namespace Common.MT.WordAlignment
{
    public class FertilityModel : IFertilityModel
    {
        /// <summary>
        /// Any fertility above 8 is clamped to index 8, so each array has nine buckets.
        /// </summary>
        public const int MAX_FERTILITY = 9;

        /// <summary>
        /// Stays false until RecomputeProbs runs or a model is loaded; while false, FertilityProb
        /// returns only the prior.
        /// </summary>
        private bool fInit = false;

        private double dPoissonMean = 1.0; // a.k.a. lambda
        private double[] rgdPoissonProb = new double[MAX_FERTILITY];

        private List<Counts> m_lc = new List<Counts>();

        private class Counts
        {
            public double[] rgdCounts = new double[MAX_FERTILITY];
            public double[] rgdProbs = new double[MAX_FERTILITY];
        }

        public FertilityModel()
        {
            double d = 0.0;
            // Fills buckets 0 to 7 with Poisson mass; with mean 1, P(0)=P(1)=e^-1≈0.368 and
            // P(2)≈0.184.
            for (int fertility = 0; fertility < MAX_FERTILITY - 1; fertility++)
            {
                d += rgdPoissonProb[fertility] = PoissonProb(fertility, dPoissonMean);
            }
            // The last bucket takes all the leftover tail mass, so the prior sums to exactly 1.
            rgdPoissonProb[MAX_FERTILITY - 1] = 1.0 - d;
        }

        // load from serialization buffer
        public FertilityModel(SerializationBuffer sb)
        {
            fInit = true;

            dPoissonMean = sb.ReadDouble();
            rgdPoissonProb = sb.ReadDoubleArray();

            int n = sb.ReadInt();
            for (int i = 0; i < n; i++)
            {
                Counts c = new Counts();
                c.rgdCounts = sb.ReadDoubleArray();
                c.rgdProbs = sb.ReadDoubleArray();

                m_lc.Add(c);
            }
        }

        public void SaveBinary(SerializationBuffer sb)
        {
            sb.WriteDouble(dPoissonMean);
            sb.WriteDoubleArray(rgdPoissonProb);

            sb.WriteInt(m_lc.Count);
            for (int i = 0; i < m_lc.Count; i++)
            {
                sb.WriteDoubleArray(m_lc[i].rgdCounts);
                sb.WriteDoubleArray(m_lc[i].rgdProbs);
            }
        }

        private double PoissonProb(int k, double dPoissonMean)
        {
            // Works in log space, e^(-λ)·λ^k/k!, so that k! is never formed directly.
            return Math.Exp(-dPoissonMean + k * Math.Log(dPoissonMean) - LogFactorial(k));
        }

        private double LogFactorial(int k)
        {
            double d = 0.0;
            for (int i = 2; i <= k; i++)
            {
                d += Math.Log(i);
            }
            return d;
        }

        public double FertilityProb(int iWord, int iFertility)
        {
            iFertility = Math.Min(iFertility, MAX_FERTILITY - 1);

            // Falls back to the prior for word IDs beyond the counted range.
            if (!fInit || m_lc.Count <= iWord || m_lc[iWord] == null)
            {
                return rgdPoissonProb[iFertility];
            }
            else
            {
                return m_lc[iWord].rgdProbs[iFertility];
            }
        }

        public void AddToFractionalCount(int iWord, int iFertility, double fracCount)
        {
            while (m_lc.Count <= iWord)
            {
                m_lc.Add(new Counts());
            }

            iFertility = Math.Min(iFertility, MAX_FERTILITY - 1);
            m_lc[iWord].rgdCounts[iFertility] += fracCount;
        }

        public void RecomputeProbs()
        {
            fInit = true;

            foreach (Counts c in m_lc)
            {
                // Starting at 1 adds the prior's total mass to the denominator, so each
                // (count+prior)/(total+1) row still sums to 1, and a word with all-zero counts
                // gets exactly the prior.
                double d = 1;
                for (int i = 0; i < MAX_FERTILITY; i++)
                {
                    d += c.rgdCounts[i];
                }

                for (int i = 0; i < MAX_FERTILITY; i++)
                {
                    c.rgdProbs[i] = (c.rgdCounts[i] + rgdPoissonProb[i]) / d;
                    // Clearing the counts here means the next round's AddToFractionalCount calls
                    // start from zero.
                    c.rgdCounts[i] = 0.0;
                }
            }
        }

        public void WriteModel(IVocab v, string sOutfile)
        {
            using (StreamWriter sw = new StreamWriter(sOutfile))
            {
                for (int i = 0; i < m_lc.Count; i++)
                {
                    sw.Write(v[i]);
                    // Writes one line per word ID: the word, then its nine probabilities,
                    // tab-separated with four decimals.
                    foreach (double d in m_lc[i].rgdProbs) sw.Write("\t{0:0.0000}", d);
                    sw.WriteLine();
                }
            }
        }
    }
}
