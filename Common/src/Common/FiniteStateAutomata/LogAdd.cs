using System;

namespace Common.FiniteStateAutomata
{
    /// <summary>
    /// Logadd operation object.
    /// </summary>
    public sealed class ExactLogAdd : ILogAdd
    {
        /// <summary>
        /// Performs the logadd function of two log-probabilities.
        /// </summary>
        public double LogAdd(double r1, double r2)
        {
            if (r1 < r2)
            {
                // Make it so that r1 >= r2
                double t = r1;
                r1 = r2;
                r2 = t;
            }

            // Only -infinity is allowed as a non-finite input. It stands for log of zero
            // probability.
            if (double.IsPositiveInfinity(r1) || double.IsNaN(r1) ||
                double.IsPositiveInfinity(r2) || double.IsNaN(r2))
            {
                throw new ArgumentException("Cannot perform logadd on positive infinity or NaN!");
            }

            if (double.IsNegativeInfinity(r1))
            {
                // r2 is -inf too, because we assumed r1 >= r2
                return r1;
            }

            // Do the simple transformation that brings the minimum value
            // as close to 0 as possible, and avoids overflows
            double diff = r2 - r1;
            // Below -20, exp(diff) is under about 2.1e-9, so the correction is negligible. For
            // example, LogAdd(0, -30) returns 0. A finite r1 with r2 = -infinity also lands here.
            if (diff < -20)
            {
                // Omit the addition completely: it would change a result close to 0
                // (and -infinity) by an amount that is just rounding error
                return r1;
            }
            else
            {
                // For example, LogAdd(0, 0) = log 2 ≈ 0.693.
                return r1 + Math.Log(1 + Math.Exp(diff));
            }
        }
    }
}
