/*
 * Implements FeatureVector as a list of (index, value) pairs kept sorted by ascending index, with
 * at most one pair per index. The indexer's setter keeps that order by inserting at the position
 * Find returns, and Dot and the affine updates rely on it to merge two vectors in one linear walk.
 * Absent indices read as zero. The FeatureVector passed to Dot or the affine updates must be a
 * SparseFeatureVector, or the cast throws InvalidCastException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Common.Collections;
using Common.Utils;

namespace Common.MachineLearning
{
    [Serializable]
    public class SparseFeatureVector : FeatureVector
    {
        private List<Pair<int, double>> values = new List<Pair<int, double>>();

        public SparseFeatureVector()
        {
        }

        public override FeatureVector Copy()
        {
            // Copies the list, so later inserts on either vector do not affect the other.
            return new SparseFeatureVector() { values = new List<Pair<int, double>>(this.values) };
        }

        // find the first index such that values[index].First >= i
        protected int Find(int i)
        {
            // Linear scan, so each lookup or set costs time proportional to the number of stored
            // pairs. Returns values.Count when every stored index is smaller.
            int index = 0;
            while (index < values.Count && values[index].First < i) index++;
            return index;
        }

        public double this[int i]
        {
            get
            {
                int j = Find(i);
                if (j < values.Count && values[j].First == i)
                    return values[j].Second;
                else
                    return 0;
            }

            // Overwrites an existing pair, appends past the end, or inserts before the first
            // larger index. Assigning 0 still stores an explicit pair rather than removing one.
            set
            {
                int j = Find(i);
                if (j == values.Count)
                    values.Add(new Pair<int, double>(i, value));
                else if (values[j].First == i)
                    values[j] = new Pair<int, double>(i, value);
                else
                    values.Insert(j, new Pair<int, double>(i, value));
            }
        }

        /// <summary>
        /// Returns a new vector with every value multiplied by c and leaves this one unchanged.
        /// </summary>
        public override FeatureVector Scale(double c)
        {
            SparseFeatureVector result = new SparseFeatureVector();

            result.values = new List<Pair<int, double>>(values.Count);
            foreach (Pair<int, double> p in values)
            {
                result.values.Add(new Pair<int, double>(p.First, p.Second * c));
            }
            return result;
        }

        public override void ScaleInPlace(double c)
        {
            for (int i = 0; i < values.Count; i++)
            {
                values[i] = new Pair<int, double>(values[i].First, values[i].Second * c);
            }
            return;
        }

        public override double Dot(FeatureVector f)
        {
            SparseFeatureVector v1 = this;
            SparseFeatureVector v2 = (SparseFeatureVector)f;
            double result = 0;
            int i1 = 0;
            int i2 = 0;
            // Merge walk: advance whichever side has the smaller index and multiply only where
            // indices match; e.g. [(1,2),(4,3)] · [(4,5),(7,1)] = 3*5 = 15.
            while (i1 < v1.values.Count && i2 < v2.values.Count)
            {
                Pair<int, double> p1 = v1.values[i1];
                Pair<int, double> p2 = v2.values[i2];
                if (p1.First < p2.First)
                    ++i1;
                else if (p2.First < p1.First)
                    ++i2;
                else
                {
                    result += p1.Second * p2.Second;
                    ++i1;
                    ++i2;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns dScalar1 * this + dScalar2 * f as a new sorted vector; e.g. this [(1,2)], f
        /// [(1,3),(5,1)] and scalars 2 and 1 give [(1,7),(5,1)].
        /// </summary>
        public override FeatureVector AffineUpdate(double dScalar1, FeatureVector f, double dScalar2)
        {
            SparseFeatureVector v1 = this;
            SparseFeatureVector v2 = (SparseFeatureVector)f;
            SparseFeatureVector result = new SparseFeatureVector();

            result.values = new List<Pair<int, double>>(Math.Max(v1.values.Count, v2.values.Count));

            int i1 = 0;
            int i2 = 0;
            while (i1 < v1.values.Count && i2 < v2.values.Count)
            {
                Pair<int, double> p1 = v1.values[i1];
                Pair<int, double> p2 = v2.values[i2];
                if (p1.First < p2.First)
                {
                    result.values.Add(new Pair<int, double>(p1.First, p1.Second * dScalar1));
                    ++i1;
                }
                else if (p2.First < p1.First)
                {
                    result.values.Add(new Pair<int, double>(p2.First, p2.Second * dScalar2));
                    ++i2;
                }
                else
                {
                    result.values.Add(new Pair<int, double>(p1.First, p1.Second * dScalar1 + p2.Second * dScalar2));
                    ++i1;
                    ++i2;
                }
            }
            // Once one side runs out, the rest of the other side is copied with its own scalar
            // applied.
            while (i1 < v1.values.Count)
            {
                Pair<int, double> p1 = v1.values[i1];
                result.values.Add(new Pair<int, double>(p1.First, p1.Second * dScalar1));
                ++i1;
            }
            while (i2 < v2.values.Count)
            {
                Pair<int, double> p2 = v2.values[i2];
                result.values.Add(new Pair<int, double>(p2.First, p2.Second * dScalar2));
                ++i2;
            }

            return result;
        }

        public override void AffineUpdateInPlace(double dScalar1, FeatureVector f, double dScalar2)
        {
            SparseFeatureVector v1 = this;
            SparseFeatureVector v2 = (SparseFeatureVector)f;

            int i1 = 0;
            int i2 = 0;
            while (i1 < v1.values.Count && i2 < v2.values.Count)
            {
                Pair<int, double> p1 = v1.values[i1];
                Pair<int, double> p2 = v2.values[i2];
                if (p1.First < p2.First)
                {
                    v1.values[i1] = new Pair<int, double>(p1.First, p1.Second * dScalar1);
                    ++i1;
                }
                else if (p2.First < p1.First)
                {
                    // An index found only in f is inserted before the current pair. i1 is advanced
                    // too, so it still points at the same pair of this vector, which is compared
                    // again on the next pass.
                    v1.values.Insert(i1, new Pair<int, double>(p2.First, p2.Second * dScalar2));
                    ++i1;
                    ++i2;
                }
                else
                {
                    v1.values[i1] = new Pair<int, double>(p1.First, p1.Second * dScalar1 + p2.Second * dScalar2);
                    ++i1;
                    ++i2;
                }
            }
            // Remaining own pairs still need scaling by dScalar1. Remaining pairs of f are
            // appended scaled, which keeps the order because their indices exceed all of ours.
            while (i1 < v1.values.Count)
            {
                Pair<int, double> p1 = v1.values[i1];
                v1.values[i1] = new Pair<int, double>(p1.First, p1.Second * dScalar1);
                ++i1;
            }
            while (i2 < v2.values.Count)
            {
                Pair<int, double> p2 = v2.values[i2];
                v1.values.Add(new Pair<int, double>(p2.First, p2.Second * dScalar2));
                ++i2;
            }
        }

        /// <summary>
        /// Prints the pairs as [p1 p2 ...], using each Pair's own ToString.
        /// </summary>
        public override string ToString()
        {
            StringBuilder result = new StringBuilder();
            result.Append('[');
            bool first = true;
            foreach (Pair<int,double> p in values)
            {
                if (first)
                    first = false;
                else
                    result.Append(' ');
                result.Append(p.ToString());
            }
            result.Append(']');

            return result.ToString();
        }
    }
}
