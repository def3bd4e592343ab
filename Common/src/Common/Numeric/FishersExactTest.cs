using System;
using Common.Collections;

namespace Common.Numeric
{
	/// <summary>
	/// Class for doing Fisher's Exact Test
	/// </summary>
	public class FishersExactTest
	{
		/// <summary>
		/// Parameterless form leaves m_nEvents at 0, so its threshold is 0 and isFisherRareEvent
		/// should only be called on instances built with an event count.
		/// </summary>
		public FishersExactTest()
		{
		}

		private readonly int m_nEvents;
		private readonly double m_dThreshold;

		/// <summary>A test over nEvents events (e.g. sentence pairs).</summary>
		public FishersExactTest(int nEvents)
		{
			m_nEvents = nEvents;
			// Computed once: the log p-value of a pair seen once on each side and once together,
			// which isFisherRareEvent compares against.
			m_dThreshold = LogprobOfNullHyp(nEvents, 1, 1, 1);
		}

		/// <summary>
		/// Whether (source count, target count, joint count) is no more significant than a pair seen once on
		/// each side and once together: its p-value under independence is at least 1 / nEvents.
		/// </summary>
		public bool isFisherRareEvent(Triple<int, int, int> counts)
		{
			// The 1e-9 slack keeps a triple equal to (1, 1, 1) counted as rare despite rounding.
			return LogprobOfNullHyp(m_nEvents, counts.First, counts.Second, counts.Third) >= m_dThreshold - 1e-9;
		}

		/// <summary>
		/// Log of the one-sided p-value: the probability, given the marginals, of a joint count of
		/// jointCount or more.
		/// </summary>
		public static double LogprobOfNullHyp(int totalEvents, int sourceMarginalCount, int targetMarginalCount, int jointCount)
		{
			double conditionalP = HypergeometricLogprob(totalEvents, sourceMarginalCount, targetMarginalCount, jointCount);
			double totalP = conditionalP;
			// Each term comes from the previous one by the ratio (s-ji+1)(t-ji+1) /
			// (ji(N-s-t+ji)); e.g. N=10, s=t=2, going from j=1 to 2 multiplies by 1/16.
			for (int ji = jointCount + 1; ji <= Math.Min(sourceMarginalCount, targetMarginalCount); ji++)
			{
				double num = (double)(sourceMarginalCount - ji + 1) * (double)(targetMarginalCount - ji + 1);
				double denom = (double)ji * (double)(totalEvents - sourceMarginalCount - targetMarginalCount + ji);
				double cJi = conditionalP + Math.Log(num / denom);
				bool added;
				totalP = LogAdd(totalP, cJi, out added);
				// Stops at the first term LogAdd reports as too small to change the total; later
				// terms are not summed.
				if (!added)
					break;
				conditionalP = cJi;
			}
			return totalP;
		}

		/// <summary>
		/// Log hypergeometric probability of joint count j with row sums s, N-s and column sums t,
		/// N-t. Every cell must be 0 or more, or LogGamma throws.
		/// </summary>
		private static double HypergeometricLogprob(int N, int s, int t, int j)
		{
			int countAB = j;
			int countAnotB = s - j;
			int countBnotA = t - j;
			int countNotAnotB = N - countAB - countAnotB - countBnotA;

			return LogFactorial(countAB + countAnotB) + LogFactorial(countBnotA + countNotAnotB)
				 + LogFactorial(countAB + countBnotA) + LogFactorial(countAnotB + countNotAnotB)
				 // assumes total events > source/target events
				 - LogFactorial(countAB) - LogFactorial(countAnotB) - LogFactorial(countBnotA) - LogFactorial(countNotAnotB) - LogFactorial(N);
		}

		/// <summary>
		/// Works in logs so large counts do not overflow; N below 0 reaches LogGamma(0) and throws.
		/// </summary>
		private static double LogFactorial(int N)
		{
			return LogGamma(N + 1);
		}

		protected static double sqrt2PI = Math.Sqrt(2 * Math.PI);
		/// <summary>
		/// Series coefficients for LogGamma; entry i (from 1) is divided by f + i, so order
		/// matters.
		/// </summary>
		protected static double[] GammaConsts = new double[]{   1.000000000190015, 
		                                               76.18009172947146, 
		                                              -86.50532032941678, 
		                                             24.01409824083091, 
		                                              -1.231739572450155, 
		                                               0.001208650973866179, 
		                                              -0.000005395239384953 };

		/// <summary>
		///   Code taken from "Numerical recipes in C", page 219
		/// </summary>
		private static double LogGamma(double f)
		{
			if (Double.IsInfinity(f) || Double.IsNaN(f) || f <= 0.0)
				throw new Exception("LnGamma requires positive input");

			// ln Gamma(f) is approximated as (f+0.5)ln(f+5.5) - (f+5.5) + ln(sqrt(2 pi) * sum /
			// f).
			double one = (f + 0.5) * Math.Log(f + 5.5) - (f + 5.5);
			double sum = GammaConsts[0];
			for (int i = 1; i < GammaConsts.Length; i++)
				sum += GammaConsts[i] / (f + i);

			double two = one + Math.Log(sqrt2PI * sum / f);
			if (Double.IsInfinity(two) || Double.IsNaN(two))
				throw new Exception("Internal error in LnGamma!");

			return two;
		}

		/// <summary>
		/// Returns log(exp(a) + exp(b)); changed is true only when the smaller term moved the
		/// result.
		/// </summary>
		private static double LogAdd(double a, double b, out bool changed)
		{
			changed = false;
			if (a < b)
			{
				double temp = a;
				a = b;
				b = temp;
			}

			// If a is infinite, return it immediately: adding b cannot change it,
			// and the computation below would otherwise produce NaN.
			if (Double.IsInfinity(a))
				return a;

			double negdiff = b - a;
			// exp(-20) is about 2e-9, so the smaller term is dropped and changed stays false.
			if (negdiff < -20)
				return a; // B insignificant compared to A, avoid anti-precision loss 
			changed = true;
			return a + Math.Log(1.0 + Math.Exp(negdiff));
		}
	}
}
