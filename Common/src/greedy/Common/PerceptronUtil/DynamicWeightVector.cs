/*
 * Keeps a growable, dense weight vector indexed by feature code, with running sums kept up lazily
 * so the weights can be averaged. Update passes each example to IncrementAvg first, which adds
 * each touched feature's pre-update weight to its total for every update since it was last
 * touched, and only then adds the change. GetAverageWV catches up all other features at once and
 * divides by the update count. Truncate and LastTruncated key periodic L1 truncation to the same
 * counter.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Common.Collections;

namespace Common.PerceptronUtil
{
    public class DynamicWeightVector : IWeightVector
    {
        /// <summary>
        /// Slack for Truncate: a weight pushed to within this distance of zero counts as crossing
        /// it.
        /// </summary>
        const double Tol = 1e-6;
        private List<double> m_featureWeights;
        /// <summary>
        /// This list and m_lastUpdated are always padded together; each total is current only up to
        /// the update stamped in m_lastUpdated.
        /// </summary>
        private List<double> m_totalFeatWeights;
        private List<int> m_lastUpdated;
        private List<int> m_lastTruncated;
        private int m_iNumUpdates;

        public DynamicWeightVector()
        {
            m_featureWeights = new List<double>();
            m_totalFeatWeights = new List<double>();
            m_lastUpdated = new List<int>();
            m_lastTruncated = new List<int>();
            m_iNumUpdates = 0;
        }

        public int Count()
        {
            return m_featureWeights.Count;
        }

        public int NumUpdates() {
            return m_iNumUpdates;
        }

        /// <summary>
        /// Negative or not-yet-allocated codes read as 0, so callers may ask about features that
        /// have never been updated.
        /// </summary>
        public double FWeight(int f)
        {
            if (f < 0) { return 0.0; }
            if (f >= m_featureWeights.Count) { return 0.0; }
            return m_featureWeights[f];
        }

        // Implements cumulative penalty optimization 
        // "Stochastic Gradient Descent Training for L1-regularized Log-linear Models with Cumulative Penalty"
        // http://www.aclweb.org/anthology/P/P09/P09-1054.pdf
        public bool Truncate(int f, int K, double G)
        {
            const int a = 1;
            bool rtnCode = false;
            double wj = 0.0;
            if (f < 0 || f >= m_featureWeights.Count)
            {
                return false;
            }
            // Acts only when the update count is a multiple of K; at any other count nothing
            // changes.
            if (m_iNumUpdates % K != 0)
            {
                return false;
            }
            else if (a > 0)
            {
                // The weight is cleared only when a penalty of K*G would carry it to or past zero;
                // otherwise it stays unchanged and false is returned. Example: w = 0.3, K = 10, G
                // = 0.05 gives -0.2, so the weight is zeroed; w = 0.8 gives 0.3 and is kept.
                if (m_featureWeights[f] > 0)
                {
                    wj = m_featureWeights[f] - a * K * G;
                    if (wj <= Tol)
                    {
                        rtnCode = true;
                    }
                }
                else if (m_featureWeights[f] < 0)
                {
                    wj = m_featureWeights[f] + a * K * G;
                    if (wj > -1 * Tol)
                    {
                        rtnCode = true;
                    }
                }
                else
                {
                    rtnCode = true;
                }

                if (rtnCode)
                {
                    // The lists are padded first because the feature may never have gone through
                    // IncrementAvg; clearing the total and stamp removes its history from the
                    // average.
                    while (m_totalFeatWeights.Count <= f) { m_totalFeatWeights.Add(0); m_lastUpdated.Add(0); }
                    m_featureWeights[f] = 0.0;
                    m_totalFeatWeights[f] = 0.0;
                    m_lastUpdated[f] = 0;
                }
            }
            return rtnCode;
        }

        public int LastTruncated(int f, int K, int G)
        {
            int iNotSet = -1;
            while (m_lastTruncated.Count <= f) { m_lastTruncated.Add(iNotSet); }

            if (m_lastTruncated[f] == iNotSet)
            {
                // The first call for a feature stores the latest multiple of K not above the
                // update count, e.g. 23 updates with K = 10 gives 20.
                m_lastTruncated[f] = (m_iNumUpdates / K) * K;
            }

            return m_lastTruncated[f];
        }

        public double TWeight(int f)
        {
            if (f >= m_totalFeatWeights.Count) { return 0.0; }
            return m_totalFeatWeights[f];
        }

        public int LastUpdated(int i)
        {
            if (i >= m_lastUpdated.Count) { return 0; }
            return m_lastUpdated[i];
        }

        public void UpdateWeight(int f, double d)
        {
            while (m_featureWeights.Count <= f)
            {
                m_featureWeights.Add(0.0);
            }
            m_featureWeights[f] += d;
        }

        // Used for faster initialization.
        public void AddWeightedFeat(int f, double w)
        {
            while (m_featureWeights.Count <= f)
            {
                m_featureWeights.Add(0.0);
            }
            m_featureWeights[f] = w;
        }

        // Assumes you just call it for each example and nothing else.
        public void Update(FeatureVector fv, bool bUpdateAverage)
        {
            // Averaging runs before the weights change, so it reads each feature's pre-update
            // weight.
            if (bUpdateAverage) { IncrementAvg(fv); }
            foreach (Pair<int, double> featVal in fv.FeatVals())
            {
                UpdateWeight(featVal.First, featVal.Second);
            }
        }

        /// <summary>
        /// Only the current weight is zeroed; the running total keeps its value.
        /// </summary>
        public void Clear(int f)
        {
            if (f >= 0 && f < m_featureWeights.Count)
            {
                m_featureWeights[f] = 0.0;
            }
        }

        public void IncrementAvg(FeatureVector fv)
        {
            int maxI = 0;
            foreach (Pair<int, double> featVal in fv.FeatVals())
            {
                if (featVal.First > maxI)
                {
                    maxI = featVal.First;
                }
            }

            int toAddTot = maxI + 1 - m_totalFeatWeights.Count;
            for (int i = 0; i < toAddTot; i++) { m_totalFeatWeights.Add(0); }
            for (int i = 0; i < toAddTot; i++) { m_lastUpdated.Add(0); }
            int diff;
            foreach (Pair<int, double> featVal in fv.FeatVals())
            {
                // Zero values keep their old stamp; otherwise the total gains one copy of the
                // weight per update since the stamp, plus the value: 5 updates, stamp 2, weight
                // 0.5 and value 1 add 2.5.
                if (featVal.Second != 0)
                {
                    diff = m_iNumUpdates - m_lastUpdated[featVal.First];
                    m_totalFeatWeights[featVal.First] +=
                        diff * FWeight(featVal.First) + featVal.Second;
                    m_lastUpdated[featVal.First] = m_iNumUpdates;
                }
            }
            m_iNumUpdates++;
        }

        public IWeightVector GetAverageWV()
        {
            // Changes the totals in place: each is caught up by (N - stamp - 1) copies of its
            // weight and restamped at N - 1, so calling again with no new updates adds nothing.
            // With N = 10, stamp 4 and weight 2, 10 is added before dividing by 10.
            while (m_totalFeatWeights.Count < m_featureWeights.Count) { m_totalFeatWeights.Add(0); m_lastUpdated.Add(0); }
            IWeightVector wvRtn = new StaticWeightVector(m_totalFeatWeights.Count);
            for (int i = 0; i < m_totalFeatWeights.Count; i++)
            {
                int iAddCts = (m_iNumUpdates - this.m_lastUpdated[i] - 1);
                if (iAddCts > 0)
                {
                    m_totalFeatWeights[i] += iAddCts * FWeight(i);
                }
                m_lastUpdated[i] = (m_iNumUpdates - 1);
                wvRtn.AddWeightedFeat(i, m_totalFeatWeights[i] / m_iNumUpdates);
            }
            return wvRtn;
        }
    }
}
