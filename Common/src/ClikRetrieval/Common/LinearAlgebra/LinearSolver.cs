/*
 * Solves square systems Ax = b by LUP decomposition followed by forward and back substitution. The
 * first Solve copies A and decomposes the copy, so A is left unchanged. The other two solve from
 * an existing decomposition: one takes L and U packed in one matrix with a pivot array, the other
 * takes separate L, U and P matrices as LUPDecomp.Decomp fills them.
 */
using Common.Utils;

namespace Common.LinearAlgebra
{
    public class LinearSolver
    {
        public static void Solve(IMatrix<double> A, IMatrix<double> b, IMatrix<double> x)
        {    
            int n = A.Rows;            
            Matrix<double> LU = new Matrix<double>(n, n);
            int[] rgiPivot = new int[n];
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++)
                    LU[i, j] = A[i, j];
            // DecompInPlace throws for a non-square or singular matrix.
            LUPDecomp.DecompInPlace(LU, rgiPivot);
            Solve(LU, rgiPivot, b, x);
        }
        
        /// <summary>
        /// Takes PLUx = b.
        /// </summary>
        /// <param name="LU">L and U were in A on output of LUPDecomp, with permutation p.</param>
        public static void Solve(IMatrix<double> LU, int[] Pi, IMatrix<double> b, IMatrix<double> x)
        {
            int n = LU.Rows;
            Matrix<double> y = new Matrix<double>(n, 1);
            // Forward substitution treats L's diagonal as 1, which is why the packed matrix can
            // hold U's diagonal in the same cells. Pi[i] is the original row moved to row i, so
            // b[Pi[i]] is the permuted right-hand side.
            for (int i = 0; i < n; i++)
            {
                double sum = 0;
                for (int j = 0; j < i; j++)
                    sum += LU[i, j] * y[j, 0];
                y[i, 0] = b[Pi[i],0] - sum;
            }
            // Back substitution runs from the last row up, so x[j] for every j > i is already set
            // when row i divides by the pivot U[i,i].
            for (int i = n - 1; i >= 0; i--)
            {
                double sum = 0;
                for (int j = i + 1; j < n; j++)
                    sum += LU[i, j] * x[j, 0];
                x[i, 0] = (y[i, 0] - sum) / LU[i, i];
            }
        }

        /// <summary>
        /// Takes PLUx = b.
        /// </summary>
        public static void Solve(IMatrix<double> L, IMatrix<double> U, IMatrix<double> P, IMatrix<double> b, IMatrix<double> x)
        {
            int n = L.Rows;
            Matrix<double> b_perm = new Matrix<double>(n, 1);
            // P has a 1 at column Pi[i] of row i, so P·b equals the b[Pi[i]] reordering used by
            // the packed overload.
            MatrixAlgorithms.Multiply(P, b, b_perm);
            Matrix<double> y = new Matrix<double>(n, 1);
            for (int i = 0; i < n; i++)
            {
                double sum = 0;
                // L's diagonal is skipped here too, so it is taken as 1 whatever it holds.
                for (int j = 0; j < i; j++)
                    sum += L[i, j] * y[j, 0];
                y[i, 0] = b_perm[i, 0] - sum;
            }
            for (int i = n - 1; i >= 0; i--)
            {
                double sum = 0;
                for (int j = i + 1; j < n; j++)
                    sum += U[i, j] * x[j, 0];
                x[i, 0] = (y[i, 0] - sum) / U[i, i];
            }
        }               
    }
}
