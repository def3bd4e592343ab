/*
 * Builds context-dependent Huffman codes from a sample stream and uses them to estimate compressed
 * sizes. BuildCode(Stream) hashes the three bytes before each byte into one of m_iPrime buckets
 * and counts byte values per bucket. It then builds one 256-leaf codebook per bucket with
 * BuildCode(double[]). CompressedSize replays the same context hashing over another stream and
 * sums code lengths, so a codebook must exist before it is called; both constructors build one.
 */
using System;
using System.IO;
using System.Collections.Generic;

using Common.IO;
using Common.Collections;
using Common.Utils;

namespace Common.Compression
{
	/// <summary>
	/// Summary description for HuffmanByteCoder.
	/// </summary>
	public class HuffmanByteCoder
	{
		/// <summary>
		/// Serves both as a byte leaf and as an internal tree node. dScore holds a probability
		/// while the tree is built and -log2 of it afterwards; bitmask and Length hold the node's
		/// code bits and code length.
		/// </summary>
		[CLSCompliant(false)]
		protected class Node	: IComparable<Node>
		{
			public Node nLeft;
			public Node nRight;
			public byte b;
			public double dScore;
			public Bitmask bitmask;
			public int Length;

			#region IComparable

			/// <summary>
			/// Ordering is reversed: a node with a lower dScore compares as greater, which PullMin
			/// relies on.
			/// </summary>
			public int CompareTo(Node other)
			{
				return Math.Sign(other.dScore - dScore);
			}

			#endregion
		}

		private int	m_iPrime;

		private Node[][]	m_rgrgnConditionalCodebooks;

		public HuffmanByteCoder(string sFilename)
		{
			using (FileStream fs	= new FileStream(sFilename, FileMode.Open, FileAccess.Read))
			{
				BuildCode(fs);
			}
		}

		public HuffmanByteCoder(Stream s)
		{
			BuildCode(s);
		}

		/// <summary>
		/// With the start-of-stream values 256, 256, 256 this gives (88832 + 9472 + 256) mod 3041 =
		/// 98560 mod 3041 = 1248.
		/// </summary>
		public int Hash(int h, int i, int j, int k)
		{
			return (i * 347 + j * 37 + k) % m_iPrime;
		}

		/// <summary>
		/// Build a code based on raw data.  Requires that it fit in memory.
		/// </summary>
		/// <param name="s"></param>
		public void BuildCode(Stream s)
		{
			m_iPrime = 3041;
			// Collect counts
			double [,] rgrgdCounts	= new double[m_iPrime, 256];
			using (Timer t = new Timer("Gathering counts"))
			{
				// 256 lies outside the byte range and stands for positions before the first byte.
				int		h		= 256;
				int		i		= 256;
				int		j		= 256;
				int		k		= 256;
				int		l;

				while (-1 != (l = s.ReadByte()))
				{
					rgrgdCounts[Hash(h, i, j, k), l]++;

					h = i;
					i = j;
					j = k;
					k = l;
				}
			}
			int iCodebookCount	= 0;

			using (Timer t = new Timer("Building codebooks"))
			{
				// construct codebooks
				m_rgrgnConditionalCodebooks	= new Node[m_iPrime][];

				double [] rgd	= new double[256];
				for (int i = 0; i < m_iPrime; i++)
				{
					for (int j = 0; j < 256; j++)
						rgd[j]	= rgrgdCounts[i, j];

					if (null != (m_rgrgnConditionalCodebooks[i]	= BuildCode(rgd)))
						iCodebookCount++;
				}
			}
			Console.WriteLine("Total codebooks : {0}", iCodebookCount);
		}

		protected static Node[] BuildCode(double[] rgd)
		{
			if (rgd.Length != 256)
				throw new Exception("bad!");

			Node[] rgn					= new Node[256];

			// Normalize
			double dTotal		= 0;
			for (int i = 0; i < 256; i++)
				dTotal	+= rgd[i];

			if (dTotal != 0)
				for (int i = 0; i < 256; i++)
					rgd[i]	/= dTotal;

			PriorityQueue<Node> pq	= new PriorityQueue<Node>();

			for (int i = 0; i < 256; i++)
			{
				Node n				= new Node();
				n.nLeft				= null;
				n.nRight			= null;
				n.b					= (byte) i;
				n.dScore			= rgd[i];
				n.bitmask			= new Bitmask();

				rgn[i]				= n;
				pq.Enqueue(n);
			}

			if (pq.Count == 0)
				return null;

			Queue<Node> q1		= new Queue<Node>();
			while (pq.Count > 0)
				q1.Enqueue(pq.Dequeue());

			Queue<Node>	q2		= new Queue<Node>();

			// Two-queue merge: q1 holds the leaves in the order the priority queue released them
			// and q2 receives merged nodes whose scores never decrease. PullMin's smaller front is
			// the overall minimum only if leaves came out in ascending score order.
			while (q1.Count + q2.Count > 1)
			{
				Node n				= new Node();
				n.nLeft				= PullMin(q1, q2);
				n.nRight			= PullMin(q1, q2);
				n.dScore			= n.nLeft.dScore + n.nRight.dScore;
				q2.Enqueue(n);
			}

			if (q1.Count == 1)
				q2.Enqueue(q1.Dequeue());

			// Now, build the bitstrings for the codes
			Node nRoot			= q2.Dequeue();
			q2					= new Queue<Node>();
			nRoot.Length		= 0;
			nRoot.bitmask		= new Bitmask();
			q2.Enqueue(nRoot);
			while (q2.Count > 0)
			{
				Node n					= q2.Dequeue();
				// Probabilities become ideal bit lengths only after merging is done: p = 0.25
				// gives 2, and a zero probability gives positive infinity.
				n.dScore				= -Math.Log(n.dScore) / Math.Log(2);

				if (n.nLeft != null)
				{
					n.nLeft.bitmask		= new Bitmask(n.bitmask);
					n.nLeft.Length		= n.Length + 1;

					q2.Enqueue(n.nLeft);

					n.nRight.bitmask	= new Bitmask(n.bitmask);
					// The right child sets the bit at the parent's depth and the left child leaves
					// it false, so a leaf's first Length bits are its code.
					n.nRight.bitmask[n.Length]	= true;
					n.nRight.Length		= n.Length + 1;

					q2.Enqueue(n.nRight);
				}
			}

			return rgn;
		}

		[CLSCompliant(false)]
		protected static Node PullMin(Queue<Node> q1, Queue<Node> q2)
		{
			if (q1.Count == 0)
				return q2.Dequeue();

			if (q2.Count == 0)
				return q1.Dequeue();

			if (q1.Peek().CompareTo(q2.Peek()) >= 0)
				return q1.Dequeue();

			return q2.Dequeue();
		}

		public long CompressedSize(string sFilename)
		{
				using (FileStream fs = new FileStream(sFilename, FileMode.Open, FileAccess.Read))
				{
					return CompressedSize(fs);
				}
		}

		public long CompressedSize(Stream s)
		{
			int h		= 256;
			int i		= 256;
			int j		= 256;
			int k		= 256;
			int l;
			long cLen	= 0;
			double d	= 0;
			while (-1 != (l = s.ReadByte()))
			{
				Node n	= m_rgrgnConditionalCodebooks[Hash(h, i, j, k)][l];
				cLen	+= n.Length;
				d		+= n.dScore;

				h		= i;
				i		= j;
				j		= k;
				k		= l;
			}
			Console.WriteLine("theoretical len   = {0}", d / 8);

			// Rounds bits up to whole bytes: 17 bits give 2 + 1 = 3.
			long clen8	= cLen / 8;
			int clen1;
			if (0 == cLen % 8)
				clen1	= 0;
			else
				clen1	= 1;

			return clen8 + clen1;
		}
		public void Print()
		{

		}
	}
}
