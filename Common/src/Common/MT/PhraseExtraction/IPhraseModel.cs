/*
 * PhraseBound holds a phrase pair as half-open source and target spans, with membership tests,
 * nesting, printing and a total ordering.
 */
using System;
using System.Text;
using Common.Collections;
using Common.MT.WordAlignment;

namespace Common.MT.PhraseExtraction
{
	public struct PhraseBound : IComparable<PhraseBound>
	{
		public Pair<int, int> Source;
		public Pair<int, int> Target;

		public PhraseBound(int SrcStart, int SrcEnd, int TgtStart, int TgtEnd)
		{
			Source = new Pair<int, int>(SrcStart, SrcEnd);
			Target = new Pair<int, int>(TgtStart, TgtEnd);
		}
		public bool ContainsSource(int i)
		{
			return Source.First <= i && i < Source.Second;
		}

		public bool ContainsTarget(int i)
		{
			return Target.First <= i && i < Target.Second;
		}

		public bool Contains(PhraseBound other)
		{
			// True when other nests inside this bound on both sides; two equal bounds contain each
			// other.
			return Source.First <= other.Source.First && Source.Second >= other.Source.Second &&
					Target.First <= other.Target.First && Target.Second >= other.Target.Second;
		}

		public string PrettyPrint(WordAlignedPair wap)
		{
			StringBuilder stringbuild = new StringBuilder();
			for (int i = Source.First; i < Source.Second; i++)
			{
				stringbuild.Append(wap.Source(i) + " ");
			}
			// Prints the source words, "|||" and the target words, for example "a b ||| x".
			stringbuild.Append("|||");
			for (int i = Target.First; i < Target.Second; i++)
			{
				stringbuild.Append(" " + wap.Target(i));
			}
			return stringbuild.ToString();
		}

		#region IComparable<PhraseBound> Members

		/// <summary>
		/// Orders by source start, then source end, then target start, then target end; subtracting
		/// small token indices gives the sign.
		/// </summary>
		public int CompareTo(PhraseBound other)
		{
			int rs;
			if ((rs = Source.First - other.Source.First) != 0)
				return rs;
			if ((rs = Source.Second - other.Source.Second) != 0)
				return rs;
			if ((rs = Target.First - other.Target.First) != 0)
				return rs;
			if ((rs = Target.Second - other.Target.Second) != 0)
				return rs;
			return 0;
		}

		#endregion
	}
}
