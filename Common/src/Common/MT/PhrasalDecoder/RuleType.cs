namespace Common.MT.PhrasalDecoder
{
    /// <summary>
    /// The kind of a phrase pruning rule.
    /// </summary>
    public enum RuleType
    {
        /// <summary>
        /// The only kind, and 0, so it is also the default.
        /// </summary>
        NumberMapping
    }
}
