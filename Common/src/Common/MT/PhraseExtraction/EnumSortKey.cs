namespace Common.MT.PhraseExtraction
{
    /// <summary>
    /// The order in which phrase pairs are sorted: by source then target (pair), by target then source (ipair),
    /// by one side, by the target with its divider, by a probability (descending), or by joint count (descending).
    /// Written as a byte.
    /// </summary>
    public enum EnumSortKey : byte
    {
        /// <summary>
        /// The byte value is written with each binary phrase pair, so reordering changes how stored
        /// pairs read back.
        /// </summary>
        pair,
        ipair,
        source,
        target,
        target_bar,
        p1,
        totalprob_s,
        totalprob_t,
        iJpoint
    }
}
