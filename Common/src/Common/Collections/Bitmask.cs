using System;
using System.Collections.Generic;

namespace Common.Collections
{
    /// <summary>
    /// A set of non-negative integers as a growable bit array; bits never set read false.
    /// </summary>
    public class Bitmask
    {
        private List<ulong> m_words = new List<ulong>();

        public Bitmask()
        {
        }

        public Bitmask(Bitmask b)
        {
            m_words = new List<ulong>(b.m_words);
        }

        public bool this[int i]
        {
            get
            {
                // Bit i lives in word i / 64 at position i % 64; for example, i = 70 is bit 6 of
                // word 1.
                int w = i >> 6;
                return w < m_words.Count && (m_words[w] & (1UL << (i & 63))) != 0;
            }
            set
            {
                int w = i >> 6;
                // The list grows even when a bit is cleared. Bits past the end read false either
                // way.
                while (m_words.Count <= w)
                    m_words.Add(0UL);
                if (value)
                    m_words[w] |= 1UL << (i & 63);
                else
                    m_words[w] &= ~(1UL << (i & 63));
            }
        }

        /// <summary>Whether the bits 0 to n - 1 are all on.</summary>
        public bool AllBitsOn(int n)
        {
            // True for n = 0.
            for (int i = 0; i < n; i++)
                if (!this[i])
                    return false;
            return true;
        }
    }
}
