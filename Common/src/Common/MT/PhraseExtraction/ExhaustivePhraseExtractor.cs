/*
 * Enumerates every source and target span box of a word-aligned pair by brute force and yields the
 * boxes consistent with the alignment: no Bidi link leaves the box from either side, and at least
 * one link lies inside. The size checker bounds the source span first and then the whole box.
 */
using System;
using System.Collections.Generic;
using Common.MT.WordAlignment;
using Common.Collections;

namespace Common.MT.PhraseExtraction
{
	public class ExhaustivePhraseExtractor : IPhraseExtractor
	{
		#region IPhraseExtractor Members

		public IEnumerable<PhraseBound> Phrases(WordAlignedPair a, ISizeChecker isc, bool fIncludeBoundaryUnaligned)
		{
			for (int iSourceStart = 0; iSourceStart < a.SourceTokens; iSourceStart++)
			{
				// Source ends grow only while the source span fits the limits; the first span that
				// does not fit ends this start.
				for (int iSourceEnd = iSourceStart; iSourceEnd < a.SourceTokens && isc.SourceFitsWithinLimits(a, iSourceStart, iSourceEnd + 1); iSourceEnd++)
				{
					for (int iTargetStart = 0; iTargetStart < a.TargetTokens; iTargetStart++)
					{
						for (int iTargetEnd = iTargetStart; iTargetEnd < a.TargetTokens; iTargetEnd++)
						{
							int nAlignmentsWithinBounds = 0;
							bool branchToNextSpike = false;
							bool someAlignmentWithBoundarySource = false, someAlignmentWithBoundaryTarget = false;
							bool someAlignmentWithBoundaryTargetEnd = false, someAlignmentWithBoundarySourceEnd = false;
							foreach (WordAlignedPair.Association ass in a.Associations)
							{
								if (ass.Type == WordAlignedPair.AssociationType.Bidi && ass.Source != -1 && ass.Target != -1)
								{
									// Counts any link touching either span; links that survive the
									// checks below have both ends inside, so a nonzero count means
									// at least one interior link.
									if ((ass.Source >= iSourceStart && ass.Source <= iSourceEnd) || (ass.Target >= iTargetStart && ass.Target <= iTargetEnd))
									{
										++nAlignmentsWithinBounds;
									}
									//If the source word is internal and target is outside
									if (ass.Source >= iSourceStart && ass.Source <= iSourceEnd)
									{
										if (ass.Target < iTargetStart || ass.Target > iTargetEnd)
										{
											// A link crossing the box edge rules the box out; the
											// break only leaves the association loop, and the
											// continue below moves on to the next target end.
											branchToNextSpike = true;
											break;
										}
									}
									//If the target word is internal and source is outside
									if (ass.Target >= iTargetStart && ass.Target <= iTargetEnd)
									{
										if (ass.Source < iSourceStart || ass.Source > iSourceEnd)
										{
											branchToNextSpike = true;
											break;
										}
									}
									if (ass.Source == iSourceStart)
									{
										someAlignmentWithBoundarySource = true;
									}
									if (ass.Target == iTargetStart)
									{
										someAlignmentWithBoundaryTarget = true;
									}
									if (ass.Source == iSourceEnd)
									{
										someAlignmentWithBoundarySourceEnd = true;
									}
									if (ass.Target == iTargetEnd)
									{
										someAlignmentWithBoundaryTargetEnd = true;
									}

								}
							}
							if (branchToNextSpike)
							{
								continue;
							}

							//The following is since we have to have at least
							// one word alignment in order to emit a phrase.
							if (nAlignmentsWithinBounds > 0)
							{
								PhraseBound pb = new PhraseBound(
									iSourceStart, iSourceEnd + 1,
									iTargetStart, iTargetEnd + 1);
								if (isc.FitsWithinLimits(a, pb))
								{
									// Without fIncludeBoundaryUnaligned, a box is kept only if all
									// four edge words are aligned, so [0, 2) x [0, 1) whose only
									// link is (1, 0) is dropped.
									if (!fIncludeBoundaryUnaligned && !(someAlignmentWithBoundarySource && someAlignmentWithBoundaryTarget && someAlignmentWithBoundarySourceEnd && someAlignmentWithBoundaryTargetEnd))
									{
										continue;
									}
									else
									{
										yield return pb;
									}
								}
								else
								{
									// A box that fails the size limits stops the target-end loop,
									// skipping longer target ends from this target start.
									break;
								}
							}
						}
					}
				}
			}
		}

		#endregion
	}
}
