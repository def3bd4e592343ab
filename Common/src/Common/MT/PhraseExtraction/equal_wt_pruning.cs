namespace Common.MT.PhraseExtraction
{
    /// <summary>
    /// What a phrase table line keeps: the four channels with the alignment and orientation columns (none),
    /// the channels 1 and 3 (p13) or 2 and 4 (p24) alone, or the four channels alone (allchans).
    /// </summary>
    public enum equal_wt_pruning
    {
        /// <summary>
        /// Order fixes the values 0 to 3; reordering changes any integer cast of them.
        /// </summary>
        none,
        p13,
        p24,
        allchans
    }
}
