using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.GraphTheory
{
  /// <summary>
  /// Implements the maximum-weighted matching algorithm.
  /// </summary>
  public class WeightedMatcher
  {
    private const double cdTol = 0.00000001;

    /// <summary>
    /// Returns a maximum weighted matching. The weighted graph must have non-negative edge weights.
    /// </summary>
    /// <param name="W">The weighted bipartite graph.</param>
    /// <returns>Returns a list of length U, where the ith element represents the 
    /// index of the unknown matched to equation i.</returns>
    public List<int> Match(IBipartiteGraph W)
    {
      // The problem is squared to n x n. Pairs involving a padding vertex have weight 0, so their
      // slack is just y1 + y2.
      int n = Math.Max(W.SizeOfX, W.SizeOfY);
      HashSet<int> S = new HashSet<int>();
      for (int i = 0; i < n; i++)
        S.Add(i);

      double[] y1 = new double[n]; //initialized to 0
      double[] y2 = new double[n]; //initialized to 0
      double[,] slack = new double[n, n];

      UnweightedAdjBipartiteGraph L = new UnweightedAdjBipartiteGraph(n, n);
      // The starting labels are feasible: y1[x] is the largest weight at x and y2 is 0. This holds
      // only for non-negative weights.
      for (int i = 0; i < W.SizeOfX; i++)
        foreach (var edge in W.EdgesFromX(i))
          y1[i] = Math.Max(y1[i], edge.Weight);

      while (true)
      {
        L = new UnweightedAdjBipartiteGraph(n, n);
        for (int x = 0; x < n; x++)
          for (int y = 0; y < n; y++)
            if (x >= W.SizeOfX || y >= W.SizeOfY)
            {
              slack[x, y] = y1[x] + y2[y];
              // Slack within cdTol counts as tight, which absorbs floating-point drift from the
              // repeated label updates.
              if (slack[x, y] <= cdTol) L.Add(x, y);
            }

        foreach (var edge in W.Edges)
        {
          var slackValue = y1[edge.X] + y2[edge.Y] - edge.Weight;
          slack[edge.X, edge.Y] = slackValue;
          if (slackValue <= cdTol) L.Add(edge.X, edge.Y);
        }

        MaxMatcher M = new MaxMatcher();
        HashSet<int> R, T;
        List<int> Matches = M.Match(L, out R, out T);
        // This is the only exit from the loop.
        if(R.Count + T.Count == n) return Matches;

        HashSet<int> U = new HashSet<int>(S);
        U.ExceptWith(R);
        HashSet<int> V = new HashSet<int>(S);
        V.ExceptWith(T);

        // d is the smallest slack between U and V. Lowering y1 on U and raising y2 on T by d makes
        // at least one new pair tight.
        double d = double.MaxValue;
        foreach(var x in U)
          foreach(var y in V)
            d = Math.Min(d, slack[x, y]);

        foreach(var x in U)
          y1[x] -= d;
        foreach(var y in T)
          y2[y] += d;
      }
    }
  }
}
