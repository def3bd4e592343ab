using System;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;
using Common.Text;
using Common.Collections;

namespace Common.Parsing.SplitMerge
{
	/// <summary>
	/// Summary description for SparseSplitGrammar.
	/// </summary>
	public class SparseSplitGrammar : IBinaryGrammar, ISplitGrammar
	{
		/// <summary>
		/// Create a sparse grammar from a count file and a coarse binary grammar.
		/// Count file format:  Each line is:  Parent-Side-Left-Side-Right-Count-Val
		/// </summary>
		/// <param name="sGrammarFile"></param>
		/// <param name="CoarseGrammar"></param>
		public SparseSplitGrammar(string sGrammarFile, IBinaryGrammar CoarseGrammar)
		{
			// Builds one SparseSplitProd for each distinct parent, left and right label triple in
			// the count file, with one SubProd for each line. Values end up as smoothed
			// log-probabilities.
			m_voc = CoarseGrammar.Vocab;
			m_coarse = CoarseGrammar;
			
			Production p;
			SubProd sp;
			int i;

            // Each line is tab-separated: parent, left, right (a single space when absent) and
            // count. See ParseCountLine.
            foreach (string s in IO.FileEnum.GetLines(sGrammarFile))
            {
                ParseCountLine(s, m_voc, out p, out sp);
                // Add returns the existing index for a production already seen, so lines with the
                // same labels collect their subprods in one entry.
                i = Add(p);
                m_productions[i].Add(sp);
            }

			// sort the lists
			foreach(SparseSplitProd p2 in m_productions)
				p2.Sort();

			// normalize and fix dimensions
			{
				// Default 1: a label never seen as a parent, such as a word, gets a latent
				// dimension of 1. For example, parent indices 0..3 on a label give it size 4.
				SparseVector<int> mSizes = new SparseVector<int>(1);

				// compute the maxes (minimal dimensionality required)
				foreach(SparseSplitProd p2 in m_productions)
				{
					foreach(SubProd s2 in p2.SubProds)
						mSizes[p2.Prod.ParentLabel] = Math.Max(mSizes[p2.Prod.ParentLabel], s2.iParent + 1);
				}

				// Normalize depends on the lists sorted above, because SortedAdd binary-searches
				// them. It also appends word-class productions, which get their dimensions in the
				// loop below.
				Normalize();

				// Do we ever enter the other places? for smoothing...
				foreach(SparseSplitProd p2 in m_productions)
				{
					int kR = 1;
					// A production with no right child keeps a single right slot.
					if(p2.Prod.RightChildLabel != -1) kR = mSizes[p2.Prod.RightChildLabel];

					p2.SetDimensions(mSizes[p2.Prod.ParentLabel], mSizes[p2.Prod.LeftChildLabel], kR);
				}
			}
		}

		/// <summary>
		/// Normalize the grammar, doing all the bells and whistles
		/// </summary>
		private void Normalize()
		{
			// counts for parents and p(t|s) estimates
			Dictionary<int, SparseVector<double>> parentSplit = new Dictionary<int, SparseVector<double>>();
			// parentSplit holds the raw count for each parent label and parent index, summed over
			// every production with that parent. leftSum holds each word's total count, and is
			// kept only for terminal productions.
			Dictionary<int, double> leftSum = new Dictionary<int, double>();

			// normalize subprods, by summing across parent, left child, right child
			foreach(SparseSplitProd p in m_productions)
			{
				// sum over rights, and construct split symbol marginals
				SparseVector<double> mSplit = new SparseVector<double>(0.0);
				double dSum = 0.0;

				foreach(SubProd s in p.SubProds)
				{
					mSplit[s.iParent] += s.dVal;
					dSum += s.dVal;
				}

				// update full parent split marginal
				if(parentSplit.ContainsKey(p.Prod.ParentLabel))
				{
					SparseVector<double> V = parentSplit[p.Prod.ParentLabel];
					foreach(Pair<int, double> p2 in mSplit.KeyValuePairs)
						V[p2.First] += p2.Second;
				}
				else
				{
					// The first production's vector is stored as it is, and later productions with
					// the same parent add into it.
					parentSplit.Add(p.Prod.ParentLabel, mSplit);
				}

				// update left-child marginals ONLY in the case of HMMs (preterminal)
				if(p.Prod.IsTerminal)
				{
					if(leftSum.ContainsKey(p.Prod.LeftChildLabel))
						leftSum[p.Prod.LeftChildLabel] += dSum;
					else
						leftSum.Add(p.Prod.LeftChildLabel, dSum);
				}
			}

			// Totals are rounded to whole counts before the rare-word test. Math.Round rounds
			// halves to even, so 2.5 becomes 2. Copying the keys first keeps the loop from writing
			// to the dictionary it is enumerating.
			int[] rgKeys = new int[leftSum.Keys.Count];
			leftSum.Keys.CopyTo(rgKeys, 0);
			foreach(int iy in rgKeys)
				leftSum[iy] = Math.Round(leftSum[iy]);
			rgKeys = null;

			// need adjusting if there were no splits (no tag)...
			int iFirstNew = m_productions.Count;

			// productions not yet needing a smooth fringe


			foreach(SparseSplitProd p in m_productions.ToArray())
			{
				// The loop walks a copy because Add appends to m_productions, and the new
				// productions are not revisited. IsTerminal is tested first, so non-terminals,
				// which are absent from leftSum, are never looked up. A word whose rounded total
				// is at most SMOOTHLEQ() has its counts pooled into the production that uses its
				// word class as left child. The 1e-8 absorbs rounding error.
				if(p.Prod.IsTerminal && leftSum[p.Prod.LeftChildLabel] <= MLEGrammar.SMOOTHLEQ() + 1e-8)
				{
					// merge
					int id = (m_voc.Encode(MLEGrammar.WordClass(m_voc[p.Prod.LeftChildLabel])));

					Production p2 = new Production(-1, p.Prod.ParentLabel,
						id, p.Prod.RightChildLabel, 0.0, p.Prod.IsTerminal);
					// The class production may already exist, either from the file (ID below
					// iFirstNew) or from an earlier rare word. Counts accumulate in both cases.
					int id2 = Add(p2);
					// add each of the counts individually
					double dShared = 0.0;
					// Each SubProd is copied because dVal is rewritten in place for each
					// production below, so the word and class productions must not share objects.
					// SortedAdd sums entries with equal indices.
					foreach(SubProd s in p.SubProds)
					{
						// compute total sum to re-add - this is O(n^2) but be fixed later if needed
						m_productions[id2].SortedAdd(new SubProd(s));
						dShared += s.dVal;
					}

					// update left-child marginals with shared count
					double dSp;
					// The class total gains the counts of each rare word pooled into it.
					if(leftSum.TryGetValue(id, out dSp))
						leftSum[id] = dSp + dShared;
					else
						leftSum.Add(id, dShared);
				}
			}

			// big hammer for smoothing
			foreach(SparseSplitProd p2 in m_productions)
			{
				// maybe save these away in a big lookup table if we're pressed for time
				SparseVector<double> mSplit = parentSplit[p2.Prod.ParentLabel];
				double dty = 0.0;

				// Class productions created above get (1 - dAlpha) * count / classTotal /
				// parentCount. For example, count 2, class total 8 and parent count 10 give 0.15 *
				// 0.25 / 10 = 0.00375.
				if(p2.Prod.ProductionID >= iFirstNew)
				{
					double dGamma = 1.0 - dAlpha;

					foreach(SubProd s in p2.SubProds)
					{
						double dRatio = s.dVal / leftSum[p2.Prod.LeftChildLabel];
						s.dVal = dGamma * dRatio / mSplit[s.iParent];
						dty += s.dVal;
					}
				}
				else
				{
					double dScale;
					// Other productions get count / parentCount. Rare words keep only dAlpha of
					// that, and the remainder comes from the class values added further down. For
					// example, count 3 with parent count 12 gives 0.25, or 0.2125 for a rare word.
					if(p2.Prod.IsTerminal && leftSum[p2.Prod.LeftChildLabel] <= MLEGrammar.SMOOTHLEQ() + 1e-8)
						dScale = dAlpha;
					else
						dScale = 1.0;

					// non-merged, but in range for merge, can decrease rule probabilities but not
					// left marginalize, since that will be accounted for by the count of the
					// unknown or number.
					foreach(SubProd s in p2.SubProds)
					{
						s.dVal = dScale * s.dVal / mSplit[s.iParent];
						dty += s.dVal;
					}
				}

				// dty becomes the mean value. Count is at least 1, because every production
				// receives a subprod when it is created.
				dty /= p2.Count;

				// smooth... should depend upon probabilities of fit sents...
				foreach(SubProd s in p2.SubProds)
					s.dVal = dBeta * s.dVal + (1 - dBeta) * dty;

				// Each value is mixed 99:1 with the mean. Default, in log space, stands for the
				// subprods that are not stored. For example, values 0.2 and 0.4 give a mean of
				// 0.3, 0.2 becomes 0.201, and Default is log(0.003).
				p2.Default = Math.Log((1 - dBeta) * dty);
			}

			// second run-through adds in new counts
			foreach(SparseSplitProd p in m_productions)
			{
				// This uses the same test as the pooling loop, so each rare word's production
				// gains the normalized class values on top of its own dAlpha share. When no class
				// production exists, Lookup returns -1 and nothing is added.
				if(p.Prod.IsTerminal && leftSum[p.Prod.LeftChildLabel] <= MLEGrammar.SMOOTHLEQ() + 1e-8)
				{
					int id = (m_voc.Encode(MLEGrammar.WordClass(m_voc[p.Prod.LeftChildLabel])));

					// First - do the lookup again (could store this along with split sum in a table?)
					Production p2 = new Production(-1, p.Prod.ParentLabel,
						id, p.Prod.RightChildLabel, 0.0, p.Prod.IsTerminal);

					int id2 = Lookup(p2);

					if(id2 != -1)
					{
						SparseSplitProd p3 = m_productions[id2];
						// add each of the counts individually
						foreach(SubProd s in p3.SubProds)
						{
							// SortedAdd needs the list still sorted, and DoneAdding has not run
							// yet.
							p.SortedAdd(new SubProd(s));
						}
					}
				}
			}

			// finally, take the log of the counts, for the final counts
			foreach(SparseSplitProd p in m_productions)
			{
				// Values become log-probabilities. A value of zero gives negative infinity.
				foreach(SubProd s in p.SubProds)
					s.dVal = Math.Log(s.dVal);
			}

			// DONE WITH NORMALIZATION -- END OF FUNCTION
            foreach (SparseSplitProd p in m_productions)
                p.DoneAdding();
		}

		/// <summary>
		/// Add a production to the grammar
		/// </summary>
		/// <param name="p"></param>
		/// <returns></returns>
		public int Add(Production p)
		{
			int i;
			if(!m_reverseLookup.TryGetValue(p, out i))
			{
				// A new production's ID is its list index, which GetProduction, the iFirstNew test
				// and MaxProdID all depend on. Callers pass productions built with ID -1, so
				// matching relies on Production equality not comparing the ID.
				i = m_productions.Count;
				Production p2 = new Production(i, p.ParentLabel, p.LeftChildLabel, 
					p.RightChildLabel, p.Weight, p.IsTerminal);
				m_productions.Add(new SparseSplitProd(p2));
				m_reverseLookup.Add(p2, i);
			}

			return i;
		}

		/// <summary>
		/// Look up a production's ID
		/// </summary>
		/// <param name="p"></param>
		/// <returns></returns>
		public int Lookup(Production p)
		{
			int i;
			if(!m_reverseLookup.TryGetValue(p, out i))
				return -1;
			return i;
		}

		/// <summary>
		/// Good Ol' backoff
		/// </summary>
		/// <param name="e"></param>
		/// <param name="v"></param>
		/// <returns></returns>
		public int CoarseLookup(HyperGraph.Edge e, IVocab v)
		{
			// we want to back off in the coarse grammar
			// it's okay to get a -1 back!
			if(e.ProdId == -1)
				return -1;

			// -1 and -2 are passed through unchanged as markers rather than production IDs.
			if(e.ProdId == -2)
				return -2;

			// Only a grammar built over a coarse one can map IDs down.
			if(m_coarse == null)
				throw new Exception("Called CoarseLookup on most coarse grammar.");

			Production p = e.Prod;

			if(p == null)
			{
				try
				{
					// The edge carries only an ID here, so it is resolved in the coarse grammar,
					// and any failure is rethrown with the ID attached.
					p = m_coarse.GetProduction(e.ProdId);
				}
				catch(Exception thr)
				{
					throw new Exception("Bad prodID in CoarseLookup: " + e.ProdId.ToString(), thr);
				}

				e.Prod = null;
			}

			// Coarse and fine productions match on labels alone.
			int i = Lookup(p);

			if(i == -1)
			{
				// Anything involving the coarse fitted symbol has no counterpart here and maps to
				// -2.
				if(p.ParentLabel == m_coarse.FittedSymbol || 
					p.LeftChildLabel == m_coarse.FittedSymbol ||
					p.RightChildLabel == m_coarse.FittedSymbol)
					return -2;

				if(!p.IsTerminal)
				{
					Trace.TraceError("Couldn't match non-terminal productions across grammar: " + 
						p.Print(v) + " and " + e.ProdId);
					return -2;
				}

				// This is a case where we're doing coarse-to-fine across an HMM and 
				// got an OOV to back off to OOV
				Production p2 = new Production(-1, p.ParentLabel, m_voc[MLEGrammar.WordClass(m_voc[p.LeftChildLabel])], 
					-1, 0.0, true);
				// Terminal back-off uses the word's class as left child with no right child: vocab
				// ID to string, then WordClass, then back to an ID. If that production is also
				// missing, an exception follows.
				i = Lookup(p2);

				if(i == -1)
				{
					throw new Exception("Couldn't back-off across grammars");
				}
			}

			return i;
		}


		/// <summary>
		/// Get split production directly
		/// </summary>
		/// <param name="p"></param>
		/// <returns></returns>
		public SparseSplitProd GetSplitProd(int p)
		{
			return m_productions[p];
		}

		public ISplitProd GetISplitProd(int p)
		{
			return m_productions[p];
		}

		/// <summary>
		/// Enumerate production list
		/// </summary>
		public IEnumerable<SparseSplitProd> SplitProds
		{
			get
			{
				foreach(SparseSplitProd p in m_productions)
					yield return p;
			}
		}

		/// <summary>
		/// Access the course grammar being refined
		/// </summary>
		public IBinaryGrammar CoarseGrammar
		{
			get { return m_coarse; }
		}

		/// <summary>
		/// Minimum log-score for a split production to be added to the grammar...
		/// </summary>
		private const double dTOL = 1e-8;
		private const double dAlpha = .85;
		private const double dBeta = .99;

		/// <summary>
		/// Parse and return a count line from the input file
		/// </summary>
		/// <param name="s"></param>
		/// <param name="v"></param>
		/// <param name="p"></param>
		/// <param name="sub"></param>
		public static void ParseCountLine(string s, IVocab v, out Production p, out SubProd sub)
		{
			// At least four tab-separated fields are expected: parent, left, right and count. Each
			// label may carry a latent index suffix.
			string[] rgsSplit = s.Split('\t');

			p = new Production(-1, -1, -1, -1, 0.0, false);
			sub = new SubProd();
			string sSymbol;
			int index;

			ParseCountToken(rgsSplit[0], out index, out sSymbol);
			p.ParentLabel = v[sSymbol];
			sub.iParent = index;

			ParseCountToken(rgsSplit[1], out index, out sSymbol);
			p.LeftChildLabel = v[sSymbol];
			sub.iLeft = index;
			// A left child without the G_ prefix is a word, so the rule is terminal unless a right
			// child follows.
			p.IsTerminal = !sSymbol.StartsWith("G_");

			ParseCountToken(rgsSplit[2], out index, out sSymbol);
			if(sSymbol != null)
			{
				p.RightChildLabel = v[sSymbol];
				sub.iRight = index;
				p.IsTerminal = false;
			}
			else
			{
				// unary or terminal
				p.RightChildLabel = -1;
				// A missing right child takes index 0, which matches the right dimension of 1 set
				// in the constructor.
				sub.iRight = 0;
			}

			sub.dVal = Double.Parse(rgsSplit[3]);
		}

		/// <summary>
		/// Parse a token off the line - or just treat as a symbol if not of the
		/// form G_X_Index
		/// </summary>
		/// <param name="s"></param>
		/// <param name="iIndex"></param>
		/// <param name="sSymbol"></param>
		private static void ParseCountToken(string s, out int iIndex, out string sSymbol)
		{
			// A single space marks an absent child.
			if(s == " ")
			{
				sSymbol = null;
				iIndex = 0;
				return;
			}

			sSymbol = s;
			iIndex = 0;
			// Only G_ tokens with another underscore after the prefix carry an index, split off at
			// the last underscore: "G_NP_3" gives "G_NP" and 3, while "G_NP" stays whole with
			// index 0. _SPACE_ counts as a space for this check only, so "G_A_SPACE_B" is a plain
			// symbol. A non-numeric suffix throws FormatException.
			if(s.StartsWith("G_") && s.Replace("_SPACE_", " ").Substring(2).Contains("_"))
			{
				int location = s.LastIndexOf('_');
				sSymbol = s.Substring(0, location);
				iIndex = Int32.Parse(s.Substring(location+1));
			}
		}

		/// <summary>
		/// The list of productions in HMM taggings with equal order
		/// </summary>
		public IList<Production> PreterminalProductions(int iChildTerminal, int iLeft, int iRight, IList<int> iToks)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		/// <summary>
		/// Return the list of everything with this terminal as its child
		/// </summary>
		/// <param name="iChildTerminal">terminal being assumed as child</param>
		/// <returns>list of productions</returns>
		public IList<Production> PreterminalProductions(int iChildTerminal)
		{
			throw new Exception("The method or operation is not implemented.");
		}


		/// <summary>
		/// Get the list of all unary productions that start at a particular symbol.
		/// </summary>
		/// <param name="iChildLabel">label to be assumed as child</param>
		/// <param name="iLeft">left bound, just passed through</param>
		/// <param name="iRight">right bound, just passed through</param>
		/// <param name="iToks">Array of tokens from pcfg</param>
		/// <returns>Array of unary productions starting at that symbol</returns>
		public Production[] UnaryProductions(int iChildLabel, int iLeft, int iRight, IList<int> iToks)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		/// <summary>
		/// Get the list of all unary productions that start at a particular symbol.
		/// </summary>
		/// <param name="iChildLabel">label to be assumed as child</param>
		/// <returns>Array of unary productions starting at that symbol</returns>
		public Production[] UnaryProductions(int iChildLabel)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		/// <summary>
		/// Return all unary productions with a particular parent symbol
		/// </summary>
		/// <param name="iParentLabel"></param>
		/// <returns></returns>
		public Production[] UnaryProductionsFromParent(int iParentLabel)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		/// <summary>
		/// Get the list of all binary productions that start at a particular left symbol.
		/// 
		/// </summary>
		/// <param name="iLeftChildLabel">label to be assumed as left child</param>
		/// <param name="iLeft">left span, just passed through</param>
		/// <param name="iRight">right span, just passed through</param>
		/// <param name="iToks">tokens for array, just passed through</param>
		/// <returns>Array of productions starting with this left symbol</returns>
		public Production[] BinaryProductionsFromLeft(int iLeftChildLabel, int iLeft, int iRight, IList<int> iToks)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		/// <summary>
		/// Get the list of all binary productions that start at a particular left symbol.
		/// The fitted production is guaranteed to be in the set
		/// </summary>
		/// <param name="iLeftChildLabel">Label </param>
		/// <returns></returns>
		public Production[] BinaryProductionsFromLeft(int iLeftChildLabel)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		/// <summary>
		/// Return the list of all binary productions that end with this right symbol
		/// </summary>
		/// <param name="iRightChildLabel">right label to be assumed as right child</param>
		/// <param name="iLeft">left span</param>
		/// <param name="iRight">right span</param>
		/// <param name="iToks">Array of tokens from pcfg, for HMM productions</param>
		/// <returns>right binaries</returns>
		public Production[] BinaryProductionsFromRight(int iRightChildLabel, int iLeft, int iRight, IList<int> iToks)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		/// <summary>
		/// Return the list of all binary productions that end with this right symbol
		/// </summary>
		/// <param name="iRightChildLabel">right label to be assumed as right child</param>
		/// <returns>right binaries</returns>
		public Production[] BinaryProductionsFromRight(int iRightChildLabel)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		/// <summary>
		/// Returns the production for this ID
		/// </summary>
		/// <param name="iProductionID">production id</param>
		/// <returns>the desired production</returns>
		public Production GetProduction(int iProductionID)
		{
			return m_productions[iProductionID].Prod;
		}

		/// <summary>
		/// Construct a fitted production off the two children.  Used only in the reconstruction
		/// phase of fit parses.
		/// </summary>
		/// <param name="iLeftChildLabel">left child symbol</param>
		/// <param name="iRightChildLabel">right child symbol</param>
		/// <returns>Constructed production with LHS of fitted nonterminal, production ID of -2</returns>
		public Production ConstructFittedProduction(int iLeftChildLabel, int iRightChildLabel)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		/// <summary>
		/// Clean the grammar, possibly by removing useless productions (like physcially removing nontopsymbol productions).
		/// Not our responsbility to remove unary cycles
		/// </summary>
		public void CleanUp()
		{
			throw new Exception("The method or operation is not implemented.");
		}

		/// <summary>
		/// Return the top symbol of the grammar
		/// </summary>
		public int TopSymbol
		{
			get
			{
				throw new Exception("The method or operation is not implemented.");
			}
		}

		/// <summary>
		/// Return the ID of the fitted symbol!
		/// </summary>
		public int FittedSymbol
		{
			get
			{
				throw new Exception("The method or operation is not implemented.");
			}
		}

		/// <summary>
		/// Returns the max weight of any production in the grammar, needed for normalizing
		/// for A*
		/// </summary>
		public double FittedWeight
		{
			get
			{
				throw new Exception("The method or operation is not implemented.");
			}
		}

		/// <summary>
		/// Returns the value of the biggest non-terminal
		/// </summary>
		public int MaxNonterm
		{
			get
			{
				throw new Exception("The method or operation is not implemented.");
			}
		}

		/// <summary>
		/// Returns the max prodid of this grammar.
		/// </summary>
		public int MaxProdID
		{
			get
			{
				// This is the production count, one past the largest valid ID.
				return m_productions.Count;
			}
		}

		/// <summary>
		/// Return the vocabulary used for this grammar
		/// </summary>
		public IVocab Vocab
		{
			get
			{
				return m_voc;
			}
		}

		/// <summary>
		/// If we're doing coarse-to-fine refinement on a non-binary grammar, we need to 
		/// force all grammars to return at most single productions (making them look binary)
		/// </summary>
		public bool ForceSingleUnary
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// Sorted list of product
		/// </summary>
		private List<SparseSplitProd> m_productions = new List<SparseSplitProd>();

		/// <summary>
		/// Reverse lookup from Production to Index
		/// </summary>
		private Dictionary<Production, int> m_reverseLookup = new Dictionary<Production, int>();

		/// <summary>
		/// The vocabulary of this grammar
		/// </summary>
		private IVocab m_voc;

		/// <summary>
		/// The previous, non-split grammar
		/// </summary>
		private IBinaryGrammar m_coarse;
	}
}
