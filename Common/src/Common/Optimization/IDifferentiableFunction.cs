namespace Common.Optimization
{
    /// <summary>
    /// A function with its gradient, to be minimized.
    /// </summary>
    public interface IDifferentiableFunction
    {
        /// <summary>
        /// Returns the value at the input and adds the gradient at the input
        /// into the given (zeroed) gradient array.
        /// </summary>
        double ValueAt(double[] input, double[] gradient);
    }
}
