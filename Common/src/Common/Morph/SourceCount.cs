/*
 * Holds a list of token ids that also carries an integer tag and, optionally, alternative
 * sequences of the same length. Alternatives are added through AddAltSeq, kept in a list created
 * on first use, and read back through AltSeqs. ReplaceSeq rewrites the main contents in place, and
 * Print renders the ids through a vocabulary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections;

namespace Common.Morph
{
    public class SourceSequence : List<int>
    {
        private int m_iWordTag;
        /// <summary>
        /// Null until the first AddAltSeq, so AltSeqs yields nothing when no alternative was added.
        /// </summary>
        private List<IList<int>> m_lliAltSeqs;

        public SourceSequence() : base() { }

        public SourceSequence(int iTag)
        {
            m_iWordTag = iTag;
        }
            
        public SourceSequence(IList<int> iSeq) : base(iSeq)
        {
            m_iWordTag = 0;
        }

        public SourceSequence(IList<int> iSeq, int iTag) : base(iSeq)
        {
            m_iWordTag = iTag;
        }

        public int Tag { get { return m_iWordTag; } set { m_iWordTag = value; } }
        
        public void AddAltSeq(IList<int> liAlt)
        {
            // The length is checked against the current contents, so alternatives must be added
            // after the sequence is filled.
            if (liAlt.Count != this.Count) throw new Exception("Any alt sequences must have the same length");

            if (m_lliAltSeqs == null)
            {
                m_lliAltSeqs = new List<IList<int>>();
            }

            m_lliAltSeqs.Add(liAlt);
        }

        public void ReplaceSeq(IList<int> liAlt)
        {
            if (liAlt.Count != this.Count) throw new Exception("Any replacement sequence must have the same length");

            // Replaces the contents in place, keeping Tag and any alternative sequences.
            this.Clear();
            foreach (int i in liAlt)
            {
                this.Add(i);
            }
        }

        public IEnumerable<IList<int>> AltSeqs
        {
            get
            {
                if (m_lliAltSeqs != null)
                {
                    foreach (IList<int> alt in m_lliAltSeqs)
                    {
                        yield return alt;
                    }
                }
            }
        }

        public string Print(Text.IVocab v)
        {
            StringBuilder sb = new StringBuilder();
            bool b = true;
            foreach (int i in this)
            {
                if (b) b = false;
                else sb.Append(" ");
                sb.Append(v[i]);
            }
            return sb.ToString();
        }
    }
}
