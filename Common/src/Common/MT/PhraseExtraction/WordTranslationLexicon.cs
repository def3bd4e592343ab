using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Collections;

using Common.Collections;
using Common.Text;
using Common.MT.WordAlignment;

namespace Common.MT.PhraseExtraction
{
    /// <summary>
    /// Counts of word pairs joined by bidirectional links, with unaligned words paired with the
    /// null word, plus a count for each word.
    /// </summary>
    public class WordTranslationLexicon : IWordTranslationLexicon
    {
        // the data might be any one of these three types...
        public enum BidiInputType { bidi1, bidiList, alignments };

        // get word-aligned pairs as DryadPair objects
        public static IEnumerable<DryadWordPair> WordTranslationCounts(
            object sInput, BidiInputType itype, string sNull, int nMax,
            PhraseTableBuilder ptb)
        {
            // read the input as a List of (List,count) pairs...
            // all the input types end up as this type...
            List<Tuple<IEnumerable<WordAlignedPair>, int>> lWeightedSentencePair = new List<Tuple<IEnumerable<WordAlignedPair>, int>>();
            // As an iterator, nothing here runs, and no cast of sInput fails, until enumeration
            // begins.
            Tuple<IEnumerable<WordAlignedPair>, int> twap = null;
            if (itype == BidiInputType.alignments)
            {
                // already there, nothing to do but
                // make sure it's the same thing
                IEnumerable<WordAlignedPair> iwap = (IEnumerable<WordAlignedPair>)sInput;
                // Alignments given directly carry weight 1.
                twap = new Tuple<IEnumerable<WordAlignedPair>, int>(iwap, 1);
                lWeightedSentencePair.Add(twap);
            }
            else if (itype == BidiInputType.bidi1)
            {
                // string & count...
                Tuple<string, int> sBidi = (Tuple<string, int>)sInput;
                string sAlign1 = sBidi.Item1;
                IEnumerable<WordAlignedPair> iBidi1 = WordAlignedPair.Alignments(sAlign1, null, ptb != null ? ptb.FactoidDict : null);
                twap = new Tuple<IEnumerable<WordAlignedPair>, int>(iBidi1, sBidi.Item2);
                lWeightedSentencePair.Add(twap);
            }
            else
            {
                // assume filename string
                string sFile = (string)sInput;
                foreach (string sLine in File.ReadAllLines(sFile))
                {
                    string sAlignments = null;
                    int nCount = 1;
                    string[] rgsCols = Common.Text.WhitespaceTokenize.TokenizeToArray(sLine);
                    if (rgsCols.Length >= 1)
                        sAlignments = rgsCols[0];
                    // The optional second column weights every sentence pair of that alignment
                    // source.
                    if (rgsCols.Length >= 2)
                        nCount = int.Parse(rgsCols[1]);
                    IEnumerable<WordAlignedPair> iBidi2 = WordAlignedPair.Alignments(sAlignments, null, ptb != null ? ptb.FactoidDict : null);
                    twap = new Tuple<IEnumerable<WordAlignedPair>, int>(iBidi2, nCount);
                    lWeightedSentencePair.Add(twap);
                }
            }

            // hash for frequencies
            Dictionary<Pair<string, string>, int> hashFrequencies = new Dictionary<Pair<string, string>, int>();

            // now we have one or more alignments...
            foreach (Tuple<IEnumerable<WordAlignedPair>, int> tlWeightedPairs in lWeightedSentencePair)
            {
                IEnumerable<WordAlignedPair> lAlignments = tlWeightedPairs.Item1;
                int nSentenceCount = tlWeightedPairs.Item2;
                foreach (WordAlignedPair wap in lAlignments)
                {
                    bool[] rgfSourceAligned = new bool[wap.SourceTokens];
                    bool[] rgfTargetAligned = new bool[wap.TargetTokens];
                    foreach (WordAlignedPair.Association assn in wap.Associations)
                    {
                        // Only bidirectional links with both ends count; other links leave their
                        // words unaligned, so those are paired with the null word.
                        if (assn.Source != -1 &&
                            assn.Target != -1 &&
                            assn.Type == WordAlignedPair.AssociationType.Bidi)
                        {
                            rgfSourceAligned[assn.Source] = rgfTargetAligned[assn.Target] = true;
                            Pair<string, string> paTrans = new Pair<string, string>(wap.Source(assn.Source), wap.Target(assn.Target));
                            int nCount = 0;
                            if (!hashFrequencies.TryGetValue(paTrans, out nCount)) nCount = 0;
                            // Adds the weight of the source, not 1.
                            hashFrequencies[paTrans] = (nCount + nSentenceCount);
                        }
                    }
                    for (int i = 0; i < wap.SourceTokens; i++)
                    {
                        if (!rgfSourceAligned[i])
                        {
                            Pair<string, string> paTrans = new Pair<string, string>(wap.Source(i), sNull);
                            int nCount = 0;
                            if (!hashFrequencies.TryGetValue(paTrans, out nCount)) nCount = 0;
                            hashFrequencies[paTrans] = (nCount + nSentenceCount);
                        }
                    }
                    for (int i = 0; i < wap.TargetTokens; i++)
                    {
                        if (!rgfTargetAligned[i])
                        {
                            Pair<string, string> paTrans = new Pair<string, string>(sNull, wap.Target(i));
                            int nCount = 0;
                            if (!hashFrequencies.TryGetValue(paTrans, out nCount)) nCount = 0;
                            hashFrequencies[paTrans] = (nCount + nSentenceCount);
                        }
                    }
                    // Flushes once the map holds nMax pairs, checked after each sentence pair; the
                    // same pair can then be yielded several times, each with a partial count.
                    if (hashFrequencies.Count >= nMax)
                    {
                        foreach (KeyValuePair<Pair<string, string>, int> kvp in hashFrequencies)
                        {
                            Pair<string, string> paStrings = kvp.Key;
                            yield return new DryadWordPair(paStrings.First, paStrings.Second) { iJoint = kvp.Value };
                        }
                        hashFrequencies.Clear();
                    } // if (hashFrequencies.Count >= nMax)
                } // foreach (WordAlignedPair wap in lAlignments)
            } // foreach (Tuple<IEnumerable<WordAlignedPair>, int> tlWeightedPairs in lWeightedSentencePair)
            // Pairs not yet yielded by a flush come out here.
            foreach (KeyValuePair<Pair<string, string>, int> kvp in hashFrequencies)
            {
                Pair<string, string> paStrings = kvp.Key;
                yield return new DryadWordPair(paStrings.First, paStrings.Second) { iJoint = kvp.Value };
            } // foreach (KeyValuePair<Pair<string, string>, int> kvp in hashFrequencies)
            yield break;
        } // public static IEnumerable<DryadWordPair> WordTranslationCounts(
        public WordTranslationLexicon(
            object sInput, BidiInputType itype, string sNull, int nMax,
            PhraseTableBuilder ptb)
        {
            InitVariables(sNull);
            // word translation lexicon -- read instance reader as input
            IEnumerable<Triple<int, int, int>> tripWTL = Triples(WordTranslationCounts(sInput, itype, sNull, nMax, ptb));
            m_bst = new BinarySearchTable<int>(tripWTL);
            // Locked only after the table has read every pair, since the vocabularies take new
            // words during that enumeration.
            m_vocabSrc.Lock();
            m_vocabTgt.Lock();
        } // public WordTranslationLexicon(...)
        public WordTranslationLexicon(
            IEnumerable<WordAlignedPair> alignments, string sNull)
            : this(alignments, BidiInputType.alignments, sNull,
            int.MaxValue, null)
        {
        } // public WordTranslationLexicon(IEnumerable<WordAlignedPair> alignments, string sNull)
        private IEnumerable<Triple<int, int, int>> Triples(IEnumerable<DryadWordPair> dryadPair)
        {
            // turn cross product of source and target sentence into triples of (sword,tword,count) where sword!=NULL and tword != NULL
            foreach (DryadWordPair dwp in dryadPair)
            {
                int nSrc = m_vocabSrc[dwp.source];
                int nTgt = m_vocabTgt[dwp.target];
                while (m_liSrc.Count <= nSrc)
                    m_liSrc.Add(0);
                while (m_liTgt.Count <= nTgt)
                    m_liTgt.Add(0);
                // Pairs with the null word are counted too, so a word's count includes its
                // unaligned occurrences.
                m_liSrc[nSrc] = m_liSrc[nSrc] + dwp.iJoint;
                m_liTgt[nTgt] = m_liTgt[nTgt] + dwp.iJoint;
                yield return new Triple<int, int, int>(nSrc, nTgt, dwp.iJoint);
            } // foreach (DryadWordPair dwp in dryadPair)
            yield break;
        } // private IEnumerable<Triple<int, int, int>> Triples(IEnumerable<DryadWordPair> dryadPair)
        private void InitVariables(string sNull)
        {
            // sets values for member variables according to parameters
            m_vocabSrc = new Vocab(); m_vocabTgt = new Vocab();
            // The null word is encoded first in both vocabularies so it gets one ID shared by
            // both.
            m_iNULL = m_vocabSrc.Encode(sNull);
            if (m_iNULL != m_vocabTgt.Encode(sNull)) throw new Exception("Inconsistent NULL representation!");
            m_liSrc = new List<int>(); m_liTgt = new List<int>();
        } // private void InitVariables(string sNull)
        public int NULL // as per IWordTranslationLexicon interface
        {
            get { return m_iNULL; }
        }
        public double ProbTargetGivenSource(string sSrc, string sTgt)
        {
            // return the probability p(sTgt|sSrc)
            int nSrc = m_vocabSrc[sSrc], nTgt = m_vocabTgt[sTgt];
            // A pair never seen gives 0; a source word with count 0 gives 0/0, NaN. Joint 3 over
            // source 12 gives 0.25.
            double pjoint = (double)JointCount(nSrc, nTgt), psrc = (double)SourceCount(nSrc);
            return pjoint / psrc;
        } // public double ProbTargetGivenSource(string sSrc, string sTgt)
        public double ProbSourceGivenTarget(string sSrc, string sTgt)
        {
            // return the probability p(sSrc|sTgt)
            int nSrc = m_vocabSrc[sSrc], nTgt = m_vocabTgt[sTgt];
            double pjoint = (double)JointCount(nSrc, nTgt), ptgt = (double)TargetCount(nTgt);
            return pjoint / ptgt;
        } // public double ProbSourceGivenTarget(string sSrc, string sTgt)
        public int JointCount(string sSrc, string sTgt)
        {
            // return the number of times the words sSrc and sTgt appear in alignment
            int nSrc = m_vocabSrc[sSrc], nTgt = m_vocabTgt[sTgt];
            return JointCount(nSrc, nTgt);
        } // public int JointCount(string sSrc, string sTgt)
        protected int JointCount(int iSrc, int iTgt)
        {
            // version for integer sequence numbers
            int nSourceTargetCount = 0;
            // A pair not in the table counts 0.
            if (!m_bst.TryGetValue(iSrc, iTgt, out nSourceTargetCount)) nSourceTargetCount = 0;
            return nSourceTargetCount;
        } // protected int JointCount(int iSrc, int iTgt)
        public int SourceCount(string sSrc)
        {
            // return count for source word
            int iSrc = m_vocabSrc[sSrc];
            return SourceCount(iSrc);
        } // public int SourceCount(string sSrc)
        public int TargetCount(string sTgt)
        {
            // return count for target word
            int iTgt = m_vocabTgt[sTgt];
            return TargetCount(iTgt);
        } // public int TargetCount(string sTgt)
        protected int SourceCount(int iSrc)
        {
            // return count for source word
            if (iSrc < 0 || iSrc >= m_liSrc.Count) return 0;
            return m_liSrc[iSrc];
        } // protected int SourceCount(int iSrc)
        protected int TargetCount(int iTgt)
        {
            // return count for target word
            if (iTgt < 0 || iTgt >= m_liTgt.Count) return 0;
            return m_liTgt[iTgt];
        } // protected int TargetCount(int iTgt)
        public IEnumerable<string> SourceWords()
        {
            // enumerate words on source side of lexicon
            for (int iSrc = 0; iSrc < m_liSrc.Count; iSrc++)
            {
                // Only words with a positive count, which includes the null word when some target
                // word was unaligned.
                if (m_liSrc[iSrc] > 0)
                    yield return m_vocabSrc[iSrc];
            }
        }
        public IEnumerable<Pair<string, double>> Pairs(string sSource)
        {
            // return the observed target words and relative frequencies for source word
            int iSrc = m_vocabSrc[sSource];
            Pair<int, int> paiMatch = m_bst.MatchedRange(iSrc);
            double dMatchProbS = SourceCount(iSrc);
            // The matched range is half-open, from First up to but not including Second.
            for (int iMatch = paiMatch.First; iMatch < paiMatch.Second; iMatch++)
            {
                // Relative frequency of the pair's count over the source word's count, e.g. 3 of
                // 12 gives 0.25.
                yield return new Pair<string, double> (m_vocabTgt[m_bst.GetItem(iMatch).First], (double)m_bst.GetItem(iMatch).Second / dMatchProbS);
            } // for (int iMatch = paiMatch.First; iMatch < paiMatch.Second; iMatch++)
            yield break;
        } // public IEnumerable<Pair<string, double>> Pairs(string sSource)
        // member variables

        // vocabulary for source, target
        protected IVocab m_vocabSrc, m_vocabTgt;
        // map between word ID and counts
        protected List<int> m_liSrc, m_liTgt;
        // map between pair ID and count
        protected BinarySearchTable<int> m_bst;
        protected int m_iNULL; // value of encoded null token
    } // public class WordTranslationLexicon : IWordTranslationLexicon
} // namespace Common.MT.PhraseExtraction
