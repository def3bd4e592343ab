/*
 * Wraps a native n-gram language model, reached through P/Invoke into an unmanaged library, behind
 * the ILanguageModel interface. A constructor creates and opens the native model, reads a separate
 * vocabulary file, and builds a table that maps ids of the caller's vocabulary to ids of that LM
 * vocabulary. Scoring turns tokens into caller ids, remaps them through that table and asks the
 * native side for a probability. The natural log of that probability is returned, with an optional
 * OOV penalty added. The native handle stays in m_pLM until Dispose passes it to DeleteLM, so
 * instances belong in a using block.
 */
using System;
using System.Collections.Generic;
using Common.Text;
using System.Runtime.InteropServices;
using System.Security;
using Common.Utils;
using Common.Collections;

namespace Common.LanguageModeling {

    public class BinaryLM
        : ILanguageModel, IDisposable {

        #region c# external function defintion

        /// <summary>
        /// Each extern below binds by entry-point name to an export of the native library.
        /// SuppressUnmanagedCodeSecurity skips the runtime's security stack walk on each call.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("NgramLMAPI.dll", EntryPoint = "NewLM", CharSet = CharSet.Ansi)]
        static extern IntPtr _NewLM(int o);

        [SuppressUnmanagedCodeSecurity]
        [DllImport("NgramLMAPI.dll", EntryPoint = "OpenLM", CharSet = CharSet.Ansi)]
        static extern void _OpenLM(IntPtr p, string lm_name, string v_name);

        /// <summary>
        /// wids holds len ids from the LM vocabulary, not from the caller's vocabulary.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("NgramLMAPI.dll", EntryPoint = "GetProb", CharSet = CharSet.Ansi)]
        static extern double _GetProb(IntPtr p, int[] wids, int len);

        [SuppressUnmanagedCodeSecurity]
        [DllImport("NgramLMAPI.dll", EntryPoint = "DeleteLM", CharSet = CharSet.Ansi)]
        static extern double _DeleteLM(IntPtr p);

        [SuppressUnmanagedCodeSecurity]
        [DllImport("NgramLMAPI.dll", EntryPoint = "GetOrder", CharSet = CharSet.Ansi)]
        static extern int _GetOrder(IntPtr p);
        #endregion

        #region c# wrapper

        public static  IntPtr NewLM(int o) {
            return _NewLM(o);
        }

        public static void OpenLM(IntPtr p, string lm_name, string v_name) {
            _OpenLM(p, lm_name, v_name);
        }

        // delegates to "_GetProb" for actual LM execution
        public static double GetProb(IntPtr p, int[] wids, int len) {
            return _GetProb(p, wids, len);
        }

        public static double DeleteLM(IntPtr p) {
            return _DeleteLM(p);
        }

        public static int GetOrder(IntPtr p) {
            return _GetOrder(p);
        }
        #endregion

        public LMTokenType LMTokenType { get; set; }

        /// <summary>
        /// Native model handle from NewLM; every scoring call passes it back to the native code,
        /// and Dispose hands it to DeleteLM without clearing it.
        /// </summary>
        private IntPtr m_pLM;

        // the vocab used by the lm
        protected Vocab m_LMVocab;

        // mapping of ids from the other vocab to ids in the LM's vocab
        protected List<int> m_Voc2LMVoc;

        /// <summary>
        /// Kept in log space. The default 0 is a factor of 1, so OOV tokens cost nothing until
        /// OOVPenalty is set.
        /// </summary>
        protected double m_dLogOOVPenalty = 0;

        protected IVocab m_Vocab;

        // use this function to clean up the memory
        // hence use "using-block" when invoking this lm
        public void Dispose() {
            DeleteLM(m_pLM);
        }

        public string BeginBoundaryMarker {
            get { return "<s>"; }
        }
        public string EndBoundaryMarker {
            get { return "</s>"; }
        }

        public int BeginBoundaryMarkerID {
            get { return m_Vocab[BeginBoundaryMarker]; }
        }
        public int EndBoundaryMarkerID {
            get { return m_Vocab[EndBoundaryMarker]; }
        }

        /// <summary>
        /// Queried from the native model on every access rather than cached; GetNGramLogprob reads
        /// it several times per call.
        /// </summary>
        public int NGramOrder { get { return GetOrder(m_pLM); } }

        public double OOVPenalty {
            get { return Math.Exp(m_dLogOOVPenalty); }
            // Stored as a natural log so NGramLogprob can add it directly; setting 0 stores
            // negative infinity and a negative value stores NaN.
            set { m_dLogOOVPenalty = Math.Log(value); }

        }

        public bool IsTokenOOV(string s) {
            return (!m_Vocab.IsInVocab(s));
        }

        public int LongestKnownContextSuffix(int[] rgi) {
            return LongestKnownContextSuffix(rgi, 0, rgi.Length);
        }

        public int LongestKnownContextSuffix(int[] rgi, int iStart, int iLen) {
            // Reports the whole requested length as known without consulting the model, and does
            // not use iStart.
            return iLen;
        }

        public double NGramProbability(ICollection<string> isToks) {
            return Math.Exp(NGramLogprob(isToks));
        }

        public double NGramProbability(int[] iiToks) {
            return Math.Exp(NGramLogprob(iiToks));
        }

        public double NGramProbability(int[] iiToks, int iOffset, int iLength) {
            return Math.Exp(NGramLogprob(iiToks, iOffset, iLength));
        }

        // return the lobprob of an ngram
        // convert the tokens' ids if necessary
        public double NGramLogprob(int[] ngram) {
            return NGramLogprob(ngram, 0, ngram.Length);
        }

        /// <summary>
        /// Ids outside the mapping table become LM id 0, but only the last, predicted token is
        /// charged the OOV penalty; context tokens are mapped without penalty.
        /// </summary>
        public double NGramLogprob(int[] ngram, int iOffset, int iLength) {
            // remap
            int j = 0;
            int[] xs = new int[iLength];
            int i = iOffset;
            // The loop stops one short, leaving i and j on the last token, which is handled
            // separately below.
            for (; i < iOffset + iLength - 1; i++) {
                if (ngram[i] < 0 || ngram[i] >= m_Voc2LMVoc.Count) {
                    xs[j] = 0;
                }
                else {
                    xs[j] = m_Voc2LMVoc[ngram[i]];
                }
                j++;
            }
            // we add the OOV penalty if the last item in the ngram
            // is OOV
            double oov = 0;
            // The predicted token counts as OOV either when its id lies outside the table or when
            // the table maps it to LM id 0. Example: with OOVPenalty set to 0.01, an OOV last word
            // adds ln 0.01 ≈ -4.6 to the log of the native result.
            if (ngram[i] < 0 || ngram[i] >= m_Voc2LMVoc.Count) {
                // oov token
                xs[j] = 0;
                oov += m_dLogOOVPenalty;
            }
            else {
                xs[j] = m_Voc2LMVoc[ngram[i]];
                if (xs[j] == 0) {
                    oov += m_dLogOOVPenalty;
                }
            }
            // j + 1 equals iLength here. The native result is treated as a plain probability and
            // converted with the natural log.
            double result = Math.Log(GetProb(m_pLM, xs, j + 1));
            return oov + result;
        }

        // return the lobprob of an ngram
        // convert the ngram's tokens' ids if necessary
        public double NGramLogprob(ICollection<string> ngram) {
            int[] xs = new int[ngram.Count];
            int i = 0;
            foreach (string s in ngram) {
                // When m_Vocab is null the LM vocabulary is used for lookup, but the ids still go
                // through the mapping table in NGramLogprob(int[]).
                xs[i++] = (m_Vocab ?? m_LMVocab).Lookup(s);
            }
            return NGramLogprob(xs);
        }

        public IVocab Vocab {
            get { return m_Vocab; }
        }

        public bool canBulk {
            get { return false; }
        }

        public void bulkLoad(ICollection<int[]> ngramList, out double[] probs) {
            throw new Exception("not implemented");
        }

        public void bulkLoad(ICollection<string[]> ngramList, out double[] probs) {
            throw new Exception("not implemented");
        }

        public void FlushCache() {
        }

        private string m_ContextId = "BinaryLm_CId";
        public string ContextId {
            get { return m_ContextId; }
            set { m_ContextId = value; }
        }

        // initialize BinaryLM with the given vocab,
        // mapping its ids to the ids of the LM's vocab
        public BinaryLM(string sLMFileName, int nOrder,
                        string sVocab, IVocab v) {
            // The native model is opened with an empty vocabulary name; words are resolved on the
            // managed side through m_LMVocab read from sVocab.
            m_pLM = LoadLM(sLMFileName, nOrder);
            m_LMVocab = new Vocab();
            m_LMVocab.Read(sVocab);
            m_Vocab = v;
            m_Voc2LMVoc = new List<int>();
            // Entry i of the table holds the LM id of v's word i as returned by Lookup. The table
            // has exactly v.VocabSize entries, so a caller id at or beyond that size is treated as
            // OOV.
            for (int i = 0; i < v.VocabSize; ++i) {
                int j = m_LMVocab.Lookup(v[i]);
                m_Voc2LMVoc.Add(j);
            }
        }

        public void FlushVocabMap() {
            throw new NotSupportedException();
        }

        public static IntPtr LoadLM(string sLMFilename, int nOrder) {
            IntPtr pLM = NewLM(nOrder);
            OpenLM(pLM, sLMFilename, "");
            return pLM;
        }

        public string DebugString {get;set;}

        public BinaryLM(string sLMFileName,int nOrder,
                        string sVocab) {
            m_pLM = LoadLM(sLMFileName, nOrder);
            m_LMVocab = new Vocab();
            m_LMVocab.Read(sVocab);
            // With no separate caller vocabulary, the LM vocabulary serves both roles and the
            // table is the identity, entry i holding i.
            m_Vocab = m_LMVocab;
            m_Voc2LMVoc = new List<int>();
            for (int i = 0; i < m_LMVocab.Count; ++i) {
                m_Voc2LMVoc.Add(i);
            }
        }

        /// <summary>
        /// Scores a token sequence as a sum of per-word log probabilities over a sliding window of
        /// NGramOrder ids. Example with order 3 and tokens a b c d: a and b fill the context, then
        /// (a,b,c) and (b,c,d) are scored. A sequence of NGramOrder - 1 tokens or fewer scores no
        /// window and returns 0.
        /// </summary>
        public double GetNGramLogprob(ICollection<string> ngram) {
            int[] xs = new int[ngram.Count];
            int i = 0;
            foreach (string s in ngram) {
                xs[i++] = (m_Vocab ?? m_LMVocab).Lookup(s);
            }
            int[] context = new int[this.NGramOrder];
            double logprob_sum = 0f;
            int context_length = Math.Min(xs.Length, this.NGramOrder - 1);
            for (i = 0; i < context_length; i++)
                context[i] = xs[i];
            for (i = context_length; i < xs.Length; i++) {
                context[this.NGramOrder - 1] = xs[i];
                double logp = this.NGramLogprob(context);
                logprob_sum += logp;
                // After the shift, the last slot is overwritten by the next token before that
                // window is scored.
                context.ShiftLeft();
            }
            return logprob_sum;
        }
    }
}
