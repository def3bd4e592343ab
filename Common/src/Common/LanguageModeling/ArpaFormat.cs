namespace Common.LanguageModeling
{
    /// <summary>
    /// What the numbers of an ARPA-style file written by LanguageModel hold: n-gram counts,
    /// probabilities, or log10 probabilities (the ARPA format proper).
    /// </summary>
    public enum ArpaFormat
    {
        /// <summary>
        /// Raw n-gram counts.
        /// </summary>
        count,
        prob,
        /// <summary>
        /// Base-10 logarithms, as ARPA files hold them.
        /// </summary>
        log10
    }
}
