/*
 * Offers the same fixed tag set as candidates for every source phrase, ignoring the phrase passed
 * in.
 */
using System.Collections.Generic;
using Common.Text;

namespace Common.Morph
{
    public class StaticTranslationTable : ITranslationTable
    {
        IVocab m_voc;
        Phrase[] m_tagSet = null;

        public StaticTranslationTable(string[] sTagSet, IVocab v)
        {
            m_voc = v;
            m_tagSet = new Phrase[sTagSet.Length];
            for (int i = 0; i < sTagSet.Length; ++i)
            {
                m_tagSet[i] = new Phrase(sTagSet[i], v);
            }
        }

        #region ITranslationTable Members

        public IEnumerable<Phrase> GetTranslations(Phrase pSrc)
        {
            // Tags come back in constructor order, as phrases built once there rather than per
            // call.
            foreach (Phrase p in m_tagSet)
            {
                yield return p;
            }
        }

        #endregion
    }
}
