using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Common.Utils;
using Common.IO;
using Common.Collections;
using Common;
using System.Globalization;

namespace Common.MT.BLEU
{
    /// <summary>
    /// This Structure stores features pertaining to a BLEU score for a pair of a test
    /// sentence and reference.
    /// </summary>
    [Serializable]
    public class BleuFeatures
    {
        public enum ReferenceLength { None, Closest, Average, Shortest, MinWordErrors };

        /// <summary>
        /// Shared by every instance. With 0, any order without matches makes BLEU 0; a positive
        /// floor replaces such precisions so the log stays finite.
        /// </summary>
        public static double NGramPrecisionFloor = 0; // 0 or 0.01

        public ReferenceLength m_rl = ReferenceLength.Shortest;

        public CultureInfo m_cInfo;
        public double[] m_weights;

        public bool m_CS; // true : case-sensitive false: case-insensitive
        public bool m_IgnorePunctuation;

        public int m_Untranslated; // number of lines that are left untranslated by PT.
        public int m_sent; // number of sentences; for internal bookkeeping in CSComputeFileBLEUScore

        /// <summary>
        /// An array containing counts of how many n-grams are in common between the
        /// reference and MT. Should be same size as "Available".
        /// </summary>
        public double[] MatchedNGrams;
        /// <summary>
        /// An array containing counts of how many n-grams are in the MT output. Should
        /// be same size as "Matched".
        /// </summary>
        public double[] NGrams;
        /// <summary>
        /// Length of reference translation.
        /// </summary>
        public double RefLen;
        /// <summary>
        /// Length of MT translation.
        /// </summary>
        public double OutLen;

        /// <summary>
        /// Counts and weights are deep-copied, while the CultureInfo object is shared.
        /// m_IgnorePunctuation, m_Untranslated and m_sent are not copied and keep their defaults.
        /// </summary>
        public BleuFeatures(BleuFeatures bf)
        {
            int iLen = bf.N;
            m_CS = bf.m_CS;
            m_rl = bf.m_rl;
            MatchedNGrams = new double[iLen];
            NGrams = new double[iLen];
            for (int i = 0; i < iLen; i++)
            {
                MatchedNGrams[i] = bf.MatchedNGrams[i];
                NGrams[i] = bf.NGrams[i];
            }

            RefLen = bf.RefLen;
            OutLen = bf.OutLen;
            m_weights = new double[iLen];
            for (int i = 0; i < iLen; i++)
            {
                m_weights[i] = bf.m_weights[i];
            }
            m_cInfo = bf.m_cInfo;
        }

        public BleuFeatures(int iLen)
        {
            // instantiate a dummy BleuFeatures object
            // in case caller wants to use it to hold data.
            // Defaults to case-insensitive.
            m_CS = false;
            MatchedNGrams = new double[iLen];
            NGrams = new double[iLen];
            for (int i = 0; i < iLen; i++)
            {
                MatchedNGrams[i] = NGrams[i] = 0;
            }
            RefLen = 0;
            OutLen = 0;
            m_weights = new double[iLen];
            // Equal weights summing to 1: iLen 4 gives 0.25 each.
            double def = 1.0 / iLen;
            for (int i = 0; i < iLen; i++)
            {
                m_weights[i] = def;
            }
            m_cInfo = CultureInfo.GetCultureInfo("en-us");
        }

        public BleuFeatures(int iLen, ReferenceLength rl)
            : this(iLen)
        {
            m_rl = rl;
        }

        public BleuFeatures(int iLen, bool cs, ReferenceLength rl, String weights, System.Globalization.CultureInfo cul, bool ignorePunctuation=false)
            : this(iLen)
        {
            m_CS = cs;
            m_IgnorePunctuation = ignorePunctuation;
            m_rl = rl;
            if (!string.IsNullOrEmpty(weights))
            {
                string[] rgsW = weights.Trim().Split(new char[] { ' ' });
                // Weights are space-separated, one per order, and their count must equal iLen. A
                // double space yields an empty entry, so the count differs. Parsing uses the
                // current culture.
                if (rgsW.Length != iLen) throw new Exception("#precision weights different from N-gram order");
                for (int i = 0; i < iLen; i++)
                    m_weights[i] = double.Parse(rgsW[i]);
            }

            if (cul != null) m_cInfo = cul;
        }

        // Clears the counts so the object can be reused.
        public void Clear()
        {
            for (int i = 0; i < NGrams.Length; i++)
            {
                MatchedNGrams[i] = NGrams[i] = 0;
            }
            RefLen = 0;
            OutLen = 0;
        }

        /// <summary>
        /// Constructs a BleuFeatures object.
        /// </summary>
        /// <param name="iLen">Maximum N-gram length.</param>
        /// <param name="sLine">Detokenized sentence (i.e., systems should
        /// include this, though not necessarily tokenized)</param>
        /// <param name="sRef">The single reference sentence</param>
        public BleuFeatures(int iLen, string sLine, string sRef, ReferenceLength rl)
            : this(iLen, rl)
        {
            // These constructors always lowercase and use the default weights.
            ComputeFeats(sLine, new string[] { sRef }, rl, true, false);
        }

        /// <summary>
        /// Constructs a BleuFeatures object.
        /// </summary>
        /// <param name="iLen">Maximum N-gram length.</param>
        /// <param name="sLine">Detokenized sentence (i.e., systems should
        /// include this, though not necessarily tokenized)</param>
        /// <param name="rgsRefs">Set of reference translations</param>
        public BleuFeatures(int iLen, string sLine, string[] rgsRefs, ReferenceLength rl)
            : this(iLen, rl)
        {
            ComputeFeats(sLine, rgsRefs, rl, true, false);
        }

        /// <summary>
        /// Constructs a BleuFeatures object.
        /// </summary>
        /// <param name="iLen">Maximum N-gram length.</param>
        /// <param name="sLine">Detokenized sentence (i.e., systems should
        /// include this, though not necessarily tokenized)</param>
        /// <param name="rgsRefs">Set of reference translations</param>
        public BleuFeatures(int iLen, string sLine, string[] rgsRefs, ReferenceLength rl, bool fLowercase, bool fIgnorePunctuation=false)
            : this(iLen, rl)
        {
            ComputeFeats(sLine, rgsRefs, rl, fLowercase, fIgnorePunctuation);
        }

        public void ComputeBLEU(string sLine, string[] rgsRefs)
        {
            // m_CS true means no lowercasing.
            ComputeFeats(sLine, rgsRefs, m_rl, !m_CS, m_IgnorePunctuation);
        }

        public void ComputeFeats(string sLine, string[] rgsRefs, ReferenceLength rl, bool fLowercase, bool fIgnorePunctuation=false)
        {
            // The whole line is lowercased before splitting, using m_cInfo, so casing follows that
            // culture (en-us by default). Only spaces split tokens: tabs stay inside tokens, and
            // runs of spaces yield no empty tokens.
            List<string> lsCdtWords = MaybeRemovePunctuation(new List<string>(MaybeLowercase(sLine, fLowercase).Trim().Split(new Char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)), fIgnorePunctuation);

            List<List<string>> llsRefWords = new List<List<string>>();

            foreach (string sRef in rgsRefs)
                llsRefWords.Add(MaybeRemovePunctuation(new List<string>(MaybeLowercase(sRef, fLowercase).Trim().Split(new Char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)), fIgnorePunctuation));

            ComputeFeats(lsCdtWords, llsRefWords, rl);
        }

        static private List<string> RemovePunctuation(List<string> lsCdtWords)
        {
            // Only single-character punctuation tokens are dropped; tokens such as "..." or "(a"
            // stay.
            return lsCdtWords.Where(s => (s.Length != 1 || !char.IsPunctuation(s, 0))).ToList<string>();
        }

        private string MaybeLowercase(string s, bool fLowercase)
        {
            if (!fLowercase)
                return s;
            return s.ToLower(m_cInfo);
        }

        private List<string> MaybeRemovePunctuation(List<string> strList, bool fRemovePunctuation)
        {
            if (!fRemovePunctuation)
                return strList;
            return RemovePunctuation(strList);
        }

        public void MinWordErrorComputeFeats<T>(List<T> hypo, List<List<T>> references)
        {
            List<T> bestref = null;
            // Starting at MaxValue lets the first reference always win. The strict comparison
            // keeps the first of equally short references, and an empty list leaves bestref null.
            this.RefLen = Double.MaxValue;
            foreach (List<T> refrnc in references)
            {
                if (refrnc.Count < this.RefLen)
                {
                    this.RefLen = refrnc.Count;
                    bestref = refrnc;
                }
            }
            // OutLen is set equal to the reference length and every order gets the same counts, so
            // only index 0 matters in BleuScore.
            this.OutLen = this.RefLen;
            // wordmatch receives the edit distance, which is what gets stored in MatchedNGrams.
            int wordmatch = this.ComputeWordErrors<T>(hypo, bestref);
            for (int j = 1; j <= this.N; j++)
            {
                this.NGrams[j - 1] = this.RefLen;
                this.MatchedNGrams[j - 1] = wordmatch;
            }
        }

        // uses Dynamic Programming to find min-word errors (i.e. levenshtein distance)
        private int ComputeWordErrors<T>(List<T> Hypo, List<T> Reference)
        {
            // Keeps two rows of the DP table: v0 is row i-1 and v1 is row i. After each swap v0
            // holds the row just filled, so v0[R] is the distance; it is R when H is 0.
            int H = Hypo.Count;
            int R = Reference.Count;

            int[] v0 = new int[R + 1];
            int[] v1 = new int[R + 1];
            int[] temp = null;
            // initialize v0
            for (int j = 0; j <= R; j++) v0[j] = j;            

            for (int i = 1; i <= H; i++)
            {
                v1[0] = i; // the empty reference
                for (int j = 1; j <= R; j++)
                {
                    // The diagonal costs nothing on a match and 1 on a substitution. The next two
                    // lines take deletion or insertion when cheaper, so "a b c" against "a c"
                    // gives 1.
                    int cost = v0[j - 1];
                    if (!Hypo[i - 1].Equals(Reference[j - 1]))
                        cost++;
                    if (v0[j] + 1 < cost) cost = v0[j] + 1;
                    if (v1[j - 1] + 1 < cost) cost = v1[j - 1] + 1;
                    v1[j] = cost;
                }
                temp = v0;
                v0 = v1;
                v1 = temp;
            }

            // the DP table is v0
            return v0[R];
        }

        /// <summary>
        /// Fills the counts from tokenised words of any type T, compared with Equals. MinWordErrors
        /// replaces the n-gram counts with an edit distance; every other mode fills clipped n-gram
        /// counts and picks RefLen by rl. ReferenceLength.None reaches the default branch and
        /// throws here, while in BleuScore() it only switches off the brevity penalty.
        /// </summary>
        public void ComputeFeats<T>(List<T> lsCdtWords, List<List<T>> llsRefWords, ReferenceLength rl)
        {
            if (rl == ReferenceLength.MinWordErrors)
            {
                this.MinWordErrorComputeFeats<T>(lsCdtWords, llsRefWords);
                return;
            }

            for (int i = 1; i <= N; i++)
            {
                // Number of i-grams in the candidate. 5 words give 5 unigrams and 3 trigrams; 2
                // words give no trigrams, hence the floor at 0.
                NGrams[i - 1] = Math.Max(lsCdtWords.Count - i + 1, 0);
                MatchedNGrams[i - 1] = CountMatchedNGrams<T>(lsCdtWords, llsRefWords, i);
            }

            OutLen = lsCdtWords.Count;
            switch (rl)
            {
                case (ReferenceLength.Average):
                    RefLen = 0;
                    foreach (List<T> lsRef in llsRefWords)
                        RefLen += lsRef.Count;
                    // An empty reference list gives 0.0 / 0, so RefLen becomes NaN.
                    RefLen /= llsRefWords.Count;
                    break;
                case (ReferenceLength.Closest):
                    // Reading element 0 means Closest and Shortest need at least one reference.
                    RefLen = llsRefWords[0].Count;
                    foreach (List<T> lsRef in llsRefWords)
                    {
                        int iDiff1 = (int)Math.Abs(OutLen - lsRef.Count);
                        int iDiff2 = (int)Math.Abs(OutLen - RefLen);
                        // Ties in distance go to the shorter reference. An output of 10 words with
                        // references of 9 and 11 gives RefLen 9.
                        if (iDiff1 < iDiff2 || (iDiff1 == iDiff2 && lsRef.Count < RefLen))
                        {
                            RefLen = lsRef.Count;
                        }
                    }
                    break;
                case (ReferenceLength.Shortest):
                    RefLen = llsRefWords[0].Count;
                    foreach (List<T> lsRef in llsRefWords)
                    {
                        if (lsRef.Count < RefLen)
                        {
                            RefLen = lsRef.Count;
                        }
                    }
                    break;
                default:
                    throw new Exception("Unknown reference length computation " + rl);
            }
        }

        /// <summary>
        /// Clipped matches: each candidate n-gram counts at most as often as the reference count
        /// kept in refCnt. A candidate with "the" 3 times and a kept count of 2 gives 2 matches.
        /// </summary>
        private static int CountMatchedNGrams<T>(List<T> lsCdtWords, List<List<T>> llsRefWords, int i)
        {
            NGramCounter<T> cdt = new NGramCounter<T>(lsCdtWords, i);
            NGramCounter<T> refCnt = new NGramCounter<T>();
            foreach (List<T> lsRefWords in llsRefWords)
                refCnt.CombineMax(new NGramCounter<T>(lsRefWords, i));
            int iMatch = 0, iCnt = 0;

            foreach (KeyValuePair<string, int> kvp in cdt)
            {
                iCnt = 0;
                if (refCnt.TryGetValue(kvp.Key, out iCnt))
                    iMatch += Math.Min(iCnt, kvp.Value);
            }
            return iMatch;
        }

        /// <summary>
        /// Returns a smoothed copy of the input BleuFeatures: the unigram counts and the
        /// lengths are copied unchanged, while the smoothing value is added to the matched
        /// and available counts of every higher n-gram order.
        /// </summary>
        /// <param name="bf"></param>
        /// <param name="smoothing"></param>
        /// <returns></returns>
        public static BleuFeatures Smooth(BleuFeatures bf, double smoothing)
        {
            // The copy gets the settings of the iLen constructor (weights 1/N, m_rl Shortest,
            // case-insensitive), not those of bf.
            BleuFeatures smoothedBF = new BleuFeatures(bf.N);
            smoothedBF.RefLen = bf.RefLen;
            smoothedBF.OutLen = bf.OutLen;

            // unigram counts are kept as they are
            smoothedBF.MatchedNGrams[0] = bf.MatchedNGrams[0];
            smoothedBF.NGrams[0] = bf.NGrams[0];

            // Starts at 1 so unigrams stay unsmoothed. With smoothing 1, a bigram count of 0/4
            // becomes 1/5.
            for (int i = 1; i < bf.N; i++)
            {
                smoothedBF.MatchedNGrams[i] = bf.MatchedNGrams[i] + smoothing;
                smoothedBF.NGrams[i] = bf.NGrams[i] + smoothing;
                smoothedBF.NGrams[i] = bf.NGrams[i] + smoothing;
            }
            return smoothedBF;
        }

        public void Add(BleuFeatures b)
        {
            // All lengths must agree; otherwise this throws before any count changes, so a failed
            // call leaves the object untouched.
            if (MatchedNGrams.Length != b.MatchedNGrams.Length ||
                NGrams.Length != b.NGrams.Length ||
                MatchedNGrams.Length != NGrams.Length)
                throw new Exception("Mismatched ngram count!");

            for (int i = 0; i < NGrams.Length; i++)
            {
                MatchedNGrams[i] += b.MatchedNGrams[i];
                NGrams[i] += b.NGrams[i];
            }

            // Lengths are summed, so the total's brevity penalty is computed on corpus totals
            // rather than averaged over sentences.
            RefLen += b.RefLen;
            OutLen += b.OutLen;
        }

        public void Add(BleuFeatures b, double weight)
        {
            if (MatchedNGrams.Length != b.MatchedNGrams.Length ||
                NGrams.Length != b.NGrams.Length ||
                MatchedNGrams.Length != NGrams.Length)
                throw new Exception("Mismatched ngram count!");

            for (int i = 0; i < NGrams.Length; i++)
            {
                MatchedNGrams[i] += b.MatchedNGrams[i] * weight;
                NGrams[i] += b.NGrams[i] * weight;
            }

            RefLen += b.RefLen * weight;
            OutLen += b.OutLen * weight;
        }

        public void Subtract(BleuFeatures b)
        {
            if (MatchedNGrams.Length != b.MatchedNGrams.Length ||
                NGrams.Length != b.NGrams.Length ||
                MatchedNGrams.Length != NGrams.Length)
                throw new Exception("Mismatched ngram count!");

            for (int i = 0; i < NGrams.Length; i++)
            {
                // Reverses Add, for instance to take one sentence out of a running total. Counts
                // go negative if b was never added.
                MatchedNGrams[i] -= b.MatchedNGrams[i];
                NGrams[i] -= b.NGrams[i];
            }

            RefLen -= b.RefLen;
            OutLen -= b.OutLen;
        }

        public double BleuScore()
        {
            return BleuScore(NGrams.Length, !(m_rl == ReferenceLength.None));
        }

        public double LogBrevityPenalty { get { 
            // Returning 0 for empty output avoids a division by zero.
            if (OutLen == 0) return 0;
            // Log of the brevity penalty. Ref 12 and out 10 give 1 - 1.2 = -0.2, and exp(-0.2) is
            // about 0.819. Output at least as long as the reference gives 0, meaning no penalty.
            return Math.Min(1 - RefLen / OutLen, 0); 
        } }

        public double Precision(int i) { 
            // Reports 0 for an order with no available n-grams, whereas BleuScore skips such an
            // order.
            if (NGrams[i] == 0) return 0;
            return Math.Max(MatchedNGrams[i] / NGrams[i], NGramPrecisionFloor); 
        }

        public int N { get { return MatchedNGrams.Length; } }

        /// <summary>
        /// Calculates BLEU score given BleuFeatures
        /// </summary>
        /// <returns>BLEU score</returns>
        public double BleuScore(int n)
        {
            return BleuScore(n, true);
        }

        public double BleuScore(int N, bool useBrev)
        {
            if (N == 0) return 0;
            if (m_rl == ReferenceLength.MinWordErrors)
            {
                // In MinWordErrors mode MatchedNGrams[0] holds the edit distance and NGrams[0] the
                // reference length, so 2 errors against 8 words give 0.75. The score drops below 0
                // when the errors outnumber the reference words.
                double reterr = (double)MatchedNGrams[0] / this.NGrams[0];
                return 1.0 - reterr;
            }
            double fBLEUscore = 0;
            for (int i = 0; i < N; i++)
            {
                if (NGrams[i] > 0)
                {
                    // A zero match count at any order makes the geometric mean 0, and Math.Log(0)
                    // would be negative infinity, so return early unless a floor keeps the log
                    // finite. Orders with no available n-grams are skipped, so they act as
                    // precision 1.
                    if (MatchedNGrams[i] == 0 && NGramPrecisionFloor == 0)
                        return 0;
                    // Weights are used as stored and are not renormalised when N is below the
                    // array length. With default weights of 1/4, BleuScore(2) is exp((log p1 + log
                    // p2) / 4).
                    fBLEUscore += m_weights[i] * Math.Log(Math.Max(MatchedNGrams[i] / NGrams[i], NGramPrecisionFloor));
                }
            }

            if (useBrev)
                fBLEUscore += LogBrevityPenalty;  // call up to brevity penalty function obtain brev. penal. (log)

            return Math.Exp(fBLEUscore);
        }

        /// <summary>
        /// Adds a set of BLEU statistics for a sentence hypothesis to a pseudo-corpus
        /// that has been previously scaled according to a decay parameter.
        ///
        /// The intent is to provide a mechanism that enables popular intra-training
        /// strategies for SMT systems to be employed when using "sentence level" BLEU
        /// Alternatives to corpus BLEU. 
        /// The use case is where different "sentential" MT metrics are used when training
        /// MT system, optimizing the weights of dual parser derivations, etc.
        /// 	
        /// Background:
        /// Corpus BLEU has been given the title that it is a "corpus" based
        /// metric, therefore using BLEU during any intra-training step
        /// (e.g. to rerank an n-best list or parse forest or compare hypotheses for GTSA style decoding)
        /// is illicit and does not imply a direct consequence for translation performance.
        /// Hence, so-called "sentence" level BLEU metrics were invented which allowed BLEU
        /// to be calculated for individual sentences providing search guidance for decoders
        /// and training methods.
        /// </summary>
        /// <param name="sentHypo">BLEU statistics (in a BleuFeatures object) for the current hypothesis
        ///                        to be committed to the collected statistics of the <em>pseudo</em> corpus.</param>
        /// <param name="decay"> is the decay rate to be applied to earlier committed hypotheses *before* adding the current sentence hypothesis</param>
        public void UpdatePseudoCorpus(BleuFeatures sentHypo, double decay)
        {
            // decay earlier sentences
            for (int i = 0; i < N; i++)
            {
                // Old counts decay before the new sentence is added: with decay 0.9, a stored
                // count of 10 plus a new count of 3 gives 12.
                NGrams[i] = (NGrams[i] * decay) + sentHypo.NGrams[i];
                MatchedNGrams[i] = (MatchedNGrams[i] * decay) + sentHypo.MatchedNGrams[i];
            }
            RefLen = (RefLen * decay) + sentHypo.RefLen;
            OutLen = (OutLen * decay) + sentHypo.OutLen;
        }

        /// <summary>
        /// Calculate the BLEU score of a <em>simulated</em> corpus with its self and the input BLEU statistics added in.
        /// 
        /// The true reference length is calculated by adding the current BLEU statistics' references length
        /// to the size of the pseudo corpus.
        /// 
        /// Background:
        /// Corpus BLEU has been given the title that it is a "corpus" based
        /// metric, therefore using BLEU during any intra-training step
        /// (e.g. to rerank an n-best list or parse forest or compare hypotheses for GTSA style decoding)
        /// is illicit and does not imply a direct consequence for translation performance.
        /// Hence, so-called "sentence" level BLEU metrics were invented which allowed BLEU
        /// to be calculated for individual sentences providing search guidance for decoders
        /// and training methods.
        /// </summary>
        /// <param name="sentHypo">BLEU statistics (in a BleuFeatures object) for the current hypothesis
        ///                        to be committed to the collected statistics of the <em>pseudo</em> corpus.</param>
        /// <returns></returns>
        public double PseudoCorpusSententialBleuScore(BleuFeatures sentHypo, bool bScaleByRefLen)
        {
            // Scores this pseudo corpus plus sentHypo without changing either object.
            if (N == 0) return 0;
            if (m_rl == ReferenceLength.MinWordErrors)
            {
                double reterr = (double)(MatchedNGrams[0] + sentHypo.MatchedNGrams[0]) /
                                (this.NGrams[0] + sentHypo.NGrams[0]);
                return 1.0 - reterr;
            }
            double fBLEUscore = 0, psN, psM;
            for (int i = 0; i < N; i++)
            {
                psN = NGrams[i] + sentHypo.NGrams[i];
                psM = MatchedNGrams[i] + sentHypo.MatchedNGrams[i];
                if (psN > 0)
                {
                    if (psM == 0 && NGramPrecisionFloor == 0)
                        return 0;
                    fBLEUscore += m_weights[i] * Math.Log(Math.Max(psM / (psN), NGramPrecisionFloor));
                }
            }

            // Same penalty as LogBrevityPenalty, computed on the combined lengths.
            double pslbp = Math.Min(1 - (RefLen + sentHypo.RefLen)/(OutLen + sentHypo.OutLen),0);
            fBLEUscore += pslbp;
            // Scales the score by the combined reference length.
            if (bScaleByRefLen)
                return Math.Exp(fBLEUscore) * (RefLen + sentHypo.RefLen);

            return Math.Exp(fBLEUscore);
        }

        /// <summary>
        /// Smoothed BLEU: the sum of the BLEU scores of orders 1 to N without brevity penalty,
        /// where the score of order i is weighted by 2^-(N-i+1).
        /// </summary>
        /// <returns></returns>
        public double SmoothedBleuScore()
        {
            int N = MatchedNGrams.Length;
            double score = 0.0;
            for (int i = 1; i <= N; i++)
            {
                // Order i gets weight 2^-(N-i+1). With N of 4, BLEU-4 counts 1/2, BLEU-3 1/4,
                // BLEU-2 1/8 and BLEU-1 1/16, so the weights sum to 15/16.
                score += BleuScore(i, false) / Math.Pow(2, N - i + 1);
            }
            return score;
        }

        /// <summary>
        /// Returns the arithmetic mean of the n-gram precisions, taken over the orders
        /// before the first order whose available n-gram count is 0.
        /// </summary>
        /// <returns></returns>
        public double ArithBleu()
        {
            double s = 0.0;
            int i_s = 0;
            for (int i = 0; i < NGrams.Length; i++)
            {
                // Stops at the first order with no available n-grams; NGrams [5,4,0,2] averages
                // only the first two precisions.
                if (NGrams[i] == 0)
                    break;
                i_s = i + 1;
                s += MatchedNGrams[i] / NGrams[i];
            }
            if (i_s == 0)
                return 0;
            s /= i_s;
            return s;
        }

        /// <summary>
        /// Returns the number of leading n-gram orders whose matched count is non-zero.
        /// e.g.
        /// ex.1 2 1 0 0
        /// YIELDS: k = 2 [index 0,1]
        /// 
        /// ex.2 2 1 0 1
        /// YIELDS: k = 2 [index 0, 1]
        /// 
        /// ex.3 0 1 0 1
        /// YIELDS: k = 0;
        /// 
        /// </summary>
        ///
        /// <returns></returns>
        public int HighestNonzeroPrefix()
        {
            for (int i = 0; i < MatchedNGrams.Length; i++)
            {
                if (MatchedNGrams[i] == 0)
                    return i;
            }
            return MatchedNGrams.Length;
        }

        /// <summary>
        /// Returns every set calculated by this bleu object as a string
        /// </summary>
        /// <returns>Abbreviated string display of a BleuFeatures object</returns>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("{0}/{1} sentences of BLEU computed\r\n", (m_sent - m_Untranslated), m_sent);
            // No counted sentences give 0. m_rl None switches off the brevity penalty and reports
            // bp as 1.
            double bleu = (m_sent <= 0 ? 0 : BleuScore(NGrams.Length, !(m_rl == ReferenceLength.None)));
            sb.AppendFormat("BLEU score = {0:0.0000}\r\n", bleu);
            sb.AppendFormat("BLEU={0,-8:p} bp={1:0.00}", bleu, (m_rl == ReferenceLength.None ? 1.0 : (Math.Exp(LogBrevityPenalty))));

            for (int i = 0; i < NGrams.Length; i++)
            {
                sb.AppendFormat(" p_{0}={1,-8:p}", i + 1, Precision(i));
            }

            return sb.ToString();
        }

        public string AbbrevFeatures()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("Out={0,2} Ref={1,2} Match=[", this.OutLen, this.RefLen);
            for (int i = 0; i < NGrams.Length; i++)
            {
                if (i > 0)
                    sb.Append(" /");
                // Only the match count is printed; the order number is passed but not used by the
                // format.
                sb.AppendFormat(" {1}", i + 1, this.MatchedNGrams[i]);
            }
            sb.AppendFormat(" ] BLEU={0,6:0.00} bp={1:0.000}", (this.BleuScore() * 100), Math.Exp(this.LogBrevityPenalty));
            return sb.ToString();
        }

        public string DetailedOutput()
        {
            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < NGrams.Length; i++)
            {
                sb.AppendFormat("Matched[{0}] = {1}\n", i + 1, MatchedNGrams[i]);
                sb.AppendFormat("Avail[{0}] = {1}\n", i + 1, NGrams[i]);
            }
            sb.AppendFormat("RefLen = {0}\n", RefLen);
            sb.AppendFormat("OutLen = {0}\n", OutLen);

            return sb.ToString().Trim();
        }

        /// <summary>
        /// Multiplies BLEU by a scalar value.
        /// </summary>
        /// <param name="dValue">Value to multiply BLEU counts by.</param>
        /// <returns>BLEU counts multiplied by scalar value</returns>
        public BleuFeatures Scale(double dValue)
        {
            // The result uses default weights, culture and m_rl rather than this object's.
            BleuFeatures bleu = new BleuFeatures(NGrams.Length);

            for (int i = 0; i < NGrams.Length; i++)
            {
                bleu.MatchedNGrams[i] = MatchedNGrams[i] * dValue;
                bleu.NGrams[i] = NGrams[i] * dValue;
            }

            bleu.RefLen = RefLen * dValue;
            bleu.OutLen = OutLen * dValue;

            return bleu;
        }
    }
}
