/*
 * Minimizes a function by evaluating every point of a regular grid from pStart to pStart + dDir,
 * with m_iSteps steps per axis, and returns the lowest value found.
 */
using System;

using Common.Numeric;

namespace Common.Optimization
{
    public class GridSearchOptimizer : IOptimizer
    {
        #region Constants

        const double TOLERANCE = 1e-6;

        #endregion Constants

        #region Fields

        protected int m_iSteps = 2;

        #endregion Fields

        #region Constructor

        public GridSearchOptimizer(int iSteps)
        {
            m_iSteps = iSteps;
        }

        #endregion Constructor

        #region IOptimizer members

        /// <summary>
        /// Moves through grid points like an odometer, axis 0 fastest. An axis that has reached its
        /// end within TOLERANCE resets to its start and carries to the next axis; the search stops
        /// when the last axis is at its end. In two dimensions with 2 steps, each axis takes
        /// offsets 0, 0.5 and 1 of dDir, giving 9 evaluations including the start.
        /// </summary>
        public PointValue Minimize(Point pStart, Point dDir, IFunction f)
        {
            Point pCurrent = new Point(pStart);
            Point pEnd = new Point(pStart);
            for (int i = 0; i < pEnd.Count; i++)
                pEnd[i] += dDir[i];

            PointValue best = new PointValue(pCurrent, f.Evaluate(pCurrent));
            bool done = false;
            while (true)
            {
                // advance the grid position like an odometer
                for (int i = 0; i < pCurrent.Count; i++)
                {
                    if (Math.Abs(pCurrent[i] - pEnd[i]) < TOLERANCE)
                    {
                        if (i == pCurrent.Count - 1)
                            done = true;
                        else
                            pCurrent[i] = pStart[i];
                    }
                    else
                    {
                        pCurrent[i] += dDir[i] / m_iSteps;
                        break;
                    }
                }
                if (done)
                    break;

                double d = f.Evaluate(pCurrent);
                // The strict comparison keeps the earliest of equally good points.
                if (d < best.Value)
                    best = new PointValue(pCurrent, d);
            }
            return best;
        }

        public PointValue Minimize(Point pStart, double dScale, IFunction f)
        {
            Point dDir = new Point(pStart);
            // Gives every axis the same extent dScale.
            for (int i = 0; i < dDir.Count; i++)
                dDir[i] = dScale;
            return Minimize(pStart, dDir, f);
        }

        #endregion IOptimizer members
    }
}
