using System;

namespace Common.Numeric
{
    public static class MathExt
    {
        /// <summary>log(exp(a) + exp(b)).</summary>
        public static double SoftMax(double a, double b)
        {
            return MyMath.SoftMax(a, b);
        }

        /// <summary>
        /// Log of the sum of the exponentials of the values: log(sum(exp(x[i]))).
        /// </summary>
        public static double SoftMax(this double[] rgd)
        {
            return SoftMax(rgd, rgd.Length);
        }

        public static double SoftMax(System.Collections.Generic.List<double> l)
        {
            return SoftMax(l.ToArray());
        }

        /// <summary>
        /// Log of the sum of the exponentials of the first n values.
        /// </summary>
        public static double SoftMax(double[] rgd, int n)
        {
            double max = double.NegativeInfinity;
            for (int i = 0; i < n; i++)
                if (rgd[i] > max)
                    max = rgd[i];
            if (double.IsNegativeInfinity(max) || double.IsPositiveInfinity(max))
                return max;
            double sum = 0;
            for (int i = 0; i < n; i++)
                sum += Math.Exp(rgd[i] - max);
            return max + Math.Log(sum);
        }
    }
}
