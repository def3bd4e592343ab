/*
 * Scores transliteration operations with a single feature: the log probability of the operation's
 * joint symbol, the string returned by GraphPhone, under an n-gram language model over those
 * symbols. BuildModels must run before any scoring. It counts every right-aligned n-gram of each
 * training derivation's token string, padded with boundary markers, then applies per-order count
 * cut-offs and feeds the surviving n-grams into the model. GetIntFeatures takes the last n-1
 * symbols of an operation's context, appends the operation's symbol and queries the model. Score
 * multiplies that value by the feature's weight, which Init sets to 1.0.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Common.LanguageModeling;
using Common.Collections;
using Common.Text;
using Common.Utils;
using Common.PerceptronUtil;

namespace Common.Morph
{
    public class JointNgramHandler : IFeatureHandler
    {
        /// <summary>
        /// Init must run after m_lm is created, because it reads the boundary marker ids from the
        /// model.
        /// </summary>
        public JointNgramHandler(int iTgtGramSize, IVocab v)
        {
            m_vocab = v;
            m_iTgtGramSize = iTgtGramSize;
            m_lm = new LanguageModel(v, iTgtGramSize);
            m_featVoc = new FeatVoc();
            m_weights = new DynamicWeightVector();
            Init();
        }

        /// <summary>
        /// Initialize the feature set
        /// </summary>
        private void Init()
        {
            IVocab v = m_vocab;
            m_siBOS = m_lm.BeginBoundaryMarkerID;
            m_siEOS = m_lm.EndBoundaryMarkerID;
            const double dDefOpWeight = 1.0;
            // The feature's id is a symbol id, so encoding this name adds it to the shared
            // vocabulary. The feature is then registered in m_featVoc with weight 1.0, so Score
            // starts out equal to the raw log probability.
            m_fi_JointNgram = v.Encode("[JointNgram]");
            Feature f = new Feature(m_fi_JointNgram);
            this.m_weights.AddWeightedFeat(this.m_featVoc.Encode(f), dDefOpWeight);
        }

        /// <summary>
        /// Builds the n-gram language model used by itself
        /// </summary>
        /// <param name="ldTrain"></param>
        public void BuildModels(List<Derivation> ldTrain)
        {
            // Runs in two passes. First, every n-gram of order 1 up to the model order is counted
            // as a space-joined string. Then each full-order n-gram is backed off to the longest
            // suffix whose count passes that order's cut-off, and the suffix is added to the
            // model.
            using (Timer t1 = new Timer("Making Joint ngram model"))
            {
                Counter<string> cnt = new Counter<string>();
                using (Timer t2 = new Timer("Counting"))
                {
                    int iLen = m_lm.NGramOrder, i;
                    string sBOS = m_vocab[m_siBOS];
                    string sEOS = m_vocab[m_siEOS];

                    // Count all the derivations, except that we buffer the derivation with
                    // a lot of BOS symbols
                    foreach (Derivation d in ldTrain)
                    {
                        // The window starts full of BOS markers. For example, with order 3 and
                        // tokens a b, the counts gain BOS BOS a, BOS a, a; then BOS a b, a b, b;
                        // then a b EOS, b EOS, EOS.
                        string[] rgsBuffer = new string[iLen];
                        for (i = 0; i < iLen; i++)
                            rgsBuffer[i] = sBOS;
                        foreach (string sToken in d.GraphPhoneString(m_vocab).Tokens())
                        {
                            Push(rgsBuffer, sToken);
                            // The window and each of its suffixes are counted. So a suffix's count
                            // is never below the count of a longer n-gram ending in it, and every
                            // suffix looked up during smoothing has been counted.
                            for (string[] rgsSeq = rgsBuffer; rgsSeq.Length > 0; rgsSeq = Truncate(rgsSeq))
                                cnt.Increment(WhitespaceTokenize.Join(rgsSeq, " "));
                        }

                        // Push the EOS
                        Push(rgsBuffer, sEOS);
                        for (string[] rgsSeq = rgsBuffer; rgsSeq.Length > 0; rgsSeq = Truncate(rgsSeq))
                            cnt.Increment(WhitespaceTokenize.Join(rgsSeq, " "));
                    }
                }

                using (Timer t3 = new Timer("Building LM"))
                {
                    // The cut-offs for each n-gram order
                    const int DEF_PEN = 1;
                    const int BI_PEN = 1;
                    const int TRI_PEN = 1;
                    const int QUAD_PEN = 2;
                    const int QUINT_PEN = 2;
                    // Indexed by order minus one: orders 1 to 3 need a count of at least 1, orders
                    // 4 and 5 at least 2. The table has five entries, so it covers model orders up
                    // to five.
                    int[] rgiCuts = new int[] { DEF_PEN, BI_PEN, TRI_PEN, QUAD_PEN, QUINT_PEN };

                    // Smooth
                    foreach (KeyValuePair<string, int> kvp in cnt)
                    {
                        string[] rgsNGram = new List<string>(kvp.Key.Tokens()).ToArray();
                        int iStartingCount = kvp.Value, iColCount = iStartingCount;
                        int iMaxOrder = m_iTgtGramSize;
                        // Only n-grams of the handler's full order start the back-off; shorter
                        // n-grams are reached through truncation below.
                        if (rgsNGram.Length != iMaxOrder)
                            continue;

                        // Keep seeing how well this n-gram stacks up to participate, starting with the highest
                        // order, taking off the left edge word
                        for (; iMaxOrder >= 1 && iColCount < rgiCuts[iMaxOrder - 1]; iMaxOrder--)
                        {
                            // Example with order 5: a 5-gram seen once fails the cut of 2 and
                            // drops its leftmost token. If that 4-gram has count 3, the loop stops
                            // at order 4. Order 1 has cut 1 and every counted unigram has count at
                            // least 1, so the loop stops by order 1.
                            rgsNGram = Truncate(rgsNGram);
                            iColCount = cnt[WhitespaceTokenize.Join(rgsNGram, " ")];
                        }

                        // We know this sequence is important, and that we want to
                        // smooth over it
                        if (iMaxOrder >= 1)
                        {
                            // The starting n-gram's count, not the suffix's, sets how many times
                            // the shortened n-gram is added. Each full-order occurrence therefore
                            // contributes exactly one n-gram to the model.
                            for (int i = 0; i < iStartingCount; i++)
                                m_lm.AddNGram(WhitespaceTokenize.Join(rgsNGram, " ").TokenizeToArray(m_vocab));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Shifts the window left in place, dropping the oldest token and writing s into the last
        /// slot; the array length never changes.
        /// </summary>
        private void Push(string[] rgs, string s)
        {
            for (int i = 0; i < rgs.Length - 1; i++)
                rgs[i] = rgs[i + 1];
            rgs[rgs.Length - 1] = s;
        }

        private int[] Truncate(int[] rgiFull)
        {
            int[] rgiRet = new int[rgiFull.Length - 1];
            for (int i = 1; i < rgiFull.Length; i++)
                rgiRet[i - 1] = rgiFull[i];
            return rgiRet;
        }

        /// <summary>
        /// Returns a new array without the first element. Callers stop once the result is empty, so
        /// this is never given a zero-length array.
        /// </summary>
        private string[] Truncate(string[] rgsFull)
        {
            string[] rgsRet = new string[rgsFull.Length - 1];
            for (int i = 1; i < rgsFull.Length; i++)
                rgsRet[i - 1] = rgsFull[i];
            return rgsRet;
        }

        #region IFeatureHandler Members
        public double FWeight(int f)
        {
            return m_weights.FWeight(f);
        }

        public IntFeatureList GetIntFeatures(TransOp tOp)
        {
            IntFeatureList ifl = new IntFeatureList();
            if (tOp.TargetPhrase.Count < 0)
                return ifl;
            // A null context yields an empty list, so Score for that operation is 0.
            if (tOp.Context == null)
                return ifl;

            double dScore = 0;

            // Build the joint sequence - context condenses it to (n-1)-grams
            int iConSize = tOp.Context.Count, j;
            int[] rgiLM = new int[m_iTgtGramSize];
            int[] rgiContext = tOp.Context.ToArray();
            // Fills the first n-1 slots with the last n-1 context ids, so the context must hold at
            // least n-1 ids. For example, with n = 3 and a five-id context, indices 3 and 4 are
            // read.
            for (j = 0; j < m_iTgtGramSize - 1; j++)
                rgiLM[j] = rgiContext[iConSize - (m_iTgtGramSize - 1) + j];

            // Now rewrite that as the phone
            double dLmLogProb = 0;
            // The operation's whole joint string is encoded as one vocabulary symbol. The loop
            // below therefore runs once, and the value is one log probability of that symbol given
            // the history.
            int[] rgiPhone = new int[] { m_vocab.Encode(tOp.GraphPhone(m_vocab)) };
            for (int k = 0; k < rgiPhone.Length; k++)
            {
                rgiLM[m_iTgtGramSize - 1] = rgiPhone[k];
                float fCurLogProb = (float)m_lm.NGramLogprob(rgiLM);
                dLmLogProb += fCurLogProb;
                rgiLM.ShiftLeft();
            }
            dScore = dLmLogProb;

            ifl.Add(new Feature(m_fi_JointNgram), dScore);

            return ifl;
        }

        public IEnumerable<Pair<int, double>> GetFeatures(TransOp tOp)
        {
            IntFeatureList ifl = GetIntFeatures(tOp);
            foreach (Pair<Feature, double> p in ifl.FeatVals())
                yield return new Pair<int, double>(m_featVoc[p.First], p.Second);
        }

        /// <summary>
        /// Reports the history length n-1 that GetIntFeatures reads, clamped so an order of 0 gives
        /// 0 rather than -1.
        /// </summary>
        public int TgtGramSize
        {
            get
            {
                return Math.Max(m_iTgtGramSize - 1, 0);
            }
        }

        public int BeginOfSentence
        {
            get
            {
                return m_siBOS;
            }
        }

        public int EndOfSentence
        {
            get
            {
                return m_siEOS;
            }
        }

        public void PrepForSentence(IList<int> liSource)
        {
            // Nothing
        }

        public void Clear()
        {
            // Nothing
        }

        /// <summary>
        /// Sums each feature value times its weight. With the single feature at weight 1.0, this
        /// equals the language-model log probability.
        /// </summary>
        public double Score(TransOp tOp)
        {
            double dSum = 0;
            foreach (Pair<int, double> p in GetFeatures(tOp))
                dSum += p.Second * FWeight(p.First);
            return dSum;
        }

        /// <summary>
        /// A derivation's score is the sum of its operations' scores.
        /// </summary>
        public double Score(Derivation d)
        {
            double dSum = 0;
            foreach (TransOp tOp in d.Ops())
                dSum += Score(tOp);
            return dSum;
        }

        public int Walk(int iIndex, Phrase phr)
        {
            // Always returns -1, whatever the arguments.
            return -1;
        }

        public IVocab SymbolVoc
        {
            get
            {
                return m_vocab;
            }
        }

        public void Save(string sSaveFile)
        {
            // Only the language model's counts are written; feature weights and the feature
            // vocabulary are not part of the file.
            m_lm.ToCounts(sSaveFile);
        }

        public FeatVoc FeatVoc
        {
            get
            {
                return m_featVoc;
            }
        }


        #endregion

        int m_iTgtGramSize;
        IVocab m_vocab;
        LanguageModel m_lm;
        FeatVoc m_featVoc;
        DynamicWeightVector m_weights;
        int m_siBOS;    // Special representation of a beginning of sentence context
        int m_siEOS;
        int m_fi_JointNgram;
    }
}
