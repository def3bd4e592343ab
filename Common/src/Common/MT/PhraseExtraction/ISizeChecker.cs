using Common.MT.WordAlignment;

namespace Common.MT.PhraseExtraction
{
    /// <summary>
    /// Says which phrase pairs of an alignment are small enough to be extracted.
    /// </summary>
    public interface ISizeChecker
    {
        /// <summary>Called before the phrases of a new sentence pair are checked.</summary>
        void NewAlignment(WordAlignedPair a);

        /// <summary>Whether the source words from iSourceStart up to, not including, iSourceEnd may make a phrase.</summary>
        bool SourceFitsWithinLimits(WordAlignedPair a, int iSourceStart, int iSourceEnd);

        /// <summary>Whether both sides of the phrase pair are within the limits.</summary>
        bool FitsWithinLimits(WordAlignedPair a, PhraseBound pb);
    }
}
