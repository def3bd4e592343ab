/*
 * Builds an in-memory inverted index over (key, text) documents and ranks query text against it
 * with BM25 or TF-IDF. For each vocabulary id, m_lti holds a linked list of TermInfo postings, one
 * per document containing the term, with newer documents at the head. The constructor indexes
 * every document and then FinalizeIndex computes document frequencies and IDF and turns each
 * posting's raw count into its final weight. A query tokenizes its text the same way, adds each
 * matching posting's weight into a per-document score array, and moves the nonzero scores into a
 * priority queue to return the top results.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Common.Text;
using Common.Collections;
using System.IO;

namespace Common.Indexing
{
    public class IndexedDocSet<T>
    {
        /// <summary>
        /// With no tokenizer, text is only split on whitespace; the default ranking is BM25.
        /// </summary>
        public IndexedDocSet(IEnumerable<Pair<T, string>> eCollection, StopWordList swl)
            : this(eCollection , swl , null)
        {
        }

        public IndexedDocSet(IEnumerable<Pair<T, string>> eCollection, StopWordList swl, ITokenizer it)
            : this(eCollection, swl, it, RankingFunction.BM25)
        {
        }
        public IndexedDocSet(IEnumerable<Pair<T, string>> eCollection, StopWordList swl, ITokenizer it, RankingFunction rf)
        {
            m_itokenizer = it;
            m_rf = rf;
            // K1 and B are applied to postings once in FinalizeIndex, so setting them later leaves
            // stored scores unchanged. K3 is read on each query.
            m_fK1 = 18f;
            m_fK3 = 0.54f;
            m_fB = 0.65f;

            m_swl = swl;
            foreach (Pair<T, string> p in eCollection)
            {
                IndexDoc(p.First, p.Second);
            }
            FinalizeIndex();
        }

        public float K1 { get { return m_fK1; } set { m_fK1 = value; } }
        public float K3 { get { return m_fK3; } set { m_fK3 = value; } }
        public float B { get { return m_fB; } set { m_fB = value; } }

        /// <summary>
        /// Appends one document. Its index is its position in m_ltDocNames, and each distinct
        /// term's TermInfo is pushed onto the front of that term's posting list.
        /// </summary>
        protected void IndexDoc(T tName, string sDoc)
        {
            int iDoc = m_ltDocNames.Count;
            m_ltDocNames.Add(tName);
            TermInfo[] rgti = TermInfosFromString(sDoc);
            // A document with no non-stop-word tokens keeps its slot and gets length 0, but adds
            // nothing to the running length total.
            if (rgti == null)
            {
                m_liDocLen.Add(0);
                return;
            }
            float docLen = 0;
            for (int iTerm = 0; iTerm < rgti.Length; iTerm++)
            {
                TermInfo ti = rgti[iTerm];
                while (m_lti.Count <= ti.Tag)
                {
                    m_lti.Add(null);
                }
                // Tag arrives holding the vocabulary id; once the node is linked into that term's
                // list, Tag is reused to hold the document index.
                ti.Next = m_lti[ti.Tag];
                m_lti[ti.Tag] = ti;
                ti.Tag = iDoc;
                // Under BM25 the scores are raw counts, so docLen is the token count. Under TF_IDF
                // they are fractions summing to about 1.
                docLen += ti.Score;
            }
            m_fAvgDocLen += docLen;
            m_iTermCount += (int)docLen;
            m_liDocLen.Add((int)docLen);
        }
        public enum RankingFunction
        {
            TF_IDF, BM25
        }
        /// <summary>
        /// Per-document weight is stored only in the postings; m_rgfScores is scratch space that
        /// every query clears and reuses.
        /// </summary>
        protected Vocab m_vocab = new Vocab();
        protected List<TermInfo> m_lti = new List<TermInfo>();
        protected List<T> m_ltDocNames = new List<T>();
        protected int m_iTermCount;
        protected ITokenizer m_itokenizer;
        protected List<float> m_lfIDF = new List<float>();
        protected List<int> m_liDocLen = new List<int>();
        protected List<int> m_liDocsContainingTerm = new List<int>();
        protected float[] m_rgfScores;
        protected StopWordList m_swl;
        protected float m_fK1;
        protected float m_fK3;
        protected float m_fB;
        /// <summary>
        /// Holds the running sum of document lengths until FinalizeIndex divides it by the document
        /// count.
        /// </summary>
        protected float m_fAvgDocLen;
        protected RankingFunction m_rf;

        /// <summary>
        /// Must run once after all IndexDoc calls and before any query, because it allocates
        /// m_rgfScores.
        /// </summary>
        protected void FinalizeIndex()
        {
            float fDocLogCount = (float)Math.Log((double)m_ltDocNames.Count);

            float[] rgfVecLens = new float[m_ltDocNames.Count];
            m_fAvgDocLen /= m_ltDocNames.Count;

            for (int iTerm = 0; iTerm < m_lti.Count; iTerm++)
            {
                int iDocsContainingTerm = 0;
                TermInfo ti;
                for (ti = m_lti[iTerm]; ti != null; ti = ti.Next)
                {
                    iDocsContainingTerm++;
                }
                m_liDocsContainingTerm.Add(iDocsContainingTerm);

                // IDF is ln(N) - ln(df) = ln(N/df); with 100 documents and a term in 10, that is
                // ln 10 ≈ 2.30.
                float fIDF = fDocLogCount - (float)Math.Log((double)iDocsContainingTerm);
                m_lfIDF.Add(fIDF);

                if (m_rf == RankingFunction.TF_IDF)
                {
                    for (ti = m_lti[iTerm]; ti != null; ti = ti.Next)
                    {
                        ti.Score *= fIDF;

                        // Accumulates each document's squared TF-IDF vector length so the weights
                        // can then be scaled to unit length.
                        rgfVecLens[ti.Tag] += ti.Score * ti.Score;
                    }
                }
            }
            if (m_rf == RankingFunction.TF_IDF)
            {
                for (int i = 0; i < rgfVecLens.Length; i++)
                {
                    rgfVecLens[i] = (float)Math.Sqrt((double)rgfVecLens[i]);
                }
                for (int i = 0; i < m_lti.Count; i++)
                {
                    for (TermInfo ti = m_lti[i]; ti != null; ti = ti.Next)
                    {
                        // Documents whose TF-IDF vector length is zero are skipped, so there is no
                        // division by zero.
                        if (rgfVecLens[ti.Tag] != 0)
                        {
                            ti.Score /= rgfVecLens[ti.Tag];
                        }
                    }
                }
            }
            else if (m_rf == RankingFunction.BM25)
            {
                for (int i = 0; i < m_lti.Count; i++)
                {
                    int iDocsContainingTerm = m_liDocsContainingTerm[i];
                    for (TermInfo ti = m_lti[i]; ti != null; ti = ti.Next)
                    {
                        // Replaces the raw count in place, so each posting's score becomes its
                        // final BM25 weight for that document.
                        ti.Score = BM25Score(m_fK1, m_fB, m_liDocLen[ti.Tag], m_fAvgDocLen, ti.Score, iDocsContainingTerm, m_ltDocNames.Count);
                    }
                }
            }
            m_rgfScores = new float[m_ltDocNames.Count];
        }
        /// <summary>
        /// Unlinks, from every posting list, the postings of documents the restriction excludes. ti
        /// tracks the new list head, and tiNext is the last kept node, whose Next skips each
        /// removed node. IDF values, document lengths and m_rgfScores are left unchanged.
        /// </summary>
        public void TrimIndex(IQueryRestriction<T> iqr)
        {
            for (int iTerm = 0; iTerm < m_lti.Count; iTerm++)
            {
                TermInfo ti = m_lti[iTerm];
                TermInfo tiPrev = ti;
                TermInfo tiNext = null;
                for (; tiPrev != null; tiPrev = tiPrev.Next)
                {
                    if (!iqr.IncludeDocument(m_ltDocNames[tiPrev.Tag]))
                    {
                        if (tiNext == null)
                        {
                            ti = tiPrev.Next;
                        }
                        else
                        {
                            tiNext.Next = tiPrev.Next;
                        }
                    }
                    else
                    {
                        tiNext = tiPrev;
                    }
                }
                m_lti[iTerm] = ti;
            }
        }
        public List<Pair<T, float>> QueryFromFile(string sFilename, Encoding e, int iTopResults)
        {
            return QueryFromString(System.IO.File.ReadAllText(sFilename, e), iTopResults);
        }
        public List<Pair<T, float>> QueryFromString(string sQuery, int iTopResults)
        {
            return QueryFromString(sQuery, iTopResults, null);
        }
        public List<Pair<T, float>> QueryFromString(string sQuery, int iTopResults, IQueryRestriction<T> qr)
        {
            switch (m_rf)
            {
                case RankingFunction.BM25:
                    return QueryFromStringBM25(sQuery, iTopResults, qr);
                case RankingFunction.TF_IDF:
                    return QueryFromStringTfIdf(sQuery, iTopResults, qr);
                default:
                    throw new Exception("Unknown ranking function " + m_rf);
            }
        }
        /// <summary>
        /// Sums each document's BM25 weights for the query's terms, scaled by the query-term
        /// factor.
        /// </summary>
        protected List<Pair<T, float>> QueryFromStringBM25(string sQuery, int iTopResults, IQueryRestriction<T> qr)
        {
            TermInfo[] rgtiQueryTerms = TermInfosFromString(sQuery);
            if (rgtiQueryTerms == null || rgtiQueryTerms.Length == 0)
            {
                return new List<Pair<T, float>>();
            }
            // m_rgfScores is shared by all queries, so it is cleared before each use.
            for (int i = 0; i < m_rgfScores.Length; i++)
            {
                m_rgfScores [i]= 0;
            }
            for (int i = 0; i < rgtiQueryTerms.Length; i++)
            {
                TermInfo ti = rgtiQueryTerms[i];
                int iTag = ti.Tag;
                float qtf;
                if (!float.IsInfinity(m_fK3))
                {
                    // Saturating query-term weight: with K3 = 0.54, a term appearing once gives
                    // 1.54/1.54 = 1, and twice gives 3.08/2.54 ≈ 1.21. An infinite K3 gives every
                    // query term weight 1.
                    qtf = ((m_fK3 + 1) * ti.Score) / (m_fK3 + ti.Score);
                }
                else
                {
                    qtf = 1.0f;
                }

                // Words first seen in this query get vocabulary ids past the indexed range and are
                // skipped.
                if (iTag < m_lti.Count)
                {
                    TermInfo t;
                    for (t = m_lti[iTag]; t != null; t = t.Next)
                    {
                        m_rgfScores[t.Tag] += t.Score * qtf;
                    }
                }
            }
            FixedSizePrioQueue<TermInfo> fspq = new FixedSizePrioQueue<TermInfo>(iTopResults);
            for (int iDoc = 0; iDoc < m_rgfScores.Length; iDoc++)
            {
                // Documents whose score is exactly 0 are never offered to the queue, so they never
                // appear in the results.
                if (m_rgfScores[iDoc] != 0)
                {
                    if (qr == null || qr.IncludeDocument(m_ltDocNames[iDoc]))
                    {
                        TermInfo tiNew = new TermInfo();
                        tiNew.Tag = iDoc;
                        tiNew.Score = m_rgfScores[iDoc];
                        fspq.Enqueue(tiNew);
                    }
                }
            }
            List<Pair<T, float>> toRet = new List<Pair<T, float>>();
            // Results come out in the order PopBest yields them.
            while (!fspq.IsEmpty)
            {
                TermInfo ti = fspq.PopBest();
                toRet.Add(new Pair<T, float>(m_ltDocNames[ti.Tag], ti.Score));
            }
            return toRet;
        }

        /// <summary>
        /// The IDF part is ln((N - df + 0.5)/(df + 0.5)); with N = 100 and df = 10 it is
        /// ln(90.5/10.5) ≈ 2.15, and it turns negative once df exceeds N/2. For the tf part, K1 =
        /// 18, B = 0.65, tf = 2 and a document of average length give 38 * 2 / (2 + 18) = 3.8,
        /// times the IDF.
        /// </summary>
        protected float BM25Score(float fK1, float fB, int iDocLen, float fAvgDocLen, float fTermFreqInDoc, int iDocsContainingTerm, int iDocCount)
        {
            float fIdfFraction = (float)Math.Log(((iDocCount - iDocsContainingTerm) + .5) / (iDocsContainingTerm + .5));
            float fNum = (fK1+1) * fTermFreqInDoc;
            float fDenom = fTermFreqInDoc + fK1 * (1 - fB + fB * iDocLen / fAvgDocLen);
            return fIdfFraction * fNum / fDenom;
        }

        /// <summary>
        /// Computes the dot product of the query's term-frequency vector with each document's
        /// unit-length TF-IDF vector, then divides by the query vector's length. Query weights are
        /// not multiplied by IDF.
        /// </summary>
        protected List<Pair<T, float>> QueryFromStringTfIdf(string sQuery, int iTopResults, IQueryRestriction<T> qr)
        {
            TermInfo[] rgtiQueryTerms = TermInfosFromString(sQuery);
            if (rgtiQueryTerms == null)
            {
                return new List<Pair<T, float>>();
            }

            for (int i = 0; i < m_rgfScores.Length; i++)
            {
                m_rgfScores[i] = 0;
            }
            float fQueryVecLen = 0;
            for (int i = 0; i < rgtiQueryTerms.Length; i++)
            {
                TermInfo ti = rgtiQueryTerms[i];
                int iTag = ti.Tag;
                fQueryVecLen += ti.Score * ti.Score;
                if (iTag < m_lti.Count)
                {
                    float fScore = ti.Score;
                    for (TermInfo t = m_lti[iTag]; t != null; t = t.Next)
                    {
                        m_rgfScores[t.Tag] += fScore * t.Score;
                    }
                }
            }
            fQueryVecLen = (float)Math.Sqrt((double)fQueryVecLen);
            FixedSizePrioQueue<TermInfo> fspq = new FixedSizePrioQueue<TermInfo>(iTopResults);
            for (int iDoc = 0; iDoc < m_rgfScores.Length; iDoc++)
            {
                if (m_rgfScores[iDoc] != 0)
                {
                    if (qr == null || qr.IncludeDocument(m_ltDocNames[iDoc]))
                    {
                        TermInfo tiNew = new TermInfo();
                        tiNew.Tag = iDoc;
                        tiNew.Score = m_rgfScores[iDoc];
                        fspq.Enqueue(tiNew);
                    }
                }
            }
            List<Pair<T, float>> toRet = new List<Pair<T, float>>();
            while (!fspq.IsEmpty)
            {
                TermInfo ti = fspq.PopBest();
                toRet.Add(new Pair<T, float>(m_ltDocNames[ti.Tag], ti.Score / fQueryVecLen));
            }
            return toRet;
        }
        /// <summary>
        /// Turns text into one TermInfo per distinct non-stop-word, with Tag set to the vocabulary
        /// id and Score set to its count, or to count divided by the total token count under
        /// TF_IDF. Returns null when no tokens remain.
        /// </summary>
        protected TermInfo[] TermInfosFromString(string s)
        {
            List<int> liTags = new List<int>();
            if (m_itokenizer != null)
            {
                s = m_itokenizer.Tokenize(s);
            }
            foreach (string s2 in WhitespaceTokenize.Tokens(s))
            {
                if (m_swl == null || !m_swl.IsStopWord(s2))
                {
                    // Looking up a word through m_vocab gives its id; both indexing and querying
                    // go through this path.
                    liTags.Add(m_vocab[s2]);
                }
            }
            int cTerms = liTags.Count;
            if (cTerms == 0)
            {
                return null;
            }
            // Sorting brings repeated ids together so each run becomes one TermInfo. Example: ids
            // [5, 2, 5] sort to [2, 5, 5], giving tag 2 with score 1 and tag 5 with score 2, or
            // 1/3 and 2/3 under TF_IDF.
            liTags.Sort();
            int cDistTerms = 1;
            for (int i = 1; i < cTerms; i++)
            {
                if (liTags[i] != liTags[i - 1])
                {
                    cDistTerms++;
                }
            }
            TermInfo[] rgti = new TermInfo[cDistTerms];

            float fcTerms = cTerms;
            int iTerm = 0;

            rgti[iTerm] = new TermInfo();
            rgti[iTerm].Tag = liTags[0];
            rgti[iTerm].Score = 1;
            for (int ilti = 1; ilti < cTerms; ilti++)
            {
                if (liTags[ilti] == liTags[ilti - 1])
                {
                    rgti[iTerm].Score++;
                }
                else
                {
                    if (m_rf == RankingFunction.TF_IDF)
                    {
                        rgti[iTerm].Score /= fcTerms;
                    }
                    rgti[++iTerm] = new TermInfo();
                    rgti[iTerm].Tag = liTags[ilti];
                    rgti[iTerm].Score = 1;
                }
            }
            if (m_rf == RankingFunction.TF_IDF)
            {
                // The last run has no following id to trigger its division inside the loop, so it
                // is divided here.
                rgti[iTerm].Score /= fcTerms;
            }
            return rgti;
        }
        public int DocCount { get { return m_ltDocNames.Count; } }
        public int TermCount { get { return m_iTermCount; } }
    }
}
