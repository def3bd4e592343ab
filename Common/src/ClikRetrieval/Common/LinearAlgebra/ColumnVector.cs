/*
 * Stores an n-by-1 matrix in a plain array, so Rows is the array length and Cols is always 1, and
 * any column index other than 0 throws. The array constructor and ToArray both clone, so neither
 * the caller's array nor the returned one shares storage with the vector.
 */
using System;

namespace Common.LinearAlgebra
{
    public class ColumnVector<T> : IMatrix<T>
    {
        /// <summary>
        /// Use 0-valued copy constructor.
        /// </summary>
        /// <param name="iSize">Vector length.</param>
        public ColumnVector(int iSize)
        {
            // Elements start at default(T), e.g. 0.0 for double.
            m_rgt = new T[iSize];
        }

        public ColumnVector(T[] rgt)
        {
            m_rgt = (T[]) rgt.Clone();
        }

        /// <summary>
        /// Copies column 0 of a matrix that must have exactly one column.
        /// </summary>
        public ColumnVector(IMatrix<T> m)
        {
            if (m.Cols != 1)
                throw new Exception("Column vector must be intialized with a single-column matrix!");
            m_rgt = new T[m.Rows];
            for (int i = 0; i < m.Rows; i++)
                m_rgt[i] = m[i, 0];   
        }
               
        public T[] ToArray()
        {
            return (T[]) m_rgt.Clone();
        }

        public int Rows
        {
            get { return m_rgt.Length; }
        }

        public int Cols
        {
            get { return 1; }
        }

        public T this[int i, int j]
        {
            get
            {
                if (j != 0)
                    throw new Exception("Attempt to access columns other than 0 in column vector!");
                return m_rgt[i];
            }
            set
            {
                if (j != 0)
                    throw new Exception("Attempt to access columns other than 0 in column vector!");
                m_rgt[i] = value;
            }
        }
        
        protected T[] m_rgt;
    }
}
