/*
 * Spreads expected-count collection over several threads. RunThreads starts threads that all run
 * CollectExpectations on one shared ThreadedExpectation. Each thread repeatedly claims the next
 * hypergraph index from a SharedIndex and passes that hypergraph to InsideOutside.ExpectedCounts,
 * together with the shared SplitProdCounts. RunThreads joins every thread before it returns.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Common.Parsing.SplitMerge
{
    // this is used to calculate expected Counts in multithreaded mode
    public class SharedIndex
    {
        private int Index;

        private object ThisLock = new object();

        /// <summary>
        /// Returns the current value and then advances it under the lock, so concurrent callers
        /// each get a distinct index 0, 1, 2, and so on.
        /// </summary>
        public int Increment()
        {
            lock (ThisLock)
            {
                return Index++;
            }
        }
    }


    public class ThreadedExpectation
    {
        SplitGrammar m_grammar;
        InsideOutside m_io;
        List<HyperGraph> m_lHyperGraphs;
        SplitProdCounts m_spc;
        SharedIndex m_index;



        public ThreadedExpectation(SplitGrammar g, InsideOutside io, List<HyperGraph> lhg, SplitProdCounts spc, SharedIndex si)
        {
            m_grammar = g;
            m_io = io;
            m_lHyperGraphs = lhg;
            m_spc = spc;
            m_index = si;
        }

        public void CollectExpectations()
        {
            int i;
            // A thread stops once its claimed index reaches the list count. For example, with 3
            // hypergraphs and 2 threads, indices 0 to 2 are handed out, and the claims 3 and 4 end
            // the two threads.
            while ((i = m_index.Increment()) < m_lHyperGraphs.Count)
            {
                m_io.ExpectedCounts(m_grammar, m_lHyperGraphs[i], m_spc);
            }
        }

        public static void RunThreads(SplitGrammar g, InsideOutside io, List<HyperGraph> trainSet, SplitProdCounts spcTotal, int iNumThreads)
        {
            SharedIndex si = new SharedIndex();

            // One instance is shared by every thread, so they all draw from the same index and add
            // into the same totals.
            ThreadedExpectation te = new ThreadedExpectation(g, io, trainSet, spcTotal, si);

            Thread[] rgthreads = new Thread[iNumThreads];
            for (int i = 0; i < iNumThreads; i++)
            {
                rgthreads[i] = new Thread(te.CollectExpectations);

                rgthreads[i].Start();
            }

            for (int i = 0; i < iNumThreads; i++)
            {
                rgthreads[i].Join();
            }
        }
    }
}
