/*
 * Stores a forest of derivations as a list of nodes and a list of weighted hyperedges, where each
 * edge joins one root node to zero, one or two child nodes by their list positions. Graphs are
 * built from a parse tree, a CKY chart, the productions reachable from a split grammar's root, or
 * text read by ReadFromFile and Load, and Save writes the text format that Load reads.
 * ViterbiParse, CalcNumParses, LogInsideScore, RemoveEpsilonEdges and KBestUniqueStrings each make
 * a single forward pass over Edges. They therefore expect every edge to come after all edges
 * rooted at its children, and they expect Top to name the root node. ViterbiParse writes its
 * results onto the nodes, and GetBestEdges, Parse and ViterbiGraph read them back from there.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Common.Collections;
using Common.Parsing;
using Common.Text;

namespace Common.Parsing.SplitMerge
{
	/// <summary>
	/// Nodes and edges point at each other only through integer positions in m_nodes, so every
	/// index stored in an Edge must be a valid position in Nodes.
	/// </summary>
	public class HyperGraph
	{
		/// <summary>
		/// A vertex of the graph. It holds a display label, an optional span and the
		/// best-derivation result that ViterbiParse fills in.
		/// </summary>
		public class Node
		{
			/// <summary>
			/// For span constructors this is the nonterminal followed by "[left,right]". Otherwise
			/// it is the raw label passed in.
			/// </summary>
			private string m_sLabel;
			/// <summary>
			/// The bare nonterminal. It stays null for nodes made from a label and an index only.
			/// </summary>
			private string m_sNT;
			private int m_iIndex;
			
			/// <summary>
			/// Defaults mean "not yet scored": BestEdge -1 and BestScore negative infinity.
			/// ViterbiParse restores these defaults before every pass.
			/// </summary>
			private int m_iBestEdge = -1;
			/// <summary>
			/// Left and Right stay -1 for nodes built without a span, and Save writes them out as
			/// -1.
			/// </summary>
			private int m_iLeft = -1;
			private int m_iRight = -1;
			private double m_dBestScore = Double.NegativeInfinity;

			/// <summary>
			/// Leaves NT null and the span at -1. Init uses this constructor to label each node
			/// with its vocab string.
			/// </summary>
			public Node (string sLabel, int iIndex)
			{
				m_sLabel = sLabel;
				m_iIndex = iIndex;
			}

            /// <summary>
            /// Takes the span and label from the tree nonterminal.
            /// </summary>
            public Node(ParseTree.Nonterminal nt, int iIndex)
                : this(nt.Left, nt.Right, nt.Label, iIndex)
            { }

            /// <summary>
            /// Example: label "NP", left 2, right 5 gives Label "NP[2,5]" and NT "NP".
            /// </summary>
            public Node(int iLeft, int iRight, string sLabel, int iIndex)
            {
                StringBuilder sb = new StringBuilder(sLabel);
                sb.Append('[');
                sb.Append(iLeft);
                sb.Append(',');
                sb.Append(iRight);
                sb.Append(']');
                m_sLabel = sb.ToString();
                m_sNT = sLabel;
                m_iIndex = iIndex;
                m_iLeft = iLeft;
                m_iRight = iRight;
            }

            /// <summary>
            /// Copies a node under a renumbering. The new Index is the id that map assigns to the
            /// decimal string of the old index, and the best-score fields start again from their
            /// defaults. ViterbiGraph uses this to compact the nodes it keeps.
            /// </summary>
            public Node(Node n, Common.Text.IVocab map)
            {
                m_sLabel = n.m_sLabel;
                m_iLeft = n.m_iLeft;
                m_iRight = n.m_iRight;
                m_iIndex = map.Encode(n.m_iIndex.ToString());
                m_sNT = n.m_sNT;
            }

            public string Label
            {
                get { return m_sLabel; }
            }

            public int Index
            {
                get { return m_iIndex; }
            }

            /// <summary>
            /// Holds the position in Edges of the winning edge, or -1 when no edge into this node
            /// has a finite score.
            /// </summary>
            public int BestEdge
            {
                get { return m_iBestEdge; }
                set { m_iBestEdge = value; }
            }

            public double BestScore
            {
                get { return m_dBestScore; }
                set { m_dBestScore = value; }
            }

            /// <summary>
            /// RemoveEpsilonEdges writes to this to replace a "~" placeholder with a real
            /// nonterminal.
            /// </summary>
            public string NT
            {
                get { return m_sNT; }
                set { m_sNT = value; }
            }

            public int Left
            {
                get { return m_iLeft; }
            }

            public int Right
            {
                get { return m_iRight; }
            }
        }

        /// <summary>
        /// A new candidate must beat the current best by more than this margin, so near ties keep
        /// the edge that came earlier.
        /// </summary>
        private const double dTOL = 1e-12;

		private List<Node> m_nodes;
        private List<Edge> m_edges;
        /// <summary>
        /// Set only by Load and ViterbiGraph; it stays null for graphs made any other way.
        /// </summary>
        private int[] m_sentence;
		/// <summary>
		/// A value of -1 marks an empty graph (see IsEmpty and NoParse).
		/// </summary>
		private int m_top = -1;
		
		/// <summary>
		/// Constructor that makes a hypergraph from a tree with spans
		/// </summary>
		/// <param name="pt"></param>
		public HyperGraph(ParseTree pt)
        {
            m_nodes = new List<Node>();
            m_edges = new List<Edge>();

            // Need to make chart to map spans to indices during construction
            TriangularArray<SortedDictionary<int, int>> nodeChart = new TriangularArray<SortedDictionary<int, int>>(pt.TerminalCount());
            // Post-order visits each child before its parent. A child's node index is therefore
            // already in nodeChart when the parent's edge looks it up, and the edges come out
            // bottom-up.
            int i;
            foreach (ParseTree.Nonterminal nt in pt.PostOrderNonterminals())
            {
                i = m_nodes.Count;

                m_nodes.Add(new Node(nt, i));

                int left = nt.Left;
                // The chart is indexed by start position and span length, not by end position.
                int span = nt.Right - nt.Left;
                if (nodeChart[left, span] == null)
                {
                    nodeChart[left, span] = new SortedDictionary<int, int>();
                }
                // Entries are keyed by parent label within one span. SortedDictionary.Add throws
                // ArgumentException if two nonterminals with the same parent label share the same
                // span.
                nodeChart[left, span].Add(nt.Prod.ParentLabel, i);

                Edge e;
                // When Mid is -2 the edge has no child nodes. When Mid is -1 the edge is unary,
                // and its child covers the same span under LeftChildLabel.
                if (nt.Mid == -2)
                {
                    e = new Edge(i, null, nt.Prod.ProductionID);
                }
                else if (nt.Mid == -1)
                {
                    e = new Edge(i, new int[] { nodeChart[left, span][nt.Prod.LeftChildLabel] }, nt.Prod.ProductionID);
                }
                else
                {
                    // Mid is the length of the left part. Example: Left=2, Right=7, Mid=3 puts the
                    // left child at start 2 with length 3, and the right child at start 5 with
                    // length 7-3-2=2.
                    int leftIdxMid = left + nt.Mid;
                    span = nt.Right - nt.Mid - nt.Left;
                    int[] children = new int[] { nodeChart[left, nt.Mid][nt.Prod.LeftChildLabel], nodeChart[leftIdxMid, span][nt.Prod.RightChildLabel] };
                    e = new Edge(i, children, nt.Prod.ProductionID);
                }
                m_edges.Add(e);
            }

            // Post-order ends with the tree root, so the last node added becomes Top.
            m_top = m_nodes.Count - 1;
        }

        /// <summary>
        /// Constructor that makes an hypergraph from a (binarized) chart 
        /// </summary>
        /// <param name="c">A chart</param>
        /// <param name="grammar">A grammar whose vocab labels the nodes.</param>
        public HyperGraph(CKY.Chart c, double dThreshold, IBinaryGrammar grammar)
            : this( c, dThreshold, 1, grammar)
        {
        }

		/// <summary>
		/// Node positions follow c.Nodes, so the parent and child indices stored in the chart's
		/// edges can be copied straight across. Edge order follows c.Edges.
		/// </summary>
		public HyperGraph(CKY.Chart c, double dThreshold, int iMaxUnaryChainLen, IBinaryGrammar grammar)
		{
            m_nodes = new List<Node>();
            m_edges = new List<Edge>();

            IVocab v = grammar.Vocab;

            int n = c.Length;

            int i;
            foreach (CKY.Node node in c.Nodes)
            {
                i = m_nodes.Count;
                // The right end of the span is Left+Len, and the label is the vocab string of the
                // chart label.
                m_nodes.Add(new Node(node.Left, node.Left + node.Len, v[node.Label], i));
            }

            foreach (CKY.Hyperedge edge in c.Edges)
            {
                int[] sChildren;
                // A LeftChild of -1 marks a leaf edge, and a RightChild of -1 marks a unary edge.
                if (edge.LeftChild == -1)
                {
                    sChildren = null;
                }
                else if (edge.RightChild == -1)
                {
                    sChildren = new int[] { edge.LeftChild };
                }
                else
                {
                    sChildren = new int[] { edge.LeftChild, edge.RightChild };
                }

                // An edge with no rule gets ProdId -1. GetProduction returns null for it, and
                // ReconstructTreeNode then passes through to its first child.
                m_edges.Add(new Edge(edge.Parent, sChildren, edge.Rule == null ? -1 : edge.Rule.ProductionID ));
            }

            m_top = c.Top;
		}

        public HyperGraph(List<Edge> lEdges, IVocab vNodes)
        {
            Init(lEdges, vNodes);
        }

        /// <summary>
        /// Node i gets vocab string i as its label. Edges are copied into a new list, so the caller
        /// may clear or reuse its list afterwards, as ReadFromFile does.
        /// </summary>
        private void Init(List<Edge> lEdges, IVocab vNodes)
        {
            m_edges = new List<Edge>();
            m_nodes = new List<Node>();
            int i;
            for (i = 0; i < vNodes.VocabSize; i++)
            {
                m_nodes.Add(new Node(vNodes[i], i));
            }
            int root = -1;
            foreach (Edge e in lEdges)
            {
                m_edges.Add(e);
                // Only the last edge's root survives this loop, so the edge rooted at the top node
                // must come last.
                root = e.Root;
            }

            // An empty edge list leaves root at -1 and raises an exception instead of building an
            // empty graph.
            if (root == -1)
            {
                throw new Exception("Called hypergraph constructor with empty edge list");
            }
            m_top = root;
        }

        /// <summary>
        /// Lines starting "@@" each hold one rule, and "@@=====" closes the current graph. Any
        /// other line is ignored, and rules after the last separator produce no graph. Every rule
        /// is added to Grammar, and the id Grammar.Add returns becomes the edge's ProdId.
        /// </summary>
        public static List<HyperGraph> ReadFromFile(string Infile, IVocab Voc ,IGrammarCollector Grammar)
        {
            List<HyperGraph> outgraphs = new List<HyperGraph>();

            List<Edge> lEdges = new List<Edge>();

            Common.Text.Vocab NodeVoc = new Common.Text.Vocab(false);

            foreach (string line in Common.IO.FileEnum.GetLines(Infile))
            {
                if (line == "@@=====")
                {
					// Init copies lEdges, so clearing the list below does not empty the graph just
					// built.
					HyperGraph newgraph = new HyperGraph(lEdges, NodeVoc);
					outgraphs.Add(newgraph);
					// The grammar root comes from the last rule of the block, which is also the
					// rule whose parent Init makes Top.
					Grammar.Root = lEdges[lEdges.Count - 1].Prod.ParentLabel;

                    NodeVoc = new Common.Text.Vocab(false);
                    lEdges.Clear();
                }
                else if (line.StartsWith("@@"))
                {
                    // Token 0 is the parent, token 1 is skipped, and tokens 2 and 3 are children.
                    // Tokens past index 3 are not read.
                    string[] rule = line.Substring(2).Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    int parentlabel = Voc[rule[0]];
                    int leftchildlabel;
                    int rightchildlabel;
                    // If the first child is not an "X[" node and a fourth token exists, tokens 2
                    // and 3 are joined by a space into one left-child label. For example, "new"
                    // and "york" become "new york".
                    if (rule.Length > 3 && !rule[2].StartsWith("X["))
                    {
                        leftchildlabel = Voc[rule[2] + " " + rule[3]];
                        rightchildlabel = -1;
                    }
                    else
                    {
                        leftchildlabel = Voc[rule[2]];
                        rightchildlabel = -1;
                        if (rule.Length > 3)
                        {
                            rightchildlabel = Voc[rule[3]];
                        }
                    }

                    // A rule is unary only when it has no right child and its left child is not an
                    // "X[" node, so a rule with a single "X[" child is non-unary with one child
                    // edge.
                    bool unary = rightchildlabel == -1 && !rule[2].StartsWith("X[");
                    Production prod = new Production(-1, parentlabel, leftchildlabel, rightchildlabel, 0, unary);
                    int pid = Grammar.Add(prod);

                    prod.ProductionID = pid;
                    // Node ids restart for each graph and are handed out in the order labels are
                    // first seen, whether as a parent or as a child.
                    int parent = NodeVoc.Encode(rule[0]);

                    List<int> children = new List<int>();
                    // Only "X[" tokens become child nodes. A terminal token adds a label to the
                    // production but no child edge.
                    if (!unary)
                    {
                        if (rule[2].StartsWith("X["))
                        {
                            children.Add(NodeVoc.Encode(rule[2]));
                        }

                        if (rightchildlabel != - 1 && rule[3].StartsWith("X["))
                        {
                            children.Add(NodeVoc.Encode(rule[3]));
                        }
                    }


                    Edge newedge = new Edge(parent, children, (int)pid);

                    newedge.Prod = prod;
                    lEdges.Add(newedge);
                }
            }
            return outgraphs;
        }

        /// <summary>
        /// Constructor that takes a SplitGrammar and links the hypergraph with the subset of productions that can be used to build the root.
        /// </summary>
        /// <param name="sg"></param>
        public HyperGraph(SplitGrammar sg)
        {
            // Groups the split grammar's productions by parent label so the search below can list
            // a symbol's productions directly.
            SparseVector<List<Production>> prodsWithVariable = new SparseVector<List<Production>>(null);
            Production p;
            List<Production> prodsSoFar;
            foreach (SplitProd sp in sg.SplitProds)
            {
                p = sp.Prod;
                // Each production's weight is taken from the [0,0,0] cell of its split weights.
                p.Weight = (sp.Weights[0, 0, 0]);
                prodsSoFar = prodsWithVariable[p.ParentLabel];
                if (prodsSoFar == null)
                {
                    prodsSoFar = new List<Production>();
                    prodsWithVariable[p.ParentLabel] = prodsSoFar;
                }
                prodsSoFar.Add(p);
            }
            List<Edge> edges = new List<Edge>();
            Vocab v = new Vocab(false);

            // The stack holds symbol ids. The processed flag tells whether a pop is a symbol's
            // first visit or its second.
            Stack<int> toBeProcessed = new Stack<int>();
            SparseVector<bool> addedEdge = new SparseVector<bool>(false);
            SparseVector<bool> processed = new SparseVector<bool>(false);
            toBeProcessed.Push(sg.Root);

            // Do a depth first search thing, so that I know which
            // edges I can get to.
            while (toBeProcessed.Count > 0)
            {
                // On its first pop a symbol is marked processed and pushed back, and its "X["
                // children are pushed on top of it. The children are therefore handled before the
                // second pop emits the parent's edges. This yields bottom-up edge order, and
                // sg.Root, which is popped last, ends up rooting the final edge.
                int sSymbol = toBeProcessed.Pop();

                if (processed[sSymbol])
                {
                    //All children have been seen, so I can add this node
                    string parentNT = sg.Vocab[sSymbol];
                    // Node ids in v are assigned the first time a symbol's string is encoded,
                    // whether here or as a child below.
                    int parentInt = v.Encode(parentNT);

                    foreach (Production prod in prodsWithVariable[sSymbol])
                    {
                        // addedEdge is keyed by ProductionID, so a symbol reached through several
                        // parents emits each of its productions only once.
                        if (!(addedEdge[prod.ProductionID]))
                        {
                            List<int> children = new List<int>();
                            // Only child labels whose vocab string starts with "X[" become child
                            // nodes. Any other label is treated as a terminal with no node.
                            if (prod.LeftChildLabel != -1 && sg.Vocab[prod.LeftChildLabel].StartsWith("X["))
                            {
                                children.Add(v.Encode(sg.Vocab[prod.LeftChildLabel]));
                            }

                            if (prod.RightChildLabel != -1 && sg.Vocab[prod.RightChildLabel].StartsWith("X["))
                            {
                                children.Add(v.Encode(sg.Vocab[prod.RightChildLabel]));
                            }
                            Edge e = new Edge(parentInt, children, prod.ProductionID);
                            e.Prod = prod;
                            e.Weight = prod.Weight;

                            edges.Add(e);
                            addedEdge[prod.ProductionID] = true;
                        }
                    }
                }
                else
                {
                    processed[sSymbol] = true;
                    toBeProcessed.Push(sSymbol);
                    // Add all the children
                    List<int> indices = new List<int>();
                    foreach (Production prod in prodsWithVariable[sSymbol])
                    {
                        if (prod.LeftChildLabel != -1 && sg.Vocab[prod.LeftChildLabel].StartsWith("X["))
                        {
                            indices.Add(prod.LeftChildLabel);
                        }

                        if (prod.RightChildLabel != -1 && sg.Vocab[prod.RightChildLabel].StartsWith("X["))
                        {
                            indices.Add(prod.RightChildLabel);
                        }
                    }
                    foreach (int symbol in indices)
                    {
                        toBeProcessed.Push(symbol);
                    }

                }
            }

            // Init makes the root of the last emitted edge Top, and that root is sg.Root.
            Init(edges, v);
        }

        /// <summary>
        /// Prints the edges one per line: root, node label, production, children and weight.
        /// </summary>
        /// <param name="ibg">Grammar, used for printing.</param>
        /// <returns></returns>
        public string PrettyPrint(IBinaryGrammar ibg)
        {
            // Writes one line per edge with no trailing newline. ProdId -2 prints the edge's own
            // production, -1 prints "~", and any other value is looked up in the grammar.
            StringBuilder sb = new StringBuilder();
            bool bFirstLine = true;
            foreach (Edge edge in Edges)
            {
                if (bFirstLine)
                {
                    bFirstLine = false;
                }
                else
                {
                    sb.Append(Environment.NewLine);
                }
                sb.Append(edge.Root);
                sb.Append('\t');
                sb.Append(Nodes[edge.Root].Label.PadRight(10));
                sb.Append('\t');
                if (edge.ProdId == -2)
                {
                    sb.Append(edge.Prod.Print(ibg.Vocab));
                }
                else if (edge.ProdId != -1)
                {
                    sb.Append(ibg.GetProduction(edge.ProdId).Print(ibg.Vocab));
                }
                else
                {
                    sb.Append('~');
                }
                sb.Append('\t');
                if (edge.Children.Count == 0)
                {
                    sb.Append('~');
                }
                else
                {
                    bool bFirst = true;
                    foreach (int iChildId in edge.Children)
                    {
                        if (bFirst)
                        {
                            bFirst = false;
                        }
                        else
                        {
                            sb.Append(',');
                        }
                        sb.Append(iChildId);
                    }
                }
                sb.Append('\t');
                sb.Append(edge.Weight);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Saves to file. Does not save productions! 
        /// </summary>
        /// <param name="rgiTerminals">Indices of terminals in grammar. May be null.</param>
        /// <param name="ibg">Grammar, used for printing.</param>
        /// <returns></returns>
        public string Save(IList<int> rgiTerminals, IBinaryGrammar ibg)
        {
            // A null terminal list produces an empty sentence after the leading "@@".
            if (rgiTerminals == null)
                rgiTerminals = new int[0];

			StringBuilder sb = new StringBuilder();
			sb.Append("@@");
			// Load reads this sentence back and uses it to label terminal rules by position.
			sb.Append(VocabUtils.Untokenize(rgiTerminals, ibg.Vocab));
			sb.Append(Environment.NewLine);
			// Renumbers node indices densely in the order they are first written. With bottom-up
			// edge order every child has already appeared as a root, so each line's root is either
			// the next unused id or one already seen, which is what Load requires. Example: edges
			// rooted 4, 2 and 9, where 9 has children 4 and 2, are written with roots 0, 1, 2 and
			// children "0,1".
			Common.Text.Vocab hackConstituent = new Common.Text.Vocab(false);
			foreach (Edge edge in Edges)
			{
				sb.Append(hackConstituent.Encode(edge.Root.ToString()));
				sb.Append('\t');
				// The constituent column holds the production's parent label, or "~" when the edge
				// has none. Load turns "~" back into ProdId -1.
				if (edge.ProdId == -2)
				{
					sb.Append(ibg.Vocab[edge.Prod.ParentLabel]);
			    }
			    else if (edge.ProdId != -1)
			    {
					sb.Append(ibg.Vocab[ibg.GetProduction(edge.ProdId).ParentLabel]);
			    }
			    else
			    {
					sb.Append('~');
			    }
				sb.Append('\t');
			    // The span comes from the edge's root node. Nodes built without a span write -1
			    // for both ends.
			    Node childNode = this.Nodes[edge.Root];
				sb.Append(childNode.Left);
				sb.Append('\t');
				sb.Append(childNode.Right);
				sb.Append('\t');
				if (edge.Children.Count == 0)
				{
					sb.Append('~');
				}
				else
				{
					bool bFirst = true;
					foreach (int iChildId in edge.Children)
					{
						if (bFirst)
						{
							bFirst = false;
						}
						else
						{
							sb.Append(',');
						}
						sb.Append(hackConstituent.Encode(iChildId.ToString()));
					}
				}
				sb.Append('\t');
				sb.Append(edge.Weight);
				sb.Append(Environment.NewLine);
			}
			// Load looks for exactly this closing marker. ReadFromFile uses the longer "@@=====".
			sb.Append("@@===");
			return sb.ToString();
		}

        /// <summary>
        /// Yields graphs lazily, one for each "@@===" block, reading the file line by line.
        /// Productions are rebuilt from labels with ProdId -2 instead of being looked up in a
        /// grammar.
        /// </summary>
        public static IEnumerable<HyperGraph> Load(string sInFile, Common.Text.IVocab v)
        {
            List<Edge> eEdges = new List<Edge>();
            List<Node> nodes = new List<Node>();
            List<string> rgs = new List<string>();
            int[] rgiIndex = new int[] { };
            foreach (string sLine in Common.IO.FileEnum.GetLines(sInFile))
            {
                // This exact-match test must come before the StartsWith("@@") test, because the
                // separator also begins with "@@".
                if (sLine == "@@===")
                {
                    // Top is the root of the last edge read. A block with no edges gives Top -1,
                    // which makes IsEmpty true.
                    int iTop = -1;
                    if (eEdges.Count > 0)
                    {
                        iTop = eEdges[eEdges.Count - 1].Root;
                    }
                    // This constructor keeps the lists it is given, so fresh lists are allocated
                    // below instead of clearing the ones now owned by the yielded graph.
                    HyperGraph hg = new HyperGraph(iTop, nodes, eEdges);
                    hg.m_sentence = rgiIndex;

                    yield return hg;

                    // This should be close enough to reset index
                    nodes = new List<Node>();
                    eEdges = new List<Edge>();
                    rgs.Clear();
                }
                else if (sLine.StartsWith("@@"))
                {
                    // The sentence tokens are encoded through v. rgiIndex keeps its value into
                    // later blocks until another "@@" line replaces it.
                    rgiIndex = Common.Text.VocabUtils.TokenizeToArray(sLine.Substring(2), v);
                }
                else
                {
                    // Each edge line has six tab-separated fields: node index, constituent, left,
                    // right, comma-separated children or "~", and score.
                    string[] arrsLine = sLine.Split(new char[] { '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    int iIndex = int.Parse(arrsLine[0]);
                    string sConst = arrsLine[1];
                    int iLeft = int.Parse(arrsLine[2]);
                    int iRight = int.Parse(arrsLine[3]);
                    string sChildren = arrsLine[4];
                    double dScr = double.Parse(arrsLine[5]);

                    Node n = new Node(iLeft, iRight, sConst, iIndex);
                    // Node indices must arrive in sequence. An index equal to the current count
                    // adds a node, a smaller index is another edge into an existing node, and a
                    // larger index throws.
                    if (iIndex == nodes.Count)
                    {
                        nodes.Add(n);
                        // rgs maps each node index to the constituent string it was first seen
                        // with. Parent edges use it below to label their children.
                        rgs.Add(sConst);
                    }
                    else if (iIndex < nodes.Count)
                    {
                        if (!n.Label.StartsWith("~") && n.Label.StartsWith("~") && n.Label != nodes[iIndex].Label)
                        {
                            throw new Exception("Node index used for two different nodes");
                        }
                    }
                    else
                    {
                        throw new Exception("Currently expecting nodes in sequence");
                    }
                    List<int> ls = new List<int>();
                    if (sChildren != "~")
                    {
                        string[] ss = sChildren.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string s in ss)
                        {
                            ls.Add(int.Parse(s));
                        }
                    }
                    Production p = null;
                    int r = -1;
                    // A "~" constituent gives ProdId -1 with no production, an epsilon-style edge.
                    // Any other constituent gives ProdId -2 with a production built here.
                    if (sConst != "~")
                    {
                        r = -2;
                        int iParent = v.Encode(sConst);
                        int iLeftChild = -1;
                        int iRightChild = -1;
                        bool bUnary = false;
                        // With no children, the edge becomes a unary terminal rule whose child
                        // label is the sentence token at the start of the span. For example, iLeft
                        // 3 uses rgiIndex[3].
                        if (ls.Count == 0)
                        {
                            bUnary = true;
                            iLeftChild = rgiIndex[iLeft];
                        }
                        else
                        {
                            if (ls.Count >= 1)
                            {
                                // Child labels are looked up through rgs, so every child node must
                                // have appeared on an earlier line.
                                iLeftChild = v.Encode(rgs[ls[0]]);
                            }
                            if (ls.Count >= 2)
                            {
                                iRightChild = v.Encode(rgs[ls[1]]);
                            }
                        }

                        p = new Production(-1, iParent, iLeftChild, iRightChild, 0, bUnary);
                    }
                    Edge e = new Edge(iIndex, ls, r);
                    e.Prod = p;
                    e.Weight = dScr;
                    eEdges.Add(e);
                }
            }
        }

        [CLSCompliant(false)]
        public ulong CalcNumParses()
        {
            // Counts derivations per node in one pass over the edges, so each child's count must
            // be complete before its parent's edges are reached. Example: A has two leaf edges,
            // giving 2, and B has one, giving 1. If the root has a binary edge over A and B plus a
            // unary edge over A, its count is 2*1+2=4.
            ulong[] counts = new ulong[Nodes.Count];
            ulong v;
            foreach (Edge edge in Edges)
            {
                if (edge.Children.Count == 0)
                {
                    counts[edge.Root]++;
                }
                else if (edge.Children.Count == 1)
                {
                    counts[edge.Root] += counts[edge.Children[0]];
                }
                else if (edge.Children.Count == 2)
                {
                    counts[edge.Root] += (counts[edge.Children[0]] * counts[edge.Children[1]]);
                }
                else
                {
                    // Edges with more than two children are rejected.
                    throw new Exception("Error in hypergraph");
                }
            }
            v = counts[Top];
            return v;
        }

        public ParseTree Parse(IBinaryGrammar g)
        {
            // An empty graph returns a tree with a null root and skips the Viterbi pass.
            if (IsEmpty)
            {
                return new ParseTree(null);
            }
            // Fills in BestEdge on every node; ReconstructTreeNode then follows those values down
            // from Top.
            ViterbiParse();
            ParseTree pt = new ParseTree(ReconstructTreeNode(Nodes[Top], g));
            return pt;
        }

        /// <summary>
        /// Gets the edges that are in the best parse.
        /// </summary>
        /// <returns></returns>
        public List<int> GetBestEdges()
        {
            // Reruns ViterbiParse on every call and returns edge indices in pre-order from Top.
            ViterbiParse();
            List<int> liEdges = new List<int>();
            GetBestEdges(Nodes[Top], ref liEdges);
            return liEdges;
        }

        /// <summary>
        /// A node whose BestEdge is still -1 makes Edges[-1] throw ArgumentOutOfRangeException.
        /// </summary>
        private void GetBestEdges(Node n, ref List<int> liEdges)
        {
            liEdges.Add(n.BestEdge);
            Edge e = Edges[n.BestEdge];
            foreach (int childIndex in e.Children)
            {
                GetBestEdges(Nodes[childIndex], ref liEdges);
            }
        }

        /// <summary>
        /// Do a viterbi parse, subject to tolerance. Fills in BestEdge and BestScore for Nodes
        /// </summary>
        public void ViterbiParse()
        {
            foreach (Node nd in Nodes)
            {
                // Resets the per-node state, so repeated calls do not reuse stale scores.
                nd.BestScore = Double.NegativeInfinity;
                nd.BestEdge = -1;
            }
            // A single pass is enough only when each edge follows every edge rooted at its
            // children, because child scores are read as final here.
            for (int i = 0; i < Edges.Count; i++)
            {
                Edge e = Edges[i];
                double dThisScr = e.Weight;
                foreach (int iChild in e.Children)
                {
                    // A child still at negative infinity makes this edge negative infinity, and
                    // such an edge can never replace anything. Its root keeps BestEdge -1.
                    dThisScr += Nodes[iChild].BestScore;
                }
                // Example: with a current best of 1.0, a candidate of 1.0+5e-13 does not replace
                // it, but 1.0+2e-12 does.
                if (dThisScr > Nodes[e.Root].BestScore + dTOL)
                {
                    Nodes[e.Root].BestScore = dThisScr;
                    Nodes[e.Root].BestEdge = i;
                }
            }
        }

        /// <summary>
        /// Builds the subset of the hypergraph that contains only the edges of the viterbi parse, with zero weights.
        /// </summary>
        /// <returns></returns>
        public HyperGraph ViterbiGraph()
        {
            // Marks the best edges and their root nodes, then copies only those into a compact
            // graph.
            List<int> liBestEdges = GetBestEdges();
            Bitmask bmpLabelSet = new Bitmask();
            Bitmask bmpEdgeSet = new Bitmask();

            foreach (int iEdge in liBestEdges)
            {
                bmpEdgeSet[iEdge] = true;
                bmpLabelSet[Edges[iEdge].Root] = true;
            }

            Common.Text.Vocab map = new Common.Text.Vocab(false);
            List<Node> nodes = new List<Node>();
            List<Edge> edges = new List<Edge>();

            // Nodes are visited in ascending original index. Each kept node takes the next map id,
            // so its list position matches its new Index. Example: kept nodes 2, 5 and 9 become 0,
            // 1 and 2.
            for (int i = 0; i < m_nodes.Count; i++)
            {
                if (bmpLabelSet[i]) nodes.Add(new Node(m_nodes[i], map));
            }

            for (int i = 0; i < m_edges.Count; i++)
            {
                if (bmpEdgeSet[i])
                {
                    // Every child of a best edge is the root of another best edge, so its id is
                    // already in map and the copy's indices line up with the node list.
                    Edge e = new Edge(m_edges[i], map);

                    // Weights are zeroed, so the copy keeps the shape of the Viterbi derivation
                    // but not its scores.
                    e.Weight = 0;

                    edges.Add(e);
                }
            }

            // The old Top roots the first best edge, so its id is already in map.
            HyperGraph g = new HyperGraph(map.Encode(m_top.ToString()), nodes, edges);
            // The copy shares the same sentence array rather than a new one.
            g.m_sentence = m_sentence;
            return g;
        }
        
        public double InsideScore()
        {
            // Exponentiates the value from LogInsideScore.
            return Math.Exp(LogInsideScore());
        }

        public double LogInsideScore()
        {
            double[] inScr = new double[Nodes.Count];
            for (int i = 0; i < inScr.Length; i++)
            {
                // Negative infinity is the starting value at each node before any edge adds to it.
                inScr[i] = double.NegativeInfinity;
            }

            for (int i = 0; i < Edges.Count; i++)
            {
                Edge e = Edges[i];
                double edgeScore = e.Weight;
                foreach (int childIndex in e.Children)
                {
                    edgeScore += inScr[childIndex];
                }
                // Like ViterbiParse, this relies on bottom-up edge order. Each edge score is
                // combined into its root's running value with MyMath.SoftMax instead of a max.
                inScr[e.Root] = Numeric.MyMath.SoftMax(edgeScore, inScr[e.Root]);
            }

            return inScr[Top];
        }

        /// <summary>
        /// Standard recursive parse tree reconstruction
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        private ParseTree.Node ReconstructTreeNode(Node n, IBinaryGrammar g)
        {
            ParseTree.Nonterminal ntNode = new ParseTree.Nonterminal();
            Edge e = Edges[n.BestEdge];
            // ProdId -2 edges take their label from the node's NT, and no Prod is set on the tree
            // node. A -2 edge with no children gives a nonterminal with no children.
            if (e.ProdId == -2)
            {
                ntNode.Label = n.NT;
                foreach (int childIndex in e.Children)
                {
                    ntNode.Children.Add(ReconstructTreeNode(Nodes[childIndex], g));
                }
                return ntNode;
            }
            Production p = e.GetProduction(g);
            // An edge with no production is left out of the tree, and its first child's subtree is
            // returned in its place.
            if (p == null)
            {
                return ReconstructTreeNode(Nodes[e.Children[0]], g);
            }

            IVocab v = g.Vocab;

            ntNode.Label = v[p.ParentLabel];
            ntNode.Prod = p;

            // A leaf edge becomes a preterminal with one terminal, whose word is the production's
            // left child label.
            if (e.Children.Count == 0)
            {
                ParseTree.Terminal term = new ParseTree.Terminal();
                term.Label = ntNode.Label;
                term.Lex = v[p.LeftChildLabel];
                ntNode.Children.Add(term);
                return ntNode;
            }

            foreach (int childIndex in e.Children)
            {
                ntNode.Children.Add(ReconstructTreeNode(Nodes[childIndex], g));
            }

            return ntNode;
        }

        /// <summary>
        /// Prunes any edge with score less than p.
        /// </summary>
        /// <param name="p">Minimum score of an edge</param>
        /// <returns>The number of edges pruned</returns>
        public int Prune(double p)
        {
            // Keeps edges whose weight is at least p, so an edge exactly at p survives.
            List<Edge> lNewEdges = new List<Edge>();
            int iPruned = 0;
            foreach (Edge e in m_edges)
            {
                if (e.Weight >= p)
                {
                    lNewEdges.Add(e);
                }
                else
                {
                    iPruned++;
                }
            }
            // If no derivation of Top remains, the old edge list is restored and 0 is returned.
            // Example: when every edge into Top falls below p, CalcNumParses gives 0 and nothing
            // is pruned.
            List<Edge> bkpEdges = m_edges;
            m_edges = lNewEdges;
            if (CalcNumParses() == 0)
            {
                m_edges = bkpEdges;
                iPruned = 0;
            }
            return iPruned;
        }

        /// <summary>
        /// Removes epsilon edges and pops productions up higher. Call this only after converting a node with multiple productions i.e. X[0] => the => the
        /// Since some cube-pruning algorithms (particularly discriminative ones) can't handle epsilon transitions.
        /// </summary>
        /// <param name="v">The vocab to use when adding to the nodes</param>
        public void RemoveEpsilonEdges(Common.Text.IVocab v)
        {
            // Maps each node to the positions of the non-epsilon edges currently rooted at it.
            List<int>[] edgesForNode = new List<int>[m_nodes.Count];
            // Map node index to index of edges whose roots have node index.
            for (int i = 0; i < m_nodes.Count; i++)
            {
                edgesForNode[i] = new List<int>();
            }
            // This pass relies on bottom-up order, so a child's edges are registered before the
            // epsilon edge above that child is met.
            for (int i = 0; i < Edges.Count; i++)
            {
                Edge e = Edges[i];
                // An edge with ProdId -1 is treated as epsilon from its root to its first child.
                if (e.ProdId == -1)
                {
                    int index = e.Children[0];
                    foreach (int j in edgesForNode[index])
                    {
                        Edge newEdge = Edges[j];
                        // The child's edges are re-rooted at the epsilon root, keeping their
                        // children and production and adding the epsilon weight. Example: an
                        // epsilon edge of weight 0.5 over an edge of weight -1 gives an edge of
                        // weight -0.5.
                        Edges[j] = new Edge(e.Root, newEdge.Children, newEdge.ProdId);
                        Edges[j].Weight = e.Weight + newEdge.Weight;
                        Edges[j].Prod = newEdge.Prod;
                        // Moved edges are registered under the new root, so a further epsilon edge
                        // above that root carries them up again.
                        edgesForNode[e.Root].Add(j);
                    }
                    // Clearing the child's list stops its edges being moved a second time.
                    edgesForNode[index].Clear();
                }
                else
                {
                    edgesForNode[e.Root].Add(i);
                }
            }
            // Drops every ProdId -1 edge. Re-rooted edges keep their positions, so edge order is
            // preserved.
            List<Edge> newEdges = new List<Edge>();
            foreach (Edge e in Edges)
            {
                if (e.ProdId != -1)
                {
                    // Fills a "~" nonterminal from the parent label of a remaining edge's
                    // production.
                    if (Nodes[e.Root].NT == "~" && e.Prod != null)
                    {
                        Nodes[e.Root].NT = v[e.Prod.ParentLabel];
                    }
                    newEdges.Add(e);
                }
            }
            m_edges = newEdges;
        }

        /// <summary>
        /// Gets the k best strings generated from the hypergraph.
        /// </summary>
        public List<ScoredItem<string>> KBestUniqueStrings(int k, IBinaryGrammar g, bool bUnique)
        {
            // The extra __NULLs are in there until we can make hypergraphs that
            // are guaranteed to not be disconnected.
            List<ScoredItem<string>>[] best = new List<ScoredItem<string>>[m_nodes.Count];
            // Builds at most k scored strings per node in one pass over the edges, appending each
            // edge's strings to those already collected for its root.
            foreach (Edge e in m_edges)
            {
                List<ScoredItem<string>> eee = best[e.Root];
                if (eee == null)
                {
                    eee = new List<ScoredItem<string>>();
                }
                Production p = e.GetProduction(g);
                if (e.Children.Count == 0)
                {
                    // A leaf edge contributes the production's left child word, scored by the edge
                    // weight.
                    eee.Add(new ScoredItem<string>(g.Vocab[p.LeftChildLabel], e.Weight));
                }
                else
                {
                    // Add all our children
                    List<ScoredItem<string>> children = null;
                    bool first = true;
                    foreach (int child in e.Children)
                    {
                        List<ScoredItem<string>> ccc = best[child];
                        // If any child has no list yet, the edge contributes nothing to its root.
                        if (ccc == null)
                        {
                            children = new List<ScoredItem<string>>();
                            break;
                        }
                        List<ScoredItem<string>> temp = new List<ScoredItem<string>>();
                        if (first)
                        {
                            first = false;
                            foreach (ScoredItem<string> c in ccc)
                            {
                                // The edge weight is added once, to the first child's items. An
                                // item's score is therefore the edge weight plus the sum of its
                                // children's scores.
                                temp.Add(new ScoredItem<string>(c.Item, c.Score + e.Weight));
                                
                            }
                        }
                        else
                        {
                            foreach (ScoredItem<string> c in ccc)
                            {
                                foreach (ScoredItem<string> c2 in children)
                                {
                                    string newString;
                                    // Children are joined left to right with a space, and "__NULL"
                                    // items disappear from the join. Example: "a" and "__NULL"
                                    // give "a", and two "__NULL" items give "__NULL". With edge
                                    // weight -1, ("a",-2) and ("b",-3) give ("a b",-6).
                                    if (c2.Item != "__NULL" && c.Item != "__NULL")
                                    {
                                        newString = c2.Item + " " + c.Item;
                                    }
                                    else if (c2.Item == "__NULL" && c.Item != "__NULL")
                                    {
                                        newString = c.Item;
                                    }
                                    else if (c2.Item != "__NULL" && c.Item == "__NULL")
                                    {
                                        newString = c2.Item;
                                    }
                                    else
                                    {
                                        newString = "__NULL";
                                    }
                                    double newScore = c2.Score + c.Score;
                                    ScoredItem<string> si = new ScoredItem<string>(newString, newScore);
                                    temp.Add(si);

                                }
                            }
                        }
                        children = temp;
                    }
                    eee.AddRange(children);
                }
                // After the sort and reverse, this keeps the first item for each distinct string
                // and cuts the list to the first k.
                if (bUnique)
                {
                    eee.Sort();
                    eee.Reverse();
                    List<ScoredItem<string>> ee = new List<ScoredItem<string>>();
                    Dictionary<string, bool> set = new Dictionary<string, bool>();
                    foreach (ScoredItem<string> c in eee)
                    {
                        if (!set.ContainsKey(c.Item))
                        {
                            set.Add(c.Item, true);
                            ee.Add(c);
                        }
                    }
                    if (ee.Count > k)
                    {
                        ee.RemoveRange(k, Math.Max(0, ee.Count - k));
                    }
                    best[e.Root] = ee;
                }
                else
                {
                    // This path merges duplicate strings by combining their scores with
                    // MyMath.SoftMax into the first occurrence, then sorts, reverses and cuts the
                    // list to k.
                    List<ScoredItem<string>> ee = new List<ScoredItem<string>>();
                    Dictionary<string, double> set = new Dictionary<string, double>();
                    foreach (ScoredItem<string> c in eee)
                    {
                        double wow = 0.0;
                        if (set.TryGetValue(c.Item, out wow))
                        {
                            set[c.Item] = Numeric.MyMath.SoftMax(wow, c.Score);
                        }
                        else
                        {
                            set.Add(c.Item, c.Score);
                            ee.Add(c);
                        }

                    }
                    foreach (ScoredItem<string> c in ee)
                    {
                        // Writes the merged score back onto each kept ScoredItem object.
                        c.Score = set[c.Item];
                    }
                    ee.Sort();
                    ee.Reverse();
                    if (ee.Count > k)
                    {
                        ee.RemoveRange(k, Math.Max(0, ee.Count - k));
                    }
                    best[e.Root] = ee;
                }
            }
            // Returns null when Top never received a list.
            return best[Top];
        }	

		/// <summary>
		/// Returns the live list itself, so changes made through it alter this graph.
		/// </summary>
		public List<Node> Nodes
		{
			get { return m_nodes; }
		}
		public List<Edge> Edges
		{
			get { return m_edges; }
		}
		public int Top
		{
			get { return m_top; }
        }
        public int[] Sentence
        {
            get { return m_sentence; }
        }

        /// <summary>
        /// True for NoParse graphs and for Load blocks that had no edges.
        /// </summary>
        public bool IsEmpty
        {
            get { return m_top == -1; }
        }

        /// <summary>
        /// A hyperedge from Root to its Children. ProdId -2 means Prod holds the edge's own
        /// production, -1 means no production, and any other value is looked up in the grammar.
        /// </summary>
        public class Edge : IComparable<Edge>
		{
            private int m_iProdId;
			private int m_iRoot;
			private List<int> m_liChildren;
			private double m_dWeight;

            /// <summary>
            /// Copies the children into a new list; null children give an empty list.
            /// </summary>
            public Edge(int iRoot, IEnumerable<int> iChildren, int iProdId)
            {
                m_iRoot = iRoot;
				m_iProdId = iProdId;
                m_liChildren = new List<int>();
                if (iChildren != null)
                foreach (int iChild in iChildren)
                {
                    m_liChildren.Add(iChild);
                }
            }

			/// <summary>
			/// Copies an edge, renumbering its root and children through map the same way the Node
			/// copy does. The Prod reference is shared, not cloned.
			/// </summary>
			public Edge(Edge e, Common.Text.IVocab map)
			{
                m_iRoot = map.Encode(e.m_iRoot.ToString());
				m_iProdId = e.m_iProdId;
				m_liChildren = new List<int>();
				foreach (int iChild in e.m_liChildren)
				{
					m_liChildren.Add(map.Encode(iChild.ToString()));
				}
				m_prod = e.m_prod;
				m_dWeight = e.m_dWeight;
			}

            public int ProdId
            {
                get { return m_iProdId; }
				set { m_iProdId = value; }
            }

			private Production m_prod;
			public Production Prod
			{
				get { return m_prod; }
				set { m_prod = value; }
			}

            /// <summary>
            /// For ProdId -2 this returns Prod, for any other negative id it returns null, and
            /// otherwise it looks the id up in ibg.
            /// </summary>
            public Production GetProduction(IBinaryGrammar ibg)
            {
				if (m_iProdId == -2)
				{
					return m_prod;
				}
                else if (m_iProdId < 0)
                {
                    return null;
                }
                else
                {
                    return ibg.GetProduction(m_iProdId);
                }
            }

            public int Root
            {
                get { return m_iRoot; }
            }

            public double Weight
            {
                get { return m_dWeight; }
                set { m_dWeight = value; }
            }

            public List<int> Children
            {
                get { return m_liChildren; }
            }

            /// <summary>
            /// Orders by root, then by child count with more children first, then child indices in
            /// order, then ProdId. Weight is ignored.
            /// </summary>
            public int CompareTo(Edge other)
            {
                if (m_iRoot != other.m_iRoot)
                {
                    return m_iRoot.CompareTo(other.m_iRoot);
                }
                else if (m_liChildren.Count != other.m_liChildren.Count)
                {
                    return -(m_liChildren.Count.CompareTo(other.m_liChildren.Count));
                }
                for (int i = 0; i < m_liChildren.Count; i++)
                {
                    if (m_liChildren[i] != other.m_liChildren[i])
                    {
                        return m_liChildren[i].CompareTo(other.m_liChildren[i]);
                    }
                }
                return m_iProdId.CompareTo(other.m_iProdId);
            }
        }

        /// <summary>
        /// Uses the given lists directly without copying, so the caller must not change them
        /// afterwards.
        /// </summary>
        public HyperGraph(int iTop, List<Node> nodes, List<Edge> edges)
        {
            m_nodes = nodes;
            m_edges = edges;
            m_top = iTop;
        }
        public void ParentNormalize()
        {
            // Renormalizes edge weights so that, for each root, the exponentiated weights of its
            // edges sum to 1.
            int[] rootCounts = new int[Nodes.Count];
            double[] edgeSums = new double[Nodes.Count];
            foreach (Edge e in Edges)
            {
                rootCounts[e.Root]++;
                edgeSums[e.Root] += Math.Exp(e.Weight);
            }
            foreach (Edge e in Edges)
            {
                // A root with a single edge gets weight exactly 0. Example: weights ln 1 and ln 3
                // on one root sum to 4 and become ln 0.25 and ln 0.75.
                if (rootCounts[e.Root] == 1)
                {
                    e.Weight = 0;
                }
                else
                {
                    e.Weight -= Math.Log(edgeSums[e.Root]);
                }
            }
        }


        /// <summary>
        /// Returns a graph with Top -1, so IsEmpty is true and Parse returns a tree with a null
        /// root.
        /// </summary>
        public static HyperGraph NoParse()
        {
            return new HyperGraph(-1, new List<Node>(), new List<Edge>());
        }
    }
}
