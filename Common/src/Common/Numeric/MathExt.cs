using System;

namespace Common.Numeric
{
    public static class MathExt
    {
        /// <summary>Neither infinite nor NaN.</summary>
        public static bool IsFinite(this double d)
        {
            return !double.IsNaN(d) && !double.IsInfinity(d);
        }

        /// <summary>log(exp(a) + exp(b)), without overflow.</summary>
        public static double SoftMax(double a, double b)
        {
            // The pair form lives in MyMath and the array forms here; each class forwards to the
            // other.
            return MyMath.SoftMax(a, b);
        }

        /// <summary>The digamma function, the derivative of log Gamma (x &gt; 0).</summary>
        public static double Digamma(this double x)
        {
            double d = 0;
            // Uses psi(x) = psi(x+1) - 1/x to raise x to at least 6, where the series is accurate;
            // e.g. x = 1 subtracts 1/1 through 1/5 and evaluates at 6.
            for (; x < 6; x++)
                d -= 1 / x;
            double f = 1 / (x * x);
            // Asymptotic series ln x - 1/(2x) - 1/(12x^2) + 1/(120x^4) - ..., in Horner form in f
            // = 1/x^2.
            return d + Math.Log(x) - 0.5 / x - f * (1.0 / 12 - f * (1.0 / 120 - f * (1.0 / 252 - f * (1.0 / 240 - f / 132))));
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
            // An infinite max is returned as is (n = 0 gives -infinity), since x - max would be
            // NaN.
            if (double.IsNegativeInfinity(max) || double.IsPositiveInfinity(max))
                return max;
            double sum = 0;
            for (int i = 0; i < n; i++)
                sum += Math.Exp(rgd[i] - max);
            // Example: {0, 0} gives max 0, sum 2, result ln 2.
            return max + Math.Log(sum);
        }
    }
}
