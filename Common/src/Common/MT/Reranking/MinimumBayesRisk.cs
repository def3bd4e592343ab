/*
 * Picks, for each list of scored hypothesis strings, the one with the least expected BLEU loss
 * against the others, and searches for the score scale whose picks give the best corpus BLEU.
 * BleuFindScaleFactor sweeps scales and runs BleuMBR per sentence on eight threads. BleuMBR maps
 * tokens to integer ids and hands them to MinimumRiskIndex, which rescales the scores into a
 * normalized distribution and picks the hypothesis with the lowest Risk. BleuLoss supplies the
 * smoothed loss closures. The static Debug, LaplaceSmoothingConstant and NgramLength fields are
 * shared by every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Collections;
using Common.Numeric;
using Common.MT.BLEU;
using Common.Text;
using System.Threading;

namespace Common.MT.Reranking
{
	public class MinimumBayesRisk
	{

		public static bool Debug = false;

		public static double LaplaceSmoothingConstant = 0.01;
		public static int NgramLength = 4;

		private static Func<KeyValuePair<string, double>, double> wl = null;

		public static double BleuFindScaleFactor(List<Pair<List<string>, List<KeyValuePair<string, double>>>> refsAndHyps, bool printScores)
		{
			Argmax<double, double> ax = new Argmax<double, double>();

			if (printScores)
			{
				BleuFeatures baseline = new BleuFeatures(4);
				foreach (Pair<List<string>, List<KeyValuePair<string, double>>> refHyps in refsAndHyps)
				{
					string hyp = refHyps.Second.OrderByDescending(p2 => p2.Value).First().Key;
					baseline.Add(new BleuFeatures(4, hyp, refHyps.First.ToArray(), BleuFeatures.ReferenceLength.Average));
				}
				Console.WriteLine("baseline BLEU = {0}", baseline.AbbrevFeatures());
			}


			// Four steps per doubling, so scales run 1, 1.19, 1.41, 1.68, 2, and so on up to 128.
			double factor = Math.Sqrt(Math.Sqrt(2));
			for (double smallScale = 1; smallScale <= 128; smallScale *= factor)
			{
				var bf = new BleuFeatures(4);
				// Each thread takes the items whose 1-based position j leaves remainder my_rank
				// mod 8, so item 8 goes to rank 0.
				int stride = 8;
				List<Thread> threads = new List<Thread>();
				int remaining = stride;
				for (int rank = 0; rank < stride; rank++)
				{
					// Copied so each lambda captures its own rank, not the shared loop variable.
					int my_rank = rank;
					Thread t = new Thread(() =>
					{
						int j = 0;
						foreach (var refAndHyps in refsAndHyps)
						{
							j++;
							if (j % stride == my_rank)
							{
								if (my_rank == 0)
									Console.Error.Write("{0}  \r", j);
								Console.Error.Flush();
								int mbr = BleuMBR(refAndHyps.Second, smallScale);
								BleuFeatures f = new BleuFeatures(4, refAndHyps.Second[mbr].Key, refAndHyps.First.ToArray(), BleuFeatures.ReferenceLength.Average);
								// bf is shared by all threads.
								lock (bf)
								{
									bf.Add(f);
								}
							}
						}
						Interlocked.Decrement(ref remaining);
					});
					t.Start();
					threads.Add(t);
				}
				// All threads must finish before bf is scored.
				foreach (Thread t in threads)
					t.Join();

				// ax keeps the scale with the highest BLEU.
				ax.Update(bf.BleuScore(), smallScale);
				if (printScores)
					Console.WriteLine("scale={0,20}\tBLEU={1}", smallScale, bf.AbbrevFeatures());
			}
			return ax.Backtrace;
		}


		public static int BleuMBR(List<KeyValuePair<string, double>> hyps, double scaleFactor)
		{
			// A fresh Vocab per call, so ids match only within this one list.
			Vocab v = new Vocab();
			var hypsAsInts = hyps.Select(h => new KeyValuePair<List<int>, double>(VocabUtils.Tokenize(h.Key, v).ToList(), h.Value)).ToList();
			return MinimumRiskIndex(hypsAsInts, BleuLoss, scaleFactor);
		}

		public static int MinimumRiskIndex<T>(List<KeyValuePair<T, double>> hyps, Func<T, Func<T, double>> loss, double scaleFactor)
		{
			var hypsPrime = NormalizeDistribution(hyps, scaleFactor).ToList();
			return MinimumRiskIndex(hypsPrime, loss);
		}

		public static int MinimumRiskIndex<T>(List<KeyValuePair<T, double>> hyps, Func<T, Func<T, double>> loss)
		{
			// Each hypothesis acts as a reference, paired with its probability.
			var collapsedLosses = hyps.Select(kvp => new KeyValuePair<Func<T, double>, double>(loss(kvp.Key), kvp.Value)).ToList();
			var ax = new Argmax<double, int>();
			for (int i = 0; i < hyps.Count; i++)
			{
				double r = Risk(hyps[i].Key, collapsedLosses);
				if (Debug)
					Console.WriteLine("  {0}", r);
				// Risk is negated so the argmax picks the minimum.
				ax.Update(-r, i);
			}
			return ax.Backtrace;
		}

		public static double Risk<T>(T t, List<KeyValuePair<Func<T, double>, double>> lossesAndProbs)
		{
			return lossesAndProbs.Select(p => p.Value * p.Key(t)).Sum();
		}

		public static IEnumerable<KeyValuePair<T, double>> NormalizeDistribution<T>(IEnumerable<KeyValuePair<T, double>> items, double scaleFactor)
		{
			double Z = MyMath.SoftMax(items.Select(p => p.Value * scaleFactor).ToList());
			// Z is subtracted in the exponent, so it works as the log normalizer.
			return items.Select(p => new KeyValuePair<T, double>(p.Key, Math.Exp(p.Value * scaleFactor - Z)));
		}



		public static Func<List<int>, double> BleuLoss(List<int> refWords)
		{
			BleuMachine bm = new BleuMachine(new List<int>[] { refWords }, NgramLength, null);
			return (List<int> hypWords) =>
			{
				BleuFeatures f = bm.ComputeFeats(hypWords);
				// Starting at 1 leaves unigrams unsmoothed; e.g. 0 of 5 matched bigrams becomes
				// 0.01 over 5.02.
				for (int i = 1; i < NgramLength; i++)
				{
					f.MatchedNGrams[i] += LaplaceSmoothingConstant;
					f.NGrams[i] += 2 * LaplaceSmoothingConstant;
				}
				if (Debug)
					Console.WriteLine(f.AbbrevFeatures());
				return 1 - f.BleuScore();
			};
		}



	}
}
