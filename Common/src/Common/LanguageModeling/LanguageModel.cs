/*
 * Builds an n-gram language model from token sequences and scores n-grams with absolute-discount
 * backoff. Training slides a window of m_Order ids over each padded sentence, and AddNGram inserts
 * its suffixes into a HashTrie. A parallel list of Counts is indexed by trie node id, so the list
 * must grow with the trie. NGramProbability walks the same trie from the shortest n-gram to the
 * longest, mixing each discounted count with the lower-order estimate scaled by the history's
 * backoff weight. The model can be written to and read from a SerializationBuffer in one matching
 * layout, or exported as ARPA text.
 */
namespace Common.LanguageModeling
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;

    using Common.Collections;
    using Common.IO;
    using Common.Text;

    public class LanguageModel : ILanguageModel, IDisposable
    {
        #region language-model training
        public LMTokenType LMTokenType { get; set; }
        /// <summary>
        /// Smallest probability ever returned; scores below it are clamped up to it, and PrintProb
        /// shows anything at or below it as -99 in log10 output.
        /// </summary>
        private const double ZeroProb = 1.0e-99;
        /// <summary>
        /// Starting lower-order estimate that backoff builds on when uniform interpolation is off.
        /// </summary>
        private const double FloorProb = 1.0e-8;
        /// <summary>
        /// Id of the trie root; it is the history node for unigrams and the stop point when
        /// GetLabels and GetDepth climb parent links.
        /// </summary>
        private const int TrieRoot = 0;
        string m_ContextId = "LanguageModel_CId";
        /// <summary>
        /// Vocabulary ids of the begin and end boundary markers; Pre pads the window in AddSentence
        /// and Post is pushed once at the end of a non-empty sentence.
        /// </summary>
        protected int Pre;
        protected int Post;
        protected int m_Order = 3;
        protected double m_Discount = 0.7;
        protected string m_EndSentMarker = Common.Text.Vocab.EndSymbol;
        private double m_OOVPenalty = 1.0; // multpilier 
        protected bool m_InterpolateWithUniform = false; // true if interpolating between uniform and prob of token
        private IVocab m_vocab = new Vocab(false); // map strings to ints
        private HashTrie m_ht = new HashTrie(); // tree of ngrams
        /// <summary>
        /// One Counts entry per trie node id: Num counts arrivals at the node as the last token,
        /// Denom counts uses as a history, and Zero counts distinct children.
        /// </summary>
        private List<Counts> m_lc = new List<Counts>();

        /// <summary>
        /// Encodes the boundary markers into the built-in vocabulary so Pre and Post get ids before
        /// any training.
        /// </summary>
        public LanguageModel()
        {
            Pre = m_vocab.Encode(BeginBoundaryMarker);
            Post = m_vocab.Encode(EndBoundaryMarker);
            // Sets the trie's next value to 1, which matches node 0 being used as TrieRoot
            // everywhere.
            m_ht.SetNext(1);
        }

        public LanguageModel(IVocab voc, int order) : this(voc, order, null) { }
        /// <summary>
        /// The custom sentence-end marker is stored before Post is encoded, so Post is the id of
        /// sentEnd rather than of the default end symbol.
        /// </summary>
        public LanguageModel(IVocab v, int order, string sentEnd)
        {
            this.m_vocab = v;
            this.m_Order = order;
            if (!string.IsNullOrEmpty(sentEnd)) this.m_EndSentMarker = sentEnd;
            this.Pre = m_vocab.Encode(BeginBoundaryMarker);
            this.Post = m_vocab.Encode(EndBoundaryMarker);
            m_ht.SetNext(1);
        }

        public LanguageModel(SerializationBuffer sb, IVocab v) : this(sb, v, null) { }
        /// <summary>
        /// Reads the layout written by SaveBinary: version, a skipped byte block, order, discount,
        /// the trie, then three ints per Counts entry. Pre and Post are looked up with the indexer
        /// instead of Encode, so the markers are expected to be in the given vocabulary.
        /// </summary>
        public LanguageModel(SerializationBuffer sb, IVocab v, string sentEnd)
        {
            m_vocab = v;
            int version = sb.ReadInt();
            if (version != 1)
                throw new Exception(@"bad version -- " + version);
            // Reads a length-prefixed block of bytes and skips it; SaveBinary writes a length of
            // 0, so it reads no bytes.
            int n1 = sb.ReadInt();
            for (int i = 0; i < n1; ++i)
                sb.ReadByte();
            m_Order = sb.ReadInt();
            Discount = sb.ReadDouble();
            // sentEnd is applied between these lookups so Post resolves to the custom marker when
            // one is given.
            Pre = m_vocab[BeginBoundaryMarker];
            if (!string.IsNullOrEmpty(sentEnd))
                m_EndSentMarker = sentEnd;
            Post = m_vocab[EndBoundaryMarker];
            m_ht = new HashTrie();
            m_ht.LoadBinary(sb);
            int n2 = sb.ReadInt();
            m_lc = new List<Counts>(n2);
            for (int i = 0; i < n2; ++i)
            {
                Counts c = new Counts();
                c.Num = sb.ReadInt();
                c.Denom = sb.ReadInt();
                c.Zero = sb.ReadInt();
                m_lc.Add(c);
            }
        }

        public string ContextId
        {
            get
            {
                return m_ContextId;
            }
            set
            {
                m_ContextId = value;
            }
        }

        public void FlushVocabMap()
        {
        }

        /// <summary>
        /// Scores the unknown-token id as a unigram, so the result includes the ZeroProb case, the
        /// floor or uniform start, and OOVPenalty.
        /// </summary>
        public double UnkProb() 
        {
            int[] ids = { m_vocab.Unk };
            return NGramProbability(ids, 0, 1);
        }

        /// <summary>
        /// True only when the unknown id was trained as a unigram, that is, it is a direct child of
        /// the root.
        /// </summary>
        public bool HasUnk() 	
        {
            int state = m_ht.Walk(TrieRoot, m_vocab.Unk);
            return (state != m_ht.Nil);
        }

        /// <summary>
        /// Writes one line per node id as (parent)-label-(id) followed by Num, Denom and Zero, with
        /// the root labelled root.
        /// </summary>
        public void DumpTrie(string outfile, bool fAppend)
        {
            using (StreamWriter sw = new StreamWriter(outfile, fAppend, Encoding.Unicode))
            {
                int max = (int)m_ht.Max;
                for (int i = 0; i < max; ++i)
                {
                    sw.WriteLine(@"({0})-{1}-({2}) {3},{4},{5}",
                        m_ht.Parent(i), ((i == TrieRoot) ? @"root" : m_vocab[m_ht.Label(i)]), i, m_lc[i].Num, m_lc[i].Denom, m_lc[i].Zero);
                }
                sw.WriteLine();
            }
        }

        /// <summary>
        /// A trie holding only the root (Max of 1 or less) counts as empty; export and checks skip
        /// it.
        /// </summary>
        public bool IsEmptyTrie()
        {
            return (m_ht.Max <= 1); 
        }

        public void AssertTrie()
        {
            if (IsEmptyTrie())
                return;
            for (int i = 0; i < m_ht.Max; i++)
            {
                int d = m_lc[i].Denom;
                int z = m_lc[i].Zero;
                int n = m_lc[i].Num;
            }
        }
        public void ToCounts(string filename)
        {
            ToArpaTextFile(filename, ArpaFormat.count, Encoding.UTF8);
        }

        public void ToArpa(string filename)
        {
            ToArpaTextFile(filename, ArpaFormat.log10, Encoding.UTF8);
        }

        /// <summary>
        /// Fills a NodeInfo for every trie node, sorts them by depth and token text, then writes
        /// the ARPA header, the per-order sections and the end marker. In count format the value is
        /// the raw Num; otherwise it is NGramProbability of the node's full label path.
        /// </summary>
        public void ToArpaTextFile(string sFilename, ArpaFormat fToCount, Encoding ec)
        {
            if (IsEmptyTrie())
                return;
            // The OOV penalty is set to 1.0 during export so unknown-token entries carry the plain
            // model probability, and the saved value is restored at the end.
            double OOV = this.m_OOVPenalty; this.m_OOVPenalty = 1.0;
            // Per-depth node totals indexed by depth; depth 0 is the root, and depths run up to
            // m_Order, hence the extra slot.
            int[] rgi = new int[this.m_Order + 1];
            NodeInfo[] rgniSorted = new NodeInfo[m_ht.Max];
            NodeInfo.s_vocab = m_vocab;
            for (int i = 0; i < m_ht.Max; ++i)
            {
                rgniSorted[i].ID = i;
                rgniSorted[i].Parent = m_ht.Parent(i);
                rgniSorted[i].Label = m_ht.Label(i);
                rgniSorted[i].Labels = GetLabels(i);
                int depth = rgniSorted[i].Labels.Length;
                rgniSorted[i].Depth = depth;
                ++rgi[depth];
                // Only nodes shorter than the model order can act as a history, so only they get a
                // backoff weight.
                if (depth < this.m_Order)
                    rgniSorted[i].Backoff = NodeComputeBackoff(i);
                double prob = (fToCount == ArpaFormat.count) ? m_lc[i].Num : NGramProbability(rgniSorted[i].Labels);
                rgniSorted[i].Prob = prob;
            }

            // Sorting puts the root first and groups nodes by depth, which the section-header loop
            // below relies on.
            Array.Sort(rgniSorted);
            using (StreamWriter sw = new StreamWriter(sFilename, false, ec))
            {
                sw.WriteLine(@"\data\");
                for (int i = 1; i <= this.m_Order; ++i)
                    sw.WriteLine(@"ngram {0}={1}", i, rgi[i]);
                sw.WriteLine();
                // Count output opens with a 0-grams header; probability output opens at 1-grams.
                int iOrder = (fToCount == ArpaFormat.count) ? 0 : 1;
                sw.WriteLine(@"\{0}-grams:", iOrder);
                for (int i = 0; i < rgniSorted.Length; ++i)
                {
                    if (rgniSorted[i].Depth == 0)
                        continue; // Root node.
                    // Writes a new section header each time depth rises; because of the sort,
                    // depth never falls.
                    while (iOrder < rgniSorted[i].Depth)
                    {
                        ++iOrder;
                        sw.WriteLine();
                        sw.WriteLine(@"\{0}-grams:", iOrder);
                    }
                    sw.Write(@"{0}	{1}", PrintProb(rgniSorted[i].Prob, fToCount), VocabUtils.Untokenize(rgniSorted[i].Labels, m_vocab));
                    // The top order never has a backoff column, and count output never has one.
                    if (fToCount != ArpaFormat.count && iOrder < this.m_Order)
                        sw.Write(@"	{0}", PrintProb(rgniSorted[i].Backoff, fToCount));
                    sw.WriteLine();
                }

                sw.WriteLine();
                sw.WriteLine(@"\end\");
            }
            this.m_OOVPenalty = OOV;
        }

        /// <summary>
        /// Writes the layout the SerializationBuffer constructor reads: version 1, an empty byte
        /// block, order, discount, the trie, then the Counts list in node id order.
        /// </summary>
        public void SaveBinary(SerializationBuffer sb)
        {
            sb.WriteInt(1);
            sb.WriteInt(0);
            sb.WriteInt(this.m_Order);
            sb.WriteDouble(this.Discount);
            m_ht.SaveBinary(sb);
            sb.WriteInt(m_lc.Count);
            for (int i = 0; i < m_lc.Count; ++i)
            {
                sb.WriteInt(m_lc[i].Num);
                sb.WriteInt(m_lc[i].Denom);
                sb.WriteInt(m_lc[i].Zero);
            }
        }
        /// <summary>
        /// Reads the file as UTF-16 when it tests as Unicode, otherwise as UTF-8, and trains one
        /// whitespace-tokenized sentence per line.
        /// </summary>
        public void TrainFromFile(string sFilename)
        {
            Encoding ec = FileTest.IsUnicode(sFilename) ? Encoding.Unicode : Encoding.UTF8;
            foreach (string sLine in FileEnum.GetLines(sFilename, ec))
            {
                AddSentence(WhitespaceTokenize.Tokens(sLine));
            }
        }

        public void Train(IEnumerable<IEnumerable<string>> lls)
        {
            foreach (IEnumerable<string> ls in lls)
                AddSentence(ls);
        }

        /// <summary>
        /// The window starts full of Pre ids, so the first tokens are counted with begin-marker
        /// histories. For order 3 and the sentence "a b", the windows added are [Pre Pre a], [Pre a
        /// b] and [a b Post].
        /// </summary>
        public void AddSentence(IEnumerable<string> ls)
        {
            int[] rgi = new int[this.m_Order];
            for (int i = 0; i < this.m_Order; ++i)
                rgi[i] = this.Pre;
            bool fAdded = false;
            foreach (string s in ls)
            {
                Push(rgi, m_vocab[s]); // new string s, insert token into tree 
                AddNGram(rgi, 0, this.m_Order);
                fAdded = true;
            }
            // An empty sentence adds nothing, not even an end-marker n-gram.
            if (fAdded)
            {
                Push(rgi, this.Post); // end of line, insert end of line token into tree
                AddNGram(rgi, 0, this.m_Order);
            }
        }

        // start at ORDER-1, go backwards
        // count backward-looking ngrams.  nth denom is unigram, [n-2] denom is bigram, etc.
        // kn = true knesser-ney (1/Pkn($i-1)), sb = modified knesser-ney (1/Pkn($i))
        // 1/Pkn($i-1) -- black box, 1/Pkn($i) -- preserving history
        const bool kn = true;

        public void AddNGram(int[] rgi)
        {
            AddNGram(rgi, 0, rgi.Length);
        }
        public void AddNGram(int[] rgi, int startIndex, int ORDER)
        {
            AddNGram(rgi, startIndex, ORDER, kn);
        }
        /// <summary>
        /// Adds the n-gram from startIndex and then each shorter suffix, longest first, creating
        /// trie nodes as needed. The history always gets Denom incremented. When kn is true and the
        /// n-gram was already seen, shorter suffixes are skipped, so lower-order Num counts only
        /// how often a suffix appears with a new left context.
        /// </summary>
        public void AddNGram(int[] rgi, int startIndex, int ORDER, bool kn)
        {
            // Makes sure the root has a Counts entry before it is used as a history.
            if (m_lc.Count <= TrieRoot)
                m_lc.Add(new Counts());
            for (int iLast = startIndex + ORDER - 1, i = startIndex; i <= iLast; ++i)
            {
                int ht = TrieRoot;
                for (int j = i; j < iLast; ++j)
                    ht = m_ht.Add(ht, rgi[j]);
                int state = m_ht.Add(ht, rgi[iLast]);
                // New trie nodes get ids beyond the current list, so the list is extended until
                // the state's id is valid.
                while (m_lc.Count <= state)
                    m_lc.Add(new Counts());
                ++m_lc[ht].Denom;
                // A first sighting adds a distinct continuation to the history's Zero count.
                if (++m_lc[state].Num == 1)
                {
                    ++m_lc[ht].Zero;
                }
                else if (kn)
                {
                    break;
                }
            }
        }

        public double ComputeBackoff(ICollection<string> isToks)
        {
            int[] rgi = new int[isToks.Count];
            int i = 0;
            foreach (string s in isToks)
                rgi[i++] = m_vocab.Lookup(s);
            return ComputeBackoff(rgi, 0, rgi.Length);
        }

        public int Size { get { return m_lc.Count; } }

        /// <summary>
        /// Returns the backoff weight of the history given by the span, 1.0 when that history is
        /// not in the trie, and -1.0 for a negative offset or length.
        /// </summary>
        public double ComputeBackoff(int[] rgi, int iOffset, int iLength)
        {
            if (iLength < 0 || iOffset < 0) return -1.0;
            int iLast = iOffset + iLength - 1; // Min with Max Order.
            // A history can hold at most m_Order-1 tokens, so longer spans keep only their last
            // ones; with order 3, offset 0 and length 5, iLast is 4 and the walk covers tokens 3
            // and 4.
            if (iLength >= m_Order) { iLength = m_Order - 1; iOffset = iLast - m_Order + 1 + 1; }
            int ht = TrieRoot;
            for (int i = iOffset; i <= iLast; ++i)
            {
                ht = m_ht.Walk(ht, rgi[i]);
                // An unseen history gives weight 1.0, leaving the lower-order estimate unscaled.
                if (ht == m_ht.Nil)
                    return 1.0;
            }
            return NodeComputeBackoff(ht);
        }
        public string PrintTokens(int[] rgi, int iStart, int iLength)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < iLength; ++i)
            {
                if (i > 0)
                    sb.Append(' ');
                sb.Append(m_vocab[rgi[iStart + i]]);
            }
            return sb.ToString();
        }

        public void Dispose()
        {
        }

        #endregion

        #region ILanguageModel Members

        public string BeginBoundaryMarker
        {
            get { return Common.Text.Vocab.BeginSymbol; }
        }

        public int BeginBoundaryMarkerID
        {
            get { return Pre; }
        }

        public string EndBoundaryMarker
        {
            get { return m_EndSentMarker; }
        }

        public int EndBoundaryMarkerID
        {
            get { return Post; }
        }

        public double OOVPenalty
        {
            get
            {
                return m_OOVPenalty;
            }
            set
            {
                m_OOVPenalty = value;
            }
        }

        public int NGramOrder
        {
            get { return m_Order; }
        }

        public bool IsTokenOOV(string s)
        {
            return !m_vocab.IsInVocab(s);
        }

        public int LongestKnownContextSuffix(int[] rgi)
        {
            return LongestKnownContextSuffix(rgi, 0, rgi.Length);
        }
        /// <summary>
        /// Returns the length of the longest suffix of the span that exists as a trie path,
        /// checking the longest suffix first. With order 3 and tokens x y z, where "y z" is in the
        /// trie but "x y z" is not, it returns 2. A non-positive length is returned unchanged, and
        /// 0 means even the last token is unknown.
        /// </summary>
        public int LongestKnownContextSuffix(int[] rgi, int iOffset, int iLength)
        {
            if (iLength <= 0)
                return iLength;
            int iEnd = iOffset + iLength;
            // No path is longer than the order, so only the last m_Order tokens are considered.
            if (iLength > m_Order)
            {
                iOffset = iEnd - m_Order;
                iLength = m_Order;
            }
            for (int i = iOffset; i < iEnd; ++i)
            {
                int ht = TrieRoot;
                for (int j = i; j < iEnd; ++j)
                {
                    ht = m_ht.Walk(ht, rgi[j]);
                    if (ht == m_ht.Nil)
                        break;
                }
                if (ht != m_ht.Nil)
                    return iEnd - i;
            }
            return 0;
        }

        /// <summary>
        /// Math.Log is the natural logarithm, unlike the base-10 values written by ToArpa.
        /// </summary>
        public double NGramLogprob(int[] rgi) { return Math.Log(NGramProbability(rgi, 0, rgi.Length)); }

        public double NGramLogprob(int[] rgi, int iOffset, int iLength) { return Math.Log(NGramProbability(rgi, iOffset, iLength)); }

        public double NGramLogprob(ICollection<string> isToks) { return Math.Log(NGramProbability(isToks)); }

        public double NGramProbability(ICollection<string> isToks)
        {
            int[] rgi = new int[isToks.Count];
            int i = 0;
            foreach (string s in isToks)
                rgi[i++] = m_vocab.Lookup(s);
            return NGramProbability(rgi, 0, rgi.Length);
        }

        public double NGramProbability(int[] rgi)
        {
            return NGramProbability(rgi, 0, rgi.Length);
        }


        public double NGramProbability(int[] rgi, int iOffset, int iLength)
        {
            string outstr;
            return NGramProbability(rgi, iOffset, iLength, false, out outstr);
        }
        
        /// <summary>
        /// Starts from a base estimate and, for each n-gram order from unigram upward, sets p = q +
        /// bo * p, where q = (Num - Discount) / Denom and bo = Zero * Discount / Denom of the
        /// history. Example: a root with Denom 10 and Zero 4, a token with Num 3, and Discount 0.7
        /// give q = 0.23 and bo = 0.28, so p = 0.23 + 0.28 * 1e-8, or 0.23 + 0.28 * 0.25 = 0.30
        /// with uniform interpolation. A trace of each step goes to outstr only when fVerbose is
        /// set; otherwise outstr is null.
        /// </summary>
        public double NGramProbability(int[] rgi, int iOffset, int iLength, bool fVerbose, out string outstr)
        {
            outstr = null;
            if (iLength < 0 || iOffset < 0)
                return -1.0;

            StringBuilder sb = fVerbose ? new StringBuilder() : null;
            // Calculate backoff along the way.
            int iLast = iOffset + iLength - 1;
            double p = 0.0;
            // An unknown last token that was never trained as a unigram starts at ZeroProb instead
            // of the floor.
            if ((iLength >= 1) && (rgi[iLast] == m_vocab.Unk) && (!HasUnk()))
            {
                p = ZeroProb;
            }
            else
            {
                // The uniform start is one over the root's Zero, the number of distinct trained
                // unigrams.
                p = m_InterpolateWithUniform ? 1.0 / m_lc[TrieRoot].Zero : FloorProb;
            }

            if (fVerbose)
            {
                sb.Append(@"	P() = ");
                if (m_InterpolateWithUniform && p > ZeroProb)
                    sb.Append(String.Format("1/{0} = {1}\n", m_lc[TrieRoot].Zero, p));
                else
                    sb.Append(String.Format(@"{0:0.000}" + "\n", p));
            }

            if (iLength == 0)
            {
                if (fVerbose)
                {
                    sb.Append("\n");
                    outstr = sb.ToString();
                }
                return p;
            }

            // while loop is for back-off, start at higher-order ngrams and lower the order
            // until we get a good estimte. 
            int iOrder = -1;
            // j moves the n-gram start leftward, so each pass covers a longer n-gram ending at
            // iLast, and p from the shorter order feeds the next pass.
            for (int j = iLast; j >= iOffset; --j) // j tracks the beginning of the ngram
            {
                iOrder = (iLast - j + 1);
                // Spans longer than the model order stop here, and iOrder is stepped back to the
                // last order actually used.
                if (iOrder > m_Order)
                {
                    --iOrder;
                    break;
                }
                int ht = TrieRoot;
                for (int i = j; i < iLast; ++i) // find history (ngram minus last token)
                    ht = m_ht.Walk(ht, rgi[i]);

                string strHistory;
                // A history missing from the trie, or never used as one, ends the backoff chain; p
                // keeps the estimate from the shorter order.
                if (ht == m_ht.Nil || m_lc[ht].Denom == 0) { // couldn't find history (ngram minus last token)
                    if (fVerbose)
                    {
                        strHistory = PrintTokens(rgi, j, iOrder - 1);
                        sb.Append(String.Format(@"	Couldn't find history ({0}); exiting loop." + "\n", strHistory));
                    }
                    --iOrder;
                    break; 
                }
                double dbo = NodeComputeBackoff(ht);
                int state = m_ht.Walk(ht, rgi[iLast]);
                double q = 0.0;
                // q stays 0 when the full n-gram is unseen, so p becomes only the backed-off mass
                // bo * p.
                if (state != m_ht.Nil && m_lc[state].Num > 0) 
                    q = (m_lc[state].Num - Discount) / m_lc[ht].Denom;
                // q is probability applied to history for back-off, dbo is probability (from node state in trie)
                double p_old = p;
                p = q + dbo * p;
                if (fVerbose)
                {
                    string sTok = m_vocab[rgi[j + iOrder - 1]];
                    strHistory = PrintTokens(rgi, j, iOrder - 1);
                    sb.Append(String.Format(@"	p({0}|{1}) = {2:0.000} + {3:0.000} * {4:0.000} = {5:0.000}" + "\n",
                        sTok, strHistory, q, dbo, p_old, p));
                    sb.Append(String.Format(@"		q({0}|{1}) = (N({0}) - d)/D({1}) = ({2:0.000} - {3:0.000}) / {4:0.000} = {5:0.000}" + "\n",
                        sTok, strHistory, (state != m_ht.Nil) ? m_lc[state].Num : 0, Discount, m_lc[ht].Denom, q));
                    sb.Append(String.Format(@"		bo({0}) = (Z({0}) * d) / D({0}) = ({1:0.000} * {2:0.000}) / {3:0.000} = {4:0.000}" + "\n",
                        strHistory, m_lc[ht].Zero, Discount, m_lc[ht].Denom, dbo));
                }
            }
            // The penalty multiplies the final score, so with OOVPenalty 1.0 it has no effect.
            if (rgi[iLast] == m_vocab.Unk)       // Unk -- penalty
            {
                p *= OOVPenalty;
                if (fVerbose)
                    sb.Append(String.Format(@"	OOVPenalty = {0}" + "\n", OOVPenalty));
            }
            // Clamping keeps the result positive, so NGramLogprob never takes the log of zero from
            // this path.
            if (p < ZeroProb)
                p = ZeroProb;
            if (fVerbose)
            {
                string sLabel = PrintTokens(rgi, iLast - iOrder + 1, iOrder - 1);
                string sX = m_vocab[rgi[iLast]];
                sb.Append(String.Format(@"Final P({0}|{1}) = {2}" + "\n", sX, sLabel, p));
                outstr = sb.ToString();
            }
            return p;
        }

        #endregion

        #region IBulkYieldNGramProb Members

        public bool canBulk
        {
            get { return false; }
        }

        public void bulkLoad(ICollection<int[]> ngramList, out double[] probs)
        {
            throw new Exception(@"not implemented");
        }

        public void bulkLoad(ICollection<string[]> ngramList, out double[] probs)
        {
            throw new Exception(@"not implemented");
        }
        #endregion
        #region IFlushProabilityCache members
        public void FlushCache()
        {
            // nothing to flush
        }
        #endregion
        #region IVocabMap
        public IVocab Vocab { get { return m_vocab; } }
        #endregion
        #region LanguageModel private helpers
        /// <summary>
        /// Sort record for ARPA export that holds a node's id, label path, depth, probability and
        /// backoff.
        /// </summary>
        private struct NodeInfo : IComparable<NodeInfo>
        {
            public int ID;
            public int Parent;
            public int Depth;
            public int Label;
            public int[] Labels;
            public double Prob;
            public double Backoff;
            /// <summary>
            /// Static and shared by all instances; ToArpaTextFile sets it before sorting because
            /// CompareTo reads token text through it.
            /// </summary>
            public static IVocab s_vocab;
            /// <summary>
            /// Orders by depth first and, within a depth, by the first differing token compared as
            /// text with ordinal comparison, not by id.
            /// </summary>
            public int CompareTo(NodeInfo other)
            {
                int r = Depth - other.Depth;
                if (r != 0) 
                    return r;
                for (int i = 0; i < Depth; ++i)
                {
                    r = Labels[i] - other.Labels[i];
                    if (r != 0)
                        return String.CompareOrdinal(s_vocab[Labels[i]], s_vocab[other.Labels[i]]);
                }
                return 0;
            }
        }

        /// <summary>
        /// Backoff weight of a history node, Zero * Discount / Denom; for example, Zero 2, Denom 5
        /// and Discount 0.7 give 0.28. A node never used as a history returns 1.0, and an id
        /// outside the trie returns -1.0.
        /// </summary>
        double NodeComputeBackoff(int nodeId)
        {
            if (nodeId >= 0 && nodeId < m_ht.Max)
            {
                if (m_lc[nodeId].Denom == 0)
                    return 1.0;
                else
                    return m_lc[nodeId].Zero * Discount / m_lc[nodeId].Denom;
            }
            return -1.0;
        }

        int GetDepth(int i)
        {
            int depth = 0;
            while (i != TrieRoot)
            {
                i = m_ht.Parent(i); ++depth; 
            }
            return depth;
        }

        /// <summary>
        /// Climbs parent links to the root and reverses, so the labels run from the first token of
        /// the n-gram to the last; the root gives an empty array.
        /// </summary>
        int[] GetLabels(int i)
        {
            List<int> l = new List<int>();
            while (i != TrieRoot)
            {
                l.Add(m_ht.Label(i));
                i = m_ht.Parent(i);
            }
            l.Reverse();
            return l.ToArray();
        }
        /// <summary>
        /// Shifts the window left by one and puts the new id last, so the oldest token drops out.
        /// </summary>
        private void Push(int[] rgi, int iNew)
        {
            for (int i = 0; i < rgi.Length - 1; ++i)
                rgi[i] = rgi[i + 1];
            rgi[rgi.Length - 1] = iNew;
        }
        /// <summary>
        /// Formats a value for the given ARPA format: prob clamps to ZeroProb, log10 writes base-10
        /// logs with -99 at or below ZeroProb (0.01 becomes -2.00000000), and other formats print
        /// the number as is.
        /// </summary>
        private string PrintProb(double p, ArpaFormat f)
        {
            string s = @"";
            if (f == ArpaFormat.prob)
            {
                //+1.0, [-0.0 (special for </s> and <s>), -1.0e-99 (when unk assigned 0.0)] => [0.0]
                if (p < ZeroProb)
                    p = ZeroProb;
                s = string.Format(@"{0:0.00000000}", p);
            }
            else if (f == ArpaFormat.log10)
            {
                //0, -99, -99, [p.log10]
                //[-0.0 (special for log10(<s>), log10(</s>)), -1.0e-99 (when unk assigned 0.0 prob) ] => [-99]
                if (p <= ZeroProb)
                    s = @"-99       ";
                else
                    s = string.Format(@"{0:0.00000000}", Math.Log10(p));
            }
            else
            {
                // The count format lands here and prints the raw Num value.
                s = string.Format(@"{0}", p);
            }
            return s;
        }

        #endregion

        public double Discount
        {
            get
            {
                return m_Discount;   // Don't do sanity checking so less code does not have to catch exceptions.
            }
            set
            {
                m_Discount = value;
            }
        }

        public bool InterpolateWithUniform
        {
            get
            {
                return m_InterpolateWithUniform;
            }
            set
            {
                m_InterpolateWithUniform = value;
            }
        }

        public string DebugString { get; set; }

        /// <summary>
        /// Counts for one trie node, indexed by the node id in m_lc.
        /// </summary>
        private class Counts
        {
            public int Num;
            public int Denom;
            public int Zero;
            public Counts() { }
        }

        #region used to find tokenization map (FSMLanguageModel)
        public static void GetTokCodeFileName(string lmFile, out string tokmapFile)
        {
            tokmapFile = lmFile;
            tokmapFile = tokmapFile + @".mmtmcb"; // assume binary LM
        }
        /// <summary>
        /// Turns an LM path into the name of its token-map file and looks it up in searchPaths.
        /// When an '@' appears after the first character, everything from the last '@' on is
        /// dropped and fLocal is false. For example, "a@b" becomes "a" plus the suffix.
        /// </summary>
        public static string GetTokCodeFilePath(string lmFile, List<string> searchPaths, out bool fLocal)
        {
            fLocal = true;
            string tokMapFile = lmFile;
            // An '@' at index 0 is not treated as a separator, so such a name is kept whole.
            int i = tokMapFile.LastIndexOf('@');
            if (i > 0)
            {
                tokMapFile = tokMapFile.Remove(i);
                fLocal = false;
            }
            tokMapFile += @".mmtmcb"; // assume binary LM
            return FileMisc.FindPathToFile(searchPaths, tokMapFile);
        }
        #endregion
    }
}
