/*
 * An exception whose message, written by its caller, goes unchanged to Exception.
 */
using System;

namespace Microsoft.Research.Nlp
{
    public class UndefinedAnalyzerException : Exception
    {
        public UndefinedAnalyzerException(string message)
            : base(message)
        {
        }
    }
}
