namespace Common.DependencyParsing
{
    /// <summary>
    /// The algebra a chart is filled in: Add joins alternatives, Mul chains parts.
    /// </summary>
    public interface ISemiring<T>
    {
        /// <summary>The identity of Add.</summary>
        T Zero { get; }

        /// <summary>The identity of Mul.</summary>
        T One { get; }

        T Add(T t1, T t2);

        T Mul(T t1, T t2);
    }

    /// <summary>
    /// A semiring that can also divide, as the outside pass needs to turn totals into marginals.
    /// </summary>
    public interface IField<T> : ISemiring<T>
    {
        /// <summary>
        /// Div undoes Mul: Div(Mul(a, b), b) gives a for any b that is not Zero.
        /// </summary>
        T Div(T t1, T t2);
    }
}
