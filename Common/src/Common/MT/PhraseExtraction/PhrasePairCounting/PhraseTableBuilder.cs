/*
 * Splits " ||| "-delimited text lines into fields, records where extracted phrases begin and end
 * on a word-aligned sentence pair, and holds settings for dumping a table. CountFileLineParse
 * parses a whole count-file line in its constructor and throws on bad input. PhraseTableLineParse
 * splits only the two phrases at first and leaves scores and the remaining fields to later calls.
 * PhraseCorners runs the extractor once and turns each phrase into lookup tables, so later corner,
 * bound and monotonicity queries are plain array reads. DumpParam is a serializable bag of flags.
 */
using System;
using Common.IO;
using Common.MT.WordAlignment;
using Common.Text;
using Common.Collections;
using Common.Utils;

namespace Common.MT.PhraseExtraction
{
    /// <summary>
    /// Splits one count-file line into phrase, alignment, orientation, optional POS and count
    /// fields; every field is extracted in the constructor, so an object only exists for a line
    /// that parsed.
    /// </summary>
    public class CountFileLineParse
    {
        public int iDiv1;
        public int iDiv2;
        public int iDiv3;
        public int iDiv4;
        /// <summary>
        /// Remains -1 when UseSyntaxNGram is off, because the fifth divider is never searched for.
        /// </summary>
        public int iDiv5 = -1;
        public string sLhs;
        public string sRhs;
        public string sAligns;
        public string sOrients;
        /// <summary>
        /// Starts empty so callers can read it even when no POS field is parsed.
        /// </summary>
        public string sPos = string.Empty;
        public string sCounts;
        public string sPhrasePairOnly;

        /// <summary>
        /// Each search starts DIV_LEN past the previous divider, so a match can never overlap the
        /// one before it.
        /// </summary>
        private readonly int DIV_LEN = OnePhrasePair.Div.Length;

        public CountFileLineParse(string sPhrasePair, ParamPhraseExtraction Param)
        {
            iDiv1 = PhraseTableBuilder.FindDivider(sPhrasePair);
            iDiv2 = PhraseTableBuilder.FindDivider(sPhrasePair, iDiv1 + DIV_LEN);
            iDiv3 = PhraseTableBuilder.FindDivider(sPhrasePair, iDiv2 + DIV_LEN);
            iDiv4 = PhraseTableBuilder.FindDivider(sPhrasePair, iDiv3 + DIV_LEN);
            if (Param.UseSyntaxNGram)
            {
                iDiv5 = PhraseTableBuilder.FindDivider(sPhrasePair, iDiv4 + DIV_LEN);
            }
            // A negative index means a divider was not found; the next check also rejects dividers
            // that are out of order or overlap.
            bool failedToParse = (iDiv1 < 0 || iDiv2 < 0 || iDiv3 < 0 || iDiv4 < 0);
            if (!failedToParse)
            {
                failedToParse = (iDiv2 - iDiv1 - DIV_LEN < 0 ||
                                iDiv3 - iDiv2 - DIV_LEN < 0 ||
                                iDiv4 - iDiv3 - DIV_LEN < 0);
            }
            if (!failedToParse && Param.UseSyntaxNGram)
            {
                failedToParse = iDiv5 < 0 || iDiv5 - iDiv4 - DIV_LEN < 0;
            }
            // The warning is logged before the exception so the bad line is on record even if the
            // caller catches the exception.
            if (failedToParse)
            {
                Logger.WriteLine("WARNING: Failed to parse: {0}", sPhrasePair);
                throw new Exception("Failed to parse: " + sPhrasePair);
            }
            sLhs = sPhrasePair.Substring(0, iDiv1);
            sRhs = sPhrasePair.Substring(iDiv1 + DIV_LEN, iDiv2 - iDiv1 - DIV_LEN);
            sAligns = sPhrasePair.Substring(iDiv2 + DIV_LEN, iDiv3 - iDiv2 - DIV_LEN);
            sOrients = sPhrasePair.Substring(iDiv3 + DIV_LEN, iDiv4 - iDiv3 - DIV_LEN);
            if (Param.UseSyntaxNGram)
            {
                sPos = sPhrasePair.Substring(iDiv4 + DIV_LEN, iDiv5 - iDiv4 - DIV_LEN);
                // Counts take everything after the last divider, so when syntax mode is off any
                // further " ||| " fields would stay inside sCounts.
                sCounts = sPhrasePair.Substring(iDiv5 + DIV_LEN);
            }
            else
            {
                sCounts = sPhrasePair.Substring(iDiv4 + DIV_LEN);
            }
            // Keeps the text through the second divider minus its final character; with " ||| ",
            // "a ||| b ||| x" gives iDiv2 = 7 and "a ||| b |||" with no trailing space.
            sPhrasePairOnly = sPhrasePair.Substring(0, iDiv2 + (DIV_LEN - 1));
        }
    }

    /// <summary>
    /// Parses a phrase-table line in stages: the constructor finds only the first three dividers
    /// and the two phrases; ComputeScore and CompleteParsing read later fields from the same stored
    /// line.
    /// </summary>
    public class PhraseTableLineParse
    {
        private int iDiv1;
        private int iDiv2;
        private int iDiv3;
        private int iDiv4;
        private int iDiv5;
        private int iDiv6;
        public string sLhs;
        public string sRhs;
        public string sAligns;
        public string sOrients;
        public string sCounts;
        public string sPhrasePairOnly;
        public string sPhrasePair; // full english line
        /// <summary>
        /// Only ComputeScore sets this value; it stays 0 until then.
        /// </summary>
        public double score;

        private readonly int DIV_LEN = (" ||| ").Length;

        /// <summary>
        /// Leaves sPhrasePair null, so ComputeScore and CompleteParsing work only on objects built
        /// with the string constructor.
        /// </summary>
        public PhraseTableLineParse()
        {
            sLhs = string.Empty;
            sRhs = string.Empty;
            sPhrasePairOnly = string.Empty;
        }

        public PhraseTableLineParse(string sPhrasePair)
        {
            this.sPhrasePair = sPhrasePair;
            iDiv1 = PhraseTableBuilder.FindDivider(sPhrasePair);
            iDiv2 = PhraseTableBuilder.FindDivider(sPhrasePair, iDiv1 + DIV_LEN);
            iDiv3 = PhraseTableBuilder.FindDivider(sPhrasePair, iDiv2 + DIV_LEN);
            // If a divider comes back negative, Substring throws here, because this constructor
            // has no parse check.
            sLhs = sPhrasePair.Substring(0, iDiv1);
            sRhs = sPhrasePair.Substring(iDiv1 + DIV_LEN, iDiv2 - iDiv1 - DIV_LEN);
            sPhrasePairOnly = sPhrasePair.Substring(0, iDiv2 + (DIV_LEN - 1));
        }

        /// <summary>
        /// Reads the third field as space-separated numbers and adds the logs of the first two;
        /// "0.5 0.25" gives about -0.693 + -1.386 = -2.079, and a zero value makes the score
        /// negative infinity.
        /// </summary>
        public void ComputeScore()
        {
            string[] ss = sPhrasePair.Substring(iDiv2 + DIV_LEN, iDiv3 - iDiv2 - DIV_LEN).Split(' ');
            double iRule = double.Parse(ss[0]);
            double iSource = double.Parse(ss[1]);
            score = Math.Log(iRule) + Math.Log(iSource);
        }

        /// <summary>
        /// Must follow the string constructor, since it continues from iDiv3; the line's fields are
        /// lhs, rhs, scores, counts, alignments, orientations, in that order.
        /// </summary>
        public void CompleteParsing()
        {
            iDiv4 = PhraseTableBuilder.FindDivider(sPhrasePair, iDiv3 + DIV_LEN);
            iDiv5 = PhraseTableBuilder.FindDivider(sPhrasePair, iDiv4 + DIV_LEN);
            iDiv6 = PhraseTableBuilder.FindDivider(sPhrasePair, iDiv5 + DIV_LEN);
            sAligns = sPhrasePair.Substring(iDiv4 + DIV_LEN, iDiv5 - iDiv4 - DIV_LEN);
            sOrients = sPhrasePair.Substring(iDiv5 + DIV_LEN, iDiv6 - iDiv5 - DIV_LEN);
            sCounts = sPhrasePair.Substring(iDiv3 + DIV_LEN, iDiv4 - iDiv3 - DIV_LEN);
        }
    }

    /// <summary>
    /// Wraps a corner table built from one extractor run, answering whether a phrase begins or ends
    /// at a cell, which bound does so, and whether a cell closes a phrase anchored at the start.
    /// </summary>
    public class PhraseCorners
    {
        /// <summary>
        /// Static, so every instance shares the one checker built with 50.
        /// </summary>
        protected static readonly WordSizeChecker m_hierWSC = new WordSizeChecker(50);

        protected readonly PhraseCornersForSize m_corners_hier;
        protected readonly PhraseCornersForSize m_corners_local;

        public PhraseCorners(IPhraseExtractor ipe, WordAlignedPair a)
        {
            m_corners_local = null;
            // Only the hierarchical table is built here, with global monotonicity tracking
            // switched on.
            m_corners_hier = new PhraseCornersForSize(ipe, a, m_hierWSC, true);
        }

        public bool HasPhraseAt(int iTgt, int iSrc, PhraseEdge pe, bool local)
        {
            if (!local) return m_corners_hier.HasPhraseAt(iTgt, iSrc, pe);
            return m_corners_local.HasPhraseAt(iTgt, iSrc, pe);
        }

        public PhraseBound? PhraseBoundAt(int iTgt, PhraseEdge pe, bool local)
        {
            if (!local) return m_corners_hier.PhraseBoundAt(iTgt, pe);
            return m_corners_local.PhraseBoundAt(iTgt, pe);
        }

        public bool IsGloballyMonotone(int iTgt, int iSrc)
        {
            return m_corners_hier.IsGloballyMonotone(iTgt, iSrc);
        }

        /// <summary>
        /// Precomputes lookup arrays from every phrase the extractor yields, so each query is an
        /// array read or a boundary check.
        /// </summary>
        public class PhraseCornersForSize
        {
            protected readonly PhraseBound m_endBound;
            /// <summary>
            /// Indexed [target, source, edge]; slot 1 marks cells on a phrase's first target row
            /// and slot 0 cells on its last row.
            /// </summary>
            protected readonly bool[, ,] m_corners;
            protected readonly bool[,] m_globallyMonotone;
            /// <summary>
            /// Indexed [target, edge]; when several phrases share a row, the one enumerated last
            /// overwrites the others.
            /// </summary>
            protected readonly PhraseBound?[,] m_phraseBounds;

            public PhraseCornersForSize(IPhraseExtractor ipe, WordAlignedPair a,
                WordSizeChecker wsc, bool checkGlobalMonotone)
            {
                int iTargetLength = a.Targets.Count;
                int iSourceLength = a.Sources.Count;
                m_phraseBounds = new PhraseBound?[iTargetLength, 2];
                m_endBound = new PhraseBound(iSourceLength, iSourceLength, iTargetLength, iTargetLength);
                m_corners = new bool[iTargetLength, iSourceLength, 2];
                m_globallyMonotone = new bool[iTargetLength, iSourceLength];
                foreach (PhraseBound p in ipe.Phrases(a, wsc, true))
                {
                    PhraseBound b = p;
                    // Bounds are half-open, so Second - 1 is the last covered index; a target span
                    // [2,4) marks row 2 in slot 1 and row 3 in slot 0.
                    m_corners[b.Target.First, b.Source.First, 1] = true;
                    m_corners[b.Target.First, b.Source.Second - 1, 1] = true;
                    m_corners[b.Target.Second - 1, b.Source.First, 0] = true;
                    m_corners[b.Target.Second - 1, b.Source.Second - 1, 0] = true;
                    m_phraseBounds[b.Target.First, 1] = b;
                    m_phraseBounds[b.Target.Second - 1, 0] = b;
                    // A phrase anchored at (0,0) marks its bottom-right cell, so target [0,2) with
                    // source [0,3) sets [1,2].
                    if (checkGlobalMonotone &&
                        b.Target.First == 0 && b.Source.First == 0)
                    {
                        m_globallyMonotone[b.Target.Second - 1, b.Source.Second - 1] = true;
                    }
                }
            }

            /// <summary>
            /// Row or column -1 and the lengths act as virtual cells; with 3 target and 4 source
            /// words, (-1,-1) and (3,4) are true while (-1,2) or (3,0) are false.
            /// </summary>
            public bool HasPhraseAt(int iTgt, int iSrc, PhraseEdge pe)
            {
                if (iTgt == -1 || iSrc == -1 ||
                    iTgt == TargetLength() || iSrc == SourceLength())
                {
                    return ((iTgt == -1 && iSrc == -1) ||
                        iTgt == TargetLength() && iSrc == SourceLength());
                }
                return m_corners[iTgt, iSrc, (int)pe];
            }

            /// <summary>
            /// Row -1 yields the all -1 start sentinel and the row one past the end yields the end
            /// sentinel; otherwise the result may be null when no phrase starts or ends there.
            /// </summary>
            public PhraseBound? PhraseBoundAt(int iTgt, PhraseEdge pe)
            {
                if (iTgt == -1)
                    return m_startBound;
                if (iTgt == TargetLength())
                    return m_endBound;
                return m_phraseBounds[iTgt, (int)pe];
            }

            /// <summary>
            /// Only the virtual cell (-1,-1) counts as monotone outside the grid; any other index
            /// with a -1 gives false.
            /// </summary>
            public bool IsGloballyMonotone(int iTgt, int iSrc)
            {
                if (iTgt == -1 || iSrc == -1)
                {
                    return (iTgt == -1 && iSrc == -1);
                }
                return m_globallyMonotone[iTgt, iSrc];
            }

            private int TargetLength()
            {
                return m_corners.GetLength(0);
            }

            private int SourceLength()
            {
                return m_corners.GetLength(1);
            }

            /// <summary>
            /// Sentinel bound returned for the virtual row before the first target word.
            /// </summary>
            protected static readonly PhraseBound m_startBound = new PhraseBound(-1, -1, -1, -1);

            /// <summary>
            /// Throws IndexOutOfRangeException naming the index and the grid size when a cell lies
            /// outside the corner grid; otherwise returns true.
            /// </summary>
            private bool hasGoodBounds(int iTgt, int iSrc)
            {
                if (iTgt < 0 || iSrc < 0 ||
                    iTgt >= m_corners.GetLength(0) || iSrc >= m_corners.GetLength(1))
                {
                    throw new IndexOutOfRangeException(String.Format("{0}:{1} not in {2}:{3}\n",
                        iTgt, iSrc, m_corners.GetLength(0), m_corners.GetLength(1)));
                }
                if (iTgt > m_phraseBounds.GetLength(0))
                {
                    throw new IndexOutOfRangeException(String.Format("{0} not in {1}\n",
                        iTgt, m_phraseBounds.GetLength(0)));
                }
                return true;
            }
        }
    }

    /// <summary>
    /// Marked serializable so the settings can be stored or passed along with a job.
    /// </summary>
    [Serializable]
    public class DumpParam
    {
        public bool DumpString = true;
        public bool TreeletLikePruning;
        public bool StrictOrder = true;
        public bool Fwd = true;
        public bool UseTransLength;
        public bool TwoTables;
        public int NumPartitions = 30;
        public int EqualWeightPruning;
        /// <summary>
        /// Collapses the integer setting into the enum: 0 or any negative value gives none, and any
        /// positive value such as 3 gives allchans.
        /// </summary>
        public equal_wt_pruning EqPrune
        {
            get
            {
                equal_wt_pruning ret = equal_wt_pruning.none;
                if (EqualWeightPruning > 0)
                    ret = equal_wt_pruning.allchans;
                return ret;
            }
        }
    }
}
