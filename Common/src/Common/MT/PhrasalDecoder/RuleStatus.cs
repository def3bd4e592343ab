namespace Common.MT.PhrasalDecoder
{
    /// <summary>
    /// Whether a phrase pruning rule is applied.
    /// </summary>
    public enum RuleStatus
    {
        /// <summary>
        /// On is 0, so an unassigned status reads as On.
        /// </summary>
        On,
        Off
    }
}
