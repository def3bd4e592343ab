/*
 * Vector and log-space helpers over double arrays; the array SoftMax overloads forward to MathExt,
 * and Norm and Max build on DotProduct and ArgMax.
 */
using System;

namespace Common.Numeric
{
    /// <summary>
    /// Numeric helpers.
    /// </summary>
    public static class MyMath
    {
        /// <summary>log(exp(a) + exp(b)), without overflow.</summary>
        public static double SoftMax(double a, double b)
        {
            double hi = Math.Max(a, b);
            double lo = Math.Min(a, b);
            // When both inputs are negative infinity (log of zero), this returns negative infinity
            // instead of computing infinity minus infinity, which would give NaN.
            if (double.IsNegativeInfinity(lo))
                return hi;
            // Subtracting the larger value keeps Exp's argument at or below 0, so it cannot
            // overflow; for example, a = 1000 and b = 999 give 1000 + log(1 + e^-1), about
            // 1000.313.
            return hi + Math.Log(1.0 + Math.Exp(lo - hi));
        }

        /// <summary>The Euclidean length of the vector.</summary>
        public static double Norm(double[] x)
        {
            return Math.Sqrt(DotProduct(x, x));
        }

        /// <summary>log(sum(exp(x[i]))), without overflow.</summary>
        public static double SoftMax(double[] x)
        {
            return MathExt.SoftMax(x);
        }

        /// <summary>log(sum(exp(x[i]))) over the first n values.</summary>
        public static double SoftMax(double[] x, int n)
        {
            return MathExt.SoftMax(x, n);
        }

        public static double SoftMax(System.Collections.Generic.List<double> l)
        {
            return MathExt.SoftMax(l);
        }

        public static double Max(double[] x)
        {
            return x[ArgMax(x)];
        }

        /// <summary>The index of the greatest value (the first of equal ones).</summary>
        public static int ArgMax(double[] x)
        {
            // The search starts at index 0, so an empty array yields 0, and Max then throws on
            // x[0].
            int iBest = 0;
            for (int i = 1; i < x.Length; i++)
                if (x[i] > x[iBest])
                    iBest = i;
            return iBest;
        }

        public static void ScaleBy(double[] x, double d)
        {
            for (int i = 0; i < x.Length; i++)
                x[i] *= d;
        }

        /// <summary>result = x + alpha * d.</summary>
        public static void AffineTransform(double[] x, double[] d, double alpha, double[] result)
        {
            // Only x's length is checked; d and result must be at least as long. Result may be the
            // same array as x, because each cell is read before it is written.
            for (int i = 0; i < x.Length; i++)
                result[i] = x[i] + alpha * d[i];
        }

        public static void Fill(double[] x, double value)
        {
            for (int i = 0; i < x.Length; i++)
                x[i] = value;
        }

        public static double DotProduct(double[] x, double[] y)
        {
            if (x.Length != y.Length)
                throw new ArgumentException("Vectors differ in length.");
            double sum = 0;
            for (int i = 0; i < x.Length; i++)
                sum += x[i] * y[i];
            return sum;
        }
    }
}
