using System;

namespace Common.Collections
{
    /// <summary>
    /// Union-find over the elements 0 .. n-1: each set is named by one of its elements.
    /// </summary>
    public class DisjointSetForest
    {
        private readonly int[] m_rgiParent;
        private readonly int[] m_rgiRank;

        /// <summary>n sets of one element each.</summary>
        public DisjointSetForest(int n)
        {
            m_rgiParent = new int[n];
            m_rgiRank = new int[n];
            for (int i = 0; i < n; i++)
                m_rgiParent[i] = i;
        }

        /// <summary>The element that names the set of i.</summary>
        public int Find(int i)
        {
            // The first pass finds the root. The second points every node on the path straight at
            // it, so later Finds are shorter.
            int iRoot = i;
            while (m_rgiParent[iRoot] != iRoot)
                iRoot = m_rgiParent[iRoot];
            while (m_rgiParent[i] != iRoot)
            {
                int iNext = m_rgiParent[i];
                m_rgiParent[i] = iRoot;
                i = iNext;
            }
            return iRoot;
        }

        /// <summary>Joins the sets of i and j; false when they were one set already.</summary>
        public bool Union(int i, int j)
        {
            int iRoot = Find(i), jRoot = Find(j);
            if (iRoot == jRoot)
                return false;
            // Union by rank: the root of lower rank is hung under the other.
            if (m_rgiRank[iRoot] < m_rgiRank[jRoot])
                Common.Utils.Statics.Swap(ref iRoot, ref jRoot);
            m_rgiParent[jRoot] = iRoot;
            // Rank grows only when two trees of equal rank meet, so it bounds the height of the
            // tree.
            if (m_rgiRank[iRoot] == m_rgiRank[jRoot])
                m_rgiRank[iRoot]++;
            return true;
        }
    }
}
