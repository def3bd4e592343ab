/*
 * Stores a directed graph as arrays of node labels and edges, with each edge's origin, terminus,
 * weight and label serialized as XML attributes. Node and edge ids are array indices. The
 * outgoing-edge table is built on the first OutgoingEdges call and reused after that.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace Common.GraphTheory
{
	[Serializable]
	public class SimpleDirectedGraph : IDirectedGraph
	{
		/// <summary>
		/// The name of each node, keyed by node id
		/// </summary>
		public string[] NodeLabels;
		
		/// <summary>
		/// All of the edges in this graph
		/// </summary>
		public Edge[] Edges;

		/// <summary>
		/// A lookup table for outgoing edges, built dynamically
		/// </summary>
		protected int[][] m_outgoingEdges;

		protected int[][] m_incomingEdges;

		[Serializable]
		public class Edge
		{
			[XmlAttribute]
			public int Origin;
			
			[XmlAttribute]
			public int Terminus;

			[XmlAttribute]
			public double Weight;

			[XmlAttribute]
			public string Label;
		}

		/// <summary>
		/// Node ids run from 0 to NodeLabels.Length - 1.
		/// </summary>
		public int Nodes
		{
			get { return NodeLabels.Length; }
		}

		/// <summary>
		/// Implemented explicitly because the public field Edges already uses that name.
		/// </summary>
		int IDirectedGraph.Edges
		{
			get { return Edges.Length; }
		}

		/// <summary>
		/// The first pass counts edges per origin and allocates exact-size arrays; the counts are
		/// then reset and reused as fill positions. With origins [1,0,1], node 0 gets {1} and node
		/// 1 gets {0,2}, in ascending edge order. Edges must not change after the first call, or
		/// the cached table no longer matches them.
		/// </summary>
		public IEnumerable<int> OutgoingEdges(int node)
		{
			if (m_outgoingEdges == null)
			{
				int[] outgoingEdgeCount = new int[this.Nodes];

				foreach (Edge ed in Edges)
					outgoingEdgeCount[ed.Origin]++;

				m_outgoingEdges = new int[this.Nodes][];

				for (int i = 0; i < this.Nodes; i++)
				{
					m_outgoingEdges[i] = new int[outgoingEdgeCount[i]];
					outgoingEdgeCount[i] = 0;
				}

				for (int i = 0; i < Edges.Length; i++)
				{
					Edge ed = Edges[i];
					int[] outedges = m_outgoingEdges[ed.Origin];
					outedges[outgoingEdgeCount[ed.Origin]++] = i;
				}
			}

			return m_outgoingEdges[node];
		}

		public IEnumerable<int> InncomingEdges(int node)
		{
			throw new NotImplementedException();
		}

		public int EdgeOrigin(int edge)
		{
			return Edges[edge].Origin;
		}

		public int EdgeTerminus(int edge)
		{
			return Edges[edge].Terminus;
		}

		public double EdgeWeight(int edge)
		{
			return Edges[edge].Weight;
		}
	}
}
