/*
 * Holds the weighted productions of a grammar and indexes them by label, so a parser can find the
 * productions that a given child or parent label takes part in. Callers add productions through
 * the Add methods, which grow one list per label and record each production in an ID-indexed
 * table. FinishGrammar must then be called once: it sorts each unary and binary list, freezes it
 * into the arrays that the lookup methods return, and fixes the fitted weight from the final
 * MaxNonterm. Preterminal productions skip this step and are kept sorted as they are inserted.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Common.Text;
using Common.Utils;

namespace Common.Parsing
{
    public class StandardGrammar : IBinaryGrammar
    {
        /// <summary>
        /// Only the top and fitted labels seed the label bound; each added production can raise it
        /// further.
        /// </summary>
        protected int m_iTopSymbol;
        protected int m_iFittedSymbol;
        protected int m_iMaxNonterm;
        protected int m_iMaxStaticProd;
        protected double m_dFittedWeight;
        /// <summary>
        /// Indexed by terminal (the left child label), not by nonterminal.
        /// </summary>
        protected List<List<Production>> m_llPreterms;
        /// <summary>
        /// The four growable lists are indexed by child, parent, left child and right child label
        /// in turn; the m_lrg arrays below are their sorted, frozen copies.
        /// </summary>
        protected List<List<Production>> m_llUnaries;
        protected List<List<Production>> m_llUnariesP;
        protected List<List<Production>> m_llBinariesL;
        protected List<List<Production>> m_llBinariesR;
        protected List<Production[]> m_lrgUnaries;
        protected List<Production[]> m_lrgUnariesP;
        protected List<Production[]> m_lrgBinariesL;
        protected List<Production[]> m_lrgBinariesR;
        /// <summary>
        /// Indexed by ProductionID, with null in IDs that were never used.
        /// </summary>
        protected List<Production> m_lProds;
        protected Vocab m_vocab;

        public StandardGrammar()
        {
        }

        public StandardGrammar(Vocab v, int iTopSymbol)
        {
            m_vocab = v;
            Init(iTopSymbol);
        }

        protected void Init(int iTopSymbol)
        {
            m_iFittedSymbol = m_vocab["__FITTED"];
            m_iTopSymbol = iTopSymbol;
            // With top symbol 3 and fitted symbol 7, the bound starts at 8, so labels 0 to 7 are
            // valid.
            m_iMaxNonterm = Math.Max(iTopSymbol, m_iFittedSymbol) + 1;
            m_llPreterms = new List<List<Production>>();
            m_llUnaries = new List<List<Production>>();
            m_llUnariesP = new List<List<Production>>();
            m_llBinariesL = new List<List<Production>>();
            m_llBinariesR = new List<List<Production>>();
            m_lProds = new List<Production>();
        }

        public void FinishGrammar()
        {
            m_lrgUnaries = new List<Production[]>(m_llUnaries.Count);
            foreach (List<Production> l in m_llUnaries)
            {
                l.Sort();
                m_lrgUnaries.Add(l.ToArray());
            }

            m_lrgUnariesP = new List<Production[]>(m_llUnariesP.Count);
            foreach (List<Production> l in m_llUnariesP)
            {
                l.Sort();
                m_lrgUnariesP.Add(l.ToArray());
            }

            m_lrgBinariesL = new List<Production[]>(m_llBinariesL.Count);
            foreach (List<Production> l in m_llBinariesL)
            {
                l.Sort();
                m_lrgBinariesL.Add(l.ToArray());
            }

            m_lrgBinariesR = new List<Production[]>(m_llBinariesR.Count);
            foreach (List<Production> l in m_llBinariesR)
            {
                l.Sort();
                m_lrgBinariesR.Add(l.ToArray());
            }

            // With MaxNonterm 8 this is -(ln 8 + ln 9), about -(2.08 + 2.20), so -4.28. It must
            // come after the last production is added, because MaxNonterm only grows.
            m_dFittedWeight = -1 * (Math.Log(MaxNonterm) + Math.Log(MaxNonterm + 1));
        }

        /// <summary>
        /// Runs on the frozen unary arrays, so FinishGrammar must come first. It starts a search
        /// from each label whose vocab string does not begin with "&lt;".
        /// </summary>
        public void CheckForCycles()
        {
            Stack<int> visited = new Stack<int>();
            bool[] rbVisited = new bool[m_iMaxNonterm];
            for (int i = 0; i < m_iMaxNonterm; i++)
            {
                if (!m_vocab[i].StartsWith("<"))
                    CheckForCycles(i, visited, rbVisited, 0);
            }
        }

        /// <summary>
        /// Depth-first walk from child to parent through unary productions, adding each weight to
        /// score. riVisited marks only labels on the current path and is cleared on backtrack, so a
        /// label can be reached again by another path.
        /// </summary>
        protected void CheckForCycles(int iCurrentNT, Stack<int> siVisited, bool[] riVisited, double score)
        {
            if (riVisited[iCurrentNT]) {
                // A stack's ToArray lists the top first, so the last element is the start label.
                // Only loops back to the start are logged, and only if their summed weight is
                // above -20; a return to any other label on the path just stops.
                if (iCurrentNT == siVisited.ToArray()[siVisited.Count - 1] && score > -20)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.AppendFormat("Cycle ({0:F2})", score);
                    // Copying a stack reverses it, so the path is printed from the start label
                    // outward.
                    foreach (int j in new Stack<int>(siVisited))
                        sb.Append(" " + m_vocab[j]);
                    sb.Append(" " + m_vocab[iCurrentNT]);
                    Logger.WriteLine(sb.ToString());
                }
                return;
            }
            siVisited.Push(iCurrentNT);
            riVisited[iCurrentNT] = true;
            foreach (Production p in m_lrgUnaries[iCurrentNT])
                CheckForCycles(p.ParentLabel, siVisited, riVisited, score + p.Weight);

            siVisited.Pop();
            riVisited[iCurrentNT] = false;
        }

        public void AddPreterminalProduction(Production p)
        {
            if (p.LeftChildLabel == -1 || p.ParentLabel == -1 || p.RightChildLabel != -1)
                throw new Exception("bad preterm production!");

            // Only the parent counts toward the label bound, since the left child is a terminal
            // index.
            m_iMaxNonterm = Math.Max(m_iMaxNonterm, p.ParentLabel + 1);
            AddProduction(p);

            while (m_llPreterms.Count <= p.LeftChildLabel)
                m_llPreterms.Add(new List<Production>());

            m_llPreterms[p.LeftChildLabel].Add(p);
            // No frozen array exists for preterminals, so the list is re-sorted after each
            // insertion.
            m_llPreterms[p.LeftChildLabel].Sort();
        }

        public void AddNonterminalProduction(Production p)
        {
            if (p.RightChildLabel == -1)
                AddUnaryProduction(p);
            else
                AddBinaryProduction(p);
        }

        public void AddUnaryProduction(Production p)
        {
            if (p.LeftChildLabel == -1 || p.ParentLabel == -1 || p.RightChildLabel != -1)
                throw new Exception("bad unary production!");
            // The bound is raised before AddProduction, whose padding relies on it.
            m_iMaxNonterm = Math.Max(Math.Max(m_iMaxNonterm, p.LeftChildLabel + 1), p.ParentLabel + 1);

            while (m_llUnaries.Count <= p.LeftChildLabel)
                m_llUnaries.Add(new List<Production>());

            m_llUnaries[p.LeftChildLabel].Add(p);

            while (m_llUnariesP.Count <= p.ParentLabel)
                m_llUnariesP.Add(new List<Production>());
            m_llUnariesP[p.ParentLabel].Add(p);

            AddProduction(p);
        }

        public void AddBinaryProduction(Production p)
        {
            if (p.LeftChildLabel == -1 || p.RightChildLabel == -1 || p.ParentLabel == -1)
                throw new Exception("bad binary production!");
            m_iMaxNonterm = Math.Max(Math.Max(Math.Max(m_iMaxNonterm, p.LeftChildLabel + 1), p.RightChildLabel + 1), p.ParentLabel + 1);

            while (m_llBinariesL.Count <= p.LeftChildLabel)
                m_llBinariesL.Add(new List<Production>());

            m_llBinariesL[p.LeftChildLabel].Add(p);

            while (m_llBinariesR.Count <= p.RightChildLabel)
                m_llBinariesR.Add(new List<Production>());

            m_llBinariesR[p.RightChildLabel].Add(p);

            AddProduction(p);
        }

        protected void AddProduction(Production p)
        {
            // Pads with null up to the ID, so IDs can come in any order.
            while (m_lProds.Count <= p.ProductionID)
                m_lProds.Add(null);
            if (m_lProds[p.ProductionID] != null)
                throw new Exception("Multiple productions with same ID!");
            m_lProds[p.ProductionID] = p;
            // Pads every list to MaxNonterm so FinishGrammar yields an array, empty if need be,
            // for each label below the bound.
            while (m_llUnaries.Count < m_iMaxNonterm)
                m_llUnaries.Add(new List<Production>());
            while (m_llUnariesP.Count < m_iMaxNonterm)
                m_llUnariesP.Add(new List<Production>());

            while (m_llBinariesL.Count < m_iMaxNonterm)
                m_llBinariesL.Add(new List<Production>());

            while (m_llBinariesR.Count < m_iMaxNonterm)
                m_llBinariesR.Add(new List<Production>());
        }

        /// <summary>
        /// The token span arguments are ignored here; subclasses may override to use them. The
        /// stored list itself is returned, and an unseen terminal gets a new empty list.
        /// </summary>
        public virtual IList<Production> PreterminalProductions(int iChildTerminal, int iLeft, int iRight, IList<int> iToks)
        {
            if (iChildTerminal < m_llPreterms.Count)
                return m_llPreterms[iChildTerminal];
            else
                return new List<Production>();
        }

        public virtual IList<Production> PreterminalProductions(int iChildTerminal)
        {
            return PreterminalProductions(iChildTerminal, -1, -1, null);
        }

        /// <summary>
        /// Like the other frozen lookups, this returns null before FinishGrammar and throws for a
        /// label at or above MaxNonterm.
        /// </summary>
        public virtual Production[] UnaryProductions(int iChildLabel, int iLeft, int iRight, IList<int> iToks)
        {
            return m_lrgUnaries[iChildLabel];
        }

        public virtual Production[] UnaryProductions(int iChildLabel)
        {
            return UnaryProductions(iChildLabel, -1, -1, null);
        }

        public virtual Production[] UnaryProductionsFromParent(int iParentLabel)
        {
            return m_lrgUnariesP[iParentLabel];
        }

        public virtual Production[] BinaryProductionsFromLeft(int iLeftChildLabel, int iLeft, int iRight, IList<int> iToks)
        {
            return m_lrgBinariesL[iLeftChildLabel];
        }

        public virtual Production[] BinaryProductionsFromLeft(int iLeftChildLabel)
        {
            return BinaryProductionsFromLeft(iLeftChildLabel, -1, -1, null);
        }

        public virtual Production[] BinaryProductionsFromRight(int iRightChildLabel, int iLeft, int iRight, IList<int> iToks)
        {
            return m_lrgBinariesR[iRightChildLabel];
        }

        public virtual Production[] BinaryProductionsFromRight(int iRightChildLabel)
        {
            return BinaryProductionsFromRight(iRightChildLabel, -1, -1, null);
        }

        public virtual void CleanUp()
        {
        }

        /// <summary>
        /// The new production takes the next free ID and is stored for GetProduction, but is not
        /// added to any lookup list. Its weight is FittedWeight, which is only set once
        /// FinishGrammar has run.
        /// </summary>
        public virtual Production ConstructFittedProduction(int iLeftChildLabel, int iRightChildLabel)
        {
            Production pResult = new Production(m_lProds.Count, FittedSymbol, iLeftChildLabel, iRightChildLabel,
                FittedWeight, false);
            m_lProds.Add(pResult);
            return pResult;
        }

        public int FittedSymbol
        {
            get { return m_iFittedSymbol; }
        }

        public double FittedWeight
        {
            get { return m_dFittedWeight; }
        }

        public int TopSymbol
        {
            get { return m_iTopSymbol; }
        }

        public int MaxNonterm
        {
            get { return m_iMaxNonterm; }
        }

        public IVocab Vocab
        {
            get { return m_vocab; }
        }

        public bool ForceSingleUnary
        {
            get { return false; }
        }

        /// <summary>
        /// Can return null for an ID that was skipped.
        /// </summary>
        public Production GetProduction(int iProductionID)
        {
            return m_lProds[iProductionID];
        }

        /// <summary>
        /// This counts null slots too, so it is one past the highest ID in use.
        /// </summary>
        public int MaxProdID
        {
            get { return m_lProds.Count; }
        }
    }
}
