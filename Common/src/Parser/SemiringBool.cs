using System;
using System.Linq;
using Common.Numeric;

namespace Common.DependencyParsing
{
    /// <summary>
    /// Provide algebraic operations for the boolean semiring, as one well known usage of semirings (Interepresented by edge weights in a directed graph), its
    /// easy to make up a matrix of true/false values and see using this semiring,
    /// if P(R) = { M^(n-1) | n <= R + 1 } is a reachability for R+1 sticks in a graph by counting up to n = R + 1
    /// </summary>
    public class BoolSemiring : IField<bool>
    {
        #region ISemiring<bool> Members

        public bool Zero
        {
            get { return false; }
        }

        public bool One
        {
            get { return true; }
        }


        public bool Add(bool t1, bool t2)
        {
            return t1 || t2;
        }

        public bool Mul(bool t1, bool t2)
        {
            return t1 && t2;
        }

        #endregion

        #region IField<bool> Members


        public bool Sub(bool t1, bool t2)
        {
            // The chart routines do not need this. Outside calls only Zero, One, Add, Mul and Div.
            throw new NotSupportedException();
        }

        public bool Div(bool t1, bool t2)
        {
            // The divisor is ignored, so Outside with this semiring marks an arc true when it lies
            // in at least one tree that the true arcs allow.
            return t1;
        }

        #endregion
    }

    /// <summary>
    /// provide algebraic operations for the real values (as probability values -P- or path costs -C-) and traditional
    /// arithmetic as <+,*> ops, the semiring is <R*,+,*,0,1>
    /// </summary>
    public class RealSemiring : IField<double>
    {
        #region ISemiring<double> Members

        public double Zero
        {
            get { return 0.0; }
        }

        public double One
        {
            get { return 1.0; }
        }

        public double Add(double t1, double t2)
        {
            return t1 + t2;
        }

        public double Mul(double t1, double t2)
        {
            return t1 * t2;
        }
        #endregion

        #region IField<double> Members

        /// <summary>
        /// ordinary subtraction
        /// </summary>
        /// <param name="t1"></param>
        /// <param name="t2"></param>
        /// <returns></returns>
        public double Sub(double t1, double t2)
        {
            return t1 - t2;
        }

        public double Div(double t1, double t2)
        {
            // Outside divides by the inside total, so with plain weights m holds arc
            // probabilities. A total of zero gives NaN or infinity.
            return t1 / t2;
        }

        #endregion
    }
    /// <summary>
    /// Algebraic operations for the probability semiring _<R*,+,*,0,1>
    /// here we use ln(x)'s for log-linear models, but apply exp() to get to <R,*,+,inf,0> essentially.
    /// 0 -> -inf, 1 -> 0.
    /// </summary>
    public class LogSemiring : IField<double>
    {
        static LogAddTable s_lat = new LogAddTable();
        public double Zero
        {
            get { return Double.NegativeInfinity; }
        }

        public double One
        {
            get { return 0.0; }
        }

        public double Add(double t1, double t2)
        {
            return MathExt.SoftMax(t1, t2);
        }

        public double Mul(double t1, double t2)
        {
            // Values are logarithms, so ln 0.5 + ln 0.5 = ln 0.25. Zero is -infinity because it
            // absorbs under this Mul.
            return t1 + t2;
        }

        public double Sub(double t1, double t2)
        {
            throw new NotSupportedException();
        }

        public double Div(double t1, double t2)
        {
            // Division becomes subtraction, so Outside with this semiring returns log marginals.
            return t1 - t2;
        }
    }

    /// <summary>
    /// Algebraic operations for the tropical semiring <R, max, +, -inf, 0>
    /// </summary>
    public class TropicalSemiring : IField<double>
    {
        public double Zero
        {
            get { return Double.NegativeInfinity; }
        }

        public double One
        {
            get { return 0.0; }
        }

        public double Add(double t1, double t2)
        {
            return Math.Max(t1, t2);
        }

        public double Mul(double t1, double t2)
        {
            return t1 + t2;
        }

        public double Sub(double t1, double t2)
        {
            throw new NotSupportedException();
        }

        public double Div(double t1, double t2)
        {
            // With max as Add, Inside gives the best tree score. Outside then yields each arc's
            // best-tree score minus that best: 0 for arcs on a best tree, negative otherwise.
            return t1 - t2;
        }
    }

}
