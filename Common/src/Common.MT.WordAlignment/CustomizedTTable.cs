/*
 * Builds a translation table whose per-target probabilities come from a log-linear model over
 * features of each source/target word pair. The corpus constructor adds one co-occurrence per
 * sentence pair to each cell, scores every cell with Fisher's exact test, records frequency
 * buckets, Unicode-category signatures and edit distances, then zeroes the counts so they can be
 * refilled. Each call to ComputeNormalizedProbsFromCounts groups the current counts by target word
 * and fits feature weights with RProp, starting from the previous call's weights. It then rewrites
 * every probability cell from those weights. Cells follow the base layout: m_rgiTgt[t] to
 * m_rgiTgt[t+1] spans target t's cells, and m_rgiSrcOffset gives each cell's source word.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Text;
using Common.IO;
using Common.Collections;
using Common.Optimization;
using Common.MachineLearning;
using Common.Utils;
using Common.Numeric;

namespace Common.MT.WordAlignment
{
	public class FeaturizedTTable : BinarySearchTTableStorage, ITTableStorage2
	{
		protected ModelOneCorpus m_moc;
		protected Vocab m_featureVocab;
		public int[] m_srcFreqBucket;
		public int[] m_tgtFreqBucket;

		protected double[] m_prevParams;
		protected double[] m_fishers;
		protected double[] m_srcFisherMax;
		protected double[] m_tgtFisherMax;
		protected string[] m_srcSigs;
		protected string[] m_tgtSigs;
		/// <summary>
		/// Edit distance between the source and target strings of each cell, indexed like
		/// m_rgfProb.
		/// </summary>
		protected int[] m_distances;
		/// <summary>
		/// Per-cell binary feature ids, built by ExtractFeatures on the first visit to a cell and
		/// reused on later calls.
		/// </summary>
		protected int[][] m_binFeats;
		protected KeyValuePair<int, double>[][] m_realFeats;

		public FeaturizedTTable(ModelOneCorpus c)
			: base(c)
		{
			m_moc = c;
			m_featureVocab = new Vocab(false);
			m_srcFreqBucket = new int[c.SourceVocab.Count];
			m_tgtFreqBucket = new int[c.TargetVocab.Count];

			using (var t = new Timer("computing Fisher's"))
			{
				int[] srcFreq = new int[c.SourceVocab.Count];
				int[] tgtFreq = new int[c.TargetVocab.Count];
				m_srcFisherMax = new double[c.SourceVocab.Count];
				m_tgtFisherMax = new double[c.TargetVocab.Count];
				int sents = 0;
				// Each pair counts as one sentence for the Fisher test, and every source entry is
				// crossed with every target entry of that pair.
				foreach (var pair in c.Pairs())
				{
					sents++;
					foreach (var srcw in pair.Source())
					{
						srcFreq[srcw.First]++;
						// srcFreq counts entries, while the bucket array first sums each entry's
						// Second value; it is turned into a bucket further down.
						m_srcFreqBucket[srcw.First] += srcw.Second;
						foreach (var tgtw in pair.Target())
						{
							AddToC(srcw.First, tgtw.First, 1);
						}
					}
					foreach (var tgtw in pair.Target())
					{
						tgtFreq[tgtw.First]++;
						m_tgtFreqBucket[tgtw.First] += tgtw.Second;
					}
				}
				m_fishers = new double[m_rgfProb.Length];
				for (int tgt = 0; tgt < m_rgiTgt.Length - 1; tgt++)
				{
					for (int pos = m_rgiTgt[tgt]; pos < m_rgiTgt[tgt + 1]; pos++)
					{
						int src = m_rgiSrcOffset[pos];
						m_fishers[pos] = -FishersExactTest.LogprobOfNullHyp(sents, srcFreq[src], tgtFreq[tgt], (int)m_rgfC[pos]);
						// Values below 1e-10 are floored before the log, so the per-word maxima
						// stay finite.
						double v = Math.Log(Math.Max(1e-10, m_fishers[pos]));
						m_srcFisherMax[src] = Math.Max(m_srcFisherMax[src], v);
						m_tgtFisherMax[tgt] = Math.Max(m_tgtFisherMax[tgt], v);
						m_rgfC[pos] = 0f; // clear m_rgfC because we will refill it
					}
				}
			}
			using (Timer t = new Timer("Computing sigs"))
			{
				m_srcSigs = new string[c.SourceVocab.Count];
				m_tgtSigs = new string[c.TargetVocab.Count];
				for (int w = 0; w < c.SourceVocab.Count; w++)
				{
					// Overwrites the summed frequency with its bucket in place, so after this loop
					// the array holds buckets, not sums.
					m_srcFreqBucket[w] = FreqBucket(m_srcFreqBucket[w]);
					m_srcSigs[w] = Sig(c.SourceVocab[w]);
				}
				for (int w = 0; w < c.TargetVocab.Count; w++)
				{
					m_tgtFreqBucket[w] = FreqBucket(m_tgtFreqBucket[w]);
					m_tgtSigs[w] = Sig(c.TargetVocab[w]);
				}
			}
			for (int i = 0; i < 10; i++) Console.WriteLine("{0} -> {1} {2}", c.SourceVocab[i], m_srcFreqBucket[i], Sig(c.SourceVocab[i]));
			for (int i = 0; i < 10; i++) Console.WriteLine("{0} -> {1} {2}", c.TargetVocab[i], m_tgtFreqBucket[i], Sig(c.TargetVocab[i]));
			using (var t = new Timer("Computing distances"))
			{
				m_distances = new int[this.m_rgfProb.Length];
				for (int tgt = 0; tgt < m_rgiTgt.Length - 1; tgt++)
				{
					for (int pos = m_rgiTgt[tgt]; pos < m_rgiTgt[tgt + 1]; pos++)
					{
						int src = m_rgiSrcOffset[pos];
						m_distances[pos] = EditDistance.Distance(c.SourceVocab[src], c.TargetVocab[tgt]);
					}
				}
			}
			m_binFeats = new int[m_rgfProb.Length][];
			m_realFeats = new KeyValuePair<int, double>[m_rgfProb.Length][];
		}

		private int FreqBucket(int i)
		{
			return Statics.TopBits(i, 3);
		}

		public FeaturizedTTable(SerializationBuffer sb)
			: base(sb)
		{
		}

		#region ITTableStorage2 Members

		/// <summary>
		/// Each target word becomes a group whose examples are its candidate source words, each
		/// weighted by its current count, and the group's total count is passed as the group
		/// weight.
		/// </summary>
		void ITTableStorage2.ComputeNormalizedProbsFromCounts(double addLambda, int outcomes)
		{
			int lastFinished = 0;

			FeaturizedEMDataset d = new FeaturizedEMDataset();
			d.BeginTraining();
			for (int tgt = 0; tgt < m_rgiTgt.Length - 1; tgt++)
			{
				// Progress is printed only once more than 10000 cells have passed since the last
				// report.
				if (m_rgiTgt[tgt] - lastFinished > 10000)
				{
					Console.Out.Write("{0} / {1}   \r", m_rgiTgt[tgt], m_rgfC.Length - 1);
					Console.Out.Flush();
					lastFinished = m_rgiTgt[tgt];
				}
				double denom = 0d;
				for (int pos = m_rgiTgt[tgt]; pos < m_rgiTgt[tgt + 1]; pos++)
				{
					denom += m_rgfC[pos];
				}

				d.BeginGroup(denom);
				for (int pos = m_rgiTgt[tgt]; pos < m_rgiTgt[tgt + 1]; pos++)
				{
					d.BeginExample(m_rgfC[pos]);
					ExtractFeatures(m_rgiSrcOffset[pos], tgt, pos, m_rgfC[pos],
						new Action<int>((f) =>
						{
							d.AddBinaryFeature(f);
						}),
						new Action<int, double>((f, v) =>
						{
							d.AddRealFeature(f, v);
						}));
					d.EndExample();
				}
				d.EndGroup();
			}

			Console.WriteLine();
			d.EndTraining();
			
			RProp p = new RProp();

			// Weights carry over between calls and are reset to 1 only on the first call or when
			// the feature count has changed, for example when a new edit-distance bucket appears.
			if (m_prevParams == null || m_prevParams.Length != d.Dimension)
			{
				var vec = new double[d.Dimension];
				for (int i = 0; i < d.Dimension; i++) vec[i] = 1;
				if (d.RealFeatures >= 2)
				{
					vec[d.BinaryFeatures] = 0.038122110450421;
					vec[d.BinaryFeatures + 1] = 0.749961222182256;
				}
				m_prevParams = vec;
			}
			
			d.AddL0 = false;

			// Minimizes the dataset objective under a Gaussian prior (wrapper argument 100),
			// starting from m_prevParams; the result becomes the starting point for the next call.
			double[] vec2 = p.Minimize(new LogGaussianPriorWrapper(d, 100), 0.01d, m_prevParams);
			m_prevParams = vec2;

			// Prints the 20 largest-magnitude weights of each feature family, where the family is
			// the name up to '=', so all 'edit dist = k' weights are listed together.
			foreach (var g in Range(0, d.BinaryFeatures, 1).Select(i => new KeyValuePair<string, double>(m_featureVocab[i], m_prevParams[i])).GroupBy(kvp => BeforeEqual(kvp.Key)))
			{
				foreach (var kvp in g.OrderByDescending(kvp => Math.Abs(kvp.Value)).Take(20))
				{
					Console.WriteLine("{0:0.0000}\t{1}", kvp.Value, kvp.Key);
				}
			}

			if (d.RealFeatures > 0)
			{
				Console.WriteLine("RealParams = {0}", Range(d.BinaryFeatures, d.Dimension, 1).Select(i => m_prevParams[i]).Select(x => x.ToString()).Aggregate((x, y) => x + ", " + y));
			}
			// Parameter layout: binary feature ids index the vector directly, and real feature f
			// sits at BinaryFeatures + f.
			int b = d.BinaryFeatures;

			for (int tgt = 0; tgt < m_rgiTgt.Length - 1; tgt++)
			{
				double max = double.NegativeInfinity;
				for (int pos = m_rgiTgt[tgt]; pos < m_rgiTgt[tgt + 1]; pos++)
				{
					double x = 0d;
					// A cell's score is the sum of its binary weights plus weight[b] times the log
					// count (real feature 0).
					ExtractFeatures(m_rgiSrcOffset[pos], tgt, pos, m_rgfC[pos], (f) => { x += m_prevParams[f]; }, (f, v) => { x += m_prevParams[f + b] * v; });
					m_rgfProb[pos] = (float)x;
					// Each score is later exponentiated relative to the value that MyMath.SoftMax
					// accumulates across the group.
					max = MyMath.SoftMax(max, x);
				}
				for (int pos = m_rgiTgt[tgt]; pos < m_rgiTgt[tgt + 1]; pos++)
				{
					m_rgfProb[pos] = (float)Math.Exp(m_rgfProb[pos] - max);
				}
			}
		}

		/// <summary>
		/// Returns the text before the first '=', or the whole string when there is none; for
		/// example 'edit dist = 3' gives 'edit dist '.
		/// </summary>
		public static string BeforeEqual(string s)
		{
			int idx = s.IndexOf('=');
			if (idx == -1) return s;
			return s.Substring(0, idx);
		}

		/// <summary>
		/// Lazy counting sequence; when min is below exclusiveMax, a step of zero or less never
		/// ends.
		/// </summary>
		public static IEnumerable<int> Range(int min, int exclusiveMax, int step)
		{
			for (int i = min; i < exclusiveMax; i += step) yield return i;
		}


		#endregion

		private string Prefix(string s, int len)
		{
			if (s.Length > len) return s.Substring(0, len) + "...";
			return s;
		}
		/// <summary>
		/// Joins the distinct Unicode categories of the characters in first-seen order, for example
		/// 'Ab1' gives 'UppercaseLetter-LowercaseLetter-DecimalDigitNumber'; null or empty input
		/// gives an empty string.
		/// </summary>
		private string Sig(string s)
		{
			if (string.IsNullOrEmpty(s)) return "";
			return s
				.Select(c => char.GetUnicodeCategory(c))
				.Distinct()
				.Select(cat => cat.ToString())
				.Aggregate((x, y) => x + "-" + y);
		}

		/// <summary>
		/// The log count, floored at 1e-10 so a zero count gives about -23.03, is real feature 0.
		/// It is recomputed on every call because counts change between iterations, while binary
		/// features depend only on the word pair and are built once per pairid.
		/// </summary>
		private void ExtractFeatures(int src, int tgt, int pairid, float count, Action<int> addBinaryFeat, Action<int, double> addRealFeat)
		{
			addRealFeat(0, (Math.Log(Math.Max((double)count, 1e-10))));
			if (m_binFeats[pairid] == null)
			{
				List<int> binary = new List<int>();
				List<KeyValuePair<int, double>> real = new List<KeyValuePair<int, double>>();
				string sSrc = m_moc.SourceVocab[src];
				string sTgt = m_moc.TargetVocab[tgt];

				// Identical strings (distance 0) get an 'identity' feature on top of 'edit dist =
				// 0'.
				if (m_distances[pairid] == 0) binary.Add(m_featureVocab["identity"]);
				int maxFreq = Math.Max(m_srcFreqBucket[src], m_tgtFreqBucket[tgt]);
				// Distance is scaled by 20 over the combined length using integer division; for
				// example 'house' and 'haus' have distance 2, giving 2*20/9 = 4 and the feature
				// 'edit dist = 4'. A scaled distance above 5 adds no feature.
				int dist = m_distances[pairid] * 20 / (sSrc.Length + sTgt.Length);
				if (dist <= 5)
				{
					binary.Add(m_featureVocab["edit dist = " + dist]);
				}

				m_binFeats[pairid] = binary.ToArray();
			}
			foreach (int f in m_binFeats[pairid])
			{
				addBinaryFeat(f);
			}
		}
	}
}
