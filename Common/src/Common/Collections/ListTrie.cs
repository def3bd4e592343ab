using System;
using System.Collections.Generic;

namespace Common.Collections
{
    /// <summary>
    /// A trie over int labels whose nodes are numbered 0 (the root), 1, 2, ... in the order they are added;
    /// the children of a node are a list (first child, next sibling) kept in the order they were added.
    /// Walking to a missing child gives Nil. HashTrie is the same trie with hashed children.
    /// </summary>
    public class ListTrie
    {
        private readonly List<int> m_labels = new List<int>();
        private readonly List<int> m_firstChild = new List<int>();
        private readonly List<int> m_nextSibling = new List<int>();

        public ListTrie()
        {
            NewNode(Nil);
        }

        public int Root
        {
            get { return 0; }
        }

        public int Nil
        {
            get { return -1; }
        }

        /// <summary>The child of iNode labelled iLabel, or Nil.</summary>
        public int Walk(int iNode, int iLabel)
        {
            if (iNode == Nil)
                return Nil;
            int iChild = m_firstChild[iNode];
            while (iChild != Nil && m_labels[iChild] != iLabel)
                iChild = m_nextSibling[iChild];
            return iChild;
        }

        /// <summary>The child of iNode labelled iLabel, added last among its children when it is not there.</summary>
        public int Add(int iNode, int iLabel)
        {
            int iChild = m_firstChild[iNode], iLast = Nil;
            while (iChild != Nil)
            {
                if (m_labels[iChild] == iLabel)
                    return iChild;
                iLast = iChild;
                iChild = m_nextSibling[iChild];
            }
            iChild = NewNode(iLabel);
            if (iLast == Nil)
                m_firstChild[iNode] = iChild;
            else
                m_nextSibling[iLast] = iChild;
            return iChild;
        }

        /// <summary>The label iNode was added with.</summary>
        public int Label(int iNode)
        {
            return m_labels[iNode];
        }

        /// <summary>The first child of iNode, or Nil.</summary>
        public int FirstChild(int iNode)
        {
            return m_firstChild[iNode];
        }

        /// <summary>The next child of iNode's parent, or Nil.</summary>
        public int NextSibling(int iNode)
        {
            return m_nextSibling[iNode];
        }

        private int NewNode(int iLabel)
        {
            m_labels.Add(iLabel);
            m_firstChild.Add(Nil);
            m_nextSibling.Add(Nil);
            return m_labels.Count - 1;
        }
    }
}
