/*
 * Turns productions and parse trees into bags of integer features and scores them as sums of
 * feature weights. Feature names come from extractors picked by keyword strings; each extractor
 * builds names from vocabulary labels passed through a label decoder. m_featureCodes maps those
 * names to integer codes, and the codes index m_featureWeights. Weights are set one at a time,
 * loaded by Read from a tab-separated file, or taken from a trained MLEGrammar, in which case each
 * preterminal weight is split between a word-class feature and a remainder. Local extractors see
 * one production, context extractors also see its span in the sentence, and n-gram extractors see
 * the whole token list.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

using Common.Collections;
using Common.IO;
using Common.Text;


namespace Common.Parsing
{
    /// <summary>
    /// Feature extractor for productions.
    /// </summary>
    public class ProductionFeatures
    {
        /// <summary>
        /// Vocabulary that turns production labels and token codes into the strings that feature
        /// names are built from.
        /// </summary>
        private IVocab m_symbolCodes;
        /// <summary>
        /// Maps feature names to codes, and each code is an index into m_featureWeights.
        /// </summary>
        private Vocab m_featureCodes;

        /// <summary>
        /// Feature weights indexed by code. SetFeatWeight grows the list on demand, and FWeight
        /// reads any code past the end as 0.
        /// </summary>
        private List<double> m_featureWeights;

        /// <summary>
        /// Extractors that need only the production itself, or the whole terminal list in the case
        /// of n-grams.
        /// </summary>
        private List<IExtractor> m_extractors;

        /// <summary>
        /// Extractors that also need the production's span and the sentence tokens; only _ntcon_
        /// and _ntconfreq_ add to this list.
        /// </summary>
        private List<IExtractor> m_contextExtractors;

        /// <summary>
        /// Creates an empty feature set with no extractors.
        /// Extractors can be added by adding strings to selectedFeatures
        /// </summary>
        public ProductionFeatures(IVocab symbols)
            : this(symbols, "")
        {
        }
        /// <summary>
        /// Holds every keyword string selected so far, joined by spaces. Write saves it as the
        /// first line so that Read can rebuild the same extractors. The field initializer runs
        /// before the constructor body, so SelectFeatureExtractors always appends to a non-null
        /// string.
        /// </summary>
        private string m_selectedFeatures = "";

        public ProductionFeatures(IVocab symbols, string selectedFeatures)
        {
            m_symbolCodes = symbols;
            m_extractors = new List<ProductionFeatures.IExtractor>();
            m_contextExtractors = new List<ProductionFeatures.IExtractor>();
            SelectFeatureExtractors(selectedFeatures);
            m_featureCodes = new Vocab();
            m_featureWeights = new List<double>();
        }

        /// <summary>
        /// Creates and loads symbolCodes and featureWeights from a trained MLEGrammar.
        /// </summary>
        /// <param name="g"> The trained MLE grammar. </param>
        public ProductionFeatures(MLEGrammar g)
        {
            // The extractor set is fixed to the equivalents of _prods_ and _wordcl_, and
            // m_selectedFeatures is set to match, so a file saved by Write reloads with the same
            // extractors.
            ILabelDecoder ldDefault = new LDBase();
            ILabelDecoder ldStripUnary = new LDWordClass();

            IExtractor extProd = new ExtAllProductions(g.Vocab, ldDefault);
            IExtractor extPreTerm = new ExtPreTerms(g.Vocab, ldStripUnary);

            m_selectedFeatures = "_prods_ _wordcl_";
            m_extractors = new List<ProductionFeatures.IExtractor>();
            m_extractors.Add(extProd);
            m_extractors.Add(extPreTerm);
            m_contextExtractors = new List<ProductionFeatures.IExtractor>();

            m_symbolCodes = g.Vocab;
            m_featureCodes = new Vocab();
            m_featureWeights = new List<double>();

            // The fitted production gets a feature of its own; GetFeatures(Production) maps a
            // production with a _FITTED parent to this feature alone.
            SetFeatWeight(m_featureCodes.Encode(FittedString), g.FittedWeight);

            // Each nonterminal production gets one feature carrying its grammar weight. extPreTerm
            // returns nothing for nonterminals, so Score of such a production gives back that
            // weight.
            for (int i = 0; i < g.MaxProdID; ++i)
            {
                Production p = g.GetProduction(i);
                if (!p.IsTerminal)
                {
                    int newFeat = m_featureCodes.Encode(extProd.Extract(p)[0]);
                    SetFeatWeight(newFeat, p.Weight);
                }
            }
            // initialize unknowns
            int unk = g.Vocab.VocabSize;  // expected to be different from MLE grammar unknown
            // Each of these strings is expected to be absent from the grammar vocabulary, so
            // Encode must return a code at or above the size recorded before encoding began,
            // otherwise an exception is thrown.
            string[] lsUnknowns = {"!%!%%%!@", "1234567890", "asdfgs", "asdfging", "asdfed", "asdf", "ASDF", "Asdf", "AsDf%" };
            foreach (string uk in lsUnknowns)
            {
                int lUnk = g.Vocab.Encode(uk);
                if (lUnk < unk)
                {
                    throw new Exception("Guessed unk didn't turn out to be unk");
                }
                // The preterminal productions of each unseen word give their weights to the
                // word-class features. The loop over known words below subtracts these weights
                // again.
                foreach (Production p in g.PreterminalProductions(lUnk))
                {
                    string sWordClass = extPreTerm.Extract(p)[0];

                    int lWordFeat = m_featureCodes.Encode(sWordClass);
                    SetFeatWeight(lWordFeat, p.Weight);
                }
            }
            g.CleanUp();
            // initialize pre-terms from g
            for (int lSymID = g.MaxNonterm; lSymID < g.Vocab.VocabSize; lSymID++)
            {
                if (g.Vocab[lSymID].StartsWith("C_"))
                {
                    // skip constraintds
                    continue;
                }
                foreach (Production p in g.PreterminalProductions(lSymID))
                {
                    int newPreTFeat = m_featureCodes.Encode(extProd.Extract(p)[0]);

                    int lWordClassCode = m_featureCodes.Encode(extPreTerm.Extract(p)[0]);
                    // A word class that was never seeded reads as 0 here, because FWeight returns
                    // 0 past the end of the weight list.
                    double dWordClassWeight = FWeight(lWordClassCode);

                    // The preterminal feature keeps only the remainder, so that word class plus
                    // remainder adds up to p.Weight. For example, a weight of -2.5 with a
                    // word-class weight of -3.0 stores 0.5. When the remainder is zero, no weight
                    // entry is written.
                    double dPreTFeatWeight = p.Weight - dWordClassWeight;
                    if (dPreTFeatWeight != 0)
                    {
                        SetFeatWeight(newPreTFeat, dPreTFeatWeight);
                    }
                }
            }
        }

        /// <summary>
        /// A line that contains a tab is read as a feature name and its weight, and any fields
        /// after the second are ignored. A line with no tab is read as a keyword string, and its
        /// extractors are added to the ones already selected.
        /// </summary>
        public void Read(string FeatureFile)
        {
            char[] delimiters = { '\t' };
            foreach (string line in FileEnum.GetLines(FeatureFile))
            {
                if (line.Contains("\t"))
                {
                    string[] split = line.Split(delimiters);
                    int i = m_featureCodes.Encode(split[0]);
                    SetFeatWeight(i, Double.Parse(split[1]));
                }
                else
                {
                    SelectFeatureExtractors(line);
                }
            }
        }

        /// <summary>
        /// Writes the selected keywords first, then one "name&lt;TAB&gt;weight" line for each
        /// non-zero weight in code order. Zero weights are left out, which loses nothing because
        /// FWeight reads a missing weight as 0.
        /// </summary>
        public void Write(string oFile)
        {
            using (TextWriter tw = new StreamWriter(oFile))
            {
                tw.WriteLine(m_selectedFeatures);
                for (int i = 0; i < m_featureCodes.Count; i++)
                {
                    double w = FWeight(i);
                    if (w != 0)
                    {
                        tw.WriteLine("{0}\t{1}", m_featureCodes[i], w);
                    }
                }
            }
        }

        /// <summary>
        ///  Checks if any context extractors were registered.
        /// </summary>
        public bool HasContextExtractor()
        {
            return m_contextExtractors.Count > 0;
        }

        /// <summary>
        /// Splits on single spaces. Unknown tokens, including the empty tokens produced by repeated
        /// spaces, are ignored. A repeated keyword adds a second extractor, so its features are
        /// counted twice.
        /// </summary>
        public void SelectFeatureExtractors(string selected)
        {
            if (m_selectedFeatures != "")
            {
                m_selectedFeatures += " ";
            }

            m_selectedFeatures += selected;

            ILabelDecoder ldDefault = new LDBase();
            ILabelDecoder ldNoParent = new LDNoParent();
            ILabelDecoder ldWordClass = new LDWordClass();
            ILabelDecoder[] lldWordClassNP = new ILabelDecoder[] { ldWordClass, ldNoParent };
            ILabelDecoder ldsWordClassNP = new LDCombiner(lldWordClassNP);

            // Stays null until a --freqFile token appears. _ntconfreq_ must therefore come after
            // --freqFile in the same string, or the context extractor constructor throws on the
            // null decoder.
            ILabelDecoder ldContext = null;

            string[] extractors = selected.Split(new char[] { ' ' });
            for (int i = 0; i < extractors.Length; i++)
            {
                if (extractors[i] == "_prods_")
                {
                    m_extractors.Add(new ExtAllProductions(m_symbolCodes, ldDefault));
                }
                else if (extractors[i] == "_prods-p_")
                {
                    m_extractors.Add(new ExtAllProductions(m_symbolCodes, ldNoParent));
                }
                else if (extractors[i] == "_wordcl_")
                {
                    m_extractors.Add(new ExtPreTerms(m_symbolCodes, ldWordClass));
                }
                else if (extractors[i] == "_wordcl-p_")
                {
                    m_extractors.Add(new ExtPreTerms(m_symbolCodes, ldsWordClassNP));
                }
                else if (extractors[i] == "_unaryExp_")
                {
                    m_extractors.Add(new ExtExpandUnaries(m_symbolCodes, ldDefault));
                }
                else if (extractors[i] == "_unaryExp-p_")
                {
                    m_extractors.Add(new ExtExpandUnaries(m_symbolCodes, ldNoParent));
                }
                else if (extractors[i] == "_word3gram_")
                {
                    m_extractors.Add(new ExtWordNGrams(3));
                }
                else if (extractors[i] == "_word2gram_")
                {
                    m_extractors.Add(new ExtWordNGrams(2));
                }
                else if (extractors[i] == "_word1gram_")
                {
                    m_extractors.Add(new ExtWordNGrams(1));
                }

                else if (extractors[i] == "_ntcon_")
                {
                    m_contextExtractors.Add(new ExtNonterminalContext(m_symbolCodes, ldDefault));
                }
                else if (extractors[i] == "_ntconfreq_")
                {
                    m_contextExtractors.Add(new ExtNonterminalContext(m_symbolCodes, ldContext));
                }
                else if (extractors[i] == "--freqFile")
                {
                    // The next token is consumed as the list file path, and ++i stops it from
                    // being read as a keyword. Labels found in the list keep their plain form, and
                    // all other labels are replaced by their word class.
                    ldContext = new LDListSwitcher(ldDefault, ldWordClass, extractors[++i]);
                }
            }
        }

        public static string SelectAll()
        {
            // Names every keyword except _ntconfreq_ and --freqFile.
            string sAll = "_prods_ _prods-p_ _wordcl_ _wordcl-p_ _unaryExp_ _unaryExp-p_ _ntcon_ _word3gram_ _word2gram_ _word1gram_";
            return sAll;
        }
        /// <summary>
        /// Maps production p to a bag-of-features.
        /// </summary>
        public IList<int> GetFeatures(Production p)
        {
            List<int> feats = new List<int>();
            // A production with a _FITTED parent skips the extractors and yields only the fitted
            // feature.
            if (m_symbolCodes[p.ParentLabel] == "_FITTED")
            {
                feats.Add(m_featureCodes[FittedString]);
                return feats;
            }
            foreach (IExtractor ext in m_extractors)
            {
                IList<string> lfeat = ext.Extract(p);
                foreach (string fS in lfeat)
                {
                    // Each extracted name is looked up without calling Encode, and a repeated name
                    // is added again, so it scores more than once.
                    feats.Add(m_featureCodes[fS]);
                }
            }
            return feats;
        }


        /// <summary>
        /// Maps production p and its position in the sentence tokens
        /// to a bag of context features.
        /// </summary>
        public IList<int> GetFeatures(Production p, int iLeft, int iRight, IList<int> sToks)
        {
            List<int> feats = new List<int>();
            // Fitted productions have no context features.
            if (m_symbolCodes[p.ParentLabel] == "_FITTED")
            {
                return feats;
            }
            foreach (IExtractor ext in m_contextExtractors)
            {
                IList<string> lfeat = ext.Extract(p, iLeft, iRight, sToks);
                foreach (string fS in lfeat)
                {
                    feats.Add(m_featureCodes[fS]);
                }
            }
            return feats;
        }

        /// <summary>
        /// Reads counts from parse tree.
        /// </summary>
        public Counter<int> GetFeatures(ParseTree tree)
        {
            // Collects feature counts for a whole tree. Terminal lexemes become token codes for
            // the context extractors, every node is visited, and then n-grams over the full
            // terminal list are added. When the feature vocabulary is locked, the count for the
            // Unk code is removed, so features that were never seen add nothing.
            Counter<int> ret = new Counter<int>();
            List<int> sToks = new List<int>();
            foreach (ParseTree.Terminal t in tree.Terminals)
            {
                sToks.Add(m_symbolCodes[t.Lex]);
            }
            GetFeatures(tree.Root, sToks, ret);
            GetFeatures(new List<ParseTree.Terminal>(tree.Terminals), ret);
            if (m_featureCodes.Locked)
            {
                if (ret.ContainsKey(m_featureCodes.Unk))
                {
                    ret.Remove(m_featureCodes.Unk);
                }
            }
            return ret;
        }

        /// <summary>
        /// Collects features of nonterminal productions and stores them to feats.
        /// </summary>
        private void GetFeatures(ParseTree.Node n, List<int> sToks, Counter<int> feats)
        {
            // Nodes that are not Nonterminal add nothing. Each Nonterminal adds both its local and
            // its context feature counts, then recurses into its children in order.
            if (n is ParseTree.Nonterminal)
            {
                ParseTree.Nonterminal pn = (ParseTree.Nonterminal)n;
                IList<int> nfeats = GetFeatures(pn.Prod);
                foreach (int f in nfeats)
                {
                    feats.Increment(f);
                }
                nfeats = GetFeatures(pn.Prod, pn.Left, pn.Right, sToks);
                foreach (int f in nfeats)
                {
                    feats.Increment(f);
                }
                foreach (ParseTree.Node child in pn.Children)
                {
                    GetFeatures(child, sToks, feats);
                }
            }
        }

        private void GetFeatures(List<ParseTree.Terminal> lTerminals, Counter<int> feats)
        {
            // Only ExtWordNGrams returns features for a token list; the other extractors return an
            // empty list.
            foreach (IExtractor ext in m_extractors)
            {
                IList<string> lfeat = ext.Extract(lTerminals);
                foreach (string f in lfeat)
                {
                    feats.Increment(m_featureCodes[f]);
                }
            }
        }

        /// <summary>
        /// Writes the features of a parse tree.
        /// </summary>
        public void WriteFeatures(ParseTree t, TextWriter fw)
        {
            // Writes one line of tab-separated "code count" pairs sorted by code, for example "3
            // 1<TAB>7 2"; a tree with no features gives an empty line.
            Counter<int> c = GetFeatures(t);
            List<int> feats = new List<int>(c.Keys);
            feats.Sort();

            bool bFirst = true;

            foreach (int i in feats)
            {
                if (bFirst)
                {
                    bFirst = false;
                }
                else
                {
                    fw.Write("\t");
                }
                fw.Write("{0} {1}", i, c[i]);
            }
            fw.WriteLine();

        }

        /// <summary>
        /// Assign weight to a feature.
        /// </summary>
        public void SetFeatWeight(string sFeat, double weight)
        {
            // The name is looked up with the indexer rather than Encode. When the vocabulary is
            // locked and the name is unknown, the call returns without storing anything, so no
            // weight is written to the Unk code.
            int fCode = m_featureCodes[sFeat];
            if (m_featureCodes.Locked && fCode == m_featureCodes.Unk)
            {
                // not adding unknown features
                return;
            }

            SetFeatWeight(fCode, weight);
        }

        public void SetFeatWeight(int fCode, double weight)
        {
            // Pads the list with zeros up to the code. For example, code 5 on a list of length 2
            // appends four zeros, covering indices 2 to 5, and then overwrites index 5.
            while (m_featureWeights.Count <= fCode)
            {
                m_featureWeights.Add(0.0);
            }
            m_featureWeights[fCode] = weight;
        }

        public double Score(Production p)
        {
            // Adds up the weights of the local features only; a feature that appears twice adds
            // its weight twice.
            IList<int> feats = GetFeatures(p);
            double dRet = 0.0;
            foreach (int f in feats)
            {
                dRet += FWeight(f);
            }
            return dRet;
        }
        /// <summary>
        /// Score a production together with its yield
        /// </summary>
        public double Score(Production p, int iLeft, int iRight, IList<int> iToks)
        {
            IList<int> feats = GetFeatures(p, iLeft, iRight, iToks);
            double dRet = 0.0;
            foreach (int f in feats)
            {
                dRet += FWeight(f);
            }
            return dRet;
        }

        public double Score(ParseTree pt)
        {
            double scr = 0;
            // Each feature weight is multiplied by how many times the feature occurs in the tree.
            Counter<int> c = GetFeatures(pt);
            foreach (KeyValuePair<int, int> ft in c)
            {
                scr += ft.Value * FWeight(ft.Key);
            }
            return scr;
        }

        /// <summary>
        /// Wraps each string as a terminal labelled BLANK, so only n-gram features contribute to
        /// this score.
        /// </summary>
        public double Score(List<string> toks)
        {
            List<ParseTree.Terminal> prods = new List<ParseTree.Terminal>();
            foreach (string lex in toks)
            {
                ParseTree.Terminal p = new ParseTree.Terminal();
                p.Label = "BLANK";
                p.Lex = lex;
                prods.Add(p);
            }
            double scr = 0;
            Counter<int> c = new Counter<int>();
            GetFeatures(prods, c);
            foreach (KeyValuePair<int, int> ft in c)
            {
                scr += ft.Value * FWeight(ft.Key);
            }
            return scr;
        }

        /// <summary>
        /// Accessor for a feature's weight.
        /// </summary>
        public double FWeight(int f)
        {
            // Negative codes and codes past the end of the list both weigh 0.
            if (f < 0 || f >= m_featureWeights.Count)
            {
                return 0.0;
            }
            return m_featureWeights[f];
        }

        /// <summary>
        /// Set the value of weight to the FWeight of the fitted production.
        /// </summary>
        public bool SetFittedWeight(ref double weight)
        {
            int fCode = m_featureCodes[FittedString];
            if (fCode < 0 || fCode >= m_featureWeights.Count)
            {
                return false;
            }
            weight = m_featureWeights[fCode];
            return true;
        }

        /// <summary>
        /// Expose m_featureCodes.
        /// </summary>
        public Vocab FeatureCodes
        {
            get
            {
                return m_featureCodes;
            }
        }

        /// <summary>
        /// The feature name used for fitted productions; it is different from the _FITTED symbol
        /// that triggers it.
        /// </summary>
        public string FittedString
        {
            get
            {
                return "_FITTED_PROD";
            }
        }

        #region Feature extraction machinery
        /// <summary>
        /// A label decoder converts label string into feature strings.
        /// </summary>
        private interface ILabelDecoder
        {
            /// <summary>
            /// String conversion for terminals.
            /// </summary>
            string TerminalSymbol(string label);
            /// <summary>
            /// String conversion for nonterminals.
            /// </summary>
            string NonTerminalSymbol(string label);
        }

        /// <summary>
        /// Standard label decoder.
        /// </summary>
        private class LDBase : ILabelDecoder
        {
            public string TerminalSymbol(string label)
            {
                return label;
            }

            public string NonTerminalSymbol(string label)
            {
                return label;
            }
        }

        /// <summary>
        /// Removes parent information from labels.
        /// </summary>
        private class LDNoParent : ILabelDecoder
        {
            public string TerminalSymbol(string label)
            {
                return label;
            }

            public string NonTerminalSymbol(string label)
            {
                return StripParent(label);
            }

            /// <summary>
            /// Drops everything from a '^' up to, but not including, the next ':', ']', '&gt;', '+'
            /// or "..". The delimiter itself is kept. For example, "NP^S+VP" becomes "NP+VP".
            /// </summary>
            private string StripParent(string s)
            {
                StringBuilder sb = new StringBuilder();

                bool bPrint = true;
                for (int i = 0; i < s.Length; i++)
                {
                    char c = s[i];
                    if (c == '^')
                    {
                        bPrint = false;
                    }
                    else if (c == ':' || c == ']' || c == '>' || c == '+' || (c == '.' && (i + 1 < s.Length) && s[i + 1] == '.'))
                    {
                        bPrint = true;
                    }
                    if (bPrint)
                    {
                        sb.Append(c);
                    }
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Replaces terminal symbols by their word class.
        /// </summary>
        private class LDWordClass : ILabelDecoder
        {
            /// <summary>
            /// Word classes are cached per decoder instance, and the cache gains one entry for each
            /// distinct label.
            /// </summary>
            public string TerminalSymbol(string label)
            {

                string ret;
                if (!m_ClassCache.TryGetValue(label, out ret))
                {
                    ret = MLEGrammar.WordClass(label);
                    m_ClassCache.Add(label, ret);
                }
                return ret;
            }

            public string NonTerminalSymbol(string label)
            {
                return label;
            }
            protected Dictionary<string,string> m_ClassCache = new Dictionary<string,string>();
        }

        /// <summary>
        /// Strips tail of unary chain from nonterminal labels.
        /// </summary>
        private class LDStripUnaries : ILabelDecoder
        {
            public string TerminalSymbol(string label)
            {
                return label;
            }

            public string NonTerminalSymbol(string label)
            {
                // Keeps only the part before the first '+'; for example, "S+VP" becomes "S".
                int lUnaryPos = label.IndexOf('+');
                if (lUnaryPos == -1)
                {
                    return label;
                }
                return label.Substring(0, lUnaryPos);
            }
        }

        /// <summary>
        /// Applies the decoders in array order, each to the previous decoder's output. For
        /// _wordcl-p_ this means word class first, then parent stripping.
        /// </summary>
        private class LDCombiner : ILabelDecoder
        {
            private ILabelDecoder[] m_rld;
            public LDCombiner(ILabelDecoder[] rld)
            {
                m_rld = rld;
            }

            public string TerminalSymbol(string label)
            {
                string ret = label;
                foreach (ILabelDecoder ld in m_rld)
                {
                    ret = ld.TerminalSymbol(ret);
                }
                return ret;
            }

            public string NonTerminalSymbol(string label)
            {
                string ret = label;
                foreach (ILabelDecoder ld in m_rld)
                {
                    ret = ld.NonTerminalSymbol(ret);
                }
                return ret;
            }
        }

        /// <summary>
        /// Each line of the list file is one label, and labels in the list use the first decoder. A
        /// repeated line makes Dictionary.Add throw.
        /// </summary>
        private class LDListSwitcher : ILabelDecoder
        {
            private ILabelDecoder m_ldInList;
            private ILabelDecoder m_ldNotInList;
            private Dictionary<string, bool> m_dList;

            public LDListSwitcher(ILabelDecoder ldInList, ILabelDecoder ldNotInList, string sListFile)
            {
                m_ldInList = ldInList;
                m_ldNotInList = ldNotInList;

                if (!File.Exists(sListFile))
                {
                    throw new Exception(String.Format("Could not find list for label switcher: {0}", sListFile));
                }
                m_dList = new Dictionary<string, bool>();
                foreach (string line in FileEnum.GetLines(sListFile))
                {
                    m_dList.Add(line, true);
                }
            }
            public string TerminalSymbol(string label)
            {
                if (m_dList.ContainsKey(label))
                {
                    return m_ldInList.TerminalSymbol(label);
                }
                else
                {
                    return m_ldNotInList.TerminalSymbol(label);
                }
            }

            public string NonTerminalSymbol(string label)
            {
                if (m_dList.ContainsKey(label))
                {
                    return m_ldInList.NonTerminalSymbol(label);
                }
                else
                {
                    return m_ldNotInList.NonTerminalSymbol(label);
                }
            }
        }
        /// <summary>
        /// Every extractor implements all three overloads and returns an empty list for the ones it
        /// does not use.
        /// </summary>
        private interface IExtractor
        {
            /// <summary>
            /// Extracts a subset of features from the yield of production p.
            /// </summary>
            IList<string> Extract(Production p, int iLeft, int iRight, IList<int> lsToks);
            /// <summary>
            /// Extracts a subset of features from a production p.
            /// </summary>
            IList<string> Extract(Production p);
            /// <summary>
            /// Extracts a subset of features from sentence tokens.
            /// </summary>
            IList<string> Extract(List<ParseTree.Terminal> toks);
        }

        /// <summary>
        /// Extracts all production and their yields.
        /// </summary>
        private class ExtAllProductions : IExtractor
        {
            protected IVocab m_vocab;
            protected ILabelDecoder m_ld;

            public ExtAllProductions(IVocab voc, ILabelDecoder ld)
            {
                m_vocab = voc;
                if (ld == null)
                {
                    throw new Exception("Passed null label decoder to production extractor");
                }
                m_ld = ld;
            }
            public IList<string> Extract(List<ParseTree.Terminal> toks)
            {
                return new List<string>();
            }

            /// <summary>
            /// With no span and no tokens, only the production's own labels are used.
            /// </summary>
            public IList<string> Extract(Production p)
            {
                return Extract(p, -1, -1, null);
            }

            /// <summary>
            /// Builds one name of the form "Parent-&gt;Left_Right", for example "NP-&gt;DT_NN". A
            /// terminal left child is decoded as a word, and the "_Right" part is left out when the
            /// right child is -1.
            /// </summary>
            public virtual IList<string> Extract(Production p, int iLeft, int iRight, IList<int> lsToks)
            {
                StringBuilder sBuild = new StringBuilder();

                sBuild.Append(m_ld.NonTerminalSymbol(m_vocab[p.ParentLabel]));
                sBuild.Append("->");

                if (p.IsTerminal)
                {
                    sBuild.Append(m_ld.TerminalSymbol(m_vocab[p.LeftChildLabel]));
                }
                else
                {
                    sBuild.Append(m_ld.NonTerminalSymbol(m_vocab[p.LeftChildLabel]));
                }

                if (p.RightChildLabel != -1)
                {
                    sBuild.Append("_");
                    sBuild.Append(m_ld.NonTerminalSymbol(m_vocab[p.RightChildLabel]));
                }
                return new List<string>() { sBuild.ToString() };
            }
        }

        /// <summary>
        /// Extracts all preterminal productions and their yields.
        /// </summary>
        private class ExtPreTerms : ExtAllProductions
        {
            public ExtPreTerms(IVocab voc, ILabelDecoder ld)
                : base(voc, ld)
            {
            }

            /// <summary>
            /// Returns features only for terminal productions.
            /// </summary>
            public override IList<string> Extract(Production p, int iLeft, int iRight, IList<int> lsToks)
            {
                if (p.IsTerminal)
                {
                    return base.Extract(p, iLeft, iRight, lsToks);
                }
                return new List<string>();
            }
        }

        /// <summary>
        /// Extracts all nonterminal productions and their yields.
        /// </summary>
        private class ExtNonTerms : ExtAllProductions
        {
            public ExtNonTerms(IVocab voc, ILabelDecoder ld)
                : base(voc, ld)
            {
            }

            /// <summary>
            /// Returns features only for nonterminal productions.
            /// </summary>
            public override IList<string> Extract(Production p, int iLeft, int iRight, IList<int> lsToks)
            {
                if (p.IsTerminal)
                {
                    return new List<string>();
                }
                return base.Extract(p, iLeft, iRight, lsToks);
            }
        }

        /// <summary>
        /// Expands a unary chain to represent multiple nested binary productions.
        /// </summary>
        private class ExtExpandUnaries : IExtractor
        {
            protected IVocab m_vocab;
            protected ILabelDecoder m_ld;

            public ExtExpandUnaries(IVocab voc, ILabelDecoder ld)
            {
                m_vocab = voc;
                m_ld = ld;
            }

            public IList<string> Extract(List<ParseTree.Terminal> toks)
            {
                return new List<string>();
            }

            public IList<string> Extract(Production p)
            {
                return Extract(p, -1, -1, null);
            }

            /// <summary>
            /// Splits the decoded parent on '+' and turns each adjacent pair into "A-&gt;B". If any
            /// raw label contains '+', a final rule is added from the last link to the children,
            /// with their unary tails removed. For example, parent "S+VP" with children "VB" and
            /// "NP+NN" gives "S-&gt;VP" and "VP-&gt;VB_NP".
            /// </summary>
            public IList<string> Extract(Production p, int iLeft, int iRight, IList<int> lsToks)
            {
                List<string> lsFeat = new List<string>();
                string cUnaryFeature = m_ld.NonTerminalSymbol(m_vocab[p.ParentLabel]);
                string[] lsUnaries = cUnaryFeature.Split(new char[] { '+' });
                
                for (int i = 0; i < lsUnaries.Length - 1; i++)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append(lsUnaries[i]);
                    sb.Append("->");
                    sb.Append(lsUnaries[i + 1]);
                    lsFeat.Add(sb.ToString());
                }

                if (ContainsUnaries(p))
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append(lsUnaries[lsUnaries.Length - 1]);
                    sb.Append("->");
                    if (p.IsTerminal)
                    {
                        sb.Append(m_ld.TerminalSymbol(m_vocab[p.LeftChildLabel]));
                    }
                    else
                    {
                        sb.Append(StripUnaryTail(m_ld.NonTerminalSymbol(m_vocab[p.LeftChildLabel])));
                        if (p.RightChildLabel != -1)
                        {
                            sb.Append("_");
                            sb.Append(StripUnaryTail(m_ld.NonTerminalSymbol(m_vocab[p.RightChildLabel])));
                        }
                    }
                    lsFeat.Add(sb.ToString());
                }
                return lsFeat;
            }

            /// <summary>
            /// Removes unary tail:
            /// </summary>
            protected string StripUnaryTail(string s)
            {
                string sClean = s;
                int i = sClean.IndexOf('+');
                if (i != -1)
                {
                    sClean = s.Substring(0, i);
                }
                return sClean;
            }

            /// <summary>
            /// Checks the raw vocabulary labels, not the decoded ones. A terminal's left child is a
            /// word, so it is not checked.
            /// </summary>
            protected bool ContainsUnaries(Production p)
            {
                if (m_vocab[p.ParentLabel].Contains("+"))
                {
                    return true;
                }
                if (!p.IsTerminal && m_vocab[p.LeftChildLabel].Contains("+"))
                {
                    return true;
                }
                if (p.RightChildLabel != -1 && m_vocab[p.RightChildLabel].Contains("+"))
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Extracts trigram surrounding nonterminal productions.
        /// </summary>
        private class ExtNonterminalContext : IExtractor
        {
            private IVocab m_vocab;
            private ILabelDecoder m_ld;

            public ExtNonterminalContext(IVocab voc, ILabelDecoder ld)
            {
                m_vocab = voc;
                if (ld == null)
                {
                    throw new Exception("Passed null label decoder to context extractor");
                }
                m_ld = ld;
            }
            public IList<string> Extract(List<ParseTree.Terminal> toks)
            {
                return new List<string>();
            }

            public IList<string> Extract(Production p)
            {
                return Extract(p, -1, -1, null);
            }

            /// <summary>
            /// The left neighbour is the token just before iLeft, and the right neighbour is the
            /// token at iRight, so iRight is an exclusive end; missing neighbours become &lt;S&gt;
            /// and &lt;/S&gt;. With tokens "the cat sat" and NP over [0,2), this gives "[LN_]
            /// &lt;S&gt; NP", "[_NR] NP sat" and "[LNR] &lt;S&gt; NP sat". A neighbour that decodes
            /// to an empty string drops the features that use it.
            /// </summary>
            public virtual IList<string> Extract(Production p, int iLeft, int iRight, IList<int> lsToks)
            {
                if (lsToks == null)
                {
                    throw new Exception("Empty token list passed to context extractor");
                }
                List<string> lRet = new List<string>();
                string pLabel = m_ld.NonTerminalSymbol(m_vocab[p.ParentLabel]);
                string left = "<S>";
                string right = "</S>";
                if (iLeft > 0)
                {
                    left = m_ld.TerminalSymbol(m_vocab[lsToks[iLeft - 1]]);
                }
                if (iRight < lsToks.Count)
                {
                    right = m_ld.TerminalSymbol(m_vocab[lsToks[iRight]]);
                }

                if(!String.IsNullOrEmpty(left))
                {
                    lRet.Add("[LN_] " + left + " " + pLabel);
                }
                if(!String.IsNullOrEmpty(right))
                {
                    lRet.Add("[_NR] " + pLabel + " " + right);
                }
                if(!String.IsNullOrEmpty(left) && !String.IsNullOrEmpty(right))
                {
                    lRet.Add("[LNR] " + left + " " + pLabel + " " + right);
                }
                return lRet;
            }
        }

        private class NGramExtractor
        {
            /// <summary>
            /// Works on a copy, so the caller's list is unchanged. Order-1 &lt;/S&gt; markers are
            /// appended and the window starts filled with &lt;S&gt;, giving one n-gram per padded
            /// token. For example, order 2 over "a b" gives "[2-gram] &lt;S&gt; a", "[2-gram] a b"
            /// and "[2-gram] b &lt;/S&gt;".
            /// </summary>
            public static List<string> Ngrams(List<string> lsToksI, int iOrder)
            {
                List<string> lsToks = new List<string>(lsToksI);

                for (int i = 0; i < iOrder - 1; i++)
                {
                    lsToks.Add("</S>");
                }
                List<string> gram = new List<string>(iOrder);
                for (int i = 0; i < iOrder; i++)
                {
                    gram.Add("<S>");
                }

                List<string> lOut = new List<string>();
                foreach (string currWord in lsToks)
                {
                    Push(gram, currWord);
                    StringBuilder sb = new StringBuilder();
                    sb.Append(String.Format("[{0}-gram]", iOrder));
                    foreach (string s in gram)
                    {
                        sb.Append(" ");
                        sb.Append(s);
                    }
                    lOut.Add(sb.ToString());
                }

                return lOut;
            }

            /// <summary>
            /// Shifts the window left by one slot, dropping the oldest entry and placing the new
            /// word last.
            /// </summary>
            private static void Push(List<string> gram, string sNew)
            {
                for (int i = 0; i < gram.Count - 1; i++)
                {
                    gram[i] = gram[i + 1];
                }
                gram[gram.Count - 1] = sNew;
            }
        }

        /// <summary>
        /// Only the token-list overload yields features, built from raw lexemes with no decoder
        /// applied.
        /// </summary>
        private class ExtWordNGrams : IExtractor
        {
            private int m_iOrder;

            public ExtWordNGrams(int iOrder)
            {
                m_iOrder = iOrder;
            }
            public IList<string> Extract(Production p)
            {
                return Extract(p, -1, -1, null);
            }

            public IList<string> Extract(Production p, int iLeft, int iRight, IList<int> lsToks)
            {
                return new List<string>();
            }

            public IList<string> Extract(List<ParseTree.Terminal> toks)
            {
                List<string> lsToks = new List<string>();
                foreach (ParseTree.Terminal t in toks)
                {
                    lsToks.Add(t.Lex);
                }

                return NGramExtractor.Ngrams(lsToks, m_iOrder);
            }
        }
        #endregion
    }
}
