using System;

namespace Common.Numeric
{
    /// <summary>
    /// Adds probabilities kept as natural logs: log(exp(a) + exp(b)), with log(1 + exp(-d))
    /// read from a precomputed table (linear interpolation) instead of calling Exp and Log.
    /// </summary>
    public class LogAddTable
    {
        private const double MAX_DIFF = 40.0;
        private const int STEPS_PER_UNIT = 1000;
        private static readonly double[] s_table = BuildTable();

        private static double[] BuildTable()
        {
            // One entry per 1/1000 from 0 to 40, plus spare ones so s_table[i + 1] stays in range
            // when d is just under 40.
            int n = (int)(MAX_DIFF * STEPS_PER_UNIT) + 2;
            double[] table = new double[n];
            for (int i = 0; i < n; i++)
                table[i] = Math.Log(1.0 + Math.Exp(-(double)i / STEPS_PER_UNIT));
            return table;
        }

        public double LogAdd(double a, double b)
        {
            double hi = Math.Max(a, b);
            double lo = Math.Min(a, b);
            // Covers the -infinity start of the array overload; -inf minus -inf would give NaN.
            if (double.IsNegativeInfinity(lo))
                return hi;
            double d = hi - lo;
            // log(1 + exp(-40)) is about 4e-18, below the precision of hi.
            if (d >= MAX_DIFF)
                return hi;
            double x = d * STEPS_PER_UNIT;
            int i = (int)x;
            double frac = x - i;
            // Linear interpolation: d = 0.0005 gives x = 0.5, i = 0, halfway between s_table[0] =
            // ln 2 and s_table[1].
            return hi + s_table[i] + frac * (s_table[i + 1] - s_table[i]);
        }

        /// <summary>log of the sum of exp of the first n values.</summary>
        public double LogAdd(double[] rgd, int n)
        {
            // -infinity is log 0, so n = 0 returns -infinity.
            double d = double.NegativeInfinity;
            for (int i = 0; i < n; i++)
                d = LogAdd(d, rgd[i]);
            return d;
        }
    }
}
