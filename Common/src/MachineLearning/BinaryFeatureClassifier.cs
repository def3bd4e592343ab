using System;
using System.IO;
using System.Collections.Generic;
using Common.Text;
using Common.IO;
using Common.Collections;
using Common.Utils;
using Common.Numeric;
using Common.Optimization;

// A set of classes/functions for training and scoring of polychotomous max ent classifiers
// using algorithms and data representations that are sensible when there are 
// a large number of candidate classes for each x (for example, part-of-speech
// tagging or semantic role labeling).

// The utilities for training here are very low-level, and assume that users already 
// have code to extract candidate classes and discretized features.

namespace Common.MachineLearning
{
	#region classes for logistic regression with binary-value features -- intended to be memory-efficient
	public class BinaryFeatureDataset : IDifferentiableFunction
	{
		public BinaryFeatureDataset(string s)
			: this(SimpleFileReader.Events(s))
		{
		}

		/// <summary>
		/// Each event is stored as a run of feature ids in m_liFeatures. Each distinct (feature,
		/// target) pair, found through the sorted temp file, becomes one parameter.
		/// </summary>
		public BinaryFeatureDataset(IEnumerable<IBinaryFeatureEvent> i)
		{
			string sTemp = Utils.Shell.GetTempFile();
			string sSorted = sTemp + ".sorted";
			try
			{
				using (StreamWriter sw = new StreamWriter(sTemp))
				{
					foreach (IBinaryFeatureEvent bfe in i)
					{
						CompactEvent ce = new CompactEvent();
						ce.Target = m_vocabTargets[bfe.Target];
						ce.FirstFeature = m_liFeatures.Count;

						foreach (string sFeat in bfe.Features)
						{
							int iFeature = m_vocabFeatures[sFeat];
							// save for training:
							m_liFeatures.Add(iFeature);
							// for sorting and accumulating
							sw.WriteLine(iFeature + " " + ce.Target);
						}

						m_lce.Add(ce);
					}

					// put a terminator
					CompactEvent ceTerm = new CompactEvent();
					// The terminator's FirstFeature closes the last real event's range, so event i
					// spans [m_lce[i].FirstFeature, m_lce[i+1].FirstFeature).
					ceTerm.Target = -1;
					ceTerm.FirstFeature = m_liFeatures.Count;
					m_lce.Add(ceTerm);
				}

				// The loop below needs lines ascending by feature id, with equal lines adjacent so
				// that UniqEnum drops repeated pairs.
				SortFile.Sort(sTemp, sSorted, false, true, false);

				// build the model data structures: one from feats to targets, one from targets to feats
				// just using cumulative sums for space efficiency

				int iPrevFeat = 0;
				// Feature f's targets are m_liTargets[m_liTargetsForFeature[f] ..
				// m_liTargetsForFeature[f+1]). For example, feature 0 with targets {2,5}, feature
				// 1 with none and feature 2 with {1} give offsets [0,2,2,3] and targets [2,5,1].
				m_liTargetsForFeature.Add(0);
				int iFeat;
				int iTarget;

				foreach (string s in UniqEnum<string>.E(FileEnum.GetLines(sSorted)))
				{
					GetFeatureTarget(s, out iFeat, out iTarget);
					// A feature with no lines gets an empty range by repeating the current offset.
					for (; iPrevFeat < iFeat; iPrevFeat++)
						m_liTargetsForFeature.Add(m_liTargets.Count);
					m_liTargets.Add(iTarget);
				}
				// Pads to the vocab size plus one, so f+1 is a valid offset for every feature,
				// including trailing ones never seen.
				while (m_liTargetsForFeature.Count <= m_vocabFeatures.Count)
					m_liTargetsForFeature.Add(m_liTargets.Count);


			}
			finally
			{
				File.Delete(sTemp);
				if (File.Exists(sSorted))
					File.Delete(sSorted);
			}
		}

		public int Dimension { get { return m_liTargets.Count; } }

		public BinaryFeaturePolychotClassifier CreateClassifier(double[] rgdParams)
		{
			return new BinaryFeaturePolychotClassifier(m_vocabFeatures, m_vocabTargets,
				m_liTargetsForFeature, m_liTargets, rgdParams);
		}

		public double ValueAt(double[] rgdParams, double[] rgdGradient)
		{
			return LogLikelihood(rgdParams, rgdGradient);
		}
		/// <summary>
		/// Returns the negative log-likelihood, summing the log normalizer minus the true score
		/// over events, for minimizing. The gradient is added to rather than overwritten, so the
		/// caller must zero it first.
		/// </summary>
		public double LogLikelihood(double[] rgdParams, double[] rgdGradient)
		{
			double dLL = 0.0;
			double[] rgdScores = new double[m_vocabTargets.Count];

			// for all example events
			for (int i = 0; i < m_lce.Count - 1; i++)  // last one is terminator, so skip it
			{
				CompactEvent ce0 = m_lce[i];
				CompactEvent ce1 = m_lce[i + 1];

				// compute score vector for this event
				System.Array.Clear(rgdScores, 0, rgdScores.Length);
				for (int j = ce0.FirstFeature; j < ce1.FirstFeature; j++)
				{
					for (int k = m_liTargetsForFeature[m_liFeatures[j]]; k < m_liTargetsForFeature[m_liFeatures[j] + 1]; k++)
					{
						int iTarget = m_liTargets[k];
						rgdScores[iTarget] += rgdParams[k];
					}
				}

				// true score contributes to LL
				dLL -= rgdScores[ce0.Target];

				// normalize to probabilities by dividing by scores by sum(exp(scores))
				double dSoftMax = MyMath.SoftMax(rgdScores);
				for (int j = 0; j < rgdScores.Length; j++)
					rgdScores[j] = Math.Exp(rgdScores[j] - dSoftMax);

				// the probability mass contributes to LL with sume(exp(scores))
				dLL += dSoftMax;

				// compute gradient
				for (int j = ce0.FirstFeature; j < ce1.FirstFeature; j++)
				{
					for (int k = m_liTargetsForFeature[m_liFeatures[j]]; k < m_liTargetsForFeature[m_liFeatures[j] + 1]; k++)
					{
						int iTarget = m_liTargets[k];
						// The partial derivative is P(target), minus 1 when the pair's target is
						// the event's true target.
						rgdGradient[k] += rgdScores[iTarget];
						if (iTarget == ce0.Target)
							rgdGradient[k] -= 1.0;
					}
				}
			}

			return dLL;
		}

		/// <summary>
		/// Maps a parameter index back to the feature whose offset range holds it.
		/// </summary>
		public int FeatureFromIndex(int iIndex)
		{
			if (m_liTargetsForFeature.Count == 0)
				throw new Exception("Empty dataset!");

			// binary search
			int iLeft = 0;
			int iRight = m_liTargetsForFeature.Count - 1;
			while (iLeft <= iRight)
			{
				int iMiddle = iLeft + (iRight - iLeft) / 2;
				int i = iIndex - m_liTargetsForFeature[iMiddle];
				if (i == 0)
					return iMiddle;
				else if (i < 0)
					iRight = iMiddle - 1;
				else
					iLeft = iMiddle + 1;
			}

			// the left-over right marker is the feature whose range contains the point.
			return iRight;
		}
		public int TargetFromIndex(int iIndex)
		{
			return m_liTargets[iIndex];
		}

		/// <summary>
		/// Lines are "feature target", split at the first space.
		/// </summary>
		private void GetFeatureTarget(string sLine, out int iFeat, out int iTarget)
		{
			int i = sLine.IndexOf(' ');
			iFeat = int.Parse(sLine.Substring(0, i));
			iTarget = int.Parse(sLine.Substring(i + 1));
		}

		protected class CompactEvent
		{
			// index into feature array where features for this event begin
			public int FirstFeature;
			// the index of the target
			public int Target;
		}

		protected Vocab m_vocabFeatures = new Vocab();
		protected Vocab m_vocabTargets = new Vocab();
		protected ChunkedArray<CompactEvent> m_lce = new ChunkedArray<CompactEvent>(1000);
		protected ChunkedArray<int> m_liFeatures = new ChunkedArray<int>(66560);
		protected ChunkedArray<int> m_liTargetsForFeature = new ChunkedArray<int>(66560);
		protected ChunkedArray<int> m_liTargets = new ChunkedArray<int>(66560);
	}

	public class BinaryFeaturePolychotClassifier
	{
		public BinaryFeaturePolychotClassifier(Vocab vocabFeatures, Vocab vocabTargets,
			IEnumerable<int> iiTargetsForFeature, IEnumerable<int> iiTargets, IEnumerable<double> idParams)
		{
			m_vocabFeatures = new Vocab(vocabFeatures);
			m_vocabTargets = new Vocab(vocabTargets);
			m_liTargetsForFeature = new List<int>(iiTargetsForFeature);
			m_liTargets = new List<int>(iiTargets);
			m_ldParams = new List<double>(idParams);
		}

		public BinaryFeaturePolychotClassifier(TextReader tr) { throw new Exception("NYI"); }
		public void Save(TextWriter tw) { throw new Exception("NYI"); }

		public void ComputeDistribution(IEnumerable<string> isFeats, List<double> ldProbs)
		{
			// initialize to all zeros
			for (int i = 0; i < ldProbs.Count; i++)
				ldProbs[i] = 0.0;
			// Grows the list to one slot per target; existing entries are reused in place.
			while (ldProbs.Count < m_vocabTargets.Count)
				ldProbs.Add(0.0);

			// aggregate scores for each target
			foreach (string sFeat in isFeats)
			{
				int iFeat = m_vocabFeatures[sFeat];
				// Feature ids beyond the trained offset table have no parameters and are skipped.
				if (iFeat + 1 >= m_liTargetsForFeature.Count)
					continue;
				for (int i = m_liTargetsForFeature[iFeat]; i < m_liTargetsForFeature[iFeat + 1]; i++)
				{
					int iTarget = m_liTargets[i];
					ldProbs[iTarget] += m_ldParams[i];
				}
			}

			// convert to probs
			double dSoftMax = MyMath.SoftMax(ldProbs);
			for (int i = 0; i < ldProbs.Count; i++)
				ldProbs[i] = Math.Exp(ldProbs[i] - dSoftMax);
		}

		public Vocab TargetVocab
		{
			get
			{
				return m_vocabTargets;
			}
		}

		protected Vocab m_vocabFeatures;
		protected Vocab m_vocabTargets;
		protected List<int> m_liTargetsForFeature;
		protected List<int> m_liTargets;
		protected List<double> m_ldParams;
	}
	#endregion

}
