namespace Common.FiniteStateAutomata
{
    /// <summary>
    /// The weight algebra of an automaton: Add combines alternative paths, Mul follows a path.
    /// </summary>
    public interface ISemiring
    {
        /// <summary>
        /// Identity of Add (and annihilator of Mul).
        /// </summary>
        Weight Zero { get; }

        /// <summary>
        /// Identity of Mul.
        /// </summary>
        Weight One { get; }

        Weight Add(Weight w1, Weight w2);

        Weight Mul(Weight w1, Weight w2);
    }
}
