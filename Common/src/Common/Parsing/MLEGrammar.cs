using System;
using System.Collections.Generic;
using System.Linq;
using Common.Text;

namespace Common.Parsing
{
    /// <summary>
    /// A grammar with maximum likelihood weights, read from a file of counted rules:
    /// lines "SYMBOL\tcount" give the count of each symbol (and of each word under a preterminal),
    /// lines "PARENT LEFT RIGHT count", "PARENT CHILD count" and "PARENT *PRETERM* word count" the counts of
    /// the binary, unary and preterminal rules. The weight of a rule is log(count(rule) / count(parent)).
    /// Words seen too rarely to be trusted are also counted under their word class (see WordClass), and a word
    /// the grammar has never seen takes the preterminal rules of its class.
    /// </summary>
    public class MLEGrammar : StandardGrammar
    {
        /// <summary>
        /// Marks a preterminal rule: its second name is this marker and its third is the word.
        /// </summary>
        private const string PRETERM = "*PRETERM*";

        private UnaryMapper m_unaryMap;

        /// <param name="grammar">The file of counted rules.</param>
        /// <param name="bUnaryClosure">Replace the unary rules by their closure, so that a chain of unaries is one
        /// production; UnaryMap gives back the symbols in between.</param>
        public MLEGrammar(string grammar, bool bUnaryClosure)
        {
            Vocab voc = m_vocab = new Vocab();
            m_unaryMap = new UnaryMapper(voc);
            List<WeightedRule> lRules = new List<WeightedRule>();
            Dictionary<int, double> didSingles = new Dictionary<int, double>();
            // number the nonterminals (and __FITTED) before the words, so that MaxNonterm counts nonterminals only
            Vocab vocFile = new Vocab();
            Dictionary<int, double> didFile = new Dictionary<int, double>();
            WeightedRule.LoadRules(grammar, lRules, didFile, vocFile);
            // Only the parent of a preterminal rule is encoded here, so every word gets a code
            // after all nonterminals and __FITTED.
            foreach (WeightedRule rule in lRules)
                foreach (string sSymbol in rule.nts[1] == PRETERM ? rule.nts.Take(1) : rule.nts)
                    voc.Encode(sSymbol);
            voc.Encode("__FITTED");
            // Counts are re-keyed from the file's own numbering to voc. Words that appear only
            // here are encoded now, after the nonterminals.
            foreach (KeyValuePair<int, double> kv in didFile)
                didSingles[voc.Encode(vocFile[kv.Key])] = kv.Value;
            string sTop = WeightedRule.FindTop(lRules);
            Init(voc.Encode(sTop));

            // Two names mean a unary rule (PARENT CHILD); its weight is still a raw count at this
            // point.
            List<WeightedRule> lUnaries = lRules.Where(r => r.nts.Count == 2).ToList();
            // Without closure, each unary weight becomes log(count / parent count): 30 out of 120
            // gives log(0.25), about -1.39.
            if (bUnaryClosure)
                lUnaries = WeightedRule.UnaryClosure(lUnaries, didSingles, voc, m_unaryMap);
            else
                foreach (WeightedRule rule in lUnaries)
                    rule.weight = Math.Log(rule.weight / didSingles[voc.Encode(rule.nts[0])]);

            // Ids run in file order over the binary and preterminal rules first, then over the
            // unaries.
            int nID = 0;
            foreach (WeightedRule rule in lRules)
            {
                if (rule.nts.Count != 3)
                    continue;
                int iParent = voc.Encode(rule.nts[0]);
                // Every parent must have a symbol count in the file, or the lookup throws. A rule
                // seen 5 times under a parent seen 50 times weighs log(0.1), about -2.30.
                double dWeight = Math.Log(rule.weight / didSingles[iParent]);
                if (rule.nts[1] == PRETERM)
                    AddPreterminalProduction(new Production(nID++, iParent, voc.Encode(rule.nts[2]), -1, dWeight, true));
                else
                    AddBinaryProduction(new Production(nID++, iParent, voc.Encode(rule.nts[1]), voc.Encode(rule.nts[2]), dWeight, false));
            }
            foreach (WeightedRule rule in lUnaries)
                AddUnaryProduction(new Production(nID++, voc.Encode(rule.nts[0]), voc.Encode(rule.nts[1]), -1, rule.weight, false));

            // Productions added after this count are preterminal copies that
            // PreterminalProductions makes for unseen words.
            m_iMaxStaticProd = m_lProds.Count;
            FinishGrammar();
        }

        /// <summary>
        /// The preterminal productions of a terminal; a terminal never seen gets those of its word class.
        /// </summary>
        public override IList<Production> PreterminalProductions(int iChildTerminal, int iLeft, int iRight, IList<int> iToks)
        {
            // A terminal with preterminal rules of its own gets the grammar's list as it is, not a
            // copy.
            if (iChildTerminal < m_llPreterms.Count && m_llPreterms[iChildTerminal].Count > 0)
                return m_llPreterms[iChildTerminal];

            // An unseen word falls back to the rules of its class; iChildTerminal must still be a
            // code in m_vocab.
            int iClass = m_vocab.Lookup(WordClass(m_vocab[iChildTerminal]));
            List<Production> terms = new List<Production>();
            // A class the grammar never counted, or one with no preterminal list, leaves the word
            // with no preterminal rules.
            if (iClass < 0 || iClass >= m_llPreterms.Count)
                return terms;
            // Enumerate a snapshot, since the loop adds productions to the grammar.
            foreach (Production p in m_llPreterms[iClass].ToArray())
            {
                // Each copy takes the next free id, the class rule's parent and weight, and the
                // unseen word as its child.
                Production copy = new Production(m_lProds.Count, p.ParentLabel, iChildTerminal, -1, p.Weight, true);
                AddPreterminalProduction(copy);
                terms.Add(copy);
            }
            return terms;
        }

        /// <summary>
        /// The symbols in between the ends of the unary chains that the closure made into one production.
        /// </summary>
        public UnaryMapper UnaryMap
        {
            get { return m_unaryMap; }
        }

        /// <summary>
        /// Words counted this often or less are rare: their rules are also counted under their word class.
        /// </summary>
        public static double SMOOTHLEQ()
        {
            return 1.0;
        }

        /// <summary>
        /// The class of a word by its shape: C_PUNC (no letter or digit), C_NUM (a digit), C_CAPS (all capitals),
        /// C_CAP (a capital first), C_MIXED (capitals inside), and for lower case words by their ending:
        /// C_ING, C_ED, C_LY, C_S, else C_LOWER.
        /// </summary>
        public static string WordClass(string word)
        {
            // The tests run in this order and the first match wins: "3rd" is C_NUM, and "I" is
            // C_CAPS rather than C_CAP. An empty word is C_PUNC, so word[0] below is never read on
            // it.
            if (!word.Any(Char.IsLetterOrDigit))
                return "C_PUNC";
            if (word.Any(Char.IsDigit))
                return "C_NUM";
            if (word.Any(Char.IsLetter) && word.Where(Char.IsLetter).All(Char.IsUpper))
                return "C_CAPS";
            if (Char.IsUpper(word[0]))
                return "C_CAP";
            if (word.Any(Char.IsUpper))
                return "C_MIXED";
            // Only lower-case words reach the ending tests: "running" is C_ING and "lies" is C_S.
            if (word.EndsWith("ing"))
                return "C_ING";
            if (word.EndsWith("ed"))
                return "C_ED";
            if (word.EndsWith("ly"))
                return "C_LY";
            if (word.EndsWith("s"))
                return "C_S";
            return "C_LOWER";
        }
    }
}
