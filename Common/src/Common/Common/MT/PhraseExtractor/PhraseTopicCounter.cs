using Common.Text;
using Common.Collections;
using System.Collections.Generic;

namespace Common.MT.PhraseExtraction
{

    /// <summary>
    /// Count phrases. 
    ///  
    /// </summary>
    public class PhraseTopicCounter
    {
        protected Vocab m_v = new Vocab(); // ID's for theph words
        [System.CLSCompliant(false)]
        protected HashTrie m_ht = new HashTrie();   // the trie intself
        protected List<float[]> m_list = new List<float[]>();   // the counts.  The index is the unique id returned by the hash trie

        /// <summary>
        /// Increment the count for the given string.  Splits the string into words by hardcoded space
        /// </summary>
        /// <param name="s"></param>
        public void Increment(string s,float[] inc)
        {
            int iState = m_ht.Root;
            foreach (string w in s.Split(' '))
            {
                int iWord = m_v.Encode(w);
                iState = m_ht.Add(iState, iWord);
            }
            // Each padding state gets its own zeroed array, sized from this call's inc.
            while (m_list.Count <= iState)
            {
                m_list.Add(new float[inc.Length]);
            }
            float[] tmp= m_list[iState];
            // The loop is bounded by the stored array's length. inc must be at least that long, or
            // this throws; any extra entries in inc are ignored.
            for (int i=0;i<tmp.Length;i++){
            	tmp[i]+=inc[i];
            }
            // The additions were already made in place on the stored array.
            m_list[iState] = tmp;
        }

        /// <summary>
        /// Return the count for the given string.  If we've never seen this string, returns 0.   Splits
        /// the string into words by hardcoded space
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public float[] this[string s]
        {
            get
            {
                int iState = m_ht.Root;
                foreach (string w in s.Split(' '))
                {
                    int iWord = m_v[w];
                    iState = m_ht.Walk(iState, iWord);
                }
                if (iState == m_ht.Nil)
                {
                    // An unseen phrase gives null rather than a zero array, so callers must check.
                    return null;
                }
                // This is the stored array itself, so a caller writing into it changes the counts.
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
                    // The slot at iState is then replaced by value itself, so later calls to
                    // Increment add into the caller's array.
                    m_list.Add(new float[value.Length]);
                }
                m_list[iState] = value;
            }
        }
    }
}
