namespace Common.MT.PhraseExtraction
{
    /// <summary>
    /// The edge of a phrase pair at a target word: the phrase ends there (End) or starts there (Start).
    /// </summary>
    public enum PhraseEdge
    {
        /// <summary>
        /// Values are pinned to 0 and 1, so reordering the members keeps their numbers.
        /// </summary>
        End = 0,
        Start = 1
    }
}
