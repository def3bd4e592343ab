using System;
using System.Collections.Generic;
using Common.Text;

namespace Common.Parsing
{
    /// <summary>
    /// FeatureGrammar adds context checks for unary and preterminal productions.
    /// </summary>
    public class FeatureGrammar : StandardGrammar {
        // To allow CFPE to use a FeatureGrammar, we simply add some extra data structure to hold the
        // ProductionFeatures object and ensure we check for these features when calling our *Productions
        // functions.  Note that CFPE restricts unary productions to two consecutive productions, so we
        //  won't get any of those in here that start with the _FITTED function.

        /// <summary>
        /// The feature extractors with weights used to score productions.
        /// </summary>
        protected ProductionFeatures m_features;

        /// <summary>
        /// Internal temporary storage for preterminal productions that only exist in a given context.
        /// </summary>
        protected Dictionary<int, List<Production>> m_dilTempProds = new Dictionary<int, List<Production>>();

        /// <summary>
        /// An empty constructor for FeatureGrammar
        /// </summary>
        public FeatureGrammar() {}
        /// <summary>
        /// Builds a grammar from the files and sets up all appropriate data structures and features.
        /// </summary>
        /// <param name="grammar">A file with counted,unsmoothed rules with various smoothing features.</param>
        /// <param name="features">The feature extractors with weights to score rules.</param>
        public FeatureGrammar(string grammar, string features) {
            // copied from the MLEGrammar(grammar) constructor:
            IVocab voc = m_vocab = new Vocab();
            // Encoded before any rule is loaded, so the fitted symbol's code is fixed ahead of
            // every grammar symbol.
            voc.Encode("_FITTED");
            List<WeightedRule> lRules = new List<WeightedRule>();
            Dictionary<int, double> didSingles = new Dictionary<int, double>();
            WeightedRule.LoadRules(grammar, lRules, didSingles, m_vocab);
            string sTop = WeightedRule.FindTop(lRules);
            Init(voc.Encode(sTop));

            // Set up the features now that we've loaded the grammar and the vocab
            this.m_features = new ProductionFeatures(m_vocab);
            // Features are read after the grammar has filled the vocab, so they are read against
            // that vocab.
            m_features.Read(features);

            // copied from the MLEGrammar(grammar) constructor:
            int nID = 0;
            double backoffWeight;
            foreach (WeightedRule rule in lRules) {
                // A rule with three symbols is binary, or preterminal when the middle one is
                // "*PRETERM*". All others are treated as unary with two symbols.
                if (rule.nts.Count == 3)  {// binary
                    if (rule.nts[1] == "*PRETERM*")  { // preterminal
                        // Preterminals are stored only for symbols starting with "C_" or with a
                        // single-count above 10 (10.0 is dropped, 10.5 kept). Other words are
                        // built per sentence from their word class in PreterminalProductions.
                        backoffWeight = 0.0;
                        // create the preterms if they don't exist, or freq > 10.
                        if (rule.nts[2].StartsWith ("C_") || (didSingles.TryGetValue(voc.Encode(rule.nts[2]), out backoffWeight) && backoffWeight > 10.0))
                            AddPreterminalProduction(new Production(nID++, voc.Encode(rule.nts[0]), voc.Encode(rule.nts[2]), -1, 0.0, true));
                    } else
                        AddBinaryProduction(new Production(nID++, voc.Encode(rule.nts[0]), voc.Encode(rule.nts[1]), 
                            voc.Encode(rule.nts[2]), 0.0, false));
                } else  {// unary
                    // nID grows only when a production is added, so dropped preterminals take no
                    // id.
                    AddUnaryProduction(new Production(nID++, voc.Encode(rule.nts[0]), voc.Encode(rule.nts[1]), -1, 0.0, false));
                }
            }
            // Instead of sending the default scores, we need to update their weights from the ProductionFeatures object.
            foreach (Production p in m_lProds) {
                // The 0.0 weights given at construction are replaced by the feature score.
                p.Weight = m_features.Score(p);
            }

            // Finally, sort the productions and set up the toplevel data structures
            // This allows us to reset the features by deleting any later prouctions and storing
            // any context-dependent ones in a temporary location (m_dilTempProds) to clear out them
            // at the end of the sentence processing.
            m_iMaxStaticProd = m_lProds.Count; // In case we clear out the context productions
            // Everything in m_lProds past m_iMaxStaticProd is per sentence, and CleanUp removes
            // it.
            FinishGrammar();

            // Finally, set the outlier value for the fitted production, m_dFittedWeight
            m_features.SetFittedWeight(ref m_dFittedWeight);
        }

        // overrides
        /// <summary>
        /// Factory method to construct a binary production -> _FITTED parent symbol 
        /// and the supplied children symbols
        /// </summary>
        public override Production ConstructFittedProduction(int iLeftChildLabel, int iRightChildLabel)
        {
            // No context needed here, just use the fitted weight
            Production pResult = new Production(m_lProds.Count, FittedSymbol, iLeftChildLabel, iRightChildLabel,
                FittedWeight, false);

            // The id equals the list count at creation, so it lies past m_iMaxStaticProd and
            // CleanUp removes it.
            m_lProds.Add(pResult);   // Needed for being a production, but we can remove this later (it gets pushed back onto toplevels by DecodeProduction in ChartParser).
            return pResult;
        }
        /// <summary>
        /// PreterminalProductions override (with context).
        /// </summary>
        public override IList<Production> PreterminalProductions(int iChildTerminal, int iLeft, int iRight, IList<int> iToks) {
            // First see if this example has any context-dependent productions (likely just LEXEXTRACT)
            // (We need to check m_llPreterms first now, since if it exists, we can apply a scoring algorithm
            //  at once, instead of scoring each verb as we go through alternatives.  This speeds things up a bit.)
            if (iChildTerminal < m_llPreterms.Count && m_llPreterms[iChildTerminal].Count > 0) {
                // Without a context extractor, the stored list itself is returned and the caller
                // must not change it.
                if (!this.m_features.HasContextExtractor()) {
                    return m_llPreterms[iChildTerminal];
                } else {
                    // Add the context-dependent score to the preterminal productions
                    List<Production> terms = new List<Production>();
                    Production copy;
                    foreach (Production p in m_llPreterms[iChildTerminal]) {
                        // Copies keep the stored ProductionID. The context score is added to the
                        // copy only, so stored weights never change between sentences.
                        copy = new Production(p.ProductionID, p.ParentLabel, p.LeftChildLabel, p.RightChildLabel, p.Weight, true);
                        copy.Weight += m_features.Score(p,iLeft,iRight,iToks);
                        terms.Add(copy);
                    }
                    return terms;
                }
            }
            else {
                // These are based on text in the window (occurs with the V10CRB feature, which stores
                //  words as preterminal productions if the word begins with C (verbs) and occurs in
                //  the current window as a C-word.
                if (m_dilTempProds.ContainsKey (iChildTerminal))
                    return m_dilTempProds[iChildTerminal];

                // Productions of the word's class serve as templates. Each new one gets this
                // terminal as its child and an id one past the current end of m_lProds. Its weight
                // is the context-free score plus the context score, not a stored weight.
                int iCPOS = m_vocab.Lookup(MLEGrammar.WordClass(m_vocab[iChildTerminal]));
                List<Production> terms = new List<Production>();
                Production copy;
                foreach (Production p in m_llPreterms[iCPOS]) {
                    copy = new Production(m_lProds.Count, p.ParentLabel, iChildTerminal, -1, 0.0, true);
                    copy.Weight = m_features.Score(copy)+m_features.Score(copy, iLeft, iRight, iToks);
                    AddProduction(copy);
                    terms.Add(copy);
                }
                // Sorted with Production's own comparison. Only this dynamic branch sorts.
                terms.Sort();
                return terms;
            }
        }
        /// <summary>
        /// Look-up without context is not supported by FeatureGrammar.
        /// </summary>
        public override IList<Production> PreterminalProductions(int iChildTerminal) {
            // The context-free overloads always throw, so callers must pass the span and tokens.
            throw new NotImplementedException ("Look-up w/o context not implemented in FeatureGrammar");
        }

        /// <summary>
        /// unaryProductions override (with context)
        /// </summary>
        public override Production[] UnaryProductions(int iChildLabel, int iLeft, int iRight, IList<int> iToks) {
            // If there are no context productions, we can return the static preterminal list
            if (!this.m_features.HasContextExtractor()) {
                // The stored array itself is returned, and the caller must not change it.
                return m_lrgUnaries[iChildLabel];
            }
            // Otherwise, we need to recalculate the scores 
            Production[] preterms = new Production[m_lrgUnaries[iChildLabel].Length];
            int i = 0;
            Production copyterm;
            foreach (Production p in m_lrgUnaries[iChildLabel]) {
                // Keeps the id and terminal flag. The context score is computed on the stored
                // production and added to its weight.
                copyterm = new Production(p.ProductionID, p.ParentLabel, p.LeftChildLabel, p.RightChildLabel, p.Weight, p.IsTerminal);
                copyterm.Weight += m_features.Score(p, iLeft, iRight, iToks);
                preterms[i++] = copyterm;
            }
            return preterms;
            
        }
        /// <summary>
        /// UnaryProductions override w/o any dynamic context; not supported by FeatureGrammar.
        /// </summary>
        public override Production[] UnaryProductions (int iChildLabel) {
            throw new NotImplementedException ("Look-up w/o context not implemented in FeatureGrammar");
        }
        /// <summary>
        /// BinaryProductions override (with context)
        /// </summary>
        public override Production[] BinaryProductionsFromLeft (int iLeftChildLabel, int iLeft, int iRight, IList<int> iToks) {
            // A copy of the above UnaryProductions, but with BinaryProductionsFromLeft
            if (!this.m_features.HasContextExtractor()) {
                return m_lrgBinariesL[iLeftChildLabel];
            }
            // Otherwise, we need to recalculate the scores
            Production[] preterms = new Production[m_lrgBinariesL[iLeftChildLabel].Length];
            int i = 0;
            Production copyterm;
            foreach (Production p in m_lrgBinariesL[iLeftChildLabel]) {
                copyterm = new Production(p.ProductionID, p.ParentLabel, p.LeftChildLabel, p.RightChildLabel, p.Weight, p.IsTerminal);
                copyterm.Weight += m_features.Score(p, iLeft, iRight, iToks);
                preterms[i++] = copyterm;
            }
            return preterms;
        }
        /// <summary>
        /// BinaryProductions override w/o any dynamic context; not supported by FeatureGrammar.
        /// </summary>
        public override Production[] BinaryProductionsFromLeft (int iLeftChildLabel) {
            throw new NotImplementedException ("Look-up w/o context not implemented in FeatureGrammar");
        }
        /// <summary>
        /// BinaryProductions override with context
        /// </summary>
        public override Production[] BinaryProductionsFromRight(int iRightChildLabel, int iLeft, int iRight, IList<int> iToks) {
            // A copy of the above UnaryProductions, but with BinaryProductionsFromRight
            if (!this.m_features.HasContextExtractor()) {
                return m_lrgBinariesR[iRightChildLabel];
            }
            // Otherwise, we need to recalculate the scores
            Production[] preterms = new Production[m_lrgBinariesR[iRightChildLabel].Length];
            int i = 0;
            Production copyterm;
            foreach (Production p in m_lrgBinariesR[iRightChildLabel]) {
                copyterm = new Production(p.ProductionID, p.ParentLabel, p.LeftChildLabel, p.RightChildLabel, p.Weight, p.IsTerminal);
                copyterm.Weight += m_features.Score(p, iLeft, iRight, iToks);
                preterms[i++] = copyterm;
            }
            return preterms;
        }

        /// <summary>
        /// BinaryProductions override w/o any dynamic context; not supported by FeatureGrammar.
        /// </summary>
        public override Production[] BinaryProductionsFromRight(int iRightChildLabel) {
            throw new NotImplementedException ("Look-up w/o context not implemented in FeatureGrammar");
        }

        /// <summary>
        /// Overrides parent CleanUp () to also empty out temporary items.
        /// </summary>
        public override void CleanUp() {
            // Empties the cached lists before dropping them. Productions added during the sentence
            // are then cut off above m_iMaxStaticProd, with capacity kept.
            foreach (KeyValuePair<int, List<Production>> pair in m_dilTempProds) {
                pair.Value.Clear();
            }
            m_dilTempProds.Clear();
            // Scrape off any non-Static productions (but save the memory space)
            if (m_lProds.Count > this.m_iMaxStaticProd)
                m_lProds.RemoveRange (m_iMaxStaticProd, m_lProds.Count - m_iMaxStaticProd);
        }

    }
}
