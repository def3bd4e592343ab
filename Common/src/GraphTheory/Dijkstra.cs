/*
 * Searches weighted paths from a start node, keeping for each node an Argmax of distance and path,
 * where a path is a linked list from that node back to the start. Queue entries are (distance,
 * path, node), ordered by distance through Comp. A node's edges are followed only when its Argmax
 * accepts the dequeued entry.
 */
using System;
using System.Collections.Generic;
using Common.Collections;

namespace Common.GraphTheory
{
	public class Dijkstra
	{
		public Argmax<double, SLListNode<int>>[] Predecessor;

		public Dijkstra(IDirectedGraph graph, int startingNode, bool avoidCycles)
		{
			Predecessor = new Argmax<double, SLListNode<int>>[graph.Nodes];

			int i;
			for (i = 0; i < graph.Nodes; i++)
				Predecessor[i] = new Argmax<double, SLListNode<int>>();

			PriorityQueue<Triple<double, SLListNode<int>, int>> q = 
				new PriorityQueue<Triple<double, SLListNode<int>, int>>(new Comp());
			
			// The start entry has distance 0 and a one-node path.
			q.Enqueue(new Triple<double, SLListNode<int>, int>(
				0, 
				new SLListNode<int>(startingNode), 
				startingNode));

			while (q.Count > 0)
			{
				Triple<double, SLListNode<int>, int> u = q.Dequeue();

				if (Predecessor[u.Third].Update(u.First, u.Second))
					foreach (int edge in graph.OutgoingEdges(u.Third))
					{
						double newDist = u.First + graph.EdgeWeight(edge);
						int dest = graph.EdgeTerminus(edge);

						// An edge is followed when its target has no recorded value yet or the new
						// total is not below that value.
						if (!Predecessor[dest].Initialized || !(newDist < Predecessor[dest].Value))
						{
							// New paths prepend the target and share the tail u.Second, so
							// extending a path takes constant time and memory.
							if (!avoidCycles || !WouldIntroduceCycle(u.Second, dest))
								q.Enqueue(new Triple<double, SLListNode<int>, int>(newDist,
									new SLListNode<int>() { Data = dest, Next = u.Second }, dest));
						}
					}
			}
		}

		/// <summary>
		/// Walks from the newest node back to the start, so the cost grows with path length.
		/// </summary>
		bool WouldIntroduceCycle(SLListNode<int> path, int newnode)
		{
			for (; path != null; path = path.Next)
				if (path.Data == newnode)
					return true;

			return false;
		}

		protected class Comp : IComparer<Triple<double, SLListNode<int>, int>>
		{
			public int Compare(Triple<double, SLListNode<int>, int> x, Triple<double, SLListNode<int>, int> y)
			{
				// Only the sign of the difference is used, so 2.5 against 1.0 gives 1 and equal
				// distances give 0.
				return Math.Sign(x.First - y.First);
			}
		}
	}
}
