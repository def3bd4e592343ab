/*
 * Builds a dependency tree over the words of a sentence from one of three sources: a "##"-prefixed
 * head-annotated string, CoNLL lines, or a constituency ParseTree whose HeadPosition values are
 * set. Each reader fills _Sequence with one Node per word in sentence order and links words to
 * their heads through AttachTo, with headless words placed under a synthetic #ROOT# node. It then
 * calls CollectSubtreeBoundaries on the root so that each node knows its left/right span. Those
 * spans drive PrettyPrint and IsCohesiveTransition, which checks coverage of the subtrees around a
 * source span.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Common.Collections;

namespace Common.Parsing
{
    public class DepTree
    {
        public class Node
        {
            public string token = "";
            /// <summary>
            /// Smallest and largest word Index in this node's subtree; both stay -1 until
            /// CollectSubtreeBoundaries runs.
            /// </summary>
            public int left = -1, right = -1;
            /// <summary>
            /// Count of children whose Index is below this node's, tallied by AttachTo. PrettyPrint
            /// prints the first numLeftChilds children before the node, which is right only while
            /// the children list is ordered by Index.
            /// </summary>
            public int numLeftChilds = 0;
            /// <summary>
            /// Head position as read from input: 0-based in the head-annotated reader, but 1-based
            /// with 0 meaning root in the CoNLL and ParseTree paths.
            /// </summary>
            public int parentIndex = -1;
            public DepTree.Node parent = null;
            public List<DepTree.Node> children = new List<Node>();

            private int _Index = -1;
            private string _POS = "";
            private string _Label = "";

            /// <summary>Initializes a new instance of the <see cref="DepTree.Node"/> class.</summary>
            public Node(string sTok, string sPOS, int iIndex, int iParentIndex, System.Globalization.CultureInfo culture)
            {
                this.token = sTok;
                _POS = sPOS;
                this.parentIndex = iParentIndex;
                _Index = iIndex;
            }
            
            /// <summary>Initializes a new instance of the <see cref="DepTree.Node"/> class.</summary>
            public Node(string sTok, string sPOS, string sLabel, int iIndex, int iParentIndex,
                        System.Globalization.CultureInfo culture)
            {
                this.token = sTok;
                _POS = sPOS;
                _Label = sLabel;
                this.parentIndex = iParentIndex;
                _Index = iIndex;
            }
            
            /// <summary>Initializes a new instance of the <see cref="DepTree.Node"/> class.</summary>
            public Node(string sTok, string sPOS, int iIndex, int iParentIndex)
                : this(sTok, sPOS, iIndex, iParentIndex, System.Globalization.CultureInfo.InvariantCulture)
            {
            }
            
            /// <summary>Initializes a new instance of the <see cref="DepTree.Node"/> class.</summary>
            public Node(string sTok, string sPOS, string sLabel, int iIndex, int iParentIndex)
                        : this(sTok, sPOS, sLabel, iIndex, iParentIndex, System.Globalization.CultureInfo.InvariantCulture)
            {
            }

            /// <summary>
            /// Appends this node to the parent's children in call order, and tallies it as a left
            /// child when it precedes the parent. The readers attach in increasing index order, and
            /// the ParseTree constructor sorts afterwards, so children end up ordered by Index.
            /// </summary>
            internal void AttachTo(Node parent)
            {
                parent.children.Add(this);
                if (_Index < parent._Index)
                {
                    parent.numLeftChilds++;
                }
                this.parent = parent;
            }

            /// <summary>
            /// Post-order pass that sets left/right for the whole subtree. Only the first and last
            /// child are consulted, so children must already be sorted by Index. Example: a node at
            /// 3 whose children span [0,1] and [5,7] gets [0,7]; a leaf keeps [i,i].
            /// </summary>
            internal void CollectSubtreeBoundaries()
            {
                this.left = this._Index;
                this.right = this._Index;
                if (this.children.Count == 0)
                {
                    return;
                }
                foreach (Node child in children)
                {
                    child.CollectSubtreeBoundaries();
                }
                if (children[0].left < this.left)
                {
                    this.left = children[0].left;
                }
                if (this.children[this.children.Count - 1].right > this.right)
                {
                    right = this.children[this.children.Count - 1].right;
                }
            }

            /// <summary>
            /// True when the whole range iLeft..iRight (both inclusive) lies inside this node's
            /// span; a node spanning [2,6] covers (3,5) but not (1,4).
            /// </summary>
            public bool Covers(int iLeft, int iRight)
            {
                if (iLeft < this.left)
                {
                    return false;
                }
                if (iRight > this.right)
                {
                    return false;
                }
                return true;
            }

            public int Index
            {
                get { return _Index; }
            }
            
            public string POS
            {
                get { return _POS; }
            }
            
            public string Label
            {
                get { return _Label; }
            }
        }

        private DepTree.Node _Root;
        private List<DepTree.Node> _Sequence = new List<Node>();

        public enum InputStringType
        {
            HeadAnnotated, Conll
        }

        /// <summary>
        /// Dispatches to one reader; both leave the tree fully linked with spans computed.
        /// </summary>
        public DepTree(string sTree, InputStringType typ = InputStringType.HeadAnnotated)
        {
            switch (typ)
            {
                case InputStringType.HeadAnnotated:
                    ReadHeadAnnotated(sTree);
                    break;
                case InputStringType.Conll:
                    ReadConll(sTree);
                    break;
            }
        }

        /// <summary>Expects to launch
        /// ## The_DT 0 1 firm_NN 1 2 defines_VBZ 2 2 itself_PRP 3 2 by_IN 4 7 the_DT 5 6 devices_NNS 6 4 to_TO 7 7 serve_VB 8 7 around_IN 9 8 pricing_N 10 11 complex_JJ 11 4 products_NNS 12 10.
        /// </summary>
        protected void ReadHeadAnnotated(string sTree)
        {
            List<string> toks = new List<string>();

            foreach (string s in sTree.Split(' '))
                toks.Add(s);

            if (toks[0] != "##")
                throw new Exception("Expecting string to begin with ##");

            // Tokens come in triples: word_POS, own index, head index. The middle value is
            // skipped, and the position in _Sequence is used as Index instead. In the summary
            // example "defines_VBZ 2 2" heads itself and so goes under #ROOT#, while "The_DT 0 1"
            // attaches to firm.
            for (int i = 1; i < toks.Count; i += 3)
            {
                // LastIndexOf keeps underscores inside the word, so "a_b_NN" yields word "a_b" and
                // tag "NN".
                int sep = toks[i].LastIndexOf('_');
                DepTree.Node n = new DepTree.Node(toks[i].Substring(0, sep), toks[i].Substring(sep + 1), _Sequence.Count, int.Parse(toks[i + 2], System.Globalization.CultureInfo.InvariantCulture));
                _Sequence.Add(n);
            }

            // The root shares Index 0 with the first word. Because AttachTo counts only strictly
            // smaller indices, every child of the root counts as a right child.
            _Root = new DepTree.Node("#ROOT#", "", 0, -1);

            foreach (DepTree.Node n in _Sequence)
            {
                // A word whose head index equals its own position is a sentence root.
                if (n.parentIndex == n.Index)
                    n.AttachTo(_Root);
                else
                    n.AttachTo(_Sequence[n.parentIndex]);
            }

            if (_Root == null)
                throw new Exception("Error building DepTree: no root!");

            _Root.CollectSubtreeBoundaries();
        }
        
        /// <summary>Reads a CONLL format dependency tree</summary>
        public void ReadConll(string line)
        {
            // Trimming drops a trailing newline, so Split does not yield an empty last line.
            line = line.Trim();
            foreach (string tok in line.Split('\n')) {
               // Columns are read by position: 1 is the word, 3 the POS tag, 6 the head and 7 the
               // relation; a "_" relation becomes "dep".
               string[] p =  tok.Split('\t');
               string pos = p[3];
               string label = p[7] == "_" ? "dep" : p[7];
               Node n = new DepTree.Node(p[1], pos, label, this._Sequence.Count, int.Parse(p[6]), System.Globalization.CultureInfo.InvariantCulture);
               _Sequence.Add(n);
            }

            _Root = new DepTree.Node("#ROOT#", "", "#root", 0, -1);

            foreach (DepTree.Node n in _Sequence)
            {
                // CoNLL heads are 1-based, with 0 for the root, while _Sequence is 0-based; hence
                // the -1.
                if (n.parentIndex == 0)
                    n.AttachTo(_Root);
                else
                    n.AttachTo(_Sequence[n.parentIndex - 1]);
            }

            if (_Root == null)
                throw new Exception("Error building DepTree: no root!");

            _Root.CollectSubtreeBoundaries();
        }

        /// <summary>
        /// Requires heads on every nonterminal, as CollinsHeads.IdentifyHeads sets them; otherwise
        /// _GatherParents throws. Here words get Index 1..n, one more than their _Sequence
        /// position.
        /// </summary>
        public DepTree(ParseTree pt)
        {
            int ind = 1;
            _GatherNodes(pt.Root, ref ind);
            // The second walk must number terminals in the same order as _GatherNodes, so ind
            // restarts at 1 and word k maps to _Sequence[k-1].
            ind = 1;
            int output = _GatherParents(pt.Root, ref ind);
            _Root = new DepTree.Node("#ROOT#", "", 0, -1);
            // The head word of the whole tree becomes the only child of #ROOT#.
            _Sequence[output - 1].AttachTo(_Root);
            this._Sequence[output - 1].parentIndex = 0;
            // Attachments happen in bottom-up tree order, so children are sorted by Index before
            // spans are computed. numLeftChilds was counted at attach time and stays valid after
            // the sort.
            foreach (Node n in _Sequence) n.children.Sort((a, b) => a.Index.CompareTo(b.Index));
            _Root.CollectSubtreeBoundaries();
        }

        private void _GatherNodes(ParseTree.Node n, ref int index)
        {
            if (n is ParseTree.Terminal)
            {
                ParseTree.Terminal t = n as ParseTree.Terminal;

                string s = t.Lex;
                string l = t.Label;

                DepTree.Node dn = new Node(s, l, index++, -1);

                _Sequence.Add(dn);
            }
            else
            {
                foreach (ParseTree.Node cn in (n as ParseTree.Nonterminal).Children)
                    _GatherNodes(cn, ref index);
            }
        }

        // Returns the root word of this node
        private int _GatherParents(ParseTree.Node n, ref int index)
        {
            // A terminal is its own head word; returning index++ gives its 1-based position.
            if (n is ParseTree.Terminal)
                // In Terminal case, the node returns itself as its root.
                // The node associated with this node is at index "index++"
                return index++;

            ParseTree.Nonterminal nt = n as ParseTree.Nonterminal;

            List<int> roots = new List<int>();
            foreach (ParseTree.Node cn in nt.Children)
                roots.Add(_GatherParents(cn, ref index));

            
            if (nt.HeadPosition == -1)
                throw new Exception("Can't compute deptree from constituency tree -- heads have not been annotated.");

            // The head word of every non-head child is attached to the head child's head word.
            // Example: NP over (DT the)(NN dog) with HeadPosition 1 gets roots [1,2]; word 1
            // attaches to word 2, and 2 is returned upward.
            int parent = roots[nt.HeadPosition];
            for (int i = 0; i < roots.Count; i++)
                if (i != nt.HeadPosition && roots[i] != parent)
                {
                    _Sequence[roots[i] - 1].AttachTo(_Sequence[parent - 1]);
                    _Sequence[roots[i] - 1].parentIndex = parent;
                }

            return parent;
        }

        /// <summary>
        /// Joins the words in sentence order with single spaces; #ROOT# is not in _Sequence and so
        /// is not printed.
        /// </summary>
        public string PrintString()
        {
            StringBuilder sb = new StringBuilder();

            bool fOnlyone = true;
            foreach (DepTree.Node dn in _Sequence)
            {
                if (fOnlyone)
                    fOnlyone = false;
                else
                    sb.Append(" ");
                sb.Append(dn.token);
            }

            return sb.ToString();
        }

        public string PrettyPrint()
        {
            StringBuilder sb = new StringBuilder();
            PrettyPrint(_Root, 0, sb);
            return sb.ToString();
        }

        /// <summary>
        /// In-order printout: left children first, then the node indented by one tab per depth with
        /// its span (e.g. "dog(1,2)"), then the right children.
        /// </summary>
        private void PrettyPrint(DepTree.Node n, int iLevel, StringBuilder sb)
        {
            for (int i = 0; i < n.numLeftChilds; i++)
                PrettyPrint(n.children[i], iLevel + 1, sb);

            for (int i = 0; i < iLevel; i++)
                sb.Append("\t");
            sb.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}({1},{2})\n", n.token, n.left, n.right));
            for (int i=n.numLeftChilds; i<n.children.Count; i++)
                PrettyPrint(n.children[i], iLevel+1, sb);
        }

        /// <summary>
        /// For each end of the from-span (one word if both ends match), climbs from that word until
        /// an ancestor covers the to-span. nPrev is then the largest subtree holding the word but
        /// not the whole to-span. If the word's own node already covers the to-span, or both ends
        /// reach the same subtree, nothing is checked. Otherwise every position of that subtree's
        /// span must be set in covered, or the result is false. The right end is excluded, and any
        /// part that overlaps the to-span is cut off first.
        /// </summary>
        public bool IsCohesiveTransition(int iFromLeft, int iFromRight, int iToLeft, int iToRight, Bitmask covered)
        {
            List<int> lFrom = new List<int>();
            lFrom.Add(iFromLeft);
            if (iFromRight != iFromLeft)
                lFrom.Add(iFromRight);

            Node nPreviously = null;
            int left, right;
            foreach (int i in lFrom)
            {
                Node n = _Sequence[i];
                Node nPrev = null;
                while (!n.Covers(iToLeft, iToRight))
                {
                    nPrev = n;
                    n = nPrev.parent;
                }
                if (nPrev == null || nPrev == nPreviously)
                {
                    nPreviously = nPrev;
                    continue;
                }
                else
                {
                    left = nPrev.left;
                    right = nPrev.right;
                }

                // Trims the subtree span where the to-span straddles an edge. Example: subtree
                // [2,8] and to-span [5,9]: right becomes 5, so positions 2..4 must be covered.
                if (iToLeft < left && iToRight > left)
                {
                    left = iToRight;
                }
                if (iToRight > right && iToLeft < right)
                {
                    right = iToLeft;
                }
                for (int j = left; j < right; j++)
                    if (!covered[j])
                        return false;
                nPreviously = nPrev;
            }
            return true;
        }


        public Node Root { get { return _Root; } }
        /// <summary>
        /// The indexer is 0-based into the word sequence and never returns the root.
        /// </summary>
        public Node this[int i] { get { return _Sequence[i]; } }

        /// <summary>
        /// Exposes the live word list, not a copy.
        /// </summary>
        public ICollection<Node> Nodes { get { return _Sequence; } }
    }
}
