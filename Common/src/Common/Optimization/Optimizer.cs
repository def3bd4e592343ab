/*
 * Minimizes a differentiable function with limited-memory BFGS. Each iteration turns the gradient
 * into a search direction through the stored (step, gradient change) pairs. It then halves the
 * step until the Armijo condition holds, moves there, and stores the new pair. The loop ends on a
 * small relative improvement, a failed line search, a zero gradient or MaxIterations.
 */
using System;
using System.Collections.Generic;
using Common.Numeric;
using Common.Utils;

namespace Common.Optimization
{
    /// <summary>
    /// Limited-memory BFGS minimizer of a differentiable function.
    /// </summary>
    public class Optimizer
    {
        private const int MaxIterations = 1000;
        private const int MaxLineSearchSteps = 40;

        private readonly int m_iMemory;

        /// <summary>Keeps the last 5 updates.</summary>
        public Optimizer()
            : this(5)
        {
        }

        /// <param name="iMemory">The number of past updates kept to approximate the inverse Hessian.</param>
        public Optimizer(int iMemory)
        {
            if (iMemory <= 0)
                throw new ArgumentOutOfRangeException("iMemory");
            m_iMemory = iMemory;
        }

        /// <summary>
        /// Minimizes the function from the initial point; stops when the value improves by
        /// less than the tolerance relative to the value.
        /// </summary>
        public double[] Minimize(IDifferentiableFunction f, double tolerance, double[] rgdInitial)
        {
            int n = rgdInitial.Length;
            double[] x = (double[])rgdInitial.Clone();
            double[] grad = new double[n];
            // ValueAt adds into the gradient, and grad starts as zeros, so it holds the gradient
            // at x.
            double value = f.ValueAt(x, grad);

            // Oldest pair first. All three lists gain and lose an entry together, so they always
            // have the same length.
            var s = new LinkedList<double[]>();
            var y = new LinkedList<double[]>();
            var rho = new LinkedList<double>();
            double[] xNew = new double[n];
            double[] gradNew = new double[n];
            double[] alpha = new double[m_iMemory];

            for (int iter = 1; iter <= MaxIterations; iter++)
            {
                // Two-loop recursion: direction = -H * grad
                double[] dir = (double[])grad.Clone();
                // The first loop runs from the newest pair back to the oldest, with k = 0 for the
                // newest. The second loop runs oldest to newest with k counting down, so each
                // alpha[k] meets its own pair again.
                int k = 0;
                var sNode = s.Last;
                var yNode = y.Last;
                var rNode = rho.Last;
                for (; sNode != null; sNode = sNode.Previous, yNode = yNode.Previous, rNode = rNode.Previous, k++)
                {
                    alpha[k] = rNode.Value * MyMath.DotProduct(sNode.Value, dir);
                    for (int i = 0; i < n; i++)
                        dir[i] -= alpha[k] * yNode.Value[i];
                }
                if (y.Count > 0)
                {
                    // Scales by s·y / y·y of the newest pair as the initial inverse Hessian. This
                    // is positive, because only pairs with s·y > 0 are kept.
                    double gamma = MyMath.DotProduct(s.Last.Value, y.Last.Value) / MyMath.DotProduct(y.Last.Value, y.Last.Value);
                    for (int i = 0; i < n; i++)
                        dir[i] *= gamma;
                }
                sNode = s.First;
                yNode = y.First;
                rNode = rho.First;
                for (k = s.Count - 1; sNode != null; sNode = sNode.Next, yNode = yNode.Next, rNode = rNode.Next, k--)
                {
                    double beta = rNode.Value * MyMath.DotProduct(yNode.Value, dir);
                    for (int i = 0; i < n; i++)
                        dir[i] += sNode.Value[i] * (alpha[k] - beta);
                }
                for (int i = 0; i < n; i++)
                    dir[i] = -dir[i];

                double slope = MyMath.DotProduct(dir, grad);
                if (slope >= 0)
                {
                    // Not a descent direction: restart from steepest descent
                    s.Clear();
                    y.Clear();
                    rho.Clear();
                    for (int i = 0; i < n; i++)
                        dir[i] = -grad[i];
                    // The slope is −|g|². Zero means a zero gradient, so x is returned as it
                    // stands.
                    slope = -MyMath.DotProduct(grad, grad);
                    if (slope == 0)
                        break;
                }

                // Backtracking line search (Armijo condition)
                double step = (s.Count == 0) ? 1.0 / Math.Sqrt(-slope) : 1.0;
                double valueNew = double.PositiveInfinity;
                bool fFound = false;
                for (int ls = 0; ls < MaxLineSearchSteps; ls++)
                {
                    for (int i = 0; i < n; i++)
                    {
                        xNew[i] = x[i] + step * dir[i];
                        // Cleared before every trial, because ValueAt adds into it.
                        gradNew[i] = 0;
                    }
                    valueNew = f.ValueAt(xNew, gradNew);
                    if (valueNew <= value + 1e-4 * step * slope)
                    {
                        fFound = true;
                        break;
                    }
                    step *= 0.5;
                }
                // No step passed in 40 halvings, so the current point is returned.
                if (!fFound)
                    break;

                // New arrays each time, because they are stored in the lists.
                double[] sk = new double[n];
                double[] yk = new double[n];
                for (int i = 0; i < n; i++)
                {
                    sk[i] = xNew[i] - x[i];
                    yk[i] = gradNew[i] - grad[i];
                }
                double sy = MyMath.DotProduct(sk, yk);
                // A pair with s·y ≤ 0 would spoil the curvature estimate. The step is still taken,
                // but the pair is not kept.
                if (sy > 0)
                {
                    s.AddLast(sk);
                    y.AddLast(yk);
                    rho.AddLast(1.0 / sy);
                    if (s.Count > m_iMemory)
                    {
                        s.RemoveFirst();
                        y.RemoveFirst();
                        rho.RemoveFirst();
                    }
                }

                double improvement = value - valueNew;
                Array.Copy(xNew, x, n);
                Array.Copy(gradNew, grad, n);
                value = valueNew;
                Logger.WriteLine("{0,5} {1,12:g5} {2,12:g5}", iter, value, improvement);

                // Relative test, with 1e-10 as the floor so a value near 0 still leaves a positive
                // threshold. With tolerance 1e-6 and value 100, it stops once the improvement is ≤
                // 1e-4.
                if (improvement <= tolerance * Math.Max(Math.Abs(value), 1e-10))
                    break;
            }

            // x began as a clone, so rgdInitial is left unchanged.
            return x;
        }
    }
}
