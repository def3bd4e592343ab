using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.GraphTheory
{
  /// <summary>
  /// Implements a maximum matching algorithm.
  /// </summary>
  public class MaxMatcher
  {
    /// <summary>
    /// Creates a maximum matching by following the approach described
    /// in the paper "The Dulmage-Mendelsohn Decomposition for Acyclic Discrete 
    /// Systems" (1992). In particular
    /// this is modelled of the algorithm in Figure 2.
    /// </summary>
    /// <param name="G">The bipartite graph to match over.</param>
    /// <param name="R">An overdetermined equation set.</param>
    /// <param name="T">An underdetermined equation set.</param>
    /// <returns>Returns a list of length U, where the ith element represents the 
    /// index of the unknown matched to equation i (or -1 if equation i has no match).</returns>
    public List<int> Match(IBipartiteGraph G, out HashSet<int> R, out HashSet<int> T)
    {
      int m = G.SizeOfX; //no. of equations
      int n = G.SizeOfY; //no. of unknowns

      HashSet<int> V = new HashSet<int>(); //the full equation set
      for (int v = 0; v < m; v++)
        V.Add(v);

      // exposed[v] holds an unmatched unknown adjacent to equation v, or -1 if there is none. It
      // is rebuilt at the start of every pass.
      int[] exposed = new int[m];
      int[] pred = new int[m];
      int[] v_mate = new int[m];
      int[] u_mate = new int[n];
      for (int u = 0; u < m; u++) v_mate[u] = -1;
      for (int v = 0; v < n; v++) u_mate[v] = -1;

      HashSet<int> S = new HashSet<int>();
      T = new HashSet<int>();
      bool fMatched = true;
      // Each pass finds and applies at most one augmenting path. The loop ends after a full search
      // finds none.
      while (fMatched)
      {
        fMatched = false;
        for (int v = 0; v < m; v++)
          exposed[v] = -1;
        foreach (var edge in G.Edges)
        {
          if (u_mate[edge.Y] == -1) 
            exposed[edge.X] = edge.Y;
        }

        Queue<int> Q = new Queue<int>();
        S.Clear();
        T.Clear();
        // The search starts from every unmatched equation. pred = -1 marks these as roots for
        // Augment.
        for (int v = 0; v < m; v++)
        {
          if (v_mate[v] == -1)
          {
            Q.Enqueue(v);
            S.Add(v);
            pred[v] = -1;
          }
        }

        int x;
        while (Q.Count > 0)
        {
          x = Q.Dequeue();

          // Reaching an equation that still has an exposed unknown completes an augmenting path.
          // The search is abandoned and a fresh pass starts.
          if (exposed[x] != -1)
          {
            Augment(x, v_mate, u_mate, exposed, pred);
            fMatched = true;
            break;
          }

          foreach (var edge in G.EdgesFromX(x))
          {
            int y = edge.Y;
            // Only non-matching edges are followed. z is never -1 here, because any edge from x to
            // an unmatched unknown would already have set exposed[x].
            if (u_mate[y] != x)
            {
              int z = u_mate[y];
              if (!S.Contains(z))
              {
                pred[z] = x;
                Q.Enqueue(z);
                S.Add(z);
              }
              T.Add(y);
            }
          }
        }
      }

      List<int> Match = new List<int>(v_mate);

      // R is the set of equations not reached from any unmatched equation in the last, failed
      // search.
      R = new HashSet<int>(V);
      R.ExceptWith(S);

      return Match;
    }

    /// <summary>
    /// Walks the pred chain back to its root and flips matched and unmatched edges along the way.
    /// </summary>
    private void Augment(int v, int[] v_mate, int[] u_mate, int[] exposed, int[] pred)
    {
      if (pred[v] == -1)
      {
        v_mate[v] = exposed[v];
        u_mate[exposed[v]] = v;
        return;
      }
      // The unknown that v gives up becomes its predecessor's exposed unknown, so the recursive
      // call rematches the predecessor to it.
      exposed[pred[v]] = v_mate[v];
      v_mate[v] = exposed[v];
      u_mate[exposed[v]] = v;
      Augment(pred[v], v_mate, u_mate, exposed, pred);
    }
  }
}
