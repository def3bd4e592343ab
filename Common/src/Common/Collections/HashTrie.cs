using System;
using System.Collections.Generic;
using System.IO;
using Common.IO;

namespace Common.Collections
{
    /// <summary>
    /// A trie over int labels whose root is -1 and whose nodes are numbered 0, 1, 2, ... in the order they are added;
    /// each child is found by hashing its parent and label. Walking to a missing child gives Nil (-2).
    /// </summary>
    public class HashTrie
    {
        private readonly Dictionary<long, int> m_children = new Dictionary<long, int>();
        // parent and label of each node below Max (Nil for numbers never given out)
        private readonly List<int> m_parents = new List<int>();
        private readonly List<int> m_labels = new List<int>();
        private int m_iMax = 0;

        public HashTrie()
        {
        }

        /// <summary>A copy of ht.</summary>
        public HashTrie(HashTrie ht)
        {
            m_children = new Dictionary<long, int>(ht.m_children);
            m_parents = new List<int>(ht.m_parents);
            m_labels = new List<int>(ht.m_labels);
            m_iMax = ht.m_iMax;
        }

        public int Root
        {
            get { return -1; }
        }

        public int Nil
        {
            get { return -2; }
        }

        /// <summary>The number of nodes, the root left out: every node is below Max.</summary>
        public int Max
        {
            get { return m_iMax; }
        }

        /// <summary>The child of iNode labelled iLabel, or Nil.</summary>
        public int Walk(int iNode, int iLabel)
        {
            int iChild;
            // Walking from Nil gives Nil, so in a chain of Walks only the last result needs
            // checking.
            return iNode != Nil && m_children.TryGetValue(Key(iNode, iLabel), out iChild) ? iChild : Nil;
        }

        /// <summary>The child of iNode labelled iLabel, added when it is not there.</summary>
        public int Add(int iNode, int iLabel)
        {
            long key = Key(iNode, iLabel);
            int iChild;
            if (!m_children.TryGetValue(key, out iChild))
            {
                // Numbers are handed out in order, so a node added after SetNext(k) gets k.
                m_children[key] = iChild = m_iMax++;
                SetNode(iChild, iNode, iLabel);
            }
            return iChild;
        }

        /// <summary>The parent of iNode; Nil for the root.</summary>
        public int Parent(int iNode)
        {
            // The root and numbers beyond the lists give Nil.
            return iNode >= 0 && iNode < m_parents.Count ? m_parents[iNode] : Nil;
        }

        /// <summary>The label of the arc into iNode; Nil for the root.</summary>
        public int Label(int iNode)
        {
            return iNode >= 0 && iNode < m_labels.Count ? m_labels[iNode] : Nil;
        }

        /// <summary>Numbers the next node added iNext.</summary>
        public void SetNext(int iNext)
        {
            m_iMax = iNext;
        }

        /// <summary>Leaves the root alone.</summary>
        public void Clear()
        {
            m_children.Clear();
            m_parents.Clear();
            m_labels.Clear();
            m_iMax = 0;
        }

        /// <summary>Writes Max, then the parent and label of each node, one node a line.</summary>
        public void Save(TextWriter tw)
        {
            tw.WriteLine(m_iMax);
            for (int i = 0; i < m_iMax; i++)
                tw.WriteLine("{0} {1}", Parent(i), Label(i));
        }

        /// <summary>Reads a trie written by Save in place of this one.</summary>
        public void Load(TextReader tr)
        {
            // Everything is cleared first, so nothing of this trie survives a load.
            Clear();
            int iMax = int.Parse(tr.ReadLine());
            for (int i = 0; i < iMax; i++)
            {
                string[] rgs = tr.ReadLine().Split(' ');
                SetNode(i, int.Parse(rgs[0]), int.Parse(rgs[1]));
            }
            // Set after the loop, because SetNode leaves m_iMax alone.
            m_iMax = iMax;
        }

        public void SaveBinary(SerializationBuffer sb)
        {
            sb.WriteInt(m_iMax);
            for (int i = 0; i < m_iMax; i++)
            {
                sb.WriteInt(Parent(i));
                sb.WriteInt(Label(i));
            }
        }

        public void LoadBinary(SerializationBuffer sb)
        {
            Clear();
            int iMax = sb.ReadInt();
            for (int i = 0; i < iMax; i++)
            {
                // Read into a local so the parent is plainly read before the label, the order
                // SaveBinary wrote them.
                int iParent = sb.ReadInt();
                SetNode(i, iParent, sb.ReadInt());
            }
            m_iMax = iMax;
        }

        private void SetNode(int iNode, int iParent, int iLabel)
        {
            // Pads with Nil, so numbers skipped by SetNext read as having no parent and no label.
            while (m_parents.Count <= iNode)
            {
                m_parents.Add(Nil);
                m_labels.Add(Nil);
            }
            m_parents[iNode] = iParent;
            m_labels[iNode] = iLabel;
            // A node whose parent is Nil gets no child entry, so Walk cannot reach it.
            if (iParent != Nil)
                m_children[Key(iParent, iLabel)] = iNode;
        }

        private static long Key(int iNode, int iLabel)
        {
            // The node goes in the upper 32 bits and the label in the lower. The uint cast keeps a
            // negative label's sign bits out of the node half. The root -1 sets all upper bits:
            // Key(-1, 5) = -4294967291, while Key(2, 7) = 8589934599.
            return ((long)iNode << 32) | (uint)iLabel;
        }
    }
}
