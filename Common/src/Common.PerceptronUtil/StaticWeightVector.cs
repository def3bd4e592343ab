/*
 * Holds a fixed-size dense weight vector for an averaged perceptron. Update adds each feature
 * delta to the weights, first letting IncrementAvg fold the elapsed steps into the running totals
 * lazily per feature using m_lastUpdated; GetAverageWV folds in the remaining steps and divides by
 * the update count.
 */
using System;
using Common.Collections;

namespace Common.PerceptronUtil
{
	public class StaticWeightVector : IWeightVector
	{
		private double[] m_featureWeights;
		private double[] m_totalFeatWeights;
		private int[] m_lastUpdated;
		private int m_iNumUpdates;

		public StaticWeightVector(int iSize)
		{
			m_featureWeights = new double[iSize];
			m_totalFeatWeights = new double[iSize];
			m_lastUpdated = new int[iSize];
			m_iNumUpdates = 0;
		}

		public StaticWeightVector(IWeightVector wv)
		{
			int n = wv.Count();
			m_iNumUpdates = wv.NumUpdates();
			m_featureWeights = new double[n];
			m_totalFeatWeights = new double[n];
			m_lastUpdated = new int[n];
			for(int i=0; i<n; i++)
				AddWeightedFeat(i, wv.FWeight(i));
			for(int i=0; i<n; i++)
				m_totalFeatWeights[i] = wv.TWeight(i);
			for(int i=0; i<n; i++)
				m_lastUpdated[i] = wv.LastUpdated(i);
		}
			

		public int Count()
		{
			return m_featureWeights.Length;
		}

		public int NumUpdates()
		{
			return m_iNumUpdates;
		}

		public double FWeight(int f)
		{
			if(f < 0)
				return 0.0;
			if(f >= Count())
				return 0.0;
			return m_featureWeights[f];
		}

		public bool Truncate(int f, int K, double G)
		{
			return false;
		}

		public double TWeight(int f)
		{
			return m_totalFeatWeights[f];
		}

		public int LastUpdated(int i)
		{
			return m_lastUpdated[i];
		}

		public void UpdateWeight(int f, double d)
		{
			m_featureWeights[f] += d;
		}

		public void AddWeightedFeat(int f, double w)
		{
			m_featureWeights[f] = w;
		}

		public void Clear(int f)
		{
			if (f >= 0 && f < m_featureWeights.Length)
				m_featureWeights[f] = 0.0;
		}

		public void Update(FeatureVector fv, bool bUpdateAverage)
		{
			if (bUpdateAverage)
			{
				// Must run before the weights change, since it charges the elapsed steps at the
				// old weight.
				IncrementAvg(fv);
			}

			foreach (Pair<int, double> pair in fv.FeatVals())
			{
				UpdateWeight(pair.First, pair.Second);
			}
		}

		public void IncrementAvg(FeatureVector fv)
		{
			int numIterations;
			foreach (Pair<int, double> pair in fv.FeatVals())
			{
				if (pair.Second != 0.0)
				{
					// Credits the weight held since the last fold for each step in between, plus
					// the delta being applied; weight 2, last fold at 3, now 5, delta 1 adds
					// 2*2+1=5.
					numIterations =
						m_iNumUpdates - m_lastUpdated[pair.First];
					m_totalFeatWeights[pair.First] +=
						numIterations * m_featureWeights[pair.First] +
						pair.Second;
					m_lastUpdated[pair.First] = m_iNumUpdates;
				}
			}
			m_iNumUpdates++;
		}

		public IWeightVector GetAverageWV()
		{
			IWeightVector av = new StaticWeightVector(m_totalFeatWeights.Length);
			for (int i = 0; i < m_totalFeatWeights.Length; i++)
			{
				// The minus one leaves out the step already counted when the feature last changed;
				// setting m_lastUpdated to n-1 makes a repeated call add nothing more.
				int numIterations = m_iNumUpdates - m_lastUpdated[i] - 1;
				if (numIterations > 0)
				{
					m_totalFeatWeights[i] += numIterations * m_featureWeights[i];
				}
				m_lastUpdated[i] = m_iNumUpdates - 1;
				av.AddWeightedFeat(i, m_totalFeatWeights[i] / m_iNumUpdates);
			}
			return av;
		}
	}
}
