using System;
using System.Collections.Generic;

namespace Common.GraphTheory
{
    /// <summary>
    /// A directed graph with weighted edges; nodes and edges are numbered from 0.
    /// </summary>
    public interface IDirectedGraph
    {
        int Nodes { get; }
        int Edges { get; }
        /// <summary>
        /// Yields edge numbers, not node numbers; EdgeTerminus gives the node an edge leads to.
        /// </summary>
        IEnumerable<int> OutgoingEdges(int node);
        int EdgeTerminus(int edge);
        double EdgeWeight(int edge);
    }

    /// <summary>
    /// A node of a graph that is searched without being built: it knows its successors and whether it is a
    /// goal; nodes compare by how promising they are, the most promising greatest.
    /// </summary>
    public interface IImplicitGraphNode<T> : IComparable<T>
    {
        bool IsFinal { get; }
        IEnumerable<T> Successors();
    }
}
