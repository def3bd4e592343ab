using System;

using Common.Utils;

namespace Common.LinearAlgebra
{
    public class LUPDecomp
    {   
        /// <summary>
        /// Takes A = PLU.  A and L can be the same.
        /// </summary>
        /// <param name="A">input (may be destroyed if L==A).</param>
        /// <param name="L">output.</param>
        /// <param name="U">output.</param>
        /// <param name="P">output.</param>
        public static void Decomp(IMatrix<double> A, IMatrix<double> L, IMatrix<double> U, IMatrix<double> P)
        {
            // Holds the row permutation; rgiPivot[i] is the original row now placed at row i.
            int[] rgiPivot = new int[A.Rows];
            for (int i = 0; i < A.Rows; i++)
                for (int j = 0; j < A.Cols; j++)
                    L[i, j] = A[i, j];
            // The decomposition runs on the copy in L, so A stays intact unless the caller passed
            // the same matrix as A and L.
            DecompInPlace(L, rgiPivot);
            for (int i = 0; i < A.Rows; i++)
                for (int j = 0; j < A.Cols; j++)
                {
                    // The upper triangle including the diagonal goes to U. L keeps the multipliers
                    // below the diagonal and gets a unit diagonal and zeros above it.
                    if (i <= j)
                    {
                        U[i, j] = L[i, j];
                        L[i, j] = i == j ? 1 : 0;
                    }
                    else
                        U[i, j] = 0;
                    // Row i of P has its single 1 in column rgiPivot[i].
                    P[i, j] = j == rgiPivot[i] ? 1 : 0;
                }
        }

        /// <summary>
        /// Takes A=PLU.
        /// </summary>
        /// <param name="A">Destroyed on output and will contain L and U after.</param>
        /// <param name="Pi">On output, this matrix's i'th permutation is in Pi[i].</param>
        public static void DecompInPlace(IMatrix<double> A, int[] Pi)
        {
            int n = A.Rows;
            if (n != A.Cols)
                throw new Exception("Cannot perform an LUP decomposition on a non-square matrix!");            
            for (int i = 0; i < n; i++)
            {
                Pi[i] = i;
            }            
            for (int j = 0; j < n; j++)
            {
                // Starting at 0 means a column that is all zeros from row j down leaves i_max at
                // -1, which is reported as singular.
                double d_max = 0;
                int i_max = -1;
                for (int i = j; i < n; i++)
                    if (Math.Abs(A[i, j]) > d_max)
                    {
                        d_max = Math.Abs(A[i, j]);
                        i_max = i;
                    }
                if (i_max == -1)
                    throw new Exception("Singular matrix!");
                Statics.Swap(ref Pi[j], ref Pi[i_max]);
                // Whole rows are swapped, including multipliers already stored left of column j,
                // so L stays consistent with the final permutation.
                for (int i = 0; i < n; i++)
                {
                    double tmp = A[j, i];
                    A[j, i] = A[i_max, i];
                    A[i_max, i] = tmp;
                }              
                for (int i = j + 1; i < n; i++)
                {
                    // The multiplier overwrites the entry it eliminates, which is how L and U
                    // share one matrix.
                    A[i, j] = A[i, j] / A[j, j];
                    for (int k = j + 1; k < n; k++)
                        A[i, k] = A[i, k] - A[i, j] * A[j, k];
                }
            }
        }
    }
}
