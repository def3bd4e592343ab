/*
 * Holds one step of a derivation: a source span from Left to Right over a shared source sentence,
 * rewritten as a target phrase in a target context, plus a score and a skip flag that callers set
 * afterwards. A span whose Left equals the sentence length marks the end-of-sentence step, which
 * counts as a no-op and prints without a source part. Equality looks only at the span, the target
 * and the context, so the same rewrite at the same position in two different sentences compares
 * equal.
 */
using System;
using System.Linq;
using System.Text;
using Common.Text;

namespace Common.Morph
{
    public class TransOp : IEquatable<TransOp>
    {
        /// <summary>
        /// Token indexes into m_SourceSent; PrettyPrint brackets from the token at Left through the
        /// token at Right, so Right is inclusive there.
        /// </summary>
        private int m_iLeft;
        private int m_iRight;
        private SourceSequence m_SourceSent;
        private bool m_bSkipSource;
        
        private Phrase m_Target;
        private Context m_TargetContext;
        private double m_dScore;

        public TransOp(int iLeft, int iRight, SourceSequence sourceSent, Phrase targetPhrase, Context tc)
        {
            m_iLeft = iLeft;            
            m_iRight = iRight;
            m_SourceSent = sourceSent;
            
            m_Target = targetPhrase;
            m_TargetContext = tc;
        }

        public TransOp(SourceSequence sourceSent, Phrase targetPhrase,
            Context tc)
        {
            // Both ends at the sentence length put the step past the last token, which IsEOS and
            // SourcePhrase read as end of sentence.
            m_iLeft = sourceSent.Count;
            m_iRight = sourceSent.Count;
            m_SourceSent = sourceSent;
            m_Target = targetPhrase;
            m_TargetContext = tc;
        }

        public TransOp(TransOp tp)
        {
            // Score and SkipSource are not carried over, so the copy starts with score 0 and
            // SkipSource false.
            m_iLeft = tp.m_iLeft;
            m_iRight = tp.m_iRight;
            m_SourceSent = tp.m_SourceSent;
            
            m_Target = tp.m_Target;
            m_TargetContext = tp.m_TargetContext;
        }

        public int Left
        {
            get { return m_iLeft; }
        }

        public int Right
        {
            get { return m_iRight; }
        }

        public Phrase SourcePhrase
        {
            get
            {
                // Only the span with both ends at Count yields an empty phrase; any other span is
                // cut from the sentence.
                if (m_iLeft == m_SourceSent.Count && m_iRight == m_SourceSent.Count)
                {
                    return new Phrase(); // return 'empty' phrase
                }
                else
                {
                    return new Phrase(m_iLeft, m_iRight, m_SourceSent);
                }
            }
        }

        public Phrase TargetPhrase
        {
            get { return m_Target; }
        }

        public SourceSequence SourceSent
        {
            get { return m_SourceSent; }
        }

        public Context Context
        {
            get { return m_TargetContext; }
            set { m_TargetContext = value; }
        }

        public double Score
        {
            get { return m_dScore; }
            set { m_dScore = value; }
        }

        public bool IsNoOp()
        {
            return IsEOS();
        }

        public bool IsEOS()
        {
            // Only Left is checked, so Right does not matter here.
            return m_iLeft == m_SourceSent.Count;
        }

        public string GraphPhone(IVocab v)
        {
            if (IsEOS())
            {
                return TargetPhrase.PrettyPrint(v);
            }
            // Example: source tokens a b rewritten as x gives "a_b=>x"; every space in either
            // phrase becomes an underscore.
            return string.Format("{0}=>{1}", SourcePhrase.PrettyPrint(v), TargetPhrase.PrettyPrint(v)).Replace(" ", "_");
        }

        public string PrettyPrint(IVocab v)
        {
            StringBuilder sb = new StringBuilder();
            // Example: sentence w0 w1 w2 with Left 1 and Right 2 prints "w0 [w1 w2] ==> {ctx}
            // target".
            for(int i = 0; i < m_SourceSent.Count; ++i)
            {
                if(i != 0)
                {
                    sb.Append(" ");
                }
                if(i == m_iLeft)
                {
                    sb.Append("[");
                }
                sb.Append(v[m_SourceSent[i]]);
                if(i == m_iRight)
                {
                    sb.Append("]");
                }
            }
            // No token index equals Left for the end-of-sentence step, so an empty bracket pair
            // marks the span after the sentence.
            if (IsEOS())
            {
                sb.Append(" []");
            }
            sb.Append(" ==> {");
            sb.Append(m_TargetContext.PrettyPrint(v));
            sb.Append("} ");
            sb.Append(m_Target.PrettyPrint(v));
            return sb.ToString();
        }

        public bool SkipSource
        {
            get { return m_bSkipSource; }
            set { m_bSkipSource = value; }
        }

        public bool IsCopy()
        {
            return this.SourcePhrase.Equals(this.TargetPhrase);
        }

        #region IEquatable<TransOp> Members

        /// <summary>
        /// The source sentence, Score and SkipSource play no part in the comparison.
        /// </summary>
        public bool Equals(TransOp other)
        {
            if (!this.m_iLeft.Equals(other.m_iLeft)) { return false; }
            if (!this.m_iRight.Equals(other.m_iRight)) { return false; }            
            if (!this.m_Target.Equals(other.m_Target)) { return false; }
            if (!this.m_TargetContext.Equals(other.m_TargetContext)) { return false; }
            return true;
        }

        #endregion
    }
}
