/*
 * Fits least-squares coefficients by solving the normal equations, and scores a fit by
 * correlation.
 */
using System;

using Common.Utils;

namespace Common.LinearAlgebra
{
    public class LinearRegression
    {
		/// <summary>
		/// For X with n rows and p columns, builds the p-by-p XᵀX and the p-by-1 Xᵀy through a
		/// transpose view of X rather than a copy, then solves (XᵀX)d = Xᵀy. d must be p-by-1.
		/// </summary>
		public static void Solve(IMatrix<double> X, IMatrix<double> y, IMatrix<double> d)
        {
            Matrix<double> XTX = new Matrix<double>(X.Cols,X.Cols);
            IMatrix<double> XT = new MatrixTranspose<double>(X);
            MatrixAlgorithms.Multiply(XT, X, XTX);
            Matrix<double> XTy = new Matrix<double>(X.Cols, 1);
            MatrixAlgorithms.Multiply(XT, y, XTy);
            LinearSolver.Solve(XTX, XTy, d);
        }
        
        /// <summary>
        /// Pearson correlation between the fitted values X·d and y. If either series is constant, a
        /// denominator term is zero or near zero, so the result is NaN or dominated by rounding.
        /// </summary>
        public static double CorrelationCoefficient(IMatrix<double> X, IMatrix<double> y, IMatrix<double> d)
        {
            Matrix<double> yhat = new Matrix<double>(X.Rows, 1);
            MatrixAlgorithms.Multiply(X, d, yhat);
            double dSumXY = 0, dSumX = 0, dSumY = 0, dSumXX = 0, dSumYY = 0;
            for (int i = 0; i < y.Rows; i++)
            {
                double x = yhat[i, 0];
                double yi = y[i, 0];
                dSumX += x;
                dSumY += yi;
                dSumXY += x * yi;
                dSumXX += x * x;
                dSumYY += yi * yi;
            }
            int n = y.Rows;
            return (double)(n * dSumXY - dSumX * dSumY) / (Math.Sqrt(n * dSumXX - dSumX * dSumX) * Math.Sqrt(n * dSumYY - dSumY * dSumY));
        }
    }
}
