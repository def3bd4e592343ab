/*
 * Holds its own copy of a token list. Its indexer answers out-of-range positions with sentinels,
 * [PRE] before the start and [POST] past the end, the same words TagDictionary.Train maps to those
 * tags.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.Tagging
{
    [Serializable]
    public class TokenSequence
    {
        private List<string> m_ls;
        public TokenSequence(IEnumerable<string> es)
        {
            m_ls = new List<string>(es);
        }
        public string this[int i]
        {
            get
            {
                if (i < 0)
                    return "[PRE]";
                if (i >= m_ls.Count)
                    return "[POST]";
                return m_ls[i];
            }
        }
        public int Count
        {
            get
            {
                return m_ls.Count;
            }
        }
    }
}
