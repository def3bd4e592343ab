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
        private static readonly char[] s_rgcSpace = new char[] { ' ', '\t' };

        /// <summary>Encodes each space separated token of s.</summary>
        public static int[] TokenizeToArray(string s, IVocab v)
        {
            string[] rgs = s.Split(s_rgcSpace, StringSplitOptions.RemoveEmptyEntries);
            int[] rgi = new int[rgs.Length];
            for (int i = 0; i < rgs.Length; i++)
                rgi[i] = v.Encode(rgs[i]);
            return rgi;
        }

        /// <summary>Joins the strings of the ids with single spaces.</summary>
        public static string Untokenize(IList<int> rgi, IVocab v)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < rgi.Count; i++)
            {
                if (i > 0)
                    sb.Append(' ');
                sb.Append(v[rgi[i]]);
            }
            return sb.ToString();
        }
    }
}
