/*
 * An exception whose message is "No analyzers for language " plus the given language; a null
 * language adds nothing.
 */
using System;

namespace Microsoft.Research.Nlp
{
    public class UnsupportedLanguageException : Exception
    {
        public UnsupportedLanguageException(string language)
            : base("No analyzers for language " + language)
        {
        }
    }
}
