using System;
using System.Collections.Generic;
using System.Linq;
using Common.Collections;

namespace Common.MachineLearning.ConditionalRandomField
{
    /// <summary>
    /// Describes the type of feature e.g. Node or Edge feature.
    /// </summary>
    public enum PredicateType {Node,Edge,Adjacent};

    /// <summary>
    /// Assigns a unique value index to a symbol and its type (Node or Edge).
    /// </summary>
    [Serializable]
    public class Predicate {

        /// <summary>
        /// Internal, so instances are only created inside this assembly.
        /// </summary>
        internal Predicate() { }

        public string Value { get; internal set; }
        public int Index { get; internal set; }
        public PredicateType Type { get; internal set; }

        /// <summary>
        /// Ties the global feature to features which describe it( features are paramaterized by nodetransition pairs).
        /// </summary>
        public int[] FeatureIndices { get; internal set; }
    }

    [Serializable]
    public class Utils
    {
        public static T[,] MakeMatrix<T>(int m,int n,T defaultVal)
        {
            T[,] ret = new T[m,n];
            for (int row = 0; row < m; row++)
            {
                for (int col = 0; col < n; col++)
                {
                    // The same defaultVal goes in every cell, so a reference-type value is shared
                    // by all m*n cells.
                    ret[row,col] = defaultVal;
                }
            }

            return ret;
        }

        public static List<T> EnsureStartStop<T>(List<T> seq, T start, T stop)
        {
            List<T> ensure = new List<T>();

            // Throws on an empty seq. Only the first and last elements are checked. The result is
            // a new list, and seq is not modified. For example, [a,b] gives [start,a,b,stop].
            T first = seq[0];
            if (!first.Equals(start))
            {
                ensure.Add(start);
            }
            ensure.AddRange(seq);

            if (!seq[seq.Count - 1].Equals(stop))
            {
                ensure.Add(stop);
            }

            return ensure;
        }

        /// <summary>
        /// Pad the start state with ngram count
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="seq"></param>
        /// <param name="start"></param>
        /// <param name="stop"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        public static List<T> EnsureStartStop<T>(List<T> seq, T start, T stop, int count)
        {
            List<T> ensure = new List<T>();

            //Pad the start state
            for (int i = 0; i < count; i++)
            {
                ensure.Add(start);
            }

            for (int i = 0; i < seq.Count; i++)
            {
                T cur = seq[i];
                // Removes start from every position, not only the front. With count 2, [start,a,b]
                // gives [start,start,a,b,stop].
                if (!cur.Equals(start))
                {
                    ensure.Add(seq[i]);
                }
            }

            // Checks the last element of the input, so an empty seq throws here.
            if (!seq[seq.Count - 1].Equals(stop))
            {
                ensure.Add(stop);
            }

            return ensure;
        }

        /// <summary>
        /// Projects the O,H sequence to the O sequence.
        /// </summary>
        /// <param name="seq"></param>
        /// <returns></returns>
        public static List<O> ProjectToObserved<O, H>(List<Pair<O, H>> seq)
        {
            return seq.Select(p => p.First).ToList();
        }

        /// <summary>
        /// Projects the O,H sequence to the H sequence.
        /// </summary>
        /// <param name="seq"></param>
        /// <returns></returns>
        public static List<H> ProjectToHidden<O, H>(List<Pair<O, H>> seq)
        {
            return seq.Select(p => p.Second).ToList();
        }

        /// <summary>
        /// Computes the accuracy between two sequences.
        /// </summary>
        /// <param name="trueSeqs"></param>
        /// <param name="guessSeqs"></param>
        /// <returns></returns>
        public static double SequenceAccuracy<H>(IEnumerator<List<H>> trueSeqs, IEnumerator<List<H>> guessSeqs)
        {
            double correct = 0.0;
            double total = 0.0;
            // Stops as soon as either enumerator runs out. If only guessSeqs is exhausted, one
            // true sequence has already been consumed.
            while (trueSeqs.MoveNext() && guessSeqs.MoveNext())
            {
                List<H> trueSeq = trueSeqs.Current;
                List<H> guessSeq = guessSeqs.Current;

                // Length comes from the true sequence, so a shorter guess throws.
                int count = trueSeq.Count;
                for (int step = 0; step < count; step++)
                {
                    if (trueSeq[step].Equals(guessSeq[step]))
                    {
                        correct++;
                    }
                    total++;
                }
            }

            // With no tokens this is 0/0, which is NaN. For example, 3 matches out of 4 gives
            // 0.75.
            return correct / total;
        }
    }
}
