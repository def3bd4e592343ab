using System;
using System.Collections.Generic;
using System.Linq;
using Common.Text;
using Common.Collections;
using Common.Utils;
using Common.Numeric;

namespace Common.Morph
{
    // Indexed by translation ending at i-1; tuple has context for the translation that ends at translation that begins at i.
    //These are "back" charts, because they consume the input from left to right.
    // Gah, what a mess
    public class MonoForBackChart
    {
        int m_iLen;
        int m_iGramSize;
        int m_iBeginOfSentence;
        IVocab m_vocab;
        /// <summary>
        /// There is one dictionary per source position, 0 to iLen-1, keyed by target context.
        /// Position -1 is handled only by GetContexts.
        /// </summary>
        List<Dictionary<Context, double> > m_chart;
        /// <summary>
        /// Stays negative infinity, the same value GetScore gives for an absent entry, until
        /// UpdateFinal merges a score in.
        /// </summary>
        double m_final = Double.NegativeInfinity;


        public MonoForBackChart(int iLen, int iGram, int iBoS, IVocab v)
        {
            m_iLen = iLen;
            m_iGramSize = iGram;
            m_vocab = v;
            m_chart = new List<Dictionary<Context, double> >();
            for (int ii = 0; ii < iLen; ++ii)
                m_chart.Add(new Dictionary<Context, double>()); ;
            m_iBeginOfSentence = iBoS;
        }

        // We want to see where we could have ended up if we finished at position iLen.
        // Kinda wart-y.
        public double RetreiveFinal()
        {
            return m_final;
        }

        // Update the chart with a new score.
        public void Update(int iLastSrcCovered, Context ntc, double dToAdd)
        {
            double dExist;
            // A context reached again is combined with the stored score through MyMath.SoftMax
            // instead of overwriting it.
            if (m_chart[iLastSrcCovered].TryGetValue(ntc, out dExist))
                m_chart[iLastSrcCovered][ntc] = MyMath.SoftMax(dExist, dToAdd);
            else
                m_chart[iLastSrcCovered].Add(ntc, dToAdd);
        }

        // Kinda wart-y. Add the cost, don't store it in the chart
        public void UpdateFinal(double dToAdd)
        {
            m_final = MyMath.SoftMax(m_final, dToAdd);
        }

        // Each phrase is a set of words via the feature manager,
        // each position is the LAST covered word in the source.
        public void Prune(int iLastSourceCovered, int iBeamSize)
        {
            List<Pair<Context, double> > lidSortMe = new List<Pair<Context, double> >();
            // Nothing is removed while the cell holds no more than iBeamSize entries.
            if (m_chart[iLastSourceCovered].Count > iBeamSize)
            {
                foreach (var v in m_chart[iLastSourceCovered])
                {
                    lidSortMe.Add(new Pair<Context, double>(v.Key, v.Value));
                }
                // Descending sort, remove the last elements
                lidSortMe.Sort(new SecondPairComparer<Context, double>());
                // Removes the first Count - iBeamSize entries in comparer order, leaving exactly
                // iBeamSize. For example, 12 entries with a beam of 10 drop the first 2.
                for (int ii = 0; ii < (lidSortMe.Count - iBeamSize); ++ii)
                {
                    m_chart[iLastSourceCovered].Remove(lidSortMe[ii].First);
                }
            }
        }

        // Retreive the contexts that could end at the end of the sentence
        public IEnumerable<Pair<Context, double> > GetContexts(int iPrev)
        {
            // Position -1 is the sentence start. It yields one context of m_iGramSize
            // begin-of-sentence symbols with score 0.
            if (iPrev == -1)
            {
                yield return new Pair<Context, double>(new Context(m_iGramSize, m_iBeginOfSentence), 0.0);
                yield break;
            }
            foreach (var v in m_chart[iPrev])
                yield return new Pair<Context, double>(v.Key, v.Value);
        }

        // Retreive the unnormalized score for the transition
        public double GetScore(int iPrev, Context ntc)
        {
            double dScore;
            if (m_chart[iPrev].TryGetValue(ntc, out dScore))
                return dScore;
            // An absent context scores negative infinity instead of throwing, but iPrev itself
            // must be a valid position.
            return Double.NegativeInfinity;
        }
    }
}
