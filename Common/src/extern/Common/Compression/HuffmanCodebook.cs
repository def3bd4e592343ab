/*
 * Builds a Huffman code over values of T, either from scores by repeatedly merging the two nodes
 * the priority queue hands out, or by reading a saved tree back from a SerializationBuffer. Both
 * paths end with a breadth-first pass that gives every node its root path as a Bitmask plus a
 * Length, where bit k is set when step k goes right. Encode looks a value up in the leaf
 * dictionary and writes its path, and Decode walks down from the root one bit per step.
 * SaveCodebook and the reading constructor share one format: the preorder structure bits, then one
 * label per node in preorder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Collections;
using Common.Utils;
using Common.IO;

namespace Common.Compression
{
    /// <summary>
    /// This implementation maintains a Dictionary of type T to Node. The Dictionary probably causes significant slow-down. There are other implementations of
    /// this codebook that would perform better, depending upon the data type (e.g., an integer-indexed array vs a full HashTable).
    /// </summary>
    public class HuffmanCodebook<T> : IHuffman<T>
    {
        /// <summary>
        /// CompareTo ranks nodes by descending score, so a node with the larger dScore compares as
        /// smaller. For example, comparing a node scored 5 with one scored 2 gives Sign(2 - 5) =
        /// -1.
        /// </summary>
        private class Node : IComparable<Node>
        {
            public Node nLeft;
            public Node nRight;
            public T tObject;
            public double dScore;
            public Bitmask bitmask;
            public int Length;
            public int CompareTo(Node other)
            {
                return Math.Sign(other.dScore - this.dScore);
            }
        }
        private Node m_nRoot;
        private Dictionary<T, Node> m_dict;

        public HuffmanCodebook(SerializationBuffer sb, Reader<T> reader)
        {
            BitStreamReader bsr = new BitStreamReader(sb);
            m_nRoot = ReadTreeStructure(bsr);
            ReadLabels(sb, m_nRoot, reader);
            BuildCodes();
        }

        /// <summary>
        /// The pass is breadth-first, so a parent's bitmask and Length are set before its children
        /// copy them. A leaf is recognised by its null left child and registered in m_dict. For
        /// example, the left child of the root's right child gets bit 0 set, bit 1 clear and Length
        /// 2.
        /// </summary>
        private void BuildCodes()
        {
            m_dict = new Dictionary<T, Node>();
            Queue<Node> q = new Queue<Node>();
            m_nRoot.Length = 0;
            m_nRoot.bitmask = new Bitmask();
            q.Enqueue(m_nRoot);
            while (q.Count > 0)
            {
                Node n = q.Dequeue();
                if (n.nLeft == null)
                {
                    m_dict[n.tObject] = n;
                    continue;
                }
                n.nLeft.bitmask = new Bitmask(n.bitmask);
                n.nLeft.Length = n.Length + 1;
                q.Enqueue(n.nLeft);
                n.nRight.bitmask = new Bitmask(n.bitmask);
                n.nRight.bitmask[n.Length] = true;
                n.nRight.Length = n.Length + 1;
                q.Enqueue(n.nRight);
            }
        }

        public HuffmanCodebook(Counter<T> c)
        {
            List<Pair<T, double>> l = new List<Pair<T, double>>();
            foreach (KeyValuePair<T, int> kvp in c)
            {
                l.Add(new Pair<T, double>(kvp.Key, kvp.Value));
            }

            Init(l);
        }

        public HuffmanCodebook(List<Pair<T, double>> l)
        {
            Init(l);
        }

        private void PrintTree(Node n, Stack<bool> stack)
        {
            if (n.nLeft == null)
            {
                Console.WriteLine("{0}\t{1}", n.tObject.ToString(), Statics.Join(Statics.Map(stack, new Statics.MapFunc<bool, string>(b => b ? "1" : "0")), ""));
            }
            else
            {
                stack.Push(false);
                PrintTree(n.nLeft, stack);
                stack.Pop();
                
                stack.Push(true);
                PrintTree(n.nRight, stack);
                stack.Pop();
            }
        }

        /// <summary>
        /// Each pair becomes a leaf registered in m_dict. A repeated value yields two leaves, but
        /// Encode can reach only the later one. The loop merges the first two dequeued nodes under
        /// a new parent whose score is their sum, until one node remains. With a single input, that
        /// leaf is the root: its code has Length 0, and Decode returns it without reading a bit.
        /// Internal nodes keep default(T) in tObject.
        /// </summary>
        private void Init(List<Pair<T, double>> l)
        {
            m_dict = new Dictionary<T, Node>();
            PriorityQueue<Node> pq = new PriorityQueue<Node>();
            foreach (Pair<T, double> p in l)
            {
                Node n = new Node();
                n.nLeft = n.nRight = null;
                n.tObject = p.First;
                n.dScore = p.Second;
                n.bitmask = new Bitmask();
                m_dict[p.First] = n;
                pq.Enqueue(n);
            }
            
            Node nTmp;
            while (pq.Count > 1)
            {
                nTmp = new Node();
                nTmp.nLeft = pq.Dequeue();
                nTmp.nRight = pq.Dequeue();
                nTmp.dScore = nTmp.nLeft.dScore + nTmp.nRight.dScore;
                pq.Enqueue(nTmp);
            }
            m_nRoot = pq.Dequeue();

            // This is the same code assignment as BuildCodes, but m_dict is already filled above,
            // so it is left alone here.
            Queue<Node> q = new Queue<Node>();
            m_nRoot.Length = 0;
            m_nRoot.bitmask = new Bitmask();
            q.Enqueue(m_nRoot);
            Node n2;
            while (q.Count > 0)
            {
                n2 = q.Dequeue();
                if (n2.nLeft != null)
                {
                    n2.nLeft.bitmask = new Bitmask(n2.bitmask);
                    n2.nLeft.Length = n2.Length + 1;
                    q.Enqueue(n2.nLeft);
                    n2.nRight.bitmask = new Bitmask(n2.bitmask);
                    n2.nRight.bitmask[n2.Length] = true;
                    n2.nRight.Length = n2.Length + 1;
                    q.Enqueue(n2.nRight);
                }
            }
        }

        /// <summary>
        /// The structure bits are written and their writer disposed before any label is written.
        /// This matches the reading constructor, which reads bits first and then labels straight
        /// from the buffer.
        /// </summary>
        public void SaveCodebook(SerializationBuffer sb, Writer<T> writer)
        {
            using (BitStreamWriter bsw = new BitStreamWriter(sb))
            {
                WriteTreeStructure(bsw, m_nRoot);
            }
            WriteLabels(sb, m_nRoot, writer);
        }

        private void ReadLabels(SerializationBuffer sb, Node n, Reader<T> reader)
        {
            n.tObject = reader(sb);
            if (n.nLeft == null) return;

            ReadLabels(sb, n.nLeft, reader);
            ReadLabels(sb, n.nRight, reader);
        }

        /// <summary>
        /// Writes one value per node in preorder, internal nodes included. The writer must
        /// therefore accept default(T) for trees built by Init, and ReadLabels consumes the same
        /// sequence.
        /// </summary>
        private void WriteLabels(SerializationBuffer sb, Node n, Writer<T> writer)
        {
            writer(sb, n.tObject);

            if (n.nLeft == null) return;
            WriteLabels(sb, n.nLeft, writer);
            WriteLabels(sb, n.nRight, writer);
        }

        /// <summary>
        /// A 1 bit marks an internal node, followed by its left and then its right subtree; a 0 bit
        /// marks a leaf. For example, the bits 1,0,1,0,0 give a root with a leaf on the left and,
        /// on the right, an internal node with two leaves.
        /// </summary>
        private Node ReadTreeStructure(BitStreamReader bsr)
        {
            if (!bsr.NextBit())
            {
                return new Node();
            }

            return new Node()
            {
                nLeft = ReadTreeStructure(bsr),
                nRight = ReadTreeStructure(bsr),
            };
        }

        private void WriteTreeStructure(BitStreamWriter bsw, Node n)
        {
            if (n.nLeft == null)
            {
                bsw.AddBit(false);
            }
            else
            {
                bsw.AddBit(true);
                WriteTreeStructure(bsw, n.nLeft);
                WriteTreeStructure(bsw, n.nRight);
            }
        }

        public void Encode(BitStreamWriter bsw, T t)
        {
            Node n = m_dict[t];
            bsw.AddBitmask(n.bitmask, n.Length);
        }

        /// <summary>
        /// The walk stops at a node without a right child. A true bit steps right and a false bit
        /// left, so the bits consumed equal the leaf's bitmask, read from bit 0 up.
        /// </summary>
        public T Decode(BitStreamReader bsr)
        {
            Node n = m_nRoot;
            while (true)
            {
                if (n.nRight == null)
                {
                    return n.tObject;
                }
                if (bsr.NextBit())
                {
                    n = n.nRight;
                }
                else
                {
                    n = n.nLeft;
                }
            }
        }
    }
}
