/*
 * Links string-named features to weights: a vocabulary turns each name into a code, and an
 * IWeightVector, at first a DynamicWeightVector, holds a weight per code. Each Update takes gold
 * minus response, scales it by a step size, and LossUpdate unlocks the vocabulary only while
 * coding the names before applying the result with averaging. Between calls the vocabulary stays
 * locked, so looking up an unseen name adds no entry.
 */
using System;
using System.Linq;

using Common.IO;

using Common.Text;
using Common.Collections;

namespace Common.PerceptronUtil
{
    public class PercepParams
    {
        private const int m_iUpdateInterval = 1;
        private double m_dReg = 10.0;
        private const double m_tolerance = 0.000001;

        private int m_iNumUpdates;

        private IVocab m_featVoc;
        private IWeightVector m_weights;

        public PercepParams()
        {
            m_featVoc = new Vocab();
            m_weights = new DynamicWeightVector();
            m_featVoc.Lock();
        }

        public PercepParams(double dReg)
            : this()
        {
            m_dReg = dReg;
        }

        // Loads from a file with "s v (var) (value)" lines.
        public PercepParams(double dReg, string sInit)
            : this(dReg)
        {
            if (!String.IsNullOrEmpty(sInit))
            {
                m_featVoc.Unlock();
                // Only lines with this prefix count; the rest holds a name and a value split by a
                // space, and the name is wrapped in brackets, so "s v foo 0.5" gives "[foo]" with
                // 0.5. All entries go in as one averaged update.
                string SELPREFIX = "s v ";
                FeatureVector fvInit = new FeatureVector();
                foreach (string sLine in FileEnum.GetLines(sInit))
                {
                    if (sLine.StartsWith(SELPREFIX))
                    {
                        string[] asSplit = sLine.Substring(SELPREFIX.Length).Split(' ');
                        fvInit.Add(m_featVoc.Encode("[" + asSplit[0] + "]"),
                            Double.Parse(asSplit[1]));
                    }
                }
                m_featVoc.Lock();
                m_weights.Update(fvInit, true);
            }
        }

        public double FWeight(string s)
        {
            return m_weights.FWeight(m_featVoc.Lookup(s));
        }

        public void Update(StrFeatureVector fResp, StrFeatureVector fGold)
        {
            StrFeatureVector fvBigUpdate = new StrFeatureVector(fGold);
            fvBigUpdate.Subtract(fResp);

            LossUpdate(fvBigUpdate, 1.0);
        }

        public void Update(StrFeatureVector fResp, StrFeatureVector fGold, double dLoss)
        {
            StrFeatureVector fvBigUpdate = new StrFeatureVector(fGold);
            fvBigUpdate.Subtract(fResp);

            // The step is the loss over the difference's L2 norm, capped at m_dReg; loss 2, norm 4
            // and m_dReg 10 give 0.5. A loss of zero or less gives a step of 0.
            double dTau = 0.0;
            if (dLoss > 0.0)
            {
                dTau = Math.Min(m_dReg, dLoss / fvBigUpdate.L2Norm());
            }

            LossUpdate(fvBigUpdate, dTau);
        }

        private void LossUpdate(StrFeatureVector fvUpdate, double dTau)
        {
            FeatureVector fvActualUpdate = new FeatureVector();
            m_featVoc.Unlock();
            foreach (Pair<string, double> featPair in fvUpdate.FeatVals())
            {
                // Entries where gold and response cancel to within 1e-6 are dropped, so they never
                // get a code.
                if (Math.Abs(featPair.Second) > m_tolerance)
                {
                    fvActualUpdate.Add(m_featVoc[featPair.First],
                        dTau * featPair.Second);
                }
            }
            m_featVoc.Lock();

            // With an interval of 1 this test always passes, so each update also feeds the running
            // average.
            m_weights.Update(fvActualUpdate, (m_iNumUpdates % m_iUpdateInterval == 0));
        }

        public PercepParams GetAverageParams() {
            PercepParams ppRtn = new PercepParams();
            // The vocabulary object is shared rather than copied, and building the average also
            // catches up this vector's running totals.
            ppRtn.m_featVoc = this.m_featVoc;
            ppRtn.m_weights = m_weights.GetAverageWV();
            return ppRtn;
        }

        public void Save(string sFile)
        {
            using (System.IO.TextWriter tw = new System.IO.StreamWriter(sFile))
            {
                // Writes a name, a tab and the weight for each nonzero weight in code order; Load
                // reads this format back and overwrites each weight rather than adding to it.
                for (int i = 0; i < m_featVoc.VocabSize; i++)
                {
                    if (m_weights.FWeight(i) != 0)
                    {
                        tw.WriteLine("{0}\t{1}", m_featVoc[i], m_weights.FWeight(i));
                    }
                }
            }
        }

        public void Load(string sFile)
        {
            m_featVoc.Unlock();
            foreach (string s in FileEnum.GetLines(sFile))
            {
                string[] asSplit = s.Split('\t');
                int id = m_featVoc.Encode(asSplit[0]);
                m_weights.AddWeightedFeat(id, Double.Parse(asSplit[1]));
            }
            m_featVoc.Lock();
        }
    }
}
