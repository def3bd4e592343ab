/*
 * Expands nodes in the order the priority queue returns them, collecting final nodes and
 * enqueueing the successors of all others, until k final nodes are found or the queue runs out.
 */
using System;
using System.Collections.Generic;
using Common.Collections;

namespace Common.GraphTheory
{
	class AStar<T> where T: IImplicitGraphNode<T>
	{
		public T FindBest(T start)
		{
			return FindKBest(start, 1)[0];
		}

		/// <summary>
		/// Return the k best paths from the start
		/// </summary>
		public T[] FindKBest(T start, int k)
		{
			PriorityQueue<T> q = new PriorityQueue<T>();
			q.Enqueue(start);

			List<T> lFinal = new List<T>(k);

			while (q.Count > 0 && lFinal.Count < k)
			{
				T curT = q.Dequeue();
				if (curT.IsFinal)
					lFinal.Add(curT);
				else
					foreach (T successor in curT.Successors())
						q.Enqueue(successor);
			}

			// Fewer than k results are returned without error; only zero throws.
			if (lFinal.Count == 0)
				throw new Exception("Astar found no final state");

			return lFinal.ToArray();
		}
	}
}
