/*
 * Indexes every contiguous n-gram of every line of a file in a HashTrie, then measures how much of
 * that index a set of query lines covers. The constructor walks the trie once per start position
 * of each line, so each trie node stands for one n-gram, and it gathers per-node and per-length
 * counts as it goes. AddQueryLine marks the nodes a query reaches; the first mark of a node adds
 * that n-gram's index frequency to the match totals. Marks and totals persist across query lines
 * until ClearStats. The getters, Score and DetailedStats take n-gram lengths 1-based.
 */
using System;
using System.Collections.Generic;
using Common.Collections;
using Common.Text;
using Common.Utils;
using Common.IO;
using System.Text;

namespace Common.CorpusAnalysis
{
    public class NGramOverlapChecker
    {
        [CLSCompliant(false)]
        protected HashTrie m_ht = new HashTrie();
        protected Vocab m_vocab = new Vocab();
        protected int m_iNGramTokens = 0;
        protected int m_iNGramTypes = 0;
        /// <summary>
        /// This array is indexed by trie node id, as are m_rgbFound and m_rgbWholeLine below. The
        /// token and type count arrays are indexed by n-gram length minus one.
        /// </summary>
        protected int[] m_rgiNGramFreq;
        protected int[] m_rgiNGramTokenCount;
        protected int[] m_rgiNGramTypeCount;
        protected bool[] m_rgbFound;
        protected bool[] m_rgbWholeLine;
        protected int[] m_rgiNGramTypesMatched;
        protected int[] m_rgiIndexNGramTokensMatched;
        protected int m_iTypesMatched = 0;
        protected int m_iQueryTokensMatched = 0;
        protected int m_iIndexTokensMatched = 0;
        protected int m_iLinesMatched = 0;
        protected int m_iIndexLines = 0;

        public NGramOverlapChecker(string sIndexFile, Encoding e, bool fSimpleTokenizer)
        {
            int iMaxLen = 0;
            List<int> rgiNGramFreq = new List<int>();
            List<int> rgiNGramTypeCount = new List<int>();
            List<int> rgiNGramTokenCount = new List<int>();
            List<bool> rgfWholeLine = new List<bool>();

            foreach (string sLine in FileEnum.GetLines(sIndexFile, e))
            {
                m_iIndexLines++;
                string s;
                if (fSimpleTokenizer)
                {
                    s = BleuToker.Tokenize(sLine).ToLower();
                }
                else
                {
                    s = sLine;
                }
                int[] rgi = VocabUtils.TokenizeToArray(s, m_vocab);
                if (rgi.Length > iMaxLen)
                {
                    iMaxLen = rgi.Length;
                }
                // For each start i, j extends the n-gram one token at a time down the trie, so the
                // node reached stands for tokens i..j and its length slot is j - i. For example, a
                // three-token line adds 3+2+1 = 6 n-gram tokens: three of length 1, two of length
                // 2 and one of length 3.
                for (int i = 0; i < rgi.Length; i++)
                {
                    int iParent = m_ht.Root;
                    for (int j = i; j < rgi.Length; j++)
                    {
                        m_iNGramTokens++;
                        while (j - i >= rgiNGramTokenCount.Count) rgiNGramTokenCount.Add(0);
                        rgiNGramTokenCount[j - i] = rgiNGramTokenCount[j - i] = rgiNGramTokenCount[j - i] + 1;

                        while (j - i >= rgiNGramTypeCount.Count) rgiNGramTypeCount.Add(0);
                        // Walking before Add detects a new n-gram: Nil means the trie has no such
                        // child yet, so only then do the type counters grow.
                        int iNew = m_ht.Walk(iParent, rgi[j]);
                        if (iNew == m_ht.Nil)
                        {
                            m_iNGramTypes++;
                            rgiNGramTypeCount[j - i] = rgiNGramTypeCount[j - i] = rgiNGramTypeCount[j - i] + 1;
                        }
                        iParent = m_ht.Add(iParent, rgi[j]);
                        while (iParent >= rgiNGramFreq.Count) rgiNGramFreq.Add(0);
                        rgiNGramFreq[iParent] = rgiNGramFreq[iParent] = rgiNGramFreq[iParent] + 1; ;

                        while (iParent >= rgfWholeLine.Count) rgfWholeLine.Add(false);
                        // Only the n-gram that runs from the first token to the last covers the
                        // whole line.
                        if (i == 0 && j == rgi.Length - 1)
                        {
                            rgfWholeLine[iParent] = true;
                        }
                    }
                }
            }
            m_vocab.Lock();
            m_rgiNGramFreq = rgiNGramFreq.ToArray();
            m_rgiNGramTypeCount = rgiNGramTypeCount.ToArray();
            m_rgiNGramTokenCount = rgiNGramTokenCount.ToArray();
            // The per-node arrays are sized once building is done. MaxLen later equals the longest
            // line, because the token-count list grew to exactly that length.
            m_rgbFound = new bool[m_ht.Max];
            m_rgbWholeLine = rgfWholeLine.ToArray();

            m_rgiNGramTypesMatched = new int[iMaxLen];
            m_rgiIndexNGramTokensMatched = new int[iMaxLen];

            ClearStats();
        }

        public void AddQueryLine(string s, bool fSimpleTokenizer)
        {
            if (fSimpleTokenizer)
            {
                s = BleuToker.Tokenize(s).ToLower();
            }
            int[] rgi = VocabUtils.TokenizeToArray(s, m_vocab);

            // Each start walks only while the trie matches, so an unknown token or an unindexed
            // continuation ends that start. QueryTokensMatched counts every matched step, repeats
            // included. The other totals grow only on a node's first match since the last
            // ClearStats.
            for (int i = 0; i < rgi.Length; i++)
            {
                int iParent = m_ht.Root;
                for (int j = i; j < rgi.Length; j++)
                {
                    iParent = m_ht.Walk(iParent, rgi[j]);
                    if (iParent == m_ht.Nil)
                    {
                        break;
                    }
                    m_iQueryTokensMatched++;
                    if (!m_rgbFound[iParent])
                    {
                        if (m_rgbWholeLine[iParent])
                        {
                            m_iLinesMatched++;
                        }
                        m_rgbFound[iParent] = true;
                        m_iTypesMatched++;
                        m_iIndexTokensMatched += m_rgiNGramFreq[iParent];
                        m_rgiNGramTypesMatched[j - i]++;
                        m_rgiIndexNGramTokensMatched[j - i] += m_rgiNGramFreq[iParent];
                    }
                }
            }
        }

        public int MaxLen 
        { 
            get 
            { 
                return m_rgiNGramTokenCount.Length; 
            }
        }

        public int IndexTypes
        {
            get
            {
                return m_iNGramTypes;
            }
        }

        public int IndexTokens
        {
            get
            {
                return m_iNGramTokens;
            }
        }

        public int IndexNGramTypeCount(int iN)
        {
            return m_rgiNGramTypeCount[iN - 1];
        }

        public int IndexNGramTokenCount(int iN)
        {
            return m_rgiNGramTokenCount[iN - 1];
        }

        public int TypesMatched
        {
            get
            {
                return m_iTypesMatched;
            }
        }

        public int QueryTokensMatched
        {
            get
            {
                return m_iQueryTokensMatched;
            }
        }

        public int IndexTokensMatched
        {
            get
            {
                return m_iIndexTokensMatched;
            }
        }

        public int NGramTypesMatched(int iN)
        {
            return m_rgiNGramTypesMatched[iN - 1];
        }

        public int IndexNGramTokensMatched(int iN)
        {
            return m_rgiIndexNGramTokensMatched[iN - 1];
        }

        /// <summary>
        /// Computes the geometric mean, over lengths 1 to 4, of matched index tokens divided by
        /// index tokens. For example, ratios of 0.5, 0.25, 0.125 and 0.0625 average -2.5·ln 2 in
        /// log space, which gives about 0.177. A zero match count gives Log(0), negative infinity,
        /// and so a score of 0. The index needs lines of at least four tokens, or the length-4
        /// lookup is out of range.
        /// </summary>
        public double Score()
        {
            double dPrec = 0;
            int iMaxN = 4;
            for (int i = 1; i <= iMaxN; i++)
            {
                dPrec += Math.Log(IndexNGramTokensMatched(i)) - Math.Log(IndexNGramTokenCount(i));
            }
            dPrec /= iMaxN;
            return Math.Exp(dPrec);
        }

        /// <summary>
        /// Resets only the query-side state; the index counts built by the constructor stay as they
        /// are.
        /// </summary>
        public void ClearStats()
        {
            for (int i = 0; i < m_rgbFound.Length; i++)
            {
                m_rgbFound[i] = false;
            }
            for (int i = 0; i < MaxLen; i++)
            {
                m_rgiNGramTypesMatched[i] = m_rgiIndexNGramTokensMatched[i] = 0;
            }

            m_iTypesMatched = m_iQueryTokensMatched = m_iIndexTokensMatched = m_iLinesMatched = 0;
        }

        /// <summary>
        /// The Lines row prints 0 in its type columns and reports index lines against lines
        /// matched. Rows for lengths 1 to 4 follow and carry the same four-token precondition as
        /// Score.
        /// </summary>
        public string DetailedStats()
	    {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("\tCounts\t\tMatches\t\tRecall");
            sb.AppendLine("\tTypes\tTokens\tTypes\tTokens\tTypes\tTokens");
            sb.AppendFormat("Lines\t{0,7}\t{1,7}\t{2,7}\t{3,7}\t{4,7:0.00}\t{5,7:0.00}", 0,
                m_iIndexLines, 0, m_iLinesMatched, 0, Percent(m_iLinesMatched, m_iIndexLines));
            sb.AppendLine();
            sb.AppendFormat("TOTAL\t{0,7}\t{1,7}\t{2,7}\t{3,7}\t{4,7:0.00}\t{5,7:0.00}", IndexTypes,
                IndexTokens, TypesMatched, IndexTokensMatched, Percent(TypesMatched, IndexTypes), 
                Percent(IndexTokensMatched, IndexTokens));
            sb.AppendLine();
            for (int i = 1; i <= 4; i++)
            {
                sb.AppendFormat("{0}\t{1,7}\t{2,7}\t{3,7}\t{4,7}\t{5,7:0.00}\t{6,7:0.00}",
                    i, IndexNGramTypeCount(i), IndexNGramTokenCount(i), NGramTypesMatched(i),
                    IndexNGramTokensMatched(i), Percent(NGramTypesMatched(i), IndexNGramTypeCount(i)),
                    Percent(IndexNGramTokensMatched(i), IndexNGramTokenCount(i)));
                sb.AppendLine();
            }

            sb.AppendLine();
            sb.AppendFormat("Score : {0}", Score());

            return sb.ToString();
        }

        /// <summary>
        /// Uses float arithmetic, so a zero denominator yields infinity, or NaN for 0/0, rather
        /// than an exception.
        /// </summary>
        public float Percent(int i1, int i2)
	    {
		    return 100.0f*i1/i2;
	    }
    }
}
