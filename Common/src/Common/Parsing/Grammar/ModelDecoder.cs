using System;
using System.Collections.Generic;
using System.Text;
using Common.Text;
using Common.IO;
using Common.Collections;

namespace Common.Parsing
{
    #region Weighted Rule Definition
    /// <summary>
    /// This class stores a single CFG production, with unnormalized weight,
    /// and any number of nonterminal symbols (or preterms, including the
    /// header indicating the preterminal) for parsing.
    /// </summary>
    public class WeightedRule
    {
        /// <summary>Unnormalized weight (typically counts) for this rule.</summary>
        public double weight;
        /// <summary>Nonempty list of nonterminal symbols in the order of the rule.</summary>
        public List<string> nts = new List<string>();
        /// <summary>
        /// Constructor takes a single line (as read from a file) and decodes it.
        /// </summary>
        public WeightedRule(string line)
        {
            // Parse line into nt list, are delimited by a space (' ')
            char[] delimit = new char[] { ' ' };
            // Splitting on single spaces keeps empty tokens, so doubled or trailing spaces change
            // the token count and can fail the length check.
            string[] tok = line.Split(delimit);
            // Three or four tokens: a parent, one or two children, then the weight, e.g. "A B C 4"
            // gives nts [A, B, C] and weight 4. An empty line yields one token and throws.
            if(tok.Length < 3 || tok.Length > 4) 
                throw new Exception(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Poorly formatted rule {0} in grammar file", line));
            int count = 0;
            for (; count < tok.Length - 1; ++count)
                nts.Add(tok[count]);
            // After the loop count is tok.Length - 1, the last token; the invariant culture means
            // the weight must use '.' as its decimal point.
            weight = double.Parse(tok[count],System.Globalization.CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// The other constructor takes an already tokenized rule list and
        /// stores the weight.
        /// </summary>
        /// <param name="toks">A non-empty list of nts with the non-leave first.</param>
        /// <param name="weightArg">The weight of the (presumably new) rule.</param>
        public WeightedRule(string[] toks, double weightArg)
        {
            // Tokens are copied as given with no length check; ToString needs at least one symbol.
            for(int tok=0; tok<toks.Length; ++tok)
                nts.Add(toks[tok]);
            weight = weightArg;
        }
        /// <summary>
        /// The string with the parent first and weight last.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(nts[0]);
            sb.Append(" -> ");
            // Each child is followed by a space, so [A, B, C] with weight 4 prints "A -> B C  :
            // 4".
            for(int nt=1; nt<nts.Count; ++nt) {sb.Append(nts[nt]); sb.Append (" ");}
            sb.Append(" : "); sb.Append(weight);
            return sb.ToString();
        }
        /// <summary>
        /// How many non-leave nonterminals are there
        /// (1 unary -> preterm, 2 for binary, 0 for top,
        /// though this can be larger).
        /// </summary>
        public int Size()
        {
            // Number of children: 1 for unary, 2 for binary.
            return nts.Count - 1;
        }
        /// <summary>
        /// Simple code to find the identified root node,
        /// i.e., the only non-terminal and non-preterm which
        /// never is the child of a rule.  The rules list 
        /// should be list.
        /// </summary>
        /// <param name="rules">A list of rules defining nt ->nt* tag.</param>
        /// <returns>Tag of the top nonterminal node.</returns>
        /// <remarks>This may fail to catch error conditions where there are
        /// unconnected rules.</remarks>
        public static string FindTop(IList<WeightedRule> rules)
        {
            // Maps each symbol to whether it has appeared as a child (position above 0) in any
            // rule.
            Dictionary<string,bool> nts = new Dictionary<string,bool>();
            foreach(WeightedRule rule in rules)
                for(int count=0; count<rule.nts.Count; ++count)
                {
                    if(!nts.ContainsKey(rule.nts[count]))
                        nts.Add(rule.nts[count],false);
                    // Once a symbol is marked as a child it stays marked, whatever order the rules
                    // arrive in.
                    if(!nts[rule.nts[count]] && count>0)
                        nts[rule.nts[count]] = true;
                }
            string sTop = "";
            // Exactly one symbol may never appear as a child; none or several throws.
            foreach(KeyValuePair<string,bool> pair in nts)
                if(!pair.Value)
                {
                    if(sTop=="")
                        sTop = pair.Key;
                    else
                        throw new Exception("Error, two prospective top nodes " +
                            sTop + " and " + pair.Key);
                }
            if(sTop=="") throw new Exception("Error loading grammar, no top found");
            return sTop;
        }
        /// <summary>
        /// For each nonterminal that seems to unary produce another
        /// terminal, find all unary chains in the rule set, and collapses them
        /// into a single rule (in case there was a chain A -> B, B->C with
        /// also a rule A -> C, this still minimizes the latter rule).
        /// We need to create new rules by collapsing these nonterminals, 
        /// bu the weight is adjusted by the rule identified in didSingles by:
        /// w(n1 -> n3) = w(n1 -> n2 -> n3) / w(n1) = w(n1 -> n2) w(n2 -> n3) / w(n1)
        /// </summary>
        /// <param name="lRules">List of unary rules of length at least 2 (in number
        /// of nonterminals used).</param>
        /// <param name="didSingles">Weight of singles lookup for relativized weights.</param>
        /// <param name="v">The vocab to encode strings into to evaluate collapsability.</param>
        /// <param name="unaryMap">For the parser to collapse unary into a single production.</param>
        /// <remarks>We use the didSingles because the total weights of single rules 
        /// should not be lost in this process (we want to keep the same 
        /// probabilities p(w|P).</remarks>
        public static List<WeightedRule> UnaryClosure(IList<WeightedRule> lRules, 
            Dictionary<int,double> didSingles, Vocab v, UnaryMapper unaryMap)
        {
            List<WeightedRule> lNewRules = new List<WeightedRule>();

            // First, we create connections nts[0] -> nts[-1], for 
            // use in the UnaryClosure later
            List<List<ScoredItem<int>>> llUnaryLinks = new List<List<ScoredItem<int>>>();
            int iMaxParent = 0;
            int iMaxChild = 0;
            foreach(WeightedRule rule in lRules)
                if(rule.nts.Count==2) // unary, but some structures have multiple nts e.g., A -> B C U.
                {
                    int iParent = v.Encode(rule.nts[0]);
                    int iChild = v.Encode(rule.nts[1]);
                    iMaxParent = Math.Max(iMaxParent, iParent+1);
                    iMaxChild = Math.Max(iMaxChild, iChild+1);
                    // Every unary parent needs an entry in didSingles, or this indexer throws
                    // KeyNotFoundException.
                    double dNormalizer = didSingles[iParent];
                    while(llUnaryLinks.Count <= iParent) llUnaryLinks.Add(new List<ScoredItem<int>>());
                    // Stores log(weight / parent count), the log conditional probability of this
                    // unary step; weight 2 under a parent counted 4 gives log 0.5.
                    llUnaryLinks[iParent].Add(new ScoredItem<int>(iChild,Math.Log(rule.weight/dNormalizer)));
                }
            // The per-parent arrays are indexed by child ids and also by the start symbol itself,
            // so they must cover every parent id too.
            iMaxChild = Math.Max(iMaxChild, iMaxParent);

            // Collect all possible unary closures
            // Left parent A, right child B, dW is the weight of the right-recursive closure from A -> B
            // . When we're done, we have a partial map of maximal unary productions (i.e., from the upper-most to lowest nonterminals).
            List<int> lYieldChain;
            for (int rule = 0; rule < iMaxParent; rule++) {
                if (llUnaryLinks[rule] != null) {
                    double[] dWeights = new double[iMaxChild];
                    List<int>[] lChains = new List<int>[iMaxChild];
                    for (int w = 0; w < iMaxChild; w++)
                        dWeights[w] = double.NegativeInfinity;

                    // Breadth-first search for all possible unary productions from this nonterminal.
                    PriorityQueue<ScoredItem<List<int>>> queue = new PriorityQueue<ScoredItem<List<int>>>();
                    // The search starts from the parent alone at score 0 (log 1); that one-symbol
                    // chain is skipped when rules are emitted, so no A -> A rule comes out.
                    queue.Enqueue(new ScoredItem<List<int>>(new List<int>(new int[] {rule}), 0.0));
                    ScoredItem<List<int>> si;
                    int iLast;
                    while (queue.TryDequeue(out si)) {
                        iLast = si.Item[si.Item.Count - 1];
                        // The first chain the queue yields for a symbol fixes its weight and path;
                        // later chains reaching the same symbol are dropped, which also keeps
                        // cycles from looping.
                        if (lChains[iLast] == null) {
                            dWeights[iLast] = si.Score;
                            lChains[iLast] = new List<int>(si.Item);
                            // Only ids below iMaxParent have a slot in llUnaryLinks; a symbol seen
                            // only as a child ends its chain here.
                            if (iLast < iMaxParent && llUnaryLinks[iLast] != null)
                                foreach (ScoredItem<int> sib in llUnaryLinks[iLast])
                                    if (lChains[sib.Item] == null) {
                                        lYieldChain = new List<int>(si.Item);
                                        lYieldChain.Add(sib.Item);
                                        // Chain scores add logs, so step probabilities multiply: A
                                        // -> B at log 0.5 then B -> C at log 0.5 gives A -> B -> C
                                        // at log 0.25.
                                        queue.Enqueue(new ScoredItem<List<int>>(lYieldChain, sib.Score + si.Score));
                                    }
                        }
                    }

                    // Add the unary chain productions that have not already been added
                    for (int chain = 0; chain < iMaxChild; chain++)
                        if (lChains[chain] != null && lChains[chain].Count > 1) {
                            // This weight is a log probability, not a raw count like rules read
                            // from file. Direct unary rules reappear here as two-symbol chains.
                            lNewRules.Add(new WeightedRule(new string[] { v[lChains[chain][0]], v[lChains[chain][lChains[chain].Count - 1]] }, dWeights[chain]));
                            // Within one call each (parent, child) pair comes up once, but a pair
                            // already held by the mapper makes this throw.
                            unaryMap.AddTransformation(lChains[chain]);
                        }
                }
            }
            return lNewRules;
        }

        /// <summary>
        /// Loads the file with rule productions into this grammar,
        /// and loads parent probability estimates into the singles Dictionary.
        /// For loading modtrees, this also transforms rules with many children into
        /// binary rules with intermediate parents to keep a binary grammar.
        /// </summary>
        /// <param name="fname">Filename containing grammar.</param>
        /// <param name="rules">List to append these rules to.</param>
        /// <param name="voc">The vocab to encode this vocabulary.</param>
        public static void LoadRules(string fname, List<WeightedRule> rules, 
            Dictionary<int,double> singles, IVocab voc)
        {
            LoadRules(FileEnum.GetLines(fname), rules, singles, voc);
        }
        /// <summary>
        /// Loads the file with rule productions into this grammar,
        /// and loads parent probability estimates into the singles Dictionary.
        /// For loading modtrees, this also transforms rules with many children into
        /// binary rules with intermediate parents to keep a binary grammar.
        /// </summary>
        /// <param name="lines">Enumerator with each rule on a new line.</param>
        /// <param name="rules">List to append these rules to.</param>
        /// <param name="voc">The vocab to encode this vocabulary.</param>
        /// <param name="singles">Dictionary containing parent counts (as doubles).</param>
        public static void LoadRules(IEnumerable<string> lines, List<WeightedRule> rules,
            Dictionary<int, double> singles, IVocab voc)
        {
            char [] tab_delim = new char [] {'\t'};
            foreach (string line in lines) {
                // A tab marks a "symbol<TAB>count" entry feeding singles; any other line,
                // including an empty one, must parse as a space-separated rule.
                if (line.Contains("\t"))
                {
                    string[] toks = line.Split(tab_delim);
                    if (toks.Length != 2)
                        throw new Exception("Poorly formatted symbol entry: " + line);
                    // A parse failure here is thrown before the try, so it is not wrapped with the
                    // symbol name.
                    double d = double.Parse(toks[1],System.Globalization.CultureInfo.InvariantCulture);
                    try {
                        // The first count for a symbol is kept; later counts for it are only
                        // logged.
                        if (!singles.ContainsKey(voc.Encode(toks[0])))
                            singles.Add(voc.Encode(toks[0]), d);
                        else
                            Utils.Logger.WriteLine("Warning: conflating counts in singles for '{0}', hopefully you aren't calculating any probabilities with these!", toks [0]);
                    } catch (Exception exc) {
                        throw new Exception ("Error adding '" + toks [0] + "' to singles", exc);
                    }
                }
                else {
                    WeightedRule rule = new WeightedRule(line);
                    rules.Add(rule);
                }
            }
        }
    }
    #endregion
    #region Unary mapper
    /// <summary>
    /// Implements a simple data structure to find unary productions from a parent identified
    /// by a (int parentSymbol, int childSymbol) quad.  Returns the sequence of symbols in between
    /// these if a mapping exists that was added by AddTransformation, a non-null list with top
    /// node first.  Also supports AddTransformation (where the nodes on the chain are in the ]
    /// same order as returned by GetMiddleSymbols.
    /// </summary>
    public class UnaryMapper
    {
        private struct UnaryKey
        {
            public UnaryKey(int s1, int s2) {S1 = s1; S2 = s2;}
            private readonly int S1;
            private readonly int S2;
            public override bool Equals(object obj) { 
                if (!(obj is UnaryMapper.UnaryKey))
                    return false; 
                UnaryKey key = (UnaryKey)obj; 
                if (S1 != key.S1) return false;
                if (S2 != key.S2) return false; 
                return true; 
            }
            /// <summary>
            /// int.GetHashCode is the value itself, so (2, 5) hashes to 2 * 37 + 5 = 79; overflow
            /// wraps in the default unchecked context.
            /// </summary>
            public override int GetHashCode() { return (S1.GetHashCode() * 37) + S2.GetHashCode(); }
        }
        /// <summary>
        /// Hidden so every mapper has a vocab, which the string overloads need.
        /// </summary>
        private UnaryMapper() { }

        /// <summary>The constructor takes a vocab to create strings.</summary>
        public UnaryMapper(IVocab v) { m_voc = v; }
        /// <summary>Adds the given transformation (with the in-between symbols ordered parent first).</summary>
        public void AddTransformation(List<int> lUnaryChain) {
            // Two-symbol chains have nothing in between and are not stored; lookups for them get
            // an empty list.
            if(lUnaryChain.Count > 2) {
                UnaryKey key = new UnaryKey(lUnaryChain[0], lUnaryChain[lUnaryChain.Count - 1]);
                // Drops both ends: [A, B, C, D] is stored under (A, D) as [B, C].
                List<int> lChain = lUnaryChain.GetRange (1, lUnaryChain.Count - 2);
                // Dictionary.Add throws ArgumentException if this (parent, child) pair already has
                // a chain.
                m_transformations.Add (key, lChain);
            }
        }
        /// <summary>Adds the transformation (with the in-between symbols ordered parent first).</summary>
        public void AddTransformation(List<string> lUnaryChain) {
            List<int> llookupChain = new List<int>();
            foreach (string sym in lUnaryChain) {
                llookupChain.Add (m_voc[sym]);
            }
            AddTransformation(llookupChain);
        }

        /// <summary>Searches for symbols in between sParent and sChild.</summary>
        /// <returns>An empty list if the pair has no mapping, or a list with the symbols in between
        /// the (maximal) parent symbol and the child symbol.</returns>
        public List<string> GetMiddleSymbols(string sParent, string sChild) {
            int iParent = m_voc[sParent];
            int iChild = m_voc[sChild];
            List<int> liChain = GetMiddleSymbols(iParent, iChild);
            List<string> lsChain = new List<string>();
            foreach (int i in liChain) {
                lsChain.Add (this.m_voc[i]);
            }
            return lsChain;
        }

        /// <summary>Takes a (parent, child) and returns a nonnull, possibly empty list
        /// of all symbols in between the parent and child.</summary>
        public List<int> GetMiddleSymbols(int iParent, int iChild) {
            UnaryKey key = new UnaryKey(iParent, iChild);
            List<int> llChain;
            if (m_transformations.TryGetValue (key, out llChain)) {
                // The stored list itself is returned, so changing it changes the mapping.
                return llChain;
            }
            // A fresh empty list on every miss, never null.
            return new List<int>();
        }

        Dictionary<UnaryKey,List<int>> m_transformations = new Dictionary<UnaryKey,List<int>>();
        IVocab m_voc;
    }
    #endregion
}
