/*
 * Builds a word-translation lookup from two vocabulary files and one or two probability tables,
 * then uses it to translate whitespace-separated queries and to score overlap between id
 * sequences. The constructor fills the vocabularies first, because AddEntry turns ids into words
 * through them. Every table line passes through AddEntry, which feeds two structures: a
 * word-to-words dictionary used by TranslateWord and TransateQuery, and an id-pair table used by
 * VocabOverlap. StopWordList supplies the stop-word filter used in both paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using Common.Collections;
using Common.IO;
using Common.Text;
using Common.Utils;

namespace Common.Indexing
{
    public class QueryTranslator
    {
        // Constructor ---------------------------------------------------------

        public QueryTranslator(string sSrcVocab, string sTgtVocab, string sBackTTable, string sForeTTable, 
            Encoding e, StopWordList swl, double dProbThres, bool fPassthroughUntranslated)
        {
            m_swl = swl;
            m_fPassthroughUntranslated = fPassthroughUntranslated;
            m_vocabSrc = LoadVocab(sSrcVocab, e);
            m_vocabTgt = LoadVocab(sTgtVocab, e);
            List<Triple<int, int, double>> lItems = new List<Triple<int, int, double>>();
            // Each back-table line is "sourceId targetId probability" separated by single spaces;
            // a malformed line makes the parse calls throw.
            foreach (string s in FileEnum.GetLines(sBackTTable))
            {
                string[] rgs = s.Split(' ');
                int iSrc = int.Parse(rgs[0]);
                int iTgt = int.Parse(rgs[1]);
                double dProb = double.Parse(rgs[2]);
                AddEntry(dProbThres, lItems, iSrc, iTgt, dProb);
            }
            // The forward table lists the target id first, so its columns are swapped here before
            // the shared AddEntry call; a null or absent path skips it.
            if (sForeTTable != null && File.Exists(sForeTTable))
            {
                foreach (string s in FileEnum.GetLines(sForeTTable))
                {
                    string[] rgs = s.Split(' ');
                    int iTgt = int.Parse(rgs[0]);
                    int iSrc = int.Parse(rgs[1]);
                    double dProb = double.Parse(rgs[2]);
                    AddEntry(dProbThres, lItems, iSrc, iTgt, dProb);
                }
            }
            m_bstValues = new BinarySearchTable<double>(lItems);
        }

        /// <summary>
        /// Pairs at or above dProbThres go into the id-pair list even when iSrc is 0, but only
        /// nonzero source ids reach the word dictionary.
        /// </summary>
        private void AddEntry(double dProbThres, List<Triple<int, int, double>> lItems, int iSrc, int iTgt, double dProb)
        {
            if (dProb >= dProbThres)
                lItems.Add(new Triple<int, int, double>(iSrc, iTgt, dProb));            
            if (iSrc == 0)
                return;
            string sSrc = m_vocabSrc[iSrc];
            List<string> ls;
            // A source word gets an entry even when all its pairs fall below the threshold, so
            // TranslateWord then returns an empty list for it rather than passing it through.
            if (!m_dTranslations.TryGetValue(sSrc, out ls))
                m_dTranslations[sSrc] = ls = new List<string>();
            if (iSrc == 0 || dProb < dProbThres)
                return;
            string sTgt = m_vocabTgt[iTgt];            
            // Recorded before the stop-word check, so stop words that pass the threshold are still
            // marked as known.
            m_dKnownTargetWords[sTgt] = true;
            if (m_swl != null && m_swl.IsStopWord(sTgt))
                return;
            // A pair listed in both tables is added twice, so the same translation can appear
            // twice.
            ls.Add(sTgt);
        }

        private static Vocab LoadVocab(string sVocabFile, Encoding e)
        {
            Vocab vocab = new Vocab();
            // Id 0 is reserved for "[NULL]"; a file line with id 0 would add a second word with
            // that id.
            vocab["[NULL]"] = 0;
            foreach (string s in FileEnum.GetLines(sVocabFile, e))
            {
                string[] rgs = s.Split(' ');
                int i = int.Parse(rgs[0]);
                vocab[rgs[1]] = i;
            }
            vocab.Lock();
            return vocab;
        }

        // Main Interface ------------------------------------------------------

        public string TransateQuery(string s)
        {
            // Each translation is preceded by a space, so a non-empty result starts with one, and
            // tokens with no translations drop out.
            StringBuilder sb = new StringBuilder();
            foreach (string sToken in WhitespaceTokenize.Tokens(s))
            {
                foreach (string sTranslation in TranslateWord(sToken))
                {
                    sb.Append(' ');
                    sb.Append(sTranslation);
                }
            }
            return sb.ToString();
        }

        public ICollection<string> TranslateWord(string s)
        {
            List<string> ls;
            // Returns the stored list itself, or the shared empty list, so a caller that changes
            // it changes later results.
            if (!m_dTranslations.TryGetValue(s, out ls))
            {
                if (m_fPassthroughUntranslated)
                    return new string[] { s };
                return m_lsEmpty;
            }
            return ls;            
        }

        // Measuring the utility of the translation ----------------------------

        public void VocabOverlap(int[] liSrc, int[] liTgt, out int iSrcMatches,
            out int iTgtMatches, out int iTgtContentMatches, bool fDebug)
        {
            // Counts source ids with any listed translation in liTgt (repeats included), distinct
            // target positions matched, and those positions whose word is not a stop word.
            int cSrc = liSrc.Length;
            int cTgt = liTgt.Length;
            iSrcMatches = iTgtMatches = iTgtContentMatches = 0;
            if (cSrc == 0 || cTgt == 0)
                return;
            bool[] rgf = new bool[cTgt];
            bool fLastSrcMatched = false;
            // Starting one below the first id means the first element is never treated as a
            // repeat.
            int iLastSrc = liSrc[0] - 1;
            for (int i = 0; i < cSrc; i++)
            {
                int iSrc = liSrc[i];
                // Only adjacent repeats reuse the previous result, so liSrc is expected sorted.
                if (iSrc == iLastSrc)
                {
                    if (fLastSrcMatched)
                        iSrcMatches++;
                    continue;
                }
                iLastSrc = iSrc;
                bool fSrcMatched = false;
                Pair<int, int> ip = m_bstValues.MatchedRange(iSrc);
                if (ip.First != ip.Second)
                {
                    int iValue = ip.First;
                    int iTgtIndex = 0;
                    int iTgt = liTgt[iTgtIndex];
                    int iThreshold = m_bstValues.GetItem(iValue).First;
                    // A merge walk that only moves forward: it finds every match only when the
                    // table's targets for iSrc and liTgt both ascend. Example: targets [2,4,9],
                    // liTgt [2,7,9] matches positions 0 and 2; with liSrc [3,3,5] and no entries
                    // for 5, the source count is 2 and the target count is 2.
                    while (true)
                    {
                        if (iThreshold < iTgt)
                        {
                            if (++iValue >= ip.Second)
                                break;
                            iThreshold = m_bstValues.GetItem(iValue).First;                            
                        }
                        else
                        {
                            // After a match the target index advances but the table value stays,
                            // so repeated ids in liTgt each count once by position.
                            if (iThreshold == iTgt)
                            {
                                fSrcMatched = true;
                                if (!rgf[iTgtIndex])
                                {
                                    rgf[iTgtIndex] = true;
                                    iTgtMatches++;
                                    if (m_swl == null || !m_swl.IsStopWord(TargetVocab[iTgt]))
                                        iTgtContentMatches++;
                                }
                            }
                            if (++iTgtIndex >= cTgt)
                                break;
                            iTgt = liTgt[iTgtIndex];
                        }
                    }
                    if (fSrcMatched)
                        iSrcMatches++;
                }
                fLastSrcMatched = fSrcMatched;
            }
        }

        // Properties ----------------------------------------------------------

        public Vocab SourceVocab
        {
            get { return m_vocabSrc; }
        }

        public Vocab TargetVocab
        {
            get { return m_vocabTgt; }
        }

        public int TranslationCount
        {
            get { return m_bstValues.Count; }
        }

        public bool PassthroughUntranslated
        {
            get { return m_fPassthroughUntranslated; }
            // Affects only later TranslateWord calls; entries built by the constructor, including
            // empty ones, are unchanged.
            set { m_fPassthroughUntranslated = value; }
        }

        // Member Variables ----------------------------------------------------

        protected bool m_fPassthroughUntranslated;
        protected Vocab m_vocabSrc;
        protected Vocab m_vocabTgt;
        protected BinarySearchTable<double> m_bstValues;
        protected StopWordList m_swl;
        /// <summary>
        /// Maps a source word to its above-threshold, non-stop-word target words.
        /// </summary>
        protected Dictionary<string, List<string>> m_dTranslations = new Dictionary<string, List<string>>();
        protected Dictionary<string, bool> m_dKnownTargetWords = new Dictionary<string, bool>();
        protected List<string> m_lsEmpty = new List<string>();
    }

    public class StopWordList
    {		
		public StopWordList(string sFilename) : this(sFilename, Encoding.UTF8)
		{
		}

		/// <summary>
		/// Each file line is one stop word, matched exactly and case-sensitively.
		/// </summary>
		protected Dictionary<string, bool> m_dList = new Dictionary<string, bool>();

		public StopWordList(string sFilename, Encoding e)
		{
			foreach (string sLine in FileEnum.GetLines(sFilename, e))
				m_dList[sLine] = true;
		}

		public bool IsStopWord(string s)
		{
			return m_dList.ContainsKey(s);
		}

		public ICollection<string> StopWords
		{
			get { return m_dList.Keys; }
		}
	}
}
