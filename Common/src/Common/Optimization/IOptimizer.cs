using Common.Numeric;

namespace Common.Optimization
{
    /// <summary>
    /// A function of a point, to be minimized.
    /// </summary>
    public interface IFunction
    {
        double Evaluate(Point p);
    }

    /// <summary>
    /// Finds a point where a function is least, starting from pStart and searching steps of dScale (or of
    /// pSteps, one for each dimension) away.
    /// </summary>
    public interface IOptimizer
    {
        PointValue Minimize(Point pStart, double dScale, IFunction f);
        /// <summary>
        /// pSteps gives a separate initial step for each dimension, where dScale uses one step for
        /// all.
        /// </summary>
        PointValue Minimize(Point pStart, Point pSteps, IFunction f);
    }
}
