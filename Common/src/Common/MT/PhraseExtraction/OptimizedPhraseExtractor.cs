using System;
using System.Collections.Generic;
using Common.MT.WordAlignment;
using Common.Collections;

namespace Common.MT.PhraseExtraction
{
	public class OptimizedPhraseExtractor : IPhraseExtractor
	{
		/// <summary>
		/// m_rgpSource[i] spans the target positions linked to source i, and m_rgpTarget[j] spans
		/// the source positions linked to target j. Unaligned tokens keep empty ranges.
		/// </summary>
		protected class PhraseExtentState
		{
			public Range<int>[] m_rgpSource;
			public Range<int>[] m_rgpTarget;
			public int[] m_rgiNextEnd;

			public PhraseExtentState(WordAlignedPair a)
			{
				m_rgpSource = new Range<int>[a.SourceTokens];
				m_rgpTarget = new Range<int>[a.TargetTokens];
				m_rgiNextEnd = new int[a.SourceTokens];

				//Create alignment ranges for each source token and each target token
				for (int i = 0; i < a.SourceTokens; i++)
				{
					m_rgpSource[i] = new Range<int>();
				}
				for (int i = 0; i < a.TargetTokens; i++)
				{
					m_rgpTarget[i] = new Range<int>();
				}

				//Execution of this forloop sets up the ranges
				foreach (WordAlignedPair.Association assoc in a.BidiNonNullAssociations)
				{
					m_rgpSource[assoc.Source].Add(assoc.Target);
					m_rgpTarget[assoc.Target].Add(assoc.Source);
				}

				// Scans right to left. Each entry comes from the nearest aligned source at or
				// after i: the larger of that position and the furthest source reached through its
				// highest target. -1 means nothing is aligned from i onward.
				int iLastMax = -1;
				for (int iSource = a.SourceTokens - 1; iSource >= 0; iSource--)
				{
					if (!m_rgpSource[iSource].Empty)
						iLastMax = Math.Max(iSource, m_rgpTarget[m_rgpSource[iSource].Max].Max);

					//m_rgiNextEnd has the last set max
					m_rgiNextEnd[iSource] = iLastMax;
				}//At the end of the day, these rgpSource and rgpTarget merely have the min and max
			}
		}

		#region IPhraseExtractor Members

		/// <summary>
		/// For each start, the source span grows rightward until its targets link back only inside
		/// it. Spans are inclusive here and become half-open in PhraseBound.
		/// </summary>
		public IEnumerable<PhraseBound> Phrases(WordAlignedPair a, ISizeChecker isc, bool fIncludeBoundaryUnaligned)
		{
			PhraseExtentState pes = new PhraseExtentState(a);

			//For each source word
			for (int iSource = 0; iSource < a.SourceTokens; iSource++)
			{
				if (!fIncludeBoundaryUnaligned && pes.m_rgpSource[iSource].Empty)	//If not including unaligned, the edge word must be aligned
					continue;

				int iSourceEnd = pes.m_rgiNextEnd[iSource];	//get max that has been assigned
				// Nothing is aligned from here on, so no consistent span can start here.
				if (iSourceEnd == -1)
					continue;

				//Intialize pair of source and target ranges
				Range<int> pSource = new Range<int>(iSource, iSourceEnd);
				Range<int> pTarget = FindBounds(pSource, pes.m_rgpSource);
				Range<int> pTargetNarrow = FindBounds(pTarget, pes.m_rgpTarget);

				//The following ensures that we go within certain size limits
				while ((isc.SourceFitsWithinLimits(a, pSource.Min, pSource.Max + 1)))
				{
					if (IsSuperset(pSource, pTargetNarrow))	//If source range is superset of target range
					{
						PhraseBound pb = new PhraseBound(pSource.Min,
							pSource.Max + 1, pTarget.Min, pTarget.Max + 1);
						if (isc.FitsWithinLimits(a, pb))
						{
							if (fIncludeBoundaryUnaligned)
							{
								foreach (PhraseBound pbExtended in this.EmitWithExtensions(a, pSource, pTarget, pes.m_rgpTarget, isc))
								{
									yield return pbExtended;
								}
							}
							else
							{
								if (!pes.m_rgpSource[pSource.Min].Empty)
									yield return pb;
							}
						}
						else
						{
							// Later spans only grow, so a size failure ends this start.
							break;
						}

						//Grow the source side by the next word
						pTargetNarrow.Add(pSource.Max + 1);

						if (pTargetNarrow.Max >= a.SourceTokens)	// out of bounds somewhere? stop
							break;
					}
					else
					{
						// A link reaches left of the start, and growing rightward cannot undo
						// that.
						if (pTargetNarrow.Min < pSource.Min)	//If target range min is less than our source min
							break;
					}

					// Only positions newly covered on the opposite side are mapped, so nothing is
					// rescanned.
					Range<int> pSourceNarrow = UpdateBounds(pTarget, pSource, pTargetNarrow, pes.m_rgpSource);
					Range<int> pTargetNarrowNarrow = UpdateBounds(pSource, pTarget, pSourceNarrow, pes.m_rgpTarget);
					pSource.AddRange(pTargetNarrow);
					pTarget = pSourceNarrow;

					pTargetNarrow = pTargetNarrowNarrow;
				}
			}
		}

		#endregion

		private static bool IsSuperset(Range<int> p1, Range<int> p2)
		{
			return p1.Min <= p2.Min &&
					p1.Max >= p2.Max;
		}

		private Range<int> FindBounds(Range<int> r, Range<int>[] ranges)
		{
			Range<int> pNew = new Range<int>();
			for (int i = r.Min; i <= r.Max; i++)	//For each source location (word) between r.Min and r.Max
			{
				pNew.AddRange(ranges[i]);	//Add its inner (or outer) Source Range to pNew
			}
			return pNew;
		}

		/// <summary>
		/// Widens pOrig by the mappings of indices inside pOppositeNew but outside pOppositeOld.
		/// This assumes pOppositeNew contains pOppositeOld.
		/// </summary>
		private Range<int> UpdateBounds(Range<int> pOrig, Range<int> pOppositeOld, Range<int> pOppositeNew, Range<int>[] rgpMapping)
		{
			Range<int> pNew = new Range<int>();
			pNew.AddRange(pOrig);

			for (int i = pOppositeOld.Min - 1; i >= pOppositeNew.Min; i--)
				pNew.AddRange(rgpMapping[i]);	//Get the original target words

			for (int i = pOppositeOld.Max + 1; i <= pOppositeNew.Max; i++)
				pNew.AddRange(rgpMapping[i]);

			return pNew;
		}

		/// <summary>
		/// Yields the tight pair, then every widening of the target over unaligned words: the end
		/// moves right, then the start steps left and the end resets. E.g. target 3..4, with 2 and
		/// 5 unaligned, gives [3,5), [3,6), [2,5), [2,6).
		/// </summary>
		private IEnumerable<PhraseBound> EmitWithExtensions(WordAlignedPair a, Range<int> pSource, Range<int> pTarget, Range<int>[] rgpTarget, ISizeChecker isc)
		{
			int iTargetMin = pTarget.Min, iTargetMax = pTarget.Max;
			PhraseBound pb = new PhraseBound(pSource.Min, pSource.Max + 1, iTargetMin, iTargetMax + 1);
			while (true)
			{
				yield return pb;

				//Move boundaries to next target word, if one exists
				iTargetMax++;

				pb = new PhraseBound(pSource.Min, pSource.Max + 1, iTargetMin, iTargetMax + 1);
				if (iTargetMax < a.TargetTokens && rgpTarget[iTargetMax].Empty && isc.FitsWithinLimits(a, pb))
					continue;

				//Move boundaries to previous target word, if one exists
				iTargetMin--;
				iTargetMax = pTarget.Max;

				pb = new PhraseBound(pSource.Min, pSource.Max + 1, iTargetMin, iTargetMax + 1);
				if (iTargetMin >= 0 && rgpTarget[iTargetMin].Empty && isc.FitsWithinLimits(a, pb))
					continue;

				break;
			}
		}
	}
}
