using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Common.Collections;

namespace Common.LinearAlgebra
{
    /// <summary>
    /// Basic dense matrix implementation.
    /// </summary>
    public class Matrix<T> : IMatrix<T>
    {
        /// <summary>
        /// Create a square matrix with a backtriangular fill.
        /// </summary>
        /// <param name="t"></param>
        /// <param name="tBelowDiag"></param>
        public Matrix(Common.Collections.TriangularArray<T> t, T tBelowDiag) : this(t.MaxLen, t.MaxLen)
        {
            // Entries strictly above the diagonal come from the triangular array shifted one
            // column left. The diagonal and everything below get tBelowDiag. For MaxLen 3, element
            // (0,2) is t[0,1].
            for (int i = 0; i < t.MaxLen; i++)
                for (int j = 0; j < t.MaxLen; j++)
                    this[i, j] = (i < j) ? t[i, j - 1] : tBelowDiag;
        }

        /// <summary>
        /// Initializes a new matrix with the default value of T
        /// </summary>
        public Matrix(int iRows, int iCols)
        {
            m_iRows = iRows;
            m_iCols = iCols;
            // Row-major storage: (r, c) lives at r * Cols + c. In a 3x4 matrix, (1,2) is index 6.
            m_rgt = new T[iRows * iCols];
        }

        /// <summary>
        /// Create a copy of this matrix.
        /// </summary>
        public Matrix<T> Copy()
        {
            Matrix<T> m = new Matrix<T>(this.Rows, this.Cols);
            Array.Copy(m_rgt, m.m_rgt, this.Rows * this.Cols);
            return m;
        }

        public int Rows
        {
            get { return m_iRows; }
        }

        public int Cols
        {
            get { return m_iCols; }
        }

        public T this[int row, int col]
        {
            // Only the flat index is range-checked, so col must be kept below Cols: (0, Cols) maps
            // to (1, 0).
            get { return m_rgt[row * m_iCols + col]; }
            set { m_rgt[row * m_iCols + col] = value; }
        }

        /// <summary>
        /// Creates a matrix of (Rows + 1) by (Cols + 1) where the top row and left column contain row and column labels.
        /// The (0,0) element is empty.
        /// </summary>
        /// <param name="esRowLabels">lables of the rows</param>
        /// <param name="esColLabels">labels fot he columns</param>
        /// <returns>the matrix with the lables composed as strings</returns>
        public Matrix<string> LabelMatrix(IEnumerable<string> esRowLabels, IEnumerable<string> esColLabels)
        {
            return LabelMatrix(esRowLabels, esColLabels, t => t.ToString());
        }
        
        /// <summary>
        /// Creates a matrix of (Rows + 1) by (Cols + 1) where the top row and left column contain row and column labels.
        /// The (0,0) element is empty.
        /// </summary>
        /// <param name="esRowLabels">lables of the rows</param>
        /// <param name="esColLabels">labels fot he columns</param>
        /// <returns>the matrix with the lables composed as strings</returns>
        public Matrix<string> LabelMatrix(IEnumerable<string> esRowLabels, IEnumerable<string> esColLabels, Stringify sify)
        {
            // With fewer labels than rows or columns, the remaining label cells stay null.
            Matrix<string> sm = new Matrix<string>(Rows + 1, Cols + 1);
            sm[0, 0] = "";
            int i = 1, j = 1;
            foreach (string s in esRowLabels)
                sm[i++, 0] = s;
            foreach (string s in esColLabels)
                sm[0, j++] = s;
            for (i = 0; i < Rows; i++)
                for (j = 0; j < Cols; j++)
                    sm[i + 1, j + 1] = sify(this[i, j]);
            return sm;
        }

        public string PrettyPrint()
        {
            return PrettyPrint(true);
        }

        /// <summary>
        /// Each column is right-aligned to its widest cell. Width is measured in display columns,
        /// so wide characters count double.
        /// </summary>
        public string PrettyPrint(bool bWithBrackets)
        {
            Matrix<string> mStr = new Matrix<string>(m_iRows, m_iCols);
            List<int> cLen = new List<int>();
            for (int i = 0; i < Rows; i++)
            {
                for (int j = 0; j < Cols; j++)
                {
                    // ToString is called on every element, so a null element of a reference type
                    // throws here.
                    string s = this[i, j].ToString();
                    mStr[i, j] = s;
                    // The first row creates the per-column widths, and later rows only widen them.
                    if (i == 0)
                        cLen.Add(DisplayWidth(s));
                    else
                        cLen[j] = Math.Max(cLen[j], DisplayWidth(s));
                }
            }
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < Rows; i++)
            {
                if (bWithBrackets)
                    sb.Append("[");
                for (int j = 0; j < Cols; j++)
                {
                    sb.Append(' ');
                    for (int k = DisplayWidth(mStr[i, j]); k < cLen[j]; k++)
                        sb.Append(' ');
                    sb.Append(mStr[i, j]);
                }
                if (bWithBrackets)
                    sb.Append(" ]");
                sb.AppendLine();
            }
            return sb.ToString();
        }

        private int DisplayWidth(string s)
        {
            int n = 0;
            foreach (char c in s)
                n += WideChar(c) ? 2 : 1;
            return n;
        }

        /// <summary>
        /// Whether the character takes two columns when displayed.
        /// </summary>
        /// <param name="c">the char</param>
        /// <returns>if this is a wide char</returns>
        private bool WideChar(char c)
        {
            // Only single chars are tested, so each half of a surrogate pair counts as 1.
            return ((c >= 0x1100 && c <= 0x115F) ||
                    (c >= 0x2329 && c <= 0x232A) ||
                    (c >= 0x2E80 && c <= 0x303E) ||
                    (c >= 0x3041 && c <= 0x33FF) ||
                    (c >= 0xA000 && c <= 0xA4C6) ||
                    (c >= 0xF900 && c <= 0xFAD9) ||
                    (c >= 0xFE10 && c <= 0xFE19) ||
                    (c >= 0xFE30 && c <= 0xFE6B) ||
                    (c >= 0xFF01 && c <= 0xFF60) ||
                    (c >= 0xFFE0 && c <= 0xFFE6)        );
        }

        public delegate string Stringify(T t);

        protected int m_iRows;
        protected int m_iCols;
        protected int m_iMult;
        protected T[] m_rgt;
    }

    public class MatrixAlgorithms
    {
        /// <summary>
        /// Multiplies two matrices together.
        /// </summary>
        public static void Multiply(IMatrix<double> m1, IMatrix<double> m2, IMatrix<double> mProduct)
        {
            // Dimensions are checked before anything is written, so a mismatch leaves mProduct
            // untouched.
            if (m1.Cols != m2.Rows)
                throw new Exception("matrices aren't compatible!");
            if (mProduct.Rows != m1.Rows || mProduct.Cols != m2.Cols)
                throw new Exception("incorrect target dimensions!");
            // mProduct must not be the same object as m1 or m2, because its cells are overwritten
            // while those are still being read.
            for (int i = 0; i < m1.Rows; i++)
                for (int j = 0; j < m2.Cols; j++)
                {
                    double m = 0;
                    for (int k = 0; k < m1.Cols; k++)
                        m += m1[i, k] * m2[k, j];
                    mProduct[i, j] = m;
                }
        }
        
        /// <summary>
        /// Multiplies a matrix by a scalar value.
        /// </summary>
        public static void Scale(IMatrix<double> m, double s)
        {
            for (int i = 0; i < m.Rows; i++)
                for (int j = 0; j < m.Cols; j++)
                    m[i, j] = m[i, j] * s;
        }

        /// <summary>
        /// Returns the dot product of between v1 and v2.  Both vectors must have the same dimensions.
        /// </summary>
        public static double Dot(ColumnVector<double> v1, ColumnVector<double> v2)
        {
            if (v1.Rows != v2.Rows)
                throw new Exception("incompatible vector dimensions for dot product.");
            double d = 0;
            for (int i = 0; i < v1.Rows; i++)
                d += v1[i, 0] * v2[i, 0];
            return d;
        }

        /// <summary>
        /// Returns the norm (sqrt of sum of squares).
        /// </summary>
        public static double L2Norm(ColumnVector<double> v)
        {
            // For example, (3, 4) gives 5.
            return (double)Math.Sqrt(MatrixAlgorithms.Dot(v, v));
        }
    }

    /// <summary>
    /// Adaptor class that makes a matrix behave as its transpose.
    /// </summary>
    public class MatrixTranspose<T> : IMatrix<T>
    {
        protected IMatrix<T> m_mat;
        /// <summary>
        /// Holds a reference, not a copy. Reads reflect later changes to m, and writes go through
        /// to it.
        /// </summary>
        public MatrixTranspose(IMatrix<T> m)
        {
            m_mat = m;
        }
        public int Rows
        {
            get { return m_mat.Cols; }
        }

        public int Cols
        {
            get { return m_mat.Rows; }
        }

        public T this[int i, int j]
        {
            get
            {
                return m_mat[j, i];
            }
            set
            {
                m_mat[j, i] = value;
            }
        }
    }
}
