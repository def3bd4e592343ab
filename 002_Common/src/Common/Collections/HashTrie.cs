using System;
using System.Collections.Generic;

namespace Common.Collections
{
    /// <summary>
    /// A trie over int labels whose nodes are numbered 0 (the root), 1, 2, ... in the order they are added;
    /// each child is found by hashing its parent and label. Walking to a missing child gives Nil.
    /// </summary>
    public class HashTrie
    {
        private readonly Dictionary<long, int> m_children = new Dictionary<long, int>();
        private int m_iMax = 1;

        public int Root
        {
            get { return 0; }
        }

        public int Nil
        {
            get { return -1; }
        }

        /// <summary>The number of nodes, the root included: every node is below Max.</summary>
        public int Max
        {
            get { return m_iMax; }
        }

        /// <summary>The child of iNode labelled iLabel, or Nil.</summary>
        public int Walk(int iNode, int iLabel)
        {
            int iChild;
            return iNode != Nil && m_children.TryGetValue(Key(iNode, iLabel), out iChild) ? iChild : Nil;
        }

        /// <summary>The child of iNode labelled iLabel, added when it is not there.</summary>
        public int Add(int iNode, int iLabel)
        {
            long key = Key(iNode, iLabel);
            int iChild;
            if (!m_children.TryGetValue(key, out iChild))
                m_children[key] = iChild = m_iMax++;
            return iChild;
        }

        private static long Key(int iNode, int iLabel)
        {
            return ((long)iNode << 32) | (uint)iLabel;
        }
    }
}
