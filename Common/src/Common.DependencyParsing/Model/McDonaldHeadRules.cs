using System;
using System.Collections.Generic;
using System.Linq;
using Common.Parsing;

namespace Common.DependencyParsing
{
    /// <summary>
    /// Algorithm for assigning heads to constituents based on the rules outlined in (Collins 2003).
    /// </summary>
    public class McDonaldHeadRules
    {
        /// <summary>
        /// Keyed by parent label. A later line with the same label replaces an earlier one.
        /// </summary>
        public Dictionary<string, HeadRule> Rules;
        /// <summary>
        /// The default rule set, written as an embedded rule string.
        /// </summary>
        public string DefaultRules = @"NP r POS|NN|NNP|NNPS|NNS NX JJR CD JJ JJS RB QP NP
ADJP r NNS QP NN $ ADVP JJ VBN VBG ADJP JJR NP JJS DT FW RBR RBS SBAR RB
ADVP l RB RBR RBS FW ADVP TO CD JJR JJ IN NP JJS NN
CONJP l CC RB IN
FRAG l
INTJ r
LST l LS :
NAC r NN|NNS|NNP|NNPS NP NAC EX $ CD QP PRP VBG JJ JJS JJR ADJP FW
PP l IN TO VBG VBN RP FW
PRN r
PRT l RP
QP r $ IN NNS NN JJ RB DT CD NCD QP JJR JJS
RRC l VP NP ADVP ADJP PP
S r TO IN VP S SBAR ADJP UCP NP
SBAR r WHNP WHPP WHADVP WHADJP IN DT S SQ SINV SBAR FRAG
SBARQ r SQ S SINV SBARQ FRAG
SINV r VBZ VBD VBP VB MD VP S SINV ADJP NP
SQ r VBZ VBD VBP VB MD VP SQ
UCP l
VP l VBD VBN MD VBZ VB VBG VBP VP ADJP NN NNS NP
WHADJP r CC WRB JJ ADJP
WHADVP l CC WRB
WHNP r WDT WP WP$ WHADJP WHPP WHNP
WHPP l IN TO FW
NX r POS|NN|NNP|NNPS|NNS NX JJR CD JJ JJS RB QP NP
X r
TOP l";
        /// <summary>
        /// Identitifs the heads of all nodes in this tree by marking them with their index in their parent.
        /// </summary>
        public void IdentifyHeads(ParseTree pt)
        {
            // The root must be a nonterminal; the cast throws otherwise.
            IdentifyHeads((ParseTree.Nonterminal)pt.Root);
        }

        /// <summary>
        /// Constructor for specifying an embedded rule string.
        /// </summary>
        public McDonaldHeadRules(string text)
        {
            Load(text);
        }
        /// <summary>
        /// Sets the rules using a default rule set.
        /// </summary>
        public McDonaldHeadRules()
        {
            Load(DefaultRules);
        }

        private void Load(String text)
        {
            Rules = new Dictionary<string, HeadRule>();

            // Splitting on both '\r' and '\n' leaves empty strings between CRLF pairs; the check
            // below skips them.
            foreach (string line in text.Split('\r', '\n'))
            {
                if (!String.IsNullOrEmpty(line))
                {
                    HeadRule h = new HeadRule(line);
                    Rules[h.ParentLabel] = h;
                }
            }
        }
        public void IdentifyHeads(ParseTree.Nonterminal nt)
        {
            nt.HeadPosition = -1;
            foreach (ParseTree.Node child in nt.Children)
            {
                // The first terminal child ends the search: the node gets head 0 and no rule is
                // looked up. Nonterminal children seen before it have already been processed.
                if (child is ParseTree.Terminal)
                {
                    nt.HeadPosition = 0;
                    return;
                }
                else
                {
                    ParseTree.Nonterminal c = (ParseTree.Nonterminal) child;
                    IdentifyHeads(c);
                }
            }

            HeadRule hr;
            // Every nonterminal label needs a rule or the whole call throws. Rule-less labels such
            // as FRAG or X are listed with no favorites for this reason.
            if (!Rules.TryGetValue(nt.Label, out hr))
            {
                throw new Exception("Can't find rule for label " + nt.Label);
            }
            nt.HeadPosition = Rules[nt.Label].FindHeadIndex(nt.Children.Select(c => c.Label));
        }

        /// <summary>
        /// Direction to prefer left to right or right to left.
        /// </summary>
        public enum Direction
        {
            RightToLeft,
            LeftToRight,
        }
        /// <summary>
        /// Represents a layer of favoritism toward one or more constituents types at a particular depth.
        /// </summary>
        public class HeadRule
        {/// <summary>
         /// Loads a head rule from a line in a file. Each line shoud contain properly fromatted fields: shsould contain:
         /// Label  Dir Child1|Child1|... Child1|Child1|... ... Child1|Child1|...
         /// </summary>
            public HeadRule(string line)
            {
                // Fields are separated by single spaces or tabs, so doubled separators produce
                // empty labels. A line with only a label has no fields[1] and throws.
                string[] fields = line.Split(' ', '\t');
                ParentLabel = fields[0];
                Dir = ParseDir(fields[1]);
                FavoriteHeadsInOrder = new List<string[]>();
                for (int field = 2; field < fields.Length; ++field)
                {
                    // Labels joined by '|' share one rank; whichever is met first in the scan
                    // direction wins.
                    FavoriteHeadsInOrder.Add(fields[field].Split('|'));
                }
            }

            public string ParentLabel;
            public Direction Dir;
            public List<string[]> FavoriteHeadsInOrder;

            /// <summary>
            /// Finds the index of the prefered head index. If a constituent is gven with all childrne with the same label, a height of 0 will be chosen.
            /// This ensures that the lexicalization for parents is distinct for all children. In sitations where there is ambiguity, the left-most is prefered;
            /// </summary>
            public int FindHeadIndex(IEnumerable<string> children)
            {
                if (Dir == Direction.RightToLeft)
                {
                    // Maps the index in the reversed list back to the original order. With 4
                    // children and helper result 1, the head is 4 - 1 - 1 = 2.
                    return children.Count() - FindHeadHelper(children.Reverse()) - 1;
                }
                else
                {
                    return FindHeadHelper(children);
                }
            }

            private int FindHeadHelper(IEnumerable<string> children)
            {
                // The preference group is the outer loop, so an earlier group wins even if a later
                // group's label lies closer to the scan start.
                foreach (String[] preferedLabel in FavoriteHeadsInOrder)
                {
                    int index = 0;
                    foreach (string label in children)
                    {
                        if (preferedLabel.Contains(label))
                        {
                            return index;
                        }
                        index++;
                    }
                }
                // With no match, or an empty favorites list, the first child in the scan direction
                // is chosen. For a rule like "INTJ r" with 3 children that is index 3 - 0 - 1 = 2,
                // the rightmost.
                return 0;
            }

            private Direction ParseDir(string p)
            {
                switch (p)
                {
                    case "r":
                        return Direction.RightToLeft;
                    case "l":
                        return Direction.LeftToRight;
                    default:
                        throw new ArgumentException("Direction should be \'r\' or \'l\'; got: " + p);
                }
            }

        }
    }
}
