/*
 * Orderings in which the better BleuFeatures sorts first: each comparer returns the sign of bf2's
 * value minus bf1's, so a larger value for bf1 gives -1. They differ in what they compare: raw
 * match counts, per-order precisions, the mean precision, or BLEU over the leading orders that
 * have matches.
 */
using System;
using System.Collections.Generic;

namespace Common.MT.BLEU
{
	public class BleuFeaturesComparerLexico : IComparer<BleuFeatures>
	{
		public int Compare(BleuFeatures bf1, BleuFeatures bf2)
		{
			// Higher orders decide first; e.g. matches [5,2] beat [9,1] because the bigram count 2
			// exceeds 1.
			for (int i = bf1.MatchedNGrams.Length - 1; i >= 0; i--)
			{
				int sign = Math.Sign(bf2.MatchedNGrams[i] - bf1.MatchedNGrams[i]);
				if (sign != 0)
					return sign;
			}

			// When every match count is equal, the longer output sorts first.
			return Math.Sign(bf2.OutLen - bf1.OutLen);
		}
	}
	public class BleuFeaturesComparerRevLexico : IComparer<BleuFeatures>
	{
		public int Compare(BleuFeatures bf1, BleuFeatures bf2)
		{
			// The same test run from unigrams upward, so here [9,1] beats [5,2].
			for (int i = 0; i < bf1.NGrams.Length; i++)
			{
				int sign = Math.Sign(bf2.MatchedNGrams[i] - bf1.MatchedNGrams[i]);
				if (sign != 0)
					return sign;
			}

			return Math.Sign(bf2.OutLen - bf1.OutLen);
		}
	}
	
	public class BleuFeaturesComparerLexicoRatio : IComparer<BleuFeatures>
	{
		public int Compare(BleuFeatures bf1, BleuFeatures bf2)
		{
			for (int i = bf1.MatchedNGrams.Length - 1; i >= 0; i--)
			{
				// Compares matched/available ratios per order instead of raw counts, highest order
				// first.
				double r1 = bf1.MatchedNGrams[i] / bf1.NGrams[i];
				double r2 = bf2.MatchedNGrams[i] / bf2.NGrams[i];
				if (r1 != r2)
					return (r1 < r2) ? 1 : -1;
			}

			return Math.Sign(bf2.OutLen - bf1.OutLen);
		}
	}

	public class BleuFeaturesComparerRevLexicoRatio : IComparer<BleuFeatures>
	{
		public int Compare(BleuFeatures bf1, BleuFeatures bf2)
		{
			for (int i = 0; i < bf1.MatchedNGrams.Length; i++)
			{
				double r1 = bf1.MatchedNGrams[i] / bf1.NGrams[i];
				double r2 = bf2.MatchedNGrams[i] / bf2.NGrams[i];
				if (r1 != r2)
					return (r1 < r2) ? 1 : -1;
			}

			return Math.Sign(bf2.OutLen - bf1.OutLen);
		}
	}

	public class BleuFeaturesComparerArithMean : IComparer<BleuFeatures>
	{
        public int Compare(BleuFeatures bf1, BleuFeatures bf2)
        {
            double s1 = bf1.ArithBleu();
            double s2 = bf2.ArithBleu();
            return Math.Sign(s2 - s1);
        }
	}

    public class BleuFeaturesComparerBestAvail : IComparer<BleuFeatures>
    {
        public int Compare(BleuFeatures bf1, BleuFeatures bf2)
        {
            int k1 = bf1.HighestNonzeroPrefix();
            int k2 = bf2.HighestNonzeroPrefix();
            // A longer run of leading orders with matches wins outright, whatever the scores.
            if (k1 != k2)
            {
                return Math.Sign(k2 - k1);
            }
            else
            {
                // Both sides are scored with brevity penalty over the shared prefix k1; when k1 is
                // 0 both scores are 0 and the pair ties.
                double s1 = bf1.BleuScore(k1);
                double s2 = bf2.BleuScore(k1);
                return Math.Sign(s2 - s1);
            }
        }
    }

    public class BleuFeaturesComparerBestAvail2 : IComparer<BleuFeatures>
    {
        public int Compare(BleuFeatures bf1, BleuFeatures bf2)
        {
            // Each side is scored over its own non-zero prefix, so prefixes of different lengths
            // are compared by score alone.
            double s1 = bf1.BleuScore(bf1.HighestNonzeroPrefix());
            double s2 = bf2.BleuScore(bf2.HighestNonzeroPrefix());
            return Math.Sign(s2 - s1);
        }
    }
}
