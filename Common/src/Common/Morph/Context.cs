/*
 * Context is a fixed-length window of token ids that also carries a count of tokens out and an
 * index computed by IFeatureHandler.Walk. Shift builds each successor window from a copy. Equality
 * and hashing cover the window, the count and the index.
 */
using System.Collections.Generic;
using Common.Text;

namespace Common.Morph
{
    public class Context : Phrase
    {
        /// <summary>
        /// Make an all <s>-context of length sGramSize
        /// </summary>
        /// <param name="iGramSize"></param>
        /// <param name="iInitSymbol"></param>
        public Context(int iGramSize, int iInitSymbol)
        {
            // Fills the window with iGramSize copies of iInitSymbol; the hash index stays -1.
            for (int ii = 0; ii < iGramSize; ++ii)
                Add(iInitSymbol);
        }

        // Copy constructor
        public Context(Phrase tc)
        {
            AddRange(tc);
        }

        // Copy constructor w/ number of tokens out
        public Context(Context tc)
        {
            // The hash index is not copied and starts at -1; Shift sets it on its copy afterwards.
            AddRange(tc);
            m_iToksOut = tc.m_iToksOut;
        }

        private int m_iToksOut;
        public int NumToksOut
        {
            get { return m_iToksOut; }
            set { m_iToksOut = value; }
        }

        private int m_iHashIndex_2 = -1;


        public Context Shift(Phrase liNewEnd, IFeatureHandler fh)
        {
            Context conCopy = new Context(this);
            List<int> csCopy = new List<int>();
            // Only the last Count new tokens fit: a 3-token window with new end [d,e,f,g] takes
            // [e,f,g].
            if (liNewEnd.Count > conCopy.Count)
            {
                for (int ii = conCopy.Count; ii > 0; --ii)
                    csCopy.Add(liNewEnd[liNewEnd.Count - ii]);
            }
            else
                csCopy.AddRange(liNewEnd);
            // Each token slides the window left by one into the last slot, so [a,b,c] shifted by
            // [d] becomes [b,c,d].
            foreach (int iNext in csCopy)
            {
                for (int ii = 0; ii < (conCopy.Count - 1); ++ii)
                    conCopy[ii] = conCopy[ii + 1];
                conCopy[conCopy.Count - 1] = iNext;
            }
            // The index is walked over the whole new end, not just the tokens kept in the window.
            conCopy.m_iHashIndex_2 = fh.Walk(m_iHashIndex_2, liNewEnd);
            return conCopy;
        }

        #region IListHash Members
        public override int GetHashCode()
        {
            // The index is offset by 2, then the count and each token are folded in base 37, with
            // int overflow wrapping.
            int iRes = m_iHashIndex_2 + 2;
            iRes *= 37;
            iRes += m_iToksOut;
            foreach (int witch in this) //witch hee hee hee
            {
                iRes *= 37;
                iRes += witch;
            }
            return iRes;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is Context))
                return false;
            return EqualCheck((Context)obj);
        }

        private bool EqualCheck(Context con)
        {
            if (m_iHashIndex_2 != con.m_iHashIndex_2)
                return false;
            if (m_iToksOut != con.m_iToksOut)
                return false;
            if (Count != con.Count)
                return false;
            for (int ii = 0; ii < Count; ++ii)
                if (this[ii] != con[ii])
                    return false;
            return true;
        }
        #endregion

        public override string PrettyPrint(IVocab v)
        {
            return string.Format("{0} ({1})", VocabUtils.Untokenize(this, v), m_iHashIndex_2);
        }

        public int HashIndex_2
        {
            get { return m_iHashIndex_2; }
            set { m_iHashIndex_2 = value; }
        }
    }
}
