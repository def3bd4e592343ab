/*
 * Exposes the Nelder-Mead solver from Microsoft Solver Foundation, loaded by reflection at
 * construction, through IOptimizer. During a run the solver calls EvaluateWrapper, which records
 * the best point and value seen in instance fields. Minimize resets those fields, runs the solver,
 * and returns what they hold rather than the solver's own result.
 */
using System;
using System.Linq;
using System.Reflection;

using Common.Numeric;

namespace Common.Optimization
{
    public class MSFDownhillSimplex : IOptimizer
    {
        #region Constants

        private static readonly string OptimaDllName = @"Microsoft.Solver.Foundation.dll";

        #endregion Constants

        #region Fields

        protected System.Reflection.MethodInfo m_solveMethod;

        protected Point m_bestX = null;
        protected double m_bestY = double.MaxValue;

        #endregion Fields

        #region Constructor

        public MSFDownhillSimplex()
        {
            try
            {
                // Loads the assembly by name without the .dll extension and looks up the Solve
                // overload that takes the objective delegate and a start vector. Any failure is
                // logged and rethrown, so construction fails when the library is absent.
                Assembly sfDlg = Assembly.Load(System.IO.Path.GetFileNameWithoutExtension(OptimaDllName));
                Console.WriteLine("Loaded: {0}", sfDlg.GetName());
                Type nmdType = sfDlg.GetType("Microsoft.SolverFoundation.Solvers.NelderMeadSolver");
                m_solveMethod = nmdType.GetMethod("Solve", new Type[] { typeof(Func<double[], double>), typeof(double[]) });
            }
            catch (Exception e)
            {
                Console.WriteLine("Could not load Nelder Mead method from: {0}\nException: {1}", OptimaDllName, e);
                throw;
            }
        }

        #endregion Constructor

        #region IOptimizer members

        /// <summary>
        /// Only pStart reaches the solver; dScale is not passed on.
        /// </summary>
        public PointValue Minimize(Point pStart, double dScale, IFunction f)
        {
            Console.WriteLine("Warning: step size currently ignored.");
            return Minimize(pStart, f);
        }

        /// <summary>
        /// Only pStart reaches the solver; dDir is not passed on.
        /// </summary>
        public PointValue Minimize(Point pStart, Point dDir, IFunction f)
        {
            Console.WriteLine("Warning: start simplex (other than starting point) currently ignored.");
            return Minimize(pStart, f);
        }

        #endregion IOptimizer members

        #region Protected methods

        protected PointValue Minimize(Point pStart, IFunction f)
        {
            m_bestX = null;
            m_bestY = double.MaxValue;
            Func<double[], double> del = (double[] x) => EvaluateWrapper(x, f);
            // Invoked with a null target, so Solve is called as a static method. Its return value
            // is discarded because the best point is read from the fields EvaluateWrapper fills.
            m_solveMethod.Invoke(null, new object[] { del, pStart.ToArray() });
            Console.WriteLine("{0} -> {1}", m_bestX, m_bestY);
            return new PointValue(new Point(m_bestX), m_bestY);
        }

        /// <summary>
        /// Wrapper around function evaluation, so we can track best solution found
        /// during the algorithm.
        /// </summary>
        protected double EvaluateWrapper(double[] x, IFunction f)
        {
            Point pv = new Point(x);
            double d2 = f.Evaluate(pv);
            // A new Point is built on every call, so storing it as the best needs no further copy.
            if (d2 < m_bestY)
            {
                m_bestY = d2;
                m_bestX = pv;
            }
            return d2;
        }

        #endregion Protected methods
    }
}
