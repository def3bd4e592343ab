using System;

namespace Common.Text
{
    /// <summary>
    /// Maps the ids of a source vocab onto the ids of the same strings in a target vocab
    /// (the target's Unk for strings it does not hold, unless EncodeDuringMapping adds them).
    /// </summary>
    public class VocabMapper : HashVocabMapper
    {
        // source ids below this one are mapped already
        private int m_iPreloaded;

        public VocabMapper(IVocab vocabSource, IVocab vocabTarget)
            : base(vocabSource, vocabTarget)
        {
        }

        /// <summary>Maps every source id not mapped yet, so that later lookups are quick.</summary>
        public void Preload()
        {
            // Each indexer call maps one id and the result is dropped; only the mapping it leaves
            // behind matters. m_iPreloaded persists, so a later call maps only ids added to the
            // source since.
            for (int c = m_vocabSource.VocabSize; m_iPreloaded < c; m_iPreloaded++)
            {
                int i = this[m_iPreloaded];
            }
        }

        /// <summary>Makes v both the source and the target, so that each id maps to itself.</summary>
        public void SetIdenticalMapping(IVocab v)
        {
            m_vocabSource = v;
            m_vocabTarget = v;
            Flush();
            // Reset after the vocabs change so the next Preload maps every id of v again from
            // zero.
            m_iPreloaded = 0;
        }
    }
}
