/*
 * Holds one sentence pair as source and target tokens plus a list of Association links, each
 * joining a source index to a target index (-1 for the NULL word) with a Type of Bidi, Forward or
 * Backward. Pairs are read and written as three-line records whose target line carries "({ ... })"
 * link groups, built from Europarl-style or gold files, and scored against gold through Eval. The
 * symmetrization methods merge a source-to-target and a target-to-source alignment into Bidi
 * links, using Matrix grids as scratch. AddAssoc, RemoveAssoc and several other mutators end in
 * FireChanged, which refreshes the cached identical-word share and raises Changed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using Common.Text;
using Common.IO;
using Common.Collections;
using Microsoft.MT.Common.Tokenization;
using System.Text.RegularExpressions;
using System.Linq;

namespace Common.MT.WordAlignment
{
    //brief class for represent a word aligned sentence pair
    [Serializable]
    public class WordAlignedPair
    {	  
        /// <summary>
        /// Tallies link counts for alignment-error scoring. EvaluateAlignment adds to an existing
        /// instance and operator + merges instances, so the ratios come from totals over many pairs
        /// rather than from an average of per-pair ratios. No ratio guards its denominator: with
        /// zero counts the double division gives NaN or infinity.
        /// </summary>
        public class Eval
        {
            /// <summary>
            /// CandidateTotal counts the evaluated pair's Bidi non-NULL links. GoldSure and
            /// GoldPossible split the gold links by their Probable flag. CorrectSure and
            /// CorrectPossible count candidate links that matched a gold link of that kind.
            /// </summary>
            public int CandidateTotal;
            public int GoldSure;
            public int GoldPossible;
            public int CorrectPossible;
            public int CorrectSure;

            /// <summary>
            /// Worked example: CandidateTotal 10, GoldSure 8, CorrectSure 6 and CorrectPossible 2
            /// give Recall 6/8 = 0.75, Precision (6+2)/10 = 0.8 and AER 1 - (12+2)/(8+10) ≈ 0.222.
            /// Recall counts only sure hits, while precision credits a hit of either kind. The AER
            /// numerator is the sure hits plus all hits, so a sure match counts twice.
            /// </summary>
            public double Recall() { return (double)CorrectSure / GoldSure; }
            public double Precision() { return (double)(CorrectSure + CorrectPossible) / CandidateTotal; }
            public double AER() { return 1-(double)(2*CorrectSure + CorrectPossible) / (GoldSure + CandidateTotal); }

            public override string ToString()
            {
                // The ratios are scaled to percent with two decimals, so the example above prints
                // "AER=22.22 P=80.00 R=75.00".
                return string.Format("AER={0:0.00} P={1:0.00} R={2:0.00}", AER() * 100, Precision() * 100, Recall() * 100);
            }

            /// <summary>
            /// Sums each field; neither operand changes, and a new Eval is returned.
            /// </summary>
            static public Eval operator + (Eval e1, Eval e2)
            {
                Eval e = new Eval();
                
                e.CandidateTotal = e1.CandidateTotal + e2.CandidateTotal;
                e.GoldSure = e1.GoldSure + e2.GoldSure;
                e.GoldPossible = e1.GoldPossible + e2.GoldPossible;
                e.CorrectPossible = e1.CorrectPossible + e2.CorrectPossible;
                e.CorrectSure = e1.CorrectSure + e2.CorrectSure;

                return e;
            }
        }

        /// <summary>
        /// Scores this pair's Bidi non-NULL links against waGold's and adds the counts into e
        /// without resetting it. Both link lists are sorted by (Source, Target) and walked together
        /// like a merge. Each equal pair of entries is counted once and consumes one entry from
        /// each side.
        /// </summary>
        public void EvaluateAlignment(WordAlignedPair waGold, Eval e)
        {
            List<Association> rgGold = new List<Association>();
            foreach (Association asn in waGold.BidiNonNullAssociations)
            {
                rgGold.Add(asn);

                // Gold links marked probable count as possible; all others count as sure.
                if (asn.Probable)
                    e.GoldPossible++;
                else
                    e.GoldSure++;
            }

            // Sorting lets the walk below find every match in one pass. Association.CompareTo
            // orders by Source and then by Target.
            rgGold.Sort();

            List<Association> rgMe = new List<Association>();
            foreach (Association asn in this.BidiNonNullAssociations)
            {
                rgMe.Add(asn);
                e.CandidateTotal++;
            }

            rgMe.Sort();

            int g = 0;
            int m = 0;

            while (g < rgGold.Count && m < rgMe.Count)
            {
                // n < 0 means the gold link is smaller and absent from the candidates. n > 0 means
                // the candidate link has no gold counterpart. Either way only the smaller side
                // advances.
                int n = rgGold[g].CompareTo(rgMe[m]);

                if (n < 0)
                {
                    g++;
                }
                else if (n > 0)
                {
                    m++;
                }
                else
                {
                    // A match is credited according to the gold link's flag, whatever the
                    // candidate's own Probable flag says.
                    if (rgGold[g].Probable)
                        e.CorrectPossible++;
                    else
                        e.CorrectSure++;

                    g++;
                    m++;
                }
            }
        }

        /// <summary>
        /// One alignment link. Source and Target are stored as shorts, so indexes outside
        /// -32768..32767 do not survive being set. -1 on either side stands for the NULL word.
        /// Because the values are widened from short, the subtraction in CompareTo cannot overflow.
        /// </summary>
        [Serializable]
        public class Association : IComparable<Association>, IComparable
        {
            public Association()
            {

            }
            public Association(AssociationType t, int src, int tgt)
            {
                Source = src;
                Target = tgt;
                Type = t;
            }
            /// <summary>
            /// Flip and Copy build a new link from Type, Source and Target only, so Probable and
            /// Identical are false in the result.
            /// </summary>
            public Association Flip()
            {
                return new Association(this.Type, Target, Source);
            }
            public Association Copy()
            {
                return new Association(this.Type, Source, Target);
            }
            public int Source
            {
                get { return (int)m_iSource; }
                set { m_iSource = (short)value; }
            }
            public int Target
            {
                get { return (int)m_iTarget; }
                set { m_iTarget = (short)value; }
            }
            public AssociationType Type
            {
                get { return (AssociationType)(m_iStorage >> 2); }
                // The setter keeps the two flag bits and replaces the rest. Example: storage 1
                // (Probable) with Type set to Backward (2) becomes 1 | (2 << 2) = 9, and the
                // getter returns 9 >> 2 = 2.
                set { m_iStorage = ((m_iStorage & 0x3) | ((int)value << 2)); }
            }
            public bool Identical
            {
                // Bit 1 holds Identical, which ComputeIdenticalAssocs sets.
                get { return ((m_iStorage & (2)) != 0); }
                set { if (value) m_iStorage = (m_iStorage | 2); else m_iStorage = (m_iStorage & (~2)); }
            }
            public bool Probable
            {
                // Bit 0 holds Probable, which marks a possible rather than a sure link.
                get { return ((m_iStorage & (1)) != 0); }
                set { if (value) m_iStorage = (m_iStorage | 1); else m_iStorage = (m_iStorage & (~1)); }
            }

            /// <summary>
            /// Equality ignores Probable and Identical, so a sure link and a probable link on the
            /// same cell with the same Type are equal. HashSet, Intersect and List.Remove in this
            /// class rely on this.
            /// </summary>
            public override bool Equals(object obj)
            {
                Association asn = obj as Association;

                if (asn == null)
                    return false;

                return this.Source == asn.Source && this.Target == asn.Target && Type == asn.Type;
            }
            /// <summary>
            /// Uses the same three fields as Equals, which keeps hash codes consistent with it.
            /// </summary>
            public override int GetHashCode()
            {
                int hash = Type.GetHashCode();
                hash = hash * 37 + Source;
                hash = hash * 37 + Target;

                return hash;
            }
            /// <summary>
            /// Orders by Source, then by Target. Type and the flags take no part, so links that
            /// differ only in Type sort as equal even though Equals is false for them.
            /// </summary>
            public int CompareTo(Association other)
            {
                int nComp = Math.Sign(Source - other.Source);
                if (nComp != 0)
                    return nComp;

                return Math.Sign(Target - other.Target);
            }
            public int CompareTo(object obj)
            {
                // Anything that is not an Association, null included, sorts after this link.
                if (!(obj is Association))
                    return 1;

                return CompareTo((Association)obj);
            }

            /// <summary>
            /// Bit 0 is Probable, bit 1 is Identical, and the bits from 2 upward hold the
            /// AssociationType.
            /// </summary>
            int m_iStorage = 0;
            short m_iSource;
            short m_iTarget;

        }

        /// <summary>
        /// The numeric order 0, 1, 2 is the order in which WriteAlignment prints the groups,
        /// separated by "/". It is also the first key AssocComparer2 sorts by.
        /// </summary>
        public enum AssociationType
        {
            Bidi, // bidirectional-weak
            Forward, // forward
            Backward, // backward
        }



        /// <summary>
        /// A source-by-target grid of links plus a flag per row and per column. Align only ever
        /// sets cells, so once SourceAligned or TargetAligned is true it stays true for the life of
        /// the matrix.
        /// </summary>
        public class Matrix
        {
            protected bool[,] rgbAligned;
            protected bool[] rgbSourceAligned;
            protected bool[] rgbTargetAligned;

            public Matrix(int iSrc, int iTgt)
            {
                rgbAligned = new bool[iSrc, iTgt];
                rgbSourceAligned = new bool[iSrc];
                rgbTargetAligned = new bool[iTgt];
            }

            /// <summary>
            /// Indexes must be in range and -1 is not accepted, so callers filter out NULL links
            /// before aligning.
            /// </summary>
            public void Align(int iSrc, int iTgt)
            {
                rgbSourceAligned[iSrc] = true;
                rgbTargetAligned[iTgt] = true;
                rgbAligned[iSrc, iTgt] = true;
            }

            public bool this[int iSrc, int iTgt]
            {
                get { return rgbAligned[iSrc, iTgt]; }
            }

            public bool SourceAligned(int iSrc)
            {
                return rgbSourceAligned[iSrc];
            }

            public bool TargetAligned(int iTgt)
            {
                return rgbTargetAligned[iTgt];
            }

            /// <summary>
            /// True when the cell one source position above or below, in the same target column, is
            /// aligned. Any out-of-range coordinate, -1 included, gives false instead of throwing.
            /// </summary>
            public bool HasSourceNeighbor(int iSrc, int iTgt)
            {
                if (iTgt < 0 || iTgt >= rgbTargetAligned.Length)
                    return false;

                return (iSrc > 0 && iSrc < rgbSourceAligned.Length && this[iSrc-1, iTgt]) ||
                    (iSrc >= 0 && iSrc < rgbSourceAligned.Length-1 && this[iSrc+1, iTgt]);
            }

            /// <summary>
            /// The same test along the target axis: the cells one target position to either side in
            /// the same source row.
            /// </summary>
            public bool HasTargetNeighbor(int iSrc, int iTgt)
            {
                if (iSrc < 0 || iSrc >= rgbSourceAligned.Length)
                    return false;

                return (iTgt > 0 && iTgt < rgbTargetAligned.Length && this[iSrc, iTgt-1]) ||
                    (iTgt >= 0 && iTgt < rgbTargetAligned.Length-1 && this[iSrc, iTgt+1]);
            }

            /// <summary>
            /// Returns true, meaning "reject", in three cases: (iSrc, iTgt) would touch no aligned
            /// cell, would touch cells on both axes, or would extend a neighbor that already has a
            /// neighbor on the other axis. Example: with (2,3) and (3,3) aligned, candidate (2,4)
            /// has target neighbor (2,3), and (2,3) has source neighbor (3,3), so the result is
            /// true. Only a point that continues a straight run on one axis returns false.
            /// </summary>
            public bool CreatesLShapedOrJumps(int iSrc, int iTgt)
            {
                bool fHasSourceNeigh = HasSourceNeighbor(iSrc, iTgt);
                bool fHasTargetNeigh = HasTargetNeighbor(iSrc, iTgt);

                if (!fHasSourceNeigh && !fHasTargetNeigh)
                    return true;
                
                if (fHasSourceNeigh && fHasTargetNeigh)
                    return true;

                if (fHasTargetNeigh)
                {
                    if (iTgt > 0 && this[iSrc, iTgt - 1] && HasSourceNeighbor(iSrc, iTgt - 1))
                        return true;
                    
                    if (iTgt < rgbTargetAligned.Length - 1 && this[iSrc, iTgt + 1] && HasSourceNeighbor(iSrc, iTgt + 1))
                        return true;
                }

                if (fHasSourceNeigh)
                {
                    if (iSrc > 0 && this[iSrc - 1, iTgt] && HasTargetNeighbor(iSrc - 1, iTgt))
                        return true;

                    if (iSrc < rgbSourceAligned.Length - 1 && this[iSrc + 1, iTgt] && HasTargetNeighbor(iSrc + 1, iTgt))
                        return true;
                }

                return false;
            }

            /// <summary>
            /// The grid's dimensions, equal to the source and target token counts it was built
            /// with.
            /// </summary>
            public int SourceBound { get { return rgbSourceAligned.Length; } }

            public int TargetBound { get { return rgbTargetAligned.Length; } }
        }

        public static WordAlignedPair ReadAlignment(TextReader sr)
        {
            return ReadAlignment(sr, null);
        }

        public static WordAlignedPair ReadAlignment(TextReader sr, Dictionary<string, Microsoft.MT.Common.Tokenization.FactoidType> factDict)
        {
            // Reads the header, source and target lines. If any of them is missing, the partial
            // record is dropped and null is returned, which callers treat as end of input.
            string sId = sr.ReadLine();
            if (sId == null)
                return null;

            string sSource = sr.ReadLine();
            if (sSource == null)
                return null;

            string sTarget = sr.ReadLine();
            if (sTarget == null)
                return null;

            return new WordAlignedPair(sId, sSource, sTarget, factDict);
        }

        /// <summary>
        /// With a dictionary, the word is looked up exactly and a miss gives none. Without one,
        /// only tokens matching s_A0Tag, a letter followed by digits inside angle brackets such as
        /// "&lt;b12&gt;" or "&lt;/b12&gt;", are typed xmltag.
        /// </summary>
        public static Microsoft.MT.Common.Tokenization.FactoidType LookupFactoidType(string w, Dictionary<string, Microsoft.MT.Common.Tokenization.FactoidType> FactoidNames)
        {
            if (FactoidNames != null)
            {
                Microsoft.MT.Common.Tokenization.FactoidType type;
                if (FactoidNames.TryGetValue(w, out type))
                    return type;

                return Microsoft.MT.Common.Tokenization.FactoidType.none;
            }
            else
            {
                if (s_A0Tag.IsMatch(w))
                    return Microsoft.MT.Common.Tokenization.FactoidType.xmltag;
                else
                    return Microsoft.MT.Common.Tokenization.FactoidType.none;
            }
        }

        // Static functions for use in creating alignments from input files
        public static IEnumerable<WordAlignedPair> Alignments(string sFilename)
        {
            // Reads UTF-8 records with no tag file and no factoid dictionary.
            return Alignments(sFilename, null, null);
        }

        public static IEnumerable<WordAlignedPair> Alignments(string sFilename, string synFile, Dictionary<string, Microsoft.MT.Common.Tokenization.FactoidType> factDict)
        {
            return Alignments(sFilename, synFile, factDict, Encoding.UTF8);
        }

        /// <summary>
        /// Enumerated lazily: nothing happens, not even the console message, until the first
        /// MoveNext. Both readers are closed when enumeration finishes or the enumerator is
        /// disposed. The tag file, if given, is read as UTF-16 with one line per record.
        /// </summary>
        public static IEnumerable<WordAlignedPair> Alignments(string sFilename, string synFile, Dictionary<string, Microsoft.MT.Common.Tokenization.FactoidType> factDict, Encoding e)
        {
            System.Console.WriteLine("Reading bidi {0}", sFilename);
            using (StreamReader sr = GZHelper.OpenReaderMaybeGZ(sFilename, e))
            using (StreamReader synReader = string.IsNullOrEmpty(synFile) ? null : GZHelper.OpenReaderMaybeGZ(synFile, Encoding.Unicode))
            {
                for (; ; )
                {
                    WordAlignedPair wpa = WordAlignedPair.ReadAlignment(sr, factDict);

                    if (wpa == null)
                        break;

                    if (synReader != null)
                    {
                        // The tag line is read before the noisy check, so the tag file stays in
                        // step with the records even when a pair is skipped. A tag file shorter
                        // than the alignment file throws.
                        string sLine = synReader.ReadLine();
                        if (sLine == null)
                            throw new Exception(string.Format("{0} pre-EOF", synFile));

                        // Noisy pairs are skipped only when a tag file is given; without one they
                        // are yielded.
                        if (wpa.IsNoisySentencePair)
                            continue;

                        wpa.Pos = WhitespaceTokenize.TokenizeToArray(sLine);
                        // On a count mismatch the tags are replaced by one "POS" placeholder per
                        // target token, so Pos then has the target's length.
                        if (wpa.Pos.Length != wpa.Targets.Count)
                        {
                            Console.WriteLine("inconsistent #target words and pos tags");
                            wpa.Pos = new string[wpa.Targets.Count];
                            for (int i = 0; i < wpa.Pos.Length; i++)
                                wpa.Pos[i] = "POS";
                        }
                    }

                    yield return wpa;
                }
            }
        }

        /// <summary>
        /// Changes each pair in place as it passes through lazily, so a pair is changed only when
        /// the caller reaches it.
        /// </summary>
        public static IEnumerable<WordAlignedPair> ForceUnion(IEnumerable<WordAlignedPair> wpa)
        {
            foreach (WordAlignedPair wp in wpa)
            {
                wp.ForceUnion();
                yield return wp;
            }
        }

        /// <summary>
        /// Alignment tokens are "i-j" pairs of 0-based source and target indexes, used without the
        /// -1 shift of the gold format, e.g. "0-0 1-2". A token without '-' or with a non-number
        /// throws, and a repeated pair throws through AddAssoc.
        /// </summary>
        public static WordAlignedPair FromEuroparlFormat(string sSourceLine, string sTargetLine, string sAlignLine)
        {
            WordAlignedPair wpa = new WordAlignedPair(WhitespaceTokenize.TokenizeToArray(sSourceLine), WhitespaceTokenize.TokenizeToArray(sTargetLine));

            foreach (string s in WhitespaceTokenize.Tokens(sAlignLine))
            {
                string[] rgsPair = s.Split('-');

                wpa.AddAssoc(new Association(AssociationType.Bidi, int.Parse(rgsPair[0]), int.Parse(rgsPair[1])));
            }

            return wpa;
        }

        public static IEnumerable<WordAlignedPair> AlignmentsFromEuroparlFormat(string sSourceFile, string sTargetFile, string sAlignFile)
        {
            using (StreamReader src = new StreamReader(sSourceFile))
            using (StreamReader tgt = new StreamReader(sTargetFile))
            using (StreamReader ali = new StreamReader(sAlignFile))
            {
                string sSourceLine;
                string sTargetLine;
                string sAlignLine;

                // The conditions short-circuit, so reading stops at the end of the shortest file.
                // A source line already read when the target file ends is discarded.
                while (((sSourceLine = src.ReadLine()) != null) &&
                        ((sTargetLine = tgt.ReadLine()) != null) &&
                        ((sAlignLine = ali.ReadLine()) != null))
                {
                    yield return WordAlignedPair.FromEuroparlFormat(sSourceLine, sTargetLine, sAlignLine);
                }
            }
        }

        /// <summary>
        /// The alignment file holds blocks of "src tgt S|P" lines with 1-based indexes, each block
        /// ended by a blank line. Each blank line takes the next line from both sentence files. A
        /// final block with no blank line after it is dropped, and back-to-back blank lines give
        /// pairs with no links.
        /// </summary>
        public static List<WordAlignedPair> LoadEvalAlignments(string sSourceFile, string sTargetFile, string sAlignFile, Encoding e)
        {
            List<Association> rgTmp = new List<Association>();
            List<WordAlignedPair> rgwpa = new List<WordAlignedPair>();

            using (StreamReader src = new StreamReader(sSourceFile, e))
            using (StreamReader tgt = new StreamReader(sTargetFile, e))
            {
                foreach (string s in FileEnum.GetLines(sAlignFile))
                {
                    if (s.Trim().Length == 0)
                    {
                        // Uses the constructor that splits on single spaces. If a sentence file
                        // runs out first, ReadLine returns null and that constructor throws.
                        WordAlignedPair wpa = new WordAlignedPair(src.ReadLine(), tgt.ReadLine());

                        foreach (Association asn in rgTmp)
                            wpa.AddAssoc(asn);

                        rgwpa.Add(wpa);

                        rgTmp.Clear();
                    }
                    else
                    {
                        // Fields are split on single spaces and three are indexed, so a line with
                        // fewer fields throws.
                        string[] rgfld = s.Split(' ');

                        // Index 1 becomes 0, and an index of 0 becomes -1, the NULL word. Only "P"
                        // marks a probable link; any other third field gives a sure one.
                        Association asn = new Association(AssociationType.Bidi, int.Parse(rgfld[0]) - 1, int.Parse(rgfld[1]) - 1);
                        asn.Probable = rgfld[2] == "P";
                        rgTmp.Add(asn);
                    }
                }
            }

            return rgwpa;
        }

        //the constructor used in decoding
        public WordAlignedPair(string[] rgsSrc, string[] rgsTgt)
        {
            // No header is parsed here: the sentence number and scores stay 0 and the factoid
            // lists stay null. The source array is cloned and the target copied into a new list,
            // so later edits to the caller's arrays do not reach this pair.
            m_strId = "# no comment";
            m_strSource = WhitespaceTokenize.Join(rgsSrc, " ");
            m_strTarget = WhitespaceTokenize.Join(rgsTgt, " ");

            m_rgstrSource = (string[])rgsSrc.Clone();
            m_rgstrTarget = new List<string>(rgsTgt);
            m_rgassoc = new List<Association>();
        }

        public WordAlignedPair(string source, string target)
        {
            m_strId = "# no comment";
            m_strSource = source;
            m_strTarget = target;

            // Splits on single spaces after trimming, so inner runs of spaces give empty tokens:
            // "a  b" yields "a", "", "b".
            m_rgstrSource = source.Trim().Split(' ');

            m_rgstrTarget = new List<string>();
            m_rgstrTarget.AddRange(target.Trim().Split(' '));

            m_rgassoc = new List<Association>();
        }

        /// <summary>
        /// Writes the header in the layout the parsing constructor reads back: the sentence number
        /// in "Sentence pair (n)", the scores after "alignment score : " joined by commas, and the
        /// quality as an integer after "AlignmentQuality=".
        /// </summary>
        void UpdateComment()
        {
            m_strId = string.Format("# Sentence pair ({0}) source length {1} target length {2}  alignment score : {3},{4},{5} AlignmentQuality={6}",
                               m_nSentNum, SourceTokens, TargetTokens, m_dScore, m_dScoreForward, m_dScoreBackward, (int)m_alignmentQuality);
        }

        //constructor for combining two wpa together in either way
        public WordAlignedPair(WordAlignedPair fore, WordAlignedPair back)
        {
            // Merges a source-to-target pair (fore) and a target-to-source pair (back) of the same
            // sentence. Their sentence numbers must agree; both are 0 when the headers lacked
            // "Sentence pair (". The target text comes from back's source side.
            if (fore.m_nSentNum != back.m_nSentNum)
                throw new Exception(String.Format("Mismatched sentence numbers: {0} != {1}",
                                                         fore.m_nSentNum, back.m_nSentNum));

            m_nSentNum = fore.m_nSentNum;
            m_strSource = fore.SourceSentence;
            m_strTarget = back.SourceSentence;

            m_rgstrSource = m_strSource.Trim().Split(' ');

            m_rgstrTarget = new List<string>();
            m_rgstrTarget.AddRange(m_strTarget.Trim().Split(' '));

            m_rgassoc = new List<Association>();

            // Each direction's overall score becomes this pair's forward or backward score;
            // m_dScore itself stays 0.
            m_dScoreForward = fore.m_dScore;
            m_dScoreBackward = back.m_dScore;

            // fore's links become Forward links, and back's links, flipped into source-to-target
            // order, become Backward links. The symmetrizers that start from this constructor
            // therefore hold both inputs alongside the Bidi links they add. AddAssoc checks
            // duplicates per Type, so a Bidi link may share a cell with these.
            foreach (var a in fore.BidiNonNullAssociations)
                AddAssoc(new Association(AssociationType.Forward, a.Source, a.Target));

            foreach (var a in back.BidiNonNullAssociations)
                AddAssoc(new Association(AssociationType.Backward, a.Target, a.Source));


            UpdateComment();
        }
        //the constructor used in evaluation
        public WordAlignedPair(string id, string source, string target)
            : this(id, source, target, null)
        {

        }

        public WordAlignedPair(string id, string source, string target, Dictionary<string, Microsoft.MT.Common.Tokenization.FactoidType> FactoidDict)
        {
            // Parses the header for the sentence number, scores and quality, then the source
            // tokens, then the target line of "word ({ links })" groups. Example: "# Sentence pair
            // (17) ... alignment score : 0.5,0.4,0.6 AlignmentQuality=2" gives sentence 17, scores
            // 0.5, 0.4 and 0.6, and EquivalentContent. A header without these markers leaves 0 and
            // NoSharedContent.
            m_strId = id;
            string sPresubstr = "Sentence pair (";
            int nSentPairNum = m_strId.IndexOf(sPresubstr);

            if (nSentPairNum != -1)
            {
                nSentPairNum += sPresubstr.Length;
                int nEndPos = m_strId.IndexOf(')', nSentPairNum);
                string sSentNum;
                if (nEndPos == -1)
                    sSentNum = m_strId.Substring(nSentPairNum);
                else
                    sSentNum = m_strId.Substring(nSentPairNum, nEndPos - nSentPairNum);

                // Throws if the text between the parentheses is not an integer.
                m_nSentNum = Int32.Parse(sSentNum);
            }
            else
                m_nSentNum = 0;

            sPresubstr = "alignment score : ";
            int nScoreStart = m_strId.IndexOf(sPresubstr);

            if (nScoreStart != -1)
            {
                nScoreStart += sPresubstr.Length;
                int nEndPos = m_strId.IndexOf(' ', nScoreStart);
                string sScore;
                if (nEndPos == -1)
                    sScore = m_strId.Substring(nScoreStart);
                else
                    sScore = m_strId.Substring(nScoreStart, nEndPos - nScoreStart);

                string[] rgsScores = sScore.Split(',');
                // The score text holds one to three comma-separated numbers; missing ones become
                // 0.
                m_dScore = double.Parse(rgsScores[0]);
                if (rgsScores.Length > 1)
                    m_dScoreForward = double.Parse(rgsScores[1]);
                else
                    m_dScoreForward = 0;
                if (rgsScores.Length > 2)
                    m_dScoreBackward = double.Parse(rgsScores[2]);
                else
                    m_dScoreBackward = 0;            
            }
            else
            {
                m_dScore = 0;
            }

            string sQualityStart = "AlignmentQuality=";
            int nQualityStart = m_strId.IndexOf(sQualityStart);

            if (nQualityStart == -1)
            {
                m_alignmentQuality = AlignmentQuality.NoSharedContent;
            }
            else
            {
                // Only the single character after "=" is read, so only one-digit values
                // round-trip.
                m_alignmentQuality = (AlignmentQuality)Int32.Parse(m_strId.Substring(nQualityStart + sQualityStart.Length, 1)); 
            }

            // Read the Source line
            m_strSource = source;
            // m_strSource keeps the raw line, while m_rgstrSource holds its whitespace tokens.
            m_rgstrSource = WhitespaceTokenize.TokenizeToArray(source);

            // Read the Target line
            string[] rgTmp = WhitespaceTokenize.TokenizeToArray(target);
            m_sourceFactoidtype = new List<FactoidType>();
            m_targetFactoidtype = new List<FactoidType>();
            // Factoid types are kept one per token, so SourceFactoids lines up with the source
            // tokens. TargetFactoids, filled in the loop below, lines up with the target tokens.
            for (int i = 0; i < m_rgstrSource.Length; i++)
            {
                string word = m_rgstrSource[i];
                FactoidType type = LookupFactoidType(word, FactoidDict);
                m_sourceFactoidtype.Add(type);
            }
            m_rgstrTarget = new List<string>();
            m_rgassoc = new List<Association>();

            // Worked example: "NULL ({ 2 }) the ({ 1 / 1 / p3 })" gives the NULL group's link
            // (1,-1) Bidi. For target 0, "the", it gives (0,0) Bidi, (0,0) Forward and (2,0)
            // Backward probable. The first group is always taken as the NULL word's, whatever its
            // token says.
            for (int i = 0; i < rgTmp.Length; i++)
            {
                // -1 is the NULL word's target index; each later group gets the next index in
                // m_rgstrTarget.
                int iPosT = -1;
                if (i > 0)
                {
                    // Add this target-language token to our internal structure
                    iPosT = m_rgstrTarget.Count;
                    string tgtWord = rgTmp[i];
                    m_rgstrTarget.Add(tgtWord);
                    FactoidType type = LookupFactoidType(tgtWord, FactoidDict);
                    m_targetFactoidtype.Add(type);
                }
                // For groups after the first, this step moves past the target word just stored and
                // lands on "({".
                i++;//skip NULL

                i++; // skip "({", which begins the alignment list

                AssociationType t = AssociationType.Bidi;

                while (true)
                {
                    // A group with no closing "})" runs past the end of the array and throws.
                    if (rgTmp[i] == "})")
                        break;

                    // Slashes only step the type from Bidi to Forward to Backward; a third slash
                    // leaves it Backward.
                    if (rgTmp[i] == "/")
                    {
                        // After the first "/", we're forward
                        if (t == AssociationType.Bidi)
                            t = AssociationType.Forward;

                        // After the second slash, we're backward
                        else if (t == AssociationType.Forward)
                            t = AssociationType.Backward;

                        i++;
                    }
                    else
                    {
                        Association aNew = new Association();
                        // A leading 'p' marks a probable link. The token is stripped in place
                        // before it is parsed.
                        if (rgTmp[i][0] == 'p')
                        {
                            aNew.Probable = true;
                            rgTmp[i] = rgTmp[i].Substring(1);
                        }
                        else
                        {
                            aNew.Probable = false;
                        }
                        aNew.Source = int.Parse(rgTmp[i]) - 1; // -1 b/c of NULL
                        aNew.Target = iPosT;
                        aNew.Type = t;
                        m_rgassoc.Add(aNew);
                        i++;
                    }
                }
            }

            // The raw target line with its link groups is not kept; TargetSentence joins the
            // parsed words on first use.
            m_strTarget = null;
        }

        /// <summary>
        /// Parses score and quality text out of id exactly as the parsing constructor does, but
        /// leaves ID unchanged and raises no Changed event. When id has no score text, only
        /// m_dScore is reset; the forward and backward scores keep their old values.
        /// </summary>
        public void SetAlignmentScores(string id)
        {
            string sPresubstr = "alignment score : ";
            int nScoreStart = id.IndexOf(sPresubstr);

            if (nScoreStart != -1)
            {
                nScoreStart += sPresubstr.Length;
                int nEndPos = id.IndexOf(' ', nScoreStart);
                string sScore;
                if (nEndPos == -1)
                    sScore = id.Substring(nScoreStart);
                else
                    sScore = id.Substring(nScoreStart, nEndPos - nScoreStart);

                string[] rgsScores = sScore.Split(',');
                m_dScore = double.Parse(rgsScores[0]);
                if (rgsScores.Length > 1)
                    m_dScoreForward = double.Parse(rgsScores[1]);
                else
                    m_dScoreForward = 0;
                if (rgsScores.Length > 2)
                    m_dScoreBackward = double.Parse(rgsScores[2]);
                else
                    m_dScoreBackward = 0;            

            }
            else
            {
                m_dScore = 0;
            }           

            string sQualityStart = "AlignmentQuality=";
            int nQualityStart = id.IndexOf(sQualityStart);

            if (nQualityStart == -1)
            {
                // Without a quality marker, the quality falls back to NoSharedContent.
                m_alignmentQuality = AlignmentQuality.NoSharedContent;
                return;
            }

            m_alignmentQuality = (AlignmentQuality)Int32.Parse(id.Substring(nQualityStart + sQualityStart.Length, 1)); 
        }

        public void WriteAlignment(TextWriter sw)
        {
            WriteAlignment(sw, false);
        }

        /// <summary>
        /// Writes the three-line record that the parsing constructor reads. If the header has score
        /// text, everything from that text on is replaced by the current scores and quality.
        /// Otherwise the header is written unchanged, so a header without scores never gains them.
        /// </summary>
        public void WriteAlignment(TextWriter sw, bool fOnlyBidi)
        {
            string sPresubstr = "alignment score : ";
            int nScoreStart = m_strId.IndexOf(sPresubstr);
            if (nScoreStart != -1)
            {
                sw.Write(m_strId.Substring(0, nScoreStart));
                sw.Write(" alignment score : {0},{1},{2}", m_dScore, m_dScoreForward, m_dScoreBackward);
                sw.WriteLine(" AlignmentQuality={0}", (int)m_alignmentQuality);
            }
            else
            {
                sw.WriteLine(m_strId);
            }

            int k;
            // PrintSource
            for (k = 0; k < SourceTokens; k++)
            {
                // Every source token, the last one included, is followed by one space.
                sw.Write(Source(k));
                sw.Write(" ");
            }
            sw.WriteLine("");


            // Print the Target with Associations
            for (k = -1; k < TargetTokens; k++)
            {
                // k = -1 is the NULL word's group, written as "NULL".
                if (k >= 0)
                {
                    sw.Write(Target(k));
                }
                else
                {
                    sw.Write("NULL");
                }

                sw.Write(" ");
                sw.Write("({ ");

                // The whole link list is scanned once per group type for each target position, so
                // writing costs the target count times the link count.
                for (var i = m_rgassoc.GetEnumerator(); i.MoveNext(); )
                {
                    if (i.Current.Type == AssociationType.Bidi && i.Current.Target == k)
                    {
                        if (i.Current.Probable)
                            sw.Write('p');
                        // Indexes are written 1-based, so a NULL source (-1) is written as 0. The
                        // 'p' prefix marks probable links, matching what the parser expects.
                        sw.Write(i.Current.Source + 1);
                        sw.Write(" ");
                    }
                }

                // With fOnlyBidi, the "/" separators and the Forward and Backward groups are left
                // out, and the record reads back as Bidi only.
                if (!fOnlyBidi)
                {
                    sw.Write("/ ");

                    for (var i = m_rgassoc.GetEnumerator(); i.MoveNext(); )
                    {
                        if (i.Current.Type == AssociationType.Forward && i.Current.Target == k)
                        {
                            if (i.Current.Probable)
                                sw.Write('p');
                            sw.Write(i.Current.Source + 1);
                            sw.Write(" ");
                        }
                    }

                    sw.Write("/ ");

                    for (var i = m_rgassoc.GetEnumerator(); i.MoveNext(); )
                    {
                        if (i.Current.Type == AssociationType.Backward && i.Current.Target == k)
                        {
                            if (i.Current.Probable)
                                sw.Write('p');
                            sw.Write(i.Current.Source + 1);
                            sw.Write(" ");
                        }
                    }
                }

                sw.Write("}) ");
            }

            sw.WriteLine("");
        }

        /// <summary>
        /// Finds str near iPos in this pair's source or target tokens. It tries iPos through
        /// iPos+3, then alternates: iPos+4 and iPos-1, then iPos+5 and iPos-2, and so on, until
        /// both directions leave the sentence. Example with 10 tokens and iPos 5: the order is 5,
        /// 6, 7, 8, 9, 4, 3, 2, 1, 0. Returns the first hit, or -1.
        /// </summary>
        int FindMatchingToken(int iPos, string str, bool fSrc)
        {
            // Only search 3 spaces up or 3 spaces back
            const int disWords = 3;

            int cWords = fSrc ? SourceTokens : TargetTokens;

            // The loop runs while either side is still in range, so the whole sentence is
            // eventually searched.
            for (int d = 0; iPos - (d - disWords) >= 0 || iPos + d < cWords; d++)
            {
                if (iPos + d < cWords)
                    if ((fSrc ? Source(iPos + d) : Target(iPos + d)) == str)
                        return iPos + d;

                // Backward steps start only after the first three forward steps and trail the
                // forward index by three positions.
                if (d > disWords && iPos - (d - disWords) >= 0)
                    if ((fSrc ? Source(iPos - (d - disWords)) : Target(iPos - (d - disWords))) == str)
                        return iPos - (d - disWords);
            }

            return -1;
        }

        /// <summary>
        /// Tries str1 as given, then with punctuation after word characters removed, then Spanish
        /// contractions. "del" and "al" are looked for as "el" when str2, the word on the other
        /// side, is "the", and otherwise as "de" or "a". Returns -1 when every attempt fails.
        /// </summary>
        int FindFuzzyMatchingToken(int iPos, string str1, string str2, bool fSrc)
        {
            // Try for exact match first:
            int i;
            if ((i = FindMatchingToken(iPos, str1, fSrc)) >= 0)
                return i;

            // Strip of all punctuation and try to match again:

            str1 = System.Text.RegularExpressions.Regex.Replace(str1, @"(\w+)[.,;:?!']*", "$1");
            // The replacement keeps each run of word characters and drops the punctuation right
            // after it, so "end." becomes "end" and "don't" becomes "dont".
            if ((i = FindMatchingToken(iPos, str1, fSrc)) >= 0)
                return i;

            // Perform English-Spanish specific ops
            if (str1 == "del")
            {
                if (str2 == "the")
                    return FindMatchingToken(iPos, "el", fSrc);
                else
                    return FindMatchingToken(iPos, "de", fSrc);
            }
            else if (str1 == "al")
            {
                if (str2 == "the")
                    return FindMatchingToken(iPos, "el", fSrc);
                else
                    return FindMatchingToken(iPos, "a", fSrc);
            }

            // No match found
            return i;
        }

        /// <summary>
        /// Copies aFrom's links onto this pair, whose tokens may sit at different positions, by
        /// looking up each linked word near its old index. It works only on a pair with no links;
        /// otherwise it logs and returns false. Links with a NULL side are skipped, and a link
        /// whose word cannot be found is dropped with a log line. True is returned even if every
        /// link failed.
        /// </summary>
        public bool ImportAlignment(WordAlignedPair aFrom, TextWriter sw)
        {
            if (m_rgassoc.Count != 0)
            {
                sw.WriteLine("Cannot import {0}, since associations already exist", ID);
                return false;
            }

            if (aFrom.Associations.Count > 0)
                sw.WriteLine("Importing {0}...", ID);

            int pSrc = 0;
            int pTgt = 0;

            for (var i = aFrom.Associations.GetEnumerator(); i.MoveNext(); )
            {
                pSrc = (i.Current).Source;
                pTgt = (i.Current).Target;

                if (pSrc < 0 || pTgt < 0)
                    continue;

                string sSrc = aFrom.Source((i.Current).Source);
                string sTgt = aFrom.Target((i.Current).Target);

                // The word on the other side is passed so the contraction rules can look at it.
                int nSrcNew = FindFuzzyMatchingToken(pSrc, sSrc, sTgt, true);
                int nTgtNew = FindFuzzyMatchingToken(pTgt, sTgt, sSrc, false);

                if (nSrcNew < 0)
                {
                    sw.WriteLine("    Failed importing {0} to {1}. Src Token not found", sSrc, sTgt);
                    continue;
                }
                if (nTgtNew < 0)
                {
                    sw.WriteLine("    Failed importing {0} to {1}. Tgt Token not found", sSrc, sTgt);
                    continue;
                }

                // The new link is always Bidi and keeps the Probable flag. It is added straight to
                // the list, so no duplicate check runs and no Changed event is raised.
                Association aNew = new Association();
                aNew.Source = nSrcNew;
                aNew.Target = nTgtNew;
                aNew.Probable = (i.Current).Probable;
                aNew.Type = AssociationType.Bidi;
                m_rgassoc.Add(aNew);

                sw.WriteLine("    Imported {0} ({1}, {2}) to {3} ({4},{5}) {6}",
                                  sSrc,
                                  pSrc,
                                  nSrcNew,
                                  sTgt,
                                  pTgt,
                                  nTgtNew,
                                  aNew.Probable ? "probable" : "");
            }

            return true;
        }

        /// <summary>
        /// Builds the reverse pair from the sentence strings, re-splitting them on single spaces.
        /// The header, scores and factoids are not carried over, and the flipped links lose their
        /// Probable flag.
        /// </summary>
        public WordAlignedPair Flip()
        {
            WordAlignedPair wpaNew = new WordAlignedPair(TargetSentence, SourceSentence);

            for (var i = Associations.GetEnumerator(); i.MoveNext(); )
                wpaNew.AddAssoc(i.Current.Flip());

            return wpaNew;
        }

        /// <summary>
        /// Turns this pair into a combined one; a's token counts must mirror this pair's, or it
        /// throws. All current links, Bidi ones included, are relabelled Forward. a's links are
        /// flipped and appended as Backward without a duplicate check.
        /// </summary>
        public void AddBackwards(WordAlignedPair a)
        {
            if (a.SourceTokens != TargetTokens || a.TargetTokens != SourceTokens)
                throw new Exception("Can't combine alignments; source token count or target token count doesn't match!");

            int k;

            for (k = 0; k < m_rgassoc.Count; k++)
                m_rgassoc[k].Type = AssociationType.Forward;

            foreach (Association aNew in a.Associations)
            {
                Association aFlip = aNew.Flip();
                aFlip.Type = AssociationType.Backward;
                this.m_rgassoc.Add(aFlip);
            }

            m_dScoreForward = m_dScore;
            m_dScoreBackward = a.m_dScore;
            // The combined score is the geometric mean: forward 0.25 and backward 0.64 give
            // sqrt(0.16) = 0.4.
            m_dScore = Math.Sqrt(m_dScoreForward * m_dScoreBackward);
            FireChanged();
        }

        /// <summary>
        /// Counts the tokens on one side that no link of any type touches; NULL indexes are
        /// ignored. Example: 5 source tokens with links at sources 0, 2 and 2 leave 3 unaligned.
        /// </summary>
        public int CountUnaligned(bool fSrc)
        {
            int cUnaligned = 0;
            int iWordCount = (!fSrc) ? TargetTokens : SourceTokens;
            bool[] rgProcessed = new bool[iWordCount];

            foreach (Association asn in Associations)
            {
                int iIdx = (!fSrc) ? asn.Target : asn.Source;
                if (iIdx >= 0)
                    rgProcessed[iIdx] = true;
            }

            foreach (bool b in rgProcessed)
            {
                if (!b)
                {
                    cUnaligned++;
                }
            }

            return cUnaligned;
        }

        /// <summary>
        /// Marks each link whose two words match after trimming and lowercasing. It stores the
        /// share of such links over every link, NULL and directional ones included, so 1 identical
        /// link out of 4 gives 0.25. The result is cached until FireChanged clears the flag. With
        /// no links the division is 0/0 and gives NaN.
        /// </summary>
        public void ComputeIdenticalAssocs()
        {
            if (m_fComputedIdentical)
                return;

            m_fComputedIdentical = true;

            double nComputedIdentical = 0;

            foreach (Association asn in Associations)
            {
                // A NULL link can never be identical, since one of its sides has no word.
                asn.Identical = (asn.Source != -1 && asn.Target != -1 && 
                    Source(asn.Source).Trim().ToLower() == Target(asn.Target).Trim().ToLower());

                if (asn.Identical)
                 {
                     nComputedIdentical++;
                 }
            }

            m_dPercentIdentical = nComputedIdentical / m_rgassoc.Count;
        }


        /// <summary>
        /// Draws the Bidi links as a text grid: target words across the top and source words
        /// right-aligned down the side. Each cell is filled to its target word's width with '*' for
        /// a sure link, '?' for a probable one, or blanks. Example: a sure link under "cat" prints
        /// "***".
        /// </summary>
        public string PrettyPrint()
        {
            StringBuilder sb = new StringBuilder();
            Matrix a = GetMatrix(AssociationType.Bidi);
            Matrix aSure = GetMatrixSure(AssociationType.Bidi);

            int iMaxLen = 0;
            for (int i = 0; i < m_rgstrSource.Length; i++)
            {
                iMaxLen = Math.Max(iMaxLen, m_rgstrSource[i].Length);
            }

            // The header line starts with blanks as wide as the longest source word, so the target
            // words sit over their columns.
            for (int i = 0; i < iMaxLen; ++i)
            {
                sb.Append(' ');
            }

            List<int> rgWidths = new List<int>();

            foreach (string s in m_rgstrTarget)
            {
                sb.AppendFormat(" {0}", s);
                rgWidths.Add(s.Length);
            }

            sb.AppendLine();

            for (int i = 0; i < a.SourceBound; i++)
            {
                string s = m_rgstrSource[i];

                int iPadding = iMaxLen - s.Length;
                while (--iPadding >= 0)
                    sb.Append(' ');
                sb.Append(s);

                for (int j = 0; j < a.TargetBound; j++)
                {
                    sb.Append(' ');

                    // A cell is '?' when the matrix of all Bidi links has it but the matrix of
                    // sure links does not.
                    char c = (a[i, j]) ? ((aSure[i, j]) ? '*' : '?') : ' ';

                    for (int k = 0; k < rgWidths[j]; k++)
                        sb.Append(c);
                }

                sb.AppendLine();
            }

            return sb.ToString();
        }

        /// <summary>
        /// Only links of the given type with both sides non-NULL are placed.
        /// </summary>
        public Matrix GetMatrix(AssociationType at)
        {
            Matrix mRet = new Matrix(SourceTokens, TargetTokens);

            foreach (Association asn in m_rgassoc)
            {
                if ((asn.Type == at) && (asn.Source != -1) && (asn.Target != -1))
                {
                    mRet.Align(asn.Source, asn.Target);
                }
            }

            return mRet;
        }

        /// <summary>
        /// Like GetMatrix, but probable links are left out.
        /// </summary>
        public Matrix GetMatrixSure(AssociationType at)
        {
            Matrix mRet = new Matrix(SourceTokens, TargetTokens);

            foreach (Association asn in m_rgassoc)
            {
                if ((asn.Type == at) && (asn.Source != -1) && (asn.Target != -1) && !asn.Probable)
                {
                    mRet.Align(asn.Source, asn.Target);
                }
            }

            return mRet;
        }

        /// <summary>
        /// Every value except OldCombDiag maps to a method in Symmetrize; OldCombDiag throws there.
        /// </summary>
        public enum SymmetrizationAlgorithm : int
        {
            Forward,
            Backward,
            Intersection,
            Union,
            Refined,
            Grow,
            GrowDiag,
            GrowFinal,
            GrowDiagFinal,
            GrowFinalAnd,
            GrowDiagFinalAnd,
            OldCombDiag
        }

        /// <summary>
        /// p1 aligns source to target and p2 aligns target to source. Forward returns p1 itself,
        /// not a copy, and Backward returns a flipped p2. Refined here uses the variant that
        /// applies both tests in each pass, and the grow variants map their names onto the
        /// includeDiag, final and finalAnd flags.
        /// </summary>
        public static WordAlignedPair Symmetrize(WordAlignedPair p1, WordAlignedPair p2, SymmetrizationAlgorithm a)
        {
            switch (a)
            {
                case SymmetrizationAlgorithm.Forward:
                    return p1;
                case SymmetrizationAlgorithm.Backward:
                    return p2.Flip();
                case SymmetrizationAlgorithm.Intersection:
                    return Intersection(p1, p2);
                case SymmetrizationAlgorithm.Union:
                    return Union(p1, p2);
                case SymmetrizationAlgorithm.Refined:
                    return Refined(p1, p2, true);
                case SymmetrizationAlgorithm.Grow:
                    return GrowSymmtrize(p1, p2, false, false, false);
                case SymmetrizationAlgorithm.GrowDiag:
                    return GrowSymmtrize(p1, p2, true, false, false);
                case SymmetrizationAlgorithm.GrowFinal:
                    return GrowSymmtrize(p1, p2, false, true, false);
                case SymmetrizationAlgorithm.GrowDiagFinal:
                    return GrowSymmtrize(p1, p2, true, true, false);
                case SymmetrizationAlgorithm.GrowFinalAnd:
                    return GrowSymmtrize(p1, p2, false, true, true);
                case SymmetrizationAlgorithm.GrowDiagFinalAnd:
                    return GrowSymmtrize(p1, p2, true, true, true);
                default:
                    throw new NotImplementedException("The symmetrization algorithm " + a.ToString() + " is not implemented."); 
            }
        }

        /// <summary>
        /// The result's Bidi links are those found in both directions. The sentence check compares
        /// trimmed strings, so token spacing must match exactly except at the ends.
        /// </summary>
        public static WordAlignedPair Intersection(WordAlignedPair p1, WordAlignedPair p2)
        {
            // First make sure that we can compute intersection correctly:

            if (!p1.SourceSentence.Trim().Equals(p2.TargetSentence.Trim()) ||
                !p1.TargetSentence.Trim().Equals(p2.SourceSentence.Trim()))
            {
                throw new Exception("Cannot compute intersection: sentences do not match!");
            }

            // Both sides are grouped by source index and ordered, so the loop below can walk them
            // like a merge.
            IEnumerator<IGrouping<int, Association>> e1 = (from asn in p1.BidiNonNullAssociations
                                                          group asn by asn.Source into g
                                                          orderby g.Key
                                                          select g).GetEnumerator();

            IEnumerator<IGrouping<int, Association>> e2 = (from asn in p2.BidiNonNullAssociations.Select(asn => asn.Flip())
                                                          group asn by asn.Source into g
                                                          orderby g.Key
                                                          select g).GetEnumerator();

            WordAlignedPair result = new WordAlignedPair(p1, p2);

            bool fMove1 = e1.MoveNext();
            bool fMove2 = e2.MoveNext();

            while (fMove1 && fMove2)
            {
                int iCmp = e1.Current.Key - e2.Current.Key;
                if (iCmp == 0)
                {
                    // Intersect compares by Equals (Source, Target, Type) and yields p1's own link
                    // objects, so the result shares them with p1 rather than holding copies.
                    IEnumerable<Association> c = e1.Current.Intersect(e2.Current);

                    foreach (Association asn in c)
                        result.AddAssoc(asn);

                    fMove1 = e1.MoveNext();
                    fMove2 = e2.MoveNext();
                    continue;
                }
                else if (iCmp < 0)
                    fMove1 = e1.MoveNext();
                else
                    fMove2 = e2.MoveNext();
            }

            return result;
        }

        /// <summary>
        /// Collects all Bidi links from either direction. p1's links are copied and p2's flipped,
        /// so every Bidi link in the result has Probable false.
        /// </summary>
        public static WordAlignedPair Union(WordAlignedPair p1, WordAlignedPair p2)
        {
            // First make sure that we can compute union correctly:

            if (!p1.SourceSentence.Trim().Equals(p2.TargetSentence.Trim()) ||
                !p1.TargetSentence.Trim().Equals(p2.SourceSentence.Trim()))
            {
                throw new Exception("Cannot compute Union: sentences do not match!");
            }

            WordAlignedPair result = new WordAlignedPair(p1, p2);

            HashSet<Association> union1 = new HashSet<Association>();

            foreach (Association asn in p1.BidiNonNullAssociations)
            {
                union1.Add(asn);
                result.AddAssoc(asn.Copy());
            }

            foreach (Association asn in p2.BidiNonNullAssociations)
            {
                Association asn2 = asn.Flip();

                // Membership uses Equals, so a p2 link already present from p1 is skipped instead
                // of tripping AddAssoc's duplicate exception.
                if (!union1.Contains(asn2))
                    result.AddAssoc(asn2);
            }

            return result;
        }

        public static WordAlignedPair Refined(WordAlignedPair p1, WordAlignedPair p2)
        {
            return Refined(p1, p2, false);
        }

        /// <summary>
        /// Starts from the intersection, then adds links found in only one direction. With
        /// useOriginalOchNeyAlgo false, the first pass adds links that pass Refined_ValidAddition
        /// and the second adds links whose source and target words are both still unaligned. With
        /// it true, both tests apply in each pass.
        /// </summary>
        public static WordAlignedPair Refined(WordAlignedPair p1, WordAlignedPair p2, bool useOriginalOchNeyAlgo)
        {
            if (!p1.SourceSentence.Trim().Equals(p2.TargetSentence.Trim()) ||
                !p1.TargetSentence.Trim().Equals(p2.SourceSentence.Trim()))
            {
                throw new Exception("Cannot compute Refined: sentences do not match!");
            }

            // u also holds the inputs as Forward and Backward links; the Bidi links added below
            // form the refined alignment.
            WordAlignedPair u = new WordAlignedPair(p1, p2);

            // Build the master list from the two

            HashSet<Association> lstMaster = new HashSet<Association>();

            Matrix m = new Matrix(u.SourceTokens, u.TargetTokens);

            foreach (Association asn in p1.BidiNonNullAssociations)
            {
                lstMaster.Add(asn.Copy());
            }

            foreach (Association asn in p2.BidiNonNullAssociations)
            {
                Association asn2 = asn.Flip();

                // Links found in both directions go straight into u and the matrix. What remains
                // in lstMaster is the links seen in exactly one direction.
                if (lstMaster.Contains(asn2))
                {
                    u.AddAssoc(asn2);
                    m.Align(asn2.Source, asn2.Target);

                    lstMaster.Remove(asn2);
                }
                else
                    lstMaster.Add(asn2);
            }

            // Sorting by source and then target fixes the order in which candidates are tried.
            List<Association> lstSorted = lstMaster.ToList();
            lstSorted.Sort();

            // Iterate over the master list of alignment points,
            // getting any new alignment points and inserting any that are valid

            for (int n = 0; n <= 1; ++n) // pass 0: valid neighbor additions, pass 1: points with both words unaligned
            {
                Association asnToAdd;

                // Each addition changes the matrix, so the scan restarts from the first remaining
                // candidate. The pass ends only when a full scan adds nothing.
                do
                {
                    asnToAdd = null;

                    foreach (Association asn in lstSorted)
                    {
                        if ((useOriginalOchNeyAlgo || n == 1) && !m.SourceAligned(asn.Source) && !m.TargetAligned(asn.Target))
                        {
                            asnToAdd = asn;
                            break;
                        }

                        if ((useOriginalOchNeyAlgo || n == 0) && Refined_ValidAddition(asn, m))
                        {
                            asnToAdd = asn;
                            break;
                        }
                    }

                    if (asnToAdd != null)
                    {
                        lstSorted.Remove(asnToAdd);
                        u.AddAssoc(asnToAdd);
                        m.Align(asnToAdd.Source, asnToAdd.Target);
                    }
                }
                while (asnToAdd != null);
            }

            return u;
        }

        /// <summary>
        /// Accepts (x, y) only if it touches aligned cells on exactly one axis and the straight run
        /// of aligned cells it would extend has no neighbor on the other axis. Example: with (1,1)
        /// and (2,1) aligned, (3,1) is accepted. It is rejected if (1,2) is also aligned, because
        /// the run (2,1),(1,1) then has a target neighbor.
        /// </summary>
        static bool Refined_ValidAddition(Association asn, Matrix m)
        {
            int x = asn.Source;
            int y = asn.Target;

            if (m.HasSourceNeighbor(x, y))
            {
                if (m.HasTargetNeighbor(x, y))
                    return false;

                // Walks along the target column through the aligned run on each side of x; the
                // walk stops at the first unaligned cell.
                for (int i = x - 1; i >= 0 && m[i, y]; --i)
                {
                    if (m.HasTargetNeighbor(i, y))
                        return false;
                }

                for (int i = x + 1; i < m.SourceBound && m[i, y]; ++i)
                {
                    if (m.HasTargetNeighbor(i, y))
                        return false;
                }

                return true;
            }
            else
            {
                // Reached only when there is no source neighbor, so a point with no neighbor at
                // all is rejected here.
                if (!m.HasTargetNeighbor(x, y))
                    return false;

                for (int i = y - 1; i >= 0 && m[x, i]; --i)
                {
                    if (m.HasSourceNeighbor(x, i))
                        return false;
                }

                for (int i = y + 1; i < m.TargetBound && m[x, i]; ++i)
                {
                    if (m.HasSourceNeighbor(x, i))
                        return false;
                }

                return true;
            }
        }


        public static WordAlignedPair GrowDiagFinal(WordAlignedPair p1, WordAlignedPair p2)
        {
            return GrowSymmtrize(p1, p2, true, true, false);
        }

        /// <summary>
        /// Starts from the intersection of the two directions and grows it with links from their
        /// union. It then optionally adds the remaining links in a final step, backward first and
        /// then forward. The matrices take p1's token counts.
        /// </summary>
        public static WordAlignedPair GrowSymmtrize(WordAlignedPair p1, WordAlignedPair p2, bool includeDiag, bool final, bool finalAnd)
        {
            if (!p1.SourceSentence.Trim().Equals(p2.TargetSentence.Trim()) || !p1.TargetSentence.Trim().Equals(p2.SourceSentence.Trim()))
            {
                throw new Exception("Cannot compute GrowDiagFinal: sentences do not match!");
            }

            Matrix mFore = new Matrix(p1.SourceTokens, p1.TargetTokens);
            Matrix mBack = new Matrix(p1.SourceTokens, p1.TargetTokens);

            Matrix mRefined = new Matrix(p1.SourceTokens, p1.TargetTokens);

            foreach (Association asn in p1.BidiNonNullAssociations)
            {
                mFore.Align(asn.Source, asn.Target);
            }

            foreach (Association asn in p2.BidiNonNullAssociations)
            {
                mBack.Align(asn.Target, asn.Source);

                // All of p1's links are already in mFore, so a p2 link found there is in both
                // directions.
                if (mFore[asn.Target, asn.Source])
                    mRefined.Align(asn.Target, asn.Source);
            }

            Grow(mRefined, mFore, mBack, includeDiag);

            if (final)
            {
                Final(mRefined, mBack, finalAnd);
                Final(mRefined, mFore, finalAnd);
            }

            // build the result based on the refined matrix
            WordAlignedPair result = new WordAlignedPair(p1, p2);

            // Rows with nothing aligned are skipped. Links are emitted in source-major order, then
            // by target.
            for (int i = 0; i < mRefined.SourceBound; i++)
            {
                if (!mRefined.SourceAligned(i))
                    continue;

                for (int j = 0; j < mRefined.TargetBound; j++)
                    if (mRefined[i, j])
                        result.AddAssoc(new Association(AssociationType.Bidi, i, j));
            }

            return result;
        }

        /// <summary>
        /// Repeats full sweeps until one adds nothing. For each aligned cell it looks at the 4
        /// neighbors, or 8 with includeDiag, and adds a neighbor found in either direction when at
        /// least one of its two words is still unaligned. Cells added during a sweep are seen by
        /// later cells in the same sweep, so the result depends on the sweep order: target index
        /// outer, source index inner.
        /// </summary>
        static void Grow(Matrix mRefined, Matrix mFore, Matrix mBack, bool includeDiag)
        {
            // Iterate over current alignments in our alignmet
            bool fOneRound;

            do
            {
                fOneRound = false;

                for (int i1 = 0; i1 < mRefined.TargetBound; ++i1)
                    for (int i2 = 0; i2 < mRefined.SourceBound; ++i2)
                    {
                        // for each neighbor of these alignment points...
                        if (!mRefined[i2, i1])
                            continue;

                        foreach (Pair<int, int> p in Neighbors(i2, i1, mRefined.SourceBound, mRefined.TargetBound, includeDiag))
                        {
                            // A neighbor whose two words are both aligned is skipped, whether or
                            // not the cell itself is aligned.
                            if (mRefined.SourceAligned(p.First) && mRefined.TargetAligned(p.Second))
                                continue;

                            // ...if (either e or f is unaligned) and (e,f) in mFore OR in mBack,
                            // add the alignment point (e,f) to f1

                            if (mFore[p.First, p.Second] || mBack[p.First, p.Second])
                            {
                                mRefined.Align(p.First, p.Second);
                                fOneRound = true;
                            }
                        }
                    }
            }
            while (fOneRound);
        }

        /// <summary>
        /// Yields the in-range orthogonal neighbors first, then the diagonals when asked. Example:
        /// (0,0) in a 3 by 3 grid yields (1,0) and (0,1), plus (1,1) with includeDiag.
        /// </summary>
        static IEnumerable<Pair<int, int>> Neighbors(int i1, int i2, int i1Max, int i2Max, bool includeDiag)
        {
            if (i1 > 0)
                yield return new Pair<int, int>(i1 - 1, i2);

            if (i2 > 0)
                yield return new Pair<int, int>(i1, i2 - 1);

            if (i1 + 1 < i1Max)
                yield return new Pair<int, int>(i1 + 1, i2);

            if (i2 + 1 < i2Max)
                yield return new Pair<int, int>(i1, i2 + 1);

            if (includeDiag)
            {
                if (i1 > 0 && i2 > 0)
                    yield return new Pair<int, int>(i1 - 1, i2 - 1);

                if (i1 > 0 && i2 + 1 < i2Max)
                    yield return new Pair<int, int>(i1 - 1, i2 + 1);

                if (i1 + 1 < i1Max && i2 > 0)
                    yield return new Pair<int, int>(i1 + 1, i2 - 1);

                if (i1 + 1 < i1Max && i2 + 1 < i2Max)
                    yield return new Pair<int, int>(i1 + 1, i2 + 1);
            }
        }

        /// <summary>
        /// Adds links from the matrix passed third into mRefined; GrowSymmtrize passes mBack and
        /// then mFore. With and false, a link is added when either of its words is unaligned; with
        /// and true, only when both are.
        /// </summary>
        static void Final(Matrix mRefined, Matrix mFore, bool and)
        {
            bool fOneRound;

            do
            {
                fOneRound = false;

                for (int i1 = 0; i1 < mRefined.TargetBound; ++i1)
                    for (int i2 = 0; i2 < mRefined.SourceBound; ++i2)
                    {
                        if (!mFore[i2, i1])
                            continue;

                        if (and)
                        {
                            if (mRefined.TargetAligned(i1))
                                continue;
                            if (mRefined.SourceAligned(i2))
                                continue;
                        }
                        else
                        {
                            if (mRefined.TargetAligned(i1) && mRefined.SourceAligned(i2))
                                continue;
                        }

                        // An added link counts at once, so a later link in the same sweep that
                        // shares a word with it is judged against it.
                        mRefined.Align(i2, i1);
                        fOneRound = true;
                    }
            }
            while (fOneRound);
        }

        // update the bidi associations with the forward ones
        public void ComputeBidiAssocs()
        {
            // Rebuilds the Bidi links from this pair's Forward and Backward links. Existing Bidi
            // links are dropped and every directional link is kept, NULL ones included. Cells
            // found in both directions are taken first. Then directional links are added
            // repeatedly while one of their words is unaligned and CreatesLShapedOrJumps returns
            // false. Finally the list is sorted with AssocComparer2 and Changed is raised.
            Matrix mFore = new Matrix(SourceTokens, TargetTokens);
            Matrix mBack = new Matrix(SourceTokens, TargetTokens);
            Matrix mRefined = new Matrix(SourceTokens, TargetTokens);

            List<Association> s1Assocs = new List<Association>();

            // loop through the exsiting associations and created a refined matrix.
            foreach (Association asn in m_rgassoc)
            {
                if (asn.Type == AssociationType.Bidi)
                    continue;

                s1Assocs.Add(asn);
                // NULL links are kept in the new list but take no part in the matrices.
                if (asn.Source == -1 || asn.Target == -1)
                    continue;

                if (asn.Type == AssociationType.Forward)
                {
                    mFore.Align(asn.Source, asn.Target);
                    // A cell is found to be in both directions when the second of its two links
                    // arrives, whichever type comes first.
                    if (mBack[asn.Source, asn.Target])
                    {
                        mRefined.Align(asn.Source, asn.Target);
                        s1Assocs.Add(new Association(AssociationType.Bidi, asn.Source, asn.Target));
                    }
                }

                if (asn.Type == AssociationType.Backward)
                {
                    mBack.Align(asn.Source, asn.Target);
                    if (mFore[asn.Source, asn.Target])
                    {
                        mRefined.Align(asn.Source, asn.Target);
                        s1Assocs.Add(new Association(AssociationType.Bidi, asn.Source,  asn.Target));
                    }
                }
            }


            bool fAddOne;

            // Like Grow, but driven by the directional links in list order, and each added link
            // must continue a straight run. The loop repeats until a pass adds nothing.
            do
            {
                fAddOne = false;

                foreach (Association asn in m_rgassoc)
                {
                    if (asn.Source == -1 || asn.Target == -1 || asn.Type == AssociationType.Bidi)
                        continue;

                    if (mRefined[asn.Source, asn.Target])
                        continue;

                    // A link whose two words are both aligned already is skipped.
                    if (mRefined.SourceAligned(asn.Source) && mRefined.TargetAligned(asn.Target))
                        continue;

                    if (mRefined.CreatesLShapedOrJumps(asn.Source, asn.Target))
                        continue;

                    mRefined.Align(asn.Source, asn.Target);
                    s1Assocs.Add(new Association(AssociationType.Bidi, asn.Source,  asn.Target));
                    fAddOne = true;
                }

            } while (fAddOne);


            m_rgassoc = s1Assocs;
            // Bidi links come first; within a type, probable links come before sure ones, then
            // links are ordered by source and target.
            m_rgassoc.Sort(new AssocComparer2());
            FireChanged();
        }

        /// <summary>
        /// Adds a Bidi link for each cell, NULL cells included, that has a Forward or Backward link
        /// but no Bidi one. Each addition goes through AddAssoc, so Changed fires once per added
        /// link.
        /// </summary>
        public void ForceUnion()
        {
            Dictionary<Pair<int, int>, bool> dictBidi = new Dictionary<Pair<int, int>, bool>();

            foreach (Association ass in Associations)
                if (ass.Type == AssociationType.Bidi)
                    dictBidi.Add(new Pair<int, int>(ass.Source, ass.Target), true);

            // Additions are collected first because Associations is the list being enumerated, and
            // adding to a List during foreach throws.
            List<Association> lstToAdd = new List<Association>();

            foreach (Association ass in Associations)
            {
                if (ass.Type == AssociationType.Bidi)
                    continue;

                if (dictBidi.ContainsKey(new Pair<int, int>(ass.Source, ass.Target)))
                    continue;

                dictBidi.Add(new Pair<int, int>(ass.Source, ass.Target), true);

                lstToAdd.Add(new Association(AssociationType.Bidi, ass.Source, ass.Target));
            }

            foreach (Association ass in lstToAdd)
            {
                AddAssoc(ass);
            }
        }

        /// <summary>
        /// Only refreshes the identical-word statistic and raises Changed; call it after editing a
        /// link's fields in place.
        /// </summary>
        public void UpdateAssoc(Association a)
        {
            FireChanged();
        }

        public void AddAssoc(Association a)
        {
            AddAssoc(a, true);
        }

        /// <summary>
        /// Duplicates are judged on Source, Target and Type only, by a linear scan, so building a
        /// pair link by link is quadratic. Each accepted link also triggers a full identical-word
        /// recount through FireChanged.
        /// </summary>
        public void AddAssoc(Association a, bool throwOnDuplicates)
        {
            foreach (Association aTmp in Associations)
            {
                if (aTmp.Source == a.Source && aTmp.Target == a.Target && aTmp.Type == a.Type)
                {
                    if (throwOnDuplicates)
                        throw new Exception("An identical association already exists!");
                    else
                        return;
                }
            }

            m_rgassoc.Add(a);
            FireChanged();
        }

        /// <summary>
        /// List.Remove uses Equals, so it removes the first link with the same Source, Target and
        /// Type, even if that is a different object or has different flags. Changed fires even if
        /// nothing matched.
        /// </summary>
        public void RemoveAssoc(Association a)
        {
            m_rgassoc.Remove(a);
            FireChanged();
        }

        public int FilePosition
        {
            get { return m_iFilePos; }
            set { m_iFilePos = value; }
        }

        /// <summary>
        /// The header line; setting it does not re-parse the sentence number, scores or quality.
        /// </summary>
        public string ID
        {
            get { return m_strId; }
            set { m_strId = value; }
        }

        public int SourceTokens { get { return m_rgstrSource.Length; } }

        public int TargetTokens { get { return m_rgstrTarget.Count; } }

        public string Source(int i) { return m_rgstrSource[i]; }

        /// <summary>
        /// Sources returns a fresh copy on each call, while Targets returns the live list, so
        /// changes made through Targets alter this pair.
        /// </summary>
        public List<string> Sources { get { return m_rgstrSource.ToList(); } }

        public List<string> Targets { get { return m_rgstrTarget; } }

        public string Target(int i) { return m_rgstrTarget[i]; }

        /// <summary>
        /// The token setters change neither SourceSentence nor an already built TargetSentence, and
        /// they raise no Changed event.
        /// </summary>
        public void SetSource(int i, string s) { m_rgstrSource[i] = s; }

        public void SetTarget(int i, string s) { m_rgstrTarget[i] = s; }

        /// <summary>
        /// The live list; adding through it skips AddAssoc's duplicate check and the Changed event.
        /// </summary>
        public ICollection<Association> Associations { get { return m_rgassoc; } }

        /// <summary>
        /// Filtered lazily on each enumeration; changing the link list while enumerating makes the
        /// List enumerator throw.
        /// </summary>
        public IEnumerable<Association> BidiNonNullAssociations
        {
            get
            {
                foreach (Association asn in this.Associations)
                {
                    if (asn.Type == AssociationType.Bidi && asn.Source != -1 && asn.Target != -1)
                        yield return asn;
                }
            }
        }

        /// <summary>
        /// True only when both sides are a single token starting with "ERROR_".
        /// </summary>
        public bool IsNoisySentencePair
        {
            get
            {
                bool fRet = false;
                if (m_rgstrSource.Length == 1 && m_rgstrSource[0].StartsWith("ERROR_"))
                {
                    if (m_rgstrTarget.Count == 1 && m_rgstrTarget[0].StartsWith("ERROR_"))
                        fRet = true;
                }

                return fRet;
            }
        }

        public string SourceSentence { get { return m_strSource; } }

        /// <summary>
        /// When no raw target line was kept, the target tokens are joined with single spaces and
        /// the result is cached.
        /// </summary>
        public string TargetSentence
        {
            get
            {
                if (m_strTarget == null)
                {
                    m_strTarget = string.Join(" ", m_rgstrTarget.ToArray());
                }

                return m_strTarget;
            }
        }

        public AlignmentQuality Quality
        {
            get { return m_alignmentQuality; }
            // Keeps the header in step. If the marker is missing it appends " AlignmentQuality=n";
            // otherwise it overwrites the single digit after "=". Example: "...AlignmentQuality=0"
            // set to EquivalentContent becomes "...AlignmentQuality=2". Setting the current value
            // does nothing and raises no event.
            set
            {
                if (m_alignmentQuality == value) 
                    return;
                m_alignmentQuality = value;

                string sQuality = "AlignmentQuality=";
                int iIndex = m_strId.IndexOf(sQuality);
                if (iIndex == -1)
                {
                    m_strId = string.Format("{0} {1}{2}", m_strId, sQuality, (int)value);
                }
                else
                {
                    iIndex += sQuality.Length;
                    string s = ((int)m_alignmentQuality).ToString();
                    m_strId = m_strId.Remove(iIndex, 1).Insert(iIndex, s);
                }

                FireChanged();
            }
        }

        public List<Microsoft.MT.Common.Tokenization.FactoidType> SourceFactoids { get { return m_sourceFactoidtype; } }
        public List<Microsoft.MT.Common.Tokenization.FactoidType> TargetFactoids { get { return m_targetFactoidtype; } }

        /// <summary>
        /// Setting the score raises no Changed event; WriteAlignment prints the new value.
        /// </summary>
        public double AlignmentScore
        {
            get { return m_dScore; }
            set { m_dScore = value; }
        }

        public double ForwardAlignScore
        {
            get { return m_dScoreForward; }
        }

        public double BackwardAlignScore
        {
            get { return m_dScoreBackward; }
        }

        /// <summary>
        /// Returns the cached share, which is computed on first use and again on every FireChanged.
        /// </summary>
        public double PercentIdentical
        {
            get 
            {
                ComputeIdenticalAssocs();
                return m_dPercentIdentical;
            }
        }
        /// <summary>
        /// Clears the cache and recomputes at once, so every change costs a pass over the links and
        /// refreshes each link's Identical flag before listeners run.
        /// </summary>
        void FireChanged()
        {
            m_fComputedIdentical = false;
            ComputeIdenticalAssocs();
            if (Changed != null)
                Changed(this, new EventArgs());
        }

        public event EventHandler Changed;

        [Serializable]
        public enum AlignmentQuality
        {
            /// <summary>
            /// Stored in the header as the integer shown, which the parser reads back as one digit.
            /// </summary>
            NoSharedContent, // 0
            SomeSharedContent, // 1
            EquivalentContent, // 2
        }

        int m_iFilePos;

        /// <summary>
        /// The header line, parsed for the sentence number, scores and quality, and rewritten by
        /// Quality and WriteAlignment.
        /// </summary>
        string m_strId;

        string m_strSource;
        /// <summary>
        /// The raw target line, or null until TargetSentence joins the tokens.
        /// </summary>
        string m_strTarget;
        string[] m_rgstrSource;
        List<string> m_rgstrTarget;

        /// <summary>
        /// All links of every Type, in insertion order until ComputeBidiAssocs sorts them.
        /// </summary>
        List<Association> m_rgassoc;

        /// <summary>
        /// Filled only by the parsing constructor; null for pairs built any other way.
        /// </summary>
        List<Microsoft.MT.Common.Tokenization.FactoidType> m_sourceFactoidtype;
        List<Microsoft.MT.Common.Tokenization.FactoidType> m_targetFactoidtype;

        /// <summary>
        /// The sentence number from the header; the combining constructor requires fore and back to
        /// agree on it.
        /// </summary>
        int m_nSentNum;
        double m_dScore;
        /// <summary>
        /// Set from the two inputs by the combining constructor and AddBackwards, or parsed from
        /// the header.
        /// </summary>
        double m_dScoreForward;
        double m_dScoreBackward;

        bool m_fComputedIdentical = false;
        double m_dPercentIdentical = 0;
        AlignmentQuality m_alignmentQuality;

        /// <summary>
        /// Compiled once and shared. It is a public static field, so code elsewhere can replace the
        /// pattern LookupFactoidType uses.
        /// </summary>
        public static Regex s_A0Tag = new Regex(@"</?[a-zA-Z][0-9]+/?>", RegexOptions.Compiled);


        /// <summary>
        /// Part-of-speech tags, one per target token, filled only by Alignments when a tag file is
        /// given.
        /// </summary>
        public string[] Pos; // pos tags for modeling span statistics

        // A custom comparator for aligned word pairs, by alignment association
        public class AssocComparer2 : IComparer<Association>
        {
            /// <summary>
            /// Orders by Type (Bidi, Forward, Backward), then probable before sure, then Source,
            /// then Target. Example: a sure Bidi link (0,5) sorts after a probable Bidi link (3,1),
            /// and both sort before any Forward link.
            /// </summary>
            public int Compare(Association aX, Association aY)
            {
                if (aX.Type != aY.Type)
                    return Math.Sign((int)aX.Type - (int)aY.Type);

                if (aX.Probable != aY.Probable)
                    return aX.Probable ? -1 : 1;

                if (aX.Source != aY.Source)
                    return Math.Sign(aX.Source - aY.Source);

                if (aX.Target != aY.Target)
                    return Math.Sign(aX.Target - aY.Target);

                return 0;
            }
        }
    }
}
