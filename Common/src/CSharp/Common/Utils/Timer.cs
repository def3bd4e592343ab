/*
 * Measures a labelled span of work: construction logs a start line and snapshots the process's
 * user and total CPU ticks, working set and TickCount, and Dispose logs the differences against
 * those snapshots. It is meant to wrap the work in a using block; the static process handle is
 * shared by all instances and fetched again at each use.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace Common.Utils
{
    public class Timer : IDisposable
    {
        /// <summary>
        /// Milliseconds taken from Environment.TickCount at construction.
        /// </summary>
        protected int m_iTicks;
        protected long m_lUserTicks;
        protected long m_lTotalTicks;
        protected long m_lWorkingSet;

        protected string m_str;

        private static Process s_processCur;

        public Timer(string s)
        {
            s_processCur = Process.GetCurrentProcess();

            m_lUserTicks = s_processCur.UserProcessorTime.Ticks;
            m_lTotalTicks = s_processCur.TotalProcessorTime.Ticks;
            m_lWorkingSet = s_processCur.WorkingSet64;

            m_iTicks =  Environment.TickCount;
            m_str = s;

            Logger.WriteLine(">> Start  [{0,-40}]", m_str);
        }

		public void Dispose()
        {
            s_processCur = Process.GetCurrentProcess();

            // Subtracting int tick counts in unchecked arithmetic still gives the right difference
            // across a single wrap of TickCount.
            int iWallTicks = Environment.TickCount - m_iTicks;

            long lUserTicks = s_processCur.UserProcessorTime.Ticks;
            long lTotalTicks = s_processCur.TotalProcessorTime.Ticks;

            long lWorkingSet = s_processCur.WorkingSet64;

            double dWallSeconds = iWallTicks / 1000.0;

            // Processor times are TimeSpan ticks of 100 ns, so 25,000,000 ticks divide down to
            // 2.50 s.
            double dUserSeconds = (lUserTicks - m_lUserTicks) / 10000000.0;
            double dTotalSeconds = (lTotalTicks - m_lTotalTicks) / 10000000.0;

            double dWorkingSetMB = lWorkingSet / (1024.0*1024.0);
            // Positive when the working set grew over the span, negative when it shrank.
            double dWorkingSetDiff = (lWorkingSet - m_lWorkingSet) / (1024.0*1024.0);

            Logger.WriteLine(">> Finish [{0,-40}] (wall={1:0.00}s/cpu={2:0.00}s/user={3:0.00}s/mem={4:0.00}MB/memdiff={5:0.00}MB)", 
                m_str, dWallSeconds, dTotalSeconds, dUserSeconds, 
                dWorkingSetMB, dWorkingSetDiff);
            Logger.WriteLine();
        }

        /// <summary>
        /// Wall-clock milliseconds since construction; it can be read while the span is still
        /// running.
        /// </summary>
        public int Elapsed
        {
            get 
            {
                return Environment.TickCount - m_iTicks;
            }
        }
    }
}
