// Stand-in for Microsoft Solver Foundation (Microsoft.Solver.Foundation.dll), which no registry serves. Common's
// MSFDownhillSimplex loads it by reflection and calls NelderMeadSolver.Solve(Func<double[], double>, double[]);
// this is that one method: a Nelder–Mead simplex search doing the real work.
using System;
using System.Linq;

namespace Microsoft.SolverFoundation.Solvers
{
    public static class NelderMeadSolver
    {
        private const int MaxIterationsPerDimension = 500;
        private const double Tolerance = 1e-10;

        /// <summary>
        /// Minimizes f from the start point; returns the best point found.
        /// </summary>
        public static double[] Solve(Func<double[], double> f, double[] start)
        {
            int n = start.Length;
            // the start point and one point a step away along each axis
            double[][] simplex = new double[n + 1][];
            double[] values = new double[n + 1];
            for (int i = 0; i <= n; i++)
            {
                simplex[i] = (double[])start.Clone();
                if (i > 0)
                    simplex[i][i - 1] += start[i - 1] != 0 ? 0.05 * start[i - 1] : 0.00025;
                values[i] = f(simplex[i]);
            }

            for (int iteration = 0; iteration < MaxIterationsPerDimension * n; iteration++)
            {
                int[] order = Enumerable.Range(0, n + 1).OrderBy(i => values[i]).ToArray();
                simplex = order.Select(i => simplex[i]).ToArray();
                values = order.Select(i => values[i]).ToArray();
                if (values[n] - values[0] <= Tolerance * (Math.Abs(values[0]) + Tolerance))
                    break;

                double[] centroid = new double[n];
                for (int i = 0; i < n; i++)
                    for (int j = 0; j < n; j++)
                        centroid[j] += simplex[i][j] / n;

                double[] reflected = Toward(centroid, simplex[n], -1.0);
                double fr = f(reflected);
                if (fr < values[0])
                {
                    double[] expanded = Toward(centroid, simplex[n], -2.0);
                    double fe = f(expanded);
                    Replace(simplex, values, n, fe < fr ? expanded : reflected, Math.Min(fe, fr));
                }
                else if (fr < values[n - 1])
                {
                    Replace(simplex, values, n, reflected, fr);
                }
                else
                {
                    // contract toward the better of the worst point and its reflection
                    double[] contracted = fr < values[n] ? Toward(centroid, simplex[n], -0.5) : Toward(centroid, simplex[n], 0.5);
                    double fc = f(contracted);
                    if (fc < Math.Min(fr, values[n]))
                    {
                        Replace(simplex, values, n, contracted, fc);
                    }
                    else
                    {
                        // shrink toward the best point
                        for (int i = 1; i <= n; i++)
                        {
                            simplex[i] = Toward(simplex[0], simplex[i], 0.5);
                            values[i] = f(simplex[i]);
                        }
                    }
                }
            }
            return simplex[Enumerable.Range(0, n + 1).OrderBy(i => values[i]).First()];
        }

        // from + t * (to - from)
        private static double[] Toward(double[] from, double[] to, double t)
        {
            return from.Select((x, j) => x + t * (to[j] - x)).ToArray();
        }

        private static void Replace(double[][] simplex, double[] values, int i, double[] point, double value)
        {
            simplex[i] = point;
            values[i] = value;
        }
    }
}
