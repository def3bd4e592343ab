namespace Common.MT.PhraseExtraction
{
    /// <summary>
    /// The orientation of a phrase pair towards the phrase before it (Follows) and the one after it (Precedes):
    /// monotone, swapped or discontinuous. Written as a byte; Max is the last orientation.
    /// </summary>
    public enum Orientation : byte
    {
        mono_Follows,
        swap_Follows,
        disc_Follows,
        mono_Precedes,
        swap_Precedes,
        disc_Precedes,
        /// <summary>
        /// An alias of disc_Precedes, not a seventh orientation; (int)Max + 1 is the count of
        /// orientations, six.
        /// </summary>
        Max = disc_Precedes
    }
}
