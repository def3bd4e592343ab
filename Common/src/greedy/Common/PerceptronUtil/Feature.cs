/*
 * Holds a feature as a sequence of integer token ids in a growable array, with equality and
 * hashing by content so features can be dictionary keys. Every constructor and Append writes
 * through IncCount, which hands out the next slot and grows the array when needed. PrettyPrint
 * turns the ids back into text through a vocabulary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Common.Text;

namespace Common.PerceptronUtil
{
    public class Feature
    {
        #region Constructors and properties
        /// <summary>
        /// Empty feature; Reset brings any feature back to this state but keeps its array size.
        /// </summary>
        public Feature() { iCount = 0; }
        public Feature(int iTok)
        {
            int iIdx = IncCount;
            iToks[iIdx] = iTok;
        }
        public Feature(string s, IVocab v)
        {
            int[] tok = VocabUtils.TokenizeToArray(s, v);
            for (int i = 0; i < tok.Length; i++)
            {
                int iIdx = IncCount;
                iToks[iIdx] = tok[i];
            }
        }
        public Feature(Feature f)
        {
            for (int i = 0; i < f.iCount; i++)
            {
                int iIdx = IncCount;
                iToks[iIdx] = f.iToks[i];
            }
        }
        public void Append(Feature f)
        {
            for (int i = 0; i < f.Count; i++)
            {
                int iIdx = IncCount;
                iToks[iIdx] = f.iToks[i];
            }
        }
        public void Append(IList<int> p)
        {
            for (int i = 0; i < p.Count; i++)
            {
                int iIdx = IncCount;
                iToks[iIdx] = p[i];
            }
        }
        public void Append(int iTok)
        {
            int iIdx = IncCount;
            iToks[iIdx] = iTok;
        }
        public void Reset() { iCount = 0; }
        private const int iInit = 20;

        private int iCount;
        public int Count { get { return iCount; } }
        /// <summary>
        /// Returns the slot to write and bumps the count; when the count reaches capacity the array
        /// grows tenfold, copying only the slots already written. At capacity 20, the call that
        /// hands out slot 19 grows it to 200 and copies slots 0 to 18.
        /// </summary>
        private int IncCount
        {
            get
            {
                int iRtn = iCount++;
                if (iCount >= iMax)
                {
                    iMax *= 10;
                    int [] iTmp = new int[iMax];
                    for (int i = 0; i < iRtn; i++)
                    {
                        iTmp[i] = iToks[i];
                    }
                    iToks = iTmp;
                }

                return iRtn;
            }
        }

        private int iMax = 20;
        private int[] iToks = new int[iInit];
        #endregion

        #region Overrides / GetHashCode()

        public override bool Equals(object obj)
        {
            if (!(obj is Feature)) return false;
            return EqualCheck((Feature)obj);
        }
        private bool EqualCheck(Feature f)
        {
            // Equal means the same length and the same ids in order; capacity does not matter.
            if (this.Count != f.Count) return false;
            for (int i = 0; i < Count; i++)
            {
                if (iToks[i] != f.iToks[i]) { return false; }
            }
            return true;
        }
        public override int GetHashCode()
        {
            // Folds ids as h = h * 37 + id, wrapping on overflow under default unchecked
            // arithmetic; ids [2, 5] hash to 79. Appending to a feature already used as a key
            // changes its hash.
            int iRtn = 0;
            for (int i = 0; i < Count; i++)
            {
                iRtn *= 37;
                iRtn += iToks[i];
            }
            return iRtn;
        }
        #endregion

        #region PrettyPrint
        public string PrettyPrint(IVocab v)
        {
            StringBuilder sb = new StringBuilder();
            bool bFirst = true;
            // Ids are joined by single spaces, and an empty feature prints as an empty string.
            for (int i = 0; i < Count; i++)
            {
                if (bFirst)
                {
                    bFirst = false;
                }
                else
                {
                    sb.Append(" ");
                }
                sb.Append(v[iToks[i]]);
            }
            return sb.ToString();
        }
        #endregion
    }
}
