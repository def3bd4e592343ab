using System;
using System.Collections.Generic;
using Common.Collections;
using Common.IO;
using Common.Utils;

namespace Common.MT.WordAlignment
{
    /// <summary>
    /// Stores the tTable.
    /// Partly a dictionary, partly sorted arrays.
    /// Uses binary search to find entries.
    /// </summary>
    public class BinarySearchTTableStorage : ITTableStorage, ITTableStorage2, IWordTranslationModel
    {
        // These two are constructed by reading the file, and sorted by target.
        protected float[] m_rgfC; // count storage.
        protected float[] m_rgfProb; // probability storage.

        // These hold the data structure itself.
        protected int[] m_rgiTgt; // target boundaries in array.
        /// <summary>
        /// Entries for target t occupy [m_rgiTgt[t], m_rgiTgt[t + 1]) in the parallel arrays
        /// m_rgiSrcOffset, m_rgfC and m_rgfProb, sorted ascending by source. m_rgiTgt holds one
        /// more element than there are targets.
        /// </summary>
        protected int[] m_rgiSrcOffset; // source storage.

        /// <summary>
        /// Make built in empty t-table.
        /// </summary>
        /// <param name="moc"></param>
        public BinarySearchTTableStorage(ModelOneCorpus moc)
        {
            // Every source word of each sentence is also paired with this [NULL] target id.
            int iNull = moc.TargetVocab["[NULL]"];
            using (Timer t = new Timer("Building model1 storage"))
            {
                List<List<int>> lliPairs = FindPairs(moc, iNull);
                MakeArrays(lliPairs);
            }
        }

        /// <summary>
        /// Reads structures from sb.
        /// </summary>
        /// <param name="sb"></param>
        public BinarySearchTTableStorage(SerializationBuffer sb)
        {
            // Read order must match the write order in SaveBinary.
            m_rgfC = sb.ReadFloatArray();
            m_rgfProb = sb.ReadFloatArray();
            int iNonzero = 0;
            for (int i = 0; i < m_rgfProb.Length; i++)
            {
                if (m_rgfProb[i] > 1e-5f)
                    iNonzero++;
            }

            Logger.WriteLine("{0} / {1} probs are nonzero.", iNonzero, m_rgfProb.Length);
            m_rgiTgt = sb.ReadIntArray();
            m_rgiSrcOffset = sb.ReadIntArray();
        }

        /// <summary>
        /// Remove all entries with probability less than this.
        /// </summary>
        /// <param name="fThreshold"></param>
        public void Trim(float fThreshold)
        {
            // Zero out probs of garbage.
            int iNonzero = 0;
            for (int i = 0; i < m_rgfProb.Length; i++)
            {
                // Entries exactly at the threshold are kept.
                if (m_rgfProb[i] < fThreshold)
                    m_rgfProb[i] = 0;
                else
                    iNonzero++;
            }

            // now resize the vectors, taking care to redo the index offsets.
            // and preserve sorted structure.
            float[] rgfNewProb = new float[iNonzero];
            float[] rgfNewC = new float[iNonzero];
            int[] rgiNewSrc = new int[iNonzero];
            int[] rgiNewTgt = new int[m_rgiTgt.Length];

            int iNewOffset = 0;
            int iTarget = 0;
            for (int i = 0; i < m_rgfProb.Length; i++)
            {
                if (m_rgfProb[i] < fThreshold)
                {
                    continue;
                }

                // Any target whose old start is at or before this kept entry and is not yet
                // written had no kept entries before it, so its new start is the current new
                // offset. The closing boundary exceeds every index, which stops the loop.
                while (m_rgiTgt[iTarget] <= i) // we want to write the index of the next target.
                    rgiNewTgt[iTarget++] = iNewOffset;

                rgfNewProb[iNewOffset] = m_rgfProb[i];
                rgfNewC[iNewOffset] = m_rgfC[i];
                rgiNewSrc[iNewOffset] = m_rgiSrcOffset[i];
                iNewOffset++;
            }

            // empty targets will not have been visited.
            while (iTarget < rgiNewTgt.Length)
            {
                rgiNewTgt[iTarget++] = iNewOffset;
            }

            // replace all the vectors.
            m_rgfProb = rgfNewProb;
            m_rgfC = rgfNewC;
            m_rgiSrcOffset = rgiNewSrc;
            m_rgiTgt = rgiNewTgt;
        }

        /// <summary>
        /// Saves in a binary format to sb.
        /// </summary>
        /// <param name="sb"></param>
        public void SaveBinary(SerializationBuffer sb)
        {
            sb.WriteFloatArray(m_rgfC);
            sb.WriteFloatArray(m_rgfProb);
            sb.WriteIntArray(m_rgiTgt);
            sb.WriteIntArray(m_rgiSrcOffset);
        }

        /// <summary>
        /// Converts a list of lists to the representation where
        /// each target has a contiguous array that is sorted by source.
        /// 
        /// Note that it is okay for sources and targets to have value 0,
        /// since this is actually the offset at 0+1, and positions 0 and 1
        /// are the same.
        /// </summary>
        /// <param name="lli"></param>
        private void MakeArrays(List<List<int>> lli)
        {
            int iTargets = lli.Count;
            int iEntries = 0;
            foreach (List<int> li in lli)
            {
                iEntries += li.Count;
            }

            m_rgfC = new float[iEntries];
            m_rgfProb = new float[iEntries];
            m_rgiTgt = new int[iTargets + 1];
            m_rgiSrcOffset = new int[iEntries];

            int iEntry = 0;
            for (int iTgt = 0; iTgt < iTargets; iTgt++)
            {
                // Example: lists [[1, 3], [], [0]] give m_rgiTgt = [0, 2, 2, 3] and m_rgiSrcOffset
                // = [1, 3, 0]. The empty target gets equal boundaries.
                m_rgiTgt[iTgt] = iEntry;
                List<int> li = lli[iTgt];
                foreach (int iSrc in li)
                {
                    m_rgiSrcOffset[iEntry++] = iSrc;
                }
            }
            m_rgiTgt[iTargets] = iEntry;
        }

        /// <summary>
        /// Finds all src/tgt pairs that occur in the corpus, except for null pairs.
        /// The list of lists has the outer list indexed by target, and the inner list stores
        /// the (sorted) list of source words that appear with that target.
        /// </summary>
        /// <param name="moc"></param>
        /// <param name="iNull"></param>
        /// <returns></returns>
        private List<List<int>> FindPairs(ModelOneCorpus moc, int iNull)
        {
            List<List<int>> lli = new List<List<int>>();
            int iSentence = 0;
            foreach (IModelOneSentencePair iomsp in moc.Pairs())
            {
                if (++iSentence % 10000 == 0)
                {
                    Logger.WriteLine("Sentence {0}", iSentence);
                }
                foreach (Pair<int, int> p in iomsp.Source())
                {
                    AddPair(lli, p.First, iNull);
                    foreach (Pair<int, int> pTgt in iomsp.Target())
                    {
                        AddPair(lli, p.First, pTgt.First);
                    }
                    // check that source/target isn't already on list.
                    // since pairs are ordered, we can just do a binary search
                    // (and insert if necessary).
                }
            }
            return lli;
        }

        /// <summary>
        /// Adds a pair to the list of lists.
        /// </summary>
        /// <param name="lli"></param>
        /// <param name="iSource"></param>
        /// <param name="iTarget"></param>
        private void AddPair(List<List<int>> lli, int iSource, int iTarget)
        {
            // Targets not yet seen get empty lists, so the outer index always equals the target
            // id.
            while (lli.Count <= iTarget)
            {
                lli.Add(new List<int>());
            }
            List<int> liTarget = lli[iTarget];
            if (liTarget.Count == 0)
            {
                liTarget.Add(iSource);
                return;
            }

            // Do binary search.
            int iFirst = 0;
            int iLast = liTarget.Count - 1;
            while (iFirst <= iLast)
            {
                int iMid = iFirst + (iLast - iFirst) / 2;
                int iDiff = iSource - liTarget[iMid];
                if (iDiff < 0)
                {
                    iLast = iMid - 1;
                }
                else if (iDiff > 0)
                {
                    iFirst = iMid + 1;
                }
                else if (iDiff == 0)
                {
                    return; // we've found it, no need to store it.
                }
            }

            // We'll insert it where we left off.
            liTarget.Insert(iFirst, iSource);
        }

        public void ClearLambdaC()
        {
            // A fresh array of the same length has every count at zero. The structure arrays are
            // left as they are.
            m_rgfC = new float[m_rgfC.Length];
        }

        /// <summary>
        /// We need to lock here because we change the value, but we don't need
        ///  to check the array for inserting/deleting.
        /// </summary>
        /// <param name="iSource"></param>
        /// <param name="iTarget"></param>
        /// <param name="dVal"></param>
        public void AddToC(int iSource, int iTarget, float dVal)
        {
            // Can happen due to numerical problems.
            if (float.IsInfinity(dVal) || float.IsNaN(dVal))
            {
                Logger.WriteLine("bad frac count in t-table : {0}", dVal);
                return;
            }

            // The pair must be stored: an unstored pair yields offset -1, and indexing with it
            // throws IndexOutOfRangeException. The add goes through Statics.ThreadSafeAdd so
            // concurrent callers can accumulate counts.
            Statics.ThreadSafeAdd(ref m_rgfC[GetOffset(iSource, iTarget)], dVal);
        }

        public float GetC(int iSource, int iTarget)
        {
            // No locking necessary, since this should be clear for us to view.
            return m_rgfC[GetOffset(iSource, iTarget)];
        }

        public void AddToLambda(int iTarget, float dVal)
        {
            throw new Exception("NYI!");
        }

        public float GetLambda(int iTarget)
        {
            throw new Exception("NYI!");
        }

        public IEnumerable<Pair<int, int>> Keys()
        {
            // Yields (source, target) pairs target by target, with sources ascending within each.
            for (int iTgt = 0; iTgt < m_rgiTgt.Length - 1; iTgt++)
            {
                for (int i = m_rgiTgt[iTgt]; i < m_rgiTgt[iTgt + 1]; i++)
                {
                    yield return new Pair<int, int>(m_rgiSrcOffset[i], iTgt);
                }
            }
        }

        public void ClearProbs()
        {
            Array.Clear(m_rgfProb, 0, m_rgfProb.Length);
        }

        public void SetProb(Pair<int, int> p, float dVal)
        {
            // As in AddToC, the pair must be stored or the -1 offset throws.
            m_rgfProb[GetOffset(p.First, p.Second)] = dVal;
        }

        public float Prob(int iSource, int iTarget)
        {
            int i = GetOffset(iSource, iTarget);
            // Unstored pairs get a small floor of 1e-20 rather than zero.
            if (i == -1)
                return 1e-20f;
            else
                return m_rgfProb[i];
        }

        /// <summary>
        /// Finds the position of the source/target pair in the arrays,
        /// or -1 if the pair is not stored.
        /// </summary>
        private int GetOffset(int iSource, int iTarget)
        {
            // Both m_rgiTgt[iTarget] and m_rgiTgt[iTarget + 1] must exist, so out-of-range targets
            // are reported as not stored.
            if (iTarget < 0 || iTarget + 1 >= m_rgiTgt.Length)
                return -1;

            // binary search here.
            int iMin = m_rgiTgt[iTarget];
            int iMax = m_rgiTgt[iTarget + 1] - 1;
            while (iMin <= iMax)
            {
                int iMid = iMin + (iMax - iMin) / 2;
                int iDiff = (int)(iSource - m_rgiSrcOffset[iMid]);
                if (iDiff == 0)
                    return iMid; // we found it.
                else if (iDiff < 0)
                    iMax = iMid - 1; // we're smaller, move left.
                else
                    iMin = iMid + 1;
            }

            // Search failed
            return -1;
        }

        /// <summary>
        /// Normalizes using the frac-counts so that all the t-table entries for
        /// each target form a probability distribution. Note that you don't have to 
        /// accumulate into the lambda first-- this function normalizes to 1.
        /// </summary>
        public void ComputeNormalizedProbsFromCounts(double addLambda, int outcomes)
        {
            for (int i = 0; i < m_rgiTgt.Length - 1; i++)
            {
                // Add-lambda smoothing: the denominator is addLambda * outcomes plus the target's
                // counts. Example: counts [2, 1], addLambda 0.5 and outcomes 4 give 5, so
                // probabilities 0.5 and 0.3.
                double dDenom = addLambda * outcomes;
                for (int j = m_rgiTgt[i]; j < m_rgiTgt[i + 1]; j++)
                {
                    dDenom += m_rgfC[j];
                }
                for (int j = m_rgiTgt[i]; j < m_rgiTgt[i + 1]; j++)
                {
                    // A zero denominator, for example no counts with addLambda 0, gives zero
                    // probabilities instead of NaN.
                    if (dDenom == 0)
                        m_rgfProb[j] = 0;
                    else
                        m_rgfProb[j] = (float)((m_rgfC[j] + addLambda) / dDenom);
                }
            }
        }
    }
}
