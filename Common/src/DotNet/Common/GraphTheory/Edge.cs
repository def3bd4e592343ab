/*
 * Immutable value for one weighted edge of a bipartite graph, joining an X index to a Y index; the
 * constructor fixes all three values, which are exposed through read-only properties.
 */
namespace Common.GraphTheory
{
  /// <summary>
  /// A weighted edge of a bipartite graph.
  /// </summary>
  public class Edge : IBipartiteEdge
  {
    private int m_x;
    private int m_y;
    private double m_w;

    public Edge(int x, int y, double w)
    {
      m_x = x;
      m_y = y;
      m_w = w;
    }

    #region IBipartiteEdge Members

    public int X { get { return m_x; } }

    public int Y { get { return m_y; } }

    public double Weight { get { return m_w; } }

    #endregion
  }
}
