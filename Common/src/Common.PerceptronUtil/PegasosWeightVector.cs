/*
 * Keeps a Pegasos-style SVM weight vector as stored weights times one shared scale, so the
 * per-step shrink changes a single number instead of every weight. Update applies the step for the
 * current count, projects onto a ball of radius 1/sqrt(lambda) by cutting the scale, and folds the
 * scale back into the weights when it gets tiny, while m_dL2Norm tracks the squared norm of the
 * stored values. GetAverageWV returns the current weights, not an average.
 */
using System;
using System.Collections.Generic;
using Common.Collections;

namespace Common.PerceptronUtil
{
	public class PegasosWeightVector : IWeightVector
	{
		private const double Tol = 1e-6;
		private List<double> m_featureWeights;
		private int m_iNumUpdates;
		private double m_dLambda;
		private double m_dScale;
		private double m_dL2Norm;

		private FeatVoc m_featVoc;

		public PegasosWeightVector(double dLambda, FeatVoc fvoc)
		{
			m_dLambda = dLambda;
			m_featureWeights = new List<double>();
			m_iNumUpdates = 1;
			m_dScale = 1.0;
			m_dL2Norm = 0.0;
			m_featVoc = fvoc;
		}

		public int Count()
		{
			return m_featureWeights.Count;
		}

		public int NumUpdates()
		{
			return m_iNumUpdates;
		}

		public double FWeight(int f)
		{
			if(f < 0)
				return 0.0;
			if(f >= m_featureWeights.Count)
				return 0.0;
			return m_featureWeights[f] * m_dScale;
		}

		private double UnscaledFWeight(int f)
		{
			if (f < 0)
				return 0.0;
			if (f >= m_featureWeights.Count)
				return 0.0;
			return m_featureWeights[f];
		}

		public double TWeight(int f)
		{
			return FWeight(f);
		}

		public int LastUpdated(int i)
		{
			return -1;
		}

		public void UpdateWeight(int f, double d)
		{
			throw new NotImplementedException("Pegasos shouldn't update individual weights");
		}

		private void UpdateW(int f, double d)
		{
			while(m_featureWeights.Count <= f)
				m_featureWeights.Add(0.0);
			m_featureWeights[f] += d;
		}

		public void Clear(int f)
		{
			throw new NotImplementedException("If you're reseting weight values extenerally, you probably aren't using Pegasos");
		}

		public void AddWeightedFeat(int f, double w)
		{
			double oldUnscaled = (double)UnscaledFWeight(f);
			while(m_featureWeights.Count <= f)
				m_featureWeights.Add(0.0);
			// Stores w divided by the scale so FWeight returns exactly w, and swaps the old
			// squared value for the new one in the norm.
			double val = m_featureWeights[f] = w / m_dScale;
			m_dL2Norm += val * val - oldUnscaled * oldUnscaled;
		}

		public bool Truncate(int f, int K, double G)
		{
			return false;
		}

		private void L1UpdateW(int i, double reg)
		{
			// Stored values share the sign of the positive scale, so the scaled weight picks the
			// direction; the weight moves toward zero by reg and is clamped to 0 and released from
			// the vocabulary if it would cross.
			double w = FWeight(i);
			if(w > 1e-12)
			{
				UpdateW(i, -1.0*reg);
				if(m_featureWeights[i] < 0.0)
				{
					m_featureWeights[i] = 0.0;
					m_featVoc.Release(i);
				}
			}
			else if(w < -1e-12)
			{
				UpdateW(i, 1.0*reg);
				if(m_featureWeights[i] > 0.0)
				{ 
					m_featureWeights[i] = 0.0;
					m_featVoc.Release(i);
				}
			}
		}

		public void Update(FeatureVector fv, bool bUpdateAverage)
		{
			double eta = 1.0 / (m_iNumUpdates * m_dLambda);
			if(m_iNumUpdates == 1) // No need to recompute scale and norm
			{
				foreach(Pair<int,double> pair in fv.FeatVals())
				{
					UpdateW(pair.First, eta * pair.Second);
					m_dL2Norm += m_featureWeights[pair.First] * m_featureWeights[pair.First];
				}
			}
			else
			{
				// Shrinks every weight by 1 - 1/t at once; at t=2 the scale halves. The step is
				// divided by the new scale so each feature gains eta times its value in real
				// units.
				m_dScale *= (1 - eta * m_dLambda);
				foreach(Pair<int,double> pair in fv.FeatVals())
				{
					double old = (double)UnscaledFWeight(pair.First);
					UpdateW(pair.First, eta * pair.Second / m_dScale);
					double cur = (double)UnscaledFWeight(pair.First);
					m_dL2Norm += cur * cur - old * old;
				}
			}
			double n2 = System.Math.Sqrt(m_dL2Norm * m_dScale * m_dScale);
			// If the real norm exceeds 1/sqrt(lambda), the scale is cut by their ratio; with
			// lambda 0.01 the radius is 10, so a norm of 20 halves the scale.
			double scale2 = 1.0 / System.Math.Sqrt(m_dLambda) / n2;
			if(scale2 < 1.0)
				m_dScale *= scale2;
			n2 = System.Math.Sqrt(m_dL2Norm * m_dScale * m_dScale);
			if(n2 > 1.0 / System.Math.Sqrt(m_dLambda) + Tol)
				throw new Exception("Adjust didn't work");

			// Moves the scale into the stored weights and resets it to 1, since later steps are
			// divided by it and would otherwise grow huge.
			if(m_dScale < 1e-12)
			{
				for(int i=0; i<m_featureWeights.Count; i++)
					m_featureWeights[i] *= m_dScale;
				m_dL2Norm *= m_dScale * m_dScale;
				m_dScale = 1.0;
			}
			m_iNumUpdates++;
		}

		public void IncrementAvg(FeatureVector fv)
		{
			return;
		}

		public IWeightVector GetAverageWV()
		{
			IWeightVector result = new StaticWeightVector(m_featureWeights.Count);
			for(int i=0; i<m_featureWeights.Count; i++)
				result.AddWeightedFeat(i, FWeight(i));
			return result;
		}
	}
}
