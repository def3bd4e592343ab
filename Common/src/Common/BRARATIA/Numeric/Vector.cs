using System;
using System.Reflection;
using System.Collections.Generic;

namespace Common.BRARATIA.Numeric
{
    /// <summary>
    /// Represents a vector.
    /// </summary>
    [Serializable]
    public class Vector
    {
        #region Internals
        /// <summary>
        /// Accesses the stored value at the given position.
        /// </summary>
        /// <param name="i">The index</param>
        /// <returns></returns>
        internal double Value(int i)
        {
            // i is a position in the storage arrays, not a vector index. Binary vectors store no
            // values, so every stored entry reads as 1.
            if (IsBinary)
            {
                return 1;
            }
            else
            {
                return values[i];
            }
        }
        /// <summary>
        /// There are three storage forms. Dense: indices is null and values holds all Length
        /// entries. Sparse: indices holds the stored positions in strictly ascending order and
        /// values holds the matching entries. Binary: values is null and every stored position has
        /// value 1. Lookups, merges and range checks rely on the ascending order. Index elements
        /// are not changed once a vector is built, so copies share the array.
        /// </summary>
        internal int[] indices;
        internal double[] values;
        internal readonly int length;
        #endregion Internals

        #region Predicates
        /// <summary>
        /// Whether or not the vector is dense.
        /// </summary>
        /// <value><c>true</c> if this instance is dense; otherwise, <c>false</c>.</value>
        public bool IsDense
        {
            get { return indices == null; }
        }
        /// <summary>
        /// Gets a value indicating whether this instance is binary.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is binary; otherwise, <c>false</c>.
        /// </value>
        public bool IsBinary
        {
            get { return values == null; }
        }
        #endregion
        #region Basic stuff
        /// <summary>
        /// Gets the length.
        /// </summary>
        /// <returns>The length of the vector.</returns>
        public int Length
        {
            get { return length; }
        }

        /// <summary>
        /// Gets the number of stored elements.
        /// </summary>
        /// <returns>The number of stored elements.</returns>
        public int Count
        {
            get
            {
                // This is the number of stored entries, not the logical length. It equals Length
                // only for dense vectors.
                return IsBinary ? indices.Length : values.Length;
            }
        }
        /// <summary>
        /// Compiled only in DEBUG builds; elsewhere the calls and their argument expressions are
        /// removed. A failure breaks into the debugger, launching one if needed, instead of
        /// throwing.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        static void Assert(bool cond)
        {
            if (!cond)
            {
                if (System.Diagnostics.Debugger.IsAttached) System.Diagnostics.Debugger.Break();
                else System.Diagnostics.Debugger.Launch();
            }
        }
        [System.Diagnostics.Conditional("DEBUG")]
        internal void CheckInvariants()
        {
            if (!IsBinary)
            {
                Assert(IsDense == (indices == null));
            }
            if (!IsDense)
            {
                int x = indices.Length;
            }
        }

        /// <summary>
        /// Gets the <see cref="System.Double"/> at the specified index.
        /// </summary>
        /// <value></value>
        public double this[int i]
        {
            get
            {
                // Checked against the logical length, since sparse storage is shorter.
                if (i < 0 || i >= Length)
                {
                    throw new IndexOutOfRangeException("Index " + i + " out of range in Vector of length " + Length + ".");
                }
                if (IsDense)
                {
                    return values[i];
                }
                // BinarySearch needs ascending indices. A negative result means the position is
                // not stored, so it reads as 0.
                int index = System.Array.BinarySearch(indices, i);
                if (index < 0) return 0;
                else return Value(index);
            }
        }
        /// <summary>
        /// Initializes a new instance of the Vector class by deep copying another vector.
        /// </summary>
        /// <param name="other">Vector to copy.</param>
        public Vector(Vector other)
        {
            if (other == null) throw new ArgumentNullException("other");
            length = other.length;
            indices = other.indices; // No need to copy. We are immutable.
            if (other.values == null)
            {
                values = null;
            }
            else if (
                (other.IsReadOnly && this.IsReadOnly)
                || other.values == MathUtil.ZeroLengthDoubleArr)
            {
                // Sharing is allowed only when neither side can write the array, or when it is the
                // shared empty array. IsReadOnly is virtual, so during a derived constructor
                // this.IsReadOnly already gives the derived type's answer. A writable copy
                // therefore gets its own clone.
                values = other.values;
            }
            else
            {
                values = (double[])other.values.Clone();
            }

            // Only exact Vector instances are checked here.
            if (GetType() == typeof(Vector)) CheckInvariants();
        }
        /// <summary>
        /// Initializes a new instance of the Vector class by deep copying another vector.
        /// </summary>
        /// <param name="other">Vector to copy.</param>
        public Vector(WritableVector other)
            : this((Vector)other)
        {
        }
        /// <summary>
        /// Initializes a new instance of the Vector class.
        /// </summary>
        /// <param name="indices">The indices of the non-zero elements.</param>
        /// <param name="values">The corresponding values.</param>
        /// <param name="sorted">True iff the indices are sorted.</param>
        public Vector(int length, IList<int> initIndices, IList<double> initValues, bool sorted)
        {
            // Trusts the caller: indices are not checked for order, range or duplicates, and zero
            // values are kept. An empty list uses the shared empty arrays.
            if (!sorted) throw new Exception("Use the public constructor if it's not sorted.");
            if (initIndices == null) throw new ArgumentNullException("indices");
            if (initValues == null) throw new ArgumentNullException("values");
            if (initIndices.Count != initValues.Count)
            {
                throw new ArgumentException("There must be the same number of indices as values.");
            }
            int count = initIndices.Count;

            this.length = length;
            if (count == 0)
            {
                values = MathUtil.ZeroLengthDoubleArr;
                indices = MathUtil.ZeroLengthIntArr;
                return;
            }
            values = new double[count];
            indices = new int[count];
            initIndices.CopyTo(indices, 0);
            initValues.CopyTo(values, 0);
        }
        /// <summary>
        /// Initializes a new Binary instance of the Vector class.
        /// </summary>
        /// <param name="indices">The indices of the non-zero elements.</param>
        /// <param name="sorted">True iff the indices are sorted.</param>
        public Vector(int length, IList<int> initIndices, bool sorted)
        {
            // Binary form: values stays null and every listed index reads as 1. The indices are
            // trusted as given.
            if (!sorted) throw new Exception("Use the public constructor if it's not sorted.");
            if (initIndices == null) throw new ArgumentNullException("indices");
            this.length = length;
            values = null;
            if (initIndices.Count == 0)
            {
                indices = MathUtil.ZeroLengthIntArr;
                return;
            }
            indices = new int[initIndices.Count];
            initIndices.CopyTo(indices, 0);
        }


        /// <summary>
        /// Initializes a new instance of the Vector class.
        /// </summary>
        /// <param name="indices">The indices of the non-zero elements.</param>
        /// <param name="values">The corresponding values.</param>
        public Vector(int length, IList<int> initIndices, IList<double> initValues)
        {
            if (initIndices == null) throw new ArgumentNullException("indices");
            if (initValues == null) throw new ArgumentNullException("values");
            if (initIndices.Count != initValues.Count)
            {
                throw new ArgumentException("There must be the same number of indices as values.");
            }
            this.length = length;
            // Dense when at least half of length is listed, using integer division. Length 7 with
            // 3 entries is dense because 7 / 2 = 3, while length 10 with 4 entries is sparse.
            // Zeros are stored as given and a repeated index keeps its last value. An index
            // outside 0..length-1 throws from the array write.
            if (initIndices.Count >= length / 2)
            {
                // Dense it is
                values = new double[length];
                for (int i = 0; i < initIndices.Count; i++)
                {
                    values[initIndices[i]] = initValues[i];
                }
                return;
            }
            bool sorted = true;
            int zeros = 0;
            int prevInd = -1;
            for (int i = 0; i < initIndices.Count; i++)
            {
                int ind = initIndices[i];
                // The comparison is strict, so a repeated index also counts as unsorted.
                sorted &= prevInd < ind;
                prevInd = ind;
                // Zero values are dropped from sparse storage.
                if (initValues[i] == 0)
                {
                    zeros++;
                }
            }
            int trueLength = initIndices.Count - zeros;
            // When every value is zero, the shared empty arrays represent the zero vector.
            if (trueLength == 0)
            {
                values = MathUtil.ZeroLengthDoubleArr;
                indices = MathUtil.ZeroLengthIntArr;
                return;
            }
            values = new double[trueLength];
            indices = new int[trueLength];
            if (sorted)
            {
                int p = 0;
                for (int i = 0; i < initIndices.Count; i++)
                {
                    if (initValues[i] == 0) continue;
                    indices[p] = initIndices[i];
                    values[p] = initValues[i];
                    p++;
                }
            }
            else
            {
                // Need to sort indices (and values)
                int o = 0;
                // indices first holds positions into the input lists. These are sorted by the
                // index they point at and then replaced. Example: initIndices {7, 2} with values
                // {a, b} gives positions {0, 1}, sorted to {1, 0}. That yields indices {2, 7} and
                // values {b, a}.
                for (int i = 0; i < initIndices.Count; i++)
                {
                    if (initValues[i] == 0) continue;
                    indices[o++] = i;
                }
                Array.Sort(indices, new IndexSortComparer(initIndices));
                for (int i = 0; i < values.Length; i++)
                {
                    int index = indices[i];
                    values[i] = initValues[index];
                    indices[i] = initIndices[index];
                }
            }
            // After sorting, checking the first and last entries covers every entry.
            if (indices[0] < 0
                || indices[indices.Length - 1] >= length)
            {
                // Sorted, but contains out of range values
                throw new ArgumentException("initial indices contain out of range elements", "initIndices");
            }
            if (GetType() == typeof(Vector)) CheckInvariants();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Vector"/> class.
        /// </summary>
        /// <param name="length">The length.</param>
        public Vector(int length)
        {
            // Stored as an empty sparse vector, so every entry reads as 0.
            this.length = length;
            this.values = MathUtil.ZeroLengthDoubleArr;
            indices = MathUtil.ZeroLengthIntArr;
            if (GetType() == typeof(Vector)) CheckInvariants();
        }

        /// <summary>
        /// Constructs a dense vector from an array of doubles.
        /// </summary>
        /// <param name="valArr">The Values.</param>
        public Vector(double[] valArr)
        {
            if (valArr == null) throw new ArgumentNullException("values");
            this.length = valArr.Length;
            // Count non-zeros
            int nonZeros = 0;
            for (int i = 0; i < valArr.Length; i++)
            {
                if (valArr[i] != 0)
                {
                    nonZeros++;
                }
            }
            if (nonZeros == 0)
            {
                values = MathUtil.ZeroLengthDoubleArr;
                indices = MathUtil.ZeroLengthIntArr;
                return;
            }
            // Sparse only when strictly fewer than half the entries are non-zero. Length 10 with 4
            // non-zeros is sparse; with 5 it is dense.
            if (nonZeros < valArr.Length / 2)
            {
                // Go sparse
                values = new double[nonZeros];
                indices = new int[nonZeros];
                int insertCounter = 0;
                int idx = 0;
                // idx < nonZeros guarantees another non-zero remains, so the inner scan stays
                // inside the array.
                while (idx < nonZeros)
                {
                    while (valArr[insertCounter] == 0)
                    {
                        insertCounter++;
                    }
                    values[idx] = valArr[insertCounter];
                    indices[idx] = insertCounter;
                    insertCounter++; idx++;
                }
            }
            else
            {
                // Cloned, so later writes to the caller's array do not reach this vector.
                values = (double[])valArr.Clone();
            }
            if (GetType() == typeof(Vector)) CheckInvariants();
        }
        /// <summary>
        /// Initializes a new instance of the Vector class.
        /// </summary>
        /// <param name="indices">The indices of the non-zero elements.</param>
        /// <param name="values">The corresponding values.</param>
        public Vector(int length, IList<int> indexList)
        {
            if (indexList == null) throw new ArgumentNullException("indexList");
            this.length = length;
            values = null;
            if (indexList.Count == 0)
            {
                indices = MathUtil.ZeroLengthIntArr;
                return;
            }
            indices = new int[indexList.Count];
            bool sorted = true;
            int prevInd = -1;
            foreach (int ind in indexList)
            {
                // One descent is enough to require a sort.
                if (prevInd > ind)
                {
                    sorted = false;
                    break;
                }
                prevInd = ind;
            }
            indexList.CopyTo(indices, 0);
            if (!sorted)
                Array.Sort<int>(indices);
            // Checked after sorting, so the first and last entries bound every entry.
            if (indices[0] < 0
                || indices[indices.Length - 1] >= length)
            {
                // Sorted, but contains out of range values
                throw new ArgumentException("initial indices contain out of range elements", "indexList");
            }

            if (GetType() == typeof(Vector)) CheckInvariants();
        }
        #endregion
        #region Special methods

        /// <summary>
        /// Returns a subsection of the vector [start, start + len) with new zero-based indicies.
        /// </summary>
        /// <param name="start"></param>
        /// <param name="len"></param>
        /// <returns></returns>
        public Vector SlowSection(int start, int len)
        {
            // Expands the whole vector to a dense array, then copies. ConstrainedCopy throws if
            // [start, start + len) leaves the vector. The result picks dense or sparse by its own
            // density.
            double[] full = this;
            double[] newArr = new double[len];
            System.Array.ConstrainedCopy(full, start, newArr, 0, len);
            return new Vector(newArr);
        }

        /// <summary>
        /// Returns a subsection of the vector [start, start + len) with new zero-based indicies.
        /// </summary>
        /// <param name="start"></param>
        /// <param name="len"></param>
        /// <returns></returns>
        public Vector Section(int start, int len)
        {
            if (IsDense)
            {
                double[] newArr = new double[len];
                System.Array.ConstrainedCopy(values, start, newArr, 0, len);
                // The cast wraps newArr without copying, so a dense source always gives a dense
                // section.
                return (Vector)(newArr);
            }
            Vector result = new Vector(len);
            int startIndex = System.Array.BinarySearch(indices, start);
            // The complement of a negative BinarySearch result is the first stored position at or
            // after start.
            if (startIndex < 0) startIndex = ~startIndex;
            // Estimate twice the share of values expected if the vector was perfectly dispersed.  Round up.
            int capacity = Length == 0 ? 1 : (int)((2L * Count * len) / Length + 1);
            List<int> newIndices = new List<int>(capacity);
            if (IsBinary)
            {
                // Stored positions are shifted down by start, so the section is zero-based.
                for (; startIndex < indices.Length && indices[startIndex] < start + len; startIndex++)
                {
                    newIndices.Add(indices[startIndex] - start);
                }
                // A binary source gives a binary section.
                result.values = null;
            }
            else
            {
                List<double> newValues = new List<double>(capacity);

                for (; startIndex < indices.Length && indices[startIndex] < start + len; startIndex++)
                {
                    newIndices.Add(indices[startIndex] - start);
                    newValues.Add(values[startIndex]);
                }
                result.values = newValues.ToArray();
            }
            result.indices = newIndices.ToArray();
            return result;
        }

        /// <summary>
        /// Concatenates the specified v arr.
        /// </summary>
        /// <param name="vArr">The v arr.</param>
        /// <returns></returns>
        public static Vector Concat(params Vector[] vArr)
        {
            // Count is the full length for dense parts, so a dense part weighs as if every entry
            // were non-zero.
            int fullLength = 0;
            int nonZCount = 0;
            bool allBinary = true;
            foreach (Vector v in vArr)
            {
                fullLength += v.Length;
                nonZCount += v.Count;
                allBinary &= v.IsBinary;
            }
            // Sparse when strictly fewer than half the combined entries are stored. Example: two
            // parts of length 10, one dense and one with 2 stored entries, give 12 against 10, so
            // the result is dense.
            if (nonZCount < fullLength / 2)
            {
                // Sparse is the way to go
                ValueVisitor vis = null;
                {
                    Vector ret = new Vector(fullLength);
                    ret.indices = new int[nonZCount];
                    // The result is binary only if every part is. Otherwise binary parts
                    // contribute 1 through ForEach.
                    ret.values = allBinary ? null : new double[nonZCount];
                    int currStart = 0;
                    int retInd = 0;
                    foreach (Vector v in vArr)
                    {
                        Vector temp = v;
                        if (vis == null)
                        {
                            // The delegate is built once and reused. It captures currStart and
                            // retInd as variables, so each part sees their current values. Parts
                            // are visited in order and each visits ascending indices, so the
                            // result's indices stay ascending.
                            vis = delegate(int ind, double val)
                            {
                                ret.indices[retInd] = currStart + ind;
                                if (!allBinary)
                                {
                                    ret.values[retInd] = val;
                                }
                                retInd++;
                            };
                        }
                        temp.ForEach(vis);
                        currStart += v.Length;
                    }
                    return ret;
                }
            }
            else
            {
                // Dense is the only sensible way
                ValueVisitor vis = null;
                {
                    double[] newVals = new double[fullLength];
                    int currStart = 0;
                    foreach (Vector vec in vArr)
                    {
                        if (vec.IsDense)
                        {
                            // Dense parts are block-copied. Sparse parts write only their stored
                            // entries, and the rest stays 0.
                            System.Array.ConstrainedCopy(vec.values, 0, newVals, currStart, vec.values.Length);
                        }
                        else
                        {
                            Vector temp = vec;
                            if (vis == null)
                            {
                                vis = delegate(int ind, double val)
                                {
                                    newVals[currStart + ind] = val;
                                };
                            }
                            temp.ForEach(vis);
                        }
                        currStart += vec.Length;
                    }
                    // Returned through the implicit double[] conversion, so this branch always
                    // yields a dense vector wrapping newVals.
                    return newVals;
                }
            }
        }
        #endregion

        #region Casting
        /// <summary>
        /// Adds an implicit conversion from double[] to Vector.
        /// </summary>
        /// <param name="v"></param>
        /// <returns></returns>
        public static implicit operator Vector(double[] values)
        {
            // Wraps the array without copying and always as dense, so later writes to the array
            // show through the vector. A null array throws at values.Length.
            Vector vec = new Vector(values.Length);
            vec.values = values;
            vec.indices = null;
            return vec;
        }
        /// <summary>
        /// Casts from vector to double[], stretching it out as neccesary.
        /// </summary>
        /// <param name="v"></param>
        /// <returns></returns>
        public static implicit operator double[](Vector vec)
        {
            if (vec.IsDense)
            {
                // A read-only vector hands out a clone. A writable one returns its own array, so
                // writes to the result change the vector.
                return vec.IsReadOnly ? (double[])vec.values.Clone() : vec.values;
            }
            double[] result = new double[vec.Length];
            if (vec.IsBinary)
            {
                for (int i = 0; i < vec.indices.Length; i++)
                {
                    result[vec.indices[i]] = 1;
                }
            }
            else
            {
                for (int i = 0; i < vec.indices.Length; i++)
                {
                    result[vec.indices[i]] = vec.values[i];
                }
            }
            return result;
        }

        #endregion

        #region Norms

        /// <summary>
        /// Gets the L2Norm of the vector.
        /// </summary>
        /// <returns></returns>
        public double Norm()
        {
            // Every stored binary entry is 1, so the L2 norm is the square root of the count and
            // the L1 norm below is the count.
            if (IsBinary)
            {
                return Math.Sqrt(indices.Length);
            }
            double res = 0;
            ForEach(delegate(int ind, double value) { res += value * value; });
            return Math.Sqrt(res);
        }
        /// <summary>
        /// Gets the L1Norm of the vector.
        /// </summary>
        /// <returns></returns>
        public double L1Norm()
        {
            if (IsBinary)
            {
                return indices.Length;
            }
            double res = 0;
            ForEach(delegate(int ind, double value) { res += Math.Abs(value); });
            return res;
        }


        /// <summary>
        /// Gets the Max-norm of the vector.
        /// </summary>
        /// <returns></returns>
        public double MaxNorm()
        {
            if (IsBinary)
            {
                return 1;
            }
            // Starts at 0, so an empty non-binary vector has max-norm 0.
            double res = 0;

            ForEach(delegate(int ind, double value) { res = Math.Max(res, Math.Abs(value)); });
            return res;
        }


        #endregion

        #region Inner workings
        /// <summary>
        /// Represents a method that can be applied to a specific element in a vector.
        /// </summary>
        /// <param name="index">The index of the element that the delegate is operating on.</param>
        /// <param name="value">The value of the element.</param>
        public delegate void ValueVisitor(int index, double value);


        /// <summary>
        /// Applies the specified visitor to all values.
        /// </summary>
        /// <param name="visitor">The visitor.</param>
        public void ForEach(ValueVisitor visitor)
        {
            // Dense vectors visit every position, zeros included. Sparse forms visit only stored
            // entries, in ascending index order.
            if (IsDense)
            {
                for (int i = 0; i < values.Length; i++)
                {
                    visitor(i, values[i]);
                }
            }
            else if (IsBinary)
            {
                for (int i = 0; i < indices.Length; i++)
                {
                    visitor(indices[i], 1.0d);
                }
            }
            else
            {
                for (int i = 0; i < values.Length; i++)
                {
                    visitor(indices[i], values[i]);
                }
            }
        }

        /// <summary>
        /// Represents a method that is applied to elements in the same relative location in two different vectors.
        /// </summary>
        /// <param name="ind">The index of the elements that both the delegates are operating on.</param>
        /// <param name="val1">The value of the element in a.</param>
        /// <param name="val2">The value of the element in b.</param>
        public delegate void ParallelVisitor(int ind, double val1, double val2);

        /// <summary>
        /// Applies the delegate vis to all relative indices in a and b for which both a and b are nonZero in that index.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <param name="vis"></param>
        public static void ForEachBothNonZero(Vector a, Vector b, ParallelVisitor vis)
        {
            if (a == null) throw new ArgumentNullException("a");
            if (b == null) throw new ArgumentNullException("b");
            if (a.length != b.length) throw new InvalidOperationException("Vectors must have the same dimensionality.");

            // Two dense vectors visit every position, zeros included.
            if (a.IsDense && b.IsDense)
            {
                for (int i = 0; i < a.values.Length; i++)
                {
                    vis(i, a.values[i], b.values[i]);
                }
            }
            else if (a.indices == b.indices)
            {
                // Indices same means they're both sparse
                if (!a.IsBinary && !b.IsBinary)
                {
                    // The same index array means stored positions line up one to one, so storage
                    // slots pair directly without a merge.
                    for (int i = 0; i < a.indices.Length; i++)
                    {
                        vis(a.indices[i], a.values[i], b.values[i]);
                    }
                }
                else if (!b.IsBinary)
                {
                    for (int i = 0; i < a.indices.Length; i++)
                    {
                        vis(a.indices[i], 1, b.values[i]);
                    }
                }
                else if (!a.IsBinary)
                {
                    for (int i = 0; i < a.indices.Length; i++)
                    {
                        vis(a.indices[i], a.values[i], 1);
                    }
                }
                else // Both binary
                {
                    for (int i = 0, count = a.Count; i < count; i++)
                    {
                        vis(a.indices[i], 1, 1);
                    }
                }
            }
            else if (b.IsDense)
            {
                // One is sparse (a), the other dense (b)
                if (a.IsBinary)
                {
                    for (int i = 0; i < a.indices.Length; i++)
                    {
                        // b's value is read at a's index, and a binary entry counts as 1.
                        vis(a.indices[i], 1, b.values[a.indices[i]]);
                    }
                }
                else
                {
                    for (int i = 0; i < a.indices.Length; i++)
                    {
                        vis(a.indices[i], a.values[i], b.values[a.indices[i]]);
                    }
                }
            }
            else if (a.IsDense)
            {
                // One is sparse (b), the other dense (a)
                if (b.IsBinary)
                {
                    for (int i = 0; i < b.indices.Length; i++)
                    {
                        vis(b.indices[i], a.values[b.indices[i]], 1);
                    }
                }
                else
                {
                    for (int i = 0; i < b.indices.Length; i++)
                    {
                        vis(b.indices[i], a.values[b.indices[i]], b.values[i]);
                    }
                }
            }
            else
            {
                // Both sparse
                int ai = 0;
                int bi = 0;
                // Merge walk over two ascending index arrays. It stops when either array runs out,
                // since no later match is possible.
                while (ai < a.indices.Length && bi < b.indices.Length)
                {
                    switch (a.indices[ai].CompareTo(b.indices[bi]))
                    {
                        case 0:// Equal
                            int ind = a.indices[ai];
                            vis(ind, a.Value(ai++), b.Value(bi++));
                            break;
                        case -1: // A < B
                            ai++;
                            break;
                        // B < A
                        case 1:
                            bi++;
                            break;
                        default:
                            System.Diagnostics.Debug.Assert(false);
                            break;
                    }
                }
            }
        }
        /// <summary>
        /// Applies the delegate vis to all relative indices in a and b for which both either a or b is nonZero in that index.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <param name="vis"></param>
        public static void ForEachEitherNonZero(Vector a, Vector b, ParallelVisitor vis)
        {
            if (a == null) throw new ArgumentNullException("a");
            if (b == null) throw new ArgumentNullException("b");
            if (a.length != b.length) throw new InvalidOperationException("Vectors must have the same dimensionality.");
            // Identical index arrays store the same positions, so "either" equals "both". This
            // also catches two dense vectors, whose indices are both null.
            if (a.indices == b.indices)
            {
                ForEachBothNonZero(a, b, vis);
                return;
            }
            if (b.IsDense)
            {
                // One is sparse (a), the other dense (b)
                if (a.IsBinary)
                {
                    // Walks every position of the dense side, advancing aArrInd when a stores that
                    // position. This relies on a's indices being ascending.
                    for (int i = 0, aArrInd = 0; i < b.values.Length; i++)
                    {
                        if (aArrInd < a.indices.Length
                            && i == a.indices[aArrInd])
                        {
                            aArrInd++;
                            vis(i, 1, b.values[i]);
                        }
                        else
                        {
                            vis(i, 0, b.values[i]);
                        }
                    }
                }
                else
                {
                    for (int i = 0, aArrInd = 0; i < b.values.Length; i++)
                    {
                        double aVal = aArrInd < a.indices.Length
                            && i == a.indices[aArrInd] ?
                            a.values[aArrInd++] : 0;
                        vis(i, aVal, b.values[i]);
                    }
                }
            }
            else if (a.IsDense)
            {
                // One is sparse (b), the other dense (a)
                if (b.IsBinary)
                {
                    for (int i = 0, bArrInd = 0; i < a.values.Length; i++)
                    {
                        if (bArrInd < b.indices.Length
                            && i == b.indices[bArrInd])
                        {
                            bArrInd++;
                            vis(i, a.values[i], 1);
                        }
                        else
                        {
                            vis(i, a.values[i], 0);
                        }
                    }
                }
                else
                {
                    for (int i = 0, bArrInd = 0; i < a.values.Length; i++)
                    {
                        double bVal = bArrInd < b.indices.Length
                            && i == b.indices[bArrInd] ?
                            b.values[bArrInd++] : 0;
                        vis(i, a.values[i], bVal);
                    }
                }
            }
            else
            {
                int ai = 0;
                int bi = 0;
                while (ai < a.indices.Length && bi < b.indices.Length)
                {
                    switch (a.indices[ai].CompareTo(b.indices[bi]))
                    {
                        case 0:// Equal
                            vis(b.indices[bi], a.Value(ai), b.Value(bi));
                            ai++;
                            bi++;
                            break;
                        // A < B
                        case -1:
                            vis(a.indices[ai], a.Value(ai), 0);
                            ai++;
                            break;
                        // B < A
                        case 1:
                            vis(b.indices[bi], 0, b.Value(bi));
                            bi++;
                            break;
                        default:
                            System.Diagnostics.Debug.Assert(false);
                            break;
                    }
                }
                // Leftover entries of one side pair with 0.
                for (; ai < a.indices.Length; ai++)
                {
                    vis(a.indices[ai], a.Value(ai), 0);
                }
                for (; bi < b.indices.Length; bi++)
                {
                    vis(b.indices[bi], 0, b.Value(bi));
                }
            }
        }
        #endregion
        #region Multiplications
        /// <summary>
        /// Helper class for sorting the indices of an array.
        /// </summary>
        internal class IndexSortComparer : System.Collections.Generic.IComparer<int>
        {
            IList<int> indices;
            /// <summary>
            /// Initializes a new instance of the IndexSortComparer class.
            /// </summary>
            /// <param name="indices"></param>
            public IndexSortComparer(IList<int> indices)
            {
                this.indices = indices;
            }
            #region IComparer<int> Members

            /// <summary>
            /// Compares the indices indexed by x and y in the comparer's construction.
            /// </summary>
            /// <param name="x">Pointer to an element in the list.</param>
            /// <param name="y">Pointer to another element in the list.</param>
            /// <returns>A positive number if indices[x] &gt; indices[y], zero if
            /// indices[x] == indices[y], and a negative number otherwise.</returns>
            public int Compare(int x, int y)
            {
                return indices[x].CompareTo(indices[y]);
            }
            #endregion
        }

        /// <summary>
        /// The dot product.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public static double DotProduct(Vector a, Vector b)
        {
            if (a == null) throw new ArgumentNullException("a");
            if (b == null) throw new ArgumentNullException("b");
            // Two dense vectors also land here, since null equals null. A binary vector sharing
            // indices with a valued one falls through to the general case.
            if (a.indices == b.indices)
            {
                // If indices are the same, they are either both dense
                // or both the same sort of sparse.
                if (a.Length != b.Length) throw new ArgumentException("Vectors must have the same dimensionality.");
                if (a.IsBinary && b.IsBinary)
                {
                    // Both are binary with the same positions, so each pair contributes 1 * 1.
                    return a.Count;
                }
                else if (!a.IsBinary && !b.IsBinary)
                {
                    double rslt = 0;
                    for (int i = 0; i < a.values.Length; i++)
                    {
                        rslt += a.values[i] * b.values[i];
                    }
                    return rslt;
                }
            }
            double result = 0;
            // b.values is indexed by a's stored positions.
            if (a.IsBinary && b.IsDense)         // One of them is binary, the other dense
            {
                for (int i = 0; i < a.indices.Length; i++)
                {
                    result += b.values[a.indices[i]];
                }
            }
            else if (b.IsBinary && a.IsDense)     // here also
            {
                for (int i = 0; i < b.indices.Length; i++)
                {
                    result += a.values[b.indices[i]];
                }
            }
            else                                // General case
            {
                Vector bb = a, cc = b;
                ParallelVisitor visi = null;
                {
                    if (visi == null)
                    {
                        visi = delegate(int ind, double val1, double val2)
                        {
                            result += val1 * val2;
                        }
                        ;
                    }
                    // ForEachBothNonZero checks nulls and lengths for this path.
                    ForEachBothNonZero(bb, cc, visi);
                }
            }
            return result;
        }

        #endregion

        #region additional functions
        /// <summary>
        /// Gets the distance between the indicated vectors.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public static double Distance(Vector a, Vector b)
        {
            double res = 0;
            // Only positions stored in either vector can differ. Example: (3, 0) and (0, 4) give
            // sqrt(9 + 16) = 5.
            ForEachEitherNonZero(a, b, delegate(int ind, double val1, double val2) { double diff = val1 - val2; res += diff * diff; });
            return Math.Sqrt(res);
        }



        #endregion
        #region Mutable and Immutable

        /// <summary>
        /// Specifies whether this instance is mutable or not.
        /// </summary>
        /// <remarks>Base vectors are immutable.</remarks>
        /// <returns>'true' if the vector is mutable.</returns>
        public virtual bool IsReadOnly
        {
            // Base vectors report read-only. The copy constructor and the double[] cast use this
            // to decide whether to share or clone values.
            get
            {
                return true;
            }
        }
        #endregion

        #region Exceptions

        /// <summary>
        /// Thrown when vectors are compared and neither a == b nor (a != b &amp;&amp; !a[i].Not_equals(v[i]) for all i) holds.
        /// </summary>
        private class NotEqualException : Exception
        {


            /// <summary>
            /// Constructor.
            /// </summary>
            public NotEqualException()
            {
            }

        }

        #endregion


        #region Operators
        /// <summary>
        /// Performs the dot product of two vectors, using the 'Xor' operator (Exclusive OR)
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public static double operator ^(Vector a, Vector b)
        {
            // ^ binds looser than + and ==, so a ^ b + c parses as a ^ (b + c); use parentheses.
            return Vector.DotProduct(a, b);
        }


        /// <summary>
        /// Sums two vectors.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public static WritableVector operator +(Vector a, Vector b)
        {
            if (a == null) throw new ArgumentNullException("a");
            if (b == null) throw new ArgumentNullException("b");
            if (a.Length != b.Length) throw new ArgumentException("Vectors must have the same dimensionality.");
            WritableVector res = new WritableVector(a.Length);
            res.AddInto(a, b);
            return res;
        }


        /// <summary>
        /// Gets the subtraction of two vectors.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public static WritableVector operator -(Vector a, Vector b)
        {
            if (a == null) throw new ArgumentNullException("a");
            if (b == null) throw new ArgumentNullException("b");
            if (a.Length != b.Length) throw new ArgumentException("Vectors must have the same dimensionality.");
            WritableVector res = new WritableVector(a.Length);
            res.AddMultInto(a, b, -1);
            return res;
        }


        /// <summary>
        /// Negates all the values in the given vector.
        /// </summary>
        /// <param name="a"></param>
        /// <returns></returns>
        public static WritableVector operator -(Vector a)
        {
            if (a == null) throw new ArgumentNullException("a");
            WritableVector res = new WritableVector(a.Length);
            res.ScaleInto(a, -1);
            return res;
        }


        /// <summary>
        /// Performs a scalar multiplication of a vector.
        /// </summary>
        /// <param name="a">The vector to be multiplied by a.</param>
        /// <param name="d">The scalar to multiply a by.</param>
        /// <returns></returns>
        public static WritableVector operator *(Vector a, double d)
        {
            if (a == null) throw new ArgumentNullException("a");
            WritableVector res = new WritableVector(a.Length);
            res.ScaleInto(a, d);
            return res;
        }


        /// <summary>
        /// Performs a scalar multiplication of a vector.
        /// </summary>
        /// <param name="d">The scalar to multiply a by.</param>
        /// <param name="a">The vector to be multiplied by a.</param>
        /// <returns>A new scaled vector.</returns>
        public static WritableVector operator *(double d, Vector a)
        {
            return a * d;
        }

        /// <summary>
        /// Performs an element-wise multiplication (like dot product, but not summing)
        /// </summary>
        /// <param name="a"></param>
        /// <param name="d"></param>
        /// <returns></returns>
        public static WritableVector operator *(Vector a, Vector b)
        {
            if (a == null) throw new ArgumentNullException("a");
            if (b == null) throw new ArgumentNullException("b");
            if (a.Length != b.Length) throw new ArgumentException("Vectors must have the same dimensionality.");
            WritableVector res = new WritableVector(a);
            res.ScaleBy(b);
            return res;
        }
        #endregion

        /// <summary>
        /// Performs a scalar multiplication of a vector.
        /// </summary>
        /// <param name="a">The vector to be multiplied by a.</param>
        /// <param name="d">The scalar to multiply a by.</param>
        /// <returns></returns>
        public static WritableVector operator /(Vector a, double d)
        {
            // Multiplies by the reciprocal, so d = 0 scales by infinity instead of throwing.
            return a * (1 / d);
        }

        /// <summary>
        /// Determines whether the specified <see cref="Vector"/> is equal to
        /// this instance.	
        /// </summary>
        /// <param name="other">The <see cref="Vector"/> to compare with this instance.</param>
        /// <returns>
        /// 	<c>true</c> if the specified <see cref="Vector"/> is equal to this
        /// instance; otherwise, <c>false</c>.
        /// </returns>
        public bool AlmostEquals(Vector other)
        {
            // Reference-equal vectors are equal without a scan.
            if ((object)other == this)
            {
                return true;
            }
            if (this.length != other.length)
            {
                return false;
            }
            // Same form: storage arrays are compared directly. Indices must match exactly and
            // values must match within MathUtil.AlmostEqual.
            if (this.IsDense == other.IsDense
                && this.IsBinary == other.IsBinary)
            {
                if (!IsDense && this.indices != other.indices)
                {
                    if (indices.Length != other.indices.Length)
                    {
                        return false;
                    }
                    else
                    {
                        for (int i = 0; i < indices.Length; i++)
                        {
                            if (indices[i] != other.indices[i])
                            {
                                return false;
                            }
                        }
                        // After an exact match this vector adopts other's index array. The
                        // contents are identical, and later comparisons between the two pass on
                        // the reference check.
                        indices = other.indices;
                    }
                }
                if (!IsBinary && this.values != other.values)
                {
                    if (values.Length != other.values.Length)
                    {
                        return false;
                    }
                    else
                    {
                        for (int i = 0; i < values.Length; i++)
                        {
                            if (!MathUtil.AlmostEqual(values[i], other.values[i]))
                            {
                                return false;
                            }
                        }
                    }
                }
            }
            else
            {
                // Mixed forms walk the union of stored positions. The first mismatch throws
                // NotEqualException to leave the visitor early, and the catch below turns it into
                // false.
                try
                {
                    ParallelVisitor pvis = delegate(int ind, double a, double b)
                    {
                        if (!MathUtil.AlmostEqual(a, b))
                        {
                            throw new NotEqualException();
                        }
                    };
                    ForEachEitherNonZero(this, other, pvis);
                }
                catch (NotEqualException)
                {
                    return false;
                }
            }
            return true;

        }
    }
}
