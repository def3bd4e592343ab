using System;

namespace Common.BRARATIA.Numeric
{
    internal static class MathUtil
    {
        /// <summary>
        /// Shared empty arrays. Vector compares values against ZeroLengthDoubleArr by reference and
        /// shares it instead of cloning it.
        /// </summary>
        internal static readonly double[] ZeroLengthDoubleArr = new double[0];
        internal static readonly int[] ZeroLengthIntArr = new int[0];

        /// <summary>Equal up to a relative difference of 1e-9 (absolute near zero).</summary>
        internal static bool AlmostEqual(double a, double b)
        {
            // Example: 1e6 and 1e6 + 0.0005 are equal because the tolerance is 0.001. 0 and 2e-9
            // are not equal.
            return Math.Abs(a - b) <= 1e-9 * Math.Max(1.0, Math.Max(Math.Abs(a), Math.Abs(b)));
        }
    }
}
