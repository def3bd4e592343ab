using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.Text
{
    public static class StringExtensions
    {
        // takes the string "source" and breaks it into strings no longer than maxMax
        public static IEnumerable<string> SubstringsLimitLength(this string source, int minMax, int maxMax)
        {
            return SubstringsLimitLength(source, minMax, maxMax, 0, source.Length);
        }

        /// <summary>
        /// Splits source[index, index + length) into chunks of at least minMax characters where
        /// possible and at most maxMax, cutting at whitespace. Whitespace at each chunk start is
        /// skipped. With "aaa bbb ccc", minMax 4 and maxMax 8, the result is "aaa bbb" and then
        /// "ccc".
        /// </summary>
        public static IEnumerable<string> SubstringsLimitLength(this string source, int minMax, int maxMax, int index, int length)
        {
            // optimization
            if (length <= minMax)
            {
                // A short span is returned whole, including its leading and trailing whitespace,
                // and also when it is empty.
                yield return source.Substring(index, length);
            }
            else
            {
                for (int current = index; current < index + length; /* empty */)
                {
                    // try to scan forward a bit for a good cut
                    if (Char.IsWhiteSpace(source[current]))
                    {
                        current++;
                        continue;
                    }
                    // allow future scanning to be bounded to the string
                    int charactersLeft = Math.Min(maxMax, index + length - current);
                    // If no whitespace occurs before maxMax characters, the chunk is cut mid-word
                    // at maxMax.
                    int sampleLeft = Math.Min(minMax, charactersLeft);
                    // already at a nice stopping point? We're done! Note: Only whitespace is whitespace for this algorithm
                    if (sampleLeft < charactersLeft && !Char.IsWhiteSpace(source[current + sampleLeft]))
                    {
                        // scan ahead in (minimum discrepancy) search of a nice cutting point
                        while (++sampleLeft < charactersLeft && !Char.IsWhiteSpace(source[current + sampleLeft])) /* empty */;
                    }
                    else
                    {
                        // drop the trailing whitespace before the cutting point
                        while (char.IsWhiteSpace(source[current + sampleLeft - 1]))
                            sampleLeft--;
                    }

                    // Reached only if the scan yields no characters; this is checked here so the
                    // error is clearer than a later range exception.
                    if (sampleLeft == 0)
                    {
                        // This probably shouldn't happen, but it has been observed in the past. Throwing an exception
                        // provides better debug information than an "index out of range" exception that happens later.
                        throw new InvalidOperationException("Internal error. Attempted to return zero-length substring");
                    }

                    yield return source.Substring(current, sampleLeft);

                    // update the foreach loop variable
                    current += sampleLeft;
                }
            }
        }
    }
}
