using System;
using System.Collections.Generic;
using System.Text;

namespace Common.Text
{
    /// <summary>
    /// Converts between space separated strings and id sequences of a vocab.
    /// </summary>
    public static class VocabUtils
    {
        /// <summary>
        /// Only space and tab separate tokens here; a newline stays inside a token
        /// (WhitespaceTokenize also splits at CR and LF).
        /// </summary>
        private static readonly char[] s_rgcSpace = new char[] { ' ', '\t' };

        /// <summary>Encodes each space separated token of s.</summary>
        public static int[] TokenizeToArray(this string s, IVocab v)
        {
            // RemoveEmptyEntries makes runs of separators count as one, and an empty or all-space
            // string gives no ids at all.
            string[] rgs = s.Split(s_rgcSpace, StringSplitOptions.RemoveEmptyEntries);
            int[] rgi = new int[rgs.Length];
            for (int i = 0; i < rgs.Length; i++)
                rgi[i] = v.Encode(rgs[i]);
            return rgi;
        }

        /// <summary>The ids of the space separated tokens of s, encoded in v.</summary>
        public static IEnumerable<int> Tokenize(string s, IVocab v)
        {
            // Encoding happens here, at the call, not lazily while the result is enumerated.
            return TokenizeToArray(s, v);
        }

        /// <summary>Joins the strings of the ids with single spaces.</summary>
        public static string Untokenize(this IList<int> rgi, IVocab v)
        {
            return UntokenizeSublist(rgi, 0, rgi.Count, v);
        }

        /// <summary>Joins the strings of the c ids from iStart on with single spaces.</summary>
        public static string UntokenizeSublist(IList<int> rgi, int iStart, int c, IVocab v)
        {
            StringBuilder sb = new StringBuilder();
            // A single space goes only between ids, so there is no leading or trailing space, and
            // c of 0 gives "". iStart + c past the end of rgi throws.
            for (int i = iStart; i < iStart + c; i++)
            {
                if (i > iStart)
                    sb.Append(' ');
                sb.Append(v[rgi[i]]);
            }
            return sb.ToString();
        }
    }
}
