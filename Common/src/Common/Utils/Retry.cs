using System;
using System.IO;
using System.Threading;

namespace Common.Utils
{
    /// <summary>
    /// Runs an action again when it fails with an I/O error (e.g. a file on a share that is briefly unreachable).
    /// </summary>
    public static class Retry
    {
        /// <param name="action">What to run.</param>
        /// <param name="tryCount">How many times to try in all.</param>
        /// <param name="tryInterval">Milliseconds to wait between tries.</param>
        public static void Invoke(Action action, int tryCount, int tryInterval)
        {
            // The try count starts at 1, so a tryCount of 1 or less makes exactly one try.
            for (int i = 1; ; i++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException)
                {
                    // Only IOException is retried; any other exception leaves at once. After the
                    // last failed try it is rethrown without a wait.
                    if (i >= tryCount)
                        throw;
                }
                Thread.Sleep(tryInterval);
            }
        }
    }
}
