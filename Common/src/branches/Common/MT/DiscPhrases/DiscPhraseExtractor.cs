/*
 * Extracts phrase pairs from one word-aligned sentence pair: first the contiguous pairs produced
 * by an OptimizedPhraseExtractor, then, for short enough sentences, pairs whose source side is
 * discontinuous. Discontinuous candidates are subsets of source positions, generated once per
 * sentence length as bitmasks and filtered by the size, span and gap limits given to the
 * constructor. Each candidate is then checked against the bidirectional alignment, and that check
 * also fixes its target positions. A GetPhrasePair overload renders each kind into a RawPhrasePair
 * whose text has a trailing space after every token and whose alignment lists local source-target
 * offsets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Common.MT.WordAlignment;
using Common.MT.PhraseExtraction;
using Common.Collections;
using Common.LinearAlgebra;
using Common.Utils;

namespace Common.MT.DiscPhrases
{


    public class DiscPhraseExtractor
    {
        /// <summary>
        /// Phrases resets this per sentence with NewAlignment before the contiguous extractor uses
        /// it; GetInitialPhrasePairs uses it without a reset.
        /// </summary>
        readonly PhraseExtraction.WordSizeChecker m_wsc = new WordSizeChecker(MAX_INITIAL_PAIR_LEN);
        readonly IPhraseExtractor m_ipe = new OptimizedPhraseExtractor();
 
        const int MAX_INITIAL_PAIR_LEN = 10; 

        int m_PhraseLength;
        int m_MaxSpan;
        int m_MaxGaps;
        int m_MaxSentLength;
        bool fIncludeBoundaryUnaligned;
        /// <summary>
        /// Candidate source-position subsets, keyed by sentence length. They depend only on the
        /// length and on limits fixed in the constructor, so one instance reuses them across
        /// sentences; callers must copy a list before changing it.
        /// </summary>
        Dictionary<int, List<List<int>>> PhrasesCash;

        /// <summary>
        /// Length caps the words in a discontinuous source phrase, Span the distance from its first
        /// to its last position, Gaps the number of gaps, and MaxSent the sentence length at which
        /// discontinuous extraction is skipped. fIncludeBoundaryUnaligned is false, so
        /// discontinuous phrases must start and end on aligned source words.
        /// </summary>
        public DiscPhraseExtractor(int Length, int Span, int Gaps, int MaxSent)
        {
            m_PhraseLength = Length;
            m_MaxSpan = Span;
            m_MaxGaps = Gaps;
            fIncludeBoundaryUnaligned = false;
            m_MaxSentLength = MaxSent;
            PhrasesCash = new Dictionary<int, List<List<int>>>();
        }

        /// <summary>
        /// Lazy iterator: nothing runs, not even the NewAlignment reset, until the caller
        /// enumerates. The list is cleared after each yield, so it holds one pair at a time and
        /// every Denominator is set to 1.
        /// </summary>
        public IEnumerable<RawPhrasePair> Phrases(WordAlignedPair wap)
        {
            m_wsc.NewAlignment(wap);

            XList<RawPhrasePair> list = new XList<RawPhrasePair>();
            List<int>[] llAlignments = AlignmentsBySrc(wap);

            int denominator;

            foreach (PhraseBound pb in m_ipe.Phrases(wap, m_wsc, false))
            {
                list.Add(GetPhrasePair(wap, llAlignments, pb));
                denominator = list.Count;
                for (int i = 0; i < list.Count; i++)
                {
                    var x = list[i];
                    x.Denominator = denominator;
                    yield return x;
                }
                list.Clear();
            }

            // Enumeration tries 2^n bitmasks for n source tokens, so sentences of m_MaxSentLength
            // tokens or more get only contiguous pairs.
            if (wap.SourceTokens < m_MaxSentLength)
            {
                foreach (PhraseStructure ps in GetDiscPhrasePairs(wap))
                {
                    list.Add(GetPhrasePair(wap, llAlignments, ps));
                    denominator = list.Count;
                    for (int i = 0; i < list.Count; i++)
                    {
                        var x = list[i];
                        x.Denominator = denominator;
                        yield return x;
                    }
                    list.Clear();
                }
            }

        }

        /// <summary>
        /// Indexed by source position, each entry is the sorted list of target positions linked
        /// through bidirectional non-null associations, or null for a word with no such link;
        /// callers test for null to find unaligned words.
        /// </summary>
        private List<int>[] AlignmentsBySrc(WordAlignedPair wap)
        {
            List<int>[] alignments = new List<int>[wap.SourceTokens];
            foreach (WordAlignedPair.Association assoc in wap.BidiNonNullAssociations)
            {
                if (alignments[assoc.Source] == null) alignments[assoc.Source] = new List<int>();
                alignments[assoc.Source].Add(assoc.Target);
            }
            foreach (List<int> l in alignments) if (l != null) l.Sort();

            return alignments;
        }

        #region Source-side contiguous phrase pair extraction

        /// <summary>
        /// adapted from PhraseExtractor.cs
        /// </summary>
        public Matrix<PhraseBound?> GetInitialPhrasePairs(WordAlignedPair wap)
        {
            // Rows are source start positions and columns are span length minus one, since
            // Source.Second is exclusive: a span [3,6) lands at row 3, column 2. A second phrase
            // pair for an occupied cell throws, printing both pairs.
            Matrix<PhraseBound?> initialPhrases = new Matrix<PhraseBound?>(wap.SourceTokens, MAX_INITIAL_PAIR_LEN);
            // fill in table
            int rowStart, rowLength;
            foreach (PhraseBound phraseBound in m_ipe.Phrases(wap, m_wsc, false))
            {
                var pb = phraseBound;
                rowStart = pb.Source.First;
                rowLength = pb.Source.Second - rowStart - 1;
                if (initialPhrases[rowStart, rowLength] != null)
                {
                    throw new Exception(String.Format("multiple phrase pairs cover the same src span: [{0},{1}]\n{2}\n{3}\n{4}", rowStart, rowStart + rowLength,initialPhrases[rowStart, rowLength].Value.PrettyPrint(wap), phraseBound.PrettyPrint(wap), wap.PrettyPrint()));
                }
                initialPhrases[rowStart, rowLength] = phraseBound;
            }
            return initialPhrases;
        }
        /// <summary>
        /// from PhraseExtractor.cs
        /// </summary>
        static RawPhrasePair GetPhrasePair(WordAlignedPair wap, List<int>[] llAlignments, PhraseBound pb)
        {
            RawPhrasePair rpp = new RawPhrasePair();

            // add phrase pairs

            // source
            StringBuilder sbSrc = new StringBuilder();
            // Maps sentence positions inside the span to 1-based local indices and leaves 0
            // elsewhere; the alignment loop subtracts 1 to get 0-based offsets.
            int[] srcIdxMap = new int[wap.SourceTokens];
            int srcCnt = 0;
            for (int i = pb.Source.First; i < pb.Source.Second; ++i)
            {
                sbSrc.Append(wap.Source(i) + " ");
                srcIdxMap[i] = ++srcCnt;
            }
            rpp.Source = sbSrc.ToString();

            // target
            StringBuilder sbTrg = new StringBuilder();
            int[] trgIdxMap = new int[wap.TargetTokens];
            int trgCnt = 0;
            for (int i = pb.Target.First; i < pb.Target.Second; ++i)
            {
                sbTrg.Append(wap.Target(i) + " ");
                trgIdxMap[i] = ++trgCnt;
            }
            rpp.Target = sbTrg.ToString();

            //alignments
            StringBuilder sbAlgn = new StringBuilder();
            bool first = true;
            // The llAlignments lists are sorted and source positions are walked in order, so pairs
            // come out ordered by source, then target. Span [4,6) with word 4 linked to target 7
            // in span [7,9) gives "0-0".
            for (int i = pb.Source.First; i < pb.Source.Second; i++)
            {
                if (llAlignments[i] != null)
                {
                    int src = srcIdxMap[i];
                    foreach (int t in llAlignments[i])
                    {
                        if (first) first = false; else sbAlgn.Append(',');
                        sbAlgn.AppendFormat("{0}-{1}", src - 1, trgIdxMap[t] - 1);
                    }
                }
            }
            rpp.Alignment = sbAlgn.ToString();
            rpp.Denominator = 0;
            return rpp;
        }

        #endregion
        #region Source-side discontinuous phrase pair extraction 
        public IEnumerable<PhraseStructure> GetDiscPhrasePairs(WordAlignedPair wap)
        {

            // SrcRanges collects, for each source word, the target positions it links to, and
            // TgtRanges, for each target word, the source positions; CheckAlignConstrians reads
            // their Min and Max.
            List<int>[] Aligns = AlignmentsBySrc(wap);
            Range<int>[] SrcRanges = new Range<int>[wap.SourceTokens];
            Range<int>[] TgtRanges = new Range<int>[wap.TargetTokens];
            for (int i = 0; i < wap.SourceTokens; i++) SrcRanges[i] = new Range<int>();
            for (int i = 0; i < wap.TargetTokens; i++) TgtRanges[i] = new Range<int>();
            
            foreach (WordAlignedPair.Association assoc in wap.BidiNonNullAssociations)
            {
                SrcRanges[assoc.Source].Add(assoc.Target);
                TgtRanges[assoc.Target].Add(assoc.Source);
            }

            List<List<int>> plist = EnumerateCandidates(wap.SourceTokens);

            foreach (List<int> list in plist)
            {
                // Copied so the lists cached in PhrasesCash stay unchanged while
                // CheckAlignConstrians fills in Tgt.
                List<int> placeholder = new List<int>((IEnumerable<int>)list);
                PhraseStructure NewPhrase = new PhraseStructure();
                if (placeholder.Count < 2) continue;
                NewPhrase.Src = new List<int>((IEnumerable<int>)placeholder);
                NewPhrase.Tgt = new List<int>();
                
                if(CheckAlignConstrians(NewPhrase, Aligns, SrcRanges, TgtRanges))
                    yield return NewPhrase;
            }
        }

        private List<List<int>> EnumerateCandidates(int PhraseLength)
        {
            

            // Later calls with this length get back the same list object.
            if (PhrasesCash.ContainsKey(PhraseLength)) return PhrasesCash[PhraseLength];

            List<int> placeholder = new List<int>(PhraseLength);
            for (int i = 0; i < PhraseLength; i++) placeholder.Add(i);

            List<List<int>> MyList = new List<List<int>>();

            // Bit j of i selects source position j; CheckGeneralConstrains first drops masks with
            // fewer than two bits or more than m_PhraseLength bits.
            for (int i = 0; i < (1 << placeholder.Count); i++)
            {
                if (!CheckGeneralConstrains(i)) continue;
                

                List<int> Candidate = new List<int>();
                int UnalignedGaps = 0;
                int PrevAlignedIdx = -1;
                int FirstAlignedIdx = -1;
                // Set bits are added and, after the first one, must lie within m_MaxSpan of it, or
                // the candidate is emptied. Only unset positions reach the counting below. It
                // counts runs of unset positions after the first set bit, the trailing run
                // included: with six positions and bits {0,2,4}, positions 1, 3 and 5 give a count
                // of 3. A count above m_MaxGaps + 1 empties the candidate.
                for (int j = 0; j < placeholder.Count; j++)
                {
                    if ((i & (1 << j)) != 0)
                    {
                        Candidate.Add(placeholder[j]);
                        if (FirstAlignedIdx == -1)
                        {
                            FirstAlignedIdx = j;
                            continue;
                        }
                        if (j - FirstAlignedIdx <= m_MaxSpan)
                        {
                            continue;
                        }
                        Candidate.Clear();
                        break;
                    }
                    if (FirstAlignedIdx != -1)
                    {
                        if (PrevAlignedIdx == -1) UnalignedGaps = 1;
                        else if (j - PrevAlignedIdx > 1) UnalignedGaps++;
                        PrevAlignedIdx = j;
                    }

                    if (UnalignedGaps > m_MaxGaps + 1)
                    {
                        Candidate.Clear();
                        break;
                    }
                }

                // IsGoodPhrase decides. An emptied candidate fails its two-word minimum, and
                // contiguous candidates fail because at least one gap is required.
                if (IsGoodPhrase(Candidate, false)) MyList.Add(Candidate);
            }
            if (!PhrasesCash.ContainsKey(PhraseLength)) PhrasesCash.Add(PhraseLength, MyList);
            return MyList;
        }

        /// <summary>
        /// Each selected source word's target range is followed back to the source side: the source
        /// words linked to its lowest and highest targets must lie between the phrase's first and
        /// last source positions. Words inside the gaps count as in range, so a target may also
        /// link to a gap word. On success Tgt becomes the sorted, duplicate-free union of the
        /// linked targets.
        /// </summary>
        private bool CheckAlignConstrians(PhraseStructure Phrase, List<int>[] Aligns, Range<int>[] SrcRanges, Range<int>[] TgtRanges)
        {
            // Rejects phrases whose first or last source word has no bidirectional link.
            if (!fIncludeBoundaryUnaligned && Aligns[Phrase.Src.Min()] == null) return false;
            if (!fIncludeBoundaryUnaligned && Aligns[Phrase.Src.Max()] == null) return false;
            List<int> placeholder = new List<int>();
            foreach (int i in Phrase.Src)
            {
                if (TgtRanges[SrcRanges[i].Max].Max > Phrase.Src.Max() || TgtRanges[SrcRanges[i].Min].Min < Phrase.Src.Min()) return false;
                if (Aligns[i] != null) foreach (int j in Aligns[i]) placeholder.Add(j);
            }
            placeholder.Sort();
            Phrase.Tgt = placeholder.Distinct().ToList<int>();
            return true;
        }

        /// <summary>
        /// Uses the same boundary test as CheckAlignConstrians, but only checks that no linked
        /// source word lies left of the phrase, and leaves Tgt untouched.
        /// </summary>
        private bool CheckSubAlignConstrians(PhraseStructure Phrase, List<int>[] Aligns, Range<int>[] SrcRanges, Range<int>[] TgtRanges)
        {
            if (!fIncludeBoundaryUnaligned && Aligns[Phrase.Src.Min()] == null) return false;
            if (!fIncludeBoundaryUnaligned && Aligns[Phrase.Src.Max()] == null) return false;
            List<int> placeholder = new List<int>();
            foreach (int i in Phrase.Src)
            {
                if (TgtRanges[SrcRanges[i].Min].Min < Phrase.Src.Min()) return false;
            }
            return true;
        }

        /// <summary>
        /// Counts set bits by clearing the lowest one on each pass: 1011 becomes 1010, then 1000,
        /// then 0, giving 3.
        /// </summary>
        bool CheckGeneralConstrains(int i)
        {
            int Cnt = 0;
            while (i != 0)
            {
                i &= (i - 1);
                Cnt++;
            }
            return (Cnt > 1 && Cnt <= m_PhraseLength);
        }

        private static RawPhrasePair GetPhrasePair(WordAlignedPair wap, List<int>[] llAlignments, PhraseStructure ps)
        {
            RawPhrasePair rpp = new RawPhrasePair();

            // add phrase pairs

            // source
            StringBuilder sbSrc = new StringBuilder();
            int p = -1;
            foreach (int i in ps.Src)
            {
                // Each gap between non-adjacent positions becomes a single X token, however many
                // words it spans: Src {2,3,6} gives "w2 w3 X w6 ".
                if (p != -1 && i - p > 1) sbSrc.Append("X ");
                p = i;
                sbSrc.Append(wap.Source(i) + " ");
            }
            
            rpp.Source = sbSrc.ToString();

            // target
            StringBuilder sbTrg = new StringBuilder();
            p = -1;
            foreach (int i in ps.Tgt)
            {
                if (p != -1 && i - p > 1) sbTrg.Append("X ");
                p = i;
                sbTrg.Append(wap.Target(i) + " ");
            }
            rpp.Target = sbTrg.ToString();

            //alignments
            StringBuilder sbAlgn = new StringBuilder();
            // Offsets are distances from the lowest position, so they count gap words rather than
            // X tokens: in Src {2,3,6}, word 6 gets offset 4 although it is token index 3 of the
            // string.
            int SrcShift = ps.Src.Min();
            int TgtShift = ps.Tgt.Min();
            {
                List<Pair<int, int>> ai = new List<Pair<int, int>>();
                foreach (WordAlignedPair.Association assoc in wap.Associations)
                {
                    // Keeps only bidirectional links with both ends inside the phrase.
                    if (assoc.Type == WordAlignedPair.AssociationType.Bidi
                        && ps.Src.Contains(assoc.Source) && ps.Tgt.Contains(assoc.Target))
                        ai.Add(new Pair<int, int>(assoc.Source - SrcShift, assoc.Target - TgtShift));
                }
                ai.Sort(new PairCompare<int, int>());

                rpp.Alignment = String.Join(",", ai.Select(x => String.Format("{0}-{1}", x.First, x.Second)).ToArray());
                rpp.Denominator = 0;
                return rpp;
            }
        }

        /// <summary>
        /// Expects ascending positions. Accepts 2 to m_PhraseLength words spanning at most
        /// m_MaxSpan, with at most m_MaxGaps gaps; when sub is false, at least one gap is also
        /// required. For example, {1,2,5,7} has two gaps, before 5 and before 7, and a span of 6.
        /// </summary>
        public bool IsGoodPhrase(List<int> phrase, bool sub)
        {
            if (phrase.Count > m_PhraseLength || phrase.Count < 2) return false;

            if (phrase.Max() - phrase.Min() > m_MaxSpan) return false;

            int Prev = -1;
            int GapsCnt = 0;

            foreach (int i in phrase)
            {
                if (i > Prev + 1 && Prev != -1) GapsCnt++;
                Prev = i;
            }

            if ((GapsCnt == 0 && !sub) || GapsCnt > m_MaxGaps) return false;

            return true;
        }
        #endregion
    }

}
