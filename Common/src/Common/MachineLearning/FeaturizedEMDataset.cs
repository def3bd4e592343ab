/*
 * Stores grouped, featurized examples in flat chunked arrays. As an IDifferentiableFunction it
 * exposes the negative conditional log-likelihood of a per-group softmax model, plus an optional
 * smooth L0-style term, together with its gradient. Building follows a strict call order:
 * BeginTraining, then for each group BeginGroup, for each example BeginExample, feature adds and
 * EndExample, then EndGroup, and finally EndTraining. EndTraining appends sentinel offsets so
 * every group and example is the half-open range [i, i+1). In the weight vector, binary features
 * come first, followed by real features shifted by m_iMaxBinaryFeature. ValueAt adds into the
 * caller's gradient without clearing it. Groups are spread across threads, which share that
 * gradient.
 */
using System;
using System.Collections.Generic;

using Common.Collections;
using Common.Numeric;
using Common.Optimization;
using Common.Utils;

namespace Common.MachineLearning
{
    using System.Threading;

    public class FeaturizedEMDataset : IDifferentiableFunction
    {
        /// <summary>
        /// A negative value means Environment.ProcessorCount threads, as resolved in ValueAt.
        /// </summary>
        public int ThreadCount = 1;
        
        /// <summary>
        /// When set, ValueAt adds ApproxL0 with L0Alpha as scale and L0Beta as temperature.
        /// </summary>
        public bool AddL0;
        public double L0Alpha = -0.3;
        public double L0Beta = 0.05;

        protected int m_iMaxBinaryFeature;
        protected int m_iMaxRealFeature;
        /// <summary>
        /// Raised in EndGroup and never reset by BeginTraining. It sizes the per-group scratch
        /// buffers, which are allocated at twice this length.
        /// </summary>
        protected int m_iMaxOutcomes; // maximum number of outcomes for each group

        /// <summary>
        /// Per-group running outcome count and correct-weight sum, both reset by BeginGroup and
        /// checked or used in EndGroup.
        /// </summary>
        protected int m_iCurrentOutcomes;
        protected double m_dCorrect;

        // groups [start, end)
        protected List<int> m_liGroups;
        /// <summary>
        /// Indexed by group number and parallel to the group start offsets, but without a sentinel
        /// entry.
        /// </summary>
        protected List<double> m_ldGroupWeights;
        
        // examples
        // for example i: [ lpExamples[i], lpExamples[i+1] )
        protected ChunkedArray<Pair<int, int>> m_lpExamples;
        /// <summary>
        /// The weight of each example being the correct outcome. The weights within one group must
        /// sum to that group's weight.
        /// </summary>
        protected ChunkedArray<double> m_ldExampleCorrect;

        /// <summary>
        /// Each example owns the slice between its start offset and the next example's start
        /// offset.
        /// </summary>
        protected ChunkedArray<int> m_liBinaryFeatures;
        /// <summary>
        /// Pairs of real-feature index and value. Their index is shifted by m_iMaxBinaryFeature
        /// when looking up a weight.
        /// </summary>
        protected ChunkedArray<Pair<int, double>> m_lpRealFeatures;
        
        protected double[] m_probs;

        //--------------------------------------
        #region Training Phase (Initialization)
        public void BeginTraining()
        {
            // Resets all stored data. m_iMaxOutcomes is not reset, so a rebuild keeps the earlier
            // maximum.
            m_liGroups = new List<int>();
            m_ldGroupWeights = new List<double>();

            m_ldExampleCorrect = new ChunkedArray<double>(1024 * 1024);
            m_lpExamples = new ChunkedArray<Pair<int, int>>(1024 * 1024);

            m_liBinaryFeatures = new ChunkedArray<int>(1024 * 1024);
            m_lpRealFeatures = new ChunkedArray<Pair<int, double>>(1024 * 1024);
        }

        public void EndTraining()
        {
            // group start delimiter
            m_liGroups.Add(m_lpExamples.Count); 

            // Sentinel example entry that closes the last real example's feature range. With the
            // group sentinel just above, two groups of 3 examples give group offsets {0,3,6} and 7
            // example entries.
            m_lpExamples.Add(new Pair<int, int>(m_liBinaryFeatures.Count, m_lpRealFeatures.Count));
            
            // Find maximum feature indices
            m_iMaxBinaryFeature = 0;
            // The dimension is the highest index seen plus one. For example, indices {0,5,2} give
            // 6, and no binary features gives 0.
            for (int i = 0; i < m_liBinaryFeatures.Count; i++)
                if (m_liBinaryFeatures[i] >= m_iMaxBinaryFeature)
                    m_iMaxBinaryFeature = m_liBinaryFeatures[i] + 1;

            m_iMaxRealFeature = 0;
            for (int i = 0; i < m_lpRealFeatures.Count; i++)
                if (m_lpRealFeatures[i].First >= m_iMaxRealFeature)
                    m_iMaxRealFeature = m_lpRealFeatures[i].First + 1;

            // Create cache for computation
            m_probs = new double[m_iMaxOutcomes * 2];

            // One is subtracted to leave out the sentinel entries.
            Logger.WriteLine("groups               : {0}", m_liGroups.Count - 1);
            Logger.WriteLine("examples             : {0}", m_lpExamples.Count - 1);
            Logger.WriteLine("binary features      : {0}", m_iMaxBinaryFeature);
            Logger.WriteLine("real-valued features : {0}", m_iMaxRealFeature);
        }

        public void BeginGroup(double dWeight)
        {
            // start delimiter
            m_liGroups.Add(m_lpExamples.Count);

            // group's weight
            m_ldGroupWeights.Add(dWeight);

            m_iCurrentOutcomes = 0;
            m_dCorrect = 0;
        }

        public void EndGroup()
        {
            double dGroupWeight = m_ldGroupWeights[m_ldGroupWeights.Count - 1];
            // The tolerance is 1e-9 times max(1, |weight|). For example, a group of weight 2 with
            // correct weights 1.5 and 0.5 passes.
            if (Math.Abs(m_dCorrect - dGroupWeight) > 1e-9 * Math.Max(1.0, Math.Abs(dGroupWeight)))
                throw new Exception("invalid group -- correct answer weight does not sum to total group weight!" +
                    m_dCorrect.ToString() + " ... " + m_ldGroupWeights[m_ldGroupWeights.Count - 1].ToString());

            m_iMaxOutcomes = Math.Max(m_iMaxOutcomes, m_iCurrentOutcomes);
        }

        /// <summary>
        /// Records the current feature-array ends as this example's start. Features added after
        /// this call belong to it until the next BeginExample or the EndTraining sentinel.
        /// </summary>
        public void BeginExample(double correctWeight)
        {
            m_lpExamples.Add(new Pair<int, int>(m_liBinaryFeatures.Count, m_lpRealFeatures.Count));
            m_ldExampleCorrect.Add(correctWeight);
            m_dCorrect += correctWeight;
        }

        public void EndExample()
        {
            // Only counts outcomes. Feature ranges are closed by the next start offset, not here.
            m_iCurrentOutcomes++;
        }
        
        public void AddBinaryFeature(int f)
        {
            m_liBinaryFeatures.Add(f);
        }

        public void AddBinaryFeatures(IEnumerable<int> e)
        {
            foreach (int f in e)
                m_liBinaryFeatures.Add(f);
        }

        public void AddRealFeatures(IEnumerable<Pair<int, double>> pe)
        {
            foreach (Pair<int, double> item in pe)
                m_lpRealFeatures.Add(item);
        }

        public void AddRealFeature(int f, double v)
        {
            m_lpRealFeatures.Add(new Pair<int, double>(f, v));
        }
        #endregion

        //---------------------------------
        #region Standard queries interface
        public int BinaryFeatures
        {
            get { return m_iMaxBinaryFeature; }
        }

        public int RealFeatures
        {
            get { return m_iMaxRealFeature; }
        }

        /// <summary>
        /// Weight and gradient arrays are indexed up to this length: binary features at [0,
        /// BinaryFeatures) and real features after them.
        /// </summary>
        public int Dimension
        {
            get { return m_iMaxRealFeature + m_iMaxBinaryFeature; }
        }

        public void LogStatistics()
        {
            Logger.WriteLine("Binary feature types  : {0}", m_iMaxBinaryFeature);
            Logger.WriteLine("Real feature types    : {0}", m_iMaxRealFeature);
            Logger.WriteLine("Example groups        : {0}", m_liGroups.Count - 1);
            Logger.WriteLine("Examples              : {0}", m_lpExamples.Count - 1);
            Logger.WriteLine("Binary feature tokens : {0}", m_liBinaryFeatures.Count);
            Logger.WriteLine("Real feature tokens   : {0}", m_lpRealFeatures.Count);
            Logger.WriteLine("Max examples per group: {0}", m_iMaxOutcomes);
        }
        #endregion

        //----------------------------
        #region Function optimization

        public double ApproxL0(double[] T, double[] G, double alpha, double beta)
        {
            // For each group, builds scores, turns them into softmax probabilities p, and adds
            // exp(-p/beta) over outcomes, returning alpha times the total. The gradient of a score
            // is alpha * (tmp_i - msum * p_i), which is the chain rule through the softmax. Here
            // tmp_i = (-p_i/beta)exp(-p_i/beta). Unlike the likelihood, this runs on one thread,
            // ignores group weights, and writes into G directly.
            double[] vals = new double[m_iMaxOutcomes * 2];
            double[] sms = new double[m_iMaxOutcomes * 2];
            double[] tmp = new double[m_iMaxOutcomes * 2];
            double Z = 0;
            for (int group = 0; group < m_liGroups.Count - 1; group++)
            {
                int idx = 0;
                for (int i = m_liGroups[group]; i < m_liGroups[group + 1]; i++)
                {
                    double dValue = 0;

                    // Dot product 
                    Pair<int, int> a = m_lpExamples[i];
                    Pair<int, int> b = m_lpExamples[i + 1];
                    for (int j = a.First; j < b.First; j++)
                        dValue += T[m_liBinaryFeatures[j]];
                    for (int j = a.Second; j < b.Second; j++)
                        dValue += T[m_lpRealFeatures[j].First + m_iMaxBinaryFeature] * m_lpRealFeatures[j].Second;

                    // Store dot product 
                    vals[idx++] = dValue;
                }

                // The return value is used as the log of the sum of exponentials over the first
                // idx scores, so vals - logZ are log-probabilities.
                double logZ = MathExt.SoftMax(vals, idx);

                double msum = 0.0;
                int osecond = 0;
                for (; osecond < idx; osecond++)
                {
                    sms[osecond] = Math.Exp(vals[osecond] - logZ);
                    double ex = -sms[osecond] / beta;
                    double exp = Math.Exp(ex);
                    Z += exp;
                    double tm = tmp[osecond] = ex * exp;
                    msum += tm;
                }

                osecond = 0; // recycled
                for (int i = m_liGroups[group]; i < m_liGroups[group + 1]; i++)
                {
                    // Uses tmp and sms from the pass above. The offsets are re-walked in the same
                    // order so that index osecond matches example i.
                    double dWeight = alpha * (tmp[osecond] - msum * sms[osecond]);
                    osecond++;
                    Pair<int, int> a = m_lpExamples[i];
                    Pair<int, int> b = m_lpExamples[i + 1];
                    for (int j = a.First; j < b.First; j++)
                        G[m_liBinaryFeatures[j]] += dWeight;
                    for (int j = a.Second; j < b.Second; j++)
                        G[m_lpRealFeatures[j].First + m_iMaxBinaryFeature] += m_lpRealFeatures[j].Second * dWeight;
                }
            }
            return Z * alpha;
        }

        /// <summary>
        /// Per-thread job record. weights and gradient are the same arrays in every helper. dValue
        /// and InnerException are private per thread, so the caller can sum them or rethrow after
        /// joining.
        /// </summary>
        public class LogLikelihoodHelper
        {
            public double[] weights;
            public double[] gradient;

            public int ThreadCount;
            public int Rank;

            public double dValue;
            public Exception InnerException;

            public LogLikelihoodHelper(double[] theta, 
                int threadCount, int rank, double[] delta)
            {
                weights = theta;
                gradient = delta;

                this.ThreadCount = threadCount;
                this.Rank = rank;
            }
        }

        public double ValueAt(double[] weights, double[] gradient)
        {
            // The gradient is only added into here, so callers must pass it zeroed for a fresh
            // evaluation.
            int nThreads = ThreadCount < 0 ? Environment.ProcessorCount : ThreadCount;
            double nll = NegativeLogLikelihood(weights, gradient, nThreads);

            // Adding an approximation of $L_0$ norm
            double L0 = AddL0 ? this.ApproxL0(weights, gradient, L0Alpha, L0Beta) : 0.0;

            double llll = nll + L0;
            return llll;
        }

        public double NegativeLogLikelihood(double[] weights, double[] gradient, int nThreads)
        {
            double nll = 0.0; // negative log-likelihood

            Thread[] threads = new Thread[nThreads];
            LogLikelihoodHelper[] helpers = new LogLikelihoodHelper[nThreads];
            
            // Start the threads first
            for (int i = 0; i < nThreads; i++)
            {
                // ll is declared inside the loop, so each lambda captures its own helper instead
                // of a shared loop variable.
                LogLikelihoodHelper ll = helpers[i] = new LogLikelihoodHelper(weights, nThreads, i, gradient);

                threads[i] = new Thread(() => this.GroupNegativeLogLikelihood(ll));
                threads[i].Start();
            }

            // Wait until all threads finish
            foreach (Thread t in threads)
            {
                // All threads are joined before any dValue is read, because helpers write their
                // results without locks.
                t.Join();
            }

            // Sum up the accumulated values
            for (int i = 0; i < helpers.Length; ++i)
            {
                LogLikelihoodHelper curHelper = helpers[i];
                // The first failing rank, in rank order, is rethrown with its exception wrapped as
                // inner. Partial sums from the other threads are discarded.
                if (curHelper.InnerException != null)
                {
                    throw new Exception(string.Format(
                            "Caught exception during computation of gradient from thread rank {0}", i), 
                        curHelper.InnerException);
                }

                nll += curHelper.dValue;
            }
            return nll;
        }

        public void GroupNegativeLogLikelihood(LogLikelihoodHelper llHelper)
        {
            try
            {
                double[] psum = new double[m_iMaxOutcomes * 2];
                for (int group = 0; group < m_liGroups.Count - 1; group++)
                {
                    // Groups are assigned round-robin. With 2 threads, rank 0 takes groups 0,2,4
                    // and rank 1 takes groups 1,3,5.
                    if (group % llHelper.ThreadCount != llHelper.Rank) 
                        continue;

                    double dWeight = m_ldGroupWeights[group];

                    // Pass 1: Calculate probabilities (online normalization)
                    int psumz = 0;
                    double gvalue = 0;
                    for (int i = m_liGroups[group]; i < m_liGroups[group + 1]; i++)
                    {
                        double pvalue = 0;

                        // Dot product 
                        var a = m_lpExamples[i];
                        var b = m_lpExamples[i + 1];
                        for (int j = a.First; j < b.First; j++)
                            pvalue += llHelper.weights[m_liBinaryFeatures[j]];
                        for (int j = a.Second; j < b.Second; j++)
                            pvalue += llHelper.weights[m_lpRealFeatures[j].First + m_iMaxBinaryFeature] * m_lpRealFeatures[j].Second;

                        // Calculate log-likelihood of the correct answer
                        gvalue -= pvalue * m_ldExampleCorrect[i];

                        // Store dot product 
                        psum[psumz++] = pvalue;
                    }

                    double logZ = MathExt.SoftMax(psum, psumz);
                    
                    // KL divergence term
                    gvalue += logZ * dWeight;

                    llHelper.dValue += gvalue;
                    
                    // Pass 2: Update gradient
                    int psumzz = 0;
                    // Overwrites the stored scores with probabilities so the second pass can reuse
                    // the buffer.
                    for (; psumzz < psumz; psumzz++)
                        psum[psumzz] = Math.Exp(psum[psumzz] - logZ);
                    psumzz = 0;
                    for (int i = m_liGroups[group]; i < m_liGroups[group + 1]; i++)
                    {
                        // Each feature's gradient is W*p_i*x minus c_i*x. Atomic adds are needed
                        // because a feature index can appear in groups handled by different
                        // threads.
                        double p = psum[psumzz++] * dWeight;
                        // update gradient for example 'i'
                        var a = m_lpExamples[i];
                        var b = m_lpExamples[i + 1];
                        for (int j = a.First; j < b.First; j++)
                            GradientSafeAdd(ref llHelper.gradient[m_liBinaryFeatures[j]], p);
                        for (int j = a.Second; j < b.Second; j++)
                            GradientSafeAdd(ref llHelper.gradient[m_lpRealFeatures[j].First + m_iMaxBinaryFeature],
                                p * m_lpRealFeatures[j].Second);

                        for (int j = a.First; j < b.First; j++)
                            GradientSafeAdd(ref llHelper.gradient[m_liBinaryFeatures[j]], -m_ldExampleCorrect[i]);
                        for (int j = a.Second; j < b.Second; j++)
                            GradientSafeAdd(ref llHelper.gradient[m_lpRealFeatures[j].First + m_iMaxBinaryFeature],
                                -m_lpRealFeatures[j].Second * m_ldExampleCorrect[i]);
                    }
                }
            }
            catch (Exception e)
            {
                // The exception is stored rather than thrown, so the thread ends normally and
                // NegativeLogLikelihood rethrows it after Join.
                llHelper.InnerException = e;
            }
        }

        private void GradientSafeAdd(ref double addend, double incrementValue)
        {
            // Lock-free add for doubles. It reads the slot, computes the sum, and writes only if
            // the slot still holds the value read; otherwise it retries with the fresh value.
            double expected;
            double newValue;
            do
            {
                expected = addend;
                newValue = expected + incrementValue;
            } while (!expected.Equals(Interlocked.CompareExchange(ref addend, newValue, expected)));
        }

        #endregion
    }
}
