using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.Parsing
{
    public class CollinsHeads
    {
        // Rules are formatted as TYPE ALIAS PRIO
        // TYPE  : ltr/rtl/???? (depending on search direction)
        // ALIAS : translates in the java implementation to an array indivating about the context
        // PRIO  : priorty order of the elements in the rule
        //    CHANGED: let's get rid of this ALIAS in case we will not find its meaning.
        class HeadRule
        {
            public string Type;
            /// <summary>
            /// Sets both the scan direction and which end is used when nothing in PriorityList
            /// matches.
            /// </summary>
            public bool LeftToRight;
            public string[] PriorityList;

            public HeadRule(string sType, bool fLeftToRight, params string[] rgsPrioList)
            {
                Type = sType;
                LeftToRight = fLeftToRight;
                PriorityList = rgsPrioList;
            }
        }

        /// <summary>
        /// Keys are exact, case-sensitive labels. NP has no entry because IdentifyHeads sends it to
        /// FindNPHead.
        /// </summary>
        Dictionary<string, HeadRule> m_dictRules = new Dictionary<string, HeadRule>();

        public CollinsHeads()
        {
            // these rules are from the java implementation

            // Some comments:
            // * I have not found ways to interprete the information in the second field (name of the rule)
            // * X means "anything matches"
            // * I don't care about LST rules
            // * Functional tags were dropped in this version of the constituents
            // * All the other suff is left out


            m_dictRules["ADJP"] = new HeadRule("ADJP", true, "NNS", "QP", "NN", "$", "ADVP", "JJ", "VBN", "VBG", "ADJP", "JJR", "NP", "JJS", "DT", "FW", "RBR", "RBS", "SBAR", "RB");
            m_dictRules["ADVP"] = new HeadRule("ADVP", false, "RB", "RBR", "RBS", "FW", "ADVP", "TO", "CD", "JJR", "JJ", "IN", "NP", "JJS", "NN");
            m_dictRules["CONJP"] = new HeadRule("CONJP", false, "CC", "RB", "IN");
            m_dictRules["FRAG"] = new HeadRule("FRAG", false); // no priolist
            m_dictRules["INTJ"] = new HeadRule("INTJ", true);
            m_dictRules["LST"] = new HeadRule("LST", false, "LS", ":");
            m_dictRules["NAC"] = new HeadRule("NAC", true, "NN", "NNS", "NNP", "NNPS", "NP", "NAC", "EX", "$", "CD", "QP", "PRP", "VBG", "JJ", "JJS", "JJR", "ADJP", "FW");
            m_dictRules["PP"] = new HeadRule("PP", false, "IN", "TO", "VBG", "VBN", "RP", "FW");
            m_dictRules["PRN"] = new HeadRule("PRN", true);
            m_dictRules["PRT"] = new HeadRule("PRT", false, "RP");
            m_dictRules["QP"] = new HeadRule("QP", true, "$", "IN", "NNS", "NN", "JJ", "RB", "DT", "CD", "NCD", "QP", "JJR", "JJS");
            m_dictRules["RRC"] = new HeadRule("RRC", false, "VP", "NP", "ADVP", "ADJP", "PP");
            m_dictRules["S"] = new HeadRule("S", true, "TO", "IN", "VP", "S", "SBAR", "ADJP", "UCP", "NP");
            m_dictRules["SBAR"] = new HeadRule("SBAR", true, "WHNP", "WHPP", "WHADVP", "WHADJP", "IN", "DT", "S", "SQ", "SINV", "SBAR", "FRAG");
            m_dictRules["SBARQ"] = new HeadRule("SBARQ", true, "SQ", "S", "SINV", "SBARQ", "FRAG");
            m_dictRules["SINV"] = new HeadRule("SINV", true, "VBZ", "VBD", "VBP", "VB", "MD", "VP", "S", "SINV", "ADJP", "NP");
            m_dictRules["SQ"] = new HeadRule("SQ", true, "VBZ", "VBD", "VBP", "VB", "MD", "VP", "SQ");
            m_dictRules["UCP"] = new HeadRule("UCP", false);
            m_dictRules["VP"] = new HeadRule("VP", true, "TO", "VBD", "VBN", "MD", "VBZ", "VB", "VBG", "VBP", "VP", "ADJP", "NN", "NNS", "NP");
            m_dictRules["WHADJP"] = new HeadRule("WHADJP", true, "CC", "WRB", "JJ", "ADJP");
            m_dictRules["WHADVP"] = new HeadRule("WHADVP", false, "CC", "WRB");
            m_dictRules["WHNP"] = new HeadRule("WHNP", true, "WDT", "WP", "WP$", "WHADJP", "WHPP", "WHNP");
            m_dictRules["WHPP"] = new HeadRule("WHPP", false, "IN", "TO", "FW");
        }

        /// <summary>
        /// Heads are set bottom-up over the whole tree. Terminals are skipped, and every
        /// Nonterminal gets a HeadPosition that indexes its Children.
        /// </summary>
        public void IdentifyHeads(ParseTree pt)
        {
            IdentifyHeads(pt.Root);
        }

        void IdentifyHeads(ParseTree.Node n)
        {
            ParseTree.Nonterminal nt = n as ParseTree.Nonterminal;
            if (nt == null)
                return;

            // Recursively label heads on children.
            foreach (ParseTree.Node child in nt.Children)
                IdentifyHeads(child);

            // Identify heads of this node.
            if (nt.Label == "NP")
                FindNPHead(nt);
            else
                FindHead(nt);

            // Runs after the head is chosen, because it starts from HeadPosition.
            CoordFixup(nt);
        }

        void CoordFixup(ParseTree.Nonterminal nt)
        {
            // Coordination constructions get special handling to pass information from the right child up instead
            //  of the left child.  E.g.,    [[NP Jack] and [CC Jill]]
            // Gets annotated as     [[NP* Jack] and [CC* Jill]]  [somewhat non-standard, but I find it tidier this way than head=Jack.]
            // I.e., we find the conjunct by looking right and keep right to the bitter end.

            while (true)
            {
                // Needs at least two children to the left of the head, so the CC and left-conjunct
                // lookups below stay in range.
                if (nt.HeadPosition < 2)
                    return;
                string sConj = Label(nt.Children[nt.HeadPosition - 1]);
                if (sConj != "CC")
                    return;
                string sLeftL = Label(nt.Children[nt.HeadPosition - 2]);
                // Only same-label coordination moves the head: both conjuncts and the parent must
                // share one label, so [NP, CC, NP] under NP qualifies but [NP, CC, ADJP] does not.
                if (sLeftL != Label(nt.Children[nt.HeadPosition]) || sLeftL != nt.Label)
                    return;
                // Moves the head two places left, past the CC to the left conjunct, and repeats
                // for chains. Example: NP with [NP, CC, NP, CC, NP] and head 4 goes to 2, then to
                // 0.
                nt.HeadPosition -= 2; // Skip to the right child
            }
        }

        void FindHead(ParseTree.Nonterminal nt)
        {
            HeadRule rule;
            if (!m_dictRules.TryGetValue(nt.Label, out rule))
            {
                // Labels without a rule always get the first child, whatever the direction.
                nt.HeadPosition = 0;
                return;
            }

            // find the head child with the help of the rule; we simply look through the rule from left to right to see 
            // what's the highest priority; those matching tags will be configured as the head.
            foreach (string s in rule.PriorityList)
            {
                if (rule.LeftToRight)
                {
                    for (int i = 0; i < nt.Children.Count; i++)
                    {
                        if (Label(nt.Children[i]) == s)
                        {
                            nt.HeadPosition = i;
                            return;
                        }
                    }
                }
                else
                {
                    for (int i = nt.Children.Count - 1; i >= 0; i--)
                    {
                        if (Label(nt.Children[i]) == s)
                        {
                            nt.HeadPosition = i;
                            return;
                        }
                    }
                }

            }

            // If that didn't work
            // The head is the leftmost child (or rightmost if rule direction is 
            // right to left)
            if (rule.LeftToRight)
                nt.HeadPosition = 0;
            else
                nt.HeadPosition = nt.Children.Count - 1;
        }

        void FindNPHead(ParseTree.Nonterminal nt)
        {
            // This is one of those heuristics I found online.
            // I think in english it tells us roughly the following.
            // * if the last child is a POS, this NP is most probably headed by the last child. (possessive NP)
            // * save all the NLPish tags from the rightmost to the leftmost child.
            // ** if all of them can be tagged, return the rightmost one.
            // * rather strange:  somewhere in bracketed format, this NP is headed by another NP
            //       is this because we expect the RULE to contain something? If NP is not included in the
            //       preference list, this should continue fall through until the rightmost one.
            // * look for the rightmost $, ADJP, PRN tag; return the rightmost of this. Aren't ADJP/PRNs NLP things?
            // * look for the rightmost CD tag; return the rightmost of this.
            // * look for the righmost JJ, JJS, RB, QP tags; return the rightmost of this
            // * else simply return the rightmost one

            if ("POS" == Label(nt.Children[nt.Children.Count - 1]))
            {
                nt.HeadPosition = nt.Children.Count - 1;
                return;
            }

            // Scans right to left, so the rightmost noun-like child wins. POS can still match here
            // when it is not the last child.
            for (int i = nt.Children.Count-1; i >= 0; i--)
                switch (Label(nt.Children[i]))
                {
                    case "NN":
                    case "NNP":
                    case "NNPS":
                    case "NNS":
                    case "NX":
                    case "POS":
                    case "JJR":
                        {
                            nt.HeadPosition = i;
                            return;
                        }
                }
            // ... Okay, I guess that didn't pan out.

            for (int i = 0; i < nt.Children.Count; i++)
                if (Label(nt.Children[i]) == "NP")
                {
                    nt.HeadPosition = i;
                    return;
                }

            for (int i = nt.Children.Count - 1; i >= 0; i--)
                switch (Label(nt.Children[i]))
                {
                    case "$":
                    case "ADJP":
                    case "PRN":
                        {
                            nt.HeadPosition = i;
                            return;
                        }
                }

            for (int i = nt.Children.Count - 1; i >= 0; i--)
                if (Label(nt.Children[i]) == "CD")
                {
                    nt.HeadPosition = i;
                    return;
                }

            for (int i = nt.Children.Count - 1; i >= 0; i--)
                switch (Label(nt.Children[i]))
                {
                    case "JJ":
                    case "JJS":
                    case "RB":
                    case "QP":
                        {
                            nt.HeadPosition = i;
                            return;
                        }
                }

            // Last resort: with no tag matched, the head is the rightmost child.
            nt.HeadPosition = nt.Children.Count - 1;
        }

        /// <summary>
        /// Any node that is not a Terminal is cast to Nonterminal, so any other Node type throws
        /// InvalidCastException here.
        /// </summary>
        string Label(ParseTree.Node n)
        {
            if (n is ParseTree.Terminal)
                return ((ParseTree.Terminal)n).Label;
            else
                return ((ParseTree.Nonterminal)n).Label;
        }


    }
}
