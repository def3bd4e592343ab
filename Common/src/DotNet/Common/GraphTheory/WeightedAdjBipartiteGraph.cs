using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Common.GraphTheory
{
  /// <summary>
  /// A weighted bipartite graph.
  /// </summary>
  public class WeightedAdjBipartiteGraph : IBipartiteGraph
  {
    private double[,] m_graph;

    /// <summary>
    /// Creates a weighted bipartite graph given corresponding adjacency matrix.
    /// </summary>
    /// <param name="WeightedM">The weighted matrix, where M[x,y] gives the weight of connection from X[x] to Y[y].</param>
    public WeightedAdjBipartiteGraph(double[,] WeightedM)
    {
      // Copies the array element by element, so later writes to the caller's matrix do not change
      // the graph.
      m_graph = new double[WeightedM.GetLength(0), WeightedM.GetLength(1)];
      for (int x = 0; x < WeightedM.GetLength(0); x++)
        for (int y = 0; y < WeightedM.GetLength(1); y++)
          m_graph[x, y] = WeightedM[x, y];
    }

    #region IBipartiteGraph Members

    public int SizeOfX
    {
      get { return m_graph.GetLength(0); }
    }
    public int SizeOfY
    {
      get { return m_graph.GetLength(1); }
    }

    /// <summary>
    /// Yields one edge for every y, including zero-weight entries, so matchers see a complete
    /// bipartite graph. Each call allocates new Edge objects.
    /// </summary>
    public IEnumerable<Common.GraphTheory.IBipartiteEdge> EdgesFromX(int x)
    {
      for (int y = 0; y < SizeOfY; y++)
        yield return new Edge(x, y, m_graph[x, y]);
    }

    public IEnumerable<Common.GraphTheory.IBipartiteEdge> EdgesFromY(int y)
    {
      for (int x = 0; x < SizeOfX; x++)
        yield return new Edge(x, y, m_graph[x, y]);
    }

    public IEnumerable<IBipartiteEdge> Edges
    {
      get
      {
        for (int x = 0; x < SizeOfX; x++)
          for(int y = 0; y < SizeOfY; y++)
            yield return new Edge(x, y, m_graph[x, y]);
      }
    }

    /// <summary>
    /// Out-of-range indices throw IndexOutOfRangeException from the array access.
    /// </summary>
    public IBipartiteEdge GetEdge(int x, int y)
    {
      return new Edge(x, y, m_graph[x, y]);
    }

    #endregion
  }
}
