/*
 * Runs the inside and outside passes of a split grammar over a parse hypergraph in log space, and
 * turns them into per-edge expected counts. Each hypergraph node gets a SparseVector of log scores
 * indexed by sub-state, and its -infinity default stands for probability zero. InsideChart walks
 * the edges in list order, so an edge's children must be scored before the edge is reached.
 * OutsideChart walks the edges in reverse and needs the inside chart. ExpectedCounts calls both
 * passes and then overwrites every edge's Weight. The Ring chosen at construction decides whether
 * alternative scores are log-summed or maximised.
 */
using System;
using System.Linq;
using Common.Collections;
using Common.Numeric;
using Common.Text;

namespace Common.Parsing.SplitMerge
{
	public class SparseInsideOutside
	{
		private const double dTOL = 1E-8;
		private const double LOG_TOL = -100.0;
		private IVocab m_Voc;
		private Ring m_Ring;
		private LogAddTable m_LogAddTable = new LogAddTable();

		public enum Ring { Max, Sum };

		public SparseInsideOutside(IVocab v, Ring r)
		{
			m_Voc = v;
			m_Ring = r;
		}

		private const double DEFAULT = double.NegativeInfinity;

		/// <summary>
		/// Combines two alternative log scores: under Sum it gives log(exp(a)+exp(b)) through the
		/// lookup table, and under Max it keeps the larger one, which yields Viterbi scores.
		/// </summary>
		double Accumulate(double dOrig, double dNew)
		{
			if (m_Ring == Ring.Sum)
				return m_LogAddTable.LogAdd(dOrig, dNew);
			else
				return Math.Max(dOrig, dNew);
		}

		public SparseVector<double>[] InsideChart(ISplitGrammar g, HyperGraph h)
		{
			SparseVector<double>[] chart = new SparseVector<double>[h.Nodes.Count] ;

			foreach (HyperGraph.Edge e in h.Edges)
			{
				if (chart[e.Root] == null)
					chart[e.Root] = new SparseVector<double>(DEFAULT);
				// The edge passes its child's scores up unchanged, sub-state for sub-state. If the
				// child has no scores yet, the root keeps an empty vector and the child count is
				// not checked.
				if (e.ProdId == -1) // terminal production 
				{
					if (chart[e.Children[0]] != null)
					{
						if(e.Children.Count != 1)
							throw new Exception(String.Format("Non-unary edge from {0} with {1} children.",e.Root, e.Children.Count));

						SparseVector<double> tgt = chart[e.Root];
						foreach(Collections.Pair<int,double> p in chart[e.Children[0]].KeyValuePairs)
						{
							tgt[p.First] = Accumulate(tgt[p.First], p.Second);
						}
					}
				}
				else if (e.ProdId==-2) // epsilon production
				{
					// Every combination of child sub-states, each plus the edge weight, is
					// combined into one value stored in sub-state 0 of the root; for example,
					// children with 2 and 3 live sub-states give 6 terms.
					int iChildren = e.Children.Count;
					if(iChildren==0 || iChildren>2)
						throw new Exception();

					SparseVector<double> qDest = chart[e.Root];

					SparseVector<double> qC0 = null;
					SparseVector<double> qC1 = null;

					if(iChildren==1)
					{
						double dLHS = double.NegativeInfinity; // zero probability
						qC0 = chart[e.Children[0]];
						if(qC0 != null)
						{
							foreach(Pair<int,double> p0 in qC0.KeyValuePairs)
							{
								double dBelow = e.Weight+p0.Second;
								dLHS = Accumulate(dLHS, dBelow);
							}
							qDest[0]=dLHS;
						}

					}
					else if(iChildren==2)
					{
						qC0 = chart[e.Children[0]];
						if(qC0 != null)
						{
							qC1 = chart[e.Children[1]];
							if(qC1 != null)
							{
								double dLHS = double.NegativeInfinity; // zero probability
								foreach(Pair<int,double> p0 in qC0.KeyValuePairs)
								{
									foreach(Pair<int,double> p1 in qC1.KeyValuePairs)
									{
										double dBelow = e.Weight+p0.Second+p1.Second;
										dLHS = Accumulate(dLHS, dBelow);

									}
								}
								qDest[0]=dLHS;

							}
						}
					}
				}
				else // binary rules
				{
					// Each SubProd of a split production is one (parent, left, right) sub-state
					// combination with its own log score.
					ISplitProd sp = g.GetISplitProd(e.ProdId);

					int iChildren = e.Children.Count;

					// check for invalid children
					SparseVector<double> qDest = chart[e.Root];

					SparseVector<double> qC0 = null;
					SparseVector<double> qC1 = null;

					// A child with no chart has no derivation reaching it yet, so the edge
					// contributes nothing and is skipped.
					if(iChildren >= 1)
					{
						qC0 = chart[e.Children[0]];
						if(qC0==null)
							continue;
					}
					if(iChildren >= 2)
					{
						qC1 = chart[e.Children[1]];
						if(qC1==null)
							continue;
					}


					foreach(SubProd s in sp.SubProds)
					{
						int iParent = s.iParent;
						int iLeft   = s.iLeft;
						int iRight  = s.iRight;
						double sval = s.dVal;

						// Child sub-states that were never set read as -infinity, so the term
						// drops out under both rings. An edge with no children contributes only
						// the rule score.
						if(iChildren >= 1)
							sval += qC0[iLeft];
						if(iChildren >= 2)
							sval += qC1[iRight];

						double val = qDest[iParent];
						val = Accumulate(val, sval);
						qDest[iParent] = val;
					}
				}
			} // foreach edge
			return chart;
		}

		// could be sped up by only handling edges which have non-zero inside probabilities.

		public SparseVector<double>[] OutsideChart(ISplitGrammar g, HyperGraph h,
			SparseVector<double>[] rdInChart)
		{
			SparseVector<double>[] chart = new SparseVector<double>[h.Nodes.Count];
			// Outside scores flow from parents to children, so the edges are visited in reverse
			// here and reversed back before returning.
			h.Edges.Reverse();

			foreach (HyperGraph.Edge e in h.Edges)
			{
				if (chart[e.Root] == null)
				{
					// Only the top node is seeded with a score: log 1 = 0.0 in sub-state 0. Every
					// other node starts empty and gets scores only from edges visited earlier.
					if (e.Root == h.Top)
					{
						chart[e.Root] = new SparseVector<double>(DEFAULT);
						chart[e.Root][0] = 0.0;
					}
					else
					{
						chart[e.Root] = new SparseVector<double>(DEFAULT);
					}
				}
				if (e.Children.Count >=1 && chart[e.Children[0]] == null)
					chart[e.Children[0]] = new SparseVector<double>(DEFAULT);
				if (e.Children.Count>=2 && chart[e.Children[1]] == null)
					chart[e.Children[1]] = new SparseVector<double>(DEFAULT);
				// The edge hands its parent's outside scores to the child at the same sub-state
				// indices.
				if (e.ProdId == -1) // terminal production 
				{
					SparseVector<double> tgt = chart[e.Children[0]];
					if (chart[e.Root] != null)
					{
						foreach(Pair<int,double>p in chart[e.Root].KeyValuePairs)
						{
							tgt[p.First] = Accumulate(tgt[p.First], p.Second);
						}
					}
				}
				else if (e.ProdId == -2) // epsilon production
				{
					if (e.Children.Count >= 2)
					{
						// Each child's outside score combines the parent's outside score, the edge
						// weight and the sibling's inside score, taken over every combination of
						// sub-states.
						SparseVector<double> qin0 = rdInChart[e.Children[0]];
						SparseVector<double> qin1 = rdInChart[e.Children[1]];
						SparseVector<double> qpd  = chart[e.Root];
						SparseVector<double> qc0  = chart[e.Children[0]];
						SparseVector<double> qc1  = chart[e.Children[1]];

						if(qin0 != null && qin1 != null && qpd != null)
						{
							foreach(Pair<int,double>pp in qpd.KeyValuePairs)
							{
								foreach(Pair<int,double> p0 in qin0.KeyValuePairs)
								{
									foreach(Pair<int,double>p1 in qin1.KeyValuePairs)
									{
										qc0[p0.First] = Accumulate(qc0[p0.First], 
											pp.Second+e.Weight+p1.Second);
										qc1[p1.First] = Accumulate(qc1[p1.First],
											pp.Second+e.Weight+p0.Second);
									}
								}
							}
						}
					}
					else if (e.Children.Count >= 1)
					{
						SparseVector<double> qpd  = chart[e.Root];
						SparseVector<double> qc0  = chart[e.Children[0]];
						SparseVector<double> qin0 = rdInChart[e.Children[0]];
						if(qin0 == null)
							continue;
						
						// Each live sub-state of the child receives the parent's outside score
						// plus the edge weight; the inside chart only selects which sub-states get
						// a value.
						foreach(Pair<int,double>pp in qpd.KeyValuePairs)
						{
							foreach(Pair<int,double>p0 in qin0.KeyValuePairs)
							{
								qc0[p0.First] = Accumulate(qc0[p0.First], pp.Second+e.Weight);
							}
						}
					}
				}
				else // other rules
				{
					ISplitProd sp = g.GetISplitProd(e.ProdId);
					if (e.Children.Count >= 2)
					{
						SparseVector<double> qin0 = rdInChart[e.Children[0]];
						SparseVector<double> qin1 = rdInChart[e.Children[1]];
						SparseVector<double> qpd  = chart[e.Root];
						SparseVector<double> qc0  = chart[e.Children[0]];
						SparseVector<double> qc1  = chart[e.Children[1]];

						if(qin0 != null && qin1 != null && qpd != null)
						{
							foreach(SubProd s in sp.SubProds)
							{
								int iPar = s.iParent;
								int i0  = s.iLeft;
								int i1  = s.iRight;

								// Left outside = parent outside + rule score + right inside, and
								// the same with the sides swapped for the right child. For
								// example, parent -1.0, rule -0.5 and right inside -2.0 give -3.5
								// for the left child at i0.
								double father_score = qpd[iPar];
								double left_in_score = qin0[i0];
								double common = father_score+s.dVal;
								double sval = common + qin1[i1];
								qc0[i0] = Accumulate(qc0[i0],sval);
								sval = common + left_in_score;
								qc1[i1] = Accumulate(qc1[i1], sval);
							}
						}
					}
					else if( e.Children.Count >= 1)
					{
						// With a single child, the child's outside score is the parent's outside
						// score plus the rule score.
						SparseVector<double> qpd = chart[e.Root];
						SparseVector<double> qc0 = chart[e.Children[0]];

						foreach (SubProd s in sp.SubProds)
						{
							int iPar = s.iParent;
							int i0 = s.iLeft;
							int i1 = s.iRight;

							double tvd = qpd[iPar];
							double tv = s.dVal + tvd;
							qc0[i0] = Accumulate(qc0[i0], tv);
						}
					}
				} // other rules
			} // for each edge
			h.Edges.Reverse();
			return chart;
		}


		public double ExpectedCounts(ISplitGrammar g, HyperGraph h)
		{
			// A hypergraph with no parse has no root score to normalise by, so it is rejected up
			// front.
			if(h.CalcNumParses()==0)
				throw new Exception("Expectation on a disconnected hypergraph");
			SparseVector<double>[] inChart = InsideChart(g, h);
			// If the root is unreachable, the inside pass is run once more with the static flag
			// SparseSplitProd.c_bSmoothed set.
			if(double.IsNegativeInfinity(inChart[h.Top][0]))
			{
				SparseSplitProd.c_bSmoothed = true;
				inChart = InsideChart(g, h);
			}

			if(double.IsNaN(inChart[h.Top][0]))
				throw new Exception("NaN on root after inside");
			if(double.IsNegativeInfinity(inChart[h.Top][0]))
				throw new Exception("-Inf on root after inside");

			SparseVector<double>[] outChart = OutsideChart(g, h, inChart);
			// dRoot is the log total (or best) score of the whole hypergraph. Every term below
			// subtracts it, which turns joint scores into posteriors.
			double dRoot = inChart[h.Top][0];

			// go through edges and set the expected counts

			foreach (HyperGraph.Edge hge in h.Edges)
			{
				double edge_ec = double.NegativeInfinity;
				double dEdgeWeight = hge.Weight;
				// The weight is set to -infinity first, so an edge that hits a continue ends with
				// a zero expected count. The old weight is kept in dEdgeWeight for the epsilon
				// formulas.
				hge.Weight = edge_ec;
				if(hge.ProdId == -1)
				{
					SparseVector<double> qoutupper = outChart[hge.Root];
					SparseVector<double> qinmid    = inChart[hge.Children[0]];

					if(qoutupper==null || qinmid==null)
						continue;

					// For each child sub-state, the term is the root's outside score at the same
					// index plus the child's inside score, minus dRoot.
					foreach(Pair<int,double> pmid in qinmid.KeyValuePairs)
					{
						double outscore = qoutupper[pmid.First];
						double prod = outscore + pmid.Second - dRoot;
						edge_ec = Accumulate(edge_ec,prod);
					}

				}
				else if(hge.ProdId == -2) // epsilon production
				{
					SparseVector<double> qoutupper = outChart[hge.Root];
					SparseVector<double> qinlower  = inChart[hge.Children[0]];
					if(qoutupper==null || qinlower==null)
						continue;

					int iChildren = hge.Children.Count;

					if(iChildren==1)
					{
						foreach(Pair<int,double> pupper in qoutupper.KeyValuePairs)
						{
							foreach(Pair<int,double> plower in qinlower.KeyValuePairs)
							{
								edge_ec = Accumulate(edge_ec,
									pupper.Second+dEdgeWeight+plower.Second-dRoot);
							}
						}
					}
					else if(iChildren==2)
					{
						SparseVector<double> qinother = inChart[hge.Children[1]];
						if(qinother==null)
							continue;

						foreach(Pair<int,double> pupper in qoutupper.KeyValuePairs)
						{
							foreach(Pair<int,double> plower in qinlower.KeyValuePairs)
							{
								foreach(Pair<int,double> pother in qinother.KeyValuePairs)
								{
									edge_ec = Accumulate(edge_ec,
										pupper.Second+dEdgeWeight+plower.Second+pother.Second-dRoot);
								}
							}
						}
					}
					else
						throw new Exception("NOT REACHED");

				}
				else
				{
					ISplitProd sp = g.GetISplitProd(hge.ProdId);
					int iChildren = hge.Children.Count;
					foreach(SubProd s in sp.SubProds) 
					{
						int iParent = s.iParent;
						int iLeft   = s.iLeft;
						int iRight  = s.iRight;

						// Each SubProd adds one term: rule score plus parent outside plus the
						// children's inside scores, less dRoot. A missing child chart skips just
						// that SubProd's term.
						double dOut = outChart[hge.Root][iParent];// outside score.
						double dProd = 0.0;
						if(iChildren >= 1)
						{
							if(inChart[hge.Children[0]] == null)
								continue;
							dProd = inChart[hge.Children[0]][iLeft];
						}
						double dNet = s.dVal + dOut + dProd-dRoot;

						if(iChildren>=2)
						{
							if(inChart[hge.Children[1]]==null)
								continue;
							dNet += inChart[hge.Children[1]][iRight];
						}

						edge_ec = Accumulate(edge_ec, dNet);
					} // for psplit
				}
				hge.Weight = edge_ec;
			} // for all edges
			// The flag is cleared so that the next call again tries the inside pass without it
			// first.
			SparseSplitProd.c_bSmoothed = false;
			return dRoot;
		}

	} // end SparseInsideOutside
}
