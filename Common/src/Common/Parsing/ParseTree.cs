using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Common.Text;

namespace Common.Parsing
{
    /// <summary>
    /// A constituency tree. Read and written in Penn Treebank bracketing: "(TOP (S (NP (PRP It)) (VP (VBD rained))))".
    /// In treebank form a word and its part of speech are one Terminal. The grammars work on the internal form:
    /// trees are binarized to the left (LeftBinarize; the added nodes are labeled "@" + the parent's label), each
    /// Terminal hangs under a preterminal Nonterminal of its own label, and the grammar symbol of a label is
    /// "G_" + label, which RebuildDecisionData puts on the nodes. UnLeftBinarize and CollapsePreTerminals go back to treebank form.
    /// </summary>
    public class ParseTree
    {
        private const string SYMBOL_PREFIX = "G_";
        private const string BINARIZED_PREFIX = "@";
        private const string EMPTY_LABEL = "-NONE-";

        /// <summary>A node over the words [Left, Right).</summary>
        public abstract class Node
        {
            public string Label;
            public int Left;
            public int Right;
            /// <summary>The nodes under this one (none under a Terminal).</summary>
            public List<Node> Children = new List<Node>();
        }

        /// <summary>
        /// An inner node. Mid is the number of words under the left child of a binary node,
        /// -1 for a unary node and -2 for a preterminal (set by RebuildDecisionData; CKY gives the position instead).
        /// </summary>
        public class Nonterminal : Node
        {
            public int Mid;
            /// <summary>The index of the head child among Children (CollinsHeads sets it); -1 while unknown.</summary>
            public int HeadPosition = -1;
            public Production Prod;
        }

        /// <summary>A word (Lex) with its part of speech (Label).</summary>
        public class Terminal : Node
        {
            public string Lex;
        }

        private Node m_root;

        public ParseTree(Node root)
        {
            m_root = root;
        }

        /// <summary>Reads a tree in Penn Treebank bracketing; an unlabeled root, as in "( (S ...))", gets sRootLabel.</summary>
        public ParseTree(string s, string sRootLabel = "TOP")
        {
            // Tokens are "(", ")" and runs of other non-space characters: "(DT the)" gives (, DT,
            // the, ).
            List<string> toks = Tokenize(s);
            int pos = 0;
            m_root = ReadNode(toks, ref pos);
            // Only an empty root label is replaced; inner nodes keep an empty label.
            if (m_root.Label.Length == 0)
                m_root.Label = sRootLabel;
            // Anything after the first complete tree is an error, not a second tree.
            if (pos != toks.Count)
                throw new FormatException("Text after the end of the tree: " + s);
        }

        public Node Root
        {
            get { return m_root; }
        }

        private static List<string> Tokenize(string s)
        {
            List<string> toks = new List<string>();
            StringBuilder sb = new StringBuilder();
            foreach (char c in s)
            {
                if (c == '(' || c == ')' || Char.IsWhiteSpace(c))
                {
                    if (sb.Length > 0)
                    {
                        toks.Add(sb.ToString());
                        sb.Length = 0;
                    }
                    if (!Char.IsWhiteSpace(c))
                        toks.Add(c.ToString());
                }
                else
                    sb.Append(c);
            }
            if (sb.Length > 0)
                toks.Add(sb.ToString());
            return toks;
        }

        /// <summary>
        /// A node is "(", an optional label, then either one word and ")" (a Terminal) or child
        /// nodes and ")". "(X)" reads as a Nonterminal with no children.
        /// </summary>
        private static Node ReadNode(List<string> toks, ref int pos)
        {
            if (pos >= toks.Count || toks[pos] != "(")
                throw new FormatException("Expected '(' at token " + pos);
            pos++;
            string label = "";
            if (pos < toks.Count && toks[pos] != "(" && toks[pos] != ")")
                label = toks[pos++];
            // A second bare token makes this a word; a third bare token before ")" fails in
            // Expect.
            if (pos < toks.Count && toks[pos] != "(" && toks[pos] != ")")
            {
                Terminal t = new Terminal { Label = label, Lex = toks[pos++] };
                Expect(toks, ref pos);
                return t;
            }
            Nonterminal nt = new Nonterminal { Label = label };
            while (pos < toks.Count && toks[pos] == "(")
                nt.Children.Add(ReadNode(toks, ref pos));
            Expect(toks, ref pos);
            return nt;
        }

        private static void Expect(List<string> toks, ref int pos)
        {
            if (pos >= toks.Count || toks[pos] != ")")
                throw new FormatException("Expected ')' at token " + pos);
            pos++;
        }

        /// <summary>The words in order.</summary>
        public IEnumerable<Terminal> Terminals
        {
            get { return Descendants(m_root).OfType<Terminal>(); }
        }

        public int TerminalCount()
        {
            return Terminals.Count();
        }

        /// <summary>
        /// Pre-order, so Terminals come out in sentence order.
        /// </summary>
        private static IEnumerable<Node> Descendants(Node n)
        {
            if (n == null)
                yield break;
            yield return n;
            Nonterminal nt = n as Nonterminal;
            if (nt != null)
                foreach (Node c in nt.Children)
                    foreach (Node d in Descendants(c))
                        yield return d;
        }

        /// <summary>The inner nodes in document order, parents before their children.</summary>
        public IEnumerable<Nonterminal> Nonterminals
        {
            get { return Descendants(m_root).OfType<Nonterminal>(); }
        }

        /// <summary>The inner nodes, children before their parent.</summary>
        public IEnumerable<Nonterminal> PostOrderNonterminals()
        {
            return PostOrder(m_root);
        }

        /// <summary>
        /// Lazy. LeftBinarize, UnLeftBinarize and CollapseUnaryCycles copy it with ToList because
        /// they replace Children lists while walking.
        /// </summary>
        private static IEnumerable<Nonterminal> PostOrder(Node n)
        {
            Nonterminal nt = n as Nonterminal;
            if (nt == null)
                yield break;
            foreach (Node c in nt.Children)
                foreach (Nonterminal d in PostOrder(c))
                    yield return d;
            yield return nt;
        }

        /// <summary>Removes the empty elements (-NONE-) and the nodes left with nothing under them.</summary>
        public void StripEmptySubtrees()
        {
            if (!StripEmpty(m_root))
                m_root = null;
        }

        /// <summary>
        /// A Terminal survives unless it is -NONE-, and an inner node survives only if a child
        /// does; a -NONE- label on an inner node does not by itself remove it. When nothing
        /// survives, the root becomes null and ToString gives an empty string.
        /// </summary>
        private static bool StripEmpty(Node n)
        {
            Nonterminal nt = n as Nonterminal;
            if (nt == null)
                return n != null && n.Label != EMPTY_LABEL;
            nt.Children.RemoveAll(c => !StripEmpty(c));
            return nt.Children.Count > 0;
        }

        /// <summary>Makes every node binary: X -> a b c d becomes X -> (@X -> (@X -> a b) c) d.</summary>
        public void LeftBinarize()
        {
            // Post order binarizes the children before their parent.
            foreach (Nonterminal nt in PostOrderNonterminals().ToList())
            {
                if (nt.Children.Count <= 2)
                    continue;
                // The new nodes take the treebank label, so "G_VP" and "VP" both give "@VP".
                string label = BINARIZED_PREFIX + TreebankLabel(nt.Label);
                Node left = nt.Children[0];
                // For children a b c d the loop builds (@X a b), then (@X (@X a b) c); d stays the
                // right child.
                for (int i = 1; i < nt.Children.Count - 1; i++)
                {
                    Nonterminal b = new Nonterminal { Label = label };
                    b.Children.Add(left);
                    b.Children.Add(nt.Children[i]);
                    left = b;
                }
                Node last = nt.Children[nt.Children.Count - 1];
                nt.Children = new List<Node> { left, last };
            }
        }

        /// <summary>Undoes LeftBinarize: the children of each "@" node go back to its parent.</summary>
        public void UnLeftBinarize()
        {
            // Post order matters: an inner "@" node has already taken its own "@" child's children
            // before its parent splices it, so one pass flattens a whole chain.
            foreach (Nonterminal nt in PostOrderNonterminals().ToList())
            {
                List<Node> children = new List<Node>();
                foreach (Node c in nt.Children)
                {
                    Nonterminal cnt = c as Nonterminal;
                    // Compared on the treebank label, so "G_@X" from RebuildDecisionData is
                    // matched too.
                    if (cnt != null && TreebankLabel(cnt.Label).StartsWith(BINARIZED_PREFIX))
                        children.AddRange(cnt.Children);
                    else
                        children.Add(c);
                }
                nt.Children = children;
            }
        }

        /// <summary>Removes unary chains that come back to the label they started from (X -> Y -> X becomes X).</summary>
        public void CollapseUnaryCycles()
        {
            // Walks the chain of single inner children below nt. Each time nt's label comes back,
            // nt takes that node's children and the cycle is dropped: X -> Y -> X -> (a b) becomes
            // X -> (a b).
            foreach (Nonterminal nt in PostOrderNonterminals().ToList())
            {
                Nonterminal below = nt;
                while (below.Children.Count == 1 && below.Children[0] is Nonterminal)
                {
                    below = (Nonterminal)below.Children[0];
                    if (below.Label == nt.Label)
                        nt.Children = below.Children;
                }
            }
        }

        /// <summary>A preterminal over its own word (same label) becomes that word's Terminal again.</summary>
        public void CollapsePreTerminals()
        {
            // The root has no parent to replace it in, so a preterminal root is collapsed on its
            // own.
            Nonterminal root = m_root as Nonterminal;
            if (root != null && IsPreterminal(root))
            {
                m_root = Collapse(root);
                return;
            }
            // Setting nt.Children[i] during this lazy walk works because nt is yielded only after
            // its own children were enumerated, and only nt's list is changed.
            foreach (Nonterminal nt in PostOrderNonterminals())
                for (int i = 0; i < nt.Children.Count; i++)
                {
                    Nonterminal c = nt.Children[i] as Nonterminal;
                    if (c != null && IsPreterminal(c))
                        nt.Children[i] = Collapse(c);
                }
        }

        private static bool IsPreterminal(Nonterminal nt)
        {
            // The Terminal's label must equal the node's label; after RebuildDecisionData both
            // carry the same G_ symbol.
            return nt.Children.Count == 1 && nt.Children[0] is Terminal && nt.Children[0].Label == nt.Label;
        }

        private static Terminal Collapse(Nonterminal nt)
        {
            return (Terminal)nt.Children[0];
        }

        /// <summary>
        /// Puts the grammar's view on a binarized tree: word spans (Left, Right, Mid), a preterminal over each word,
        /// and the production of each inner node, added to the grammar g (symbols and words encoded in voc).
        /// </summary>
        public void RebuildDecisionData(IVocab voc, IGrammarCollector g)
        {
            // Requires a binarized tree. pos counts words, so spans are word offsets from 0.
            int pos = 0;
            m_root = Rebuild(m_root, voc, g, ref pos);
            // Rebuild always returns a Nonterminal, so the cast holds even for a one-word tree.
            g.Root = ((Nonterminal)m_root).Prod.ParentLabel;
        }

        private static Nonterminal Rebuild(Node n, IVocab voc, IGrammarCollector g, ref int pos)
        {
            Nonterminal nt = n as Nonterminal;
            Terminal t = n as Terminal;
            // An existing preterminal is reused; a bare Terminal (treebank form) gets a new
            // preterminal wrapped round it below.
            if (nt != null && IsPreterminal(nt))
                t = (Terminal)nt.Children[0];
            if (t != null)
            {
                t.Left = pos;
                t.Right = ++pos;
                if (nt == null)
                {
                    nt = new Nonterminal { Label = t.Label };
                    nt.Children.Add(t);
                }
                // Symbol leaves a G_ label as it is, so running this twice does not stack
                // prefixes.
                nt.Label = t.Label = Symbol(t.Label);
                nt.Left = t.Left;
                nt.Right = t.Right;
                nt.Mid = -2;
                // The child of a preterminal production is the word itself, not its part of
                // speech. The id is -1 until g.Add returns one, and the weight stays 0.
                nt.Prod = new Production(-1, voc.Encode(nt.Label), voc.Encode(t.Lex), -1, 0.0, true);
                nt.Prod.ProductionID = g.Add(nt.Prod);
                return nt;
            }

            if (nt.Children.Count == 0 || nt.Children.Count > 2)
                throw new Exception(String.Format("Node {0} has {1} children; binarize the tree first", nt.Label, nt.Children.Count));
            nt.Label = Symbol(nt.Label);
            nt.Left = pos;
            // Children are rebuilt first, so their labels and spans are final before Mid and the
            // production read them.
            for (int i = 0; i < nt.Children.Count; i++)
                nt.Children[i] = Rebuild(nt.Children[i], voc, g, ref pos);
            nt.Right = pos;
            // Rebuild returns only Nonterminals, so the children cast. A left child over [0, 2)
            // gives Mid 2.
            Nonterminal left = (Nonterminal)nt.Children[0];
            if (nt.Children.Count == 1)
            {
                nt.Mid = -1;
                nt.Prod = new Production(-1, voc.Encode(nt.Label), voc.Encode(left.Label), -1, 0.0, false);
            }
            else
            {
                Nonterminal right = (Nonterminal)nt.Children[1];
                nt.Mid = left.Right - left.Left;
                nt.Prod = new Production(-1, voc.Encode(nt.Label), voc.Encode(left.Label), voc.Encode(right.Label), 0.0, false);
            }
            nt.Prod.ProductionID = g.Add(nt.Prod);
            return nt;
        }

        private static string Symbol(string label)
        {
            return label.StartsWith(SYMBOL_PREFIX) ? label : SYMBOL_PREFIX + label;
        }

        private static string TreebankLabel(string label)
        {
            return label.StartsWith(SYMBOL_PREFIX) ? label.Substring(SYMBOL_PREFIX.Length) : label;
        }

        /// <summary>The tree in Penn Treebank bracketing, with treebank labels.</summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            if (m_root != null)
                Write(m_root, sb);
            return sb.ToString();
        }

        private static void Write(Node n, StringBuilder sb)
        {
            sb.Append('(');
            // Labels are written without G_. A tree that has not been collapsed writes each
            // preterminal twice, as "(NN (NN dog))".
            sb.Append(TreebankLabel(n.Label));
            Terminal t = n as Terminal;
            if (t != null)
            {
                sb.Append(' ');
                sb.Append(t.Lex);
            }
            else
                foreach (Node c in ((Nonterminal)n).Children)
                {
                    sb.Append(' ');
                    Write(c, sb);
                }
            sb.Append(')');
        }
    }
}
