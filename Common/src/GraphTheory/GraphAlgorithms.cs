/*
 * Enumerates simple cycles by depth-first search from every node, passing only through nodes whose
 * id is at least the start, so each cycle is found once, starting from its smallest node. Cycles
 * with total weight zero or more are collected with their weight and node sequence.
 */
using System;
using System.Collections.Generic;
using Common.Collections;

namespace Common.GraphTheory
{
    public class GraphAlgorithms
    {
        /// <summary>
        /// Finds all positive weight cycles in a graph, enumerating through all start nodes.
        /// </summary>
        public static List<Pair<double, int[]>> PositiveWeightCycles(IDirectedGraph g)
        {
            List<Pair<double, int[]>> l = new List<Pair<double, int[]>>();
            for (int i = 0; i < g.Nodes; i++)
            {
                FindPositiveWeightCyclesFromNode(g, l, i, i, 0, new HashSet<int>(), new Stack<int>());
            }

            return l;
        }

        private static void FindPositiveWeightCyclesFromNode(IDirectedGraph g,
                List<Pair<double, int[]>> l,
                int start,
                int cur,
                double weight,
                HashSet<int> hashSet,
                Stack<int> stack)
        {
            // Returning to the start with a non-empty path closes a cycle; a self-loop gives the
            // one-node cycle [start].
            if (start == cur && stack.Count > 0)
            {
                if (weight >= 0)
                {
                    // Stack.ToArray lists the top first, so reversing gives visiting order: path
                    // 2→5→3→2 yields [2,5,3].
                    int[] a = stack.ToArray();
                    Array.Reverse(a);
                    l.Add(new Pair<double,int[]>(weight, a));
                }
                return;
            }

            // Cycles through a smaller node were already found when that node was the start.
            if (cur < start)
                return; //We already enumerated this node.

            // hashSet holds only nodes on the current path, which keeps each path simple.
            if (hashSet.Contains(cur))
                return; //A cycle that has already been discovered

            stack.Push(cur);
            hashSet.Add(cur);

            foreach (int edge in g.OutgoingEdges(cur))
                FindPositiveWeightCyclesFromNode(g, l, start,
                    g.EdgeTerminus(edge), weight + g.EdgeWeight(edge),
                    hashSet, stack);

            // Undoing both lets other branches pass through this node again.
            stack.Pop();
            hashSet.Remove(cur);
        }
    }
}
