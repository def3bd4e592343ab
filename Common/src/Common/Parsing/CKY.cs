/*
 * Builds a weighted parse forest over a sentence of terminal ids with a CKY-style chart, then
 * extracts the best tree or scores from it. ParseToChart fills a Chart bottom-up by span width:
 * first preterminals, then binary combinations of High nodes, then one unary step from Low to High
 * nodes at each span. Nodes are found through the High and Low lookup tables, and edges are
 * appended so that every child is complete before any edge uses it. The chart's inside, outside
 * and Viterbi passes depend on that edge order, walking it forwards for inside scores and
 * backwards for outside scores. ViterbiPrune and ExpandUnaryChains rebuild Nodes and Edges and
 * clear the lookup tables, so node lookups must happen before either of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Collections;
using Common.Numeric;
using Common.Text;

namespace Common.Parsing
{
  /// <summary>A C.K.Y. parser that assumes that the grammar is in CNF, except that it
  /// allows unary rules, and can account for unary closures.
  /// </summary>
  public class CKY
  {
    /// <summary>
    /// Low nodes come from preterminal and binary rules. High nodes at a span hold the same results
    /// plus one unary rule applied over a Low node. Only High nodes feed binary rules and the root
    /// lookup.
    /// </summary>
    public enum NodeLevel { Low = 0, High = 1 }

    /// <summary>
    /// One way of deriving Parent. Parent, LeftChild and RightChild index Nodes, with -1 for a
    /// missing child: a preterminal edge has both children -1, and a unary edge has RightChild -1.
    /// Score is only the rule weight; the passes add the children's scores.
    /// </summary>
    public class Hyperedge
    {
      public int Parent;
      public int LeftChild;
      public int RightChild;
      public double Score;
      public Production Rule;
    }

    /// <summary>
    /// A chart item for Label over Len terminals starting at position Left. ID equals its index in
    /// Nodes, and each renumbering keeps that true. Score is the best inside score seen so far; it
    /// starts at negative infinity when FindOrCreateNode creates the node.
    /// </summary>
    public class Node
    {
      public NodeLevel Level;
      public int Left;
      public int Len;
      public int Label;
      public int ID;
      public double Score;

      /// <summary>
      /// Keeps the maximum, so derivations can be offered in any order; returns the score now held.
      /// </summary>
      public double UpdateScore(double newScore)
      {
        if (newScore > Score)
          Score = newScore;
        return Score;
      }
    }

    /// <summary>
    /// Nodes and Edges form the forest, and Top is the root node index (-1 until parsing ends).
    /// High and Low are indexed by start and length; each list maps a label to a node index, or to
    /// -1 when that label has no node there.
    /// </summary>
    public class Chart
    {
      public int[] Terminals;
      public IVocab Vocab;
      public List<Node> Nodes;
      public List<Hyperedge> Edges;
      public int Length;
      public int Top;
      public TriangularArray<List<int>> High;
      public TriangularArray<List<int>> Low;

      public Chart(int[] terminals, IVocab v)
      {
        Vocab = v;
        Terminals = terminals;
        Length = terminals.Length;
        Nodes = new List<Node>();
        Edges = new List<Hyperedge>();
        Top = -1;
        High = new TriangularArray<List<int>>(Length);
        Low = new TriangularArray<List<int>>(Length);
      }

      /// <summary>
      /// Keeps only nodes and edges lying on some derivation of Top that scores at least topScore +
      /// threshold - tolerance, using node Score as inside and ViterbiOutside as outside. Example:
      /// topScore -20, threshold -5 and tolerance 0 give a cutoff of -25, so a node with inside -12
      /// and outside -14 (sum -26) is dropped. Survivors keep their relative order, so children
      /// still precede parents, and their Node objects are reused with new IDs. Top must already be
      /// set.
      /// </summary>
      public void ViterbiPrune(double threshold, double tolerance)
      {
        // we renumber all states
        // forward[i] = j - state i in old chart becomes state j in new one
        // if its too low scoring, it won't have a new one and we will record -1
        int[] forward = new int[Nodes.Count];
        var newNodes = new List<Node>();
        double topScore = Nodes[Top].Score;
        double[] viterbiOutside = ViterbiOutside();
        int cur = 0;

        for (int i = 0; i < Nodes.Count; i++)
        {
          Node n = Nodes[i];
          if (n.Score + viterbiOutside[i] < topScore + threshold - tolerance)
            forward[i] = n.ID = -1;
          else
          {
            forward[i] = n.ID = cur++;
            newNodes.Add(n);
          }
        }
        // Top's own sum is exactly topScore, so it is kept unless threshold exceeds tolerance, in
        // which case Top becomes -1.
        Top = forward[Top];
        var newEdges = new List<Hyperedge>();
        foreach (Hyperedge e in Edges)
        {
          // Edges touching any dropped node are dropped too, since forward gives those nodes no
          // new index.
          if (forward[e.Parent] == -1)
            continue;
          if (e.LeftChild != -1 && forward[e.LeftChild] == -1)
            continue;
          if (e.RightChild != -1 && forward[e.RightChild] == -1)
            continue;
          // The best derivation through this edge: its weight plus the parent's outside score plus
          // the children's inside scores. An edge can fail this test even when all its nodes
          // survive.
          double edgeScoreUpperBound = e.Score + viterbiOutside[e.Parent];
          if (e.LeftChild != -1)
            edgeScoreUpperBound += Nodes[e.LeftChild].Score;
          if (e.RightChild != -1)
            edgeScoreUpperBound += Nodes[e.RightChild].Score;
          if (edgeScoreUpperBound < topScore + threshold - tolerance)
            continue;
          newEdges.Add(new Hyperedge {
            Parent = forward[e.Parent],
            LeftChild = e.LeftChild == -1 ? -1 : forward[e.LeftChild],
            RightChild = e.RightChild == -1 ? -1 : forward[e.RightChild],
            Rule = e.Rule,
            Score = e.Score });
        }
        Nodes = newNodes;
        Edges = newEdges;
        // The tables hold old indices, so they are cleared; FindNode and FindOrCreateNode cannot
        // be used afterwards.
        High = Low = null;
      }


      /// <summary>
      /// Writes each node's incoming edges (score, parent, children, production id, rule text),
      /// followed by the node line. Sorting first puts edges in Parent order, so a single pass over
      /// Edges pairs them with their nodes.
      /// </summary>
      public void PrintChart()
      {
        SortEdges();
        int curEdge = 0;
        for (int curNode = 0; curNode < Nodes.Count; curNode++) {
          while (curEdge < Edges.Count && Edges[curEdge].Parent <= curNode) {
            Hyperedge e = Edges[curEdge];
            Console.WriteLine("                {0,20} {1,8} -> {2,8} {3,8} {4,8} {5}",
                    e.Score, S(e.Parent), S(e.LeftChild), 
                    S(e.RightChild), e.Rule != null ? e.Rule.ProductionID : -1,
                    e.Rule != null ? e.Rule.Print(Vocab) : "");
            curEdge++;
          }
          Console.WriteLine(PrintNode(Nodes[curNode]));
          
        }
      }

      /// <summary>
      /// Blank for -1, so missing children print as empty columns.
      /// </summary>
      private string S(int id)
      {
        if (id == -1) return "";
        return id.ToString();
      }

      /// <summary>
      /// Replaces each unary edge whose rule stands for a chain of labels from um.GetMiddleSymbols
      /// with a path of new High nodes, one per middle label. The first pass counts how many new
      /// nodes each parent needs, so IDs can be reserved: the middle nodes take the IDs just below
      /// their parent. Relies on SortEdges grouping edges by ascending Parent and numbering
      /// children below parents, so every child's newid is set before its parent is reached.
      /// </summary>
      public void ExpandUnaryChains(UnaryMapper um)
      {
        SortEdges();
        int oldn = Nodes.Count;
        int[] numStopLabels = new int[oldn];
        foreach (Hyperedge e in Edges)
        {
          if (e.LeftChild != -1 && e.RightChild == -1)
          {
            int parent = Nodes[e.Parent].Label;
            int child = Nodes[e.LeftChild].Label;
            List<int> middles = um.GetMiddleSymbols(parent, child);
            numStopLabels[e.Parent] += middles.Count;
          }
        }
        int[] newid = new int[oldn];
        int cur = 0;
        int curEdge = 0;
        var newNodes = new List<Node>();
        var newEdges = new List<Hyperedge>();
        for (int oldid = 0; oldid < oldn; oldid++)
        {
          Node n = Nodes[oldid];
          // Example: with cur 10 and one unary edge with middles [M1, M2], the parent gets 12, M2
          // gets 10 above the child, and M1 gets 11. The old edge's score moves to the edge 11 ->
          // 12, and cur ends at 13.
          int nn = cur + numStopLabels[oldid];
          newid[oldid] = nn;
          for (; curEdge < Edges.Count; curEdge++)
          {
            Hyperedge oldEdge = Edges[curEdge];
            if (oldEdge.Parent != oldid)
              break;
            if (oldEdge.LeftChild != -1 && oldEdge.RightChild == -1)
            {
              int parent = Nodes[oldEdge.Parent].Label;
              int child = Nodes[oldEdge.LeftChild].Label;
              List<int> middles = um.GetMiddleSymbols(parent, child);
              if (middles.Count > 0)
              {
                int curchild = newid[oldEdge.LeftChild];
                Node ccnode = Nodes[oldEdge.LeftChild];
                // Reversed so the last middle label sits directly above the child and the first
                // directly below the parent. Each middle node copies the child's score, and its
                // edge has weight 0 and no rule.
                foreach (int stop in middles.AsEnumerable().Reverse())
                {
                  newNodes.Add(new Node { ID = cur, Label = stop, Left = n.Left,
                          Len = n.Len, Score = ccnode.Score,
                          Level = NodeLevel.High});
                  newEdges.Add(new Hyperedge {Parent = cur, LeftChild = curchild,
                          RightChild = -1, Rule = null, Score = 0.0});
                  curchild = cur;
                  cur++;
                }
                // The final link carries the original edge weight but no Rule.
                newEdges.Add(new Hyperedge {Parent = nn, LeftChild = curchild,
                            RightChild = -1, Rule = null, Score = oldEdge.Score});
              }
              else
              {
                newEdges.Add(new Hyperedge {Parent = newid[oldEdge.Parent],
                        LeftChild = (oldEdge.LeftChild!=-1 ? newid[oldEdge.LeftChild]:-1),
                        RightChild = (oldEdge.RightChild!=-1 ? newid[oldEdge.RightChild]:-1),
                        Rule = oldEdge.Rule,
                        Score = oldEdge.Score });                
              }
            } else
              newEdges.Add(new Hyperedge {Parent = newid[oldEdge.Parent],
                        LeftChild = (oldEdge.LeftChild!=-1 ? newid[oldEdge.LeftChild]:-1),
                        RightChild = (oldEdge.RightChild!=-1 ? newid[oldEdge.RightChild]:-1),
                        Rule = oldEdge.Rule,
                        Score = oldEdge.Score });

          }

          // Added after its middle nodes, so its list index equals nn.
          newNodes.Add(new Node { ID=nn, Label=n.Label, Left=n.Left,
                          Len=n.Len, Score=n.Score, Level=n.Level});
          cur++;
        }
        Nodes = newNodes;
        Edges = newEdges;
        Top = newid[Top];
        // invalidate old List indexes
        High = Low = null;
      }
      /// <summary>
      /// Renumbers nodes in order of their first use as a child in Edges, then appends the nodes
      /// never used as a child, such as Top. When every edge into a node precedes any edge using
      /// it, which CheckTopoSort verifies, each child ends up with a smaller index than its parent.
      /// Node.ID, Top and all edge endpoints are rewritten to match.
      /// </summary>
      private void TopoSortNodes()
      {
        int n = Nodes.Count;
        int[] newid = new int[n];
        for (int i = 0; i < n; i++) newid[i] = -1;
        int cur = 0;
        foreach (Hyperedge h in Edges)
        {
          if (h.LeftChild != -1 && newid[h.LeftChild] == -1)
            newid[h.LeftChild] = cur++;
          if (h.RightChild != -1 && newid[h.RightChild] == -1)
            newid[h.RightChild] = cur++;
        }
        for (int i = 0; i < n; i++)
          if (newid[i] == -1)
            newid[i] = cur++;
        var newNodes = new List<Node>(n);
        for (int i = 0; i < n; i++) newNodes.Add(null);
        for (int i = 0; i < n; i++)
        {
          newNodes[newid[i]] = Nodes[i];
          Nodes[i].ID = newid[i];
        }
        Nodes = newNodes;
        if (Top != -1)
          Top = newid[Top];
        foreach (Hyperedge h in Edges)
        {
          if (h.LeftChild != -1)
            h.LeftChild = newid[h.LeftChild];
          if (h.RightChild != -1)
            h.RightChild = newid[h.RightChild];
          h.Parent = newid[h.Parent];
        }
      }

      /// <summary>
      /// Checks the edge order, renumbers nodes topologically, then sorts edges by Parent
      /// ascending, then Score descending, then LeftChild and RightChild. Because children are
      /// numbered below their parents, Parent order is itself a valid evaluation order, which the
      /// last check confirms.
      /// </summary>
      private void SortEdges()
      {
        CheckTopoSort();
        TopoSortNodes();
        CheckTopoSort();

        Edges.Sort((e1, e2) => e1.Parent == e2.Parent ? 
          Math.Sign(e2.Score - e1.Score) == 0 ?
          e1.LeftChild == e2.LeftChild ?
          e1.RightChild == e2.RightChild ? Math.Sign(e1.Score - e2.Score) : 
                          Math.Sign(e1.RightChild - e2.RightChild) :
                        Math.Sign(e1.LeftChild - e2.LeftChild):
          Math.Sign(e2.Score - e1.Score) : 
          Math.Sign(e1.Parent - e2.Parent));
        CheckTopoSort();
      }

      /// <summary>
      /// Walks Edges as an evaluation order, marking each node 0 (no edge into it yet), 1 (has
      /// incoming edges) or 2 (already used as a child). Using a node at 0 as a child, or adding an
      /// edge into a node at 2, throws. This lets the forward and backward passes treat each node
      /// as complete whenever they read it.
      /// </summary>
      private void CheckTopoSort()
      {
        int n = Nodes.Count;
        int[] numLeftoverAskers = new int[n];
        foreach (Hyperedge h in Edges)
        {
          if (h.LeftChild != -1)
          {
            if (numLeftoverAskers[h.LeftChild] == 0)
              throw new Exception("visiting state before its ready");
            if (numLeftoverAskers[h.LeftChild] == 1)
              numLeftoverAskers[h.LeftChild] = 2;
          }
          if (h.RightChild != -1)
          {
            if (numLeftoverAskers[h.RightChild] == 0)
              throw new Exception("visiting state before its ready");
            if (numLeftoverAskers[h.RightChild] == 1)
              numLeftoverAskers[h.RightChild] = 2;
          }
          if (numLeftoverAskers[h.Parent] == 2)
            throw new Exception("adding to state after it was visited");
          numLeftoverAskers[h.Parent] = 1;
        }
      }


      /// <summary>
      /// Recomputes Viterbi backpointers and follows them from Top; pos counts the terminals
      /// consumed, from left to right.
      /// </summary>
      public ParseTree BestParse()
      {
        Argmax<double, Hyperedge>[] alpha = ViterbiWithBacktrace();
        int pos = 0;
        return new ParseTree(ConstructSubtree(alpha, Top, ref pos));
      }

      /// <summary>
      /// Runs the full Viterbi pass only to read Top's value.
      /// </summary>
      public double BestParseScore()
      {
        return ViterbiWithBacktrace()[Top].Value;
      }

      /// <summary>
      /// A backpointer with no left child is a preterminal edge, so the node becomes a terminal
      /// labelled with the next word. Otherwise children are built left then right, and Left, Mid
      /// and Right record pos before, between and after them. For a unary backpointer, Mid equals
      /// Right.
      /// </summary>
      protected ParseTree.Node ConstructSubtree(Argmax<double, Hyperedge>[] alpha, int n, ref int pos)
      {
        Node node = Nodes[n];
        string label = Vocab[node.Label];
        Hyperedge vc = alpha[n].Backtrace;
        if (vc.LeftChild == -1)
        {
          string lex = Vocab[Terminals[pos++]];
          return new ParseTree.Terminal { Label = label, Lex = lex };
        }
        var nonterminal = new ParseTree.Nonterminal
        {
          Children = new List<ParseTree.Node>(),
          Left = pos,
          Label = label,
        };
        nonterminal.Children.Add(ConstructSubtree(alpha, vc.LeftChild, ref pos));
        nonterminal.Mid = pos;
        if (vc.RightChild != -1)
        {
          nonterminal.Children.Add(ConstructSubtree(alpha, vc.RightChild, ref pos));
        }
        nonterminal.Right = pos;
        return nonterminal;
      }

      /// <summary>
      /// A single forward pass over Edges: since every edge into a node precedes any edge using it,
      /// each child's value is final when read. An edge's total is its weight plus its children's
      /// values, offered to the parent's Argmax with the edge as backtrace.
      /// </summary>
      public Argmax<double, Hyperedge>[] ViterbiWithBacktrace()
      {
        List<Node> nodes = Nodes;
        int n = nodes.Count;
        var alpha = new Argmax<double, Hyperedge>[n];
        for (int i = 0; i < n; i++)
          alpha[i] = new Argmax<double, Hyperedge>();
        foreach (Hyperedge e in Edges)
        {
          double edgeTotalScore = e.Score;
          if (e.LeftChild != -1)
            edgeTotalScore += alpha[e.LeftChild].Value;
          if (e.RightChild != -1)
            edgeTotalScore += alpha[e.RightChild].Value;
          alpha[e.Parent].Update(edgeTotalScore, e);
        }
        return alpha;
      }

      /// <summary>
      /// Returns -1 when the span has no table yet, when label is past the table's end, or when
      /// that slot holds -1.
      /// </summary>
      public int FindNode(int start, int len, NodeLevel level, int label)
      {
        var labelTable = level == NodeLevel.High ? High[start, len] : Low[start, len];
        if (labelTable == null || label >= labelTable.Count) return -1;
        return labelTable[label];
      }

      public int FindOrCreateNode(int start, int len, NodeLevel level, int label)
      {
        int nodeNo = FindNode(start, len, level, label);
        if (nodeNo != -1)
          return nodeNo;
        List<int> labelTable = level == NodeLevel.High ? High[start, len] : Low[start, len];
        if (labelTable == null) 
        {
          if (level == NodeLevel.High)
            labelTable = High[start, len] = new List<int>();
          else
            labelTable = Low[start, len] = new List<int>();
        }
        nodeNo = Nodes.Count;
        // Score starts at negative infinity, so the first UpdateScore always takes the offered
        // value.
        var node = new Node {Label = label, Level = level, Left = start, Len = len, ID = nodeNo, Score = Double.NegativeInfinity};
        Nodes.Add(node);
        // Pads with -1 up to label. For a table of 2 entries and label 5, entries 2 to 4 become -1
        // and entry 5 gets the new node.
        while (labelTable.Count <= label)
          labelTable.Add(-1);
        labelTable[label] = nodeNo;
        return nodeNo;
      }

      /// <summary>
      /// Prints the ID, then the sentence with words outside the node's span replaced by as many
      /// spaces, so spans line up across lines, then the label and level joined by a dash.
      /// </summary>
      private string PrintNode(Node node)
      {
        var sb = new System.Text.StringBuilder();
        sb.AppendFormat("{0,8} ", node.ID);
        for (int cur = 0; cur < Terminals.Length; cur++)
        {
          string word = Vocab[Terminals[cur]];
          if (cur < node.Left || cur >= node.Left + node.Len)
            foreach (char c in word)
              sb.Append(' ');
          else
            sb.Append(word);
          sb.Append(' ');
        }
        sb.Append(Vocab[node.Label]);
        sb.Append('-');
        sb.Append(node.Level);
        return sb.ToString();
      }

      /// <summary>
      /// The same forward pass as ViterbiWithBacktrace, except that each parent combines its edges
      /// through MyMath.SoftMax, starting from negative infinity, rather than keeping the best.
      /// </summary>
      public double[] TrueInside()
      {
        List<Node> nodes = Nodes;
        int n = nodes.Count;
        var alpha = new double[n];
        for (int i = 0; i < n; i++)
        {
          alpha[i] = Double.NegativeInfinity;
        }
        foreach (Hyperedge e in Edges)
        {
          double edgeTotalScore = e.Score;
          if (e.LeftChild != -1)
            edgeTotalScore += alpha[e.LeftChild];
          if (e.RightChild != -1)
            edgeTotalScore += alpha[e.RightChild];
          alpha[e.Parent] = MyMath.SoftMax(alpha[e.Parent], edgeTotalScore);
        }
        return alpha;
      }

      /// <summary>
      /// Walks Edges backwards, so a parent's outside value is complete before it is pushed down to
      /// its children. Top starts at 0. A child receives the edge weight plus the parent's outside
      /// plus its sibling's inside from alpha, combined through MyMath.SoftMax. alpha should come
      /// from TrueInside on the same chart.
      /// </summary>
      public double[] TrueOutside(double[] alpha)
      {
        List<Node> nodes = Nodes;
        int n = nodes.Count;
        var beta = new double[n];
        for (int i = 0; i < n; i++)
          beta[i] = Double.NegativeInfinity;
        beta[Top] = 0.0;
        for (int j = Edges.Count - 1; j >= 0; j--)
        {
          Hyperedge e = Edges[j];
          double normalScore = e.Score + beta[e.Parent];
          double leftChildInside = 0.0;
          double rightChildInside = 0.0;
          if (e.LeftChild != -1)
            leftChildInside = alpha[e.LeftChild];
          if (e.RightChild != -1)
            rightChildInside = alpha[e.RightChild];
          if (e.LeftChild != -1)
            beta[e.LeftChild] = MyMath.SoftMax(beta[e.LeftChild], normalScore + rightChildInside);
          if (e.RightChild != -1)
            beta[e.RightChild] = MyMath.SoftMax(beta[e.RightChild], normalScore + leftChildInside);
        }
        return beta;
      }

      /// <summary>
      /// The max counterpart of TrueOutside, taking each node's stored Score as its inside score.
      /// Nodes not reachable from Top stay at negative infinity.
      /// </summary>
      public double[] ViterbiOutside()
      {
        List<Node> nodes = Nodes;
        int n = nodes.Count;
        var beta = new double[n];
        for (int i = 0; i < n; i++)
          beta[i] = Double.NegativeInfinity;
        beta[Top] = 0.0;
        for (int j = Edges.Count - 1; j >= 0; j--)
        {
          Hyperedge he = Edges[j];
          double normalScore = he.Score + beta[he.Parent];
          double leftChildIScore = 0.0;
          double rightChildIScore = 0.0;

          if (he.LeftChild != -1)
            leftChildIScore = nodes[he.LeftChild].Score;
          if (he.RightChild != -1)
            rightChildIScore = nodes[he.RightChild].Score;
          if (he.LeftChild != -1)
            beta[he.LeftChild] = Math.Max(beta[he.LeftChild], normalScore + rightChildIScore);
          if (he.RightChild != -1)
            beta[he.RightChild] = Math.Max(beta[he.RightChild], normalScore + leftChildIScore);
        }
        return beta;
      }
    }

    protected IBinaryGrammar m_grammar;

    public CKY(IBinaryGrammar g)
    {
      m_grammar = g;
    }

    public ParseTree Parse(int[] rgiTerminals)
    {
      double score; // unused!
      return Parse(rgiTerminals, out score);
    }

    /// <summary>
    /// score is the root's best inside score as stored in the chart.
    /// </summary>
    public ParseTree Parse(int[] rgiTerminals, out double score)
    {
      Chart chart = ParseToChart(rgiTerminals);
      score = chart.Nodes[chart.Top].Score;
      return chart.BestParse();
    }

    public Chart ParseToChart(int[] rgiTerminals)
    {
      return ParseToChart(rgiTerminals, null, null, null);
    }

    /// <summary>
    /// A comma-separated list of tag patterns; a label matches if any pattern does, after a leading
    /// "G_" is removed. For "NN*,VB", the labels "NNS" and "G_NNS" match while "VBD" does not.
    /// </summary>
    internal class TagConstraints
    {
      private List<TagConstraint> C;

      internal TagConstraints(string s)
      {
        string[] parts = s.Split(',');
        C = parts.Select(x => new TagConstraint(x)).ToList();
      }

      internal bool IsMatch(string s)
      {
        if (s.StartsWith("G_"))
          s = s.Substring(2);
        return C.Any(tc => tc.IsMatch(s));
      }

      internal class TagConstraint
      {
        internal string Word;
        internal bool Prefix;

        /// <summary>
        /// A trailing * makes the pattern a prefix match; a * anywhere else is rejected.
        /// </summary>
        internal TagConstraint(string s)
        {
          if (s.EndsWith("*"))
          {
            Prefix = true;
            s = s.Substring(0, s.Length - 1); 
          } else
            Prefix = false;
          Word = s;
          if (Word.Contains('*'))
            throw new ArgumentException("Currently tag constraints may only have wild cards at the end");
        }

        internal bool IsMatch(string s)
        {
          if (Prefix)
          {
            // A label shorter than the prefix cannot match. Otherwise only its first Word.Length
            // characters are compared, ordinally.
            if (s.Length < Word.Length)
              return false;
            s = s.Substring(0, Word.Length);
          }
          return string.CompareOrdinal(Word, s) == 0;
        }
      }
    }

    /// <summary>
    /// rgbCannotStart and rgbCannotEnd, when given, ban every span longer than one word that starts
    /// or ends at a flagged position. rgsTagConstraints may be shorter than the sentence, and null
    /// or blank entries leave that word unconstrained. Scores add along a derivation, and higher is
    /// better.
    /// </summary>
    public Chart ParseToChart(int[] rgiTerminals, bool[] rgbCannotStart, bool[] rgbCannotEnd, string[] rgsTagConstraints)
    {
      int rgnlength = rgiTerminals.Length;
      var chart = new Chart(rgiTerminals, m_grammar.Vocab);
      // assert: NO UNARIES ON BOTTOM
      for (int cur = 0; cur < rgnlength; cur++)
      {
        // get all preterminal rules with this terminal as a child.
        // for debugging, it's useful to write it in a for loop.
        IList<Production> rgUnaries = m_grammar.PreterminalProductions(rgiTerminals[cur], cur, cur + 1, rgiTerminals);
        TagConstraints tc = null;
        if (rgsTagConstraints != null && rgsTagConstraints.Length > cur && !String.IsNullOrWhiteSpace(rgsTagConstraints[cur]))
        {
          tc = new TagConstraints(rgsTagConstraints[cur]);
        }
        for (int i = 0; i < rgUnaries.Count; i++)
        {
          Production p = rgUnaries[i];
          // Each allowed preterminal gets both a Low and a High node over its one-word span, each
          // with its own childless edge. The word can then feed binary rules, which read High, and
          // unary rules, which read Low.
          if (tc == null || tc.IsMatch(m_grammar.Vocab[p.ParentLabel]))
          {
            int nodeNo = chart.FindOrCreateNode(cur, 1, NodeLevel.Low, p.ParentLabel);
            var edge = new Hyperedge{ Parent=nodeNo, LeftChild= -1, RightChild= -1, Rule=p, Score=p.Weight};
            chart.Edges.Add(edge);
            chart.Nodes[nodeNo].UpdateScore(p.Weight);
            // propagate high labels
            nodeNo = chart.FindOrCreateNode(cur, 1, NodeLevel.High, p.ParentLabel);
            edge = new Hyperedge{ Parent=nodeNo, LeftChild= -1, RightChild= -1, Rule=p, Score=p.Weight};
            chart.Edges.Add(edge);
            chart.Nodes[nodeNo].UpdateScore(p.Weight);
          }
        }
      }

      var fittedSymbol = m_grammar.FittedSymbol;
      var fittedWeight = m_grammar.FittedWeight;

      // from smallest to largest
      int numEdgesTravelled = 0;
      int numEdgesTravelledPreviously = 0;
      // Widths grow, so both halves of any split, with their unary steps, are complete before they
      // are combined.
      for (int width = 1; width <= rgnlength; width++)
      {
        for (int start = 0, end = rgnlength - width; start <= end; start++)
        {
          if (width > 1)
          {
            numEdgesTravelled++;
            numEdgesTravelledPreviously++;
          }
          // A banned span gets no binary nodes and no unary step; one-word spans are never banned.
          if (width > 1 && rgbCannotStart != null && rgbCannotStart[start])
            continue;
          if (width > 1 && rgbCannotEnd != null && rgbCannotEnd[start + width - 1])
            continue; // basically, this span is banned
          if (width > 1)
            numEdgesTravelled--;
          for (int split = 1; split < width; split++)
          {
            // for all combinations
            // create new binary states
            // if they're not there already
            int midpoint = start + split;
            int rightwidth = width - split;
            // Left halves come from High tables, and the right half is looked up by the rule's
            // right label, so only rules whose left child exists are tried.
            List<int> left = chart.High[start, split];
            if (left != null)
            {
              List<int> right = chart.High[midpoint, rightwidth];
              if (right != null)
              {
                // FOREACH LEFT NODE at (start, split)
                foreach (Node i in left.Where(i => i != -1).Select(i => chart.Nodes[i]))
                {
                  // create corresponding rule and right node and parent node
                  // FOREACH BINARY RULE WITH LEFT CHILD
                  foreach (Production rt in m_grammar.BinaryProductionsFromLeft(i.Label, start, start + width, rgiTerminals))
                  {
                    int eid = chart.FindNode(midpoint, rightwidth, NodeLevel.High, rt.RightChildLabel);
                    if (eid == -1)
                      continue;
                    Node r = chart.Nodes[eid];
                    // Each binary result is added as both a Low and a High node, so High also
                    // holds everything Low does. The offered score is the rule weight plus both
                    // children's scores.
                    int nodeNo = chart.FindOrCreateNode(start, width, NodeLevel.Low, rt.ParentLabel);
                    var edge = new Hyperedge {Parent = nodeNo, LeftChild = i.ID, RightChild = r.ID, Rule = rt, Score = rt.Weight };
                    chart.Edges.Add(edge);
                    chart.Nodes[nodeNo].UpdateScore(rt.Weight + i.Score + r.Score);
                    nodeNo = chart.FindOrCreateNode(start, width, NodeLevel.High, rt.ParentLabel);
                    edge = new Hyperedge {Parent = nodeNo, LeftChild = i.ID, RightChild = r.ID, Rule = rt, Score = rt.Weight };
                    chart.Edges.Add(edge);
                    chart.Nodes[nodeNo].UpdateScore(rt.Weight + i.Score + r.Score);
                  } // FOREACH BINARY RULE WITH LEFT CHILD
                } // FOREACH LEFT NODE
              } // right != null
            } // left != null
          } // over all splits
          // Exactly one unary rule is applied above each Low node; the resulting High nodes are
          // not fed back into UnaryProductions at this span.
          List<int> low = chart.Low[start, width];
          if (low != null)
          {
            foreach (int lNodeIdx in low)
            {
              if (lNodeIdx == -1)
                continue;
              Node lnode = chart.Nodes[lNodeIdx];
              foreach (Production um in m_grammar.UnaryProductions(lnode.Label))
              {
                int parent = um.ParentLabel;
                int nodeNo = chart.FindOrCreateNode(start, width, NodeLevel.High, parent);
                var ue = new Hyperedge {Parent = nodeNo, LeftChild = lNodeIdx, RightChild = -1, Rule = um, Score = um.Weight };
                chart.Edges.Add(ue);
                chart.Nodes[nodeNo].UpdateScore(lnode.Score + um.Weight);
              }
            }
          } // low != null
        }
      } // for (int width = 1; width <= length; width++)
      // A real parse exists only if a High TopSymbol node covers the whole sentence.
      int root = chart.FindNode(0, rgnlength, NodeLevel.High, m_grammar.TopSymbol);
      if (root == -1)
      {
        // there was no parse with the real symbol.  Now we just hypothesize
        // the arrangement of fitted symbols that gets the highest score
        Argmax<double, Pair<int, int>>[] alpha =
        new Argmax<double, Pair<int, int>>[rgnlength + 1];
        alpha[rgnlength] = new Argmax<double, Pair<int, int>>(0.0, new Pair<int, int>(-1, -1));
        for (int start = rgnlength - 1; start >= 0; start--)
        {
          Argmax<double, Pair<int, int>> A = alpha[start] = new Argmax<double, Pair<int, int>>();
          for (int split = 1; start + split <= rgnlength; split++)
          {
            // Skips splits whose remaining suffix cannot be covered.
            if (alpha[start + split].Initialized)
            {
              double lowerScore = alpha[start + split].Value;
              List<int> highs = chart.High[start, split];
              if (highs != null)
              {
                foreach (int cur in highs.Where(j => j != -1))
                {
                  Node node = chart.Nodes[cur];
                  A.Update(node.Score + lowerScore + fittedWeight, new Pair<int,int>(cur, split));
                }
              }
            }
          }
        }
        // Rebuilds the best sequence as a left-branching tree: each step joins everything covered
        // so far with the next piece under a fittedSymbol node spanning from 0. With pieces of
        // width 1 then 2, c starts at 1, one fitted node over (0,3) is made, and c becomes 3.
        int n = 0;
        int c = alpha[n].Backtrace.Second;
        int left = alpha[n].Backtrace.First;
        while (n + c < rgnlength)
        {
          int rightstart = n + c;
          int rightlen = alpha[rightstart].Backtrace.Second;
          int right = alpha[rightstart].Backtrace.First;
          int parent = chart.FindOrCreateNode(n, rightlen + c, NodeLevel.High, fittedSymbol);
          double score = chart.Nodes[left].Score + chart.Nodes[right].Score + fittedWeight;
          chart.Edges.Add(new Hyperedge
            {
              Parent = parent,
              LeftChild = left,
              RightChild = right,
              Rule = m_grammar.ConstructFittedProduction(chart.Nodes[left].Label, chart.Nodes[right].Label),
              Score = fittedWeight
            });
          // Assigned directly rather than through UpdateScore, so an existing node's score is
          // replaced.
          chart.Nodes[parent].Score = score;
          c = c + rightlen;
          left = parent;
        }
        // A unary fitted edge puts TopSymbol over the last built node, or directly over the single
        // piece if one node covers the whole sentence. The total adds one fittedWeight per piece,
        // matching alpha[0].
        root = chart.FindOrCreateNode(0, rgnlength, NodeLevel.High, m_grammar.TopSymbol);
        double rootscore = chart.Nodes[left].Score + fittedWeight;
        Production fittedUnary = m_grammar.ConstructFittedProduction(chart.Nodes[left].Label, -1);
        // The rule from ConstructFittedProduction is relabelled so that its parent is TopSymbol.
        fittedUnary.ParentLabel = m_grammar.TopSymbol;
        chart.Edges.Add(new Hyperedge
          {
            Parent = root,
            LeftChild = left,
            RightChild = -1,
            Rule = fittedUnary,
            Score = fittedWeight
          });
        chart.Nodes[root].Score = rootscore;
      }
      chart.Top = root;
      return chart;
    }
  }
}
