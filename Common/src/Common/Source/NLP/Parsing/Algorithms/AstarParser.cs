using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Common.Collections;
using Common.Utils;

namespace Common.Parsing
{
	/// <summary>
	/// Parses a StandardGrammar using Klein and Manning's A* algorithm.
	/// </summary>
	/// <remarks>
	/// See http://nlp.cs.berkeley.edu/pubs/Pauls-Klein-2009_Hierarchical_Search_paper.pdf
	/// Currently, it uses no heuristics.
	/// </remarks>
	public class AstarParser
    {
		/// <summary>
		/// An edge represents a rule of a grammar in a chart, spanning [Start..Start+Len]. It is extended to contain the 
		/// number of the rule in the grammar (as an index into StandardGrammar), as well as the best found read probability.
		/// </summary>
		/// <remarks>The rule is referred to in productionID, since it's actually a production in a StandardGrammar. The
		/// subclass AgendaEdge is used to implement agenda items</remarks>
		public class Edge : IComparable<Edge>
		{
			public int Label;
			public int ProductionID;
			public int Midpoint;
			public double Logprob;

			public Edge(int iProdctionID, int iLabel, double dLogprob, int iMidpoint)
			{
				ProductionID = iProdctionID;
				Label = iLabel;
				Logprob = dLogprob;
				Midpoint = iMidpoint;
			}

			/// <summary>
			/// Orders by label, then logprob, then production id, so two edges compare equal only
			/// when all three match.
			/// </summary>
			public int CompareTo(Edge other)
			{
				int diff;
				if (0 != (diff = Math.Sign(this.Label - other.Label)))
					return diff;
				if (0 != (diff = Math.Sign(this.Logprob - other.Logprob)))
					return diff;
				return Math.Sign(this.ProductionID - other.ProductionID);
			}
		}

		/// <summary>
		/// AgendaEdge - an edge that can be placed on an agenda. Since it is stuck in A*, it has two logprobs, 
		/// where one is the logprob of the inside edge represented, and the other is a final score (used only for
		/// sorting) representing the max logprob of the completed parse this is part of.
		/// </summary>
		public class AgendaEdge : Edge, IComparable<AgendaEdge>
		{
			public int Start;
			public int Len;
			public double TotalLogprob;

			public AgendaEdge(int iProductionID, int iLabel, double dLogprob, int iMidpoint, int iStart, int iLen, double dCompletionCostEstimate)
				: base(iProductionID, iLabel, dLogprob, iMidpoint)
			{
				Start = iStart;
				Len = iLen;
				// Every caller in this parser passes 0.0, so TotalLogprob equals Logprob and the
				// search runs as uniform cost.
				TotalLogprob = this.Logprob + dCompletionCostEstimate;
			}
			public int CompareTo(AgendaEdge other)
			{
				int diff;
				// first criterion: Prefer the smallest logprob
				if(0 != (diff=Math.Sign(this.TotalLogprob - other.TotalLogprob))) 
					return diff;
				// second criterion: Prefer the largest constituent
				if (0 != (diff = Math.Sign(this.Len - other.Len)))
					return diff;
				// third criterion: Prefer the latest text position
				if (0 != (diff = Math.Sign(this.Start - other.Start)))
					return diff;
				// fourth criterion: prefer to represent edges in a reproducible manner (TreeMap sorts edges)
				return base.CompareTo(other);
			}
		}

		/// <summary>
		/// This class represents a chart, and is keyed by start,len,nonterm. It isn't designed to be fast,
		/// because it's used almost exclusively as a backpointer for reconstructing the parse tree. 
		/// </summary>
		/// <remarks>
		/// The backpointer is only consulted to get the list of productions,
		/// and to check if an edge is in the chart or not.
		/// </remarks>
		public class Chart
		{
			protected TriangularArray<Edge[]> m_t;
				
			/// <summary>
			/// One Edge[iMaxNonterm] per span with len at least 1 and start+len at most iMax, which
			/// is n(n+1)/2 arrays. E.g. 20 tokens and 200 labels give 210 arrays and 42,000 slots.
			/// </summary>
			public Chart(int iMax, int iMaxNonterm)
			{
				this.m_t = new TriangularArray<Edge[]>(iMax);
				for (int start = 0; start < iMax; start++)
					for (int len = 1; start + len <= iMax; len++)
						this.m_t[start, len] = new Edge[iMaxNonterm];
			}

			public Edge this[int Start, int Len, int Label]
			{
				get { return this.m_t[Start, Len][Label]; }
				set { this.m_t[Start, Len][Label] = value; }
			}

			public Edge[] GetSubchart(int Start, int Len)
			{
				return this.m_t[Start, Len];
			}

			public bool ContainsEdge(int Start, int Len, int Label)
			{
				return m_t[Start,Len][Label] != null;
			}
		}
		
		/// <summary>
		/// An agenda - a heap of items to process. It starts with a default capacity
		/// and doubles its storage whenever it is full.
		/// </summary>
		public class Agenda
		{
			protected AgendaEdge[] m_rge;
			protected int m_iCount;
		
			public Agenda()
			{
				m_iCount = 0;
				m_rge = new AgendaEdge[10000];  // start with max hist size
			}

			public void Enqueue(AgendaEdge t)
			{
				if (m_iCount == m_rge.Length)
				{
					AgendaEdge[] n = new AgendaEdge[m_rge.Length * 2];
					Array.Copy(m_rge, n, m_iCount);
					m_rge = n;
				}
				m_rge[m_iCount++] = t;
				UpHeapify(m_iCount - 1);
			}

			public bool TryDequeue(out AgendaEdge t)
			{
				if (m_iCount == 0)
				{
					t = null;
					return false;
				}

				//Maintenance array before removing the top element
				t = m_rge[0];
				// Moving the last item to the root and sifting it down keeps the heap in O(log n).
				int end = m_iCount - 1;
				m_rge[0] = m_rge[end];
				m_iCount--;

				DownHeapify();	// move things down as necessary
				return true;
			}

			public AgendaEdge Top
			{
				get
				{
					if (m_iCount == 0) 
						throw new Exception("Empty queue");
					return m_rge[0];
				}
			}
			/// <summary>
			/// Unlike TryDequeue this does not check for an empty agenda; callers must check Count
			/// first.
			/// </summary>
			public AgendaEdge Dequeue()
			{
				AgendaEdge t = m_rge[0];
				int end = m_iCount-1;

				m_rge[0] = m_rge[end];
				m_iCount--;
				DownHeapify();	// move things down as necessary
				return t;
			}
			public int Count
			{
				get
				{
					return m_iCount;
				}
			}

			public override string ToString()
			{
				StringBuilder result = new StringBuilder();
				for (int ii = 0; ii < m_iCount;ii++ )
				{
					if (ii != 0)
						result.Append(' ');
					result.Append(m_rge[ii].ToString());
				}
				return result.ToString();
			}

			/// <summary>
			/// Compare(t1, t2) &gt; 0 means t2 belongs above t1, so the root holds the largest
			/// TotalLogprob, the most probable edge. Ties go to the longer span, then the later
			/// start, then the larger edge under Edge.CompareTo.
			/// </summary>
			protected int Compare(AgendaEdge t1, AgendaEdge t2)
			{
				// swapped t1 and t2 around, because PriorityQueue is in descending order, and we want an ascending order

				// first criterion: Prefer the smallest logprob
				int diff;
				if (0 != (diff = Math.Sign(t2.TotalLogprob - t1.TotalLogprob)))
					return diff;
				// second criterion: Prefer the largest constituent
				if (0 != (diff = Math.Sign(t2.Len - t1.Len)))
					return diff;
				// third criterion: Prefer the latest text position
				if (0 != (diff = Math.Sign(t2.Start - t1.Start)))
					return diff;
				// fourth criterion: Standard edge comparison
				return ((Edge)t2).CompareTo(t1);
			}
			/// <summary>
			/// Array heap: the children of i sit at 2i+1 and 2i+2; e.g. node 3 has children 7 and 8
			/// and parent 1.
			/// </summary>
			protected int Parent(int i) { return (i - 1) / 2; }
			protected int Left(int i) { return 2 * i + 1; }
			protected int Right(int i) { return 2 * i + 2; }
			protected void DownHeapify()
			{
				int i = 0;		// after setting Maintenance[end] = Maintenance[0], this is the top of the heap
				while (Left(i) < m_iCount)
				{
					int il = Left(i), ir = Right(i);
					int max = i;
					if (Compare(m_rge[i], m_rge[il]) > 0)
						max = il;
					if (ir < m_iCount)
						if (Compare(m_rge[max], m_rge[ir]) > 0)
							max = ir;
					if (max == i)
						return;
					Swap(i, max);
					i = max;
				}
			}
			protected void UpHeapify(int i)
			{
				while (i > 0 && Compare(m_rge[Parent(i)], m_rge[i]) > 0)
				{
					Swap(i, Parent(i));
					i = Parent(i);
				}
			}
			protected void Swap(int i1, int i2)
			{
				AgendaEdge tmp = m_rge[i1];
				m_rge[i1] = m_rge[i2];
				m_rge[i2] = tmp;
			}
		}

		protected StandardGrammar m_grammar;

		public AstarParser(StandardGrammar g)
		{
			this.m_grammar = g;
		}

		/// <summary>
		/// Run the parser, returning a parse tree.
		/// </summary>
		public ParseTree Parse(int[] rgiTerminals)
		{
			Chart chart = this.ParseToChart(rgiTerminals);
			return this.ReconstructParse(rgiTerminals, chart, m_grammar.TopSymbol);
		}

		public ParseTree ReconstructParse(int[] rgiTerminals, Chart chart, int iTopLabel)
		{
			return new ParseTree(this.ReconstructParseNode(rgiTerminals, chart, 0, rgiTerminals.Length, iTopLabel));
		}

		public ParseTree.Node ReconstructParseNode(int[] rgiTerminals, Chart chart, int iStart, int iLen, int iTopLabel)
		{
			// Null when no edge with that label covers the span.
			Edge eTopLabel = chart[iStart,iLen,iTopLabel];
			if (eTopLabel == null)
				return null;
			return this.ReconstructParseNode(rgiTerminals, chart, iStart, iLen, eTopLabel);
		}
		/// <summary>
		/// Midpoint encodes the edge kind: -2 preterminal, -1 unary over the same span, otherwise
		/// the left child's length. E.g. iStart 2, iLen 5, Midpoint 3: the left child starts at 2
		/// with length 3, the right child starts at 5 with length 2.
		/// </summary>
		public ParseTree.Node ReconstructParseNode(int[] rgiTerminals, Chart chart, int iStart, int iLen, Edge e)
		{
			ParseTree.Nonterminal n = new ParseTree.Nonterminal();
			n.Label = this.m_grammar.Vocab[e.Label];
			
			// preterminal
			if (e.Midpoint == -2)
			{
				ParseTree.Terminal t = new ParseTree.Terminal();
				t.Label = n.Label;
				t.Lex = this.m_grammar.Vocab[rgiTerminals[iStart]];

				n.Children = new List<ParseTree.Node>();
				n.Children.Add(t);
				return n;
			}

			Production p = m_grammar.GetProduction(e.ProductionID);

			// unary nonterminal
			if(e.Midpoint == -1)
			{
				n.Children = new List<ParseTree.Node>();
				n.Children.Add(this.ReconstructParseNode(rgiTerminals, chart, iStart, iLen, p.LeftChildLabel));
				return n;
			}

			// binary nonterminal
			n.Children = new List<ParseTree.Node>();
			n.Children.Add(this.ReconstructParseNode(rgiTerminals, chart, iStart, e.Midpoint, p.LeftChildLabel));
			n.Children.Add(this.ReconstructParseNode(rgiTerminals, chart, iStart + e.Midpoint, iLen - e.Midpoint, p.RightChildLabel));
			return n;
		}

		public Chart ParseToChart(int[] rgiTerminals)
		{
			int iLen = rgiTerminals.Length;
			Chart chart = new Chart(iLen, m_grammar.MaxNonterm);
			Agenda agenda = new Agenda();

			// Step 1: Add the initial edges
			for (int ii = 0; ii < iLen; ii++)
			{
				IList<Production> lpAppropriate = m_grammar.PreterminalProductions(rgiTerminals[ii]);
				for (int jj = 0; jj < lpAppropriate.Count; jj++)
				{
					Production p = lpAppropriate[jj];
					// Midpoint -2 marks a preterminal over one token.
					agenda.Enqueue(new AgendaEdge(p.ProductionID, p.ParentLabel, p.Weight, -2, ii, 1, 0.0));
				}
			}

			int iTopSymbol = m_grammar.TopSymbol;

			int numIter = 0;
			// Step 2: A* over the agenda
			while(agenda.Count > 0)
			{	
				AgendaEdge aItem = agenda.Dequeue();
				
				int iStart = aItem.Start;
				int iSpanLen = aItem.Len;
				int iLabel = aItem.Label;

				// Step 2a: Do checks before adding this edge to the chart
				if (chart.ContainsEdge(iStart, iSpanLen, iLabel))
				{
					Edge e = chart[iStart, iSpanLen, iLabel];
					if (aItem.Logprob > e.Logprob)
						throw new Exception("bad A* -- secondary visit to a state was cheaper!");
					continue;
				}
				chart[iStart, iSpanLen, iLabel] = new Edge(aItem.ProductionID, iLabel, aItem.Logprob, aItem.Midpoint);

				// Stop as soon as the top symbol covers the whole input. Items still on the agenda
				// are dropped, so other chart cells may hold no edge.
				if (iStart == 0 && iSpanLen == iLen && iLabel == iTopSymbol)	// done from the teleological viewpoint
					break;

				// print stats occasionally
				numIter++;
				if (numIter % 10000 == 0)
  					Logger.WriteLine("{0} edges, {1} agendaedges", numIter, agenda.Count);

				// Step 2b: Do the following to finish processing this edge:
				Production[] appropriateUnaries = m_grammar.UnaryProductions(iLabel);
				int iNumUnaryProductions = appropriateUnaries.Length;

				Edge[] editsEdit = chart.GetSubchart(iStart, iSpanLen);
				for (int jj = 0; jj < iNumUnaryProductions; jj++)
				{
					Production p = appropriateUnaries[jj];
					// Parents already in the chart for this span are final, so they are skipped.
					if (editsEdit[p.ParentLabel] != null)
						continue;
					agenda.Enqueue(new AgendaEdge(p.ProductionID, p.ParentLabel, aItem.Logprob + p.Weight, -1, iStart, iSpanLen, 0.0));
				}

				// Expand edges going to the right of me
					appropriateUnaries = m_grammar.BinaryProductionsFromLeft(iLabel);
					iNumUnaryProductions = appropriateUnaries.Length;
					// New spans start at iStart and reach at most to the end of the input. E.g.
					// iLen 6, iStart 1, span 2: new lengths 3 to 5, with right complements at
					// start 3 of length 1 to 3; Midpoint is iSpanLen.
					for (int iAdd = iLen - iStart, iNewLen = aItem.Len + 1; iNewLen < iAdd + 1; iNewLen++)
					{
						int iComplementStart = iStart + iSpanLen;
						Edge[] lpComplements = chart.GetSubchart(iComplementStart, iNewLen - iSpanLen);
						editsEdit = chart.GetSubchart(iStart, iNewLen);
						for (int jj = 0; jj < iNumUnaryProductions; jj++)
						{
							Production p = appropriateUnaries[jj];
							int iRight = p.RightChildLabel;
							// Only complements already in the chart combine here. A complement
							// finalized later picks this edge up from its own side, which is why
							// both directions are expanded.
							Edge comp = lpComplements[iRight];
							if (comp == null || editsEdit[p.ParentLabel] != null)
								continue;
							agenda.Enqueue(new AgendaEdge(p.ProductionID, p.ParentLabel, aItem.Logprob + comp.Logprob + p.Weight, iSpanLen, iStart, iNewLen, 0.0));
						}
					}

				// Expand edges going to my left
					appropriateUnaries = m_grammar.BinaryProductionsFromRight(iLabel);
					iNumUnaryProductions = appropriateUnaries.Length;
					// Every left complement ends at iStart. E.g. iStart 3, span 2, complement
					// start 1: complement length 2, new edge at start 1 with length 4, Midpoint 2.
					for (int iComplementStart = 0; iComplementStart < iStart; iComplementStart++)
					{
						int iNewLen = iSpanLen + iStart - iComplementStart;
						Edge[] lpComplements = chart.GetSubchart(iComplementStart, iStart - iComplementStart);
						editsEdit = chart.GetSubchart(iComplementStart, iNewLen);
						for (int jj = 0; jj < iNumUnaryProductions; jj++)
						{
							Production p = appropriateUnaries[jj];
							int iLeft = p.LeftChildLabel;
							Edge comp = lpComplements[iLeft];
							if (comp == null || editsEdit[p.ParentLabel] != null)
								continue;
							agenda.Enqueue(new AgendaEdge(
								p.ProductionID, 
								p.ParentLabel, 
								aItem.Logprob + comp.Logprob + p.Weight, 
								iStart - iComplementStart, 
								iComplementStart, 
								iNewLen, 
								0.0));
						}
					}
			}

			Logger.WriteLine("{0} edges, {1} agendaedges", numIter, agenda.Count);
			return chart;
		}
	}
}
