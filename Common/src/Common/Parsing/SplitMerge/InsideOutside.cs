/*
 * Computes inside and outside scores over a hypergraph of parse edges for a grammar whose
 * nonterminals carry latent splits, keeping every score as a log probability and combining scores
 * with LogAdd. InsideChart walks the edges in their stored order, so every child must appear as a
 * root before any edge that uses it. OutsideChart reuses those inside scores and walks the edges
 * in reverse, starting from a single top node at log 1. ExpectedCounts and
 * CalculateAnnotationDeltas each run both passes and take split 0 of the last node as the total
 * log score. ExpectedCounts turns each edge into posterior rule counts, and
 * CalculateAnnotationDeltas estimates how much likelihood each pair of sibling splits would lose
 * if they were merged.
 */
using System;
using System.Linq;
using Common.Text;
using Common.Numeric;
using Common.Collections;
using Common.Utils;

namespace Common.Parsing.SplitMerge
{
    public class InsideOutside
    {
        /// <summary>
        /// Log-space cutoff: any posterior term whose log ratio to the total is at or below -100 (a
        /// ratio under about 4e-44) is left out in ExpectedCounts.
        /// </summary>
        private const Double LOG_TOL = -100;
        private LogAddTable m_LogAddTable = new LogAddTable();
        private IVocab m_Voc;

        public InsideOutside(IVocab v)
        {
            m_Voc = v;
        }

        //Creates the inside matrix which is vertex indexed
        public Double[][] InsideChart(SplitGrammar g, HyperGraph h)
        {
            // There is one array per node, indexed by node index and sized by that node's split
            // count. A node's array is created the first time it appears as an edge root, so a
            // child that was never the root of an earlier edge has no array yet.
            Double[][] rdRet = new Double[h.Nodes.Count][];

            Double[] rdCurChildLeft, rdCurChildRight, rdCurPar;
            Int32 iNumChild;
            Double dLogProd;

            foreach (HyperGraph.Edge e in h.Edges)
            {
                SplitProd sp = g.GetSplitProd(e.ProdId);

                //null means we haven't seen this parent yet.
                if (rdRet[e.Root] == null)
                    rdRet[e.Root] = InitArray(sp.ParentD, Double.NegativeInfinity);

                // A leaf edge adds only the rule weight, a unary edge also adds the left child's
                // inside score, and a binary edge adds both children's scores.
                iNumChild = e.Children.Count;
                rdCurPar = rdRet[e.Root];
                rdCurChildLeft = null;
                rdCurChildRight = null;

                if (iNumChild >= 1)
                    rdCurChildLeft = rdRet[e.Children[0]];
                if (iNumChild >= 2)
                    rdCurChildRight = rdRet[e.Children[1]];

                for (Int32 iPSplit = 0; iPSplit < sp.ParentD; iPSplit++)
                {
                    for (Int32 iLeftSplit = 0; iLeftSplit < sp.LeftD; iLeftSplit++)
                    {
                        for (Int32 iRightSplit = 0; iRightSplit < sp.RightD; iRightSplit++)
                        {
                            // This is the log of weight times the child insides; for example,
                            // weight -1.2 with child scores -0.5 and -2.0 gives -3.7, which is
                            // then log-added into the parent split.
                            dLogProd = sp.Weights[iPSplit, iLeftSplit, iRightSplit];

                            if (iNumChild >= 1)
                                dLogProd += rdCurChildLeft[iLeftSplit];
                            if (iNumChild >= 2)
                                dLogProd += rdCurChildRight[iRightSplit];
                            
                            Double d = rdCurPar[iPSplit];
                            // Sums over every edge and every child split combination that shares
                            // this parent split; for example, log 0.1 and log 0.2 accumulate to
                            // log 0.3.
                            d = m_LogAddTable.LogAdd(d, dLogProd);

                            rdCurPar[iPSplit] = d;
                        }
                    }
                }
            }

            return rdRet;
        }

        public Double[][] OutsideChart(SplitGrammar g, HyperGraph h, Double[][] rdInChart)
        {
            // Outside arrays are filled top-down and each is created on first sight: the root at 0
            // (log 1), and children at negative infinity so that their first log-add simply sets
            // them.
            Double[][] rdRet = new Double[h.Nodes.Count][];
            // Reverses the shared edge list in place so that parents are visited before the
            // children they feed; the second Reverse near the end restores the caller's order.
            h.Edges.Reverse();
            Boolean bIsTop = true;

            foreach (HyperGraph.Edge e in h.Edges)
            {
                SplitProd sp = g.GetSplitProd(e.ProdId);

                //null means we haven't seen this parent yet.
                if (rdRet[e.Root] == null)
                {
                    rdRet[e.Root] = InitArray(sp.ParentD, 0.0);

                    // Only the first edge's root may appear as a new parent; any later unseen root
                    // means the graph has more than one top node, so the method throws.
                    if (!bIsTop)
                        throw new Exception("Outside initilizing more than one out=1 node " + e.Root);

                    bIsTop = false;
                }

                if (e.Children.Count >= 1 && rdRet[e.Children[0]] == null)
                    rdRet[e.Children[0]] = InitArray(sp.LeftD, Double.NegativeInfinity);

                if (e.Children.Count >= 2 && rdRet[e.Children[1]] == null)
                    rdRet[e.Children[1]] = InitArray(sp.RightD, Double.NegativeInfinity);

                if (e.Children.Count >= 2)
                {
                    Double[] rdIn1 = rdInChart[e.Children[0]];
                    Double[] rdIn2 = rdInChart[e.Children[1]];
                    Double[] rdOutPar = rdRet[e.Root];
                    Double[] rdOut1 = rdRet[e.Children[0]];
                    Double[] rdOut2 = rdRet[e.Children[1]];

                    for (Int32 iPVal = 0; iPVal < sp.ParentD; iPVal++)
                    {
                        Double dOut = rdOutPar[iPVal];

                        for (Int32 iLVal = 0; iLVal < sp.LeftD; iLVal++)
                        {
                            Double dIn1 = rdIn1[iLVal];

                            for (Int32 iRVal = 0; iRVal < sp.RightD; iRVal++)
                            {
                                // The parent's outside times the rule weight is shared by both
                                // children: the left child also multiplies in the right sibling's
                                // inside score, and the right child the left sibling's.
                                Double dProd = dOut + sp.Weights[iPVal, iLVal, iRVal];

                                Double dTot = dProd + rdIn2[iRVal];
                                rdOut1[iLVal] = m_LogAddTable.LogAdd(rdOut1[iLVal], dTot);

                                dTot = dProd + dIn1;
                                rdOut2[iRVal] = m_LogAddTable.LogAdd(rdOut2[iRVal], dTot);
                            }
                        }
                    }
                }
                else if (e.Children.Count >= 1)
                {
                    Double[] rdOutPar = rdRet[e.Root];
                    Double[] rdOut1 = rdRet[e.Children[0]];

                    for (Int32 iPVal = 0; iPVal < sp.ParentD; iPVal++)
                    {
                        Double dOut = rdOutPar[iPVal];

                        for (Int32 iLVal = 0; iLVal < sp.LeftD; iLVal++)
                        {
                            // Unary edges only read right index 0 of the weight table.
                            Double dOutProd = sp.Weights[iPVal, iLVal, 0] + dOut;
                            rdOut1[iLVal] = m_LogAddTable.LogAdd(rdOut1[iLVal], dOutProd);
                        }
                    }
                }
            }

            // Restores the edge order so that later loops over h.Edges, such as the one in
            // ExpectedCounts, see the original order again.
            h.Edges.Reverse();

            return rdRet;
        }

        public SplitProdCounts ExpectedCounts(SplitGrammar g, HyperGraph h, SplitProdCounts spc)
        {
            Double[][] rdInChart = InsideChart(g, h);
            Double[][] rdOutChart = OutsideChart(g, h, rdInChart);

            // The total log score of the graph is read from split 0 of the last node, which is
            // treated as the root; every posterior below is divided by it.
            Double dTerm = rdInChart[rdInChart.Length - 1][0];
            spc.IncrementMass(dTerm);

            foreach (HyperGraph.Edge e in h.Edges)
            {
                SplitProd sp = g.GetSplitProd(e.ProdId);
                // This is a fresh per-edge holder with the same dimensions; only posteriors that
                // clear LOG_TOL are written into it before it is passed to spc.Add.
                SplitProd count = new SplitProd(sp.Prod, sp.ParentD, sp.LeftD, sp.RightD);

                Double dChild = e.Children.Count;

                for (Int32 iPar = 0; iPar < sp.ParentD; iPar++)
                {
                    Double dOutPar = rdOutChart[e.Root][iPar];
                    // These pre-checks skip whole inner loops when the partial log sum is already
                    // under the cutoff relative to the total, which is exact when the remaining
                    // log terms are not positive.
                    if ((dOutPar - dTerm) > LOG_TOL)
                    {
                        for (Int32 iLeft = 0; iLeft < sp.LeftD; iLeft++)
                        {
                            // Stays 0 (log 1) for a leaf edge, so it drops out of the sum.
                            Double dInLeft = 0;

                            if (dChild >= 1)
                                dInLeft = rdInChart[e.Children[0]][iLeft];

                            if ((dOutPar + dInLeft - dTerm) > LOG_TOL)
                            {
                                for (Int32 iRight = 0; iRight < sp.RightD; iRight++)
                                {
                                    // Posterior = exp(weight + outside(parent) + inside(left) +
                                    // inside(right) - total); for example, -1 + -2 + -3 + -0.5 -
                                    // (-4) = -2.5, which gives about 0.082.
                                    Double dCount = sp.Weights[iPar, iLeft, iRight] + dOutPar + dInLeft - dTerm;
                                    if (dChild >= 2) dCount += rdInChart[e.Children[1]][iRight];

                                    if (dCount > LOG_TOL)
                                        count.Weights[iPar, iLeft, iRight] = Math.Exp(dCount);
                                }
                            }
                        }
                    }
                }

                spc.Add(count);
            }

            return spc;
        }

        public void CalculateAnnotationDeltas(SplitGrammar g, HyperGraph h, SplitNTCounter freq, SplitNTCounter deltas)
        {
            Double[][] rdInChart = InsideChart(g, h);
            Double[][] rdOutChart = OutsideChart(g, h, rdInChart);
            Double dTerm = rdInChart[rdInChart.Length - 1][0];

            foreach (HyperGraph.Node n in h.Nodes)
            {
                // Nodes with a single split have nothing to merge and are skipped.
                Double[] rdInParent = rdInChart[n.Index];
                Double[] rdOutParent = rdOutChart[n.Index];
                Int32 iSplits = rdInParent.Length;

                if (iSplits > 1)
                {
                    // The label up to its last '[' gives the base symbol shared by all splits; a
                    // label without '[' makes LastIndexOf return -1, and Substring then throws.
                    String sLabel = n.Label.Substring(0, n.Label.LastIndexOf('['));
                    // Deltas hold one slot per split pair (iSplits / 2), and frequencies hold one
                    // slot per split.
                    Double[] rdDeltas = deltas.GetSplits(sLabel, iSplits / 2, true);
                    Double[] rdFreqs = freq.GetSplits(sLabel, iSplits, false);

                    for (Int32 iSplit = 0; iSplit < iSplits / 2; iSplit++)
                    {
                        // Splits 2i and 2i+1 are treated as siblings; for example, with 4 splits,
                        // i = 1 pairs splits 2 and 3.
                        Int32 iSplit1 = 2 * iSplit;
                        Int32 iSplit2 = iSplit1 + 1;

                        //Sum over all that are NOT {iSplit1, iSplit2}
                        Double dMerge = Double.NegativeInfinity;
                        // Log sum of inside times outside over the other splits, for example
                        // splits 0 and 1 when the pair is 2 and 3.
                        for (Int32 iSp = 0; iSp < iSplits; iSp++)
                        {
                            if (iSp < iSplit1 || iSp > iSplit2)
                                dMerge = m_LogAddTable.LogAdd(dMerge, rdInChart[n.Index][iSp] + rdOutChart[n.Index][iSp]);
                        }

                        //Get Fa1/Fa
                        Double dFreqTotal = rdFreqs[iSplit1] + rdFreqs[iSplit2];
                        // Relative frequencies weight the two inside scores of the merged symbol;
                        // frequencies 3 and 1 give log 0.75 and log 0.25, and a zero total gives
                        // NaN.
                        Double dP1 = Math.Log(rdFreqs[iSplit1] / dFreqTotal);
                        Double dP2 = Math.Log(rdFreqs[iSplit2] / dFreqTotal);

                        Double dSplit = m_LogAddTable.LogAdd(dP1 + rdInParent[iSplit1], dP2 + rdInParent[iSplit2]);
                        // The merged outside score is the plain log sum of the two outside scores.
                        Double dOut = m_LogAddTable.LogAdd(rdOutParent[iSplit1], rdOutParent[iSplit2]);

                        Double dFullProb = m_LogAddTable.LogAdd(dMerge, dSplit + dOut);
                        // Log ratio of the likelihood with this pair merged to the actual total;
                        // it accumulates into rdDeltas[iSplit] over every node with this label and
                        // across calls.
                        Double dLoss = dFullProb - dTerm;

                        //dLoss is in log space
                        rdDeltas[iSplit] += dLoss;
                    }
                }
            }
        }

        /// <summary>
        /// Returns a new array holding iSize copies of dVal; a size of 0 gives an empty array.
        /// </summary>
        private Double[] InitArray(Int32 iSize, Double dVal)
        {
            Double[] rdRet = new Double[iSize];

            for (Int32 i = 0; i < iSize; i++)
                rdRet[i] = dVal;

            return rdRet;
        }

    }
}
