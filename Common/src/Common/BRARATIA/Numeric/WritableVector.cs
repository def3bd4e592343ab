/*
 * Holds a mutable numeric vector that is stored either as a dense array of values or as a sorted
 * index array with a parallel value array, and moves between the two layouts as its contents
 * change. In-place operations such as Add, AddMult, ScaleBy and ApplyWith merge another vector's
 * stored entries into this one. The "Into" operations replace this vector's contents with a
 * function of one or two other vectors. Several of these adopt another vector's index array by
 * reference, and the fast paths test index arrays for reference equality, so vectors that share
 * one array take a simple aligned loop. After merges that can change the number of entries,
 * Sparsify or Densify is called to pick the layout from the share of zeros.
 */
using System;

namespace Common.BRARATIA.Numeric
{
    [Serializable]
    public sealed class WritableVector : Vector
    {
        /// <summary>
        /// Fraction of zero entries that a dense vector must exceed before Sparsify turns it
        /// sparse; for a length of 8, more than 6 zeros are needed.
        /// </summary>
        internal const double maxSparsity = 0.75;

        /// <summary>
        /// A binary source carries only indices, so a values array of the same length filled with
        /// 1.0 is built here; writes and the arithmetic below index into values and need it.
        /// </summary>
        public WritableVector(Vector v)
            : base(v)
        {
            if (v.IsBinary) // need to do this because the base contructor pretends they're the same
            {
                values = new double[indices.Length];
                for (int i = 0; i < values.Length; i++)
                    values[i] = 1.0;
            }
        }

        public WritableVector(WritableVector v) : base(v) { }

        public WritableVector(int length, System.Collections.Generic.IList<int> indices, System.Collections.Generic.IList<double> values)
            : base(length, indices, values) { }

        public WritableVector(int length) : base(length) { }

        public WritableVector(double[] values) : base(values) { }

        internal WritableVector(int length, System.Collections.Generic.IList<int> initIndices, System.Collections.Generic.IList<double> initValues, bool sorted) : base(length, initIndices, initValues, sorted) { }

        /// <summary>
        /// Builds a vector from indices alone, filling values with 1.0 so that every listed index
        /// holds 1 and can then be changed.
        /// </summary>
        internal WritableVector(int length, System.Collections.Generic.IList<int> initIndices, bool sorted)  : base(length, initIndices, sorted) {
            values = new double[indices.Length];
            for (int i = 0; i < values.Length; i++) values[i] = 1.0;
        }

        /// <summary>
        /// The returned Vector is given this vector's own arrays rather than copies, so later
        /// writes through this object show up in it.
        /// </summary>
        public Vector AsReadOnly()
        {
            return new Vector(length) { values = this.values, indices = this.indices };
        }



        /// <summary>
        /// Wraps the caller's array as the dense storage without copying it, and sets keepDense so
        /// that Sparsify never turns it sparse.
        /// </summary>
        public static implicit operator WritableVector(double[] values)
        {
            return new WritableVector(values.Length) { values = values, indices = null, keepDense = true } ;
        }

        /// <summary>
        /// When true, Sparsify returns at once and the vector keeps its dense layout.
        /// </summary>
        bool keepDense;
        public bool KeepDense
        {
            get
            {
                return keepDense;
            }
            set
            {
                keepDense = value;
            }
        }

        /// <summary>
        /// A write on a sparse vector can only change an index that is already stored; it never
        /// adds one, because that would need the index and value arrays to grow.
        /// </summary>
        public new double this[int i]
        {
            // hides base class this...
            get
            {
                return base[i];
            }
            set
            {
                if (i < 0 || i >= Length)
                {
                    throw new IndexOutOfRangeException("Index " + i + " out of range in Vector of length " + Length + ".");
                }
                if (IsDense)
                {
                    values[i] = value;
                    return;
                }
                // The index array must stay sorted for the binary search; a negative result means
                // i is not stored.
                int ind = Array.BinarySearch(indices, i);
                if (ind < 0)
                {
                    throw new SetNonexistentValueException("Attempt to set nonexistent index " + i + " in sparse Vector.");
                }
                // otherwise, we just found that index
                values[ind] = value;
            }
        }

        public delegate void ValueManipulator(int ind, ref double value);

        public class SetNonexistentValueException : ArgumentException
        {
            public SetNonexistentValueException(string s) : base(s) { }
        }

        /// <summary>
        /// The delegate receives the logical position and a reference to the stored value, so it
        /// can change the value in place. A sparse vector visits only its stored entries.
        /// </summary>
        public void Apply(ValueManipulator manip)
        {
            if (IsDense)
                for (int i = 0; i < values.Length; i++)
                    manip(i, ref values[i]);
            else
                for (int i = 0; i < values.Length; i++)
                    manip(indices[i], ref values[i]);
        }



        public void ScaleBy(double d)
        {
            // A really bad way to do sparse scaling.
            if (d == 1.0) return;
            // Scaling by zero empties the vector into the sparse layout with no stored entries,
            // instead of storing zeros.
            if (d == 0.0)
            {
                this.values = MathUtil.ZeroLengthDoubleArr;
                this.indices = MathUtil.ZeroLengthIntArr;
                return;
            }
            for (int i = 0; i < values.Length; i++) values[i] *= d;
        }

        /// <summary>
        /// Multiplies element by element. When v is dense, each stored entry of this vector is
        /// scaled by v at the same position, and positions this vector does not store stay absent.
        /// When v is sparse, the work is done by the two-vector ApplyInto with this vector as the
        /// first argument.
        /// </summary>
        public void ScaleBy(Vector v)
        {
            if (v == null)
                throw new ArgumentNullException("v");
            if (v.Length != Length)
                throw new ArgumentException("Vectors must have the same length.");
            if (v.IsDense)
            {
                if (IsDense)
                {
                    for (int i = 0; i < values.Length; i++) 
                        values[i] *= v.values[i];
                }
                else
                {
                    // In the sparse layout, indices[i] gives the position of the i-th stored
                    // value, and that position is used to read v's dense array.
                    for (int i = 0; i < values.Length; i++)
                        values[i] *= v.values[indices[i]];
                }
            }
            else 
            { 
                ApplyInto(this, v, delegate(int ind, double myVal, double argVal) { return myVal * argVal; });
            }
        }
        static ParallelManipulator scaleManipulator;
 
        /// <summary>
        /// Tests n by shifting out low bits; 8 gives 4, 2, 1 and true, while 6 gives 3, which is
        /// odd, so false. An n of 0 or 1 also gives true.
        /// </summary>
        bool IsPowerOfTwo(int n)
        {
            while (n > 1)
            {
                if ((n & 1) == 1)
                    return false;
                n >>= 1;
            }
            return true;
        }

        /// <summary>
        /// Number of Sparsify calls since the last conversion; Sparsify uses it so that the zero
        /// count runs only on power-of-two calls.
        /// </summary>
        int timeSinceLastSparsify;

        /// <summary>
        /// Only a dense vector without keepDense is considered. The counter limits the full scan to
        /// calls 1, 2, 4, 8 and so on after the last conversion, which keeps repeated calls from
        /// merges cheap.
        /// </summary>
        internal void Sparsify()
        {
            if (!IsDense || keepDense) return;
            if (!IsPowerOfTwo(++timeSinceLastSparsify))
                return;
            int nzCount = 0;
            for (int i = 0; i < values.Length; i++)
                if (values[i] == 0)
                    nzCount++;
            // Converts when zeros exceed 75% of the length. For example, with a length of 8 and 7
            // zeros, 7 > 6, so the result holds one index and one value.
            if (nzCount > maxSparsity * Length)
            {
                // potential to make sparse
                int Count = Length - nzCount;
                if (Count == 0)
                {
                    values = MathUtil.ZeroLengthDoubleArr;
                    indices = MathUtil.ZeroLengthIntArr;
                }
                else
                {
                    double[] newv = new double[Count];
                    indices = new int[Count];
                    int n = 0;
                    for (int i = 0; i < values.Length; i++)
                    {
                        if (values[i] != 0) // != 0 values
                        {
                            newv[n] = values[i];
                            this.indices[n] = i;
                            n++;
                        }
                    }
                    values = newv;
                }
                // Restarts the throttle, so the next scan waits for the next power-of-two call.
                timeSinceLastSparsify = 1;   
            }
        }

        /// <summary>
        /// Turns a sparse vector dense once more than a quarter of the positions are stored; for a
        /// length of 8, that needs 3 or more entries. Between this threshold and the one in
        /// Sparsify, a vector that is exactly a quarter full keeps its layout.
        /// </summary>
        internal void Densify()
        {
            if (IsDense) return;
            if (Count > 0.25 * Length)
            {
                double[] newv = new double[Length];
                for (int i = 0; i < indices.Length; i++)
                    newv[indices[i]] = values[i];
                values = newv;
                indices = null;
            }
        }

        public delegate void ParallelManipulator(int index, double val1, ref double val2);

        /// <summary>
        /// Calls manip once for each position that a stores, passing a's value (1.0 for binary) and
        /// a reference to this vector's value at that position, which starts at 0.0 where none was
        /// stored. The layout of this vector decides which of the merge paths below is taken, and
        /// the result may hold more entries than before.
        /// </summary>
        public void ApplyWith(Vector a, ParallelManipulator manip)
        {
            if (a == null)
                throw new ArgumentNullException("a");
            if (a.length != Length)
                throw new InvalidOperationException("Vectors must have the same dimensionality.");
            if (a.Count==0) return;
            if (a.IsDense)
            {
                if (IsDense)
                {
                    for (int i = 0; i < values.Length; i++)
                        manip(i, a.values[i], ref values[i]);
                }
                else
                {
                    // This vector is sparse but a is dense, so every position is visited. The
                    // stored values are spread into a full dense array using cursor k over the
                    // sorted indices before manip sees them.
                    double[] newVals = new double[Length];
                    int k = 0;
                    for (int i = 0; i < newVals.Length; i++)
                    {
                        if (k < Count && indices[k] == i)
                        {
                            newVals[i] = values[k++];
                        }
                        manip(i, a.values[i], ref newVals[i]);
                    }
                    indices = null;
                    values = newVals;
                }
                // The dense result may be mostly zeros after manip, so it may be turned back to
                // sparse.
                Sparsify();
            }
            else if (IsDense)
            {
                // With this vector dense, only a's stored positions are visited; a binary vector
                // contributes 1.0 at each one.
                if (a.IsBinary)
                {
                    for (int i = 0; i < a.indices.Length; i++)
                    {
                        int ind = a.indices[i];
                        manip(ind, 1.0, ref values[ind]);
                    }
                }
                else
                {
                    for (int i = 0; i < a.indices.Length; i++)
                    {
                        int ind = a.indices[i];
                        manip(ind, a.values[i], ref values[ind]);
                    }
                }
            }
            else //neither are dense!
            {
                // Identical index-array references mean the two value arrays line up entry by
                // entry, so no search is needed.
                if (a.indices == indices)
                {
                    if (a.IsBinary)
                    {
                        for (int i = 0; i < values.Length; i++)
                            manip(indices[i], 1.0, ref values[i]);
                    }
                    else
                    {
                        for (int i = 0; i < values.Length; i++)
                            manip(indices[i], a.values[i], ref values[i]);
                    }
                }
                else
                {
                    // An empty sparse vector takes a's index array by reference, with fresh zeros
                    // for manip to update.
                    if (Count == 0)
                    {
                        values = new double[a.Count];
                        indices = a.indices;
                        if (a.IsBinary)
                        {
                            for (int i = 0; i < values.Length; i++)
                                manip(indices[i], 1.0, ref values[i]);
                        }
                        else
                        {
                            for (int i = 0; i < values.Length; i++)
                                manip(indices[i], a.values[i], ref values[i]);
                        }
                    }
                    else
                    {
                        //determine the number of added terms, because they could be overlapping, which is done here:
                        int k = 0;
                        // Counts the size of the union of the two sorted index sets by merging
                        // them. For this {1,4,7} and a {4,5}: the count starts at 3, 4 matches,
                        // and 5 is new, which gives 4, the size of {1,4,5,7}.
                        int addedCount = indices.Length;
                        for (int i = 0; i < a.indices.Length; i++)
                        {
                            int ind = a.indices[i];
                            for (; k < indices.Length && indices[k] < ind; k++) ;
                            if (k == indices.Length)
                            {
                                addedCount += a.indices.Length - i;
                                break;
                            }
                            if (indices[k] == ind)
                                k++;
                            else
                                addedCount++;
                        }

                        k = 0;
                        // An unchanged count means every index in a is already stored here, so the
                        // values can be updated in place.
                        if (addedCount == indices.Length)
                        {
                            if (addedCount == a.indices.Length)
                            {
                                if (a.IsBinary)
                                {
                                    for (int i = 0; i < values.Length; i++) manip(indices[i], 1.0, ref values[i]);
                                }
                                else
                                {
                                    for (int i = 0; i < values.Length; i++) manip(indices[i], a.values[i], ref values[i]);
                                }
                                // The sets are equal in content but are different arrays; pointing
                                // a at this array lets later calls on the pair take the
                                // reference-equality fast path.
                                a.indices = indices;
                            }
                            else
                            {
                                for (int i = 0; i < a.indices.Length; i++)
                                {
                                    int ind = a.indices[i];
                                    // No bound check is needed on k: a's indices are a subset of
                                    // this vector's, so the scan always stops on a match.
                                    for (; indices[k] < ind; k++) ;
                                    manip(ind, a.Value(i), ref values[k++]);
                                }
                            }
                        }
                        else if (addedCount == a.indices.Length)
                        {
                            // This vector's indices are a subset of a's, so the new values line up
                            // with a's index array, which is then adopted by reference.
                            double[] newVals = new double[addedCount];
                            for (int i = 0; i < a.indices.Length; i++)
                            {
                                int ind = a.indices[i];
                                if (k < indices.Length && indices[k] == ind)
                                    newVals[i] = values[k++];
                                manip(ind, a.Value(i), ref newVals[i]);
                            }
                            indices = a.indices;
                            values = newVals;
                        }
                        else //that is, the new list is smaller than the old list on both counts or bigger on both counts
                        {
                            // Neither set contains the other, so new arrays of the union size are
                            // filled by a merge. Entries only this vector has are copied, and
                            // entries of a go through manip starting from the existing value or
                            // 0.0.
                            int[] newIndices = new int[addedCount];
                            double[] newVals = new double[addedCount];
                            int newk = 0;
                            for (int i = 0; i < a.indices.Length; i++)
                            {
                                int ind = a.indices[i];
                                for (; k < indices.Length && indices[k] < ind; k++, newk++)
                                {
                                    newVals[newk] = values[k];
                                    newIndices[newk] = indices[k];
                                }
                                if (k == indices.Length)
                                {
                                    for (; i < a.indices.Length; i++, newk++)
                                    {
                                        newIndices[newk] = a.indices[i];
                                        manip(a.indices[i], a.Value(i), ref newVals[newk]); // 0.0 = existing value
                                    }
                                    break;
                                }
                                double existingValue = 0.0;
                                if (indices[k] == ind)
                                    existingValue = values[k++];
                                manip(ind, a.Value(i), ref existingValue);
                                newVals[newk] = existingValue;
                                newIndices[newk] = ind;
                                newk++;
                            }
                            while (k < indices.Length)
                            {
                                newVals[newk] = values[k];
                                newIndices[newk] = indices[k];
                                newk++; k++;
                            }
                            values = newVals;
                            indices = newIndices;
                            // The union may be dense enough that a full array is preferable.
                            Densify();
                        }

                    }
                }
            }

        }





        /// <summary>
        /// Adds a element by element. The two fast paths cover a shared index array and a dense
        /// target; every other case goes to the general merge in ApplyWith.
        /// </summary>
        public void Add(Vector a)
        {
            if (a == null)
                throw new ArgumentNullException("a");
            if (a.Length != Length)
                throw new ArgumentException("Vectors must have the same dimensionality.");
            if (a.Count == 0) return; // don't create a new copy
            // Shared index arrays let the values be added position by position without a search.
            if (indices == a.indices)
            {
                if (a.IsBinary)
                    for (int i = 0; i < values.Length; ++i) values[i] += 1.0;
                else
                    for (int i = 0; i < values.Length; ++i) values[i] += a.values[i];
                return; 

            }
            if (IsDense)
            {
                if (a.IsBinary)
                    for (int i = 0; i < a.indices.Length; ++i) values[a.indices[i]] += 1.0; 
                else
                    for (int i = 0; i < a.indices.Length; ++i) values[a.indices[i]] += a.values[i];
                return;
            }
            // A single delegate is created on first use and kept in a static field, since it
            // captures nothing.
            if (addManipulator == null)
                addManipulator = new ParallelManipulator(delegate(int ind, double v1, ref double v2) { v2 += v1; });
            ApplyWith(a, addManipulator);
        }

        static ParallelManipulator addManipulator;
        /// <summary>
        /// Adds to this vector the value c*a (i.e., a multiplied by scalar c)
        /// </summary>
        /// <param name="a"></param>
        /// <param name="c"></param>
        public void AddMult(Vector a, double c)
        {
            if (a == null)
                throw new ArgumentNullException("a");
            if (a.Length != Length)
                throw new ArgumentException("Vectors must have the same dimensionality.");
            // Adding zero, or an empty vector, leaves this vector as it is; c of 1 reuses Add and
            // its cached delegate.
            if (a.Count == 0 || c == 0) return; // don't create a new copy
            if (c == 1.0) { Add(a); return; }
            if (indices == a.indices)
            {
                if (a.IsBinary)
                    for (int i = 0; i < values.Length; ++i) values[i] += c;
                else if (c == -1)
                    for (int i = 0; i < values.Length; ++i) values[i] -= a.values[i];
                else
                    for (int i = 0; i < values.Length; ++i) values[i] += c * a.values[i];
                return; 

            }
            if (IsDense)
            {
                if (a.IsBinary)
                    for (int i = 0; i < a.indices.Length; ++i) values[a.indices[i]] += c; //Could have private loop each
                else
                    for (int i = 0; i < a.indices.Length; ++i) values[a.indices[i]] += c * a.values[i];
                return;
            }
            // This delegate captures c, so a new one is built on each call rather than cached.
            ParallelManipulator addMultManipulator = new ParallelManipulator(delegate(int ind, double v1, ref double v2) { v2 += c * v1; });
            ApplyWith(a, addMultManipulator);
        }

        /// <summary>
        /// (Apply Into does NOT guarantee the operations are in-place).
        /// Replaces the contents of this vector so that each element stored in a becomes:
        /// 
        ///     this[i] = func(i, a[i])
        /// 
        /// Elements that a does not store are left out.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="func"></param>
        public void ApplyInto(Vector a, ValueFunction func)
        {
            if (a == null)
                throw new ArgumentNullException("a");
            if (a.Length != Length)
                throw new ArgumentException("Vectors must have the same dimensionality.");
            // An empty a leaves this vector empty in the sparse layout, since only a's stored
            // elements survive.
            if (a.Count == 0)
            {
                this.indices = MathUtil.ZeroLengthIntArr;
                this.values = MathUtil.ZeroLengthDoubleArr;
                return;
            }
            double[] newVals;
            // The existing values array is reused only when its length matches a's entry count;
            // otherwise a new one is allocated. Each element is read from a before the same
            // position is written, so this also works when a is this vector.
            if (this.values.Length != a.Count)
            {
                newVals = new double[a.Count];
            }
            else
            {
                newVals = this.values;
            }
            if (a.IsDense)
            {
                for (int i = 0; i < a.values.Length; ++i)
                    newVals[i] = func(i, a.values[i]);
            }
            else if (a.IsBinary)
            {
                for (int i = 0; i < newVals.Length; ++i)
                    newVals[i] = func(a.indices[i], 1.0);
            }
            else
            {
                for (int i = 0; i < a.values.Length; ++i)
                    newVals[i] = func(a.indices[i], a.values[i]);
            }
            this.values = newVals;
            // The result takes a's layout by sharing its index array reference, so the two vectors
            // then take the aligned fast paths together.
            this.indices = a.indices;
            Sparsify();
        }

        /// <summary>
        /// Builds an empty vector of a's length and fills it as func applied to each of a's stored
        /// elements.
        /// </summary>
        public WritableVector(ValueFunction func, Vector a) : base(a.Length)
        {
            ApplyInto(a, func);
        }

        /// <summary>
        /// Makes this vector equal to c times a. A zero scale or an empty a gives an empty sparse
        /// vector.
        /// </summary>
        public void ScaleInto(Vector a, double c)
        {
            if (c == 0.0 || a.Count == 0)
            {
                this.values = MathUtil.ZeroLengthDoubleArr;
                this.indices = MathUtil.ZeroLengthIntArr;
                return;
            }
            if (c == 1.0) { CopyFrom(a); }

            if (a == null)
                throw new ArgumentNullException("a");
            // With a shared index array, the scaled values are written in place position by
            // position; a binary a writes c into every entry.
            if (indices == a.indices)
            {
                if (a.Length != Length)
                    throw new ArgumentException("Vectors must have the same dimensionality.");
                if (a.IsBinary)
                    for (int i = 0; i < values.Length; ++i) values[i] = c;
                else if (c == -1)
                    for (int i = 0; i < values.Length; ++i) values[i] = -a.values[i];
                else
                    for (int i = 0; i < values.Length; ++i) values[i] = c * a.values[i];
                return; 
            }
            // The delegate captures c, so it is built per call and passed to the single-vector
            // ApplyInto, which takes a's layout.
            ValueFunction scaleFunction = new ValueFunction(delegate(int ind, double v1) { return c * v1; });

            ApplyInto(a, scaleFunction);
        }

        /// <summary>
        /// Builds a vector of a's length holding func of a and b at each position either one
        /// stores.
        /// </summary>
        public WritableVector(ParallelFunction func, Vector a, Vector b) : base(a.Length)
        {
            ApplyInto(a, b, func);
        }

        /// <summary>
        /// (Apply Into does NOT guarantee the operations are in-place).
        /// Modifies this vector so that the new value of each element:
        /// 
        ///     this[i] = func(i, a[i], b[i])
        /// 
        /// where a[i] and b[i] are a's and b's values at element i.  Note that these values are zero if
        /// either a or b are sparse and don't contain i.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <param name="func"></param>
        public void ApplyInto(Vector a, Vector b, ParallelFunction func)
        {
            if (a == null)
                throw new ArgumentNullException("a");
            if (b == null)
                throw new ArgumentNullException("b");
            if (a.Length != b.Length || b.Length != Length)
                throw new ArgumentException("Vectors must have the same dimensionality.");
            // Two empty inputs give an empty sparse result; func is not called at all.
            if (a.Count == 0 && b.Count == 0)
            {
                this.values = MathUtil.ZeroLengthDoubleArr;
                this.indices = MathUtil.ZeroLengthIntArr;
                return;
            }
            //more pessimistic approach of densr
            if (a.IsDense || b.IsDense)
            {
                // If either input is dense, the result is dense and func is called for every
                // position. This vector's own array is reused when it is already dense, and
                // otherwise a full-length array is allocated.
                double[] newVals;
                if (!IsDense)
                {
                    newVals = new double[this.Length];
                }
                else
                {
                    newVals = values;
                }
                if (!a.IsDense)
                {
                    if (a.IsBinary)
                    {
                        //a == binary && b == dense
                        int ja = 0;
                        for (int i = 0; i < b.values.Length; ++i)
                        {
                            double v1 = 0.0;
                            // Cursor ja moves through a's sorted indices alongside i, so a stored
                            // entry yields its value and a missing one yields 0.0.
                            if (ja < a.Count && i == a.indices[ja])
                            {
                                ++ja; v1 = 1.0;
                            }
                            newVals[i] = func(i, v1, b.values[i]);
                        }
                    }
                    else
                    {
                        //a==sparse && b==dense
                        int ja = 0;
                        for (int i = 0; i < b.values.Length; ++i)
                        {
                            double v1 = (ja < a.Count && i == a.indices[ja]) ? a.values[ja++] : 0.0;
                            newVals[i] = func(i, v1, b.values[i]);
                        }
                    }
                }
                else if (!b.IsDense)
                {
                    if (b.IsBinary)
                    {
                        //b == binary && a == dense
                        int jb = 0;
                        for (int i = 0; i < a.values.Length; ++i)
                        {
                            double v2 = 0.0;
                            if (jb < b.Count && i == b.indices[jb])
                            {
                                ++jb; v2 = 1.0;
                            }
                            newVals[i] = func(i, a.values[i], v2);
                        }
                    }
                    else
                    {
                        //b == sparse && a == dense
                        int jb = 0;
                        for (int i = 0; i < a.values.Length; ++i)
                        {
                            double v2 = (jb < b.Count && i == b.indices[jb]) ? b.values[jb++] : 0.0;
                            newVals[i] = func(i, a.values[i], v2);
                        }
                    }
                }
                else
                {
                    for (int i = 0; i < a.values.Length; ++i)
                        newVals[i] = func(i, a.values[i], b.values[i]);
                }
                values = newVals;
                indices = null;
                // The dense result may be mostly zeros, so Sparsify may turn it sparse again.
                Sparsify();
                return;
            }
            double[] newVals2;
            // Both inputs share one index array, so func is applied entry by entry and the result
            // shares that array as well.
            if (a.indices == b.indices)
            {
                if (values.Length != a.Count)
                {
                    newVals2 = new double[a.Count];
                }
                else
                {
                    newVals2 = values;
                }
                for (int i = 0; i < newVals2.Length; ++i)
                    newVals2[i] = func(a.indices[i], a.Value(i), b.Value(i));
                //don't clone because they should be identical anyway
                values = newVals2;
                indices = a.indices; //note in the worst case this is equal to the size of the original arrays
            }
            else
            {
                // finds the size of the New Vector using the pointwise commparison between the 
                // indices of the 'a' and 'b' vectors.
                int ai = 0;
                // Measures the union of the two sorted index sets by merging them. For a {2,5} and
                // b {5,9}: 2 counts alone, 5 advances both cursors, and 9 remains, which gives 3,
                // the size of {2,5,9}.
                int bi = 0;
                int count = 0;
                while (ai < a.indices.Length && bi < b.indices.Length)
                {
                    int comp = a.indices[ai].CompareTo(b.indices[bi]);
                    if (comp <= 0) ai++;
                    if (comp >= 0) bi++;
                    count++;
                }
                if (ai < a.indices.Length)
                    count += a.indices.Length - ai;
                if (bi < b.indices.Length)
                    count += b.indices.Length - bi;
                if (values.Length != count)
                {
                    newVals2 = new double[count];
                }
                else
                {
                    newVals2 = values;
                }
                // A union the size of b means a's indices are a subset of b's, so the result lines
                // up with b's index array.
                if (count == b.indices.Length)
                {
                    //we can simply say:
                    //b = func(index, a, b)
                    if (count == a.indices.Length)
                    {
                        //this means we have a and b with the same indices, whereby this[i] = func(a.indices[i], a.values[i], b.values[i])
                        ai = 0;
                        for (; ai < a.indices.Length; ai++)
                        {
                            newVals2[ai] = func(a.indices[ai], a.Value(ai), b.Value(ai));
                        }
                        values = newVals2;
                        // The index sets are equal in content, so a and this vector are both
                        // pointed at b's array, and later calls find them reference-equal.
                        indices = a.indices = b.indices;
                        return;
                    }
                    // Walks b's indices and advances a's cursor only on a match, so elements a
                    // lacks get 0.0 as their first value.
                    ai = 0; bi = 0;
                    while (ai < a.indices.Length && bi < b.indices.Length)
                    {
                        double av = 0.0;
                        if (a.indices[ai] == b.indices[bi])
                            av = a.Value(ai++);
                        newVals2[bi] = func(b.indices[bi], av, b.Value(bi));
                        bi++;
                    }
                    while (bi < b.indices.Length)
                    {
                        newVals2[bi] = func(b.indices[bi], 0.0, b.Value(bi));
                        bi++;
                    }
                    values = newVals2;
                    indices = b.indices;
                    return;
                }
                // Mirror of the case above: b's indices are a subset of a's, so the result lines
                // up with a's index array.
                if (count == a.indices.Length)
                {
                    bi = 0;
                    ai = 0;
                    while (ai < a.indices.Length && bi < b.indices.Length)
                    {
                        double bv = 0.0;
                        if (b.indices[bi] == a.indices[ai])
                            bv = b.Value(bi++);
                        newVals2[ai] = func(a.indices[ai], a.Value(ai), bv);
                        ai++;
                    }
                    while (ai < a.indices.Length)
                    {
                        newVals2[ai] = func(a.indices[ai], a.Value(ai), 0.0);
                        ai++;
                    }
                    values = newVals2;
                    indices = a.indices;
                    return;
                }
                // Neither set contains the other, so a three-way merge fills new index and value
                // arrays in sorted order. When both inputs hold the same index, both cursors
                // advance and func sees both values.
                int[] newInds = new int[count];
                ai = 0; bi = 0;
                int ind = 0;
                while (ai < a.indices.Length && bi < b.indices.Length)
                {
                    int comp = a.indices[ai].CompareTo(b.indices[bi]);
                    int nextInd = 0;
                    double av = 0.0, bv = 0.0;
                    if (comp <= 0)
                    {
                        nextInd = a.indices[ai];
                        av = a.Value(ai++);
                    }
                    if (comp >= 0)
                    {
                        nextInd = b.indices[bi];
                        bv = b.Value(bi++);
                    }
                    newVals2[ind] = func(nextInd, av, bv);
                    newInds[ind] = nextInd;
                    ind++;
                }
                while (ai < a.indices.Length)
                {
                    int nextInd = a.indices[ai];
                    newVals2[ind] = func(nextInd, a.Value(ai), 0.0);
                    newInds[ind] = nextInd;
                    ind++; ai++;
                }
                while (bi < b.indices.Length)
                {
                    int nextInd = b.indices[bi];
                    newVals2[ind] = func(nextInd, 0.0, b.Value(bi));
                    newInds[ind] = nextInd;
                    ind++; bi++;
                }
                values = newVals2;
                indices = newInds;
                // The union can exceed a quarter of the length, and in that case Densify switches
                // to the dense layout.
                Densify();
            }

        }

        /// <summary>
        /// Makes this vector equal to a plus c times b.
        /// </summary>
        public void AddMultInto(Vector a, Vector b, double c)
        {
            if (a == null)
                throw new ArgumentNullException("a");
            if (b == null)
                throw new ArgumentNullException("b");
            // When the b term adds nothing, the result is a copy of a; when a is empty, only the
            // scaled b is left.
            if (c == 0 || b.Count == 0)
            {
                CopyFrom(a);
                return;
            }
            if (a.Count == 0)
            {
                ScaleInto(b, c); 
                return;
            }
            // When all three vectors share one index array and none is binary, the values line up
            // and can be computed in place; binary inputs are left to the general path because
            // they hold no values to read.
            if (indices == a.indices && indices == b.indices && !a.IsBinary && !b.IsBinary)
            {
                if (a.Length != Length || b.Length != Length)
                    throw new ArgumentException("Vectors must have the same dimensionality.");
                if (c == 1.0)
                    for (int i = 0; i < values.Length; i++) values[i] = a.values[i] + b.values[i];
                else if (c == -1.0)
                    for (int i = 0; i < values.Length; i++) values[i] = a.values[i] - b.values[i];
                else
                    for (int i = 0; i < values.Length; i++) values[i] = a.values[i] + c * b.values[i];
                return; 

            }
            // Captures c, so a new delegate is built per call and handed to the two-vector
            // ApplyInto, which forms the union of both index sets.
            ParallelFunction addMultFunction = new ParallelFunction(delegate(int ind, double v1, double v2) { return v1 + c * v2; });
            ApplyInto(a, b, addMultFunction);
        }

        
        /// <summary>
        /// Makes this vector equal to a plus b. An empty operand reduces to a copy of the other,
        /// and a shared non-binary index array is added in place.
        /// </summary>
        public void AddInto(Vector a, Vector b)
        {
            if (a == null)
                throw new ArgumentNullException("a");
            if (b == null)
                throw new ArgumentNullException("b");
            if (b.Count == 0)
            {
                CopyFrom(a); return;
            }
            if (a.Count == 0)
            {
                CopyFrom(b); return;
            }
            if (indices == a.indices && indices == b.indices && !a.IsBinary && !b.IsBinary)
            {
                if (a.Length != Length || b.Length != Length)
                    throw new ArgumentException("Vectors must have the same dimensionality.");
                for (int i = 0; i < values.Length; i++) 
                    values[i] = a.values[i] + b.values[i];
                return; 
            }
            ApplyInto(a, b, delegate(int ind, double v1, double v2) { return v1 + v2; });
        }

        /// <summary>
        /// Initializes this vector to be equal to the given vector.
        /// NOT an in-place operation.
        /// </summary>
        /// <param name="a"></param>
        public void CopyFrom(Vector a)
        {
            // Copying a vector onto itself would change nothing, so it returns first.
            if (ReferenceEquals(this, a))
                return;
            if (a == null)
                throw new ArgumentNullException("a");
            if (a.length != length)
                throw new InvalidOperationException("Arrays must have the same dimensionality.");
            if (a.Count == 0)
            {
                this.values = MathUtil.ZeroLengthDoubleArr;
                this.indices = MathUtil.ZeroLengthIntArr;
                return;
            }
            // The index array is shared with a and not copied.
            indices = a.indices;
            // A binary a has no values to copy, so a fresh array of 1.0 is built. Otherwise the
            // existing array is reused when its length matches, and a clone is made when it does
            // not.
            if (a.IsBinary)
            {
                values = new double[indices.Length];
                for (int i = 0; i < values.Length; i++) values[i] = 1.0;
            }
            else if (values.Length == a.values.Length) 
                Array.Copy(a.values, values, Count);
            else values = (double[])a.values.Clone();
        }

        /// <summary>
        /// Maps a position and one value to a new value; used by the single-vector ApplyInto.
        /// </summary>
        public delegate double ValueFunction(int ind, double val);
        /// <summary>
        /// Maps a position and the values of two vectors at that position to a new value, with 0.0
        /// for a side that stores none.
        /// </summary>
        public delegate double ParallelFunction(int ind, double val1, double val2);

        public override bool IsReadOnly { get { return false; } }
    }
}
