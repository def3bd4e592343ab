using System;
using System.Collections.Generic;

namespace Common.Collections
{
    /// <summary>
    /// Counts the n-grams of one order in a sequence of words; each n-gram is its words joined by single spaces.
    /// </summary>
    public class NGramCounter<T> : Counter<string>
    {
        public NGramCounter()
        {
        }

        /// <summary>Counts the n-grams of n words in words.</summary>
        public NGramCounter(IList<T> words, int n)
        {
            // With fewer than n words nothing is counted. For "a b c" and n = 2, the keys are "a
            // b" and "b c". Words containing spaces can make different n-grams share one key.
            for (int i = 0; i + n <= words.Count; i++)
            {
                string[] rgs = new string[n];
                for (int j = 0; j < n; j++)
                    rgs[j] = Convert.ToString(words[i + j]);
                Increment(string.Join(" ", rgs));
            }
        }
    }
}
