/*
 * Builds up accuracy counts over many sentences of per-token gold and predicted values and prints
 * them as a short report. Each Add call compares one sentence slot by slot from 1, because slot 0
 * is the root. It raises the token, match and exact-match counters. ToString turns the counters
 * into percentages. FindDistance measures path lengths in a parse tree, and Distribution formats a
 * Counter as a sorted table of counts and shares.
 */
using Common.Collections;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Common.DependencyParsing
{
    public class DepAccuracy
    {
        public int Sentences;
        public int ExactMatch;
        public int RootMatch;
        public int Tokens;
        public int TokenMatch;
        public Counter<int> Distance = new Counter<int>();
        public Counter<int> MaxDistance = new Counter<int>();
        public Counter<int> SDistance = new Counter<int>();
        public Counter<int> MaxSDistance = new Counter<int>();

        public DepAccuracy()
        { }

        /// <summary>
        /// skip is indexed by token, so skip[i - 1] belongs to slot i. Skipped tokens count toward
        /// neither Tokens nor TokenMatch and cannot spoil an exact match. Example: gold {-1,2,0}
        /// and predicted {-1,2,2} add 2 tokens, 1 match and no exact match.
        /// </summary>
        public void Add<T>(T[] gold, T[] predicted, Func<T, T, bool> equals, bool[] skip = null)
        {
            if (gold.Length != predicted.Length)
                throw new ArgumentException(
                    "gold standard and predicted labels do not have the same number of tokens!");

            Sentences += 1;
            bool exactMatch = true;
            int maxD = 0;
            int maxSD = 0;
            for (int i = 1; i < gold.Length; i++)
            {
                if (skip != null && skip[i - 1]) continue;
                Tokens += 1;
                bool go = equals(gold[i], predicted[i]);
                if (go) TokenMatch += 1;
                else exactMatch = false;
            }
            if (exactMatch) ExactMatch += 1;
            MaxDistance.Increment(maxD);
            MaxSDistance.Increment(maxSD);
        }

        /// <summary>
        /// Breadth-first search that treats the tree as undirected. From each node it steps to its
        /// head, to every dependent and, when withSurface is set, to the adjacent positions; each
        /// step costs 1. It returns the shortest step count, 0 when from equals to, or int.MaxValue
        /// when to cannot be reached. A head of -1 has no parent edge.
        /// </summary>
        private int FindDistance(int[] parse, int from, int to, bool withSurface)
        {
            if (from == to) return 0;
            bool[] expanded = new bool[parse.Length];
            Queue<KeyValuePair<int, int>> q = new Queue<KeyValuePair<int, int>>();
            q.Enqueue(new KeyValuePair<int, int>(from, 0));
            while (q.Count > 0)
            {
                var n = q.Dequeue();
                if (n.Key == to) return n.Value;
                // Nodes are marked only when dequeued, so a node can be queued twice. The first
                // dequeue still gives the shortest distance because the queue is ordered by
                // distance.
                expanded[n.Key] = true;

                int head = parse[n.Key];
                if (head != -1 && !expanded[head])
                    q.Enqueue(new KeyValuePair<int, int>(head, n.Value + 1));

                for (int i = 0; i < parse.Length; i++)
                    if (parse[i] == n.Key && !expanded[i])
                        q.Enqueue(new KeyValuePair<int, int>(i, n.Value + 1));

                if (withSurface)
                {
                    if (n.Key > 0 && !expanded[n.Key - 1])
                        q.Enqueue(new KeyValuePair<int, int>(n.Key - 1, n.Value + 1));
                    if (n.Key < parse.Length - 1 && !expanded[n.Key + 1])
                        q.Enqueue(new KeyValuePair<int, int>(n.Key + 1, n.Value + 1));
                }
            }
            return int.MaxValue;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("Sentences     : {0,10}", Sentences);
            sb.AppendLine();
            sb.AppendFormat("Tokens        : {0,10}", Tokens);
            sb.AppendLine();
            // With no sentences (or no tokens below), the double division is 0/0 and the ratio
            // prints as NaN.
            sb.AppendFormat("ExactMatch    : {0,10} = {1,10:p}", ExactMatch, (double)ExactMatch / Sentences);
            sb.AppendLine();
            sb.AppendFormat("DepAccuracy   : {0,10} = {1,10:p}", TokenMatch, (double)TokenMatch / Tokens);
            sb.AppendLine();
            return sb.ToString();
        }
        private string Distribution(Counter<int> c)
        {
            StringBuilder sb = new StringBuilder();
            // Shares are taken against the sum of all counts, and keys are listed in ascending
            // order.
            double total = c.Select((p) => p.Value).Sum();
            foreach (var p in c.OrderBy((p) => p.Key))
            {
                sb.AppendFormat("{0,20} : {1,10} = {2,10:p}", p.Key, p.Value, (double)p.Value / total);
                sb.AppendLine();
            }
            return sb.ToString();
        }
    }
}
