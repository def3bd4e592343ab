/*
 * Phrase is a list of token ids with value equality and a matching hash, so it can be used as a
 * dictionary key; changing it while it is a key breaks the lookup.
 */
using System.Collections.Generic;
using Common.Text;

namespace Common.Morph
{
    public class Phrase : List<int> 
    {
        public Phrase() : base()
        {
        }

        public Phrase(int size) : base(size)
        {
        }

        /// <summary>
        /// Makes this phrase [l, r], indices of word arrays
        /// </summary>
        /// <param name="iLeft"></param>
        /// <param name="iRight"></param>
        /// <param name="liSrc"></param>
        public Phrase(int iLeft, int iRight, IList<int> liSrc)
        {
            // Copies the inclusive span, so iLeft 2 and iRight 4 give three tokens; iRight below
            // iLeft gives an empty phrase.
            for (int ii = iLeft; ii <= iRight; ++ii)
                Add(liSrc[ii]);
        }

        public Phrase(string s, IVocab v)
        {
            int[] asIn = VocabUtils.TokenizeToArray(s, v);
            AddRange(asIn);
        }
        

        public static Phrase SingleToken(int p)
        {
            var pRet = new Phrase();
            pRet.Add(p);
            return pRet;
        }

        #region IListHash Members
        public override int GetHashCode()
        {
            // Folds each token in base 37: [1,2] gives (0*37+1)*37+2 = 39, and an empty phrase
            // gives 0.
            int iRes = 0;
            foreach (int witch in this) //witch hee hee hee
            {
                iRes *= 37;
                iRes += witch;
            }
            return iRes;
        }

        public override bool Equals(object obj)
        {
            // A Context also passes this check, and then only its tokens are compared.
            if (!(obj is Phrase))
                return false;
            return EqualCheck((Phrase)obj);
        }

        private bool EqualCheck(Phrase phrase)
        {
            if (Count != phrase.Count)
                return false;
            for (int ii = 0; ii < Count; ++ii)
                if (this[ii] != phrase[ii])
                    return false;
            return true;
        }
        #endregion

        public virtual string PrettyPrint(IVocab v)
        {
            return VocabUtils.Untokenize(this, v);
        }
    }
}
