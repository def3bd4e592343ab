using System;
using System.Text;
using System.Collections.Generic;

using Common.LinearAlgebra;
using Common.Numeric;


// SimpleHMM, a very simple HMM trainer/decoder.


namespace Common.MachineLearning
{
    /// <summary>
    /// Encapsulates a discrete-output hidden Markov model
    /// http://en.wikipedia.org/wiki/Hidden_Markov_model
    /// </summary>
    public class SimpleHMM
    {
        // The number of hidden states
        public int HiddenStates;

        // The number of visible states
        public int VisibleStates;

        // The probability distribution over starting in each hidden state
        public List<double> InitialProbs;

        // The transition probability matrix.  Entry (i,j) corresponds
        // to transitioning from state i to state j at the next time step.
        public Matrix<double> TransitionProbs;

        // The probability distribution over ending in each hidden state.
        public List<double> FinalProbs;

        // The emission probability matrix.  Entry (i,j) corresponds
        // to the probability of state i emitting visible state j.
        public Matrix<double> EmissionProbs;

        /// <summary>
        /// Pretty print this hmm
        /// </summary>
        /// <returns>string</returns>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendFormat("hidden states = {0}, visible states = {1}",
                HiddenStates, VisibleStates);
            sb.AppendLine();

            sb.Append("initial state probability vector:");
            sb.AppendLine();
            sb.Append(PrintVector(InitialProbs));
            sb.AppendLine();
            
            sb.Append("transition probability matrix:");
            sb.AppendLine();
            sb.Append(TransitionProbs.PrettyPrint());
            sb.AppendLine();

            sb.Append("final state probability vector:");
            sb.AppendLine();
            sb.Append(PrintVector(FinalProbs));
            sb.AppendLine();

            sb.Append("emission probabiliy matrix:");
            sb.AppendLine();
            sb.Append(EmissionProbs.PrettyPrint());
            sb.AppendLine();

            return sb.ToString();
        }


        // convert a vector to a 1-line string
        private string PrintVector(List<double> ld)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("[");
            foreach (double dValue in ld)
            {
                sb.AppendFormat(" {0}", dValue);
            }
            sb.Append(" ]");
            return sb.ToString();
        }


        /// <summary>
        /// Check that this HMM is consistent (its transition probs sum to
        /// 1 at each state, emission probs sum to 1 at each state, everything
        /// is the right size, etc.
        /// </summary>
        public void CheckConsistency()
        {
            if (InitialProbs.Count != HiddenStates)
            {
                throw new Exception("Size of initial prob vector does "
                    + "not match count of hidden states.");
            }
            double dSum = 0;
            foreach (double dValue in InitialProbs)
            {
                dSum += dValue;
            }
            if (Math.Abs(dSum - 1.0) > 1e-9)
            {
                throw new Exception("Initial prob occupation vector is "
                    + "not normalized.");
            }
            if (TransitionProbs.Rows != HiddenStates 
                || TransitionProbs.Cols != HiddenStates)
            {
                throw new Exception("Transition probability matrix size "
                    + "does not match count of hidden states.");
            }
            for (int i = 0; i < HiddenStates; ++i)
            {
                dSum = 0;
                for (int j = 0; j < HiddenStates; ++j)
                {
                    dSum += TransitionProbs[i, j];
                }
                if (Math.Abs(dSum - 1.0) > 1e-9)
                {
                    throw new Exception("Transition probability matrix "
                        + "is not normalized.");
                }
            }
            if (FinalProbs.Count != HiddenStates)
            {
                throw new Exception("Size of final prob vector does "
                    + "not match count of hidden states.");
            }
            dSum = 0;
            foreach (double dValue in FinalProbs)
            {
                dSum += dValue;
            }
            if (Math.Abs(dSum - 1.0) > 1e-9)
            {
                throw new Exception("Final prob occupation vector is "
                    + "not normalized.");
            }
            if (EmissionProbs.Rows != HiddenStates
                || EmissionProbs.Cols != VisibleStates)
            {
                throw new Exception("Emission probability matrix is not "
                    + "correctly sized.");
            }
            for (int i = 0; i < HiddenStates; ++i)
            {
                dSum = 0;
                for (int j = 0; j < VisibleStates; ++j)
                {
                    dSum += EmissionProbs[i, j];
                }
                if (Math.Abs(dSum - 1.0) > 1e-9)
                {
                    throw new Exception("Emission probability matrix "
                        + "is not normalized.");
                }
            }
        }


        /// <summary>
        /// Use the Viterbi algorithm to determine the hidden state
        /// sequence that most likely produced the given visible state
        /// sequence (ie, recover the hidden state sequence).
        /// </summary>
        /// <param name="liVisible">sequence of visible states</param>
        /// <param name="dLogprob">log probability of the most likely path</param>
        /// <returns>sequence of hidden states</returns>
        public List<int> ViterbiHidden(List<int> liVisible, out double dLogprob)
        {
            // quick check for empty visible sequence
            if (liVisible.Count == 0)
            {
                dLogprob = 0;
                return new List<int>();
            }

            dLogprob = Double.NegativeInfinity;

            var mV = new Matrix<double>(liVisible.Count, HiddenStates);
            var mPath = new Matrix<int>(liVisible.Count, HiddenStates);

            // initial column of dP and dPath
            for (int i = 0; i < HiddenStates; ++i)
            {
                mV[0, i] = Math.Log(InitialProbs[i])
                    + Math.Log(EmissionProbs[i, liVisible[0]]);
            }

            // fill in the rest of dP and dPath
            for (int i = 1; i < liVisible.Count; ++i)
            {
                for (int j = 0; j < HiddenStates; ++j)
                {
                    double dMax = Double.NegativeInfinity;
                    int iMaxJ = -1;
                    for (int k = 0; k < HiddenStates; ++k)
                    {
                        double dValue = mV[i - 1, k]
                            + Math.Log(TransitionProbs[k, j]);
                        if (dValue > dMax)
                        {
                            dMax = dValue;
                            iMaxJ = k;
                        }
                    }

                    mV[i, j] = dMax
                        + Math.Log(EmissionProbs[j, liVisible[i]]);
                    mPath[i, j] = iMaxJ;
                }
            }

            // find the maximum value in the last column of dP
            int iFinal = -1;
            double dMaxOverall = Double.NegativeInfinity;
            for (int i = 0; i < HiddenStates; ++i)
            {
                double dValue = mV[liVisible.Count - 1, i]
                    + Math.Log(FinalProbs[i]);
                if (dValue > dMaxOverall)
                {
                    dMaxOverall = dValue;
                    iFinal = i;
                }
            }
            dLogprob = dMaxOverall;

            // now trace back through the path:

            var li = new List<int>(liVisible.Count);
            for (int i = liVisible.Count - 1; i >= 0; --i)
            {
                li.Add(iFinal);
                // special case: don't need the initial dPath value
                if (i > 0)
                {
                    iFinal = mPath[i, iFinal];
                }
            }
            li.Reverse();

            return li;
        }


        /// <summary>
        /// Use a variation of the forward-backward algorithm to calculate the
        /// data probability, using the current hidden and visible probabilities.
        /// </summary>
        /// <param name="liVisible">visible sequence</param>
        /// <returns>log probability of the sequence</returns>
        public double DataLogprob(List<int> liVisible)
        {
            // quick check for an empty visible sequence
            if (liVisible.Count == 0)
            {
                return 0;
            }

            var mF = new Matrix<double>(liVisible.Count, HiddenStates);
            
            // initial column
            for (int i = 0; i < HiddenStates; ++i)
            {
                // 19.52
                mF[0, i] = Math.Log(InitialProbs[i])
                    + Math.Log(EmissionProbs[i, liVisible[0]]);
            }

            // fill in the forward probabilities

            // 3rd line of 19.45, store in log space
            for (int i = 1; i < liVisible.Count; ++i)
            {
                for (int j = 0; j < HiddenStates; ++j)
                {
                    double dSum = Double.NegativeInfinity;
                    for (int k = 0; k < HiddenStates; ++k)
                    {
                        dSum = MyMath.SoftMax(dSum, mF[i - 1, k] + Math.Log(TransitionProbs[k, j]));
                    }
                    mF[i, j] = dSum
                        + Math.Log(EmissionProbs[j, liVisible[i]]);
                }
            }

            // sum at the last column and sequence
            double dFinal = Double.NegativeInfinity;
            for (int i = 0; i < HiddenStates; ++i)
            {
                dFinal = MyMath.SoftMax(dFinal, mF[liVisible.Count - 1, i]
                    + Math.Log(FinalProbs[i]));
            }

            return dFinal;
        }


        /// <summary>
        /// Calculate the joint probability of a given sequence
        /// of visible upper-state visible and hidden states, using
        /// the current setting of this HMM's probability matrices.
        /// </summary>
        /// <param name="liVisible">visible states</param>
        /// <param name="liHidden">hidden states</param>
        /// <returns>log probability of the joint data</returns>
        public double JointDataSeqLogprob(List<int> liVisible, List<int> liHidden)
        {
            // quick check for empty sequence
            if (liVisible.Count == 0)
            {
                return 0;
            }

            // first step
            double dLogprob = Math.Log(InitialProbs[liHidden[0]])
                + Math.Log(EmissionProbs[liHidden[0], liVisible[0]]);

            // now fill in the remaining steps
            for (int i = 1; i < liVisible.Count; ++i)
            {
                dLogprob += Math.Log(TransitionProbs[liHidden[i - 1], liHidden[i]])
                    + Math.Log(EmissionProbs[liHidden[i], liVisible[i]]);
            }

            // final step
            dLogprob += Math.Log(FinalProbs[liHidden[liHidden.Count - 1]]);

            return dLogprob;
        }


        /// <summary>
        /// Use a variation of the forward-backward algorith to calculate
        /// the maximum posterior probability estimate for the most likely
        /// hidden state sequence, and time-specific posterior probabilities.
        /// </summary>
        /// <param name="liVisible">visible sequence</param>
        /// <param name="mPosterior">output, time-specific posterior probabilities,
        /// in normal space, not log.</param>
        /// <returns>the hidden sequence with highest posterior probability</returns>
        public List<int> MaxPosteriorModeDecoder(List<int> liVisible,
            out Matrix<double> mPosterior)
        {
            mPosterior = null;

            var mF = new Matrix<double>(liVisible.Count, HiddenStates);
            var mB = new Matrix<double>(liVisible.Count, HiddenStates);

            // initialize F and B matrices
            for (int i = 0; i < HiddenStates; ++i)
            {
                mF[0, i] = InitialProbs[i] * EmissionProbs[i, liVisible[0]];
                mB[liVisible.Count - 1, i] = FinalProbs[i];
            }

            // fill out F and B matrices
            for (int i = 1; i < liVisible.Count; ++i)
            {
                double dSumF = 0;
                double dSumB = 0;
                for (int j = 0; j < HiddenStates; ++j)
                {
                    double dValueF = 0;
                    double dValueB = 0;
                    for (int k = 0; k < HiddenStates; ++k)
                    {
                        dValueF += mF[i - 1, k] * TransitionProbs[k, j];
                        dValueB += mB[liVisible.Count - i, k] * TransitionProbs[j, k]
                            * EmissionProbs[k, liVisible[liVisible.Count - i]];
                    }
                    mF[i, j] = dValueF * EmissionProbs[j, liVisible[i]];
                    mB[liVisible.Count - i - 1, j] = dValueB;
                    dSumF += mF[i, j];
                    dSumB += dValueB;
                }

                // normalize F and B at this time step, so that they don't underflow
                for (int j = 0; j < HiddenStates; ++j)
                {
                    mF[i, j] = mF[i, j] / dSumF;
                    mB[liVisible.Count - i - 1, j] = mB[liVisible.Count - i - 1, j] / dSumB;
                }
            }

            // at each time step, choose the highest and use its value to
            // normalize each term at that time step

            List<int> li = new List<int>();

            for (int i = 0; i < liVisible.Count; ++i)
            {
                int iBest = -1;
                double dBest = Double.NegativeInfinity;
                double dSum = 0;
                for (int j = 0; j < HiddenStates; ++j)
                {
                    double dValue = mF[i, j] * mB[i, j];
                    dSum += dValue;
                    mF[i, j] = dValue;
                    if (dValue > dBest)
                    {
                        dBest = dValue;
                        iBest = j;
                    }
                }

                li.Add(iBest);

                // normalize each state at *this* time step
                for (int j = 0; j < HiddenStates; ++j)
                {
                    mF[i, j] = mF[i, j] / dSum;
                }
            }

            // give the caller the result
            mPosterior = mF;

            return li;
        }


        /// <summary>
        /// Given a visible sequence and a given hidden sequence (which can
        /// be optimized with e.g. the Viterbi algorithm), grab a new sample
        /// for each of the hidden states, using a Gibbs sampling process.
        /// </summary>
        /// <param name="liVisible">visible state sequence</param>
        /// <param name="liHidden">hidden state sequence, &lt;-it WILL BE modified</param>
        /// <param name="r">IRandom sampler</param>
        [CLSCompliant(false)]
        public void GibbsSampleHiddenValues(List<int> liVisible, List<int> liHidden, IRandom r)
        {
            // quick checks for empty and length-1 sequences
            if (liVisible.Count == 0)
            {
                return;
            }
            if (liVisible.Count != liHidden.Count)
            {
                throw new Exception();
            }

            double[] rgdDist = new double[HiddenStates];
            for (int i = 0; i < liVisible.Count; ++i)
            {
                if (liVisible.Count == 1)
                {
                    for (int j = 0; j < HiddenStates; ++j)
                    {
                        rgdDist[j] = InitialProbs[j] * EmissionProbs[j, liVisible[i]]
                            * FinalProbs[j];
                    }
                }
                else if (i == 0)
                {
                    for (int j = 0; j < HiddenStates; ++j)
                    {
                        rgdDist[j] = InitialProbs[j] * EmissionProbs[j, liVisible[i]]
                            * TransitionProbs[j, liHidden[i + 1]];
                    }
                }
                else if (i == liVisible.Count - 1)
                {
                    for (int j = 0; j < HiddenStates; ++j)
                    {
                        rgdDist[j] = TransitionProbs[liHidden[i - 1], j]
                            * EmissionProbs[j, liVisible[i]] * FinalProbs[j];
                    }
                }
                else
                {
                    for (int j = 0; j < HiddenStates; ++j)
                    {
                        rgdDist[j] = TransitionProbs[liHidden[i - 1], j]
                            * EmissionProbs[j, liVisible[i]]
                            * TransitionProbs[j, liHidden[i + 1]];
                    }
                }
                liHidden[i] = SampleFromDistribution(rgdDist, r);
            }
        }


        /// <summary>
        /// Evaluate a sample of hidden states for the given visible ones.
        /// Algorithm described as the Forwards-backwards algorithm in Bishop, p615.
        /// </summary>
        /// <param name="liVisible">sequence of visible states</param>
        /// <param name="r">IRandom object to use for sampling</param>
        /// <returns>sampled sequence of hidden states</returns>
        [CLSCompliant(false)]
        public List<int> SampleHiddenValues(List<int> liVisible, IRandom r)
        {
            // quick check for empty visible sequence
            if (liVisible.Count == 0)
            {
                return new List<int>();
            }

            // check for out-of-range visible states
            foreach (int iVisible in liVisible)
            {
                if (iVisible < 0 || iVisible >= VisibleStates)
                {
                    throw new Exception("Invalid input.");
                }
            }

            var mBeta = new Matrix<double>(liVisible.Count, HiddenStates);

            // initialize Beta matrix
            for (int i = 0; i < HiddenStates; ++i)
            {
                mBeta[liVisible.Count - 1, i] = FinalProbs[i];
            }

            // fill out the beta values
            for (int t = liVisible.Count - 2; t >= 0; --t)
            {
                // iterate through t, calculating each beta on the way
                double dSum = 0;
                for (int i = 0; i < HiddenStates; ++i)
                {
                    double dInnerSum = 0;
                    for (int j = 0; j < HiddenStates; ++j)
                    {
                        double dEmitted = EmissionProbs[j, liVisible[t + 1]];
                        double dTrans = TransitionProbs[i, j];
                        double dNextBeta = mBeta[t + 1, j];
                        dInnerSum += dEmitted * dTrans * dNextBeta;
                    }
                    mBeta[t, i] = dInnerSum;
                    dSum += dInnerSum;
                }

                // normalize each beta at time step t
                for (int i = 0; i < HiddenStates; ++i)
                {
                    mBeta[t, i] = mBeta[t, i] / dSum;
                }
            }

            // now start sampling
            List<int> li = new List<int>();
            double[] rgdDist = new double[HiddenStates];

            // first sample
            for (int i = 0; i < HiddenStates; ++i)
            {
                rgdDist[i] = InitialProbs[i] *
                    EmissionProbs[i, liVisible[0]] * mBeta[0, i];
            }
            int iLast = SampleFromDistribution(rgdDist, r);
            li.Add(iLast);

            // now fill out remaining samples
            for (int t = 1; t < liVisible.Count; ++t)
            {
                for (int i = 0; i < HiddenStates; ++i)
                {
                    rgdDist[i] = TransitionProbs[iLast, i] *
                        EmissionProbs[i, liVisible[t]] * mBeta[t, i];
                }
                int iSample = SampleFromDistribution(rgdDist, r);
                li.Add(iSample);
                iLast = iSample;
            }

            return li;
        }


        private int SampleFromDistribution(double[] rgdDist, IRandom r)
        {
            double dSum = 0;
            foreach (double d in rgdDist)
            {
                if (d < 0)
                {
                    throw new Exception(
                        "Bad distribution: some values are less than 0!");
                }
                dSum += d;
            }
            double dRand = ((double)r.NextRandom()) * dSum / ((double)UInt32.MaxValue);
            for (int j = 0; j < rgdDist.Length; ++j)
            {
                if (dRand <= rgdDist[j])
                {
                    return j;
                }
                else
                {
                    dRand -= rgdDist[j];
                }
            }

            return rgdDist.Length - 1;
        }
    }
}
