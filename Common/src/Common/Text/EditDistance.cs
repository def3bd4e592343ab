/*
 * Computes edit distances between strings or generic arrays, where each insertion, deletion or
 * substitution costs one. DistanceT and NormDistNoSubs keep a single row of the
 * dynamic-programming table, sized to the shorter input. DistanceMatrix builds the full table for
 * two strings. NormDistNoSubs allows only insertions and deletions and scales its result into the
 * range 0 to 1.
 */
using Common.Collections;
using Common.LinearAlgebra;
using Common.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.Text
{
    public class EditDistance
    {
        public static int Distance(String s1, String s2)
        {
            char[] rgt1 = s1.ToCharArray();
            char[] rgt2 = s2.ToCharArray();
            return EditDistance.DistanceT(rgt1,rgt2);
        }

        public static int DistanceT<T>(T[] rgt1, T[] rgt2)
        {
            return DistanceT<T>(rgt1, rgt2,EqualityComparer<T>.Default);
        }
        public static int DistanceT<T>(T[] rgt1, T[] rgt2,IEqualityComparer<T> eq)
        { 
            int lenT1 = rgt1.Length;
            int lenT2 = rgt2.Length;
            // Swapping so that the first input is the shorter keeps the row at min length + 1
            // entries; edit distance is symmetric, so the result does not change.
            if(lenT1 > lenT2)
            {
                Statics.Swap(ref lenT1, ref lenT2);
                Statics.Swap(ref rgt1, ref rgt2);
            }
            int[] D0 = new int[lenT1+1];
            for (int i = 0; i <= lenT1; i++)
            {
                D0[i] = i;
            }
            for (int j = 0; j < lenT2; j++)
            {
                // d carries the previous row's value diagonally up-left of the cell being written,
                // and D0[0] becomes j+1, the cost of matching j+1 items against nothing.
                int d = D0[0];
                ++D0[0];
                for (int i = 0; i < lenT1; i++)
                {
                    int dNext = Math.Min(d + (eq.Equals(rgt1[i], rgt2[j]) ? 0 : 1), Math.Min(D0[i] + 1, D0[i + 1] + 1));
                    d = D0[i + 1];
                    D0[i + 1] = dNext;
                }
            }
            // Example: "kitten" against "sitting" gives 3.
            return D0[lenT1];
        }

        public static double NormDistNoSubs<T>(T[] rgt1, T[] rgt2)
        {
            return NormDistNoSubs<T>(rgt1, rgt2, EqualityComparer<T>.Default);
        }

        public static double NormDistNoSubs<T>(T[] rgt1, T[] rgt2, IEqualityComparer<T> eq)
        {
            int lenT1 = rgt1.Length;
            int lenT2 = rgt2.Length;
            if (lenT1 > lenT2)
            {
                Statics.Swap(ref lenT1, ref lenT2);
                Statics.Swap(ref rgt1, ref rgt2);
            }
            int[] D0 = new int[lenT1 + 1];
            for (int i = 0; i <= lenT1; i++)
            {
                D0[i] = i;
            }
            for (int j = 0; j < lenT2; j++)
            {
                int d = D0[0];
                ++D0[0];
                for (int i = 0; i < lenT1; i++)
                {
                    // With no substitutions, the distance equals the two lengths minus twice their
                    // longest common subsequence.
                    int dNext = (Math.Min(D0[i] + 1, D0[i + 1] + 1));
                    if (eq.Equals(rgt1[i], rgt2[j]))
                        dNext = Math.Min(dNext, d);
                    d = D0[i + 1];
                    D0[i + 1] = dNext;
                }
            }
            double dBigD = D0[lenT1];
            // Example: "abc" against "abd" gives D=2 and 4/8 = 0.5. Identical inputs give 0, and
            // inputs with nothing in common give 1. Two empty inputs divide 0 by 0 and yield NaN.
            return (2.0 * dBigD) / ((double)(lenT1 + lenT2 + dBigD));
        }


        public static Matrix<int> DistanceMatrix(String s1, String s2)
        {
            int lenS1 = s1.Length;
            int lenS2 = s2.Length;
            Matrix<int> m = new Matrix<int>(lenS1 + 1, lenS2 + 1);
            char[] rgt1 = s1.ToCharArray();
            char[] rgt2 = s2.ToCharArray();
            for (int i = 0; i <= lenS1; i++)
            {
                // Cell [i, j] holds the distance between the first i chars of s1 and the first j
                // chars of s2, so cell [lenS1, lenS2] equals Distance(s1, s2).
                m[i, 0] = i;
            }
            for (int j = 1; j <= lenS2; j++)
            {
                m[0, j] = j;
                for (int i = 1; i <= lenS1; i++)
                {
                    int dNext = Math.Min(m[i - 1, j - 1] + ((rgt1[i - 1] == rgt2[j - 1]) ? 0 : 1), Math.Min(m[i - 1, j] + 1, m[i, j - 1] + 1));
                    m[i, j] = dNext;
                }
            }
            return m;
        }
    }
}
