/*
 * Linked node with a score and integer tag; instances compare by the sign of their score
 * difference.
 */
using System;

namespace Common.Indexing
{
    public class TermInfo : IComparable<TermInfo>
    {
        public float Score;
        public TermInfo Next;
        public int CompareTo(TermInfo other)
        {
            return Math.Sign(Score - other.Score);
        }

        public int Tag = -1;
    }
}
