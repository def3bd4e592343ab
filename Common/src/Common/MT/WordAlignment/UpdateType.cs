namespace Common.MT.WordAlignment
{
    /// <summary>
    /// How an HMM aligner gathers its counts: from the Viterbi path, from the exact posteriors
    /// (forward-backward), from Gibbs samples, or from the dual decomposition of HMM and fertility.
    /// </summary>
    public enum UpdateType
    {
        /// <summary>
        /// Counts from the single best path only.
        /// </summary>
        Viterbi,
        Exact,
        Gibbs,
        /// <summary>
        /// Takes counts from the dual decomposition of HMM and fertility.
        /// </summary>
        DualDecompositionMax
    }
}
