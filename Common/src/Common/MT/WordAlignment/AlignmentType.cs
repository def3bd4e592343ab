namespace Common.MT.WordAlignment
{
    /// <summary>
    /// How an HMM aligner chooses an alignment: the Viterbi path, each word's most probable state (MPM),
    /// the most frequent state in Gibbs samples, every link above a posterior threshold, or dual decomposition.
    /// </summary>
    public enum AlignmentType
    {
        /// <summary>
        /// HMMAligner saves this as its int value, so reordering breaks saved aligners.
        /// </summary>
        Viterbi,
        MPM,
        GibbsMPM,
        PosteriorThreshold,
        DualDecomposition
    }
}
