using System;
using System.Collections.Generic;
using Common.Collections;
using Common.Numeric;
using Common.Optimization;
using Common.Utils;

// This is a generic class to implement a maximum entropy polychotomous model, allowing inclusion of both
// nominal and real-valued features.  All the user has to implement are a features object, giving
// nominal and real-valued features for each candidate, and a candidate generator, which produces
// a number of candidates for each x.

// all underlying computations are done with indexed features of the candidates X.


namespace Common.MachineLearning
{
	// A generic MaxEnt classifier. Uses a resusable Generator object to produce candidates for a 
	// given X, and a Features object to convert any member of your data type to binary or 
	// real-valued distinctive features.
	public class MaxEntModel<T>
	{
		protected IPolychotFeatures<T> m_features;
		protected IPolychotGenerator<T> m_gen;
		protected double[] m_rgdParams;
		/// <summary>
		/// Parameter layout: binary feature weights sit at their own index, and real feature
		/// weights follow at offset m_iBinaryFeats. With 100 binary features, real feature 3 uses
		/// m_rgdParams[103].
		/// </summary>
		protected int m_iBinaryFeats;

		/// <summary>
		/// m_rgdParams starts as null, so scoring throws until Train has run.
		/// </summary>
		public MaxEntModel(IPolychotFeatures<T> features, IPolychotGenerator<T> gen)
			: this(features, gen, null, 0)
		{ }
		public MaxEntModel(IPolychotFeatures<T> features, IPolychotGenerator<T> gen, double[] rgdParams, int iBinaryFeats)
		{
			m_features = features;
			m_gen = gen;
			m_rgdParams = rgdParams;
			m_iBinaryFeats = iBinaryFeats;
		}

		// train model params using a list of example pairs.
		public void Train(IEnumerable<Pair<T, int>> e, double dPriorWeight)
		{
			// convert to PolycotClassifierDataset
			PolychotClassifierDataset pcd = new PolychotClassifierDataset();
			T XT; int YT;
			using (Timer t = new Timer("Extracting features"))
			{
				pcd.BeginTraining();
				foreach (Pair<T, int> p in e)
				{
					XT = p.First;
					YT = p.Second;

					// Each training pair becomes one group of weight 1.0: the true label as the
					// positive example, then every other candidate as a negative.
					pcd.BeginGroup(1.0);

					// mark the data point
					pcd.BeginExample(true);
					pcd.AddBinaryFeatures(m_features.BinaryFeatures(XT, YT, false));
					pcd.AddRealFeatures(m_features.RealFeatures(XT, YT, false));
					pcd.EndExample();

					foreach (int YI in m_gen.Candidates(XT))
					{
						// A candidate equal to the true label is skipped, so the positive is never
						// added again as a negative.
						if (YI != YT)
						{
							pcd.BeginExample(false);
							pcd.AddBinaryFeatures(m_features.BinaryFeatures(XT, YI, false));
							pcd.AddRealFeatures(m_features.RealFeatures(XT, YI, false));
							pcd.EndExample();
						}
					}

					pcd.EndGroup();
				}
				pcd.EndTraining();
			}

			// done
			pcd.LogStatistics();
			Train(pcd, dPriorWeight);
		}

		// train model params using a PolychotClassifierDataset (that should've had candidates
		// generated and features added)
		public void Train(PolychotClassifierDataset trainingset, double dPriorWeight)
		{
			// init params
			using (Timer t2 = new Timer("Optimizing parameters"))
			{
				// Optimization starts from all-zero weights, one per dataset dimension.
				double[] d = new double[trainingset.Dimension];

				IDifferentiableFunction f = (IDifferentiableFunction)trainingset;
				// dPriorWeight is passed as the prior's dVariance, so larger values penalize
				// weights less. A value of 0 disables the prior entirely.
				if (dPriorWeight != 0.0)
					f = new LogGaussianPriorWrapper(f, dPriorWeight);
				Optimizer optimizer = new Optimizer();
				m_rgdParams = optimizer.Minimize(f, 1e-5, d);
				m_iBinaryFeats = trainingset.BinaryFeatures;
			}
		}

		// label a particular x using the MaxEnt model
		public int Label(T X)
		{
			Argmax<double, int> argmax = new Argmax<double, int>();
			foreach (int Y in m_gen.Candidates(X))
			{
				double d = Score(X, Y);
				argmax.Update(d, Y);
			}
			return argmax.Backtrace;
		}

		// returns the individual features and thier contribution to the score for (X, Y).
		public List<KeyValuePair<int, double>> BinaryFeatureContributions(T X, int Y)
		{
			List<KeyValuePair<int, double>> list = new List<KeyValuePair<int, double>>();
			foreach (int i in m_features.BinaryFeatures(X, Y, true))
				list.Add(new KeyValuePair<int, double>(i, m_rgdParams[i]));
			return list;
		}
		public List<KeyValuePair<int, double>> RealFeatureContributions(T X, int Y)
		{
			List<KeyValuePair<int, double>> list = new List<KeyValuePair<int, double>>();
			foreach (Pair<int, double> p in m_features.RealFeatures(X, Y, true))
				list.Add(new KeyValuePair<int, double>(p.First, m_rgdParams[p.First + m_iBinaryFeats] * p.Second));
			return list;
		}

		// get the score value for a particular candidate
		public double Score(T X, int Y)
		{
			double dScore = 0;

			// sum up all of the weights
			foreach (int i in m_features.BinaryFeatures(X, Y, true))
			{
				dScore += m_rgdParams[i];
			}

			foreach (Pair<int, double> p in m_features.RealFeatures(X, Y, true))
			{
				dScore += m_rgdParams[p.First + m_iBinaryFeats] * p.Second;
			}

			return dScore;
		}

		// produce a normalized object -> val mapping for normalization
		public List<Pair<int, double>> Distribution(T X)
		{
			List<Pair<int, double>> liPD = new List<Pair<int, double>>();
			List<double> liScores = new List<double>();

			// find scores
			double dScore;
			// Each probability is later exp(score − dNorm). For the results to sum to 1, dNorm
			// must equal log Σ exp(score): scores 0 and ln 3 need dNorm = ln 4, giving 0.25 and
			// 0.75.
			foreach (int Y in m_gen.Candidates(X))
			{
				dScore = Score(X, Y);
				liPD.Add(new Pair<int, double>(Y, dScore));
				liScores.Add(dScore);
			}

			// compute normalization factors
			double dNorm = MathExt.SoftMax(liScores);

			// normalize
			for (int i = 0; i < liPD.Count; i++)
				liPD[i] = new Pair<int, double>(liPD[i].First, Math.Exp(liPD[i].Second - dNorm));

			return liPD;
		}

		/// <summary>
		/// This returns the model's own array, so changes made by the caller alter scoring.
		/// </summary>
		public double[] Params
		{
			get
			{
				return m_rgdParams;
			}
		}
		public int BinaryFeats
		{
			get
			{
				return m_iBinaryFeats;
			}
		}
	}
}
