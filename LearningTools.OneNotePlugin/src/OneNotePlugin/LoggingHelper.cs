using System;
using System.Diagnostics;

namespace LearningTools
{
    /// <summary>
    /// Logs what went wrong without bothering the user
    /// </summary>
    internal class LoggingHelper
    {
        /// <summary>
        /// Writes the exception text and its stack trace to the trace listeners.
        /// </summary>
        public void LogException(Exception ex)
        {
            Trace.TraceError(ex.ToString());
        }
    }
}
