/*
 * Translates ids of a source vocabulary into ids of a target vocabulary and caches each answer. A
 * miss resolves the id to its string in the source, then calls Encode or Lookup on the target
 * depending on EncodeDuringMapping, and stores the result. All cache access happens under a lock
 * on m_Map. Flush empties the cache so that later lookups are computed again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Common.Text
{
    public class HashVocabMapper : Common.Text.IVocabMapper
    {
        private bool m_EncodeDuringMapping = false;
        /// <summary>
        /// Cache from source id to target id; entries stay until Flush.
        /// </summary>
        protected Dictionary<int, int> m_Map = new Dictionary<int, int>();
        protected IVocab m_vocabSource;
        protected IVocab m_vocabTarget;

        public HashVocabMapper(IVocab vocabSource, IVocab vocabTarget)
        {
            m_vocabSource = vocabSource;
            m_vocabTarget = vocabTarget;
        }

        #region Properties
        public bool EncodeDuringMapping
        {
            get { return m_EncodeDuringMapping; }
            set { m_EncodeDuringMapping = value; }
        }

        public int this[int i]
        {
            get
            {
                // Negative ids are rejected before the cache is consulted.
                if (i < 0)
                    throw new Exception("should never happen!");

                lock (m_Map)
                {
                    int iTarget = 0;
                    if( m_Map.TryGetValue(i, out iTarget) == true )
                        return iTarget;

                    // slow path
                    string sVal = m_vocabSource[i];
                    // The flag is read only on a miss, so entries cached under the other mode
                    // remain until Flush.
                    iTarget = (m_EncodeDuringMapping == true) ? m_vocabTarget.Encode(sVal) : m_vocabTarget.Lookup(sVal);
                    
                    m_Map[i] = iTarget;

                    return iTarget;
                }
            }
        }

        public void Flush()
        {
            lock (m_Map)
            {
                m_Map.Clear();
            }
        }

    	public int TargetToSource(int i)
        {
    		// Goes through the string, from the target id to its string and then to that string's
    		// id in the source, and bypasses the cache.
    		return m_vocabSource[m_vocabTarget[i]];
    	}

        public IVocab TargetVocab { get { return m_vocabTarget; } }
        public IVocab SourceVocab { get { return m_vocabSource; } }
        #endregion

        public override string ToString()
        {
            StringBuilder sbString = new StringBuilder();

            sbString.AppendLine("HashVocabMapper with");
            sbString.AppendLine("VocabSource : " + m_vocabSource.ToString());
            sbString.AppendLine("VocabTarget : " + m_vocabTarget.ToString());
            // The "0,0" pattern inserts group separators, e.g. 12345 prints as "12,345" under
            // en-US culture.
            sbString.Append(string.Format("HashMap count: {0:0,0}", m_Map.Count));
            return sbString.ToString(); 
        }
    }
}
