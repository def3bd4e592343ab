using System.Collections.Generic;

namespace Common.GraphTheory
{
    /// <summary>
    /// A bipartite graph between the nodes X[0..SizeOfX) and Y[0..SizeOfY).
    /// </summary>
    public interface IBipartiteGraph
    {
        int SizeOfX { get; }
        int SizeOfY { get; }
        IEnumerable<IBipartiteEdge> Edges { get; }
        IEnumerable<IBipartiteEdge> EdgesFromX(int x);
    }

    /// <summary>
    /// An edge between X[X] and Y[Y].
    /// </summary>
    public interface IBipartiteEdge
    {
        int X { get; }
        int Y { get; }
        double Weight { get; }
    }

    /// <summary>
    /// A bipartite graph whose edges all weigh 1, built by adding them.
    /// </summary>
    public class UnweightedAdjBipartiteGraph : IBipartiteGraph
    {
        /// <summary>
        /// A dense matrix, so memory is sizeOfX * sizeOfY whatever the number of edges.
        /// </summary>
        private readonly bool[,] m_adjacent;

        public UnweightedAdjBipartiteGraph(int sizeOfX, int sizeOfY)
        {
            m_adjacent = new bool[sizeOfX, sizeOfY];
        }

        /// <summary>
        /// Adding an edge again has no effect; x or y out of range throws.
        /// </summary>
        public void Add(int x, int y)
        {
            m_adjacent[x, y] = true;
        }

        public int SizeOfX
        {
            get { return m_adjacent.GetLength(0); }
        }

        public int SizeOfY
        {
            get { return m_adjacent.GetLength(1); }
        }

        public IEnumerable<IBipartiteEdge> Edges
        {
            get
            {
                // Edges come ordered by x, then by y.
                for (int x = 0; x < SizeOfX; x++)
                    foreach (IBipartiteEdge e in EdgesFromX(x))
                        yield return e;
            }
        }

        public IEnumerable<IBipartiteEdge> EdgesFromX(int x)
        {
            for (int y = 0; y < SizeOfY; y++)
                if (m_adjacent[x, y])
                    yield return new Edge(x, y, 1.0);
        }
    }
}
