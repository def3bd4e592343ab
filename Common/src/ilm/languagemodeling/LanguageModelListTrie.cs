/*
 * Builds and scores a backoff n-gram language model whose counts live in a trie. AddSentence pads
 * each sentence with the begin marker, slides a window of Order token ids over it and the end
 * marker, and AddNGram records every suffix of each window. Each trie node id selects a Counts
 * entry in m_lc. NGramLogprob walks the same trie from the empty context to the longest known one,
 * mixing discounted counts with backoff mass at each level. SaveLM and LoadLM move vocabulary,
 * trie shape and counts through a text file, and rely on counts being written in the order the
 * nodes are recreated.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

using Common.Text;
using Common.IO;
using Common.Collections;
using Common.Utils;

namespace Common.LanguageModeling
{
    /*
     * This class implements essentially Kneser-Ney backoff smoothing with constant discount.
     * 
     * We're uses * for the current token, and w1 ... w2-1 for the preceding tokens.
     * 
                     N(w1w2...w1w2*)-D
pref(w1w2...w1w2*) = ------------------- * 1(N(w1w2...w1w2*) > 0)
                         N(w1w2...w1w2)  

                    / 1(N(w1w2x) = 0)
                    |--------------------------
      alpha(w1w2) = |D(w1w2)
                    | -----------------
                    \ N(w1w2)


P(w1w2*) = pref(w1w2*) + alpha(w1w2) P(w2*)

                 N(w1w2*)-D        #(w1w2x) D
P(w1w2*) = ------------------- + --------------- P(w2*)
                 N(w1w2x)        #(w1w2x) N(w1w2)

     */
    public class LanguageModelListTrie : ILanguageModel, IDisposable
    {
        /// <summary>
        /// Vocabulary ids of the begin and end markers, taken in the constructor; AddSentence fills
        /// the first window with Pre and closes each sentence with Post.
        /// </summary>
        private int Pre;
        private int Post;

        /// <summary>
        /// Natural log of OOVPenalty, so NGramLogprob can add it straight to a log probability.
        /// </summary>
        private double m_dLogOOVPenalty;
        public LMTokenType LMTokenType { get; set; }

        private String m_ContextId = "LanguageModelListTrie_CId"; 

        /// <summary>
        /// Length of the token window AddSentence slides over a sentence, and so the longest n-gram
        /// stored; it must be at least 1, since Push writes to index Length - 1.
        /// </summary>
        public int Order = 3;
        /// <summary>
        /// Subtracted from each seen count. The removed amount, D times the number of distinct
        /// continuations over Denom, becomes the backoff weight; since Denom is the sum of the
        /// children's Num, the two parts sum to 1 when the lower-order distribution does.
        /// </summary>
        public double Discount = 0.7;
        private Vocab m_vocab = new Vocab();
        /// <summary>
        /// Trie of token ids; a node's id indexes m_lc, and node 0 is used as the root, the empty
        /// context.
        /// </summary>
        private ListTrie m_ht = new ListTrie();

        /// <summary>
        /// Counts per trie node, grown on demand by AddNGram so that every node id the trie returns
        /// has an entry.
        /// </summary>
        private List<Counts> m_lc = new List<Counts>();

        public LanguageModelListTrie()
        {
            Pre = m_vocab[BeginBoundaryMarker];
            Post = m_vocab[EndBoundaryMarker];
        }

        public string ContextId
        {
            get { return m_ContextId; }
            set { m_ContextId = value; }
        }

        #region training
        public void TrainFromFile(string sFilename)
        {
            foreach (string line in FileEnum.GetLines(sFilename))
            {
                AddSentence(WhitespaceTokenize.Tokens(line));
            }
        }

        public void Train(IEnumerable<IEnumerable<string>> lls)
        {
            foreach (IEnumerable<string> ls in lls)
            {
                AddSentence(ls);
            }
        }

        /// <summary>
        /// Starts from a window of Order begin markers. With Order 3 and the sentence a b, the
        /// windows counted are &lt;s&gt; &lt;s&gt; a, &lt;s&gt; a b and a b &lt;/s&gt;; an empty
        /// sentence still adds &lt;s&gt; &lt;s&gt; &lt;/s&gt;.
        /// </summary>
        public void AddSentence(IEnumerable<string> ls)
        {
            int[] rgi = new int[Order];
            for (int i = 0; i < Order; i++)
            {
                rgi[i] = Pre;
            }

            foreach (string s in ls)
            {
                Push(rgi, m_vocab[s]);
                AddNGram(rgi);
            }

            Push(rgi, Post);
            AddNGram(rgi);
        }

        /// <summary>
        /// Shifts every id one place left, dropping the oldest, and puts iNew in the last slot.
        /// </summary>
        private void Push(int[] rgi, int iNew)
        {
            for (int i = 0; i < rgi.Length - 1; i++)
            {
                rgi[i] = rgi[i + 1];
            }
            rgi[rgi.Length - 1] = iNew;
        }

        /// <summary>
        /// Records the window's last token under each of its contexts, longest first: for i = 0 the
        /// context is rgi[0..n-2], for i = n-1 it is empty. Each pass adds to the context's Denom
        /// and the n-gram's Num, and to the context's Zero only when that n-gram is new. The early
        /// return means a shorter suffix is counted only the first time a longer n-gram ending in
        /// it appears, so lower orders count distinct left extensions, as Kneser-Ney uses.
        /// </summary>
        public void AddNGram(int[] rgi)
        {
            int iCur = 0;       // root: empty context
            // Makes sure the root has a Counts entry before its Denom is touched.
            while (m_lc.Count <= iCur)
            {
                m_lc.Add(new Counts());
            }

            // add all possible contexts for this n-gram
            for (int i = 0; i < rgi.Length; i++)
            {
                // walk down the tree to the node for the context
                int iListRoot = 0;
                // Add is used for the path too, so context nodes that do not exist yet are created
                // and their ids returned.
                for (int j = i; j < rgi.Length - 1; j++)
                {
                    iListRoot = m_ht.Add(iListRoot, rgi[j]);
                }
                int iList = m_ht.Add(iListRoot, rgi[rgi.Length - 1]);
                while (m_lc.Count <= iList)
                {
                    m_lc.Add(new Counts());
                }

                // count this n-gram in the denominator of its context
                m_lc[iListRoot].Denom++;

                // if this node was already non-zero, we're done
                if (++m_lc[iList].Num != 1)
                {
                    return;
                }

                // otherwise, increment zero count
                m_lc[iListRoot].Zero++;
            }
        }
        #endregion

        #region i/o

        /// <summary>
        /// Reads the format SaveLM writes: a word count and the words, encoded in file order; the
        /// trie as a preorder list; then one Num Denom Zero line per node. Counts are appended by
        /// position, so the k-th count line becomes the entry for node id k.
        /// </summary>
        public void LoadLM(String sFile)
        {
            using (StreamReader sr = new StreamReader(sFile))
            {
                // load vocabulary
                m_vocab = new Vocab();
                int iVocab = int.Parse(sr.ReadLine());
                for (int i = 0; i < iVocab; i++)
                {
                    m_vocab.Encode(sr.ReadLine());
                }

                // load trie
                m_ht = new ListTrie();
                Stack<int> stackiCur = new Stack<int>();

                // The first trie line is the root's own id, checked against the new trie's Root so
                // that children land under the right node.
                int iNilEncoding = int.Parse(sr.ReadLine());
                if (iNilEncoding != m_ht.Root)
                {
                    throw new Exception("bad trie serialization");
                }

                stackiCur.Push(m_ht.Root);
                // A non-empty line is a child label added under the node on top of the stack,
                // which it then replaces as top; an empty line closes the top node. Reading stops
                // once the root itself is closed.
                while (stackiCur.Count > 0)
                {
                    String s = sr.ReadLine();
                    if (s.Length == 0)
                    {
                        stackiCur.Pop();
                    }
                    else
                    {
                        int i = int.Parse(s);
                        int iNew = m_ht.Add(stackiCur.Peek(), i);
                        stackiCur.Push(iNew);
                    }
                }
                
                // read the counts
                iVocab = int.Parse(sr.ReadLine());
                // The count read just above is used as the list capacity; entries follow in the
                // node order SaveLM wrote.
                m_lc = new List<Counts>(iVocab);
                for (int i = 0; i < iVocab; i++)
                {
                    string[] rgs = sr.ReadLine().Split(' ');
                    Counts c = new Counts();
                    c.Num = int.Parse(rgs[0]);
                    c.Denom = int.Parse(rgs[1]);
                    c.Zero = int.Parse(rgs[2]);
                    m_lc.Add(c);
                }
            }
        }

        /// <summary>
        /// Writes the vocabulary by id, the trie through WriteTrie, and then the counts reordered
        /// by liNodes so they match the order in which LoadLM recreates the nodes.
        /// </summary>
        public void SaveLM(String sFile)
        {
            using (StreamWriter sw = new StreamWriter(sFile))
            {
                // write out vocab
                sw.WriteLine(m_vocab.Count);
                for (int i = 0; i < m_vocab.Count; i++)
                {
                    sw.WriteLine(m_vocab[i]);
                }

                // write out trie
                List<int> liNodes = new List<int>();
                WriteTrie(sw, m_ht.Root, liNodes);

                // write out list of counts, in the order LoadLM adds the nodes
                sw.WriteLine(m_lc.Count);
                for (int i = 0; i < m_lc.Count; i++)
                {
                    Counts c = m_lc[liNodes[i]];
                    sw.WriteLine("{0} {1} {2}", c.Num, c.Denom, c.Zero);
                }
            }
        }

        /// <summary>
        /// Writes a preorder walk: the node's label (the root writes its own id), its children, a
        /// blank line closing it, then its later siblings. For a root R with children a, which has
        /// child c, and b, the lines are R, a, c, blank, blank, b, blank, blank; liNodes collects
        /// nodes in the same order.
        /// </summary>
        private void WriteTrie(StreamWriter sw, int iCur, List<int> liNodes)
        {
            if (iCur == m_ht.Nil)
            {
                return;
            }

            sw.WriteLine(iCur == m_ht.Root ? iCur : m_ht.Label(iCur));
            liNodes.Add(iCur);

            WriteTrie(sw, m_ht.FirstChild(iCur), liNodes);
            sw.WriteLine();

            WriteTrie(sw, m_ht.NextSibling(iCur), liNodes);
        }

        #endregion

        #region probabilities

        public void Dispose()
        {
        }
 
        public string BeginBoundaryMarker { get { return "<s>"; } }

        public int BeginBoundaryMarkerID { get { return m_vocab[BeginBoundaryMarker]; } }

        public String EndBoundaryMarker { get { return "</s>"; } }

        public int EndBoundaryMarkerID { get { return m_vocab[EndBoundaryMarker]; } }

        /// <summary>
        /// Set and read as a plain factor but kept as its log, so a value of 1 adds nothing.
        /// </summary>
        public double OOVPenalty
        {
            get
            {
                return Math.Exp(m_dLogOOVPenalty);
            }
            set
            {
                m_dLogOOVPenalty = Math.Log(value);
            }
        }

        public int NGramOrder
        {
            get { return Order; }
        }


        public bool IsTokenOOV(String s)
        {
            return !m_vocab.IsInVocab(s);
        }

        /// <summary>
        /// Maps tokens with Lookup rather than the indexer used in training; an id of -1 in the
        /// last position makes NGramLogprob add the OOV penalty.
        /// </summary>
        public double NGramLogprob(ICollection<string> isToks)
        {
            int[] rgi = new int[isToks.Count];
            int i = 0;
            foreach (string s in isToks)
            {
                rgi[i++] = m_vocab.Lookup(s);
            }

            return NGramLogprob(rgi);
        }

        public int LongestKnownContextSuffix(int[] rgi)
        {
            return LongestKnownContextSuffix(rgi, 0, rgi.Length);
        }

        /// <summary>
        /// Tries suffixes of the range from longest to shortest and returns the length of the first
        /// one that is in the trie and has served as a context (Denom &gt; 0), else 0. For a b c it
        /// checks a b c, then b c, then c.
        /// </summary>
        public int LongestKnownContextSuffix(int[] rgi, int iOffset, int iLength)
        {
            for (int st = 0; st < iLength; st++)
            {
                // walk through tree
                int iList = 0;
                for (int i = st; i < iLength; i++)
                {
                    iList = m_ht.Walk(iList, rgi[i + iOffset]);
                    if (iList == m_ht.Nil)
                    {
                        break;
                    }
                }

                if (iList != m_ht.Nil && m_lc[iList].Denom > 0)
                {
                    return iLength - st;
                }
            }

            return 0;
        }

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

        public double NGramLogprob(int[] rgi)
        {
            return NGramLogprob(rgi, 0, rgi.Length);
        }

        /// <summary>
        /// Treats the last token as the word w and the ones before it as its context. Moves from
        /// the empty context toward longer ones, at each level setting p to (N(ctx w) -
        /// D)/Denom(ctx) when ctx w was seen, plus Zero(ctx)*D/Denom(ctx) times the previous p. It
        /// stops at the first context missing from the trie or never used.
        /// </summary>
        public double NGramLogprob(int[] rgi, int iOffset, int iLength)
        {
            int iCur = 0;
            // Floor below the unigram level, so a word never seen gets the root's backoff weight
            // times this value instead of zero.
            double dProb = 1e-8;
            double dPenalty = 0;

            if (rgi[iOffset + iLength - 1] == -1) 
            {
                dPenalty = m_dLogOOVPenalty;
            }

            for (int k = iOffset + iLength - 1; k >= iOffset; k--)
            {
                // get the node for the context w1...wn
                int iCtxt = iCur;
                for (int i = k; i < iOffset + iLength - 1; i++)
                {
                    iCtxt = m_ht.Walk(iCtxt, rgi[i]);
                }

                // find the most specific backoff node under w1...
                int iBackoff = m_ht.Walk(iCtxt, rgi[iOffset + iLength - 1]);

                // stop when there's no context for the rest of the backoff chain
                if (iCtxt == m_ht.Nil || m_lc[iCtxt].Denom == 0)
                {
                    break;
                }

                // calculate Kneser-Ney as shown above.
                double dSpuriouslyNonZeroW1 = 0;

                if (iBackoff != m_ht.Nil && m_lc[iBackoff].Num > 0)
                {
                    dSpuriouslyNonZeroW1 = (m_lc[iBackoff].Num - Discount) / m_lc[iCtxt].Denom;
                }

                double dSpuriouslyZeroW1 =
                    m_lc[iCtxt].Zero * Discount * dProb / m_lc[iCtxt].Denom;

                // With D 0.7, a root with Denom 10 and Zero 4, and Num 3 for w, the unigram level
                // gives 0.23 plus 4*0.7*1e-8/10; if context a then has Denom 5, Zero 2 and a w is
                // unseen, p becomes 2*0.7/5 * 0.23, about 0.0644.
                dProb = dSpuriouslyNonZeroW1 + dSpuriouslyZeroW1;
            }

            // The OOV term is 0 unless the predicted id was -1.
            return dPenalty + Math.Log(dProb);
        }

        public bool canBulk
        {
            get { return false; }
        }

        public void bulkLoad(ICollection<int[]> ngramList, out double[] probs)
        {
            throw new Exception("not implemented");
        }

        public void bulkLoad(ICollection<string[]> ngramList, out double[] probs)
        {
            throw new Exception("not implemented");
        }


        public void FlushCache()
        {
            // do nothing
        }

        public void FlushVocabMap()
        {
        }

        public IVocab Vocab { get { return m_vocab; } }

        /// <summary>
        /// Repeats the NGramLogprob calculation level by level, but returns a probability rather
        /// than a log, leaves out the OOV penalty, and writes each discounted term, backoff weight
        /// and mixed value to tw in a TeX-like notation.
        /// </summary>
        public double VerboseProbability(int[] rgi, int iOffset, int iLength, TextWriter tw)
        {
            int iCur = 0;
            double dProb = 1e-8;

            for (int k = iOffset + iLength - 1; k >= iOffset; k--)
            {
                // Length of the n-gram at this level: 1 for the word alone, one more for each
                // context token.
                int iContextOrder = iOffset + iLength - k;

                // get the node for the context w1...wn
                int iCtxt = iCur;
                for (int i = k; i < iOffset + iLength - 1; i++)
                {
                    iCtxt = m_ht.Walk(iCtxt, rgi[i]);
                }

                // find the most specific backoff node under w1...
                int iBackoff = m_ht.Walk(iCtxt, rgi[iOffset + iLength - 1]);

                if (iCtxt == m_ht.Nil || m_lc[iCtxt].Denom == 0)
                {
                    tw.WriteLine("Couldn't find context {0}; exiting loop.", PrintTokens(rgi, k, iOffset + iLength - k - 1));
                    break;
                }

                string sCtxt = PrintTokens(rgi, k, iOffset + iLength - k - 1);
                // The next-shorter context, starting one token after k; at the first level its
                // length is -1, so PrintTokens returns an empty string.
                string sBackoffCtxt = PrintTokens(rgi, k + 1, iOffset + iLength - k - 2);
                string sBackoff = PrintTokens(rgi, k, iOffset + iLength - k);
                string sW = m_vocab[rgi[iOffset + iLength - 1]];

                double dSpuriouslyNonZeroW1 = 0;
                if (iBackoff != m_ht.Nil && m_lc[iBackoff].Num > 0)
                {
                    dSpuriouslyNonZeroW1 = (m_lc[iBackoff].Num - Discount) / m_lc[iCtxt].Denom;
                    tw.WriteLine(@"\pi_{0}({1}|{2}) = (N({3}) - d)/D({2}) = ({4} - {5}) / {6} = {7:0.000000}", 
                        iContextOrder, sW, sCtxt, sBackoff, m_lc[iBackoff].Num, Discount, m_lc[iCtxt].Denom,
                        dSpuriouslyNonZeroW1);
                }
                else
                {
                    tw.WriteLine(@"\pi_{0}({1}|{2}) = 0 since N({3}) = 0", iContextOrder, sW, sCtxt, sBackoff);
                }

                // The backoff weight alone; the earlier probability is multiplied in below, giving
                // the same value as in NGramLogprob.
                double dSpuriouslyZeroW1 =
                    m_lc[iCtxt].Zero * Discount / m_lc[iCtxt].Denom;

                tw.WriteLine(@"\alpha_{0}({1}) = (Z({1}) * d) / D({1}) = ({2} * {3}) / {4} = {5:0.000000}",
                    iContextOrder - 1, sCtxt, m_lc[iCtxt].Zero, Discount, m_lc[iCtxt].Denom,
                    dSpuriouslyZeroW1);

                double dOldProb = dProb;
                dProb = dSpuriouslyNonZeroW1 + dSpuriouslyZeroW1 * dProb;

                tw.WriteLine(@"p_{0}({1}|{2}) = \pi_{0}({1}|{2}) + \alpha_{3}({2}) * p_{3}({1}|{4}) = {5:0.000000} + {6:0.000000} * {7:0.000000} = {8:0.000000}",
                    iContextOrder, sW, sCtxt, iContextOrder - 1, sBackoffCtxt, dSpuriouslyNonZeroW1, dSpuriouslyZeroW1,
                    dOldProb, dProb);
                tw.WriteLine();
            }

            tw.WriteLine(@"-------- final prob = {0:0.000000}", dProb);

            return dProb;
        }

        /// <summary>
        /// Joins the words for p ids starting at iStart with single spaces; p of 0 or less gives an
        /// empty string.
        /// </summary>
        private String PrintTokens(int[] rgi, int iStart, int p)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < p; i++)
            {
                if (i > 0)
                {
                    sb.Append(' ');
                }
                sb.Append(m_vocab[rgi[iStart + i]]);
            }
            return sb.ToString();
        }
        #endregion

        public string DebugString { get; set; }


        /// <summary>
        /// Counts for one trie node, which stands for a token sequence both as an n-gram, counted
        /// in Num, and as a context for longer ones: Denom is the sum of Num over its children, and
        /// Zero is how many children have a non-zero Num, the distinct following tokens.
        /// </summary>
        private class Counts
        {
            public int Num;
            public int Denom;
            public int Zero;
        }
    }
}
