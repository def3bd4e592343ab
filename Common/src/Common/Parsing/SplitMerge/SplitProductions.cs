/*
 * Holds a latent-annotation grammar in which each production carries a three-dimensional table of
 * weights, one cell per combination of parent, left-child and right-child subsymbol. SplitGrammar
 * keeps these SplitProd objects in a list whose positions match the production IDs that Add hands
 * out. It drives the training cycle: Split doubles subsymbol counts with slightly randomized
 * shares, Maximize turns expected counts into log conditional probabilities per parent subsymbol,
 * Update blends two grammars, HierachicalSmooth pulls each cell toward the mean over parent
 * subsymbols, and Merge collapses the split pairs whose annotation delta reaches the median.
 * AtomRule flattens a table into named, printable rules.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Common.Utils;
using Common.Numeric;
using Common.Text;
using Common.Collections;

namespace Common.Parsing.SplitMerge
{
    /// <summary>
    /// One production plus its subsymbol weight table; the same type holds both log probabilities
    /// (inside SplitGrammar) and raw expected counts (inside SplitProdCounts, which Update and
    /// Maximize pass in).
    /// </summary>
    public class SplitProd : IComparable<SplitProd>, ISplitProd
    {
        private Production m_prod;
        private int m_iParD;
        private int m_iLeftD;
        private int m_iRightD;
        /// <summary>
        /// Indexed [parent split, left split, right split]; dimensions are fixed at construction,
        /// so changing a split count means building a new SplitProd, as Split and Merge do.
        /// </summary>
        private float[,,] m_prodWeights;
        /// <summary>
        /// Wraps the very same array as m_prodWeights, so every write through Weights lands in
        /// m_prodWeights.
        /// </summary>
        private DoubleToFloat m_mask;

        /// <summary>
        /// Cells start at 0; the dimensions must be positive for the table to hold anything.
        /// </summary>
        public SplitProd(Production p, int ipd, int ild, int ird)
        {
            m_prod = p;
            m_iParD = ipd;
            m_iLeftD = ild;
            m_iRightD = ird;
            m_prodWeights = new float[ipd, ild, ird];
            m_mask = new DoubleToFloat(m_prodWeights);
        }

        /// <summary>
        /// Copies every cell into a fresh array so the copy can be changed without touching sp;
        /// only the Production reference is shared.
        /// </summary>
        public SplitProd(SplitProd sp)
        {
            m_prod = sp.m_prod;
            m_iParD = sp.m_iParD;
            m_iLeftD = sp.m_iLeftD;
            m_iRightD = sp.m_iRightD;
            m_prodWeights = new float[m_iParD, m_iLeftD, m_iRightD];
            for (int i = 0; i < m_iParD; i++)
                for (int j = 0; j < m_iLeftD; j++)
                    for (int k = 0; k < m_iRightD; k++)
                        m_prodWeights[i, j, k] = sp.m_prodWeights[i, j, k];
            m_mask = new DoubleToFloat(m_prodWeights);
        }

        /// <summary>
        /// Elementwise sum, used to pool counts; each result goes through the double indexer and is
        /// rounded back to float. Throws before touching any cell if the two do not match.
        /// </summary>
        public void Add(SplitProd sp)
        {
            if (!this.IsCompatible(sp))
                throw new Exception(String.Format("Trying to add prods that do not match.\nP:{0},{1} L:{2},{3} R:{4},{5} Prod:{6},{7}",
                    this.ParentD, sp.ParentD, this.LeftD, sp.LeftD, this.RightD, sp.RightD,
                    this.Prod, sp.Prod));
            for (int p = 0; p < this.ParentD; p++)
                for (int l = 0; l < this.LeftD; l++)
                    for (int r = 0; r < this.RightD; r++)
                        this.Weights[p, l, r] = this.Weights[p, l, r] + sp.Weights[p, l, r];
        }

        /// <summary>
        /// Same production by EqualCheck and identical dimensions in all three axes; Add, Maximize
        /// and Update all require this before pairing tables.
        /// </summary>
        public bool IsCompatible(SplitProd sp)
        {
            return (this.Prod.EqualCheck(sp.Prod) && this.ParentD == sp.ParentD && this.LeftD == sp.LeftD
                && this.RightD == sp.RightD);
        }

        /// <summary>
        /// Walks every cell, zeros and negative infinities included, with parent outermost and
        /// right innermost; for a 2x1x2 table the order is (0,0,0), (0,0,1), (1,0,0), (1,0,1).
        /// Values are read lazily as the sequence is consumed.
        /// </summary>
        public IEnumerable<SubProd> SubProds
        {
            get
            {
                for (int p = 0; p < this.m_iParD; p++)
                    for (int l = 0; l < this.m_iLeftD; l++)
                        for (int r = 0; r < this.m_iRightD; r++)
                            yield return new SubProd(p, l, r, this.Weights[p, l, r]);
            }
        }

        /// <summary>
        /// Yields one rule per cell with names built from vocabulary labels; a dimension above 1
        /// appends "_" and the index, so parent label NP with ParentD 2 gives NP_0 and NP_1, while
        /// a dimension of 1 keeps the bare label.
        /// </summary>
        public IEnumerable<AtomRule> AtomRules(IVocab v)
        {
            string sPar = v[m_prod.ParentLabel];
            if (this.ParentD > 1)
                sPar = sPar + "_";
            string sLeft = v[m_prod.LeftChildLabel];
            if (this.LeftD > 1)
                sLeft = sLeft + "_";
            string sRight = null;
            // A right name is built only for a positive right-child label; otherwise every yielded
            // rule has a null right.
            if (m_prod.RightChildLabel > 0)
            {
                sRight = v[m_prod.RightChildLabel];
                if (this.RightD > 1)
                    sRight = sRight + "_";
            }

            for (int iPar = 0; iPar < this.ParentD; iPar++)
            {
                string spar = sPar;
                if (this.ParentD > 1)
                    spar += iPar;
                for (int iLeft = 0; iLeft < this.LeftD; iLeft++)
                {
                    string leftsp = sLeft;
                    if (this.LeftD > 1)
                        leftsp += iLeft;
                    for (int iRight = 0; iRight < this.RightD; iRight++)
                    {
                        
                        string rightsp = null;
                        if (sRight != null)
                        {
                            rightsp = sRight;
                            if (this.RightD > 1)
                                rightsp += iRight;
                        }

                        yield return new AtomRule(spar, leftsp, rightsp, this.m_prodWeights[iPar, iLeft, iRight]);
                    }
                }
            }

        }

        public Production Prod { get { return m_prod; } }
        public int ParentD { get { return m_iParD; } }
        public int LeftD { get { return m_iLeftD; } }
        public int RightD { get { return m_iRightD; } }
        public DoubleToFloat Weights { get { return m_mask; } }

        /// <summary>
        /// Orders by production ID alone, so two tables for the same production compare equal
        /// whatever their weights or dimensions.
        /// </summary>
        public int CompareTo(SplitProd other)
        {
            return this.m_prod.ProductionID.CompareTo(other.m_prod.ProductionID);
        }

        /// <summary>
        /// Lets callers work in double while storage stays float; besides rounding, any double
        /// beyond float range becomes infinity on write.
        /// </summary>
        public class DoubleToFloat
        {
            private float[, ,] m_array;
            public DoubleToFloat(float[, ,] array) { m_array = array; }
            public double this[int i, int j, int k] { get { return m_array[i, j, k]; } set { m_array[i, j, k]
                    = (float)value; } } // NOTE: potentially lossy conversion!
        }
    }

    /// <summary>
    /// A flat rule with subsymbol names; ordering uses Sig, so rules with the same names but
    /// different weights compare as equal.
    /// </summary>
    public class AtomRule : IComparable<AtomRule>
    {
        public string Parent;
        public string Left;
        public string Right;
        /// <summary>
        /// Cache for Sig, built on the first call and not rebuilt if the public Parent, Left or
        /// Right fields change later.
        /// </summary>
        private string sSig;
        public double Weight;

        public AtomRule(string sP, string sL, string sR, double dW)
        {
            this.Parent = sP;
            this.Left = sL;
            this.Right = sR;
            this.Weight = dW;
        }

        /// <summary>
        /// Four tab-separated columns; a missing right child prints as a single space so the column
        /// count stays four.
        /// </summary>
        public string Print()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(this.Parent);
            sb.Append("\t");
            sb.Append(this.Left);
            sb.Append("\t");
            if (this.Right != null)
                sb.Append(this.Right);
            else
                sb.Append(" ");
            sb.Append("\t");
            sb.Append(this.Weight);
            return sb.ToString();
        }

        /// <summary>
        /// Same layout as Print without the weight column, so it identifies the rule shape
        /// independent of its score.
        /// </summary>
        public string Sig()
        {
            if (this.sSig != null)
                return this.sSig;
            StringBuilder sb = new StringBuilder();
            sb.Append(this.Parent);
            sb.Append("\t");
            sb.Append(this.Left);
            sb.Append("\t");
            if (this.Right != null)
                sb.Append(this.Right);
            else
                sb.Append(" ");
            this.sSig = sb.ToString();
            return this.sSig;
        }

        public int CompareTo(AtomRule other)
        {
            return this.Sig().CompareTo(other.Sig());
        }
    }

    /// <summary>
    /// The collected grammar: production IDs are list positions, and all training steps rewrite the
    /// tables in place or swap in resized ones at the same position.
    /// </summary>
    public class SplitGrammar : IGrammarCollector, IBinaryGrammar, ISplitGrammar
    {
        /// <summary>
        /// Position equals ProductionID because Add appends with the current Count as the ID;
        /// GetSplitProd, Split and Maximize index by ID on that basis.
        /// </summary>
        private List<SplitProd> m_productions = new List<SplitProd>();
        /// <summary>
        /// Keys are the Production objects callers passed to Add, not the renumbered copies stored
        /// in m_productions.
        /// </summary>
        private Dictionary<Production, int> m_reverseLookup = new Dictionary<Production, int>();
        /// <summary>
        /// -1 means no root seen yet; see Root.
        /// </summary>
        private int m_root = -1;
        private IVocab m_voc;
        /// <summary>
        /// A fixed seed, so split noise follows the same sequence in each grammar built from a
        /// vocabulary.
        /// </summary>
        private Random m_rand = new Random(-1);
        private LogAddTable m_logAdd = new LogAddTable();
        private Counter<int> m_terminalCounter = new Counter<int>();

        public SplitGrammar(IVocab v)
        {
            this.m_voc = v;
        }

        /// <summary>
        /// Deep-copies the tables and the lookup, but shares the Random, LogAddTable, terminal
        /// counter and vocabulary references, so a copy and its source draw from one random
        /// sequence.
        /// </summary>
        public SplitGrammar(SplitGrammar g)
        {
            this.m_productions = new List<SplitProd>(g.m_productions.Count);
            foreach (SplitProd p in g.m_productions)
                this.m_productions.Add(new SplitProd(p));
            this.m_reverseLookup = new Dictionary<Production, int>();
            foreach (KeyValuePair<Production, int> kvp in g.m_reverseLookup)
                this.m_reverseLookup.Add(kvp.Key, kvp.Value);
            this.m_root = g.m_root;
            this.m_rand = g.m_rand;
            this.m_logAdd = g.m_logAdd;
            this.m_terminalCounter = g.m_terminalCounter;
            this.m_voc = g.m_voc;
        }

        public SplitProd GetSplitProd(int p)
        {
            return m_productions[p];
        }

        public ISplitProd GetISplitProd(int p)
        {
            return m_productions[p];
        }

        public IEnumerable<SplitProd> SplitProds
        {
            get
            {
                foreach (SplitProd sp in m_productions)
                    yield return sp;
            }
        }

        /// <summary>
        /// Turns expected counts into log probabilities conditioned on parent subsymbol: first sum,
        /// per parent label and per parent split, the count mass across all productions with that
        /// parent, then write log(count) minus log(total) into this grammar's matching table.
        /// </summary>
        public void Maximize(SplitProdCounts spcTotal, IVocab voc)
        {
            // Keyed by parent label; each array holds one mass per parent subsymbol, pooled over
            // every production that shares that parent.
            Dictionary<int, double[]> d_parMass = new Dictionary<int, double[]>();
            SplitProdCounts spcSmoothing = new SplitProdCounts(0);
            // enforce the constraints!
            foreach (SplitProd s in spcTotal.Counts())
            {
                double[] d_totalmass = new double[s.ParentD];
                for (int iPar = 0; iPar < s.ParentD; iPar++)
                {
                    for (int iLeft = 0; iLeft < s.LeftD; iLeft++)
                    {
                        for (int iRight = 0; iRight < s.RightD; iRight++)
                        {
                            d_totalmass[iPar] += s.Weights[iPar, iLeft, iRight];
                        }
                    }
                }
                double[] tmp;
                // Pooling only works if each production with this parent label has the same
                // ParentD, hence the length check.
                if (d_parMass.TryGetValue(s.Prod.ParentLabel, out tmp))
                {
                    if (tmp.Length != d_totalmass.Length)
                        throw new Exception("Array sizes don't match");
                    for (int a = 0; a < tmp.Length; a++)
                        tmp[a] += d_totalmass[a];
                }
                else
                {
                    d_parMass.Add(s.Prod.ParentLabel, d_totalmass);
                }
            }
            spcTotal.Add(spcSmoothing);
            foreach (SplitProd sp in spcTotal.Counts())
            {
                // Counts are paired with this grammar's table by production ID, so spcTotal must
                // come from this grammar's own numbering.
                SplitProd sOrigin = GetSplitProd(sp.Prod.ProductionID);
                if (!sp.IsCompatible(sOrigin))
                    throw new Exception("Matched incompatibles SPs in maximize step");
                double[] arr = d_parMass[sp.Prod.ParentLabel];
                for (int p = 0; p < sp.ParentD; p++)
                {
                    // The double.Epsilon floor keeps zero mass from yielding negative infinity;
                    // log(double.Epsilon) is about -744.4. Example: parent split mass 4 and a cell
                    // count of 1 give log 1 - log 4 = -1.386, probability 0.25.
                    double parScore = Math.Log(Math.Max(double.Epsilon, arr[p]));
                    for (int l = 0; l < sp.LeftD; l++)
                    {
                        for (int r = 0; r < sp.RightD; r++)
                        {
                            sOrigin.Weights[p, l, r] = Math.Log(Math.Max(double.Epsilon, sp.Weights[p, l, r])) - parScore;
                        }
                    }
                }
            }
        }

        private const double l99 = -0.010050335853501442;//Math.Log(1 - 0.01);

        private const double l01 = -4.605170185988092;//Math.Log(0.01);

        /// <summary>
        /// Interpolates each cell, in log space, with the mean over parent subsymbols of the cell
        /// sharing its left and right indices: new = 0.99 * own + 0.01 * mean.
        /// </summary>
        public void HierachicalSmooth()
        {
            foreach (SplitProd sp in this.SplitProds)
            {
                //stupid code to get around stupid overhead of building the dictionary for small arrays
                double[,] logParInsEachBin = new double[sp.LeftD, sp.RightD];
                for (int l = 0; l < logParInsEachBin.GetLength(0); l++)
                    for (int r = 0; r < logParInsEachBin.GetLength(1); r++)
                        logParInsEachBin[l, r] = double.NegativeInfinity;

                // Subtracting log(ParentD) from each term turns the log-space sum into a mean.
                double logParD = Math.Log(sp.ParentD);

                foreach (SubProd sub in sp.SubProds)
                {
                    // Example: ParentD 2 with weights log 0.2 and log 0.6 leaves log 0.4 in the
                    // slot.
                    logParInsEachBin[sub.iLeft, sub.iRight] = MyMath.SoftMax(logParInsEachBin[sub.iLeft, sub.iRight], sub.dVal - logParD);
                }

                // All means are finished before this second pass writes, so updated cells never
                // feed into another cell's mean.
                foreach (SubProd sub in sp.SubProds)
                {
                    int iPar = sub.iParent;
                    int iLeft = sub.iLeft;
                    int iRight = sub.iRight;
                    // Continuing the example, the 0.2 cell becomes log(0.99 * 0.2 + 0.01 * 0.4) =
                    // log 0.202.
                    sp.Weights[sub.iParent, sub.iLeft, sub.iRight] = MyMath.SoftMax(l99 + sub.dVal, l01 + logParInsEachBin[sub.iLeft, sub.iRight]);
                }
            }
        }

        /// <summary>
        /// Doubles every subsymbol dimension that may be split and spreads each old cell's
        /// probability over its new child cells with near-equal random shares, replacing each table
        /// with a larger one.
        /// </summary>
        public void Split()
        {
            for (int i = 0; i < m_productions.Count; i++)
            {
                SplitProd p = m_productions[i];
                int par, left, right;
                par = 2;
                left = 2;
                right = 2;
                // The root keeps one subsymbol, a terminal left child is a word and stays whole,
                // and a production with no right child (label -1) keeps right dimension 1.
                if (p.Prod.ParentLabel == this.Root)
                    par = 1;
                if (p.Prod.IsTerminal)
                    left = 1;
                if (p.Prod.RightChildLabel == -1)
                    right = 1;
                SplitProd sp = new SplitProd(p.Prod, p.ParentD * par, p.LeftD * left, p.RightD * right);
                for (int iPar = 0; iPar < p.ParentD; iPar++)
                {
                    for (int iLeft = 0; iLeft < p.LeftD; iLeft++)
                    {
                        for (int iRight = 0; iRight < p.RightD; iRight++)
                        {
                            for (int iNewPar = 0; iNewPar < par; iNewPar++)
                            {
                                // A fresh distributor per new parent split, so each parent
                                // subsymbol gets its own noise and the splits can diverge in later
                                // training.
                                double[,] split = MakeDistributor(left, right);
                                // Old index maps to factor * old + offset; with factor 2, old
                                // split 1 becomes new splits 2 and 3.
                                int iPPar = par * iPar + iNewPar;
                                for (int iNewLeft = 0; iNewLeft < left; iNewLeft++)
                                {
                                    int iNewLeftTot = left * iLeft + iNewLeft;
                                    for (int iNewRight = 0; iNewRight < right; iNewRight++)
                                    {
                                        int iNewRightTot = right * iRight + iNewRight;
                                        // Adding a log share divides the old probability; old log
                                        // 0.4 with four shares near 0.25 gives cells near log 0.1,
                                        // which sum back to 0.4 for each new parent split.
                                        sp.Weights[iPPar, iNewLeftTot, iNewRightTot] = p.Weights[iPar, iLeft, iRight] + Math.Log(split[iNewLeft, iNewRight]);
                                    }
                                }
                            }
                        }
                    }
                }
                // Writes at the production ID, which equals i under Add's numbering.
                m_productions[p.Prod.ProductionID] = sp;
            }
        }

        /// <summary>
        /// Returns a d1 x d2 table of positive values summing to 1, each within about one percent
        /// of equal.
        /// </summary>
        private double[,] MakeDistributor(int d1, int d2)
        {
            double[,] res = new double[d1, d2];
            double nSum = 0;
            for (int i = 0; i < d1; i++)
            {
                for (int j = 0; j < d2; j++)
                {
                    // The upper bound of Next is exclusive, so values range from 0.99 to 1.0099.
                    double nRand = m_rand.Next(9900, 10100) / 10000.0;
                    res[i, j] = nRand;
                    nSum += nRand;
                }
            }
            // Example with d1 1 and d2 2: draws 0.995 and 1.005 sum to 2.0 and become 0.4975 and
            // 0.5025.
            for (int i = 0; i < d1; i++)
                for (int j = 0; j < d2; j++)
                    res[i, j] = res[i, j] / nSum;
            return res;
        }

        /// <summary>
        /// Moves this grammar toward gNewEM by step dEta in log space, treats the results as
        /// counts, and renormalizes them through Maximize into this grammar's own tables.
        /// </summary>
        public void Update(SplitGrammar gNewEM, double dEta, IVocab voc)
        {
            SplitProdCounts newCounts = new SplitProdCounts(0);
            foreach (SplitProd sp in this.m_productions)
            {
                SplitProd sp2 = gNewEM.GetSplitProd(sp.Prod.ProductionID);
                if (!sp.IsCompatible(sp2))
                    throw new Exception("Incompatible sp in Update");
                SplitProd sp3 = new SplitProd(sp.Prod, sp.ParentD, sp.LeftD, sp.RightD);
                for (int i = 0; i < sp3.ParentD; i++)
                    for (int j = 0; j < sp3.LeftD; j++)
                        for (int k = 0; k < sp3.RightD; k++)
                            if (Double.IsNegativeInfinity(sp.Weights[i, j, k])
                                || Double.IsNegativeInfinity(sp2.Weights[i, j, k]))
                                sp3.Weights[i, j, k] = 0;
                            else
                                sp3.Weights[i, j, k] = Math.Exp(sp.Weights[i, j, k] +
                                    dEta * (sp2.Weights[i, j, k] - sp.Weights[i, j, k]));
                newCounts.Add(sp3);
            }
            // Maximize finds tables by production ID in this grammar, so both grammars must share
            // one numbering; IsCompatible above checks each pair.
            Maximize(newCounts, voc);
        }

        /// <summary>
        /// Runs an expectation pass over the training set, computes per-subsymbol frequencies and
        /// per-pair merge deltas, and merges every split pair whose delta is at or above the median
        /// of all deltas.
        /// </summary>
        public void Merge(List<HyperGraph> trainSet, InsideOutside io, int iNumThreads, IVocab voc)
        {
            SplitGrammar gD = this;
            SplitNTCounter ntFreqs = new SplitNTCounter();
            SplitProdCounts spc = new SplitProdCounts(0);
            // Fills spc with expected counts under the current weights, using iNumThreads workers.
            ThreadedExpectation.RunThreads(gD, io, trainSet, spc, iNumThreads);
            foreach (SplitProd p in spc.Counts())
            {
                // Mass per parent subsymbol, summed over all child cells of this production,
                // handed to ntFreqs under the parent's name.
                double[] tmp = new double[p.ParentD];
                foreach (SubProd sp in p.SubProds)
                {
                    tmp[sp.iParent] += sp.dVal;
                }
                ntFreqs.Add(voc[p.Prod.ParentLabel], tmp);
            }
            Logger.WriteLine("Mass after last maximize is {0}", spc.Mass);
            SplitNTCounter ntDeltas = new SplitNTCounter();
            foreach (HyperGraph g in trainSet)
            {
                // Deltas need the frequencies first, so this pass comes after the counting loop.
                io.CalculateAnnotationDeltas(gD, g, ntFreqs, ntDeltas);
            }
            List<double> nts = new List<double>();
            foreach (Pair<string, double[]> p in ntDeltas.SplitNTs)
            {
                for (int i = 0; i < p.Second.Length; i++)
                    nts.Add(p.Second[i]);
            }
            if (nts.Count > 0)
            {
                nts.Sort();
                // Takes the element at index Count / 2 of the sorted list: with 5 deltas index 2
                // (the middle); with 4, index 2, the upper of the two middle values.
                double threshold = nts[nts.Count / 2];
                Logger.WriteLine("Threshold: {0}", threshold);
                gD.Merge(threshold, ntFreqs, ntDeltas, voc);
            }
        }

        /// <summary>
        /// For each split symbol, merges each pair whose delta reaches the threshold, tracking how
        /// many pairs of that symbol are already merged so later indices stay correct.
        /// </summary>
        private void Merge(double dThreshold, SplitNTCounter ntFreqs, SplitNTCounter ntDeltas, IVocab v)
        {
            foreach (Pair<string, double[]> p in ntDeltas.SplitNTs)
            {
                // Two frequencies per pair, in the symbol's numbering from before any merge.
                double[] splitfreqs = ntFreqs.GetSplits(p.First, p.Second.Length * 2, false);
                // Each merge shrinks the symbol's dimension by one, so it is passed on to shift
                // later pair indices.
                int iCount = 0;
                for (int i = 0; i < p.Second.Length; i++)
                {
                    if (p.Second[i] >= dThreshold)
                    {
                        // v[p.First] maps the symbol name back to its label ID.
                        Merge(v[p.First], i, splitfreqs, p.Second, iCount++, v);
                    }
                }
            }
        }

        /// <summary>
        /// Folds split 2*iIndex+1 of the symbol into split 2*iIndex in each table where the symbol
        /// appears as parent, left child or right child, shrinking that dimension by one.
        /// </summary>
        private void Merge(int iSymID, int iIndex, double[] rdSplitFreqs, double[] rdSplitDeltas, int iNumMerged, IVocab v)
        {
            Logger.WriteLine(" == Merging {0}[{1}] ==", v[iSymID], iIndex);
            // merges the second of the two splits at iIndex into the first
            // precomputes the deltas -- the share of the overall frequency mass that each of the two splits
            // constitutes
            int iAdjustedIndex = iIndex * 2 - iNumMerged;
            int iSplit1 = iAdjustedIndex;
            int iSplit2 = iSplit1 + 1;
            double logDelta1, logDelta2;
            {
                // Uses the unadjusted indices because the frequency array predates all merges.
                // Example: frequencies 3 and 1 give logDelta1 = log 0.75 and logDelta2 = log 0.25.
                double logMass = Math.Log(rdSplitFreqs[iIndex * 2] + rdSplitFreqs[iIndex * 2 + 1]);
                logDelta1 = Math.Log(rdSplitFreqs[iIndex * 2]) - logMass;
                logDelta2 = Math.Log(rdSplitFreqs[iIndex * 2 + 1]) - logMass;
            }

            // loop over the prods
            List<SplitProd> tmpProds = new List<SplitProd>(this.m_productions);
            // Parent, left and right are handled in that order, each working on the table the
            // previous step produced, so a production using the symbol in more than one role is
            // collapsed in each role.
            for (int prodCounter = 0; prodCounter < m_productions.Count; prodCounter++)
            {
                SplitProd p = m_productions[prodCounter];
                // there are three different places we need to check:
                // the left side, where the merged term is a parent and we need to collapse
                if (p.Prod.ParentLabel == iSymID)
                {
                    // allocate a new SplitProd
                    SplitProd newP = new SplitProd(p.Prod, p.ParentD - 1, p.LeftD, p.RightD);
                    // loop over the set values in the score table
                    foreach (SubProd sub in p.SubProds)
                    {
                        // Cells above the merged pair slide down one slot; cells at iSplit2 are
                        // not copied, as their mass is folded into iSplit1.
                        int iNewPar = sub.iParent;
                        if (sub.iParent > iSplit2)
                            iNewPar = sub.iParent - 1;
                        int iLeft = sub.iLeft;
                        int iRight = sub.iRight;
                        try
                        {
                            // As a parent, the merged subsymbol's rule probabilities are the
                            // frequency-weighted average of the two splits, hence the deltas.
                            if (sub.iParent < iSplit1 || sub.iParent > iSplit2)
                                // if the parent is another one of the unmerged splits, just copy the value
                                newP.Weights[iNewPar, iLeft, iRight]
                                    = p.Weights[sub.iParent, sub.iLeft, sub.iRight];
                            else if (sub.iParent == iSplit1)
                                // if the parent is the first one that we're merging, we need to
                                // form the sum of it times the delta for split 1 and the other one times the
                                // delta for split 2, and we stick the sum in the first split
                                newP.Weights[sub.iParent, sub.iLeft, sub.iRight]
                                    = m_logAdd.LogAdd(logDelta1 + p.Weights[iSplit1, iLeft, iRight],
                                    logDelta2 + p.Weights[iSplit2, iLeft, iRight]);
                        }
                        catch (Exception e)
                        {
                            throw new Exception(String.Format(
                                "iPar={0}, iLeft={1}, iRight={2}, iParentNew={3}, " +
                                "iParD={4}, iLeftD={5}, iRightD={6}, iS1={7}, iS2={8}", sub.iParent,
                                sub.iLeft, sub.iRight, iNewPar, p.ParentD, p.LeftD, p.RightD,
                                iSplit1, iSplit2), e);
                        }
                    }
                    // Later role checks below must see the resized table, so p is replaced here.
                    p = newP;
                }
                // if the merged term appears as the left child...
                if (p.Prod.LeftChildLabel == iSymID)
                {
                    // allocate a new SplitProd
                    SplitProd newP = new SplitProd(p.Prod, p.ParentD, p.LeftD - 1, p.RightD);
                    // loop over the set values in the score table
                    foreach (SubProd sub in p.SubProds)
                    {
                        int iLeft = sub.iLeft;
                        int iNewLeft = sub.iLeft;
                        if (sub.iLeft > iSplit2)
                            iNewLeft = sub.iLeft - 1;
                        int iRight = sub.iRight;
                        try
                        {
                            // As a child, either split now realizes the merged subsymbol, so the
                            // two probabilities are summed without weights.
                            if (sub.iLeft < iSplit1 || sub.iLeft > iSplit2)
                                // if the left child is another one of the unmerged splits, just copy the value
                                newP.Weights[sub.iParent, iNewLeft, iRight]
                                    = p.Weights[sub.iParent, sub.iLeft, sub.iRight];
                            else if (sub.iLeft == iSplit1)
                                // if the left child is the first one that we're merging, we
                                // form the sum of both splits and stick it in the first split
                                newP.Weights[sub.iParent, sub.iLeft, sub.iRight]
                                    = m_logAdd.LogAdd(p.Weights[sub.iParent, iSplit1, iRight],
                                    p.Weights[sub.iParent, iSplit2, iRight]);
                        }
                        catch (Exception e)
                        {
                            throw new Exception(String.Format(
                                "iPar={0}, iLeft={1}, iRight={2}, iLeftNew={3}, " +
                                "iParD={4}, iLeftD={5}, iRightD={6}, iS1={7}, iS2={8}", sub.iParent,
                                sub.iLeft, sub.iRight, iNewLeft, p.ParentD, p.LeftD, p.RightD,
                                iSplit1, iSplit2), e);
                        }
                    }
                    p = newP;
                }
                // if the merged split is a right term, the same thing happens on the right as
                // for the left.
                if (p.Prod.RightChildLabel == iSymID)
                {
                    // allocate a new SplitProd
                    SplitProd newP = new SplitProd(p.Prod, p.ParentD, p.LeftD, p.RightD - 1);
                    // loop over the set values in the score table
                    foreach (SubProd sub in p.SubProds)
                    {
                        int iRight = sub.iRight;
                        int iNewRight = sub.iRight;
                        if (sub.iRight > iSplit2)
                            iNewRight = sub.iRight - 1;
                        try
                        {
                            // Same collapse as for the left child, on the right axis.
                            if (sub.iRight < iSplit1 || sub.iRight > iSplit2)
                                // if the right child is another one of the unmerged splits, just copy the value
                                newP.Weights[sub.iParent, sub.iLeft, iNewRight]
                                    = p.Weights[sub.iParent, sub.iLeft, sub.iRight];
                            else if (sub.iRight == iSplit1)
                                // if the right child is the first one that we're merging, we
                                // form the sum of both splits and stick it in the first split
                                newP.Weights[sub.iParent, sub.iLeft, sub.iRight]
                                    = m_logAdd.LogAdd(p.Weights[sub.iParent, sub.iLeft, iSplit1],
                                    p.Weights[sub.iParent, sub.iLeft, iSplit2]);
                        }
                        catch (Exception e)
                        {
                            throw new Exception(String.Format(
                                "iPar={0}, iLeft={1}, iRight={2}, iRightNew={3}, " +
                                "iParD={4}, iLeftD={5}, iRightD={6}, iS1={7}, iS2={8}", sub.iParent,
                                sub.iLeft, sub.iRight, iNewRight, p.ParentD, p.LeftD, p.RightD,
                                iSplit1, iSplit2), e);
                        }
                    }
                    p = newP;
                }
                // Prod is unchanged, so the table stays at the same ID.
                m_productions[prodCounter] = p;
            }
        }

        /// <summary>
        /// Registers a production once and returns its ID; a repeat of an already registered
        /// production returns the existing ID and leaves its table dimensions untouched.
        /// </summary>
        public int Add(Production p, int ip, int il, int ir)
        {
            int iProdID;
            bool bAdded = false;
            if (!m_reverseLookup.TryGetValue(p, out iProdID))
            {
                iProdID = m_productions.Count;
                // The stored copy carries the new ID, which equals its list position.
                Production newp = new Production(iProdID, p.ParentLabel, p.LeftChildLabel, p.RightChildLabel,
                    p.Weight, p.IsTerminal);
                m_productions.Add(new SplitProd(newp, ip, il, ir));
                m_reverseLookup.Add(p, iProdID);
                bAdded = true;
            }
            if (iProdID < 0 || iProdID >= m_productions.Count)
                throw new Exception("Add returning bad ID " + iProdID + " added = " + bAdded);
            return iProdID;
        }

        public int Add(Production p)
        {
            return Add(p, 1, 1, 1);
        }

        /// <summary>
        /// Returns -1 for a production never passed to Add.
        /// </summary>
        public int Lookup(Production p)
        {
            int iProdID;
            if (m_reverseLookup.TryGetValue(p, out iProdID))
                return iProdID;
            return -1;
        }

        public Production GetProduction(int iProdId)
        {
            if (iProdId < 0 || iProdId >= m_productions.Count)
                throw new Exception("Bad prodId " + iProdId);
            return m_productions[iProdId].Prod;
        }

        /// <summary>
        /// Can be set once; setting the same value again is ignored, a different value throws.
        /// </summary>
        public int Root
        {
            get
            {
                return m_root;
            }
            set
            {
                if (m_root == -1)
                    m_root = value;
                else if (m_root != value)
                    throw new Exception("Saw more than one possible root during grammar collection");
            }
        }

        public IList<Production> PreterminalProductions(int iChildTerminal, int iLeft, 
            int iRight, IList<int> iToks)
        {
            throw new NotImplementedException();
        }

        public IList<Production> PreterminalProductions(int iChildTerminal)
        {
            throw new NotImplementedException();
        }

        public Production[] UnaryProductions(int iChildLabel, int iLeft, int iRight, IList<int> iToks)
        {
            throw new NotImplementedException();
        }

        public Production[] UnaryProductions(int iChildLabel)
        {
            throw new NotImplementedException();
        }

        public Production[] UnaryProductionsFromParent(int iParentLabel)
        {
            throw new NotImplementedException();
        }

        public Production[] BinaryProductionsFromLeft(int iLeftChildLabel, 
            int iLeft, int iRight, IList<int> iToks)
        {
            throw new NotImplementedException();
        }

        public Production[] BinaryProductionsFromLeft(int iLeftChildLabel)
        {
            throw new NotImplementedException();
        }

        public Production[] BinaryProductionsFromRight(int iRightChildLabel,
            int iLeft, int iRight, IList<int> iToks)
        {
            throw new NotImplementedException();
        }

        public Production[] BinaryProductionsFromRight(int iRightChildLabel)
        {
            throw new NotImplementedException();
        }

        public Production ConstructFittedProduction(int iLeftChildLabel, int iRightChildLabel)
        {
            throw new NotImplementedException();
        }

        public void CleanUp()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Remains -1 until Root has been set.
        /// </summary>
        public int TopSymbol { get { return m_root; } }

        public int FittedSymbol
        {
            get { throw new NotImplementedException(); }
        }

        public double FittedWeight
        {
            get { throw new NotImplementedException(); }
        }

        public int MaxNonterm
        {
            get { throw new NotImplementedException(); }
        }

        public int MaxProdID
        {
            get { throw new NotImplementedException(); }
        }

        public IVocab Vocab { get { return m_voc; } }
        public bool ForceSingleUnary { get { throw new NotImplementedException(); } }
    }
}
