using System;
using System.Collections.Generic;
using Common.IO;

namespace Common.Compression
{
    /// <summary>
    /// This implementation is efficient. It allocates one array for the structure that equals 2*g-1, where g = # bits needed to represent the structure of the tree.
    /// It allocates another array of size s, which is the number of "leaves" of the Huffman tree. Thus, the extra memory required is less than 3s + log s, which
    /// isn't much at all. Then, it doesn't require any traversals at decoding time, so it's fast.
    /// </summary>
    public class CompactHuffmanDecoder<T> : IHuffman<T>
    {
        /// <summary>
        /// Preorder array: an internal node keeps the index of its right child, and its left child
        /// always sits at the next index. A leaf holds -(i+1), where i is its index into m_objects.
        /// </summary>
        protected List<int> m_structure;
        protected List<T> m_objects;

        public CompactHuffmanDecoder(SerializationBuffer sb, Reader<T> reader)
        {
            BitStreamReader bsr = new BitStreamReader(sb);
            m_structure = new List<int>();
            int pos = BuildStructure(bsr);
            // BuildStructure returns the index it wrote at, so a well-formed stream always yields
            // 0 for the root.
            if (pos != 0)
            {
                throw new InvalidOperationException("internal error: root should be the 0th entry.");
            }

            m_objects = new List<T>();
            LoadObjects(sb, reader, 0);
        }

        /// <summary>
        /// Reads the tree shape in preorder: a 1 bit is an internal node, a 0 bit is a leaf. For
        /// example, bits 1,0,0 give [2,-1,-1].
        /// </summary>
        protected int BuildStructure(BitStreamReader bsr)
        {
            int pos = m_structure.Count;
            if (!bsr.NextBit())
            {
                // Placeholder; LoadObjects replaces it with the encoded object index.
                m_structure.Add(-1);
                return pos;
            }

            // Filled in with the right child's index once the left subtree has been read.
            m_structure.Add(0);
            int iLeftSibling = BuildStructure(bsr);
            if (iLeftSibling != pos + 1)
            {
                throw new InvalidOperationException("internal error: left pointer should be cur + 1");
            }
            int iRightSibling = BuildStructure(bsr);
            m_structure[pos] = iRightSibling;
            return pos;
        }

        protected void LoadObjects(SerializationBuffer sb, Reader<T> reader, int node)
        {
            // A value is read for every node, internal ones included, and only leaf values are
            // kept. This keeps the reads in step with the serialized layout.
            T tValue = reader(sb);
            if (m_structure[node] == -1)
            {
                int index = m_objects.Count;
                m_objects.Add(tValue);
                // Offset by one so the first object (index 0) maps to -1 and not 0. Internal
                // entries are always positive, which keeps the two cases apart.
                m_structure[node] = -index - 1;
                return;
            }

            LoadObjects(sb, reader, node + 1);
            LoadObjects(sb, reader, m_structure[node]);
        }

        /// <summary>
        /// A 1 bit moves to the right child and a 0 bit to the left (pos + 1). A tree that is a
        /// single leaf returns without reading any bits.
        /// </summary>
        public T Decode(BitStreamReader bsr)
        {
            int pos = 0;
            while(true)
            {
                int iData = m_structure[pos];
                if (iData < 0)
                {
                    return m_objects[-iData - 1];
                }

                if (bsr.NextBit())
                {
                    pos = m_structure[pos];
                }
                else
                {
                    pos++;
                }
            }
        }

        public void Encode(BitStreamWriter bsw, T t)
        {
            throw new NotSupportedException("This decoder cannot encode.");
        }

        public void SaveCodebook(SerializationBuffer sb, Writer<T> writer)
        {
            throw new NotSupportedException("This decoder cannot save its codebook.");
        }
    }
}
