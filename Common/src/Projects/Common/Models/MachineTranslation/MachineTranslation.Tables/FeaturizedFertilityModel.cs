/*
 * Keeps, per word index, a distribution over fertilities 0 to MAX_FERTILITY - 1, where the last
 * bucket also absorbs every larger fertility. Callers add fractional counts with
 * AddToFractionalCount. RecomputeProbs then fits a log-linear model to those counts with RProp
 * under a Gaussian prior, stores normalized probabilities per word and clears the counts for the
 * next round. Before that, or for a word with no row, FertilityProb answers from a Poisson table
 * with mean 1.
 */
using System;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Collections.Generic;

using Common;
using Common.Text;
using Common.IO;
using Common.MachineLearning;
using Common.Numeric;
using Common.Optimization;

namespace Common.MT.WordAlignment
{
	public class FeaturizedFertilityModel : IFertilityModel
	{
		public const int MAX_FERTILITY = 9;

		bool fInit = false;
		Vocab m_binFeatVocab = new Vocab();
		Vocab m_realFeatVocab = new Vocab();
		public Vocab m_vocab;
		public int[] m_freqBucket;
		public double[] m_params;
		double dPoissonMean = 1.0;
		double[] rgdPoissonProb = new double[MAX_FERTILITY];
		/// <summary>
		/// Fills the Poisson table for fertilities 0 to 7 and gives the last bucket the remaining
		/// mass, so the table sums to one; with mean 1 the first entries are about 0.368, 0.368 and
		/// 0.184.
		/// </summary>
		public FeaturizedFertilityModel()
		{
			double sum = 0;
			for (int i = 0; i < MAX_FERTILITY - 1; i++)
				sum += rgdPoissonProb[i] = PoissonProb(i, dPoissonMean);
			rgdPoissonProb[MAX_FERTILITY - 1] = 1.0 - sum;
		}

		/// <summary>
		/// Reads fields in the order SaveBinary writes them and marks the model initialized, so
		/// FertilityProb uses the loaded per-word probabilities.
		/// </summary>
		public FeaturizedFertilityModel(SerializationBuffer sb)
		{
			if (Debugger.IsAttached) Debugger.Break();
			dPoissonMean = sb.ReadDouble();
			rgdPoissonProb = sb.ReadDoubleArray();
			int c = sb.ReadInt();
			for (int i = 0; i < c; i++)
			{
				Counts c1 = new Counts();
				c1.rgdCounts = sb.ReadDoubleArray();
				c1.rgdProbs = sb.ReadDoubleArray();
				m_lc.Add(c1);
			}
			fInit = true;
		}
		public void SaveBinary(SerializationBuffer sb)
		{
			sb.WriteDouble(dPoissonMean);
			sb.WriteDoubleArray(rgdPoissonProb);
			sb.WriteInt(m_lc.Count);
			for (int i = 0; i < m_lc.Count; i++)
			{
				sb.WriteDoubleArray(m_lc[i].rgdCounts);
				sb.WriteDoubleArray(m_lc[i].rgdProbs);
			}
		}

		private double PoissonProb(int k, double dPoissonMean)
		{
			// Evaluates e^-mean * mean^k / k! in log space so the factorial does not overflow.
			return Math.Exp(-dPoissonMean + k * Math.Log(dPoissonMean) - LogFactorial(k));
		}
		private double LogFactorial(int k)
		{
			double ret = 0.0;
			for (int i = 2; i <= k; i++)
				ret += Math.Log(i);
			return ret;
		}

		public double FertilityProb(int iWord, int iFertility)
		{
			// Fertilities above the top bucket share it; for example, 12 reads bucket 8.
			iFertility = Math.Min(iFertility, MAX_FERTILITY - 1);
			if (!fInit || m_lc.Count <= iWord || m_lc[iWord] == null) return rgdPoissonProb[iFertility];
			return m_lc[iWord].rgdProbs[iFertility];
		}
		/// <summary>
		/// Grows the table with empty rows up to iWord, so any non-negative index can be counted.
		/// </summary>
		public void AddToFractionalCount(int iWord, int iFertility, double fracCount)
		{
			while (m_lc.Count <= iWord) m_lc.Add(new Counts());
			iFertility = Math.Min(iFertility, MAX_FERTILITY - 1);
			m_lc[iWord].rgdCounts[iFertility] += fracCount;
		}

		private class Counts
		{
			public double[] rgdCounts = new double[MAX_FERTILITY];
			public double[] rgdProbs = new double[MAX_FERTILITY];
		}
		List<Counts> m_lc = new List<Counts>();

		public void RecomputeProbs()
		{
			fInit = true;

			// Set up the training data.
			FeaturizedEMDataset d = new FeaturizedEMDataset();
			// Each word becomes a group weighted by its total count, and each fertility an example
			// weighted by that fertility's count.
			d.BeginTraining();
			for (int iWord = 0; iWord < m_lc.Count; iWord++)
			{
				Counts c = m_lc[iWord];
				double sum = 0;
				for (int f = 0; f < MAX_FERTILITY; f++) sum += c.rgdCounts[f];
				d.BeginGroup(sum);
				for (int f = 0; f < MAX_FERTILITY; f++)
				{
					d.BeginExample(c.rgdCounts[f]);
					ExtractFeatures(iWord, f, c.rgdCounts[f],
						feat => d.AddBinaryFeature(feat), (feat, val) => d.AddRealFeature(feat, val));
					d.EndExample();
				}
				d.EndGroup();
			}
			d.EndTraining();

			d.AddL0 = false;

			// Make the parameter vector.
			if (m_params == null || m_params.Length != d.Dimension) m_params = new double[d.Dimension];

			// Minimize the objective function.
			RProp rp = new RProp();
			// The earlier parameter vector is reused when its length still matches d.Dimension, so
			// the optimizer starts from the last solution.
			m_params = rp.Minimize(new Common.MachineLearning.LogGaussianPriorWrapper(d, 1.0), .001, m_params);

			// Prints the 20 binary-feature weights of largest magnitude for each group of names
			// keyed by FeaturizedTTable.BeforeEqual.
			foreach (var rgkv in 
				from kvp in FeaturizedTTable.Range(0, d.BinaryFeatures, 1).Select(i => new KeyValuePair<string, double>(m_binFeatVocab[i], m_params[i]))
				group kvp by FeaturizedTTable.BeforeEqual(kvp.Key))
			{
				foreach (KeyValuePair<string, double> kvp in rgkv.OrderByDescending(kvp => Math.Abs(kvp.Value)).Take(20))
					Console.WriteLine("{0:0.0000}\t{1}", kvp.Value, kvp.Key);
			}

			// Real-valued feature weights follow the binary ones in m_params, so their index is
			// offset by b.
			int b = d.BinaryFeatures;

			// Update the m_lc table that stores the fertility probabilities.
			for (int iWord = 0; iWord < m_lc.Count; iWord++)
			{
				Counts c = m_lc[iWord];
				for (int f = 0; f < MAX_FERTILITY; f++)
				{
					double tot = 0;
					ExtractFeatures(iWord, f, c.rgdCounts[f],
						feat => tot += m_params[feat],
						(feat, val) => tot += m_params[feat + b] * val);
					c.rgdProbs[f] = tot;
					// Counts are cleared once read, ready for the next accumulation round.
					c.rgdCounts[f] = 0;
				}
				// Scores become probabilities by subtracting the value MyMath.SoftMax returns and
				// exponentiating.
				double lse = MyMath.SoftMax(c.rgdProbs, MAX_FERTILITY);
				for (int f = 0; f < MAX_FERTILITY; f++) c.rgdProbs[f] = Math.Exp(c.rgdProbs[f] - lse);
			}
		}

		/// <summary>
		/// Emits one binary feature naming the fertility; word and count are not used, so every
		/// word gets the same scores.
		/// </summary>
		private void ExtractFeatures(int word, int fertility, double fracCount, Action<int> addBinaryFeat, Action<int, double> addRealFeat)
		{
			addBinaryFeat(m_binFeatVocab[("fertility = " + fertility)]);
		}

		private string Prefix(string p, int len)
		{
			if (p.Length <= len) return p;
			return p.Substring(0, len) + "...";
		}

		/// <summary>
		/// Writes one tab-separated line per word: its string from v, then its bucket probabilities
		/// to four decimals.
		/// </summary>
		public void WriteModel(IVocab v, string sOutfile)
		{
			using (StreamWriter sw = new StreamWriter(sOutfile))
				for (int i = 0; i < m_lc.Count; i++)
				{
					sw.Write(v[i]);
					foreach (double d in m_lc[i].rgdProbs)
						sw.Write("\t{0:0.0000}", d);
					sw.WriteLine();
				}
		}
	}
}
