using System.Collections.Generic;
using Common.Text;

namespace Common.TypeManagement
{
    /// <summary>
    /// Finds the strings of a set that are near a query, by edit distance.
    /// </summary>
    public class ApproxStringIndex
    {
        private readonly List<string> m_strings;

        public ApproxStringIndex(List<string> strings)
        {
            // Copied so that later changes to the caller's list do not change the index.
            m_strings = new List<string>(strings);
        }

        /// <summary>
        /// The strings within iMaxDistance edits of s, grouped by distance: element d holds those d edits away.
        /// </summary>
        public List<List<string>> FindApproxMatches(string s, int iMaxDistance)
        {
            List<List<string>> matches = new List<List<string>>();
            // One bucket per distance 0..iMaxDistance; a negative iMaxDistance gives an empty list
            // and no matches.
            for (int d = 0; d <= iMaxDistance; d++)
                matches.Add(new List<string>());
            // Every query measures the distance to every string. Duplicate strings are reported
            // once per copy.
            foreach (string t in m_strings)
            {
                int d = EditDistance.Distance(s, t);
                if (d <= iMaxDistance)
                    matches[d].Add(t);
            }
            return matches;
        }
    }
}
