namespace Common.MT.TreeletExtraction
{
    /// <summary>
    /// Which treelet pairs seen once are kept: all (NONE), those with either or both treelets of at most
    /// a given number of nodes (SIZE_EITHER, SIZE_BOTH), or those with both treelets contiguous (CONTIG_BOTH).
    /// </summary>
    public enum SingletonPruningType
    {
        /// <summary>
        /// Order fixes the values 0 to 3; reordering changes any integer cast of them.
        /// </summary>
        NONE,
        SIZE_EITHER,
        SIZE_BOTH,
        CONTIG_BOTH
    }
}
