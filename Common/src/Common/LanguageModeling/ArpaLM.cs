/*
 * Loads, queries and writes back-off n-gram models in the ARPA text format. ReadArpaTxt streams
 * the entries of a file as OneNGram records without building a model. The file constructor parses
 * the header, the count lines and each order's section, in that order, into a HashTrie whose node
 * numbers index parallel lists of log-probabilities and backoffs. These hold floats scaled to
 * natural log, or byte codebook indices when a VQ codebook is supplied. Queries map outside vocab
 * ids to inside ids, look for the longest matching n-gram and add backoff weights on each miss.
 * WriteModel walks the trie to emit the format again in log10.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;

using Common;
using Common.Collections;
using Common.Numeric;
using Common.Text;
using Common.Utils;

namespace Common.LanguageModeling
{
	/// <summary>
	/// Back-off n-gram language model in the ARPA format.
	/// </summary>
	public class ArpaLM : ILanguageModel, IDisposable
	{
        /// <summary>
        /// When false, DebugWriteLine discards its message; nothing else in this class reads the
        /// flag.
        /// </summary>
        public bool DebuggingOutput;
        public LMTokenType LMTokenType { get; set; }
        /// <summary>
        /// Backing field for ContextId; it starts with a fixed default string and is not read
        /// anywhere else in this class.
        /// </summary>
        private string m_ContextId = "ArpaLM_CId";
        public string ContextId { get { return m_ContextId; } set { m_ContextId = value; } }
        /// <summary>
        /// One parsed ARPA entry as yielded by ReadArpaTxt: either the header (one count per order
        /// in ngramItems) or a single n-gram with its log10 numbers kept as the original strings.
        /// </summary>
        public class OneNGram
        {
          public int[] ngramItems;    // for header
          public string[] wordseq;    // for the full n-gram
          public string log10p;       // for the p
          public string log10b;       // for the backoff
          public bool fHeader;        // is this a header?
          public bool fBackoff = true; // to say if log10b is present in arpa file
          public bool fProb = true; // to say if log10p is present in arpa file
          public OneNGram(bool isHeader)
          {
            this.fHeader = isHeader;
          }
          /// <summary>
          /// A header prints one "ngram k=count" line per order, joined with newlines. An n-gram
          /// prints its logprob, its space-joined words and, only when fBackoff is set, the backoff
          /// text.
          /// </summary>
          public override string ToString() {
            string retVal = "";
            if (this.fHeader)
            {
              string[] itemStrings = new string[this.ngramItems.Length];
              for (int k = 0; k < this.ngramItems.Length; ++k)
              {
                itemStrings[k] = String.Format("ngram {0}={1}", k, this.ngramItems[k]);
              }
              retVal = String.Join(Environment.NewLine, itemStrings);
            }
            else
            {
              retVal = String.Format("{0} {1} {2}", this.log10p, String.Join(" ", this.wordseq), this.fBackoff ? this.log10b : "");
            }
            return retVal;
          }
        } // end of OneNGram
        /// <summary>
        /// Uses the standard ARPA sentence markers "&lt;s&gt;" and "&lt;/s&gt;".
        /// </summary>
        public static IEnumerable<OneNGram> ReadArpaTxt(string sFilename) { return ArpaLM.ReadArpaTxt(sFilename, "<s>", "</s>"); }
        /// <summary>
        /// Because this is an iterator, no file is opened until enumeration starts. Counts come
        /// from an optional ".header" file if it parses, otherwise from the ARPA count lines. Then
        /// each order's entries are yielded in file order, and the stream must end with "\end\" or
        /// the enumeration throws.
        /// </summary>
        public static IEnumerable<OneNGram> ReadArpaTxt(string sFilename, string beginSym, string endSym)
        {
          // This enumerator function will get all of the n-grams, one by one.
          // An optional ".header" file next to the ARPA file gives the n-gram counts up front.
          bool fHasOnlyOneBOSMarker = (beginSym == endSym);
          // For "model.arpa" this looks for "model.header" in the same folder.
          string headerpath = Path.ChangeExtension(sFilename, ".header");
          OneNGram header = null;
          OneNGram one = null;
          // The first line must hold the order, one more token that is skipped, and then one count
          // per order. For order 3 that is five tokens. Any parse failure lands in the empty
          // catch, and header stays null because it is only set after every count parses.
          try
          {
            if (File.Exists(headerpath))
            {
              string[] headerLines = File.ReadAllLines(headerpath);
              string[] tt = Common.Text.WhitespaceTokenize.TokenizeToArray(headerLines[0]);
              int order = Int32.Parse(tt[0]);
              if (tt.Length != order + 2)
              {
                throw new Exception();
              }
              one = new OneNGram(true);
              one.ngramItems = new int[order];
              for (int i = 0; i < order; ++i)
              {
                one.ngramItems[i] = Int32.Parse(tt[i + 2]);
              }
              header = one;
              // use the short header
              Common.Utils.Logger.WriteLine("{0} used", headerpath);
            }
          }
          catch (Exception)
          {
          }
          // A valid .header file lets callers see the counts before the large file is even opened.
          if (header != null)
          {
            yield return header;
          }
          // Reading goes through a helper that opens either plain or gzip input. UTF-16 is passed
          // as the encoding, matching what WriteModel produces.
          using (var sr = Common.IO.GZHelper.OpenReaderMaybeGZ(sFilename, Encoding.Unicode))
          {
            // check for header first
            ArpaLM arpaLM = new ArpaLM();
            // A throwaway ArpaLM is used only for its line-reading helpers and counters; no trie
            // or score lists are filled.
            arpaLM.ChompHeader(sr);
            // Get either the full one or the header
            List<int> counts = arpaLM.GetNGramCounts(sr, false);
            // The count lines are always consumed so the stream sits at the 1-gram section. The
            // returned list is the helper's own m_liCounts, so ToArray copies it before it is
            // stored in the header.
            if (counts != null && counts.Count > 0)
            {
              if (header == null)
              {
                // add to header if one is not there yet
                header = new OneNGram(true);
                // clone
                header.ngramItems = counts.ToArray();
                yield return header;
              }
              else
              {
                // use header as a hint
                arpaLM.LiCounts = new List<int>(header.ngramItems);
              }
            }
            // This throws only if there was no usable .header file and the ARPA file listed no
            // counts.
            if (header == null)
            {
              throw new Exception("missing header");
            }
            // MaxOrder must be set before NGrams runs, because NGrams uses it to choose which
            // section header marks the end of the current order.
            int iMaxOrder = header.ngramItems.Length;
            arpaLM.MaxOrder = iMaxOrder;
            for (int iN = 1; iN <= iMaxOrder; ++iN)
            {
              int iLine = 0;
              // NGrams reuses one XList for every line, so each entry's strings are copied into a
              // fresh OneNGram before yielding.
              foreach (XList<string> xls in arpaLM.NGrams(sr, iN - 1))
              {
                // A valid line has the logprob plus iN words, optionally followed by a backoff.
                // For a bigram that means 3 or 4 tokens.
                if (xls.Count != iN + 1 && xls.Count != iN + 2)
                {
                  Common.Utils.Logger.WriteLine("Line({0}): ilegal line", arpaLM.LinesRead);
                  Common.Utils.Logger.WriteLine("Input line = {0}", arpaLM.CurrentLine);
                  Common.Utils.Logger.WriteLine("{0} {1}-grams read so far", iLine, iN);
                  throw new Exception();
                }
                ++iLine;
                // Token 0 is the logprob, tokens 1..iN are the words and token iN+1, if present,
                // is the backoff; a missing backoff is recorded as "0".
                one = new OneNGram(false); 
                one.wordseq = new string[iN];
                for (int i = 1; i <= iN; ++i)
                {
                  one.wordseq[i - 1] = xls[i];
                }
                one.log10p = xls[0];
                if (xls.Count == iN + 2)
                {
                  one.log10b = xls[iN + 1];
                }
                else
                {
                  one.log10b = "0";
                }
                // to see if there's p we see if there are any word sequence other than the begin marker
                string wordseqWithoutEndString = String.Join(" ", one.wordseq).Replace(beginSym, "").Trim();
                // An entry made only of begin markers is flagged as having no probability. For
                // example, the unigram "<s>" leaves an empty string after the marker is removed.
                bool fHaveProb = (wordseqWithoutEndString.Length > 0);
                // When one symbol serves as both begin and end marker, its unigram is also the
                // sentence end, so it keeps its probability.
                if (fHasOnlyOneBOSMarker && !fHaveProb && iN == 1)
                {
                  fHaveProb = true;
                }
                one.fProb = fHaveProb;
                // decide if ther's any backoff for the last item of each ngram
                bool fHaveBackoff = (iN < iMaxOrder);
                // Highest-order entries never have a backoff. A lower-order entry ending in the
                // end marker has none either, except the unigram of a shared begin/end marker.
                if (fHaveBackoff)
                {
                  fHaveBackoff = (one.wordseq[iN - 1] != endSym);
                  if (!fHaveBackoff && fHasOnlyOneBOSMarker && iN == 1)
                  {
                    fHaveBackoff = true;
                  }
                }
                one.fBackoff = fHaveBackoff;
                yield return one;
              }
            }
            string sExpectEnd = null;
            // Blank lines after the last section are skipped; the first non-blank line must be
            // exactly "\end\".
            arpaLM.NextNonBlankLine(sr, out sExpectEnd);
            if (sExpectEnd == null || sExpectEnd != "\\end\\")
            {
              throw new Exception("Expecting \\end\\");
            }
          }
      }

      /// <summary>
      /// attempt to read line.
      /// </summary>
      /// <param name="sr"></param>
      /// <param name="sLine"></param>
      /// <returns>number of lines read</returns>
      private int NextNonBlankLine(System.IO.StreamReader sr, out string sLine)
      {
          // Reads until a non-blank line or end of stream. The returned count includes every raw
          // line consumed, blank ones too, so callers can keep iLine accurate. At end of stream
          // sLine is null; otherwise it is the trimmed line.
          sLine = null;
          int cLines = 0;
        do
        {
          sLine = sr.ReadLine();
          if (null == sLine)
          {
            break;
          }
          cLines++;
          sLine = sLine.Trim();
        } while (sLine.Length <= 0);
        return cLines;
      }

      /// <summary>
        /// convert log10 to natural logarithm
        /// </summary>
        protected double MultLog10ToLn = Math.Log((double)10.0f);

        /// <summary>
        /// constant LM penalty
        /// </summary>
        protected double LastResortLogprob = Math.Log(1e-99);

        /// <summary>
        /// Trie <-> ngram map
        /// </summary>
        protected HashTrie m_ht = new HashTrie();
        /// <summary>
        /// inner LM vocab: 1 copy
        /// </summary>
        protected IVocab m_vocabInside = new Vocab();
        /// <summary>
        /// outside LM vocab: x copies
        /// </summary>
        protected IVocab m_vocabOutside = new Vocab();
        /// <summary>
        /// outside->inside (read-only)
        /// </summary>
        protected VocabMapper m_vmap = null;
        /// <summary>
        /// LM penalty for unseen tokens (negative)
        /// </summary>
        protected double m_LogOOVPenalty = 0.0f;
        /// <summary>
        /// list of n-gram counts.
        /// </summary>
        protected List<int> m_liCounts = new List<int>();
        /// <summary>
        /// pre-VQ: 1 to 1 inside trie map
        /// </summary>
        protected List<float> m_rgfLogprobs;
        /// <summary>
        /// pre-VQ: 1 to 1 inside trie map
        /// </summary>
        protected List<float> m_rgfBackoffs;
        /// <summary>
        /// VQ index to the codebook: 1 to 1 inside trie map
        /// </summary>
        protected List<byte> m_iLogprobs;
        /// <summary>
        /// VQ index to the codebook: 1 to 1 inside trie map
        /// </summary>
        protected List<byte> m_iBackoffs;
        /// <summary>
        /// number of backoff entries
        /// </summary>
        protected int m_BackoffCount = 0;
        /// <summary>
        /// VQ codebook
        /// </summary>
        protected VQ1 m_vq = null;

        #region Constructor
        /// <summary>
        /// Leaves the model empty; ReadArpaTxt uses this only to reach the stream parsing helpers.
        /// </summary>
        public ArpaLM() { }

        /// <summary>
        /// Loads with a fresh outside vocab and no VQ codebook, so scores are kept as floats.
        /// </summary>
        public ArpaLM(string sFilename) : this(sFilename, new Vocab(), null) { }

        /// <summary>
        /// Read ARPA language model from file.
        /// </summary>
        /// <param name="sFilename">file name of ARPA LM file</param>
        /// <param name="vOutside">External vocab</param>
        /// <remarks>
        /// This function may take external vocab lists. If the ARPA LM contains the
        /// exact same vocab as the external vocab list, then this function is
        /// memory efficient.
        /// </remarks>
        public ArpaLM(string sFilename, IVocab vOutside, string VQCodebook)
        {
          m_vq = null;
          // With a codebook, the numbers in the file are read as byte indices into m_vq.CODEBOOK
          // rather than log10 values. A negative return from ReadCodebook aborts construction.
          if(!string.IsNullOrEmpty(VQCodebook))
          {
            m_vq = new VQ1();
            int res = m_vq.ReadCodebook(VQCodebook);
            if (res < 0)
            {
              throw new Exception("Load LM VQcodebook failed");
            }
            Logger.WriteLine("LM VQ {0}({1}) read.", VQCodebook, res);
          }
            // The caller's vocab supplies outside ids; the mapper translates them to ids of the
            // private inside vocab that the trie is keyed on.
            m_vocabOutside = vOutside;
            m_vocabInside = new Vocab(false);
            m_vmap = new VocabMapper(m_vocabOutside, m_vocabInside);

            // The three steps must run in this order because each one leaves the reader positioned
            // where the next expects to start. GetNGramCounts also sizes the score lists that
            // ReadNGrams fills.
            using (var sr = new System.IO.StreamReader(sFilename))
            {
                ChompHeader(sr);
                GetNGramCounts(sr, true);
                ReadNGrams(sr);
            }
            // Locked only after every n-gram has been read, since AddNgram looks words up in this
            // vocab while building the trie.
            m_vocabInside.Lock();
        }

        /// <summary>
        /// Copy Constructor
        /// </summary>
        /// <param name="alm">input ArpaLM</param>
        /// <remarks>This function is mainly used in the debug mode.</remarks>
        public ArpaLM(ArpaLM alm)
        {
            // The trie and score lists are copied, while the vocabs, the mapper and the codebook
            // are shared with the source model.
            this.m_ht = new HashTrie(alm.m_ht);
            this.m_vocabInside = alm.m_vocabInside;
            this.m_vocabOutside = alm.m_vocabOutside;
            this.m_vmap = alm.m_vmap;
            this.m_liCounts = new List<int>(alm.m_liCounts);
            this.m_vq = alm.m_vq;
            // Only the list family that matches the source's mode is copied, and the other stays
            // null; m_BackoffCount is taken from the copied list's length.
            if(alm.m_vq != null)
            {
              this.m_iLogprobs = new List<byte>(alm.m_iLogprobs);
              this.m_iBackoffs = new List<byte>(alm.m_iBackoffs);
              m_BackoffCount = m_iBackoffs.Count;
            }
            else
            {
              this.m_rgfLogprobs = new List<float>(alm.m_rgfLogprobs);
              this.m_rgfBackoffs = new List<float>(alm.m_rgfBackoffs);
              m_BackoffCount = m_rgfBackoffs.Count;
            }
            this.m_vocabInside.Lock();
        }
        #endregion

        /// <summary>
        /// manually flush the input vocab, makes the ARPA LM ready to be serialized.
        /// </summary>
        public void FlushVocabMap()
        {
            // Does nothing when no mapper exists, as in a model built with the parameterless
            // constructor.
            if (m_vmap != null)
            {
                m_vmap.Flush();
            }
        }

        #region Serialization
        /// <summary>
        /// Write the ARPA LM to file
        /// This must be called while assigning the dynamic vocab to the
        /// static vocab.
        /// </summary>
        /// <param name="sFilename">file name to store the ARPA LM</param>
        public void WriteModel(string sFilename)
        {
            // writing in Unicode (UTF-16)
            using (System.IO.StreamWriter sw = new System.IO.StreamWriter(sFilename, false, Encoding.Unicode))
            {
                // The descriptive text from WriteHeader comes before "\data\", which ChompHeader
                // skips on reading, so the file stays loadable.
                WriteHeader(sw);
                WriteNGramCounts(sw);
                WriteNGrams(sw);
            }
        }

        /// <summary>
        /// Calls to this method are removed at compile time unless ARPA_DEBUG is defined. It
        /// re-parses a written file and compares each entry against the in-memory trie through
        /// CheckNGram.
        /// </summary>
        [System.Diagnostics.Conditional("ARPA_DEBUG")]
        private void ReloadAndRecheckModel(string sFilename)
        {
            Common.Utils.Logger.WriteLine("ARPA_DEBUG");
            using (System.IO.StreamReader sr = new System.IO.StreamReader(sFilename))
            {
                ChompHeader(sr);
                // The counts are skipped rather than re-read, so m_liCounts keeps the values this
                // instance already holds.
                SkipPastNGramCounts(sr);
                CheckNGrams(sr);
            }
        }
        #endregion

        /// <summary>
        /// Nothing is released here; the class holds no open streams between calls.
        /// </summary>
        public void Dispose() { }

        public string BeginBoundaryMarker { get { return "<s>"; } }
        /// <summary>
        /// Ids come from the outside vocab, the same id space the query methods take as input.
        /// </summary>
        public int BeginBoundaryMarkerID { get { return m_vocabOutside[BeginBoundaryMarker]; } }

        public string EndBoundaryMarker { get { return "</s>"; } }
        public int EndBoundaryMarkerID { get { return m_vocabOutside[EndBoundaryMarker]; } }

        /// <summary>
        /// The order equals the number of count lines read, for example 3 after "ngram 1=", "ngram
        /// 2=" and "ngram 3=".
        /// </summary>
        public int NGramOrder { get { return m_liCounts.Count; } }

        /// <summary>
        /// OOV penalty in the language model scale (invariable)
        /// </summary>
        public double OOVPenalty { get { return Math.Exp(m_LogOOVPenalty); } set { m_LogOOVPenalty = Math.Log(value); } }

        /// <summary>
        /// Determine if the token is out-of-vocabulary.
        /// </summary>
        /// <param name="s">input token</param>
        /// <returns>If out-of-vocab, return true. Otherwise, false.</returns>
        public bool IsTokenOOV(string s)
        {
            // Checks the inside vocab, which holds only words that appeared in the loaded model.
            return ! m_vocabInside.IsInVocab(s);
        }

        /// <summary>
        /// Determine how much of the context is known in the ARPA LM.
        /// </summary>
        /// <param name="rgi">context array</param>
        /// <returns>number of known suffix words</returns>
        /// <remarks>returns zero-length when the last word is unknown</remarks>
        public int LongestKnownContextSuffix(int[] rgi)
        {
            // The whole array is treated as the context, for example [a, b, c].
            return LongestKnownContextSuffix(rgi, 0, rgi.Length);
        }
        /// <summary>
        /// Tries suffixes from longest to shortest: for [a, b, c] it tries "a b c", then "b c",
        /// then "c". It returns the length of the first one that reaches a trie node inside the
        /// backoff range, meaning a node that can serve as a context, or 0 when none does.
        /// </summary>
        public int LongestKnownContextSuffix(int[] rgi, int iOffset, int iLen)
        {
            for (int i = 0; i < iLen; i++)
            {
                int iNode = m_ht.Root;
                for (int j = i; j < iLen; j++)
                {
                    // Query ids are outside ids, so each is translated through m_vmap before
                    // walking the trie.
                    iNode = m_ht.Walk(iNode, m_vmap[rgi[j+iOffset]]);
                    if (j == m_ht.Nil)
                    {
                        break;
                    }
                }
                // Only nodes numbered within the backoff list count as known contexts;
                // highest-order nodes lie beyond that range.
                if (iNode != m_ht.Nil && iNode <= (m_vq == null ? m_rgfBackoffs.Count : m_iBackoffs.Count))
                {
                    return (iLen - i);
                }
            }
            return 0;
        }

        #region Method Extention: Calculation of N-gram probability with the stats of hit/miss
        /// <summary>
        /// Exponentiates the natural-log score, so the result is a probability while backoffType
        /// reports the matched length.
        /// </summary>
        public double NGramProbabilityWithStat(int[] iiToks, int iOffset, int iLength, out int backoffType)
        {
            return Math.Exp(NGramLogprobWithStat(iiToks, iOffset, iLength, out backoffType));
        }

        /// <summary>
        /// Works like NGramLogprob, but a stored logprob of -98 or less is treated as absent and
        /// the search backs off further. backoffType reports how many words the matching n-gram
        /// had: 3 for a full trigram hit and 1 for a unigram. It stays 0 when the predicted word is
        /// out of vocabulary or nothing matched.
        /// </summary>
        public double NGramLogprobWithStat(int[] ngram, int iOffset, int iLength, out int backoffType)
        {
            double logprob = 0.0f;
            bool fUsedOOV = false;
            backoffType = 0;
            // handle OOV issues here
            if (m_vmap[ngram[iOffset + iLength-1]] == -1)
            {
                // An unknown final word adds the OOV penalty, which is 0 unless OOVPenalty was
                // set, and the trie search still continues.
                logprob += m_LogOOVPenalty;
                fUsedOOV = true;
                backoffType = 0;
            }

            // Each pass drops the oldest context word. For "a b c", pass one uses context "a b",
            // pass two "b", and pass three the root.
            for (int i = iOffset; i < iOffset + iLength; ++i)
            {
                int iNode = m_ht.Root;
                // Only the context words are walked here; the predicted last word is tried
                // separately below.
                for (int j = i; j < iOffset + iLength-1; j++)
                {
                    iNode = m_ht.Walk(iNode, m_vmap[ngram[j]]);
                }

                if (iNode != m_ht.Nil)
                {
                    // Steps from the context node to the predicted word; a hit is the n-gram
                    // itself.
                    int iNodeA = m_ht.Walk(iNode, m_vmap[ngram[iOffset + iLength-1]]);
                    if (iNodeA != m_ht.Nil)
                    {
                        double logpragma = m_vq == null ?
                            m_rgfLogprobs[iNodeA]
                            :
                            m_vq.CODEBOOK[m_iLogprobs[iNodeA]];

                        // Values at or below -98 act as placeholders, such as a begin marker's
                        // entry, so they add the context's backoff instead of ending the search.
                        if (logpragma > -98.0)
                        {
                            logprob += logpragma;
                            if (!fUsedOOV)
                            {
                                backoffType = iOffset + iLength - i;
                            }

                            return logprob;
                        }
                        else
                        {
                            // The root is the empty context and has no backoff weight, so unigram
                            // misses add nothing here.
                            if (iNode != m_ht.Root)
                            {
                                logprob += m_vq == null ?
                                    m_rgfBackoffs[iNode]
                                    :
                                    m_vq.CODEBOOK[m_iBackoffs[iNode]];
                            }
                        }
                    }
                    else
                    {
                        // the immediate suffix cannot be found. Backoff to shorter suffixes.
                        if (iNode != m_ht.Root)
                        {
                            logprob += m_vq == null ?
                                m_rgfBackoffs[iNode]
                                :
                                m_vq.CODEBOOK[m_iBackoffs[iNode]];
                        }
                    }      // end of if (iNodeA != m_ht.Nil)
                }
            }

            // Reached only when no suffix matched at all. It adds ln(1e-99), about -227.96, on top
            // of any backoffs and the OOV penalty already summed.
            logprob += LastResortLogprob;
            return logprob;
        }
        #endregion

        #region Original Code
        /// <summary>
        /// String tokens go through NGramLogprob(ICollection&lt;string&gt;), so they are encoded
        /// with the outside vocab first.
        /// </summary>
        public double NGramProbability(ICollection<string> isToks)
        {
            return Math.Exp(NGramLogprob(isToks));
        }

        public double NGramProbability(int[] iiToks)
        {
            return Math.Exp(NGramLogprob(iiToks));
        }

        public double NGramProbability(int[] iiToks, int iOffset, int iLength)
        {
            return Math.Exp(NGramLogprob(iiToks, iOffset, iLength));
        }

        public double NGramLogprob(int[] ngram)
        {
            return NGramLogprob(ngram, 0, ngram.Length);
        }

        /// <summary>
        /// Standard back-off lookup over outside ids. It tries the full n-gram first; on a miss it
        /// adds the context's backoff weight and retries with one fewer leading word. For "a b c"
        /// missing but "b c" present, the result is backoff("a b") + logprob("b c"). Results are
        /// natural logs, because stored values were multiplied by ln 10 when loaded.
        /// </summary>
        public double NGramLogprob(int[] ngram, int iOffset, int iLength)
        {
            double logprob = 0.0f;

            // handle OOV issues here
            if (m_vmap[ngram[iOffset + iLength-1]] == -1)
            {
                logprob += m_LogOOVPenalty;
            }

            // The outer loop walks from the longest context to the empty one; the first n-gram
            // found returns at once.
            for (int i = iOffset; i < iOffset + iLength; ++i)
            {
                int iNode = m_ht.Root;
                for (int j = i; j < iOffset + iLength-1; j++)
                {
                    iNode = m_ht.Walk(iNode, m_vmap[ngram[j]]);
                }

                // A context that is absent from the trie has no backoff to add, so the loop simply
                // moves on to the next shorter context.
                if (iNode != m_ht.Nil)
                {
                    int iNodeA = m_ht.Walk(iNode, m_vmap[ngram[iOffset + iLength - 1]]);
                    if (iNodeA != m_ht.Nil)
                    {
                        double logpragma = m_vq == null ?
                            m_rgfLogprobs[iNodeA]
                            :
                            m_vq.CODEBOOK[m_iLogprobs[iNodeA]];

                        logprob += logpragma;
                        return logprob;
                    }
                    else
                    {
                        // the immediate suffix cannot be found. Backoff to shorter suffixes.
                        if (iNode != m_ht.Root)
                        {
                            logprob += m_vq == null ?
                                m_rgfBackoffs[iNode]
                                :
                                m_vq.CODEBOOK[m_iBackoffs[iNode]];
                        }
                    }      // end of if (iNodeA != m_ht.Nil)
                }
            }

            // This point means even the unigram of the last word was missing, so the last-resort
            // score is added.
            return logprob + LastResortLogprob;
        }
        #endregion

        /// <summary>
        /// Used only when DebuggingOutput is set; otherwise the message is dropped.
        /// </summary>
        private void DebugWriteLine(string s)
        {
            if (!DebuggingOutput)
            {
                return;
            }
            Logger.WriteLine(s);
        }

        #region Miscellaneous functions
        /// <summary>
        /// convert to human readable string.
        /// </summary>
        /// <param name="ngram"></param>
        /// <returns></returns>
        private string NGramToString(int[] ngram)
        {
            return NGramToString(ngram, 0, ngram.Length);
        }

        /// <summary>
        /// Ids are read as inside-vocab ids; words are joined with single spaces.
        /// </summary>
        private string NGramToString(int[] ngram, int iOffset, int iLen)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = iOffset; i < iOffset + iLen; i++)
            {
                if (i != iOffset)
                {
                    sb.Append(' ');
                }
                sb.Append(m_vocabInside[ngram[i]]);
            }
            return sb.ToString();
        }
        #endregion

        /// <summary>
        /// Each string becomes an outside id through Encode, and the ids then follow the integer
        /// lookup path.
        /// </summary>
        public double NGramLogprob(ICollection<string> ngram)
        {
            int[] rgi = new int[ngram.Count];
            int i = 0;
            foreach (string s in ngram)
            {
                rgi[i++] = m_vocabOutside.Encode(s);
            }
            return NGramLogprob(rgi);
        }

        public IVocab Vocab { get { return m_vocabOutside; } }

        /// <summary>
        /// Tells callers not to use the bulkLoad overloads, which throw.
        /// </summary>
        public bool canBulk { get { return false; } }

        /// <summary>
        /// Both bulkLoad overloads throw; single n-gram queries are the only supported path.
        /// </summary>
        public void bulkLoad(ICollection<int[]> ngramList, out double[] probs)
        {
            throw new Exception("not implemented");
        }
        public void bulkLoad(ICollection<string[]> ngramList, out double[] probs)
        {
            throw new Exception("not implemented");
        }

        /// <summary>
        /// Nothing to flush, since lookups are not cached.
        /// </summary>
        public void FlushCache()
        {
        }

        /// <summary>
        /// Reads the float list directly, with no vocab mapping and no log conversion, so rgi must
        /// hold inside ids. It returns false when the path is missing, the node lies past the list
        /// or the stored value is exactly 0, since 0 marks an unset slot.
        /// </summary>
        public bool TryGetRawLogprob(int[] rgi, int iOffset, int iLength, out float fLogprob)
        {
            fLogprob = 0.0f;
            int iNode = m_ht.Root;
            for (int i = iOffset; i < iOffset + iLength; ++i)
            {
                iNode = m_ht.Walk(iNode, rgi[i]);
                if (iNode == m_ht.Nil)
                {
                    return false;
                }
            }
            // Because 0 doubles as the unset marker, a logprob that really is 0 reads as absent.
            if (iNode < m_rgfLogprobs.Count && m_rgfLogprobs[iNode] != (float)0.0f)
            {
                fLogprob = m_rgfLogprobs[iNode];
                return true;
            }
            return false;
        }
        /// <summary>
        /// Same walk and rules as TryGetRawLogprob, applied to the backoff list.
        /// </summary>
        public bool TryGetRawBackoff(int[] rgi, int iOffset, int iLength, out float fBackoff)
        {
            fBackoff = 0.0f;
            int iNode = m_ht.Root;
            for (int i = iOffset; i < iOffset + iLength; ++i)
            {
                iNode = m_ht.Walk(iNode, rgi[i]);
                if (iNode == m_ht.Nil)
                {
                    return false;
                }
            }
            // Nodes past the end of the backoff list, such as highest-order n-grams in a loaded
            // model, report no backoff.
            if (iNode < m_rgfBackoffs.Count && m_rgfBackoffs[iNode] != (float)0.0f)
            {
                fBackoff = m_rgfBackoffs[iNode];
                return true;
            }
            return false;
        }

        /// <summary>
        /// Unlike the Try methods, Add creates any missing trie nodes along the path. The list is
        /// then padded with zeros until the node's index exists, and the value is stored as given,
        /// without scaling.
        /// </summary>
        public void SetRawLogprob(int[] rgi, int iOffset, int iLength, float fLogprob)
        {
            int iNode = m_ht.Root;
            for (int i = iOffset; i < iOffset + iLength; ++i)
            {
                iNode = m_ht.Add(iNode, rgi[i]);
            }
            // Trie node numbers index the list directly, so a new node can lie beyond the current
            // end.
            while (m_rgfLogprobs.Count <= iNode)
            {
                m_rgfLogprobs.Add(0.0f);
            }
            m_rgfLogprobs[iNode] = fLogprob;
        }

        /// <summary>
        /// Stored values become visible to WriteNGrams only for nodes below m_BackoffCount, which
        /// this method does not change.
        /// </summary>
        public void SetRawBackoff(int[] rgi, int iOffset, int iLength, float fBackoff)
        {
            int iNode = m_ht.Root;
            for (int i = iOffset; i < iOffset + iLength; ++i)
            {
                iNode = m_ht.Add(iNode, rgi[i]);
            }
            while (m_rgfBackoffs.Count <= iNode)
            {
                m_rgfBackoffs.Add(0.0f);
            }
            m_rgfBackoffs[iNode] = fBackoff;
        }

        /// <summary>
        /// Parse position shared by all reading helpers; it is used in error messages and exposed
        /// through LinesRead and CurrentLine.
        /// </summary>
        private int iLine = 0;
        private string sCurrentLine = null;
        public int LinesRead { get { return iLine; } }
        public string CurrentLine { get { return sCurrentLine; } }
        /// <summary>
        /// Highest order, set by ReadArpaTxt before sections are read; NGrams uses it to choose the
        /// next section's header.
        /// </summary>
        public int MaxOrder { get; set; }

        /// <summary>
        /// Skips any preamble up to the exact line "\data\", counting lines as it goes. This is why
        /// the free text written by WriteHeader is ignored on reading.
        /// </summary>
        private void ChompHeader(System.IO.StreamReader sr)
        {
            string sLine = null;
            while ((sLine = sr.ReadLine()) != null)
            {
                ++iLine;
                if (sLine == "\\data\\")
                {
                    break;
                }
            }
            // The loop ends with a null line only when end of stream came before "\data\".
            if (null == sLine)
            {
                throw new Exception("Empty or invalid arpa file!");
            }
            sCurrentLine = sLine;
        }

        /// <summary>
        /// Writes a human-readable preamble explaining the format, followed by "\data\", which
        /// readers look for and which ends the skipped text.
        /// </summary>
        private void WriteHeader(System.IO.StreamWriter sw)
        {
            sw.WriteLine("This is a {0}-gram language model", NGramOrder);
            sw.WriteLine("Written on {0}", DateTime.Now);
            sw.WriteLine("Written by DORROVIK NLP C# language modeling tool");
            sw.WriteLine("Assembly full name: {0}", typeof(ArpaLM).Assembly.FullName);
            sw.WriteLine("Original encoding: {0}", sw.Encoding);
            sw.WriteLine("0xFEFF character (for identifying current encoding)");
            sw.WriteLine();
            sw.WriteLine("How to interpret:");
            sw.WriteLine();
            sw.WriteLine("The file begins with a count of n-gram keys; then each key is listed, one per line.");
            sw.WriteLine("Each n-gram key has two pieces of information available: logprob and backoff");
            sw.WriteLine("The line format looks like this:");
            sw.WriteLine();
            sw.WriteLine("  <prob> <word>( <word>)*[ <backoff>]");
            sw.WriteLine();
            sw.WriteLine("That is, we have a prob, followed by one or more words, optionally followed by a backoff.");
            sw.WriteLine("Each item in the line is whitespace delimited.");
            sw.WriteLine("If the backoff is missing, its value is implicitly zero.");
            sw.WriteLine();
            sw.WriteLine("To calculate a prob, we use the following formula:");
            sw.WriteLine();
            sw.WriteLine("p(w_i | w_(i-k+1)..w_(i-1)) = ");
            sw.WriteLine("  if key <w_(i-k+1)..w_i> exists:");
            sw.WriteLine("    prob(<w_(i-k+1)..w_i>)");
            sw.WriteLine("  if key <w_(i-k+1)..w_(i-1)> exists:");
            sw.WriteLine("    backoff(<w_(i-k+1)..w_i>) * p(w_i | w_(i-k+2)..w_(i-1))");
            sw.WriteLine("  else:");
            sw.WriteLine("    p(w_i | w_(i-k+2)..w_(i-1))");
            sw.WriteLine();
            sw.WriteLine("Note that numbers are stored in log10 format; in practice, we add, not multiply.");
            sw.WriteLine();
            sw.WriteLine();
            sw.WriteLine("\\data\\");
        }

        /// <summary>
        /// Reads until a line whose trimmed text starts with "\1-grams:", leaving the stream at the
        /// first unigram; the marker line is expected to exist.
        /// </summary>
        private void SkipPastNGramCounts(System.IO.StreamReader sr)
        {
            string sLine;
            do
            {
                sLine = sr.ReadLine();
            } while (!sLine.Trim().StartsWith("\\1-grams:"));
        }

        /// <summary>
        /// Parses "ngram N=count" lines until the "\1-grams:" marker and appends each count to
        /// m_liCounts. With fAlloc it also pre-sizes the score lists so that AddNgram can assign by
        /// node index.
        /// </summary>
        private List<int> GetNGramCounts(System.IO.StreamReader sr, bool fAlloc)
        {
            string sLine;
            int iCountTotal = 0;
            int iBackoffTotal = 0;
            int iLastCount = 0;
            while (true)
            {
                // NextNonBlankLine trims lines, so the marker matches even with surrounding
                // whitespace.
                iLine += NextNonBlankLine(sr, out sLine);
                sCurrentLine = sLine;
                if (null == sLine)
                {
                    throw new Exception("Looking for ngram 1=!");
                }
                if (sLine.StartsWith("\\1-grams:"))
                {
                    break;
                }
                // The expected order is one more than the counts collected so far, so count lines
                // must appear as 1, 2, 3 and so on.
                int iCountThis = GetNGramCount(sLine, this.m_liCounts.Count + 1);
                iCountTotal += iCountThis;
                // Adds the previous order's count, so the total ends up covering every order
                // except the highest. With counts 10, 20, 30: iCountTotal becomes 60 and
                // iBackoffTotal becomes 10 + 20 = 30.
                iBackoffTotal += iLastCount;
                iLastCount = iCountThis;

                m_liCounts.Add(iCountThis);
            }

            // Slots are created up front because AddNgram assigns by index and never appends.
            if (fAlloc)
            {
              if(m_vq == null)
              {
                m_rgfBackoffs = new List<float>(iBackoffTotal);
                for (int i = 0; i <= iBackoffTotal; ++i)
                {
                  m_rgfBackoffs.Add(0.0f);
                }

                // One more slot than n-grams, since node numbers are used as indices directly.
                m_rgfLogprobs = new List<float>(iCountTotal + 1);
                for (int i = 0; i <= iCountTotal; ++i)
                {
                  m_rgfLogprobs.Add(0.0f);
                }
              }
              else
              {
                // VQ mode keeps one byte codebook index per node instead of a float.
                m_iBackoffs = new List<byte>(iBackoffTotal);
                for (int i = 0; i <= iBackoffTotal; ++i)
                {
                  m_iBackoffs.Add(0);
                }

                m_iLogprobs = new List<byte>(iCountTotal + 1);
                for (int i = 0; i <= iCountTotal; ++i)
                {
                  m_iLogprobs.Add(0);
                }
              }
            }
            // This is set even without allocation; WriteNGrams uses it to decide which nodes get a
            // backoff column.
            m_BackoffCount = iBackoffTotal;
            return m_liCounts;
        }

        /// <summary>
        /// For "ngram 3=1000" with N 3, the text after the six-character prefix, "3=1000", splits
        /// into "3" and "1000"; the order is checked and 1000 is returned.
        /// </summary>
        private int GetNGramCount(string sLine, int N)
        {
            if (!sLine.StartsWith("ngram "))
            {
                throw new Exception("Invalid ngram counts line " + sLine);
            }

            string[] splitOnEquals = sLine.Substring(6).Split(new char[] { '=' });
            if (2 != splitOnEquals.Length)
            {
                throw new Exception("Invalid ngram counts line " + sLine);
            }

            // A count line out of sequence, such as "ngram 3=" where 2 was expected, stops
            // parsing.
            if (Int32.Parse(splitOnEquals[0]) != N)
            {
                throw new Exception("Expecting " + N + "-grams; instead got " + splitOnEquals[0]);
            }
            return Int32.Parse(splitOnEquals[1]);
        }

        /// <summary>
        /// Counts n-grams from the trie itself rather than from m_liCounts, so nodes added by
        /// SetRaw* are included. Each node's depth, found by climbing parents to the root, is its
        /// order; bucket 0 holds the root.
        /// </summary>
        private void WriteNGramCounts(System.IO.StreamWriter sw)
        {
            List<int> liCounts = new List<int>();
            for (int i = 0; i < m_ht.Max; ++i)
            {
                int iNode = i;
                int iDepth = 0;
                // The climb also stops at Nil, so a node without a parent chain lands in bucket 0.
                while (iNode != m_ht.Root && iNode != m_ht.Nil)
                {
                    ++iDepth;
                    iNode = m_ht.Parent(iNode);
                }
                while (iDepth >= liCounts.Count)
                {
                    liCounts.Add(0);
                }
                liCounts[iDepth]++;
            }
            // There must be exactly one bucket per order plus the root bucket; a trie deeper or
            // shallower than NGramOrder is rejected.
            if (liCounts.Count != NGramOrder + 1)
            {
                throw new Exception("Inconsistent n-gram order when writing arpa file!");
            }
            // Bucket 0 is not written, so the output starts at "ngram 1=".
            for (int k = 1; k < liCounts.Count; k++)
            {
                sw.WriteLine("ngram {0}={1}", k, liCounts[k]);
            }
            sw.WriteLine();
        }

        /// <summary>
        /// Reads each order's section in turn into the trie, then requires the first non-blank line
        /// after the last section to be exactly "\end\".
        /// </summary>
        private void ReadNGrams(System.IO.StreamReader sr)
        {
            for (int iN = 0; iN < m_liCounts.Count; ++iN)
            {
                foreach (XList<string> xls in NGrams(sr, iN))
                {
                    AddNgram(iN + 1, xls);
                }
                Common.Utils.Logger.WriteLine("Read {0} {1}-grams.", m_liCounts[iN], iN + 1);
            }

            string sLine;
            do
            {
                sLine = sr.ReadLine();
            } while (null != sLine && sLine.Trim().Length == 0);
            // Only blank lines are skipped; this comparison uses the untrimmed line, so
            // surrounding whitespace makes it fail.
            if (sLine != "\\end\\")
            {
                throw new Exception("Expecting \\end\\");
            }
        }

        /// <summary>
        /// Walks the file's entries a second time and checks each against what the trie already
        /// holds; used only by ReloadAndRecheckModel.
        /// </summary>
        private void CheckNGrams(System.IO.StreamReader sr)
        {
            for (int iN = 0; iN < m_liCounts.Count; ++iN)
            {
                foreach (XList<string> xls in NGrams(sr, iN))
                {
                    CheckNGram(iN + 1, xls);
                }
            }
        }

        /// <summary>
        /// Yields exactly m_liCounts[iN] tokenized lines for the zero-based order iN. It throws if
        /// the stream ends early or the next section's header turns up before that many lines.
        /// </summary>
        protected IEnumerable<XList<string>> NGrams(System.IO.StreamReader sr, int iN)
        {
          // For iN 0 this reads unigrams; their "\1-grams:" header was already consumed by
          // GetNGramCounts, so only higher orders read a header here.
          int iNextOrder = iN + 1; // move to the succeeding order. Also, this is used as a 1-based index.
          int iCount = m_liCounts[iN];
          int iMaxOrder = MaxOrder;
          // With MaxOrder 3: iN 1 expects "\2-grams:" and stops at "\3-grams:", while iN 2 treats
          // "\end\" as the early-end marker.
          string sNextHeader = (iNextOrder < iMaxOrder) ? String.Format("\\{0}-grams:", iNextOrder + 1) : "\\end\\";
          string sLine = null;
          if (iN != 0)
          {
            string sHeader = String.Format("\\{0}-grams:", iNextOrder);
            iLine += NextNonBlankLine(sr, out sLine);
            sCurrentLine = sLine;
            if (null == sLine || sLine != sHeader)
            {
              throw new Exception("Expecting line " + sHeader + "; got line " + (sLine == null ? "EOF" : sLine));
            }
          }
          // One XList is reused and refilled for every line, so consumers must copy any tokens
          // they need before asking for the next one.
          XList<string> xls = new XList<string>();
          for (int i = 0; i < iCount; ++i)
          {
            iLine += NextNonBlankLine(sr, out sLine);
            sCurrentLine = sLine;
            // Meeting the next header means the section had fewer lines than its count promised.
            if (null == sLine || sLine == sNextHeader)
            {
              Logger.WriteLine("Line({0}) = {1}", iLine, sCurrentLine);
              Logger.WriteLine("{0}-GRAM items end too early. {1} more expected\n", iNextOrder, iCount - i);
              throw new Exception();
            }
            xls.Set(WhitespaceTokenize.Tokens(sLine));
            yield return xls;
          }
        }

        /// <summary>
        /// Looks the entry up by its inside ids and compares the stored values with the parsed
        /// ones. In float mode, file numbers are scaled by ln 10 before comparing; in VQ mode they
        /// are compared as byte indices. A missing backoff is compared as 0, or as the code of 0.0
        /// in VQ mode.
        /// </summary>
        private void CheckNGram(int iN, XList<string> xls)
        {
            StringBuilder sbNgram = new StringBuilder();
            int iNode = m_ht.Root;
            for (int i = 0; i < iN; i++)
            {
                // xls[0] is the logprob, so the words start at index 1.
                iNode = m_ht.Walk(iNode, m_vocabInside[xls[i+1]]);
                if (i > 0)
                {
                    sbNgram.Append(' ');
                }
                sbNgram.Append(xls[i + 1]);
            }
            // Only the final node is checked; a Walk that misses partway shows up here as Nil.
            if (m_ht.Nil == iNode)
            {
                throw new Exception("Failed to look up n-gram " + sbNgram.ToString());
            }
            if (m_vq == null)
            {
              float fLogprob = float.Parse(xls[0]);
              float fBackoff = (xls.Count == iN + 2) ? float.Parse(xls[xls.Count - 1]) : (float)0.0;
              if (m_rgfLogprobs[iNode] != fLogprob * MultLog10ToLn)
              {
                throw new Exception("logprob didn't match for n-gram " + sbNgram.ToString());
              }
              if (iNode < m_rgfBackoffs.Count && m_rgfBackoffs[iNode] != fBackoff * MultLog10ToLn)
              {
                throw new Exception("logprob didn't match for n-gram " + sbNgram.ToString());
              }
            }
            else
            {
              if(m_iLogprobs[iNode] != byte.Parse(xls[0]))
              {
                throw new Exception("Bug 1");
              }
              // The backoff is checked only below the highest order, matching what AddNgram
              // stores.
              if(iN < m_liCounts.Count && m_iBackoffs[iNode] != ((xls.Count == iN + 2) ? byte.Parse(xls[xls.Count - 1]) : (byte)m_vq.ComputeVQ(0.0)))
              {
                throw new Exception("Bug 2");
              }
            }
        }

        /// <summary>
        /// Adds the words xls[1..iN] to the trie, creating any missing nodes, and stores the
        /// entry's scores at the final node's index.
        /// </summary>
        private void AddNgram(int iN, XList<string> xls)
        {
          int iNode = m_ht.Root;
          for (int i = 1; i <= iN; i++)
          {
            iNode = m_ht.Add(iNode, m_vocabInside[xls[i]]);
          }
          if (m_vq == null)
          {
            // The file gives log10 values; a missing backoff means 0.
            double logpragma = double.Parse(xls[0]);
            double backoff = (xls.Count == iN + 2) ? double.Parse(xls[xls.Count - 1]) : 0.0;

            // Scaling to natural log once at load lets queries add stored values directly. For
            // example, -1.0 is stored as about -2.302585.
            m_rgfLogprobs[iNode] = (float)(logpragma * MultLog10ToLn); // multiplied for acceleration
            // Highest-order nodes fall past the backoff list, so their backoff is not stored.
            if (iNode < m_rgfBackoffs.Count)
            {
              m_rgfBackoffs[iNode] = (float)(backoff * MultLog10ToLn); // multiplied for acceleration
            }
          }
          else
          {
            // In VQ mode the file numbers are codebook indices, and they must fit in a byte.
            m_iLogprobs[iNode] = byte.Parse(xls[0]);
            if (iN < m_liCounts.Count)
            {
              // A missing backoff gets the codebook index for 0.0, so lookups decode it to about
              // zero.
              m_iBackoffs[iNode] = (xls.Count == iN + 2) ? byte.Parse(xls[xls.Count - 1]) : (byte)m_vq.ComputeVQ(0.0);
            }
          }
        }

        /// <summary>
        /// Writes the sections in ascending order and then the closing "\end\" line that ReadNGrams
        /// expects.
        /// </summary>
        private void WriteNGrams(System.IO.StreamWriter sw)
        {
            for (int iN = 1; iN <= NGramOrder; ++iN)
            {
                WriteNGrams(sw, iN);
            }
            sw.WriteLine("\\end\\");
        }

        /// <summary>
        /// Scans every trie node and keeps those at the desired depth, so the whole trie is
        /// traversed once per order. Each kept node is written as logprob, words and, for nodes
        /// below m_BackoffCount, backoff, separated by tabs.
        /// </summary>
        private void WriteNGrams(System.IO.StreamWriter sw, int iDesiredDepth)
        {
            sw.WriteLine("\\{0}-grams:", iDesiredDepth);
            for (int i = 0; i < m_ht.Max; ++i)
            {
                int iNode = i;
                int iDepth = 0;
                // Depth is found by climbing parents: a node whose parent's parent is the root has
                // depth 2, meaning a bigram.
                while (iNode != m_ht.Root && iNode != m_ht.Nil)
                {
                    ++iDepth;
                    iNode = m_ht.Parent(iNode);
                }
                if (iDepth == iDesiredDepth)
                {
                    StringBuilder sbNgram = new StringBuilder();
                    iNode = i;
                    // Climbing goes from the last word toward the root, so each label is inserted
                    // at the front to restore word order.
                    while (iNode != m_ht.Root)
                    {
                        if (iNode != i)
                        {
                            sbNgram.Insert(0, ' ');
                        }
                        sbNgram.Insert(0, m_vocabInside[m_ht.Label(iNode)]);
                        iNode = m_ht.Parent(iNode);
                    }
                    double fLogprob = m_vq == null ?
                        m_rgfLogprobs[i]
                        :
                        m_vq.CODEBOOK[m_iLogprobs[i]];

                    // Converts the stored natural log back to log10, undoing the ln 10 scaling
                    // applied in AddNgram.
                    fLogprob /= MultLog10ToLn;
                    // Nodes at or beyond m_BackoffCount get no backoff column, which readers take
                    // as 0.
                    if (i >= m_BackoffCount)
                    {
                        sw.WriteLine("{0}\t{1}", fLogprob, sbNgram.ToString());
                    }
                    else
                    {
                        double fBackoff = m_vq == null ?
                              m_rgfBackoffs[i]
                              :
                              m_vq.CODEBOOK[m_iBackoffs[i]];
                        
                        fBackoff /= MultLog10ToLn;
                        sw.WriteLine("{0}\t{1}\t{2}", fLogprob, sbNgram.ToString(), fBackoff);
                    }
                }
            }
            sw.WriteLine();
        }

        #region Accessors
        /// <summary>
        /// The setter replaces the list outright; ReadArpaTxt uses it to substitute the .header
        /// counts for those read from the file.
        /// </summary>
        public List<int> LiCounts { get { return m_liCounts; } set { m_liCounts = value; } }
        #endregion

        /// <summary>
        /// A free string slot that nothing in this class reads or writes.
        /// </summary>
        public string DebugString { get; set; }
	}
}
