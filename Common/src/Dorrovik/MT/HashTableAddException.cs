using System;

namespace Dorrovik.MT
{
    /// <summary>
    /// Thrown when a key matches none of the regular expressions of a RegExpHT.
    /// </summary>
    public class HashTableAddException : Exception
    {
        /// <summary>
        /// Keeps only the message; no inner exception is passed on.
        /// </summary>
        public HashTableAddException(string message)
            : base(message)
        {
        }
    }
}
