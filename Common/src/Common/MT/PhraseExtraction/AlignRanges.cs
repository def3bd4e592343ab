/*
 * Builds, for each source token, a Range of the target positions linked to it, and for each target
 * token the Range of linked source positions, either from index pairs or from a word-aligned pair.
 */
using System;
using System.Collections.Generic;
using Common.Collections;
using Common.MT.WordAlignment;

namespace Common.MT.PhraseExtraction
{
	public class AlignRanges
	{
		public Range<int>[] Source;
		public Range<int>[] Target;

		public AlignRanges(List<Pair<int, int>> l, int iSrcLen, int iTgtLen)
		{
			Source = new Range<int>[iSrcLen];
			for (int i = 0; i < iSrcLen; i++)
				Source[i] = new Range<int>();
			Target = new Range<int>[iTgtLen];
			for (int i = 0; i < iTgtLen; i++)
				Target[i] = new Range<int>();

			foreach (Pair<int, int> p in l)
			{
				// Each pair is read as (source, target); an index outside the given lengths throws
				// IndexOutOfRangeException.
				Source[p.First].Add(p.Second);
				Target[p.Second].Add(p.First);
			}
		}

		public AlignRanges(WordAlignedPair wap)
		{
			Source = new Range<int>[wap.SourceTokens];
			for (int i = 0; i < wap.SourceTokens; i++)
				Source[i] = new Range<int>();
			Target = new Range<int>[wap.TargetTokens];
			for (int i = 0; i < wap.TargetTokens; i++)
				Target[i] = new Range<int>();

			foreach (WordAlignedPair.Association a in wap.Associations)
			{
				// Only Bidi links with both ends present (not -1) count; other associations leave
				// the ranges untouched.
				if (a.Type == WordAlignedPair.AssociationType.Bidi && a.Source != -1 && a.Target != -1)
				{
					Source[a.Source].Add(a.Target);
					Target[a.Target].Add(a.Source);
				}
			}
		}
	}
}
