using Common.Text;
using Common.Collections;
using System.Collections.Generic;

namespace Common.MT.PhraseExtraction
{

    /// <summary>
    /// Count phrases. 
    /// </summary>
    public class PhraseCounter
    {
        protected Vocab m_v = new Vocab(); // ID's for theph words
        protected HashTrie m_ht = new HashTrie();   // the trie intself
        protected List<int> m_list = new List<int>();   // the counts.  The index is the unique id returned by the hash trie

        /// <summary>
        /// Increment the count for the given string.  Splits the string into words by hardcoded space
        /// </summary>
        /// <param name="s"></param>
        public void Increment(string s)
        {
            int iState = m_ht.Root;
            // Split(' ') keeps empty words, so "a  b" and "a b" are different phrases, and an
            // empty string is one empty word.
            foreach (string w in s.Split(' '))
            {
                int iWord = m_v.Encode(w);
                iState = m_ht.Add(iState, iWord);
            }
            // Trie state ids index m_list directly, and a new state id can be past the end, so pad
            // with zero counts first.
            while (m_list.Count <= iState)
            {
                m_list.Add(0);
            }
            // Only the final state of the whole phrase is counted; prefix states passed on the way
            // keep their counts.
            ++m_list[iState];
        }

        /// <summary>
        /// Return the count for the given string.  If we've never seen this string, returns 0.   Splits
        /// the string into words by hardcoded space
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public int this[string s]
        {
            get
            {
                int iState = m_ht.Root;
                foreach (string w in s.Split(' '))
                {
                    int iWord = m_v[w];
                    iState = m_ht.Walk(iState, iWord);
                }
                // A phrase whose walk ends at Nil was never stored and reads as 0.
                if (iState == m_ht.Nil)
                {
                    return 0;
                }
                return m_list[iState];
            }
            set
            {
                int iState = m_ht.Root;
                foreach (string w in s.Split(' '))
                {
                    int iWord = m_v.Encode(w);
                    iState = m_ht.Add(iState, iWord);
                }
                while (m_list.Count <= iState)
                {
                    m_list.Add(0);
                }
                // Overwrites the count instead of adding to it.
                m_list[iState] = value;
            }
        }
    }
}
