/*
 * Scores token sequences with any ILanguageModel and turns the scores into perplexities or model
 * comparisons. Most routines slide an NGramOrder-wide window through the sentence with Push,
 * padded on the left with the begin marker. They skip scoring begin markers and add one scored
 * window for the end marker when the input does not already end with it. Probabilities are summed
 * as base-10 logs, which is what LogprobToPerplexity expects. The string and id versions of
 * sentence scoring mirror each other, and the id version and SentenceLogprobBulk can pass all
 * windows to bulkLoad in one call instead of scoring each.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Common.Collections;
using Common.Text;
using Common.IO;
using Common.Numeric;
using Common.Utils;

namespace Common.LanguageModeling
{
    public class LanguageModelUtils
    {
        #region statistics
        private const double Log10ToLnFactor = 2.302585092994046;

        /// <summary>
        /// Pools every line's log10 probability and scored-token count, appended end markers
        /// included, before computing one perplexity, so longer lines weigh more. A file with no
        /// lines gives 0/0 and a NaN result.
        /// </summary>
        public static double FilePerplexity(ILanguageModel ilm, String sFile)
        {
            int iClen = 0;
            double dClogprob = 0.0;
            int iLen;
            foreach (String s in FileEnum.GetLines(sFile))
            {
                dClogprob += SentenceLogprob(ilm, WhitespaceTokenize.Tokens(s), out iLen);
                iClen += iLen;
            }
            double dPerplexity = LogprobToPerplexity(dClogprob, iClen);
            return dPerplexity;
        }

        /// <summary>
        /// Scores one sentence, with the same end-marker handling as SentenceLogprob, and divides
        /// by its scored-token count.
        /// </summary>
        public static double SentencePerplexity(ILanguageModel ilm, IEnumerable<string> ls)
        {
            int iLen;
            double dLogprob = SentenceLogprob(ilm, ls, out iLen);
            double dPerplexity = LogprobToPerplexity(dLogprob, iLen);
            return dPerplexity;
        }

        /// <summary>
        /// Perplexity is 10^(-logprob/len): a log10 sum of -6 over 3 tokens gives 10^2 = 100. The
        /// sum must be in base 10 for this to hold.
        /// </summary>
        public static double LogprobToPerplexity(double dLogprob, int iLen)
        {
            double dPerplexity = Math.Pow(10, -dLogprob / iLen);
            return dPerplexity;
        }

        #endregion

        /// <summary>
        /// Collects every sentence's windows into one list and scores them with a single bulkLoad
        /// call. It then splits the results back using cutpoints, which hold the running list size
        /// after each sentence. Sentences with 3 and 2 windows give cutpoints [3, 5], so sentence 0
        /// sums probs[0..2] and sentence 1 sums probs[3..4]. The values are summed as bulkLoad
        /// returns them, with no change of log base.
        /// </summary>
        public static double[] SentenceLogprobBulk(ILanguageModel lm, ICollection<string[]> sentences)
        {
            List<string[]> ngramList = new List<string[]>();
            List<int> cutpoints = new List<int>(sentences.Count);

            // get all the ngrams into one list
            foreach (string[] s in sentences)
            {
                ngramList.AddRange(SentenceToNgrams(lm, s));
                cutpoints.Add(ngramList.Count);
            }

            double[] probs;
            lm.bulkLoad(ngramList, out probs);

            double[] sentenceProbs = new double[sentences.Count];
            int iLo = 0;
            for (int si = 0; si < cutpoints.Count; si++)
            {
                double sent = 0;
                int iHi = cutpoints[si];
                for (int i = iLo; i < iHi; i++)
                {
                    sent += probs[i];
                }
                sentenceProbs[si] = sent;
                iLo = iHi;
            }
            return sentenceProbs;
        }

        /// <summary>
        /// Builds the windows the string SentenceLogprob would score. A begin marker shifts into
        /// the window but gets no entry, and a final end-marker window is added unless the last
        /// entry already ended with it.
        /// </summary>
        private static List<string[]> SentenceToNgrams(ILanguageModel lm, IEnumerable<string> sentence)
        {
            List<string[]> ngramList = new List<string[]>();
            string[] toks = new string[lm.NGramOrder];
            for (int i = 0; i < toks.Length; i++)
            {
                toks[i] = lm.BeginBoundaryMarker;
            }

            bool atEOS = false;
            foreach (string s in sentence)
            {
                Push(toks, s);
                if (s.Equals(lm.BeginBoundaryMarker, StringComparison.Ordinal))
                {
                    continue;
                }
                // A copy is stored because toks keeps shifting for later tokens.
                ngramList.Add(DuplicateStringArray(toks));
                atEOS = s.Equals(lm.EndBoundaryMarker, StringComparison.Ordinal);
            }
            if (!atEOS)
            {
                Push(toks, lm.EndBoundaryMarker);
                ngramList.Add(DuplicateStringArray(toks));
            }
            return ngramList;
        }

        private static string[] DuplicateStringArray(string[] array)
        {
            string[] newArray = new string[array.Length];
            Array.Copy(array, newArray, array.Length);
            return newArray;
        }

        public static double SentenceLogprob(ILanguageModel ilm, IEnumerable<string> ls)
        {
            int iLen;
            return SentenceLogprob(ilm, ls, out iLen);
        }

        /// <summary>
        /// iLen is the number of pairs the list overload produced, so an appended end marker counts
        /// as a token.
        /// </summary>
        public static double SentenceLogprob(ILanguageModel ilm, IEnumerable<string> ls, out int iLen)
        {
            List<Pair<double, bool>> loLogProbs = new List<Pair<double, bool>>();
            double dLogprob = SentenceLogprob(ilm, ls, loLogProbs);
            iLen = loLogProbs.Count;
            return dLogprob;
        }

        /// <summary>
        /// Clears probs, fills it with one (log10 probability, is-OOV) pair per scored token, and
        /// returns the sum of those probabilities.
        /// </summary>
        public static double SentenceLogprob(ILanguageModel ilm, IEnumerable<string> ls, List<Pair<double, bool>> probs)
        {
            probs.Clear();

            string[] rgs = new string[ilm.NGramOrder];
            for (int i = 0; i < rgs.Length; i++)
            {
                rgs[i] = ilm.BeginBoundaryMarker;
            }

            double dLogprob = 0;
            bool fEos = false;

            foreach (string s in ls)
            {
                Push(rgs, s);

                // The begin marker still stays in the window as context for the next token.
                if (s == ilm.BeginBoundaryMarker)
                {
                    // this should never happen, but if we've seen <s> in the middle of a sentence...
                    continue;
                }

                fEos = s == ilm.EndBoundaryMarker;

                double dlog10Prob = Math.Log10(ilm.NGramProbability(rgs));
                dLogprob += dlog10Prob;

                // flag unknown tokens
                bool fUnk = false;
                // Any exception from IsTokenOOV counts the token as known, and the pair is still
                // added.
                try
                {
                    fUnk = ilm.IsTokenOOV(s);
                }
                catch (Exception)
                {
                    // caused by vocabulary issues, etc.
                    // assume the token is known if this fails
                    fUnk = false;
                }

                probs.Add(new Pair<double, bool>(dlog10Prob, fUnk));
            }

            // add end
            if (!fEos)
            {
                // Input that ended in the end marker was already scored with it; otherwise one
                // more window is scored here.
                Push(rgs, ilm.EndBoundaryMarker);
                double dlog10Prob = Math.Log10(ilm.NGramProbability(rgs));
                dLogprob += dlog10Prob;
                bool fUnk = false;
                try
                {
                    fUnk = ilm.IsTokenOOV(ilm.EndBoundaryMarker);
                }
                catch (Exception)
                {
                    fUnk = false;
                }
                probs.Add(new Pair<double,bool>(dlog10Prob, fUnk));
            }

             return dLogprob;
        }

        // recall p(w_{n+1}~w_n) = p(w_n) p(w_2 | w_1) ... p(w_n | w_{n-1}...w_1)
        public static double SequenceLogprob(ILanguageModel ilm, IEnumerable<int> li)
        {
            // Unlike SentenceLogprob there is no padding: iCount grows to NGramOrder, and each
            // token is scored with only the last iCount window slots. With order 3 and x y z w, x
            // is scored alone, then [x y], [x y z] and [y z w]. The sum is kept in single
            // precision.
            int[] rgiToks = new int[ilm.NGramOrder];
            float dSum = 0;

            int iCount = 0;
            foreach (int i in li)
            {
                if (iCount < ilm.NGramOrder)
                {
                    iCount++;
                }
                Push(rgiToks, i);
                dSum += (float)Math.Log10(ilm.NGramProbability(rgiToks, rgiToks.Length - iCount, iCount));
            }
            return dSum;
        }

        /// <summary>
        /// Shifts the array left, dropping element 0, and puts s in the last slot; the array must
        /// be non-empty.
        /// </summary>
        public static void Push<T>(T[] rgs, T s)
        {
            for (int i = 0; i < rgs.Length - 1; i++)
            {
                rgs[i] = rgs[i + 1];
            }
            rgs[rgs.Length - 1] = s;
        }

        // this is similar to SequenceLogprob, however two things are different
        // SequenceLogprob sums from w_1 to w_n so it skips the initial probabilities,
        // this method sums from w_n to w_{n+\infty} where w_n is a given token,
        //  and w_{n+1}...w_{n+\infty} are given
        // I.e. P( w_n w_{n+1}...w_{n+\infty} | w_1...w_n ) of which we want the logprob
        public static double AppendLogProb(ILanguageModel ilm, IList<int> current, IEnumerable<int> append)
        {
            int bIndex = ilm.BeginBoundaryMarkerID;

            int[] rgiToks = new int[ilm.NGramOrder];
            for (int i = 0; i < rgiToks.Length; i++)
            {
                rgiToks[i] = bIndex;
            }

            // Copies the last min(current.Count, order) ids of current into the rightmost slots,
            // keeping begin padding to their left. With order 3, current [a b c d] gives [b c d]
            // and current [a] gives [<s> <s> a].
            for (int i = Math.Min(current.Count, rgiToks.Length), j = 1; j <= i; j++)
            {
                rgiToks[rgiToks.Length - j] = current[current.Count - j];
            }

            float dSum = 0;
            // Each appended id is scored with the full window, no end marker is added, and the sum
            // is kept in single precision.
            foreach (int i in append)
            {
                Push(rgiToks, i);
                if (i == bIndex) continue; // skip ngrams with the BeginBoundaryMarker
                dSum += (float)Math.Log10(ilm.NGramProbability(rgiToks));
            }
            return dSum;
        }

        public static double SentenceLogprob(ILanguageModel ilm, IEnumerable<int> ls, 
            bool doBulkLookup = false)
        {
            int iLen;
            return SentenceLogprob(ilm, ls, out iLen, doBulkLookup);
        }

        /// <summary>
        /// Id version of the string SentenceLogprob; iLen counts scored tokens, including an
        /// appended end marker. With doBulkLookup, the windows are cloned and scored in one
        /// bulkLoad call at the end instead of one by one.
        /// </summary>
        public static double SentenceLogprob(ILanguageModel ilm, IEnumerable<int> ls, out int iLen,
            bool doBulkLookup = false)
        {
            iLen = 0;
            int[] rgiToks = new int[ilm.NGramOrder];
            for (int i = 0; i < rgiToks.Length; i++)
            {
                rgiToks[i] = ilm.BeginBoundaryMarkerID;
            }

            double dLogprob = 0;
            bool fEos = false;

            List<int[]> ngramList = doBulkLookup ? new List<int[]>() : null;

            foreach (int i in ls)
            {
                Push(rgiToks, i);
                if (i == ilm.BeginBoundaryMarkerID)
                {
                    continue;
                }

                fEos = i == ilm.EndBoundaryMarkerID;
                iLen++;
                if (!doBulkLookup)
                {
                    dLogprob += Math.Log10(ilm.NGramProbability(rgiToks));
                }
                else
                {
                    ngramList.Add((int[])rgiToks.Clone());
                }
            }

            if (!fEos)
            {
                Push(rgiToks, ilm.EndBoundaryMarkerID);
                iLen++;
                if (!doBulkLookup)
                {
                    dLogprob += Math.Log10(ilm.NGramProbability(rgiToks));
                }
                else
                {
                    ngramList.Add((int[])rgiToks.Clone());
                }
            }

            if (doBulkLookup)
            {
                double[] probs = new double[ngramList.Count];
                ilm.bulkLoad(ngramList, out probs);
                foreach (double pr in probs)
                {
                    // Bulk results are taken as natural logs and divided by Math.Log(10), so they
                    // match the log10 values of the non-bulk path.
                    double pr10 = pr / Math.Log(10);
                    dLogprob += pr10;
                }
            }

            return dLogprob;
        }

        #region model comparison
        /// <summary>
        /// Scores each test line with both models window by window and logs the n-grams whose log10
        /// difference (model 2 minus model 1) is most extreme in each direction. It also logs
        /// statistics of increases and decreases, the unchanged count, both total log10
        /// probabilities and both perplexities.
        /// </summary>
        public static void CompareModels(ILanguageModel ilm1, ILanguageModel ilm2, String sTestFile)
        {
            // Two capacity-100 queues over the same items, one with an ascending and one with a
            // descending delta comparer.
            FixedSizePrioQueue<ScoredNGram> lDl =
                new FixedSizePrioQueue<ScoredNGram>(100, new ScoredNGramComparer(true));
            FixedSizePrioQueue<ScoredNGram> lDu =
                 new FixedSizePrioQueue<ScoredNGram>(100, new ScoredNGramComparer(false));

            // Both windows are sized by model 1's order. Each model has its own window because the
            // two vocabularies give their own ids for the same word.
            int[] lNg1 = new int[ilm1.NGramOrder];
            int[] lNg2 = new int[ilm1.NGramOrder];
            OneVarStats ovsIncrease = new OneVarStats();
            OneVarStats ovsDecrease = new OneVarStats();

            int nc = 0;
            double ll1 = 0;
            double ll2 = 0;
            int n = 0;
            foreach (String s in FileEnum.GetLines(sTestFile))
            {
                // At the start of each line, fills slots 1 onward with each model's begin id.
                for (int i = 1; i < ilm1.NGramOrder; i++)
                {
                    lNg1[i] = ilm1.BeginBoundaryMarkerID;
                    lNg2[i] = ilm2.BeginBoundaryMarkerID;
                }
                foreach (string w in WhitespaceTokenize.Tokens(s))
                {
                    Push(lNg1, ilm1.Vocab[w]);
                    Push(lNg2, ilm2.Vocab[w]);
                    ScoredNGram ss = new ScoredNGram(
                        lNg1, ilm1.Vocab,
                        Math.Log10(ilm1.NGramProbability(lNg1)),
                        Math.Log10(ilm2.NGramProbability(lNg2)));
                    ll1 += ss.Score1;
                    ll2 += ss.Score2;
                    n++;

                    if (ss.Delta < 0)
                    {
                        ovsDecrease.AddItem(ss.Delta);
                    }
                    else if (ss.Delta > 0)
                    {
                        ovsIncrease.AddItem(ss.Delta);
                    }
                    else
                    {
                        nc++;
                    }
                    
                    lDl.Enqueue(ss);
                    lDu.Enqueue(ss);
                }
                // Unlike SentenceLogprob, every line gets an end-marker window, even when its last
                // token is already the end marker.
                Push(lNg1, ilm1.EndBoundaryMarkerID);
                Push(lNg2, ilm2.EndBoundaryMarkerID);
                ScoredNGram s2 = new ScoredNGram(
                        lNg1, ilm1.Vocab,
                        Math.Log10(ilm1.NGramProbability(lNg1)),
                        Math.Log10(ilm2.NGramProbability(lNg2)));
                ll1 += s2.Score1;
                ll2 += s2.Score2;
                n++;

                if (s2.Delta < 0)
                {
                    ovsDecrease.AddItem(s2.Delta);
                }
                else if (s2.Delta > 0)
                {
                    ovsIncrease.AddItem(s2.Delta);
                }
                else
                {
                    nc++;
                }
                
                lDl.Enqueue(s2);
                lDu.Enqueue(s2);
            }

            Logger.WriteLine("------TOP-------");
            while (lDl.Count > 0)
            {
                Logger.WriteLine(lDl.PopBest().ToString());
            }
            Logger.WriteLine();
            Logger.WriteLine("-----BOTTOM-----");
            while (lDu.Count > 0)
            {
                Logger.WriteLine(lDu.PopBest().ToString());
            }

            Logger.WriteLine();
            Logger.WriteLine("Increases:");
            Logger.WriteLine(ovsIncrease.ToString());

            Logger.WriteLine();
            Logger.WriteLine("Decreases:");
            Logger.WriteLine(ovsDecrease.ToString());
            
            Logger.WriteLine();
            Logger.WriteLine("Unchanged: {0}", nc);
            Logger.WriteLine("Logprob 1: {0}", ll1);
            Logger.WriteLine("Logprob 2: {0}", ll2);
            // n counts every scored window across all lines, end markers included.
            Logger.WriteLine("Perplexity 1: {0}", LogprobToPerplexity(ll1, n));
            Logger.WriteLine("Perplexity 2: {0}", LogprobToPerplexity(ll2, n));
        }

        private class ScoredNGramComparer : IComparer<ScoredNGram>
        {
            protected bool m_fAscending;
            
            public ScoredNGramComparer(bool fAscending)
            {
                m_fAscending = fAscending;
            }

            #region IComparer<ScoredNGram> Members

            /// <summary>
            /// Orders by the sign of the delta difference, reversed when descending. A NaN
            /// difference, as two infinite log values produce, makes Math.Sign throw.
            /// </summary>
            public int Compare(ScoredNGram x, ScoredNGram y)
            {
                int iCmp = Math.Sign(x.Delta - y.Delta);
                if (!m_fAscending)
                {
                    iCmp = -iCmp;
                }
                return iCmp;
            }

            #endregion
        }

        /// <summary>
        /// One compared n-gram: its text through model 1's vocabulary and both models' log10
        /// probabilities. A Delta above 0 means model 2 scores it higher.
        /// </summary>
        private class ScoredNGram
        {
            public String NGram;
            public double Score1;
            public double Score2;

            public ScoredNGram(int[] rgi, IVocab v, double dScore1, double dScore2)
            {
                NGram = VocabUtils.Untokenize(rgi, v);
                Score1 = dScore1;
                Score2 = dScore2;
            }

            public double Delta
            {
                get { return Score2 - Score1; }
            }

            /// <summary>
            /// Tab-separated delta, score 1, score 2 and text, as CompareModels logs them.
            /// </summary>
            public override string ToString()
            {
                return String.Format("{0}\t{1}\t{2}\t{3}", Delta, Score1, Score2, NGram);
            }
        }
        #endregion
    }
}
